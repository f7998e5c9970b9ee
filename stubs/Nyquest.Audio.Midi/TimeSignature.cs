// Stand-in for the maker's Nyquest.Audio.Midi library: a time signature of a MIDI file.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A time signature starting at tick <see cref="Offset"/>; <see cref="Denominator"/> is the power of two
    /// as stored in the file (2 means a quarter note beat).
    /// </summary>
    public class TimeSignature
    {
        public TimeSignature(long offset, int numerator, int denominator)
        {
            Offset = offset;
            Numerator = numerator;
            Denominator = denominator;
        }

        public long Offset { get; }

        public int Numerator { get; }

        public int Denominator { get; }
    }
}
