using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// View model of the message window pane that ViewModelLocator serves.
    /// </summary>
    public class MessageWindowViewModel : ViewModelBase
    {
        public MessageWindowViewModel()
        {
        }
    }
}
