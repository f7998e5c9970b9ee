using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// A Yes/No question with an "apply to all" choice.
    /// </summary>
    public class CustomMessageBoxViewModel : ViewModelBase
    {
        private string _title = string.Empty;
        private string _message = string.Empty;
        private bool _applyAll;
        private MessageBoxResult _result = MessageBoxResult.No;
        private RelayCommand<Window> _yes;
        private RelayCommand<Window> _no;

        public CustomMessageBoxViewModel()
        {
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                {
                    return;
                }
                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                if (_message == value)
                {
                    return;
                }
                _message = value;
                RaisePropertyChanged("Message");
            }
        }

        /// <summary>
        /// Whether the answer is kept for the items that follow.
        /// </summary>
        public bool ApplyAll
        {
            get { return _applyAll; }
            set
            {
                if (_applyAll == value)
                {
                    return;
                }
                _applyAll = value;
                RaisePropertyChanged("ApplyAll");
            }
        }

        /// <summary>
        /// The button pressed; No when the window is closed without one.
        /// </summary>
        public MessageBoxResult Result
        {
            get { return _result; }
        }

        public RelayCommand<Window> YesCommand
        {
            get
            {
                return _yes ?? (_yes = new RelayCommand<Window>(ExecuteYes));
            }
        }

        public RelayCommand<Window> NoCommand
        {
            get
            {
                return _no ?? (_no = new RelayCommand<Window>(ExecuteNo));
            }
        }

        private void ExecuteYes(Window window)
        {
            _result = MessageBoxResult.Yes;
            if (window != null)
            {
                window.Close();
            }
        }

        private void ExecuteNo(Window window)
        {
            _result = MessageBoxResult.No;
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
