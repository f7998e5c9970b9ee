/*
 * Keeps an observable list of Ev2FileItem wrappers in step with the Ev2 files of the project's
 * current Idb file, for display in a WPF DataGrid. Project service events for loading, closing,
 * adding, removing, changing, reordering and replacing files, and for a change of Idb, rebuild or
 * patch that list. User actions from the grid (add, drop, delete, move, sort, drag out, letter
 * search) call the service and never edit the list directly, so the list changes only through
 * those events. File-system notifications arrive through Ev2Changed and are run on the
 * synchronization context captured in the constructor, where the user may be prompted before the
 * service is called.
 */
namespace Q_Midi.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;

    using Q_Midi.Model;
    using Q_Midi.Service;
    using Q_Midi.Utility;
    using Q_Midi.SharedComponent.Utility;

    public class Ev2FileManagerViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of project state and events; every user action in this class is forwarded here
        /// instead of being applied to the list directly.
        /// </summary>
        private QMidiProjectService _projectService = null;
        private DialogService _dialogService = null;
        /// <summary>
        /// The list bound to the grid: one Ev2FileItem per non-null EnvFile of the current Idb
        /// file. It is rebuilt on project load and Idb change and patched in place by the other
        /// service events.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Ev2FileItem> _ev2FileItems = new System.Collections.ObjectModel.ObservableCollection<Ev2FileItem>();
        /// <summary>
        /// NY7 is also the value restored when a project closes.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;
        private bool _ev2IsEnabled = true;
        /// <summary>
        /// Also the starting point of the letter search in ExecuteKeyDown; a value not in the list
        /// makes the search start at the top.
        /// </summary>
        private Ev2FileItem _ev2FileItem = null; // 目前選擇的檔案
        /// <summary>
        /// Used by ProjectService_Ev2Changed so that SyncEv2File, which can show dialogs, runs on
        /// the context of the thread that built this view model.
        /// </summary>
        private SynchronizationContext _synchronizationContext;

        /// <summary>
        /// Subscribes to every service event the list mirrors. No handler is removed anywhere in
        /// this class, so the service keeps this view model reachable for as long as the service
        /// itself lives.
        /// </summary>
        public Ev2FileManagerViewModel(QMidiProjectService projectService, DialogService dialogService)
        {
            this._projectService = projectService;
            this._projectService.ProjectLoaded += new EventHandler<ProjectEventArgs>(this.ProjectService_ProjectLoaded);
            this._projectService.ProjectClosed += new EventHandler<ProjectEventArgs>(this.ProjectService_ProjectClosed);
            this._projectService.Ev2FileAdded += new EventHandler<EnvFileEventArgs>(this.ProjectService_Ev2FileAdded);
            this._projectService.Ev2FileRemoved += new EventHandler<EnvFileEventArgs>(this.ProjectService_Ev2FileRemoved);
            this._projectService.Ev2FileChanged += new EventHandler<EnvFileEventArgs>(this.ProjectService_Ev2FileChanged);
            this._projectService.Ev2FileIndexChanged += new EventHandler<EnvFileEventArgs>(this.ProjectService_Ev2FileIndexChanged);
            this._projectService.Ev2FileReplaced += new EventHandler<EnvFileEventArgs>(this.ProjectService_Ev2FileReplaced);
            this._projectService.Ev2Changed += new EventHandler<Ev2ChangedEventArgs>(this.ProjectService_Ev2Changed);
            this._projectService.CurrentIdbChanged += new EventHandler<IdbFileEventArgs>(this.ProjectService_CurrentIdbChanged);
            this._dialogService = dialogService;
            // SynchronizationContext.Current belongs to the calling thread, so the view model has
            // to be constructed on the UI thread for SyncEv2File to run there.
            this._synchronizationContext = SynchronizationContext.Current;
        }

        #region RelayCommand
        /// <summary>
        /// Each command below is created on first access and then reused, so every binding that
        /// reads the property gets the same instance.
        /// </summary>
        private RelayCommand _addEnv = null;
        public RelayCommand AddEnvCommand
        {
            get
            {
                if (this._addEnv == null)
                {
                    this._addEnv = new RelayCommand(this.ExecuteAddEnv);
                }

                return this._addEnv;
            }
        }

        /// <summary>
        /// The grid itself is the parameter so the handler can read its multi-selection, which a
        /// single bound item could not give.
        /// </summary>
        private RelayCommand<DataGrid> _deleteEnv = null;
        public RelayCommand<DataGrid> DeleteEnvCommand
        {
            get
            {
                if (this._deleteEnv == null)
                {
                    this._deleteEnv = new RelayCommand<DataGrid>(this.ExecuteDeleteEnv);
                }

                return this._deleteEnv;
            }
        }

        /// <summary>
        /// The drag, mouse, menu, key and sorting commands take the raw WPF event arguments as
        /// their parameter and set Effects or Handled on them directly.
        /// </summary>
        private RelayCommand<DragEventArgs> _dragEnter = null;
        public RelayCommand<DragEventArgs> DragEnterCommand
        {
            get
            {
                if (this._dragEnter == null)
                {
                    this._dragEnter = new RelayCommand<DragEventArgs>(this.ExecuteDragEnter);
                }

                return this._dragEnter;
            }
        }

        private RelayCommand<DragEventArgs> _dragOver = null;
        public RelayCommand<DragEventArgs> DragOverCommand
        {
            get
            {
                if (this._dragOver == null)
                {
                    this._dragOver = new RelayCommand<DragEventArgs>(this.ExecuteDragOver);
                }

                return this._dragOver;
            }
        }

        private RelayCommand<DragEventArgs> _drop = null;
        public RelayCommand<DragEventArgs> DropCommand
        {
            get
            {
                if (this._drop == null)
                {
                    this._drop = new RelayCommand<DragEventArgs>(this.ExecuteDrop);
                }

                return this._drop;
            }
        }

        private RelayCommand<MouseEventArgs> _mouseMove = null;
        public RelayCommand<MouseEventArgs> MouseMoveCommand
        {
            get
            {
                if (this._mouseMove == null)
                {
                    this._mouseMove = new RelayCommand<MouseEventArgs>(this.ExecuteMouseMove);
                }

                return this._mouseMove;
            }
        }

        private RelayCommand<ContextMenuEventArgs> _contextMenuOpening = null;
        public RelayCommand<ContextMenuEventArgs> ContextMenuOpeningCommand
        {
            get
            {
                if (this._contextMenuOpening == null)
                {
                    this._contextMenuOpening = new RelayCommand<ContextMenuEventArgs>(this.ExecuteContextMenuOpening);
                }

                return this._contextMenuOpening;
            }
        }

        private RelayCommand<KeyEventArgs> _keyDown = null;
        public RelayCommand<KeyEventArgs> KeyDownCommand
        {
            get
            {
                if (this._keyDown == null)
                {
                    this._keyDown = new RelayCommand<KeyEventArgs>(this.ExecuteKeyDown);
                }

                return this._keyDown;
            }
        }

        private RelayCommand<DataGridSortingEventArgs> _sorting = null;
        public RelayCommand<DataGridSortingEventArgs> SortingCommand
        {
            get
            {
                if (this._sorting == null)
                {
                    this._sorting = new RelayCommand<DataGridSortingEventArgs>(this.ExecuteSorting);
                }

                return this._sorting;
            }
        }

        /// <summary>
        /// Like delete, moving takes the grid so the handler can save the selection and restore it
        /// after the service has moved the files.
        /// </summary>
        private RelayCommand<DataGrid> _moveUp = null;
        public RelayCommand<DataGrid> MoveUpCommand
        {
            get
            {
                if (this._moveUp == null)
                {
                    this._moveUp = new RelayCommand<DataGrid>(this.ExecuteMoveUp);
                }

                return this._moveUp;
            }
        }

        private RelayCommand<DataGrid> _moveDown = null;

        public RelayCommand<DataGrid> MoveDownCommand
        {
            get
            {
                if (this._moveDown == null)
                {
                    this._moveDown = new RelayCommand<DataGrid>(this.ExecuteMoveDown);
                }

                return this._moveDown;
            }
        }
        #endregion

        /// <summary>
        /// Set to false on load when the demo setting is a Ny5Plus Lite project or a Ny8L setting,
        /// and back to true on close. The equality check prevents repeated change notifications.
        /// </summary>
        public bool Ev2IsEnabled
        {
            get { return this._ev2IsEnabled; }
            set
            {
                if (this._ev2IsEnabled == value)
                {
                    return;
                }

                this._ev2IsEnabled = value;
                this.RaisePropertyChanged("Ev2IsEnabled");
            }
        }

        /// <summary>
        /// Taken from the current demo setting through the service's GetIcSeries when a project
        /// loads, and reset to NY7 on close.
        /// </summary>
        public IcSeries IcSeries
        {
            get { return this._icSeries; }
            set
            {
                if (this._icSeries == value)
                {
                    return;
                }

                this._icSeries = value;
                this.RaisePropertyChanged("IcSeries");
            }
        }

        /// <summary>
        /// Assigning a new collection raises a notification; the handlers in this class only edit
        /// the existing instance and raise "Ev2FileItems" themselves after bulk changes.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Ev2FileItem> Ev2FileItems
        {
            get { return this._ev2FileItems; }
            set
            {
                if (this._ev2FileItems == value)
                {
                    return;
                }

                this._ev2FileItems = value;
                this.RaisePropertyChanged("Ev2FileItems");
            }
        }

        /// <summary>
        /// ExecuteKeyDown assigns this to choose a file and then scrolls to the grid's
        /// SelectedItem, so the two are linked through the view's binding.
        /// </summary>
        public Ev2FileItem Ev2FileItem
        {
            get { return this._ev2FileItem; }
            set
            {
                if (this._ev2FileItem == value)
                {
                    return;
                }

                this._ev2FileItem = value;
                this.RaisePropertyChanged("Ev2FileItem");
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch for the newly loaded project: clear, update IcSeries, add
        /// one item per Ev2 file of the current Idb file, then set Ev2IsEnabled. With a null
        /// project only the first clear happens, and IcSeries and Ev2IsEnabled keep their previous
        /// values.
        /// </summary>
        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            if (this._ev2FileItems.Count > 0)
            {
                this._ev2FileItems.Clear();
            }

            if (e.Project != null)
            {
                if (e.Project.DemoSettings.Current != null)
                {
                    IDemoSetting demoSetting = e.Project.DemoSettings.Current;
                    // IcSeries changes only when a current demo setting exists; without one the
                    // value from the previous project stays.
                    this.IcSeries = this._projectService.GetIcSeries(demoSetting);

                    if (this._icSeries == IcSeries.NY8L)
                    {
                        this._ev2FileItems.Clear();
                        this.RaisePropertyChanged("Ev2FileItems");
                    }
                }

                // Clearing here covers the case with no current demo setting, so the fill below
                // always starts from an empty list.
                this._ev2FileItems.Clear();

                if (e.Project.CurrentIdbFile != null)
                {
                    foreach (EnvFile envFile in e.Project.CurrentIdbFile.Ev2Files)
                    {
                        // GenerateEv2FileItem returns null for a null EnvFile, so null entries in
                        // Ev2Files are skipped instead of becoming empty rows.
                        Ev2FileItem envItem = this.GenerateEv2FileItem(envFile);
                        if (envItem != null)
                        {
                            this._ev2FileItems.Add(envItem);
                        }
                    }
                }

                this.RaisePropertyChanged("Ev2FileItems");

                // Example: a Ny5PlusDemoSetting whose Type is ProjectType.Lite, or any
                // Ny8LDemoSetting, turns the Ev2 area off. A null current setting passes neither
                // type test and leaves it on.
                bool iosEnabled = true;
                if (e.Project.DemoSettings.Current is Ny5PlusDemoSetting)
                {
                    Ny5PlusDemoSetting demoSetting = e.Project.DemoSettings.Current as Ny5PlusDemoSetting;
                    if (demoSetting != null && demoSetting.Type == ProjectType.Lite)
                    {
                        iosEnabled = false;
                    }
                }
                else if (e.Project.DemoSettings.Current is Ny8LDemoSetting)
                {
                    iosEnabled = false;
                }

                this.Ev2IsEnabled = iosEnabled;
            }
        }

        /// <summary>
        /// Restores the constructor defaults (empty list, NY7, enabled), so the next project starts
        /// from the same state as a fresh view model.
        /// </summary>
        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            this._ev2FileItems.Clear();
            this.RaisePropertyChanged("Ev2FileItems");
            this.IcSeries = IcSeries.NY7;
            this.Ev2IsEnabled = true;
        }

        /// <summary>
        /// Wrapped files are appended at the end in the order the event lists them. An empty
        /// EnvFiles list changes nothing and raises no notification.
        /// </summary>
        private void ProjectService_Ev2FileAdded(object sender, EnvFileEventArgs e)
        {
            if (e.EnvFiles.Count > 0)
            {
                foreach (EnvFile envFile in e.EnvFiles)
                {
                    Ev2FileItem envItem = this.GenerateEv2FileItem(envFile);
                    if (envItem != null)
                    {
                        this._ev2FileItems.Add(envItem);
                    }
                }

                this.RaisePropertyChanged("Ev2FileItems");
            }
        }

        /// <summary>
        /// Files are matched by object reference, not by path, so only the very EnvFile instance
        /// named in the event is removed. A file with no matching item is ignored.
        /// </summary>
        private void ProjectService_Ev2FileRemoved(object sender, EnvFileEventArgs e)
        {
            if (e.EnvFiles.Count > 0)
            {
                foreach (EnvFile envFile in e.EnvFiles)
                {
                    // The inner loop only locates the item; removal happens after it ends, so the
                    // collection is never modified while it is being enumerated.
                    int index = -1;
                    foreach (Ev2FileItem envItem in this._ev2FileItems)
                    {
                        if (envItem.EnvFile == envFile)
                        {
                            index = this._ev2FileItems.IndexOf(envItem);
                            break;
                        }
                    }

                    if (index != -1)
                    {
                        this._ev2FileItems.RemoveAt(index);
                    }
                }

                this.RaisePropertyChanged("Ev2FileItems");
            }
        }

        /// <summary>
        /// Reloads changed files by path. For each item whose EnvFile path equals a changed file's
        /// path, the file is reopened with OpenEnvFileEx and only its EnvNodes are copied into the
        /// existing EnvFile. The item and the EnvFile reference shared with the grid therefore stay
        /// the same. No collection notification is raised because no item is added or removed.
        /// </summary>
        private void ProjectService_Ev2FileChanged(object sender, EnvFileEventArgs e)
        {
            if (e.EnvFiles != null)
            {
                if (e.EnvFiles.Count > 0)
                {
                    foreach (Ev2FileItem envItem in this._ev2FileItems)
                    {
                        foreach (EnvFile envFile in e.EnvFiles)
                        {
                            if (envItem.EnvFile != null && envItem.EnvFile.FilePath == envFile.FilePath)
                            {
                                EnvFile newEnvFile = this._projectService.OpenEnvFileEx(envFile.FilePath);
                                if (newEnvFile == null)
                                {
                                    // If reopening gives null, the item keeps its old nodes. The
                                    // break leaves only the inner loop; the outer loop goes on
                                    // with the next item.
                                    break;
                                }

                                envItem.EnvFile.EnvNodes = newEnvFile.EnvNodes;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Send is synchronous: the raising thread waits until SyncEv2File, including any message
        /// box it shows, has finished on the captured context.
        /// </summary>
        private void ProjectService_Ev2Changed(object sender, Ev2ChangedEventArgs e)
        {
            this._synchronizationContext.Send(this.SyncEv2File, e);
        }

        /// <summary>
        /// Turns a file-system change into a service call. Changed reloads the file by replacing it
        /// with itself, Deleted asks the user whether to pick a replacement, and Renamed swaps the
        /// old path for the new one. Any other change type, such as Created, is ignored.
        /// </summary>
        private void SyncEv2File(object obj)
        {
            Ev2ChangedEventArgs newEvArgs = obj as Ev2ChangedEventArgs;
            if (newEvArgs == null)
            {
                return;
            }

            switch (newEvArgs.Type)
            {
                case WatcherChangeTypes.Changed:
                    // A Changed notice for a file that no longer exists is dropped. Passing the
                    // same path as both old and new file makes ReplaceEv2 reload it in place.
                    if (newEvArgs.FullPath != string.Empty && File.Exists(newEvArgs.FullPath) == true)
                    {
                        this._projectService.ReplaceEv2(newEvArgs.FullPath, newEvArgs.FullPath);
                    }
                    break;
                case WatcherChangeTypes.Deleted:
                    // Message 1006 is formatted with the missing file's name only, not its full
                    // path.
                    string message = MessageService.GetMessage(1006, new string[] { Path.GetFileName(newEvArgs.FullPath) });
                    MessageBoxResult deleteResult = this._dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                    if (deleteResult == MessageBoxResult.Yes)
                    {
                        string dirName = Path.GetDirectoryName(newEvArgs.FullPath);
                        // The open dialog starts in the deleted file's folder. Every outcome other
                        // than choosing a file, whether an empty result here or a No answer above,
                        // ends in RemoveEv2.
                        string refixEv2 = this._dialogService.OpenEv2(dirName);
                        if (refixEv2 != string.Empty)
                        {
                            this._projectService.ReplaceEv2(newEvArgs.FullPath, refixEv2);
                        }
                        else
                        {
                            this._projectService.RemoveEv2(newEvArgs.FullPath);
                        }
                    }
                    else
                    {
                        this._projectService.RemoveEv2(newEvArgs.FullPath);
                    }
                    break;
                case WatcherChangeTypes.Renamed:
                    // Both paths must be non-empty. Example: renaming a.ev2 to b.ev2 in the same
                    // folder calls ReplaceEv2 with both full paths, so the project entry follows
                    // the file.
                    if (newEvArgs.OldFullPath != string.Empty && newEvArgs.FullPath != string.Empty)
                    {
                        this._projectService.ReplaceEv2(newEvArgs.OldFullPath, newEvArgs.FullPath);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each pair maps a target position (key) to an EnvFile (value), matched by reference.
        /// Moves are applied one after another in enumeration order, each on the list left by the
        /// previous move. Example: [A, B, C] with {0: C} finds C at 2 and moves it to 0, giving [C,
        /// A, B]; an item already at its key is left alone.
        /// </summary>
        private void ProjectService_Ev2FileIndexChanged(object sender, EnvFileEventArgs e)
        {
            if (e.IndexEnvFileDictionary != null)
            {
                if (e.IndexEnvFileDictionary.Count > 0)
                {
                    foreach (KeyValuePair<int, EnvFile> indexEnvPair in e.IndexEnvFileDictionary)
                    {
                        int index = -1;
                        foreach (Ev2FileItem envItem in this._ev2FileItems)
                        {
                            if (envItem.EnvFile == indexEnvPair.Value)
                            {
                                index = this._ev2FileItems.IndexOf(envItem);
                                break;
                            }
                        }

                        if (index != -1)
                        {
                            if (index != indexEnvPair.Key)
                            {
                                this._ev2FileItems.Move(index, indexEnvPair.Key);
                            }
                        }
                    }

                    this.RaisePropertyChanged("Ev2FileItems");
                }
            }
        }

        /// <summary>
        /// Ev2File置換。
        /// </summary>
        private void ProjectService_Ev2FileReplaced(object sender, EnvFileEventArgs e)
        {
            // Both the old and the new file are required; otherwise the list is left unchanged.
            if (e.OldFile == null || e.NewFile == null)
            {
                return;
            }

            int index = -1;
            foreach (Ev2FileItem ev2FileItem in this._ev2FileItems)
            {
                // Matched by path. Example: the old path found at index 2 removes that item and
                // inserts the new one at 2, so its position is kept. A path not in the list leaves
                // the list as it is, and the new file is not added.
                if (ev2FileItem.FilePath == e.OldFile.FilePath)
                {
                    index = this._ev2FileItems.IndexOf(ev2FileItem);
                    break;
                }
            }

            if (index != -1)
            {
                this._ev2FileItems.RemoveAt(index);
                Ev2FileItem envItem = this.GenerateEv2FileItem(e.NewFile);
                if (envItem != null)
                {
                    this._ev2FileItems.Insert(index, envItem);
                }
            }
        }

        /// <summary>
        /// The list is rebuilt only when exactly one Idb file is reported; a null list, an empty
        /// list or several files leave it untouched. A single null entry clears the list and leaves
        /// it empty.
        /// </summary>
        private void ProjectService_CurrentIdbChanged(object sender, IdbFileEventArgs e)
        {
            if (e.IdbFiles != null)
            {
                if (e.IdbFiles.Count == 1)
                {
                    IdbFile idbFile = e.IdbFiles[0];

                    this._ev2FileItems.Clear();

                    if (idbFile != null)
                    {
                        foreach (EnvFile envFile in idbFile.Ev2Files)
                        {
                            Ev2FileItem envItem = this.GenerateEv2FileItem(envFile);
                            if (envItem != null)
                            {
                                this._ev2FileItems.Add(envItem);
                            }
                        }
                    }

                    this.RaisePropertyChanged("Ev2FileItems");
                }
            }
        }

        /// <summary>
        /// Wraps an EnvFile in a new item. Null input gives null, and every caller checks for that
        /// before adding.
        /// </summary>
        private Ev2FileItem GenerateEv2FileItem(EnvFile envFile)
        {
            Ev2FileItem envItem = null;

            if (envFile != null)
            {
                envItem = new Ev2FileItem() { EnvFile = envFile };
            }

            return envItem;
        }

        /// <summary>
        /// Asks for files, starting in the project folder. If any chosen file name is already in
        /// the project, the whole batch is rejected; otherwise all of them are passed to AddEv2.
        /// Nothing is added to the list here, because the list changes only through the service's
        /// events.
        /// </summary>
        private void ExecuteAddEnv()
        {
            string projectDirectory = this._projectService.GetProjectDirectory();
            string[] ev2s = this._dialogService.AddEv2(projectDirectory);
            if (ev2s != null)
            {
                // The check stops at the first name that clashes, and message 1002 names only that
                // file even if others clash too.
                bool contain = false;
                string key = string.Empty;
                foreach (string ev in ev2s)
                {
                    string fileName = Path.GetFileName(ev);
                    if (this._projectService.ContainsEv2(fileName))
                    {
                        contain = true;
                        key = fileName;
                        break;
                    }
                }

                if (contain)
                {
                    string message = MessageService.GetMessage(1002, new string[] { key });
                    this._dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    List<string> invalidFiles = null;
                    // invalidFiles is read only when AddEv2 returns false, so this code relies on
                    // the service filling it in that case.
                    bool result = this._projectService.AddEv2(ev2s, out invalidFiles);

                    if (result == false)
                    {
                        // Example: invalid files C:\x\a.ev2 and C:\x\b.ev2 give "a.ev2, b.ev2"
                        // and, with two entries, message 2019. A single entry gives just "a.ev2"
                        // and message 2018.
                        string fileString = string.Empty;
                        for (int i = 0; i < invalidFiles.Count; i++)
                        {
                            string fileName = Path.GetFileName(invalidFiles[i]);
                            fileString += fileName;
                            if (i != invalidFiles.Count - 1)
                            {
                                fileString += ", ";
                            }
                        }

                        string[] parameters = new string[] { fileString, "Q-MIDI" };

                        string messageString = string.Empty;
                        if (invalidFiles.Count == 1)
                        {
                            messageString = MessageService.GetMessage(2018, parameters);
                        }
                        else if (invalidFiles.Count > 1)
                        {
                            messageString = MessageService.GetMessage(2019, parameters);
                        }

                        this._dialogService.ShowMessageBox(messageString, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);

                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when every path ends in .ev2 and every name without its extension
        /// passes AppUtility.CheckSubpatchWavFileName. The extension is compared in lower case, so
        /// "Beat.EV2" passes that test, while one "beat.wav" refuses the whole set. An empty array
        /// returns true, which is why callers check Length first.
        /// </summary>
        private bool IsSupport(string[] files)
        {
            bool isSupport = true;

            foreach (string file in files)
            {
                if (file.ToLower().EndsWith(".ev2") == false)
                {
                    isSupport = false;
                    break;
                }
            }

            foreach (string fileName in files)
            {
                if (AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(fileName)) == false)
                {
                    isSupport = false;
                    break;
                }
            }

            return isSupport;
        }

        /// <summary>
        /// Refuses the drag with DragDropEffects.None when the project cannot be edited, the data
        /// carries no file list, or any file fails IsSupport; otherwise it offers Copy. Handled is
        /// set only when the drag is refused.
        /// </summary>
        private void ExecuteDragEnter(DragEventArgs e)
        {
            if (this._projectService.CanEditProject() == false)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // GetData gives null when the data has no FileDrop format, and the check below treats
            // that like an empty drop.
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                if (this.IsSupport(files))
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Repeats the DragEnter checks, because each DragOver event carries its own Effects value;
        /// the result has to be set again here for the cursor to keep showing it.
        /// </summary>
        private void ExecuteDragOver(DragEventArgs e)
        {
            if (this._projectService.CanEditProject() == false)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                if (this.IsSupport(files))
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the same guards as the drag handlers, then the same duplicate check and AddEv2
        /// call as ExecuteAddEnv, using the dropped paths instead of dialog results. An unsupported
        /// set is ignored without any message.
        /// </summary>
        private void ExecuteDrop(DragEventArgs e)
        {
            if (this._projectService.CanEditProject() == false)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                if (this.IsSupport(files) == false)
                {
                    return;
                }

                bool contain = false;
                string key = string.Empty;
                foreach (string ev in files)
                {
                    string fileName = Path.GetFileName(ev);
                    if (this._projectService.ContainsEv2(fileName))
                    {
                        contain = true;
                        key = fileName;
                        break;
                    }
                }

                // Any dropped name already in the project blocks the whole drop, and message 1002
                // names the first such file.
                if (contain)
                {
                    string message = MessageService.GetMessage(1002, new string[] { key });
                    this._dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    List<string> invalidFiles = null;
                    bool result = this._projectService.AddEv2(files, out invalidFiles);

                    if (result == false)
                    {
                        string fileString = string.Empty;
                        for (int i = 0; i < invalidFiles.Count; i++)
                        {
                            string fileName = Path.GetFileName(invalidFiles[i]);
                            fileString += fileName;
                            if (i != invalidFiles.Count - 1)
                            {
                                fileString += ", ";
                            }
                        }

                        string[] parameters = new string[] { fileString, "Q-MIDI" };

                        string messageString = string.Empty;
                        if (invalidFiles.Count == 1)
                        {
                            messageString = MessageService.GetMessage(2018, parameters);
                        }
                        else if (invalidFiles.Count > 1)
                        {
                            messageString = MessageService.GetMessage(2019, parameters);
                        }

                        this._dialogService.ShowMessageBox(messageString, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a drag out of the grid while the left button is held and an item is selected.
        /// TryFindFromPoint makes sure the pointer is over a row, so a press outside any row does
        /// not start a drag. The drag data is the selected item's EnvFile object itself, offered as
        /// Copy, and DoDragDrop returns only when the drag ends.
        /// </summary>
        private void ExecuteMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DataGrid source = e.Source as DataGrid;
                if (source.SelectedItem != null)
                {
                    Ev2FileItem envItem = source.SelectedItem as Ev2FileItem;
                    Point point = e.GetPosition(source);
                    DataGridRow dataGridRow = UiUtility.TryFindFromPoint<DataGridRow>(source, point);
                    if (dataGridRow != null && envItem.EnvFile != null)
                    {
                        DragDrop.DoDragDrop(source, envItem.EnvFile, DragDropEffects.Copy);
                    }
                }
            }
        }

        /// <summary>
        /// Enables menu items by their Name each time the menu opens. Delete needs a selection;
        /// move up and move down need at least two files plus a selection. Example: a single
        /// selected file leaves both move items disabled. Entries with other names, or entries that
        /// are not MenuItems, are left as they are.
        /// </summary>
        private void ExecuteContextMenuOpening(ContextMenuEventArgs e)
        {
            if (e.Source is DataGrid)
            {
                DataGrid dataGrid = e.Source as DataGrid;
                foreach (object item in dataGrid.ContextMenu.Items)
                {
                    MenuItem menuItem = item as MenuItem;
                    if (menuItem != null)
                    {
                        switch (menuItem.Name)
                        {
                            case "deleteEv2MenuItem":
                                if (dataGrid.SelectedItem != null)
                                {
                                    menuItem.IsEnabled = true;
                                }
                                else
                                {
                                    menuItem.IsEnabled = false;
                                }
                                break;
                            case "moveUpEv2MenuItem":
                            case "moveDownEv2MenuItem":
                                if (this._ev2FileItems.Count <= 1)
                                {
                                    menuItem.IsEnabled = false;
                                    break;
                                }

                                if (dataGrid.SelectedItem != null)
                                {
                                    menuItem.IsEnabled = true;
                                }
                                else
                                {
                                    menuItem.IsEnabled = false;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the selected EnvFiles into a separate list first, so the removal loop does not
        /// enumerate SelectedItems while each RemoveEv2 can change the grid's items. Rows leave the
        /// list only when the service reports the removal. Afterwards the selection is cleared, so
        /// no removed item stays selected.
        /// </summary>
        private void ExecuteDeleteEnv(DataGrid dataGrid)
        {
            if (dataGrid != null)
            {
                if (dataGrid.SelectedItems.Count > 0)
                {
                    List<EnvFile> envFiles = new List<EnvFile>();
                    foreach (object items in dataGrid.SelectedItems)
                    {
                        Ev2FileItem ev2FileItem = items as Ev2FileItem;
                        if (ev2FileItem != null && ev2FileItem.EnvFile != null)
                        {
                            envFiles.Add(ev2FileItem.EnvFile);
                        }
                    }

                    foreach (EnvFile envFile in envFiles)
                    {
                        this._projectService.RemoveEv2(envFile);
                    }

                    dataGrid.SelectedItems.Clear();
                    dataGrid.SelectedItem = null;
                    envFiles = null;
                }
            }
        }

        #region Shortcut Key
        /// <summary>
        /// Letter-key quick search matched against the start of each file name without its
        /// extension, ignoring case. The search starts just after the current Ev2FileItem and wraps
        /// to the top when nothing is found, so pressing the same letter again cycles through the
        /// matches. Example: [apple, bear, avocado] with apple selected: A picks avocado at index
        /// 2; A again finds nothing after index 2 and wraps to apple.
        /// </summary>
        private void ExecuteKeyDown(KeyEventArgs e)
        {
            DataGrid dataGrid = e.Source as DataGrid;
            if (dataGrid == null)
            {
                return;
            }

            // Key.A to Key.Z form a contiguous range of the Key enumeration, so digits, function
            // keys and all other keys return here.
            if (dataGrid.Items.Count == 0 ||
                (e.Key < Key.A || e.Key > Key.Z))
            {
                return;
            }

            // ToString of a letter key gives its capital letter, for example "A", which is lowered
            // to "a" to match the lowered file names.
            string searchKey = e.Key.ToString().ToLower();
            int index = 0;
            // IndexOf gives -1 when nothing is selected or the selected item has left the list;
            // the search then begins at index 0.
            int lastIndex = this._ev2FileItems.IndexOf(this._ev2FileItem);
            if (lastIndex != -1)
            {
                index = lastIndex + 1;
            }

            bool find = false;
            // 從index開始尋找檔名開頭與key相同的第一筆資料
            for (int i = index; i < this._ev2FileItems.Count; i++)
            {
                Ev2FileItem ev2FileItem = this._ev2FileItems[i];
                string fileName = Path.GetFileNameWithoutExtension(ev2FileItem.EnvFile.FilePath).ToLower();
                if (fileName.StartsWith(searchKey))
                {
                    find = true;
                    this.Ev2FileItem = ev2FileItem;
                    if (dataGrid.SelectedItem != null)
                    {
                        // ContainerFromItem gives null for a row that has not been generated; in
                        // that case only the scroll happens and focus stays where it was.
                        dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                        DataGridRow dataGridRow = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem);
                        if (dataGridRow != null)
                        {
                            dataGridRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        }
                    }

                    break;
                }
            }

            // 如果沒有找到的話，則重啟循環。
            if (find == false)
            {
                // The wrap-around pass scans the whole list again. It finds matches before the
                // start index, or the current item itself when it is the only match.
                for (int i = 0; i < this._ev2FileItems.Count; i++)
                {
                    Ev2FileItem ev2FileItem = this._ev2FileItems[i];
                    string fileName = Path.GetFileNameWithoutExtension(ev2FileItem.EnvFile.FilePath).ToLower();
                    if (fileName.StartsWith(searchKey))
                    {
                        this.Ev2FileItem = ev2FileItem;
                        if (dataGrid.SelectedItem != null)
                        {
                            dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                            DataGridRow dataGridRow = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem);
                            if (dataGridRow != null)
                            {
                                dataGridRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                            }
                        }

                        break;
                    }
                }
            }
        }
        #endregion

        #region Sorting
        /// <summary>
        /// Runs before the grid applies the clicked column's sort. It finds the grid through the
        /// column's non-public DataGridOwner property by reflection and saves the selection, then
        /// defers the rest with BeginInvoke so that work runs after the grid has sorted. The
        /// deferred work passes the on-screen order to ReOrderEv2Files, so the project's order
        /// follows what is shown, and then restores the selection and focus.
        /// </summary>
        private void ExecuteSorting(DataGridSortingEventArgs e)
        {
            object prop = e.Column.GetType().GetProperty("DataGridOwner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(e.Column, null);
            DataGrid dataGrid = prop as DataGrid;
            if (dataGrid == null)
            {
                return;
            }
            Ev2FileItem currEnv = null;
            List<Ev2FileItem> selectEnvs = new List<Ev2FileItem>();
            // 紀錄當前選擇的資料列
            foreach (Ev2FileItem item in dataGrid.SelectedItems)
            {
                selectEnvs.Add(item);
            }

            if (selectEnvs.Count > 0)
            {
                // The last entry of SelectedItems becomes the item to scroll to and focus.
                currEnv = selectEnvs[selectEnvs.Count - 1];
            }

            dataGrid.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        List<EnvFile> envFiles = new List<EnvFile>();
                        // Items reflects the view's sorted order at this point, so sorting names
                        // descending passes, for example, [c, b, a]. The bound collection itself
                        // is not reordered by the grid.
                        for (int i = 0; i < dataGrid.Items.Count; i++)
                        {
                            Ev2FileItem item = dataGrid.Items[i] as Ev2FileItem;
                            if (item != null && item.EnvFile != null)
                            {
                                envFiles.Add(item.EnvFile);
                            }
                        }
                        this._projectService.ReOrderEv2Files(envFiles);

                        if (currEnv != null)
                        {
                            // The selection is rebuilt from the items saved before the sort.
                            dataGrid.SelectedItems.Clear();
                            dataGrid.SelectedItem = currEnv;

                            foreach (Ev2FileItem item in selectEnvs)
                            {
                                dataGrid.SelectedItems.Add(item);
                            }

                            dataGrid.UpdateLayout();
                            dataGrid.ScrollIntoView(currEnv);
                            DataGridCellInfo cellInfo = dataGrid.CurrentCell;
                            // Example: with the clicked column at index 1 and currEnv now on row
                            // 4, focus goes to the cell at row 4, column 1.
                            int column = dataGrid.Columns.IndexOf(e.Column);
                            int row = dataGrid.Items.IndexOf(currEnv);
                            DataGridRow dataGridRow = dataGrid.ItemContainerGenerator.ContainerFromIndex(row) as DataGridRow;
                            // ApplyTemplate builds the row's visual tree if needed, so
                            // FindVisualChild can reach its DataGridCellsPresenter.
                            dataGridRow.ApplyTemplate();
                            System.Windows.Controls.Primitives.DataGridCellsPresenter cellsPresenter = UiUtility.FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(dataGridRow);
                            if (cellsPresenter != null)
                            {
                                DataGridCell dataGridCell = (DataGridCell)cellsPresenter.ItemContainerGenerator.ContainerFromIndex(column);
                                // A cell whose column is out of view may have no container yet.
                                // Scrolling that column into view and asking again gives it a
                                // chance to be generated.
                                if (dataGridCell == null)
                                {
                                    dataGrid.ScrollIntoView(currEnv, dataGrid.Columns[column]);
                                    dataGridCell = (DataGridCell)cellsPresenter.ItemContainerGenerator.ContainerFromIndex(column);
                                }

                                if (dataGridCell != null)
                                {
                                    dataGridCell.Focus();
                                }
                            }
                        }

                        envFiles.Clear();
                        envFiles = null;
                        currEnv = null;
                        selectEnvs.Clear();
                        selectEnvs = null;
                    }),
                null);
        }

        /// <summary>
        /// Maps a cell reference to its visual cell. The column's content element for the item sits
        /// directly inside the DataGridCell, so its Parent is the cell. Returns null when there is
        /// no current column or the row has no generated content.
        /// </summary>
        private DataGridCell GetDataGridCell(DataGridCellInfo cellInfo)
        {
            if (cellInfo.Column == null)
            {
                return null;
            }

            var cellContent = cellInfo.Column.GetCellContent(cellInfo.Item);
            if (cellContent != null)
            {
                return (DataGridCell)cellContent.Parent;
            }

            return null;
        }
        #endregion

        #region Move
        /// <summary>
        /// Moves the selected files one step up through the service. Before that it clears any
        /// column sort on the grid's default view, since a sorted view would keep showing the
        /// sorted order and hide the move. On success the saved selection is restored and scrolled
        /// into view, and focus goes back to the current cell.
        /// </summary>
        private void ExecuteMoveUp(DataGrid dataGrid)
        {
            if (dataGrid == null)
            {
                return;
            }

            Ev2FileItem currEnv = null;
            List<Ev2FileItem> selectEnvs = new List<Ev2FileItem>();
            // 紀錄當前選擇的資料列
            foreach (Ev2FileItem item in dataGrid.SelectedItems)
            {
                selectEnvs.Add(item);
            }

            if (selectEnvs.Count > 0)
            {
                currEnv = selectEnvs[selectEnvs.Count - 1];
            }

            List<EnvFile> envFiles = new List<EnvFile>();
            foreach (object current in dataGrid.SelectedItems)
            {
                Ev2FileItem item = current as Ev2FileItem;
                if (item != null)
                {
                    // Unlike ExecuteDeleteEnv, items are added here even when their EnvFile is
                    // null.
                    envFiles.Add(item.EnvFile);
                }
            }

            if (envFiles.Count > 0)
            {
                // When the grid is bound directly to the collection, GetDefaultView on ItemsSource
                // returns the view the grid shows, so clearing its SortDescriptions removes the
                // header sort.
                System.ComponentModel.ICollectionView dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
                if (dataView != null)
                {
                    if (dataView.SortDescriptions.Count > 0)
                    {
                        dataView.SortDescriptions.Clear();
                    }
                }

                // A false result leaves the selection and focus untouched.
                bool result = this._projectService.MoveUpEv2File(envFiles);
                if (result)
                {
                    dataGrid.SelectedItem = currEnv;
                    dataGrid.SelectedItems.Clear();
                    foreach (Ev2FileItem item in selectEnvs)
                    {
                        dataGrid.SelectedItems.Add(item);
                    }

                    if (dataGrid.SelectedItem != null)
                    {
                        dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                    }

                    // UpdateLayout generates rows at their new positions before the current cell's
                    // content is looked up for focusing.
                    dataGrid.UpdateLayout();
                    System.Windows.Controls.DataGridCellInfo cellInfo = dataGrid.CurrentCell;
                    DataGridCell dataGridCell = this.GetDataGridCell(dataGrid.CurrentCell);
                    if (dataGridCell != null)
                    {
                        dataGridCell.Focus();
                    }
                }
            }

            selectEnvs.Clear();
            selectEnvs = null;
            envFiles.Clear();
            envFiles = null;
        }

        /// <summary>
        /// Mirror of ExecuteMoveUp using MoveDownEv2File. The selection saving, sort clearing and
        /// focus steps are identical, so a change to one normally belongs in both.
        /// </summary>
        private void ExecuteMoveDown(DataGrid dataGrid)
        {
            if (dataGrid == null)
            {
                return;
            }

            Ev2FileItem currEnv = null;
            List<Ev2FileItem> selectEnvs = new List<Ev2FileItem>();
            // 紀錄當前選擇的資料列
            foreach (Ev2FileItem item in dataGrid.SelectedItems)
            {
                selectEnvs.Add(item);
            }

            if (selectEnvs.Count > 0)
            {
                currEnv = selectEnvs[selectEnvs.Count - 1];
            }
            List<EnvFile> envFiles = new List<EnvFile>();
            foreach (object current in dataGrid.SelectedItems)
            {
                Ev2FileItem item = current as Ev2FileItem;
                if (item != null)
                {
                    envFiles.Add(item.EnvFile);
                }
            }
            if (envFiles.Count > 0)
            {
                System.ComponentModel.ICollectionView dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
                if (dataView != null)
                {
                    if (dataView.SortDescriptions.Count > 0)
                    {
                        dataView.SortDescriptions.Clear();
                    }
                }

                bool result = this._projectService.MoveDownEv2File(envFiles);
                if (result)
                {
                    dataGrid.SelectedItem = currEnv;
                    dataGrid.SelectedItems.Clear();
                    foreach (Ev2FileItem item in selectEnvs)
                    {
                        dataGrid.SelectedItems.Add(item);
                    }

                    if (dataGrid.SelectedItem != null)
                    {
                        dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                    }

                    dataGrid.UpdateLayout();
                    DataGridCellInfo cellInfo = dataGrid.CurrentCell;
                    DataGridCell dataGridCell = this.GetDataGridCell(dataGrid.CurrentCell);
                    if (dataGridCell != null)
                    {
                        dataGridCell.Focus();
                    }
                }
            }

            selectEnvs.Clear();
            selectEnvs = null;
            envFiles.Clear();
            envFiles = null;
        }
        #endregion
    }
}
