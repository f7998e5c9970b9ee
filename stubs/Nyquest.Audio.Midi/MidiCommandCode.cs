// Stand-in for the maker's Nyquest.Audio.Midi library: the command code of a MIDI channel event.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// The command (status high nibble) of a channel event.
    /// </summary>
    public enum MidiCommandCode
    {
        NoteOff = 0x80,
        NoteOn = 0x90
    }
}
