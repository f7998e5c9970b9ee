// Stand-in for the maker's Nyquest.Audio.Midi library: a note event read from a Standard MIDI File.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A note event (on or off) at an absolute tick on a channel (1 to 16).
    /// </summary>
    public class NoteEvent
    {
        public NoteEvent(long absoluteTime, int channel, MidiCommandCode commandCode, int noteNumber, int velocity)
        {
            AbsoluteTime = absoluteTime;
            Channel = channel;
            CommandCode = commandCode;
            NoteNumber = noteNumber;
            Velocity = velocity;
        }

        public long AbsoluteTime { get; set; }

        public int Channel { get; set; }

        public MidiCommandCode CommandCode { get; protected set; }

        public int NoteNumber { get; set; }

        public int Velocity { get; set; }
    }
}
