/*
 * Backs a rename dialog: PatchName holds the edited name, typed characters are filtered, and OK
 * closes the window with a true result so the caller can read PatchName.
 */
using System.Text.RegularExpressions;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using System.Windows.Input;

namespace QMelody.Ui.ViewModel
{
    public class RenameViewModel : ViewModelBase
    {
        public RenameViewModel() { }

        private string _patchName;

        public string PatchName
        {
            get { return _patchName; }
            set
            {
                _patchName = value;
                RaisePropertyChanged("PatchName");
            }
        }

        #region Command Button click

        private RelayCommand<TextCompositionEventArgs> _previewNameTextInputCommand;

        public ICommand PreviewNameTextInputCommand
        {
            get { return _previewNameTextInputCommand ?? (_previewNameTextInputCommand = new RelayCommand<TextCompositionEventArgs>(PatchNameTextInput)); }
        }

        private void PatchNameTextInput(TextCompositionEventArgs e)
        {
            // Text is rejected if any character is not a word character (letter, digit or
            // underscore) or a hyphen, so spaces and punctuation never reach the name.
            Regex re = new Regex(@"[^\w-]+");
            if (re.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        private RelayCommand<Window> _okBtnCommand;

        public ICommand OkButtonCommand
        {
            get { return _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick)); }
        }

        private void OkClick(Window e)
        {
            Window window = e;
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return true; a null window is ignored.
            if (window != null) window.DialogResult = true;
        }
        #endregion Command Button click
    }
}
