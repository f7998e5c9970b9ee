/*
 * Validates the new names entered for a batch of files before a rename dialog may close, and does
 * not rename anything itself. The constructor takes the existing file names and the rows to check.
 * A preview-text command keeps disallowed characters out of the name box. On OK, each row is
 * checked and at most one message is collected per failing row. If any row fails, all messages are
 * shown in a single message box and the dialog stays open; otherwise it closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.File;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;

namespace QMelody.Ui.ViewModel
{
    using File = System.IO.File;

    public class ChangeFileNameViewModel : ViewModelBase
    {
        /// <summary>
        /// Each view model creates its own DialogService instance.
        /// </summary>
        private DialogService DialogService { get; } = new DialogService();
        private ObservableCollection<ChangeFileNameModel> _changeFileCollection;
        private RelayCommand<Window> _okBtnCommand;
        private RelayCommand<TextCompositionEventArgs> _previewNameTextInputCommand;

        /// <summary>
        /// Both arguments are stored as given; FileList is only read, and its entries are compared
        /// by name without extension.
        /// </summary>
        public ChangeFileNameViewModel(List<string> allFile, ObservableCollection<ChangeFileNameModel> changeCollection)
        {
            FileList = allFile;
            ChangeFileCollection = changeCollection;
        }

        public List<string> FileList { get; }
        public ObservableCollection<ChangeFileNameModel> ChangeFileCollection
        {
            get => _changeFileCollection;
            set
            {
                _changeFileCollection = value;
                RaisePropertyChanged(nameof(ChangeFileCollection));
            }
        }
        public ICommand PreviewNameTextInputCommand => _previewNameTextInputCommand ??
                                                (_previewNameTextInputCommand =
                                                    new RelayCommand<TextCompositionEventArgs>(PatchNameTextInput,
                                                       false));

        private void PatchNameTextInput(TextCompositionEventArgs e)
        {
            // The pattern matches any character that is neither a word character nor a hyphen. For
            // example, "." or a space is rejected, while "a", "_", "-" and "7" pass.
            Regex numberRegex = new Regex(@"[^\w-]+");
            if (numberRegex.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        public ICommand OkButtonCommand => _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick, false));

        private void OkClick(Window e)
        {
            if (e == null) return;
            Dictionary<ChangeFileNameModel, string> exceptionDic = new Dictionary<ChangeFileNameModel, string>();
            // Records target paths claimed by earlier rows, ignoring case. So rows renamed to
            // "Song" and "song" in the same folder collide.
            HashSet<string> claimedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ChangeFileNameModel changeDataContext in ChangeFileCollection)
            {
                try
                {
                    string extension = Path.GetExtension(changeDataContext.OriginalFilePath);
                    // Rows whose original path has no extension, or no directory, are skipped
                    // without any message.
                    if (string.IsNullOrEmpty(extension))
                    {
                        continue;
                    }

                    string directoryName = Path.GetDirectoryName(changeDataContext.OriginalFilePath);
                    if (string.IsNullOrEmpty(directoryName))
                    {
                        continue;
                    }

                    string changeFileName = changeDataContext.ChangeFileName;
                    // For example, "C:\a\old.wav" with the new name "new" gives "C:\a\new.wav".
                    // The path is built before the empty check, which only adds a message.
                    string filePath = Path.Combine(directoryName, changeFileName + extension);
                    if (string.IsNullOrEmpty(changeFileName))
                    {
                        exceptionDic.Add(changeDataContext, $"Change Name is empty for {changeDataContext.OriginalFileName}.");
                        continue;
                    }

                    // A row conflicts if any listed name without extension equals the new name, or
                    // if an earlier row already claimed the same path. Here the FileList
                    // comparison is case-sensitive, unlike claimedPaths. When FileList matches,
                    // Add is short-circuited and the path is not claimed.
                    bool isAlreadyExist =
                        FileList.Any(f => Path.GetFileNameWithoutExtension(f) == changeFileName) ||
                        !claimedPaths.Add(filePath);
                    string exceptionMesage = ResourceHelp.GetResourceValue<string>(MessageType.M0014);
                    if (isAlreadyExist)
                    {
                        exceptionDic.Add(changeDataContext, string.Format(exceptionMesage, filePath));
                        continue;
                    }
                   
                    // A path with no file on disk passes. An existing file gets the same message
                    // as a name conflict.
                    if (!File.Exists(filePath))
                    {
                        continue;
                    }
                    exceptionDic.Add(changeDataContext,
                        string.Format(exceptionMesage, filePath));
                }
                catch (Exception)
                {
                    // A row whose path handling throws is skipped with no message, so it does not
                    // block closing.
                    continue;
                }
            }

            // Any message blocks closing. The messages are joined with line breaks into one box.
            if (exceptionDic.Count > 0)
            {
                string str = String.Join(" \r\n", exceptionDic.Values);
                DialogService.ShowMessageBox(this, str, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand,
                    true);
                return;
            }
            // Reached only when every row passed or was skipped.
            e.DialogResult = true;
        }
    }
}
