// Stand-in for the maker's Nyquest.Audio.Midi library: a note-on event with the patch it sounds with.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A note-on event of a MIDI file together with its patch: the program of its channel at that tick,
    /// or on the percussion channel (10) the note number, which names the drum.
    /// </summary>
    public class NoteOnEventInfo : NoteOnEvent
    {
        public NoteOnEventInfo(NoteOnEvent noteOnEvent, int patchId)
            : base(noteOnEvent.AbsoluteTime, noteOnEvent.Channel, noteOnEvent.NoteNumber, noteOnEvent.Velocity, noteOnEvent.NoteLength)
        {
            PatchId = patchId;
        }

        public int PatchId { get; set; }
    }
}
