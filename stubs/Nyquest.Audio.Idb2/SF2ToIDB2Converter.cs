// Stand-in for the maker's Nyquest.Audio.Idb2 library: the SoundFont converter, handed on to NAudio's SoundFont reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.SoundFont;
using Nyquest.Audio.Core;
using Nyquest.Audio.Idb3;
using Nyquest.Util;

namespace Nyquest.Audio.Idb2
{
    public class SF2ToIDB2Converter
    {
        private readonly string _sf2FilePath;

        public SF2ToIDB2Converter(string sf2FilePath)
        {
            _sf2FilePath = sf2FilePath;
        }

        /// <summary>
        /// Writes the SoundFont as an .idb3 bank of format 3.1: an instrument per preset (its program number and
        /// name), each sample its zones use as a 16-bit .wav source, and a pitch section per instrument zone: the
        /// sample's root key (or the zone's overriding one) and the key range the preset and instrument zones
        /// share, head and tail with the sample's loop where the zone loops, else head only over the whole sample;
        /// as a section made from a .wav: PCM head and tail for every chip family, a flat source envelope over the
        /// sample and a flat synthesize envelope (through the loop start) over the sample's length, 4 s at least.
        /// </summary>
        public void ConvertToIdb2(string idbFilePath)
        {
            SoundFont soundFont = new SoundFont(_sf2FilePath);
            Idb3XmlFile idbXmlFile = new Idb3XmlFile { FormatVersion = new Version(3, 1, 0, 0) };
            Dictionary<SampleHeader, string> sourceNames = new Dictionary<SampleHeader, string>();
            using (TempDir tempDir = new TempDir("Sf2"))
            using (Idb3File idb3File = new Idb3File())
            {
                foreach (Preset preset in soundFont.Presets)
                {
                    Patch patch = new Patch { Number = preset.PatchNumber, Name = preset.Name };
                    foreach (Zone presetZone in preset.Zones)
                    {
                        Instrument instrument = Find(presetZone, GeneratorEnum.Instrument)?.Instrument;
                        if (instrument == null)
                        {
                            continue;
                        }
                        Generator presetKeys = Find(presetZone, GeneratorEnum.KeyRange);
                        foreach (Zone zone in instrument.Zones)
                        {
                            SampleHeader sample = Find(zone, GeneratorEnum.SampleID)?.SampleHeader;
                            if (sample == null)
                            {
                                continue;
                            }
                            Generator keys = Find(zone, GeneratorEnum.KeyRange);
                            int minPitch = Math.Max(keys?.LowByteAmount ?? 0, presetKeys?.LowByteAmount ?? 0);
                            int maxPitch = Math.Min(keys?.HighByteAmount ?? 127, presetKeys?.HighByteAmount ?? 127);
                            if (minPitch > maxPitch)
                            {
                                continue;
                            }
                            if (!sourceNames.TryGetValue(sample, out string sourceName))
                            {
                                sourceName = AddSource(soundFont, sample, sourceNames.Values, tempDir.WorkDir, idbXmlFile, idb3File);
                                sourceNames.Add(sample, sourceName);
                            }
                            Generator rootKey = Find(zone, GeneratorEnum.OverridingRootKey);
                            int basePitch = rootKey != null && rootKey.Int16Amount >= 0 ? rootKey.Int16Amount : sample.OriginalPitch;
                            bool loops = ((Find(zone, GeneratorEnum.SampleModes)?.UInt16Amount ?? 0) & 1) == 1 && sample.EndLoop > sample.StartLoop;
                            long sampleCount = sample.End - sample.Start;
                            Range loopRange = loops ? new Range(sample.StartLoop - sample.Start, sample.EndLoop - sample.Start - 1) : new Range(0, sampleCount - 1);
                            double wavTime = Math.Max(4000, Math.Ceiling(sampleCount * 1000.0 / sample.SampleRate));
                            HeadTailEncodingFactor pcm = new HeadTailEncodingFactor { HeadEncodingFactor = "PCM", TailEncodingFactor = "PCM" };
                            SubPatch subPatch = new SubPatch
                            {
                                Name = sample.SampleName,
                                SourceFile = sourceName,
                                SynthesizeMode = loops ? "Head+Tail" : "HeadOnly",
                                BasePitch = basePitch.ToString(),
                                MinPitch = minPitch.ToString(),
                                MaxPitch = maxPitch.ToString(),
                                LoopRange = loopRange,
                                SynthesizedWavTime = wavTime,
                                EncodingMode = new EncodingMode { NY5PlusEncodingFactor = pcm, NY6EncodingFactor = pcm, NY7EncodingFactor = pcm, NXPEncodingFactor = pcm },
                                SourceNodes = { Flat(0), Flat(sampleCount * 1000.0 / sample.SampleRate) },
                                SynthesizeNodes = { Flat(0), Flat(wavTime) }
                            };
                            if (loopRange.StartIndex > 0)
                            {
                                subPatch.SynthesizeNodes.Insert(1, Flat((loopRange.StartIndex + 1) * 1000.0 / sample.SampleRate));
                            }
                            patch.SubPatches.Add(subPatch);
                        }
                    }
                    idbXmlFile.Instruments.Add(patch);
                }
                idb3File.SaveIdbFile(idbXmlFile);
                idb3File.Save(idbFilePath);
            }
        }

        private static Generator Find(Zone zone, GeneratorEnum type)
        {
            return zone.Generators.FirstOrDefault(g => g.GeneratorType == type);
        }

        /// <summary>
        /// An envelope node at full level at the time (ms).
        /// </summary>
        private static AmplitudeNode Flat(double time)
        {
            return new AmplitudeNode(time, 100, AmplitudeNodeType.Line);
        }

        /// <summary>
        /// Writes a sample as a .wav source of the bank under a file name of its own; returns the name.
        /// </summary>
        private static string AddSource(SoundFont soundFont, SampleHeader sample, IEnumerable<string> usedNames, string directory,
            Idb3XmlFile idbXmlFile, Idb3File idb3File)
        {
            string baseName = string.Concat(sample.SampleName.Split(Path.GetInvalidFileNameChars()));
            string name = baseName + ".wav";
            for (int i = 1; usedNames.Contains(name, StringComparer.OrdinalIgnoreCase); i++)
            {
                name = baseName + "_" + i + ".wav";
            }
            short[] samples = new short[sample.End - sample.Start];
            // NAudio's SampleData is the whole sample-data list: "sdta", then the "smpl" chunk's id and size before its samples.
            Buffer.BlockCopy(soundFont.SampleData, 12 + (int)sample.Start * 2, samples, 0, samples.Length * 2);
            string path = Path.Combine(directory, name);
            new WavFile((int)sample.SampleRate, samples).ToWaveFile(path);
            idb3File.AddWaveSourceFiles(new List<string> { path });
            idbXmlFile.SourceFiles.Add(new SourceFile
            {
                Name = name,
                BasePitch = sample.OriginalPitch.ToString(),
                Length = samples.Length * 2,
                SampleRate = (int)sample.SampleRate,
                LoopRange = new Range(0, samples.Length - 1)
            });
            return name;
        }
    }
}
