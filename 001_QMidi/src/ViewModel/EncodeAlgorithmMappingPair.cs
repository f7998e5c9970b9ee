/*
 * Holds one row of the mapping: a source pair of encoding methods, the target pair chosen for it,
 * the choices offered, and an arrow outline drawn between them. The group classes fill in the
 * choices and preselect the first one. Each setter raises a change only when the new value
 * differs, so assigning the same value again is silent.
 */
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Windows;

namespace Q_Midi.ViewModel
{
    public class EncodeAlgorithmMappingPair : ObservableObject
    {
        private string _originalEncodeAlgorithmPair = string.Empty;
        private string _mappingEncodeAlgorithmPair = string.Empty;
        /// <summary>
        /// Starts empty, and a group's Initialize fills it one item at a time. Those additions
        /// reach the view through collection events.
        /// </summary>
        private ObservableCollection<string> _mappingEncodeAlgorithmPairs;
        private ObservableCollection<Point> _polygonPoints;

        public EncodeAlgorithmMappingPair()
        {
            _mappingEncodeAlgorithmPairs = new ObservableCollection<string>();
            // Same arrow outline as the dialog model: a shaft from x 0 to 20 between y 6 and 12,
            // with the tip at (32, 9).
            _polygonPoints = new ObservableCollection<Point>
                    {
                        new Point(0, 6),
                        new Point(20, 6),
                        new Point(20, 0),
                        new Point(32, 9),
                        new Point(20, 18),
                        new Point(20, 12),
                        new Point(0, 12),
                    };

        }

        public string OriginalEncodeAlgorithmPair
        {
            get { return _originalEncodeAlgorithmPair; }
            set
            {
                if (_originalEncodeAlgorithmPair == value) return;
                _originalEncodeAlgorithmPair = value;
                RaisePropertyChanged("OriginalEncodeAlgorithmPair");
            }
        }

        /// <summary>
        /// Stays an empty string when the choices are empty, because the groups preselect only when
        /// there is at least one choice.
        /// </summary>
        public string MappingEncodeAlgorithmPair
        {
            get { return _mappingEncodeAlgorithmPair; }
            set
            {
                if (_mappingEncodeAlgorithmPair == value) return;
                _mappingEncodeAlgorithmPair = value;
                RaisePropertyChanged("MappingEncodeAlgorithmPair");
            }
        }

        public ObservableCollection<string> MappingEncodeAlgorithmPairs
        {
            get{return _mappingEncodeAlgorithmPairs;}
            set
            {
                if (_mappingEncodeAlgorithmPairs == value) return;
                _mappingEncodeAlgorithmPairs = value;
                RaisePropertyChanged("MappingEncodeAlgorithmPairs");
            }
        }

        public ObservableCollection<Point> PolygonPoints
        {
            get { return _polygonPoints; }
            set
            {
                if (_polygonPoints == value) return;
                _polygonPoints = value;
                RaisePropertyChanged("PolygonPoints");
            }
        }
    }
}
