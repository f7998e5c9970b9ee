using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Service;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// The password dialog of the engineer and agents modes. Their passwords are not part of this
    /// program's source, so no entry opens either mode: OK answers "Wrong Password!" and the
    /// dialog stays open until it is cancelled.
    /// </summary>
    public class PasswordWindowViewModel : ViewModelBase
    {
        private bool _isEngineerMode;
        private bool _isAgentsMode;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        public bool IsEngineerMode
        {
            get { return _isEngineerMode; }
        }

        public bool IsAgentsMode
        {
            get { return _isAgentsMode; }
        }

        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        private void ExecuteOk(Window window)
        {
            MessageBox.Show(MessageService.GetMessage(29), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }
    }
}
