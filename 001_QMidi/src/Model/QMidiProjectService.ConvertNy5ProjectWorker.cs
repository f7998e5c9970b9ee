/*
 * Converts legacy melody projects into a new project on a BackgroundWorker, and turns a legacy
 * instrument bank object into an in-memory bank with wave files and amplitude envelopes. The
 * DoWork handler reads an .mpj or .mpj2 project and converts each song to a new MIDI file and each
 * bank to an .idb3 file under the new project folder. It reports progress from 0 to 100, then
 * either saves the project or hands the folder to a delete helper. ProgressChanged forwards the
 * percentage, and RunWorkerCompleted makes the converted project current and raises the load and
 * end events. The .wav files that a bank conversion leaves in its bank folder are deleted after it.
 */
using Nyquest.Audio;
using Nyquest.Audio.Midi;
using Nyquest.Core;
using Nyquest.Md2FileConverter;
using Nyquest.Md2FileConverter.SoundFile;
using Nyquest.SpiEncoder.Domain;
using Q_Midi.Service;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.Utility;
using QMelody.Ui.Data;
using QMelody.Ui.Data.Idb;
using QMelody.Ui.Data.Midi;
using QMelody.Ui.File;
using QMelody.Ui.File.Mpj2Project;
using QMelody.Ui.File.MpjProject;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Convert = System.Convert;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region
        /// <summary>
        /// Nh3 I2 to Nh3 I3.
        /// </summary>
        private IdbFile ConvertIdbFile2ToIdbFile(IdbFile2 idbFile2, string idbFilePath, string idbTempDirectory, IcSeries icSeries)
        {
            // Builds one Instrument per patch and one Percussion per drum patch. Each wave is
            // written to a .wav file in idbTempDirectory, and every WavFile is collected into
            // SourceFiles. A null input returns null without touching the disk.
            IdbFile result = null;
            if (idbFile2 == null) return result;

            // The file path and temp directory are only stored here; this method writes nothing to
            // idbFilePath.
            result = new IdbFile()
            {
                FilePath = idbFilePath,
                TempDirectory = idbTempDirectory,
            };

            // The list is shared by instruments and percussion, so SourceFiles ends up holding all
            // instrument waves first, then all percussion waves, in creation order.
            List<WavFile> wavFiles = new List<WavFile>();
            foreach (Patch patch in idbFile2.Patches)
            {
                // The patch ID is both the instrument number and the index into
                // InstrumentPatchNames, so it must be a valid number and a valid index there.
                int instrumentID = Convert.ToInt32(patch.ID);
                var instrument = new Instrument()
                {
                    Number = instrumentID,
                    Name = InstrumentPatchNames[instrumentID],
                };

                // Each sub-patch becomes one pitch section whose Number is its index. A sub-patch
                // with neither head nor tail is skipped, so the numbering can have gaps.
                for (int subIndex = 0; subIndex < patch.SubPatchs.Count; subIndex++)
                {
                    SubPatch subPatch = patch.SubPatchs[subIndex];
                    // Every path that reaches WriteWavFile below overwrites this default with a
                    // head or tail base pitch.
                    int basePitch = 24;
                    SynthesizeMode mode = SynthesizeMode.HeadAndTail;
                    List<short> samples = new List<short>();
                    List<byte> sampleData = new List<byte>();
                    Range loopRange = null;
                    // Names are Ins plus the three-digit instrument number plus the sub-patch
                    // index; for example, instrument 7, sub-patch 2 gives Ins007_2.wav.
                    string fileName = "Ins" + instrumentID.ToString("D3") + "_" + subIndex.ToString() + ".wav";
                    string wavFilePath = System.IO.Path.Combine(idbTempDirectory, fileName);
                    // With a head, the head bytes come first in both sampleData (raw bytes) and
                    // samples (decoded 16-bit values).
                    if (subPatch.HasADPatchData)//有 Head
                    {
                        basePitch = subPatch.ADPatchInfo.Info.BasePitch;

                        sampleData.AddRange(subPatch.ADPatchInfo.Info.WaveInfo);
                        byte[] adWaveInfo = subPatch.ADPatchInfo.Info.WaveInfo.ToArray();
                        // Every two bytes become one sample through BitConverter.ToInt16 in the
                        // machine's byte order. An odd byte count makes the last call throw.
                        for (int i = 0; i < adWaveInfo.Length; i += 2)
                        {
                            short s = BitConverter.ToInt16(adWaveInfo, i);
                            samples.Add(s);
                        }

                        // With no tail the section is HeadOnly, loopRange stays null and basePitch
                        // keeps the head's value.
                        if (!subPatch.HasSRPatchData)//无Tail
                        {
                            mode = SynthesizeMode.HeadOnly;
                        }
                        else//有Tail
                        {
                            sampleData.AddRange(subPatch.SRPatchInfo.Info.WaveInfo);
                            // The tail is appended after the head, so the loop starts at the first
                            // tail sample. For example, a 1000-byte head and a 400-byte tail give
                            // 500 head samples and a loop range of 500 to 699.
                            int loopStart = samples.Count;
                            byte[] srWaveInfo = subPatch.SRPatchInfo.Info.WaveInfo.ToArray();
                            for (int i = 0; i < srWaveInfo.Length; i += 2)
                            {
                                short s = BitConverter.ToInt16(srWaveInfo, i);
                                samples.Add(s);
                            }
                            int loopEnd = samples.Count - 1;
                            loopRange = new Range(loopStart, loopEnd);
                            // When both parts exist, the tail's base pitch replaces the head's.
                            basePitch = subPatch.SRPatchInfo.Info.BasePitch;
                        }
                    }
                    else//无 Head
                    {
                        // A sub-patch with neither part produces no wav file and no pitch section.
                        if (!subPatch.HasSRPatchData) continue;//无 Head 且无 Tail

                        //有 Tail 没 Head
                        mode = SynthesizeMode.TailOnly;
                        sampleData.AddRange(subPatch.SRPatchInfo.Info.WaveInfo);

                        byte[] srWaveInfo = subPatch.SRPatchInfo.Info.WaveInfo.ToArray();
                        for (int i = 0; i < srWaveInfo.Length; i += 2)
                        {
                            short s = BitConverter.ToInt16(srWaveInfo, i);
                            samples.Add(s);
                        }
                        // Tail-only sections loop over every sample; for example, 200 samples give
                        // a range of 0 to 199.
                        loopRange = new Range(0, samples.Count - 1);
                        basePitch = subPatch.SRPatchInfo.Info.BasePitch;
                    }

                    // The file is written at the sub-patch's sample rate. The WavFile below
                    // describes it as mono 16-bit, so AverageBytesPerSecond is twice the sample
                    // rate, e.g. 44100 at 22050 Hz.
                    WriteWavFile(subPatch.SubPatchInfo.SampleRate, samples, wavFilePath);//创建 Wav 文件
                    WavFile wavFile = new WavFile()
                    {
                        FilePath = wavFilePath,
                        Name = System.IO.Path.GetFileName(wavFilePath),
                        BasePitch = basePitch,
                        LoopRange = loopRange,
                        SampleRate = subPatch.SubPatchInfo.SampleRate,
                        SampleData = sampleData.ToArray(),
                        SampleDataLength = sampleData.Count,
                        AverageBytesPerSecond = subPatch.SubPatchInfo.SampleRate * 2,
                        BitsPerSample = 16,
                        BlockAlign = 2,
                        Channels = 1,
                    };
                    // Each sample is widened into wavFile.Samples, whose count then sets the end
                    // of both original envelopes.
                    foreach (short sample in samples)
                    {
                        wavFile.Samples.Add(Convert.ToInt32(sample));
                    }
                    // The local list is cleared once its values are copied; only wavFile.Samples
                    // is used from here on.
                    samples.Clear();
                    samples = null;
                    wavFiles.Add(wavFile);

                    //创建 PitchSection
                    var pitchSection = new PitchSection()
                    {
                        BasePitch = subPatch.SubPatchInfo.BasePitch,
                        MaxPitch = subPatch.SubPatchInfo.MaxPitch,
                        MinPitch = subPatch.SubPatchInfo.MinPitch,
                        Mode = mode,
                        LoopRange = loopRange,
                        Name = instrument.Name + "_" + subPatch.SubPatchInfo.BasePitch.ToString(),
                        Number = subIndex,
                        SourceFile = wavFile
                    };
                    // The encoder settings object is chosen by the target series. Any series other
                    // than NXP, NY5Plus and NY6 gets the Ny7 algorithm.
                    if (icSeries == IcSeries.NX1)
                    {
                        pitchSection.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        pitchSection.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        pitchSection.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                    }
                    else
                    {
                        pitchSection.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                    }

                    // Both original envelopes are flat at short.MaxValue from the first to the
                    // last sample, e.g. 0 to 699 for 700 samples.
                    LineNode node1_1 = new LineNode(0, short.MaxValue);
                    LineNode node1_2 = new LineNode(wavFile.Samples.Count - 1, short.MaxValue);
                    pitchSection.OriginalDefaultAmplitudeNodes = new List<INode>() { node1_1, node1_2 };

                    LineNode node2_1 = new LineNode(0, short.MaxValue);
                    LineNode node2_2 = new LineNode(wavFile.Samples.Count - 1, short.MaxValue);
                    pitchSection.OriginalAmplitudeNodes = new List<INode>() { node2_1, node2_2 };

                    // The synthesized envelope is built in order: start, end of the head (or of
                    // the tail when there is no head), a 4 ms step, then the loop length or a
                    // second 4 ms step, and finally the tail's envelope points.
                    pitchSection.SynthesizeAmplitudeNodes = new List<INode>();
                    LineNode node3_1 = new LineNode(0, short.MaxValue);
                    LineNode node3_2 = null;
                    // node3_2 marks the last head sample, or the last tail sample in a tail-only
                    // section; for example, a 1000-byte head gives 499.
                    if (subPatch.HasADPatchData)
                    {
                        node3_2 = new LineNode((subPatch.ADPatchInfo.Info.WaveInfo.Count / 2) - 1, short.MaxValue);
                    }
                    else
                    {
                        node3_2 = new LineNode((subPatch.SRPatchInfo.Info.WaveInfo.Count / 2) - 1, short.MaxValue);
                    }
                    pitchSection.SynthesizeAmplitudeNodes.Add(node3_1);
                    pitchSection.SynthesizeAmplitudeNodes.Add(node3_2);

                    // value is the number of samples in 4 ms, rounded up. At 22050 Hz, 22.05 × 4 =
                    // 88.2 becomes 89; at 16000 Hz it is exactly 64.
                    double value = (wavFile.SampleRate / 1000.0) * 4;
                    if (value % 1 != 0)
                    {
                        value = (int)value + 1;
                    }
                    // node3_3 ends the attack-decay part; for example, 499 + 89 = 588.
                    LineNode node3_3 = new LineNode(node3_2.Abscissa + value, short.MaxValue);
                    pitchSection.SynthesizeAmplitudeNodes.Add(node3_3);

                    // With a tail, node3_4 adds the loop length, e.g. 588 + 200 = 788. Without a
                    // tail it adds another 4 ms step.
                    LineNode node3_4 = null;
                    if (subPatch.HasSRPatchData)
                    {
                        node3_4 = new LineNode(node3_3.Abscissa + (loopRange.End - loopRange.Start + 1), short.MaxValue);
                    }
                    else
                    {
                        node3_4 = new LineNode(node3_3.Abscissa + value, short.MaxValue);
                    }
                    pitchSection.SynthesizeAmplitudeNodes.Add(node3_4);

                    // Each envelope point holds a time in milliseconds in X, measured from
                    // node3_4, and a level in Y that is divided by 255 and scaled to
                    // short.MaxValue.
                    if (subPatch.HasSRPatchData)
                    {
                        for (int i = 0; i < subPatch.SRPatchInfo.Info.EnvList.Count; i++)
                        {
                            PointF pointF = subPatch.SRPatchInfo.Info.EnvList[i];
                            // X becomes a sample offset rounded half up. For example, 10 ms at
                            // 22050 Hz is 220.5, stored as 221 and placed at 788 + 221 = 1009.
                            float x = (pointF.X / 1000f) * wavFile.SampleRate;
                            if (x % 1 != 0)
                            {
                                x = (int)(x + 0.5);
                            }
                            // For example, Y = 128 gives about 16447.7, rounded to 16448, and Y =
                            // 255 gives short.MaxValue.
                            double y = (pointF.Y / 255f) * short.MaxValue;
                            if (y % 1 != 0)
                            {
                                y = (int)(y + 0.5);
                            }

                            LineNode lineNode = new LineNode(node3_4.Abscissa + x, y);
                            // At the first point the list still ends with node3_3 and node3_4, so
                            // a different level is copied onto both. This makes the sustain
                            // stretch flat at the first envelope level instead of full scale.
                            if (i == 0)
                            {
                                INode lastNode = pitchSection.SynthesizeAmplitudeNodes[pitchSection.SynthesizeAmplitudeNodes.Count - 1];
                                if (lastNode.Ordinate != lineNode.Ordinate)
                                {
                                    lastNode.Ordinate = lineNode.Ordinate;
                                    pitchSection.SynthesizeAmplitudeNodes[pitchSection.SynthesizeAmplitudeNodes.Count - 2].Ordinate = lineNode.Ordinate;
                                }
                            }
                            pitchSection.SynthesizeAmplitudeNodes.Add(lineNode);
                        }
                    }

                    // lastNode2 is node3_4 when there are no tail envelope points, otherwise the
                    // last envelope point. It bounds the flat default envelope and the release
                    // range.
                    INode lastNode2 = pitchSection.SynthesizeAmplitudeNodes[pitchSection.SynthesizeAmplitudeNodes.Count - 1];
                    LineNode node4 = new LineNode(0, short.MaxValue);
                    LineNode node5 = new LineNode(lastNode2.Abscissa, short.MaxValue);
                    pitchSection.SynthesizeDefaultAmplitudeNodes = new List<INode>() { node4, node5 };

                    // The attack-decay range always covers 0 to node3_3. Sustain and release
                    // ranges are set only when a tail exists, running from node3_3 to node3_4 and
                    // from node3_4 to the last node.
                    pitchSection.AttackDecayRange = new Range(0, Convert.ToInt64(node3_3.Abscissa));
                    if (subPatch.HasSRPatchData)
                    {
                        pitchSection.SustainRange = new Range(Convert.ToInt64(node3_3.Abscissa), Convert.ToInt64(node3_4.Abscissa));
                        pitchSection.ReleaseRange = new Range(Convert.ToInt64(node3_4.Abscissa), Convert.ToInt64(lastNode2.Abscissa));
                    }

                    // This is the length in milliseconds of lastNode2.Abscissa + 1 samples,
                    // rounded up; for example, 1010 samples at 22050 Hz are about 45.8 ms, stored
                    // as 46.
                    pitchSection.SynthesizeWavTime = ((lastNode2.Abscissa + 1) / wavFile.SampleRate) * 1000;
                    if (pitchSection.SynthesizeWavTime % 1 != 0)
                    {
                        pitchSection.SynthesizeWavTime = (int)pitchSection.SynthesizeWavTime + 1;
                    }

                    instrument.PitchSections.Add(pitchSection);
                }
                result.Instruments.Add(instrument);
            }

            // Drum patches become Percussion entries. Each wave in a patch becomes one timbre,
            // with no head/tail split and no envelope points taken from the source.
            foreach (Patch percussionPatch in idbFile2.Drums)
            {
                // The ID is both the percussion number and the index into PercussionNames.
                int percussionPatchtID = Convert.ToInt32(percussionPatch.ID);
                Percussion percussion = new Percussion()
                {
                    Number = percussionPatchtID,
                    Name = PercussionNames[percussionPatchtID],
                };

                for (int i = 0; i < percussionPatch.PatchDatas.Count; i++)
                {
                    NYWPatch patchData = percussionPatch.PatchDatas[i];
                    int basePitch = patchData.Info.BasePitch;
                    byte[] waveInfo = patchData.Info.WaveInfo.ToArray();

                    // Names are Perc plus the three-digit number plus the wave index, e.g.
                    // Perc035_0.wav, in the same temp directory as the instrument waves.
                    string fileName = "Perc" + percussionPatchtID.ToString("D3") + "_" + i.ToString() + ".wav";
                    string wavFilePath = System.IO.Path.Combine(idbTempDirectory, fileName);
                    List<short> waveInfos = new List<short>();
                    // Decoding is the same two-bytes-per-sample scheme as for instruments; here
                    // SampleData keeps the original byte array.
                    for (int j = 0; j < waveInfo.Length; j += 2)
                    {
                        short s = BitConverter.ToInt16(waveInfo, j);
                        waveInfos.Add(s);
                    }
                    WriteWavFile(patchData.Info.SampleRate, waveInfos, wavFilePath);//创建 Wav 文件

                    // The wav's loop range covers every sample, matching the timbre's loop range
                    // below.
                    WavFile wavFile = new WavFile()
                    {
                        FilePath = wavFilePath,
                        Name = System.IO.Path.GetFileName(wavFilePath),
                        BasePitch = basePitch,
                        LoopRange = new Range(0, waveInfos.Count - 1),
                        SampleRate = patchData.Info.SampleRate,
                        SampleData = waveInfo,
                        SampleDataLength = waveInfo.Length,
                        AverageBytesPerSecond = patchData.Info.SampleRate * 2,
                        BitsPerSample = 16,
                        BlockAlign = 2,
                        Channels = 1,
                    };
                    foreach (short sample in waveInfos)
                    {
                        wavFile.Samples.Add(Convert.ToInt32(sample));
                    }
                    waveInfos.Clear();
                    waveInfos = null;
                    wavFiles.Add(wavFile);

                    //创建 Timbre
                    var timbre = new Timbre()
                    {
                        BasePitch = basePitch,
                        Mode = SynthesizeMode.HeadOnly,
                        LoopRange = new Range(0, wavFile.Samples.Count - 1),
                        Name = percussion.Name + "_" + basePitch.ToString(),
                        Number = i,
                        SourceFile = wavFile
                    };
                    // The series choice matches the one made for pitch sections, with Ny7 as the
                    // fallback.
                    if (icSeries == IcSeries.NX1)
                    {
                        timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                    }
                    else
                    {
                        timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                    }

                    // All three percussion envelopes are flat at short.MaxValue over the whole
                    // wave, e.g. 0 to 499 for a 1000-byte wave.
                    LineNode node1_1 = new LineNode(0, short.MaxValue);
                    LineNode node1_2 = new LineNode(wavFile.Samples.Count - 1, short.MaxValue);
                    timbre.OriginalDefaultAmplitudeNodes = new List<INode>() { node1_1, node1_2 };

                    LineNode node2_1 = new LineNode(0, short.MaxValue);
                    LineNode node2_2 = new LineNode(wavFile.Samples.Count - 1, short.MaxValue);
                    timbre.OriginalAmplitudeNodes = new List<INode>() { node2_1, node2_2 };

                    LineNode node3_1 = new LineNode(0, short.MaxValue);
                    LineNode node3_2 = new LineNode(node2_2.Abscissa, short.MaxValue);
                    timbre.SynthesizeAmplitudeNodes = new List<INode>() { node3_1, node3_2 };
                    INode lastNode = timbre.SynthesizeAmplitudeNodes[timbre.SynthesizeAmplitudeNodes.Count - 1];

                    LineNode node4_1 = new LineNode(0, short.MaxValue);
                    LineNode node4_2 = new LineNode(lastNode.Abscissa, short.MaxValue);
                    timbre.SynthesizeDefaultAmplitudeNodes = new List<INode>() { node4_1, node4_2 };

                    // The same millisecond rounding as for pitch sections is applied over the full
                    // wave.
                    timbre.SynthesizeWavTime = ((lastNode.Abscissa + 1) / wavFile.SampleRate) * 1000;
                    if (timbre.SynthesizeWavTime % 1 != 0)
                    {
                        timbre.SynthesizeWavTime = (int)timbre.SynthesizeWavTime + 1;
                    }

                    percussion.Timbres.Add(timbre);
                }
                // The first timbre becomes the applied one. A drum patch with no waves leaves
                // ApplyTimbre unset but is still added.
                if (percussion.Timbres.Count > 0)
                {
                    percussion.ApplyTimbre = percussion.Timbres[0];
                }
                result.Percussions.Add(percussion);
            }
            // Every wav file written above is listed here, instruments first, so SourceFiles
            // matches the files this call created in idbTempDirectory.
            result.SourceFiles = wavFiles;
            return result;
        }


        private bool DeleteDirectory(string directory)
        {
            // Returns true only when the directory existed and Directory.Delete did not throw.
            // Directory.Delete without the recursive flag throws on a directory that still holds
            // entries, which also yields false.
            bool result = true;
            if (Directory.Exists(directory))
            {
                try
                {
                    Directory.Delete(directory);
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    result = false;
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        private void DeleteFiles(string directory, string extension = "", ICollection<string> keptFilePaths = null)
        {
            // Only top-level files are listed. The directory must exist, or GetFiles throws to the
            // caller.
            string[] filePaths = Directory.GetFiles(directory);
            // An empty extension deletes every file. Otherwise the path is lower-cased before
            // EndsWith, so the extension must be passed in lower case, such as ".wav", and the
            // paths in keptFilePaths stay.
            if (extension == "")
            {
                foreach (string filePath in filePaths)
                {
                    // A file that fails to delete is skipped so the rest are still attempted; the
                    // error text is read but not reported.
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        string message = ex.Message;
                    }
                }
            }
            else
            {
                foreach (string filePath in filePaths)
                {
                    if (filePath.ToLower().EndsWith(extension) && (keptFilePaths == null || !keptFilePaths.Contains(filePath)))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception ex)
                        {
                            string message = ex.Message;
                        }
                    }
                }
            }
        }

        //不需要在UI线程运行
        private bool ConvertNy5IdbToIdb3(string filePath)
        {
            // The target name keeps the source's base name with .idb3, e.g. bank.idb becomes
            // bank.idb3, and the settings are built for the source's folder.
            TransIdbFileV2 idbFile = new TransIdbFileV2(filePath, true);

            string idbName = System.IO.Path.GetFileNameWithoutExtension(filePath) + ".idb3";
            string directory = System.IO.Path.GetDirectoryName(filePath);
            ConvertIdbSettings settings = GetConvertIdbSettings(directory, idbName, GetCurrentDemoSetting());
            string[] filePaths = Directory.GetFiles(directory);

            bool b = AudioManager.ConvertToIdb3File(idbFile, settings);
            // The .wav files that the attempt left in that folder are removed, whether it succeeded
            // or not; the ones that were there before stay. The conversion's result is returned
            // unchanged.
            DeleteFiles(directory, ".wav", filePaths);
            return b;
        }
        #endregion

        #region 事件

        private void ConvertNy5ProjectBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread, so the UI language is applied to this thread before
            // any message text is fetched.
            SetThreadCulture(UiService.LanguageType);
            double value = 0;
            // Progress runs 0, then 5 after setup, up to 50 across the songs, 70 after a bank
            // converts, 95 before saving and 100 at the end.
            _convertNy5ProjectBackgroundWorker.ReportProgress((int)value);
            var param = e.Argument as ConvertNy5Project;//转换参数
            // A missing argument returns without setting e.Result, so the completed handler only
            // raises the end event.
            if (param == null) { return; }
            string oldFilePath = param.OldPath;
            string newFilePath = param.NewPath;
            var renameMidFiles = param.RenameMidFiles;

            // MIDI and bank files go into subfolders of the folder holding the new project file,
            // and all three folders are created before the old project is read.
            string mprFileDir = System.IO.Path.GetDirectoryName(newFilePath);
            string midFileDir = System.IO.Path.Combine(mprFileDir, _midDirectoryName);//加 MIDI
            string idbFileDir = System.IO.Path.Combine(mprFileDir, _idbDirectoryName);//加 Instrument DataBase

            bool mprFileDirExisted = Directory.Exists(mprFileDir);
            if (!Directory.Exists(mprFileDir)) { Directory.CreateDirectory(mprFileDir); }
            if (!Directory.Exists(midFileDir)) { Directory.CreateDirectory(midFileDir); }
            if (!Directory.Exists(idbFileDir)) { Directory.CreateDirectory(idbFileDir); }
            string[] idbDirFilePaths = Directory.GetFiles(idbFileDir);

            List<MidFile> midFiles = new List<MidFile>();
            List<IdbFile> idbFiles = new List<IdbFile>();


            IDemoSetting icSetting = null;
            // The demo setting follows param.IcSeries, the chosen target series, not the
            // series read from the old project. Any series not listed gets Ny7bcDemoSetting.
            if (param.IcSeries == IcSeries.NX1)
            {
                icSetting = new Nx1DemoSetting();
            }
            else if (param.IcSeries == IcSeries.NY5Plus)
            {
                icSetting = new Ny5PlusDemoSetting();
            }
            else if (param.IcSeries == IcSeries.NY6)
            {
                icSetting = new Ny6DemoSetting();
            }
            else if (param.IcSeries == IcSeries.NY8L)
            {
                icSetting = new Ny8LDemoSetting();
            }
            else
            {
                icSetting = new Ny7bcDemoSetting();
            }

            value = 5;
            _convertNy5ProjectBackgroundWorker.ReportProgress((int)value);
            string tempFilePathToLower = oldFilePath.ToLower();
            if (tempFilePathToLower.EndsWith(".mpj"))//*.mpj
            {
                MpjFile mpjFile = new MpjFile();
                string message = string.Empty;
                // The reader reports problems through the callback. Any non-empty message fails
                // the whole conversion and nothing is converted.
                IFileInfo tempFileInfo = mpjFile.Read(m => message = m, oldFilePath);
                if (message != string.Empty)
                {
                    var msg = new Message()
                    {
                        Type = MessageType.Error,
                        Description = message,
                    };
                    param.Messages.Add(msg);
                    param.Result = ConvertResult.Error;
                }
                else
                {
                    MpjFileInfo fileInfo = tempFileInfo as MpjFileInfo;
                    // Projects for NY5A, NY2A/B and NY2C are refused with message 67. Only NY5B/5C
                    // projects are converted; any other series passes through with no files and no
                    // message.
                    if (fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny5A
                        || fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny2A2B
                        || fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny2C)
                    {
                        string content = MessageService.GetMessage(67);
                        var msg = new Message()
                        {
                            Type = MessageType.Error,
                            Description = content
                        };
                        param.Messages.Add(msg);
                        param.Result = ConvertResult.Error;
                    }
                    else if (fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny5B5C)
                    {
                        string v3TempDir;
                        string newIdbFileName;
                        string newIdbFilePath;
                        //Nh3 mpj 转换时，先全转换 midi，然后转换音色文件，全部转换完成才打开文件
                        if (fileInfo.MidiList.Count > 0)//有乐曲
                        {
                            // The songs share 45 progress points; for example, 3 songs add 15
                            // each, reporting 20, 35 and 50.
                            double count = 45.0 / fileInfo.MidiList.Count;
                            foreach (MpjMidiSetting midiSetting in fileInfo.MidiList)
                            {
                                string fileName = System.IO.Path.GetFileName(midiSetting.FilePath);
                                // renameMidFiles is keyed by the original file name without its
                                // folder and gives the name to write in the MIDI folder.
                                if (renameMidFiles != null && renameMidFiles.ContainsKey(fileName))
                                {
                                    fileName = renameMidFiles[fileName];
                                }

                                string newMidFilePath = System.IO.Path.Combine(midFileDir, fileName);
                                // A song that fails to convert or to reopen is skipped without a
                                // message, but progress still advances.
                                if (AudioManager.ConvertToNY5MIDIFile(new NormalMidiFile(midiSetting.FilePath), newMidFilePath))
                                {
                                    MidFile midFile = OpenMidi(newMidFilePath);
                                    if (midFile != null)
                                    {
                                        midFiles.Add(midFile);
                                    }
                                }
                                value += count;
                                _convertNy5ProjectBackgroundWorker.ReportProgress((int)value);
                            }
                        }
                        else
                        {
                            value = 50;
                            _convertNy5ProjectBackgroundWorker.ReportProgress((int)value);
                        }

                        // The temp folder is created before the bank conversion and handed to
                        // DeleteDirectory after it, whatever the result.
                        v3TempDir = Q_Midi.SharedComponent.Utility.AppUtility.GetTempDirectory();
                        if (!Directory.Exists(v3TempDir)) { Directory.CreateDirectory(v3TempDir); }
                        // The single bank named in the .mpj is converted into the project's bank
                        // folder with the same base name and the .idb3 extension.
                        newIdbFileName = System.IO.Path.GetFileNameWithoutExtension(fileInfo.InstrumentFilePath) + ".idb3";
                        newIdbFilePath = System.IO.Path.Combine(idbFileDir, newIdbFileName);
                        TransIdbFileV2 idbFile = new TransIdbFileV2(fileInfo.InstrumentFilePath, true);
                        ConvertIdbSettings settings = GetConvertIdbSettings(idbFileDir, newIdbFileName, icSetting);
                        if (AudioManager.ConvertToIdb3File(idbFile, settings))
                        {
                            _convertNy5ProjectBackgroundWorker.ReportProgress(70);
                            // The converted bank is reopened from disk, and its temp directory is
                            // recorded once in _idbTempDirectories.
                            IdbFile tempIdbFile = OpenNewIdbFile(newIdbFilePath);
                            if (tempIdbFile != null)
                            {
                                idbFiles.Add(tempIdbFile);
                                if (!_idbTempDirectories.Contains(tempIdbFile.TempDirectory))
                                {
                                    _idbTempDirectories.Add(tempIdbFile.TempDirectory);
                                }
                            }
                        }
                        else
                        {
                            // A failed bank conversion adds message 1017 with the bank file name
                            // and marks the result as Error, so the project is not saved below.
                            string[] prms = { newIdbFileName };
                            string content = MessageService.GetMessage(1017, prms);
                            var msg = new Message()
                            {
                                Type = MessageType.Error,
                                Description = content
                            };
                            param.Messages.Add(msg);
                            param.Result = ConvertResult.Error;
                        }
                        //转换完了要删除存放在 idb 目录的wav
                        DeleteFiles(idbFileDir, ".wav", idbDirFilePaths);
                        // The false result from DeleteDirectory is ignored here.
                        DeleteDirectory(v3TempDir);
                    }
                }
            }
            else if (tempFilePathToLower.EndsWith(".mpj2"))//*.mpj2
            {
                Mpj2File mpj2File = new Mpj2File();
                string message = string.Empty;
                // Read errors are handled as for .mpj: any callback message fails the conversion.
                IFileInfo tempFileInfo = mpj2File.Read(m => message = m, oldFilePath);
                if (message != string.Empty)
                {
                    var msg = new Message()
                    {
                        Type = MessageType.Error,
                        Description = message,
                    };
                    param.Messages.Add(msg);
                    param.Result = ConvertResult.Error;
                }
                else
                {
                    Mpj2FileInfo fileInfo = tempFileInfo as Mpj2FileInfo;
                    // The same series check as for .mpj applies: NY5A, NY2A/B and NY2C are refused
                    // and only NY5B/5C proceeds.
                    if (fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny5A
                        || fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny2A2B
                        || fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny2C)
                    {
                        string content = MessageService.GetMessage(67);
                        var msg = new Message()
                        {
                            Type = MessageType.Error,
                            Description = content
                        };
                        param.Messages.Add(msg);
                        param.Result = ConvertResult.Error;
                    }
                    else if (fileInfo.IcSeries == QMelody.Ui.Enum.IcSeries.Ny5B5C)
                    {
                        if (fileInfo.MidiInformation.Count > 0)
                        {
                            // The songs share 45 points as in the .mpj branch, ending at 50.
                            double count = 45.0 / fileInfo.MidiInformation.Count;
                            foreach (MidiData midiInfo in fileInfo.MidiInformation)
                            {
                                string fileName = System.IO.Path.GetFileName(midiInfo.FilePath);
                                if (renameMidFiles != null && renameMidFiles.ContainsKey(fileName))
                                {
                                    fileName = renameMidFiles[fileName];
                                }

                                string newMidFilePath = System.IO.Path.Combine(midFileDir, fileName);
                                if (AudioManager.ConvertToNY5MIDIFile(new NormalMidiFile(midiInfo.FilePath), newMidFilePath))
                                {
                                    MidFile midFile = OpenMidi(newMidFilePath);
                                    if (midFile != null)
                                    {
                                        midFiles.Add(midFile);
                                    }
                                }
                                value += count;
                                _convertNy5ProjectBackgroundWorker.ReportProgress((int)value);
                            }
                        }
                        else
                        {
                            value = 50;
                            _convertNy5ProjectBackgroundWorker.ReportProgress((int)value);
                        }
                        //Nh3 mpj2 转换时 只转换 Nh3 音色库
                        if (fileInfo.IdbInformation.ContainsKey(fileInfo.IcSeries))
                        {
                            // Banks are taken only from the entry for the project's own series.
                            // When that entry is missing, no bank is converted and no message is
                            // added.
                            List<IdbData> idbInformation = fileInfo.IdbInformation[fileInfo.IcSeries];
                            if (idbInformation.Count > 0)
                            {
                                // The banks share another 45 points, so one bank moves progress
                                // from 50 to 95. Each successful conversion also reports 70 first.
                                double count = 45.0 / idbInformation.Count;
                                foreach (IdbData item in idbInformation)
                                {

                                    string fileName = System.IO.Path.GetFileNameWithoutExtension(item.FilePath) + ".idb3";
                                    string newIdbFilePath = System.IO.Path.Combine(idbFileDir, fileName);

                                    TransIdbFileV2 idbFile = new TransIdbFileV2(item.FilePath, true);
                                    ConvertIdbSettings settings = GetConvertIdbSettings(idbFileDir, fileName, icSetting);
                                    if (AudioManager.ConvertToIdb3File(idbFile, settings))
                                    {
                                        _convertNy5ProjectBackgroundWorker.ReportProgress(70);
                                        IdbFile tempIdbFile = OpenNewIdbFile(newIdbFilePath);
                                        if (tempIdbFile != null)
                                        {
                                            idbFiles.Add(tempIdbFile);
                                            if (!_idbTempDirectories.Contains(tempIdbFile.TempDirectory))
                                            {
                                                _idbTempDirectories.Add(tempIdbFile.TempDirectory);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        string[] prms = { fileName };
                                        string content = MessageService.GetMessage(1017, prms);
                                        var msg = new Message()
                                        {
                                            Type = MessageType.Error,
                                            Description = content
                                        };
                                        param.Messages.Add(msg);
                                        param.Result = ConvertResult.Error;
                                    }
                                    // The .wav cleanup runs after each bank rather than once after
                                    // all of them.
                                    DeleteFiles(idbFileDir, ".wav", idbDirFilePaths);
                                    value += count;
                                    _convertNy5ProjectBackgroundWorker.ReportProgress((int)value);
                                }
                            }
                        }
                    }
                }
            }
            _convertNy5ProjectBackgroundWorker.ReportProgress(95);
            // Only a conversion with no error result is saved. This method never sets Success
            // itself, so param.Result must start as Success.
            if (param.Result == ConvertResult.Success)
            {
                QMidiProject project = new QMidiProject(newFilePath);
                project.DemoSettings.Add(icSetting);
                project.DemoSettings.Current = icSetting;

                // The lists may be empty, for example for a project with no songs; the first
                // converted bank becomes the current one.
                project.MidFiles = midFiles;
                project.IdbFiles = idbFiles;
                if (project.IdbFiles.Count > 0)
                {
                    project.CurrentIdbFile = project.IdbFiles[0];
                }
                // The project is saved to newFilePath and handed back in param for the completed
                // handler.
                SaveNewMprFileAs(project, newFilePath);
                param.Project = project;
            }
            else if (!mprFileDirExisted)
            {
                // On failure, the project folder that was made above, with the MIDI and bank
                // subfolders in it, is passed to IOUtils.SafeDeleteDirectory; a folder the user
                // already had, which may hold other files, stays.
                IOUtils.SafeDeleteDirectory(mprFileDir);
            }
            _convertNy5ProjectBackgroundWorker.ReportProgress(100);
            // param is returned even on failure, so its Messages and Result reach the completed
            // handler.
            e.Result = param;
        }

        private void ConvertNy5ProjectBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // BackgroundWorker raises this through the synchronization context captured when the
            // worker started. The percentage is forwarded unchanged, and nothing happens without a
            // subscriber.
            if (ProcessValueChanged != null)
            {
                var arg = new ProcessEventArgs()
                {
                    Value = e.ProgressPercentage
                };
                ProcessValueChanged.Invoke(this, arg);
            }
        }

        private void ConvertNy5ProjectBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is not read after the worker threw, as reading it would rethrow the error here.
            var result = e.Error == null ? e.Result as ConvertNy5Project : null;
            // Only a successful result replaces the current project. A failure, a thrown error or a
            // null result leaves it untouched but still ends the process below.
            if (result != null && result.Result == ConvertResult.Success)
            {
                //得防止事件的写法，先删掉和文件变化相关的监视
                ClearAllFileWatcher();
                // _sourceWavFiles keeps its old value when the new project has no current bank.
                _currentProject = result.Project;
                if (_currentProject.CurrentIdbFile != null)
                {
                    _sourceWavFiles = _currentProject.CurrentIdbFile.SourceFiles;
                }

                var arg = new ProjectEventArgs()
                {
                    Project = _currentProject
                };
                // Listeners get the new project only after the file watchers are cleared and the
                // current project is swapped.
                ProjectLoaded?.Invoke(this, arg);
            }
            // This is raised for every outcome, including failure and a missing argument.
            RaiseProcessEndEvent();
        }

        private void Vibrato_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any vibrato property change marks the current project dirty once; with no project
            // loaded, the change is ignored.
            if (_currentProject != null && !_currentProject.IsDirty)
            {
                _currentProject.IsDirty = true;
            }
        }

        #endregion
    }
}
