// Stand-in for the maker's Nyquest.Audio.Midi library: a tempo meta event of a MIDI file.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A tempo change; Tempo is in beats per minute.
    /// </summary>
    public class TempoEvent : NAudio.Midi.TempoEvent
    {
        public TempoEvent(int microsecondsPerQuarterNote, long absoluteTime)
            : base(microsecondsPerQuarterNote, absoluteTime)
        {
        }
    }
}
