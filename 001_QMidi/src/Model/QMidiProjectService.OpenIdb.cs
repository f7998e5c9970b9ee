/*
 * Loads an Idb3 archive into the application's IdbFile model. The archive's XML is read and all
 * embedded files are extracted to a temporary directory. Each extracted WAV becomes a WavFile with
 * a clamped base pitch and a loop range. Envelope files are then loaded. For every known
 * instrument and percussion slot, the stored sub-patches become PitchSection or Timbre objects,
 * with millisecond and percentage nodes converted to sample indices and sample values, ADSR ranges
 * validated, and change handlers attached. The result is null when the file is missing or cannot
 * be read or extracted.
 */
using GalaSoft.MvvmLight.Messaging;
using NAudio.Dmo;
using Nyquest.Audio;
using Nyquest.Audio.Core;
using Nyquest.Audio.Encode;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Idb3;
using Nyquest.Core;
using Nyquest.MIDIConverter;
using Nyquest.Tools;
using Q_Midi.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using Mouse = System.Windows.Input.Mouse;

namespace Q_Midi.Model
{
    /// <summary>
    /// 项目服务类
    /// </summary>
    public partial class QMidiProjectService
    {
        /// <summary>
        /// 打开Idb文件
        /// </summary>
        /// <param name="filePath">Idb文件的路径</param>
        /// <returns></returns>
        public IdbFile OpenNewIdbFile(string filePath)
        {
            // Stays null unless the file exists and the first read stage succeeds. GC.Collect runs
            // on every path that reaches the end.
            IdbFile IdbFile = null;
            if (File.Exists(filePath))
            {
                IdbFile = new IdbFile();

                IdbFile.FilePath = filePath;

                Idb3File Idb3File = null;
                Idb3XmlFile Idb3XmlFile = null;

                // 创建一个临时目录
                string tempPath = SharedComponent.Utility.AppUtility.GetTempDirectory();

                // Reading and extraction are isolated here: any exception disposes the archive and
                // makes the method return null instead of a half-filled model.
                try
                {
                    Idb3File = new Idb3File(filePath);
                    Idb3XmlFile = Idb3File.ReadIdbFile();

                    IdbFile.FormatVersion = Idb3XmlFile.FormatVersion;
                    // Type is changed only for ReducedMidi; any other archive type leaves
                    // IdbFile.Type at its default.
                    if (Idb3XmlFile.Type == Nyquest.Audio.Idb3.IdbType.ReducedMidi)
                    {
                        IdbFile.Type = IdbType.ReducedMidi;
                    }

                    if (Idb3XmlFile.IdbFileInfo != null)
                    {
                        this.GetIdbFileInfo(IdbFile, Idb3XmlFile.IdbFileInfo);
                    }

                    // Every embedded file is extracted into tempPath. The source and envelope
                    // lookups below find their files only by combining tempPath with the stored
                    // names.
                    Idb3File.ExtractAllSourceFiles(new FileOutputStreamProvider(tempPath));
                }
                catch (Exception ex)
                {
                    string er=ex.Message;
                    Idb3File?.Dispose();
                    return null;
                }

                // This stage has no catch, so an exception here propagates to the caller after the
                // finally block disposes the archive.
                try
                {
                IdbFile.TempDirectory = tempPath;

                // The temporary directory is recorded once in the service's list, so repeated
                // opens that get the same path add no duplicate entry.
                if (!this._idbTempDirectories.Contains(tempPath))
                {
                    this._idbTempDirectories.Add(tempPath);
                }

                #region 从Idb3XmlFile中获取WAV源文件信息

                // 获取合法的音调
                int MinPitchNum = Utility.PitchUtility.SupportedMinPitchNumber;
                int MaxPitchNum = Utility.PitchUtility.SupportedMaxPitchNumber;

                // The allowed pitch range depends on the current project's IC series. NX1 uses its
                // own limits, and NY5Plus uses the tone limits only when its demo setting is a
                // Lite project. Without a project, or for other series, the general limits apply.
                if (this._currentProject != null)
                {
                    var series = GetIcSeries(this._currentProject.DemoSettings.Current);
                    if(series == IcSeries.NX1)
                    {
                        MinPitchNum = Utility.PitchUtility.Nx1SupportedMinPitchNumber;
                        MaxPitchNum = Utility.PitchUtility.Nx1SupportedMaxPitchNumber;
                    }
                    if (series == IcSeries.NY5Plus)
                    {
                        // Relies on the current demo setting being a Ny5PlusDemoSetting whenever
                        // the series is NY5Plus.
                        if ((GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                        {
                            MinPitchNum = Utility.PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                            MaxPitchNum = Utility.PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                        }
                    }
                }
                List<int> removeIndexes = new List<int>();
                // Each source file listed in the XML is turned into a WavFile if its extracted
                // copy exists; listed files that are missing are collected for removal from the
                // XML list.
                foreach (Nyquest.Audio.Idb3.SourceFile srcFile in Idb3XmlFile.SourceFiles)
                {
                    string name = Path.Combine(tempPath, srcFile.Name);//对srcFile.Name与tempPath路径合并
                    if (File.Exists(name))
                    {
                       
                        // The extracted WAV is read through the audio library as a WAV source,
                        // with format reading enabled, and cast to its WavFile type for format and
                        // loop details.
                        AudioReadConfigure audioConfig = new AudioReadConfigure(null, default) {
                            FileType = FileType.Wav,
                            IsReadFormat = true,
                        };

                        Nyquest.Audio.Core.WavFile srcWavFile = Nyquest.Audio.AudioManager.Read(name,audioConfig).AudioSource as Nyquest.Audio.Core.WavFile;

                        WavFile wavFile = new WavFile();
                        wavFile.AverageBytesPerSecond = srcWavFile.Format.AverageBytesPerSecond;
                        wavFile.BitsPerSample = srcWavFile.Format.BitsPerSample;
                        wavFile.BlockAlign = srcWavFile.Format.BlockAlign;
                        wavFile.Channels = srcWavFile.Format.ChannelCount;
                        wavFile.FilePath = name;
                        wavFile.Name = srcFile.Name;
                        wavFile.SampleRate = srcWavFile.Format.SamplesPerSecond;
                        // The stored length is the sample count times 2, in 16-bit bytes. Later
                        // code divides it by 2 to get the sample count back.
                        wavFile.SampleDataLength=srcWavFile.Format.SampleCount*2;
                        wavFile.BasePitch = srcWavFile.MidiUnityNote;
                        
                        // The unity note is clamped into the allowed range. With limits of 36..96,
                        // a note of 20 becomes 36 and a note of 110 becomes 96.
                        if(wavFile.BasePitch<MinPitchNum)
                        {
                            wavFile.BasePitch = MinPitchNum;
                        }
                        else if(wavFile.BasePitch>MaxPitchNum)
                        {
                            wavFile.BasePitch = MaxPitchNum;
                        }
                        if (srcWavFile.HasLoopSection)
                        {
                            // Loop ends are ordered, so a file whose loop start is after its loop
                            // end still gives Start <= End.
                            int start = Math.Min(srcWavFile.LoopStart, srcWavFile.LoopEnd);
                            int end = Math.Max(srcWavFile.LoopStart, srcWavFile.LoopEnd);

                            wavFile.LoopRange = new Range(start, end);
                        }
                        else
                        {
                            // Without a loop section the whole file is the loop: 1000 samples give
                            // 0..999.
                            wavFile.LoopRange = new Range(0, srcWavFile.Format.SampleCount - 1);
                        }
                        IdbFile.SourceFiles.Add(wavFile);
                    }
                    else
                    {
                        // IndexOf returns the position of this entry in the XML list, for removal
                        // once the loop over that list has finished.
                        int index = Idb3XmlFile.SourceFiles.IndexOf(srcFile);
                        removeIndexes.Add(index);
                    }
                }

                if (removeIndexes.Count > 0)
                {
                    // Removing from the highest index down keeps the remaining indexes valid.
                    // Removing 2 and then 5 in ascending order would shift the element at 5 to 4.
                    removeIndexes.Reverse();
                    foreach (int index in removeIndexes)
                    {
                        Idb3XmlFile.SourceFiles.RemoveAt(index);
                    }
                }

                removeIndexes = null;
                #endregion

                #region 从Idb3XmlFile中获取包络文件信息

                // Each envelope list is optional; only entries whose extracted file exists are
                // opened and added.
                if (Idb3XmlFile.Ev1Files != null)
                {
                    foreach (Nyquest.Audio.Idb3.EvFile envFile in Idb3XmlFile.Ev1Files)
                    {
                        string name = Path.Combine(tempPath, envFile.Name);
                        if (File.Exists(name))
                        {
                            Q_Midi.EnvFile env = OpenEnvFileEx(name);
                            IdbFile.Ev1Files.Add(env);
                        }
                    }
                }

                if (Idb3XmlFile.Ev2Files != null)
                {
                    foreach (Nyquest.Audio.Idb3.EvFile envFile in Idb3XmlFile.Ev2Files)
                    {
                        string name = Path.Combine(tempPath, envFile.Name);
                        if (File.Exists(name))
                        {
                            var env = OpenEnvFileEx(name);
                            IdbFile.Ev2Files.Add(env);
                        }
                    }
                }

                if (Idb3XmlFile.EnvFiles != null)
                {
                    foreach (Nyquest.Audio.Idb3.EvFile envFile in Idb3XmlFile.EnvFiles)
                    {
                        string name = Path.Combine(tempPath, envFile.Name);
                        if (File.Exists(name))
                        {
                            // A failure to open one ADSR envelope file is swallowed so that the
                            // remaining files still load, and a null result is skipped.
                            try
                            {
                                AdsrEnvFile env = OpenAdsrEnvFile(name);
                                if (env != null)
                                {
                                    IdbFile.EnvFiles.Add(env);
                                }
                            }
                            catch(Exception ex)
                            {
                                string ex1 =ex.Message;
                            }
                        }
                    }
                }
                #endregion

                #region 从Idb3XmlFile中获取音色信息

                // One Instrument is created for every name in InstrumentPatchNames, numbered by
                // its position, and it is added even when the archive has no patch for it.
                for (int i = 0; i < InstrumentPatchNames.Length; i++)
                {
                    Instrument Instrument = new Instrument();
                    Instrument.Name = InstrumentPatchNames[i];
                    Instrument.Number = i;

                    foreach (Nyquest.Audio.Idb3.Patch patch in Idb3XmlFile.Instruments)
                    {
                        // Only the first patch whose Number matches is used; the break after its
                        // sub-patches ends the search.
                        if (patch.Number == Instrument.Number)
                        {
                            int number = 0;
                            foreach (Nyquest.Audio.Idb3.SubPatch subPatch in patch.SubPatches)
                            {
                                PitchSection pitch = new PitchSection();
                                // The stored pitches are converted to int through Convert.ToInt32.
                                pitch.BasePitch = Convert.ToInt32(subPatch.BasePitch);
                                pitch.MaxPitch = Convert.ToInt32(subPatch.MaxPitch);
                                pitch.MinPitch = Convert.ToInt32(subPatch.MinPitch);
                                if (subPatch.LoopRange != null)
                                {
                                    pitch.LoopRange = new Range(subPatch.LoopRange.StartIndex, subPatch.LoopRange.EndIndex);
                                }
                                
                                // The stored mode strings "HeadOnly", "Head+Tail" and "TailOnly"
                                // map to the enum; any other string leaves the section's default
                                // Mode.
                                if(subPatch.SynthesizeMode=="HeadOnly")
                                {
                                    pitch.Mode = SynthesizeMode.HeadOnly;
                                }
                                else if(subPatch.SynthesizeMode=="Head+Tail")
                                {
                                    pitch.Mode = SynthesizeMode.HeadAndTail;
                                }
                                else if(subPatch.SynthesizeMode=="TailOnly")
                                {
                                    pitch.Mode = SynthesizeMode.TailOnly;
                                }

                                pitch.Name = subPatch.Name;
                                // Sub-patches are numbered 0, 1, 2… in archive order. The counter
                                // advances before the source check, so a dropped sub-patch still
                                // uses up a number; if the second of three is dropped, the kept
                                // ones are 0 and 2.
                                pitch.Number = number;
                                number++;

                                // Each chip family's encoding pair is filled only when the archive
                                // stores that family's factor; otherwise it is set to null. Within
                                // a pair, a string that matches none of the names leaves that side
                                // at its default value.
                                if (subPatch.EncodingMode.NY5PlusEncodingFactor != null)
                                {
                                    pitch.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                    if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                    {
                                        pitch.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            pitch.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "ADPCM5")
                                    {
                                        pitch.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            pitch.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                }
                                else
                                {
                                    pitch.Ny5PlusEncodeAlgorithm = null;
                                }

                                // NY6 accepts the same two names as NY5Plus, ADPCM5 and PCM.
                                if(subPatch.EncodingMode.NY6EncodingFactor!=null)
                                {
                                    pitch.Ny6EncodeAlgorithm=new Ny6EncodeAlgorithm();
                                    if (subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5")
                                    {
                                        pitch.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            pitch.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5")
                                    {
                                        pitch.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            pitch.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                }
                                else
                                {
                                    pitch.Ny6EncodeAlgorithm = null;
                                }

                                // NY7 uses DPCM where the other families use ADPCM5, and also
                                // accepts PCM.
                                if(subPatch.EncodingMode.NY7EncodingFactor!=null)
                                {
                                    pitch.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                                    if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "DPCM")
                                    {
                                        pitch.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.DPCM;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            pitch.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "DPCM")
                                    {
                                        pitch.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.DPCM;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            pitch.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                }
                                else
                                {
                                    pitch.Ny7EncodeAlgorithm = null;
                                }

                                
                                // NXP accepts two more names, M_LAW and PCM8, on both the head and
                                // tail sides.
                                if (subPatch.EncodingMode.NXPEncodingFactor != null)
                                {
                                    pitch.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                    if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                    {
                                        pitch.NxpEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            pitch.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                        else if(subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW")
                                        {
                                            pitch.NxpEncodeAlgorithm.Head = EncodeAlgorithm.M_LAW;
                                        }
                                        else if(subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM8")
                                        {
                                            pitch.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM8;
                                        }
                                    }
                                    if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "ADPCM5")
                                    {
                                        pitch.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            pitch.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW")
                                        {
                                            pitch.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.M_LAW;
                                        }
                                        else if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM8")
                                        {
                                            pitch.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM8;
                                        }
                                    }
                                }
                                else
                                {
                                    pitch.NxpEncodeAlgorithm = null;
                                }

                                // The source is matched by exact, case-sensitive file name against
                                // the WAVs loaded above, and the first match wins.
                                foreach (WavFile file in IdbFile.SourceFiles)
                                {
                                    if (Path.GetFileName(file.FilePath) == subPatch.SourceFile)
                                    {
                                        pitch.SourceFile = file;
                                        break;
                                    }
                                }

                                if (pitch.SourceFile != null)
                                {
                                    // sampleCount is recovered from the byte length stored
                                    // earlier, and every node index below is checked against it.
                                    long sampleCount = pitch.SourceFile.SampleDataLength / 2;
                                    double duration = (double)sampleCount / (double)pitch.SourceFile.SampleRate;

                                    // 初始化默认节点
                                    pitch.OriginalDefaultAmplitudeNodes.Clear();

                                    // The default curve is a flat full-scale line from the first
                                    // sample to the last.
                                    INode defNode1 = new LineNode(0, 32767);
                                    INode defNode2 = new LineNode(sampleCount - 1, 32767);
                                    pitch.OriginalDefaultAmplitudeNodes.Add(defNode1);
                                    pitch.OriginalDefaultAmplitudeNodes.Add(defNode2);

                                    pitch.OriginalAmplitudeNodes.Clear();
                                    foreach (Nyquest.Audio.Idb2.AmplitudeNode node in subPatch.SourceNodes)
                                    {
                                        INode Node = null;
                                        // Stored times in milliseconds become sample indices, with
                                        // negative results clamped to 0.
                                        long nodeIndex = Utility.WavUtility.MsToSampleIndex(node.Time, pitch.SourceFile.SampleRate);
                                        if (nodeIndex < 0)
                                        {
                                            nodeIndex = 0;
                                        }
                                        else if (nodeIndex >= sampleCount)
                                        {
                                            // Indices past the end are pulled to the last sample,
                                            // but only once. With 1000 samples, source nodes at
                                            // 500, 1200 and 1300 give 500 and 999; the third is
                                            // skipped because the last kept node already sits at
                                            // 999.
                                            if (pitch.OriginalAmplitudeNodes.Count > 0 && pitch.OriginalAmplitudeNodes[pitch.OriginalAmplitudeNodes.Count - 1].Abscissa == sampleCount - 1)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                nodeIndex = sampleCount - 1;
                                            }
                                        }
                                        // The final stored node is always moved onto the last
                                        // sample, so the original curve spans the whole file.
                                        if (subPatch.SourceNodes.IndexOf(node) == subPatch.SourceNodes.Count - 1 && nodeIndex != sampleCount - 1)
                                        {
                                            nodeIndex = sampleCount - 1;
                                        }
                                        
                                        // Stored percentages are converted to sample amplitudes by
                                        // PercentageToSampleValue; the flat default lines use
                                        // 32767.
                                        int yValue = Utility.WavUtility.PercentageToSampleValue(node.Percentage);

                                        if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                                        {
                                            Node = new Q_Midi.LineNode(nodeIndex, yValue);
                                        }
                                        else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                                        {
                                            Node = new Q_Midi.CurveNode(nodeIndex, yValue);
                                        }

                                        if (Node != null)
                                        {
                                            pitch.OriginalAmplitudeNodes.Add(Node);
                                        }
                                    }

                                    // With fewer than two usable nodes, the original curve is
                                    // reset to the flat full-scale line.
                                    if (pitch.OriginalAmplitudeNodes.Count < 2)
                                    {
                                        pitch.OriginalAmplitudeNodes.Clear();

                                        INode node1 = new LineNode(0, 32767);
                                        INode node2 = new LineNode(sampleCount - 1, 32767);
                                        pitch.OriginalAmplitudeNodes.Add(node1);
                                        pitch.OriginalAmplitudeNodes.Add(node2);
                                    }

                                    pitch.SynthesizeAmplitudeNodes.Clear();
                                    foreach (Nyquest.Audio.Idb2.AmplitudeNode node in subPatch.SynthesizeNodes)
                                    {
                                        INode Node = null;
                                        // Synthesis nodes are clamped only at 0 and not at
                                        // sampleCount, so they may extend past the source length.
                                        long nodeIndex = Utility.WavUtility.MsToSampleIndex(node.Time, pitch.SourceFile.SampleRate);
                                        if (nodeIndex < 0)
                                        {
                                            nodeIndex = 0;
                                        }
                                        int yValue = Utility.WavUtility.PercentageToSampleValue(node.Percentage);

                                        if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                                        {
                                            Node = new Q_Midi.LineNode(nodeIndex, yValue);
                                        }
                                        else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                                        {
                                            Node = new Q_Midi.CurveNode(nodeIndex, yValue);
                                        }

                                        if (Node != null)
                                        {
                                            // A node at the same sample as the node before it is
                                            // pushed one sample later. Two nodes at 200 become 200
                                            // and 201; only the immediately preceding node is
                                            // compared.
                                            if (pitch.SynthesizeAmplitudeNodes.Count > 0 && pitch.SynthesizeAmplitudeNodes[pitch.SynthesizeAmplitudeNodes.Count - 1].Abscissa == Node.Abscissa)
                                            {
                                                Node.Abscissa++;
                                            }
                                            pitch.SynthesizeAmplitudeNodes.Add(Node);
                                        }
                                    }

                                    // Head+Tail模式下，自动将attackDecayRange设置为[0,loopStart]
                                    if (pitch.Mode == SynthesizeMode.HeadAndTail && pitch.LoopRange != null)
                                    {
                                        // In Head+Tail mode with a loop starting after 0, the
                                        // attack/decay range becomes 0..LoopStart. For a loop of
                                        // 400..900 that is 0..400.
                                        if (pitch.LoopRange.Start > 0)
                                        {
                                            pitch.AttackDecayRange = new Range(0, pitch.LoopRange.Start);
                                        }

                                        if (pitch.AttackDecayRange != null && pitch.SynthesizeAmplitudeNodes.Count > 1)
                                        {
                                            // The second synthesis node is moved onto the loop
                                            // start, so the curve's first segment ends where the
                                            // loop begins.
                                            INode node = pitch.SynthesizeAmplitudeNodes[1];
                                            if (node.Abscissa != pitch.LoopRange.Start)
                                            {
                                                node.Abscissa = pitch.LoopRange.Start;
                                            }
                                        }
                                    }
                                    if (subPatch.ADSR.Sustain != null)
                                    {
                                        bool flag = true;

                                        // Sustain is accepted only when both node indexes fall
                                        // within the synthesis list and the start comes before the
                                        // end; its range uses the positions of those two nodes,
                                        // truncated to int.
                                        if (subPatch.ADSR.Sustain.StartIndex < 0 || subPatch.ADSR.Sustain.StartIndex >= pitch.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Sustain.EndIndex < 0 || subPatch.ADSR.Sustain.EndIndex >= pitch.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Sustain.StartIndex >= subPatch.ADSR.Sustain.EndIndex)
                                        {
                                            flag = false;
                                        }

                                        if (flag)
                                        {
                                            INode startNode = pitch.SynthesizeAmplitudeNodes[subPatch.ADSR.Sustain.StartIndex];
                                            INode endNode = pitch.SynthesizeAmplitudeNodes[subPatch.ADSR.Sustain.EndIndex];
                                            pitch.SustainRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
                                        }
                                        else
                                        {
                                            // An invalid sustain is cleared in the archive's ADSR
                                            // data as well, so it is not used again later.
                                            subPatch.ADSR.Sustain = null;
                                        }
                                    }
                                    if (subPatch.ADSR.Release != null)
                                    {
                                        bool flag = true;

                                        // Release uses the same checks as sustain, on its own pair
                                        // of node indexes.
                                        if (subPatch.ADSR.Release.StartIndex < 0 || subPatch.ADSR.Release.StartIndex >= pitch.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Release.EndIndex < 0 || subPatch.ADSR.Release.EndIndex >= pitch.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Release.StartIndex >= subPatch.ADSR.Release.EndIndex)
                                        {
                                            flag = false;
                                        }

                                        if (flag)
                                        {
                                            INode startNode = pitch.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.StartIndex];
                                            INode endNode = pitch.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.EndIndex];
                                            pitch.ReleaseRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
                                        }
                                        else
                                        {
                                            // An invalid release also discards the sustain, both
                                            // on the section and in the archive's ADSR data.
                                            pitch.SustainRange = null;
                                            subPatch.ADSR.Sustain = null;
                                            subPatch.ADSR.Release = null;
                                        }
                                    }
                                }
                                else
                                {
                                    // A sub-patch whose source WAV was not found is dropped
                                    // entirely and never added to the instrument.
                                    pitch = null;
                                    continue;
                                }
                                // Both curves pass through CorrectAmplitudeNodes before any
                                // envelope file replaces the synthesis nodes below.
                                CorrectAmplitudeNodes(pitch.OriginalAmplitudeNodes);
                                CorrectAmplitudeNodes(pitch.SynthesizeAmplitudeNodes);

                                // A referenced ADSR envelope file, matched case-insensitively by
                                // file name, takes precedence: its nodes replace the synthesis
                                // curve and all three ADSR ranges are cleared.
                                if (subPatch.EnvFile != string.Empty)
                                {
                                    foreach (AdsrEnvFile envFile in IdbFile.EnvFiles)
                                    {
                                        if (Path.GetFileName(envFile.FilePath).ToLower() == subPatch.EnvFile.ToLower())
                                        {
                                            pitch.EnvFile = envFile;
                                            pitch.AttackDecayRange = null;
                                            pitch.SustainRange = null;
                                            pitch.ReleaseRange = null;
                                            pitch.SynthesizeAmplitudeNodes.Clear();
                                            foreach (EnvNode envNode in envFile.EnvNodes)
                                            {
                                                INode node = null;
                                                // Envelope node positions are treated as
                                                // milliseconds and values as percentages, converted
                                                // as for stored nodes. Nodes of an unknown type are
                                                // skipped.
                                                long nodeIndex = Utility.WavUtility.MsToSampleIndex(envNode.Abscissa, pitch.SourceFile.SampleRate);
                                                if (nodeIndex < 0)
                                                {
                                                    nodeIndex = 0;
                                                }
                                                int yValue = Utility.WavUtility.PercentageToSampleValue(envNode.Ordinate);

                                                if (envNode.Type == EnvNodeType.Line)
                                                {
                                                    node = new Q_Midi.LineNode(nodeIndex, yValue);
                                                }
                                                else if (envNode.Type == EnvNodeType.Curve)
                                                {
                                                    node = new Q_Midi.CurveNode(nodeIndex, yValue);
                                                }
                                                else
                                                {
                                                    continue;
                                                }

                                                pitch.SynthesizeAmplitudeNodes.Add(node);
                                            }

                                            break;
                                        }
                                    }
                                }

                                // The synthesized WAV time is copied as stored, with no
                                // conversion.
                                pitch.SynthesizeWavTime = subPatch.SynthesizedWavTime;

                                // 加载声效
                                pitch.Vibrato.IsEnabled = subPatch.Vibrato.IsEnabled;
                                pitch.Vibrato.Delay = subPatch.Vibrato.Delay;
                                pitch.Vibrato.Depth = subPatch.Vibrato.Depth;
                                pitch.Vibrato.Frequency = subPatch.Vibrato.Frequency;

                                // Each handler is removed before it is added, so a section that is
                                // processed more than once still has only one subscription.
                                pitch.Vibrato.PropertyChanged -= this.Vibrato_PropertyChanged;
                                pitch.Vibrato.PropertyChanged += this.Vibrato_PropertyChanged;

                                pitch.PropertyChanged -= this.PitchSection_PropertyChanged;
                                pitch.PropertyChanged += this.PitchSection_PropertyChanged;

                                Instrument.PitchSections.Add(pitch);
                            }

                            break;
                        }
                    }

                    IdbFile.Instruments.Add(Instrument);
                }
                #endregion

                #region 从Idb3XmlFile中获取打击乐信息
                // Percussions are built the same way as instruments, one per PercussionNames
                // entry. A Timbre gets no min or max pitch, no vibrato and no envelope-file
                // override.
                for (int i = 0; i < PercussionNames.Length; i++)
                {
                    Q_Midi.Percussion percussion = new Q_Midi.Percussion();
                    percussion.Name = PercussionNames[i];
                    percussion.Number = i;

                    foreach (Nyquest.Audio.Idb3.Patch patch in Idb3XmlFile.Percussions)
                    {
                        if (patch.Number == percussion.Number)
                        {
                            int number = 0;
                            foreach (Nyquest.Audio.Idb3.SubPatch subPatch in patch.SubPatches)
                            {
                                // Timbre carries a single base pitch, taken from the sub-patch.
                                Q_Midi.Timbre timbre = new Q_Midi.Timbre();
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
                                timbre.Number = number;
                                number++;

                                if (subPatch.EncodingMode.NY5PlusEncodingFactor != null)
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                    if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                    {
                                        timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                    }

                                    if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "ADPCM5")
                                    {
                                        timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    
                                }
                                else
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = null;
                                }

                                if(subPatch.EncodingMode.NY6EncodingFactor!=null)
                                {
                                    timbre.Ny6EncodeAlgorithm=new Ny6EncodeAlgorithm();
                                    if (subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5")
                                    {
                                        timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if(subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                    }

                                    if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5")
                                    {
                                        timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                }
                                else
                                {
                                    timbre.Ny6EncodeAlgorithm = null;
                                }

                                if(subPatch.EncodingMode.NY7EncodingFactor!=null)
                                {
                                    timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                                    if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "DPCM")
                                    {
                                        timbre.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.DPCM;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "PCM")
                                        {
                                            timbre.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                                        }
                                    }
                                    if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "DPCM")
                                    {
                                        timbre.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.DPCM;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "PCM")
                                        {
                                            timbre.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                        }
                                    }
                                }
                                else
                                {
                                    timbre.Ny7EncodeAlgorithm = null;
                                }

                                
                                // Unlike the other families, a missing NXP factor leaves the
                                // timbre's NxpEncodeAlgorithm as it was, rather than setting it to
                                // null.
                                if (subPatch.EncodingMode.NXPEncodingFactor != null)
                                {
                                    timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                    if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "ADPCM5")
                                    {
                                        timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM")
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
                                    }
                                    if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "ADPCM5")
                                    {
                                        timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                                    }
                                    else
                                    {
                                        if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM")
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
                                }

                                // The source file lookup is the same exact, case-sensitive name
                                // match as for instruments.
                                foreach (WavFile file in IdbFile.SourceFiles)
                                {
                                    if (Path.GetFileName(file.FilePath) == subPatch.SourceFile)
                                    {
                                        timbre.SourceFile = file;
                                        break;
                                    }
                                }

                                if (timbre.SourceFile != null)
                                {
                                    long sampleCount = timbre.SourceFile.SampleDataLength / 2;
                                    double duration = (double)sampleCount / (double)timbre.SourceFile.SampleRate;

                                    // 初始化默认节点
                                    timbre.OriginalDefaultAmplitudeNodes.Clear();

                                    INode defNode1 = new LineNode(0, 32767);
                                    INode defNode2 = new LineNode(sampleCount - 1, 32767);
                                    timbre.OriginalDefaultAmplitudeNodes.Add(defNode1);
                                    timbre.OriginalDefaultAmplitudeNodes.Add(defNode2);

                                    timbre.OriginalAmplitudeNodes.Clear();
                                    foreach (Nyquest.Audio.Idb2.AmplitudeNode node in subPatch.SourceNodes)
                                    {
                                        INode Node = null;
                                        // Original nodes go through the same clamping as in
                                        // instruments: negatives to 0, the first overflow pulled
                                        // to the last sample, and later overflows skipped.
                                        long nodeIndex = Utility.WavUtility.MsToSampleIndex(node.Time, timbre.SourceFile.SampleRate);
                                        if (nodeIndex < 0)
                                        {
                                            nodeIndex = 0;
                                        }
                                        else if (nodeIndex >= sampleCount)
                                        {
                                            if (timbre.OriginalAmplitudeNodes.Count > 0 && timbre.OriginalAmplitudeNodes[timbre.OriginalAmplitudeNodes.Count - 1].Abscissa == sampleCount - 1)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                nodeIndex = sampleCount - 1;
                                            }
                                        }
                                        // The last stored node is moved onto the final sample here
                                        // too.
                                        if (subPatch.SourceNodes.IndexOf(node) == subPatch.SourceNodes.Count - 1 && nodeIndex != sampleCount - 1)
                                        {
                                            nodeIndex = sampleCount - 1;
                                        }
                                        int yValue = Utility.WavUtility.PercentageToSampleValue(node.Percentage);

                                        if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                                        {
                                            Node = new Q_Midi.LineNode(nodeIndex, yValue);
                                        }
                                        else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                                        {
                                            Node = new Q_Midi.CurveNode(nodeIndex, yValue);
                                        }

                                        if (Node != null)
                                        {
                                            timbre.OriginalAmplitudeNodes.Add(Node);
                                        }
                                    }

                                    // Fewer than two usable original nodes again fall back to the
                                    // flat full-scale line.
                                    if (timbre.OriginalAmplitudeNodes.Count < 2)
                                    {
                                        timbre.OriginalAmplitudeNodes.Clear();

                                        INode node1 = new LineNode(0, 32767);
                                        INode node2 = new LineNode(sampleCount - 1, 32767);
                                        timbre.OriginalAmplitudeNodes.Add(node1);
                                        timbre.OriginalAmplitudeNodes.Add(node2);
                                    }

                                    timbre.SynthesizeAmplitudeNodes.Clear();
                                    // Timbre synthesis nodes are converted without the
                                    // duplicate-position bump used for instruments, so two stored
                                    // nodes may share a sample.
                                    foreach (Nyquest.Audio.Idb2.AmplitudeNode node in subPatch.SynthesizeNodes)
                                    {
                                        INode Node = null;
                                        long nodeIndex = Utility.WavUtility.MsToSampleIndex(node.Time, timbre.SourceFile.SampleRate);
                                        if (nodeIndex < 0)
                                        {
                                            nodeIndex = 0;
                                        }
                                        int yValue = Utility.WavUtility.PercentageToSampleValue(node.Percentage);

                                        if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                                        {
                                            Node = new Q_Midi.LineNode(nodeIndex, yValue);
                                        }
                                        else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                                        {
                                            Node = new Q_Midi.CurveNode(nodeIndex, yValue);
                                        }

                                        if (Node != null)
                                        {
                                            timbre.SynthesizeAmplitudeNodes.Add(Node);
                                        }
                                    }

                                    // Head+Tail模式下，自动将attackDecayRange设置为[0,loopStart]
                                    if (timbre.Mode == SynthesizeMode.HeadAndTail && timbre.LoopRange != null)
                                    {
                                        if (timbre.LoopRange.Start > 0)
                                        {
                                            timbre.AttackDecayRange = new Range(0, timbre.LoopRange.Start);
                                        }

                                        if (timbre.AttackDecayRange != null && timbre.SynthesizeAmplitudeNodes.Count > 1)
                                        {
                                            INode node = timbre.SynthesizeAmplitudeNodes[1];
                                            if (node.Abscissa != timbre.LoopRange.Start)
                                            {
                                                node.Abscissa = timbre.LoopRange.Start;
                                            }
                                        }
                                    }
                                    if (subPatch.ADSR.Sustain != null)
                                    {
                                        bool flag = true;

                                        // Sustain and release validation match the instrument
                                        // code: indexes in range and start before end. An invalid
                                        // release also clears sustain.
                                        if (subPatch.ADSR.Sustain.StartIndex < 0 || subPatch.ADSR.Sustain.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Sustain.EndIndex < 0 || subPatch.ADSR.Sustain.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Sustain.StartIndex >= subPatch.ADSR.Sustain.EndIndex)
                                        {
                                            flag = false;
                                        }

                                        if (flag)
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
                                    if (subPatch.ADSR.Release != null)
                                    {
                                        bool flag = true;

                                        if (subPatch.ADSR.Release.StartIndex < 0 || subPatch.ADSR.Release.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Release.EndIndex < 0 || subPatch.ADSR.Release.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                        {
                                            flag = false;
                                        }

                                        if (subPatch.ADSR.Release.StartIndex >= subPatch.ADSR.Release.EndIndex)
                                        {
                                            flag = false;
                                        }

                                        if (flag)
                                        {
                                            INode startNode = timbre.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.StartIndex];
                                            INode endNode = timbre.SynthesizeAmplitudeNodes[subPatch.ADSR.Release.EndIndex];
                                            timbre.ReleaseRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
                                        }
                                        else
                                        {
                                            timbre.SustainRange = null;
                                            subPatch.ADSR.Sustain = null;
                                            subPatch.ADSR.Release = null;
                                        }
                                    }
                                }
                                else
                                {
                                    // Timbres without a source WAV are dropped, as pitch sections
                                    // are.
                                    timbre = null;
                                    continue;
                                }
                                CorrectAmplitudeNodes(timbre.OriginalAmplitudeNodes);
                                CorrectAmplitudeNodes(timbre.SynthesizeAmplitudeNodes);

                                timbre.SynthesizeWavTime = subPatch.SynthesizedWavTime;

                                // Only the Timbre handler is attached here, with the same
                                // remove-then-add pattern that keeps a single subscription.
                                timbre.PropertyChanged -= this.Timbre_PropertyChanged;
                                timbre.PropertyChanged += this.Timbre_PropertyChanged;

                                percussion.Timbres.Add(timbre);
                            }

                            break;
                        }
                    }

                    if (percussion.Timbres.Count > 0)
                    {
                        // The first loaded timbre becomes the applied one; a percussion with none
                        // keeps its default ApplyTimbre.
                        percussion.ApplyTimbre = percussion.Timbres[0];
                    }

                    IdbFile.Percussions.Add(percussion);
                }
                #endregion

                // Copies the archive's upgrade flag, so the caller can tell that the loaded data
                // should be upgraded.
                IdbFile.IsNeedUpgrade = Idb3File.IsUpgrade;
                }
                finally
                {
                // The archive is disposed whether this stage finishes or throws.
                Idb3File.Dispose();
                }
            }

            // A collection is forced on every path that reaches this line, including when the file
            // did not exist.
            GC.Collect();
            return IdbFile;
        }
    }


}
