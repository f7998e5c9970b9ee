/*
 * The view model of the Q_Midi editor window (MainWindow). Its menu commands are thin calls into
 * DialogService (the dialogs) and QMidiProjectService (the work): new, open, convert (.mpj, .mpj2), save
 * and close a project, recent files, build to .qmd, M8LX, download, resource export, convert
 * channels, demo settings, IC series, encode-algorithm mapping, engineer mode, converting IDBs,
 * MD2 files, CPU loading and the language; the project tree's view model holds the IDB, MIDI and
 * MIDI-package commands. The service's long work runs on background workers that announce
 * themselves through ProcessBegin/ProcessValueChanged/ProcessEnd; this class shows the modal
 * process window for them. App creates the window, pushes the start language into Language, routes
 * a project of the other editor through RaiseCreateIcSeriesProject/RaiseOpenIcSeriesProject and
 * opens files given on the command line through OpenProjectFile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Audio.Midi;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.SharedComponent;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.Utility;
using QMelody.Ui.File.Mpj2Project;
using QMelody.Ui.File.MpjProject;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Holds no project data of its own: _currentProject follows what the service reports through
    /// ProjectLoaded and ProjectClosed, and most menu commands are enabled only while a project is
    /// open, through their IsProjectOpened test.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Base of the window title; RefreshProjectState appends ' - ' and the project path to it
        /// while a project is open.
        /// </summary>
        private const string _programTitle = "Q-MIDI 4.60";
        /// <summary>
        /// Folder beside the executable that holds the example IDB files; a new project that
        /// applies a default IDB looks for that folder plus the DefaultIdb name plus '.idb3'.
        /// </summary>
        private const string _defaultIdbDirectoryName = "Example";

        /// <summary>
        /// The most GM and percussion channels a MIDI file converts: the NY5+ limits that the
        /// convert-channel dialog starts with.
        /// </summary>
        private const int _gmChannelMaxCount = 4;
        private const int _percChannelMaxCount = 1;

        /// <summary>
        /// Set once in the constructor. The project service does the work and raises the events
        /// handled below, and the dialog service shows every window and message box.
        /// </summary>
        private QMidiProjectService _projectService;
        private DialogService _dialogService;
        /// <summary>
        /// Carries language, engineer and agent mode, error messages, stop-play and clear-all
        /// reports to the other view models.
        /// </summary>
        private CommunicatingService _communicatingService;

        /// <summary>
        /// The project the service reported last through ProjectLoaded; null when none is open.
        /// </summary>
        private QMidiProject _currentProject;

        /// <summary>
        /// The IC series a new project starts with; InitialNy8L sets it for the NY8L launcher choice.
        /// </summary>
        private IcSeries _newProjectIcSeries = IcSeries.NY7;

        /// <summary>
        /// Starts as English. Setting Language runs the full switch in its setter only when the new
        /// value differs from this one.
        /// </summary>
        private LanguageType _language = LanguageType.English;
        private string _title = _programTitle;
        private bool _checkForUpdatesIsEnabled = true;
        private bool _isEngineerMode;
        /// <summary>
        /// One instance for the life of the view model; LoadRecentFiles clears and refills it in
        /// place, so bindings to RecentFiles stay attached to it.
        /// </summary>
        private ObservableCollection<string> _recentFiles = new ObservableCollection<string>();

        /// <summary>
        /// Each command is built on first access by its property and kept here, so every binding
        /// gets the same instance.
        /// </summary>
        private RelayCommand<Window> _newProject;
        private RelayCommand<Window> _newIcSeriesProject;
        private RelayCommand<Window> _openProject;
        private RelayCommand<Window> _convertOldProject;
        private RelayCommand _saveProject;
        private RelayCommand _saveProjectAs;
        private RelayCommand _closeProject;
        private RelayCommand<string> _recentFile;
        private RelayCommand<Window> _exit;
        private RelayCommand<CancelEventArgs> _closing;
        private RelayCommand _convert;
        private RelayCommand _convertToM8LX;
        private RelayCommand _download;
        private RelayCommand _exportResources;
        private RelayCommand _exportSettings;
        private RelayCommand _convertChannelSettings;
        private RelayCommand _demoSettings;
        private RelayCommand<IcSeries> _selectIcSeries;
        private RelayCommand _encodeAlgorithmMapping;
        private RelayCommand _saveEncodeMappingIdbAs;
        private RelayCommand<Window> _engineerMode;
        private RelayCommand _convertNy5Idb;
        private RelayCommand _convertIdbPatchList;
        private RelayCommand _openMd2File;
        private RelayCommand _extractMd2File;
        private RelayCommand _cpuLoading;
        private RelayCommand _estimateCpuLoading;
        private RelayCommand<LanguageType> _applyLanguage;
        private RelayCommand _checkForUpdates;

        #endregion

        #region Constructor

        /// <summary>
        /// All service events are subscribed before the recent-file list is filled, so nothing the
        /// services raise from then on is missed.
        /// </summary>
        public MainViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            _projectService = projectService;
            _dialogService = dialogService;
            _communicatingService = communicatingService;

            // The service's background work shows the modal process window between these events.
            _projectService.ProcessBegin += ProjectService_ProcessBegin;
            _projectService.ProcessValueChanged += ProjectService_ProcessValueChanged;
            _projectService.ProcessEnd += ProjectService_ProcessEnd;
            // Cancel in the process window is passed to the service's CancelProcess.
            _dialogService.ProcessCancelled += DialogService_ProcessCancelled;
            // The service asks for the merge-IDB window through this event; the window gets the
            // event arguments as they are.
            _projectService.ReplaceTimbre += ProjectService_ReplaceTimbre;
            _projectService.ShowMidCpuLoading += ProjectService_ShowMidCpuLoading;

            // These handlers keep _currentProject, the title, the recent files and the commands'
            // enabled state in step with the service.
            _projectService.ProjectLoaded += ProjectService_ProjectLoaded;
            _projectService.ProjectClosed += ProjectService_ProjectClosed;
            _projectService.ProjectSaved += ProjectService_ProjectSaved;
            _projectService.ProjectConverted += ProjectService_ProjectConverted;
            _projectService.ProjectResourcesExported += ProjectService_ProjectResourcesExported;

            // Fills RecentFiles from the registry so the menu shows them before any project is
            // opened.
            LoadRecentFiles();
        }

        #endregion

        #region Events

        /// <summary>
        /// Asks the host (App) to create a project of the series chosen in the shared new-project
        /// dialog, in whichever editor serves that series.
        /// </summary>
        public event EventHandler<SharedComponent.EventArg.ProjectEventArgs> RaiseCreateIcSeriesProject;

        /// <summary>
        /// Asks the host (App) to open a project file that belongs to the other editor.
        /// </summary>
        public event EventHandler<SharedComponent.EventArg.ProjectEventArgs> RaiseOpenIcSeriesProject;

        #endregion

        #region Properties

        public string Title
        {
            get { return _title; }
            set
            {
                // An equal value returns early, so bindings get no change notice.
                if (_title == value)
                {
                    return;
                }
                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        /// The editor's language. A change switches the message and UI dictionaries, is saved in
        /// Settings and is reported to the other view models.
        /// </summary>
        public LanguageType Language
        {
            get { return _language; }
            set
            {
                // A repeated value returns before the dictionaries are switched, the setting is
                // saved or the other view models are told.
                if (_language == value)
                {
                    return;
                }
                _language = value;
                // The UI and message dictionaries switch first; the saved setting, the report and
                // the property notice follow, by which time both dictionaries hold the new
                // language.
                UiService.ChangeLanguage(_language);
                MessageService.ChangeLanguage(_language);
                SaveLanguageSetting(_language);
                _communicatingService.ReportLanguageChanged(_language);
                RaisePropertyChanged("Language");
            }
        }

        public bool CheckForUpdatesIsEnabled
        {
            get { return _checkForUpdatesIsEnabled; }
            set
            {
                if (_checkForUpdatesIsEnabled == value)
                {
                    return;
                }
                _checkForUpdatesIsEnabled = value;
                RaisePropertyChanged("CheckForUpdatesIsEnabled");
            }
        }

        public bool IsProjectOpened
        {
            // True from a ProjectLoaded that carries a project until ProjectClosed. It has no
            // setter, so RefreshProjectState raises its change notice.
            get { return _currentProject != null; }
        }

        /// <summary>
        /// Set only from the engineer-mode dialog; it is also passed into the demo-setting dialog.
        /// </summary>
        public bool IsEngineerMode
        {
            get { return _isEngineerMode; }
            set
            {
                if (_isEngineerMode == value)
                {
                    return;
                }
                _isEngineerMode = value;
                RaisePropertyChanged("IsEngineerMode");
            }
        }

        public ObservableCollection<string> RecentFiles
        {
            get { return _recentFiles; }
        }

        #endregion

        #region Commands

        public RelayCommand<Window> NewProjectCommand
        {
            // Commands that take the owner window have no can-execute test, so they stay enabled
            // without an open project.
            get { return _newProject ?? (_newProject = new RelayCommand<Window>(ExecuteNewProject)); }
        }

        public RelayCommand<Window> NewIcSeriesProjectCommand
        {
            get { return _newIcSeriesProject ?? (_newIcSeriesProject = new RelayCommand<Window>(ExecuteNewIcSeriesProject)); }
        }

        public RelayCommand<Window> OpenProjectCommand
        {
            get { return _openProject ?? (_openProject = new RelayCommand<Window>(ExecuteOpenProject)); }
        }

        public RelayCommand<Window> ConvertOldProjectCommand
        {
            get { return _convertOldProject ?? (_convertOldProject = new RelayCommand<Window>(ExecuteConvertOldProject)); }
        }

        public RelayCommand SaveProjectCommand
        {
            // Commands tested on IsProjectOpened are asked again whenever RefreshProjectState
            // calls CommandManager.InvalidateRequerySuggested.
            get { return _saveProject ?? (_saveProject = new RelayCommand(ExecuteSaveProject, () => IsProjectOpened)); }
        }

        public RelayCommand SaveProjectAsCommand
        {
            get { return _saveProjectAs ?? (_saveProjectAs = new RelayCommand(ExecuteSaveProjectAs, () => IsProjectOpened)); }
        }

        public RelayCommand CloseProjectCommand
        {
            get { return _closeProject ?? (_closeProject = new RelayCommand(ExecuteCloseProject, () => IsProjectOpened)); }
        }

        public RelayCommand<string> RecentFileCommand
        {
            get { return _recentFile ?? (_recentFile = new RelayCommand<string>(ExecuteRecentFile)); }
        }

        public RelayCommand<Window> ExitCommand
        {
            get { return _exit ?? (_exit = new RelayCommand<Window>(ExecuteExit)); }
        }

        public RelayCommand<CancelEventArgs> ClosingCommand
        {
            get { return _closing ?? (_closing = new RelayCommand<CancelEventArgs>(ExecuteClosing)); }
        }

        public RelayCommand ConvertCommand
        {
            get { return _convert ?? (_convert = new RelayCommand(ExecuteConvert, () => IsProjectOpened)); }
        }

        public RelayCommand ConvertToM8LXCommand
        {
            get { return _convertToM8LX ?? (_convertToM8LX = new RelayCommand(ExecuteConvertToM8LX, () => IsProjectOpened)); }
        }

        public RelayCommand DownloadCommand
        {
            get { return _download ?? (_download = new RelayCommand(ExecuteDownload, () => IsProjectOpened)); }
        }

        public RelayCommand ExportResourcesCommand
        {
            get { return _exportResources ?? (_exportResources = new RelayCommand(ExecuteExportResources, () => IsProjectOpened)); }
        }

        public RelayCommand ExportSettingsCommand
        {
            get { return _exportSettings ?? (_exportSettings = new RelayCommand(ExecuteExportSettings, () => IsProjectOpened)); }
        }

        public RelayCommand ConvertChannelSettingsCommand
        {
            get { return _convertChannelSettings ?? (_convertChannelSettings = new RelayCommand(ExecuteConvertChannelSettings, () => IsProjectOpened)); }
        }

        public RelayCommand DemoSettingsCommand
        {
            get { return _demoSettings ?? (_demoSettings = new RelayCommand(ExecuteDemoSettings, () => IsProjectOpened)); }
        }

        public RelayCommand<IcSeries> SelectIcSeriesCommand
        {
            // The test ignores the series parameter: any series is selectable while a project is
            // open.
            get { return _selectIcSeries ?? (_selectIcSeries = new RelayCommand<IcSeries>(ExecuteSelectIcSeries, icSeries => IsProjectOpened)); }
        }

        public RelayCommand EncodeAlgorithmMappingCommand
        {
            get { return _encodeAlgorithmMapping ?? (_encodeAlgorithmMapping = new RelayCommand(ExecuteEncodeAlgorithmMapping, () => IsProjectOpened)); }
        }

        public RelayCommand SaveEncodeMappingIdbAsCommand
        {
            get { return _saveEncodeMappingIdbAs ?? (_saveEncodeMappingIdbAs = new RelayCommand(ExecuteSaveEncodeMappingIdbAs, () => IsProjectOpened)); }
        }

        public RelayCommand<Window> EngineerModeCommand
        {
            get { return _engineerMode ?? (_engineerMode = new RelayCommand<Window>(ExecuteEngineerMode)); }
        }

        public RelayCommand ConvertNy5IdbCommand
        {
            // No can-execute test: this conversion works on a file chosen in a dialog and needs no
            // open project, as do the two .md2 commands below.
            get { return _convertNy5Idb ?? (_convertNy5Idb = new RelayCommand(ExecuteConvertNy5Idb)); }
        }

        public RelayCommand ConvertIdbPatchListCommand
        {
            get { return _convertIdbPatchList ?? (_convertIdbPatchList = new RelayCommand(ExecuteConvertIdbPatchList, () => IsProjectOpened)); }
        }

        public RelayCommand OpenMd2FileCommand
        {
            get { return _openMd2File ?? (_openMd2File = new RelayCommand(ExecuteOpenMd2File)); }
        }

        public RelayCommand ExtractMd2FileCommand
        {
            get { return _extractMd2File ?? (_extractMd2File = new RelayCommand(ExecuteExtractMd2File)); }
        }

        public RelayCommand CpuLoadingCommand
        {
            get { return _cpuLoading ?? (_cpuLoading = new RelayCommand(ExecuteCpuLoading, () => IsProjectOpened)); }
        }

        public RelayCommand EstimateCpuLoadingCommand
        {
            get { return _estimateCpuLoading ?? (_estimateCpuLoading = new RelayCommand(ExecuteEstimateCpuLoading, () => IsProjectOpened)); }
        }

        public RelayCommand<LanguageType> ApplyLanguageCommand
        {
            // Sets Language directly, so choosing the language already in use does nothing.
            get { return _applyLanguage ?? (_applyLanguage = new RelayCommand<LanguageType>(type => Language = type)); }
        }

        public RelayCommand CheckForUpdatesCommand
        {
            // Enabled by CheckForUpdatesIsEnabled rather than by an open project.
            get { return _checkForUpdates ?? (_checkForUpdates = new RelayCommand(ExecuteCheckForUpdates, () => CheckForUpdatesIsEnabled)); }
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Opens a .mpr or .mpr3 project file in this editor. A missing file shows message 1005 and
        /// leaves the recent-file list.
        /// </summary>
        public void OpenProjectFile(string filePath)
        {
            // Null or empty paths are ignored without any message.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            if (!File.Exists(filePath))
            {
                _dialogService.ShowMessageBox(MessageService.GetMessage(1005, filePath), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RegistryHandler.RemoveRecentFile(filePath);
                LoadRecentFiles();
                return;
            }
            // No save prompt is shown here; the callers that can replace an open project run
            // ConfirmSaveProject first.
            _projectService.OpenNewProject(filePath);
        }

        /// <summary>
        /// Creates a project from the settings of the shared new-project dialog. Only the series this
        /// editor serves (NX1, NY5+, NY6, NY7) are created; others are left to the other editor.
        /// </summary>
        public void CreateIcSeriesProject(NewProjectSettings settings)
        {
            // A null settings object creates nothing.
            if (settings == null)
            {
                return;
            }

            IcSeries icSeries;
            // Maps the shared component's series onto this editor's own enum. Any other series
            // returns before the save prompt, so nothing is asked and nothing changes.
            switch (settings.IcSeries)
            {
                case SharedComponent.IcSeries.NX1:
                    icSeries = IcSeries.NX1;
                    break;
                case SharedComponent.IcSeries.NY5Plus:
                    icSeries = IcSeries.NY5Plus;
                    break;
                case SharedComponent.IcSeries.NY6:
                    icSeries = IcSeries.NY6;
                    break;
                case SharedComponent.IcSeries.NY7:
                    icSeries = IcSeries.NY7;
                    break;
                default:
                    return;
            }

            // Cancel at the save prompt stops here, before any file is touched.
            if (!ConfirmSaveProject())
            {
                return;
            }

            // Each project gets its own folder named after it: Directory 'Projects' with Name
            // 'Toy' gives Projects\Toy\Toy.mpr3.
            string projectDirectory = Path.Combine(settings.Directory, settings.Name);
            QMidiProject project = new QMidiProject(Path.Combine(projectDirectory, settings.Name + ".mpr3"));

            // Every new project gets a current demo setting. Only NY7 gets two, NY7a and NY7bc,
            // with NY7bc current; the default branch is the NY7 case, because the earlier switch
            // leaves no other series.
            switch (icSeries)
            {
                case IcSeries.NX1:
                    Nx1DemoSetting nx1Setting = new Nx1DemoSetting();
                    project.DemoSettings.Add(nx1Setting);
                    project.DemoSettings.Current = nx1Setting;
                    break;
                case IcSeries.NY5Plus:
                    // A Compact project becomes the Lite demo type and any other NY5+ type becomes
                    // MIDI; the tone subpatch maximum comes from the dialog's subpatch count.
                    Ny5PlusDemoSetting setting5 = new Ny5PlusDemoSetting()
                    {
                        Type = settings.NY5PlusProjectType == NY5PlusProjectType.Compact ? ProjectType.Lite : ProjectType.MIDI,
                        ToneSubpatchMaximum = settings.SubpatchCount,
                    };
                    project.DemoSettings.Add(setting5);
                    project.DemoSettings.Current = setting5;
                    break;
                case IcSeries.NY6:
                    Ny6DemoSetting setting6 = new Ny6DemoSetting();
                    project.DemoSettings.Add(setting6);
                    project.DemoSettings.Current = setting6;
                    break;
                default:
                    Ny7aDemoSetting ny7aSetting = new Ny7aDemoSetting();
                    Ny7bcDemoSetting ny7bcSetting = new Ny7bcDemoSetting();
                    project.DemoSettings.Add(ny7aSetting);
                    project.DemoSettings.Add(ny7bcSetting);
                    project.DemoSettings.Current = ny7bcSetting;
                    break;
            }

            IdbFile idbFile = new IdbFile();
            // Three IDB choices: a new file inside the project, a link to an existing file, or the
            // example IDB beside the executable.
            if (settings.ApplyIdbType == SharedComponent.ApplyIdbType.NewIdb)
            {
                // The path is the project folder, then the IDB folder name from the service, then
                // Name plus '.idb3'. A file already at that path is deleted first.
                idbFile.FilePath = Path.Combine(Path.Combine(projectDirectory, _projectService.GetIdbFileDirectoryName()), settings.Name + ".idb3");
                if (File.Exists(idbFile.FilePath))
                {
                    File.Delete(idbFile.FilePath);
                }
            }
            else if (settings.ApplyIdbType == SharedComponent.ApplyIdbType.LinkIdb)
            {
                // A link whose path is empty or does not exist leaves the project with no IDB
                // instead of failing.
                if (!string.IsNullOrEmpty(settings.LinkIdbPath) && File.Exists(settings.LinkIdbPath))
                {
                    idbFile.FilePath = settings.LinkIdbPath;
                }
                else
                {
                    idbFile = null;
                }
            }
            else
            {
                // Example: DefaultIdb value X gives the path of the executable's folder, then
                // Example, then X.idb3.
                string exampleIdbPath = Path.Combine(Path.Combine(AppUtility.GetExeDirectory(), _defaultIdbDirectoryName), settings.DefaultIdb.ToString() + ".idb3");
                // A missing example IDB shows an error and creates nothing; the save prompt has
                // already run by this point.
                if (!File.Exists(exampleIdbPath))
                {
                    _dialogService.ShowMessageBox(MessageService.GetMessage((int)NewProjectMessageCode.DefaultIdbNotExist), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                idbFile.FilePath = exampleIdbPath;
            }

            if (idbFile != null)
            {
                // Compact NY5+ projects mark their IDB as reduced MIDI, matching the Lite demo
                // type chosen above.
                if (icSeries == IcSeries.NY5Plus && settings.NY5PlusProjectType == NY5PlusProjectType.Compact)
                {
                    idbFile.Type = IdbType.ReducedMidi;
                }
                project.IdbFiles.Add(idbFile);
                project.CurrentIdbFile = idbFile;
            }

            _projectService.CreateNewProject2(project);
        }

        /// <summary>
        /// Prepares the editor for the NY8L series chosen in the start window: new projects start
        /// as NY8L projects.
        /// </summary>
        public void InitialNy8L(IcSeries icSeries)
        {
            // Matters only while no demo setting is current, because GetCurrentIcSeries falls back
            // to this field.
            _newProjectIcSeries = icSeries;
        }

        #endregion

        #region Command Method

        private void ExecuteNewProject(Window owner)
        {
            // The save prompt comes before the new-project dialog, so cancelling it never opens
            // the dialog.
            if (!ConfirmSaveProject())
            {
                return;
            }
            // The dialog starts from the service's project directory and the current series; it
            // returns null when cancelled.
            QMidiProject project = _dialogService.NewProject2(owner, _projectService.GetProjectDirectory(), GetCurrentIcSeries());
            if (project != null)
            {
                _projectService.CreateNewProject2(project);
            }
        }

        private void ExecuteNewIcSeriesProject(Window owner)
        {
            // No save prompt is shown here. CreateIcSeriesProject asks only once it knows the
            // series is one this editor serves.
            NewProjectSettings settings = _dialogService.NewProject(_projectService.GetProjectDirectory(), GetCurrentIcSeries());
            if (settings == null)
            {
                return;
            }
            // While a host is subscribed, the host handles every choice, even series this editor
            // serves.
            if (RaiseCreateIcSeriesProject != null)
            {
                RaiseCreateIcSeriesProject(this, new SharedComponent.EventArg.ProjectEventArgs() { NewProjectSettings = settings });
                return;
            }
            CreateIcSeriesProject(settings);
        }

        /// <summary>
        /// .mpr and .mpr3 open here; the other editor's projects (.mpj, .mpj2, .spr) are offered only
        /// when a host (App) takes them, and go to it.
        /// </summary>
        private void ExecuteOpenProject(Window owner)
        {
            // Which open dialog is used depends on whether a host is subscribed; an empty path
            // means the dialog was cancelled.
            string filePath = RaiseOpenIcSeriesProject != null ? _dialogService.OpenProject2(owner) : _dialogService.OpenProject(owner);
            if (filePath == string.Empty)
            {
                return;
            }
            // The extension test ignores case. Both '.mpj' and '.mpj2' must be listed, because
            // 'x.mpj2' does not end with '.mpj'.
            string lowerFilePath = filePath.ToLower();
            if (lowerFilePath.EndsWith(".mpj") || lowerFilePath.EndsWith(".mpj2") || lowerFilePath.EndsWith(".spr"))
            {
                // Files of the other editor go to the host without a save prompt here.
                RaiseOpenIcSeriesProject?.Invoke(this, new SharedComponent.EventArg.ProjectEventArgs() { FilePath = filePath });
                return;
            }
            if (!ConfirmSaveProject())
            {
                return;
            }
            OpenProjectFile(filePath);
        }

        /// <summary>
        /// Converts a Q-Melody .mpj or .mpj2 project into a new .mpr3 project of the current IC series. MIDI
        /// files whose names hold other characters than a-z, A-Z, 0-9, '_' and '.' are renamed first.
        /// </summary>
        private void ExecuteConvertOldProject(Window owner)
        {
            // isMpj is true only for '.mpj'. For example 'old.MPJ2' lowers to 'old.mpj2', fails
            // the first test, passes the second and is read as .mpj2; any other extension returns.
            string oldFilePath = _dialogService.OpenProject2(owner);
            bool isMpj = oldFilePath.ToLower().EndsWith(".mpj");
            if (!isMpj && !oldFilePath.ToLower().EndsWith(".mpj2"))
            {
                return;
            }
            if (!ConfirmSaveProject())
            {
                return;
            }
            // The new project path is chosen before the old file is read; cancelling returns with
            // nothing converted.
            string newFilePath = _dialogService.SaveProject();
            if (newFilePath == string.Empty)
            {
                return;
            }

            Dictionary<string, string> renameMidFiles = null;
            string message = string.Empty;
            // The old project is read only for its MIDI paths. A read that yields no info object
            // leaves the list null: no renaming is offered, and the conversion still runs.
            List<string> midFilePaths = isMpj
                ? (new MpjFile().Read(m => message = m, oldFilePath) as MpjFileInfo)?.MidiList.ConvertAll(m => m.FilePath)
                : (new Mpj2File().Read(m => message = m, oldFilePath) as Mpj2FileInfo)?.MidiInformation.ConvertAll(m => m.FilePath);
            if (midFilePaths != null)
            {
                Dictionary<string, string> renameDic = new Dictionary<string, string>();
                // One minute-resolution stamp serves the whole batch; the running count keeps the
                // new names apart.
                string time = DateTime.Now.ToString("yyyyMMddHHmm");
                foreach (string midFilePath in midFilePaths)
                {
                    string fileName = Path.GetFileName(midFilePath);
                    // Names holding any character outside 0-9, a-z, A-Z, '_' and '.' are renamed,
                    // and a file name seen twice is renamed once. For example 'my song.mid' and
                    // 'a-b.mid' get 'M', the stamp and 0, then 'M', the stamp and 1, while
                    // 'song_1.mid' keeps its name.
                    if (!Regex.IsMatch(fileName, "^[0-9a-zA-Z_.]*$") && !renameDic.ContainsKey(fileName))
                    {
                        renameDic.Add(fileName, "M" + time + renameDic.Count.ToString());
                    }
                }
                if (renameDic.Count > 0)
                {
                    // The user may edit the proposed names; null means cancel and stops the
                    // conversion.
                    renameMidFiles = _dialogService.RenameFiles(renameDic);
                    if (renameMidFiles == null)
                    {
                        return;
                    }
                }
            }

            // renameMidFiles stays null when no name needed renaming. The conversion's messages go
            // to the error list.
            List<Message> messages = _projectService.OpenOldProject(oldFilePath, newFilePath, renameMidFiles, GetCurrentIcSeries());
            ReportMessages(messages);
        }

        private void ExecuteSaveProject()
        {
            // ConfirmSaveProject calls the same save when the user answers Yes.
            _projectService.SaveNewProject();
        }

        private void ExecuteSaveProjectAs()
        {
            // An empty path means the dialog was cancelled.
            string filePath = _dialogService.SaveProject();
            if (filePath != string.Empty)
            {
                _projectService.SaveNewProjectAs(filePath);
            }
        }

        private void ExecuteCloseProject()
        {
            // Cancel at the prompt keeps the project open.
            if (!ConfirmSaveProject())
            {
                return;
            }
            _projectService.CloseNewProject();
        }

        private void ExecuteRecentFile(string filePath)
        {
            // The recent-file menu prompts to save first, because OpenProjectFile itself does not.
            if (!ConfirmSaveProject())
            {
                return;
            }
            OpenProjectFile(filePath);
        }

        /// <summary>
        /// Closes the window given as the parameter; the unsaved-changes prompt runs in its closing
        /// handling.
        /// </summary>
        private void ExecuteExit(Window window)
        {
            window?.Close();
        }

        private void ExecuteClosing(CancelEventArgs e)
        {
            // Cancel at the prompt sets e.Cancel, which keeps the window open and the project
            // loaded.
            if (!ConfirmSaveProject())
            {
                e.Cancel = true;
                return;
            }
            // The editors' players (wave preview, MIDI) stop with the window.
            _communicatingService.ReportStopPlay();
            // A project is closed here only if one is open.
            if (_currentProject != null)
            {
                _projectService.CloseNewProject();
            }
        }

        private void ExecuteConvert()
        {
            // The service gets the main window as the owner for its work.
            _projectService.ConvertToQmd(Application.Current.MainWindow);
        }

        private void ExecuteConvertToM8LX()
        {
            _projectService.ConvertToM8LX(Application.Current.MainWindow);
        }

        /// <summary>
        /// Downloads only when the tools it runs (converter, assembler, compiler, encoder, writer)
        /// are installed and new enough; otherwise their messages go to the error list.
        /// </summary>
        private void ExecuteDownload()
        {
            // CheckToolChain returns an empty list when every tool is ready; any message at all
            // blocks the download.
            List<Message> messages = _projectService.CheckToolChain();
            if (messages.Count > 0)
            {
                ReportMessages(messages);
                return;
            }
            _projectService.Download(Application.Current.MainWindow);
        }

        private void ExecuteExportResources()
        {
            _projectService.ExportResourceFiles(Application.Current.MainWindow);
        }

        private void ExecuteExportSettings()
        {
            // _currentProject is not null here, because the command's test is IsProjectOpened. An
            // empty result means cancel.
            string directory = _dialogService.EditExportSetting(_currentProject.ExportDirectory);
            if (directory != string.Empty)
            {
                _projectService.SetExportSettings(directory);
            }
        }

        /// <summary>
        /// Chooses which channels of the project's MIDI files are converted.
        /// </summary>
        private void ExecuteConvertChannelSettings()
        {
            // Without MIDI files there is nothing to edit, so the dialog is not shown.
            List<MidFile> currentMidFiles = _projectService.GetCurrentMidFiles();
            if (currentMidFiles == null || currentMidFiles.Count == 0)
            {
                return;
            }
            List<string> midFilePaths = new List<string>();
            foreach (MidFile midFile in currentMidFiles)
            {
                midFilePaths.Add(midFile.FilePath);
            }
            Dictionary<string, Dictionary<int, bool>> midDic = new Dictionary<string, Dictionary<int, bool>>();
            // Channel states come from the service for those paths and are keyed by file name
            // alone. A later file with the same name replaces an earlier one's entry, and a
            // repeated channel number keeps its last flag.
            foreach (MidFile midFile in _projectService.GetMidiConvertChannels(midFilePaths))
            {
                Dictionary<int, bool> channels = new Dictionary<int, bool>();
                foreach (MidChannel midChannel in midFile.MidiChannels)
                {
                    channels[midChannel.Number] = midChannel.IsConverted;
                }
                midDic[Path.GetFileName(midFile.FilePath)] = channels;
            }
            // The dialog gets the GM and percussion limits and returns null when cancelled; any
            // other result goes back to the service as a whole.
            Dictionary<string, Dictionary<int, bool>> convertDic = _dialogService.EditConvertMidiSettings(midDic, _gmChannelMaxCount, _percChannelMaxCount);
            if (convertDic != null)
            {
                _projectService.EditMidiConvertChannels(convertDic);
            }
        }

        private void ExecuteDemoSettings()
        {
            // The dialog gets IsEngineerMode and the project together with the setting; null means
            // cancel.
            IDemoSetting setting = _dialogService.EditCurrentDemoSetting(_projectService.GetCurrentDemoSetting(), IsEngineerMode, _currentProject);
            if (setting != null)
            {
                _projectService.EditCurrentDemoSetting(setting);
            }
        }

        private void ExecuteSelectIcSeries(IcSeries icSeries)
        {
            // Switches the project's current demo setting to the chosen series.
            _projectService.SetCurrentDemoSetting(icSeries);
        }

        /// <summary>
        /// Maps the encode algorithms of the current IDB to those of the project's IC series.
        /// </summary>
        private void ExecuteEncodeAlgorithmMapping()
        {
            IdbFile idbFile = _projectService.GetCurrentIdbFile();
            // With false, any IDB that holds at least one family can be mapped, whether or not it
            // holds the project's series.
            Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> mapping = EditEncodeAlgorithmMapping(idbFile, false);
            if (mapping != null)
            {
                // The mapping is applied to the same IDB it was read from.
                _projectService.GenerateMappingEncodeAlgorithm(idbFile, mapping);
            }
        }

        /// <summary>
        /// Saves the current IDB, with its encode algorithms mapped, as a new IDB file.
        /// </summary>
        private void ExecuteSaveEncodeMappingIdbAs()
        {
            Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> mapping = EditEncodeAlgorithmMapping(_projectService.GetCurrentIdbFile(), true);
            // Null covers four cases: no IDB, no families, an IDB without the project's series, or
            // a cancelled dialog.
            if (mapping == null)
            {
                return;
            }
            // The save dialog starts in the project's IDB directory; an empty path means cancel.
            string filePath = _dialogService.SaveAsIdb(_projectService.GetIdbFileDirectory());
            if (filePath != string.Empty)
            {
                _projectService.SaveEncodeMappingIdbAs(mapping, filePath);
            }
        }

        private void ExecuteEngineerMode(Window owner)
        {
            // Null means the dialog was cancelled, and both modes stay as they were.
            Dictionary<string, bool> result = _dialogService.EnterEngineerMode(owner);
            if (result == null)
            {
                return;
            }
            // Only the presence of each key counts, not its value. A result holding just
            // 'IsAgentsMode' turns engineer mode off and agent mode on.
            IsEngineerMode = result.ContainsKey("IsEngineerMode");
            _communicatingService.ReportEngineerMode(IsEngineerMode);
            _communicatingService.ReportAgentMode(result.ContainsKey("IsAgentsMode"));
        }

        /// <summary>
        /// Converts an NY5 .idb file into an .idb3 file beside it.
        /// </summary>
        private void ExecuteConvertNy5Idb()
        {
            string filePath = _dialogService.OpenNy5Idb();
            if (filePath == string.Empty)
            {
                return;
            }
            List<Message> messages;
            // The messages go to the error list whether or not the conversion worked; the box then
            // shows message 24 or 25 depending on the result.
            bool result = _projectService.ConvertNy5IdbToIdb3(filePath, out messages);
            ReportMessages(messages);
            _dialogService.ShowMessageBox(MessageService.GetMessage(result ? 24 : 25), Constants.ProgramTitle, MessageBoxButton.OK,
                result ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        private void ExecuteConvertIdbPatchList()
        {
            _projectService.ConvertAllIdbPatchList();
        }

        /// <summary>
        /// Builds a new NY5+ project from an .md2 file: its MIDI files and IDB are extracted next to
        /// the chosen .mpr3 file.
        /// </summary>
        private void ExecuteOpenMd2File()
        {
            // The file is chosen before the save prompt, so cancelling this choice asks nothing.
            string filePath = _dialogService.OpenMd2File(_projectService.GetProjectDirectory());
            if (filePath == string.Empty)
            {
                return;
            }
            if (!ConfirmSaveProject())
            {
                return;
            }
            // Chooses the .mpr3 path the new project is written to.
            string projectFilePath = _dialogService.SaveProject();
            if (projectFilePath == string.Empty)
            {
                return;
            }
            List<Message> messages = _projectService.OpenMd2File(filePath, projectFilePath);
            ReportMessages(messages);
        }

        /// <summary>
        /// Extracts the MIDI files and the IDB of an .md2 file into a chosen folder (messages 70/71).
        /// </summary>
        private void ExecuteExtractMd2File()
        {
            string filePath = _dialogService.OpenMd2File(_projectService.GetProjectDirectory());
            if (filePath == string.Empty)
            {
                return;
            }
            // An empty string from the folder dialog means cancel.
            string directory = _dialogService.SaveProject2();
            if (directory == string.Empty)
            {
                return;
            }
            Md2FileExtractResult result = _projectService.ExtractMd2File(filePath, directory);
            ReportMessages(result.ErrorMessages);
            // Any error message at all counts as a failure.
            bool success = result.ErrorMessages.Count == 0;
            _dialogService.ShowMessageBox(MessageService.GetMessage(success ? 70 : 71), Constants.ProgramTitle, MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        private void ExecuteCpuLoading()
        {
            _projectService.ShowCpuLoading();
        }

        /// <summary>
        /// Estimates the highest CPU loading of the project's MIDI files under the conditions chosen
        /// in the dialog and shows the results.
        /// </summary>
        private void ExecuteEstimateCpuLoading()
        {
            List<MidFile> midFiles = _projectService.GetCurrentMidFiles();
            IdbFile idbFile = _projectService.GetCurrentIdbFile();
            // Both the MIDI list and the current IDB are needed. An empty MIDI list still opens
            // the dialog, with nothing in it.
            if (midFiles == null || idbFile == null)
            {
                return;
            }
            // Each MIDI file gets its own estimation, so the dialog can set the clock, channel
            // count, sample rate and list file per file.
            List<MidiCpuLoadingEstimation> estimations = new List<MidiCpuLoadingEstimation>();
            foreach (MidFile midFile in midFiles)
            {
                estimations.Add(new MidiCpuLoadingEstimation(midFile));
            }
            List<MidiCpuLoadingEstimation> editEstimations = _dialogService.EditMidiCpuLoadingEstimations(estimations);
            if (editEstimations == null)
            {
                return;
            }
            StringBuilder text = new StringBuilder();
            foreach (MidiCpuLoadingEstimation estimation in editEstimations)
            {
                // Files left unselected are skipped and get no line.
                if (!estimation.IsSelected)
                {
                    continue;
                }
                // A MIDI file not yet parsed is read here and kept on its MidFile, so a later
                // estimate reuses it.
                if (estimation.MidFile.MidiDataBase == null)
                {
                    estimation.MidFile.MidiDataBase = new NormalMidiFile(estimation.MidFile.FilePath);
                }
                // The loading is computed here in the command, one file after another, not on the
                // service's background workers, so no process window appears.
                estimation.CpuLoading = MidiUtility.GetMaxCpuLoading(estimation.MidFile.MidiDataBase, idbFile,
                    estimation.HighClockFrequency, estimation.ChannelCount, estimation.SampleRate, estimation.ListFile);
                // Each line reads name, ' : ', the loading and ' %', with two decimals: 37.456
                // becomes '37.46 %'.
                text.AppendLine(estimation.FileName + " : " + estimation.CpuLoading.ToString("0.00") + " %");
            }
            // With no file selected the text stays empty and no box is shown.
            if (text.Length > 0)
            {
                _dialogService.ShowMessageBox(text.ToString(), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Starts the auto-update tool to look for a newer version, as the start does.
        /// </summary>
        private void ExecuteCheckForUpdates()
        {
            ((App)Application.Current).InvokeAutoUpdate();
        }

        #endregion

        #region Event Handler

        private void ProjectService_ProcessBegin(object sender, ProcessEventArgs e)
        {
            // Opens the process window at value 0, owned by the window named in the event.
            _dialogService.ShowProcessWindow(e.Owner, 0);
        }

        private void ProjectService_ProcessValueChanged(object sender, ProcessEventArgs e)
        {
            // Progress passes straight through, together with its sender.
            _dialogService.SetProcessWindowValue(sender, e);
        }

        private void ProjectService_ProcessEnd(object sender, ProcessEventArgs e)
        {
            _dialogService.CloseProcessWindow();
        }

        private void DialogService_ProcessCancelled(object sender, EventArgs e)
        {
            // Cancel from the process window asks the service to cancel its running work.
            _projectService.CancelProcess();
        }

        private void ProjectService_ReplaceTimbre(object sender, MergeIdbEventArgs e)
        {
            _dialogService.ShowMergeIdbWindow(e);
        }

        /// <summary>
        /// Shows the CPU-loading curves of the project's MIDI files; with NX1 pitch shifting on,
        /// the curves of the shifted keys too.
        /// </summary>
        private void ProjectService_ShowMidCpuLoading(object sender, EventArgs e)
        {
            List<MidFile> midFiles = _projectService.GetCurrentMidFiles();
            if (midFiles == null || midFiles.Count == 0)
            {
                return;
            }
            // 0 means no shift. Only an NX1 setting with shifting enabled passes its semitone
            // count; every other series passes 0.
            int pitchShift = 0;
            Nx1DemoSetting nx1Setting = _projectService.GetCurrentDemoSetting() as Nx1DemoSetting;
            if (nx1Setting != null && nx1Setting.EnableShiftPitch)
            {
                pitchShift = nx1Setting.ShiftSemitone;
            }
            _dialogService.ShowMidiCpuLoading(midFiles, pitchShift);
        }

        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            // A load event without a project changes nothing.
            if (e.Project == null)
            {
                return;
            }
            _currentProject = e.Project;
            // Stores the series of the project just loaded, which GetCurrentIcSeries falls back to
            // whenever no demo setting is current.
            _newProjectIcSeries = GetCurrentIcSeries();
            // The registry is updated first and then read back, so RecentFiles shows the order the
            // registry keeps.
            RegistryHandler.AddRecentFile(_currentProject.FilePath);
            LoadRecentFiles();
            RefreshProjectState();
        }

        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            _currentProject = null;
            // The other view models are told to drop what they show of the closed project.
            _communicatingService.ReportClearAll();
            RefreshProjectState();
        }

        private void ProjectService_ProjectSaved(object sender, ProjectEventArgs e)
        {
            // A failed save shows message 26 and leaves the title and recent files as they were.
            if (e.Exception != null)
            {
                _dialogService.ShowMessageBox(MessageService.GetMessage(26), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // A save under a new path shows up here: the new path joins the recent files and
            // appears in the title.
            if (e.Project != null)
            {
                RegistryHandler.AddRecentFile(e.Project.FilePath);
                LoadRecentFiles();
                RefreshProjectState();
            }
        }

        private void ProjectService_ProjectConverted(object sender, ProjectEventArgs e)
        {
            // A missing result counts as failure. Success shows message 24 and failure 25, the
            // same pair the NY5 IDB conversion uses.
            bool success = e.ConvertResult != null && e.ConvertResult.Result == ConvertResult.Success;
            _dialogService.ShowMessageBox(MessageService.GetMessage(success ? 24 : 25), Constants.ProgramTitle, MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        private void ProjectService_ProjectResourcesExported(object sender, ProjectEventArgs e)
        {
            // The same test as for conversion, but with messages 21 and 22.
            bool success = e.ConvertResult != null && e.ConvertResult.Result == ConvertResult.Success;
            _dialogService.ShowMessageBox(MessageService.GetMessage(success ? 21 : 22), Constants.ProgramTitle, MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Asks to save a changed project (message 4). Returns false when the user cancels.
        /// </summary>
        private bool ConfirmSaveProject()
        {
            // An unchanged project passes without asking.
            if (!_projectService.GetProjectIsChanged())
            {
                return true;
            }
            MessageBoxResult result = _dialogService.ShowMessageBox(MessageService.GetMessage(4), Constants.ProgramTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }
            // Yes saves first. No returns true without saving, so the caller goes on and the
            // changes are dropped.
            if (result == MessageBoxResult.Yes)
            {
                _projectService.SaveNewProject();
            }
            return true;
        }

        private IcSeries GetCurrentIcSeries()
        {
            // While a demo setting is current, the series comes from it; otherwise it comes from
            // _newProjectIcSeries, which starts as NY7.
            IDemoSetting setting = _projectService.GetCurrentDemoSetting();
            if (setting == null)
            {
                return _newProjectIcSeries;
            }
            return _projectService.GetIcSeries(setting);
        }

        /// <summary>
        /// Asks for the mapping from the IDB's families to the project's series; with appliesCurrentIcSeries the
        /// project's own series is the family applied by default, and an IDB that does not hold it has nothing to map
        /// (SaveEncodeMappingIdbAs reads the keys as the project's series).
        /// </summary>
        private Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> EditEncodeAlgorithmMapping(IdbFile idbFile, bool appliesCurrentIcSeries)
        {
            if (idbFile == null)
            {
                return null;
            }
            List<IcSeries> sources = _projectService.GetEncodeAlgorithms(idbFile);
            // Example: families {NY5Plus, NY7} in an NY6 project return null when the current
            // series is to be applied, but open the dialog otherwise.
            if (sources.Count == 0 || appliesCurrentIcSeries && !sources.Contains(GetCurrentIcSeries()))
            {
                return null;
            }
            if (appliesCurrentIcSeries)
            {
                // The project's series is passed both as the target and as the family applied by
                // default.
                return _dialogService.EditEncodeAlgorithmMapping(sources, GetCurrentIcSeries(), GetCurrentIcSeries());
            }
            return _dialogService.EditEncodeAlgorithmMapping(sources, GetCurrentIcSeries());
        }

        private void ReportMessages(List<Message> messages)
        {
            // Null or empty lists are not reported, so callers can pass on whatever the service
            // returned.
            if (messages != null && messages.Count > 0)
            {
                _communicatingService.ReportMessages(messages);
            }
        }

        private void LoadRecentFiles()
        {
            _recentFiles.Clear();
            foreach (string filePath in RegistryHandler.GetRecentlyFiles())
            {
                _recentFiles.Add(filePath);
            }
        }

        private void RefreshProjectState()
        {
            // While a project is open, the title is the program title, ' - ' and the project's
            // full path.
            Title = _currentProject == null ? _programTitle : _programTitle + " - " + _currentProject.FilePath;
            RaisePropertyChanged("IsProjectOpened");
            // Makes WPF ask every command's can-execute test again, which enables or disables the
            // project commands.
            CommandManager.InvalidateRequerySuggested();
        }

        private static void SaveLanguageSetting(LanguageType type)
        {
            // Stored as culture names; any language other than the two Chinese ones is saved as
            // en-US.
            switch (type)
            {
                case LanguageType.SimplifiedChinese:
                    Properties.Settings.Default.Language = "zh-CN";
                    break;
                case LanguageType.TraditionalChinese:
                    Properties.Settings.Default.Language = "zh-TW";
                    break;
                default:
                    Properties.Settings.Default.Language = "en-US";
                    break;
            }
            // Writes the user settings at once, so the choice is kept for the next start.
            Properties.Settings.Default.Save();
        }

        #endregion
    }
}
