/*
 * Converts banks between three models and maintains them. ConvertIdbFile2ToIdbFile turns each
 * older patch and drum into an Instrument or Percussion. It first writes every sub patch's 16-bit
 * mono samples to a .wav file in the temp directory and then builds flat amplitude envelopes and,
 * for instruments, attack, sustain and release ranges. CheckIdbSourceFileExist and
 * ConvertIdbPatchList read a finished IdbFile to list missing sample paths or write a per-section
 * ROM size report. ReduceIdbFileSizeAfterConverted works on a temporary copy of an Idb3 package.
 * It keeps only the sub patches and wave files that a conversion result marks as used, saves the
 * copy and returns its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nyquest.Audio.Core;
using Nyquest.Audio.Encode;
using Nyquest.Audio.Idb3;
using Nyquest.Audio.Wave;
using Nyquest.Md2FileConverter.SoundFile;
using Nyquest.MIDIConverter.Core;
using IdbFile2 = Nyquest.Md2FileConverter.SoundFile.IdbFile2;
using Patch = Nyquest.Md2FileConverter.SoundFile.Patch;
using SubPatch = Nyquest.Audio.Idb3.SubPatch;
using SourceFile = Nyquest.Audio.Idb3.SourceFile;

namespace Q_Midi.Utility
{
    /// <summary>
    /// Holds only static name tables and stateless helpers, so nothing here depends on call order.
    /// </summary>
    public static class IdbFileUtility
    {
        #region Property

        /// <summary>
        /// General MIDI program names indexed by program number 0 to 127; ConvertIdbFile2ToIdbFile
        /// looks up an instrument's name with its patch ID, so the ID must fall inside this range.
        /// </summary>
        public static readonly string[] InstrumentPatchNames =
        {
            "Acoustic_Grand_Piano",
            "Bright_Acoustic_Piano",
            "Electric_Grand_Piano",
            "Honky-tonk_Piano",
            "Electric_Piano_1",
            "Electric_Piano_2",
            "Harpsichord",
            "Clavinet",
            "Celesta",
            "Glockenspiel",
            "Music_Box",
            "Vibraphone",
            "Marimba",
            "Xylophone",
            "Tubular_Bells",
            "Dulcimer",
            "Drawbar_Organ",
            "Percussive_Organ",
            "Rock_Organ",
            "Church_Organ",
            "Reed_Organ",
            "Accordion",
            "Harmonica",
            "Tango_Accordion",
            "Acoustic_Guitar_nylon",
            "Acoustic_Guitar_steel",
            "Electric_Guitar_jazz",
            "Electric_Guitar_clean",
            "Electric_Guitar_muted",
            "Overdriven_Guitar",
            "Distortion_Guitar",
            "Guitar_Harmonics",
            "Acoustic_Bass",
            "Electric_Bass_finger",
            "Electric_Bass_pick",
            "Fretless_Bass",
            "Slap_Bass_1",
            "Slap_Bass_2",
            "Synth_Bass_1",
            "Synth_Bass_2",
            "Violin",
            "Viola",
            "Cello",
            "Contrabass",
            "Tremolo_Strings",
            "Pizzicato_Strings",
            "Orchestral_Harp",
            "Timpani",
            "String_Ensemble_1",
            "String_Ensemble_2",
            "SynthStrings_1",
            "SynthStrings_2",
            "Choir_Aahs",
            "Voice_Oohs",
            "Synth_Voice",
            "Orchestra_Hit",
            "Trumpet",
            "Trombone",
            "Tuba",
            "Muted_Trumpet",
            "French_Horn",
            "Brass_Section",
            "SynthBrass_1",
            "SynthBrass_2",
            "Soprano_Sax",
            "Alto_Sax",
            "Tenor_Sax",
            "Baritone_Sax",
            "Oboe",
            "English_Horn",
            "Bassoon",
            "Clarinet",
            "Piccolo",
            "Flute",
            "Recorder",
            "Pan_Flute",
            "Bottle_Blow",
            "Shakuhachi",
            "Whistle",
            "Ocarina",
            "Lead_1_Square",
            "Lead_2_Sawtooth",
            "Lead_3_Calliope",
            "Lead_4_Chiff",
            "Lead_5_Charang",
            "Lead_6_SynthVoice",
            "Lead_7_Fifths",
            "Lead_8_BassLead",
            "Pad_1_New_Age",
            "Pad_2_Warm",
            "Pad_3_PolySynth",
            "Pad_4_Choir",
            "Pad_5_BowedGlass",
            "Pad_6_Metallic",
            "Pad_7_Halo",
            "Pad_8_Sweep",
            "FX_1_Rain",
            "FX_2_SoundTrack",
            "FX_3_Crystal",
            "FX_4_Atmosphere",
            "FX_5_Brightness",
            "FX_6_Goblins",
            "FX_7_Echoes",
            "FX_8_SciFi",
            "Sitar",
            "Banjo",
            "Shamisen",
            "Koto",
            "Kalimba",
            "Bagpipe",
            "Fiddle",
            "Shanai",
            "Tinkle_Bell",
            "Agogo",
            "Steel_Drums",
            "Woodblock",
            "Taiko_Drum",
            "Melodic_Tom",
            "Synth_Drum",
            "Reverse_Cymbal",
            "Guitar_Fret_Noise",
            "Breath_Noise",
            "Seashore",
            "Bird_Tweet",
            "Telephone_Ring",
            "Helicopter",
            "Applause",
            "Gunshot"
        };

        /// <summary>
        /// Drum names indexed by MIDI note number: entries 27 through 87 carry the General MIDI
        /// percussion names (35 is Acoustic_Bass_Drum) and every other slot holds the placeholder
        /// "Undefine"; ConvertIdbFile2ToIdbFile indexes it with the drum patch ID.
        /// </summary>
        public static readonly string[] PercussionNames = new string[]
        {
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",

            "High_Q",
            "Slap",
            "Scratch_Push",
            "Scratch_Pull",
            "Sticks",
            "Square_Click",
            "Metronome_Click",
            "Metronome_Bell",
            "Acoustic_Bass_Drum",
            "Bass_Drum_1",
            "Side_Stick",
            "Acoustic_Snare",
            "Hand_Clap",
            "Electric_Snare",
            "Low_Floor_Tom",
            "Closed_Hi_Hat",
            "High_Floor_Tom",
            "Pedal_Hi-Hat",
            "Low_Tom",
            "Open_Hi-Hat",
            "Low-Mid_Tom",
            "Hi-Mid_Tom",
            "Crash_Cymbal_1",
            "High_Tom",
            "Ride_Cymbal_1",
            "Chinese_Cymbal",
            "Ride_Bell",
            "Tambourine",
            "Splash_Cymbal",
            "Cowbell",
            "Crash_Cymbal_2",
            "Vibraslap",
            "Ride_Cymbal_2",
            "High_Bongo",
            "Low_Bongo",
            "Mute_Hi_Conga",
            "Open_Hi_Conga",
            "Low_Conga",
            "High_Timbale",
            "Low_Timbale",
            "High_Agogo",
            "Low_Agogo",
            "Cabasa",
            "Maracas",
            "Short_Whistle",
            "Long_Whistle",
            "Short_Guiro",
            "Long_Guiro",
            "Claves",
            "High_Wood_Block",
            "Low_Wood_Block",
            "Mute_Cuica",
            "Open_Cuica",
            "Mute_Triangle",
            "Open_Triangle",
            "Shaker",
            "Jingle_Bell",
            "Belltree",
            "Castanets",
            "Mute_Surdo",
            "Open_Surdo",

            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine",
            "Undefine"
        };

        #endregion

        #region Method

        /// <summary>
        /// Returns the file paths the bank refers to that are absent on disk, from the bank's
        /// SourceFiles and from the files attached to each pitch section and timbre; an empty list
        /// means every referenced file exists.
        /// </summary>
        public static List<string> CheckIdbSourceFileExist(IdbFile idbFile)
        {
            List<string> results = new List<string>();
            // Paths from SourceFiles are added without a duplicate check, so this loop lists each
            // entry as it appears in the bank.
            foreach (var wavFile in idbFile.SourceFiles)
            {
                if (!File.Exists(wavFile.FilePath))
                {
                    results.Add(wavFile.FilePath);
                }
            }

            foreach (var instrument in idbFile.Instruments)
            {
                foreach (var pitchSection in instrument.PitchSections)
                {
                    // A section with no attached file has nothing to check and is skipped rather
                    // than dereferenced.
                    if (pitchSection.SourceFile == null) continue;
                    // The Contains test keeps a path that was already reported, from SourceFiles
                    // or another section, from appearing twice.
                    if (!File.Exists(pitchSection.SourceFile.FilePath) && !results.Contains(pitchSection.SourceFile.FilePath))
                    {
                        results.Add(pitchSection.SourceFile.FilePath);
                    }
                }
            }

            foreach (var percussion in idbFile.Percussions)
            {
                foreach (var timbre in percussion.Timbres)
                {
                    if (timbre.SourceFile == null) continue;
                    if (!File.Exists(timbre.SourceFile.FilePath) && !results.Contains(timbre.SourceFile.FilePath))
                    {
                        results.Add(timbre.SourceFile.FilePath);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Writes a UTF-8 text report to listFilePath, replacing any existing file. For every
        /// instrument, then every percussion, that has at least one section, it encodes each
        /// section's source wave with both NY6 and NY7 settings and records the resulting size in
        /// words.
        /// </summary>
        public static void ConvertIdbPatchList(IdbFile idbFile, string listFilePath)
        {
            // split0 frames each patch header and closes each patch block; split1 separates
            // consecutive sections within one block.
            var split0 = "==========================================================";
            var split1 = "----------------------------------------------------------";

            // Any exception, such as a missing source file or an encoder failure, ends the report
            // at the point reached and is not passed to the caller.
            FileStream fs = null;
            StreamWriter writer = null;
            try
            {
                fs = new FileStream(listFilePath, FileMode.Create);
                writer = new StreamWriter(fs, System.Text.Encoding.UTF8);

                #region Instrument List

                foreach (var instrument in idbFile.Instruments)
                {
                    // Instruments with no pitch sections produce no block at all.
                    if (instrument.PitchSections.Count > 0)
                    {
                        writer.WriteLine(split0);

                        // Pads the number to three digits, so instrument 5 gets the header "005 :
                        // " followed by its name.
                        var idLiteral = instrument.Number.ToString("D3");
                        writer.WriteLine(idLiteral + " : " + instrument.Name);

                        writer.WriteLine(split0);

                        for (var i = 0; i < instrument.PitchSections.Count; i++)
                        {
                            var pitchSection = instrument.PitchSections[i];
                            //NY6ncode
                            var result =
                                VoiceEncodeManager.Encode(new NY6EncodingConfigure(pitchSection.SourceFile.FilePath)) as
                                    EncodingResult;
                            // This line depends on Encode returning an EncodingResult; any other
                            // type makes result null here.
                            writer.WriteLine(pitchSection.Name + "  NY6 Rom Size = " + result.SizeInWord + " Words");

                            //NY7encode
                            var result1 =
                                VoiceEncodeManager.Encode(new NY7EncodingConfigure(pitchSection.SourceFile.FilePath)) as
                                    EncodingResult;
                            writer.WriteLine(pitchSection.Name + "  NY7 Rom Size = " + result1.SizeInWord + " Words");

                            //删除NY7encode 产生的v7x文件
                            var v7xFilePath = Path.GetFileNameWithoutExtension(pitchSection.SourceFile.FilePath) +
                                              ".v7x";
                            if (File.Exists(v7xFilePath)) File.Delete(v7xFilePath);

                            // The separator goes only between sections: with three sections two
                            // dashed lines are written, and the block then closes with split0.
                            if (i != instrument.PitchSections.Count - 1)
                            {
                                writer.WriteLine(split1);
                            }
                        }

                        writer.WriteLine(split0);
                    }
                }

                #endregion

                #region Percussion List

                // Same layout as the instrument block, using each timbre's source file and the
                // percussion number and name.
                foreach (var percussion in idbFile.Percussions)
                {
                    if (percussion.Timbres.Count > 0)
                    {
                        writer.WriteLine(split0);

                        var idLiteral = percussion.Number.ToString("D3");
                        writer.WriteLine(idLiteral + " : " + percussion.Name);

                        writer.WriteLine(split0);

                        for (var i = 0; i < percussion.Timbres.Count; i++)
                        {
                            var timbre = percussion.Timbres[i];
                            //NY6encode
                            var result =
                                VoiceEncodeManager.Encode(new NY6EncodingConfigure(timbre.SourceFile.FilePath)) as
                                    EncodingResult;
                            writer.WriteLine(timbre.Name + "  NY6 Rom Size = " + result.SizeInWord + " Words");


                            //NY7encode
                            var result1 =
                                VoiceEncodeManager.Encode(new NY7EncodingConfigure(timbre.SourceFile.FilePath)) as
                                    EncodingResult;
                            writer.WriteLine(timbre.Name + "  NY7 Rom Size = " + result1.SizeInWord + " Words");

                            //删除NY7encode 产生的v7x文件
                            var v7xFilePath = Path.GetFileNameWithoutExtension(timbre.SourceFile.FilePath) + ".v7x";
                            // Same relative .v7x path handling as in the instrument loop.
                            if (File.Exists(v7xFilePath)) File.Delete(v7xFilePath);

                            if (i != percussion.Timbres.Count - 1)
                            {
                                writer.WriteLine(split1);
                            }
                        }

                        writer.WriteLine(split0);
                    }
                }

                #endregion

                writer.Close();
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
            }
            finally
            {
                if (writer != null) writer.Dispose();
                else if (fs != null) fs.Dispose();
            }
        }

        /// <summary>
        /// Saves the samples as a mono wave file through the audio library's WavFile; the rate is
        /// cast to int, so a fractional rate such as 22050.7 is written as 22050.
        /// </summary>
        public static void WriteWavFile(double sampleRate, List<short> samples, string filePath)
        {
            AbstractRawAudioSource vf = new Nyquest.Audio.Core.WavFile((int) sampleRate, samples.ToArray());
            vf.ToWaveFile(filePath);
        }

        /// <summary>
        /// Builds a new IdbFile from an older IdbFile2 and returns null when idbFile2 is null.
        /// Every sub patch and drum sample is written as a .wav file under idbTempDirectory, which
        /// must already exist, and is registered in the returned bank's SourceFiles. icSeries
        /// chooses which encode algorithm each section is given.
        /// </summary>
        public static IdbFile ConvertIdbFile2ToIdbFile(IdbFile2 idbFile2, string idbFilePath, string idbTempDirectory
            , IcSeries icSeries)
        {
            IdbFile idbFile = null;

            if (idbFile2 == null) return idbFile;
            idbFile = new IdbFile()
            {
                FilePath = idbFilePath,
                TempDirectory = idbTempDirectory
            };

            // Collects every wave produced below for both instruments and drums; it becomes
            // idbFile.SourceFiles only after all patches are converted.
            var sourceFiles = new List<WavFile>();

            #region idb2convert

            foreach (var patch2 in idbFile2.Patches) //Instruments  Patch
            {
                // The ID must parse as an integer from 0 to 127 because it indexes
                // InstrumentPatchNames.
                var id = Convert.ToInt32(patch2.ID);
                var instrument = new Instrument()
                {
                    Number = id,
                    Name = InstrumentPatchNames[id]
                };

                for (var i = 0; i < patch2.SubPatchs.Count; i++)
                {
                    var subPatch2 = patch2.SubPatchs[i];

                    // These defaults are overwritten by the branch below: AD data alone gives
                    // HeadOnly, AD plus SR keeps HeadAndTail, and SR alone gives TailOnly.
                    var basePitch = 24;
                    var synthesizeMode = SynthesizeMode.HeadAndTail;
                    var samples = new List<short>();
                    var sampleData = new List<byte>();
                    Range loopRange = null;
                    // The file name encodes patch number and sub patch index, so patch 5, sub
                    // patch 0 writes Ins005_0.wav.
                    var wavFileName = "Ins" + id.ToString("D3") + "_" + i + ".wav";
                    var wavFilePath = Path.Combine(idbTempDirectory, wavFileName);

                    #region 分析算法

                    // AD data is the head of the sound and SR data the looped tail; each pair of
                    // bytes is read as one 16-bit sample, and the raw bytes are also kept
                    // unchanged in sampleData.
                    if (subPatch2.HasADPatchData)
                    {
                        basePitch = subPatch2.ADPatchInfo.Info.BasePitch;

                        sampleData.AddRange(subPatch2.ADPatchInfo.Info.WaveInfo);
                        var aDWaveInfo = subPatch2.ADPatchInfo.Info.WaveInfo.ToArray();
                        for (var m = 0; m < aDWaveInfo.Length; m += 2)
                        {
                            var sample = BitConverter.ToInt16(aDWaveInfo, m);
                            samples.Add(sample);
                        }

                        // Without SR data the sound is played once, so no loop range is set and
                        // the AD base pitch stays in force.
                        if (!subPatch2.HasSRPatchData)
                        {
                            synthesizeMode = SynthesizeMode.HeadOnly;
                        }
                        else
                        {
                            //添加Sr数据到Samples
                            sampleData.AddRange(subPatch2.SRPatchInfo.Info.WaveInfo);
                            // SR samples are appended after the AD samples, so the loop starts at
                            // the first SR sample; with 50 AD samples and 20 SR samples the loop
                            // is 50 to 69.
                            var beginIndex = samples.Count;
                            var sRWaveInfo = subPatch2.SRPatchInfo.Info.WaveInfo.ToArray();
                            for (var n = 0; n < sRWaveInfo.Length; n += 2)
                            {
                                var sample = BitConverter.ToInt16(sRWaveInfo, n);
                                samples.Add(sample);
                            }

                            var endIndex = samples.Count - 1;

                            loopRange = new Range(beginIndex, endIndex);
                            // When both parts exist, the SR base pitch replaces the AD one for the
                            // wave file.
                            basePitch = subPatch2.SRPatchInfo.Info.BasePitch;
                        }
                    }
                    else
                    {
                        // A sub patch with neither AD nor SR data is skipped without writing a
                        // file, and its index i is not reused, so section numbers can have gaps.
                        if (!subPatch2.HasSRPatchData) continue;
                        synthesizeMode = SynthesizeMode.TailOnly;

                        sampleData.AddRange(subPatch2.SRPatchInfo.Info.WaveInfo);
                        var sRWaveInfo = subPatch2.SRPatchInfo.Info.WaveInfo.ToArray();
                        for (var m = 0; m < sRWaveInfo.Length; m += 2)
                        {
                            var sample = BitConverter.ToInt16(sRWaveInfo, m);
                            samples.Add(sample);
                        }

                        // With only SR data the whole wave is the loop, from sample 0 to the last
                        // sample.
                        loopRange = new Range(0, samples.Count - 1);
                        basePitch = subPatch2.SRPatchInfo.Info.BasePitch;
                    }

                    #endregion

                    #region 将wav文件写入nyidb2的临时文件夹并读入WavFile

                    // The wave file must be on disk before the bank refers to it by path.
                    WriteWavFile(subPatch2.SubPatchInfo.SampleRate, samples, wavFilePath);
                    // Describes the file as 16-bit mono PCM: two bytes per frame, so the byte rate
                    // is twice the sample rate.
                    var sourceFile = new WavFile()
                    {
                        FilePath = wavFilePath,
                        Name = Path.GetFileName(wavFilePath),
                        BasePitch = basePitch,
                        LoopRange = loopRange,
                        SampleRate = subPatch2.SubPatchInfo.SampleRate,
                        SampleData = sampleData.ToArray(),
                        SampleDataLength = sampleData.Count,
                        AverageBytesPerSecond = subPatch2.SubPatchInfo.SampleRate*2,
                        BitsPerSample = 16,
                        BlockAlign = 2,
                        Channels = 1
                    };
                    foreach (var sample in samples)
                    {
                        sourceFile.Samples.Add(sample);
                    }

                    // The local list is released once its values have been copied into
                    // sourceFile.Samples.
                    samples.Clear();
                    samples = null;
                    sourceFiles.Add(sourceFile);

                    #endregion

                    // The section's own pitch values come from SubPatchInfo and can differ from
                    // the wave's base pitch chosen above; its name joins the instrument name and
                    // that base pitch.
                    var pitchSection = new PitchSection()
                    {
                        BasePitch = subPatch2.SubPatchInfo.BasePitch,
                        MaxPitch = subPatch2.SubPatchInfo.MaxPitch,
                        MinPitch = subPatch2.SubPatchInfo.MinPitch,
                        Mode = synthesizeMode,
                        LoopRange = loopRange,
                        Name = instrument.Name + "_" + subPatch2.SubPatchInfo.BasePitch,
                        Number = i,
                        SourceFile = sourceFile
                    };
                    // NY7 is the fallback, so any series other than NX1, NY5Plus and NY6 gets the
                    // NY7 algorithm.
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

                    // Both original envelopes are flat at full scale (32767, the largest 16-bit
                    // value) from the first to the last sample of the wave.
                    var originalDefaultHalfNode0 = new LineNode(0, 32767);
                    var originalDefaultHalfNode1 = new LineNode(sourceFile.Samples.Count - 1, 32767);
                    pitchSection.OriginalDefaultAmplitudeNodes = new List<INode>()
                    {
                        originalDefaultHalfNode0,
                        originalDefaultHalfNode1
                    };

                    var originalHalfNode0 = new LineNode(0, 32767);
                    var originalHalfNode1 = new LineNode(sourceFile.Samples.Count - 1, 32767);
                    pitchSection.OriginalAmplitudeNodes = new List<INode>()
                    {
                        originalHalfNode0,
                        originalHalfNode1
                    };

                    // The synthesized envelope is built point by point in sample units: a start
                    // node, the end of the head part, the start and end of the sustain part, and
                    // then the release points from the SR envelope.
                    pitchSection.SynthesizeAmplitudeNodes = new List<INode>();
                    var synthesizeStartNode = new LineNode(0, 32767);
                    LineNode lastAdNode = null;
                    if (subPatch2.HasADPatchData)
                    {
                        // Marks the last head sample: byte count halved minus one, so 100 AD bytes
                        // put this node at sample 49; with no AD data the SR part's length is used
                        // instead.
                        lastAdNode = new LineNode(subPatch2.ADPatchInfo.Info.WaveInfo.Count/2 - 1, 32767);
                    }
                    else
                    {
                        lastAdNode = new LineNode(subPatch2.SRPatchInfo.Info.WaveInfo.Count/2 - 1, 32767);
                    }

                    pitchSection.SynthesizeAmplitudeNodes.Add(synthesizeStartNode);
                    pitchSection.SynthesizeAmplitudeNodes.Add(lastAdNode);

                    // The gap is the number of samples in 4 ms, rounded up to a whole sample: 8000
                    // Hz gives exactly 32, and 11025 Hz gives 44.1, rounded to 45.
                    var offsetAbscissa = sourceFile.SampleRate/1000d*4;
                    if (offsetAbscissa%1 != 0)
                    {
                        offsetAbscissa = (int) offsetAbscissa + 1;
                    }

                    var firstSrNode = new LineNode(lastAdNode.Abscissa + offsetAbscissa, 32767);
                    pitchSection.SynthesizeAmplitudeNodes.Add(firstSrNode);

                    LineNode lastSrNode = null;
                    if (subPatch2.HasSRPatchData)
                    {
                        // With SR data the sustain part spans the loop length, so a 20-sample loop
                        // puts this node 20 samples after firstSrNode; without SR it is only the 4
                        // ms gap.
                        lastSrNode = new LineNode(firstSrNode.Abscissa + (loopRange.End - loopRange.Start + 1), 32767);
                    }
                    else
                    {
                        lastSrNode = new LineNode(firstSrNode.Abscissa + offsetAbscissa, 32767);
                    }

                    pitchSection.SynthesizeAmplitudeNodes.Add(lastSrNode);

                    if (subPatch2.HasSRPatchData)
                    {
                        // Each envelope point is converted from milliseconds to samples and from a
                        // 0-255 level to the 0-32767 scale, both rounded half up, and placed
                        // relative to the end of the sustain part.
                        for (var n = 0; n < subPatch2.SRPatchInfo.Info.EnvList.Count; n++)
                        {
                            var srEnv = subPatch2.SRPatchInfo.Info.EnvList[n];

                            var ab = srEnv.X/1000*sourceFile.SampleRate;
                            if (ab%1 != 0)
                            {
                                ab = (int) (ab + 0.5);
                            }
                            double od = srEnv.Y/255*32767f;
                            if (od%1 != 0)
                            {
                                od = (int) (od + 0.5);
                            }
                            var node = new LineNode(lastSrNode.Abscissa + ab, od);
                            // For the first envelope point, its level is copied onto the sustain
                            // start and end nodes, the last two in the list, so the sustain part
                            // holds the level where the release begins instead of full scale.
                            if (n == 0)
                            {
                                var lastNode = pitchSection.SynthesizeAmplitudeNodes[
                                    pitchSection.SynthesizeAmplitudeNodes.Count - 1];
                                if (lastNode.Ordinate != node.Ordinate)
                                {
                                    lastNode.Ordinate = node.Ordinate;
                                    var beforeLastNode =
                                        pitchSection.SynthesizeAmplitudeNodes[
                                            pitchSection.SynthesizeAmplitudeNodes.Count - 2];
                                    beforeLastNode.Ordinate = node.Ordinate;
                                }
                            }
                            pitchSection.SynthesizeAmplitudeNodes.Add(node);
                        }
                    }

                    // The last node, either the final envelope point or the sustain end, sets the
                    // length of the default synthesized envelope and of the synthesized wave.
                    var lastNodeRel = pitchSection.SynthesizeAmplitudeNodes[
                        pitchSection.SynthesizeAmplitudeNodes.Count - 1];
                    var synthesizeDefaultHalfNode0 = new LineNode(0, 32767);
                    var synthesizeDefaultHalfNode1 = new LineNode(lastNodeRel.Abscissa, 32767);
                    pitchSection.SynthesizeDefaultAmplitudeNodes = new List<INode>
                    {
                        synthesizeDefaultHalfNode0,
                        synthesizeDefaultHalfNode1
                    };

                    // The attack-decay range is always set; sustain and release ranges exist only
                    // when there is SR data and stay unset for head-only sections.
                    pitchSection.AttackDecayRange = new Range(0, (long) firstSrNode.Abscissa);
                    if (subPatch2.HasSRPatchData)
                    {
                        pitchSection.SustainRange = new Range((long) firstSrNode.Abscissa, (long) lastSrNode.Abscissa);
                        pitchSection.ReleaseRange = new Range((long) lastSrNode.Abscissa,
                            (long) lastNodeRel.Abscissa);
                    }

                    #region SynthesizeWavTime

                    // Converts the envelope length to milliseconds and rounds up: a last node at
                    // sample 8499 at 8000 Hz gives 8500 / 8000 * 1000 = 1062.5, stored as 1063.
                    pitchSection.SynthesizeWavTime = (lastNodeRel.Abscissa + 1)/sourceFile.SampleRate*1000;
                    if (pitchSection.SynthesizeWavTime%1 != 0)
                    {
                        pitchSection.SynthesizeWavTime = (int) pitchSection.SynthesizeWavTime + 1;
                    }

                    #endregion

                    instrument.PitchSections.Add(pitchSection);
                }

                idbFile.Instruments.Add(instrument);
            }

            // Each drum patch becomes a Percussion, and each of its samples becomes a one-shot
            // timbre with the same flat envelope handling but no sustain or release.
            foreach (var patch2 in idbFile2.Drums) //Percussions  Patch
            {
                // The ID indexes PercussionNames, so it must be an integer from 0 to 127.
                var id = Convert.ToInt32(patch2.ID);
                var percussion = new Percussion
                {
                    Number = id,
                    Name = PercussionNames[id]
                };

                for (var i = 0; i < patch2.PatchDatas.Count; i++)
                {
                    var subPatch2 = patch2.PatchDatas[i];

                    var basePitch = subPatch2.Info.BasePitch;
                    var wavFileName = "Perc" + id.ToString("D3") + "_" + i + ".wav";
                    var wavFilePath = Path.Combine(idbTempDirectory, wavFileName);

                    var samples = new List<short>();
                    // The drum's raw bytes are used directly as SampleData, while the samples list
                    // is decoded from them two bytes at a time.
                    var sampleData = subPatch2.Info.WaveInfo.ToArray();

                    for (var j = 0; j < sampleData.Length; j += 2)
                    {
                        var sample = BitConverter.ToInt16(sampleData, j);
                        samples.Add(sample);
                    }

                    #region 将wav文件写入nyidb2的临时文件夹并读入WavFile

                    WriteWavFile(subPatch2.Info.SampleRate, samples, wavFilePath);
                    var sourceFile = new WavFile()
                    {
                        FilePath = wavFilePath,
                        Name = Path.GetFileName(wavFilePath),
                        BasePitch = basePitch,
                        LoopRange = new Range(0, samples.Count - 1),
                        SampleRate = subPatch2.Info.SampleRate,
                        SampleData = sampleData,
                        SampleDataLength = sampleData.Length,
                        AverageBytesPerSecond = subPatch2.Info.SampleRate*2,
                        BitsPerSample = 16,
                        BlockAlign = 2,
                        Channels = 1
                    };

                    foreach (var sample in samples)
                    {
                        sourceFile.Samples.Add(sample);
                    }

                    samples.Clear();
                    samples = null;
                    sourceFiles.Add(sourceFile);

                    #endregion

                    #region 输出打击的idt与ict

                    var timbre = new Timbre()
                    {
                        BasePitch = basePitch,
                        Mode = SynthesizeMode.HeadOnly,
                        LoopRange = new Range(0, sourceFile.Samples.Count - 1),
                        Name = percussion.Name + "_" + basePitch,
                        Number = i,
                        SourceFile = sourceFile
                    };
                    // Chooses the encode algorithm from the series in the same way as for pitch
                    // sections, with NY7 as the fallback.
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

                    var originalDefaultHalfNode0 = new LineNode(0, 32767);
                    var originalDefaultHalfNode1 = new LineNode(sourceFile.Samples.Count - 1, 32767);
                    timbre.OriginalDefaultAmplitudeNodes = new List<INode>()
                    {
                        originalDefaultHalfNode0,
                        originalDefaultHalfNode1
                    };

                    var originalHalfNode0 = new LineNode(0, 32767);
                    var originalHalfNode1 = new LineNode(sourceFile.Samples.Count - 1, 32767);
                    timbre.OriginalAmplitudeNodes = new List<INode>()
                    {
                        originalHalfNode0,
                        originalHalfNode1
                    };

                    timbre.SynthesizeAmplitudeNodes = new List<INode>();
                    var synthesizeStartNode = new LineNode(0, 32767);
                    // A drum's synthesized envelope is just full scale from the first to the last
                    // sample, so its duration equals the wave's length.
                    var lastAdNode = new LineNode(sourceFile.Samples.Count - 1, 32767);
                    timbre.SynthesizeAmplitudeNodes.Add(synthesizeStartNode);
                    timbre.SynthesizeAmplitudeNodes.Add(lastAdNode);

                    var lastNodeRel = timbre.SynthesizeAmplitudeNodes[timbre.SynthesizeAmplitudeNodes.Count - 1];
                    var synthesizeDefaultHalfNode0 = new LineNode(0, 32767);
                    var synthesizeDefaultHalfNode1 = new LineNode(lastNodeRel.Abscissa, 32767);
                    timbre.SynthesizeDefaultAmplitudeNodes = new List<INode>
                    {
                        synthesizeDefaultHalfNode0,
                        synthesizeDefaultHalfNode1
                    };

                    #region SynthesizeWavTime

                    timbre.SynthesizeWavTime = (lastNodeRel.Abscissa + 1)/sourceFile.SampleRate*1000;
                    if (timbre.SynthesizeWavTime%1 != 0)
                    {
                        timbre.SynthesizeWavTime = (int) timbre.SynthesizeWavTime + 1;
                    }

                    #endregion

                    #endregion

                    percussion.Timbres.Add(timbre);
                }

                // The first timbre becomes the one applied by default; a drum with no samples is
                // still added to the bank, with no timbres and no applied timbre.
                if (percussion.Timbres.Count > 0)
                {
                    percussion.ApplyTimbre = percussion.Timbres[0];
                }

                idbFile.Percussions.Add(percussion);
            }

            #endregion

            idbFile.SourceFiles = sourceFiles;

            return idbFile;
        }

        /// <summary>
        /// Shrinks a bank to what a converted song uses, working on a copy in a new random temp
        /// folder and returning the copy's path; the file at idbFilePath is never changed.
        /// Instrument sub patches are kept by matching pitch values, drum sub patches by drum
        /// number, and wave files by name.
        /// </summary>
        public static string ReduceIdbFileSizeAfterConverted(string idbFilePath, IMidiConvertFullResult result)
        {
            var cPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            if (!Directory.Exists(cPath))
            {
                Directory.CreateDirectory(cPath);
            }

            var dPath = Path.Combine(cPath, Path.GetFileName(idbFilePath));
            File.Copy(idbFilePath, dPath, true);

            // Waits 100 ms after the copy before the package is opened.
            System.Threading.Thread.Sleep(100);

            var idbFile3 = new Idb3File(dPath);
            try
            {
            GC.Collect();

            var idbXmlFile = idbFile3.ReadIdbFile();

            #region reduce unused Instruments and Percussions

            foreach (var instrument in idbXmlFile.Instruments)
            {
                // Despite its name, this list collects the indices of sub patches the song uses;
                // only those are kept below.
                var unused = new List<int>();
                foreach (var subpatch in instrument.SubPatches)
                {
                    foreach (var usedPatch in result.UsedPatches)
                    {
                        // Only the first non-drum used patch with this instrument's number is
                        // examined, because the break after it ends the search.
                        if (usedPatch.IsPercussion || instrument.Number != usedPatch.Id) continue;
                        foreach (var subPatch in usedPatch.SubPatches)
                        {
                            // A sub patch counts as used only when its base, minimum and maximum
                            // pitch strings all equal the used sub patch's numbers as text.
                            if (subpatch.BasePitch == subPatch.BasePitch.ToString() &&
                                subpatch.MinPitch == subPatch.MinPitch.ToString() &&
                                subpatch.MaxPitch == subPatch.MaxPitch.ToString())
                            {
                                unused.Add(instrument.SubPatches.IndexOf(subpatch));
                                break;
                            }
                        }

                        break;
                    }
                }

                // Rebuilds the list from the collected indices; an instrument with no match ends
                // up with no sub patches and is removed further down.
                var used = new List<SubPatch>();
                foreach (var index in unused)
                {
                    used.Add(instrument.SubPatches[index]);
                }

                instrument.SubPatches.Clear();
                if (used.Count > 0)
                {
                    instrument.SubPatches.AddRange(used);
                }
            }

            foreach (var percussion in idbXmlFile.Percussions)
            {
                var unused = new List<int>();
                foreach (var subpatch in percussion.SubPatches)
                {
                    foreach (var usedPatch in result.UsedPatches)
                    {
                        // For a drum the song used, every sub patch is marked as kept, each index
                        // once, without comparing pitches.
                        if (!usedPatch.IsPercussion || percussion.Number != usedPatch.Id) continue;

                        foreach (var subPatch in usedPatch.SubPatches)
                        {
                            var index = percussion.SubPatches.IndexOf(subpatch);
                            if (!unused.Contains(index)) unused.Add(index);
                        }

                        break;
                    }
                }

                {
                    var used = new List<SubPatch>();
                    foreach (var index in unused)
                    {
                        used.Add(percussion.SubPatches[index]);
                    }

                    percussion.SubPatches.Clear();
                    if (used.Count > 0)
                    {
                        percussion.SubPatches.AddRange(used);
                    }
                }
            }

            var unusedIndex = new List<int>();
            foreach (var instrument in idbXmlFile.Instruments)
            {
                if (instrument.SubPatches.Count == 0)
                {
                    unusedIndex.Add(idbXmlFile.Instruments.IndexOf(instrument));
                }
            }

            // Indices were gathered in ascending order; removing from the highest first keeps
            // earlier indices valid, so removing 1 and 3 deletes 3 first and then 1.
            unusedIndex.Reverse();
            foreach (var index in unusedIndex)
            {
                idbXmlFile.Instruments.RemoveAt(index);
            }

            var unusedIndex1 = new List<int>();
            foreach (var percussion in idbXmlFile.Percussions)
            {
                if (percussion.SubPatches.Count == 0)
                {
                    unusedIndex1.Add(idbXmlFile.Percussions.IndexOf(percussion));
                }
            }

            unusedIndex1.Reverse();
            foreach (var index in unusedIndex1)
            {
                idbXmlFile.Percussions.RemoveAt(index);
            }

            #endregion

            #region reduce unused sourceFile

            // Gathers the wave names referenced by every used sub patch, from both instruments and
            // drums.
            var waveFileNames = new List<string>();
            foreach (var patch in result.UsedPatches)
            {
                waveFileNames.AddRange(patch.SubPatches.Select(subpatch => subpatch.SourceFileInfo.Name));
            }

            var unusedSourceFiles = new List<SourceFile>();
            // A source file is kept only if its name equals one of those names; all others are
            // marked for removal.
            foreach (var sourceFile in idbXmlFile.SourceFiles)
            {
                var bUsed = false;

                foreach (var name in waveFileNames)
                {
                    if (sourceFile.Name != name) continue;
                    bUsed = true;
                }

                if (!bUsed)
                {
                    unusedSourceFiles.Add(sourceFile);
                }
            }

            // Names are de-duplicated before the package removes their wave entries, so each name
            // is passed only once.
            var rSfileNames = new List<string>();
            foreach (var sourceFile in unusedSourceFiles)
            {
                idbXmlFile.SourceFiles.Remove(sourceFile); //回xml文件中移除这个文件
                if (!rSfileNames.Contains(sourceFile.Name))
                {
                    rSfileNames.Add(sourceFile.Name);
                }
            }

            idbFile3.RemoveWaveSourceFiles(rSfileNames); //从包中移除相应的wave文件
            #endregion

            // The reduced model is written into the package and the package is saved over the copy
            // at dPath before it is disposed.
            idbFile3.SaveIdbFile(idbXmlFile);
            idbFile3.Save(dPath);
            }
            finally
            {
                idbFile3.Dispose();
            }
            GC.Collect();

            return dPath;
        }


        #endregion
    }
}
