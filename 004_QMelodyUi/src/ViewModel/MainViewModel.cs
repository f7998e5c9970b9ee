/*
 * Drives the main window: each command gathers input through DialogService, hands the work to
 * UiDataService, and reads the outcome from a callback whose flags it checks right after the call,
 * showing an error box on failure. UiDataService events flow the other way and refresh the project
 * path, dirty flag, tab indices, audio status bar and progress dialog. IsProjectInitialize gates
 * the unsaved-changes prompt that the new, open, close and exit paths run first. File-watcher
 * events only queue paths, and the queues are drained when the window is activated: changed files
 * are reloaded and missing ones removed. Convert and download first save the project, then clear
 * CanConvertDownload and show a progress dialog, which the completion events close before turning
 * CanConvertDownload back on.
 */
namespace QMelody.Ui.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Nyquest.Audio.Core;
    using Nyquest.Tools;
    using Q_Midi.SharedComponent;
    using QMelody.Ui.Enum;
    using QMelody.Ui.Model.Audio;
    using QMelody.Ui.Model.Project;
    using QMelody.Ui.Service;
    using QMelody.Ui.Utils;
    using Q_Midi.SharedComponent.ViewModel;
    using QMelody.Ui.View;
    using Q_Midi.SharedComponent.View;
    using Q_Midi.SharedComponent.EventArg;
    using QMelody.Ui.Infomation;
    using QMelody.Ui.Model.File;
    using QMelody.Ui.Model.Instrument;
    using QMelody.Ui.Infomation.DialogInfo;
    using QMelody.Ui.Properties;
    using IcSeries = QMelody.Ui.Enum.IcSeries;

    public class MainViewModel : ViewModelBase
    {
        #region Command

        /// <summary>
        /// Each command is created the first time its property is read and is then cached in these
        /// fields, so bindings always get the same instance. The CanExecute delegates passed with
        /// them are re-queried by the WPF CommandManager, which is how menu items enable or disable
        /// when the series or the lists change.
        /// </summary>
        private RelayCommand _newProjectCommand;
        private RelayCommand _openProjectCommand;
        private RelayCommand _closeProjectCommand;
        private RelayCommand _saveCommand;
        private RelayCommand _saveAsCommand;
        private RelayCommand<Window> _exitCommand;
        private RelayCommand _historyCommand;
        private RelayCommand _checkForUpdatesCommand;
        private RelayCommand _aboutCommand;
        private RelayCommand _convertSettingCommand;
        private RelayCommand _convertCommand;
        private RelayCommand _downloadCommand;
        private RelayCommand _addIdbCommand;
        private RelayCommand _newIdbCommand;
        private RelayCommand _saveIdbCommand;
        private RelayCommand _saveAsIdbCommand;
        private RelayCommand _loadDefaultIdbCommand;

        public ICommand ExitCommand
        {
            get { return _exitCommand ?? (_exitCommand = new RelayCommand<Window>(ExitMethod)); }
        }

        public ICommand HistoryCommand
        {
            get { return _historyCommand ?? (_historyCommand = new RelayCommand(HistoryDialog)); }
        }

        public ICommand AboutCommand
        {
            get { return _aboutCommand ?? (_aboutCommand = new RelayCommand(AboutDialog)); }
        }

        public ICommand CheckForUpdatesCommand
        {
            get { return _checkForUpdatesCommand ?? (_checkForUpdatesCommand = new RelayCommand(CheckForUpdates)); }
        }

        public ICommand NewProjectCommand
        {
            get { return _newProjectCommand ?? (_newProjectCommand = new RelayCommand(NewProject)); }
        }

        public ICommand OpenProjectCommand
        {
            get { return _openProjectCommand ?? (_openProjectCommand = new RelayCommand(OpenProject)); }
        }

        public ICommand CloseProjectCommand
        {
            get { return _closeProjectCommand ?? (_closeProjectCommand = new RelayCommand(CloseProject)); }
        }

        public ICommand SaveCommand
        {
            get { return _saveCommand ?? (_saveCommand = new RelayCommand(SaveProjectEvent)); }
        }

        public ICommand SaveAsCommand
        {
            get { return _saveAsCommand ?? (_saveAsCommand = new RelayCommand(SaveAsProjectEvent)); }
        }

        public ICommand AddIdbCommand
        {
            get { return _addIdbCommand ?? (_addIdbCommand = new RelayCommand(AddIdbMethod, CanAddIdb)); }
        }

        public ICommand NewIdbCommand
        {
            get { return _newIdbCommand ?? (_newIdbCommand = new RelayCommand(NewIdbMethod, CanAddIdb)); }
        }

        public ICommand SaveIdbCommand
        {
            get { return _saveIdbCommand ?? (_saveIdbCommand = new RelayCommand(SaveIdbMethod, CanSaveIdb)); }
        }

        public ICommand SaveAsIdbCommand
        {
            get { return _saveAsIdbCommand ?? (_saveAsIdbCommand = new RelayCommand(SaveAsIdbMethod, CanSaveIdb)); }
        }

        public ICommand LoadDefaultIdbCommand
        {
            get { return _loadDefaultIdbCommand ?? (_loadDefaultIdbCommand = new RelayCommand(LoadDefaultIdbMethod, CanLoadIdb)); }
        }

        public ICommand ConvertSettingCommand
        {
            get { return _convertSettingCommand ?? (_convertSettingCommand = new RelayCommand(ConvertSettingMethod, CanConvertSetting)); }
        }

        public ICommand ConvertCommand
        {
            get { return _convertCommand ?? (_convertCommand = new RelayCommand(ConvertMethod, CanConvert)); }
        }

        public ICommand DownloadCommand
        {
            get { return _downloadCommand ?? (_downloadCommand = new RelayCommand(DownloadMethod, CanDownload)); }
        }

        /// <summary>
        /// The IDB commands are offered only for the Ny5B5C series. CanAddIdb and CanConvertSetting
        /// apply the same single test, and for every other series those commands stay disabled
        /// whatever the project holds.
        /// </summary>
        private bool CanLoadIdb()
        {
            return IcSeries == IcSeries.Ny5B5C;
        }

        /// <summary>
        /// Builds the default IDB for the current project directory and series. The wait cursor is
        /// reset before any message box. The outcome flags are read right after CreateDefaultIdb
        /// returns, so the callback must have run by then; if it never runs, isFine stays false and
        /// a box with an empty message appears.
        /// </summary>
        private void LoadDefaultIdbMethod()
        {
            var dataService = DataService;
            var isFine = false;
            var message = string.Empty;
            var projectDir = dataService.ProjectDir;
            var icSeries = dataService.IcSeries;

            Mouse.SetCursor(Cursors.Wait);
            dataService.CreateDefaultIdb((i, m) =>
            {
                isFine = i;
                message = m;
            }, this, projectDir, icSeries);
            Mouse.SetCursor(null);

            if (isFine) return;

            var toolName = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            DialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.OK, MessageBoxImage.Hand, true);
        }

        /// <summary>
        /// Command Method : CanSaveIdb
        /// </summary>
        /// <returns>Command CanExecute判斷</returns>
        private bool CanSaveIdb()
        {
            var dataService = DataService;
            // Save and Save As also need at least one loaded IDB. With an empty list both commands
            // stay disabled even on Ny5B5C, so the handlers below never run against an empty
            // IdbList.
            return IcSeries == IcSeries.Ny5B5C && dataService.IdbList.Count > 0;
        }

        /// <summary>
        /// Command Method : SaveIdbMethod
        /// </summary>
        private void SaveIdbMethod()
        {
            // Saves the entry flagged IsCurrent back to its own FilePath and passes its position
            // in IdbList to ExportIdbFile with it. When no entry carries the flag, nothing is
            // written.
            Mouse.SetCursor(Cursors.Wait);
            var idbList = DataService.IdbList;
            var idb = idbList.FirstOrDefault(item => item.IsCurrent);

            if (idb == null) return;

            var index = idbList.IndexOf(idb);
            SaveIdb(index, idb, idb.FilePath);
            Mouse.SetCursor(null);
        }

        /// <summary>
        /// Command Method : SaveAsIdbMethod
        /// </summary>
        private void SaveAsIdbMethod()
        {
            // Picks the same IsCurrent entry as SaveIdbMethod, but the target comes from a save
            // dialog pre-filled with the current file name without extension, so a model at
            // Piano.idb offers Piano. Cancelling the dialog writes nothing.
            Mouse.SetCursor(Cursors.Wait);
            var idbList = DataService.IdbList;
            var idb = idbList.FirstOrDefault(item => item.IsCurrent);

            if (idb == null) return;                     

            var index = idbList.IndexOf(idb);
            var dialogService = DialogService;
            var saveFileInfo = new SaveFileInfo
            {
                FileName = Path.GetFileNameWithoutExtension(idb.FilePath),
                RestoreDirectory = true,
                Title = "Save IDB File",
                Filter = "IDB File (*.idb)|*.idb"
            };

            List<string> filePaths;
            var result = dialogService.SaveFileDialog(this, saveFileInfo, out filePaths);

            if (!result) return;

            var path = filePaths[0];

            SaveIdb(index, idb, path);
            Mouse.SetCursor(null);
        }

        /// <summary>
        /// Shared by Save and Save As. It returns without a message when the model is null or the
        /// path is empty. Otherwise it calls ExportIdbFile with the list index and shows the
        /// callback's message with an error icon only when the export reports failure.
        /// </summary>
        private void SaveIdb(int index, IdbModel idbModel, string path)
        {
            var dataService = DataService;
            if (idbModel == null) return;
            if (string.IsNullOrEmpty(path)) return;

            var savePath = path;
            var saveData = idbModel;
            var isFine = false;
            var message = string.Empty;
            dataService.ExportIdbFile((i, m) =>
            {
                isFine = i;
                message = m;
            }, this, index, saveData, savePath);

            if (isFine) return;

            var toolName = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            DialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.OK, MessageBoxImage.Hand, true);
        }

        private bool CanAddIdb()
        {
            return IcSeries == IcSeries.Ny5B5C;
        }

        /// <summary>
        /// Asks for a name, and whether to seed it with defaults, through NewInstrumentDialog;
        /// anything but OK, whether false or null, stops here. Unlike the other handlers, isFine
        /// starts as true, so an error box appears only when CreateNewIdb's callback reports
        /// failure.
        /// </summary>
        private void NewIdbMethod()
        {
            var dialogService = DialogService;
            var model = new NewInstrumentViewModel();
            var dialogResult = dialogService.ShowDialog<NewInstrumentDialog>(this, model, true);
            if (dialogResult != true) return;

            var dataService = DataService;
            var isFine = true;
            var message = string.Empty;

            Mouse.SetCursor(Cursors.Wait);
            dataService.CreateNewIdb((i, m) =>
            {
                isFine = i;
                message = m;
            }, this, model.IdbName, model.IsCreateDefaultIdb, dataService.IcSeries);

            Mouse.SetCursor(null);
            if (isFine) return;

            var toolName = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            DialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.OK, MessageBoxImage.Hand, true);
        }

        /// <summary>
        /// Importing runs in two stages. GetCopyIdbList first copies the picked files into the
        /// project's IDB folder and returns the destination paths, then AddIdbFiles loads those
        /// copies for the current series. The callback returns a dictionary of messages whose
        /// values are joined one per line. Nothing is shown when that dictionary is empty, even if
        /// isFine is false.
        /// </summary>
        private void AddIdbMethod()
        {
            var dataService = DataService;
            var dialogService = DialogService;
            var openFileInfo = new OpenFileInfo
            {
                Filter = "IDB Files (*.idb)|*.idb",
                MultiSelect = false
            };

            List<string> filePaths;
            var result = DialogService.OpenFileDialog(this, openFileInfo, out filePaths);

            // Each guard ends the command quietly, with no message: the dialog was cancelled, no
            // list came back, or the list is empty.
            if (!result) return;
            if (filePaths == null) return;
            if (filePaths.Count <= 0) return;

            var addIdbList = GetCopyIdbList(filePaths, dataService, dialogService);

            // Every picked file can be skipped, because it is missing, the user declined the
            // overwrite, or the copy failed. In that case nothing is added and the wait cursor is
            // never set.
            if (addIdbList.Count <= 0) return;
            
            Mouse.SetCursor(Cursors.Wait);

            var isFine = false;
            var errorMessage = new Dictionary<string, string>();
            DataService.AddIdbFiles((fine, msg) =>
            {
                isFine = fine;
                errorMessage = msg;
            }, this, addIdbList, dataService.IcSeries);

            Mouse.SetCursor(null);
            if (isFine) return;
            if (errorMessage.Count <= 0) return;
            var toolName = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            var value = string.Join(" \r\n", errorMessage.Values);
            DialogService.ShowMessageBox(this, value, toolName, MessageBoxButton.OK, MessageBoxImage.Hand, true);
        }

        /// <summary>
        /// Copies each chosen IDB file into an "Instrument DataBase" folder beside the project file
        /// and returns the paths that should be loaded. Both folders are created first so File.Copy
        /// has a target. IdbList is snapshotted with ToList because entries can be removed from the
        /// live list inside the loop.
        /// </summary>
        private List<string> GetCopyIdbList(List<string> filePaths, UiDataService dataService, DialogService dialogService)
        {
            var setIdbList = new List<string>();
            var toolName = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            // projectDir comes from ProjectPath, so it is the folder that holds the project file.
            // For example, D:\Songs\Demo\Demo.mpj2 gives D:\Songs\Demo\Instrument DataBase as the
            // copy target.
            var projectDir = Path.GetDirectoryName(dataService.ProjectPath);

            DirectoryUtils.CreateDirectory(projectDir);
            var instrumentDataBase = $@"{projectDir}{Path.DirectorySeparatorChar}Instrument DataBase";
            DirectoryUtils.CreateDirectory(instrumentDataBase);
            var idbList = dataService.IdbList?.ToList();
            foreach (var rootFilePath in filePaths)
            {
                try
                {
                    if (!File.Exists(rootFilePath)) continue;
                    var fileName = Path.GetFileName(rootFilePath);
                    if (string.IsNullOrEmpty(fileName)) continue;
                    var destinationPath = Path.Combine(instrumentDataBase, fileName);

                    // A file that already sits in the IDB folder is not copied onto itself. It is
                    // queued only when no loaded IDB has exactly that path, so picking a file that
                    // is already loaded adds nothing.
                    if (rootFilePath == destinationPath)
                    {
                        var file = idbList?.FirstOrDefault(idbFile => idbFile.FilePath == destinationPath);
                        if (file != null) continue;
                        setIdbList.Add(destinationPath);
                        continue;
                    }

                    // A different source whose name matches a file already in the folder asks
                    // first. On No the file is skipped. On Yes, any loaded IDB with that
                    // destination path is removed before the copy so the overwritten file is not
                    // listed twice.
                    if (File.Exists(destinationPath))
                    {
                        var message = string.Format(MessageType.M0015.GetResourceValue<string>(), destinationPath);

                        var result = dialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, true);
                        if (result != MessageBoxResult.Yes) continue;
                        var file = idbList?.FirstOrDefault(idb => idb.FilePath == destinationPath);
                        if (file != null) dataService.RemoveIdbFiles(this, new List<IdbModel> {file});
                    }

                    // overwrite is true because the Yes branch above leaves the old destination
                    // file in place.
                    File.Copy(rootFilePath, destinationPath, true);
                    setIdbList.Add(destinationPath);
                }
                catch (Exception e)
                {
                    var errorMessage = e.Message;
                    dialogService.ShowMessageBox(this, errorMessage, toolName, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                }
            }

            return setIdbList;
        }

        #endregion Command

        /// <summary>
        /// When a host subscribes to these events, NewProject and OpenProject hand it the
        /// new-project settings or the chosen path instead of acting themselves. The host can then
        /// call the public CreateIcSeriesProject or OpenProject(string).
        /// </summary>
        public event EventHandler<ProjectEventArgs> RaiseCreateIcSeriesProject;
        public event EventHandler<ProjectEventArgs> RaiseOpenIcSeriesProject;

        #region Properity

        /// <summary>
        /// Bound to the series selector. Its value drives the CanExecute checks of the IDB and
        /// convert-setting commands, while CanConvert and CanDownload read DataService.IcSeries
        /// instead.
        /// </summary>
        private IcSeries _icSeries;
        public IcSeries IcSeries
        {
            get { return _icSeries; }
            set
            {
                _icSeries = value;
                RaisePropertyChanged("IcSeries");
            }
        }

        private RelayCommand<SelectionChangedEventArgs> _selectIcSeriesCommand;
        public ICommand SelectIcSeriesCommand
        {
            get { return _selectIcSeriesCommand ?? (_selectIcSeriesCommand = new RelayCommand<SelectionChangedEventArgs>(SelectIcSeriesEvent)); }
        }

        private List<IcSeries> _icSeriesList;
        public List<IcSeries> IcSeriesList
        {
            get { return _icSeriesList; }
            set
            {
                _icSeriesList = value;
                RaisePropertyChanged("IcSeriesList");
            }
        }

        private bool _isCheckForUpdate = true;
        public bool IsCheckForUpdate
        {
            get { return _isCheckForUpdate; }
            set
            {
                _isCheckForUpdate = value;
                RaisePropertyChanged("IsCheckForUpdate");
            }
        }

        #endregion Properity

        /// <summary>
        /// ResourceService is replaced with a fresh, initialised instance before any resource
        /// string is read. The selector list holds every IcSeries value except Ny5A. IcSeries is
        /// seeded from the data service before the handlers are attached, so the handlers only see
        /// later changes.
        /// </summary>
        public MainViewModel(UiDataService dataService)
        {
            DataService = dataService;
            ResourceService = new ResourceService();
            ResourceService.InitializeResources();
            var icSeries = Enum.GetValues(typeof(IcSeries)).Cast<IcSeries>().ToList();
            icSeries.Remove(IcSeries.Ny5A);
            IcSeriesList = icSeries;
            IcSeries = dataService.IcSeries;
            // Recent projects are loaded here, before any event is attached; entries whose files
            // no longer exist are pruned during loading.
            InitializeRecentProjects();

            #region Event

            // These handlers are how the view model learns of changes made elsewhere. The four
            // watcher events only queue paths for CheckFileWatcherReload, and the rest update
            // bound properties.
            DataService.ChangeProjectSource += DataService_ChangeProjectSource;
            DataService.ChangedIcSeries += DataService_ChangedIcSeries;
            DataService.ConvertSource += DataService_ConvertSource;
            DataService.ChangedPatch += DataService_ChangedPatch;
            DataService.ChangedMidi += DataService_ChangedMidi;
            DataService.ChangedAudio += DataService_ChangedAudio;
            DataService.IsProjectDirtyEvent += DataService_IsProjectDirtyEvent;
            DataService.ProgressChanged += DataService_ProgressChanged;
            DataService.ProjectConverted += DataService_ProjectConverted;
            DataService.QcFileBuilded += DataService_QcFileBuilded;
            DataService.MidiWatcherChanged += DataService_MidiWatcherChanged;
            DataService.IdbWatcherChanged += DataService_IdbWatcherChanged;
            DataService.AudioWatcherChanged += DataService_AudioWatcherChanged;
            DataService.EnvelopeWatcherChanged += DataService_EnvelopeWatcherChanged;

            #endregion Event
        }

        /// <summary>
        /// Forwards the data service's percentage straight to the progress dialog opened by
        /// ConvertMethod or DownloadMethod.
        /// </summary>
        private void DataService_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            DialogService.SetProgressDailogPercentage(e.ProgressPercentage);
        }

        /// <summary>
        /// Ends a convert run. The progress dialog is closed before the result box so the two never
        /// overlap, and CanConvertDownload is set back to true so a new run can start. Success
        /// shows M0007 with an information icon; failure shows M0021 with an error icon.
        /// </summary>
        private void DataService_ProjectConverted(object sender, ConvertEventArgs e)
        {
            DialogService.CloseProgressDialog();

            var message = string.Empty;
            var image = MessageBoxImage.Asterisk;

            if (e.Result)
            {
                message = MessageType.M0007.GetResourceValue<string>();
            }
            else
            {
                message = MessageType.M0021.GetResourceValue<string>();
                image = MessageBoxImage.Hand;
            }

            CanConvertDownload = true;
            var toolName = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            DialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.OK, image, true);
            Mouse.SetCursor(null);
        }

        /// <summary>
        /// Also closes the progress dialog and re-enables convert and download. Only the last entry
        /// of ErrorMessages is shown, and only when Result is false and at least one message
        /// exists, so a failure with an empty list shows nothing.
        /// </summary>
        private void DataService_QcFileBuilded(object sender, BuildQcEventArgs e)
        {
            DialogService.CloseProgressDialog();
            if (e.Result == false && e.ErrorMessages.Count > 0)
            {
                var last = e.ErrorMessages.Last();
                var title = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
                DialogService.ShowMessageBox(this, last.Message, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
            }

            CanConvertDownload = true;
        }

        private void DataService_IsProjectDirtyEvent(object sender, bool isDirty)
        {
            IsProjectDirty = isDirty;
        }

        #region AudioModel

        private bool _isDisplayAudioStatusBar;
        public bool IsDisplayAudioStatusBar
        {
            get { return _isDisplayAudioStatusBar; }
            set
            {
                _isDisplayAudioStatusBar = value;
                RaisePropertyChanged("IsDisplayAudioStatusBar");
            }
        }

        private double _audioSampleRate;
        public double AudioSampleRate
        {
            get { return _audioSampleRate; }
            set
            {
                _audioSampleRate = value;
                RaisePropertyChanged("AudioSampleRate");
            }
        }

        private int _audioBitDepth;
        public int AudioBitDepth
        {
            get { return _audioBitDepth; }
            set
            {
                _audioBitDepth = value;
                RaisePropertyChanged("AudioBitDepth");
            }
        }

        private string _audioChannel;
        public string AudioChannel
        {
            get { return _audioChannel; }
            set
            {
                _audioChannel = value;
                RaisePropertyChanged("AudioChannel");
            }
        }

        private double _audioSize;
        public double AudioSize
        {
            get { return _audioSize; }
            set
            {
                _audioSize = value;
                RaisePropertyChanged("AudioSize");
            }
        }

        private int _audioDuration;
        public int AudioDuration
        {
            get { return _audioDuration; }
            set
            {
                _audioDuration = value;
                RaisePropertyChanged("AudioDuration");
            }
        }

        #endregion AudioModel

        private void DataService_ChangeProjectSource(object sender)
        {
            InitializationData();
        }

        private void DataService_ChangedIcSeries(object sender, IcSeries ic)
        {
            InitializationData();
        }

        private void DataService_ChangedAudio(object sender, AudioModel audio)
        {
            RefreshAudioStatusBar(audio);
        }

        /// <summary>
        /// The status bar shows details only for sources that derive from AbstractRawAudioSource. A
        /// null model, a null source or any other source type hides the bar and resets every field
        /// through ClearAudioStatusBar.
        /// </summary>
        private void RefreshAudioStatusBar(AudioModel audio)
        {
            if (audio == null)
            {
                ClearAudioStatusBar();
                return;
            }

            var source = audio.Source;
            if (source == null)
            {
                ClearAudioStatusBar();
                return;
            }

            if (!(source is AbstractRawAudioSource rawSource))
            {
                ClearAudioStatusBar();
                return;
            }

            // Size is SampleDatas.Length times 2 divided by 1000, then cut to two decimals by
            // scaling by 100, casting to int and dividing back, which truncates rather than
            // rounds. Example: 123457 elements give 246.914, then 24691.4, then 24691, then
            // 246.91.
            var size = rawSource.SampleDatas.Length * 2 / 1000.0;
            size = (int) (size * 100);
            size /= 100;

            AudioSampleRate = rawSource.Format.SamplesPerSecond;
            AudioBitDepth = rawSource.Format.BitsPerSample;
            // Any ChannelCount other than 1 is shown as Stereo.
            AudioChannel = rawSource.Format.ChannelCount == 1 ? "Mono" : "Stereo";
            AudioSize = size;
            // AudioDuration holds the raw element count of SampleDatas; no sample-rate conversion
            // is applied here.
            AudioDuration = rawSource.SampleDatas.Length;
            IsDisplayAudioStatusBar = true;
        }

        private void ClearAudioStatusBar()
        {
            IsDisplayAudioStatusBar = false;
            AudioSampleRate = 0;
            AudioBitDepth = 0;
            AudioChannel = string.Empty;
            AudioSize = 0;
            AudioDuration = 0;
        }

        /// <summary>
        /// Watcher handlers only queue paths. The path comes from GetFileWatcherPath, is filtered
        /// by extension and is added once. The user is asked about it later in
        /// CheckFileWatcherReload, not inside the watcher callback.
        /// </summary>
        private void DataService_EnvelopeWatcherChanged(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            var path = GetFileWatcherPath(fileSystemEventArgs);

            if (string.IsNullOrEmpty(path)) return;
            var fileExtension = Path.GetExtension(path);
            if (fileExtension != ".env") return;
            if (EnvelopeSourceFileWatcherList.Contains(path)) return;
            EnvelopeSourceFileWatcherList.Add(path);
        }

        private void DataService_AudioWatcherChanged(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            var path = GetFileWatcherPath(fileSystemEventArgs);

            if (string.IsNullOrEmpty(path)) return;
            var fileExtension = Path.GetExtension(path);
            // Audio accepts two extensions, .wav and .nyw; any other file reported by the audio
            // watcher is ignored.
            if (fileExtension != ".wav" && fileExtension != ".nyw") return;
            if (AudioSourceFileWatcherList.Contains(path)) return;
            AudioSourceFileWatcherList.Add(path);
        }

        private void DataService_IdbWatcherChanged(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            var path = GetFileWatcherPath(fileSystemEventArgs);

            if (string.IsNullOrEmpty(path)) return;
            var fileExtension = Path.GetExtension(path);
            if (fileExtension != ".idb") return;
            if (IdbFileWatcherList.Contains(path)) return;
            IdbFileWatcherList.Add(path);
        }

        private void DataService_MidiWatcherChanged(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            var path = GetFileWatcherPath(fileSystemEventArgs);

            if (string.IsNullOrEmpty(path)) return;
            var fileExtension = Path.GetExtension(path);
            if (fileExtension != ".mid") return;
            if (MidiFileWatcherList.Contains(path)) return;
            MidiFileWatcherList.Add(path);
        }

        /// <summary>
        /// For a rename, the old full path is returned, because that is the path project entries
        /// still refer to. Since the old path no longer exists, CheckFileExist later sorts it into
        /// the removal list. A Renamed change whose args are not RenamedEventArgs yields an empty
        /// string, which every caller drops.
        /// </summary>
        private string GetFileWatcherPath(FileSystemEventArgs fileSystemEventArgs)
        {
            var changeType = fileSystemEventArgs.ChangeType;
            var path = string.Empty;

            if (changeType == WatcherChangeTypes.Renamed)
            {
                if (fileSystemEventArgs is RenamedEventArgs renamedEventArgs)
                    path = renamedEventArgs.OldFullPath;
            }
            else
            {
                path = fileSystemEventArgs.FullPath;
            }

            return path;
        }

        #region Property

        /// <summary>
        /// Set once in the constructor; every handler and command reads this same instance.
        /// </summary>
        private UiDataService DataService { get; set; }

        /// <summary>
        /// The initializer's instance is replaced in the constructor before any resource is
        /// initialised.
        /// </summary>
        private ResourceService ResourceService { get; set; } = new ResourceService();

        /// <summary>
        /// One DialogService opens every dialog and message box for this view model, including the
        /// progress dialog that the completion handlers later close.
        /// </summary>
        private DialogService DialogService { get; set; } = new DialogService();

        /// <summary>
        /// Looked up from resources on every access rather than cached.
        /// </summary>
        private string ToolName => EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();

        /// <summary>
        /// Filled by HistoryDialog on first use. It stays null when loading fails, so the next open
        /// tries again.
        /// </summary>
        private byte[] HistoryData { get; set; }

        private string _projectPath;
        public string ProjectPath
        {
            get { return _projectPath; }
            set
            {
                _projectPath = value;
                RaisePropertyChanged("ProjectPath");
            }
        }

        private bool _isProjectDirty = false;
        public bool IsProjectDirty
        {
            get { return _isProjectDirty; }
            set
            {
                if (_isProjectDirty == value) return;
                _isProjectDirty = value;
                RaisePropertyChanged("IsProjectDirty");
            }
        }

        /// <summary>
        /// True only after a project was created or opened successfully. The new, open, close and
        /// window-closing flows use it to decide whether the unsaved-changes prompt applies.
        /// </summary>
        private bool _isProjectInitialize = false;
        public bool IsProjectInitialize
        {
            get { return _isProjectInitialize; }
            set
            {
                _isProjectInitialize = value;
                RaisePropertyChanged("IsProjectInitialize");
            }
        }

        private bool _isConvert;
        public bool IsConvert
        {
            get { return _isConvert; }
            set
            {
                _isConvert = value;
                RaisePropertyChanged("IsConvert");
            }
        }

        /// <summary>
        /// Queues of paths reported by the file watchers, one per file kind. Entries are added once
        /// and each queue is cleared after its reload check.
        /// </summary>
        private List<string> MidiFileWatcherList { get; set; } = new List<string>();
        private List<string> IdbFileWatcherList { get; set; } = new List<string>();
        private List<string> AudioSourceFileWatcherList { get; set; } = new List<string>();
        private List<string> EnvelopeSourceFileWatcherList { get; set; } = new List<string>();
        /// <summary>
        /// Keeps CheckFileWatcherReload from starting again while a check is already running.
        /// </summary>
        private bool _reloadFileChecking = false;

        #endregion Property

        private int _projectTabIndex;
        public int ProjectTabIndex
        {
            get { return _projectTabIndex; }
            set
            {
                if (_projectTabIndex == value) return;
                _projectTabIndex = value;
                RaisePropertyChanged("ProjectTabIndex");
            }
        }

        private int _editAreaTabIndex;
        public int EditAreaTabIndex
        {
            get { return _editAreaTabIndex; }
            set
            {
                if (_editAreaTabIndex == value) return;
                _editAreaTabIndex = value;
                RaisePropertyChanged("EditAreaTabIndex");
            }
        }

        private int _informationTabIndex;
        public int InformationTabIndex
        {
            get { return _informationTabIndex; }
            set
            {
                if (_informationTabIndex == value) return;
                _informationTabIndex = value;
                RaisePropertyChanged("InformationTabIndex");
            }
        }

        /// <summary>
        /// A MIDI change returns the edit area and the information panel to their first tabs, while
        /// a patch change switches them to tabs 1 and 4. These indices must match the tab order in
        /// the view.
        /// </summary>
        private void DataService_ChangedMidi(object sender, MidiModel midi)
        {
            EditAreaTabIndex = 0;
            InformationTabIndex = 0;
        }

        private void DataService_ChangedPatch(object sender, IPatch patch)
        {
            EditAreaTabIndex = 1;
            InformationTabIndex = 4;
        }

        /// <summary>
        /// Toggling convert also returns the information panel to its first tab before the flag is
        /// updated.
        /// </summary>
        private void DataService_ConvertSource(object sender, bool isConvert)
        {
            InformationTabIndex = 0;
            IsConvert = isConvert;
        }

        /// <summary>
        /// Pulls the series, path and dirty flag from the data service and resets all three tab
        /// indices to 0. It runs when the project source or the IC series changes, so each reload
        /// starts from the first tabs.
        /// </summary>
        private void InitializationData()
        {
            IcSeries = DataService.IcSeries;
            ProjectPath = DataService.ProjectPath;
            IsProjectDirty = DataService.IsProjectDirty;
            ProjectTabIndex = 0;
            EditAreaTabIndex = 0;
            InformationTabIndex = 0;
        }

        /// <summary>
        /// Closes the window passed as the command parameter; a null parameter does nothing. Any
        /// unsaved-changes prompt is left to the window's closing handling.
        /// </summary>
        private void ExitMethod(Window window)
        {
            window?.Close();
        }

        private void HistoryDialog()
        {
            var dialogService = DialogService;

            // Loaded lazily, so the resource scan in GetHistoryData runs only until it first
            // succeeds.
            if (HistoryData == null)
                HistoryData = GetHistoryData();

            dialogService.ShowHistoryDialog(this, HistoryData);
        }

        private void AboutDialog()
        {
            var dialogService = DialogService;
            dialogService.ShowAboutDialog(this);
        }

        /// <summary>
        /// Runs the updater only when this assembly runs from the InstallDir registered for
        /// ToolId.QuanenoForUpdate. A missing registration, any other folder, an empty product
        /// name or a missing AutoUpdate registration each return silently.
        /// </summary>
        private void CheckForUpdates()
        {
            #region 確認工具是否是Quaneno安裝檔安裝

            var isNotQuaneno = false;
            var quanenoTool = ToolInfoManager.GetInfo(ToolId.QuanenoForUpdate);
            if (quanenoTool == null)
            {
                isNotQuaneno = true;
            }
            else
            {
                // CodeBase is a file URI. UriBuilder.Path plus UnescapeDataString turns it into a
                // local path with escapes such as %20 decoded, and GetDirectoryName then gives the
                // folder the assembly runs from.
                var location = Assembly.GetExecutingAssembly().CodeBase;
                var builder = new UriBuilder(location);
                var path = Uri.UnescapeDataString(builder.Path);
                var diretory = Path.GetDirectoryName(path);
                var installDir = quanenoTool.InstallDir;

                // GetDirectoryName trims one trailing backslash, so C:\Tools\App\ becomes
                // C:\Tools\App and can equal the folder computed above. The comparison itself is
                // an exact ordinal string match.
                if (installDir.EndsWith(@"\"))
                {
                    installDir = Path.GetDirectoryName(installDir);
                }
                
                if (diretory != installDir)
                {
                    isNotQuaneno = true;
                }

            }

            if (isNotQuaneno)
            {
                return;
            }
            #endregion

            var resouceService = new ResourceService();
            var productName = resouceService.GetNyquestLongProductName();
            if (string.IsNullOrEmpty(productName))
            {
                return;
            }

            // The updater gets the product name, a flag asking for an update check and the current
            // UI culture. The method does not return until WaitForExit returns.
            var toolInformation = ToolInfoManager.GetInfo(ToolId.AutoUpdate);
            if (toolInformation == null) return;

            var parameter = new AutoUpdateInvokeParameter(productName)
                {CheckForUpdates = true, UiCulture = Thread.CurrentThread.CurrentUICulture};
            toolInformation.Invoke(parameter);
            toolInformation.WaitForExit();
        }

        /// <summary>
        /// Pre-fills the dialog with the current series, the name MyProject and the application
        /// folder. BaseDirectory ends with a separator, so GetDirectoryName drops only that
        /// separator: C:\App\ gives C:\App. Anything but OK aborts; otherwise the settings go to a
        /// subscribed host or to CreateIcSeriesProject.
        /// </summary>
        private void NewProject()
        {
            var uiDataService = DataService;
            var newProjectModel = new Q_Midi.SharedComponent.ViewModel.NewProjectViewModel
            {
                IcSeries = IcSeriesConvert(uiDataService.IcSeries),
                Name = "MyProject",
                Directory = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory),
                ApplyIdbType = ApplyIdbType.DefaultIdb,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };

            var dialogResult = DialogService.ShowDialog<NewProjectWindow>(this, newProjectModel, true);
            if (dialogResult != true) return;
            var setting = newProjectModel.GenerateNewProjectSettings();

            if (RaiseCreateIcSeriesProject != null)
            {
                var args = new ProjectEventArgs
                {
                    NewProjectSettings = setting
                };

                RaiseCreateIcSeriesProject?.Invoke(this, args);
                return;
            }

            CreateIcSeriesProject(setting);
        }

        /// <summary>
        /// Accepts only Ny5B5C, Ny2A2B and Ny2C and ignores any other series without a message. The
        /// shared-enum settings are mapped back to the UI's series and IDB source types before
        /// CreateNewProject runs.
        /// </summary>
        public void CreateIcSeriesProject(NewProjectSettings newProjectSetting)
        {
            var setting = newProjectSetting;

            switch (setting.IcSeries)
            {
                case Q_Midi.SharedComponent.IcSeries.NY5:
                case Q_Midi.SharedComponent.IcSeries.NY2AB:
                case Q_Midi.SharedComponent.IcSeries.NY2C:
                    break;
                default:
                    return;
            }

            // An empty or whitespace Directory falls back to a folder named after the project
            // under the application directory, so the name Demo gives BaseDirectory\Demo.
            // Otherwise Directory is used exactly as given.
            var location = string.IsNullOrWhiteSpace(setting.Directory) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting.Name) : setting.Directory;

            var info = new NewProjectInfo
            {
                ProjectName = setting.Name,
                LocationPath = location,
                IcSeries = IcSeriesConvert(setting.IcSeries),
                IdbSource = IdbSourceTypeConvert(setting.ApplyIdbType),
                IdbPath = setting.LinkIdbPath,
                IsCreateIdbList = setting.CreateDefaultIdbList
            };

            CreateNewProject(info);
        }

        /// <summary>
        /// The unsaved-changes prompt runs only when a project is loaded and dirty, and Cancel
        /// aborts before anything is created. On failure IsProjectInitialize is cleared, so the UI
        /// treats no project as open; the first failure reported is kept (the IDB step reports
        /// before the save does). On success the path the data service settled on, not
        /// info.LocationPath, goes into the recent list.
        /// </summary>
        private void CreateNewProject(NewProjectInfo info)
        {
            var dataService = DataService;

            if (IsProjectInitialize && dataService.IsProjectDirty)
            {
                var check = IsChangeProject(MessageBoxButton.YesNoCancel);
                if (!check) return;
            }

            var isNotHaveError = true;
            var message = string.Empty;
            Mouse.SetCursor(Cursors.Wait);
            dataService.CreativeNewProject((isFine, errorMsg) =>
            {
                if (!isNotHaveError) return;
                isNotHaveError = isFine;
                message = errorMsg;
            }, this, info);
            Mouse.SetCursor(null);

            if (!isNotHaveError)
            {
                var toolName = ToolName;
                DialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                IsProjectInitialize = false;
                return;
            }

            IsProjectInitialize = true;
            var projectPath = dataService.ProjectPath;
            AddRecentProject(projectPath);
        }

        /// <summary>
        /// The filter depends on whether a host handles opening. With a host, .mpr and .mpr3 are
        /// offered too and the chosen path goes to the host. Without one, only the extensions
        /// OpenProject(string) handles are listed: .mpj, .mpj2 and .spr.
        /// </summary>
        private void OpenProject()
        {
            var toolName = ToolName;
            var hasProjectResolver = RaiseOpenIcSeriesProject != null;
            var filter = $"Project File (*.mpj;*.mpj2;*.mpr;*.mpr3;*.spr)|*.mpj;*.mpj2;*.mpr;*.mpr3;*.spr|{toolName} Project File (*.mpj2)|*.mpj2|Q-MIDI Project File (*.mpr3)|*.mpr3|Q-MIDI Project File (*.mpr)|*.mpr|Q-Melody Project File (*.mpj)|*.mpj|Q-Studio Project File (*.spr)|*.spr";

            if (!hasProjectResolver)
            {
                filter = $"Project File (*.mpj;*.mpj2;*.spr)|*.mpj;*.mpj2;*.spr|{toolName} Project File (*.mpj2)|*.mpj2|Q-Melody Project File (*.mpj)|*.mpj|Q-Studio Project File (*.spr)|*.spr";
            }

            var fileInfo = new OpenFileInfo
            {
                Filter = filter,
                Title = $"Open Project",
                MultiSelect = false,
                RestoreDirectory = true
            };

            List<string> filePaths;
            var dialogService = DialogService;
            var result = dialogService.OpenFileDialog(this, fileInfo, out filePaths);

            if (!result) return;
            var path = filePaths[0];

            if (hasProjectResolver)
            {
                var args = new ProjectEventArgs
                {
                    FilePath = path
                };
                RaiseOpenIcSeriesProject?.Invoke(this, args);
                return;
            }
            OpenProject(path);
        }

        /// <summary>
        /// Opens a project by its extension after the unsaved-changes prompt. IsProjectInitialize
        /// is set when a branch succeeds and cleared when a failed open has cleared the project; a
        /// cancelled open or an unrecognised type leaves it as is.
        /// After a successful open, CheckMidiFileName may offer MIDI renames, and the project is
        /// saved again only when it returns true. Any exception from these steps is shown in an
        /// error box.
        /// </summary>
        public void OpenProject(string filePath)
        {
            var dataService = DataService;
            var dialogService = DialogService;
            var toolName = ToolName;
            try
            {
                if (IsProjectInitialize && dataService.IsProjectDirty)
                {
                    var check = IsChangeProject(MessageBoxButton.YesNoCancel);
                    if (!check) return;
                }

                var projectPath = filePath;
                var projectFileType = dataService.ConvertToProjectType(Path.GetExtension(projectPath));
                var isOpened = false;
                switch (projectFileType)
                {
                    case ProjectFileType.Mpj:
                        isOpened = OpenMpjFile(dataService, dialogService, projectPath, toolName);
                        break;
                    case ProjectFileType.Spr:
                        isOpened = OpenSprFile(dataService, dialogService, projectPath, toolName);
                        break;
                    case ProjectFileType.Mpj2:
                        isOpened = OpenMpj2File(dataService, dialogService, projectPath, toolName);
                        break;
                    default:
                        isOpened = false;
                        break;
                }

                // A failed open has already cleared the old project (its path is empty then); a
                // cancelled one has not touched it.
                IsProjectInitialize = isOpened || IsProjectInitialize && !string.IsNullOrEmpty(dataService.ProjectPath);
                if (!isOpened) return;
                var path = dataService.ProjectPath;
                if (!CheckMidiFileName(DialogService, DataService, DataService.MidiList.ToList())) return;
                SaveProject(path, false);
            }
            catch (Exception e)
            {
                var value = e.Message;
                dialogService.ShowMessageBox(this, value, toolName, MessageBoxButton.OK,
                    MessageBoxImage.Hand, true);
            }
        }

        /// <summary>
        /// A native .mpj2 project opens in place and goes straight into the recent list; no
        /// conversion save follows.
        /// </summary>
        private bool OpenMpj2File(UiDataService dataService, DialogService dialogService, string projectPath, string toolName)
        {
            if (!OpenProjectFile(dataService, dialogService, projectPath, toolName)) return false;
            AddRecentProject(projectPath);
            return true;
        }

        /// <summary>
        /// The .mpj format is opened and then saved as .mpj2 beside it, so Song.mpj gives
        /// Song.mpj2. If that file exists, Yes overwrites it, No asks for another path, and Cancel
        /// aborts before anything is opened. Any other result keeps the default target, just like
        /// Yes.
        /// </summary>
        private bool OpenMpjFile(UiDataService dataService, DialogService dialogService, string projectPath, string toolName)
        {
            var savePath = Path.ChangeExtension(projectPath, ".mpj2");

            if (File.Exists(savePath))
            {
                var message = string.Format(MessageType.M0015.GetResourceValue<string>(), savePath);
                var dialogResult = dialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, true);

                switch (dialogResult)
                {
                    case MessageBoxResult.Cancel:
                        return false;

                    case MessageBoxResult.No:
                        var info = new SaveFileInfo
                        {
                            FileName = Path.GetFileNameWithoutExtension(savePath),
                            RestoreDirectory = true,
                            Title = "Save Project File",
                            Filter = "Project File (*.mpj2)|*.mpj2"
                        };

                        List<string> filePaths;
                        var dialogResultNo = dialogService.SaveFileDialog(this, info, out filePaths);

                        if (!dialogResultNo) return false;
                        var path = filePaths[0];
                        if (string.IsNullOrWhiteSpace(path)) return false;
                        savePath = path;
                        break;
                }
            }

            // The project is opened only after the target is settled, so cancelling above leaves
            // the current project untouched. SaveProject then adds the new .mpj2 path to the
            // recent list.
            if (!OpenProjectFile(dataService, dialogService, projectPath, toolName)) return false;
            SaveProject(savePath, false);
            return true;
        }

        /// <summary>
        /// The .spr source is opened and immediately saved to whatever ProjectPath the data service
        /// set while opening it. SaveProject adds that path to the recent list.
        /// </summary>
        private bool OpenSprFile(UiDataService dataService, DialogService dialogService, string projectPath, string toolName)
        {
            if (!OpenProjectFile(dataService, dialogService, projectPath, toolName)) return false;
            var path = dataService.ProjectPath;
            SaveProject(path, false);
            return true;
        }

        /// <summary>
        /// Has two failure levels. When OpenProject returns false, the messages are shown and the
        /// open fails. When it returns true but the callback reports isFine false, the messages are
        /// shown yet the project still counts as opened. Messages are joined with a space and CRLF,
        /// one per line.
        /// </summary>
        private bool OpenProjectFile(UiDataService dataService, DialogService dialogService, string projectPath, string toolName)
        {
            Mouse.SetCursor(Cursors.Wait);
            var isFine = false;
            var message = new List<string>();
            var dialogResult = dataService.OpenProject((i, m) =>
            {
                isFine = i;
                message = m;
            }, this, projectPath);
            Mouse.SetCursor(null);

            if (!dialogResult)
            {
                var value = string.Join(" \r\n", message);
                dialogService.ShowMessageBox(this, value, toolName, MessageBoxButton.OK,
                    MessageBoxImage.Hand, true);
                return false;
            }

            if (!isFine)
            {
                var value = string.Join(" \r\n", message);
                dialogService.ShowMessageBox(this, value, toolName, MessageBoxButton.OK,
                    MessageBoxImage.Hand, true);
            }

            return true;
        }

        /// <summary>
        /// Collects every MIDI path and passes them to dataService.CheckFileName. The paths
        /// returned as the callback's second argument are offered for renaming. The method returns
        /// false when that list is empty and true otherwise, even if the user then cancels the
        /// rename dialog.
        /// </summary>
        private bool CheckMidiFileName(DialogService dialogService, UiDataService dataService, List<MidiModel> midiList)
        {
            var filePaths = new List<string>();

            foreach (var midiModel in midiList)
            {
                filePaths.Add(midiModel.FilePath);
            }

            var chineseList = new List<string>();
            dataService.CheckFileName((m, c, l) => { chineseList = c; }, filePaths, long.MaxValue);

            if (chineseList.Count <= 0) return false;

            // Each confirmed rename keeps the folder and sets the new name with a .mid extension,
            // so C:\Midi\x.mid renamed to M1 becomes C:\Midi\M1.mid. Entries whose original path
            // matches no model, or that have no folder, are skipped.
            foreach (var change in ChangeFileName(dialogService, filePaths, chineseList))
            {
                var midi = midiList.FirstOrDefault(f => f.FilePath == change.Key);
                if (midi != null)
                {
                    var directory = Path.GetDirectoryName(change.Key);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        var changeFilePath = Path.Combine(directory, change.Value + ".mid");
                        dataService.ReplaceMidiModelPath(midi, changeFilePath);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Does nothing when no project is loaded. After the prompt, the path and the initialised
        /// flag are cleared before dataService.CloseProject runs.
        /// </summary>
        private void CloseProject()
        {
            if (!IsProjectInitialize) return;
            var dataService = DataService;
            if (dataService.IsProjectDirty)
            {
                var check = IsChangeProject(MessageBoxButton.YesNoCancel);
                if (!check) return;
            }

            ProjectPath = string.Empty;
            IsProjectInitialize = false;
            dataService.CloseProject();
        }

        /// <summary>
        /// Always saves to ProjectDir\ProjectName.mpj2, so a project opened from another format is
        /// kept in .mpj2 form under its project name. A Yes answer in IsChangeProject also saves
        /// to this path.
        /// </summary>
        private void SaveProjectEvent()
        {
            Mouse.SetCursor(Cursors.Wait);
            var dataService = DataService;
            var filePath = $@"{dataService.ProjectDir}{Path.DirectorySeparatorChar}{dataService.ProjectName}.mpj2";
            SaveProject(filePath, false);
            Mouse.SetCursor(null);
        }

        /// <summary>
        /// Save As puts the project into a subfolder named after the chosen file: picking
        /// D:\Work\Song.mpj2 saves to D:\Work\Song\Song.mpj2. Here fileExtension holds the result
        /// of GetFileName, which is the full name with its extension.
        /// </summary>
        private void SaveAsProjectEvent()
        {
            var dataService = DataService;
            var dialogService = DialogService;
            var projectName = dataService.ProjectName;
            var info = new SaveFileInfo
            {
                FileName = projectName,
                RestoreDirectory = true,
                Title = "Save Project File",
                Filter = "Project File (*.mpj2)|*.mpj2"
            };

            List<string> filePaths;
            var result = dialogService.SaveFileDialog(this, info, out filePaths);

            if (!result) return;
            var path = filePaths[0];

            if (string.IsNullOrEmpty(path)) return;

            Mouse.SetCursor(Cursors.Wait);
            var sourceDirectory = Path.GetDirectoryName(path);
            var fileName = Path.GetFileNameWithoutExtension(path);
            var fileExtension = Path.GetFileName(path);
            var filePath = $@"{sourceDirectory}{Path.DirectorySeparatorChar}{fileName}{Path.DirectorySeparatorChar}{fileExtension}";

            SaveProject(filePath, false);
            Mouse.SetCursor(null);
        }

        /// <summary>
        /// Every save flow ends up here. On success the target is added to the recent list and
        /// ProjectPath is refreshed from the data service, which may differ from filePath. On
        /// failure the callback message is shown and false is returned, so convert and download
        /// stop before they start.
        /// </summary>
        private bool SaveProject(string filePath, bool isExport)
        {
            var dataService = DataService;
            var isSave = false;
            var message = string.Empty;
            dataService.SaveProject((i, m) =>
            {
                isSave = i;
                message = m;
            }, this, filePath, isExport);

            if (isSave)
            {
                AddRecentProject(filePath);
                ProjectPath = DataService.ProjectPath;
                return true;
            }

            var toolName = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            DialogService.ShowMessageBox(this, message, toolName, MessageBoxButton.OK, MessageBoxImage.Hand, true);
            return false;
        }

        /// <summary>
        /// Scans the entry assembly's embedded .resources sets, builds a ResourceManager for each
        /// by removing .resources from its name, and returns the first History entry that is a byte
        /// array. Decoding to chars and re-encoding as UTF-8 gives back the same bytes for valid
        /// UTF-8, with invalid sequences replaced by the replacement character. Returns null when
        /// nothing matches or the lookup throws.
        /// </summary>
        private byte[] GetHistoryData()
        {
            try
            {
                Assembly executingAssembly = Assembly.GetEntryAssembly();
                var history = executingAssembly?
                    .GetManifestResourceNames()
                    .Where(resourcesName => resourcesName.IndexOf(".resources", StringComparison.Ordinal) >= 0)
                    .Select(resources => new System.Resources.ResourceManager(resources.Replace(".resources", ""), executingAssembly))
                    .Select(resource => resource.GetObject("History"))
                    .OfType<byte[]>()
                    .FirstOrDefault();
                if (history == null) return null;
                var chars = Encoding.UTF8.GetChars(history);
                return Encoding.UTF8.GetBytes(chars);
            }
            catch (Exception error)
            {
                var message = error.Message;
                return null;
            }
        }

        #region RecentProjects

        /// <summary>
        /// Both the bound list and the saved setting are capped at this many entries.
        /// </summary>
        private const int RecentProjectsMaxCount = 6;
        private ObservableCollection<string> _recentProjects = new ObservableCollection<string>();

        public ObservableCollection<string> RecentProjects
        {
            get { return _recentProjects; }
            set
            {
                if (_recentProjects == value) return;
                _recentProjects = value;
                RaisePropertyChanged("RecentProjects");
            }
        }

        /// <summary>
        /// Keeps two lists in step, newest first: the bound collection and
        /// Settings.Default.RecentProjects. A path already present stays where it is rather than
        /// moving to the top. Example with six entries A to F: adding G drops F and gives G, A, B,
        /// C, D, E. Settings are saved only when the settings list changed.
        /// </summary>
        private void AddRecentProject(string filePath)
        {
            var filePathExist = _recentProjects.Any(item => item == filePath);
            // The settings collection is created here when the setting has none yet, so the
            // Contains and Insert calls below always have a list.
            var recentProjects = Settings.Default.RecentProjects ?? (Settings.Default.RecentProjects = new System.Collections.Specialized.StringCollection());

            if (!filePathExist)
            {
                var item = filePath;
                if (_recentProjects.Count >= RecentProjectsMaxCount)
                    _recentProjects.RemoveAt(_recentProjects.Count - 1);
                _recentProjects.Insert(0, item);
            }

            if (recentProjects.Contains(filePath)) return;
            recentProjects.Insert(0, filePath);

            if (recentProjects.Count > RecentProjectsMaxCount)
                while (recentProjects.Count > RecentProjectsMaxCount)
                    recentProjects.RemoveAt(recentProjects.Count - 1);

            Settings.Default.Save();
        }

        /// <summary>
        /// Fills the bound list from the saved settings in stored order, keeping only paths that
        /// still exist. Missing paths are removed from the settings, which are saved only if
        /// something was removed.
        /// </summary>
        private void InitializeRecentProjects()
        {
            if (Settings.Default.RecentProjects == null) Settings.Default.Upgrade();
            if (Settings.Default.RecentProjects == null) return;
            var fileNotExistList = new List<string>();
            foreach (var path in Settings.Default.RecentProjects)
            {
                if (File.Exists(path)) _recentProjects.Add(path);
                else fileNotExistList.Add(path);
            }

            if (fileNotExistList.Count <= 0) return;
            foreach (var file in fileNotExistList)
            {
                Settings.Default.RecentProjects.Remove(file);
            }

            Settings.Default.Save();
        }

        private RelayCommand<MouseButtonEventArgs> _quickStartRecentProjectCommand;

        public ICommand QuickStartRecentProjectCommand => _quickStartRecentProjectCommand ?? (_quickStartRecentProjectCommand = new RelayCommand<MouseButtonEventArgs>(QuickStartRecentProjectClick));

        /// <summary>
        /// Opens a recent project from a click. The clicked element's DataContext must be the path
        /// string itself, as it is when list items are bound directly to the strings; anything else
        /// is ignored.
        /// </summary>
        private void QuickStartRecentProjectClick(MouseButtonEventArgs e)
        {
            try
            {
                var sender = e.OriginalSource as FrameworkElement;
                if (!(sender?.DataContext is string source)) return;
                string projectPath = source;
                if (string.IsNullOrEmpty(projectPath)) return;
                OpenProject(projectPath);
            }
            catch (Exception ex)
            {
                var message = ex.Message;
            }
        }

        /// <summary>
        /// The menu item's Header text is taken as the project path, so each recent-file menu item
        /// must show the full path.
        /// </summary>
        private void ExecuteRecentFile(MenuItem e)
        {
            try
            {
                if (e == null) return;
                var header = e.Header.ToString();
                if (string.IsNullOrEmpty(header)) return;
                OpenProject(header);
            }
            catch (Exception ex)
            {
                var message = ex.Message;
            }
        }

        #endregion RecentProjects

        #region Event

        /// <summary>
        /// Asks whether to save unsaved changes. Yes saves to the SaveProjectEvent path and lets the
        /// caller go on only when saving succeeds, No goes on without saving, and Cancel or a
        /// dismissed box returns false so the caller stops.
        /// </summary>
        private bool IsChangeProject(MessageBoxButton button)
        {
            var toolName = ToolName;
            var dialogService = DialogService;
            var message = MessageType.M0001.GetResourceValue<string>();
            var result = dialogService.ShowMessageBox(this, message, toolName, button, MessageBoxImage.Exclamation, true);
            switch (result)
            {
                case MessageBoxResult.Yes:
                    var dataService = DataService;
                    var filePath = $@"{dataService.ProjectDir}{Path.DirectorySeparatorChar}{dataService.ProjectName}.mpj2";
                    Mouse.SetCursor(Cursors.Wait);
                    var isSave = SaveProject(filePath, false);
                    Mouse.SetCursor(null);
                    return isSave;

                case MessageBoxResult.No:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the rename dialog, listing flagged paths with a default name and passing every
        /// other path separately. Defaults are M, a twelve-digit yyyyMMddHHmm timestamp and the
        /// path's index, so the third flagged file ends in 2. On OK the result maps each original
        /// path to its ChangeFileName; any other result gives an empty map and no renames.
        /// </summary>
        private Dictionary<string, string> ChangeFileName(DialogService dialogService, List<string> allFile, List<string> changeFileList)
        {
            var midiList = changeFileList;
            // A copy of all paths with the flagged ones taken out; List.Remove drops one
            // occurrence for each flagged path.
            var otherFileList = allFile.ToList();
            foreach (var path in midiList)
            {
                otherFileList.Remove(path);
            }

            var time = DateTime.Now.ToString("yyyyMMddHHmm");
            var changeList = new ObservableCollection<ChangeFileNameModel>();
            foreach (var path in midiList)
            {
                var count = midiList.IndexOf(path);
                var model = new ChangeFileNameModel
                {
                    OriginalFilePath = path,
                    OriginalChangeFileName = $"M{time}{count}"
                };

                changeList.Add(model);
            }

            var model1 = new ChangeFileNameViewModel(otherFileList, changeList);
            var result = dialogService.ShowDialog<ChangeFileNameDialog>(this, model1, true);
            var dictionary = new Dictionary<string, string>();
            if (result != true) return dictionary;
            foreach (var model in changeList)
            {
                dictionary.Add(model.OriginalFilePath, model.ChangeFileName);
            }

            return dictionary;
        }

        #endregion Event

        #region SelectIcSeries

        /// <summary>
        /// The bound IcSeries value, not the event args, is what goes to ChangeIcSeries.
        /// </summary>
        private void SelectIcSeriesEvent(SelectionChangedEventArgs e)
        {
            var dataService = DataService;
            var icSeries = IcSeries;
            dataService.ChangeIcSeries(this, icSeries);
        }

        #endregion SelectIcSeries

        #region ConvertAndDownload

        /// <summary>
        /// False while a convert or download is running. ConvertMethod and DownloadMethod return at
        /// once while it is false, and the two completion handlers set it back to true.
        /// </summary>
        public bool CanConvertDownload
        {
            get { return _canConvertDownload; }
            set
            {
                if (_canConvertDownload == value)
                    return;
                _canConvertDownload = value;
                RaisePropertyChanged("CanConvertDownload");
            }
        }

        /// <summary>
        /// Download is offered only for Ny5B5C and needs at least one checked MIDI and at least one
        /// loaded IDB.
        /// </summary>
        private bool CanDownload()
        {
            var dataService = DataService;
            switch (dataService.IcSeries)
            {
                case IcSeries.Ny5B5C:
                    if (dataService.MidiList.Count <= 0) return false;
                    var any = dataService.MidiList.Any(m => m.IsChecked);
                    if (!any) return false;
                    var idbList = dataService.IdbList.Count;
                    return idbList > 0;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Saves the project first, and if saving fails nothing starts. Download is then started,
        /// convert and download are locked, and the progress dialog is shown.
        /// DataService_ProjectConverted or DataService_QcFileBuilded later closes the dialog and
        /// unlocks both commands.
        /// </summary>
        private void DownloadMethod()
        {
            if (!CanConvertDownload) return;
            Mouse.SetCursor(Cursors.Wait);
            var dataService = DataService;
            var dialogService = DialogService;
            var filePath = $@"{dataService.ProjectDir}{Path.DirectorySeparatorChar}{dataService.ProjectName}.mpj2";
            var isSave = SaveProject(filePath, false);
            if (!isSave) return;

            var isDownload = false;
            dataService.Download((i, m) =>
            {
                isDownload = i;
                return;
            }, this);

            CanConvertDownload = false;
            var title = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            dialogService.ShowProgressDialog(title);
            Mouse.SetCursor(null);
        }

        /// <summary>
        /// Convert also accepts Ny2A2B and Ny2C, which need only a checked MIDI and no IDB.
        /// Example: a Ny2C project with two MIDIs, one checked, and no IDB can convert, while the
        /// same project on Ny5B5C cannot.
        /// </summary>
        private bool CanConvert()
        {
            var dataService = DataService;
            switch (dataService.IcSeries)
            {
                case IcSeries.Ny5B5C:
                    if (dataService.MidiList.Count <= 0) return false;
                    var any = dataService.MidiList.Any(m => m.IsChecked);
                    if (!any) return false;
                    var idbList = dataService.IdbList.Count;
                    return idbList > 0;

                case IcSeries.Ny2A2B:
                case IcSeries.Ny2C:
                    if (dataService.MidiList.Count <= 0) return false;
                    return dataService.MidiList.Any(m => m.IsChecked);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Follows the same sequence as DownloadMethod with ConvertData. Percentages arrive through
        /// DataService_ProgressChanged, and the completion handlers close the progress dialog and
        /// unlock both commands.
        /// </summary>
        private void ConvertMethod()
        {
            if (!CanConvertDownload) return;
            Mouse.SetCursor(Cursors.Wait);
            var dataService = DataService;
            var dialogService = DialogService;
            var filePath = $@"{dataService.ProjectDir}{Path.DirectorySeparatorChar}{dataService.ProjectName}.mpj2";
            var isSave = SaveProject(filePath, false);
            if (!isSave) return;

            var isConvert = false;
            dataService.ConvertData(i => { isConvert = i; }, this);

            CanConvertDownload = false;
            var title = EnumHelp.GetString(UiResourceType.Title).GetResourceValue<string>();
            dialogService.ShowProgressDialog(title);
        }

        #endregion ConvertAndDownload

        #region Setting

        /// <summary>
        /// Matches the Ny5B5C-only rule used by the IDB commands.
        /// </summary>
        private bool CanConvertSetting()
        {
            return IcSeries == IcSeries.Ny5B5C;
        }

        /// <summary>
        /// Edits a copy of the Ny5B5C settings in a dialog and writes the three values back only on
        /// OK. It then tells the data service the setting changed and marks the project dirty. A
        /// ProjectSetting of any other type makes the command do nothing.
        /// </summary>
        private void ConvertSettingMethod()
        {
            var dataService = DataService;
            var dialogService = DialogService;

            if (dataService.IcSeries != IcSeries.Ny5B5C) return;
            if (!(DataService.ProjectSetting is Ny5BcProjectSettingModel setting)) return;

            var model = new ConvertSettingDialogViewModel
            {
                DestinationPath = setting.DestinationPath,
                IsAdSrSmooth = setting.IsAdSrSmooth,
                TimeBase = setting.TimeBase
            };
            var dialogResult = dialogService.ShowDialog<ConvertSettingDialog>(this, model, true);
            if (dialogResult != true) return;
            setting.TimeBase = model.TimeBase;
            setting.DestinationPath = model.DestinationPath;
            setting.IsAdSrSmooth = model.IsAdSrSmooth;
            dataService.ChangeProjectSetting(this);
            dataService.ProjectDirty(this);
        }

        /// <summary>
        /// Starts true so the first convert or download can run.
        /// </summary>
        private bool _canConvertDownload = true;

        #endregion Setting

        public RelayCommand<LanguageType> ApplyLanguageCommand
        {
            get
            {
                if (_applyLanguage == null)
                {
                    _applyLanguage = new RelayCommand<LanguageType>(ExecuteApplyLanguage);
                }

                return _applyLanguage;
            }

        }
        private RelayCommand<LanguageType> _applyLanguage;

        private void ExecuteApplyLanguage(LanguageType type)
        {
            Language = type;
        }

        private LanguageType _language;

        /// <summary>
        /// The value is passed to ResourceService.SetLanguageResource before the change
        /// notification is raised; ApplyLanguageCommand only assigns the chosen value here.
        /// </summary>
        public LanguageType Language
        {
            get { return _language; }
            set
            {
                _language = value;
                if (ResourceService != null)
                {
                    ResourceService.SetLanguageResource(_language);
                }

                RaisePropertyChanged("Language");
            }
        }

        public ICommand ActivatedCommand
        {
            get { return _activatedCommand ?? (_activatedCommand = new RelayCommand<EventArgs>(ActivatedEvent)); }
        }

        private RelayCommand<EventArgs> _activatedCommand;

        /// <summary>
        /// Every activation of the window drains the file-watcher queues, so changes made on disk
        /// while another program had focus are handled when the window comes back.
        /// </summary>
        private void ActivatedEvent(EventArgs e)
        {
            CheckFileWatcherReload();
        }

        /// <summary>
        /// 檢查重新載入的檔案
        /// </summary>
        private void CheckFileWatcherReload()
        {
            // Checks run in a fixed order: MIDI, IDB, audio, then envelope, each clearing its own
            // queue. The flag stops a nested run, since message boxes shown during the checks can
            // reactivate the window and raise the activation command again.
            if (_reloadFileChecking) return;
            _reloadFileChecking = true;
            CheckMidiReload();
            CheckIdbReload();
            CheckAudioSourceReload();
            CheckEnvelopeReload();
            _reloadFileChecking = false;
        }

        /// <summary>
        /// MIDI檔案檢查重新載入檔案
        /// </summary>
        private void CheckMidiReload()
        {
            // Splits the queued paths into existing and missing. Each existing path used by a
            // loaded MIDI, matched case-insensitively, is announced and reloaded, and a failed
            // reload is shown and joins the removals. Missing paths still in use are listed
            // together in one message. Finally all missing paths plus failed reloads go to
            // RemoveMidiFiles and the queue is cleared.
            if (MidiFileWatcherList.Count <= 0) return;
            var uiDataService = DataService;
            var dialogService = DialogService;
            var removeFile = new List<string>();
            var reloadFile = new List<string>();
            CheckFileExist((r, m) =>
            {
                reloadFile = r;
                removeFile = m;
            }, MidiFileWatcherList);
            var title = ToolName;
            var followingFile = new List<string>();
            var midiModelList = uiDataService.MidiList.ToList();
            foreach (var path in reloadFile)
            {
                // Changed files that belong to no loaded MIDI are ignored and left on disk
                // untouched.
                var existSameFile = midiModelList.Any(i => string.Equals(i.FilePath, path, StringComparison.CurrentCultureIgnoreCase));

                if (!existSameFile) continue;

                string message = string.Format(MessageType.M0016.GetResourceValue<string>(), path);

                var result = dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Question, true);
                // The box offers only OK, so this skip applies only when the dialog returns some
                // other result.
                if (result != MessageBoxResult.OK) continue;
                var isReload = false;
                var errorMessage = string.Empty;

                uiDataService.ReloadMidiFile((i, m) =>
                {
                    isReload = i;
                    errorMessage = m;
                }, this, path);

                if (isReload) continue;
                dialogService.ShowMessageBox(this, errorMessage, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                followingFile.Add(path);
            }

            if (removeFile.Count > 0)
            {
                var notInUseFiles = new List<string>();
                foreach (var path in removeFile)
                {
                    var existSameFile = midiModelList.Any(i => string.Equals(i.FilePath, path, StringComparison.CurrentCultureIgnoreCase));
                    if (existSameFile) notInUseFiles.Add(path);
                }

                if (notInUseFiles.Count > 0)
                {
                    var reason = MessageType.M0004.GetResourceValue<string>();
                    var paths = string.Join(" \r\n", notInUseFiles);
                    var message = string.Format(reason, paths);
                    dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                }
            }

            // removeFile also holds missing paths that no model used; those are passed to the
            // remove call too.
            removeFile.AddRange(followingFile);
            if (removeFile.Count > 0) uiDataService.RemoveMidiFiles(this, removeFile);
            MidiFileWatcherList.Clear();
        }

        /// <summary>
        /// Follows the same flow as CheckMidiReload. Here a path counts as in use when any list in
        /// IdbDictionary holds a model with that path, and each list is copied with ToList before
        /// it is searched. Failed reloads and missing files go to RemoveIdbFiles.
        /// </summary>
        private void CheckIdbReload()
        {
            var fileList = IdbFileWatcherList;
            var uiDataService = DataService;
            var dialogService = DialogService;

            if (fileList.Count <= 0) return;
            var removeFile = new List<string>();
            var reloadFile = new List<string>();
            CheckFileExist((r, m) =>
            {
                reloadFile = r;
                removeFile = m;
            }, fileList);

            var title = ToolName;
            var followingFile = new List<string>();
            var dataBase = uiDataService.IdbDictionary;
            foreach (var path in reloadFile)
            {
                var existSameFile = dataBase.Any(i =>
                {
                    var exist = false;
                    foreach (var model in i.Value.ToList())
                    {
                        if (!string.Equals(model.FilePath, path, StringComparison.CurrentCultureIgnoreCase)) continue;
                        exist = true;
                        break;
                    }

                    return exist;
                });

                if (!existSameFile) continue;

                string message = string.Format(MessageType.M0016.GetResourceValue<string>(), path);

                var result = dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Question, true);
                if (result != MessageBoxResult.OK) continue;
                var isReload = false;
                var errorMessage = string.Empty;

                uiDataService.ReloadIdbFile((i, m) =>
                {
                    isReload = i;
                    errorMessage = m;
                }, this, path);

                if (isReload) continue;
                dialogService.ShowMessageBox(this, errorMessage, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                followingFile.Add(path);
            }

            if (removeFile.Count > 0)
            {
                var notInUseFiles = new List<string>();
                foreach (var path in removeFile)
                {
                    var existSameFile = dataBase.Any(i =>
                    {
                        var exist = false;
                        foreach (var model in i.Value.ToList())
                        {
                            if (!string.Equals(model.FilePath, path, StringComparison.CurrentCultureIgnoreCase)) continue;
                            exist = true;
                            break;
                        }

                        return exist;
                    });
                    if (existSameFile) notInUseFiles.Add(path);
                }

                if (notInUseFiles.Count > 0)
                {
                    var reason = MessageType.M0004.GetResourceValue<string>();
                    var paths = string.Join(" \r\n", notInUseFiles);
                    var message = string.Format(reason, paths);
                    dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                }
            }

            removeFile.AddRange(followingFile);
            if (removeFile.Count > 0) uiDataService.RemoveIdbFiles(this, removeFile);
            fileList.Clear();
        }

        /// <summary>
        /// Follows the same flow against AudioSource. Removals go through RemoveAudioSourceFiles
        /// with a callback that ignores its result.
        /// </summary>
        private void CheckAudioSourceReload()
        {
            var fileList = AudioSourceFileWatcherList;
            var uiDataService = DataService;
            var dialogService = DialogService;

            if (fileList.Count <= 0) return;
            var removeFile = new List<string>();
            var reloadFile = new List<string>();
            CheckFileExist((r, m) =>
            {
                reloadFile = r;
                removeFile = m;
            }, fileList);
            var title = ToolName;
            var followingFile = new List<string>();
            var audioModelList = uiDataService.AudioSource.ToList();
            foreach (var path in reloadFile)
            {
                var existSameFile = audioModelList.Any(i => string.Equals(i.FilePath, path, StringComparison.CurrentCultureIgnoreCase));

                if (!existSameFile) continue;

                string message = string.Format(MessageType.M0016.GetResourceValue<string>(), path);

                var result = dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Question, true);
                if (result != MessageBoxResult.OK) continue;
                var isReload = false;
                var errorMessage = string.Empty;

                uiDataService.ReloadAudioSourceFile((i, m) =>
                {
                    isReload = i;
                    errorMessage = m;
                }, this, path);

                if (isReload) continue;
                dialogService.ShowMessageBox(this, errorMessage, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                followingFile.Add(path);
            }

            if (removeFile.Count > 0)
            {
                var notInUseFiles = new List<string>();
                foreach (var path in removeFile)
                {
                    var existSameFile = audioModelList.Any(i => string.Equals(i.FilePath, path, StringComparison.CurrentCultureIgnoreCase));
                    if (existSameFile) notInUseFiles.Add(path);
                }

                if (notInUseFiles.Count > 0)
                {
                    var reason = MessageType.M0004.GetResourceValue<string>();
                    var paths = string.Join(" \r\n", notInUseFiles);
                    var message = string.Format(reason, paths);
                    dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                }
            }

            removeFile.AddRange(followingFile);
            if (removeFile.Count > 0) uiDataService.RemoveAudioSourceFiles(i => { }, this, removeFile);
            fileList.Clear();
        }

        /// <summary>
        /// Follows the same flow against EnvelopeSource. Removals go through
        /// RemoveEnvelopeSourceFiles with a callback that ignores its result.
        /// </summary>
        private void CheckEnvelopeReload()
        {
            var fileList = EnvelopeSourceFileWatcherList;
            var uiDataService = DataService;
            var dialogService = DialogService;

            if (fileList.Count <= 0) return;
            var removeFile = new List<string>();
            var reloadFile = new List<string>();
            CheckFileExist((r, m) =>
            {
                reloadFile = r;
                removeFile = m;
            }, fileList);
            var title = ToolName;
            var followingFile = new List<string>();
            var envelopeModelList = uiDataService.EnvelopeSource.ToList();
            foreach (var path in reloadFile)
            {
                var existSameFile = envelopeModelList.Any(i => string.Equals(i.FilePath, path, StringComparison.CurrentCultureIgnoreCase));

                if (!existSameFile) continue;

                string message = string.Format(MessageType.M0016.GetResourceValue<string>(), path);

                var result = dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Question, true);
                if (result != MessageBoxResult.OK) continue;
                var isReload = false;
                var errorMessage = string.Empty;

                uiDataService.ReloadEnvelopeSourceFile((i, m) =>
                {
                    isReload = i;
                    errorMessage = m;
                }, this, path);

                if (isReload) continue;
                dialogService.ShowMessageBox(this, errorMessage, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                followingFile.Add(path);
            }

            if (removeFile.Count > 0)
            {
                var notInUseFiles = new List<string>();
                foreach (var path in removeFile)
                {
                    var existSameFile = envelopeModelList.Any(i => string.Equals(i.FilePath, path, StringComparison.CurrentCultureIgnoreCase));
                    if (existSameFile) notInUseFiles.Add(path);
                }

                if (notInUseFiles.Count > 0)
                {
                    var reason = MessageType.M0004.GetResourceValue<string>();
                    var paths = string.Join(" \r\n", notInUseFiles);
                    var message = string.Format(reason, paths);
                    dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                }
            }

            removeFile.AddRange(followingFile);
            if (removeFile.Count > 0) uiDataService.RemoveEnvelopeSourceFiles(i => { }, this, removeFile);
            fileList.Clear();
        }

        /// <summary>
        /// Splits watched paths by File.Exists: existing ones become the first callback argument
        /// (reload) and missing ones the second (remove), and empty entries are dropped. Example:
        /// a.mid present, b.mid deleted and "" give reload [a.mid] and remove [b.mid]. Existence is
        /// checked now, so a file deleted and then recreated counts as a reload.
        /// </summary>
        private void CheckFileExist(Action<List<string>, List<string>> action, List<string> filePathList)
        {
            var removeFileList = new List<string>();
            var reloadFileList = new List<string>();

            foreach (var midiPath in filePathList)
            {
                if (string.IsNullOrEmpty(midiPath)) continue;
                if (!File.Exists(midiPath)) removeFileList.Add(midiPath);
                else reloadFileList.Add(midiPath);
            }

            action.Invoke(reloadFileList, removeFileList);
        }

        public ICommand ClosingCommand => _closingCommand ?? (_closingCommand = new RelayCommand<CancelEventArgs>(ClosingEvent));

        private RelayCommand<CancelEventArgs> _closingCommand;

        /// <summary>
        /// Cancels the window close when the prompt for a loaded, dirty project is cancelled.
        /// Otherwise QMelodyLocator.Cleanup runs before the window closes.
        /// </summary>
        private void ClosingEvent(CancelEventArgs e)
        {
            try
            {
                var dataService = DataService;
                var initialize = IsProjectInitialize;
                if (initialize && dataService.IsProjectDirty)
                {
                    var check = IsChangeProject(MessageBoxButton.YesNoCancel);
                    if (!check)
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                QMelodyLocator.Cleanup();
            }
            catch (Exception a)
            {
                var message = a.Message;
            }
        }

        public ICommand RecentFileCommand => _recentFileCommand ?? (_recentFileCommand = new RelayCommand<MenuItem>(ExecuteRecentFile));

        private RelayCommand<MenuItem> _recentFileCommand;

        #region Convert

        /// <summary>
        /// The two overloads map between the UI and shared IcSeries enums. Only Ny2A2B and Ny2C map
        /// by name; every other value, Ny5A included, becomes Ny5B5C.
        /// </summary>
        private Q_Midi.SharedComponent.IcSeries IcSeriesConvert(IcSeries icSeries)
        {
            switch (icSeries)
            {
                case IcSeries.Ny2A2B:
                    return Q_Midi.SharedComponent.IcSeries.NY2AB;
                case IcSeries.Ny2C:
                    return Q_Midi.SharedComponent.IcSeries.NY2C;
                default:
                    return Q_Midi.SharedComponent.IcSeries.NY5;
            }
        }

        private IcSeries IcSeriesConvert(Q_Midi.SharedComponent.IcSeries icSeries)
        {
            switch (icSeries)
            {
                case Q_Midi.SharedComponent.IcSeries.NY2AB:
                    return IcSeries.Ny2A2B;
                case Q_Midi.SharedComponent.IcSeries.NY2C:
                    return IcSeries.Ny2C;
                default:
                    return IcSeries.Ny5B5C;
            }
        }

        /// <summary>
        /// New and Link map across by name; any other value becomes IdbSourceType.Default.
        /// </summary>
        private IdbSourceType IdbSourceTypeConvert(ApplyIdbType idbType)
        {
            switch (idbType)
            {
                case ApplyIdbType.NewIdb:
                    return IdbSourceType.New;
                case ApplyIdbType.LinkIdb:
                    return IdbSourceType.Link;
                default:
                    return IdbSourceType.Default;
            }
        }

        #endregion Convert
    }
}
