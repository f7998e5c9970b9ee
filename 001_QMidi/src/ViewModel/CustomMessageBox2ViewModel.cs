/*
 * Adds a Cancel answer to the Yes/No box. Passing Cancel to the base constructor also makes Cancel
 * the Result when the window is closed without pressing any button.
 */
using System.Windows;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// A Yes/No/Cancel question with an "apply to all" choice.
    /// </summary>
    public class CustomMessageBox2ViewModel : CustomMessageBoxViewModel
    {
        private RelayCommand<Window> _cancel;

        public CustomMessageBox2ViewModel()
            : base(MessageBoxResult.Cancel)
        {
        }

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                // Answer stores Cancel as the Result and then closes the window passed by the
                // view.
                return _cancel ?? (_cancel = new RelayCommand<Window>(window => Answer(window, MessageBoxResult.Cancel)));
            }
        }
    }
}
