/*
 * Keeps an observable copy of the project's source wave files and runs the commands that import,
 * remove, reorder, export and rename them. Project-service events (load, close, IDB switch, wave
 * added, removed, changed or reindexed) all end in RefreshWavFiles, which rebuilds the list from
 * QMidiProjectService.SourceWavFiles. Communicating-service edit events track which instrument or
 * percussion is being edited, so NewPitchSectionCommand knows where to add a subpatch. Both drop
 * and the add dialog feed AddWavFiles, which filters the paths before handing the accepted ones to
 * the project service. Editing commands first check CanEditProject.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 波形文件管理器的视图模型：当前IDB的源波形文件，导入波形，以及用波形新建子音色。
    /// </summary>
    public class WavFileManagerViewModel : ViewModelBase
    {
        #region Fields

        private QMidiProjectService _projectService = null;
        private DialogService _dialogService = null;
        private CommunicatingService _communicatingService = null;
        /// <summary>
        /// Captured at construction. RefreshWavFiles posts back to this context when an event
        /// arrives on another thread. If the object is built where Current is null, refreshes run
        /// inline on whichever thread raised the event.
        /// </summary>
        private SynchronizationContext _synchronizationContext = null;

        /// <summary>
        /// The same collection instance is kept for the whole lifetime; it is only cleared and
        /// refilled, so views bound to WavFiles never need to rebind.
        /// </summary>
        private ObservableCollection<WavFile> _wavFiles = new ObservableCollection<WavFile>();
        private WavFile _selectedWavFile = null;

        /// <summary>
        /// The IC series decides whether an added wave is supported. It stays NY7 until a project
        /// with current demo settings is loaded or the series-changed event arrives.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;
        /// <summary>
        /// At most one of _instrument and _percussion is non-null, because every handler that sets
        /// one clears the other. Both null means no edit target, and NewPitchSection then does
        /// nothing.
        /// </summary>
        private Instrument _instrument = null;
        private Percussion _percussion = null;

        /// <summary>
        /// Each command is created on first access and cached, so the view always binds to the same
        /// instance.
        /// </summary>
        private RelayCommand _addWav;
        private RelayCommand<WavFile> _removeWav;
        private RelayCommand<WavFile> _moveUpWav;
        private RelayCommand<WavFile> _moveDownWav;
        private RelayCommand<WavFile> _exportWav;
        private RelayCommand<WavFile> _renameWav;
        private RelayCommand _newPitchSection;
        private RelayCommand<DragEventArgs> _dragOver;
        private RelayCommand<DragEventArgs> _drop;

        #endregion

        #region Constructor

        public WavFileManagerViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            _projectService = projectService;
            _projectService.ProjectLoaded += ProjectService_ProjectLoaded;
            _projectService.ProjectClosed += ProjectService_ProjectClosed;
            _projectService.IcSeriesChanged += ProjectService_IcSeriesChanged;
            // CurrentIdbChanged, WavFileAdded and WavFileRemoved share one handler because all
            // three carry IdbFileEventArgs, whose messages it forwards before refreshing.
            _projectService.CurrentIdbChanged += ProjectService_WavFilesChanged;
            _projectService.WavFileAdded += ProjectService_WavFilesChanged;
            _projectService.WavFileRemoved += ProjectService_WavFilesChanged;
            _projectService.WavFileChanged += ProjectService_WavFileChanged;
            _projectService.WavFileIndexChanged += ProjectService_WavFileIndexChanged;

            _dialogService = dialogService;

            _communicatingService = communicatingService;
            _communicatingService.EditInstrument += CommunicatingService_EditInstrument;
            _communicatingService.EditPercussion += CommunicatingService_EditPercussion;
            _communicatingService.EditPitchSection += CommunicatingService_EditPitchSection;
            _communicatingService.EditTimbre += CommunicatingService_EditTimbre;
            _communicatingService.ClearAll += CommunicatingService_ClearAll;

            _synchronizationContext = SynchronizationContext.Current;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Source wave files of the current IDB.
        /// </summary>
        public ObservableCollection<WavFile> WavFiles
        {
            get { return _wavFiles; }
        }

        public WavFile SelectedWavFile
        {
            get { return _selectedWavFile; }
            // Only a non-null selection is reported to the communicating service; clearing the
            // selection sends no report.
            set
            {
                if (_selectedWavFile == value)
                {
                    return;
                }
                _selectedWavFile = value;
                RaisePropertyChanged("SelectedWavFile");
                if (_selectedWavFile != null)
                {
                    _communicatingService.ReportWavInfoChanged(_selectedWavFile);
                }
            }
        }

        #endregion

        #region Commands

        public RelayCommand AddWavCommand
        {
            get { return _addWav ?? (_addWav = new RelayCommand(ExecuteAddWav)); }
        }

        public RelayCommand<WavFile> RemoveWavCommand
        {
            get { return _removeWav ?? (_removeWav = new RelayCommand<WavFile>(ExecuteRemoveWav)); }
        }

        public RelayCommand<WavFile> MoveUpWavCommand
        {
            get { return _moveUpWav ?? (_moveUpWav = new RelayCommand<WavFile>(ExecuteMoveUpWav)); }
        }

        public RelayCommand<WavFile> MoveDownWavCommand
        {
            get { return _moveDownWav ?? (_moveDownWav = new RelayCommand<WavFile>(ExecuteMoveDownWav)); }
        }

        public RelayCommand<WavFile> ExportWavCommand
        {
            get { return _exportWav ?? (_exportWav = new RelayCommand<WavFile>(ExecuteExportWav)); }
        }

        public RelayCommand<WavFile> RenameWavCommand
        {
            get { return _renameWav ?? (_renameWav = new RelayCommand<WavFile>(ExecuteRenameWav)); }
        }

        /// <summary>
        /// Adds a subpatch made of one of the wave files to the edited instrument or percussion.
        /// </summary>
        public RelayCommand NewPitchSectionCommand
        {
            get { return _newPitchSection ?? (_newPitchSection = new RelayCommand(ExecuteNewPitchSection)); }
        }

        public RelayCommand<DragEventArgs> DragOverCommand
        {
            get { return _dragOver ?? (_dragOver = new RelayCommand<DragEventArgs>(ExecuteDragOver)); }
        }

        public RelayCommand<DragEventArgs> DropCommand
        {
            get { return _drop ?? (_drop = new RelayCommand<DragEventArgs>(ExecuteDrop)); }
        }

        #endregion

        #region Event Handler

        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            // If the loaded project has no current demo settings, the previous IC series is kept
            // rather than reset.
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                _icSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
            }
            // The list is refreshed even when the series was not updated, so it follows the newly
            // loaded project.
            RefreshWavFiles();
        }

        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            // Closing drops the edit target and empties the list, but keeps _icSeries until the
            // next load or series change.
            _instrument = null;
            _percussion = null;
            _wavFiles.Clear();
        }

        private void ProjectService_IcSeriesChanged(object sender, ProjectEventArgs e)
        {
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                _icSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
            }
        }

        private void ProjectService_WavFilesChanged(object sender, IdbFileEventArgs e)
        {
            // Messages from the service, such as problems found while adding, are shown before the
            // list is rebuilt.
            if (e.Messages != null && e.Messages.Count > 0)
            {
                _communicatingService.ReportMessages(e.Messages);
            }
            RefreshWavFiles();
        }

        private void ProjectService_WavFileChanged(object sender, EditWavFileEventArgs e)
        {
            RefreshWavFiles();
        }

        private void ProjectService_WavFileIndexChanged(object sender, WavFileIndexChangedEventArgs e)
        {
            RefreshWavFiles();
        }

        private void CommunicatingService_EditInstrument(object sender, EditInstrumentEventArgs e)
        {
            _instrument = e.EditInstrument;
            _percussion = null;
        }

        private void CommunicatingService_EditPercussion(object sender, EditPercussionEventArgs e)
        {
            _instrument = null;
            _percussion = e.EditPercussion;
        }

        private void CommunicatingService_EditPitchSection(object sender, EditPitchSectionEventArgs e)
        {
            // A pitch section is mapped to the instrument that owns it, so a new subpatch lands in
            // that instrument. A null pitch section leaves no target.
            _instrument = e.EditPitchSection == null ? null : _projectService.GetInstrumentByPitchSection(e.EditPitchSection);
            _percussion = null;
        }

        private void CommunicatingService_EditTimbre(object sender, EditTimbreEventArgs e)
        {
            _instrument = null;
            // A timbre is mapped to its owning percussion; a null timbre leaves no target.
            _percussion = e.EditTimbre == null ? null : _projectService.GetPercussionByTimbre(e.EditTimbre);
        }

        private void CommunicatingService_ClearAll(object sender, EventArgs e)
        {
            _instrument = null;
            _percussion = null;
        }

        #endregion

        #region Command Handler

        private void ExecuteAddWav()
        {
            // Adding needs a current IDB to receive the waves, as well as an editable project.
            if (_projectService.GetCurrentIdbFile() == null || !_projectService.CanEditProject())
            {
                return;
            }
            // The dialog opens in the project directory. A null or empty result means the user
            // cancelled, and nothing is added.
            string[] filePaths = _dialogService.AddWav(_projectService.GetProjectDirectory());
            if (filePaths != null && filePaths.Length > 0)
            {
                AddWavFiles(filePaths);
            }
        }

        private void ExecuteRemoveWav(WavFile wavFile)
        {
            if (wavFile == null || !_projectService.CanEditProject())
            {
                return;
            }
            // Only a wave that is in use asks for confirmation (message 1003 with its name); any
            // answer but Yes cancels. An unused wave is removed without asking.
            if (_projectService.WavIsUsed(wavFile))
            {
                string message = MessageService.GetMessage(1003, new string[] { wavFile.Name });
                if (_dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            _projectService.RemoveWav(wavFile);
        }

        private void ExecuteMoveUpWav(WavFile wavFile)
        {
            if (wavFile != null && _projectService.CanEditProject())
            {
                // The service takes a list, so the single file is wrapped in one; the moved order
                // reaches the view through WavFileIndexChanged and a refresh.
                _projectService.MoveUpWavFile(new List<WavFile> { wavFile });
            }
        }

        private void ExecuteMoveDownWav(WavFile wavFile)
        {
            if (wavFile != null && _projectService.CanEditProject())
            {
                _projectService.MoveDownWavFile(new List<WavFile> { wavFile });
            }
        }

        private void ExecuteExportWav(WavFile wavFile)
        {
            // Export is not gated by CanEditProject, since it only copies the file out.
            if (wavFile == null)
            {
                return;
            }
            string filePath = _dialogService.ExportWav(_projectService.GetProjectDirectory(), Path.GetFileName(wavFile.FilePath));
            // An empty path from the dialog means cancel.
            if (filePath == string.Empty)
            {
                return;
            }
            try
            {
                // The overwrite flag is true, so an existing file at the chosen path is replaced.
                // Any failure shows the generic message 34 instead of the exception text.
                File.Copy(wavFile.FilePath, filePath, true);
                _dialogService.ShowMessageBox(MessageService.GetMessage(33), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                _dialogService.ShowMessageBox(MessageService.GetMessage(34), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Renames a wave file on disk and in every IDB of the project.
        /// </summary>
        private void ExecuteRenameWav(WavFile wavFile)
        {
            if (wavFile == null || !_projectService.CanEditProject())
            {
                return;
            }
            // Collects the extensionless names of every other source wave so the dialog can tell
            // which names are taken. The file being renamed is left out, so its current name is
            // not counted against it.
            List<string> usedNames = new List<string>();
            foreach (WavFile sourceWavFile in QMidiProjectService.SourceWavFiles)
            {
                if (sourceWavFile != wavFile)
                {
                    usedNames.Add(Path.GetFileNameWithoutExtension(sourceWavFile.FilePath));
                }
            }
            // An empty string from the dialog means cancel.
            string newName = _dialogService.EditName(Path.GetFileNameWithoutExtension(wavFile.FilePath), usedNames, UiService.GetValueByKey("Rename"));
            if (newName != string.Empty)
            {
                // Only the name changes; the directory and extension are kept. For example,
                // renaming D\piano.wav to "bass" gives D\bass.wav.
                _projectService.RenameWav(wavFile.FilePath, Path.Combine(Path.GetDirectoryName(wavFile.FilePath), newName + Path.GetExtension(wavFile.FilePath)));
            }
        }

        private void ExecuteNewPitchSection()
        {
            if ((_instrument == null && _percussion == null) || !_projectService.CanEditProject())
            {
                return;
            }
            WavFile wavFile = _dialogService.NewPitchSection();
            if (wavFile == null)
            {
                return;
            }

            // With an instrument as the target, the wave becomes one more pitch section of it.
            if (_instrument != null)
            {
                _projectService.AddPitchSection2(_instrument, new List<WavFile> { wavFile });
            }
            else if (_percussion.Timbres.Count > 0)
            {
                string message = MessageService.GetMessage(1001, new string[] { "1" });
                _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            else
            {
                _projectService.NewTimbre(_percussion, wavFile);
            }
        }

        private void ExecuteDragOver(DragEventArgs e)
        {
            string[] filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Dragging is accepted only when the data is a file list, a current IDB exists and the
            // project is editable.
            bool canDrop = filePaths != null && _projectService.GetCurrentIdbFile() != null && _projectService.CanEditProject();
            if (canDrop)
            {
                foreach (string filePath in filePaths)
                {
                    // The extension test ignores case, and one non-wave path rejects the whole
                    // drag. For example, {"a.WAV", "b.txt"} gives DragDropEffects.None.
                    if (!filePath.ToLower().EndsWith(".wav"))
                    {
                        canDrop = false;
                        break;
                    }
                }
            }
            e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
            // Marking the event handled keeps the chosen effect from being overridden by other
            // handlers.
            e.Handled = true;
        }

        private void ExecuteDrop(DragEventArgs e)
        {
            string[] filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];
            // The drag-over checks are repeated here, because a drop is a separate event.
            if (filePaths == null || _projectService.GetCurrentIdbFile() == null || !_projectService.CanEditProject())
            {
                return;
            }
            foreach (string filePath in filePaths)
            {
                // Every name must pass the subpatch name check before any file is added. The first
                // failing name shows message 79 and aborts the whole drop, so nothing is added.
                if (!AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(filePath)))
                {
                    MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }
            }
            AddWavFiles(filePaths);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds wave files the IC series supports and the IDB does not hold yet; the others are reported.
        /// </summary>
        private void AddWavFiles(string[] filePaths)
        {
            // Each path passes three checks in order: the first failure records one message and
            // skips the path. For example, given {"a.wav", "b.mp3"} with a.wav supported and new,
            // b.mp3 gets message 1022 and only a.wav is added.
            List<Message> messages = new List<Message>();
            List<string> validFilePaths = new List<string>();
            foreach (string filePath in filePaths)
            {
                // Message 1022 covers both a wrong extension (case-insensitive) and a file that
                // does not exist.
                if (!filePath.ToLower().EndsWith(".wav") || !File.Exists(filePath))
                {
                    messages.Add(MessageService.GetMessage(1022, MessageType.Error, new string[] { Path.GetFileName(filePath) }));
                    continue;
                }
                // Names are compared without the directory, so a file whose name the project
                // service already counts as a duplicate is refused even when it comes from a
                // different folder.
                if (_projectService.DuplicateWavFileName(Path.GetFileName(filePath)))
                {
                    messages.Add(MessageService.GetMessage(1002, MessageType.Error, new string[] { Path.GetFileName(filePath) }));
                    continue;
                }
                // The IC series check returns null when the wave is supported; otherwise it
                // returns the message to report.
                Message message = _projectService.IsSupportWav(filePath, _icSeries, true);
                if (message != null)
                {
                    messages.Add(message);
                    continue;
                }
                validFilePaths.Add(filePath);
            }

            // All rejections are reported in one batch before the accepted files are added in a
            // single call.
            if (messages.Count > 0)
            {
                _communicatingService.ReportMessages(messages);
            }
            if (validFilePaths.Count > 0)
            {
                _projectService.AddWav(validFilePaths.ToArray());
            }
        }

        private void RefreshWavFiles()
        {
            // When called on a thread other than the captured one, the method posts itself there
            // and returns, so the bound collection is only changed on that context.
            if (_synchronizationContext != null && SynchronizationContext.Current != _synchronizationContext)
            {
                _synchronizationContext.Post(state => RefreshWavFiles(), null);
                return;
            }

            // The list is rebuilt from scratch in the order of SourceWavFiles, which is how
            // reordering, renaming and removal show up in the view.
            _wavFiles.Clear();
            foreach (WavFile wavFile in QMidiProjectService.SourceWavFiles)
            {
                _wavFiles.Add(wavFile);
            }
        }

        #endregion
    }
}
