using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// View model of the property grid pane that ViewModelLocator serves.
    /// </summary>
    public class PropertyGridViewModel : ViewModelBase
    {
        public PropertyGridViewModel()
        {
        }
    }
}
