/*
 * Backs a modal dialog for choosing a replacement patch. The view binds OriginalPatch, the
 * NewPatches choices and the selected NewPatch, and its OK and Cancel buttons pass their own
 * Window as the command parameter. Either command sets DialogResult before closing, so the code
 * that opened the window with ShowDialog gets true or false back and can then read NewPatch.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace Q_Midi.ViewModel
{
    public class ChangePatchViewModel : ViewModelBase
    {
        public ChangePatchViewModel()
        { }

        private string _originalPatch = string.Empty;
        public string OriginalPatch
        {
            get { return _originalPatch; }
            set 
            {
                if (_originalPatch == value) return;
                _originalPatch = value;
                this.RaisePropertyChanged("OriginalPatch");
            }
        }

        private List<string> _newPatches = new List<string>();
        public List<string> NewPatches
        {
            get { return _newPatches; }
            set 
            {
                // The comparison is by reference, so changing the contents of the current list
                // raises no notification; only assigning a different list instance does.
                if (_newPatches == value) return;
                _newPatches = value;
                this.RaisePropertyChanged("NewPatches");
            }
        }

        private string _newPatch = string.Empty;
        public string NewPatch
        {
            get { return _newPatch; }
            set 
            {
                if (_newPatch == value) return;
                _newPatch = value;
                this.RaisePropertyChanged("NewPatch");
            }
        }

        private RelayCommand<Window> _ok;
        /// <summary>
        /// Gets the OkCommand.
        /// </summary>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                // The command is created on first access and cached, so the binding always sees
                // the same command instance.
                return _ok
                    ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        private void ExecuteOk(Window window)
        {
            // With a null parameter the command does nothing and the dialog stays open.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private RelayCommand<Window> _cancel;
        /// <summary>
        /// Gets the CancelCommand
        /// </summary>
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel
                    ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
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
