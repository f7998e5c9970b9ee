/*
 * Wraps WPF and WinForms dialogs for view models: message boxes, file and folder pickers, windows
 * bound to a view model, about and history windows, and a progress dialog. Most methods look up
 * the open MainWindow through WindowExists and make it the owner, so dialogs stay in front of it.
 * The progress dialog is shown modally and is later updated and closed by finding it again by
 * type. The sender parameters are not used.
 */
using Nyquest.Gui.Wpf;
using QMelody.Ui.Infomation.DialogInfo;
using QMelody.Ui.View;
using QMelody.Ui.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace QMelody.Ui.Service
{
    class DialogService
    {
        /// <summary>
        /// Passes straight through to ShowMessage; the box is owned by MainWindow only when isOwner
        /// is true and a MainWindow is open, otherwise it has no owner.
        /// </summary>
        public MessageBoxResult ShowMessageBox(object sender, string message, string title, MessageBoxButton msbButton, MessageBoxImage msbImage, bool isOwner = true)
        {
            string msg = message;
            string caption = title;

            return ShowMessage(msg, caption, msbButton, msbImage, isOwner);
        }

        MessageBoxResult ShowMessage(string message, string title, MessageBoxButton msbButton, MessageBoxImage msbImage, bool isOwner = true)
        {
            string caption = title;
            string msg = message;

            // WindowExists calls the callback exactly once, with the MainWindow or with null, so
            // mainWindow is set before the check below.
            Window? mainWindow = null;
            WindowExists(w =>
            {
                mainWindow = w;
            }, typeof(MainWindow));

            if (isOwner && mainWindow != null)
            {
                return MessageBox.Show(mainWindow, msg, caption, msbButton, msbImage);
            }
            else
            {
                return MessageBox.Show(msg, caption, msbButton, msbImage);
            }
        }

        /// <summary>
        /// Returns true only when the user confirms; on cancel filePaths is still an empty list,
        /// never null.
        /// </summary>
        public bool OpenFileDialog(object sender, OpenFileInfo openFileInfo, out List<string> filePaths)
        {
            filePaths = new List<string>();

            var openFileDialog = new Microsoft.Win32.OpenFileDialog()
            {
                Title = openFileInfo.Title,
                Multiselect = openFileInfo.MultiSelect,
                Filter = openFileInfo.Filter,
                RestoreDirectory = openFileInfo.RestoreDirectory
            };

            bool? result = openFileDialog.ShowDialog();

            if (result != true)
            {
                return false;
            }

            // FileNames holds every selected path, so there is one entry unless MultiSelect is
            // set.
            filePaths = openFileDialog.FileNames.ToList();

            return true;
        }

        public bool SaveFileDialog(object sender, SaveFileInfo saveFileInfo, out List<string> filePaths)
        {
            filePaths = new List<string>();

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog()
            {
                Title = saveFileInfo.Title,
                FileName = saveFileInfo.FileName,
                Filter = saveFileInfo.Filter,
                RestoreDirectory = saveFileInfo.RestoreDirectory,
            };

            bool? result = saveFileDialog.ShowDialog();

            if (result != true)
            {
                return false;
            }

            // FileNames is used so the result has the same list shape as OpenFileDialog's.
            filePaths = saveFileDialog.FileNames.ToList();

            return true;
        }

        public bool FolderBrowserDialog(object sender, string defaultPath, out string selectPath)
        {
            selectPath = string.Empty;

            var folderBrowserDialog = new WinForms.FolderBrowserDialog();

            // A default path that doesn't exist is ignored, and the dialog opens at its own
            // starting folder.
            if (Directory.Exists(defaultPath))
            {
                folderBrowserDialog.SelectedPath = defaultPath;
            }

            if (folderBrowserDialog.ShowDialog() != WinForms.DialogResult.OK)
            {
                return false;
            }

            selectPath = folderBrowserDialog.SelectedPath;

            return true;
        }

        public void Show<T>(object sender, object viewModel)
            where T : Window
        {
            try
            {
                // T is created through its parameterless constructor; Show is modeless, so this
                // returns at once and the window has no owner.
                var dialog = (Window?)Activator.CreateInstance(typeof(T));
                dialog!.DataContext = viewModel;
                dialog.Show();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool? ShowDialog<T>(object sender, object viewModel, bool isSettingOwner = true)
            where T : Window
        {
            return ShowDialog(sender, viewModel, isSettingOwner, typeof(T));
        }

        /// <summary>
        /// Any exception, such as a type that can't be created or a failure while showing, is
        /// reported as false, the same value a cancelled dialog returns.
        /// </summary>
        bool? ShowDialog(object sender, object viewModel, bool isSettingOwner, Type dialogType)
        {
            try
            {
                Window? mainWindow = null;
                WindowExists(w =>
                {
                    mainWindow = w;
                }, typeof(MainWindow));

                var dialog = (Window?)Activator.CreateInstance(dialogType);

                if (isSettingOwner)
                {
                    // When no MainWindow is open this sets Owner to null, leaving the dialog
                    // unowned.
                    dialog!.Owner = mainWindow;
                }

                dialog!.DataContext = viewModel;

                return dialog.ShowDialog();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public WinForms.DialogResult ShowAboutDialog(object sender)
        {
            Window? mainWindow = null;
            WindowExists(w =>
            {
                mainWindow = w;
            }, typeof(MainWindow));

            // The return value is always DialogResult.None; the about window's own result is not
            // passed back.
            var dialog = (Window)new AboutDialogWpf();
            dialog!.Owner = mainWindow;

            dialog.ShowDialog();

            return WinForms.DialogResult.None;
        }

        public WinForms.DialogResult ShowHistoryDialog(object sender, byte[] historyData)
        {
            Window? mainWindow = null;
            WindowExists(w =>
            {
                mainWindow = w;
            }, typeof(MainWindow));

            // The history bytes are wrapped in a stream for LoadHistory, which runs before
            // ShowDialog so the content is loaded when the window appears.
            var stream = new MemoryStream(historyData);

            var dialog = new RevisionHistoryWpf()
            {
                Owner = mainWindow,
            };

            dialog.LoadHistory(stream);

            dialog.ShowDialog();

            return WinForms.DialogResult.None;
        }


        /// <summary>
        /// Scans the application's open windows for the first one whose exact runtime type equals
        /// type, so subclasses don't match. It calls action once with that window, or once with
        /// null if none matches.
        /// </summary>
        public void WindowExists(Action<Window?> action, Type type)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.GetType() == type)
                {
                    action.Invoke(window);
                    return;
                }
            }
            action.Invoke(null);
        }

        public void ShowProgressDialog(string title)
        {
            Window? mainWindow = null;
            WindowExists(w =>
            {
                mainWindow = w;
            }, typeof(MainWindow));

            var data = new ProgressViewModel()
            {
                Title = title,
            };

            var dialog = new ProgressDialog()
            {
                DataContext = data
            };

            // Unlike the other dialogs, the owner is only assigned when a MainWindow exists.
            if (mainWindow != null)
            {
                dialog.Owner = mainWindow;
            }

            // ShowDialog is modal and blocks until the window closes, so percentage updates and
            // CloseProgressDialog have to come from code that runs while it is open.
            dialog.ShowDialog();
        }

        /// <returns>
        /// true   : 成功
        /// false  : 失敗
        /// </returns>
        public bool SetProgressDailogPercentage(double percentage)
        {
            // False means no ProgressDialog is open; if one is open but its DataContext isn't a
            // ProgressViewModel, nothing is updated and true is still returned.
            bool result = true;

            Window? dialog = null;
            WindowExists(w =>
            {
                dialog = w;
            }, typeof(ProgressDialog));

            if (dialog != null)
            {
                var progressViewModel = dialog.DataContext as ProgressViewModel;

                if (progressViewModel != null)
                {
                    progressViewModel.Percentage = percentage;
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        public void CloseProgressDialog()
        {
            Window? dialog = null;
            WindowExists(w =>
            {
                dialog = w;
            }, typeof(ProgressDialog));

            // Does nothing when no progress dialog is open, so a second call has no effect.
            if (dialog != null)
            {
                dialog.Close();
            }
        }
    }
}
