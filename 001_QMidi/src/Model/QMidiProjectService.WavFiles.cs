/*
 * Loads WAV files through the Nyquest audio reader into the project's own WavFile model and keeps
 * the project's source file lists in step as files are added, removed, renamed and reordered.
 * Opening a file copies its format fields and 16-bit samples, limits the base pitch to the range
 * of the current demo setting's IC series, and picks a loop range from the file's loop section,
 * from TryGetLoopRange, or from the whole sample span. Removal first strips the pitch sections and
 * timbres that use a file and then drops the file itself. Each change raises a service event,
 * updates file watchers and sets the project's IsDirty flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Nyquest.Audio;
using Nyquest.Audio.Core;

namespace Q_Midi.Model {
    public partial class QMidiProjectService {
        /// <summary>
        /// Returns null with the reader's message when the read reports failure; any exception
        /// thrown while building the result is caught, its text goes to message, and whatever
        /// wavFile holds at that point is returned.
        /// </summary>
        public WavFile OpenWavFile(string filePath, out string message) {
            WavFile wavFile = null;
            message = string.Empty;
            try {
                AudioReadConfigure config = new AudioReadConfigure(null, System.Threading.CancellationToken.None) {
                    FileType = Nyquest.Core.FileType.Wav
                };
                // The configure object forces WAV parsing regardless of the file's extension and
                // passes no cancellation.
                var sourceResult = AudioManager.Read(filePath, config);
                if (sourceResult.IsReadOk) {
                    var sourceWavFile = sourceResult.AudioSource as Nyquest.Audio.Core.WavFile;
                    wavFile = new WavFile() {
                        AverageBytesPerSecond = sourceWavFile.Format.AverageBytesPerSecond,
                        BitsPerSample = sourceWavFile.Format.BitsPerSample,
                        BlockAlign = sourceWavFile.Format.BlockAlign,
                        Channels = sourceWavFile.Format.ChannelCount,
                        FilePath = filePath,
                        Name = Path.GetFileName(filePath),
                        SampleRate = sourceWavFile.Format.SamplesPerSecond,
                        SampleDataLength = sourceWavFile.Format.SampleCount * 2,
                        BasePitch = sourceWavFile.MidiUnityNote
                    };

                    // The default pitch window applies when no project is open or the series is
                    // neither NX1 nor a Lite NY5Plus setting.
                    int minimum = Utility.PitchUtility.SupportedMinPitchNumber;
                    int maximum = Utility.PitchUtility.SupportedMaxPitchNumber;
                    if (_currentProject != null) {
                        IcSeries cs = this.GetIcSeries(this._currentProject.DemoSettings.Current);
                        if (cs == IcSeries.NX1) {
                            minimum = Utility.PitchUtility.Nx1SupportedMinPitchNumber;
                            maximum = Utility.PitchUtility.Nx1SupportedMaxPitchNumber;
                        }
                        else if (cs == IcSeries.NY5Plus) {
                            // The cast assumes that an NY5Plus series always comes with an
                            // Ny5PlusDemoSetting as the current setting; any other type yields
                            // null and throws here, which the catch turns into the message.
                            if ((this.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite) {
                                minimum = Utility.PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                                maximum = Utility.PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                            }
                        }
                    }
                    // Clamps rather than rejects, so the result always lies in [minimum, maximum]
                    // whatever MIDI unity note the file carries.
                    if (wavFile.BasePitch < minimum) {
                        wavFile.BasePitch = minimum;
                    }
                    else if (wavFile.BasePitch > maximum) {
                        wavFile.BasePitch = maximum;
                    }

                    foreach (short sample in sourceWavFile.SampleDatas) {
                        wavFile.Samples.Add(sample);
                    }
                    // Recomputed from the copied list so the length matches the data held. For
                    // example, 1000 samples give 2000 bytes.
                    wavFile.SampleDataLength = wavFile.Samples.Count * 2;
                    if (sourceWavFile.HasLoopSection) {
                        // Loop points may be stored in either order, so they are sorted before the
                        // check. For example, LoopStart 500 and LoopEnd 100 with 1000 samples give
                        // Range(100, 500); with only 400 samples the end falls outside the data
                        // and the whole span Range(0, 399) is used instead.
                        int start = Math.Min(sourceWavFile.LoopStart, sourceWavFile.LoopEnd);
                        int end = Math.Max(sourceWavFile.LoopStart, sourceWavFile.LoopEnd);
                        if (0 <= start && start < wavFile.Samples.Count && 0 <= end && end < wavFile.Samples.Count) {
                            wavFile.LoopRange = new Range(start, end);
                        }
                        else {
                            wavFile.LoopRange = new Range(0, wavFile.Samples.Count - 1);
                        }
                    }
                    else {
                        // Without a loop section in the parsed file, TryGetLoopRange is asked for
                        // one by path; null means no loop was found and the whole sample span is
                        // used.
                        var loop = TryGetLoopRange(filePath);
                        if (loop != null) {
                            // Each end is clamped on its own into [0, Count - 1] before ordering.
                            // For example, with 1000 samples, Start -5 and End 2000 become 0 and
                            // 999.
                            if (loop.Start < 0) {
                                loop.Start = 0;
                            }
                            else if (loop.Start >= wavFile.Samples.Count) {
                                loop.Start = wavFile.Samples.Count - 1;
                            }

                            if (loop.End < 0) {
                                loop.End = 0;
                            }
                            else if (loop.End >= wavFile.Samples.Count) {
                                loop.End = wavFile.Samples.Count - 1;
                            }

                            long start = Math.Min(loop.Start, loop.End);
                            long end = Math.Max(loop.Start, loop.End);
                            // A zero-length loop, including one that arose from clamping both ends
                            // to the same sample, falls back to the whole span. For example, Start
                            // = End = 300 gives Range(0, 999) for 1000 samples.
                            if (start != end) {
                                wavFile.LoopRange = new Range(start, end);
                            }
                            else {
                                wavFile.LoopRange = new Range(0, wavFile.Samples.Count - 1);
                            }
                        }
                        else {
                            // With an empty sample list this range is (0, -1).
                            wavFile.LoopRange = new Range(0, wavFile.Samples.Count - 1);
                        }
                    }
                }
                else {
                    message = sourceResult.Message;
                    return null;
                }
            }
            catch (Exception ex) {
                message = ex.Message;
            }
            return wavFile;
        }

        /// <summary>
        /// Reads the whole file only to get its MIDI unity note, unclamped; 0 is returned when the
        /// source is not a WAV file.
        /// </summary>
        public int GetWavFileBasePitch(string filePath) {
            int basePitch = 0;
            AudioReadConfigure config = new AudioReadConfigure(null, System.Threading.CancellationToken.None) {
                FileType = Nyquest.Core.FileType.Wav
            };
            var sourceWavFile = AudioManager.Read(filePath, config).AudioSource as Nyquest.Audio.Core.WavFile;
            if (sourceWavFile != null) {
                basePitch = sourceWavFile.MidiUnityNote;
            }
            return basePitch;
        }

        /// <summary>
        /// Variant used by AddWav with no message output. Exceptions, including the one raised when
        /// the read fails and the cast yields null, are swallowed and the method returns null in
        /// that case. It adds one extra pitch rule for Lite NY5Plus settings.
        /// </summary>
        public WavFile OpenWavFile(string filePath) {
            WavFile wavFile = null;
            try {
                AudioReadConfigure config = new AudioReadConfigure(null, System.Threading.CancellationToken.None) {
                    FileType = Nyquest.Core.FileType.Wav
                };
                var sourceResult = AudioManager.Read(filePath, config);
                var sourceWavFile = sourceResult.AudioSource as Nyquest.Audio.Core.WavFile;
                wavFile = new WavFile() {
                    AverageBytesPerSecond = sourceWavFile.Format.AverageBytesPerSecond,
                    BitsPerSample = sourceWavFile.Format.BitsPerSample,
                    BlockAlign = sourceWavFile.Format.BlockAlign,
                    Channels = sourceWavFile.Format.ChannelCount,
                    FilePath = filePath,
                    Name = Path.GetFileName(filePath),
                    SampleRate = sourceWavFile.Format.SamplesPerSecond,
                    SampleDataLength = sourceWavFile.Format.SampleCount * 2,
                    BasePitch = sourceWavFile.MidiUnityNote
                };
                int minimum = Utility.PitchUtility.SupportedMinPitchNumber;
                int maximum = Utility.PitchUtility.SupportedMaxPitchNumber;
                if (_currentProject != null) {
                    IcSeries cs = this.GetIcSeries(this._currentProject.DemoSettings.Current);
                    if (cs == IcSeries.NX1) {
                        minimum = Utility.PitchUtility.Nx1SupportedMinPitchNumber;
                        maximum = Utility.PitchUtility.Nx1SupportedMaxPitchNumber;
                    }
                    else if (cs == IcSeries.NY5Plus) {
                        var demoSetting = GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                        if (demoSetting.Type == ProjectType.Lite) {
                            minimum = Utility.PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                            maximum = Utility.PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                            // For a Lite setting whose subpatch maximum is 4, a base pitch outside
                            // the allowed tone pitches is replaced by the first allowed one. The
                            // min/max clamp below still runs afterwards.
                            if (demoSetting.ToneSubpatchMaximum == 4) {
                                var pitchs = Utility.PitchUtility.GetNy5PlusToneBasePitch(demoSetting.ToneSubpatchMaximum);
                                if (!pitchs.Contains(wavFile.BasePitch)) {
                                    wavFile.BasePitch = pitchs[0];
                                }
                            }
                        }
                    }
                }

                if (wavFile.BasePitch < minimum) {
                    wavFile.BasePitch = minimum;
                }
                else if (wavFile.BasePitch > maximum) {
                    wavFile.BasePitch = maximum;
                }

                foreach (short sample in sourceWavFile.SampleDatas) {
                    wavFile.Samples.Add(sample);
                }
                wavFile.SampleDataLength = wavFile.Samples.Count * 2;
                if (sourceWavFile.HasLoopSection) {
                    int start = Math.Min(sourceWavFile.LoopStart, sourceWavFile.LoopEnd);
                    int end = Math.Max(sourceWavFile.LoopStart, sourceWavFile.LoopEnd);
                    if (0 <= start && start < wavFile.Samples.Count && 0 <= end && end < wavFile.Samples.Count) {
                        wavFile.LoopRange = new Range(start, end);
                    }
                    else {
                        wavFile.LoopRange = new Range(0, wavFile.Samples.Count - 1);
                    }
                }
                else {
                    var loop = TryGetLoopRange(filePath);
                    if (loop != null) {
                        if (loop.Start < 0) {
                            loop.Start = 0;
                        }
                        else if (loop.Start >= wavFile.Samples.Count) {
                            loop.Start = wavFile.Samples.Count - 1;
                        }

                        if (loop.End < 0) {
                            loop.End = 0;
                        }
                        else if (loop.End >= wavFile.Samples.Count) {
                            loop.End = wavFile.Samples.Count - 1;
                        }

                        long start = Math.Min(loop.Start, loop.End);
                        long end = Math.Max(loop.Start, loop.End);
                        if (start != end) {
                            wavFile.LoopRange = new Range(start, end);
                        }
                        else {
                            wavFile.LoopRange = new Range(0, wavFile.Samples.Count - 1);
                        }
                    }
                    else {
                        wavFile.LoopRange = new Range(0, wavFile.Samples.Count - 1);
                    }
                }
            }
            catch (Exception ex) {
                string message = ex.Message;
            }
            return wavFile;
        }

        /// <summary>
        /// Paths that don't exist are skipped silently, as is every path when there is no project
        /// or current IDB file. A file that fails to open is skipped without any report.
        /// </summary>
        public void AddWav(string[] filePaths) {
            foreach (string path in filePaths) {
                if (!File.Exists(path)) {
                    continue;
                }
                else if (_currentProject == null || _currentProject.CurrentIdbFile == null) {
                    continue;
                }

                WavFile wavFile = this.OpenWavFile(path);
                if (wavFile != null) {
                    // The pattern match reads the setting's runtime type, so no IcSeries lookup is
                    // needed. A Lite setting of any subpatch maximum snaps the base pitch to the
                    // allowed tone pitches, which widens the maximum-4-only check inside
                    // OpenWavFile.
                    if (_currentProject.DemoSettings.Current is Ny5PlusDemoSetting demoSetting) {
                        if (demoSetting.Type == ProjectType.Lite) {
                            /* Check tone base pitch */
                            var pitchs = Utility.PitchUtility.GetNy5PlusToneBasePitch(demoSetting.ToneSubpatchMaximum);
                            if (!pitchs.Contains(wavFile.BasePitch)) {
                                wavFile.BasePitch = pitchs[0];
                            }
                        }
                    }
                    // The file is watched, recorded in _sourceWavFiles and announced one file per
                    // event. The event fires before IsDirty is set.
                    this.AddWavFileWatcher(path);
                    _sourceWavFiles.Add(wavFile);
                    IdbFileEventArgs e = new IdbFileEventArgs();
                    e.WavFiles.Add(wavFile);
                    this.WavFileAdded?.Invoke(this, e);
                    _currentProject.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Works only on the current IDB file. Pitch sections and timbres are matched by file name,
        /// while the SourceFiles entry and the temp-directory check use the full path. So sections
        /// that use a different file with the same name are removed as well.
        /// </summary>
        public void RemoveWav(WavFile wavFile) {
            if (wavFile == null) {
                return;
            }
            else if (_currentProject == null || _currentProject.CurrentIdbFile == null) {
                return;
            }

            // One event per instrument, carrying all of its removed sections, and only raised when
            // something was removed.
            foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments) {
                IdbFileEventArgs e = new IdbFileEventArgs();
                e.ChangedInstrument = instrument;
                var indexes = new List<int>();
                foreach (var pitchSection in instrument.PitchSections) {
                    if (pitchSection.SourceFile == null) {
                        continue;
                    }
                    else if (pitchSection.SourceFile.Name == wavFile.Name) {
                        // Indexes are gathered first because removing while enumerating
                        // PitchSections would break the foreach.
                        indexes.Add(instrument.PitchSections.IndexOf(pitchSection));
                        e.PitchSections.Add(pitchSection);
                    }
                }
                if (indexes.Count > 0) {
                    // Removing from the highest index down keeps the lower indexes valid. For
                    // example, with [1, 3], index 3 goes first so that index 1 still points at the
                    // right section.
                    indexes.Reverse();
                    foreach (int index in indexes) {
                        instrument.PitchSections.RemoveAt(index);
                    }
                    this.PitchSectionRemoved?.Invoke(this, e);
                }
            }
            foreach (var perc in _currentProject.CurrentIdbFile.Percussions) {
                IdbFileEventArgs e = new IdbFileEventArgs();
                e.ChangedPercussion = perc;
                List<int> indexes = new List<int>();
                foreach (var timbre in perc.Timbres) {
                    if (timbre.SourceFile != null && timbre.SourceFile.Name == wavFile.Name) {
                        indexes.Add(perc.Timbres.IndexOf(timbre));
                        e.Timbres.Add(timbre);
                    }
                }
                // A percussion's applied timbre is cleared when it uses the file, even if that
                // timbre isn't in its Timbres list.
                if (perc.ApplyTimbre != null && perc.ApplyTimbre.SourceFile != null && perc.ApplyTimbre.SourceFile.Name == wavFile.Name) {
                    perc.ApplyTimbre = null;
                }
                if (indexes.Count > 0) {
                    indexes.Reverse();
                    foreach (int index in indexes) {
                        perc.Timbres.RemoveAt(index);
                    }
                    this.TimbreRemoved?.Invoke(this, e);
                }
            }

            // Only the first entry with the same path is removed, and the loop stops at once
            // because the collection changed during enumeration.
            foreach (WavFile file in _currentProject.CurrentIdbFile.SourceFiles) {
                if (file.FilePath == wavFile.FilePath) {
                    _currentProject.CurrentIdbFile.SourceFiles.Remove(file);
                    break;
                }
            }
            if (_sourceWavFiles.Contains(wavFile)) {
                _sourceWavFiles.Remove(wavFile);
            }
            this.RemoveWavFileWatcher(wavFile.FilePath);
            try {
                // The file is deleted from disk only when it lives directly in the IDB file's temp
                // directory. Files elsewhere are left alone, and delete errors are ignored.
                if (_currentProject.CurrentIdbFile != null &&
                    _currentProject.CurrentIdbFile.TempDirectory != string.Empty &&
                    Path.GetDirectoryName(wavFile.FilePath) == _currentProject.CurrentIdbFile.TempDirectory) {
                    File.Delete(wavFile.FilePath);
                }
            }
            catch (Exception ex) {
                string message = ex.Message;
            }

            IdbFileEventArgs removeEvent = new IdbFileEventArgs();
            removeEvent.WavFiles.Add(wavFile);
            this.WavFileRemoved?.Invoke(this, removeEvent);
            _currentProject.IsDirty = true;
        }

        /// <summary>
        /// Path-based removal that sweeps every IDB file in the project, not just the current one.
        /// It raises one event per removed section, timbre or file, and only for the current IDB
        /// file, so other files change without notification. IsDirty is set even if nothing
        /// matched.
        /// </summary>
        public void RemoveWav(string filePath) {
            // The watcher is removed even when no project is open.
            this.RemoveWavFileWatcher(filePath);
            if (_currentProject != null) {
                foreach (IdbFile sfx in _currentProject.IdbFiles) {
                    foreach (Instrument instrument in sfx.Instruments) {
                        List<int> indexes = new List<int>();
                        foreach (var pitchSection in instrument.PitchSections) {
                            if (pitchSection.SourceFile != null && pitchSection.SourceFile.FilePath == filePath) {
                                indexes.Add(instrument.PitchSections.IndexOf(pitchSection));
                            }
                        }
                        if (indexes.Count > 0) {
                            indexes.Reverse();
                            foreach (int index in indexes) {
                                var pitchSection = instrument.PitchSections[index];
                                instrument.PitchSections.RemoveAt(index);
                                // The section was read before RemoveAt so the event can still
                                // carry it.
                                if (_currentProject.CurrentIdbFile == sfx) {
                                    IdbFileEventArgs e = new IdbFileEventArgs();
                                    e.ChangedInstrument = instrument;
                                    e.PitchSections.Add(pitchSection);
                                    this.PitchSectionRemoved?.Invoke(this, e);
                                }
                            }
                        }
                    }

                    foreach (var percussion in sfx.Percussions) {
                        List<int> indexes = new List<int>();
                        foreach (var timbre in percussion.Timbres) {
                            if (timbre.SourceFile != null && timbre.SourceFile.FilePath == filePath) {
                                // Here the applied timbre is cleared only when it is the very
                                // timbre being removed, compared by reference.
                                if (percussion.ApplyTimbre == timbre) {
                                    percussion.ApplyTimbre = null;
                                }
                                indexes.Add(percussion.Timbres.IndexOf(timbre));
                            }
                        }
                        if (indexes.Count > 0) {
                            indexes.Reverse();
                            foreach (int index in indexes) {
                                var timbre = percussion.Timbres[index];
                                percussion.Timbres.RemoveAt(index);
                                if (_currentProject.CurrentIdbFile == sfx) {
                                    IdbFileEventArgs e = new IdbFileEventArgs();
                                    e.ChangedPercussion = percussion;
                                    e.Timbres.Add(timbre);
                                    this.TimbreRemoved?.Invoke(this, e);
                                }
                            }
                        }
                    }


                    foreach (WavFile file in sfx.SourceFiles) {
                        if (file.FilePath == filePath) {
                            // Breaks right after Remove, as the enumerator can't continue over a
                            // changed collection; a duplicate path entry in the same IDB file
                            // stays.
                            sfx.SourceFiles.Remove(file);
                            if (_currentProject.CurrentIdbFile == sfx) {
                                IdbFileEventArgs e = new IdbFileEventArgs();
                                e.WavFiles.Add(file);
                                this.WavFileRemoved?.Invoke(this, e);
                            }
                            break;
                        }
                    }
                }
                _currentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Runs the removal on a BackgroundWorker. The work, progress and completion handlers
        /// receive wavFiles as the argument. The process-begin event is raised on the main window
        /// after the worker starts, so the handlers can end that state.
        /// </summary>
        public void RemoveWavFiles(List<WavFile> wavFiles) {
            _removeWavFilesBackgroundWorker = new BackgroundWorker();
            _removeWavFilesBackgroundWorker.WorkerReportsProgress = true;
            _removeWavFilesBackgroundWorker.DoWork += this.RemoveWavFilesBackgroundWorker_DoWork;
            _removeWavFilesBackgroundWorker.ProgressChanged += this.RemoveWavFilesBackgroundWorker_ProgressChanged;
            _removeWavFilesBackgroundWorker.RunWorkerCompleted += this.RemoveWavFilesBackgroundWorker_RunWorkerCompleted;
            _removeWavFilesBackgroundWorker.RunWorkerAsync(wavFiles);
            this.RaiseProcessBeginEvent(System.Windows.Application.Current.MainWindow);
            _removeWavFilesBackgroundWorker.Dispose();
            _removeWavFilesBackgroundWorker = null;
        }

        /// <summary>
        /// Tries to open the file for reading with no sharing allowed; any IOException counts as
        /// locked. Because FileNotFoundException derives from IOException, a missing file also
        /// returns true, while other errors such as access denied propagate to the caller.
        /// </summary>
        public bool FileIsLocked(string filePath) {
            try {
                var fileInfo = new FileInfo(filePath);
                using (FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None)) {
                    fileStream.Close();
                }
            }
            catch (IOException) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Renames by copying to newPath with overwrite and then deleting oldPath. A rename that
        /// only changes letter case is ignored because the paths are compared in lower case.
        /// </summary>
        public void RenameWav(string oldPath, string newPath) {
            if (oldPath == string.Empty || newPath == string.Empty) {
                return;
            }
            if (!File.Exists(oldPath) || oldPath.ToLower() == newPath.ToLower()) {
                return;
            }

            if (_currentProject == null) {
                return;
            }

            bool isCopied = false;
            // Several IDB files may reference the same path. isCopied makes the disk copy and the
            // new watcher happen once, while each IDB file's entry is updated and announced
            // separately.
            foreach (IdbFile sfx in _currentProject.IdbFiles) {
                foreach (WavFile wav in sfx.SourceFiles) {
                    // Only the first matching entry per IDB file is renamed, because of the break
                    // below.
                    if (wav.FilePath == oldPath) {
                        this.RemoveWavFileWatcher(wav.FilePath);
                        if (!isCopied) {
                            File.Copy(oldPath, newPath, true);
                        }
                        wav.FilePath = newPath;
                        wav.Name = Path.GetFileName(newPath);
                        try {
                            // Deleting again for later IDB files is harmless since File.Delete
                            // does not throw for a file that no longer exists; any other failure
                            // leaves the old file in place and is ignored.
                            File.Delete(oldPath);
                        }
                        catch (Exception ex) {
                            string message = ex.Message;
                        }
                        if (!isCopied) {
                            this.AddWavFileWatcher(newPath);
                            isCopied = true;
                        }
                        _currentProject.IsDirty = true;

                        EditWavFileEventArgs e = new EditWavFileEventArgs() { EditWavFile = wav, FullPath = newPath, OldFullPath = oldPath };
                        this.WavFileChanged?.Invoke(this, e);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves each selected file of the current IDB file up by one position as a block. Returns
        /// false and changes nothing when none are found or any is already at the top. A file
        /// listed twice makes SortedDictionary.Add throw.
        /// </summary>
        public bool MoveUpWavFile(List<WavFile> wavFiles) {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) {
                return false;
            }

            // Keys are list positions, so iteration runs from the top of the list downward.
            SortedDictionary<int, WavFile> sortedDictionary = new SortedDictionary<int, WavFile>();
            foreach (WavFile wavFile in wavFiles) {
                int index = _currentProject.CurrentIdbFile.SourceFiles.IndexOf(wavFile);
                if (index != -1) {
                    sortedDictionary.Add(index, wavFile);
                }
            }
            if (sortedDictionary.Count <= 0) {
                return false;
            }

            bool isReorder = true;
            // All or nothing: one file at index 0 blocks the whole move.
            foreach (var wav in sortedDictionary) {
                if (wav.Key - 1 < 0) {
                    isReorder = false;
                    break;
                }
            }

            if (isReorder) {
                _currentProject.IsDirty = true;
                var wavFilesDictionary = new Dictionary<int, WavFile>();

                // Ascending order keeps adjacent selections together. For example, with indexes 2
                // and 3, 2 moves to 1 and then 3 moves to 2, which was freed by the first swap.
                // The result is the pair at 1 and 2 in its original order.
                foreach (var wav in sortedDictionary) {
                    var oldIndex = wav.Key;
                    var newIndex = wav.Key - 1;
                    _currentProject.CurrentIdbFile.SourceFiles.RemoveAt(oldIndex);
                    _currentProject.CurrentIdbFile.SourceFiles.Insert(newIndex, wav.Value);
                    // The event maps each file's new index to the file.
                    wavFilesDictionary.Add(newIndex, wav.Value);
                }

                var e = new WavFileIndexChangedEventArgs() { IndexWavFileDictionary = wavFilesDictionary };
                this.WavFileIndexChanged?.Invoke(this, e);

                wavFilesDictionary.Clear();
                wavFilesDictionary = null;
            }
            sortedDictionary.Clear();
            sortedDictionary = null;
            return isReorder;
        }

        /// <summary>
        /// Mirror of MoveUpWavFile. A block of selected files moves down by one, and the move is
        /// refused when any of them is already last.
        /// </summary>
        public bool MoveDownWavFile(List<WavFile> wavFiles) {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) {
                return false;
            }

            SortedDictionary<int, WavFile> sortedDictionary = new SortedDictionary<int, WavFile>();
            foreach (var wavFile in wavFiles) {
                int index = _currentProject.CurrentIdbFile.SourceFiles.IndexOf(wavFile);
                if (index != -1) {
                    sortedDictionary.Add(index, wavFile);
                }
            }
            if (sortedDictionary.Count <= 0) {
                return false;
            }

            bool isReorder = true;
            foreach (var wav in sortedDictionary) {
                if (wav.Key + 1 >= _currentProject.CurrentIdbFile.SourceFiles.Count) {
                    isReorder = false;
                    break;
                }
            }

            if (isReorder) {
                _currentProject.IsDirty = true;
                var oldIndexes = new List<int>();
                foreach (var wav in sortedDictionary) {
                    oldIndexes.Add(wav.Key);
                }
                // The keys are already ascending; sorting and reversing gives descending order, so
                // the lowest files move into slots already vacated. For example, in a list of five
                // with 1 and 2 selected, 2 moves to 3 and then 1 moves to 2.
                oldIndexes.Sort();
                oldIndexes.Reverse();


                var wavFilesDictionary = new Dictionary<int, WavFile>();
                foreach (var index in oldIndexes) {
                    var oldIndex = index;
                    var newIndex = index + 1;
                    _currentProject.CurrentIdbFile.SourceFiles.RemoveAt(oldIndex);
                    _currentProject.CurrentIdbFile.SourceFiles.Insert(newIndex, sortedDictionary[index]);
                    wavFilesDictionary.Add(newIndex, sortedDictionary[index]);
                }

                var e = new WavFileIndexChangedEventArgs() { IndexWavFileDictionary = wavFilesDictionary };
                this.WavFileIndexChanged?.Invoke(this, e);

                wavFilesDictionary.Clear();
                wavFilesDictionary = null;
                oldIndexes.Clear();
                oldIndexes = null;
            }
            sortedDictionary.Clear();
            sortedDictionary = null;
            return isReorder;
        }

        /// <summary>
        /// Replaces the current IDB file's SourceFiles with the given list in its order, with no
        /// check against the old contents, so files can be added or dropped this way too.
        /// </summary>
        public void ReOrderWavFiles(List<WavFile> wavFiles) {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) {
                return;
            }
            _currentProject.IsDirty = true;
            _currentProject.CurrentIdbFile.SourceFiles.Clear();
            foreach (WavFile wavFile in wavFiles) {
                _currentProject.CurrentIdbFile.SourceFiles.Add(wavFile);
            }
            var wavFilesDictionary = new Dictionary<int, WavFile>();
            // Every position is reported, not just changed ones. The dictionary is filled from the
            // last index down, and since each i is unique no key clashes.
            for (int i = wavFiles.Count - 1; i >= 0; i--) {
                var wavFile = wavFiles[i];
                wavFilesDictionary.Add(i, wavFile);
            }

            var e = new WavFileIndexChangedEventArgs() { IndexWavFileDictionary = wavFilesDictionary };
            this.WavFileIndexChanged?.Invoke(this, e);

            wavFilesDictionary.Clear();
            wavFilesDictionary = null;
        }
    }
}
