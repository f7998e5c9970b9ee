// Stand-in for the maker's Nyquest.Audio.Midi library: a Standard MIDI File read and written through NAudio.Midi.
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Midi;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A Standard MIDI File held as its events: timing (tempo map, time signatures, measure:beat:tick),
    /// markers, and saving.
    /// </summary>
    public abstract class AbstractNyquestMidiFile
    {
        /// <summary>
        /// The tempo a file has before its first tempo event: 120 beats per minute.
        /// </summary>
        private const int DefaultMicrosecondsPerQuarterNote = 500000;

        private List<TimeSignature> _timeSignatures;
        private List<NAudio.Midi.TempoEvent> _tempoEvents;

        protected AbstractNyquestMidiFile(string filePath)
            : this(new MidiFile(filePath, false).Events)
        {
        }

        protected AbstractNyquestMidiFile(MidiEventCollection events)
        {
            Events = events;

            // Marker events are kept as TextEvent, so that a changed marker is written back as it is.
            for (int track = 0; track < Events.Tracks; track++)
            {
                IList<MidiEvent> trackEvents = Events[track];
                for (int i = 0; i < trackEvents.Count; i++)
                {
                    if (trackEvents[i] is NAudio.Midi.TextEvent text && text.MetaEventType == MetaEventType.Marker && !(text is TextEvent))
                    {
                        trackEvents[i] = new TextEvent(text.Text, text.AbsoluteTime);
                    }
                }
            }
        }

        protected MidiEventCollection Events { get; }

        public int DeltaTicksPerQuarterNote
        {
            get { return Events.DeltaTicksPerQuarterNote; }
        }

        /// <summary>
        /// The time signatures of the file, in tick order.
        /// </summary>
        public List<TimeSignature> TimeSignatures
        {
            get
            {
                if (_timeSignatures == null)
                {
                    _timeSignatures = AllEvents().OfType<TimeSignatureEvent>()
                        .OrderBy(e => e.AbsoluteTime)
                        .Select(e => new TimeSignature(e.AbsoluteTime, e.Numerator, e.Denominator))
                        .ToList();
                }
                return _timeSignatures;
            }
        }

        /// <summary>
        /// The marker events of the file, in tick order.
        /// </summary>
        public List<TextEvent> MarkerEvents
        {
            get { return AllEvents().OfType<TextEvent>().OrderBy(e => e.AbsoluteTime).ToList(); }
        }

        /// <summary>
        /// The tick of the last event of the file.
        /// </summary>
        public long EndTick
        {
            get
            {
                long endTick = 0;
                for (int track = 0; track < Events.Tracks; track++)
                {
                    foreach (MidiEvent midiEvent in Events[track])
                    {
                        endTick = Math.Max(endTick, midiEvent.AbsoluteTime);
                    }
                }
                return endTick;
            }
        }

        /// <summary>
        /// The length of the file in milliseconds.
        /// </summary>
        public double TotalTime
        {
            get { return CalculateTickToTime(EndTick); }
        }

        /// <summary>
        /// Converts a tick to milliseconds through the tempo map.
        /// </summary>
        public double CalculateTickToTime(long tick)
        {
            double time = 0;
            long previousTick = 0;
            int microsecondsPerQuarterNote = DefaultMicrosecondsPerQuarterNote;
            foreach (NAudio.Midi.TempoEvent tempo in TempoEvents)
            {
                if (tempo.AbsoluteTime >= tick)
                {
                    break;
                }
                time += TicksToMilliseconds(tempo.AbsoluteTime - previousTick, microsecondsPerQuarterNote);
                previousTick = tempo.AbsoluteTime;
                microsecondsPerQuarterNote = tempo.MicrosecondsPerQuarterNote;
            }
            return time + TicksToMilliseconds(tick - previousTick, microsecondsPerQuarterNote);
        }

        /// <summary>
        /// Converts milliseconds to the tick at that time through the tempo map.
        /// </summary>
        public long CalculateTimeToTick(double time)
        {
            double previousTime = 0;
            long previousTick = 0;
            int microsecondsPerQuarterNote = DefaultMicrosecondsPerQuarterNote;
            foreach (NAudio.Midi.TempoEvent tempo in TempoEvents)
            {
                double tempoTime = previousTime + TicksToMilliseconds(tempo.AbsoluteTime - previousTick, microsecondsPerQuarterNote);
                if (tempoTime >= time)
                {
                    break;
                }
                previousTime = tempoTime;
                previousTick = tempo.AbsoluteTime;
                microsecondsPerQuarterNote = tempo.MicrosecondsPerQuarterNote;
            }
            double ticks = (time - previousTime) * 1000.0 * DeltaTicksPerQuarterNote / microsecondsPerQuarterNote;
            return previousTick + (long)Math.Round(ticks);
        }

        /// <summary>
        /// Converts a tick to measure:beat:tick. A time signature starts a new measure at its tick.
        /// </summary>
        public MidiLocation TickToLocation(long tick)
        {
            int measure = 1;
            long segmentStart = 0;
            int numerator = 4;
            int denominator = 2;
            foreach (TimeSignature timeSignature in TimeSignatures)
            {
                if (timeSignature.Offset > tick)
                {
                    break;
                }
                long measureTicks = MeasureTicks(numerator, denominator);
                long segmentLength = timeSignature.Offset - segmentStart;
                measure += (int)((segmentLength + measureTicks - 1) / measureTicks);
                segmentStart = timeSignature.Offset;
                numerator = timeSignature.Numerator;
                denominator = timeSignature.Denominator;
            }
            long beatTicks = BeatTicks(denominator);
            long currentMeasureTicks = MeasureTicks(numerator, denominator);
            long inSegment = tick - segmentStart;
            long inMeasure = inSegment % currentMeasureTicks;
            measure += (int)(inSegment / currentMeasureTicks);
            return new MidiLocation(measure, (int)(inMeasure / beatTicks) + 1, (int)(inMeasure % beatTicks));
        }

        /// <summary>
        /// The tempo in force at a tick.
        /// </summary>
        public TempoEvent FindTempoEvent(long tick)
        {
            NAudio.Midi.TempoEvent found = TempoEvents.LastOrDefault(e => e.AbsoluteTime <= tick);
            return found == null
                ? new TempoEvent(DefaultMicrosecondsPerQuarterNote, 0)
                : new TempoEvent(found.MicrosecondsPerQuarterNote, found.AbsoluteTime);
        }

        public void InsertMarkerEvent(string text, long absoluteTime)
        {
            if (Events.Tracks == 0)
            {
                Events.AddTrack();
            }
            Events[0].Add(new TextEvent(text, absoluteTime));
            SortTrack(Events[0]);
        }

        public void RemoveMarkerEvent(string text, long absoluteTime)
        {
            for (int track = 0; track < Events.Tracks; track++)
            {
                TextEvent marker = FindMarker(Events[track], text, absoluteTime);
                if (marker != null)
                {
                    Events[track].Remove(marker);
                    return;
                }
            }
        }

        public void RemoveAllMarkerEvent()
        {
            for (int track = 0; track < Events.Tracks; track++)
            {
                IList<MidiEvent> trackEvents = Events[track];
                for (int i = trackEvents.Count - 1; i >= 0; i--)
                {
                    if (trackEvents[i] is TextEvent)
                    {
                        trackEvents.RemoveAt(i);
                    }
                }
            }
        }

        public void ReplaceMarkerEvent(string text, long absoluteTime, string newText, long newAbsoluteTime)
        {
            for (int track = 0; track < Events.Tracks; track++)
            {
                TextEvent marker = FindMarker(Events[track], text, absoluteTime);
                if (marker != null)
                {
                    marker.Text = newText;
                    marker.AbsoluteTime = newAbsoluteTime;
                    SortTrack(Events[track]);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the file as a Standard MIDI File.
        /// </summary>
        public void SaveMidi(string filePath)
        {
            for (int track = 0; track < Events.Tracks; track++)
            {
                SortTrack(Events[track]);
            }
            MidiFile.Export(filePath, Events);
        }

        protected IEnumerable<MidiEvent> AllEvents()
        {
            for (int track = 0; track < Events.Tracks; track++)
            {
                foreach (MidiEvent midiEvent in Events[track])
                {
                    yield return midiEvent;
                }
            }
        }

        /// <summary>
        /// Sorts a track by tick (keeping the order of events at one tick) and keeps one end-of-track
        /// event, last.
        /// </summary>
        protected static void SortTrack(IList<MidiEvent> trackEvents)
        {
            List<MidiEvent> sorted = trackEvents.Where(e => !MidiEvent.IsEndTrack(e)).OrderBy(e => e.AbsoluteTime).ToList();
            long endTime = trackEvents.Count == 0 ? 0 : trackEvents.Max(e => e.AbsoluteTime);
            sorted.Add(new MetaEvent(MetaEventType.EndTrack, 0, endTime));
            trackEvents.Clear();
            foreach (MidiEvent midiEvent in sorted)
            {
                trackEvents.Add(midiEvent);
            }
        }

        private List<NAudio.Midi.TempoEvent> TempoEvents
        {
            get
            {
                if (_tempoEvents == null)
                {
                    _tempoEvents = AllEvents().OfType<NAudio.Midi.TempoEvent>().OrderBy(e => e.AbsoluteTime).ToList();
                }
                return _tempoEvents;
            }
        }

        private double TicksToMilliseconds(long ticks, int microsecondsPerQuarterNote)
        {
            return ticks * (double)microsecondsPerQuarterNote / DeltaTicksPerQuarterNote / 1000.0;
        }

        private long BeatTicks(int denominator)
        {
            return Math.Max(1, (long)(DeltaTicksPerQuarterNote * 4.0 / Math.Pow(2, denominator)));
        }

        private long MeasureTicks(int numerator, int denominator)
        {
            return BeatTicks(denominator) * Math.Max(1, numerator);
        }

        private static TextEvent FindMarker(IList<MidiEvent> trackEvents, string text, long absoluteTime)
        {
            return trackEvents.OfType<TextEvent>().FirstOrDefault(e => e.Text == text && e.AbsoluteTime == absoluteTime);
        }
    }
}
