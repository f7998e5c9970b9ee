// Stand-in for the maker's Nyquest.Audio.Midi library: gives each used track a channel of its own, or keeps the
// used channels.
using System.Collections.Generic;
using System.Linq;
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// Keeps the channel events of the used tracks only, and moves the events of each used track onto a
    /// channel of its own (1, 2, 3... in the order given, passing over the percussion channel 10); events
    /// already on the percussion channel stay there. By Channel, the numbers are channels (1 to 16): only the
    /// channel events of those channels are kept, on their channels.
    /// </summary>
    public class ReserveTrackChannel : IMidiModify
    {
        private readonly ModifyMidiEventBy _modifyBy;
        private readonly List<int> _usedTracks;

        public ReserveTrackChannel(ModifyMidiEventBy modifyBy, List<int> usedTracks)
        {
            _modifyBy = modifyBy;
            _usedTracks = usedTracks ?? new List<int>();
        }

        public void Modify(MidiEventCollection events)
        {
            if (_modifyBy == ModifyMidiEventBy.Channel)
            {
                for (int track = 0; track < events.Tracks; track++)
                {
                    IList<MidiEvent> trackEvents = events[track];
                    for (int i = trackEvents.Count - 1; i >= 0; i--)
                    {
                        if (NormalMidiFile.IsChannelEvent(trackEvents[i]) && !_usedTracks.Contains(trackEvents[i].Channel))
                        {
                            trackEvents.RemoveAt(i);
                        }
                    }
                }
                return;
            }
            int nextChannel = 1;
            for (int track = 0; track < events.Tracks; track++)
            {
                IList<MidiEvent> trackEvents = events[track];
                bool used = _usedTracks.Contains(track);
                int channel = 0;
                if (used)
                {
                    if (nextChannel == NormalMidiFile.PercussionChannel)
                    {
                        nextChannel++;
                    }
                    channel = nextChannel <= 16 ? nextChannel++ : 16;
                }
                for (int i = trackEvents.Count - 1; i >= 0; i--)
                {
                    MidiEvent midiEvent = trackEvents[i];
                    if (!NormalMidiFile.IsChannelEvent(midiEvent))
                    {
                        continue;
                    }
                    if (!used)
                    {
                        trackEvents.RemoveAt(i);
                    }
                    else if (midiEvent.Channel != NormalMidiFile.PercussionChannel)
                    {
                        midiEvent.Channel = channel;
                    }
                }
            }
        }
    }
}
