// Stand-in for the maker's Nyquest.Audio.Core library: reads and writes RIFF wave files and .nyw audio patches.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Nyquest.Audio.Core
{
    /// <summary>
    /// Reads PCM 8/16-bit and float 32-bit wave files with the sampler chunk's unity note and first loop, and
    /// the patch settings chunk of a .nyw file; writes 16-bit PCM.
    /// </summary>
    internal static class RiffWave
    {
        private const string PatchChunkId = "nyw ";

        public static AbstractRawAudioSource Read(string filePath)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(filePath)))
            {
                if (ReadId(reader) != "RIFF")
                {
                    throw new InvalidDataException("Not a RIFF file.");
                }
                reader.ReadInt32();
                if (ReadId(reader) != "WAVE")
                {
                    throw new InvalidDataException("Not a wave file.");
                }

                int audioFormat = 0, channels = 0, sampleRate = 0, bitsPerSample = 0;
                byte[] data = null;
                int unityNote = 60, loopStart = -1, loopEnd = -1;
                NywFileInfo patchInfo = null;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = ReadId(reader);
                    int size = reader.ReadInt32();
                    byte[] chunk = reader.ReadBytes(size);
                    if ((size & 1) == 1 && reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        reader.ReadByte();
                    }
                    switch (id)
                    {
                        case "fmt ":
                            audioFormat = BitConverter.ToUInt16(chunk, 0);
                            channels = BitConverter.ToUInt16(chunk, 2);
                            sampleRate = BitConverter.ToInt32(chunk, 4);
                            bitsPerSample = BitConverter.ToUInt16(chunk, 14);
                            break;
                        case "data":
                            data = chunk;
                            break;
                        case "smpl":
                            if (chunk.Length >= 36)
                            {
                                unityNote = BitConverter.ToInt32(chunk, 12);
                                int loopCount = BitConverter.ToInt32(chunk, 28);
                                if (loopCount > 0 && chunk.Length >= 36 + 24)
                                {
                                    loopStart = BitConverter.ToInt32(chunk, 36 + 8);
                                    loopEnd = BitConverter.ToInt32(chunk, 36 + 12);
                                }
                            }
                            break;
                        case PatchChunkId:
                            patchInfo = ReadPatchInfo(chunk);
                            break;
                    }
                }
                if (data == null || channels == 0)
                {
                    throw new InvalidDataException("The wave file has no format or no data.");
                }

                short[] samples = ToSamples(data, audioFormat, bitsPerSample);
                AudioSourceFormat format = new AudioSourceFormat(AbstractRawAudioSource.PcmEncoding, sampleRate, bitsPerSample,
                    channels, sampleRate * channels * bitsPerSample / 8, bitsPerSample / 8, channels * bitsPerSample / 8);
                if (patchInfo != null)
                {
                    return new NywFile(format, samples, patchInfo, null);
                }
                return new WavFile(format, samples, unityNote, loopStart, loopEnd);
            }
        }

        /// <summary>
        /// Writes the samples as 16-bit PCM; with patch settings they go in a chunk of their own.
        /// </summary>
        public static void Write(string filePath, AbstractRawAudioSource source, NywFileInfo patchInfo)
        {
            int channels = Math.Max(1, source.Format.ChannelCount);
            int sampleRate = source.Format.SamplesPerSecond;
            byte[] patchChunk = patchInfo == null ? null : WritePatchInfo(patchInfo);
            using (BinaryWriter writer = new BinaryWriter(File.Create(filePath)))
            {
                int dataSize = source.SampleDatas.Length * 2;
                int riffSize = 4 + (8 + 16) + (8 + dataSize + (dataSize & 1));
                if (patchChunk != null)
                {
                    riffSize += 8 + patchChunk.Length + (patchChunk.Length & 1);
                }
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(riffSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);
                foreach (short sample in source.SampleDatas)
                {
                    writer.Write(sample);
                }
                if (patchChunk != null)
                {
                    writer.Write(Encoding.ASCII.GetBytes(PatchChunkId));
                    writer.Write(patchChunk.Length);
                    writer.Write(patchChunk);
                    if ((patchChunk.Length & 1) == 1)
                    {
                        writer.Write((byte)0);
                    }
                }
            }
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        private static short[] ToSamples(byte[] data, int audioFormat, int bitsPerSample)
        {
            if (audioFormat == 1 && bitsPerSample == 16)
            {
                short[] samples = new short[data.Length / 2];
                Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
                return samples;
            }
            if (audioFormat == 1 && bitsPerSample == 8)
            {
                return data.Select(b => (short)((b - 128) << 8)).ToArray();
            }
            if (audioFormat == 3 && bitsPerSample == 32)
            {
                short[] samples = new short[data.Length / 4];
                for (int i = 0; i < samples.Length; i++)
                {
                    float value = BitConverter.ToSingle(data, i * 4);
                    samples[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value * 32767)));
                }
                return samples;
            }
            throw new InvalidDataException("Only 8-bit or 16-bit PCM and 32-bit float wave files are read.");
        }

        private static byte[] WritePatchInfo(NywFileInfo info)
        {
            XElement element = new XElement("Patch",
                new XAttribute("BasePitch", info.BasePitch),
                new XAttribute("MaxPitch", info.MaxPitch),
                new XAttribute("MinPitch", info.MinPitch),
                new XAttribute("Factor", info.Facotr),
                new XAttribute("Tempo", info.Tempo),
                new XAttribute("Step", info.Step),
                new XAttribute("Interval", info.Interval),
                (info.Envelope ?? new List<PointF>()).Select(p => new XElement("Point",
                    new XAttribute("X", p.X.ToString("R", CultureInfo.InvariantCulture)),
                    new XAttribute("Y", p.Y.ToString("R", CultureInfo.InvariantCulture)))));
            return Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting));
        }

        private static NywFileInfo ReadPatchInfo(byte[] chunk)
        {
            XElement element = XElement.Parse(Encoding.UTF8.GetString(chunk));
            return new NywFileInfo
            {
                BasePitch = (int)element.Attribute("BasePitch"),
                MaxPitch = (int)element.Attribute("MaxPitch"),
                MinPitch = (int)element.Attribute("MinPitch"),
                Facotr = (int)element.Attribute("Factor"),
                Tempo = (int)element.Attribute("Tempo"),
                Step = (int)element.Attribute("Step"),
                Interval = (int)element.Attribute("Interval"),
                Envelope = element.Elements("Point")
                    .Select(p => new PointF((float)p.Attribute("X"), (float)p.Attribute("Y"))).ToList()
            };
        }
    }
}
