// Stand-in for the maker's Nyquest.Audio.Midi library: a marker meta event of a MIDI file.
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A marker text event; it is the event stored in the file, so a changed Text is saved with it.
    /// </summary>
    public class TextEvent : NAudio.Midi.TextEvent
    {
        public TextEvent(string text, long absoluteTime)
            : base(text, MetaEventType.Marker, absoluteTime)
        {
        }
    }
}
