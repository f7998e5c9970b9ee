/*
 * Works on the IDB files of the current project and the WAV samples inside them. It can copy the
 * current IDB into a new file with remapped encode algorithms, convert an SF2 file, add, remove
 * and save IDB files, write .lst patch lists, reorder pitch sections, and check, name or remove
 * WAV samples. Most methods read _currentProject and its CurrentIdbFile, change them in place, set
 * IsDirty and raise an event such as IdbFileAdded or PitchSectionMoved so listeners can refresh.
 * The bulk open, add and save calls only start a background worker. The WAV checks return null for
 * an accepted file and an error Message otherwise.
 */
namespace Q_Midi.Model
{
    using Microsoft.Win32;
    using Nyquest.Audio.Idb2;
    using Nyquest.MIDIConverter;
    using Q_Midi.Converters;
    using Q_Midi.Properties;
    using Q_Midi.Service;
    using Q_Midi.Utility;
    using Q_Midi.SharedComponent.Utility;
    using Q_Midi.WCFService;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Speech.Synthesis;
    using System.Windows;

    using System.Windows.Controls;
    using System.Windows.Threading;

    public partial class QMidiProjectService
    {
        /// <summary>
        /// Builds a second IDB from the current one at newIdbFilePath. Sample and envelope files
        /// are copied into a fresh temp directory, and instruments and percussions are rebuilt with
        /// links to those copies. Each section's encode algorithm is rewritten through
        /// mappingAlgorithms, keyed by old algorithm with the new one as value. The result is
        /// saved, added to the project and announced through IdbFileAdded. The IC series that picks
        /// the algorithm branch comes from the current demo setting, while the copied IcSeries
        /// property comes from the source file.
        /// </summary>
        public void SaveEncodeMappingIdbAs(Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> mappingAlgorithms, string newIdbFilePath)
        {
            // An empty target path or the absence of a current IDB ends the call before anything
            // is copied or created.
            if (string.IsNullOrEmpty(newIdbFilePath))
                return;

            IdbFile sourceIdbFile = GetCurrentIdbFile();
            if (sourceIdbFile == null)
                return;

            IDemoSetting currentDemoSetting = GetCurrentDemoSetting();
            IcSeries icSeries = GetIcSeries(currentDemoSetting);
            GetIdbFileDirectory();

            // The new file takes over the source's format, type, IC body, series and NY5Plus
            // subpatch count; only its path and temp directory differ.
            IdbFile newIdbFile = new IdbFile();
            newIdbFile.FilePath = newIdbFilePath;
            newIdbFile.FormatVersion = sourceIdbFile.FormatVersion;
            newIdbFile.Type = sourceIdbFile.Type;
            newIdbFile.IcBody = sourceIdbFile.IcBody;
            newIdbFile.IcSeries = sourceIdbFile.IcSeries;
            newIdbFile.Ny5PlusSubpatchCount = sourceIdbFile.Ny5PlusSubpatchCount;
            // Every copied sample and envelope is placed under this directory, so it must exist
            // before the first File.Copy below.
            newIdbFile.TempDirectory = AppUtility.GetTempDirectory();
            if (!Directory.Exists(newIdbFile.TempDirectory))
                Directory.CreateDirectory(newIdbFile.TempDirectory);

            // Each source WAV is cloned and given a path under the new temp directory. A path
            // inside the source temp directory keeps its relative part, so with temp directories
            // T1 and T2, T1\a.wav becomes T2\a.wav. Any other path keeps only its file name, so
            // samples\b.wav becomes T2\b.wav.
            foreach (WavFile wavFile in sourceIdbFile.SourceFiles)
            {
                WavFile wav = wavFile.Clone();
                if (wav.FilePath.StartsWith(sourceIdbFile.TempDirectory))
                {
                    wav.FilePath = wav.FilePath.Replace(sourceIdbFile.TempDirectory, newIdbFile.TempDirectory);
                }
                else
                {
                    string fileName = Path.GetFileName(wav.FilePath);
                    wav.FilePath = Path.Combine(newIdbFile.TempDirectory, fileName);
                }
                // The listing is read again on every pass, so a file copied for an earlier entry
                // counts as present. When two entries map to the same target name, only the first
                // is copied and both clones point at that copy.
                string[] tempFiles = Directory.GetFiles(newIdbFile.TempDirectory);
                // The copy reads from the original entry's path, not from the clone. A source file
                // that no longer exists on disk is skipped, but its clone is still added with the
                // new path.
                if (File.Exists(wavFile.FilePath) && !tempFiles.Contains(wav.FilePath))
                    File.Copy(wavFile.FilePath, wav.FilePath, true);
                newIdbFile.SourceFiles.Add(wav);
            }

            // ADSR envelope files go through the same path remapping and copy rules as the WAV
            // samples above.
            foreach (AdsrEnvFile adsrFile in sourceIdbFile.EnvFiles)
            {
                AdsrEnvFile adsr = adsrFile.Clone();
                if (adsr.FilePath.StartsWith(sourceIdbFile.TempDirectory))
                {
                    adsr.FilePath = adsr.FilePath.Replace(sourceIdbFile.TempDirectory, newIdbFile.TempDirectory);
                }
                else
                {
                    string fileName = Path.GetFileName(adsr.FilePath);
                    adsr.FilePath = Path.Combine(newIdbFile.TempDirectory, fileName);
                }
                string[] tempFiles = Directory.GetFiles(newIdbFile.TempDirectory);
                if (File.Exists(adsrFile.FilePath) && !tempFiles.Contains(adsr.FilePath))
                    File.Copy(adsrFile.FilePath, adsr.FilePath, true);
                newIdbFile.EnvFiles.Add(adsr);
            }

            // The first set of EnvFile entries is copied with the same rules; these entries are
            // not relinked to any pitch section below.
            foreach (EnvFile ev1File in sourceIdbFile.Ev1Files)
            {
                EnvFile ev1 = ev1File.Clone();
                if (ev1.FilePath.StartsWith(sourceIdbFile.TempDirectory))
                {
                    ev1.FilePath = ev1.FilePath.Replace(sourceIdbFile.TempDirectory, newIdbFile.TempDirectory);
                }
                else
                {
                    string fileName = Path.GetFileName(ev1.FilePath);
                    ev1.FilePath = Path.Combine(newIdbFile.TempDirectory, fileName);
                }
                string[] tempFiles = Directory.GetFiles(newIdbFile.TempDirectory);
                if (File.Exists(ev1File.FilePath) && !tempFiles.Contains(ev1.FilePath))
                    File.Copy(ev1File.FilePath, ev1.FilePath, true);
                newIdbFile.Ev1Files.Add(ev1);
            }

            // The second set of EnvFile entries is handled exactly like the first.
            foreach (EnvFile ev2File in sourceIdbFile.Ev2Files)
            {
                EnvFile ev2 = ev2File.Clone();
                if (ev2.FilePath.StartsWith(sourceIdbFile.TempDirectory))
                {
                    ev2.FilePath = ev2.FilePath.Replace(sourceIdbFile.TempDirectory, newIdbFile.TempDirectory);
                }
                else
                {
                    string fileName = Path.GetFileName(ev2.FilePath);
                    ev2.FilePath = Path.Combine(newIdbFile.TempDirectory, fileName);
                }
                string[] tempFiles = Directory.GetFiles(newIdbFile.TempDirectory);
                if (File.Exists(ev2File.FilePath) && !tempFiles.Contains(ev2.FilePath))
                    File.Copy(ev2File.FilePath, ev2.FilePath, true);
                newIdbFile.Ev2Files.Add(ev2);
            }

            // Instruments are rebuilt rather than cloned whole, so the new file holds its own
            // instrument objects that carry only name, number and cloned pitch sections.
            foreach (Instrument instrument in sourceIdbFile.Instruments)
            {
                Instrument editInstrument = new Instrument();
                editInstrument.Name = instrument.Name;
                editInstrument.Number = instrument.Number;
                foreach (PitchSection pitchSection in instrument.PitchSections)
                {
                    PitchSection pitch = pitchSection.Clone();
                    // The cloned section still refers to the source file's WavFile, so it is
                    // relinked by file name to the first matching copy in the new file. Without a
                    // match the old reference stays.
                    if (pitch.SourceFile != null)
                    {
                        string fileName = Path.GetFileName(pitch.SourceFile.FilePath);
                        foreach (WavFile wav in newIdbFile.SourceFiles)
                        {
                            if (Path.GetFileName(wav.FilePath) == fileName)
                            {
                                pitch.SourceFile = wav;
                                break;
                            }
                        }
                    }
                    // The envelope reference is relinked the same way, by file name against the
                    // copied ADSR files.
                    if (pitch.EnvFile != null)
                    {
                        string fileName = Path.GetFileName(pitch.EnvFile.FilePath);
                        foreach (AdsrEnvFile adsr in newIdbFile.EnvFiles)
                        {
                            if (Path.GetFileName(adsr.FilePath) == fileName)
                            {
                                pitch.EnvFile = adsr;
                                break;
                            }
                        }
                    }
                    // The section is added before its algorithm is rewritten, but it is the same
                    // object, so the changes in the switch still reach the stored section.
                    editInstrument.PitchSections.Add(pitch);

                    switch (icSeries)
                    {
                        // NY5Plus ignores mappingAlgorithms: every section is set to an ADPCM5
                        // head and a PCM tail, and a missing algorithm object is created first.
                        case IcSeries.NY5Plus:
                            if (pitch.Ny5PlusEncodeAlgorithm == null)
                                pitch.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                            pitch.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                            pitch.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                            break;

                        // A missing algorithm object is created first and then matched with its
                        // default values. The first mapping key whose Head and Tail both equal the
                        // section's replaces them with the value's Head and Tail. For example, a
                        // section with A/B and an entry A/B → C/D ends as C/D. With no matching
                        // key it stays A/B.
                        case IcSeries.NY6:
                            if (pitch.Ny6EncodeAlgorithm == null)
                                pitch.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                            foreach (KeyValuePair<IEncodeAlgorithm, IEncodeAlgorithm> pair in mappingAlgorithms)
                            {
                                // Keys and values are cast to the series' concrete algorithm type,
                                // so the mapping must hold entries of that type for this series.
                                Ny6EncodeAlgorithm nyA = (Ny6EncodeAlgorithm)pair.Key;
                                Ny6EncodeAlgorithm nyB = (Ny6EncodeAlgorithm)pair.Value;
                                if (nyA.Head == pitch.Ny6EncodeAlgorithm.Head && nyA.Tail == pitch.Ny6EncodeAlgorithm.Tail)
                                {
                                    pitch.Ny6EncodeAlgorithm.Head = nyB.Head;
                                    pitch.Ny6EncodeAlgorithm.Tail = nyB.Tail;
                                    break;
                                }
                            }
                            break;

                        // NY7 follows the same first-match lookup as NY6, with its own algorithm
                        // type.
                        case IcSeries.NY7:
                            if (pitch.Ny7EncodeAlgorithm == null)
                                pitch.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                            foreach (KeyValuePair<IEncodeAlgorithm, IEncodeAlgorithm> pair in mappingAlgorithms)
                            {
                                Ny7EncodeAlgorithm nyA = (Ny7EncodeAlgorithm)pair.Key;
                                Ny7EncodeAlgorithm nyB = (Ny7EncodeAlgorithm)pair.Value;
                                if (nyA.Head == pitch.Ny7EncodeAlgorithm.Head && nyA.Tail == pitch.Ny7EncodeAlgorithm.Tail)
                                {
                                    pitch.Ny7EncodeAlgorithm.Head = nyB.Head;
                                    pitch.Ny7EncodeAlgorithm.Tail = nyB.Tail;
                                    break;
                                }
                            }
                            break;

                        // NX1 sections use the Nxp algorithm and the same first-match lookup.
                        case IcSeries.NX1:
                            if (pitch.NxpEncodeAlgorithm == null)
                                pitch.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                            foreach (KeyValuePair<IEncodeAlgorithm, IEncodeAlgorithm> pair in mappingAlgorithms)
                            {
                                NxpEncodeAlgorithm nyA = (NxpEncodeAlgorithm)pair.Key;
                                NxpEncodeAlgorithm nyB = (NxpEncodeAlgorithm)pair.Value;
                                if (nyA.Head == pitch.NxpEncodeAlgorithm.Head && nyA.Tail == pitch.NxpEncodeAlgorithm.Tail)
                                {
                                    pitch.NxpEncodeAlgorithm.Head = nyB.Head;
                                    pitch.NxpEncodeAlgorithm.Tail = nyB.Tail;
                                    break;
                                }
                            }
                            break;

                        // Any other series copies the sections with their algorithms unchanged.
                        default:
                            break;
                    }
                }

                newIdbFile.Instruments.Add(editInstrument);
            }

            // Percussions are rebuilt like instruments. Each timbre is cloned and relinked to a
            // copied WAV by file name; timbres get no envelope relinking.
            foreach (Percussion percussion in sourceIdbFile.Percussions)
            {
                Percussion editPercussion = new Percussion();
                editPercussion.Name = percussion.Name;
                editPercussion.Number = percussion.Number;
                foreach (Timbre timbre in percussion.Timbres)
                {
                    Timbre timbreItem = timbre.Clone();
                    if (timbreItem.SourceFile != null)
                    {
                        string fileName = Path.GetFileName(timbreItem.SourceFile.FilePath);
                        foreach (WavFile wav in newIdbFile.SourceFiles)
                        {
                            if (Path.GetFileName(wav.FilePath) == fileName)
                            {
                                timbreItem.SourceFile = wav;
                                break;
                            }
                        }
                    }
                    editPercussion.Timbres.Add(timbreItem);
                    // The algorithm rules match the instrument branch: NY5Plus is forced to
                    // ADPCM5/PCM, and the other series use the first mapping entry that matches
                    // both Head and Tail.
                    switch (icSeries)
                    {
                        case IcSeries.NY5Plus:
                            if (timbreItem.Ny5PlusEncodeAlgorithm == null)
                                timbreItem.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                            timbreItem.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                            timbreItem.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                            break;

                        case IcSeries.NY6:
                            if (timbreItem.Ny6EncodeAlgorithm == null)
                                timbreItem.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                            foreach (KeyValuePair<IEncodeAlgorithm, IEncodeAlgorithm> pair in mappingAlgorithms)
                            {
                                Ny6EncodeAlgorithm nyA = (Ny6EncodeAlgorithm)pair.Key;
                                Ny6EncodeAlgorithm nyB = (Ny6EncodeAlgorithm)pair.Value;
                                if (nyA.Head == timbreItem.Ny6EncodeAlgorithm.Head && nyA.Tail == timbreItem.Ny6EncodeAlgorithm.Tail)
                                {
                                    timbreItem.Ny6EncodeAlgorithm.Head = nyB.Head;
                                    timbreItem.Ny6EncodeAlgorithm.Tail = nyB.Tail;
                                    break;
                                }
                            }
                            break;

                        case IcSeries.NY7:
                            if (timbreItem.Ny7EncodeAlgorithm == null)
                                timbreItem.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                            foreach (KeyValuePair<IEncodeAlgorithm, IEncodeAlgorithm> pair in mappingAlgorithms)
                            {
                                Ny7EncodeAlgorithm nyA = (Ny7EncodeAlgorithm)pair.Key;
                                Ny7EncodeAlgorithm nyB = (Ny7EncodeAlgorithm)pair.Value;
                                if (nyA.Head == timbreItem.Ny7EncodeAlgorithm.Head && nyA.Tail == timbreItem.Ny7EncodeAlgorithm.Tail)
                                {
                                    timbreItem.Ny7EncodeAlgorithm.Head = nyB.Head;
                                    timbreItem.Ny7EncodeAlgorithm.Tail = nyB.Tail;
                                    break;
                                }
                            }
                            break;

                        case IcSeries.NX1:
                            if (timbreItem.NxpEncodeAlgorithm == null)
                                timbreItem.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                            foreach (KeyValuePair<IEncodeAlgorithm, IEncodeAlgorithm> pair in mappingAlgorithms)
                            {
                                NxpEncodeAlgorithm nyA = (NxpEncodeAlgorithm)pair.Key;
                                NxpEncodeAlgorithm nyB = (NxpEncodeAlgorithm)pair.Value;
                                if (nyA.Head == timbreItem.NxpEncodeAlgorithm.Head && nyA.Tail == timbreItem.NxpEncodeAlgorithm.Tail)
                                {
                                    timbreItem.NxpEncodeAlgorithm.Head = nyB.Head;
                                    timbreItem.NxpEncodeAlgorithm.Tail = nyB.Tail;
                                    break;
                                }
                            }
                            break;
                    }

                    // Set after every added timbre, so once the loop ends, ApplyTimbre is the last
                    // timbre of the percussion.
                    if (editPercussion.Timbres.Count > 0)
                        editPercussion.ApplyTimbre = editPercussion.Timbres[editPercussion.Timbres.Count - 1];
                }

                newIdbFile.Percussions.Add(editPercussion);
            }

            // Writing happens only after all lists are filled, and the file is added to the
            // project and announced only after that write.
            SaveNewIdbFile(newIdbFile, newIdbFile.FilePath);

            _currentProject.IdbFiles.Add(newIdbFile);
            IdbFileEventArgs addIdbArgs = new IdbFileEventArgs();
            addIdbArgs.IdbFiles = new List<IdbFile> { newIdbFile };
            this.IdbFileAdded?.Invoke(this, addIdbArgs);
        }

        /// <summary>
        /// Only paths ending in .sf2, compared without case, are handled, and anything else returns
        /// null. The SF2 is converted into the Instrument DataBase folder beside the project file
        /// under the same base name with .idb3, so Piano.SF2 becomes Instrument
        /// DataBase\Piano.idb3. That file is then opened and returned.
        /// </summary>
        public IdbFile AddIdbFile(string filePath)
        {
            IdbFile newIdbFile = null;
            string fileName = filePath.ToLower();
            if (fileName.EndsWith(".sf2"))
            {
                SF2ToIDB2Converter converter = new SF2ToIDB2Converter(filePath);
                string idbFileName = Path.GetFileNameWithoutExtension(filePath) + ".idb3";
                string idbFilePath = Path.Combine(Path.Combine(Path.GetDirectoryName(_currentProject.FilePath), "Instrument DataBase"), idbFileName);
                converter.ConvertToIdb2(idbFilePath);
                newIdbFile = OpenNewIdbFile(idbFilePath);
            }
            return newIdbFile;
        }

        /// <summary>
        /// Registers an IDB object already in memory. Null is ignored, and a file whose FilePath
        /// exactly equals one in the project is not added twice. Otherwise it is appended,
        /// IdbFileAdded is raised with it, and the project is marked dirty.
        /// </summary>
        public void AddNewIdb(IdbFile idbFile)
        {
            if (idbFile != null)
            {
                bool isExist = false;
                foreach (IdbFile file in _currentProject.IdbFiles)
                {
                    if (file.FilePath == idbFile.FilePath)
                    {
                        isExist = true;
                        break;
                    }
                }
                if (isExist)
                    return;

                _currentProject.IdbFiles.Add(idbFile);

                IdbFileEventArgs args = new IdbFileEventArgs();
                args.IdbFiles.Add(idbFile);
                this.IdbFileAdded?.Invoke(this, args);

                _currentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Opening runs on the background worker with the path array as its argument. The
        /// process-begin event is raised on the main window right after the work is queued.
        /// </summary>
        private void OpenNewIdbFiles(string[] idbFiles)
        {
            _newIdbFileBackgroundWorker.RunWorkerAsync(idbFiles);
            RaiseProcessBeginEvent(App.Current.MainWindow);
        }

        /// <summary>
        /// The returned args is the same instance handed to the worker, so the caller holds a
        /// reference to whatever the worker writes into it.
        /// </summary>
        public IdbFileEventArgs AddOldNewIdbFiles(string[] idbFiles)
        {
            IdbFileEventArgs args = new IdbFileEventArgs();
            args.IdbFilePathes = idbFiles.ToList();
            _addIdbFilesBackgroundWorker.RunWorkerAsync(args);
            RaiseProcessBeginEvent(App.Current.MainWindow);
            return args;
        }

        /// <summary>
        /// Removing the current IDB first clears CurrentIdbFile and the _sourceWavFiles list and
        /// raises CurrentIdbChanged with empty args. That happens even when the file is not in the
        /// project's list. Removal from the list, IdbFileRemoved and IsDirty follow only when the
        /// list contains it.
        /// </summary>
        public void RemoveIdb(IdbFile idbFile)
        {
            if (_currentProject != null)
            {
                if (_currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile == idbFile)
                {
                    _currentProject.CurrentIdbFile = null;
                    _sourceWavFiles.Clear();

                    IdbFileEventArgs emptyArgs = new IdbFileEventArgs();
                    this.CurrentIdbChanged?.Invoke(this, emptyArgs);
                }

                if (_currentProject.IdbFiles.Contains(idbFile))
                {
                    _currentProject.IdbFiles.Remove(idbFile);
                    IdbFileEventArgs args = new IdbFileEventArgs();
                    args.IdbFiles.Add(idbFile);
                    this.IdbFileRemoved?.Invoke(this, args);
                    _currentProject.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Saving is also queued on a background worker. The returned args object carries the
        /// target path and file and is the one the worker receives.
        /// </summary>
        public SaveIdbFileEventArgs SaveNewIdbFileAs(string filePath, IdbFile idbFile)
        {
            SaveIdbFileEventArgs args = new SaveIdbFileEventArgs();
            args.FilePath = filePath;
            args.IdbFile = idbFile;
            _saveIdbFileBackgroundWorker.RunWorkerAsync(args);
            RaiseProcessBeginEvent(App.Current.MainWindow);
            return args;
        }

        /// <summary>
        /// Writes one patch list per IDB in the project, next to it and named after it; for
        /// example, Drums.idb3 gives Drums.lst in the same folder.
        /// </summary>
        public void ConvertAllIdbPatchList()
        {
            if (_currentProject != null && _currentProject.IdbFiles.Count > 0)
            {
                foreach (IdbFile idbFile in _currentProject.IdbFiles)
                {
                    string folderPath = Path.GetDirectoryName(idbFile.FilePath);
                    string lstName = Path.GetFileNameWithoutExtension(idbFile.FilePath) + ".lst";
                    string lstPath = Path.Combine(folderPath, lstName);
                    ConvertIdbPatchList(idbFile, lstPath);
                }
            }
        }

        /// <summary>
        /// Same naming rule as above, applied only to the current IDB.
        /// </summary>
        public void ConvertCurrentIdbPatchList()
        {
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                string folderPath = Path.GetDirectoryName(_currentProject.CurrentIdbFile.FilePath);
                string lstName = Path.GetFileNameWithoutExtension(_currentProject.CurrentIdbFile.FilePath) + ".lst";
                string lstPath = Path.Combine(folderPath, lstName);
                ConvertIdbPatchList(_currentProject.CurrentIdbFile, lstPath);
            }
        }

        /// <summary>
        /// Moves each selected section up one place. Source and target indices are all taken from
        /// the list before any move. With sections at 2 and 3, the pairs are (2,1) and (3,2), so
        /// both rise together and keep their order. A section already at index 0, or one not found
        /// (index -1), adds no pair. IsDirty is set once the arguments pass the checks, even if
        /// nothing moves.
        /// </summary>
        public void MoveUpPitchSections(Instrument instrument, List<PitchSection> pitchSections)
        {
            if (instrument == null || pitchSections == null || pitchSections.Count <= 0)
                return;

            if (_currentProject == null)
                return;

            _currentProject.IsDirty = true;

            List<IndexPair> indexPairs = new List<IndexPair>();
            foreach (PitchSection item in pitchSections)
            {
                int index = instrument.PitchSections.IndexOf(item);
                if (index - 1 >= 0)
                    indexPairs.Add(new IndexPair(index, index - 1));
            }
            foreach (IndexPair indexPair in indexPairs)
            {
                instrument.PitchSections.Move(indexPair.Start, indexPair.End);
            }

            EditInstrumentEventArgs args = new EditInstrumentEventArgs();
            args.EditInstrument = instrument;
            args.PitchSections = pitchSections;
            this.PitchSectionMoved?.Invoke(this, args);

            indexPairs.Clear();
            indexPairs = null;
        }

        /// <summary>
        /// Moves each selected section down one place, walking the selection from its end so the
        /// lower item moves first. With sections at 2 and 3 in a list of five, the pairs are (3,4)
        /// and then (2,3). A section already last adds no pair.
        /// </summary>
        public void MoveDownPitchSections(Instrument instrument, List<PitchSection> pitchSections)
        {
            if (instrument == null || pitchSections == null || pitchSections.Count <= 0)
                return;

            if (_currentProject == null)
                return;

            _currentProject.IsDirty = true;
            List<IndexPair> indexPairs = new List<IndexPair>();
            for (int i = pitchSections.Count - 1; i >= 0; i--)
            {
                PitchSection item = pitchSections[i];
                int index = instrument.PitchSections.IndexOf(item);
                if (index + 1 < instrument.PitchSections.Count)
                    indexPairs.Add(new IndexPair(index, index + 1));
            }
            foreach (IndexPair indexPair in indexPairs)
            {
                instrument.PitchSections.Move(indexPair.Start, indexPair.End);
            }

            EditInstrumentEventArgs args = new EditInstrumentEventArgs();
            args.EditInstrument = instrument;
            args.PitchSections = pitchSections;
            this.PitchSectionMoved?.Invoke(this, args);

            indexPairs.Clear();
            indexPairs = null;
        }

        /// <summary>
        /// Returns the current IDB's WavFile whose path equals filePath exactly, with case counted,
        /// or null when nothing matches or there is no current IDB.
        /// </summary>
        public WavFile GetWavFile(string filePath)
        {
            WavFile wav = null;
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                foreach (WavFile item in _currentProject.CurrentIdbFile.SourceFiles)
                {
                    if (item.FilePath == filePath)
                    {
                        wav = item;
                        break;
                    }
                }
            }

            return wav;
        }

        /// <summary>
        /// Unlike GetWavFile, the full path is compared without case, and only the current IDB's
        /// source files are searched.
        /// </summary>
        public bool WavExisted(string filePath)
        {
            bool existed = false;
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                string tempPath = filePath.ToLower();
                foreach (WavFile wav in _currentProject.CurrentIdbFile.SourceFiles)
                {
                    if (wav.FilePath.ToLower() == tempPath)
                    {
                        existed = true;
                        break;
                    }
                }
            }

            return existed;
        }

        /// <summary>
        /// Returns null when the WAV can be used, otherwise an error Message. Checks run in order
        /// (sample rate, mono, 16 bits, loop range) and the first failure wins. The rate must lie
        /// in 4000–44100 Hz, or 4000–62500 Hz for NY5Plus, which gets message 1046 instead of 1018.
        /// Any exception becomes an error message carrying its text.
        /// </summary>
        public Message IsSupportWav(string filePath, IcSeries icSeries = IcSeries.NY7, bool checkBasePitch = false)
        {
            Message msg = null;
            try
            {
                string errMsg = string.Empty;
                WavFile wav = OpenWavFile(filePath, out errMsg);
                if (wav == null)
                {
                    msg = new Message() { Type = MessageType.Error, Description = errMsg };
                }
                else
                {
                    if (wav.SampleRate < 4000 || wav.SampleRate > (icSeries == IcSeries.NY5Plus ? 62500 : 44100))
                    {
                        if (icSeries != IcSeries.NY5Plus)
                            msg = MessageService.GetMessage(1018, MessageType.Error, new string[] { Path.GetFileName(wav.FilePath) });
                        else if (wav.SampleRate < 4000 || wav.SampleRate > 62500)
                            msg = MessageService.GetMessage(1046, MessageType.Error, new string[] { Path.GetFileName(wav.FilePath) });
                    }
                    else if (wav.Channels > 1)
                    {
                        msg = MessageService.GetMessage(1019, MessageType.Error, new string[] { Path.GetFileName(wav.FilePath) });
                    }
                    else if (wav.BitsPerSample != 16)
                    {
                        msg = MessageService.GetMessage(1020, MessageType.Error, new string[] { Path.GetFileName(wav.FilePath) });
                    }
                    else if (wav.LoopRange != null)
                    {
                        // Start and end are put in order first, so a reversed loop is accepted.
                        // Both ends must index an existing sample. With 400 samples, Start 500 and
                        // End 100 give start 100 and end 500, and 500 ≥ 400 fails.
                        bool isInvalidLoopRange = true;
                        long start = Math.Min(wav.LoopRange.Start, wav.LoopRange.End);
                        long end = Math.Max(wav.LoopRange.Start, wav.LoopRange.End);
                        if (0 <= start && start < wav.Samples.Count && 0 <= end && end < wav.Samples.Count)
                            isInvalidLoopRange = false;

                        if (isInvalidLoopRange)
                            msg = MessageService.GetMessage(1021, MessageType.Error, new string[] { Path.GetFileName(wav.FilePath) });
                    }

                    // The base pitch check runs only when nothing above failed and the caller
                    // asked for it. It is skipped when the demo setting gives no supported list.
                    if (msg == null && checkBasePitch)
                    {
                        IDemoSetting demoSetting = GetCurrentDemoSetting();
                        List<int> supportBasePitchList = GetSupportBasePitch(demoSetting);
                        if (supportBasePitchList != null && !supportBasePitchList.Contains(wav.BasePitch))
                        {
                            string basePitchMessages = string.Empty;
                            bool isLimit = true;
                            // Only an NY5Plus Lite setting lists every allowed pitch; any other
                            // setting reports the lowest and highest supported pitch as a range.
                            Ny5PlusDemoSetting ny5PlusDemoSetting = demoSetting as Ny5PlusDemoSetting;
                            if (ny5PlusDemoSetting != null)
                            {
                                if (ny5PlusDemoSetting.Type == ProjectType.Lite)
                                    isLimit = false;
                            }
                            if (isLimit)
                            {
                                string minBasePitch = PitchTable.GetPitchStringByIntFromExtendPitchTable(supportBasePitchList.Min());
                                string maxBasePitch = PitchTable.GetPitchStringByIntFromExtendPitchTable(supportBasePitchList.Max());
                                msg = MessageService.GetMessage(2015, MessageType.Error, new string[] { minBasePitch, maxBasePitch });
                            }
                            else
                            {
                                // Pitches are joined as a readable list: with three pitches X, Y
                                // and Z, the text is "X, Y or Z"; with one it is just that pitch.
                                foreach (int pitch in supportBasePitchList)
                                {
                                    string basePitch = PitchTable.GetPitchStringByIntFromExtendPitchTable(pitch);
                                    basePitchMessages += basePitch;
                                    if (supportBasePitchList.IndexOf(pitch) < supportBasePitchList.Count - 2)
                                        basePitchMessages += ", ";
                                    else if (supportBasePitchList.IndexOf(pitch) == supportBasePitchList.Count - 2)
                                        basePitchMessages += " or ";
                                }
                                msg = MessageService.GetMessage(1049, MessageType.Error, new string[] { basePitchMessages });
                            }
                        }
                    }
                }

                wav = null;
            }
            catch (Exception ex)
            {
                msg = new Message();
                msg.Type = MessageType.Error;
                msg.Description = ex.Message;
            }
            return msg;
        }

        /// <summary>
        /// The NY8L check allows sample rates above 0 and up to 30000 Hz, or up to 16000 Hz with
        /// the Osc_4000000 oscillator, and rejects more than 16 bits per sample. Message 1033
        /// carries the limit itself; for example, "16000".
        /// </summary>
        public Message IsNy8LSupportWav(string filePath, Ny8LOscillator osc)
        {
            Message msg = null;
            try
            {
                string errMsg = string.Empty;
                WavFile wav = OpenWavFile(filePath, out errMsg);
                if (wav == null)
                {
                    msg = new Message() { Type = MessageType.Error, Description = errMsg };
                }
                else
                {
                    double maxSampleRate = 30000d;
                    if (osc == Ny8LOscillator.Osc_4000000)
                        maxSampleRate = 16000d;

                    if (wav.SampleRate <= 0 || wav.SampleRate > maxSampleRate)
                        msg = MessageService.GetMessage(1033, MessageType.Error, new string[] { maxSampleRate.ToString() });
                    else if (wav.BitsPerSample > 16)
                        msg = MessageService.GetMessage(1020, MessageType.Error, new string[] { Path.GetFileName(wav.FilePath) });
                }

                wav = null;
            }
            catch (Exception ex)
            {
                msg = new Message();
                msg.Type = MessageType.Error;
                msg.Description = ex.Message;
            }
            return msg;
        }

        /// <summary>
        /// Compares only file names, without case, against _sourceWavFiles. That list is emptied
        /// when the current IDB is removed, so then nothing counts as a duplicate.
        /// </summary>
        public bool DuplicateWavFileName(string fileName)
        {
            bool isDuplicate = false;
            string tempName = fileName.ToLower();
            foreach (WavFile wav in _sourceWavFiles)
            {
                string oldName = Path.GetFileName(wav.FilePath);
                if (tempName == oldName.ToLower())
                {
                    isDuplicate = true;
                    break;
                }
            }
            return isDuplicate;
        }

        /// <summary>
        /// Returns the name unchanged when no current IDB sample has it (case ignored). Otherwise a
        /// counter is appended before .wav until the name is free: if Drum.wav and Drum_1.wav both
        /// exist, the result is Drum_2.wav. A name without .wav still gets the suffix, so kick
        /// becomes kick_1.wav.
        /// </summary>
        public string GetValidWavFileName(string fileName)
        {
            string newName = fileName;
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                bool isExisted = false;
                string tempPath = newName.ToLower();
                foreach (WavFile item in _currentProject.CurrentIdbFile.SourceFiles)
                {
                    if (Path.GetFileName(item.FilePath).ToLower() == tempPath)
                    {
                        isExisted = true;
                        break;
                    }
                }

                if (isExisted)
                {
                    string name = newName.ToLower().EndsWith(".wav") ? newName.Substring(0, newName.Length - 4) : newName;
                    int num = 1;
                    string temp = name + "_" + num.ToString() + ".wav";
                    tempPath = temp.ToLower();

                    // Each pass rescans all source files; a hit raises the counter and forces
                    // another pass, and a pass with no hit ends the loop with temp as the free
                    // name.
                    while (isExisted)
                    {
                        isExisted = false;
                        foreach (WavFile item in _currentProject.CurrentIdbFile.SourceFiles)
                        {
                            if (Path.GetFileName(item.FilePath).ToLower() == tempPath)
                            {
                                isExisted = true;
                                num++;
                                temp = name + "_" + num.ToString() + ".wav";
                                tempPath = temp.ToLower();
                                break;
                            }
                        }
                        if (!isExisted)
                            break;
                    }

                    newName = temp;
                }
            }

            return newName;
        }

        /// <summary>
        /// A sample counts as used when a pitch section of the current IDB refers to a WavFile with
        /// the same Name. For percussions, only the ApplyTimbre's sample is checked, not every
        /// timbre. Matching is by Name, not by path.
        /// </summary>
        public bool WavIsUsed(WavFile wavFile)
        {
            bool isUsed = false;
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                {
                    foreach (PitchSection pitchSection in instrument.PitchSections)
                    {
                        if (pitchSection.SourceFile != null && pitchSection.SourceFile.Name == wavFile.Name)
                        {
                            isUsed = true;
                            break;
                        }
                    }
                }

                foreach (Percussion percussion in _currentProject.CurrentIdbFile.Percussions)
                {
                    if (percussion.ApplyTimbre != null && percussion.ApplyTimbre.SourceFile != null && percussion.ApplyTimbre.SourceFile.Name == wavFile.Name)
                    {
                        isUsed = true;
                        break;
                    }
                }
            }

            return isUsed;
        }

        /// <summary>
        /// Reports true when the file is gone, cannot be opened or opens as null. Otherwise it is
        /// compared with every project sample of the same exact path, stopping at the first
        /// comparison that reports a change. A path no IDB holds gives false.
        /// </summary>
        public bool WavFileIsChanged(string filePath)
        {
            bool isChanged = false;
            if (!File.Exists(filePath))
            {
                isChanged = true;
            }
            else
            {
                WavFile compareWav = null;
                try
                {
                    compareWav = OpenWavFile(filePath);
                }
                catch (Exception)
                {
                    return true;
                }

                if (compareWav == null)
                    return true;

                foreach (IdbFile idb in _currentProject.IdbFiles)
                {
                    foreach (WavFile wav in idb.SourceFiles)
                    {
                        if (wav.FilePath == filePath)
                        {
                            isChanged = CompareWavFileContent(wav, compareWav);
                            if (isChanged)
                                break;
                        }
                    }

                    if (isChanged)
                        break;
                }
                compareWav = null;
            }
            return isChanged;
        }

        /// <summary>
        /// Removes every use of the sample at wavPath from all project IDBs: matching pitch
        /// sections and timbres, a matching ApplyTimbre, and the WavFile itself. Removal events are
        /// raised only for the current IDB. The file watcher for the path is removed even when
        /// there is no project.
        /// </summary>
        public void RemoveWavInAllIdb(string wavPath)
        {
            if (_currentProject != null)
            {
                foreach (IdbFile idb in _currentProject.IdbFiles)
                {
                    foreach (Instrument instrument in idb.Instruments)
                    {
                        // Indices are collected during the scan and removed afterwards in reverse,
                        // so earlier indices stay valid: matches at 1 and 3 are removed as 3, then
                        // 1. The removal event fires during the scan, before the section leaves
                        // the list.
                        List<int> indexList = new List<int>();
                        foreach (PitchSection pitch in instrument.PitchSections)
                        {
                            if (pitch.SourceFile != null && pitch.SourceFile.FilePath == wavPath)
                            {
                                indexList.Add(instrument.PitchSections.IndexOf(pitch));
                                if (_currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile == idb)
                                {
                                    IdbFileEventArgs args = new IdbFileEventArgs();
                                    args.ChangedInstrument = instrument;
                                    args.PitchSections.Add(pitch);
                                    this.PitchSectionRemoved?.Invoke(this, args);
                                }
                            }
                        }
                        if (indexList.Count > 0)
                        {
                            indexList.Reverse();
                            foreach (int index in indexList)
                            {
                                instrument.PitchSections.RemoveAt(index);
                            }
                        }
                    }

                    foreach (Percussion percussion in idb.Percussions)
                    {
                        List<int> indexList = new List<int>();
                        foreach (Timbre timbre in percussion.Timbres)
                        {
                            if (timbre.SourceFile != null && timbre.SourceFile.FilePath == wavPath)
                            {
                                indexList.Add(percussion.Timbres.IndexOf(timbre));
                                if (_currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile == idb)
                                {
                                    IdbFileEventArgs args = new IdbFileEventArgs();
                                    args.ChangedPercussion = percussion;
                                    args.Timbres.Add(timbre);
                                    this.TimbreRemoved?.Invoke(this, args);
                                }
                            }
                        }
                        if (indexList.Count > 0)
                        {
                            indexList.Reverse();
                            foreach (int index in indexList)
                            {
                                percussion.Timbres.RemoveAt(index);
                            }
                        }

                        // ApplyTimbre is checked apart from the timbre list, because it is cleared
                        // only when its own sample path matches.
                        if (percussion.ApplyTimbre != null && percussion.ApplyTimbre.SourceFile != null && percussion.ApplyTimbre.SourceFile.FilePath == wavPath)
                            percussion.ApplyTimbre = null;
                    }

                    // At most one entry per IDB is removed, and the loop stops right after the
                    // removal, so enumeration does not continue over the changed collection.
                    // IsDirty is set only when an entry was removed.
                    foreach (WavFile wav in idb.SourceFiles)
                    {
                        if (wav.FilePath == wavPath)
                        {
                            idb.SourceFiles.Remove(wav);
                            if (_currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile == idb)
                            {
                                IdbFileEventArgs args = new IdbFileEventArgs();
                                args.WavFiles.Add(wav);
                                this.WavFileRemoved?.Invoke(this, args);
                            }
                            _currentProject.IsDirty = true;
                            break;
                        }
                    }
                }
            }

            RemoveWavFileWatcher(wavPath);
        }
    }
}
