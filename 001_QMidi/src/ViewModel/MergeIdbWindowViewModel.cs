/*
 * Holds the answer to one timbre-conflict prompt. YesCommand and NoCommand both go through Close,
 * which stores the choice in Replace and then closes the window. The caller therefore reads
 * Replace and ApplyAll once the dialog has returned.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Asks, while IDB files are merged, whether a timbre that the current IDB already holds is replaced, and
    /// whether the answer applies to all the others.
    /// </summary>
    public class MergeIdbWindowViewModel : ViewModelBase
    {
        private string _timbreName = string.Empty;
        private bool _replace;
        private bool _applyAll;

        private RelayCommand<Window> _yes;
        private RelayCommand<Window> _no;

        public MergeIdbWindowViewModel()
        {
        }

        public string TimbreName
        {
            get { return _timbreName; }
            set
            {
                if (_timbreName == value)
                {
                    return;
                }
                _timbreName = value;
                RaisePropertyChanged("TimbreName");
            }
        }

        public bool Replace
        {
            get { return _replace; }
            set
            {
                if (_replace == value)
                {
                    return;
                }
                _replace = value;
                RaisePropertyChanged("Replace");
            }
        }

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
        /// Replace the timbre.
        /// </summary>
        public RelayCommand<Window> YesCommand
        {
            get { return _yes ?? (_yes = new RelayCommand<Window>(window => Close(window, true))); }
        }

        /// <summary>
        /// Keep the timbre of the current IDB.
        /// </summary>
        public RelayCommand<Window> NoCommand
        {
            get { return _no ?? (_no = new RelayCommand<Window>(window => Close(window, false))); }
        }

        /// <summary>
        /// Both answers close with DialogResult true, so the result only shows that a button was
        /// pressed. A window closed any other way returns false from ShowDialog and leaves Replace
        /// at its earlier value.
        /// </summary>
        private void Close(Window window, bool replace)
        {
            // Replace is set before closing, so it already holds the answer when ShowDialog
            // returns.
            Replace = replace;
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }
    }
}
