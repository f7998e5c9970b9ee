/*
 * Backs a dialog that collects a file name and a folder for a new .idb3 file.
 * PreviewTextInputCommand filters what can be typed into the name, NewIdbBrowserCommand fills the
 * folder from a folder browser, and OkCommand checks the combined path before closing the passed
 * window with a true dialog result, while CancelCommand closes it with false. Any failed check
 * shows an error box and leaves the window open. The name and folder stay in IdbFileName and
 * IdbFileDirectory as entered.
 */
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows.Input;
using System.Windows;
using System.IO;
using System.Windows.Forms;
using Q_Midi.SharedComponent.Utility;
using MessageBox = System.Windows.MessageBox;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class NewIdbViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Both start empty; with an empty directory Path.Combine in ExecuteOk yields just the file
        /// name.
        /// </summary>
        private string _idbFileName = string.Empty;
        private string _idbFileDirectory = string.Empty;
        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the NewIdbViewModel class.
        /// </summary>
        public NewIdbViewModel()
        {
        }

        #endregion

        #region - Commands Definition -

        #region - TextParsingCommand -
        private RelayCommand<TextCompositionEventArgs> _textParsingCommand;

        public RelayCommand<TextCompositionEventArgs> PreviewTextInputCommand
        {
            get
            {
                return _textParsingCommand
                    ?? (_textParsingCommand = new RelayCommand<TextCompositionEventArgs>(ExecuteTextParsing));
            }
        }
        /// <summary>
        /// Runs on each text composition before it reaches the box; setting Handled to true drops
        /// the input, so only ASCII letters, digits and underscore get through, one composition at
        /// a time.
        /// </summary>
        private void ExecuteTextParsing(TextCompositionEventArgs e)
        {
            Regex re = new Regex("^[0-9a-zA-Z_]*$");   //通过正则表达式来限制 只可输入 数字和字母
 
           
            e.Handled = !re.IsMatch(e.Text);
        }
        #endregion - TextParsingCommand -

        #region - NewIdbBrowserCommand -
        private RelayCommand _newIdbBrowser;
        public RelayCommand NewIdbBrowserCommand
        {
            get
            {
                return _newIdbBrowser
                    ?? (_newIdbBrowser = new RelayCommand(ExecuteNewIdbBrowser));
            }
        }
        /// <summary>
        /// Writes the field directly and raises IdbFileDirectory itself; the trailing backslash
        /// makes the folder ready to join with the file name.
        /// </summary>
        private void ExecuteNewIdbBrowser()
        {
            FolderBrowserDialog openForlderDlg = new System.Windows.Forms.FolderBrowserDialog();
            if (openForlderDlg.ShowDialog() == DialogResult.OK)
            {
                _idbFileDirectory = openForlderDlg.SelectedPath + "\\";
                this.RaisePropertyChanged("IdbFileDirectory");
            }
        }
        private bool ContainsSpecialCharacter(string str)  //检查字符串中是否有特殊字符
        {
            bool containsSpecialCharacter = false;
            if (str != string.Empty)
            {
                if (str.Contains("\\"))
                {
                    containsSpecialCharacter = true;
                }
                else
                {
                    char[] charArray = str.ToCharArray();
                    foreach (char ch in charArray)
                    {
                        switch (ch)
                        {
                            case '/':
                            case ':':
                            case '*':
                            case '?':
                            case '<':
                            case '>':
                            case '|':
                                containsSpecialCharacter = true;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            return containsSpecialCharacter;
        }
        #endregion

        #region - OKCommand -
        private RelayCommand<Window> _ok;

        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok
                    ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        /// <summary>
        /// Checks run in order (invalid file name characters, invalid path characters, path
        /// length), and the first failure shows its message and returns without closing; the checks
        /// see the name as typed, before any extension is added.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            if (AppUtility.ContainsInvalidFileNameChars(_idbFileName))
            {
                MessageBox.Show(Service.MessageService.GetMessage(42, null), "Q-MIDI",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Path.Combine adds no separator when the directory already ends with one, as it does
            // after browsing.
            string filePathName = Path.Combine(_idbFileDirectory, _idbFileName);
            if (AppUtility.ContainsInvalidPathChars(filePathName))
            {
                MessageBox.Show(Service.MessageService.GetMessage(42, null), "Q-MIDI",
                     MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!AppUtility.IsValidFilePathLength(filePathName))
            {
                MessageBox.Show(Service.MessageService.GetMessage(75, null), "Q-MIDI",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The case-insensitive test means "song.IDB3" is kept as is, while "song" becomes
            // "song.idb3"; only the local path changes, not IdbFileName.
            if (!filePathName.ToLower().EndsWith(".idb3"))
            {
                filePathName += ".idb3";
            }

            // If the file already exists the user must answer Yes to go on; No leaves the dialog
            // open.
            if (File.Exists(filePathName))
            {
                if (MessageBox.Show(Service.MessageService.GetMessage(1036, new string[] { filePathName }), "Q-MIDI",
                     MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // Setting DialogResult needs a window opened with ShowDialog, as WPF throws otherwise;
            // a null window means nothing is closed.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }
        #endregion

        #region - CancelCommand -
        private RelayCommand<Window> _cancel;
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel
                    ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }
        /// <summary>
        /// Closes with a false dialog result without any checks; a null window does nothing.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }
        #endregion
        #endregion

        #region - Bindable Properties -

        /// <summary>
        /// Unlike the other view models here, these setters raise PropertyChanged even when the
        /// value is unchanged.
        /// </summary>
        public string IdbFileName
        {
            get { return _idbFileName; }
            set
            {
                _idbFileName = value;
                this.RaisePropertyChanged("IdbFileName");
            }
        }
        public string IdbFileDirectory
        {
            get { return _idbFileDirectory; }
            set
            {
                _idbFileDirectory = value;
                this.RaisePropertyChanged("IdbFileDirectory");
            }
        }
        #endregion
    }
}
