/*
 * Reads IDB files into the in-memory IdbFile model on a BackgroundWorker. The completion handler
 * then checks them and adds them to the project. A .sf2 or .idb path is first converted into an
 * .idb3 file in the IDB directory; any other path is opened as IDB3 directly. Its XML description
 * is read, and its embedded files are extracted into a temp directory that is recorded for the
 * service. WAV sources, envelope files, instruments with pitch sections and percussions with
 * timbres are then rebuilt from the XML while progress is reported. Per-file failures become
 * messages on the argument, which is handed back as the result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using Nyquest.Audio;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Idb3;
using Nyquest.Audio.Core;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region AddIdbFilesBackgroundWorker

        /// <summary>
        /// 导入IDB文件后台线程做的事情（用线程只是防止界面假死）
        /// </summary>
        private void AddIdbFilesBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets the worker thread's culture from the UI language before any message text is
            // looked up below.
            SetThreadCulture(UiService.LanguageType);

            // The argument must be an IdbFileEventArgs. Its Messages and Result gather per-file
            // failures, and the same object is returned as e.Result at the end.
            IdbFileEventArgs addIdbFileResult = e.Argument as IdbFileEventArgs;
            List<string> idbFilePathes = addIdbFileResult.IdbFilePathes;
            List<IdbFile> idbFiles = new List<IdbFile>();

            // The first 10 percent is reported before any file is read. The other 90 is shared out
            // over the files.
            double completedPercent = 10;
            // ReportProgress is called only while the worker reports itself busy. The same guard
            // comes back before every report below.
            if (_addIdbFilesBackgroundWorker.IsBusy)
            {
                _addIdbFilesBackgroundWorker.ReportProgress((int)completedPercent);
            }

            // With 3 paths each file gets 30 points. With no paths the division yields infinity,
            // which is never used because the loop body does not run; only 10 and 100 are then
            // reported.
            double perPercent = 90d / idbFilePathes.Count;
            foreach (string path in idbFilePathes)
            {
                // Cancellation is checked only before a file starts. On cancel e.Result stays
                // unset, so the files read so far are dropped, and the completion handler returns
                // on Cancelled.
                if (_addIdbFilesBackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                // Ends up as the IDB3 file actually read: the converted copy for .sf2 and .idb, or
                // the given path itself for any other extension.
                string oldIdbOrSf2FilePath = path;

                // Lower-cased so the extension test ignores case; SONG.SF2 takes the SF2 branch.
                string extension = path.ToLower();
                try
                {
                    if (extension.EndsWith(".sf2"))
                    {
                        SF2ToIDB2Converter converter = new SF2ToIDB2Converter(path);
                        // The converted file keeps the source's base name with an .idb3 extension
                        // and is written into the IDB directory.
                        string name = Path.GetFileNameWithoutExtension(path) + ".idb3";
                        oldIdbOrSf2FilePath = Path.Combine(GetIdbFileDirectory(), name);

                        converter.ConvertToIdb2(oldIdbOrSf2FilePath);
                    }
                    else if (extension.EndsWith(".idb"))
                    {
                        string name = Path.GetFileNameWithoutExtension(path) + ".idb3";
                        oldIdbOrSf2FilePath = Path.Combine(GetIdbFileDirectory(), name);
                        // An old .idb file goes through the same renaming and is converted by
                        // ConvertIdbFileToIdb3File instead of the SF2 converter.
                        ConvertIdbFileToIdb3File(path, oldIdbOrSf2FilePath);
                    }
                }
                catch (System.Exception ex)
                {
                    // A failed conversion adds message 1017 naming the file, sets Result to false
                    // and moves on to the next path. The completion handler then adds none of the
                    // files, because a message is present.
                    string error = ex.Message;

                    string fileName = Path.GetFileName(path);
                    string errorString = MessageService.GetMessage(1017, fileName);
                    Message message = new Message() { Type = MessageType.Error, Description = errorString };
                    addIdbFileResult.Messages.Add(message);

                    addIdbFileResult.Result = false;
                    continue;
                }

                // The file's share is split 8:1:1 between source files, instruments and
                // percussions. A 30-point share gives 24, 3 and 3 points.
                double avgPercent = perPercent * 8 / 10;
                double tempAvgPercent = perPercent * 1 / 10;
                double soundInfoAvgPercent = perPercent * 1 / 10;

                IdbFile idbFile = new IdbFile();
                idbFile.FilePath = oldIdbOrSf2FilePath;
                Idb3File idb3File = new Idb3File(oldIdbOrSf2FilePath);
                // No try surrounds this read. An error here ends the whole DoWork and reaches the
                // completion handler as e.Error, which reports IDB00058.
                Idb3XmlFile idb3XmlFile = idb3File.ReadIdbFile();
                idbFile.FormatVersion = idb3XmlFile.FormatVersion;
                // Only ReducedMidi is mapped; any other XML type leaves the IdbFile's Type as it
                // was created.
                if (idb3XmlFile.Type == Nyquest.Audio.Idb3.IdbType.ReducedMidi)
                {
                    idbFile.Type = IdbType.ReducedMidi;
                }

                if (idb3XmlFile.IdbFileInfo != null)
                {
                    // The file info is copied only when the XML carries one.
                    GetIdbFileInfo(idbFile, idb3XmlFile.IdbFileInfo);
                }

                string tempDirectoryPath = AppUtility.GetTempDirectory();
                try
                {
                    idb3File.ExtractAllSourceFiles(new Nyquest.MIDIConverter.FileOutputStreamProvider(tempDirectoryPath));
                }
                catch (Exception ex)
                {
                    // An extraction failure disposes the IDB3 file and reports message 1017 the
                    // same way as a conversion failure. Its temp directory is not recorded,
                    // because the loop continues before that step.
                    string strMsg = ex.Message;
                    idb3File.Dispose();

                    string extractFileName = Path.GetFileName(path);
                    string extractErrorString = MessageService.GetMessage(1017, extractFileName);
                    Message extractMessage = new Message() { Type = MessageType.Error, Description = extractErrorString };
                    addIdbFileResult.Messages.Add(extractMessage);

                    addIdbFileResult.Result = false;
                    continue;
                }
                //添加到临时文件夹中
                idbFile.TempDirectory = tempDirectoryPath;
                // _idbTempDirectories is a field shared with the rest of the service, and a path
                // already in it is not added twice.
                if (!_idbTempDirectories.Contains(tempDirectoryPath))
                {
                    _idbTempDirectories.Add(tempDirectoryPath);
                }


                //导入波形数据
                if (idb3XmlFile.SourceFiles.Count == 0)
                {
                    // Without source files, the whole 80 percent part of the share is added in one
                    // step.
                    completedPercent += avgPercent;
                    if (_addIdbFilesBackgroundWorker.IsBusy)
                    {
                        _addIdbFilesBackgroundWorker.ReportProgress((int)completedPercent);
                    }
                }
                else
                {
                    // Positions of XML source entries whose file is missing or lies outside the
                    // temp directory. They are removed from the XML list after the loop.
                    List<int> removeSourceFileIndexes = new List<int>();
                    // Each source entry advances progress by an equal part; 24 points over 4
                    // entries is 6 each.
                    double preAvgSourceFilePercent = avgPercent / idb3XmlFile.SourceFiles.Count;

                    // WAV base pitches are clamped to a range chosen by the current setting's IC
                    // series. The general supported range applies by default, the Nx1 range for
                    // NX1, and the Ny5Plus tone range only for a Lite NY5Plus project. A NY5Plus
                    // MIDI project keeps the general range.
                    int ic_basePitch_minValue = PitchUtility.SupportedMinPitchNumber;
                    int ic_basePitch_maxValue = PitchUtility.SupportedMaxPitchNumber;
                    IcSeries iCSeries = GetIcSeries(_currentProject.DemoSettings.Current);
                    switch (iCSeries)
                    {
                        case IcSeries.NX1:
                            ic_basePitch_minValue = PitchUtility.Nx1SupportedMinPitchNumber;
                            ic_basePitch_maxValue = PitchUtility.Nx1SupportedMaxPitchNumber;
                            break;
                        case IcSeries.NY5Plus:
                            if ((GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                            {
                                ic_basePitch_minValue = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                                ic_basePitch_maxValue = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                            }
                            break;
                    }

                    foreach (var srcFile in idb3XmlFile.SourceFiles)
                    {
                        // Entry names come from the XML, so the combined path must resolve inside
                        // the temp directory before it is read. A name such as ..\x.wav resolves
                        // outside and is treated like a missing file.
                        string sourceFile = Path.Combine(tempDirectoryPath, srcFile.Name);
                        if (IsPathInsideDirectory(tempDirectoryPath, sourceFile) && File.Exists(sourceFile))
                        {
                            AudioReadConfigure configure = new AudioReadConfigure()
                            {
                                FileType = Nyquest.Core.FileType.Wav,
                                IsReadFormat = true,
                            };
                            // The source is read as WAV, and its format fields are copied into the
                            // model's own WavFile below.
                            Nyquest.Audio.Core.WavFile wavFile = AudioManager.Read(sourceFile, configure).AudioSource as Nyquest.Audio.Core.WavFile;

                            WavFile wav = new WavFile();
                            wav.AverageBytesPerSecond = wavFile.Format.AverageBytesPerSecond;
                            wav.BitsPerSample = wavFile.Format.BitsPerSample;
                            wav.BlockAlign = wavFile.Format.BlockAlign;
                            wav.Channels = wavFile.Format.ChannelCount;
                            wav.FilePath = sourceFile;
                            wav.Name = srcFile.Name;
                            wav.SampleRate = wavFile.Format.SamplesPerSecond;
                            // Stored as twice the sample count, so the pitch section code divides
                            // by 2 to get the count back. For example, 1000 samples are stored as
                            // 2000.
                            wav.SampleDataLength = wavFile.Format.SampleCount * 2;
                            // Starts as the WAV's MIDI unity note, then is clamped into the range
                            // chosen above. If that range were 36 to 96, a unity note of 20 would
                            // become 36 and one of 100 would become 96.
                            wav.BasePitch = wavFile.MidiUnityNote;

                            if (wav.BasePitch < ic_basePitch_minValue)
                            {
                                wav.BasePitch = ic_basePitch_minValue;
                            }
                            else if (wav.BasePitch > ic_basePitch_maxValue)
                            {
                                wav.BasePitch = ic_basePitch_maxValue;
                            }

                            // Samples are copied one by one into the model's own list.
                            foreach (short d in wavFile.SampleDatas)
                            {
                                wav.Samples.Add(d);
                            }

                            if (wavFile.HasLoopSection)
                            {
                                // A loop stored with start and end swapped is put back in order.
                                // Loop points 900 and 100 give the range 100 to 900.
                                int start = Math.Min(wavFile.LoopStart, wavFile.LoopEnd);
                                int end = Math.Max(wavFile.LoopStart, wavFile.LoopEnd);
                                wav.LoopRange = new Range(start, end);
                            }
                            else
                            {
                                // Without a loop the whole sound is the loop range; 1000 samples
                                // give 0 to 999.
                                wav.LoopRange = new Range(0, wavFile.Format.SampleCount - 1);
                            }

                            idbFile.SourceFiles.Add(wav);
                        }
                        else
                        {
                            // The position is recorded instead of removing the entry at once,
                            // because the list is still being enumerated.
                            int removeIndex = idb3XmlFile.SourceFiles.IndexOf(srcFile);
                            removeSourceFileIndexes.Add(removeIndex);
                        }


                        // Progress advances for every entry, skipped or not, so the source part of
                        // the share is always fully used.
                        completedPercent += preAvgSourceFilePercent;
                        if (_addIdbFilesBackgroundWorker.IsBusy)
                        {
                            _addIdbFilesBackgroundWorker.ReportProgress((int)completedPercent);
                        }
                    }

                    if (removeSourceFileIndexes.Count > 0)
                    {
                        // Positions are removed from the highest down. In ascending order each
                        // removal would shift the later ones: removing 1 and then 3 from five
                        // entries would drop the original entry at 4.
                        removeSourceFileIndexes.Reverse();
                        foreach (var index in removeSourceFileIndexes)
                        {
                            idb3XmlFile.SourceFiles.RemoveAt(index);
                        }
                    }
                    removeSourceFileIndexes = null;
                }



                //导入ev1
                if (idb3XmlFile.Ev1Files != null)
                {
                    // Ev1 and Ev2 files are opened without a try, so one that fails there ends the
                    // whole DoWork with an error. Missing or outside files are simply skipped.
                    foreach (var env in idb3XmlFile.Ev1Files)
                    {
                        string sourceFile = Path.Combine(tempDirectoryPath, env.Name);
                        if (IsPathInsideDirectory(tempDirectoryPath, sourceFile) && File.Exists(sourceFile))
                        {
                            var envFile = OpenEnvFileEx(sourceFile);
                            idbFile.Ev1Files.Add(envFile);
                        }
                    }
                }


                //导入ev2
                if (idb3XmlFile.Ev2Files != null)
                {
                    foreach (var env in idb3XmlFile.Ev2Files)
                    {
                        string sourceFile = Path.Combine(tempDirectoryPath, env.Name);
                        if (IsPathInsideDirectory(tempDirectoryPath, sourceFile) && File.Exists(sourceFile))
                        {
                            var envFile = OpenEnvFileEx(sourceFile);
                            idbFile.Ev2Files.Add(envFile);
                        }
                    }
                }


                //导入env
                if (idb3XmlFile.EnvFiles != null)
                {
                    // ADSR envelope files are read inside a try. One that throws or loads as null
                    // is left out, and the IDB file is still added without it.
                    foreach (var env in idb3XmlFile.EnvFiles)
                    {
                        string sourceFile = Path.Combine(tempDirectoryPath, env.Name);
                        if (IsPathInsideDirectory(tempDirectoryPath, sourceFile) && File.Exists(sourceFile))
                        {
                            try
                            {
                                AdsrEnvFile envFile = OpenAdsrEnvFile(sourceFile);
                                if (envFile != null)
                                {
                                    idbFile.EnvFiles.Add(envFile);
                                }
                            }
                            catch (Exception er)
                            {
                                //发生错误了？例如时间值不是递增的
                                string msg = er.Message;
                            }
                        }
                    }
                }


                //添加instrument
                if (idb3XmlFile.Instruments.Count == 0)
                {
                    // An XML with no instruments still yields one empty Instrument per name in
                    // InstrumentPatchNames, numbered by position. That takes the whole instrument
                    // part of the progress at once.
                    for (int i = 0; i < InstrumentPatchNames.Length; i++)
                    {
                        Instrument ins = new Instrument();
                        ins.Name = InstrumentPatchNames[i];
                        ins.Number = i;
                        idbFile.Instruments.Add(ins);
                    }

                    completedPercent += tempAvgPercent;
                    if (_addIdbFilesBackgroundWorker.IsBusy)
                    {
                        _addIdbFilesBackgroundWorker.ReportProgress((int)completedPercent);
                    }
                }
                else
                {
                    //添加instrument
                    double preAvgPitchSectionPercent = tempAvgPercent / InstrumentPatchNames.Length;
                    // One instrument is built for every name in InstrumentPatchNames, in that
                    // order, so the list always has that many entries. An XML instrument only
                    // fills the entry with the same Number; XML numbers outside the name list are
                    // ignored.
                    for (int i = 0; i < InstrumentPatchNames.Length; i++)
                    {
                        Instrument ins = new Instrument();
                        ins.Name = InstrumentPatchNames[i];
                        ins.Number = i;

                        foreach (var p in idb3XmlFile.Instruments)
                        {
                            // Only the first XML instrument with a matching Number is used,
                            // because of the break after its sub patches.
                            if (p.Number == ins.Number)
                            {
                                //无论是否有效音色都要Number递增，保证对应音色号
                                int subNumber = 0;
                                foreach (var subPatch in p.SubPatches)
                                {
                                    PitchSection section = new PitchSection();
                                    section.BasePitch = Convert.ToInt32(subPatch.BasePitch);
                                    section.MaxPitch = Convert.ToInt32(subPatch.MaxPitch);
                                    section.MinPitch = Convert.ToInt32(subPatch.MinPitch);
                                    if (subPatch.LoopRange != null)
                                    {
                                        section.LoopRange = new Range(subPatch.LoopRange.StartIndex, subPatch.LoopRange.EndIndex);
                                    }
                                    // An unknown SynthesizeMode string leaves the section's Mode
                                    // as created.
                                    if (subPatch.SynthesizeMode == "HeadOnly")
                                    {
                                        section.Mode = SynthesizeMode.HeadOnly;
                                    }
                                    else if (subPatch.SynthesizeMode == "Head+Tail")
                                    {
                                        section.Mode = SynthesizeMode.HeadAndTail;
                                    }
                                    else if (subPatch.SynthesizeMode == "TailOnly")
                                    {
                                        section.Mode = SynthesizeMode.TailOnly;
                                    }
                                    section.Name = subPatch.Name;
                                    // subNumber also counts sub patches dropped later for having
                                    // no source, so the kept Numbers can have gaps. If the second
                                    // of three sub patches has no source, the kept sections are 0
                                    // and 2.
                                    section.Number = subNumber;
                                    subNumber++;
                                    //编码算法
                                    if (subPatch.EncodingMode.NY5PlusEncodingFactor != null)
                                    {
                                        section.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                        {
                                            section.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            section.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "ADPCM5")
                                        {
                                            section.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            section.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    else
                                    {
                                        section.Ny5PlusEncodeAlgorithm = null;
                                    }

                                    if (subPatch.EncodingMode.NY6EncodingFactor != null)
                                    {
                                        section.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                                        if (subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5")
                                        {
                                            section.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            section.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5")
                                        {
                                            section.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            section.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    else
                                    {
                                        section.Ny6EncodeAlgorithm = null;
                                    }

                                    // The NY7 factor accepts DPCM and PCM rather than ADPCM5 and
                                    // PCM.
                                    if (subPatch.EncodingMode.NY7EncodingFactor != null)
                                    {
                                        section.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                                        if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "DPCM")
                                        {
                                            section.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.DPCM;
                                        }
                                        else if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            section.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "DPCM")
                                        {
                                            section.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.DPCM;
                                        }
                                        else if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            section.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    else
                                    {
                                        section.Ny7EncodeAlgorithm = null;
                                    }

                                    // The NXP factor also accepts M_LAW and PCM8 for head and
                                    // tail.
                                    if (subPatch.EncodingMode.NXPEncodingFactor != null)
                                    {
                                        section.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                        if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                        {
                                            section.NxpEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            section.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW")
                                        {
                                            section.NxpEncodeAlgorithm.Head = EncodeAlgorithm.M_LAW;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM8")
                                        {
                                            section.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM8;
                                        }
                                        if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "ADPCM5")
                                        {
                                            section.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            section.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW")
                                        {
                                            section.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.M_LAW;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM8")
                                        {
                                            section.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM8;
                                        }
                                    }
                                    else
                                    {
                                        section.NxpEncodeAlgorithm = null;
                                    }


                                    //关联的源文件
                                    foreach (WavFile sourceFile in idbFile.SourceFiles)
                                    {
                                        // Matched by exact, case-sensitive file name against the
                                        // WAVs loaded above. A sub patch whose file was skipped
                                        // there gets no source and is dropped below.
                                        if (Path.GetFileName(sourceFile.FilePath) == subPatch.SourceFile)
                                        {
                                            section.SourceFile = sourceFile;
                                            break;
                                        }
                                    }


                                    //节点信息通过SourceFile设置
                                    if (section.SourceFile != null)
                                    {
                                        // Recovers the sample count from the doubled length stored
                                        // earlier. A SampleDataLength of 2000 gives 1000 samples,
                                        // so the last index is 999.
                                        long sampleCount = section.SourceFile.SampleDataLength / 2;
                                        double totalTime = (double)sampleCount / (double)section.SourceFile.SampleRate;
                                        //读取原始的节点
                                        section.OriginalDefaultAmplitudeNodes.Clear();
                                        // The default original envelope is flat at 32767, the
                                        // largest 16-bit sample value, from the first sample to
                                        // the last.
                                        INode start = new LineNode(0, 32767);
                                        INode end = new LineNode(sampleCount - 1, 32767);
                                        section.OriginalDefaultAmplitudeNodes.Add(start);
                                        section.OriginalDefaultAmplitudeNodes.Add(end);

                                        section.OriginalAmplitudeNodes.Clear();
                                        foreach (AmplitudeNode amplitudeNode in subPatch.SourceNodes)
                                        {
                                            INode node = null;
                                            // Node times are in milliseconds and are turned into
                                            // sample indexes at the source's rate. Indexes before
                                            // 0 move to 0 and those past the end move to the last
                                            // index. Once a node already sits at the last index,
                                            // any later overlong node is skipped: with 1000
                                            // samples, nodes falling at 1200 and 1500 give one
                                            // node at 999.
                                            long abscissa = WavUtility.MsToSampleIndex(amplitudeNode.Time, section.SourceFile.SampleRate);
                                            if (abscissa < 0)
                                            {
                                                abscissa = 0;
                                            }
                                            else if (abscissa >= sampleCount)
                                            {
                                                if (section.OriginalAmplitudeNodes.Count > 0 && section.OriginalAmplitudeNodes[section.OriginalAmplitudeNodes.Count - 1].Abscissa == (sampleCount - 1))
                                                {
                                                    //过滤掉时间过长的节点
                                                    continue;
                                                }
                                                abscissa = sampleCount - 1;
                                            }

                                            //最后一个点作为结束点
                                            if (subPatch.SourceNodes.IndexOf(amplitudeNode) == subPatch.SourceNodes.Count - 1)
                                            {
                                                if (abscissa != sampleCount - 1)
                                                {
                                                    abscissa = sampleCount - 1;
                                                }
                                            }


                                            int abscissa_d = WavUtility.PercentageToSampleValue(amplitudeNode.Percentage);
                                            // Nodes of any type other than Line and Curve are
                                            // dropped.
                                            if (amplitudeNode.Type == AmplitudeNodeType.Line)
                                            {
                                                node = new LineNode(abscissa, abscissa_d);
                                            }
                                            else if (amplitudeNode.Type == AmplitudeNodeType.Curve)
                                            {
                                                node = new CurveNode(abscissa, abscissa_d);
                                            }

                                            if (node != null)
                                            {
                                                section.OriginalAmplitudeNodes.Add(node);
                                            }
                                        }
                                        // Fewer than two usable nodes cannot span the sound, so
                                        // the flat default from 0 to the last sample replaces
                                        // them.
                                        if (section.OriginalAmplitudeNodes.Count < 2)
                                        {
                                            section.OriginalAmplitudeNodes.Clear();

                                            INode originalFirst = new LineNode(0, 32767);
                                            INode originalEnd = new LineNode(sampleCount - 1, 32767);

                                            section.OriginalAmplitudeNodes.Add(originalFirst);
                                            section.OriginalAmplitudeNodes.Add(originalEnd);
                                        }


                                        //读取合成节点
                                        section.SynthesizeAmplitudeNodes.Clear();
                                        // Synthesize nodes are only clamped below at 0. They get
                                        // no end clamp and no two-node fallback.
                                        foreach (AmplitudeNode amplitudeNode in subPatch.SynthesizeNodes)
                                        {
                                            INode node = null;
                                            long abscissa = WavUtility.MsToSampleIndex(amplitudeNode.Time, section.SourceFile.SampleRate);
                                            if (abscissa < 0)
                                            {
                                                abscissa = 0;
                                            }
                                            int abscissa_d = WavUtility.PercentageToSampleValue(amplitudeNode.Percentage);
                                            if (amplitudeNode.Type == AmplitudeNodeType.Line)
                                            {
                                                node = new LineNode(abscissa, abscissa_d);
                                            }
                                            else if (amplitudeNode.Type == AmplitudeNodeType.Curve)
                                            {
                                                node = new CurveNode(abscissa, abscissa_d);
                                            }

                                            if (node != null)
                                            {
                                                section.SynthesizeAmplitudeNodes.Add(node);
                                            }
                                        }


                                        //头尾 全部
                                        if (section.Mode == SynthesizeMode.HeadAndTail && section.LoopRange != null)
                                        {
                                            // In Head+Tail mode with a loop, the part before the
                                            // loop start becomes the attack-decay range, and the
                                            // second synthesize node is moved to the loop start. A
                                            // loop starting at 500 gives 0 to 500, with node 1 at
                                            // 500. A loop starting at 0 sets no range here and
                                            // moves no node.
                                            if (section.LoopRange.Start > 0)
                                            {
                                                section.AttackDecayRange = new Range(0, section.LoopRange.Start);
                                            }

                                            if (section.AttackDecayRange != null && section.SynthesizeAmplitudeNodes.Count > 1)
                                            {
                                                INode first = section.SynthesizeAmplitudeNodes[1];
                                                if (first.Abscissa != section.LoopRange.Start)
                                                {
                                                    first.Abscissa = section.LoopRange.Start;
                                                }
                                            }
                                        }


                                        //可延续
                                        if (subPatch.ADSR.Sustain != null)
                                        {
                                            // Sustain indexes point into the synthesize node list.
                                            // They are used only when both lie inside it and the
                                            // start comes before the end: 1 and 3 with five nodes
                                            // give the range between those nodes' sample
                                            // positions. Otherwise the sustain is cleared on the
                                            // XML sub patch itself.
                                            bool isAdsr = true;
                                            if (subPatch.ADSR.Sustain.StartIndex < 0 || subPatch.ADSR.Sustain.StartIndex >= section.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Sustain.EndIndex < 0 || subPatch.ADSR.Sustain.EndIndex >= section.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Sustain.StartIndex >= subPatch.ADSR.Sustain.EndIndex)
                                            {
                                                isAdsr = false;
                                            }
                                            if (isAdsr)
                                            {
                                                INode startNode = section.SynthesizeAmplitudeNodes[subPatch.ADSR.Sustain.StartIndex];
                                                INode endNode = section.SynthesizeAmplitudeNodes[subPatch.ADSR.Sustain.EndIndex];
                                                section.SustainRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
                                            }
                                            else
                                            {
                                                subPatch.ADSR.Sustain = null;
                                            }
                                        }

                                        //释音
                                        if (subPatch.ADSR.Release != null)
                                        {
                                            // Release follows the same rules. An invalid release
                                            // also clears a sustain range set just above, so a
                                            // section never keeps a sustain next to a rejected
                                            // release.
                                            bool isAdsr = true;
                                            if (subPatch.ADSR.Release.StartIndex < 0 || subPatch.ADSR.Release.StartIndex >= section.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Release.EndIndex < 0 || subPatch.ADSR.Release.EndIndex >= section.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Release.StartIndex >= subPatch.ADSR.Release.EndIndex)
                                            {
                                                isAdsr = false;
                                            }
                                            if (isAdsr)
                                            {
                                                INode startNode = section.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.StartIndex];
                                                INode endNode = section.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.EndIndex];
                                                section.ReleaseRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
                                            }
                                            else
                                            {
                                                //两个一起设置 保证一致
                                                section.SustainRange = null;
                                                subPatch.ADSR.Sustain = null;
                                                subPatch.ADSR.Release = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A sub patch with no matching source is left out
                                        // entirely, although it has already used up a subNumber.
                                        section = null;
                                        continue;
                                    }

                                    // Runs after the sustain and release ranges were taken from
                                    // the nodes, so those ranges use the positions from before
                                    // correction.
                                    CorrectAmplitudeNodes(section.OriginalAmplitudeNodes);
                                    CorrectAmplitudeNodes(section.SynthesizeAmplitudeNodes);

                                    //关联的env
                                    if (subPatch.EnvFile != string.Empty)
                                    {
                                        // A linked envelope file, matched by file name ignoring
                                        // case, overrides the synthesized envelope. The ranges set
                                        // above are cleared, and the synthesize nodes are rebuilt
                                        // from the envelope's nodes, whose times are converted at
                                        // the section's rate. These rebuilt nodes skip
                                        // CorrectAmplitudeNodes, which has already run. With no
                                        // loaded match, the nodes read above stay.
                                        foreach (AdsrEnvFile env in idbFile.EnvFiles)
                                        {
                                            if (Path.GetFileName(env.FilePath).ToLower() == subPatch.EnvFile.ToLower())
                                            {
                                                section.EnvFile = env;
                                                section.AttackDecayRange = null;
                                                section.SustainRange = null;
                                                section.ReleaseRange = null;

                                                section.SynthesizeAmplitudeNodes.Clear();
                                                foreach (EnvNode node in env.EnvNodes)
                                                {
                                                    INode newNode = null;
                                                    long abscissa = WavUtility.MsToSampleIndex(node.Abscissa, section.SourceFile.SampleRate);
                                                    if (abscissa < 0)
                                                    {
                                                        abscissa = 0;
                                                    }
                                                    int abscissa_d = WavUtility.PercentageToSampleValue(node.Ordinate);
                                                    if (node.Type == EnvNodeType.Line)
                                                    {
                                                        newNode = new LineNode(abscissa, abscissa_d);
                                                    }
                                                    else if (node.Type == EnvNodeType.Curve)
                                                    {
                                                        newNode = new CurveNode(abscissa, abscissa_d);
                                                    }
                                                    else
                                                    {
                                                        // Envelope nodes of any other type are skipped.
                                                        continue;
                                                    }
                                                    section.SynthesizeAmplitudeNodes.Add(newNode);
                                                }
                                                break;
                                            }
                                        }
                                    }

                                    //合成的语音讲话时间
                                    section.SynthesizeWavTime = subPatch.SynthesizedWavTime;

                                    //震音
                                    section.Vibrato.IsEnabled = subPatch.Vibrato.IsEnabled;
                                    section.Vibrato.Delay = subPatch.Vibrato.Delay;
                                    section.Vibrato.Depth = subPatch.Vibrato.Depth;
                                    section.Vibrato.Frequency = subPatch.Vibrato.Frequency;
                                    // Removing the handler before adding it ensures the object
                                    // never holds it twice, so later edits to the vibrato or the
                                    // section reach the service once.
                                    section.Vibrato.PropertyChanged -= Vibrato_PropertyChanged;
                                    section.Vibrato.PropertyChanged += Vibrato_PropertyChanged;

                                    section.PropertyChanged -= PitchSection_PropertyChanged;
                                    section.PropertyChanged += PitchSection_PropertyChanged;

                                    ins.PitchSections.Add(section);
                                }
                                break;
                            }
                        }


                        // Every name gets an instrument, with or without sections.
                        idbFile.Instruments.Add(ins);

                        // Progress advances once per name, not per XML instrument.
                        completedPercent += preAvgPitchSectionPercent;
                        if (_addIdbFilesBackgroundWorker.IsBusy)
                        {
                            _addIdbFilesBackgroundWorker.ReportProgress((int)completedPercent);
                        }
                    }
                }



                //添加percussion
                if (idb3XmlFile.Percussions.Count == 0)
                {
                    // As for instruments: one empty Percussion per name in PercussionNames, and
                    // the whole percussion part of the progress at once.
                    for (int i = 0; i < PercussionNames.Length; i++)
                    {
                        Percussion p = new Percussion();
                        p.Name = PercussionNames[i];
                        p.Number = i;
                        idbFile.Percussions.Add(p);
                    }

                    completedPercent += soundInfoAvgPercent;
                    if (_addIdbFilesBackgroundWorker.IsBusy)
                    {
                        _addIdbFilesBackgroundWorker.ReportProgress((int)completedPercent);
                    }
                }
                else
                {
                    double preAvgTimbreFilePercent = soundInfoAvgPercent / PercussionNames.Length;
                    // Built like instruments: one percussion per name in PercussionNames, filled
                    // from the first XML percussion with the same Number. Each sub patch becomes a
                    // Timbre through the same conversions. A Timbre takes only a base pitch, not a
                    // min or max pitch, and the NXP branch has no else, so a missing NXP factor
                    // leaves NxpEncodeAlgorithm as the new Timbre holds it.
                    for (int i = 0; i < PercussionNames.Length; i++)
                    {
                        Percussion p = new Percussion();
                        p.Name = PercussionNames[i];
                        p.Number = i;

                        foreach (var pa in idb3XmlFile.Percussions)
                        {
                            if (pa.Number == p.Number)
                            {
                                //无论是否有效音色都要Number递增，保证对应音色号
                                int subNumber = 0;
                                foreach (var subPatch in pa.SubPatches)
                                {
                                    Timbre timbre = new Timbre();
                                    timbre.BasePitch = Convert.ToInt32(subPatch.BasePitch);
                                    if (subPatch.LoopRange != null)
                                    {
                                        timbre.LoopRange = new Range(subPatch.LoopRange.StartIndex, subPatch.LoopRange.EndIndex);
                                    }
                                    if (subPatch.SynthesizeMode == "HeadOnly")
                                    {
                                        timbre.Mode = SynthesizeMode.HeadOnly;
                                    }
                                    else if (subPatch.SynthesizeMode == "Head+Tail")
                                    {
                                        timbre.Mode = SynthesizeMode.HeadAndTail;
                                    }
                                    else if (subPatch.SynthesizeMode == "TailOnly")
                                    {
                                        timbre.Mode = SynthesizeMode.TailOnly;
                                    }
                                    timbre.Name = subPatch.Name;
                                    timbre.Number = subNumber;
                                    subNumber++;

                                    //编码算法
                                    if (subPatch.EncodingMode.NY5PlusEncodingFactor != null)
                                    {
                                        timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                        {
                                            timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "ADPCM5")
                                        {
                                            timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    else
                                    {
                                        timbre.Ny5PlusEncodeAlgorithm = null;
                                    }

                                    if (subPatch.EncodingMode.NY6EncodingFactor != null)
                                    {
                                        timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                                        if (subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5")
                                        {
                                            timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5")
                                        {
                                            timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    else
                                    {
                                        timbre.Ny6EncodeAlgorithm = null;
                                    }

                                    if (subPatch.EncodingMode.NY7EncodingFactor != null)
                                    {
                                        timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                                        if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "DPCM")
                                        {
                                            timbre.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.DPCM;
                                        }
                                        else if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            timbre.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "DPCM")
                                        {
                                            timbre.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.DPCM;
                                        }
                                        else if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            timbre.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    else
                                    {
                                        timbre.Ny7EncodeAlgorithm = null;
                                    }

                                    if (subPatch.EncodingMode.NXPEncodingFactor != null)
                                    {
                                        timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                        if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                        {
                                            timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW")
                                        {
                                            timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.M_LAW;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM8")
                                        {
                                            timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM8;
                                        }
                                        if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "ADPCM5")
                                        {
                                            timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW")
                                        {
                                            timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.M_LAW;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM8")
                                        {
                                            timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM8;
                                        }
                                    }


                                    //关联的源文件
                                    foreach (WavFile sourceFile in idbFile.SourceFiles)
                                    {
                                        // Matched by exact file name against the loaded WAVs, as
                                        // for pitch sections.
                                        if (Path.GetFileName(sourceFile.FilePath) == subPatch.SourceFile)
                                        {
                                            timbre.SourceFile = sourceFile;
                                            break;
                                        }
                                    }


                                    //节点信息通过SourceFile设置
                                    if (timbre.SourceFile != null)
                                    {
                                        // Same count recovery as for sections: half the stored
                                        // length.
                                        long sampleCount = timbre.SourceFile.SampleDataLength / 2;
                                        double totalTime = (double)sampleCount / (double)timbre.SourceFile.SampleRate;
                                        //读取原始的节点
                                        timbre.OriginalDefaultAmplitudeNodes.Clear();
                                        INode start = new LineNode(0, 32767);
                                        INode end = new LineNode(sampleCount - 1, 32767);
                                        timbre.OriginalDefaultAmplitudeNodes.Add(start);
                                        timbre.OriginalDefaultAmplitudeNodes.Add(end);

                                        timbre.OriginalAmplitudeNodes.Clear();
                                        foreach (AmplitudeNode amplitudeNode in subPatch.SourceNodes)
                                        {
                                            INode node = null;
                                            // Same clamping as for sections: start at 0, past-end
                                            // nodes moved to the last index or skipped, and the
                                            // final node moved to the last sample.
                                            long abscissa = WavUtility.MsToSampleIndex(amplitudeNode.Time, timbre.SourceFile.SampleRate);
                                            if (abscissa < 0)
                                            {
                                                abscissa = 0;
                                            }
                                            else if (abscissa >= sampleCount)
                                            {
                                                if (timbre.OriginalAmplitudeNodes.Count > 0 && timbre.OriginalAmplitudeNodes[timbre.OriginalAmplitudeNodes.Count - 1].Abscissa == sampleCount - 1)
                                                {
                                                    //过滤掉时间过长的节点
                                                    continue;
                                                }
                                                abscissa = sampleCount - 1;
                                            }
                                            //最后一个点作为结束点
                                            if (subPatch.SourceNodes.IndexOf(amplitudeNode) == subPatch.SourceNodes.Count - 1)
                                            {
                                                if (abscissa != sampleCount - 1)
                                                {
                                                    abscissa = sampleCount - 1;
                                                }
                                            }

                                            int abscissa_d = WavUtility.PercentageToSampleValue(amplitudeNode.Percentage);
                                            if (amplitudeNode.Type == AmplitudeNodeType.Line)
                                            {
                                                node = new LineNode(abscissa, abscissa_d);
                                            }
                                            else if (amplitudeNode.Type == AmplitudeNodeType.Curve)
                                            {
                                                node = new CurveNode(abscissa, abscissa_d);
                                            }

                                            if (node != null)
                                            {
                                                timbre.OriginalAmplitudeNodes.Add(node);
                                            }
                                        }
                                        // Fewer than two nodes fall back to the flat full-length
                                        // envelope.
                                        if (timbre.OriginalAmplitudeNodes.Count < 2)
                                        {
                                            timbre.OriginalAmplitudeNodes.Clear();

                                            INode originalFirst = new LineNode(0, 32767);
                                            INode originalEnd = new LineNode(sampleCount - 1, 32767);

                                            timbre.OriginalAmplitudeNodes.Add(originalFirst);
                                            timbre.OriginalAmplitudeNodes.Add(originalEnd);
                                        }

                                        //读取合成节点
                                        timbre.SynthesizeAmplitudeNodes.Clear();
                                        foreach (AmplitudeNode amplitudeNode in subPatch.SynthesizeNodes)
                                        {
                                            INode node = null;
                                            long abscissa = WavUtility.MsToSampleIndex(amplitudeNode.Time, timbre.SourceFile.SampleRate);
                                            if (abscissa < 0)
                                            {
                                                abscissa = 0;
                                            }
                                            int abscissa_d = WavUtility.PercentageToSampleValue(amplitudeNode.Percentage);
                                            if (amplitudeNode.Type == AmplitudeNodeType.Line)
                                            {
                                                node = new LineNode(abscissa, abscissa_d);
                                            }
                                            else if (amplitudeNode.Type == AmplitudeNodeType.Curve)
                                            {
                                                node = new CurveNode(abscissa, abscissa_d);
                                            }
                                            if (node != null)
                                            {
                                                timbre.SynthesizeAmplitudeNodes.Add(node);
                                            }
                                        }


                                        //头尾 全部
                                        if (timbre.Mode == SynthesizeMode.HeadAndTail && timbre.LoopRange != null)
                                        {
                                            // Same Head+Tail handling as for sections: the
                                            // attack-decay range ends at the loop start, and the
                                            // second synthesize node is moved there.
                                            if (timbre.LoopRange.Start > 0)
                                            {
                                                timbre.AttackDecayRange = new Range(0, timbre.LoopRange.Start);

                                            }

                                            if (timbre.AttackDecayRange != null && timbre.SynthesizeAmplitudeNodes.Count > 1)
                                            {
                                                INode first = timbre.SynthesizeAmplitudeNodes[1];
                                                if (first.Abscissa != timbre.LoopRange.Start)
                                                {
                                                    first.Abscissa = timbre.LoopRange.Start;
                                                }
                                            }
                                        }

                                        //可延续
                                        if (subPatch.ADSR.Sustain != null)
                                        {
                                            // Sustain and release are validated against the
                                            // synthesize node list exactly as for sections.
                                            bool isAdsr = true;
                                            if (subPatch.ADSR.Sustain.StartIndex < 0 || subPatch.ADSR.Sustain.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Sustain.EndIndex < 0 || subPatch.ADSR.Sustain.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Sustain.StartIndex >= subPatch.ADSR.Sustain.EndIndex)
                                            {
                                                isAdsr = false;
                                            }
                                            if (isAdsr)
                                            {
                                                INode startNode = timbre.SynthesizeAmplitudeNodes[subPatch.ADSR.Sustain.StartIndex];
                                                INode endNode = timbre.SynthesizeAmplitudeNodes[subPatch.ADSR.Sustain.EndIndex];
                                                timbre.SustainRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
                                            }
                                            else
                                            {
                                                subPatch.ADSR.Sustain = null;
                                            }
                                        }

                                        //释音
                                        if (subPatch.ADSR.Release != null)
                                        {
                                            bool isAdsr = true;
                                            if (subPatch.ADSR.Release.StartIndex < 0 || subPatch.ADSR.Release.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Release.EndIndex < 0 || subPatch.ADSR.Release.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                            {
                                                isAdsr = false;
                                            }
                                            if (subPatch.ADSR.Release.StartIndex >= subPatch.ADSR.Release.EndIndex)
                                            {
                                                isAdsr = false;
                                            }
                                            if (isAdsr)
                                            {
                                                INode startNode = timbre.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.StartIndex];
                                                INode endNode = timbre.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.EndIndex];
                                                timbre.ReleaseRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
                                            }
                                            else
                                            {
                                                //两个一起设置 保证一致
                                                timbre.SustainRange = null;
                                                subPatch.ADSR.Sustain = null;
                                                subPatch.ADSR.Release = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A timbre with no source is dropped, and its subNumber
                                        // stays used.
                                        timbre = null;
                                        continue;
                                    }


                                    // Timbres have no envelope file step, so these corrected nodes
                                    // are final.
                                    CorrectAmplitudeNodes(timbre.OriginalAmplitudeNodes);
                                    CorrectAmplitudeNodes(timbre.SynthesizeAmplitudeNodes);

                                    //合成的语音讲话时间
                                    timbre.SynthesizeWavTime = subPatch.SynthesizedWavTime;

                                    // Removing before adding keeps the handler attached to this
                                    // timbre only once.
                                    timbre.PropertyChanged -= Timbre_PropertyChanged;
                                    timbre.PropertyChanged += Timbre_PropertyChanged;

                                    p.Timbres.Add(timbre);
                                }
                                break;
                            }
                        }

                        // The first kept timbre becomes ApplyTimbre; a percussion without timbres
                        // leaves it unset.
                        if (p.Timbres.Count > 0)
                        {
                            p.ApplyTimbre = p.Timbres[0];
                        }
                        idbFile.Percussions.Add(p);

                        completedPercent += preAvgTimbreFilePercent;
                        if (_addIdbFilesBackgroundWorker.IsBusy)
                        {
                            _addIdbFilesBackgroundWorker.ReportProgress((int)completedPercent);
                        }
                    }
                }

                // Released once the XML and the extracted files have been read. The extracted
                // files stay in the temp directory that TempDirectory points to.
                idb3File.Dispose();
                idbFiles.Add(idbFile);

                GC.Collect();
            }


            // Reports 100 at the end, since each earlier report truncates to int and may fall
            // short.
            if (_addIdbFilesBackgroundWorker.IsBusy)
            {
                _addIdbFilesBackgroundWorker.ReportProgress(100);
            }

            // IdbFiles holds only the files read in full; failed ones show up only as messages.
            // Both travel back on the same argument object.
            addIdbFileResult.IdbFiles = idbFiles;
            e.Result = addIdbFileResult;
        }

        /// <summary>
        /// Resolves both paths to full form and tests whether path lies under baseDirectory,
        /// ignoring case. A null or empty base means the current directory.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDirectory, string path)
        {
            // One trailing separator is forced onto the base, so C:\Temp2\a.wav does not count as
            // inside C:\Temp, and the directory itself, without a file name, does not count
            // either.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
