/*
 * Runs the project service's long jobs on BackgroundWorker threads. These jobs save a project into
 * its own folder tree, extract an md2 file into an IDB3 and MIDI files, convert an IDB to IDB3,
 * and build the qmd output, and the file also checks MIDI notes against an IDB for 32-channel
 * settings. Each DoWork handler sets the thread culture and reports percentages, which its
 * ProgressChanged handler relays as ProcessValueChanged, and passes its outcome through e.Result
 * or through the argument object it filled. The save and qmd workers work on the shared
 * _currentProject, and the save worker also moves the MIDI, envelope and instrument file watchers
 * to the new folders. The qmd worker keeps _convertQmdProcessPercentage as the base that the
 * converter's own progress is added to.
 */
namespace Q_Midi.Model
{
 using Nyquest.Audio.Idb2;
 using Nyquest.Audio.Midi;
 using Nyquest.MIDIConverter.Core;
 using Q_Midi.Converters;
 using System;
 using System.ComponentModel;
 using System.Collections.Generic;
 using System.IO;
 using System.Linq;
 using System.Text;

    public partial class QMidiProjectService
    {
        /// <summary>
        /// Copies the current project into the folder of the path passed as e.Argument and points
        /// every file reference there. The order is: the mpr file, then MIDI files, then MIDI
        /// packs, then either IDB files or, for the NY8L series, envelope and instrument files. Any
        /// exception ends the save at the step that failed and reaches the completed handler as
        /// e.Result; on success e.Result is the project itself.
        /// </summary>
        private void SaveProjectBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets this worker thread's culture from the UI language setting before any message
            // text is built here.
            SetThreadCulture(Q_Midi.Service.UiService.LanguageType);
            try
            {
                // A null argument, or no current project, does nothing and leaves e.Result null.
                if (null != e.Argument)
                {
                    string newProjectPath = Convert.ToString(e.Argument);
                    if (_currentProject != null)
                    {
                        // The new path is stored on the project before anything is written, so the
                        // project folder and every subfolder below are derived from it.
                        this._currentProject.FilePath = newProjectPath;
                        string projectDirectory = Path.GetDirectoryName(_currentProject.FilePath);
                        if (!Directory.Exists(projectDirectory))
                        {
                            Directory.CreateDirectory(projectDirectory);
                        }

                        // process accumulates the percentage sent to ReportProgress; the three
                        // ratios are the shares for the mpr step (10), the MIDI step (30) and the
                        // IDB step (60), which add up to 100.
                        double process = 0d;
                        double finishMidfileRatio = 10d;
                        double finishIdbRatio = 30d;
                        double finishMidPackRatio = 60d;

                        // Each kind of file gets its own subfolder under the project folder, named
                        // by the matching field.
                        string midDirectory = Path.Combine(projectDirectory, _midDirectoryName);
                        string idbDirectory = Path.Combine(projectDirectory, _idbDirectoryName);
                        string envDirectory = Path.Combine(projectDirectory, _envDirectoryName);
                        string insDirectory = Path.Combine(projectDirectory, _instrumentDirectoryName);
                        string midPackFileDirectory = Path.Combine(projectDirectory, _midPackFileDirectoryName);

                        // Save mpr file
                        SaveNewMprFileAs(_currentProject, newProjectPath);
                        // Progress reaches 10 once the mpr file is written.
                        process += finishMidfileRatio;
                        // Progress is reported only while the worker reports IsBusy.
                        if (_saveProjectBackgroundWorker.IsBusy)
                        {
                            _saveProjectBackgroundWorker.ReportProgress((int)(process));
                        }

                        // Save mid files                    
                        if (!Directory.Exists(midDirectory))
                        {
                            Directory.CreateDirectory(midDirectory);
                        }
                        // With no MIDI files the whole 30 share is added at once, so progress
                        // still reaches 40 before the IDB step.
                        if (_currentProject.MidFiles.Count == 0)
                        {
                            process += finishIdbRatio;
                            if (_saveProjectBackgroundWorker.IsBusy)
                            {
                                _saveProjectBackgroundWorker.ReportProgress((int)process);
                            }
                        }
                        else
                        {
                            // Each MIDI file gets an equal part of the 30 share; with 3 files each
                            // adds 10, giving 20, 30 and 40.
                            double midFilehRatio = finishIdbRatio / _currentProject.MidFiles.Count;
                            // Save to project directory
                            foreach (MidFile midFile in _currentProject.MidFiles)
                            {
                                // Turns off the watcher whose folder plus filter equals this
                                // file's current path, so the writes below do not raise change
                                // events for it.
                                foreach (FileSystemWatcher fws in _midiFileWatchers)
                                {
                                    if (Path.Combine(fws.Path, fws.Filter) == midFile.FilePath)
                                    {
                                        fws.EnableRaisingEvents = false;
                                        break;
                                    }
                                }
                                string midiFileName = Path.GetFileName(midFile.FilePath);
                                string sourceMidFilePath = Path.Combine(midDirectory, midiFileName);
                                // A file whose data is loaded is written out from memory;
                                // otherwise the file on disk is copied, unless source and target
                                // are the same path when compared ignoring case.
                                if (midFile.MidiDataBase != null)
                                {
                                    midFile.MidiDataBase.SaveMidi(sourceMidFilePath);
                                }
                                else
                                {
                                    if (midFile.FilePath.ToLower() != sourceMidFilePath.ToLower())
                                    {
                                        File.Copy(midFile.FilePath,
                                            sourceMidFilePath,
                                            true);
                                    }
                                }
                                // Reloads from the saved copy so the volume step below reads the
                                // note data of the file now in the project folder.
                                midFile.MidiDataBase = new NormalMidiFile(sourceMidFilePath);
                                // Maps track number to volume only for tracks that have note-on
                                // events; a track number listed twice in MidiTracks makes Add
                                // throw, which ends the save.
                                Dictionary<int, int> trackVolume = new Dictionary<int, int>();
                                foreach (MidTrack mt in midFile.MidiTracks)
                                {
                                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> item in midFile.MidiDataBase.NoteOnEventsByTrack)
                                    {
                                        //註:有band派曲的作者，會在未使用的track上加volume，VST不會播放出來
                                        //所以要判斷有note才設定volume數值。
                                        if (mt.Number == item.Key)
                                        {
                                            trackVolume.Add(mt.Number, mt.Volume);
                                            break;
                                        }
                                    }
                                }
                                // A VolumeChange is the only change queued; when no track
                                // qualifies, the file stays exactly as saved above.
                                List<IMidiModify> midiModifys = new List<IMidiModify>();
                                if (trackVolume.Count > 0)
                                {
                                    VolumeChange volumeChange = new VolumeChange(false, trackVolume);
                                    midiModifys.Add(volumeChange);
                                }
                                if (midiModifys.Count > 0)
                                {
                                    // MidiModify returns a new file object; a null result leaves
                                    // the saved copy unchanged, and a non-null one overwrites it
                                    // at the same path.
                                    NormalMidiFile midiFile2 = midFile.MidiDataBase.MidiModify(midiModifys);
                                    if (midiFile2 != null)
                                    {
                                        midiFile2.SaveMidi(sourceMidFilePath);
                                        midiFile2 = null;
                                    }
                                }
                                midiModifys.Clear();
                                midiModifys = null;
                                trackVolume.Clear();
                                trackVolume = null;
                                // Moves the watcher that followed the old location onto the
                                // project's MIDI folder and turns it back on; the filter stays the
                                // same because the file name does not change.
                                string oldDir = Path.GetDirectoryName(midFile.FilePath);
                                foreach (FileSystemWatcher fws in _midiFileWatchers)
                                {
                                    if (fws.Path == oldDir && fws.Filter == midiFileName)
                                    {
                                        fws.EnableRaisingEvents = false;
                                        fws.Path = midDirectory;
                                        fws.Filter = midiFileName;
                                        fws.EnableRaisingEvents = true;
                                        break;
                                    }
                                }
                                // The path is updated only after the watcher has moved, because
                                // the watcher match above uses the old directory.
                                midFile.FilePath = sourceMidFilePath;
                                process += midFilehRatio;
                                if (_saveProjectBackgroundWorker.IsBusy)
                                {
                                    _saveProjectBackgroundWorker.ReportProgress((int)process);
                                }
                            }
                        }

                        //midpack永遠包含midfile，所以巡覽完midfile後，一併save midpack
                        #region 處理midpack
                        if (!Directory.Exists(midPackFileDirectory))
                        {
                            Directory.CreateDirectory(midPackFileDirectory);
                        }
                        // Runs after the MIDI step has already moved the project's own MIDI files;
                        // each pack is built from the paths held in its MidFiles list.
                        foreach (MidPackFile file in _currentProject.MidPackFiles)
                        {
                            string midiPackFileName = Path.GetFileName(file.FilePath);
                            string sourceMidiPackFilePath = Path.Combine(midPackFileDirectory, midiPackFileName);
                            List<string> midiFileContainedMidiPackage = new List<string>();
                            foreach (MidFile midFile in file.MidFiles)
                            {
                                if (midFile.MidiDataBase == null)
                                {
                                    // Loads a pack entry from disk when its data is not in memory;
                                    // the loaded data stays on the MidFile afterwards.
                                    midFile.MidiDataBase = new NormalMidiFile(midFile.FilePath);
                                }
                                Dictionary<int, int> trackVolume = new Dictionary<int, int>();
                                foreach (MidTrack mt in midFile.MidiTracks)
                                {
                                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> item in midFile.MidiDataBase.NoteOnEventsByTrack)
                                    {
                                        //註:有band派曲的作者，會在未使用的track上加volume，VST不會播放出來
                                        //所以要判斷有note才設定volume數值。
                                        if (mt.Number == item.Key)
                                        {
                                            trackVolume.Add(mt.Number, mt.Volume);
                                            break;
                                        }
                                    }
                                }
                                List<IMidiModify> midiModifys = new List<IMidiModify>();
                                if (trackVolume.Count > 0)
                                {
                                    VolumeChange volumeChange = new VolumeChange(false, trackVolume);
                                    midiModifys.Add(volumeChange);
                                }
                                if (midiModifys.Count > 0)
                                {
                                    NormalMidiFile midiFile2 = midFile.MidiDataBase.MidiModify(midiModifys);
                                    if (midiFile2 != null)
                                    {
                                        
                                        // Unlike the MIDI step, the volume change here is written
                                        // back to the file at midFile.FilePath itself, not to a
                                        // copy in the project folder.
                                        midiFile2.SaveMidi(midFile.FilePath);
                                        midiFile2 = null;
                                    }
                                }
                                midiModifys.Clear();
                                midiModifys = null;
                                trackVolume.Clear();
                                trackVolume = null;
                                // The pack is exported from these paths in the order of the pack's
                                // MidFiles list.
                                midiFileContainedMidiPackage.Add(midFile.FilePath);
                            }
                            // A pack with no MIDI files is skipped without export; a failed export
                            // throws an IOException with message 1062 and the pack file name,
                            // which the outer catch makes the save result.
                            if (midiFileContainedMidiPackage.Count > 0 && !ExportMidiPackage(midiFileContainedMidiPackage, sourceMidiPackFilePath))
                            {
                                throw new IOException(Q_Midi.Service.MessageService.GetMessage(1062, midiPackFileName));
                            }
                        }
                        #endregion

                        // Save idb file                    
                        if (GetIcSeries(this._currentProject.DemoSettings.Current) != IcSeries.NY8L)
                        {
                            // Every IC series other than NY8L stores IDB files in the idb folder;
                            // NY8L stores envelope and instrument files instead.
                            if (!Directory.Exists(idbDirectory))
                            {
                                Directory.CreateDirectory(idbDirectory);
                            }
                            // Each IDB file gets an equal part of the 60 share; with two files
                            // progress goes from 40 to 70 and then 100.
                            double idbRatio = finishMidPackRatio / _currentProject.IdbFiles.Count;
                            foreach (IdbFile idbFile in _currentProject.IdbFiles)
                            {
                                string idbFileName = Path.GetFileName(idbFile.FilePath);
                                string sourceIdbFilePath = Path.Combine(idbDirectory, idbFileName);
                                // An .idb2 source is saved under the same base name with the .idb3
                                // extension, so a.idb2 becomes a.idb3 in the idb folder; any other
                                // name keeps its extension.
                                if (sourceIdbFilePath.ToLower().EndsWith(".idb2"))
                                {
                                    idbFileName = Path.GetFileNameWithoutExtension(idbFile.FilePath);
                                    idbFileName += ".idb3";
                                    sourceIdbFilePath = Path.Combine(idbDirectory, idbFileName);
                                }
                                // SaveNewIdbFile writes the file to the new path, and the project
                                // then refers to it there.
                                SaveNewIdbFile(idbFile, sourceIdbFilePath);
                                idbFile.FilePath = sourceIdbFilePath;
                                process += idbRatio;
                                if (_saveProjectBackgroundWorker.IsBusy)
                                {
                                    _saveProjectBackgroundWorker.ReportProgress((int)(process));
                                }
                            }
                        }
                        else
                        {
                            #region 接續NY8L處理
                            // Save env files
                            if (!Directory.Exists(envDirectory))
                            {
                                Directory.CreateDirectory(envDirectory);
                            }
                            // Envelope files are copied unless already in place, compared ignoring
                            // case, and each then refers to its copy in the env folder.
                            foreach (EnvFile envFile in _currentProject.EnvFiles)
                            {
                                string envFileName = Path.GetFileName(envFile.FilePath);
                                string sourceEnvFilePath = Path.Combine(envDirectory, envFileName);
                                if (envFile.FilePath.ToLower() != sourceEnvFilePath.ToLower())
                                {
                                    File.Copy(envFile.FilePath,
                                        sourceEnvFilePath,
                                        true);
                                }
                                envFile.FilePath = sourceEnvFilePath;
                            }
                            // Every envelope watcher is moved to the env folder, whatever file it
                            // filters on, and turned back on.
                            foreach (var item in _envelopeFileWatchers)
                            {
                                item.EnableRaisingEvents = false;
                                item.Path = envDirectory;
                                item.EnableRaisingEvents = true;
                            }
                            // The NY8L branch reports fixed values, 70 after envelopes and 100
                            // after instruments, and calls ReportProgress without the IsBusy
                            // check.
                            _saveProjectBackgroundWorker.ReportProgress(70);

                            // Save instrument files
                            if (!Directory.Exists(insDirectory))
                            {
                                Directory.CreateDirectory(insDirectory);
                            }
                            // Instrument files follow the same copy-unless-in-place rule as
                            // envelope files, into the instrument folder.
                            foreach (WavFile insFile in _currentProject.InsFiles)
                            {
                                string insFileName = Path.GetFileName(insFile.FilePath);
                                string sourceInsFilePath = Path.Combine(insDirectory, insFileName);
                                if (insFile.FilePath.ToLower() != sourceInsFilePath.ToLower())
                                {
                                    File.Copy(insFile.FilePath,
                                        sourceInsFilePath,
                                        true);
                                }
                                insFile.FilePath = sourceInsFilePath;
                            }
                            // Every instrument watcher is moved to the instrument folder and
                            // turned back on.
                            foreach (var item in _insFileWatchers)
                            {
                                item.EnableRaisingEvents = false;
                                item.Path = insDirectory;
                                item.EnableRaisingEvents = true;
                            }
                            _saveProjectBackgroundWorker.ReportProgress(100);
                            #endregion
                        }
                        // Both IC series branches reach this line, and the project object becomes
                        // the success result.
                        e.Result = _currentProject;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed pack export, becomes the result; files copied
                // before the failure stay where they are, and paths already updated on the project
                // keep their new values.
                e.Result = ex;
            }
        }

        /// <summary>
        /// Relays the worker's percentage as a ProcessValueChanged event when there is a listener.
        /// </summary>
        private void SaveProjectBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProcessValueChanged != null)
            {
                ProcessEventArgs arg = new ProcessEventArgs();
                arg.Value = e.ProgressPercentage;
                ProcessValueChanged(this, arg);
            }
        }

        /// <summary>
        /// An Exception result is passed on in ProjectEventArgs.Exception; any other result clears
        /// IsDirty and passes the project. ProjectSaved is raised before the process-end event.
        /// </summary>
        private void SaveProjectBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ProjectEventArgs arg = new ProjectEventArgs();
            if (e.Result is Exception)
            {
                arg.Exception = e.Result as Exception;
            }
            else
            {
                _currentProject.IsDirty = false;
                arg.Project = _currentProject;
            }
            if (ProjectSaved != null)
            {
                this.ProjectSaved(this, arg);
            }
            RaiseProcessEndEvent();
        }

        /// <summary>
        /// Extracts the md2 file named in the Md2FileExtractResult argument into its FileDirectory.
        /// The embedded IDB becomes &lt;name&gt;.idb3 and each embedded MIDI becomes a converted
        /// file. A single failed conversion only adds an error message and the rest go on, while an
        /// exception stops the work. The same result object is returned with ErrorMessages set on
        /// every path.
        /// </summary>
        private void Md2FileBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SetThreadCulture(Q_Midi.Service.UiService.LanguageType);
            Md2FileExtractResult md2FileResult = e.Argument as Md2FileExtractResult;
            List<Message> messages = new List<Message>();
            double process = 0d;
            // Progress steps are 0, 10, 30, 60, then per-MIDI steps up to 90, then 90 and 100.
            _md2FileBackgroundWorker.ReportProgress((int)(process));
            try
            {
                process = 10d;
                _md2FileBackgroundWorker.ReportProgress((int)(process));
                if (!Directory.Exists(md2FileResult.FileDirectory))
                {
                    Directory.CreateDirectory(md2FileResult.FileDirectory);
                }
                // The whole file is read into memory and parsed from a MemoryStream, so the md2
                // file is closed again before any conversion runs.
                Nyquest.Md2FileConverter.Md2File md2File = new Nyquest.Md2FileConverter.Md2File(new MemoryStream(File.ReadAllBytes(md2FileResult.Md2File)));
                // The embedded IDB is wrapped in a TransIdbFileV2 built from the IDB name the md2
                // file reports.
                md2File.IdbFile = new Nyquest.Md2FileConverter.TransIdbFileV2(md2File.IdbFileName, true, null);
                string md2FileCoreName = Path.GetFileNameWithoutExtension(md2FileResult.Md2File);
                process = 30d;
                _md2FileBackgroundWorker.ReportProgress((int)(process));
                // The IDB is named after the md2 file, so song.md2 yields song.idb3 in the output
                // folder.
                string idbFileName = md2FileCoreName + ".idb3";
                string idbFilePath = Path.Combine(md2FileResult.FileDirectory, idbFileName);
                // When no demo setting is current, a new Ny5PlusDemoSetting supplies the
                // conversion settings.
                var configure = GetConvertIdbSettings(md2FileResult.FileDirectory, idbFileName, GetCurrentDemoSetting() ?? new Ny5PlusDemoSetting());
                // A failed IDB conversion only adds an error; the MIDI files are still converted.
                if (!Nyquest.Audio.AudioManager.ConvertToIdb3File(md2File.IdbFile, configure))
                {
                    Message message = new Message() { Type = MessageType.Error, Description = idbFileName + " convert failed." };
                    messages.Add(message);
                }
                process = 60d;
                _md2FileBackgroundWorker.ReportProgress((int)(process));
                List<string> midNames = new List<string>();
                // The 60 to 90 range is split evenly across the MIDI files; with 3 files each adds
                // 10, giving 70, 80 and 90.
                double mp2MidProcess = (90d - process) / md2File.MidiFiles.Count;
                foreach (Nyquest.Md2FileConverter.Core.Md2MidiFile m2Midi in md2File.MidiFiles)
                {
                    string m2MidPath = Path.Combine(md2FileResult.FileDirectory, m2Midi.FileName);
                    // A MIDI file is listed only if conversion reports success and the output file
                    // exists; otherwise it becomes an error message.
                    if (Nyquest.Audio.AudioManager.ConvertToNY5MIDIFile(m2Midi, m2MidPath) &&
                        File.Exists(m2MidPath))
                    {
                        midNames.Add(m2MidPath);
                    }
                    else
                    {
                        Message message = new Message() { Type = MessageType.Error, Description = m2Midi.FileName + " convert failed." };
                        messages.Add(message);
                    }
                    process += mp2MidProcess;
                    _md2FileBackgroundWorker.ReportProgress((int)(process));
                }
                // Progress is set to 90 outright, so rounding from the per-file steps does not
                // carry over.
                process = 90d;
                _md2FileBackgroundWorker.ReportProgress((int)(process));
                #region 清掉md2Extract產生的Quaneno undefined sound file
                // Removes every .wav file in the output folder, matched ignoring case; a failed
                // deletion is ignored so one locked file does not end the extraction.
                string[] filePaths = Directory.GetFiles(md2FileResult.FileDirectory);
                foreach (string filePath in filePaths)
                {
                    try
                    {
                        if (filePath.ToLower().EndsWith(".wav"))
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                #endregion
                // The MIDI list and IDB path are filled only when no exception occurred; the IDB
                // path is set even if its conversion failed.
                md2FileResult.MidFiles = midNames;
                md2FileResult.IdbFile = idbFilePath;
            }
            catch (Exception ex)
            {
                // An exception becomes one error message added after any conversion errors already
                // collected.
                Message message = new Message();
                message.Type = MessageType.Error;
                message.Description = ex.Message;
                messages.Add(message);
                md2FileResult.ErrorMessages = messages;
            }
            // An empty list here means the extraction produced no errors.
            md2FileResult.ErrorMessages = messages;
            e.Result = md2FileResult;
            // Progress ends at 100 on both success and failure.
            _md2FileBackgroundWorker.ReportProgress(100);
        }

        /// <summary>
        /// Relays the worker's percentage as a ProcessValueChanged event when there is a listener.
        /// </summary>
        private void Md2FileBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProcessValueChanged != null)
            {
                ProcessEventArgs arg = new ProcessEventArgs();
                arg.Value = e.ProgressPercentage;
                ProcessValueChanged(this, arg);
            }
        }

        /// <summary>
        /// Only raises the end event; the outcome is in the Md2FileExtractResult that was passed
        /// in, which the worker has filled.
        /// </summary>
        private void Md2FileBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RaiseProcessEndEvent();
        }

        /// <summary>
        /// Converts the IDB at config.IdbFilePath to an IDB3 named config.OutputFileName in
        /// config.OutputDirectory. The file is first opened and checked; an open failure or any
        /// Error-type check message stops with ConvertResult false. The converter writes into the
        /// temp directory, and only a successful result is copied to the destination.
        /// </summary>
        private void ConvertIdbToIdb3BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SetThreadCulture(Q_Midi.Service.UiService.LanguageType);
            ConvertIdbConfig config = e.Argument as ConvertIdbConfig;
            // Progress is 5 before opening, 10 after the checks, then whatever the converter
            // reports.
            _convertIdbToIdb3BackgroundWorker.ReportProgress((int)(5));
            Nyquest.Md2FileConverter.SoundFile.IdbFile2 file = new Nyquest.Md2FileConverter.SoundFile.IdbFile2();
            // Open reports success as a bool, which becomes the first value of ConvertResult.
            config.ConvertResult = file.Open(config.IdbFilePath);
            if (!config.ConvertResult)
            {
                string fileName = Path.GetFileName(config.IdbFilePath);
                string[] args = { fileName };
                string message = Q_Midi.Service.MessageService.GetMessage(1017, args);
                Message m = new Message() { Description = message, Type = MessageType.Error };
                // Message 1017, built with the file name, is added to the Messages list already on
                // config.
                config.Messages.Add(m);
                e.Result = config;
                return;
            }
            // Replaces config.Messages with the check results; warnings are kept and passed on,
            // but only Error entries block the conversion.
            config.Messages = CheckNy5IdbFile(file);
            if (config.Messages.Count > 0)
            {
                bool blockConvert = false;
                foreach (Message m in config.Messages)
                {
                    if (m.Type == MessageType.Error)
                    {
                        blockConvert = true;
                        break;
                    }
                }
                if (blockConvert)
                {
                    config.ConvertResult = false;
                    e.Result = config;
                    return;
                }
            }
            _convertIdbToIdb3BackgroundWorker.ReportProgress((int)(10));
            string tempDir = Q_Midi.SharedComponent.Utility.AppUtility.GetTempDirectory();
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            // The converter writes to the temp folder under the output name, and that file is
            // copied to destFilePath only on success.
            string tempFilePath = Path.Combine(tempDir, config.OutputFileName);
            string destFilePath = Path.Combine(config.OutputDirectory, config.OutputFileName);
            Nyquest.Md2FileConverter.TransIdbFileV2 file2 = new Nyquest.Md2FileConverter.TransIdbFileV2(config.IdbFilePath, true, null);
            var setting = GetConvertIdbSettings(tempDir, config.OutputFileName, GetCurrentDemoSetting() ?? new Ny5PlusDemoSetting());
            // Converter progress is forwarded through ConvertSettings_ProgressChanged to this
            // worker.
            setting.ProgressChanged += ConvertSettings_ProgressChanged;
            config.ConvertResult = Nyquest.Audio.AudioManager.ConvertToIdb3File(file2, setting);
            if (!config.ConvertResult)
            {
                string fileName = Path.GetFileName(config.IdbFilePath);
                string[] args = { fileName };
                // Message 1016, built with the file name, reports a failed conversion; the
                // destination is left untouched.
                string message = Q_Midi.Service.MessageService.GetMessage(1016, args);
                Message m = new Message() { Description = message, Type = MessageType.Error };
                config.Messages.Add(m);
            }
            else
            {
                // Overwrites any existing destination file, then removes the temporary copy.
                File.Copy(tempFilePath, destFilePath, true);
                File.Delete(tempFilePath);
            }
            // The temp directory and everything in it are removed whether the conversion succeeded
            // or failed.
            Directory.Delete(tempDir, true);
        }

        /// <summary>
        /// Forwards the converter's percentage and UserState unchanged to the IDB3 worker.
        /// </summary>
        private void ConvertSettings_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            _convertIdbToIdb3BackgroundWorker.ReportProgress(e.ProgressPercentage, e.UserState);
        }

        /// <summary>
        /// Relays the worker's percentage as a ProcessValueChanged event.
        /// </summary>
        private void ConvertIdbToIdb3BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProcessEventArgs arg = new ProcessEventArgs() { Value = e.ProgressPercentage };
            ProcessValueChanged?.Invoke(this, arg);
        }

        private void ConvertIdbToIdb3BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RaiseProcessEndEvent();
        }
        #region 檢查MIDI channel數量與IDB是否缺樂器，或音調範圍超出
        /// <summary>
        /// Checks every note-on of the given MIDI files against the IDB for a 32-channel setting.
        /// Returns null when any argument is null or there are no MIDI files, and an empty list for
        /// any other channel count. Matched sounds whose sample is not at 16000 are listed under
        /// one error, and unmatched notes under another; each text is listed once.
        /// </summary>
        List<Message> CheckMidiChannelCount(Nx1DemoSetting settings, List<MidFile> midFiles, IdbFile idbFile)
        {
            List<Message> messages = null;
            if (settings == null || idbFile == null || midFiles == null || midFiles.Count <= 0)
            {
                return messages;
            }
            messages = new List<Message>();
            // Only a setting with exactly 32 channels is checked; others return the empty list.
            if (settings.ChannelCount == 32)
            {
                double mixway8ksr = 16000d; //這才是真正的取樣率
                List<string> lackHqs = new List<string>();
                List<string> notFoundInstrumentInfos = new List<string>();
                foreach (MidFile midFile in midFiles)
                {
                    if (midFile.MidiDataBase == null)
                    {
                        midFile.MidiDataBase = new NormalMidiFile(midFile.FilePath);
                    }
                    //局部樂器,每個樂器對應到的發音
                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> noteOnEvents in midFile.MidiDataBase.NoteOnEventsByChannel)
                    {
                        // Notes on channel key 10 are matched as percussion by note number; all
                        // other channels are matched by patch and pitch.
                        if (noteOnEvents.Key == 10)
                        {
                            foreach (NoteOnEventInfo noteOn in noteOnEvents.Value)
                            {
                                bool foundPercussion = false;
                                bool isSrHq = false;
                                string lackHqFileName = string.Empty;
                                int foundPercussionNumber = -1;
                                // The first percussion entry with this note number decides the
                                // outcome; later entries with the same number are not looked at.
                                foreach (Percussion percussion in idbFile.Percussions)
                                {
                                    if (noteOn.NoteNumber == percussion.Number)
                                    {
                                        foundPercussionNumber = percussion.Number;
                                        foundPercussion = true;
                                        // A match without ApplyTimbre still counts as found but
                                        // not at the required rate, so an empty file name is added
                                        // to the list.
                                        if (percussion.ApplyTimbre == null)
                                        {
                                            break;
                                        }
                                        // Only a sample rate of exactly 16000 passes; a sample at
                                        // 22050 or 8000 is listed as lacking.
                                        if (percussion.ApplyTimbre.SourceFile != null &&
                                            percussion.ApplyTimbre.SourceFile.SampleRate == mixway8ksr)
                                        {
                                            isSrHq = true;
                                        }
                                        lackHqFileName = Path.GetFileName(percussion.ApplyTimbre.SourceFile?.FilePath ?? string.Empty);
                                        break;
                                    }
                                }
                                if (foundPercussion)
                                {
                                    if (!isSrHq)
                                    {
                                        if (!lackHqs.Contains(lackHqFileName))
                                        {
                                            lackHqs.Add(lackHqFileName);
                                        }
                                    }
                                }
                                else
                                {
                                    // Message 3004 gets the percussion number, the pitch name of
                                    // the note and the channel count; in this branch no percussion
                                    // matched, so the number is still -1.
                                    string pitchNumber = PitchTable.GetPitchStringByIntFromExtendPitchTable(noteOn.NoteNumber);
                                    string[] args = { foundPercussionNumber.ToString(), pitchNumber, settings.ChannelCount.ToString() };
                                    string message = Q_Midi.Service.MessageService.GetMessage(3004, args);
                                    // Identical texts are kept once, so the same missing note
                                    // repeated across files or channels gives one detail line.
                                    if (!notFoundInstrumentInfos.Contains(message))
                                    {
                                        notFoundInstrumentInfos.Add(message);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //背景樂器
                            foreach (NoteOnEventInfo noteOn in noteOnEvents.Value)
                            {
                                bool foundInstrument = false;
                                bool isSrHq = false;
                                string lackHqFileName = string.Empty;
                                int foundInstrumentIndex = -1;
                                // Only the first instrument with the note's patch number is
                                // searched, because the loop breaks after it whether or not a
                                // pitch section matched.
                                foreach (Instrument instrument in idbFile.Instruments)
                                {
                                    if (noteOn.PatchId == instrument.Number)
                                    {
                                        foundInstrumentIndex = instrument.Number;
                                        foreach (PitchSection pitchSection in instrument.PitchSections)
                                        {
                                            // A pitch section must have exactly this base pitch; a
                                            // note lying between two base pitches counts as
                                            // missing.
                                            if (pitchSection.BasePitch == noteOn.NoteNumber)
                                            {
                                                foundInstrument = true;
                                                if (pitchSection.SourceFile != null &&
                                                    pitchSection.SourceFile.SampleRate == mixway8ksr)
                                                {
                                                    isSrHq = true;
                                                }
                                                lackHqFileName = Path.GetFileName(pitchSection.SourceFile?.FilePath ?? string.Empty);
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }
                                if (foundInstrument)
                                {
                                    if (!isSrHq)
                                    {
                                        if (!lackHqs.Contains(lackHqFileName))
                                        {
                                            lackHqs.Add(lackHqFileName);
                                        }
                                    }
                                }
                                else
                                {
                                    // foundInstrumentIndex holds the patch number when the
                                    // instrument exists but no section matched, and -1 when no
                                    // instrument has that patch, so the two cases give different
                                    // 3003 texts.
                                    string pitchNumber = PitchTable.GetPitchStringByIntFromExtendPitchTable(noteOn.NoteNumber);
                                    string[] args = { foundInstrumentIndex.ToString(), pitchNumber, settings.ChannelCount.ToString() };
                                    string message = Q_Midi.Service.MessageService.GetMessage(3003, args);
                                    if (!notFoundInstrumentInfos.Contains(message))
                                    {
                                        notFoundInstrumentInfos.Add(message);
                                    }
                                }
                            }
                        }
                    }


                }
                // All files lacking the 16000 rate go into one 2005 error, built with the rate and
                // channel count, with one detail line per file name.
                if (lackHqs.Count > 0)
                {
                    string[] args = { mixway8ksr.ToString(), settings.ChannelCount.ToString() };
                    Message message32 = Q_Midi.Service.MessageService.GetMessage(2005, MessageType.Error, args);
                    foreach (string hq in lackHqs)
                    {
                        DetailMessage hqMessage = new DetailMessage() { DetailDescription = hq };
                        message32.DetailMessages.Add(hqMessage);
                    }
                    messages.Add(message32);
                }
                // All missing notes go into one 1032 error, built with the channel count, with one
                // detail line per text.
                if (notFoundInstrumentInfos.Count > 0)
                {
                    string[] args = { settings.ChannelCount.ToString() };
                    Message missingInstrunment = Q_Midi.Service.MessageService.GetMessage(1032, MessageType.Error, args);
                    foreach (string hq in notFoundInstrumentInfos)
                    {
                        DetailMessage hqMessage = new DetailMessage() { DetailDescription = hq };
                        missingInstrunment.DetailMessages.Add(hqMessage);
                    }
                    messages.Add(missingInstrunment);
                }
            }
            return messages;
        }
        #endregion
        /// <summary>
        /// Maps converter progress onto the qmd worker's scale: the base
        /// _convertQmdProcessPercentage plus that share of _validateMidiConvertPercentage, rounded
        /// away from zero. At 50 percent, the result is 30 plus half of
        /// _validateMidiConvertPercentage.
        /// </summary>
        private void ConvertOptions_ProgressChange(object sender, ProgressChangedEventArgs e)
        {
            //convert資料產生percentage為30-60
            int temp = (int)System.Math.Round(_convertQmdProcessPercentage +
                                    (_validateMidiConvertPercentage * ((double)e.ProgressPercentage / 100)),
                                    MidpointRounding.AwayFromZero);
            _convertQmdBackgroundWorker?.ReportProgress(temp);
        }
        /// <summary>
        /// Builds the qmd output for the current project: saves it, validates its current IDB, runs
        /// the MIDI converter, shrinks the IDB, and packs everything into a qmd file in the project
        /// folder. e.Result carries one of four types: the list from saving, the IDB messages, a
        /// list of error strings, or the converter result, so its reader must tell them apart.
        /// </summary>
        private void ConvertQmdBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SetThreadCulture(Q_Midi.Service.UiService.LanguageType);
            //process = 1~5
            _convertQmdProcessPercentage = 5;
            // This field is also the base that ConvertOptions_ProgressChange adds converter
            // progress to.
            _convertQmdBackgroundWorker.ReportProgress((int)(_convertQmdProcessPercentage));
            //save mpr
            try
            {
                if (_currentProject != null)
                {
                    //output要是UI當前的內容
                    List<string> backupFilePath = this.SaveCurrentProjectAs(_currentProject.FilePath);
                    if (backupFilePath.Count > 0)
                    {
                        e.Result = backupFilePath;
                        return;
                    }
                    // The project counts as saved once SaveCurrentProjectAs returns an empty list.
                    _currentProject.IsDirty = false;
                    GC.Collect();
                }
                // The current IDB is checked before converting; its errors end the build.
                if (_currentProject.CurrentIdbFile != null)
                {
                    // The IC series of the current demo setting selects the rules the IDB is
                    // checked against.
                    List<Message> idbMessages = CheckIdbFileValid(_currentProject.CurrentIdbFile, GetIcSeries(_currentProject.DemoSettings.Current));
                    if (idbMessages.Count > 0)
                    {
                        e.Result = idbMessages;
                        return;
                    }
                }
                //process = 6~30
                _convertQmdProcessPercentage = 30;
                _convertQmdBackgroundWorker.ReportProgress((int)(_convertQmdProcessPercentage));
                string removeMidFilesPath = string.Empty;
                List<string> outputMidFilesPath = new List<string>();
                // Fills outputMidFilesPath with the MIDI files prepared for conversion; the folder
                // of the first one is deleted at the end.
                AbstractQMidiConfig mco = GetQmdConvertSettings2(out outputMidFilesPath);
                if (outputMidFilesPath.Count > 0)
                {
                    removeMidFilesPath = Path.GetDirectoryName(outputMidFilesPath[0]);
                }
                // The handler is removed only when Convert returns normally.
                mco.ProgressChange += ConvertOptions_ProgressChange;
                GC.Collect();
                // The option XML sits in the project folder; it is passed to qmd generation and
                // deleted on converter failure and at the end.
                string optionXmlFileName = "midiOption.xml";
                string projectDir = Path.GetDirectoryName(_currentProject.FilePath);
                string optionXmlPath = Path.Combine(projectDir, optionXmlFileName);
                IMidiConvertFullResult mcr = null;
                List<string> messages = new List<string>();
                try
                {                    
                    // A converter exception is kept as a message and leaves mcr null, which ends
                    // the build below.
                    mcr = Nyquest.MIDIConverter.MIDIConverterManager.Convert(mco);
                    mco.ProgressChange -= ConvertOptions_ProgressChange;
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    messages.Add(ex.Message);
                }
                // A null converter result ends the build with the collected messages, which is an
                // empty list if Convert returned null without throwing.
                if (mcr == null)
                {                    
                    e.Result = messages;
                    if (File.Exists(optionXmlPath))
                    {
                        File.Delete(optionXmlPath);
                    }
                    return;
                }
                _convertQmdProcessPercentage = 60;
                _convertQmdBackgroundWorker.ReportProgress((int)(_convertQmdProcessPercentage));

                // When IsConvertOK is false nothing is generated, but cleanup still runs and mcr
                // is still the result.
                if (mcr.IsConvertOK)
                {

                    // For an NX1 setting, any converter message flagged IsCpuLoading skips IDB
                    // reduction and qmd generation.
                    bool nx1WithCPULoading = false;
                    if (this._currentProject.DemoSettings.Current != null &&
                        this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                    {
                        foreach (var item in mcr.Message)
                        {
                            if (item.IsCpuLoading)
                            {
                                nx1WithCPULoading = true;
                                break;
                            }
                        }
                    }
                    if (!nx1WithCPULoading)
                    {
                        // ret is a path whose folder is deleted once the qmd file is built.
                        string ret = ReduceIdbFileSizeAfterConverted(_currentProject.CurrentIdbFile.FilePath, mcr);
                        GC.Collect();
                        //process = 61-70
                        _convertQmdProcessPercentage = 70;
                        _convertQmdBackgroundWorker.ReportProgress((int)(_convertQmdProcessPercentage));
                        // The qmd file is named after the project file, so demo.mpr gives demo.qmd
                        // in the same folder.
                        string qmdFileName = Path.GetFileNameWithoutExtension(this._currentProject.FilePath) + ".qmd";
                        string destFilePath = Path.Combine(projectDir, qmdFileName);
                        bool existHqCompress = false;
                        bool isNy5PlusLite = false;
                        // For NX1, scans the used patches and stops at the first sub-patch whose
                        // head or tail encoding is Hq_4T5B, which sets the flag passed to
                        // GenerateQmdFile.
                        if (this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                        {
                            foreach (IdbFileV2Patch patch in mcr.UsedPatches)
                            {
                                foreach (SubPatchDataBase subPatch in patch.SubPatches)
                                {
                                    if (subPatch.HeadAudioSourceEncodeMode == Nyquest.Core.VoiceEncodingAlgorithm.Hq_4T5B ||
                                        subPatch.TailAudioSourceEncodeMode == Nyquest.Core.VoiceEncodingAlgorithm.Hq_4T5B)
                                    {
                                        existHqCompress = true;
                                        break;
                                    }
                                }
                                if (existHqCompress)
                                {
                                    break;
                                }
                            }

                            GenerateQmdFile(outputMidFilesPath, ret, optionXmlPath, destFilePath, existHqCompress, isNy5PlusLite);
                        }
                        else
                        {

                            // Only a Ny5PlusDemoSetting of type Lite sets isNy5PlusLite; any other
                            // setting generates with both flags false.
                            Ny5PlusDemoSetting ny5Plus = this._currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                            if (ny5Plus != null)
                            {
                                if (ny5Plus.Type == ProjectType.Lite)
                                {
                                    isNy5PlusLite = true;
                                }
                            }

                            GenerateQmdFile(outputMidFilesPath, ret, optionXmlPath, destFilePath, false, isNy5PlusLite);
                        }
                        GC.Collect();
                        //process = 71-90
                        _convertQmdProcessPercentage = 90;
                        _convertQmdBackgroundWorker.ReportProgress((int)(_convertQmdProcessPercentage));
                        //move and delete
                        Nyquest.Core.IOUtils.SafeDeleteDirectory(Path.GetDirectoryName(ret));
                    }

                }
                //process = 91-100
                _convertQmdProcessPercentage = 100;
                // Reaches 100 on every path that gets past the converter, including a failed
                // conversion or an NX1 CPU-loading skip.
                _convertQmdBackgroundWorker.ReportProgress((int)(_convertQmdProcessPercentage));
                // Deletes the folder of the prepared MIDI files when there was at least one and
                // the folder still exists.
                if (removeMidFilesPath != string.Empty &&
                    Directory.Exists(removeMidFilesPath))
                {
                    Nyquest.Core.IOUtils.SafeDeleteDirectory(removeMidFilesPath);
                }
                // The option XML is removed whatever the conversion outcome.
                if (File.Exists(optionXmlPath))
                {
                    File.Delete(optionXmlPath);
                }
                // The converter result is returned even when IsConvertOK is false or generation
                // was skipped.
                e.Result = mcr;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a one-item list of its message.
                e.Result = new List<string> { ex.Message };
            }
        }
        /// <summary>
        /// Relays the qmd worker's percentage as a ProcessValueChanged event.
        /// </summary>
        private void ConvertQmdBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProcessValueChanged != null)
            {
                ProcessEventArgs arg = new ProcessEventArgs() { Value = e.ProgressPercentage };
                ProcessValueChanged?.Invoke(this, arg);
            }
        }
    }
}
