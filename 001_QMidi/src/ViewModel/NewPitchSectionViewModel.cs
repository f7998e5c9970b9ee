/*
 * Backs a dialog for creating a named pitch section. It holds the name the user types, a list of
 * source files and the currently chosen file, and it exposes commands that close the dialog window
 * with a true or false result. Typing into the name field goes through a preview-text command that
 * blocks anything other than letters, digits and underscores. The constructor starts the file list
 * empty, and the properties are meant to be read after the window closes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
    public class NewPitchSectionViewModel : ViewModelBase
    {
        #region Properties

        private string _pitchSectionName = string.Empty;
        public string PitchSectionName
        {
            get
            {
                return this._pitchSectionName;
            }
            set
            {
                // Assigning the same name again returns early, so no change notification is raised
                // and bindings are not refreshed for nothing.
                if (this._pitchSectionName == value)
                {
                    return;
                }
                this._pitchSectionName = value;
                this.RaisePropertyChanged("PitchSectionName");
            }
        }

        private ObservableCollection<string> _sourceFiles;
        public ObservableCollection<string> SourceFiles
        {
            get
            {
                return this._sourceFiles;
            }
            set
            {
                // Unlike the name setter, this setter raises a change notification on every
                // assignment, even when the same collection instance is assigned again.
                this._sourceFiles = value;
                this.RaisePropertyChanged("SourceFiles");
            }
        }

        private string _currentSourceFile = string.Empty;
        public string CurrentSourceFile
        {
            get
            {
                return this._currentSourceFile;
            }
            set
            {
                // This setter also notifies on every assignment and has no equality check.
                this._currentSourceFile = value;
                this.RaisePropertyChanged("CurrentSourceFile");
            }
        }

        #region Commands

        private RelayCommand<TextCompositionEventArgs> _textParsingCommand;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        public RelayCommand<Window> OkCommand
        {
            get
            {
                // The command is created on first access and then cached, so every binding gets
                // the same instance.
                return this._ok ?? (this._ok = new RelayCommand<Window>(this.ExecuteOk));
            }
        }

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return this._cancel ?? (this._cancel = new RelayCommand<Window>(this.ExecuteCancel));
            }
        }

        public RelayCommand<TextCompositionEventArgs> PreviewTextInputCommand
        {
            get
            {
                return this._textParsingCommand ?? (this._textParsingCommand = new RelayCommand<TextCompositionEventArgs>(this.ExecuteTextParsing));
            }
        }

        #endregion

        #endregion

        #region Methods
        private void ExecuteOk(Window window)
        {
            // A null window parameter makes the command do nothing, and the dialog stays open.
            if (window != null)
            {
                // DialogResult is set before Close so that the caller's ShowDialog returns true.
                window.DialogResult = true;
                window.Close();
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

        private void ExecuteTextParsing(TextCompositionEventArgs e)
        {
            // The pattern is anchored and uses '*', so it matches a whole input chunk made only of
            // ASCII letters, digits or underscores, and it also matches an empty chunk. For
            // example, 'a' and '_' pass, while '-' and a space fail.
            Regex regexNumber = new Regex("^[0-9a-zA-Z_]*$");
            // Marking the event as handled stops the text from reaching the box, so only text that
            // fails the match is blocked.
            e.Handled = !regexNumber.IsMatch(e.Text);
        }
        #endregion

        #region Constructors

        public NewPitchSectionViewModel()
        {
            // The list starts empty so bindings see a collection rather than null until the setter
            // assigns another one.
            this._sourceFiles = new ObservableCollection<string>();
        }

        #endregion
    }
}
