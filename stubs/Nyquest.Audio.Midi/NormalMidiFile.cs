// Stand-in for the maker's Nyquest.Audio.Midi library: a MIDI file with its notes, patches and polyphony.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A Standard MIDI File (read and written through NAudio.Midi) with what the notes tell: the notes by
    /// track (0-based) and by channel (1 to 16), the patches they use, and the most notes that sound at
    /// once.
    /// </summary>
    public class NormalMidiFile : AbstractNyquestMidiFile
    {
        /// <summary>
        /// The percussion channel: its notes name drums, not pitches.
        /// </summary>
        public const int PercussionChannel = 10;

        private Dictionary<int, List<NoteOnEventInfo>> _noteOnEventsByTrack;
        private Dictionary<int, List<NoteOnEventInfo>> _noteOnEventsByChannel;

        /// <summary>
        /// The tick-0 program changes that AddDefaultPatchChagneEvent set, by track, with the program each
        /// had before (null: the event was added).
        /// </summary>
        private readonly Dictionary<int, List<KeyValuePair<PatchChangeEvent, int?>>> _defaultPatchChanges =
            new Dictionary<int, List<KeyValuePair<PatchChangeEvent, int?>>>();

        public NormalMidiFile(string filePath)
            : base(filePath)
        {
        }

        private NormalMidiFile(MidiEventCollection events)
            : base(events)
        {
        }

        /// <summary>
        /// The notes of each track that has notes, in tick order.
        /// </summary>
        public Dictionary<int, List<NoteOnEventInfo>> NoteOnEventsByTrack
        {
            get
            {
                ReadNotes();
                return _noteOnEventsByTrack;
            }
        }

        /// <summary>
        /// The notes of each channel that has notes, in tick order.
        /// </summary>
        public Dictionary<int, List<NoteOnEventInfo>> NoteOnEventsByChannel
        {
            get
            {
                ReadNotes();
                return _noteOnEventsByChannel;
            }
        }

        /// <summary>
        /// The programs that the notes off the percussion channel use, each with its lowest and highest note.
        /// </summary>
        public Dictionary<int, PatchPitchRange> InstrumentPatchList
        {
            get
            {
                Dictionary<int, PatchPitchRange> patches = new Dictionary<int, PatchPitchRange>();
                foreach (NoteOnEventInfo note in AllNotes().Where(n => n.Channel != PercussionChannel).OrderBy(n => n.PatchId))
                {
                    if (patches.TryGetValue(note.PatchId, out PatchPitchRange range))
                    {
                        patches[note.PatchId] = new PatchPitchRange(System.Math.Min(range.MinPitch, note.NoteNumber), System.Math.Max(range.MaxPitch, note.NoteNumber));
                    }
                    else
                    {
                        patches.Add(note.PatchId, new PatchPitchRange(note.NoteNumber, note.NoteNumber));
                    }
                }
                return patches;
            }
        }

        /// <summary>
        /// The drums (note numbers) that the percussion channel plays.
        /// </summary>
        public List<int> PercussionPatchList
        {
            get { return AllNotes().Where(n => n.Channel == PercussionChannel).Select(n => n.PatchId).Distinct().OrderBy(n => n).ToList(); }
        }

        /// <summary>
        /// The most notes that sound at one time.
        /// </summary>
        public int UsedChannelCount
        {
            get
            {
                FindMaxPolyphony(out int count, out long tick);
                return count;
            }
        }

        /// <summary>
        /// Where the most notes first sound at one time; null when the file has no notes.
        /// </summary>
        public MidiLocation MaxChannelCountLocation
        {
            get
            {
                FindMaxPolyphony(out int count, out long tick);
                return count == 0 ? null : TickToLocation(tick);
            }
        }

        /// <summary>
        /// The volume (controller 7) that each track with notes starts with; -1 where the track sets none.
        /// </summary>
        public Dictionary<int, int> DefaultTrackVolume
        {
            get
            {
                Dictionary<int, int> volumes = new Dictionary<int, int>();
                foreach (int track in NoteOnEventsByTrack.Keys)
                {
                    ControlChangeEvent volume = Events[track].OfType<ControlChangeEvent>()
                        .FirstOrDefault(e => e.Controller == MidiController.MainVolume);
                    volumes.Add(track, volume == null ? -1 : volume.ControllerValue);
                }
                return volumes;
            }
        }

        /// <summary>
        /// Returns a copy of the file with the changes applied; this file stays as it is.
        /// </summary>
        public NormalMidiFile MidiModify(List<IMidiModify> modifies)
        {
            string tempFile = Path.GetTempFileName();
            try
            {
                SaveMidi(tempFile);
                MidiEventCollection events = new MidiFile(tempFile, false).Events;
                foreach (IMidiModify modify in modifies)
                {
                    modify.Modify(events);
                }
                return new NormalMidiFile(events);
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Makes a track start with a program: the program change at its first tick takes it, or one is put
        /// there for each channel of the track.
        /// </summary>
        public void AddDefaultPatchChagneEvent(int track, int patchNumber)
        {
            if (track < 0 || track >= Events.Tracks)
            {
                return;
            }
            IList<MidiEvent> trackEvents = Events[track];
            if (!_defaultPatchChanges.TryGetValue(track, out List<KeyValuePair<PatchChangeEvent, int?>> changes))
            {
                changes = new List<KeyValuePair<PatchChangeEvent, int?>>();
                List<PatchChangeEvent> existing = trackEvents.OfType<PatchChangeEvent>().Where(e => e.AbsoluteTime == 0).ToList();
                foreach (PatchChangeEvent patchChange in existing)
                {
                    changes.Add(new KeyValuePair<PatchChangeEvent, int?>(patchChange, patchChange.Patch));
                }
                IEnumerable<int> channels = trackEvents.Where(IsChannelEvent).Select(e => e.Channel).Distinct()
                    .Where(c => existing.All(e => e.Channel != c)).ToList();
                foreach (int channel in channels)
                {
                    PatchChangeEvent patchChange = new PatchChangeEvent(0, channel, patchNumber);
                    trackEvents.Insert(0, patchChange);
                    changes.Add(new KeyValuePair<PatchChangeEvent, int?>(patchChange, null));
                }
                _defaultPatchChanges.Add(track, changes);
            }
            foreach (KeyValuePair<PatchChangeEvent, int?> change in changes)
            {
                change.Key.Patch = patchNumber;
            }
            _noteOnEventsByTrack = null;
        }

        /// <summary>
        /// Gives a track back the program it started with before AddDefaultPatchChagneEvent.
        /// </summary>
        public void RemoveDefaultPatchChagneEvent(int track)
        {
            if (!_defaultPatchChanges.TryGetValue(track, out List<KeyValuePair<PatchChangeEvent, int?>> changes))
            {
                return;
            }
            foreach (KeyValuePair<PatchChangeEvent, int?> change in changes)
            {
                if (change.Value.HasValue)
                {
                    change.Key.Patch = change.Value.Value;
                }
                else
                {
                    Events[track].Remove(change.Key);
                }
            }
            _defaultPatchChanges.Remove(track);
            _noteOnEventsByTrack = null;
        }

        internal static bool IsChannelEvent(MidiEvent midiEvent)
        {
            return midiEvent.CommandCode != NAudio.Midi.MidiCommandCode.MetaEvent
                && midiEvent.CommandCode != NAudio.Midi.MidiCommandCode.Sysex
                && (int)midiEvent.CommandCode < 0xF0;
        }

        private IEnumerable<NoteOnEventInfo> AllNotes()
        {
            return NoteOnEventsByTrack.Values.SelectMany(n => n);
        }

        /// <summary>
        /// Reads the notes with the program of their channel at their tick (a program change at the
        /// same tick counts).
        /// </summary>
        private void ReadNotes()
        {
            if (_noteOnEventsByTrack != null)
            {
                return;
            }
            List<KeyValuePair<int, MidiEvent>> channelEvents = new List<KeyValuePair<int, MidiEvent>>();
            for (int track = 0; track < Events.Tracks; track++)
            {
                foreach (MidiEvent midiEvent in Events[track])
                {
                    if (midiEvent is PatchChangeEvent || (midiEvent is NAudio.Midi.NoteOnEvent noteOn && noteOn.Velocity > 0 && noteOn.OffEvent != null))
                    {
                        channelEvents.Add(new KeyValuePair<int, MidiEvent>(track, midiEvent));
                    }
                }
            }
            int[] programs = new int[17];
            Dictionary<int, List<NoteOnEventInfo>> byTrack = new Dictionary<int, List<NoteOnEventInfo>>();
            Dictionary<int, List<NoteOnEventInfo>> byChannel = new Dictionary<int, List<NoteOnEventInfo>>();
            foreach (KeyValuePair<int, MidiEvent> pair in channelEvents.OrderBy(p => p.Value.AbsoluteTime).ThenBy(p => p.Value is PatchChangeEvent ? 0 : 1))
            {
                if (pair.Value is PatchChangeEvent patchChange)
                {
                    programs[patchChange.Channel] = patchChange.Patch;
                    continue;
                }
                NAudio.Midi.NoteOnEvent noteOn = (NAudio.Midi.NoteOnEvent)pair.Value;
                int patchId = noteOn.Channel == PercussionChannel ? noteOn.NoteNumber : programs[noteOn.Channel];
                NoteOnEventInfo info = new NoteOnEventInfo(
                    new NoteOnEvent(noteOn.AbsoluteTime, noteOn.Channel, noteOn.NoteNumber, noteOn.Velocity, noteOn.NoteLength), patchId);
                Add(byTrack, pair.Key, info);
                Add(byChannel, noteOn.Channel, info);
            }
            _noteOnEventsByTrack = byTrack.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value);
            _noteOnEventsByChannel = byChannel.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value);
        }

        private static void Add(Dictionary<int, List<NoteOnEventInfo>> notes, int key, NoteOnEventInfo info)
        {
            if (!notes.TryGetValue(key, out List<NoteOnEventInfo> list))
            {
                list = new List<NoteOnEventInfo>();
                notes.Add(key, list);
            }
            list.Add(info);
        }

        private void FindMaxPolyphony(out int maxCount, out long maxTick)
        {
            maxCount = 0;
            maxTick = 0;
            foreach (KeyValuePair<long, int> count in SoundingNoteCounts(AllNotes()))
            {
                if (count.Value > maxCount)
                {
                    maxCount = count.Value;
                    maxTick = count.Key;
                }
            }
        }

        /// <summary>
        /// Sweeps the notes in tick order (a note ending at a tick is off before one starting there): the
        /// number of notes sounding after each note starts or ends, with its tick.
        /// </summary>
        internal static List<KeyValuePair<long, int>> SoundingNoteCounts(IEnumerable<NoteOnEventInfo> notes)
        {
            List<KeyValuePair<long, int>> changes = new List<KeyValuePair<long, int>>();
            foreach (NoteOnEventInfo note in notes)
            {
                changes.Add(new KeyValuePair<long, int>(note.AbsoluteTime, 1));
                changes.Add(new KeyValuePair<long, int>(note.AbsoluteTime + note.NoteLength, -1));
            }
            List<KeyValuePair<long, int>> counts = new List<KeyValuePair<long, int>>();
            int count = 0;
            foreach (KeyValuePair<long, int> change in changes.OrderBy(c => c.Key).ThenBy(c => c.Value))
            {
                count += change.Value;
                counts.Add(new KeyValuePair<long, int>(change.Key, count));
            }
            return counts;
        }
    }

    /// <summary>
    /// The lowest and highest note that a patch plays in a file.
    /// </summary>
    public class PatchPitchRange
    {
        public PatchPitchRange(int minPitch, int maxPitch)
        {
            MinPitch = minPitch;
            MaxPitch = maxPitch;
        }

        public int MinPitch { get; }

        public int MaxPitch { get; }
    }
}
