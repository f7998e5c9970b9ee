/*
 * Manages the percussion timbres of the project's current IDB file and prepares other IDB files
 * for merging into it. Adding, pasting and removing timbres change the current IDB's percussions,
 * raise the matching service event with an IdbFileEventArgs, and mark the project dirty. Pasting
 * clamps pitches to the range allowed by the IC series of the current demo setting, trims sustain
 * nodes, and copies new wav sources into the IDB's temp directory. New timbres get encoder objects
 * for every series that GetEncodeAlgorithms finds on all existing entries. CheckMergeIdb reports
 * file-name conflicts with an incoming IDB, CombineIdb passes an IDB to MergeIdb, and the two
 * Correct methods normalize an IDB's entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.ViewModel;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Adds the given timbres to the percussion in the current IDB whose Number matches the
        /// passed percussion. The timbre objects are changed in place: pitch, amplitude nodes,
        /// source file path and name are rewritten before they are attached.
        /// </summary>
        public void PasteTimbres(Percussion percussion, List<Timbre> timbres)
        {
            // A null or empty list is a no-op, so none of the events below fire and the project is
            // not marked dirty.
            if (percussion == null || timbres == null || timbres.Count <= 0)
            {
                return;
            }

            // Every later step reads or writes the current IDB: its temp directory, its source
            // file list and its percussions. Without an open IDB the method returns before any
            // timbre is modified.
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
            {
                return;
            }

            // Default pitch limits, narrowed for NX1 and for a NY5Plus project of Lite type. Only
            // in the NY5Plus case is the demo setting cast to Ny5PlusDemoSetting.
            int minPitch = PitchUtility.SupportedMinPitchNumber;
            int maxPitch = PitchUtility.SupportedMaxPitchNumber;
            IcSeries icSeries = GetIcSeries(_currentProject.DemoSettings.Current);
            if (icSeries == IcSeries.NX1)
            {
                minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
                maxPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (icSeries == IcSeries.NY5Plus && (_currentProject.DemoSettings.Current as Ny5PlusDemoSetting).Type == ProjectType.Lite)
            {
                minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                maxPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
            }

            // Out-of-range base pitches are clamped, not rejected. With a range of, say, 36 to 84,
            // a timbre at 20 becomes 36 and one at 100 becomes 84.
            foreach (var timbre in timbres)
            {
                if (timbre.BasePitch < minPitch)
                {
                    timbre.BasePitch = minPitch;
                }
                else if (timbre.BasePitch > maxPitch)
                {
                    timbre.BasePitch = maxPitch;
                }

                if (timbre.SustainRange != null)
                {
                    //删除所处区间采样点
                    int startIndex = -1;
                    int endIndex = -1;
                    // Scans from the last node backwards. Each node at SustainRange.End overwrites
                    // endIndex, and the first node reached at SustainRange.Start stops the scan.
                    // endIndex therefore ends up as the lowest End match above that Start node.
                    for (int j = timbre.SynthesizeAmplitudeNodes.Count - 1; j >= 0; j--)
                    {
                        INode pointNode = timbre.SynthesizeAmplitudeNodes[j];
                        if (pointNode.Abscissa == timbre.SustainRange.End)
                        {
                            endIndex = j;
                        }
                        else if (pointNode.Abscissa == timbre.SustainRange.Start)
                        {
                            startIndex = j;
                            break;
                        }
                    }
                    // Only the nodes strictly between the Start and End nodes are removed, and
                    // only if at least one lies between them. Example: abscissas 0, 100, 150, 200,
                    // 300 with sustain 100..200 give startIndex 1 and endIndex 3. These shift to 2
                    // and 2, and RemoveRange(2, 1) drops the node at 150.
                    if (startIndex != -1 && endIndex != -1 && endIndex - startIndex > 1)
                    {
                        startIndex++;
                        endIndex--;
                        timbre.SynthesizeAmplitudeNodes.RemoveRange(startIndex, endIndex - startIndex + 1);
                    }
                }
            }

            // Collects only the source files actually copied in this call, so WavFileAdded fires
            // at most once, with all of them.
            List<WavFile> addedWavFiles = new List<WavFile>();
            foreach (var timbre in timbres)
            {
                string wavFileName = Path.GetFileName(timbre.SourceFile.FilePath);
                // The copy target is the IDB's temp directory plus the source's bare file name.
                // Any directory part of the original path is dropped.
                string tempDir = _currentProject.CurrentIdbFile.TempDirectory;
                string wavPath = Path.Combine(tempDir, wavFileName);
                bool hasDuplicateWavFileName = DuplicateWavFileName(wavFileName);

                //不存在同名wav且而且存在同名temp文件情况下需要处理名字
                if (hasDuplicateWavFileName && !WavExisted(timbre.SourceFile.FilePath))
                {
                    // When DuplicateWavFileName reports a clash and WavExisted is false for this
                    // path, the target name comes from GetValidWavFileName instead of the original
                    // name.
                    string validWavFileName = GetValidWavFileName(wavFileName);
                    wavPath = Path.Combine(tempDir, validWavFileName);
                }

                // A source already listed in the current IDB is matched by exact, case-sensitive
                // path equality. Such a source is neither copied nor re-registered.
                bool hasFile = false;
                foreach (var sourceFile in _currentProject.CurrentIdbFile.SourceFiles)
                {
                    if (sourceFile.FilePath == timbre.SourceFile.FilePath)
                    {
                        hasFile = true;
                        break;
                    }
                }

                if (!hasFile)
                {
                    // The comparison ignores case, so a source that already sits at the target
                    // path is left alone. In that case it is also not added to _sourceWavFiles or
                    // reported in the event. File.Copy overwrites an existing target.
                    if (timbre.SourceFile.FilePath.ToLower() != wavPath.ToLower())
                    {
                        File.Copy(timbre.SourceFile.FilePath, wavPath, true);
                        // The timbre's SourceFile is repointed to the copy, so later edits and
                        // saves use the file inside the temp directory.
                        timbre.SourceFile.FilePath = wavPath;
                        timbre.SourceFile.Name = Path.GetFileName(wavPath);

                        _sourceWavFiles.Add(timbre.SourceFile);
                        addedWavFiles.Add(timbre.SourceFile);
                    }
                }
            }

            if (addedWavFiles.Count > 0)
            {
                IdbFileEventArgs wavFileArgs = new IdbFileEventArgs
                {
                    WavFiles = addedWavFiles
                };
                WavFileAdded?.Invoke(this, wavFileArgs);
            }

            // Searches by Number in the current IDB rather than using the passed instance. The
            // object that receives the timbres and is reported in PercussionChanged is the one
            // stored in the IDB.
            Percussion changedPercussion = null;
            foreach (var p in _currentProject.CurrentIdbFile.Percussions)
            {
                if (p.Number == percussion.Number)
                {
                    changedPercussion = p;
                    foreach (var timbre in timbres)
                    {
                        // Each pasted timbre is renamed to the percussion name, an underscore and
                        // its clamped base pitch. For example, Snare with pitch 60 gives Snare_60.
                        timbre.Name = p.Name + "_" + timbre.BasePitch.ToString();
                        // Removing the handler before adding it keeps Timbre_PropertyChanged
                        // attached exactly once, even if the timbre already had it.
                        timbre.PropertyChanged -= Timbre_PropertyChanged;
                        timbre.PropertyChanged += Timbre_PropertyChanged;
                        p.Timbres.Add(timbre);
                    }

                    // ApplyTimbre becomes the first timbre in the percussion's list, which may be
                    // an older timbre rather than one just pasted.
                    if (p.Timbres.Count > 0)
                    {
                        p.ApplyTimbre = p.Timbres[0];
                    }
                    else
                    {
                        break;
                    }
                    break;
                }
            }

            // No event is raised when no percussion in the current IDB has the given Number. The
            // project is still marked dirty below.
            if (changedPercussion != null && timbres.Count > 0)
            {
                IdbFileEventArgs changedEventArgs = new IdbFileEventArgs
                {
                    ChangedPercussion = changedPercussion
                };
                PercussionChanged?.Invoke(this, changedEventArgs);
            }

            _currentProject.IsDirty = true;
        }

        /// <summary>
        /// Sets the given timbre as the only timbre of the matching percussion, but only when that
        /// percussion has no ApplyTimbre yet. The percussion argument must not be null, because its
        /// Number is read for each percussion in the current IDB.
        /// </summary>
        public void AddTimbre(Percussion percussion, Timbre timbre)
        {
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                foreach (var item in _currentProject.CurrentIdbFile.Percussions)
                {
                    if (item.Number == percussion.Number)
                    {
                        // An existing ApplyTimbre makes the call a no-op apart from IsDirty being
                        // set below.
                        if (item.ApplyTimbre != null)
                        {
                            break;
                        }

                        timbre.Name = item.Name + "_" + timbre.BasePitch.ToString();
                        item.ApplyTimbre = timbre;
                        
                        // Clearing before adding leaves the new timbre as the single entry,
                        // replacing any timbres the percussion had without an ApplyTimbre. Unlike
                        // PasteTimbres and NewTimbre, no PropertyChanged handler is attached here.
                        item.Timbres.Clear();
                        item.Timbres.Add(timbre);

                        // The event carries the caller's percussion instance, not the matched item
                        // from the IDB.
                        IdbFileEventArgs fileEventArgs = new IdbFileEventArgs
                        {
                            ChangedPercussion = percussion,
                        };
                        fileEventArgs.Timbres.Add(timbre);
                        TimbreAdded?.Invoke(this, fileEventArgs);
                        break;
                    }
                }
                _currentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Builds a new timbre for the percussion, fills its amplitude envelopes from the wav file
        /// if one is given, and attaches encoder objects. It then appends the timbre to the
        /// matching percussion in the current IDB. With a null wavFile, the timbre keeps base pitch
        /// 24 and has no source or nodes.
        /// </summary>
        public void NewTimbre(Percussion percussion, WavFile wavFile)
        {
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                Timbre timbre = new Timbre();
                timbre.Number = percussion.Number;
                // The initial name uses the percussion number, unlike PasteTimbres and AddTimbre,
                // which use the base pitch.
                timbre.Name = percussion.Name + "_" + percussion.Number.ToString();

                timbre.BasePitch = 24;
                if (wavFile != null)
                {
                    timbre.SourceFile = wavFile;
                    if (wavFile.LoopRange != null)
                    {
                        // A new Range is built so that later edits to the timbre's loop do not
                        // change the wav file's range object.
                        timbre.LoopRange = new Range(wavFile.LoopRange.Start, wavFile.LoopRange.End);
                    }

                    // The original envelope spans indices 0 to originalDataPoints - 1, where
                    // originalDataPoints is half of SampleDataLength. For SampleDataLength 8000
                    // this gives nodes at 0 and 3999, both at amplitude 32767.
                    long originalDataPoints = wavFile.SampleDataLength / 2;
                    INode nodeOri1 = new LineNode(0, 32767);
                    INode nodeOri2 = new LineNode(originalDataPoints - 1, 32767);
                    timbre.OriginalDefaultAmplitudeNodes.Add(nodeOri1);
                    timbre.OriginalDefaultAmplitudeNodes.Add(nodeOri2);

                    // The default and editable lists get separate node objects, so editing one
                    // list does not move nodes in the other.
                    INode nodeOri3 = new LineNode(0, 32767);
                    INode nodeOri4 = new LineNode(originalDataPoints - 1, 32767);
                    timbre.OriginalAmplitudeNodes.Add(nodeOri3);
                    timbre.OriginalAmplitudeNodes.Add(nodeOri4);

                    // The file length in milliseconds is Samples.Count / SampleRate * 1000. A
                    // fractional value is rounded up: 11030 samples at 22050 Hz is about 500.23 ms
                    // and becomes 501. SynthesizeWavTime is only ever raised here, never lowered.
                    double fileTime = wavFile.Samples.Count / (double)wavFile.SampleRate * 1000;
                    if (fileTime > timbre.SynthesizeWavTime)
                    {
                        if (fileTime % 1 != 0)
                        {
                            fileTime = (int)fileTime + 1;
                        }
                        timbre.SynthesizeWavTime = fileTime;
                    }
                    // The synthesize envelope ends at the sample index that
                    // WavUtility.MsToSampleIndex returns for SynthesizeWavTime. Unlike the
                    // original envelope, this end is not reduced by one.
                    long finalDataPoints = WavUtility.MsToSampleIndex(timbre.SynthesizeWavTime, wavFile.SampleRate);
                    INode nodeSyn1 = new LineNode(0, 32767);
                    INode nodeSyn2 = new LineNode(finalDataPoints, 32767);
                    timbre.SynthesizeDefaultAmplitudeNodes.Add(nodeSyn1);
                    timbre.SynthesizeDefaultAmplitudeNodes.Add(nodeSyn2);

                    INode nodeSyn3 = new LineNode(0, 32767);
                    INode nodeSyn4 = new LineNode(finalDataPoints, 32767);
                    timbre.SynthesizeAmplitudeNodes.Add(nodeSyn3);
                    timbre.SynthesizeAmplitudeNodes.Add(nodeSyn4);
                    if (timbre.LoopRange != null)
                    {
                        if (timbre.LoopRange.Start > 0)
                        {
                            // A loop starting after sample 0 adds a third editable node at the
                            // loop start. Inserting at index 1 keeps the nodes ordered by abscissa
                            // between the two end points. The default list keeps only two nodes.
                            INode nodeSus = new LineNode(timbre.LoopRange.Start, 32767);
                            timbre.SynthesizeAmplitudeNodes.Insert(1, nodeSus);
                        }

                        //vox两段式默认设置
                        if (timbre.Mode == SynthesizeMode.HeadAndTail)
                        {
                            // In HeadAndTail mode, the attack/decay part covers everything before
                            // the loop start, e.g. 0..1200 for a loop starting at 1200.
                            timbre.AttackDecayRange = new Range(0, timbre.LoopRange.Start);
                        }
                    }
                    // When a wav file is given, the base pitch is set to the percussion number,
                    // replacing the default of 24.
                    timbre.BasePitch = percussion.Number;
                }
                
                // NY7 is the fallback series when the demo setting is null or is none of the three
                // recognised setting types.
                IcSeries icSeries = IcSeries.NY7;
                if (this._currentProject.DemoSettings.Current != null)
                {
                    IDemoSetting settings = this._currentProject.DemoSettings.Current;
                    if (settings is Ny5PlusDemoSetting)
                    {
                        icSeries = IcSeries.NY5Plus;
                    }
                    else if (settings is Ny6DemoSetting)
                    {
                        icSeries = IcSeries.NY6;
                    }
                    else if (settings is Nx1DemoSetting)
                    {
                        icSeries = IcSeries.NX1;
                    }
                }

                // GetEncodeAlgorithms lists the series that every existing pitch section and
                // timbre has an encoder for. Adding the current series ensures the new timbre is
                // encodable for the active IC as well.
                List<IcSeries> encodeAlgorithms = null;
                if (this._currentProject.CurrentIdbFile != null)
                {
                    encodeAlgorithms = GetEncodeAlgorithms(_currentProject.CurrentIdbFile);
                    if (encodeAlgorithms != null)
                    {
                        if (!encodeAlgorithms.Contains(icSeries))
                        {
                            encodeAlgorithms.Add(icSeries);
                        }
                    }
                }
                
                // The new timbre gets an encoder for every listed series. This keeps the invariant
                // GetEncodeAlgorithms checks: a series stays available only while every entry
                // carries its encoder.
                if (encodeAlgorithms != null && encodeAlgorithms.Count > 0)
                {
                    if (encodeAlgorithms.Contains(IcSeries.NX1))
                    {
                        timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        // NX1 defaults to M_LAW for the head and PCM for the tail. NY5Plus and NY6
                        // below use ADPCM5 and PCM, while the NY7 encoder is created without head
                        // or tail values.
                        timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.M_LAW;
                        timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                    }

                    if (encodeAlgorithms.Contains(IcSeries.NY5Plus))
                    {
                        timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                        timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                    }

                    if (encodeAlgorithms.Contains(IcSeries.NY6))
                    {
                        timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                        timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                    }

                    if (encodeAlgorithms.Contains(IcSeries.NY7))
                    {
                        timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                    }
                }
                else
                {
                    // In this branch only the encoder for the current series is created, and the
                    // other three are explicitly nulled.
                    if (icSeries == IcSeries.NX1)
                    {
                        timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        timbre.Ny5PlusEncodeAlgorithm = null;
                        timbre.Ny6EncodeAlgorithm = null;
                        timbre.Ny7EncodeAlgorithm = null;
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        timbre.NxpEncodeAlgorithm = null;
                        timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        timbre.Ny6EncodeAlgorithm = null;
                        timbre.Ny7EncodeAlgorithm = null;
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        timbre.NxpEncodeAlgorithm = null;
                        timbre.Ny5PlusEncodeAlgorithm = null;
                        timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        timbre.Ny7EncodeAlgorithm = null;
                    }
                    else
                    {
                        timbre.NxpEncodeAlgorithm = null;
                        timbre.Ny5PlusEncodeAlgorithm = null;
                        timbre.Ny6EncodeAlgorithm = null;
                        timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                    }
                }

                // The handler is added without a prior removal, which is fine because the timbre
                // object was created in this call.
                timbre.PropertyChanged += Timbre_PropertyChanged;
                // ApplyTimbre is set on the passed instance, while the timbre is appended to the
                // list of the percussion found by Number in the current IDB. If these are
                // different objects, each gets only one of the two changes.
                percussion.ApplyTimbre = timbre;
                foreach (var item in _currentProject.CurrentIdbFile.Percussions)
                {
                    if (item.Number == percussion.Number)
                    {
                        item.Timbres.Add(timbre);
                        IdbFileEventArgs fileEventArgs = new IdbFileEventArgs
                        {
                            ChangedPercussion = percussion,
                        };
                        fileEventArgs.Timbres.Add(timbre);
                        TimbreAdded?.Invoke(this, fileEventArgs);
                        _currentProject.IsDirty = true;
                        // Returning after the first match means at most one percussion receives
                        // the timbre. If none matches, no event fires and IsDirty is not set.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the timbre from the first percussion of the current IDB whose list contains it,
        /// matched by Contains on that list.
        /// </summary>
        public void RemoveTimbre(Timbre timbre)
        {
            if (timbre == null)
            {
                return;
            }
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                foreach (var percussion in _currentProject.CurrentIdbFile.Percussions)
                {
                    if (percussion.Timbres.Contains(timbre))
                    {
                        percussion.Timbres.Remove(timbre);
                        // ApplyTimbre is cleared even when it referred to a different timbre than
                        // the one removed.
                        percussion.ApplyTimbre = null;

                        IdbFileEventArgs fileEventArgs = new IdbFileEventArgs
                        {
                            ChangedPercussion = percussion,
                        };
                        fileEventArgs.Timbres.Add(timbre);
                        TimbreRemoved?.Invoke(this, fileEventArgs);
                        _currentProject.IsDirty = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same removal as RemoveTimbre to each listed timbre. Each removal raises its
        /// own TimbreRemoved event, and timbres not found in any percussion are skipped silently.
        /// </summary>
        public void RemoveTimbres(List<Timbre> timbres)
        {
            if (timbres == null)
            {
                return;
            }

            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                foreach (var timbre in timbres)
                {
                    foreach (var percussion in _currentProject.CurrentIdbFile.Percussions)
                    {
                        if (percussion.Timbres.Contains(timbre))
                        {
                            percussion.Timbres.Remove(timbre);
                            percussion.ApplyTimbre = null;

                            IdbFileEventArgs fileEventArgs = new IdbFileEventArgs
                            {
                                ChangedPercussion = percussion,
                            };
                            fileEventArgs.Timbres.Add(timbre);
                            TimbreRemoved?.Invoke(this, fileEventArgs);
                            _currentProject.IsDirty = true;
                            // Each timbre is removed from the first percussion that contains it,
                            // then the search moves on to the next timbre.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the given percussion and raises one TimbreRemoved event per timbre. The
        /// percussion instance is used directly and is not looked up in the current IDB.
        /// </summary>
        public void RemoveAllTimbres(Percussion percussion)
        {
            if (percussion == null)
            {
                return;
            }
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                percussion.ApplyTimbre = null;
                // The events are raised while percussion.Timbres is still being enumerated and
                // before it is cleared. Handlers still see every timbre in the list, and they run
                // during that enumeration.
                foreach (var item in percussion.Timbres)
                {
                    IdbFileEventArgs fileEventArgs = new IdbFileEventArgs
                    {
                        ChangedPercussion = percussion,
                    };
                    fileEventArgs.Timbres.Add(item);
                    TimbreRemoved?.Invoke(this, fileEventArgs);
                }

                percussion.Timbres.Clear();
                // IsDirty is set even when the percussion had no timbres.
                _currentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Collects error messages describing why the incoming IDB cannot be merged into the
        /// current one. An empty list means no conflict was found, but it is also returned when
        /// there is nothing to check.
        /// </summary>
        public List<Message> CheckMergeIdb(IdbFile idbFile)
        {
            List<Message> messages = new List<Message>();
            if (idbFile == null || _currentProject == null || _currentProject.CurrentIdbFile == null)
            {
                return messages;
            }
            
            IDemoSetting settings = this._currentProject.DemoSettings.Current;
            // Conflicts reported by CanAddIdb end the check early, so name conflicts are not
            // reported alongside them. In that case the temp directory below is not recorded
            // either.
            List<Message> mts = CanAddIdb(settings, idbFile);
            if (mts != null && mts.Count > 0)
            {
                messages.AddRange(mts);
                return messages;
            }

            //检查ev1冲突
            IdbFile currentIdbFile = this._currentProject.CurrentIdbFile;
            // Incoming files are matched against the current IDB's files by bare file name,
            // ignoring case and directories. Each incoming file yields at most one message 1002,
            // which carries the current IDB's spelling of the name.
            foreach (var item in idbFile.Ev1Files)
            {
                string ev1Name = Path.GetFileName(item.FilePath).ToLower();
                foreach (var sourceEv1File in currentIdbFile.Ev1Files)
                {
                    string sEv1Name = Path.GetFileName(sourceEv1File.FilePath);
                    if (ev1Name == sEv1Name.ToLower())
                    {
                        string name = sEv1Name;
                        string errorMsg = MessageService.GetMessage(1002, name);
                        Message message = new Message()
                        {
                            Type = MessageType.Error,
                            Number = 1002,
                            Description = errorMsg
                        };
                        messages.Add(message);
                        break;
                    }
                }
            }

            //检查ev2冲突
            foreach (var item in idbFile.Ev2Files)
            {
                string ev2Name = Path.GetFileName(item.FilePath).ToLower();
                foreach (var sourceEv2File in currentIdbFile.Ev2Files)
                {
                    string sEv2Name = Path.GetFileName(sourceEv2File.FilePath);
                    if (ev2Name == sEv2Name.ToLower())
                    {
                        string name = sEv2Name;
                        string errorMsg = MessageService.GetMessage(1002, name);
                        Message message = new Message()
                        {
                            Type = MessageType.Error,
                            Number = 1002,
                            Description = errorMsg
                        };
                        messages.Add(message);
                        break;
                    }
                }
            }

            //检查source冲突
            foreach (var item in idbFile.SourceFiles)
            {
                string sourceName = Path.GetFileName(item.FilePath).ToLower();
                foreach (var si in currentIdbFile.SourceFiles)
                {
                    string sSourceName = Path.GetFileName(si.FilePath);
                    if (sourceName == sSourceName.ToLower())
                    {
                        string name = sSourceName;
                        string errorMsg = MessageService.GetMessage(1002, name);
                        Message message = new Message()
                        {
                            Type = MessageType.Error,
                            Number = 1002,
                            Description = errorMsg
                        };
                        messages.Add(message);
                        break;
                    }
                }
            }

            // Envelope file names are checked only when the project is NY5Plus Lite and the
            // incoming IDB is of ReducedMidi type.
            if (settings is Ny5PlusDemoSetting && (settings as Ny5PlusDemoSetting).Type == ProjectType.Lite && idbFile.Type == IdbType.ReducedMidi)
            {
                //检查envelopeFile冲突
                foreach (var item in idbFile.EnvFiles)
                {
                    string envelopeName = Path.GetFileName(item.FilePath).ToLower();
                    foreach (var ce in currentIdbFile.EnvFiles)
                    {
                        string cEnvName = Path.GetFileName(ce.FilePath);
                        if (envelopeName == cEnvName.ToLower())
                        {
                            string name = cEnvName;
                            string errorMsg = MessageService.GetMessage(1002, name);
                            Message message = new Message()
                            {
                                Type = MessageType.Error,
                                Number = 1002,
                                Description = errorMsg
                            };
                            messages.Add(message);
                            break;
                        }
                    }
                }
            }

            // When conflicts were found, the incoming IDB's temp directory is recorded once in
            // _idbTempDirectories. The Contains check prevents the same directory from being added
            // twice on repeated checks.
            if (messages.Count > 0 && !this._idbTempDirectories.Contains(idbFile.TempDirectory))
            {
                this._idbTempDirectories.Add(idbFile.TempDirectory);
            }
            return messages;
        }

        /// <summary>
        /// Opens the IDB at the given path and passes it to MergeIdb, then marks the project dirty.
        /// No conflict check is run here, since CheckMergeIdb is a separate call. If OpenNewIdbFile
        /// returns null, nothing happens.
        /// </summary>
        public void CombineIdb(string filePath)
        {
            IdbFile idbFile = OpenNewIdbFile(filePath);
            if (idbFile != null)
            {
                MergeIdb(idbFile);

                if (this._currentProject != null)
                {
                    this._currentProject.IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Same as the path overload, but for an IDB object the caller already holds.
        /// </summary>
        public void CombineIdb(IdbFile idbFile)
        {
            if (idbFile != null)
            {
                MergeIdb(idbFile);

                if (this._currentProject != null)
                {
                    this._currentProject.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Forces every pitch value in the IDB into the range of the series that GetIcSeries
        /// derives from the settings. It uses the same limits as PasteTimbres. The idbFile argument
        /// must not be null.
        /// </summary>
        public void CorrectPitchRangeByIcSeries(IdbFile idbFile, IDemoSetting settings)
        {
            IcSeries icSeries = GetIcSeries(settings);
            int minPitch = PitchUtility.SupportedMinPitchNumber;
            int maxPitch = PitchUtility.SupportedMaxPitchNumber;
            if (icSeries == IcSeries.NX1)
            {
                minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
                maxPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (icSeries == IcSeries.NY5Plus && (settings as Ny5PlusDemoSetting).Type == ProjectType.Lite)
            {
                minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                maxPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
            }

            foreach (var inst in idbFile.Instruments)
            {
                // Base, minimum and maximum pitch are clamped independently. This can leave
                // MinPitch above MaxPitch, which the check below repairs.
                foreach (var pitchSection in inst.PitchSections)
                {
                    if (pitchSection.BasePitch < minPitch)
                    {
                        pitchSection.BasePitch = minPitch;
                    }
                    else if(pitchSection.BasePitch > maxPitch)
                    {
                        pitchSection.BasePitch = maxPitch;
                    }

                    if (pitchSection.MinPitch < minPitch)
                    {
                        pitchSection.MinPitch = minPitch;
                    }
                    else if (pitchSection.MinPitch > maxPitch)
                    {
                        pitchSection.MinPitch = maxPitch;
                    }

                    if (pitchSection.MaxPitch < minPitch)
                    {
                        pitchSection.MaxPitch = minPitch;
                    }
                    else if (pitchSection.MaxPitch > maxPitch)
                    {
                        pitchSection.MaxPitch = maxPitch;
                    }

                    // An inverted range collapses to a single pitch: whichever bound is closer to
                    // BasePitch, with ties going to MinPitch. With limits 36 to 84, Min 90, Max 40
                    // and Base 50, Min becomes 84. Since |84-50| = 34 exceeds |40-50| = 10, both
                    // bounds become 40.
                    if (pitchSection.MinPitch > pitchSection.MaxPitch)
                    {
                        if (Math.Abs(pitchSection.MinPitch - pitchSection.BasePitch) <= Math.Abs(pitchSection.MaxPitch - pitchSection.BasePitch))
                        {
                            pitchSection.MaxPitch = pitchSection.MinPitch;
                        }
                        else
                        {
                            pitchSection.MinPitch = pitchSection.MaxPitch;
                        }
                    }
                }
            }
            // Percussion timbres have only a base pitch, so only that value is clamped.
            foreach (var perc in idbFile.Percussions)
            {
                foreach (var timbre in perc.Timbres)
                {
                    if (timbre.BasePitch < minPitch)
                    {
                        timbre.BasePitch = minPitch;
                    }
                    else if (timbre.BasePitch > maxPitch)
                    {
                        timbre.BasePitch = maxPitch;
                    }
                }
            }
        }

        /// <summary>
        /// 单波形无需多节点,删除额外节点
        /// </summary>
        public void CorrectSustainWithoutMultiNode(IdbFile idbFile)
        {
            // For each pitch section, each percussion timbre and each ApplyTimbre, removes the
            // synthesize nodes strictly between the sustain start and end nodes. It uses the same
            // backward scan as PasteTimbres. A null IDB is ignored.
            if (idbFile != null)
            {
                foreach (var inst in idbFile.Instruments)
                {
                    foreach (var pitchSection in inst.PitchSections)
                    {
                        if (pitchSection.SustainRange != null)
                        {
                            //删除所处区间采样点
                            int startIndex = -1;
                            int endIndex = -1;
                            for (int j = pitchSection.SynthesizeAmplitudeNodes.Count - 1; j >= 0; j--)
                            {
                                INode pointNode = pitchSection.SynthesizeAmplitudeNodes[j];
                                if (pointNode.Abscissa == pitchSection.SustainRange.End)
                                {
                                    endIndex = j;
                                }
                                else if (pointNode.Abscissa == pitchSection.SustainRange.Start)
                                {
                                    startIndex = j;
                                    break;
                                }
                            }
                            // After one pass the start and end nodes are adjacent, so the gap test
                            // fails and running the correction again removes nothing.
                            if (startIndex != -1 && endIndex != -1 && endIndex - startIndex > 1)
                            {
                                startIndex++;
                                endIndex--;
                                if (startIndex <= endIndex)
                                {
                                    pitchSection.SynthesizeAmplitudeNodes.RemoveRange(startIndex, endIndex - startIndex + 1);
                                }
                            }
                        }
                    }
                }
                // Timbres in each percussion's list are corrected first, then its ApplyTimbre.
                // When ApplyTimbre is also in the list, the second pass finds its nodes already
                // adjacent and leaves them unchanged.
                foreach (var perc in idbFile.Percussions)
                {
                    foreach (var timbre in perc.Timbres)
                    {
                        if (timbre.SustainRange != null)
                        {
                            //删除所处区间采样点
                            int startIndex = -1;
                            int endIndex = -1;
                            for (int j = timbre.SynthesizeAmplitudeNodes.Count - 1; j >= 0; j--)
                            {
                                INode pointNode = timbre.SynthesizeAmplitudeNodes[j];
                                if (pointNode.Abscissa == timbre.SustainRange.End)
                                {
                                    endIndex = j;
                                }
                                else if (pointNode.Abscissa == timbre.SustainRange.Start)
                                {
                                    startIndex = j;
                                    break;
                                }
                            }
                            if (startIndex != -1 && endIndex != -1 && endIndex - startIndex > 1)
                            {
                                startIndex++;
                                endIndex--;
                                if (startIndex <= endIndex)
                                {
                                    timbre.SynthesizeAmplitudeNodes.RemoveRange(startIndex, endIndex - startIndex + 1);
                                }
                            }
                        }
                    }
                    if (perc.ApplyTimbre != null && perc.ApplyTimbre.SustainRange != null)
                    {
                        //删除所处区间采样点
                        int startIndex = -1;
                        int endIndex = -1;
                        for (int j = perc.ApplyTimbre.SynthesizeAmplitudeNodes.Count - 1; j >= 0; j--)
                        {
                            INode pointNode = perc.ApplyTimbre.SynthesizeAmplitudeNodes[j];
                            if (pointNode.Abscissa == perc.ApplyTimbre.SustainRange.End)
                            {
                                endIndex = j;
                            }
                            else if (pointNode.Abscissa == perc.ApplyTimbre.SustainRange.Start)
                            {
                                startIndex = j;
                                break;
                            }
                        }
                        if (startIndex != -1 && endIndex != -1 && endIndex - startIndex > 1)
                        {
                            startIndex++;
                            endIndex--;
                            if (startIndex <= endIndex)
                            {
                                perc.ApplyTimbre.SynthesizeAmplitudeNodes.RemoveRange(startIndex, endIndex - startIndex + 1);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the IC series for which every pitch section and every percussion timbre in the
        /// IDB has a non-null encoder object. The series are listed in the order NY5Plus, NY6, NY7,
        /// NX1. The method never returns null.
        /// </summary>
        public List<IcSeries> GetEncodeAlgorithms(IdbFile idbFile)
        {
            List<IcSeries> encodeAlgorithms = new List<IcSeries>();
            if (idbFile != null)
            {
                // The total counts pitch sections plus the timbres in each percussion's list.
                // ApplyTimbre is not counted separately.
                int instCount = 0;
                foreach (var item in idbFile.Instruments)
                {
                    instCount += item.PitchSections.Count;
                }
                foreach (var item in idbFile.Percussions)
                {
                    instCount += item.Timbres.Count;
                }
                // An IDB with no entries, or a null IDB, yields an empty list rather than every
                // series.
                if (instCount == 0)
                {
                    return encodeAlgorithms;
                }

                // One count per series of the entries carrying that series' encoder. Each count is
                // compared with the total below.
                int ny5CalcCount = 0;
                foreach (var inst in idbFile.Instruments)
                {
                    foreach (var pitchSection in inst.PitchSections)
                    {
                        if (pitchSection.Ny5PlusEncodeAlgorithm != null)
                        {
                            ny5CalcCount++;
                        }
                    }
                }
                foreach (var perc in idbFile.Percussions)
                {
                    foreach (var timbre in perc.Timbres)
                    {
                        if (timbre.Ny5PlusEncodeAlgorithm != null)
                        {
                            ny5CalcCount++;
                        }
                    }
                }

                int ny6CalcCount = 0;
                foreach (var inst in idbFile.Instruments)
                {
                    foreach (var pitchSection in inst.PitchSections)
                    {
                        if (pitchSection.Ny6EncodeAlgorithm != null)
                        {
                            ny6CalcCount++;
                        }
                    }
                }
                foreach (var perc in idbFile.Percussions)
                {
                    foreach (var timbre in perc.Timbres)
                    {
                        if (timbre.Ny6EncodeAlgorithm != null)
                        {
                            ny6CalcCount++;
                        }
                    }
                }

                int ny7CalcCount = 0;
                foreach (var inst in idbFile.Instruments)
                {
                    foreach (var pitchSection in inst.PitchSections)
                    {
                        if (pitchSection.Ny7EncodeAlgorithm != null)
                        {
                            ny7CalcCount++;
                        }
                    }
                }
                foreach (var perc in idbFile.Percussions)
                {
                    foreach (var timbre in perc.Timbres)
                    {
                        if (timbre.Ny7EncodeAlgorithm != null)
                        {
                            ny7CalcCount++;
                        }
                    }
                }

                int nxpCalcCount = 0;
                foreach (var inst in idbFile.Instruments)
                {
                    foreach (var pitchSection in inst.PitchSections)
                    {
                        if (pitchSection.NxpEncodeAlgorithm != null)
                        {
                            nxpCalcCount++;
                        }
                    }
                }
                foreach (var perc in idbFile.Percussions)
                {
                    foreach (var timbre in perc.Timbres)
                    {
                        if (timbre.NxpEncodeAlgorithm != null)
                        {
                            nxpCalcCount++;
                        }
                    }
                }

                // A series is included only when its count equals the total. Example: with three
                // entries that all have a NY7 encoder and two of which have a NY6 encoder, the
                // result is just NY7.
                if (instCount == ny5CalcCount)
                {
                    encodeAlgorithms.Add(IcSeries.NY5Plus);
                }
                if (instCount == ny6CalcCount)
                {
                    encodeAlgorithms.Add(IcSeries.NY6);
                }
                if (instCount == ny7CalcCount)
                {
                    encodeAlgorithms.Add(IcSeries.NY7);
                }
                if (instCount == nxpCalcCount)
                {
                    encodeAlgorithms.Add(IcSeries.NX1);
                }
            }
            return encodeAlgorithms;
        }
    }
}
