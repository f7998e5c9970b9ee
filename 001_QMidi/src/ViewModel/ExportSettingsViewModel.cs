/*
 * Backs an export settings dialog that holds one export folder, chosen through a Windows Forms
 * folder picker, and closes its window with an accepted or cancelled result. The picker opens at
 * the current folder. ExportFolder changes only when the picker returns OK. The commands are
 * created on first access and then reused.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows;
using System.Windows.Forms;

namespace Q_Midi.ViewModel
{
    public class ExportSettingsViewModel: ViewModelBase
    {
        public ExportSettingsViewModel()
        {

        }
        /// <summary>
        /// Empty at start, so the first picker opens at its default location.
        /// </summary>
        string _exportFolder=string.Empty;

        RelayCommand _folderBrowser;
        public RelayCommand FolderBrowserCommand
        {
            get
            {
                if (_folderBrowser == null)
                    _folderBrowser = new RelayCommand(ExecuteFolderBrowser);
                return _folderBrowser;
            }
        }
        RelayCommand<Window> _ok;
        public RelayCommand<Window> OkCommand
        {
            get
            {
                if (_ok == null)
                    _ok = new RelayCommand<Window>(ExecuteOk);
                return _ok;
            }
        }
        RelayCommand<Window> _cancel;
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                if (_cancel == null)
                    _cancel = new RelayCommand<Window>(ExecuteCancel);
                return _cancel;
            }
        }

        void ExecuteFolderBrowser()
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "Export Folder";
            fbd.ShowNewFolderButton = true;
            // Seeding the picker lets the user start from the folder already chosen.
            fbd.SelectedPath = _exportFolder;
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Assigning through the property, not the field, raises ExportFolder so the bound
                // text updates; a cancelled picker leaves the value unchanged.
                ExportFolder = fbd.SelectedPath;
            }
        }
        /// <summary>
        /// Setting DialogResult requires a window opened with ShowDialog; a null window is ignored.
        /// </summary>
        void ExecuteOk(Window window)
        {
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }
        void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }
        public string ExportFolder
        {
            get
            {
                return _exportFolder;
            }
            set
            {
                // Reselecting the same folder raises nothing.
                if (_exportFolder == value)
                    return;
                _exportFolder = value;
                RaisePropertyChanged("ExportFolder");
            }
        }
    }
}
