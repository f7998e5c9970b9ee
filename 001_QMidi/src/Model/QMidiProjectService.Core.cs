/*
 * The core of the project service: its constructor, the events its partial files raise, the
 * fields they share (background workers, directory names, file watchers, temp directories), the
 * GM instrument and percussion names and the helpers the partial files call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using NAudio.Wave;
using Nyquest.Audio.Midi;
using Nyquest.Tools.QCode.BuildService;
using Q_Midi.Service;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.Utility;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService : IQMidiProjectService
    {
        #region Constants

        /// <summary>
        /// Plain folder names with no path separators. This part of the class only declares them
        /// and does not combine them with a root path.
        /// </summary>
        private const string _idbDirectoryName = "Instrument DataBase";
        private const string _midDirectoryName = "MIDI";
        private const string _midPackFileDirectoryName = "MIDI Package";
        private const string _instrumentDirectoryName = "InstrumentFile";
        private const string _defaultIdbFileDirectoryName = "Example";

        /// <summary>
        /// CheckSubpatchExisted compares NoteOnEventInfo.Channel directly against this value. A
        /// note is therefore treated as percussion only when its Channel equals 10 exactly, and a
        /// note on any other channel is checked against the instruments.
        /// </summary>
        private const int percussionChannelNumber = 10;

        private const int PitchSectionMaxCount = 128;
        private const int Ny5PlusPitchSectionMaxCount = 128;
        private const int Ny5PlusLoopSampleMinimum = 7;
        private const int Ny5PlusLoopSampleMaximum = 460;
        private const int MidFileMaximum = 255;

        public static readonly Version IdbFileFormatVersion = new Version(3, 1, 0, 0);

        // The General MIDI names that IdbFileUtility holds; the index is the patch or key number.
        public static readonly string[] InstrumentPatchNames = IdbFileUtility.InstrumentPatchNames;
        /// <summary>
        /// Both fields hold the same array references as IdbFileUtility, not copies, so writing an
        /// element through either name changes what the other sees.
        /// </summary>
        public static readonly string[] PercussionNames = IdbFileUtility.PercussionNames;

        /// <summary>
        /// CreatePitchFrequencyTable is called once per field, so these three tables are separate
        /// 128-entry arrays with equal contents. Writing into one leaves the other two unchanged.
        /// The index is the MIDI pitch from 0 to 127.
        /// </summary>
        private static readonly double[] Nx1PitchFrequencyTable = CreatePitchFrequencyTable();
        private static readonly double[] Ny6PitchFrequencyTable = CreatePitchFrequencyTable();
        private static readonly double[] Ny7PitchFrequencyTable = CreatePitchFrequencyTable();

        /// <summary>
        /// Velocity to loudness factor (out of 127) for the NX1 simulation; linear.
        /// </summary>
        private static readonly double[] Nx1VelocityTab = Enumerable.Range(0, 128).Select(velocity => (double)velocity).ToArray();

        #endregion

        #region Fields

        // Shared by all instances.
        private static List<WavFile> _sourceWavFiles = new List<WavFile>();

        /// <summary>
        /// The password of .mpk packages. Its value is not part of the repository.
        /// </summary>
        private readonly string _midiPackagePassword;

        /// <summary>
        /// There is one worker per long operation. A second request for the same operation while it
        /// runs finds IsBusy true, and Simulate, for one, refuses that request instead of queuing
        /// it.
        /// </summary>
        private BackgroundWorker _openProjectBackgroundWorker;
        private BackgroundWorker _saveProjectBackgroundWorker;
        private BackgroundWorker _newProjectBackgroundWorker;
        private BackgroundWorker _convertNy5ProjectBackgroundWorker;
        private BackgroundWorker _midFileBackgroundWorker;
        private BackgroundWorker _midPackFileBackgroundWorker;
        private BackgroundWorker _newIdbFileBackgroundWorker;
        private BackgroundWorker _saveIdbFileBackgroundWorker;
        private BackgroundWorker _addIdbFilesBackgroundWorker;
        private BackgroundWorker _removeWavFilesBackgroundWorker;
        private BackgroundWorker _md2FileBackgroundWorker;
        private BackgroundWorker _convertIdbToIdb3BackgroundWorker;
        private BackgroundWorker _convertQmdBackgroundWorker;
        private BackgroundWorker _convertM8LXBackgroundWorker;
        private BackgroundWorker _downloadBackgroundWorker;
        private BackgroundWorker _exportResourcesBackgroundWorker;
        private BackgroundWorker _nxpSimulationBackgroundWorker;
        private BackgroundWorker _ny6SimulationBackgroundWorker;
        private BackgroundWorker _ny7SimulationBackgroundWorker;
        /// <summary>
        /// Filled only by CreateBackgroundWorker. CancelProcess walks this list, so a worker
        /// created any other way would not be cancelled by it.
        /// </summary>
        private List<BackgroundWorker> _backgroundWorkers = new List<BackgroundWorker>();

        private double _convertQmdProcessPercentage = 0;
        private double _validateMidiConvertPercentage = 30;
        private int _downloadProcessPercentage = 0;
        private int _midiConverterProcessPercentage = 20;
        private int _buildQcFileStartPercentage = 40;

        private QCodeBuildService _qCodeBuildService;
        private string qCodeBuildMessage = string.Empty;
        private List<string> _qCodeBuildMessages = new List<string>();

        private List<EncodeAlgorithm> _prevEncodeAlgorithms = new List<EncodeAlgorithm>();
        private List<EncodeAlgorithm> _currEncodeAlgorithms = new List<EncodeAlgorithm>();
        private ChipSeriesEnum _prevChipSeries = ChipSeriesEnum.None;

        /// <summary>
        /// Temp directories are kept per kind. OpenMidPackFile records its extraction directory in
        /// _midTempDirectories, checking Contains first so that a directory is listed at most once.
        /// </summary>
        private List<string> _idbTempDirectories = new List<string>();
        private List<string> _midTempDirectories = new List<string>();
        private List<string> _simulationTempDirectories = new List<string>();

        /// <summary>
        /// These lists hold one watcher per watched file. Each Add*FileWatcher method compares
        /// Path.Combine(watcher.Path, watcher.Filter) with the requested path before creating
        /// another.
        /// </summary>
        private List<FileSystemWatcher> _midiFileWatchers = new List<FileSystemWatcher>();
        private List<FileSystemWatcher> _midiPackageFileWatchers = new List<FileSystemWatcher>();
        private List<FileSystemWatcher> _wavFileWatchers = new List<FileSystemWatcher>();
        private List<FileSystemWatcher> _insFileWatchers = new List<FileSystemWatcher>();
        private List<FileSystemWatcher> _envelopeFileWatchers = new List<FileSystemWatcher>();
        private List<FileSystemWatcher> _ev1FileWatchers = new List<FileSystemWatcher>();
        private List<FileSystemWatcher> _ev2FileWatchers = new List<FileSystemWatcher>();
        private List<FileSystemWatcher> _adsrEnvFileWatchers = new List<FileSystemWatcher>();

        #endregion

        #region Constructor

        public QMidiProjectService()
        {
            // The constructor builds the operation workers through CreateBackgroundWorker, which
            // also puts them in _backgroundWorkers so that CancelProcess reaches them. Building
            // them here, once per instance, means a second request for the same operation finds
            // its worker busy, while different operations can run side by side.
            _openProjectBackgroundWorker = CreateBackgroundWorker(OpenProjectBackgroundWorker_DoWork, OpenProjectBackgroundWorker_ProgressChanged, OpenProjectBackgroundWorker_RunWorkerCompleted);
            _saveProjectBackgroundWorker = CreateBackgroundWorker(SaveProjectBackgroundWorker_DoWork, SaveProjectBackgroundWorker_ProgressChanged, SaveProjectBackgroundWorker_RunWorkerCompleted);
            _newProjectBackgroundWorker = CreateBackgroundWorker(NewProjectBackgroundWorker_DoWork, NewProjectBackgroundWorker_ProgressChanged, NewProjectBackgroundWorker_RunWorkerCompleted);
            _convertNy5ProjectBackgroundWorker = CreateBackgroundWorker(ConvertNy5ProjectBackgroundWorker_DoWork, ConvertNy5ProjectBackgroundWorker_ProgressChanged, ConvertNy5ProjectBackgroundWorker_RunWorkerCompleted);
            _midFileBackgroundWorker = CreateBackgroundWorker(MidFileBackgroundWorker_DoWork, MidFileBackgroundWorker_ProgressChanged, MidFileBackgroundWorker_RunWorkerCompleted);
            // The package worker shares MidFileBackgroundWorker_ProgressChanged with the MIDI-file
            // worker, so progress from both goes through the same handler.
            _midPackFileBackgroundWorker = CreateBackgroundWorker(MidPackFileBackgroundWorker_DoWork, MidFileBackgroundWorker_ProgressChanged, MidPackFileBackgroundWorker_RunWorkerCompleted);
            _newIdbFileBackgroundWorker = CreateBackgroundWorker(NewIdbFileBackgroundWorker_DoWork, NewIdbFileBackgroundWorker_ProgressChanged, NewIdbFileBackgroundWorker_RunWorkerCompleted);
            _saveIdbFileBackgroundWorker = CreateBackgroundWorker(SaveIdbFileBackgroundWorker_DoWork, SaveIdbFileBackgroundWorker_ProgressChanged, SaveIdbFileBackgroundWorker_RunWorkerCompleted);
            _addIdbFilesBackgroundWorker = CreateBackgroundWorker(AddIdbFilesBackgroundWorker_DoWork, AddIdbFilesBackgroundWorker_ProgressChanged, AddIdbFilesBackgroundWorker_RunWorkerCompleted);
            _md2FileBackgroundWorker = CreateBackgroundWorker(Md2FileBackgroundWorker_DoWork, Md2FileBackgroundWorker_ProgressChanged, Md2FileBackgroundWorker_RunWorkerCompleted);
            _convertIdbToIdb3BackgroundWorker = CreateBackgroundWorker(ConvertIdbToIdb3BackgroundWorker_DoWork, ConvertIdbToIdb3BackgroundWorker_ProgressChanged, ConvertIdbToIdb3BackgroundWorker_RunWorkerCompleted);
            _convertQmdBackgroundWorker = CreateBackgroundWorker(ConvertQmdBackgroundWorker_DoWork, ConvertQmdBackgroundWorker_ProgressChanged, ConvertQmdBackgroundWorker_RunWorkerCompleted);
            _convertM8LXBackgroundWorker = CreateBackgroundWorker(ConvertM8LXBackgroundWorker_DoWork, ConvertM8LXBackgroundWorker_ProgressChanged, ConvertM8LXBackgroundWorker_RunWorkerCompleted);
            _downloadBackgroundWorker = CreateBackgroundWorker(DownloadBackgroundWorker_DoWork, DownloadBackgroundWorker_ProgressChanged, DownloadBackgroundWorker_RunWorkerCompleted);
            _exportResourcesBackgroundWorker = CreateBackgroundWorker(ExportResourcesBackgroundWorker_DoWork, ExportResourcesBackgroundWorker_ProgressChanged, ExportResourcesBackgroundWorker_RunWorkerCompleted);
            _nxpSimulationBackgroundWorker = CreateBackgroundWorker(NxpSimulationBackgroundWorker_DoWork, NxpSimulationBackgroundWorker_ProgressChanged, NxpSimulationBackgroundWorker_RunWorkerCompleted);
            _ny6SimulationBackgroundWorker = CreateBackgroundWorker(Ny6SimulationBackgroundWorker_DoWork, Ny6SimulationBackgroundWorker_ProgressChanged, Ny6SimulationBackgroundWorker_RunWorkerCompleted);
            _ny7SimulationBackgroundWorker = CreateBackgroundWorker(Ny7SimulationBackgroundWorker_DoWork, Ny7SimulationBackgroundWorker_ProgressChanged, Ny7SimulationBackgroundWorker_RunWorkerCompleted);
        }

        #endregion

        #region Events

        /// <summary>
        /// Events here are raised with the null-conditional Invoke wherever this part raises them,
        /// so raising one with no subscribers does nothing.
        /// </summary>
        public event EventHandler<ProjectEventArgs> ProjectLoaded;
        public event EventHandler<ProjectEventArgs> ProjectClosed;
        public event EventHandler<ProjectEventArgs> ProjectSaved;
        public event EventHandler<ProjectEventArgs> ProjectBuilded;
        public event EventHandler<ProjectEventArgs> ProjectConverted;
        public event EventHandler<ProjectEventArgs> ProjectResourcesExported;
        public event EventHandler<ProjectEventArgs> IcSeriesChanged;

        /// <summary>
        /// In this part, Simulate raises ProcessBegin, and the RunWorkerCompleted handlers call
        /// RaiseProcessEndEvent on every path, including cancelled and empty runs. That keeps a
        /// progress window that waits for ProcessEnd from staying open.
        /// </summary>
        public event EventHandler<ProcessEventArgs> ProcessBegin;
        public event EventHandler<ProcessEventArgs> ProcessValueChanged;
        public event EventHandler<ProcessEventArgs> ProcessEnd;

        public event EventHandler<IdbFileEventArgs> IdbFileAdded;
        public event EventHandler<IdbFileEventArgs> IdbFileRemoved;
        public event EventHandler<IdbFileEventArgs> IdbFileIndexChanged;
        public event EventHandler<IdbFileEventArgs> IdbFileSaved;
        public event EventHandler<IdbFileEventArgs> CurrentIdbChanged;
        public event EventHandler<IdbFileEventArgs> InstrumentAdded;
        public event EventHandler<IdbFileEventArgs> InstrumentChanged;
        public event EventHandler<IdbFileEventArgs> InstrumentReplaced;
        public event EventHandler<IdbFileEventArgs> PercussionAdded;
        public event EventHandler<IdbFileEventArgs> PercussionChanged;
        public event EventHandler<IdbFileEventArgs> PercussionReplaced;
        public event EventHandler<IdbFileEventArgs> PitchSectionAdded;
        public event EventHandler<IdbFileEventArgs> PitchSectionRemoved;
        public event EventHandler<IdbFileEventArgs> PitchSectionIndexChanged;
        public event EventHandler<EditInstrumentEventArgs> PitchSectionMoved;
        public event EventHandler<IdbFileEventArgs> TimbreAdded;
        public event EventHandler<IdbFileEventArgs> TimbreRemoved;
        public event EventHandler<MergeIdbEventArgs> ReplaceTimbre;

        public event EventHandler<IdbFileEventArgs> WavFileAdded;
        public event EventHandler<IdbFileEventArgs> WavFileRemoved;
        public event EventHandler<EditWavFileEventArgs> WavFileChanged;
        public event EventHandler<WavFileIndexChangedEventArgs> WavFileIndexChanged;

        public event EventHandler<MidiFileEventArgs> MidiFileAdded;
        public event EventHandler<MidiFileEventArgs> MidiFileChanged;
        public event EventHandler<MidiFileEventArgs> MidiFileRemoved;
        public event EventHandler<MidiFileEventArgs> MidiFileReplaced;
        public event EventHandler<MidiFileEventArgs> MidiFileIndexChanged;
        public event EventHandler<MidiFileEventArgs> MidFileIsSelectedChanged;
        public event EventHandler<MidiFileEventArgs> MidFileConvertChannelsChanged;
        public event EventHandler<MidFileTrackPatchChangeEventArgs> MidFileTrackPatchChanged;
        public event EventHandler<MidPatchChangeEventArgs> MidPatchChanged;
        public event EventHandler<MidiFileEventArgs> MidiMarkerAdded;
        public event EventHandler<MidiFileEventArgs> MidiMarkerRemoved;
        public event EventHandler<MidiFileEventArgs> MidiMarkerChanged;

        public event EventHandler<MidPackFileEventArgs> MidPackFileAdded;
        public event EventHandler<MidPackFileEventArgs> MidPackFileChanged;
        public event EventHandler<MidPackFileEventArgs> MidPackFileRemoved;
        public event EventHandler<MidPackFileEventArgs> MidPackFileIndexChanged;
        public event EventHandler<MidPackFileEventArgs> MidPackFileMidIndexChanged;
        public event EventHandler<MidPackFileEventArgs> MidPackFileMidiFileAdded;
        public event EventHandler<MidPackFileEventArgs> MidPackFileMidiFileRemoved;

        public event EventHandler<EnvFileEventArgs> Ev1FileAdded;
        public event EventHandler<EnvFileEventArgs> Ev1FileChanged;
        public event EventHandler<EnvFileEventArgs> Ev1FileIndexChanged;
        public event EventHandler<EnvFileEventArgs> Ev1FileRemoved;
        public event EventHandler<EnvFileEventArgs> Ev1FileReplaced;
        public event EventHandler<EnvFileEventArgs> Ev2FileAdded;
        public event EventHandler<EnvFileEventArgs> Ev2FileChanged;
        public event EventHandler<EnvFileEventArgs> Ev2FileIndexChanged;
        public event EventHandler<EnvFileEventArgs> Ev2FileRemoved;
        public event EventHandler<EnvFileEventArgs> Ev2FileReplaced;
        public event EventHandler<EnvFileEventArgs> EnvelopeFileAdded;
        public event EventHandler<EnvFileEventArgs> EnvelopeFileIndexChanged;
        public event EventHandler<EnvFileEventArgs> EnvelopeFileRemoved;
        public event EventHandler<EnvFileEventArgs> EnvelopeFileReplaced;
        public event EventHandler<AdsrEnvFileEventArgs> AdsrEnvFileAdded;
        public event EventHandler<AdsrEnvFileEventArgs> AdsrEnvFileIndexChanged;
        public event EventHandler<AdsrEnvFileEventArgs> AdsrEnvFileRemoved;
        public event EventHandler<AdsrEnvFileEventArgs> AdsrEnvFileRenamed;
        public event EventHandler<AdsrEnvFileEventArgs> AdsrEnvFileReplaced;
        public event EventHandler<InsFileEventArgs> InstrumentFileAdded;
        public event EventHandler<InsFileEventArgs> InstrumentFileIndexChanged;
        public event EventHandler<InsFileEventArgs> InstrumentFileRemoved;
        public event EventHandler<InsFileEventArgs> InstrumentFileReplaced;

        /// <summary>
        /// These are raised from the FileSystemWatcher handlers below. Because those watchers have
        /// no SynchronizingObject, the events arrive on a thread-pool thread, not the UI thread,
        /// and subscribers that touch WPF objects must marshal to the dispatcher.
        /// </summary>
        public event EventHandler<MidChangedEventArgs> MidChanged;
        public event EventHandler<MpkChangedEventArgs> MpkChanged;
        public event EventHandler<WavChangedEventArgs> WavChanged;
        public event EventHandler<InsChangedEventArgs> InsChanged;
        public event EventHandler<EnvChangedEventArgs> EnvChanged;
        public event EventHandler<Ev1ChangedEventArgs> Ev1Changed;
        public event EventHandler<Ev2ChangedEventArgs> Ev2Changed;
        public event EventHandler<AdsrEnvChangedEventArgs> AdsrEnvChanged;

        #endregion

        #region Properties

        /// <summary>
        /// The wave files of the current IDB.
        /// </summary>
        public static List<WavFile> SourceWavFiles
        {
            // Returns the shared static list itself, not a copy. Adding or removing through this
            // property changes what every instance of the service sees.
            get { return _sourceWavFiles; }
        }

        /// <summary>
        /// The largest number of envelope files of an IDB of an NY5+ tone (Lite) project.
        /// </summary>
        public int Ny5PlusToneEnvFileMaxCount { get; } = 16;

        #endregion

        #region Simulation

        /// <summary>
        /// Renders a MIDI file through the current IDB into one wave file on the simulation worker
        /// of the current IC series (NX1, NY6, NY7). The result carries the wave file path or the
        /// error messages once the process window closes.
        /// </summary>
        public SimulationResult Simulate(MidFile midFile, bool isEngineerMode, bool outputNoteWavFile)
        {
            // Null, rather than a result with error messages, means there was nothing to simulate:
            // no project, no current IDB or no MIDI file. Callers must handle both forms.
            SimulationResult result = null;
            if (_currentProject == null || _currentProject.CurrentIdbFile == null || midFile == null)
            {
                return result;
            }

            // The result is built before a worker is chosen, so even the busy or unsupported case
            // returns the settings, MIDI file and IDB it was asked about, along with the error.
            result = new SimulationResult()
            {
                Settings = _currentProject.DemoSettings.Current,
                MidFile = midFile,
                IdbFile = _currentProject.CurrentIdbFile,
                IsEngineerMode = isEngineerMode,
                OutputNoteWavFile = outputNoteWavFile
            };

            BackgroundWorker worker = null;
            // The IC series comes from the current demo settings. Any series other than NX1, NY6
            // or NY7 leaves worker null and ends in the same error as a busy worker.
            IcSeries series = this.GetIcSeries(result.Settings);
            if (series == IcSeries.NX1)
            {
                worker = _nxpSimulationBackgroundWorker;
            }
            else if (series == IcSeries.NY6)
            {
                worker = _ny6SimulationBackgroundWorker;
            }
            else if (series == IcSeries.NY7)
            {
                worker = _ny7SimulationBackgroundWorker;
            }

            // This check must come first because BackgroundWorker.RunWorkerAsync throws
            // InvalidOperationException when the worker is already busy.
            if (worker == null || worker.IsBusy)
            {
                Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(45) };
                result.ErrorMessages.Add(message);
                return result;
            }

            // The same SimulationResult object goes to the worker and back to the caller. The
            // method returns at once, and the worker fills the object in later.
            worker.RunWorkerAsync(result);
            // Application.Current.MainWindow may only be read on the UI thread, since WPF checks
            // thread access there, so Simulate has to be called from that thread.
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);

            return result;
        }

        /// <summary>
        /// Collects the notes that the IDB can play: an instrument note needs an instrument whose
        /// Number is the note's patch and a pitch section that covers the note; a percussion note
        /// (channel 10) needs a percussion whose Number is the note's patch and that has an applied
        /// timbre. Each missing patch gives one error message.
        /// </summary>
        private List<Message> CheckSubpatchExisted(Dictionary<int, List<NoteOnEventInfo>> noteOnEventsByChannel, IdbFile idbFile, out List<NoteOnEventInfo> noteOnEventInfos)
        {
            // Two outputs are built side by side. The returned list holds one error per note that
            // cannot be played, and the out list holds the notes that can, in dictionary and then
            // note order.
            List<Message> messages = new List<Message>();
            noteOnEventInfos = new List<NoteOnEventInfo>();

            // Only the file name, not the full path, goes into the error text.
            string idbFileName = Path.GetFileName(idbFile.FilePath);
            // The dictionary key is not read. Each note's own Channel decides whether it is
            // checked as percussion or as an instrument.
            foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in noteOnEventsByChannel)
            {
                foreach (NoteOnEventInfo note in kvp.Value)
                {
                    bool isExisted = false;
                    string patchName = string.Empty;
                    if (note.Channel == percussionChannelNumber)
                    {
                        // For example, a note with PatchId 36 on channel 10 is named "Percussion
                        // [36]" in its error.
                        patchName = "Percussion [" + note.PatchId.ToString() + "]";
                        foreach (Percussion percussion in idbFile.Percussions)
                        {
                            // The first percussion whose Number matches decides the result, and
                            // the break ignores any later one with the same Number. A match
                            // without ApplyTimbre or its SourceFile still counts as missing.
                            if (percussion.Number == note.PatchId)
                            {
                                isExisted = percussion.ApplyTimbre != null && percussion.ApplyTimbre.SourceFile != null;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // For example, patch 0 with note 60 is named "Instrument [0] Pitch [60]".
                        patchName = "Instrument [" + note.PatchId.ToString() + "] Pitch [" + note.NoteNumber.ToString() + "]";
                        foreach (Instrument instrument in idbFile.Instruments)
                        {
                            // The first instrument with a matching Number decides the result. The
                            // break on the outer loop stops the search even when none of its
                            // sections covers the note, so a later instrument with the same Number
                            // is never tried.
                            if (instrument.Number == note.PatchId)
                            {
                                foreach (PitchSection pitchSection in instrument.PitchSections)
                                {
                                    // Both bounds are inclusive. A section from 48 to 72 covers
                                    // notes 48, 60 and 72 but not 73. The first covering section
                                    // decides, so an earlier overlapping section without a
                                    // SourceFile hides a later one that has one.
                                    if (pitchSection.MinPitch <= note.NoteNumber && note.NoteNumber <= pitchSection.MaxPitch)
                                    {
                                        isExisted = pitchSection.SourceFile != null;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }

                    if (isExisted)
                    {
                        noteOnEventInfos.Add(note);
                    }
                    else
                    {
                        // The error carries the patch name built above and the IDB file name. It
                        // is added through MessageService.AddMessage rather than a direct Add on
                        // the list.
                        Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(2001, patchName, idbFileName) };
                        MessageService.AddMessage(messages, message);
                    }
                }
            }

            // An empty list means every note across all channels found a playable sample, and
            // noteOnEventInfos then holds all of them.
            return messages;
        }

        #endregion

        #region BackgroundWorker

        /// <summary>
        /// Both flags are required. ReportProgress throws InvalidOperationException when
        /// WorkerReportsProgress is false, and CancelAsync throws when WorkerSupportsCancellation
        /// is false. The workers in this part call both.
        /// </summary>
        private BackgroundWorker CreateBackgroundWorker(DoWorkEventHandler doWork, ProgressChangedEventHandler progressChanged, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += doWork;
            worker.ProgressChanged += progressChanged;
            worker.RunWorkerCompleted += runWorkerCompleted;
            // Registering the worker here is what lets CancelProcess reach it.
            _backgroundWorkers.Add(worker);
            return worker;
        }

        /// <summary>
        /// Cancels the running background work (Cancel in the progress dialog): a worker that goes
        /// file by file stops before its next file. An idle worker drops the request when it starts.
        /// </summary>
        public void CancelProcess()
        {
            foreach (BackgroundWorker worker in _backgroundWorkers)
            {
                // CancelAsync only sets CancellationPending. The work stops only where DoWork
                // polls that flag, as MidPackFileBackgroundWorker_DoWork does before each file.
                worker.CancelAsync();
            }
        }

        private void MidFileBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Cancelled is tested before e.Result because reading Result on a cancelled run
            // throws InvalidOperationException. A cancelled run falls through to only ending the
            // process.
            MidiFileEventArgs eventArgs = e.Cancelled ? null : e.Result as MidiFileEventArgs;
            // The project can be closed while the worker runs, so _currentProject is checked again
            // here on completion. An empty result adds nothing and raises no MidiFileAdded.
            if (_currentProject != null && eventArgs != null && eventArgs.MidiFiles.Count > 0)
            {
                foreach (MidFile midFile in eventArgs.MidiFiles)
                {
                    // A file watcher and the PropertyChanged subscription are attached before the
                    // files join the project, so later edits to a file mark the project dirty.
                    AddMidFileWatcher(midFile.FilePath);
                    midFile.PropertyChanged += MidiFile_PropertyChanged;
                }
                _currentProject.MidFiles.AddRange(eventArgs.MidiFiles);
                _currentProject.IsDirty = true;

                // Raised only after the files are in _currentProject.MidFiles and IsDirty is set,
                // so handlers already see the new state.
                MidiFileAdded?.Invoke(this, eventArgs);
            }
            // This runs on every path, including cancellation and empty results, so the
            // ProcessBegin raised for this work always gets its end.
            RaiseProcessEndEvent();
        }

        private void MidPackFileBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The UI language is applied to this worker thread before any MessageService text is
            // built on it.
            SetThreadCulture(UiService.LanguageType);

            MidPackFileEventArgs eventArgs = e.Argument as MidPackFileEventArgs;
            if (eventArgs == null || eventArgs.MidPackFile == null)
            {
                // Returning without a Result leaves e.Result null. The completion handler then
                // adds nothing and only ends the process.
                return;
            }

            // The first 10 percent is reported before any file is read. The remaining 90 is split
            // across the files.
            double percentage = 10;
            _midPackFileBackgroundWorker.ReportProgress((int)percentage);

            // The package's entries hold only the extracted paths until they are read here.
            List<MidFile> extractedFiles = eventArgs.MidPackFile.MidFiles.ToList();
            // The list is emptied so that only files read successfully are put back. A failed read
            // leaves a message instead of an entry.
            eventArgs.MidPackFile.MidFiles.Clear();
            if (extractedFiles.Count > 0)
            {
                // Worked example: with 3 files each step is (100 − 10) / 3 = 30, so progress goes
                // 40, 70, 100. With 0 files the loop is skipped and only the final 100 is
                // reported.
                double percentageLength = (100 - percentage) / extractedFiles.Count;
                foreach (MidFile extractedFile in extractedFiles)
                {
                    // The flag is checked before each file. Setting e.Cancel makes e.Cancelled
                    // true on completion, so the partly filled package is discarded there rather
                    // than added.
                    if (_midPackFileBackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // A file that OpenMidi cannot read gives an error message with its file name,
                    // and the loop goes on to the next file.
                    MidFile midFile = this.OpenMidi(extractedFile.FilePath);
                    if (midFile != null)
                    {
                        eventArgs.MidPackFile.MidFiles.Add(midFile);
                    }
                    else
                    {
                        string[] args = { Path.GetFileName(extractedFile.FilePath), "Q-MIDI" };
                        Message message = new Message();
                        message.Description = MessageService.GetMessage(2020, args);
                        message.Type = MessageType.Error;
                        eventArgs.Messages.Add(message);
                    }

                    // The cast truncates. With 4 files each step is 22.5, so the reported values
                    // are 32, 55, 77 and 100.
                    percentage += percentageLength;
                    _midPackFileBackgroundWorker.ReportProgress((int)percentage);

                    GC.Collect();
                }
            }

            // Reported unconditionally, so the bar reaches 100 even when the package held no
            // files.
            _midPackFileBackgroundWorker.ReportProgress(100);

            // The same MidPackFileEventArgs that came in goes back out, now with its package
            // filled and any read errors in Messages.
            e.Result = eventArgs;
        }

        private void MidPackFileBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // As with the MIDI-file worker, Cancelled is tested before Result, because reading
            // Result after cancellation throws.
            MidPackFileEventArgs eventArgs = e.Cancelled ? null : e.Result as MidPackFileEventArgs;
            // A package none of whose files could be read is not added to the project, and
            // MidPackFileAdded is not raised for it.
            if (_currentProject != null && eventArgs != null && eventArgs.MidPackFile.MidFiles.Count > 0)
            {
                foreach (MidFile midFile in eventArgs.MidPackFile.MidFiles)
                {
                    // Each file gets the dirty-marking handler. Only the package path gets a
                    // watcher, not the extracted files inside it.
                    midFile.PropertyChanged += MidiFile_PropertyChanged;
                }
                _currentProject.MidPackFiles.Add(eventArgs.MidPackFile);
                AddMidPackageFileWatcher(eventArgs.MidPackFile.FilePath);
                _currentProject.IsDirty = true;

                // Raised after the package is in the project and IsDirty is set.
                MidPackFileAdded?.Invoke(this, eventArgs);
            }
            RaiseProcessEndEvent();
        }

        private void RemoveWavFilesBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // A null or empty list returns at once. RunWorkerCompleted still follows and ends the
            // process.
            List<WavFile> wavFiles = e.Argument as List<WavFile>;
            if (wavFiles == null || wavFiles.Count <= 0)
            {
                return;
            }

            // Each file is removed in ProgressChanged, on the thread that raises the project
            // events to the views.
            BackgroundWorker worker = sender as BackgroundWorker;
            // Worked example: with 4 files each step is 25, so the reported values are 25, 50, 75
            // and 100.
            double percentage = 0;
            double percentageLength = 100.0 / wavFiles.Count;
            foreach (WavFile wavFile in wavFiles)
            {
                percentage += percentageLength;
                // ReportProgress posts to the context captured when the worker was started rather
                // than waiting for it, so the removals themselves run in the ProgressChanged
                // handler, not on this thread.
                worker.ReportProgress((int)percentage, wavFile);
            }
        }

        private void RemoveWavFilesBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The file travels in UserState. Progress reports without a WavFile only update the
            // percentage.
            WavFile wavFile = e.UserState as WavFile;
            if (wavFile != null)
            {
                // The removal runs first, so the percentage reported below follows a finished
                // removal of that file.
                this.RemoveWav(wavFile);
            }

            ProcessEventArgs args = new ProcessEventArgs();
            args.Value = e.ProgressPercentage;

            this.ProcessValueChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Ends the process whatever happened, including a run that reported nothing.
        /// </summary>
        private void RemoveWavFilesBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.RaiseProcessEndEvent();
        }

        #endregion

        #region EventHandler

        /// <summary>
        /// Any property change on any MidFile this service subscribed marks the project dirty.
        /// </summary>
        private void MidiFile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_currentProject == null)
            {
                return;
            }
            // IsDirty is only written when it is still false, so repeated changes to an already
            // dirty project do not write it again.
            if (!_currentProject.IsDirty)
            {
                _currentProject.IsDirty = true;
            }
        }

        #endregion

        #region File watchers

        /// <summary>
        /// Deleted events also arrive here, and args.Type carries the change type, so subscribers
        /// tell a deletion from an edit by Type. The handler runs on a thread-pool thread.
        /// </summary>
        private void InsFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            InsChangedEventArgs args = new InsChangedEventArgs
            {
                FullPath = e.FullPath,
                Type = e.ChangeType
            };
            this.InsChanged?.Invoke(this, args);
        }

        /// <summary>
        /// A rename carries both paths, so subscribers can find the entry under OldFullPath and
        /// move it to FullPath.
        /// </summary>
        private void InsFileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            InsChangedEventArgs args = new InsChangedEventArgs
            {
                FullPath = e.FullPath,
                OldFullPath = e.OldFullPath,
                Type = e.ChangeType
            };
            this.InsChanged?.Invoke(this, args);
        }

        private void AddInsFileWatcher(string filePath)
        {
            // The match is an exact, case-sensitive string comparison, so "C:\A.ins" and
            // "c:\a.ins" count as different files and each gets its own watcher.
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._insFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                // The watcher covers one file only: Path is its directory and Filter is its exact
                // name. Because LastAccess is in NotifyFilter, reading the file can also raise
                // Changed.
                FileSystemWatcher watcher = new FileSystemWatcher
                {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.InsFileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.InsFileWatcher_Changed);
                watcher.Renamed += new RenamedEventHandler(this.InsFileWatcher_Renamed);
                // Events are enabled only after all handlers are attached, so no change between
                // creation and subscription is lost.
                watcher.EnableRaisingEvents = true;
                this._insFileWatchers.Add(watcher);
            }
        }

        private void RemoveInsFileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._insFileWatchers)
            {
                // Removing from the list inside foreach is valid only because break follows at
                // once. Continuing the loop after Remove would throw InvalidOperationException.
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    this._insFileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        private void ClearInsFileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._insFileWatchers)
            {
                // Raising is switched off on each watcher before the list is emptied, so dropped
                // watchers stop calling the handlers.
                watcher.EnableRaisingEvents = false;
            }
            this._insFileWatchers.Clear();
        }

        /// <summary>
        /// This follows the same pattern as the .ins watchers, but raises EnvChanged. Deleted
        /// events also land here, told apart by Type.
        /// </summary>
        private void EnvelopeFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            EnvChangedEventArgs args = new EnvChangedEventArgs
            {
                FullPath = e.FullPath,
                Type = e.ChangeType
            };
            this.EnvChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Passes the old and new paths of a renamed envelope file on to EnvChanged subscribers.
        /// </summary>
        private void EnvelopeFileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            EnvChangedEventArgs args = new EnvChangedEventArgs
            {
                FullPath = e.FullPath,
                OldFullPath = e.OldFullPath,
                Type = e.ChangeType
            };
            this.EnvChanged?.Invoke(this, args);
        }

        private void AddEnvelopeFileWatcher(string filePath)
        {
            // Exact, case-sensitive path match, the same as for the other watcher kinds.
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._envelopeFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                FileSystemWatcher watcher = new FileSystemWatcher
                {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.EnvelopeFileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.EnvelopeFileWatcher_Changed);
                watcher.Renamed += new RenamedEventHandler(this.EnvelopeFileWatcher_Renamed);
                // Enabled only after the Changed, Deleted and Renamed handlers are attached.
                watcher.EnableRaisingEvents = true;
                this._envelopeFileWatchers.Add(watcher);
            }
        }

        private void RemoveEnvelopeFileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._envelopeFileWatchers)
            {
                // The break right after Remove keeps the foreach enumerator valid.
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    this._envelopeFileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        /// <summary>
        /// Switches off every envelope watcher, then forgets them all.
        /// </summary>
        private void ClearEnvelopeFileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._envelopeFileWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
            this._envelopeFileWatchers.Clear();
        }

        /// <summary>
        /// This is the ev1 counterpart of the handlers above and raises Ev1Changed on a thread-pool
        /// thread.
        /// </summary>
        private void Ev1FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            Ev1ChangedEventArgs args = new Ev1ChangedEventArgs
            {
                FullPath = e.FullPath,
                Type = e.ChangeType
            };
            this.Ev1Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Renames of watched ev1 files reach subscribers with both OldFullPath and FullPath.
        /// </summary>
        private void Ev1FileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            Ev1ChangedEventArgs args = new Ev1ChangedEventArgs
            {
                FullPath = e.FullPath,
                OldFullPath = e.OldFullPath,
                Type = e.ChangeType
            };
            this.Ev1Changed?.Invoke(this, args);
        }

        private void AddEv1FileWatcher(string filePath)
        {
            // A duplicate path, compared exactly and case-sensitively, leaves the existing watcher
            // in place.
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._ev1FileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                FileSystemWatcher watcher = new FileSystemWatcher
                {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.Ev1FileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.Ev1FileWatcher_Changed);
                watcher.Renamed += new RenamedEventHandler(this.Ev1FileWatcher_Renamed);
                // Raising is enabled last, after subscription.
                watcher.EnableRaisingEvents = true;
                this._ev1FileWatchers.Add(watcher);
            }
        }

        private void RemoveEv1FileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._ev1FileWatchers)
            {
                // Stops at the first match. The break is needed because the list was just
                // modified.
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    this._ev1FileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        /// <summary>
        /// Disables, then clears all ev1 watchers.
        /// </summary>
        private void ClearEv1FileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._ev1FileWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
            this._ev1FileWatchers.Clear();
        }

        /// <summary>
        /// This is the ev2 counterpart and raises Ev2Changed. Deletions come through here with Type
        /// set to Deleted.
        /// </summary>
        private void Ev2FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            Ev2ChangedEventArgs args = new Ev2ChangedEventArgs
            {
                FullPath = e.FullPath,
                Type = e.ChangeType
            };
            this.Ev2Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Forwards both the old and new paths of a renamed ev2 file.
        /// </summary>
        private void Ev2FileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            Ev2ChangedEventArgs args = new Ev2ChangedEventArgs
            {
                FullPath = e.FullPath,
                OldFullPath = e.OldFullPath,
                Type = e.ChangeType
            };
            this.Ev2Changed?.Invoke(this, args);
        }

        private void AddEv2FileWatcher(string filePath)
        {
            // Same exact-match duplicate check as the other watcher lists.
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._ev2FileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                FileSystemWatcher watcher = new FileSystemWatcher
                {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.Ev2FileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.Ev2FileWatcher_Changed);
                watcher.Renamed += new RenamedEventHandler(this.Ev2FileWatcher_Renamed);
                // Enabled only once the handlers are attached.
                watcher.EnableRaisingEvents = true;
                this._ev2FileWatchers.Add(watcher);
            }
        }

        private void RemoveEv2FileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._ev2FileWatchers)
            {
                // Remove is followed by break, which keeps the enumeration valid.
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    this._ev2FileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        /// <summary>
        /// Each ev2 watcher is disabled before the list is cleared.
        /// </summary>
        private void ClearEv2FileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._ev2FileWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
            this._ev2FileWatchers.Clear();
        }

        /// <summary>
        /// This is the ADSR envelope counterpart and raises AdsrEnvChanged from a thread-pool
        /// thread.
        /// </summary>
        private void AdsrEnvFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            AdsrEnvChangedEventArgs args = new AdsrEnvChangedEventArgs
            {
                FullPath = e.FullPath,
                Type = e.ChangeType
            };
            this.AdsrEnvChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Forwards the old and new paths of a renamed ADSR envelope file.
        /// </summary>
        private void AdsrEnvFileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            AdsrEnvChangedEventArgs args = new AdsrEnvChangedEventArgs
            {
                FullPath = e.FullPath,
                OldFullPath = e.OldFullPath,
                Type = e.ChangeType
            };
            this.AdsrEnvChanged?.Invoke(this, args);
        }

        private void AddAdsrEnvFileWatcher(string filePath)
        {
            // This duplicate check is case-sensitive, unlike AdsrEnvFileWatcherContains below.
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._adsrEnvFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                FileSystemWatcher watcher = new FileSystemWatcher
                {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.AdsrEnvFileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.AdsrEnvFileWatcher_Changed);
                watcher.Renamed += new RenamedEventHandler(this.AdsrEnvFileWatcher_Renamed);
                // Enabled after all three handlers are attached.
                watcher.EnableRaisingEvents = true;
                this._adsrEnvFileWatchers.Add(watcher);
            }
        }

        private void RemoveAdsrEnvFileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._adsrEnvFileWatchers)
            {
                // Exact-path match, with break straight after Remove.
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    this._adsrEnvFileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        /// <summary>
        /// Disables and then forgets every ADSR envelope watcher.
        /// </summary>
        private void ClearAdsrEnvFileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._adsrEnvFileWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
            this._adsrEnvFileWatchers.Clear();
        }

        private bool AdsrEnvFileWatcherContains(string filePath)
        {
            // Both sides are lower-cased before the comparison, so "C:\Env\A.env" matches a
            // watcher on "c:\env\a.env". This can be true for a path that AddAdsrEnvFileWatcher,
            // which compares exactly, would still treat as new.
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._adsrEnvFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter).ToLower() == filePath.ToLower())
                {
                    exist = true;
                    break;
                }
            }
            return exist;
        }

        #endregion

        #region Files

        /// <summary>
        /// Reads a project envelope file (.env).
        /// </summary>
        private EnvFile OpenEnvelopeFile(string filePath)
        {
            // Envelope files are read through the NY5 reader, so they share its format and its
            // null or failure behaviour.
            return this.OpenNy5EnvFile(filePath);
        }

        /// <summary>
        /// Extracts a MIDI package into a new temp directory and reads its MIDI files. A missing
        /// file gives null.
        /// </summary>
        private MidPackFile OpenMidPackFile(string filePath)
        {
            MidPackFile midPackFile = null;
            // A missing package returns null before any temp directory is requested.
            if (!File.Exists(filePath))
            {
                return midPackFile;
            }

            // A new temp directory is requested on each call, so opening the same package twice
            // extracts it twice into separate directories.
            string tempDirectory = AppUtility.GetTempDirectory();
            MidPackFile file = new MidPackFile
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
            };
            this.ExtractMidPackage(file, tempDirectory);
            // If extraction left no directory behind, the result is null even though the package
            // file exists.
            if (!Directory.Exists(tempDirectory))
            {
                return midPackFile;
            }
            if (!_midTempDirectories.Contains(tempDirectory))
            {
                _midTempDirectories.Add(tempDirectory);
            }

            // Only the top level of the extraction directory is searched. Under Windows'
            // three-character extension rule, "*.mid" also matches names ending in ".midi". Files
            // that OpenMidi cannot read are skipped without a message.
            foreach (string midFilePath in Directory.GetFiles(tempDirectory, "*.mid"))
            {
                MidFile midFile = this.OpenMidi(midFilePath);
                if (midFile != null)
                {
                    midFile.PropertyChanged += MidiFile_PropertyChanged;
                    file.MidFiles.Add(midFile);
                }
            }
            // A package whose extraction holds no readable MIDI file still returns a non-null
            // MidPackFile with an empty MidFiles list.
            midPackFile = file;

            return midPackFile;
        }

        /// <summary>
        /// Writes 16-bit mono PCM samples into a wave file.
        /// </summary>
        private void CreateWavFile(int sampleRate, short[] samples, string filePath)
        {
            // The format is 16-bit mono at the given rate, so for example 22050 samples at 22050
            // Hz make one second. Disposing the writer at the end of the using block completes the
            // RIFF header sizes.
            using (WaveFileWriter writer = new WaveFileWriter(filePath, new WaveFormat(sampleRate, 16, 1)))
            {
                writer.WriteSamples(samples, 0, samples.Length);
            }
        }

        private void TryToDeleteFile(string filePath)
        {
            QMelody.Ui.Utils.FileUtility.DeleteFile(filePath);
        }

        /// <summary>
        /// Reads a loop from the cue points of a wave file that has no sampler loop: the first two
        /// cue points are its start and end. Without two cue points the result is null.
        /// </summary>
        private Range TryGetLoopRange(string filePath)
        {
            // Cue order in the list decides the loop, not cue position. Only cues[0] and cues[1]
            // are used, and any further cues are ignored.
            Range loop = null;
            try
            {
                using (CueWaveFileReader reader = new CueWaveFileReader(filePath))
                {
                    CueList cues = reader.Cues;
                    if (cues != null && cues.Count >= 2)
                    {
                        // The cue positions are taken as they stand as start and end, without any
                        // check that start comes before end.
                        loop = new Range(cues[0].Position, cues[1].Position);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read failure leaves loop null, so a file that cannot be opened gives the
                // same null as one with fewer than two cues.
                string message = ex.Message;
            }
            return loop;
        }

        /// <summary>
        /// True when the two wave files differ in format or in their samples.
        /// </summary>
        private bool CompareWavFileContent(WavFile wavFile, WavFile compareWavFile)
        {
            // The cheap format checks run first. Matching Samples.Count also keeps the index in
            // the loop below in range for both files.
            if (wavFile.SampleRate != compareWavFile.SampleRate ||
                wavFile.Channels != compareWavFile.Channels ||
                wavFile.BitsPerSample != compareWavFile.BitsPerSample ||
                wavFile.Samples.Count != compareWavFile.Samples.Count)
            {
                return true;
            }

            // Returns on the first differing sample. Files that are equal are scanned completely
            // before false is returned.
            for (int i = 0; i < wavFile.Samples.Count; i++)
            {
                if (wavFile.Samples[i] != compareWavFile.Samples[i])
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Samples

        /// <summary>
        /// Static because the static field initializers above call it. It fills indexes 0 to 127
        /// with PitchFreqTable.Freq of that index.
        /// </summary>
        private static double[] CreatePitchFrequencyTable()
        {
            double[] table = new double[128];
            for (int pitch = 0; pitch < table.Length; pitch++)
            {
                table[pitch] = Q_Midi.Utility.PitchFreqTable.Freq(pitch);
            }
            return table;
        }

        /// <summary>
        /// Keeps the amplitude nodes in order and in range: each node lies after the one before it
        /// and its ordinate lies between 0 and 32767.
        /// </summary>
        private void CorrectAmplitudeNodes(List<INode> nodes)
        {
            // A null list is left alone. An empty list passes through the loop unchanged.
            if (nodes == null)
            {
                return;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                INode node = nodes[i];
                // The ordinate is clamped to the non-negative range of a 16-bit sample: −5 becomes
                // 0 and 40000 becomes 32767.
                if (node.Ordinate < 0)
                {
                    node.Ordinate = 0;
                }
                else if (node.Ordinate > 32767)
                {
                    node.Ordinate = 32767;
                }

                // A single forward pass is enough because node i − 1 has already been corrected.
                // Abscissas 0, 10, 10, 5 become 0, 10, 11, 12.
                if (i > 0 && node.Abscissa <= nodes[i - 1].Abscissa)
                {
                    node.Abscissa = nodes[i - 1].Abscissa + 1;
                }
            }
        }

        /// <summary>
        /// Shortens the loop to the largest length that is a multiple of the given count (at
        /// least that count), so that the encoder takes it. The samples and the sample rate stay
        /// as they are.
        /// </summary>
        private void GetLoopMultipleSamples(short[] samples, Range loopRange, int multiple, int sampleRate, out Range loopRangeRealtime, out double sampleRateRealtime)
        {
            // The loop length counts both ends. Start 100 and end 1099 give 1000; with multiple
            // 64, 1000 % 64 = 40, so the new length is 960 and the end becomes 1059. A multiple of
            // 0 makes the % throw DivideByZeroException.
            long loopLength = loopRange.End - loopRange.Start + 1;
            long newLoopLength = loopLength - (loopLength % multiple);
            // A loop shorter than one multiple is lengthened rather than shrunk. A 50-sample loop
            // with multiple 64 becomes 64 samples long.
            if (newLoopLength < multiple)
            {
                newLoopLength = multiple;
            }

            long start = loopRange.Start;
            long end = start + newLoopLength - 1;
            // When the loop would run past the last sample, it is slid back. With 1100 samples,
            // start 1050 and length 64, the end is capped at 1099 and the start moves to 1036. Max
            // keeps the start at 0 or above when the array is shorter than the loop.
            if (end > samples.Length - 1)
            {
                end = samples.Length - 1;
                start = Math.Max(0, end - newLoopLength + 1);
            }

            loopRangeRealtime = new Range(start, end);
            // The rate is passed back unchanged. Only the loop range is adjusted.
            sampleRateRealtime = sampleRate;
        }

        private int ConvertToConfigOsc(Ny8LOscillator oscillator)
        {
            // The configuration value is the enum member's underlying integer, so reordering
            // members without explicit values would change what is written.
            return (int)oscillator;
        }

        private int ConvertToConfigTonePatchPoints(Ny8LTonePatchPoint tonePatchPoint)
        {
            // As with the oscillator, the tone patch point is written as its underlying enum
            // integer.
            return (int)tonePatchPoint;
        }

        #endregion
    }
}
