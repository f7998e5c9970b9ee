// Stand-in for the maker's Nyquest.Audio library: reads and writes audio files, converts NY5 IDB and MIDI files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nyquest.Audio.Core;
using Nyquest.Audio.Idb3;
using Nyquest.Audio.Midi;
using Nyquest.Core;
using Nyquest.Md2FileConverter;
using Nyquest.Md2FileConverter.Core;
using Nyquest.Md2FileConverter.SoundFile;
using Nyquest.Util;

namespace Nyquest.Audio
{
    public static class AudioManager
    {
        /// <summary>
        /// Reads a wave file (.wav) or an audio patch (.nyw).
        /// </summary>
        public static AudioSourceResult Read(string filePath, AudioReadConfigure configure)
        {
            try
            {
                return new AudioSourceResult(RiffWave.Read(filePath), null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                || ex is InvalidDataException || ex is System.Xml.XmlException || ex is FormatException)
            {
                return new AudioSourceResult(null, ex.Message);
            }
        }

        /// <summary>
        /// Writes an audio patch (.nyw); false when it cannot be written.
        /// </summary>
        public static bool Write(NywFile file, string filePath)
        {
            try
            {
                file.Write(filePath);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts an NY5 IDB file (.idb) into an .idb3 package in the settings' output directory: each timbre
        /// becomes an instrument and each drum a percussion; each sub-patch (each sound of a drum) becomes a section
        /// whose head and tail samples are put one after the other in a wave file, the tail looped, encoded as PCM
        /// for the settings' chip family. False when the .idb cannot be read or the package cannot be written.
        /// </summary>
        public static bool ConvertToIdb3File(TransIdbFileV2 idbFile, ConvertIdbSettings settings)
        {
            IdbFile2 idbFile2 = new IdbFile2();
            if (settings == null || !idbFile2.Open(idbFile.FilePath))
            {
                return false;
            }
            Idb3XmlFile idbXmlFile = new Idb3XmlFile { FormatVersion = new Version(3, 1, 0, 0) };
            try
            {
                using (TempDir tempDir = new TempDir("Idb3Convert"))
                using (Idb3File package = new Idb3File())
                {
                    foreach (Md2FileConverter.SoundFile.Patch timbre in idbFile2.Patches.Where(p => int.TryParse(p.ID, out _)))
                    {
                        Idb3.Patch instrument = new Idb3.Patch { Number = int.Parse(timbre.ID), Name = timbre.Name };
                        for (int i = 0; i < timbre.SubPatchs.Count; i++)
                        {
                            Md2FileConverter.SoundFile.SubPatch subPatch = timbre.SubPatchs[i];
                            if (subPatch.HasADPatchData || subPatch.HasSRPatchData)
                            {
                                instrument.SubPatches.Add(ConvertToSection(idbXmlFile, tempDir.WorkDir, "Ins" + instrument.Number.ToString("D3") + "_" + i,
                                    subPatch.Name, subPatch.SubPatchInfo, subPatch.ADPatchInfo, subPatch.SRPatchInfo, settings.ChipFamily));
                            }
                        }
                        idbXmlFile.Instruments.Add(instrument);
                    }
                    foreach (Md2FileConverter.SoundFile.Patch drum in idbFile2.Drums.Where(p => int.TryParse(p.ID, out _)))
                    {
                        Idb3.Patch percussion = new Idb3.Patch { Number = int.Parse(drum.ID), Name = drum.Name };
                        for (int i = 0; i < drum.PatchDatas.Count; i++)
                        {
                            NYWPatch sound = drum.PatchDatas[i];
                            percussion.SubPatches.Add(ConvertToSection(idbXmlFile, tempDir.WorkDir, "Perc" + percussion.Number.ToString("D3") + "_" + i,
                                sound.FileName, sound.Info, sound, null, settings.ChipFamily, true));
                        }
                        idbXmlFile.Percussions.Add(percussion);
                    }
                    package.SaveIdbFile(idbXmlFile);
                    package.AddWaveSourceFiles(Directory.GetFiles(tempDir.WorkDir).ToList());
                    package.Save(Path.Combine(settings.OutputDirectory, settings.OutputFileName));
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes an NY5 MIDI file of an MD2 package (as the package extracted it) to the path, as a Standard MIDI
        /// File; false when it cannot be read or written.
        /// </summary>
        public static bool ConvertToNY5MIDIFile(Md2MidiFile midiFile, string filePath)
        {
            try
            {
                return ConvertToNY5MIDIFile(new NormalMidiFile(midiFile.FilePath), filePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                || ex is FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the MIDI file to the path as a Standard MIDI File; false when it cannot be written.
        /// </summary>
        public static bool ConvertToNY5MIDIFile(NormalMidiFile midiFile, string filePath)
        {
            try
            {
                midiFile.SaveMidi(filePath);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the head samples followed by the tail samples (16-bit, as the IDB holds them) as a wave file named
        /// for the section and adds it to the bank as the section's source; the section's envelopes, ADSR and synthesize
        /// time are those that the program's own conversion of an .idb gives it.
        /// </summary>
        private static Idb3.SubPatch ConvertToSection(Idb3XmlFile idbXmlFile, string directory, string waveName, string name,
            PatchData info, NYWPatch head, NYWPatch tail, ChipFamily chipFamily, bool drum = false)
        {
            List<byte> bytes = new List<byte>();
            if (head != null)
            {
                bytes.AddRange(head.Info.WaveInfo);
            }
            int headSampleCount = bytes.Count / 2;
            if (tail != null)
            {
                bytes.AddRange(tail.Info.WaveInfo);
            }
            short[] samples = new short[bytes.Count / 2];
            Buffer.BlockCopy(bytes.ToArray(), 0, samples, 0, samples.Length * 2);
            new WavFile(info.SampleRate, samples).ToWaveFile(Path.Combine(directory, waveName + ".wav"));
            Idb2.Range loopRange = tail == null ? null : new Idb2.Range(headSampleCount, samples.Length - 1);
            // The synthesize envelope in samples (position, level): a drum's is flat over its wave; a sub-patch's runs
            // from the start to the end of its head (or of its tail), a 4 ms step, its loop (or a second step), then
            // its tail's envelope points (ms, level out of 255) from the loop's end, the step and the loop at the first
            // point's level.
            List<double[]> nodes = new List<double[]> { new double[] { 0, short.MaxValue }, new double[] { samples.Length - 1, short.MaxValue } };
            if (!drum)
            {
                double step = Math.Ceiling(info.SampleRate / 1000.0 * 4);
                nodes[1][0] = (head ?? tail).Info.WaveInfo.Count / 2 - 1;
                nodes.Add(new double[] { nodes[1][0] + step, short.MaxValue });
                nodes.Add(new double[] { nodes[2][0] + (tail == null ? step : samples.Length - headSampleCount), short.MaxValue });
                for (int i = 0; tail != null && i < tail.Info.EnvList.Count; i++)
                {
                    double level = Math.Floor(tail.Info.EnvList[i].Y / 255f * short.MaxValue + 0.5);
                    nodes.Add(new double[] { nodes[3][0] + Math.Floor(tail.Info.EnvList[i].X / 1000f * info.SampleRate + 0.5), level });
                    if (i == 0)
                    {
                        nodes[2][1] = nodes[3][1] = level;
                    }
                }
            }
            Func<double, int> at = position => nodes.FindIndex(n => n[0] == position);
            Func<double, double> ms = position => position <= 0 ? 0 : (position + 1) / info.SampleRate * 1000;
            idbXmlFile.SourceFiles.Add(new SourceFile
            {
                Name = waveName + ".wav",
                BasePitch = info.BasePitch.ToString(CultureInfo.InvariantCulture),
                Length = samples.Length * 2,
                SampleRate = info.SampleRate,
                LoopRange = loopRange
            });
            HeadTailEncodingFactor pcm = new HeadTailEncodingFactor { HeadEncodingFactor = "PCM", TailEncodingFactor = "PCM" };
            return new Idb3.SubPatch
            {
                Name = name,
                SourceFile = waveName + ".wav",
                SynthesizeMode = head == null ? "TailOnly" : tail == null ? "HeadOnly" : "Head+Tail",
                BasePitch = info.BasePitch.ToString(CultureInfo.InvariantCulture),
                MinPitch = info.MinPitch.ToString(CultureInfo.InvariantCulture),
                MaxPitch = info.MaxPitch.ToString(CultureInfo.InvariantCulture),
                LoopRange = loopRange,
                SynthesizedWavTime = Math.Ceiling((nodes[nodes.Count - 1][0] + 1) / info.SampleRate * 1000),
                ADSR = drum ? new AdsrSynthesize() : new AdsrSynthesize
                {
                    Attack = new Idb2.Range(0, at(nodes[2][0])),
                    Decay = tail == null ? null : new Idb2.Range(at(nodes[2][0]), at(nodes[2][0])),
                    Sustain = tail == null ? null : new Idb2.Range(at(nodes[2][0]), at(nodes[3][0])),
                    Release = tail == null ? null : new Idb2.Range(at(nodes[3][0]), at(nodes[nodes.Count - 1][0]))
                },
                SourceNodes = { new Idb2.AmplitudeNode(0, 100, Idb2.AmplitudeNodeType.Line),
                    new Idb2.AmplitudeNode(ms(samples.Length - 1), 100, Idb2.AmplitudeNodeType.Line) },
                SynthesizeNodes = nodes.Select(n => new Idb2.AmplitudeNode(ms(n[0]), n[1] / short.MaxValue * 100, Idb2.AmplitudeNodeType.Line)).ToList(),
                EncodingMode = new EncodingMode
                {
                    NXPEncodingFactor = chipFamily == ChipFamily.Nx1 || chipFamily == ChipFamily.Nx1_FS23A || chipFamily == ChipFamily.Nx1_FS23N ? pcm : null,
                    NY5PlusEncodingFactor = chipFamily == ChipFamily.NY5Plus ? pcm : null,
                    NY6EncodingFactor = chipFamily == ChipFamily.NY6 || chipFamily == ChipFamily.Ny6_FS24A ? pcm : null,
                    NY7EncodingFactor = chipFamily == ChipFamily.Ny7 ? pcm : null
                }
            };
        }
    }
}
