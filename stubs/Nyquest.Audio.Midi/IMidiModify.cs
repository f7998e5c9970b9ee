// Stand-in for the maker's Nyquest.Audio.Midi library: one change that NormalMidiFile.MidiModify applies.
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A change applied to the events of a copy of a MIDI file.
    /// </summary>
    public interface IMidiModify
    {
        void Modify(MidiEventCollection events);
    }
}
