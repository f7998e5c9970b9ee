// Stand-in for the maker's Nyquest.Audio.Midi library: a note-on event with its length and note-off.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A note-on event; <see cref="OffEvent"/> is the note-off that ends it <see cref="NoteLength"/> ticks later.
    /// </summary>
    public class NoteOnEvent : NoteEvent
    {
        public NoteOnEvent(long absoluteTime, int channel, int noteNumber, int velocity, int duration)
            : base(absoluteTime, channel, MidiCommandCode.NoteOn, noteNumber, velocity)
        {
            OffEvent = new NoteEvent(absoluteTime + duration, channel, MidiCommandCode.NoteOff, noteNumber, 0);
        }

        public NoteEvent OffEvent { get; private set; }

        public int NoteLength
        {
            get { return (int)(OffEvent.AbsoluteTime - AbsoluteTime); }
            set { OffEvent.AbsoluteTime = AbsoluteTime + value; }
        }
    }
}
