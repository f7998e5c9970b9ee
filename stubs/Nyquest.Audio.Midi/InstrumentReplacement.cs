// Stand-in for the maker's Nyquest.Audio.Midi library: replaces program changes of tracks or channels.
using System.Collections.Generic;
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// Replaces the program of every program change whose program is an OriginalPatch by its NewPatch,
    /// in the tracks or channels that the keys name (see <see cref="ModifyMidiEventBy"/>).
    /// </summary>
    public class InstrumentReplacement : IMidiModify
    {
        private readonly ModifyMidiEventBy _modifyBy;
        private readonly Dictionary<int, List<InstReplaceInfo>> _replaceInfos;

        public InstrumentReplacement(ModifyMidiEventBy modifyBy, Dictionary<int, List<InstReplaceInfo>> replaceInfos)
        {
            _modifyBy = modifyBy;
            _replaceInfos = replaceInfos ?? new Dictionary<int, List<InstReplaceInfo>>();
        }

        public void Modify(MidiEventCollection events)
        {
            for (int track = 0; track < events.Tracks; track++)
            {
                foreach (MidiEvent midiEvent in events[track])
                {
                    if (!(midiEvent is PatchChangeEvent patchChange))
                    {
                        continue;
                    }
                    int key = _modifyBy == ModifyMidiEventBy.Copying ? track : patchChange.Channel;
                    if (!_replaceInfos.TryGetValue(key, out List<InstReplaceInfo> infos))
                    {
                        continue;
                    }
                    foreach (InstReplaceInfo info in infos)
                    {
                        if (info.OriginalPatch == patchChange.Patch)
                        {
                            patchChange.Patch = info.NewPatch;
                            break;
                        }
                    }
                }
            }
        }
    }
}
