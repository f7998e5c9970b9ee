// Stand-in for the maker's Nyquest.Audio.Midi library: transposes the notes of tracks.
using System.Collections.Generic;
using System.Linq;
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// Transposes every note of each track (key: track number) by its number of semitones;
    /// notes of the percussion channel (10) keep their number.
    /// </summary>
    public class KeyAdjustment : IMidiModify
    {
        private readonly Dictionary<int, int> _keys;

        public KeyAdjustment(Dictionary<int, int> keys)
        {
            _keys = keys ?? new Dictionary<int, int>();
        }

        public void Modify(MidiEventCollection events)
        {
            foreach (KeyValuePair<int, int> key in _keys)
            {
                if (key.Key < 0 || key.Key >= events.Tracks || key.Value == 0)
                {
                    continue;
                }
                // A note-on's number setter moves its paired note-off too, so only unpaired note-offs move by themselves.
                HashSet<MidiEvent> pairedOffs = new HashSet<MidiEvent>(events[key.Key].OfType<NAudio.Midi.NoteOnEvent>()
                    .Select(n => (MidiEvent)n.OffEvent).Where(o => o != null));
                foreach (MidiEvent midiEvent in events[key.Key])
                {
                    if (midiEvent is NAudio.Midi.NoteEvent note && note.Channel != NormalMidiFile.PercussionChannel && !pairedOffs.Contains(note))
                    {
                        int noteNumber = note.NoteNumber + key.Value;
                        note.NoteNumber = noteNumber < 0 ? 0 : (noteNumber > 127 ? 127 : noteNumber);
                    }
                }
            }
        }
    }
}
