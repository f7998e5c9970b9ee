/*
 * Backs a dialog that collects a package file name and target directory and closes with an
 * accepted or cancelled result. FilePath joins the two fields on each read. Commands are created
 * lazily on first access and then reused. OK closes the window only when the name is non-empty and
 * AppUtility.ContainsInvalidFileNameChars returns false; otherwise the window stays open without a
 * message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Utility;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
    public class ExportMidiPackageViewModel : ViewModelBase
    {
        string _fileName = string.Empty;
        string _fileDirectory = string.Empty;
        /// <summary>
        /// Starts with the name "Default" and a fixed default directory, so OK can succeed before
        /// the user edits anything.
        /// </summary>
        public ExportMidiPackageViewModel()
        {
            _fileName = "Default";
            _fileDirectory = @"C:\Fabrikam\Q-MIDI";
        }

        /// <summary>
        /// Computed on each read from the current fields, for example directory "D:\Out" and name
        /// "Song" give "D:\Out\Song"; Path.Combine returns the name alone if the name is itself a
        /// rooted path.
        /// </summary>
        public string FilePath
        {
            get
            {
                return Path.Combine(_fileDirectory, _fileName);
            }
        }
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                if (_fileName == value)
                    return;
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }
        public string FileDirectory
        {
            get
            {
                return _fileDirectory;
            }
            set
            {
                if (_fileDirectory == value)
                    return;
                _fileDirectory = value;
                RaisePropertyChanged("FileDirectory");
            }
        }

        RelayCommand _fileBrowse;
        public RelayCommand FileBrowseCommand
        {
            get
            {
                if (_fileBrowse == null)
                    _fileBrowse = new RelayCommand(ExecuteFileBrowse);
                return _fileBrowse;
            }
        }

        RelayCommand _addMidFile;
        public RelayCommand AddMidFileCommand
        {
            get
            {
                if (_addMidFile == null)
                    _addMidFile = new RelayCommand(ExecuteAddMidFile);
                return _addMidFile;
            }
        }

        /// <summary>
        /// The command takes the DataGrid as its parameter, so the view must pass the grid through
        /// CommandParameter.
        /// </summary>
        RelayCommand<DataGrid> _removeMidFile;
        public RelayCommand<DataGrid> RemoveMidFileCommand
        {
            get
            {
                if (_removeMidFile == null)
                    _removeMidFile = new RelayCommand<DataGrid>(ExecuteRemoveMidFile);
                return _removeMidFile;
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
        void ExecuteFileBrowse()
        {
        }

        void ExecuteAddMidFile()
        {
        }

        void ExecuteRemoveMidFile(DataGrid dataGrid)
        {
        }

        /// <summary>
        /// WPF allows DialogResult to be set only on a window opened with ShowDialog, so OK and
        /// Cancel expect a modal window; a null window is ignored.
        /// </summary>
        void ExecuteOk(Window win)
        {
            if (_fileName != string.Empty && _fileName != "")
            {
                // Both checks must pass before the dialog closes: a name such as "a|b" fails here
                // and leaves the window open.
                if (!AppUtility.ContainsInvalidFileNameChars(_fileName))
                {
                    if (win != null)
                    {
                        win.DialogResult = true;
                        win.Close();
                    }
                }
            }
        }
        void ExecuteCancel(Window win)
        {
            if (win != null)
            {
                // A false DialogResult tells the caller to discard whatever was typed.
                win.DialogResult = false;
                win.Close();
            }
        }
    }
}
