/*
 * Builds a SoundFont 2 file in memory from nested RIFF chunks and writes it out whole. List and
 * Chunk prefix each chunk with a four-letter id and a little-endian 32-bit size. Text, U16 and U32
 * turn names and numbers into fixed-width little-endian bytes. The preset's generator selects
 * instrument 0, and the instrument's generators select sample 0.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Writes a SoundFont 2 file of one preset whose instrument plays one looped mono sample over a key
    /// range, as a SoundFont editor saves it (each list ends with its terminal record).
    /// </summary>
    internal static class TestSoundFont
    {
        public static string Write(string path, int program, string presetName, string sampleName, short[] samples, int sampleRate,
            int rootKey, int lowKey, int highKey, int loopStart, int loopEnd)
        {
            byte[] sampleData = samples.SelectMany(s => new[] { (byte)s, (byte)(s >> 8) }).ToArray();
            byte[] soundFont = List("RIFF", "sfbk",
                List("LIST", "INFO", Chunk("ifil", 2, 0, 1, 0), Chunk("isng", Text("EMU8000", 8)), Chunk("INAM", Text("Test", 6))),
                List("LIST", "sdta", Chunk("smpl", sampleData)),
                List("LIST", "pdta",
                    Chunk("phdr", Text(presetName, 20), U16(program), U16(0), U16(0), new byte[12], Text("EOP", 20), U16(0), U16(0), U16(1), new byte[12]),
                    Chunk("pbag", U16(0), U16(0), U16(1), U16(0)),
                    Chunk("pmod", new byte[10]),
                    Chunk("pgen", U16(41), U16(0), new byte[4]),
                    Chunk("inst", Text("Instrument", 20), U16(0), Text("EOI", 20), U16(1)),
                    Chunk("ibag", U16(0), U16(0), U16(3), U16(0)),
                    Chunk("imod", new byte[10]),
                    Chunk("igen", U16(43), new[] { (byte)lowKey, (byte)highKey }, U16(54), U16(1), U16(53), U16(0), new byte[4]),
                    Chunk("shdr", Text(sampleName, 20), U32(0), U32(samples.Length), U32(loopStart), U32(loopEnd), U32(sampleRate),
                        new[] { (byte)rootKey, (byte)0 }, U16(0), U16(1), Text("EOS", 20), new byte[26])));
            File.WriteAllBytes(path, soundFont);
            return path;
        }

        private static byte[] List(string id, string type, params byte[][] chunks)
        {
            return Chunk(id, Encoding.ASCII.GetBytes(type).Concat(chunks.SelectMany(c => c)).ToArray());
        }

        private static byte[] Chunk(string id, params object[] parts)
        {
            // A part that is not a byte array must be a boxed int, and it adds only its low byte,
            // so Chunk("ifil", 2, 0, 1, 0) writes the bytes 2, 0, 1, 0.
            byte[] data = parts.SelectMany(p => p is byte[] bytes ? bytes : new[] { (byte)(int)p }).ToArray();
            return Encoding.ASCII.GetBytes(id).Concat(U32(data.Length)).Concat(data).ToArray();
        }

        private static byte[] Text(string text, int length)
        {
            // Shorter names are padded with NUL bytes and longer ones are cut, e.g. "EOP" at
            // length 20 becomes 3 letters and 17 zeros.
            return Encoding.ASCII.GetBytes(text.PadRight(length, '\0').Substring(0, length));
        }

        private static byte[] U16(int value)
        {
            return new[] { (byte)value, (byte)(value >> 8) };
        }

        private static byte[] U32(int value)
        {
            return new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }
    }
}
