/*
 * Writes the wave file field by field with BinaryWriter, which stores each int and short
 * little-endian, so the byte layout follows the order of the Write calls: RIFF header, fmt, data,
 * then smpl.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Writes a 16-bit PCM mono wave file with a sampler chunk (unity note and one loop), as a sample
    /// editor saves an instrument sample.
    /// </summary>
    internal static class TestWave
    {
        public static short[] Ramp(int count)
        {
            // The ramp climbs from -10000 by 100 a sample to 9900 and restarts every 200 samples,
            // so sample 200 is -10000 again.
            return Enumerable.Range(0, count).Select(i => (short)((i % 200) * 100 - 10000)).ToArray();
        }

        public static string Write(string path, int sampleRate, short[] samples, int unityNote = 60, int loopStart = -1, int loopEnd = -1)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            bool loop = loopStart >= 0;
            // The smpl chunk has nine 32-bit fields, plus six for the one loop record. A negative
            // loopStart writes no loop and ignores loopEnd.
            int smplSize = 36 + (loop ? 24 : 0);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts "WAVE" and each chunk's 8-byte header and body, so 100
                // samples without a loop give 4 + 24 + 208 + 44 = 280.
                writer.Write(4 + (8 + 16) + (8 + samples.Length * 2) + (8 + smplSize));
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach (short sample in samples)
                {
                    writer.Write(sample);
                }
                writer.Write(Encoding.ASCII.GetBytes("smpl"));
                writer.Write(smplSize);
                writer.Write(0);
                writer.Write(0);
                // This is the sample period in nanoseconds, e.g. 125000 at 8000 Hz.
                writer.Write(1000000000 / sampleRate);
                writer.Write(unityNote);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(loop ? 1 : 0);
                writer.Write(0);
                if (loop)
                {
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(loopStart);
                    writer.Write(loopEnd);
                    writer.Write(0);
                    writer.Write(0);
                }
            }
            return path;
        }
    }
}
