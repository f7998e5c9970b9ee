// Stand-in for the maker's Nyquest.Audio.Midi library: a measure:beat:tick position in a MIDI file.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A position as measure (from 1), beat (from 1) and tick within the beat.
    /// </summary>
    public class MidiLocation
    {
        public MidiLocation(int measure, int beat, int tick)
        {
            Measure = measure;
            Beat = beat;
            Tick = tick;
        }

        public int Measure { get; }

        public int Beat { get; }

        public int Tick { get; }
    }
}
