/*
 * Holds one swatch for a marker colour picker: a brush that starts as LightGray and a selection
 * flag. Each setter raises a change notification only when the value really changes, so bindings
 * get no redundant updates.
 */
using GalaSoft.MvvmLight;
using System.Windows.Media;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// One colour swatch of a marker colour group; Selected marks the swatch whose colour is applied.
    /// </summary>
    public class MarkerColorItem : ObservableObject
    {
        private SolidColorBrush _markerColor = Brushes.LightGray;

        private bool _selected;

        public SolidColorBrush MarkerColor
        {
            get
            {
                return _markerColor;
            }
            set
            {
                // Brushes are compared by reference, so assigning a different brush with the same
                // colour still counts as a change.
                if (_markerColor == value)
                {
                    return;
                }

                _markerColor = value;
                RaisePropertyChanged(nameof(MarkerColor));
            }
        }

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                if (_selected == value)
                {
                    return;
                }

                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }
    }
}
