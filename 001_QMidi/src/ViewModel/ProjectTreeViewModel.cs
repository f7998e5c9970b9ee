/*
 * Keeps the project tree's bound collections of IDB files, MIDI files and MIDI packages in step
 * with QMidiProjectService, and turns tree commands into service calls. Every command is created
 * lazily. Most edit commands first ask CanEdit, then usually get a path from DialogService and
 * hand it to the service. The collections are only ever rebuilt from the service's lists, whenever
 * the service raises one of the events subscribed in the constructor. Messages the service
 * returns, or attaches to its event arguments, go to CommunicatingService. Changes reported on
 * disk are moved to the creating thread before the project is touched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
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
    /// 工程树的视图模型：工程的IDB文件、MIDI文件和MIDI包，及其命令。
    /// </summary>
    public class ProjectTreeViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Source of all project state; the collections below only mirror its lists.
        /// </summary>
        private QMidiProjectService _projectService = null;
        private DialogService _dialogService = null;
        private CommunicatingService _communicatingService = null;

        /// <summary>
        /// Bound by the tree and rebuilt wholesale by RefreshIdbFiles rather than edited item by
        /// item, so it holds a snapshot of the service's IDB list as of the last event.
        /// </summary>
        private ObservableCollection<IdbFile> _idbFiles = new ObservableCollection<IdbFile>();
        private IdbFile _currentIdbFile = null;
        /// <summary>
        /// RefreshMidFiles rebuilds this and _midPackFiles together, so any MIDI or package event
        /// repopulates both.
        /// </summary>
        private ObservableCollection<MidFile> _midFiles = new ObservableCollection<MidFile>();
        private ObservableCollection<MidPackFile> _midPackFiles = new ObservableCollection<MidPackFile>();
        /// <summary>
        /// Captured in the constructor, so it is the context of the thread that built the view
        /// model; ProjectService_MidChanged sends work back to it.
        /// </summary>
        private SynchronizationContext _synchronizationContext;

        /// <summary>
        /// Each command field stays null until its property is first read; after that the same
        /// instance is returned on every read.
        /// </summary>
        private RelayCommand _newIdb;
        private RelayCommand _addIdb;
        private RelayCommand _addNy5Idb;
        private RelayCommand<IdbFile> _removeIdb;
        private RelayCommand<IdbFile> _moveUpIdb;
        private RelayCommand<IdbFile> _moveDownIdb;
        private RelayCommand<IdbFile> _setCurrentIdb;
        private RelayCommand<IdbFile> _saveIdbAs;
        private RelayCommand _mergeIdb;
        private RelayCommand<DefaultIdbType> _addDefaultIdb;
        private RelayCommand _addMidi;
        private RelayCommand<MidFile> _removeMidi;
        private RelayCommand<MidFile> _moveUpMidi;
        private RelayCommand<MidFile> _moveDownMidi;
        private RelayCommand _selectAllMidi;
        private RelayCommand _unselectAllMidi;
        private RelayCommand<MidFile> _saveMidi;
        private RelayCommand<MidFile> _openMidi;
        private RelayCommand<MidPatchChange> _changePatch;
        private RelayCommand _addMidiPackage;
        private RelayCommand _exportMidiPackage;
        private RelayCommand<MidPackFile> _extractMidiPackage;
        private RelayCommand<MidFile> _deleteMidiPackageMidi;
        private RelayCommand<MidPackFile> _addMidiPackageMidi;
        private RelayCommand<MidPackFile> _saveMidiPackage;
        private RelayCommand<MidPackFile> _moveUpMidiPackage;
        private RelayCommand<MidPackFile> _moveDownMidiPackage;

        #endregion

        #region Constructor

        public ProjectTreeViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            _projectService = projectService;
            // Loading and closing a project share one handler, since either way both the IDB list
            // and the MIDI lists must be rebuilt.
            _projectService.ProjectLoaded += ProjectService_ProjectChanged;
            _projectService.ProjectClosed += ProjectService_ProjectChanged;
            // All IDB events, including a change of the current IDB, go to one handler that
            // reports any messages and rebuilds the IDB list.
            _projectService.IdbFileAdded += ProjectService_IdbFilesChanged;
            _projectService.IdbFileRemoved += ProjectService_IdbFilesChanged;
            _projectService.IdbFileIndexChanged += ProjectService_IdbFilesChanged;
            _projectService.CurrentIdbChanged += ProjectService_IdbFilesChanged;
            _projectService.MidiFileAdded += ProjectService_MidiFilesChanged;
            _projectService.MidiFileRemoved += ProjectService_MidiFilesChanged;
            _projectService.MidiFileReplaced += ProjectService_MidiFilesChanged;
            _projectService.MidiFileIndexChanged += ProjectService_MidiFilesChanged;
            // Package events, including changes to the MIDI files inside a package, end in
            // RefreshMidFiles, which rebuilds the plain MIDI list as well as the package list.
            _projectService.MidPackFileAdded += ProjectService_MidPackFilesChanged;
            _projectService.MidPackFileChanged += ProjectService_MidPackFilesChanged;
            _projectService.MidPackFileRemoved += ProjectService_MidPackFilesChanged;
            _projectService.MidPackFileIndexChanged += ProjectService_MidPackFilesChanged;
            _projectService.MidPackFileMidIndexChanged += ProjectService_MidPackFilesChanged;
            _projectService.MidPackFileMidiFileAdded += ProjectService_MidPackFilesChanged;
            _projectService.MidPackFileMidiFileRemoved += ProjectService_MidPackFilesChanged;
            // Handled apart from the others because its handler must move to the creating thread
            // before touching the project.
            _projectService.MidChanged += ProjectService_MidChanged;

            _dialogService = dialogService;
            _communicatingService = communicatingService;
            // The context current at construction is the one SyncMidFile later runs on, so the
            // view model should be built on the thread that owns the bound collections.
            _synchronizationContext = SynchronizationContext.Current;
        }

        #endregion

        #region Properties

        public ObservableCollection<IdbFile> IdbFiles
        {
            get { return _idbFiles; }
        }

        /// <summary>
        /// The IDB the instrument tree and the editors work on.
        /// </summary>
        public IdbFile CurrentIdbFile
        {
            get { return _currentIdbFile; }
            set
            {
                // Assigning the same value again returns early, so RefreshIdbFiles can set this on
                // every refresh without raising PropertyChanged each time.
                if (_currentIdbFile == value)
                {
                    return;
                }
                _currentIdbFile = value;
                RaisePropertyChanged("CurrentIdbFile");
            }
        }

        public ObservableCollection<MidFile> MidFiles
        {
            get { return _midFiles; }
        }

        public ObservableCollection<MidPackFile> MidPackFiles
        {
            get { return _midPackFiles; }
        }

        #endregion

        #region Commands

        public RelayCommand NewIdbCommand
        {
            // The first read builds the RelayCommand bound to ExecuteNewIdb, and later reads reuse
            // it; none of these commands supplies a CanExecute, so the Execute methods do their
            // own checks.
            get { return _newIdb ?? (_newIdb = new RelayCommand(ExecuteNewIdb)); }
        }

        public RelayCommand AddIdbCommand
        {
            get { return _addIdb ?? (_addIdb = new RelayCommand(ExecuteAddIdb)); }
        }

        /// <summary>
        /// Converts an NY5 IDB into an .idb3 file in the project's IDB folder and adds it.
        /// </summary>
        public RelayCommand AddNy5IdbCommand
        {
            get { return _addNy5Idb ?? (_addNy5Idb = new RelayCommand(ExecuteAddNy5Idb)); }
        }

        public RelayCommand<IdbFile> RemoveIdbCommand
        {
            // Generic commands receive the tree item as their parameter; the Execute methods do
            // nothing for a null parameter.
            get { return _removeIdb ?? (_removeIdb = new RelayCommand<IdbFile>(ExecuteRemoveIdb)); }
        }

        public RelayCommand<IdbFile> MoveUpIdbCommand
        {
            get { return _moveUpIdb ?? (_moveUpIdb = new RelayCommand<IdbFile>(ExecuteMoveUpIdb)); }
        }

        public RelayCommand<IdbFile> MoveDownIdbCommand
        {
            get { return _moveDownIdb ?? (_moveDownIdb = new RelayCommand<IdbFile>(ExecuteMoveDownIdb)); }
        }

        public RelayCommand<IdbFile> SetCurrentIdbCommand
        {
            get { return _setCurrentIdb ?? (_setCurrentIdb = new RelayCommand<IdbFile>(ExecuteSetCurrentIdb)); }
        }

        public RelayCommand<IdbFile> SaveIdbAsCommand
        {
            get { return _saveIdbAs ?? (_saveIdbAs = new RelayCommand<IdbFile>(ExecuteSaveIdbAs)); }
        }

        public RelayCommand MergeIdbCommand
        {
            get { return _mergeIdb ?? (_mergeIdb = new RelayCommand(ExecuteMergeIdb)); }
        }

        public RelayCommand<DefaultIdbType> AddDefaultIdbCommand
        {
            get { return _addDefaultIdb ?? (_addDefaultIdb = new RelayCommand<DefaultIdbType>(ExecuteAddDefaultIdb)); }
        }

        public RelayCommand AddMidiCommand
        {
            get { return _addMidi ?? (_addMidi = new RelayCommand(ExecuteAddMidi)); }
        }

        public RelayCommand<MidFile> RemoveMidiCommand
        {
            get { return _removeMidi ?? (_removeMidi = new RelayCommand<MidFile>(ExecuteRemoveMidi)); }
        }

        public RelayCommand<MidFile> MoveUpMidiCommand
        {
            get { return _moveUpMidi ?? (_moveUpMidi = new RelayCommand<MidFile>(ExecuteMoveUpMidi)); }
        }

        public RelayCommand<MidFile> MoveDownMidiCommand
        {
            get { return _moveDownMidi ?? (_moveDownMidi = new RelayCommand<MidFile>(ExecuteMoveDownMidi)); }
        }

        public RelayCommand SelectAllMidiCommand
        {
            get { return _selectAllMidi ?? (_selectAllMidi = new RelayCommand(ExecuteSelectAllMidi)); }
        }

        public RelayCommand UnselectAllMidiCommand
        {
            get { return _unselectAllMidi ?? (_unselectAllMidi = new RelayCommand(ExecuteUnselectAllMidi)); }
        }

        public RelayCommand<MidFile> SaveMidiCommand
        {
            get { return _saveMidi ?? (_saveMidi = new RelayCommand<MidFile>(ExecuteSaveMidi)); }
        }

        /// <summary>
        /// Opens a MIDI file in the marker editor (a double-click in the tree).
        /// </summary>
        public RelayCommand<MidFile> OpenMidiCommand
        {
            get { return _openMidi ?? (_openMidi = new RelayCommand<MidFile>(ExecuteOpenMidi)); }
        }

        public RelayCommand<MidPatchChange> ChangePatchCommand
        {
            get { return _changePatch ?? (_changePatch = new RelayCommand<MidPatchChange>(ExecuteChangePatch)); }
        }

        public RelayCommand AddMidiPackageCommand
        {
            get { return _addMidiPackage ?? (_addMidiPackage = new RelayCommand(ExecuteAddMidiPackage)); }
        }

        public RelayCommand ExportMidiPackageCommand
        {
            get { return _exportMidiPackage ?? (_exportMidiPackage = new RelayCommand(ExecuteExportMidiPackage)); }
        }

        public RelayCommand<MidPackFile> ExtractMidiPackageCommand
        {
            get { return _extractMidiPackage ?? (_extractMidiPackage = new RelayCommand<MidPackFile>(ExecuteExtractMidiPackage)); }
        }

        public RelayCommand<MidFile> DeleteMidiPackageMidiCommand
        {
            get { return _deleteMidiPackageMidi ?? (_deleteMidiPackageMidi = new RelayCommand<MidFile>(ExecuteDeleteMidiPackageMidi)); }
        }

        public RelayCommand<MidPackFile> AddMidiPackageMidiCommand
        {
            get { return _addMidiPackageMidi ?? (_addMidiPackageMidi = new RelayCommand<MidPackFile>(ExecuteAddMidiPackageMidi)); }
        }

        public RelayCommand<MidPackFile> SaveMidiPackageCommand
        {
            get { return _saveMidiPackage ?? (_saveMidiPackage = new RelayCommand<MidPackFile>(ExecuteSaveMidiPackage)); }
        }

        public RelayCommand<MidPackFile> MoveUpMidiPackageCommand
        {
            get { return _moveUpMidiPackage ?? (_moveUpMidiPackage = new RelayCommand<MidPackFile>(ExecuteMoveUpMidiPackage)); }
        }

        public RelayCommand<MidPackFile> MoveDownMidiPackageCommand
        {
            get { return _moveDownMidiPackage ?? (_moveDownMidiPackage = new RelayCommand<MidPackFile>(ExecuteMoveDownMidiPackage)); }
        }

        #endregion

        #region Event Handler

        private void ProjectService_ProjectChanged(object sender, ProjectEventArgs e)
        {
            // Rebuilds both sides because a new or closed project replaces every list at once; if
            // the service returns null lists, the refresh methods leave the collections empty.
            RefreshIdbFiles();
            RefreshMidFiles();
        }

        private void ProjectService_IdbFilesChanged(object sender, IdbFileEventArgs e)
        {
            // Messages travel with the event, so problems the service found while changing the IDB
            // list reach the message pane; a null or empty list is skipped.
            if (e.Messages != null && e.Messages.Count > 0)
            {
                _communicatingService.ReportMessages(e.Messages);
            }
            RefreshIdbFiles();
        }

        private void ProjectService_MidiFilesChanged(object sender, MidiFileEventArgs e)
        {
            if (e.Messages != null && e.Messages.Count > 0)
            {
                _communicatingService.ReportMessages(e.Messages);
            }
            // Reporting comes before refreshing; the refresh rebuilds both the MIDI and package
            // collections.
            RefreshMidFiles();
        }

        private void ProjectService_MidPackFilesChanged(object sender, MidPackFileEventArgs e)
        {
            if (e.Messages != null && e.Messages.Count > 0)
            {
                _communicatingService.ReportMessages(e.Messages);
            }
            // Package changes refresh through RefreshMidFiles, since that method rebuilds both
            // MIDI collections.
            RefreshMidFiles();
        }

        /// <summary>
        /// The file watcher reports a project MIDI file changed, renamed or deleted on disk; it runs on
        /// another thread, so the project is updated on the thread that created this view model.
        /// </summary>
        private void ProjectService_MidChanged(object sender, MidChangedEventArgs e)
        {
            // Send is synchronous: the calling thread waits until SyncMidFile has finished on the
            // captured context, including any message box it shows.
            _synchronizationContext.Send(SyncMidFile, e);
        }

        /// <summary>
        /// A changed file is reloaded and a renamed one follows its new name; for a deleted file the
        /// user may pick another MIDI file in its place (message 1006), else it leaves the project.
        /// </summary>
        private void SyncMidFile(object obj)
        {
            MidChangedEventArgs e = obj as MidChangedEventArgs;
            // Nothing to do for an argument of another type or when the service has no current
            // MIDI list.
            if (e == null || _projectService.GetCurrentMidFiles() == null)
            {
                return;
            }

            // A rename carries the old path in OldFullPath, and the project still holds that old
            // path, so it is the one to look up; for a change or delete OldFullPath is empty and
            // FullPath is used.
            string filePath = e.OldFullPath != string.Empty ? e.OldFullPath : e.FullPath;
            // Only GetCurrentMidFiles is searched, not the MIDI files held by packages; a path not
            // found there is ignored.
            MidFile midFile = _projectService.GetCurrentMidFiles().FirstOrDefault(file => file.FilePath == filePath);
            if (midFile == null)
            {
                return;
            }

            if (e.OldFullPath != string.Empty)
            {
                // Renamed: the project entry is moved from the old path to the new one.
                _projectService.ReplaceMidFile(midFile, e.OldFullPath, e.FullPath);
            }
            else if (File.Exists(e.FullPath))
            {
                // The file still exists at the same path, so its content changed and it is
                // reloaded in place.
                _projectService.ReloadMidFile(midFile);
            }
            else
            {
                // The file is gone from disk, so the user is asked whether to pick a replacement.
                string message = MessageService.GetMessage(1006, Path.GetFileName(e.FullPath));
                if (_dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                {
                    // The open dialog starts in the folder the deleted file was in; an empty
                    // result means no file was chosen.
                    string newFilePath = _dialogService.OpenMidi(Path.GetDirectoryName(e.FullPath));
                    if (newFilePath != string.Empty)
                    {
                        // Returning here keeps the replaced entry from being deleted below.
                        _projectService.ReplaceMidFile(midFile, e.FullPath, newFilePath);
                        return;
                    }
                }
                // Reached when the user answers No or picks no replacement, so the entry leaves
                // the project.
                _projectService.DeleteMidFile(e.FullPath);
            }
        }

        #endregion

        #region IDB

        private void ExecuteNewIdb()
        {
            // Without CanEdit the command silently does nothing.
            if (!CanEdit())
            {
                return;
            }
            // An empty path from the dialog means no file was chosen, and nothing is created.
            string filePath = _dialogService.NewIdb(_projectService.GetNewIdbInitialDirectory());
            if (filePath != string.Empty)
            {
                _projectService.CreateNewIdb(filePath);
            }
        }

        /// <summary>
        /// Adds an IDB (.idb, .idb2, .idb3) or SoundFont (.sf2) file. A file whose name is not plain ASCII or is
        /// already used by an IDB of the project is first copied under a new name into the IDB folder.
        /// </summary>
        private void ExecuteAddIdb()
        {
            if (!CanEdit())
            {
                return;
            }
            string filePath = _dialogService.OpenIdb2(_projectService.GetIdbFileDirectory());
            if (filePath == string.Empty)
            {
                return;
            }

            string name = Path.GetFileNameWithoutExtension(filePath);
            // Names of the IDBs already in the project, without extensions, so bank.idb and
            // Bank.idb3 yield the same bare name.
            List<string> usedNames = _projectService.GetIdbFiles().Select(idbFile => Path.GetFileNameWithoutExtension(idbFile.FilePath)).ToList();
            // Both sides are lowered before comparing, so a name clash is found regardless of
            // case.
            if (!AppUtility.CheckSubpatchWavFileName(name) || usedNames.Exists(usedName => usedName.ToLower() == name.ToLower()))
            {
                // The rename dialog gets a one-entry map from the old name to itself, plus the
                // used names; a null result, or one without the old name, is taken as a cancel.
                Dictionary<string, string> renameDic = _dialogService.RenameIdbFiles(new Dictionary<string, string> { { name, name } }, usedNames);
                if (renameDic == null || !renameDic.ContainsKey(name))
                {
                    return;
                }
                // The copy goes into the project's IDB folder under the chosen name and keeps the
                // source extension, e.g. bank.sf2 renamed to bank2 becomes bank2.sf2 there.
                string newFilePath = Path.Combine(_projectService.GetIdbFileDirectory(), renameDic[name] + Path.GetExtension(filePath));
                try
                {
                    // Overwrite is on, so an existing file of the new name in the IDB folder is
                    // replaced.
                    File.Copy(filePath, newFilePath, true);
                }
                catch (Exception ex)
                {
                    // A failed copy shows the exception text and adds nothing.
                    _dialogService.ShowMessageBox(ex.Message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                filePath = newFilePath;
            }

            // Either the original path or the renamed copy is added, as a one-element array.
            _projectService.AddOldNewIdbFiles(new string[] { filePath });
        }

        private void ExecuteAddNy5Idb()
        {
            if (!CanEdit())
            {
                return;
            }
            string filePath = _dialogService.AddNy5Idb();
            if (filePath != string.Empty)
            {
                // The NY5 file is first converted by OpenNy5Idb, and its result is what gets
                // added.
                _projectService.AddNewIdb(_projectService.OpenNy5Idb(filePath));
            }
        }

        private void ExecuteRemoveIdb(IdbFile idbFile)
        {
            if (idbFile != null && CanEdit())
            {
                _projectService.RemoveIdb(idbFile);
            }
        }

        private void ExecuteMoveUpIdb(IdbFile idbFile)
        {
            if (idbFile != null && CanEdit())
            {
                // The service moves items by path lists, so a single item is wrapped in a
                // one-element list.
                _projectService.MoveUpIdbFile(new List<string> { idbFile.FilePath });
            }
        }

        private void ExecuteMoveDownIdb(IdbFile idbFile)
        {
            if (idbFile != null && CanEdit())
            {
                _projectService.MoveDownIdbFile(new List<string> { idbFile.FilePath });
            }
        }

        private void ExecuteSetCurrentIdb(IdbFile idbFile)
        {
            if (idbFile != null && CanEdit())
            {
                // CurrentIdbFile here changes only when the service raises an IDB event and
                // RefreshIdbFiles reads the new current IDB back.
                _projectService.SetCurrentIdb(idbFile);
            }
        }

        private void ExecuteSaveIdbAs(IdbFile idbFile)
        {
            if (idbFile == null || !CanEdit())
            {
                return;
            }
            // The dialog starts in the folder for new IDBs; the chosen path and the source IDB go
            // to SaveNewIdbFileAs.
            string filePath = _dialogService.SaveAsIdb(_projectService.GetNewIdbInitialDirectory());
            if (filePath != string.Empty)
            {
                _projectService.SaveNewIdbFileAs(filePath, idbFile);
            }
        }

        /// <summary>
        /// Merges another IDB into the current one, unless its files clash with the current IDB's
        /// (the clashes go to the error list); the other panes then show the merged IDB.
        /// </summary>
        private void ExecuteMergeIdb()
        {
            // Merging needs a current IDB to merge into.
            if (_projectService.GetCurrentIdbFile() == null || !CanEdit())
            {
                return;
            }
            string filePath = _dialogService.OpenIdb2(_projectService.GetIdbFileDirectory());
            if (filePath == string.Empty)
            {
                return;
            }
            // A null result means the chosen file could not be opened, and the merge stops.
            IdbFile idbFile = _projectService.OpenNewIdbFile(filePath);
            if (idbFile == null)
            {
                return;
            }
            // Checked before CombineIdb, so a merge with clashes changes nothing and the clashes
            // are only reported.
            List<Message> messages = _projectService.CheckMergeIdb(idbFile);
            if (messages.Count > 0)
            {
                _communicatingService.ReportMessages(messages);
                return;
            }
            _projectService.CombineIdb(idbFile);
            // Passes the service's current IDB, which now holds the merged content.
            _communicatingService.ReportIdbFileMerged(_projectService.GetCurrentIdbFile());
        }

        private void ExecuteAddDefaultIdb(DefaultIdbType type)
        {
            if (CanEdit())
            {
                // The type selects which built-in IDB the service adds.
                _projectService.AddDefaultIdb(type);
            }
        }

        #endregion

        #region MIDI

        private void ExecuteAddMidi()
        {
            if (!CanEdit())
            {
                return;
            }
            // Several files may be chosen; a null or empty array adds nothing.
            string[] filePaths = _dialogService.AddMidi(_projectService.GetMidiInitialDirectory());
            if (filePaths != null && filePaths.Length > 0)
            {
                // The service returns its problems here instead of putting them on an event, so
                // they are reported directly.
                List<Message> messages = _projectService.AddMidFiles(filePaths.ToList());
                if (messages != null && messages.Count > 0)
                {
                    _communicatingService.ReportMessages(messages);
                }
            }
        }

        private void ExecuteRemoveMidi(MidFile midFile)
        {
            if (midFile != null && CanEdit())
            {
                // RemoveMidi takes MidFile objects, unlike the move methods, which take paths.
                _projectService.RemoveMidi(new List<MidFile> { midFile });
            }
        }

        private void ExecuteMoveUpMidi(MidFile midFile)
        {
            if (midFile != null && CanEdit())
            {
                _projectService.MoveUpMidi(new List<string> { midFile.FilePath });
            }
        }

        private void ExecuteMoveDownMidi(MidFile midFile)
        {
            if (midFile != null && CanEdit())
            {
                _projectService.MoveDownMidi(new List<string> { midFile.FilePath });
            }
        }

        private void ExecuteSelectAllMidi()
        {
            // Neither select command checks CanEdit, so selection works even when editing is
            // refused.
            _projectService.SelectAllMid();
        }

        private void ExecuteUnselectAllMidi()
        {
            _projectService.UnselectAllMid();
        }

        /// <summary>
        /// Writes a MIDI file with its track volumes applied to the file chosen in a save dialog.
        /// </summary>
        private void ExecuteSaveMidi(MidFile midFile)
        {
            if (midFile != null && CanEdit())
            {
                // The save dialog is seeded with the file's current path.
                string filePath = _dialogService.SaveMidiAs(midFile.FilePath);
                if (filePath != string.Empty)
                {
                    _projectService.SaveMidFileAs(midFile, filePath);
                }
            }
        }

        private void ExecuteOpenMidi(MidFile midFile)
        {
            if (midFile != null)
            {
                // Opening only notifies CommunicatingService and has no CanEdit check, so it works
                // even when editing is refused.
                _communicatingService.ReportOpenMidFile(midFile);
            }
        }

        /// <summary>
        /// Changes the patch a channel of a MIDI file plays with.
        /// </summary>
        private void ExecuteChangePatch(MidPatchChange patchChange)
        {
            if (patchChange == null || !CanEdit())
            {
                return;
            }

            MidFile changeMidFile = null;
            MidChannel changeChannel = null;
            // The search covers the project's MIDI files and every MIDI file inside each package,
            // since a patch change may belong to either.
            List<MidFile> midFiles = new List<MidFile>(_projectService.GetCurrentMidFiles());
            foreach (MidPackFile midPackFile in _projectService.GetCurrentMidPackFiles())
            {
                midFiles.AddRange(midPackFile.MidFiles);
            }
            foreach (MidFile midFile in midFiles)
            {
                foreach (MidChannel channel in midFile.MidiChannels)
                {
                    // The first channel whose patch changes contain this object wins; both loops
                    // stop once it is found.
                    if (channel.MidPatchChanges.Contains(patchChange))
                    {
                        changeMidFile = midFile;
                        changeChannel = channel;
                        break;
                    }
                }
                if (changeMidFile != null)
                {
                    break;
                }
            }
            // A patch change that belongs to no loaded file is ignored.
            if (changeMidFile == null)
            {
                return;
            }

            // Percussion patches are chosen from the percussion name list, all others from the
            // instrument list.
            List<string> patches = patchChange.IsPercussion ? _projectService.GetPercussionNames() : _projectService.GetInstrumentNames();
            string oldName = patchChange.IsPercussion ? _projectService.GetPercussionName(patchChange.OriginalPatch) : _projectService.GetInstrumentName(patchChange.OriginalPatch);
            // NewPatch is -1 while the patch is not changed.
            int currentPatch = patchChange.NewPatch < 0 ? patchChange.OriginalPatch : patchChange.NewPatch;
            string newName = patchChange.IsPercussion ? _projectService.GetPercussionName(currentPatch) : _projectService.GetInstrumentName(currentPatch);
            // Both labels are a three-digit zero-padded number, an underscore and a name, e.g.
            // patch 5 gives 005_ followed by its name; the dialog returns one such label.
            string fullPatchName = _dialogService.ChangePatch(patchChange.OriginalPatch.ToString("D3") + "_" + oldName,
                currentPatch.ToString("D3") + "_" + newName, patches);

            int newPatch;
            // Only the first three characters are parsed, so 012_ plus a name yields 12; a result
            // shorter than three characters, or without a numeric prefix, leaves the patch
            // unchanged.
            if (fullPatchName.Length >= 3 && int.TryParse(fullPatchName.Substring(0, 3), out newPatch))
            {
                // The channel number and the original patch identify which change to rewrite, and
                // newPatch is the chosen value.
                _projectService.ChangePatch(changeMidFile, changeChannel.Number, patchChange.IsPercussion, patchChange.OriginalPatch, newPatch);
            }
        }

        #endregion

        #region MIDI Package

        private void ExecuteAddMidiPackage()
        {
            if (!CanEdit())
            {
                return;
            }
            // The dialog starts in the MIDI package folder; an empty path adds nothing.
            string filePath = _dialogService.AddMidiPackage(_projectService.GetMidPackageFileDirectory());
            if (filePath != string.Empty)
            {
                List<Message> messages = _projectService.AddMidiPackFile2(filePath);
                if (messages != null && messages.Count > 0)
                {
                    _communicatingService.ReportMessages(messages);
                }
            }
        }

        /// <summary>
        /// Packs the selected MIDI files (all of them when none is selected) into a .mpk file.
        /// </summary>
        private void ExecuteExportMidiPackage()
        {
            // With no current MIDI list, or an empty one, there is nothing to pack and no dialog
            // opens.
            List<MidFile> midFiles = _projectService.GetCurrentMidFiles();
            if (midFiles == null || midFiles.Count <= 0)
            {
                return;
            }
            List<string> filePaths = midFiles.Where(midFile => midFile.IsSelected).Select(midFile => midFile.FilePath).ToList();
            if (filePaths.Count <= 0)
            {
                // Example: with five files and two selected, only those two are packed; with none
                // selected, all five are.
                filePaths = midFiles.Select(midFile => midFile.FilePath).ToList();
            }

            // The dialog opens only after the file list is fixed; an empty path stops the export.
            string filePath = _dialogService.ExportMidiPackage();
            if (filePath != string.Empty)
            {
                _projectService.ExportMidiPackage(filePaths, filePath);
            }
        }

        private void ExecuteExtractMidiPackage(MidPackFile midPackFile)
        {
            // Unlike most package commands, extraction has no CanEdit check.
            if (midPackFile == null)
            {
                return;
            }
            // The dialog returns the target folder, or an empty string when none is chosen.
            string directory = _dialogService.ExtractMidiPackage(midPackFile);
            if (directory != string.Empty)
            {
                _projectService.ExtractMidPackage(midPackFile, directory);
            }
        }

        private void ExecuteDeleteMidiPackageMidi(MidFile midFile)
        {
            if (midFile == null || !CanEdit())
            {
                return;
            }
            // The tree passes only the MidFile, so the owning package is found by searching; only
            // the first package that holds it loses the file.
            foreach (MidPackFile midPackFile in _projectService.GetCurrentMidPackFiles())
            {
                if (midPackFile.MidFiles.Contains(midFile))
                {
                    List<Message> messages = _projectService.DeleteMidPackFileMidFiles(midPackFile.FilePath, new List<string> { midFile.FilePath });
                    if (messages != null && messages.Count > 0)
                    {
                        _communicatingService.ReportMessages(messages);
                    }
                    break;
                }
            }
        }

        private void ExecuteAddMidiPackageMidi(MidPackFile midPackFile)
        {
            if (midPackFile == null || !CanEdit())
            {
                return;
            }
            // Uses the same multi-select MIDI dialog as adding project MIDI files, starting in the
            // MIDI folder.
            string[] filePaths = _dialogService.AddMidi(_projectService.GetMidiInitialDirectory());
            if (filePaths != null && filePaths.Length > 0)
            {
                List<Message> messages = _projectService.AddMidPackFileMidFiles(midPackFile.FilePath, filePaths.ToList());
                if (messages != null && messages.Count > 0)
                {
                    _communicatingService.ReportMessages(messages);
                }
            }
        }

        /// <summary>
        /// Writes a MIDI package with the track volumes of its MIDI files applied to the file chosen
        /// in a save dialog.
        /// </summary>
        private void ExecuteSaveMidiPackage(MidPackFile midPackFile)
        {
            if (midPackFile != null && CanEdit())
            {
                // Reuses the export dialog to choose the target path; an empty path saves nothing.
                string filePath = _dialogService.ExportMidiPackage();
                if (filePath != string.Empty)
                {
                    _projectService.SaveMpkFileAs(midPackFile, filePath);
                }
            }
        }

        private void ExecuteMoveUpMidiPackage(MidPackFile midPackFile)
        {
            if (midPackFile != null && CanEdit())
            {
                // Packages move by path, in a one-element list, as IDBs and MIDI files do.
                _projectService.MoveUpMidPackFile(new List<string> { midPackFile.FilePath });
            }
        }

        private void ExecuteMoveDownMidiPackage(MidPackFile midPackFile)
        {
            if (midPackFile != null && CanEdit())
            {
                _projectService.MoveDownMidPackFile(new List<string> { midPackFile.FilePath });
            }
        }

        #endregion

        #region Private Methods

        private bool CanEdit()
        {
            // The check short-circuits: when the service has no IDB list, CanEditProject is never
            // called and editing is refused.
            return _projectService.GetIdbFiles() != null && _projectService.CanEditProject();
        }

        private void RefreshIdbFiles()
        {
            // Clearing and then re-adding means any IDB the service no longer lists disappears
            // from the bound collection.
            _idbFiles.Clear();
            List<IdbFile> idbFiles = _projectService.GetIdbFiles();
            if (idbFiles != null)
            {
                foreach (IdbFile idbFile in idbFiles)
                {
                    _idbFiles.Add(idbFile);
                }
            }
            // Set through the property, so PropertyChanged fires only when the current IDB
            // actually differs.
            CurrentIdbFile = _projectService.GetCurrentIdbFile();
        }

        private void RefreshMidFiles()
        {
            // Both collections are rebuilt in full; a null list from the service leaves the
            // matching collection empty.
            _midFiles.Clear();
            List<MidFile> midFiles = _projectService.GetCurrentMidFiles();
            if (midFiles != null)
            {
                foreach (MidFile midFile in midFiles)
                {
                    _midFiles.Add(midFile);
                }
            }

            _midPackFiles.Clear();
            List<MidPackFile> midPackFiles = _projectService.GetCurrentMidPackFiles();
            if (midPackFiles != null)
            {
                foreach (MidPackFile midPackFile in midPackFiles)
                {
                    _midPackFiles.Add(midPackFile);
                }
            }
        }

        #endregion
    }
}
