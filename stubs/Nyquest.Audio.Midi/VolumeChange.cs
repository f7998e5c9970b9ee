// Stand-in for the maker's Nyquest.Audio.Midi library: sets the volume of tracks or channels.
using System.Collections.Generic;
using System.Linq;
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// Sets the main volume (controller 7) of each track, or of each channel when byChannel is set,
    /// to its value (0 to 127): every volume change there is scaled by the value over the initial
    /// volume (the first change; where that is 0 each takes the value), and where there is none one
    /// is put at the first tick. A negative value leaves the volume as it is.
    /// </summary>
    public class VolumeChange : IMidiModify
    {
        private readonly bool _byChannel;
        private readonly Dictionary<int, int> _volumes;

        public VolumeChange(bool byChannel, Dictionary<int, int> volumes)
        {
            _byChannel = byChannel;
            _volumes = volumes ?? new Dictionary<int, int>();
        }

        public void Modify(MidiEventCollection events)
        {
            for (int track = 0; track < events.Tracks; track++)
            {
                IList<MidiEvent> trackEvents = events[track];
                List<int> channels = trackEvents.Where(NormalMidiFile.IsChannelEvent).Select(e => e.Channel).Distinct().ToList();
                // The initial volumes, taken before any is changed: the track's first, or each channel's first when byChannel is set.
                List<ControlChangeEvent> volumeEvents = trackEvents.OfType<ControlChangeEvent>().Where(c => c.Controller == MidiController.MainVolume).ToList();
                Dictionary<int, int> initials = channels.ToDictionary(channel => channel, channel => volumeEvents
                    .Where(c => !_byChannel || c.Channel == channel).Select(c => c.ControllerValue).DefaultIfEmpty(0).First());
                foreach (int channel in channels)
                {
                    int key = _byChannel ? channel : track;
                    if (!_volumes.TryGetValue(key, out int volume) || volume < 0)
                    {
                        continue;
                    }
                    if (volume > 127)
                    {
                        volume = 127;
                    }
                    int initial = initials[channel];
                    bool found = false;
                    foreach (MidiEvent midiEvent in trackEvents)
                    {
                        if (midiEvent is ControlChangeEvent control && control.Channel == channel && control.Controller == MidiController.MainVolume)
                        {
                            control.ControllerValue = initial == 0 ? volume
                                : System.Math.Min(127, (int)System.Math.Round((double)control.ControllerValue * volume / initial));
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        trackEvents.Insert(0, new ControlChangeEvent(0, channel, MidiController.MainVolume, volume));
                    }
                }
            }
        }
    }
}
