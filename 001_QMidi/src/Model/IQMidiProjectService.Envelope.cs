/*
 * Extends the project service with edits to three envelope lists: the project-level EnvFiles, the
 * current Idb file's Ev2Files, and the Idb file's EnvFiles of AdsrEnvFile entries. It also handles
 * the project's instrument wave files. Each mutating method first checks that a project, and where
 * needed a current Idb file, is loaded. It then changes the list, sets IsDirty and raises one
 * event describing the change so listeners can follow. File watchers are removed before a listed
 * file is replaced, renamed or rewritten, and added back for the resulting path afterwards.
 * Readers turn XML amplitude-curve files, .env files and ADSR envelope files into EnvFile node
 * lists; read errors are caught, and a missing file gives null rather than an exception.
 */
using Nyquest.Audio.Idb2;
using Q_Midi.SharedComponent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Serialization;
using AdsrEnvFile = Q_Midi.AdsrEnvFile;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Moves each given file one place later in the current Idb's Ev2Files and returns true
        /// only when the move was made. Files not found in the list are ignored. If none is found,
        /// or any found file already sits at the last index, nothing changes and false is returned.
        /// Passing the same file twice makes the second SortedDictionary.Add throw, because its
        /// index key is already present.
        /// </summary>
        public bool MoveDownEv2File(List<EnvFile> ev2Files)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return false;

            // Keyed by current index, so the selected files are held in ascending list order
            // whatever order the caller passed them in.
            SortedDictionary<int, EnvFile> sortedEnvFileDic = new SortedDictionary<int, EnvFile>();

            foreach (EnvFile envFile in ev2Files)
            {
                int index = _currentProject.CurrentIdbFile.Ev2Files.IndexOf(envFile);
                if (index != -1)
                    sortedEnvFileDic.Add(index, envFile);
            }

            if (sortedEnvFileDic.Count <= 0)
                return false;

            // The move is all-or-nothing: one selected file at the end of the list blocks every
            // other move, so the relative order of the selection is always preserved.
            bool FindLast = true;
            foreach (var ege in sortedEnvFileDic)
            {
                if (ege.Key + 1 >= _currentProject.CurrentIdbFile.Ev2Files.Count)
                {
                    FindLast = false;
                    break;
                }
            }

            if (FindLast)
            {
                _currentProject.IsDirty = true;
                List<int> sortKeys = new List<int>();
                foreach (var sortedKey in sortedEnvFileDic)
                    sortKeys.Add(sortedKey.Key);

                // Indexes are handled from highest to lowest. With files at 2 and 3, ascending
                // order would move 2 to 3 and then remove index 3, which now holds that same file.
                // Descending order moves 3 to 4 first, then 2 to 3.
                sortKeys.Sort();
                sortKeys.Reverse();
                var dicChangedSortedEnvFileDic = new Dictionary<int, EnvFile>();
                foreach (var sortKey in sortKeys)
                {
                    int oldIndex = sortKey;
                    int newIndex = sortKey + 1;
                    // Removing at oldIndex and inserting at oldIndex + 1 swaps the file with its
                    // later neighbour; the list count is unchanged afterwards.
                    _currentProject.CurrentIdbFile.Ev2Files.RemoveAt(oldIndex);
                    _currentProject.CurrentIdbFile.Ev2Files.Insert(newIndex, sortedEnvFileDic[sortKey]);
                    // The event payload maps each moved file to its new index; keys are added in
                    // descending order.
                    dicChangedSortedEnvFileDic.Add(newIndex, sortedEnvFileDic[sortKey]);
                }

                var envFileEventArgs = new EnvFileEventArgs()
                {
                    IndexEnvFileDictionary = dicChangedSortedEnvFileDic
                };
                Ev2FileIndexChanged?.Invoke(this, envFileEventArgs);
                dicChangedSortedEnvFileDic.Clear();
                dicChangedSortedEnvFileDic = null;
                sortKeys.Clear();
                sortKeys = null;
            }

            sortedEnvFileDic.Clear();
            sortedEnvFileDic = null;

            return FindLast;
        }

        /// <summary>
        /// Makes the given list the whole content of the current Idb's Ev2Files, so any file left
        /// out of ev2Files is dropped. It then reports every file at its new index through
        /// Ev2FileIndexChanged. IsDirty is set even when the order is unchanged.
        /// </summary>
        public void ReOrderEv2Files(List<EnvFile> ev2Files)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;

            _currentProject.IsDirty = true;

            _currentProject.CurrentIdbFile.Ev2Files.Clear();

            foreach (EnvFile ev2File in ev2Files)
            {
                _currentProject.CurrentIdbFile.Ev2Files.Add(ev2File);
            }

            var dicChangedSortedEnvFileDic = new Dictionary<int, EnvFile>();

            // Every position is reported, not just the ones that changed. Entries are added from
            // last to first, matching the descending order MoveDownEv2File reports in.
            for (int i = ev2Files.Count - 1; i >= 0; i--)
            {
                var envFile = ev2Files[i];
                dicChangedSortedEnvFileDic.Add(i, envFile);
            }

            var envFileEventArgs = new EnvFileEventArgs()
            {
                IndexEnvFileDictionary = dicChangedSortedEnvFileDic
            };
            Ev2FileIndexChanged?.Invoke(this, envFileEventArgs);
            dicChangedSortedEnvFileDic.Clear();
            dicChangedSortedEnvFileDic = null;
        }


        /// <summary>
        /// Writes the given nodes as an AmplitudeCurveFile holding a single curve, serialized as
        /// XML; File.Create overwrites any existing file at filePath. Ev2FileChanged is then raised
        /// with an EnvFile that carries only the path, so listeners must reread the file to get its
        /// nodes. OpenEnvFile reads this format back and uses only the first curve.
        /// </summary>
        public void ExportEv2File(string filePath, List<AmplitudeNode> amplitudeNodes)
        {
            using (FileStream fileStream = File.Create(filePath))
            {
                AmplitudeCurveFile amplitudeCurveFile = new AmplitudeCurveFile();
                Assembly ass = Assembly.GetEntryAssembly();
                // Product is taken from the entry assembly's AssemblyProductAttribute when one is
                // present; otherwise it is left unset.
                object[] arrProduct = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (arrProduct.Length != 0)
                {
                    amplitudeCurveFile.Product = ((AssemblyProductAttribute)arrProduct[0]).Product;
                }
                // A fixed version text is written into every exported curve file.
                amplitudeCurveFile.Version = $"4.60";

                AmplitudeCurve amplitudeCurve = new AmplitudeCurve(amplitudeNodes);
                amplitudeCurveFile.AmplitudeCurves.Add(amplitudeCurve);

                XmlSerializer serializer = new XmlSerializer(typeof(AmplitudeCurveFile));
                serializer.Serialize(fileStream, amplitudeCurveFile);
            }

            // The event is raised after the using block, so the stream is already closed when
            // listeners open the file.
            EnvFile ef = new EnvFile()
            {
                FilePath = filePath
            };

            EnvFileEventArgs envFileEventArgs = new EnvFileEventArgs();
            envFileEventArgs.EnvFiles.Add(ef);
            Ev2FileChanged?.Invoke(this, envFileEventArgs);

        }

        /// <summary>
        /// Opens each path with OpenEnvelopeFile, appends the result to the project-level EnvFiles,
        /// watches the path and collects it for a single EnvelopeFileAdded event. Results are added
        /// as returned, with no duplicate or null check. An empty array leaves IsDirty unchanged
        /// and raises no event.
        /// </summary>
        public void AddEnvelopeFile(string[] filePaths)
        {
            if (_currentProject != null)
            {
                EnvFileEventArgs e = new EnvFileEventArgs();

                foreach (string filePath in filePaths)
                {
                    EnvFile envFile = OpenEnvelopeFile(filePath);
                    _currentProject.EnvFiles.Add(envFile);
                    AddEnvelopeFileWatcher(filePath);
                    e.EnvFiles.Add(envFile);
                }

                if (e.EnvFiles.Count > 0)
                {
                    _currentProject.IsDirty = true;
                    EnvelopeFileAdded?.Invoke(this, e);
                }
                else
                {
                    e = null;
                }
            }

        }

        /// <summary>
        /// Inserts new EnvFile entries holding only their paths at index, keeping the caller's
        /// order. The files are not read here, unlike AddEnvelopeFile. The event carries the
        /// entries in list order along with NewIndex.
        /// </summary>
        public void InsertEnvelopeFile(int index, string[] filePaths)
        {
            if (_currentProject != null)
            {
                EnvFileEventArgs e = new EnvFileEventArgs();

                List<string> paths = filePaths.ToList();
                // Paths are inserted in reverse at the same index so each later insert lands ahead
                // of the previous one. For A, B, C at index 2, C goes in first, then B, then A,
                // ending as A, B, C at indexes 2 to 4.
                paths.Reverse();

                foreach (string filePath in paths)
                {
                    EnvFile envFile = new EnvFile()
                    {
                        FilePath = filePath
                    };

                    _currentProject.EnvFiles.Insert(index, envFile);
                    AddEnvelopeFileWatcher(filePath);
                    e.EnvFiles.Add(envFile);
                }

                // The event list was filled in reverse insertion order; reversing it restores the
                // caller's order to match the list.
                if (e.EnvFiles.Count > 1)
                    e.EnvFiles.Reverse();

                e.NewIndex = index;

                if (e.EnvFiles.Count > 0)
                {
                    _currentProject.IsDirty = true;
                    EnvelopeFileAdded?.Invoke(this, e);
                }
                else
                {
                    e = null;
                }
            }

        }

        /// <summary>
        /// For each path, removes the first project entry not yet taken whose FilePath matches
        /// exactly (case-sensitive) and stops watching it. EnvelopeFileRemoved is then raised with
        /// the removed entries. Paths with no match are skipped, and if nothing matches, IsDirty is
        /// left alone.
        /// </summary>
        public void RemoveEnvelopeFile(List<string> filePaths)
        {
            if (_currentProject != null)
            {
                EnvFileEventArgs e = new EnvFileEventArgs();

                List<int> indexes = new List<int>();
                foreach (string filePath in filePaths)
                {
                    foreach (EnvFile envFile in _currentProject.EnvFiles)
                    {
                        if (envFile.FilePath == filePath && !e.EnvFiles.Contains(envFile))
                        {
                            int index = _currentProject.EnvFiles.IndexOf(envFile);
                            indexes.Add(index);
                            e.EnvFiles.Add(envFile);
                            break;
                        }
                    }
                }

                if (indexes.Count > 0)
                {
                    // Removing from the highest index down keeps the lower collected indexes
                    // pointing at the same entries they pointed at when collected.
                    indexes.Sort();
                    indexes.Reverse();

                    foreach (int index in indexes)
                    {
                        RemoveEnvelopeFileWatcher(_currentProject.EnvFiles[index].FilePath);
                        _currentProject.EnvFiles.RemoveAt(index);
                    }
                }

                if (e.EnvFiles.Count > 0)
                {
                    _currentProject.IsDirty = true;

                    EnvelopeFileRemoved?.Invoke(this, e);
                }
                else
                {
                    e = null;
                }
            }

        }

        /// <summary>
        /// Moves the first entry whose FilePath matches exactly to newIndex and raises
        /// EnvelopeFileIndexChanged with both the old and new index. newIndex counts positions
        /// after the removal, so it must lie between 0 and Count - 1. An unknown path does nothing.
        /// </summary>
        public void ChangeEnvelopeFileIndex(string filePath, int newIndex)
        {
            if (_currentProject != null)
            {
                foreach (EnvFile envFile in _currentProject.EnvFiles)
                {
                    if (envFile.FilePath == filePath)
                    {
                        int oldIndex = _currentProject.EnvFiles.IndexOf(envFile);
                        _currentProject.EnvFiles.RemoveAt(oldIndex);
                        _currentProject.EnvFiles.Insert(newIndex, envFile);

                        _currentProject.IsDirty = true;

                        EnvFileEventArgs args = new EnvFileEventArgs();
                        args.EnvFiles = new List<EnvFile>() { envFile };
                        args.NewIndex = newIndex;
                        args.OldIndex = oldIndex;
                        EnvelopeFileIndexChanged?.Invoke(this, args);

                        // The break is needed: the list has just been changed, and continuing the
                        // foreach over a modified List would throw.
                        break;

                    }
                }
            }

        }

        /// <summary>
        /// Replaces the entry matching oldFile exactly with one read from newFile, keeping its
        /// index, and moves the watcher from the old path to the new one. Nothing changes if
        /// oldFile isn't listed, newFile doesn't exist, or OpenEnvelopeFile returns null. The event
        /// carries both the previous and the new entry.
        /// </summary>
        public void ReplaceEnvelopeFile(string oldFile, string newFile)
        {
            if (_currentProject == null)
                return;

            int index = -1;
            foreach (var envFile in _currentProject.EnvFiles)
            {
                if (envFile.FilePath == oldFile)
                {
                    index = _currentProject.EnvFiles.IndexOf(envFile);
                    break;
                }
            }

            if (index != -1 && File.Exists(newFile))
            {
                var newEnvFile = OpenEnvelopeFile(newFile);
                if (newEnvFile == null)
                    return;

                // The watcher is only touched after the new file has been read, so a failed read
                // leaves the old watcher in place.
                RemoveEnvelopeFileWatcher(oldFile);

                EnvFile previousEnvelope = _currentProject.EnvFiles[index];

                _currentProject.EnvFiles.RemoveAt(index);
                _currentProject.EnvFiles.Insert(index, newEnvFile);

                _currentProject.IsDirty = true;

                AddEnvelopeFileWatcher(newFile);

                EnvFileEventArgs e = new EnvFileEventArgs()
                {
                    OldFile = previousEnvelope,
                    NewFile = newEnvFile
                };
                EnvelopeFileReplaced?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Builds the EnvFile folder path beside the project file by plain string concatenation.
        /// The folder isn't created or checked, and with no project loaded the result is an empty
        /// string.
        /// </summary>
        public string GetEnvFileDirectory()
        {
            string directory = string.Empty;

            if (_currentProject != null)
            {
                directory = Path.GetDirectoryName(_currentProject.FilePath);
                directory += "\\EnvFile";
            }

            return directory;
        }


        /// <summary>
        /// Same as GetEnvFileDirectory, but for the Envelope folder beside the project file; it
        /// returns an empty string when no project is loaded.
        /// </summary>
        public string GetEnvelopeDirectory()
        {
            string directory = string.Empty;

            if (_currentProject != null)
            {
                directory = Path.GetDirectoryName(_currentProject.FilePath);
                directory += "\\Envelope";
            }

            return directory;
        }

        /// <summary>
        /// Reads an XML AmplitudeCurveFile and converts the first curve's nodes into CurveNode or
        /// LineNode objects. Nodes of any other type are skipped. A missing file, a file with no
        /// curves, or a deserialization error gives null. OpenEnvFileEx relies on that null to fall
        /// back to the ADSR reader.
        /// </summary>
        public EnvFile OpenEnvFile(string filePath)
        {
            EnvFile envFile = null;
            if (File.Exists(filePath))
            {
                try
                {
                    using (FileStream fileStream = File.OpenRead(filePath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(AmplitudeCurveFile));
                        AmplitudeCurveFile amplitudeCurveFile = serializer.Deserialize(fileStream) as AmplitudeCurveFile;
                        if (amplitudeCurveFile != null)
                        {
                            if (amplitudeCurveFile.AmplitudeCurves.Count > 0)
                            {

                                AmplitudeCurve amplitudeCurve = amplitudeCurveFile.AmplitudeCurves[0];
                                envFile = new EnvFile();
                                envFile.FilePath = filePath;
                                foreach (AmplitudeNode amplitudeNode in amplitudeCurve.AmplitudeNodes)
                                {
                                    // Time becomes the node's abscissa and Percentage its
                                    // ordinate; both are copied as they are, without scaling.
                                    INode node = null;
                                    if (amplitudeNode.Type == AmplitudeNodeType.Curve)
                                        node = new CurveNode(amplitudeNode.Time, amplitudeNode.Percentage);

                                    else if (amplitudeNode.Type == AmplitudeNodeType.Line)
                                        node = new LineNode(amplitudeNode.Time, amplitudeNode.Percentage);

                                    if (node != null)
                                        envFile.EnvNodes.Add(node);

                                }

                            }
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Errors are swallowed; the message is only kept in a local and the method
                    // returns whatever envFile held at that point.
                    string message = ex.Message;
                }

            }

            return envFile;

        }

        /// <summary>
        /// Reads a file ending in .env, matched case-insensitively, through the wrapper EnvFile
        /// reader. Its points become line nodes, with Y rescaled from the 0–255 range to a 0–100
        /// percentage. Any other extension, a missing file, or a result that isn't EnvFileInfo
        /// gives null. The reader's error text is captured in errorMessage but not returned.
        /// </summary>
        public EnvFile OpenNy5EnvFile(string filePath)
        {
            EnvFile envFile = null;
            if (File.Exists(filePath))
            {
                if (filePath.ToLower().EndsWith(".env"))
                {
                    QMelody.Ui.File.Envelope.EnvFile wrapperEnvFile = new QMelody.Ui.File.Envelope.EnvFile();
                    string errorMessage = string.Empty;
                    var myEnvFile = wrapperEnvFile.Read((ex) => errorMessage = ex, filePath);
                    if (myEnvFile != null)
                    {
                        var info = myEnvFile as QMelody.Ui.File.Envelope.EnvFileInfo;
                        if (info == null)
                            return envFile;

                        envFile = new EnvFile()
                        {
                            FilePath = filePath,
                            FileName = Path.GetFileName(filePath)
                        };
                        foreach (Point point in info.EnvelopeList)
                        {
                            double x = point.X;
                            // For example, Y = 128 gives 50.196…, which has a fraction and is
                            // rounded to 50, while Y = 255 gives exactly 100 and is left
                            // unchanged.
                            double y = (point.Y / 255.0) * 100.0;
                            if ((y % 1) != 0)
                            {
                                // Adding 0.5 and truncating rounds non-negative values to the
                                // nearest whole number, halves upward: 50.5 becomes 51.
                                y = (int)(y + 0.5);
                            }

                            // Clamping keeps the ordinate within 0–100 even when a point's Y lies
                            // outside 0–255.
                            if (y < 0)
                                y = 0;
                            else if (y > 100)
                                y = 100;

                            // X is kept unchanged as the abscissa; every point becomes a LineNode,
                            // with no curve nodes in this format.
                            LineNode node = new LineNode(x, y);
                            envFile.EnvNodes.Add(node);

                        }
                    }


                }



            }

            return envFile;

        }

        /// <summary>
        /// Opens an envelope in either supported format and normalizes its ADSR ranges. The XML
        /// amplitude-curve reader is tried first; if it yields null, the ADSR reader's nodes, wave
        /// info and ranges are copied into a new EnvFile. Afterwards the attack span is flattened
        /// to full level and the sustain range is trimmed to end at release start, or dropped.
        /// </summary>
        public EnvFile OpenEnvFileEx(string filePath)
        {
            EnvFile envFile = null;

            if (File.Exists(filePath))
            {
                try
                {
                    envFile = OpenEnvFile(filePath);
                    if (envFile == null)
                    {
                        var adsrEnvFile = OpenAdsrEnvFile(filePath);
                        envFile = new EnvFile();
                        envFile.FilePath = filePath;
                        if (adsrEnvFile.WavFile != null)
                        {
                            // A new WavFile is built from the listed fields of the ADSR file's
                            // wave info rather than sharing that object.
                            envFile.WavFile = new WavFile()
                            {
                                Name = adsrEnvFile.WavFile.Name,
                                BasePitch = adsrEnvFile.WavFile.BasePitch,
                                SampleDataLength = adsrEnvFile.WavFile.SampleDataLength,
                                SampleRate = adsrEnvFile.WavFile.SampleRate,
                                LoopRange = adsrEnvFile.WavFile.LoopRange
                            };
                        }

                        foreach (EnvNode adsrNode in adsrEnvFile.EnvNodes)
                        {
                            INode node = null;
                            // Every node type other than Curve becomes a line node, so the ADSR
                            // file's node order and count carry over one to one.
                            if (adsrNode.Type == EnvNodeType.Curve)
                            {
                                node = new CurveNode(adsrNode.Abscissa, adsrNode.Ordinate);
                            }
                            else
                            {
                                node = new LineNode(adsrNode.Abscissa, adsrNode.Ordinate);
                            }
                            envFile.EnvNodes.Add(node);
                        }

                        envFile.ADSR = adsrEnvFile.ADSR;


                    }



                }
                catch (Exception ex)
                {
                    string errorMessage = ex.Message;
                    envFile = null;
                }
            }

            // Normalization runs whenever ADSR ranges exist. Start and End values are indexes into
            // EnvNodes, cast from long to int to index the list.
            if (envFile != null && envFile.ADSR != null)
            {
                if (envFile.ADSR.Attack != null)
                {
                    INode attackStartNode = envFile.EnvNodes[(int)envFile.ADSR.Attack.Start];
                    INode attackEndNode = envFile.EnvNodes[(int)envFile.ADSR.Attack.End];

                    // Both attack boundary nodes are forced to full level, 100, whatever level the
                    // file stored.
                    if (attackStartNode.Ordinate != 100)
                        attackStartNode.Ordinate = 100;
                    if (attackEndNode.Ordinate != 100)
                        attackEndNode.Ordinate = 100;

                    // Nodes strictly between attack start and end are removed. For example, with
                    // Start = 1 and End = 4, start = 2 and removeCount = 2, so nodes 2 and 3 go
                    // and the old node 4 moves to index 2.
                    if (envFile.ADSR.Attack.End - envFile.ADSR.Attack.Start > 1)
                    {
                        int start = (int)envFile.ADSR.Attack.Start + 1;
                        int removeCount = (int)(envFile.ADSR.Attack.End - start);

                        envFile.EnvNodes.RemoveRange(start, removeCount);

                        // adjustCount equals the number of nodes removed, 2 in the example. Attack
                        // end, Decay, Sustain and Release indexes shift down by it so they keep
                        // naming the same nodes.
                        int adjustCount = (int)(envFile.ADSR.Attack.End - envFile.ADSR.Attack.Start - 1);

                        envFile.ADSR.Attack.End = envFile.ADSR.Attack.End - adjustCount;

                        if (envFile.ADSR.Decay != null)
                        {
                            envFile.ADSR.Decay.Start = envFile.ADSR.Decay.Start - adjustCount;
                            envFile.ADSR.Decay.End = envFile.ADSR.Decay.End - adjustCount;
                        }
                        if (envFile.ADSR.Sustain != null)
                        {
                            envFile.ADSR.Sustain.Start = envFile.ADSR.Sustain.Start - adjustCount;
                            envFile.ADSR.Sustain.End = envFile.ADSR.Sustain.End - adjustCount;
                        }
                        if (envFile.ADSR.Release != null)
                        {
                            envFile.ADSR.Release.Start = envFile.ADSR.Release.Start - adjustCount;
                            envFile.ADSR.Release.End = envFile.ADSR.Release.End - adjustCount;
                        }
                    }



                }

                // Sustain is kept only alongside a release range and must end no later than
                // release start.
                if (envFile.ADSR.Release != null)
                {
                    if (envFile.ADSR.Sustain != null)
                    {
                        long releaseStart = envFile.ADSR.Release.Start;
                        long releaseEnd = envFile.ADSR.Release.End;

                        long susutainStart = envFile.ADSR.Sustain.Start;
                        long sustainEnd = envFile.ADSR.Sustain.End;

                        bool needSolveSustain = false;
                        // Sustain needs fixing when it starts at or after release start, or ends
                        // past it; a range lying wholly before release start is left as is.
                        if (susutainStart >= releaseStart)
                            needSolveSustain = true;
                        if (sustainEnd > releaseStart)
                            needSolveSustain = true;
                        if (needSolveSustain)
                        {
                            sustainEnd = releaseStart;

                            // The new sustain start is the first node before release start with
                            // the same ordinate as the release node. With levels 100, 60, 60, 0
                            // and release start 2, node 1 is found and sustain becomes 1–2. If the
                            // first equal-level node is at or after release start, the loop stops
                            // without a match.
                            INode releaseNode = envFile.EnvNodes[(int)releaseStart];
                            bool sustainStartNodeFound = false;
                            for (int i = 0; i < envFile.EnvNodes.Count; i++)
                            {
                                if (envFile.EnvNodes[i].Ordinate == releaseNode.Ordinate)
                                {
                                    if (i >= releaseStart)
                                        break;
                                    susutainStart = i;
                                    sustainStartNodeFound = true;
                                    break;
                                }
                            }

                            if (sustainStartNodeFound)
                            {
                                envFile.ADSR.Sustain.Start = susutainStart;
                                envFile.ADSR.Sustain.End = sustainEnd;
                            }
                            else
                            {
                                // No earlier node shares the release node's level, so the sustain
                                // range is removed entirely.
                                envFile.ADSR.Sustain = null;
                            }

                        }
                    }
                }
                else
                {
                    // Without a release range, any sustain range is cleared.
                    if (envFile.ADSR.Sustain != null)
                    {
                        envFile.ADSR.Sustain = null;
                    }
                }

            }

            return envFile;
        }

        /// <summary>
        /// Reads an ADSR envelope file with AdsrEnvFileReader. A missing file, or any exception
        /// thrown by the reader, gives null.
        /// </summary>
        public AdsrEnvFile OpenAdsrEnvFile(string filePath)
        {
            AdsrEnvFile adsrEnvFile = null;

            if (File.Exists(filePath))
            {
                try
                {
                    AdsrEnvFileReader reader = new AdsrEnvFileReader();
                    adsrEnvFile = reader.Read(filePath);

                }
                catch (Exception ex)
                {
                    string errorMessage = ex.Message;
                    adsrEnvFile = null;
                }

            }

            return adsrEnvFile;
        }


        /// <summary>
        /// Appends an already-built ADSR envelope to the current Idb's EnvFiles and raises
        /// AdsrEnvFileAdded. Unlike the path-based overload, it checks for no duplicates and adds
        /// no file watcher.
        /// </summary>
        public void AddAdsrEnvFile(AdsrEnvFile envFile)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;
            _currentProject.CurrentIdbFile.EnvFiles.Add(envFile);
            _currentProject.IsDirty = true;

            AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs();
            e.AdsrEnvFiles.Add(envFile);
            AdsrEnvFileAdded?.Invoke(this, e);

        }


        /// <summary>
        /// Any existing file at filePath is deleted before the writer runs. The project list,
        /// IsDirty and the file watchers are not touched.
        /// </summary>
        public void SaveAdsrEnvFileAs(AdsrEnvFile envFile, string filePath)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);

            AdsrEnvFileWriter writer = new AdsrEnvFileWriter();
            writer.Write(envFile, filePath);
        }

        /// <summary>
        /// Creates a default envelope in the Idb's TempDirectory, adds it to EnvFiles, writes it to
        /// disk replacing any existing file, and raises AdsrEnvFileAdded. No file watcher is added.
        /// The entry is added to the list before the write, so if the write throws, the list still
        /// holds it.
        /// </summary>
        public void NewAdserEnvFile2(string fileName)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;

            string filePath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, fileName);
            AdsrEnvFile adsrEnvFile = NewDefaultAdsrEnvFile(filePath);

            _currentProject.CurrentIdbFile.EnvFiles.Add(adsrEnvFile);
            if (File.Exists(adsrEnvFile.FilePath))
                File.Delete(adsrEnvFile.FilePath);

            AdsrEnvFileWriter writer = new AdsrEnvFileWriter();
            writer.Write(adsrEnvFile, adsrEnvFile.FilePath);

            _currentProject.IsDirty = true;

            AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs();
            e.AdsrEnvFiles.Add(adsrEnvFile);
            AdsrEnvFileAdded?.Invoke(this, e);
        }

        /// <summary>
        /// Opens each path and appends the files that read successfully and are not already listed
        /// (compared case-insensitively), watching each added file. A read error on one path only
        /// skips that path. IsDirty is set and the event raised even when nothing was added, in
        /// which case the event list is empty.
        /// </summary>
        public void AddAdsrEnvFile(string[] filePathes)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;

            var fileAdded = new List<AdsrEnvFile>();

            foreach (var filePath in filePathes)
            {
                try
                {
                    AdsrEnvFile envFile = OpenAdsrEnvFile(filePath);
                    if (envFile != null)
                    {
                        // The duplicate check runs after the read, so a path that is already
                        // listed is still opened before being skipped.
                        if (ContainsAdsrEnvFile(filePath))
                            continue;
                        _currentProject.CurrentIdbFile.EnvFiles.Add(envFile);
                        AddAdsrEnvFileWatcher(filePath);
                        fileAdded.Add(envFile);
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                }

            }

            _currentProject.IsDirty = true;
            AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs();
            foreach (var f in fileAdded)
            {
                e.AdsrEnvFiles.Add(f);
            }
            AdsrEnvFileAdded?.Invoke(this, e);
        }


        /// <summary>
        /// Appends the given envelopes whose paths are not already listed (compared
        /// case-insensitively), watches each one and raises AdsrEnvFileAdded with them. Duplicates
        /// inside addFiles itself are not filtered, since the check only looks at the list before
        /// AddRange. IsDirty is set and the event raised even when every file was skipped.
        /// </summary>
        public void AddAdsrEnvFiles(List<AdsrEnvFile> addFiles)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;


            List<AdsrEnvFile> reallyAddFiles = new List<AdsrEnvFile>();
            foreach (var addFile in addFiles)
            {
                if (ContainsAdsrEnvFile(addFile.FilePath))
                    continue;
                reallyAddFiles.Add(addFile);
            }

            _currentProject.CurrentIdbFile.EnvFiles.AddRange(reallyAddFiles);
            _currentProject.IsDirty = true;

            foreach (var f in reallyAddFiles)
            {
                AddAdsrEnvFileWatcher(f.FilePath);
            }

            AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs();
            foreach (var f in reallyAddFiles)
            {
                e.AdsrEnvFiles.Add(f);
            }
            AdsrEnvFileAdded?.Invoke(this, e);
        }


        /// <summary>
        /// Case-insensitive full-path match against the current Idb's EnvFiles. It returns false
        /// when no project or Idb file is loaded.
        /// </summary>
        public bool ContainsAdsrEnvFile(string filePath)
        {
            bool contains = false;


            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return contains;
            foreach (AdsrEnvFile file in _currentProject.CurrentIdbFile.EnvFiles)
            {
                if (file.FilePath.ToLower() == filePath.ToLower())
                {
                    contains = true;
                    break;
                }
            }

            return contains;
        }


        /// <summary>
        /// For each path, finds the first case-insensitive match not yet taken and stops watching
        /// it. Every pitch section that references that exact object is cleared, and then the
        /// entry is removed; AdsrEnvFileRemoved reports all removed entries. Paths with no match
        /// are ignored, and if none match, nothing changes.
        /// </summary>
        public void RemoveAdsrEnvFile(List<string> filePathes)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;
            var indexes = new List<int>();
            foreach (var filePath in filePathes)
            {
                var filePathLower = filePath.ToLower();
                for (int i = 0; i < _currentProject.CurrentIdbFile.EnvFiles.Count; i++)
                {
                    if (_currentProject.CurrentIdbFile.EnvFiles[i].FilePath.ToLower() == filePathLower && !indexes.Contains(i))
                    {
                        indexes.Add(i);
                        break;
                    }
                }
            }

            // Descending order lets each RemoveAt run without shifting the indexes still waiting
            // to be processed.
            indexes.Sort();
            indexes.Reverse();

            if (indexes.Count <= 0)
                return;

            _currentProject.IsDirty = true;

            AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs();

            foreach (var index in indexes)
            {
                AdsrEnvFile removedEnvFile = _currentProject.CurrentIdbFile.EnvFiles[index];
                RemoveAdsrEnvFileWatcher(removedEnvFile.FilePath);
                e.AdsrEnvFiles.Add(removedEnvFile);
                //仓位中如果含有已被删除的包络，则必须清空包络引用
                foreach (var instrument in _currentProject.CurrentIdbFile.Instruments)
                {
                    foreach (var section in instrument.PitchSections)
                    {
                        // Sections are matched by reference, so a section holding a different
                        // object with the same path keeps it.
                        if (section.EnvFile == removedEnvFile)
                        {
                            section.EnvFile = null;
                        }
                    }
                }
                _currentProject.CurrentIdbFile.EnvFiles.RemoveAt(index);
            }
            AdsrEnvFileRemoved?.Invoke(this, e);

        }

        public void RemoveAdsrEnvFile(AdsrEnvFile envFile)
        {


        }

        /// <summary>
        /// Opens each path and inserts the readable files as one block at index, in the given
        /// order, watching each. There is no duplicate check here. The event carries the inserted
        /// files and InsertIndex, and it is raised, with IsDirty set, even when no file opened.
        /// index must lie between 0 and Count, as InsertRange requires.
        /// </summary>
        public void InsertAdsrEnvFile(int index, string[] filePathes)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;
            var addFiles = new List<AdsrEnvFile>();
            foreach (var filePath in filePathes)
            {
                try
                {
                    AdsrEnvFile envFile = OpenAdsrEnvFile(filePath);
                    if (envFile != null)
                    {
                        addFiles.Add(envFile);
                        AddAdsrEnvFileWatcher(filePath);
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                }
            }

            _currentProject.CurrentIdbFile.EnvFiles.InsertRange(index, addFiles);
            _currentProject.IsDirty = true;
            AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs()
            {
                AdsrEnvFiles = addFiles,
                InsertIndex = index
            };
            AdsrEnvFileAdded?.Invoke(this, e);
        }

        /// <summary>
        /// Moves the case-insensitive match of filePath to index and raises AdsrEnvFileIndexChanged
        /// with both the old and new index. index counts positions after the removal, so it must
        /// lie between 0 and Count - 1. An unknown path does nothing.
        /// </summary>
        public void MoveAdsrEnvFile(int index, string filePath)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;

            string filePathLower = filePath.ToLower();
            int oldIndex = -1;
            foreach (var envFile in _currentProject.CurrentIdbFile.EnvFiles)
            {
                if (envFile.FilePath.ToLower() == filePathLower)
                {
                    oldIndex = _currentProject.CurrentIdbFile.EnvFiles.IndexOf(envFile);
                    break;
                }
            }
            if (oldIndex != -1)
            {
                var movedEnvFile = _currentProject.CurrentIdbFile.EnvFiles[oldIndex];
                _currentProject.CurrentIdbFile.EnvFiles.Remove(movedEnvFile);
                _currentProject.CurrentIdbFile.EnvFiles.Insert(index, movedEnvFile);
                _currentProject.IsDirty = true;

                AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs()
                {
                    OldIndex = oldIndex,
                    NewIndex = index,
                    AdsrEnvFiles = new List<AdsrEnvFile>() { movedEnvFile }
                };
                AdsrEnvFileIndexChanged?.Invoke(this, e);
            }


        }

        /// <summary>
        /// Renames the entry whose path matches exactly. The file is copied to the new path, then
        /// FilePath and Name are updated and AdsrEnvFileRenamed is raised. Finally the old file is
        /// deleted, unless the paths differ only in letter case, and the new path is watched. The
        /// watcher for the old path is removed before any file is touched.
        /// </summary>
        public void RenameAdsrEnvFile(string oldFilePath, string newFilePath)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;

            foreach (AdsrEnvFile f in _currentProject.CurrentIdbFile.EnvFiles)
            {
                if (f.FilePath == oldFilePath)
                {
                    _currentProject.IsDirty = true;
                    RemoveAdsrEnvFileWatcher(oldFilePath);
                    if (File.Exists(oldFilePath))
                    {
                        // File.Copy overwrites any existing file at newFilePath; no copy is made
                        // when the two paths differ only in letter case.
                        if (oldFilePath.ToLower() != newFilePath.ToLower())
                            File.Copy(oldFilePath, newFilePath, true);
                    }
                    f.FilePath = newFilePath;
                    f.Name = Path.GetFileName(newFilePath);

                    AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs()
                    {
                        OldFilePath = oldFilePath,
                        NewFilePath = newFilePath
                    };
                    // Listeners are notified before the old file is deleted.
                    AdsrEnvFileRenamed?.Invoke(this, e);

                    try
                    {
                        // Paths differing only in letter case name the file itself, which is kept.
                        if (File.Exists(oldFilePath) && oldFilePath.ToLower() != newFilePath.ToLower())
                        {
                            File.Delete(oldFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete leaves the old file on disk; the entry keeps its new
                        // path and the new path is still watched.
                        string msg = ex.Message;
                    }

                    AddAdsrEnvFileWatcher(newFilePath);
                    break;
                }
            }

        }

        /// <summary>
        /// Compares fileName, case-insensitively, with only the file-name part of each listed path.
        /// The same name in another folder therefore counts as a duplicate.
        /// </summary>
        public bool DuplicateAdsrEnvFileName(string fileName)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return false;
            bool duplicate = false;
            var testFileName = fileName.ToLower();
            foreach (AdsrEnvFile f in _currentProject.CurrentIdbFile.EnvFiles)
            {
                string sampleFileName = Path.GetFileName(f.FilePath);
                if (testFileName == sampleFileName.ToLower())
                {
                    duplicate = true;
                    break;
                }
            }
            return duplicate;
        }

        /// <summary>
        /// Same case-insensitive full-path test as ContainsAdsrEnvFile; it returns false when no
        /// project or Idb file is loaded.
        /// </summary>
        public bool AdsrEnvFileExisted(string filePath)
        {
            bool existed = false;
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                string testFilePath = filePath.ToLower();
                foreach (AdsrEnvFile f in _currentProject.CurrentIdbFile.EnvFiles)
                {
                    if (f.FilePath.ToLower() == testFilePath)
                    {
                        existed = true;
                        break;
                    }
                }

            }

            return existed;
        }

        /// <summary>
        /// Puts the envelope read from newFile at the index of the entry matching oldFile exactly
        /// and moves the watcher to the new path. Every pitch section whose envelope path equals
        /// the old entry's path is then re-pointed to the new envelope. Nothing changes if no Idb
        /// file is loaded, oldFile isn't listed, newFile doesn't exist, or it can't be read.
        /// </summary>
        public void ReplaceAdsrEnvFile(string oldFile, string newFile)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
                return;

            int index = -1;
            foreach (var envFile in _currentProject.CurrentIdbFile.EnvFiles)
            {
                if (envFile.FilePath == oldFile)
                {
                    index = _currentProject.CurrentIdbFile.EnvFiles.IndexOf(envFile);
                    break;
                }
            }

            if (index != -1 && File.Exists(newFile))
            {
                AdsrEnvFile newEnvFile = OpenAdsrEnvFile(newFile);
                if (newEnvFile == null)
                    return;

                RemoveAdsrEnvFileWatcher(oldFile);

                // A clone of the old entry is kept to report as OldFile in the event and to match
                // sections by its path.
                AdsrEnvFile previousFile = _currentProject.CurrentIdbFile.EnvFiles[index].Clone();

                _currentProject.CurrentIdbFile.EnvFiles.RemoveAt(index);
                _currentProject.CurrentIdbFile.EnvFiles.Insert(index, newEnvFile);
                //如果newEnvFile关联了音色通道，那么需要更新音色关联包络
                _currentProject.IsDirty = true;
                foreach (var ins in _currentProject.CurrentIdbFile.Instruments)
                {
                    foreach (var section in ins.PitchSections)
                    {
                        // Sections are matched by path, unlike RemoveAdsrEnvFile, so a section
                        // holding a different object for the same file is re-pointed too.
                        if (section.EnvFile != null && section.EnvFile.FilePath == previousFile.FilePath)
                        {
                            section.EnvFile = newEnvFile;
                        }
                    }
                }
                AddAdsrEnvFileWatcher(newFile);

                AdsrEnvFileEventArgs e = new AdsrEnvFileEventArgs()
                {
                    OldFile = previousFile,
                    NewFile = newEnvFile
                };
                AdsrEnvFileReplaced?.Invoke(this, e);

            }

        }

        /// <summary>
        /// Returns true when any pitch section of any instrument references this exact object. The
        /// break only leaves the inner loop, but isUsed never returns to false once set. A null
        /// envelope, or no loaded project or Idb file, gives false.
        /// </summary>
        public bool AdsrEnvFileIsUsed(AdsrEnvFile envFile)
        {
            bool isUsed = false;

            if (envFile == null || _currentProject == null || _currentProject.CurrentIdbFile == null)
                return isUsed;
            //如果有插位引用了包络，那么该包络被使用
            foreach (var ins in _currentProject.CurrentIdbFile.Instruments)
            {
                foreach (var section in ins.PitchSections)
                {
                    if (section.EnvFile == envFile)
                    {
                        isUsed = true;
                        break;
                    }
                }
            }

            return isUsed;
        }


        /// <summary>
        /// Builds an envelope for filePath in memory, without writing it, named after the file
        /// name. Its three nodes hold full level from time 0 to 2000 and then drop to 0 at 2100. No
        /// ADSR ranges or wave file are set here.
        /// </summary>
        public AdsrEnvFile NewDefaultAdsrEnvFile(string filePath)
        {
            AdsrEnvFile adsrEnvFile = new AdsrEnvFile()
            {
                FilePath = filePath,
                Name = Path.GetFileName(filePath),
                ToolInformation =
                {
                    Name = "Q-MIDI 4.60 [Build 250904.00]"
                }
            };

            // The four parsed integers form the tool version stored with the envelope.
            int arg1 = Convert.ToInt32("4");
            int arg2 = Convert.ToInt32("60");
            int arg3 = Convert.ToInt32("0");
            int arg4 = Convert.ToInt32("2037");
            adsrEnvFile.ToolInformation.Version = new Version(arg1, arg2, arg3, arg4);
            adsrEnvFile.EnvNodes.Add(new EnvNode(0, 100));// Start point
            adsrEnvFile.EnvNodes.Add(new EnvNode(2000, 100));// Release node
            adsrEnvFile.EnvNodes.Add(new EnvNode(2100, 0));// tailing node

            return adsrEnvFile;
        }

        /// <summary>
        /// Writes the given wave info, nodes and ADSR ranges to filePath in the ADSR format. If a
        /// watcher exists for the path, it is removed before the write and added back afterwards;
        /// if none existed, none is added. The project list and IsDirty are not changed.
        /// </summary>
        public void ExportAdsrEnvFile(string filePath, WavFile wavFile, List<INode> nodes, ADSR adsr)
        {
            bool hasWatcher = AdsrEnvFileWatcherContains(filePath);
            if (hasWatcher)
            {
                RemoveAdsrEnvFileWatcher(filePath);
            }

            AdsrEnvFile adsrEnvFile = new AdsrEnvFile();
            adsrEnvFile.ToolInformation.Name = "Q-MIDI 4.60 [Build 250904.00]";
            int arg1 = Convert.ToInt32("4");
            int arg2 = Convert.ToInt32("60");
            int arg3 = Convert.ToInt32("0");
            int arg4 = Convert.ToInt32("2037");
            adsrEnvFile.ToolInformation.Version = new Version(arg1, arg2, arg3, arg4);
            adsrEnvFile.WavFile = wavFile;
            foreach (var node in nodes)
            {
                EnvNode envNode = new EnvNode();
                envNode.Abscissa = node.Abscissa;
                envNode.Ordinate = node.Ordinate;
                // Only CurveNode sets Type; every other node keeps EnvNode's default type, which
                // OpenEnvFileEx reads back as a line node.
                if (node is CurveNode)
                {
                    envNode.Type = EnvNodeType.Curve;
                }
                adsrEnvFile.EnvNodes.Add(envNode);
            }
            adsrEnvFile.ADSR = adsr;

            AdsrEnvFileWriter writer = new AdsrEnvFileWriter();
            writer.Write(adsrEnvFile, filePath);

            if (hasWatcher)
                AddAdsrEnvFileWatcher(filePath);
        }

        /// <summary>
        /// Builds the InstrumentFile folder path beside the project file. The folder isn't created
        /// or checked, and with no project loaded the result is an empty string.
        /// </summary>
        public string GetInstrumentInitialDirectory()
        {
            string directory = string.Empty;

            if (_currentProject != null)
            {
                directory = Path.GetDirectoryName(_currentProject.FilePath);
                directory += "\\InstrumentFile";
            }

            return directory;
        }



        /// <summary>
        /// Opens each path with OpenWavFile, appends the result to the project's InsFiles, watches
        /// the path and raises InstrumentFileAdded once. Results are added as returned, with no
        /// null or duplicate check. An empty array raises no event and leaves IsDirty unchanged.
        /// </summary>
        public void AddInsFile(string[] filePaths)
        {
            if (_currentProject != null)
            {
                InsFileEventArgs e = new InsFileEventArgs();

                foreach (string filePath in filePaths)
                {
                    WavFile insFile = OpenWavFile(filePath);
                    _currentProject.InsFiles.Add(insFile);
                    e.InsFiles.Add(insFile);
                    AddInsFileWatcher(filePath);
                }

                if (e.InsFiles.Count > 0)
                {
                    _currentProject.IsDirty = true;
                    InstrumentFileAdded?.Invoke(this, e);
                }
                else
                {
                    e = null;
                }
            }

        }


        /// <summary>
        /// Inserts the wave files that open successfully as one block at index, in the given order.
        /// Every path is watched, and every OpenWavFile result goes into the event list, while only
        /// non-null results go into InsFiles.
        /// </summary>
        public void InsertInsFile(int index, string[] filePaths)
        {
            if (_currentProject != null)
            {
                InsFileEventArgs e = new InsFileEventArgs();
                e.NewIndex = index;

                List<WavFile> insFiles = new List<WavFile>();
                foreach (string filePath in filePaths)
                {
                    WavFile insFile = OpenWavFile(filePath);
                    if (insFile != null)
                    {
                        insFiles.Add(insFile);
                    }
                    e.InsFiles.Add(insFile);

                    AddInsFileWatcher(filePath);
                }

                // InsertRange keeps the given order; index must lie between 0 and Count.
                _currentProject.InsFiles.InsertRange(index, insFiles);

                if (e.InsFiles.Count > 0)
                {
                    _currentProject.IsDirty = true;
                    InstrumentFileAdded?.Invoke(this, e);
                }
                else
                {
                    e = null;
                }
            }

        }


    }
}
