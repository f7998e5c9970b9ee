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
        private MessageBoxResult _result;
        private RelayCommand<Window> _yes;
        private RelayCommand<Window> _no;

        public CustomMessageBoxViewModel()
            : this(MessageBoxResult.No)
        {
        }

        /// <param name="closedResult">The Result when the window is closed without a button.</param>
        protected CustomMessageBoxViewModel(MessageBoxResult closedResult)
        {
            _result = closedResult;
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
        /// The button pressed; No (Cancel where the box has a Cancel button) when the window is
        /// closed without one.
        /// </summary>
        public MessageBoxResult Result
        {
            get { return _result; }
        }

        public RelayCommand<Window> YesCommand
        {
            get
            {
                return _yes ?? (_yes = new RelayCommand<Window>(window => Answer(window, MessageBoxResult.Yes)));
            }
        }

        public RelayCommand<Window> NoCommand
        {
            get
            {
                return _no ?? (_no = new RelayCommand<Window>(window => Answer(window, MessageBoxResult.No)));
            }
        }

        /// <summary>
        /// Keeps the button pressed and closes the window.
        /// </summary>
        protected void Answer(Window window, MessageBoxResult result)
        {
            _result = result;
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
