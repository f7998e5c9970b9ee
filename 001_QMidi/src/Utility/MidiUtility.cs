/*
 * Estimates the peak CPU loading of playing a MIDI file on a synthesizer whose timbres come from
 * an instrument database, and converts measure/beat/tick positions into absolute ticks. Every
 * loading estimator follows one path: each note becomes a time span (note-on to note-off, extended
 * by the timbre's release length), the distinct span boundaries are sorted into consecutive
 * sections, and each section collects the notes overlapping it. Per-note loadings come from
 * NoteLoadingCurve2, are raised for M_LAW encoded timbres, and are capped to the channel limit. A
 * system base loading from the two lookup tables is added, and the result is scaled by a ratio and
 * offset chosen by clock frequency. A non-empty report path also writes a semicolon-prefixed text
 * report, and the only shared state is the static ratio and offset fields, which the code shown
 * only reads.
 */
using Nyquest.Audio.Midi;
using Nyquest.SpiEncoder.Domain;
using Q_Midi.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using Nyquest.Audio.Idb3;
using System.IO;
using Nyquest.Audio.Idb2;

namespace Q_Midi.Utility {
    /// <summary>
    /// Stateless helpers; every method works only on its arguments and the static ratio fields, so
    /// calls can be made in any order.
    /// </summary>
    public static class MidiUtility {
        /// <summary>
        /// Converts a 1-based measure, beat and tick into an absolute tick count. It first builds a
        /// map from each measure where a time signature takes effect to that signature's beats per
        /// measure and ticks per beat. It then adds the offset inside the target measure and the
        /// full length of every earlier measure, each measured with the signature in force in that
        /// measure. A null file gives 0.
        /// </summary>
        public static long MbtToTick(NormalMidiFile midiDataBase, long measure, long beat, long tick) {
            long longResult = 0;
            if (midiDataBase != null) {
                // Keyed by the measure number where a signature starts, so each measure looks up
                // the latest key not above it.
                Dictionary<int, ChangeSignatureEvent> listChangSignatureEvent = new Dictionary<int, ChangeSignatureEvent>();
                // When the file has no time signatures, or its first one starts after tick 0,
                // measure 1 gets a default of 4 beats of one quarter note each. This makes sure
                // every measure from 1 up has a signature in force.
                if (midiDataBase.TimeSignatures.Count <= 0) {
                    ChangeSignatureEvent ChangSignatureEventItem1 = new ChangeSignatureEvent();
                    ChangSignatureEventItem1.BeatPerMeasure = 4;
                    ChangSignatureEventItem1.TickPerBeat = midiDataBase.DeltaTicksPerQuarterNote;
                    listChangSignatureEvent.Add(1, ChangSignatureEventItem1);
                }
                else {
                    if (midiDataBase.TimeSignatures[0].Offset > 0) {
                        ChangeSignatureEvent ChangSignatureEventItem1 = new ChangeSignatureEvent();
                        ChangSignatureEventItem1.BeatPerMeasure = 4;
                        ChangSignatureEventItem1.TickPerBeat = midiDataBase.DeltaTicksPerQuarterNote;
                        listChangSignatureEvent.Add(1, ChangSignatureEventItem1);
                    }
                }
                foreach (TimeSignature Item in midiDataBase.TimeSignatures) {
                    // TickToLocation turns the event's tick offset into a measure, because the map
                    // is keyed by measure and not by tick.
                    MidiLocation Location = midiDataBase.TickToLocation(Item.Offset);
                    ChangeSignatureEvent ChangSignatureEventItem2 = new ChangeSignatureEvent();
                    ChangSignatureEventItem2.BeatPerMeasure = Item.Numerator;
                    // The denominator is held as a power-of-two exponent, as in the standard MIDI
                    // time-signature meta event, so an exponent of 3 gives 8.
                    int Denominator = (int)Math.Pow(2, Item.Denominator);
                    // Scales quarter-note ticks by 4/denominator. For example, 480 ticks per
                    // quarter with denominator 8 gives 480 × 0.5 = 240 ticks per beat. A
                    // denominator of 2 gives 960.
                    ChangSignatureEventItem2.TickPerBeat = (int)(midiDataBase.DeltaTicksPerQuarterNote * (4.0 / Denominator));
                    // A later signature landing in the same measure replaces the earlier entry.
                    // This includes the default measure-1 entry, when the first real signature
                    // also falls in measure 1.
                    if (!listChangSignatureEvent.ContainsKey(Location.Measure)) {
                        listChangSignatureEvent.Add(Location.Measure, ChangSignatureEventItem2);
                    }
                    else {
                        listChangSignatureEvent[Location.Measure] = ChangSignatureEventItem2;
                    }
                }
                // The query is deferred, so it is re-sorted each time a foreach enumerates it,
                // including inside the nested loop. Descending order makes the first key not above
                // a measure the signature in force there.
                var ListMeasureSorted = listChangSignatureEvent.OrderByDescending(i => i.Key);
                foreach (KeyValuePair<int, ChangeSignatureEvent> Item in ListMeasureSorted) {
                    // The first key at or below the target measure gives its signature. A measure
                    // below 1 matches no key and leaves the result 0.
                    if (measure >= Item.Key) {
                        // Worked example in 4/4 at 480 ticks per beat, for measure 3, beat 2, tick
                        // 10: this line gives 10 + 480 = 490, and measures 2 and 1 then add 1920
                        // each, for 4330.
                        longResult = tick + (beat - 1) * Item.Value.TickPerBeat;
                        // Walks back over each earlier measure and adds BeatPerMeasure ×
                        // TickPerBeat of whichever signature governs it. The cost grows with
                        // measure number times signature count.
                        for (long m = measure - 1; m > 0; m--) {
                            foreach (KeyValuePair<int, ChangeSignatureEvent> itemIndex in ListMeasureSorted) {
                                int MeasureIndex = itemIndex.Key;
                                ChangeSignatureEvent csEvent = itemIndex.Value;
                                if (m >= MeasureIndex) {
                                    longResult = longResult + (csEvent.BeatPerMeasure * csEvent.TickPerBeat);
                                    break;
                                }
                            }
                        }
                        // Only the signature governing the target measure starts the sum; stopping
                        // here keeps earlier keys from restarting it.
                        break;
                    }
                }
            }
            return longResult;
        }
        /// <summary>
        /// Multiplier applied to a note's loading when its timbre is found to use M_LAW encoding,
        /// for example 3.0 becoming 3.48.
        /// </summary>
        private static double _mLawEncodeAlgorithmLoadingRatio = 1.16;
        /// <summary>
        /// Per-band ratios. The final loading is multiplied by the ratio for the band
        /// highClockFrequency falls in: up to 12 MHz, up to 16 MHz, up to 24 MHz, or above.
        /// </summary>
        private static double _12MHzLoadingRatio = 2.79;
        private static double _16MHzLoadingRatio = 2.06;
        private static double _24MHzLoadingRatio = 1.34;
        private static double _32MHzLoadingRatio = 1;
        /// <summary>
        /// Offsets added after the ratio in the same four clock bands. For example, a raw 20 at 16
        /// MHz becomes 20 × 2.06 + 8 = 49.2.
        /// </summary>
        private static double _12MHzLoadingOffset = 10;
        private static double _16MHzLoadingOffset = 8;
        private static double _24MHzLoadingOffset = 6;
        private static double _32MHzLoadingOffset = 5;

        /// <summary>
        /// Estimator for the Idb3XmlFile database, where pitch bounds and base pitch are converted
        /// from the sub-patch with Convert.ToInt32. Here the release length is the Time difference
        /// between two SynthesizeNodes picked by the ADSR release indices. It makes three passes:
        /// span boundaries, then note-to-section assignment, then per-section loading. The loading
        /// literals here match the static fields.
        /// </summary>
        public static double GetMaxCpuLoading3(NormalMidiFile midFile, Idb3XmlFile idbFile, double highClockFrequency, int maxMidChannelCount, double outputSampleRate, string listFile) {
            double maxCpuLoading = 0;
            List<double> Nodes = new List<double>();
            // First pass: only collects span boundaries. Loadings are not computed until the notes
            // are grouped by section.
            foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in midFile.NoteOnEventsByChannel) {
                foreach (NoteOnEventInfo note in kvp.Value) {
                    // Converts ticks to time in the unit CalculateTickToTime returns, which the
                    // report labels as milliseconds.
                    double sectionStart = midFile.CalculateTickToTime(note.AbsoluteTime);
                    double sectionEnd = midFile.CalculateTickToTime(note.AbsoluteTime + note.NoteLength);
                    // Channel 10 is treated as percussion, following the General MIDI convention.
                    // Other channels resolve through the instrument whose Number equals the note's
                    // PatchId.
                    if (note.Channel != 10) {
                        foreach (Patch patch in idbFile.Instruments) {
                            if (patch.Number == note.PatchId) {
                                foreach (SubPatch subPatch in patch.SubPatches) {
                                    int minPitch = Convert.ToInt32(subPatch.MinPitch);
                                    int maxPitch = Convert.ToInt32(subPatch.MaxPitch);
                                    // The first sub-patch whose inclusive pitch range holds the
                                    // note is used. Later overlapping sub-patches are ignored.
                                    if (minPitch <= note.NoteNumber && note.NoteNumber <= maxPitch) {
                                        // Without an ADSR, a release segment or a source file, the
                                        // note's span ends at note-off with no release added.
                                        if (subPatch.ADSR == null || subPatch.ADSR.Release == null || subPatch.SourceFile == null) {
                                            break;
                                        }
                                        AmplitudeNode RelaseStartNodeItem = null;
                                        AmplitudeNode RelaseEndNodeItem = null;
                                        // Each release index is checked against the node count. An
                                        // index out of range leaves its node null, so the release
                                        // extension is skipped instead of throwing.
                                        if (subPatch.ADSR.Release.StartIndex < subPatch.SynthesizeNodes.Count) {
                                            RelaseStartNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.StartIndex];
                                        }
                                        if (subPatch.ADSR.Release.EndIndex < subPatch.SynthesizeNodes.Count) {
                                            RelaseEndNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.EndIndex];
                                        }
                                        if (RelaseStartNodeItem == null || RelaseEndNodeItem == null) {
                                            break;
                                        }
                                        // Extends the span by the release duration. For example,
                                        // release nodes with Time 200 and 650 add 450 to the
                                        // note's end.
                                        sectionEnd += RelaseEndNodeItem.Time - RelaseStartNodeItem.Time;
                                        break;
                                    }
                                }
                                // The search stops at the first patch whose number matches,
                                // whether or not any sub-patch covered the note.
                                break;
                            }
                        }
                    }
                    else {
                        // A percussion patch contributes only its first sub-patch; a patch with
                        // none leaves the span unextended.
                        foreach (Patch percussion in idbFile.Percussions) {
                            if (percussion.Number == note.PatchId) {
                                if (percussion.SubPatches.Count <= 0) {
                                    break;
                                }
                                SubPatch subPatch = percussion.SubPatches[0];
                                if (subPatch.ADSR == null || subPatch.ADSR.Release == null || subPatch.SourceFile == null) {
                                    break;
                                }
                                AmplitudeNode RelaseStartNodeItem = null;
                                AmplitudeNode RelaseEndNodeItem = null;
                                if (subPatch.ADSR.Release.StartIndex < subPatch.SynthesizeNodes.Count) {
                                    RelaseStartNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.StartIndex];
                                }
                                if (subPatch.ADSR.Release.EndIndex < subPatch.SynthesizeNodes.Count) {
                                    RelaseEndNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.EndIndex];
                                }
                                if (RelaseStartNodeItem == null || RelaseEndNodeItem == null) {
                                    break;
                                }
                                sectionEnd += RelaseEndNodeItem.Time - RelaseStartNodeItem.Time;
                                break;
                            }
                        }
                    }
                    // Boundaries are deduplicated by exact double equality. Contains is a linear
                    // scan, so this step grows quadratically with the number of notes.
                    if (!Nodes.Contains(sectionStart)) {
                        Nodes.Add(sectionStart);
                    }
                    if (!Nodes.Contains(sectionEnd)) {
                        Nodes.Add(sectionEnd);
                    }
                }
            }
            // With n distinct sorted boundaries there are n − 1 sections. With no notes there are
            // no sections, and the result is just the clock-band offset, for example 10 at 12 MHz.
            Nodes.Sort();
            List<NoteSection> Sections = new List<NoteSection>();
            // Pairs neighbouring boundaries. For example, [0, 500, 800] gives the sections [0,
            // 500] and [500, 800].
            for (int i = 0; i < Nodes.Count; i++) {
                if (i + 1 < Nodes.Count) {
                    NoteSection secItem = new NoteSection() { Start = Nodes[i], End = Nodes[i + 1] };
                    Sections.Add(secItem);
                }
            }
            // Second pass: for every section, rescans all notes of all channels and recomputes
            // each note's extended end in the same way as the first pass.
            foreach (NoteSection section in Sections) {
                foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in midFile.NoteOnEventsByChannel) {
                    foreach (NoteOnEventInfo note in kvp.Value) {
                        double sectionStart = midFile.CalculateTickToTime(note.AbsoluteTime);
                        // Relies on each channel's list being ordered by AbsoluteTime. Once a note
                        // starts after the section end, the rest of that channel is skipped for
                        // this section.
                        if (sectionStart > section.End) {
                            break;
                        }
                        double sectionEnd = midFile.CalculateTickToTime(note.AbsoluteTime + note.NoteLength);
                        if (note.Channel != 10) {
                            foreach (Patch patch in idbFile.Instruments) {
                                if (patch.Number == note.PatchId) {
                                    foreach (SubPatch subPatch in patch.SubPatches) {
                                        int minPitch = Convert.ToInt32(subPatch.MinPitch);
                                        int maxPitch = Convert.ToInt32(subPatch.MaxPitch);
                                        if (minPitch <= note.NoteNumber && note.NoteNumber <= maxPitch) {
                                            if (subPatch.ADSR == null || subPatch.ADSR.Release == null || subPatch.SourceFile == null) {
                                                break;
                                            }
                                            AmplitudeNode RelaseStartNodeItem = null;
                                            AmplitudeNode RelaseEndNodeItem = null;
                                            if (subPatch.ADSR.Release.StartIndex < subPatch.SynthesizeNodes.Count) {
                                                RelaseStartNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.StartIndex];
                                            }
                                            if (subPatch.ADSR.Release.EndIndex < subPatch.SynthesizeNodes.Count) {
                                                RelaseEndNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.EndIndex];
                                            }
                                            if (RelaseStartNodeItem == null || RelaseEndNodeItem == null) {
                                                break;
                                            }
                                            sectionEnd += RelaseEndNodeItem.Time - RelaseStartNodeItem.Time;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        else {
                            foreach (Patch percussion in idbFile.Percussions) {
                                if (percussion.Number == note.PatchId) {
                                    if (percussion.SubPatches.Count <= 0) {
                                        break;
                                    }
                                    SubPatch subPatch = percussion.SubPatches[0];
                                    if (subPatch.ADSR == null || subPatch.ADSR.Release == null || subPatch.SourceFile == null) {
                                        break;
                                    }
                                    AmplitudeNode RelaseStartNodeItem = null;
                                    AmplitudeNode RelaseEndNodeItem = null;
                                    if (subPatch.ADSR.Release.StartIndex < subPatch.SynthesizeNodes.Count) {
                                        RelaseStartNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.StartIndex];
                                    }
                                    if (subPatch.ADSR.Release.EndIndex < subPatch.SynthesizeNodes.Count) {
                                        RelaseEndNodeItem = subPatch.SynthesizeNodes[subPatch.ADSR.Release.EndIndex];
                                    }
                                    if (RelaseStartNodeItem == null || RelaseEndNodeItem == null) {
                                        break;
                                    }
                                    sectionEnd += RelaseEndNodeItem.Time - RelaseStartNodeItem.Time;
                                    break;
                                }
                            }
                        }
                        // Notes whose extended end is before the section start are skipped. Both
                        // overlap tests are inclusive, so a note ending exactly on a boundary
                        // counts in both neighbouring sections.
                        if (sectionEnd < section.Start) {
                            continue;
                        }
                        // Melodic notes are grouped by patch number so the third pass can look
                        // each instrument up once per patch.
                        if (note.Channel != 10) {
                            if (section.GmNotePitches.ContainsKey(note.PatchId)) {
                                section.GmNotePitches[note.PatchId].Add(note);
                            }
                            else {
                                section.GmNotePitches.Add(note.PatchId, new List<NoteOnEventInfo>() { note });
                            }
                        }
                        else {
                            // Percussion keeps only the note number, and the third pass matches
                            // percussion patches against this number.
                            section.PercussionNotePitches.Add(note.NoteNumber);
                        }
                    }
                }
            }
            // Third pass: per-section loading. maxSysBaseLoading keeps the largest system base
            // seen across all notes of all sections, not a per-section value.
            double maxSysBaseLoading = 0;
            foreach (NoteSection section in Sections) {
                foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in section.GmNotePitches) {
                    foreach (Patch patch in idbFile.Instruments) {
                        if (kvp.Key == patch.Number) {
                            foreach (NoteOnEventInfo note in kvp.Value) {
                                foreach (SubPatch subPatch in patch.SubPatches) {
                                    int minPitch = Convert.ToInt32(subPatch.MinPitch);
                                    int maxPitch = Convert.ToInt32(subPatch.MaxPitch);
                                    int basePitch = Convert.ToInt32(subPatch.BasePitch);
                                    double timbreSampleRate = 0;
                                    // The sample rate comes from the source file whose Name
                                    // matches the sub-patch. If none matches it stays 0, which
                                    // falls into the lowest-rate row (≤ 16000) of the base tables.
                                    foreach (SourceFile souceFile in idbFile.SourceFiles) {
                                        if (souceFile.Name == subPatch.SourceFile) {
                                            timbreSampleRate = souceFile.SampleRate;
                                            break;
                                        }
                                    }
                                    if (minPitch <= note.NoteNumber && note.NoteNumber <= maxPitch) {
                                        // A fresh curve is built per note from the base pitch and
                                        // both sample rates. GetLoading then gives this pitch's
                                        // loading.
                                        var loadingCurve = new NoteLoadingCurve2 {
                                            BasePitch = basePitch,
                                            OutputSampleRate = outputSampleRate,
                                            TimbreSampleRate = timbreSampleRate
                                        };
                                        double noteMaxLoading = loadingCurve.GetLoading(note.NoteNumber);
                                        // The semitone distance from the base pitch picks the
                                        // column of the system base table. Offsets beyond −24..24
                                        // give 0.
                                        int sysOffset = note.NoteNumber - basePitch;
                                        double sysBaseLoading = GetPcmSystemBaseLoading(sysOffset, outputSampleRate, timbreSampleRate);
                                        // M_LAW is detected by synthesize mode. Head+Tail checks
                                        // both factors, HeadOnly checks only the head, TailOnly
                                        // checks only the tail, and any other mode string never
                                        // counts.
                                        if (subPatch.EncodingMode != null && subPatch.EncodingMode.NXPEncodingFactor != null) {
                                            bool isMLaw = false;
                                            if (subPatch.SynthesizeMode == "Head+Tail") {
                                                if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW" || subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW") {
                                                    isMLaw = true;
                                                }
                                            }
                                            else if (subPatch.SynthesizeMode == "HeadOnly") {
                                                if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW") {
                                                    isMLaw = true;
                                                }
                                            }
                                            else if (subPatch.SynthesizeMode == "TailOnly") {
                                                if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW") {
                                                    isMLaw = true;
                                                }
                                            }
                                            if (isMLaw) {
                                                // Raises this note's loading by 16 percent and swaps
                                                // the PCM base table for the M_LAW one.
                                                noteMaxLoading *= 1.16;
                                                sysBaseLoading = GetMLawSystemBaseLoading(sysOffset, outputSampleRate, timbreSampleRate);
                                            }
                                        }
                                        if (sysBaseLoading > maxSysBaseLoading) {
                                            maxSysBaseLoading = sysBaseLoading;
                                        }
                                        // Builds a readable key from the note number, its pitch
                                        // name and the source file, used as the report label.
                                        string pitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(note.NoteNumber);
                                        string Key = "GM_" + note.NoteNumber.ToString() + "(" + pitchString + ") - " + subPatch.SourceFile;
                                        // Collisions get the first free suffix, "_1", "_2" and so
                                        // on, so identical notes in one section each keep their
                                        // own entry. A third copy of a key becomes key_2.
                                        if (section.CpuLoadings.ContainsKey(Key)) {
                                            int t = 1;
                                            string newKey = Key + "_" + t.ToString();
                                            bool isTryGetNewKey = true;
                                            while (isTryGetNewKey) {
                                                if (section.CpuLoadings.ContainsKey(newKey)) {
                                                    t++;
                                                    newKey = Key + "_" + t.ToString();
                                                }
                                                else {
                                                    isTryGetNewKey = false;
                                                }
                                            }
                                            Key = newKey;
                                        }
                                        // CpuLoadings.Add throws on a duplicate key; the suffix
                                        // search above makes the key unique first.
                                        section.CpuLoadings.Add(Key, noteMaxLoading);
                                        // Only the first sub-patch covering the note adds an
                                        // entry.
                                        break;
                                    }
                                }
                            }
                            // Stops at the first instrument with the matching number.
                            break;
                        }
                    }
                }
                // Percussion loading uses the note number as both base pitch and played pitch, so
                // there is no pitch shift, and the base table is read with offset 0.
                foreach (int notePitches in section.PercussionNotePitches) {
                    foreach (Patch percussion in idbFile.Percussions) {
                        if (percussion.Number == notePitches && percussion.SubPatches.Count > 0) {
                            SubPatch subPatch = percussion.SubPatches[0];
                            double timbreSampleRate = 0;
                            foreach (SourceFile souceFile in idbFile.SourceFiles) {
                                if (souceFile.Name == subPatch.SourceFile) {
                                    timbreSampleRate = souceFile.SampleRate;
                                    break;
                                }
                            }
                            {
                                // The extra braces only scope these locals; the block always runs
                                // once for a matched percussion patch.
                                var loadingCurve = new NoteLoadingCurve2 {
                                    BasePitch = notePitches,
                                    OutputSampleRate = outputSampleRate,
                                    TimbreSampleRate = timbreSampleRate
                                };
                                double noteMaxLoading = loadingCurve.GetLoading(notePitches);
                                int offset = 0;
                                double sysBaseLoading = GetPcmSystemBaseLoading(offset, outputSampleRate, timbreSampleRate);
                                if (subPatch.EncodingMode != null && subPatch.EncodingMode.NXPEncodingFactor != null) {
                                    bool isMLaw = false;
                                    if (subPatch.SynthesizeMode == "Head+Tail") {
                                        if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW" || subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW") {
                                            isMLaw = true;
                                        }
                                    }
                                    else if (subPatch.SynthesizeMode == "HeadOnly") {
                                        if (subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW") {
                                            isMLaw = true;
                                        }
                                    }
                                    else if (subPatch.SynthesizeMode == "TailOnly") {
                                        if (subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW") {
                                            isMLaw = true;
                                        }
                                    }
                                    if (isMLaw) {
                                        noteMaxLoading *= 1.16;
                                        sysBaseLoading = GetMLawSystemBaseLoading(offset, outputSampleRate, timbreSampleRate);
                                    }
                                }
                                if (sysBaseLoading > maxSysBaseLoading) {
                                    maxSysBaseLoading = sysBaseLoading;
                                }
                                string pitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(notePitches);
                                string Key = "Perc_" + notePitches.ToString() + "(" + pitchString + ") - " + subPatch.SourceFile;
                                if (section.CpuLoadings.ContainsKey(Key)) {
                                    int t = 1;
                                    string newKey = Key + "_" + t.ToString();
                                    bool isTryGetNewKey = true;
                                    while (isTryGetNewKey) {
                                        if (section.CpuLoadings.ContainsKey(newKey)) {
                                            t++;
                                            newKey = Key + "_" + t.ToString();
                                        }
                                        else {
                                            isTryGetNewKey = false;
                                        }
                                    }
                                    Key = newKey;
                                }
                                section.CpuLoadings.Add(Key, noteMaxLoading);
                                break;
                            }
                        }
                    }
                }
                // Sorts the section's loadings in descending order and keeps the largest
                // maxMidChannelCount. For example, 5, 3, 2 and 1 with a limit of 2 sum to 8. A
                // negative limit makes RemoveRange throw.
                List<double> listLoading = new List<double>();
                foreach (KeyValuePair<string, double> kvp in section.CpuLoadings) {
                    listLoading.Add(kvp.Value);
                }
                listLoading.Sort();
                listLoading.Reverse();
                if (listLoading.Count > maxMidChannelCount) {
                    listLoading.RemoveRange(maxMidChannelCount, listLoading.Count - maxMidChannelCount);
                }
                // CpuLoading is summed onto the section's existing value, so each section is
                // expected to start at 0.
                foreach (double Load in listLoading) {
                    section.CpuLoading += Load;
                }
                if (section.CpuLoading > maxCpuLoading) {
                    maxCpuLoading = section.CpuLoading;
                }
            }
            // The system base is added once, to the peak section, instead of to every section.
            maxCpuLoading += maxSysBaseLoading;
            // Bands are checked in increasing order, so exactly 12000000 falls in the first band.
            // Anything above 24 MHz uses the last ratio and offset.
            if (highClockFrequency <= 12000000) {
                maxCpuLoading = maxCpuLoading * 2.79 + 10;
            }
            else if (highClockFrequency <= 16000000) {
                maxCpuLoading = maxCpuLoading * 2.06 + 8;
            }
            else if (highClockFrequency <= 24000000) {
                maxCpuLoading = maxCpuLoading * 1.34 + 6;
            }
            else {
                maxCpuLoading = maxCpuLoading * 1 + 5;
            }
            // Only the empty string skips the report; any other path is overwritten with it.
            if (listFile != string.Empty) {
                OutputListFile(listFile, Sections, highClockFrequency, maxMidChannelCount, outputSampleRate, maxSysBaseLoading);
            }

            return maxCpuLoading;
        }

        /// <summary>
        /// Estimator for the IdbFile database. Release length is the span between two sample
        /// positions of ReleaseRange, converted with the source file's sample rate. Unlike the Idb3
        /// variant, it keeps a per-channel resume index so later sections need not rescan early
        /// notes. It reuses one NoteLoadingCurve2 and disposes the sections at the end. listFile
        /// defaults to empty, which skips the report.
        /// </summary>
        public static double GetMaxCpuLoading(NormalMidiFile midFile, IdbFile idbFile, double highClockFrequency, int maxMidChannelCount, double outputSampleRate, string listFile = "") {
            double maxCpuLoading = 0;
            // Distinct span boundaries in the reported time unit. Release lengths below are
            // converted with SampleIndexToMs, so they add in that same unit.
            List<double> Nodes = new List<double>();
            foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in midFile.NoteOnEventsByChannel) {
                foreach (NoteOnEventInfo note in kvp.Value) {
                    double sectionStart = midFile.CalculateTickToTime(note.AbsoluteTime);
                    double sectionEnd = midFile.CalculateTickToTime(note.AbsoluteTime + note.NoteLength);
                    if (note.Channel != 10) {
                        foreach (Instrument instrument in idbFile.Instruments) {
                            if (instrument.Number == note.PatchId) {
                                foreach (PitchSection pitchSection in instrument.PitchSections) {
                                    if (pitchSection.MinPitch <= note.NoteNumber && note.NoteNumber <= pitchSection.MaxPitch) {
                                        if (pitchSection.ReleaseRange == null || pitchSection.SourceFile == null) {
                                            break;
                                        }
                                        // Converts the release start and end sample indexes at the
                                        // source file's rate. Their difference is the release
                                        // length added to the note's end.
                                        double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.Start, pitchSection.SourceFile.SampleRate);
                                        double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.End, pitchSection.SourceFile.SampleRate);
                                        sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    else {
                        foreach (Percussion percussion in idbFile.Percussions) {
                            if (percussion.Number == note.PatchId) {
                                // A percussion patch needs ApplyTimbre, its ReleaseRange and its
                                // SourceFile for the release extension; otherwise the span ends at
                                // note-off.
                                if (percussion.ApplyTimbre == null || percussion.ApplyTimbre.ReleaseRange == null || percussion.ApplyTimbre.SourceFile == null) {
                                    break;
                                }
                                double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.Start, percussion.ApplyTimbre.SourceFile.SampleRate);
                                double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.End, percussion.ApplyTimbre.SourceFile.SampleRate);
                                sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                                break;
                            }
                        }
                    }
                    if (!Nodes.Contains(sectionStart)) {
                        Nodes.Add(sectionStart);
                    }
                    if (!Nodes.Contains(sectionEnd)) {
                        Nodes.Add(sectionEnd);
                    }
                }
            }
            Nodes.Sort();
            List<NoteSection> Sections = new List<NoteSection>();
            for (int i = 0; i < Nodes.Count; i++) {
                if (i + 1 < Nodes.Count) {
                    NoteSection secItem = new NoteSection() { Start = Nodes[i], End = Nodes[i + 1] };
                    Sections.Add(secItem);
                }
            }
            // Per channel, the note index at which the next section's scan begins. All channels
            // start at 0.
            Dictionary<int, int> midFilePrePlayNoteCount = new Dictionary<int, int>();
            foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in midFile.NoteOnEventsByChannel) {
                midFilePrePlayNoteCount.Add(kvp.Key, 0);
            }
            foreach (NoteSection section in Sections) {
                foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in midFile.NoteOnEventsByChannel) {
                    // Starts from the saved index instead of 0, skipping notes already known to
                    // end before the sections still to come.
                    for (int k = midFilePrePlayNoteCount[kvp.Key]; k < kvp.Value.Count; k++) {
                        NoteOnEventInfo note = kvp.Value[k];
                        double sectonSt = midFile.CalculateTickToTime(note.AbsoluteTime);
                        // On the first note starting after this section, the resume index is
                        // reset. It then moves back to the latest earlier note whose unextended
                        // end lies before this section's start. If no such note exists, the index
                        // stays 0. If a channel never passes the section end, its index is left as
                        // it was.
                        if (sectonSt > section.End) {
                            midFilePrePlayNoteCount[kvp.Key] = 0;
                            // The backward search ignores release extension, so the chosen index
                            // is conservative. Notes it re-reads are still filtered by the
                            // extended-end check below.
                            for (int j = k - 1; j >= 0; j--) {
                                NoteOnEventInfo prelastNote = kvp.Value[j];
                                double lastSectionStartNoteEnd = midFile.CalculateTickToTime(prelastNote.AbsoluteTime + prelastNote.NoteLength);
                                if (lastSectionStartNoteEnd < section.Start) {
                                    midFilePrePlayNoteCount[kvp.Key] = j;
                                    break;
                                }
                            }
                            break;
                        }
                        // The extended end is recomputed per section in the same way as in the
                        // first pass.
                        double sectionEnd = midFile.CalculateTickToTime(note.AbsoluteTime + note.NoteLength);
                        if (note.Channel != 10) {
                            foreach (Instrument instrument in idbFile.Instruments) {
                                if (instrument.Number == note.PatchId) {
                                    foreach (PitchSection pitchSection in instrument.PitchSections) {
                                        if (pitchSection.MinPitch <= note.NoteNumber && note.NoteNumber <= pitchSection.MaxPitch) {
                                            if (pitchSection.ReleaseRange == null || pitchSection.SourceFile == null) {
                                                break;
                                            }
                                            double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.Start, pitchSection.SourceFile.SampleRate);
                                            double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.End, pitchSection.SourceFile.SampleRate);
                                            sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        else {
                            foreach (Percussion percussion in idbFile.Percussions) {
                                if (percussion.Number == note.PatchId) {
                                    if (percussion.ApplyTimbre == null || percussion.ApplyTimbre.ReleaseRange == null || percussion.ApplyTimbre.SourceFile == null) {
                                        break;
                                    }
                                    double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.Start, percussion.ApplyTimbre.SourceFile.SampleRate);
                                    double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.End, percussion.ApplyTimbre.SourceFile.SampleRate);
                                    sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                                    break;
                                }
                            }
                        }
                        // Inclusive overlap: notes that end, with release, before the section
                        // start are left out.
                        if (sectionEnd < section.Start) {
                            continue;
                        }
                        if (note.Channel != 10) {
                            if (section.GmNotePitches.ContainsKey(note.PatchId)) {
                                section.GmNotePitches[note.PatchId].Add(note);
                            }
                            else {
                                section.GmNotePitches.Add(note.PatchId, new List<NoteOnEventInfo>() { note });
                            }
                        }
                        else {
                            section.PercussionNotePitches.Add(note.NoteNumber);
                        }
                    }
                }
            }
            // The resume indexes are no longer needed once notes are assigned.
            midFilePrePlayNoteCount = null;
            // One curve is reused. Its three properties are overwritten before each GetLoading, so
            // each call sees only the current note's settings.
            var loadingCurve = new NoteLoadingCurve2();
            double maxSysBaseLoading = 0;
            // Shared scratch list, cleared at the end of each section so every section's top-N sum
            // starts empty.
            List<double> listSortLoading = new List<double>();
            foreach (NoteSection section in Sections) {
                foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in section.GmNotePitches) {
                    foreach (Instrument instrument in idbFile.Instruments) {
                        if (kvp.Key == instrument.Number) {
                            foreach (NoteOnEventInfo note in kvp.Value) {
                                foreach (PitchSection pitchSection in instrument.PitchSections) {
                                    if (pitchSection.MinPitch <= note.NoteNumber && note.NoteNumber <= pitchSection.MaxPitch) {
                                        // A pitch section without a source file adds no entry, so
                                        // the note takes no channel slot in this section.
                                        if (pitchSection.SourceFile == null) {
                                            break;
                                        }
                                        loadingCurve.BasePitch = pitchSection.BasePitch;
                                        loadingCurve.OutputSampleRate = outputSampleRate;
                                        loadingCurve.TimbreSampleRate = pitchSection.SourceFile.SampleRate;
                                        double noteMaxLoading = loadingCurve.GetLoading(note.NoteNumber);
                                        int sysOffset = note.NoteNumber - pitchSection.BasePitch;
                                        double sysBaseLoading = GetPcmSystemBaseLoading(sysOffset, outputSampleRate, pitchSection.SourceFile.SampleRate);
                                        if (pitchSection.NxpEncodeAlgorithm != null) {
                                            bool isMLaw = false;
                                            if (pitchSection.Mode == SynthesizeMode.HeadAndTail) {
                                                if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW || pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                                    isMLaw = true;
                                                }
                                            }
                                            else if (pitchSection.Mode == SynthesizeMode.HeadOnly) {
                                                if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW) {
                                                    isMLaw = true;
                                                }
                                            }
                                            else if (pitchSection.Mode == SynthesizeMode.TailOnly) {
                                                if (pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                                    isMLaw = true;
                                                }
                                            }
                                            if (isMLaw) {
                                                noteMaxLoading *= _mLawEncodeAlgorithmLoadingRatio;
                                                sysBaseLoading = GetMLawSystemBaseLoading(sysOffset, outputSampleRate, pitchSection.SourceFile.SampleRate);
                                            }
                                        }
                                        if (sysBaseLoading > maxSysBaseLoading) {
                                            maxSysBaseLoading = sysBaseLoading;
                                        }
                                        string pitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(note.NoteNumber);
                                        // Only the file name of the source path goes into the key,
                                        // so the same file from different folders collides and
                                        // gets a numeric suffix.
                                        string Key = "GM_" + note.NoteNumber.ToString() + "(" + pitchString + ") - " + Path.GetFileName(pitchSection.SourceFile.FilePath);
                                        if (section.CpuLoadings.ContainsKey(Key)) {
                                            int t = 1;
                                            string newKey = Key + "_" + t.ToString();
                                            bool isTryGetNewKey = true;
                                            while (isTryGetNewKey) {
                                                if (section.CpuLoadings.ContainsKey(newKey)) {
                                                    t++;
                                                    newKey = Key + "_" + t.ToString();
                                                }
                                                else {
                                                    isTryGetNewKey = false;
                                                }
                                            }
                                            Key = newKey;
                                        }
                                        section.CpuLoadings.Add(Key, noteMaxLoading);
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
                foreach (int notePitches in section.PercussionNotePitches) {
                    foreach (Percussion percussion in idbFile.Percussions) {
                        // Percussion is matched by note number and needs an ApplyTimbre.
                        if (percussion.Number == notePitches && percussion.ApplyTimbre != null) {
                            loadingCurve.BasePitch = notePitches;
                            loadingCurve.OutputSampleRate = outputSampleRate;
                            // Reads the sample rate through ApplyTimbre.SourceFile directly,
                            // without the SourceFile check used in the first pass.
                            loadingCurve.TimbreSampleRate = percussion.ApplyTimbre.SourceFile.SampleRate;
                            double noteMaxLoading = loadingCurve.GetLoading(notePitches);
                            int offset = 0;
                            double sysBaseLoading = GetPcmSystemBaseLoading(offset, outputSampleRate, percussion.ApplyTimbre.SourceFile.SampleRate);
                            if (percussion.ApplyTimbre.NxpEncodeAlgorithm != null) {
                                bool isMLaw = false;
                                if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadAndTail) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW || percussion.ApplyTimbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                else if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadOnly) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                else if (percussion.ApplyTimbre.Mode == SynthesizeMode.TailOnly) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                if (isMLaw) {
                                    noteMaxLoading *= _mLawEncodeAlgorithmLoadingRatio;
                                    sysBaseLoading = GetMLawSystemBaseLoading(offset, outputSampleRate, percussion.ApplyTimbre.SourceFile.SampleRate);
                                }
                            }
                            if (sysBaseLoading > maxSysBaseLoading) {
                                maxSysBaseLoading = sysBaseLoading;
                            }
                            string pitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(notePitches);
                            string Key = "Perc_" + notePitches.ToString() + "(" + pitchString + ") - " + Path.GetFileName(percussion.ApplyTimbre.SourceFile.FilePath);
                            if (section.CpuLoadings.ContainsKey(Key)) {
                                int t = 1;
                                string newKey = Key + "_" + t.ToString();
                                bool isTryGetNewKey = true;
                                while (isTryGetNewKey) {
                                    if (section.CpuLoadings.ContainsKey(newKey)) {
                                        t++;
                                        newKey = Key + "_" + t.ToString();
                                    }
                                    else {
                                        isTryGetNewKey = false;
                                    }
                                }
                                Key = newKey;
                            }
                            section.CpuLoadings.Add(Key, noteMaxLoading);
                            break;
                        }
                    }
                }
                // The top-N selection is the same as in the other estimators: descending sort,
                // then keep at most maxMidChannelCount entries.
                foreach (KeyValuePair<string, double> kvp in section.CpuLoadings) {
                    listSortLoading.Add(kvp.Value);
                }
                listSortLoading.Sort();
                listSortLoading.Reverse();
                if (listSortLoading.Count > maxMidChannelCount) {
                    listSortLoading.RemoveRange(maxMidChannelCount, listSortLoading.Count - maxMidChannelCount);
                }
                foreach (double Load in listSortLoading) {
                    section.CpuLoading += Load;
                }
                if (section.CpuLoading > maxCpuLoading) {
                    maxCpuLoading = section.CpuLoading;
                }
                // Clearing here keeps one section's loadings from leaking into the next section's
                // sum.
                listSortLoading.Clear();
            }
            // As elsewhere, the largest base loading of any note is added once to the peak section
            // before clock scaling.
            maxCpuLoading += maxSysBaseLoading;
            if (highClockFrequency <= 12000000) {
                maxCpuLoading = maxCpuLoading * _12MHzLoadingRatio + _12MHzLoadingOffset;
            }
            else if (highClockFrequency <= 16000000) {
                maxCpuLoading = maxCpuLoading * _16MHzLoadingRatio + _16MHzLoadingOffset;
            }
            else if (highClockFrequency <= 24000000) {
                maxCpuLoading = maxCpuLoading * _24MHzLoadingRatio + _24MHzLoadingOffset;
            }
            else {
                maxCpuLoading = maxCpuLoading * _32MHzLoadingRatio + _32MHzLoadingOffset;
            }
            // Both tests check for the empty string; either alone has the same effect.
            if (listFile != string.Empty && listFile != "") {
                OutputListFile(listFile, Sections, highClockFrequency, maxMidChannelCount, outputSampleRate, maxSysBaseLoading);
            }
            // Cleanup runs after the report is written, because OutputListFile reads the sections.
            Nodes.Clear();
            Nodes = null;
            // Each section's Dispose runs only after its data is no longer read.
            foreach (NoteSection section in Sections) {
                section.Dispose();
            }
            Sections.Clear();
            Sections = null;
            return maxCpuLoading;
        }

        /// <summary>
        /// Comparison for sorting notes by start tick, then by end tick (start plus length). It
        /// never returns 0: equal starts with equal ends give 1.
        /// </summary>
        private static int CompareNoteOnEventInfo(NoteOnEventInfo note1, NoteOnEventInfo note2) {
            int retVal = 0;
            if (note1.AbsoluteTime != note2.AbsoluteTime) {
                if (note1.AbsoluteTime < note2.AbsoluteTime) {
                    retVal = -1;
                }
                else {
                    retVal = 1;
                }
            }
            else {
                // Equal start ticks fall back to end ticks, so for notes starting together the
                // shorter one sorts first.
                long note1End = note1.AbsoluteTime + note1.NoteLength;
                long note2End = note2.AbsoluteTime + note2.NoteLength;
                if (note1End < note2End) {
                    retVal = -1;
                }
                else {
                    retVal = 1;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Estimator that computes each note's loading once, while building its span, instead of
        /// per section. It flattens all channels into one list sorted by CompareNoteOnEventInfo,
        /// assigns notes to sections by an overlap test, and caps each section's note count. Its
        /// clock scaling multiplies by the band ratio only.
        /// </summary>
        public static double GetMaxCpuLoading2(NormalMidiFile midFile, IdbFile idbFile, double highClockFrequency, int maxMidChannelCount, double outputSampleRate, string listFile) {
            double maxCpuLoading = 0;
            // All channels are merged so notes are handled in one global start-time order.
            List<NoteOnEventInfo> noteInfoList = new List<NoteOnEventInfo>();
            foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in midFile.NoteOnEventsByChannel) {
                foreach (NoteOnEventInfo note in kvp.Value) {
                    noteInfoList.Add(note);
                }
            }
            noteInfoList.Sort(CompareNoteOnEventInfo);
            List<double> Nodes = new List<double>();
            // Maps each note event to its computed span and loading; each event object is used as
            // a key once.
            Dictionary<NoteOnEventInfo, NoteInfo> midNotes = new Dictionary<NoteOnEventInfo, NoteInfo>();
            double maxSysBaseLoading = 0;
            foreach (NoteOnEventInfo note in noteInfoList) {
                double sectionStart = midFile.CalculateTickToTime(note.AbsoluteTime);
                double sectionEnd = midFile.CalculateTickToTime(note.AbsoluteTime + note.NoteLength);
                // Stays 0 when no timbre matches, so such a note still takes a slot in its
                // sections but adds nothing.
                double noteMaxLoading = 0;
                if (note.Channel != 10) {
                    foreach (Instrument instrument in idbFile.Instruments) {
                        if (instrument.Number == note.PatchId) {
                            foreach (PitchSection pitchSection in instrument.PitchSections) {
                                if (pitchSection.MinPitch <= note.NoteNumber && note.NoteNumber <= pitchSection.MaxPitch) {
                                    // Here a missing release range or source file only skips the
                                    // release extension; the loading is still computed.
                                    if (pitchSection.ReleaseRange != null && pitchSection.SourceFile != null) {
                                        double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.Start, pitchSection.SourceFile.SampleRate);
                                        double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.End, pitchSection.SourceFile.SampleRate);
                                        sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                                    }
                                    var loadingCurve = new NoteLoadingCurve2 {
                                        BasePitch = pitchSection.BasePitch,
                                        OutputSampleRate = outputSampleRate,
                                        TimbreSampleRate = pitchSection.SourceFile.SampleRate
                                    };
                                    noteMaxLoading = loadingCurve.GetLoading(note.NoteNumber);
                                    int sysOffset = note.NoteNumber - pitchSection.BasePitch;
                                    double sysBaseLoading = GetPcmSystemBaseLoading(sysOffset, outputSampleRate, pitchSection.SourceFile.SampleRate);
                                    bool isMLaw = false;
                                    // The null check is folded into each mode test, so without an
                                    // encoding factor no branch marks the note M_LAW.
                                    if (pitchSection.NxpEncodeAlgorithm != null && pitchSection.Mode == SynthesizeMode.HeadAndTail) {
                                        if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW || pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                            isMLaw = true;
                                        }
                                    }
                                    else if (pitchSection.NxpEncodeAlgorithm != null && pitchSection.Mode == SynthesizeMode.HeadOnly) {
                                        if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW) {
                                            isMLaw = true;
                                        }
                                    }
                                    else if (pitchSection.NxpEncodeAlgorithm != null && pitchSection.Mode == SynthesizeMode.TailOnly) {
                                        if (pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                            isMLaw = true;
                                        }
                                    }
                                    if (isMLaw) {
                                        noteMaxLoading *= _mLawEncodeAlgorithmLoadingRatio;
                                        sysBaseLoading = GetMLawSystemBaseLoading(sysOffset, outputSampleRate, pitchSection.SourceFile.SampleRate);
                                    }
                                    if (sysBaseLoading > maxSysBaseLoading) {
                                        maxSysBaseLoading = sysBaseLoading;
                                    }
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                else {
                    foreach (Percussion percussion in idbFile.Percussions) {
                        if (percussion.Number == note.PatchId) {
                            // A percussion patch without ApplyTimbre leaves the note at zero
                            // loading, and its span ends at note-off.
                            if (percussion.ApplyTimbre == null) {
                                break;
                            }
                            if (percussion.ApplyTimbre.ReleaseRange != null && percussion.ApplyTimbre.SourceFile != null) {
                                double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.Start, percussion.ApplyTimbre.SourceFile.SampleRate);
                                double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.End, percussion.ApplyTimbre.SourceFile.SampleRate);
                                sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                            }
                            // As in the other variants, percussion is evaluated at its own note
                            // number, with a base offset of 0.
                            var loadingCurve = new NoteLoadingCurve2 {
                                BasePitch = note.NoteNumber,
                                OutputSampleRate = outputSampleRate,
                                TimbreSampleRate = percussion.ApplyTimbre.SourceFile.SampleRate
                            };
                            noteMaxLoading = loadingCurve.GetLoading(note.NoteNumber);
                            int offset = 0;
                            double sysBaseLoading = GetPcmSystemBaseLoading(offset, outputSampleRate, percussion.ApplyTimbre.SourceFile.SampleRate);
                            if (percussion.ApplyTimbre.NxpEncodeAlgorithm != null) {
                                bool isMLaw = false;
                                if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadAndTail) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW || percussion.ApplyTimbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                else if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadOnly) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                else if (percussion.ApplyTimbre.Mode == SynthesizeMode.TailOnly) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                if (isMLaw) {
                                    noteMaxLoading *= _mLawEncodeAlgorithmLoadingRatio;
                                    sysBaseLoading = GetMLawSystemBaseLoading(offset, outputSampleRate, percussion.ApplyTimbre.SourceFile.SampleRate);
                                }
                            }
                            if (sysBaseLoading > maxSysBaseLoading) {
                                maxSysBaseLoading = sysBaseLoading;
                            }
                            break;
                        }
                    }
                }
                // Packs the span, note number, channel and single loading for the section pass.
                NoteInfo noteInfo = new NoteInfo(sectionStart, sectionEnd) { NoteNumber = note.NoteNumber, Channel = note.Channel, CpuLoading = noteMaxLoading };
                midNotes.Add(note, noteInfo);
                // Boundaries are deduplicated by exact double equality, as in the other
                // estimators.
                if (!Nodes.Contains(sectionStart)) {
                    Nodes.Add(sectionStart);
                }
                if (!Nodes.Contains(sectionEnd)) {
                    Nodes.Add(sectionEnd);
                }
            }
            // Sorted distinct boundaries become consecutive sections, one per neighbouring pair.
            Nodes.Sort();
            List<NoteSection> Sections = new List<NoteSection>();
            for (int i = 0; i < Nodes.Count; i++) {
                if (i + 1 < Nodes.Count) {
                    NoteSection secItem = new NoteSection() { Start = Nodes[i], End = Nodes[i + 1] };
                    Sections.Add(secItem);
                }
            }
            // A note belongs to a section unless it ends before the section starts or starts after
            // it ends. The test is inclusive at both ends.
            foreach (NoteSection sec in Sections) {
                foreach (KeyValuePair<NoteOnEventInfo, NoteInfo> kvp in midNotes) {
                    bool IsIn = true;
                    if (kvp.Value.End < sec.Start)
                        IsIn = false;
                    if (kvp.Value.Start > sec.End)
                        IsIn = false;
                    if (IsIn) {
                        sec.MidNotes.Add(kvp.Value);
                    }
                }
                // Keeps only the last maxMidChannelCount notes added to the section by dropping
                // entries from the front of MidNotes. For example, with a limit of 2 and notes A,
                // B, C added in that order, B and C remain.
                if (sec.MidNotes.Count > maxMidChannelCount) {
                    sec.MidNotes.RemoveRange(0, sec.MidNotes.Count - maxMidChannelCount);
                }
            }
            // Keys here carry no source-file name, only the note number and pitch name with a GM_
            // or Perc_ prefix.
            foreach (NoteSection sec in Sections) {
                foreach (NoteInfo note in sec.MidNotes) {
                    if (note.Channel != 10) {
                        string pitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(note.NoteNumber);
                        string Key = "GM_" + note.NoteNumber.ToString() + "(" + pitchString + ")";
                        if (sec.CpuLoadings.ContainsKey(Key)) {
                            int t = 1;
                            string newKey = Key + "_" + t.ToString();
                            bool isTryGetNewKey = true;
                            while (isTryGetNewKey) {
                                if (sec.CpuLoadings.ContainsKey(newKey)) {
                                    t++;
                                    newKey = Key + "_" + t.ToString();
                                }
                                else {
                                    isTryGetNewKey = false;
                                }
                            }
                            Key = newKey;
                        }
                        sec.CpuLoadings.Add(Key, note.CpuLoading);
                    }
                    else {
                        string pitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(note.NoteNumber);
                        string Key = "Perc_" + note.NoteNumber.ToString() + "(" + pitchString + ")";
                        if (sec.CpuLoadings.ContainsKey(Key)) {
                            int t = 1;
                            string newKey = Key + "_" + t.ToString();
                            bool isTryGetNewKey = true;
                            while (isTryGetNewKey) {
                                if (sec.CpuLoadings.ContainsKey(newKey)) {
                                    t++;
                                    newKey = Key + "_" + t.ToString();
                                }
                                else {
                                    isTryGetNewKey = false;
                                }
                            }
                            Key = newKey;
                        }
                        sec.CpuLoadings.Add(Key, note.CpuLoading);
                    }
                }
                // The same top-N sum as in the other estimators, applied to the notes that
                // survived the count cap.
                List<double> listLoading = new List<double>();
                foreach (KeyValuePair<string, double> kvp in sec.CpuLoadings) {
                    listLoading.Add(kvp.Value);
                }
                listLoading.Sort();
                listLoading.Reverse();
                if (listLoading.Count > maxMidChannelCount) {
                    listLoading.RemoveRange(maxMidChannelCount, listLoading.Count - maxMidChannelCount);
                }
                foreach (double Load in listLoading) {
                    sec.CpuLoading += Load;
                }
                if (sec.CpuLoading > maxCpuLoading) {
                    maxCpuLoading = sec.CpuLoading;
                }
            }
            // This variant multiplies by the band ratio without adding an offset, and leaves
            // values above 24 MHz unscaled.
            maxCpuLoading += maxSysBaseLoading;
            if (highClockFrequency <= 12000000) {
                maxCpuLoading *= 2.79;
            }
            else if (highClockFrequency <= 16000000) {
                maxCpuLoading *= 2.06;
            }
            else if (highClockFrequency <= 24000000) {
                maxCpuLoading *= 1.34;
            }
            // Only the empty string skips writing the report.
            if (listFile != string.Empty) {
                OutputListFile(listFile, Sections, highClockFrequency, maxMidChannelCount, outputSampleRate, maxSysBaseLoading);
            }
            return maxCpuLoading;
        }

        /// <summary>
        /// Comparison for sorting notes by note number, then by end time. A null on either side
        /// gives 0, and equal number and end give 1.
        /// </summary>
        private static int CompareNoteInfo(NoteInfo note1, NoteInfo note2) {
            int retVal = 0;
            if (note1 != null && note2 != null) {
                if (note1.NoteNumber != note2.NoteNumber) {
                    if (note1.NoteNumber < note2.NoteNumber) {
                        retVal = -1;
                    }
                    else {
                        retVal = 1;
                    }
                }
                else {
                    if (note1.End < note2.End) {
                        retVal = -1;
                    }
                    else {
                        retVal = 1;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Overload that evaluates every transposition from −shiftSemitones to +shiftSemitones.
        /// Each melodic note gets one loading and one system base per shift. Each section sums
        /// melodic loadings per shift, adds its percussion sum and the largest base for that shift,
        /// and scales the total by clock band. The return value is the highest scaled total over
        /// all sections and shifts, and each section keeps its per-shift totals for
        /// OutputListFile2.
        /// </summary>
        public static double GetMaxCpuLoading3(NormalMidiFile midFile, IdbFile idbFile, double highClockFrequency, int maxMidChannelCount, double outputSampleRate, string listFile, int shiftSemitones) {
            double maxCpuLoading = 0;
            List<NoteOnEventInfo> noteInfoList = new List<NoteOnEventInfo>();
            foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in midFile.NoteOnEventsByChannel) {
                foreach (NoteOnEventInfo note in kvp.Value) {
                    noteInfoList.Add(note);
                }
            }
            noteInfoList.Sort(CompareNoteOnEventInfo);
            List<double> Nodes = new List<double>();
            Dictionary<NoteOnEventInfo, NoteInfo> midNotes = new Dictionary<NoteOnEventInfo, NoteInfo>();
            double maxSysBaseLoading = 0;
            foreach (NoteOnEventInfo note in noteInfoList) {
                double sectionStart = midFile.CalculateTickToTime(note.AbsoluteTime);
                double sectionEnd = midFile.CalculateTickToTime(note.AbsoluteTime + note.NoteLength);
                // Per-note maps keyed by shift in semitones; a shift whose transposed pitch no
                // section covers gets no entry.
                Dictionary<int, double> noteMaxLoadings = new Dictionary<int, double>();
                Dictionary<int, double> sysBaseLoadings = new Dictionary<int, double>();
                if (note.Channel != 10) {
                    foreach (Instrument instrument in idbFile.Instruments) {
                        if (instrument.Number == note.PatchId) {
                            // For example, shiftSemitones 2 tries shifts −2 to 2, five in all.
                            // Each shifted pitch is matched to its own pitch section, so one note
                            // may use different timbres per shift. A negative value runs no
                            // iterations.
                            for (int i = 0 - shiftSemitones; i <= shiftSemitones; i++) {
                                int newNoteNumber = note.NoteNumber + i;
                                foreach (PitchSection pitchSection in instrument.PitchSections) {
                                    if (pitchSection.MinPitch <= newNoteNumber && newNoteNumber <= pitchSection.MaxPitch) {
                                        // Only the unshifted pitch's section extends the note with
                                        // its release, so the time span does not depend on shift.
                                        if (newNoteNumber == note.NoteNumber && pitchSection.ReleaseRange != null) {
                                            double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.Start, pitchSection.SourceFile.SampleRate);
                                            double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(pitchSection.ReleaseRange.End, pitchSection.SourceFile.SampleRate);
                                            sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                                        }
                                        var loadingCurve = new NoteLoadingCurve2 {
                                            BasePitch = pitchSection.BasePitch,
                                            OutputSampleRate = outputSampleRate,
                                            TimbreSampleRate = pitchSection.SourceFile.SampleRate
                                        };
                                        // The loading curve and the base-table offset use the
                                        // transposed pitch against that section's base pitch.
                                        var noteMaxLoading = loadingCurve.GetLoading(newNoteNumber);
                                        int sysOffset = newNoteNumber - pitchSection.BasePitch;
                                        var sysBaseLoading = GetPcmSystemBaseLoading(sysOffset, outputSampleRate, pitchSection.SourceFile.SampleRate);
                                        bool isMLaw = false;
                                        if (pitchSection.NxpEncodeAlgorithm != null && pitchSection.Mode == SynthesizeMode.HeadAndTail) {
                                            if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW || pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                                isMLaw = true;
                                            }
                                        }
                                        else if (pitchSection.NxpEncodeAlgorithm != null && pitchSection.Mode == SynthesizeMode.HeadOnly) {
                                            if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW) {
                                                isMLaw = true;
                                            }
                                        }
                                        else if (pitchSection.NxpEncodeAlgorithm != null && pitchSection.Mode == SynthesizeMode.TailOnly) {
                                            if (pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                                isMLaw = true;
                                            }
                                        }
                                        if (isMLaw) {
                                            noteMaxLoading *= _mLawEncodeAlgorithmLoadingRatio;
                                            sysBaseLoading = GetMLawSystemBaseLoading(sysOffset, outputSampleRate, pitchSection.SourceFile.SampleRate);
                                        }
                                        // The overall maximum base loading here is only written to
                                        // the report header.
                                        if (sysBaseLoading > maxSysBaseLoading) {
                                            maxSysBaseLoading = sysBaseLoading;
                                        }
                                        // The break after a match means each shift is added at
                                        // most once, so Add cannot hit a duplicate key.
                                        noteMaxLoadings.Add(i, noteMaxLoading);
                                        sysBaseLoadings.Add(i, sysBaseLoading);
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
                else {
                    foreach (Percussion percussion in idbFile.Percussions) {
                        if (percussion.Number == note.PatchId) {
                            if (percussion.ApplyTimbre == null) {
                                break;
                            }
                            if (percussion.ApplyTimbre.ReleaseRange != null && percussion.ApplyTimbre.SourceFile != null) {
                                double RelaseStartNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.Start, percussion.ApplyTimbre.SourceFile.SampleRate);
                                double RelaseEndNodeItemMs = WavUtility.SampleIndexToMs(percussion.ApplyTimbre.ReleaseRange.End, percussion.ApplyTimbre.SourceFile.SampleRate);
                                sectionEnd += RelaseEndNodeItemMs - RelaseStartNodeItemMs;
                            }
                            var loadingCurve = new NoteLoadingCurve2 {
                                BasePitch = note.NoteNumber,
                                OutputSampleRate = outputSampleRate,
                                TimbreSampleRate = percussion.ApplyTimbre.SourceFile.SampleRate
                            };
                            var noteMaxLoading = loadingCurve.GetLoading(note.NoteNumber);
                            int offset = 0;
                            var sysBaseLoading = GetPcmSystemBaseLoading(offset, outputSampleRate, percussion.ApplyTimbre.SourceFile.SampleRate);
                            if (percussion.ApplyTimbre.NxpEncodeAlgorithm != null) {
                                bool isMLaw = false;
                                if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadAndTail) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW || percussion.ApplyTimbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                else if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadOnly) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                else if (percussion.ApplyTimbre.Mode == SynthesizeMode.TailOnly) {
                                    if (percussion.ApplyTimbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW) {
                                        isMLaw = true;
                                    }
                                }
                                if (isMLaw) {
                                    noteMaxLoading *= _mLawEncodeAlgorithmLoadingRatio;
                                    sysBaseLoading = GetMLawSystemBaseLoading(offset, outputSampleRate, percussion.ApplyTimbre.SourceFile.SampleRate);
                                }
                            }
                            if (sysBaseLoading > maxSysBaseLoading) {
                                maxSysBaseLoading = sysBaseLoading;
                            }
                            // Percussion is stored only under shift 0, since drum notes are not
                            // transposed here.
                            noteMaxLoadings.Add(0, noteMaxLoading);
                            sysBaseLoadings.Add(0, sysBaseLoading);
                            break;
                        }
                    }
                }
                // The note keeps its shift maps, not a single loading, so the section pass can
                // total each shift separately.
                NoteInfo noteInfo = new NoteInfo(sectionStart, sectionEnd) { NoteNumber = note.NoteNumber, Channel = note.Channel, ShiftCpuLoadings = noteMaxLoadings, SysBaseLoadings = sysBaseLoadings };
                midNotes.Add(note, noteInfo);
                if (!Nodes.Contains(sectionStart)) {
                    Nodes.Add(sectionStart);
                }
                if (!Nodes.Contains(sectionEnd)) {
                    Nodes.Add(sectionEnd);
                }
            }
            Nodes.Sort();
            List<NoteSection> Sections = new List<NoteSection>();
            for (int i = 0; i < Nodes.Count; i++) {
                if (i + 1 < Nodes.Count) {
                    NoteSection secItem = new NoteSection() { Start = Nodes[i], End = Nodes[i + 1] };
                    Sections.Add(secItem);
                }
            }
            foreach (NoteSection sec in Sections) {
                foreach (KeyValuePair<NoteOnEventInfo, NoteInfo> kvp in midNotes) {
                    bool IsIn = true;
                    if (kvp.Value.End < sec.Start)
                        IsIn = false;
                    if (kvp.Value.Start > sec.End)
                        IsIn = false;
                    if (IsIn) {
                        sec.MidNotes.Add(kvp.Value);
                    }
                }
                // Sorting by CompareNoteInfo before trimming from the front keeps the highest note
                // numbers. For example, with a limit of 2 and notes 60, 64 and 67, notes 64 and 67
                // remain.
                if (sec.MidNotes.Count > maxMidChannelCount) {
                    sec.MidNotes.Sort(CompareNoteInfo);
                    sec.MidNotes.RemoveRange(0, sec.MidNotes.Count - maxMidChannelCount);
                }
            }
            // For each shift, a step polyline of (time, scaled total) points with two points per
            // section. It is simplified by OptimizeNodes.
            Dictionary<int, List<INode>> shiftNodes = new Dictionary<int, List<INode>>();
            foreach (NoteSection sec in Sections) {
                foreach (NoteInfo note in sec.MidNotes) {
                    if (note.Channel != 10) {
                        // Melodic loadings add up per shift across the kept notes of the section.
                        foreach (KeyValuePair<int, double> kvp in note.ShiftCpuLoadings) {
                            if (sec.GmShiftCpuLoadings.ContainsKey(kvp.Key)) {
                                double newVal = sec.GmShiftCpuLoadings[kvp.Key] + kvp.Value;
                                sec.GmShiftCpuLoadings[kvp.Key] = newVal;
                            }
                            else {
                                sec.GmShiftCpuLoadings.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }
                    else {
                        // Percussion loadings add up under key 0, the only key percussion notes
                        // carry.
                        foreach (KeyValuePair<int, double> kvp in note.ShiftCpuLoadings) {
                            if (sec.PercCpuLoadings.ContainsKey(kvp.Key)) {
                                sec.PercCpuLoadings[kvp.Key] += kvp.Value;
                            }
                            else {
                                sec.PercCpuLoadings.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }
                    // System base loadings are merged by maximum per shift, not summed. A
                    // percussion note's base shares key 0 with the unshifted melodic notes.
                    foreach (KeyValuePair<int, double> kvp in note.SysBaseLoadings) {
                        if (sec.SysBaseLoadings.ContainsKey(kvp.Key)) {
                            double _oldVal = sec.SysBaseLoadings[kvp.Key];
                            if (kvp.Value > _oldVal) {
                                sec.SysBaseLoadings[kvp.Key] = kvp.Value;
                            }
                        }
                        else {
                            sec.SysBaseLoadings.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
                // Builds one total per shift, even when no note contributed to that shift.
                for (int i = 0 - shiftSemitones; i <= shiftSemitones; i++) {
                    double totalLoading = 0;
                    if (sec.GmShiftCpuLoadings.ContainsKey(i)) {
                        totalLoading += sec.GmShiftCpuLoadings[i];
                    }
                    // The percussion sum is added to every shift's total. PercCpuLoadings only
                    // ever holds key 0, so indexing [0] is valid whenever it has entries.
                    if (sec.PercCpuLoadings.Count > 0) {
                        totalLoading += sec.PercCpuLoadings[0];
                    }
                    // Adds this section's largest base loading for the shift, so the base is
                    // counted per section, unlike the other estimators.
                    if (sec.SysBaseLoadings.ContainsKey(i)) {
                        totalLoading += sec.SysBaseLoadings[i];
                    }
                    // Scaling is applied per section and per shift. With no notes at all for a
                    // shift, the total equals the band offset.
                    if (highClockFrequency <= 12000000) {
                        totalLoading = totalLoading * _12MHzLoadingRatio + _12MHzLoadingOffset;
                    }
                    else if (highClockFrequency <= 16000000) {
                        totalLoading = totalLoading * _16MHzLoadingRatio + _16MHzLoadingOffset;
                    }
                    else if (highClockFrequency <= 24000000) {
                        totalLoading = totalLoading * _24MHzLoadingRatio + _24MHzLoadingOffset;
                    }
                    else {
                        totalLoading = totalLoading * _32MHzLoadingRatio + _32MHzLoadingOffset;
                    }
                    // TotalLoadings is filled in ascending shift order, which is the order
                    // OutputListFile2 prints.
                    sec.TotalLoadings.Add(i, totalLoading);
                    if (totalLoading > maxCpuLoading) {
                        maxCpuLoading = totalLoading;
                    }
                    // Both points share the total, forming a flat step from the section start to
                    // its end.
                    LineNode firstNode = new LineNode(sec.Start, totalLoading);
                    LineNode endNode = new LineNode(sec.End, totalLoading);
                    if (shiftNodes.ContainsKey(i)) {
                        shiftNodes[i].Add(firstNode);
                        shiftNodes[i].Add(endNode);
                    }
                    else {
                        List<INode> nodes = new List<INode>() { firstNode, endNode };
                        shiftNodes.Add(i, nodes);
                    }
                }
            }
            // Each shift's polyline is simplified in place.
            foreach (KeyValuePair<int, List<INode>> kvp in shiftNodes) {
                OptimizeNodes(kvp.Value);
            }
            if (listFile != string.Empty && listFile != "") {
                OutputListFile2(listFile, Sections, highClockFrequency, maxMidChannelCount, outputSampleRate, maxSysBaseLoading);
            }
            return maxCpuLoading;
        }

        /// <summary>
        /// Writes the per-shift report: a header with the settings, the overall maximum over all
        /// sections' TotalLoadings, and one block per section listing each shift's scaled loading.
        /// </summary>
        private static void OutputListFile2(string filePath, List<NoteSection> sections, double highClockFrequency, int maxMidChannelCount, double outputSampleRate, double maxSystemBaseLoading) {
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            // Separator lines are a semicolon followed by 112 "=" or "-" characters, keeping every
            // report line semicolon-prefixed.
            string sep = ";";
            for (int i = 0; i < 112; i++) {
                sep += "=";
            }
            string sepNext = ";";
            for (int i = 0; i < 112; i++) {
                sepNext += "-";
            }
            // The old file is deleted first because File.OpenWrite does not truncate an existing
            // file, and leftover bytes would otherwise remain past the new text.
            using (var fs = File.OpenWrite(filePath)) {
                using (var writer = new StreamWriter(fs)) {
                    double allMaxLoading = 0;
                    foreach (NoteSection tmpSec in sections) {
                        foreach (KeyValuePair<int, double> kvp in tmpSec.TotalLoadings) {
                            if (kvp.Value > allMaxLoading) {
                                allMaxLoading = kvp.Value;
                            }
                        }
                    }
                    // Truncates toward zero to three decimals for display, for example 12.34567
                    // becomes 12.345.
                    allMaxLoading = ((int)(allMaxLoading * 1000)) / 1000.0;
                    writer.WriteLine(sep);
                    writer.WriteLine(string.Format(";  High Clock Frequency = {0} Hz", highClockFrequency));
                    writer.WriteLine(string.Format(";  MIDI Channel = {0}", maxMidChannelCount));
                    writer.WriteLine(string.Format(";  Output Sample = {0} Hz", outputSampleRate));
                    // The system base is written as is, without the three-decimal truncation used
                    // for the other figures.
                    writer.WriteLine(string.Format(";  System Base Loading = {0} %", maxSystemBaseLoading));
                    writer.WriteLine(string.Format(";  CPU Loading Maximum = {0} %", allMaxLoading));
                    writer.WriteLine(sep);
                    foreach (NoteSection sec in sections) {
                        // Start and end are truncated into locals only, so unlike OutputListFile
                        // the sections are left unchanged.
                        double secStart = ((int)(sec.Start * 1000)) / 1000.0;
                        double secEnd = ((int)(sec.End * 1000)) / 1000.0;
                        writer.WriteLine(string.Format(";  Start = {0} ms , End = {1} ms", secStart, secEnd));
                        writer.WriteLine(sepNext);
                        // Prints each shift's total in the order it was added, from the most
                        // negative shift up.
                        foreach (KeyValuePair<int, double> kvp in sec.TotalLoadings) {
                            double val = ((int)(kvp.Value * 1000)) / 1000.0;
                            writer.WriteLine(string.Format(";  ShiftPitch = {0} , CPU Loading = {1} %", kvp.Key, val));
                        }
                        writer.WriteLine(sep);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the nodes directly next to position Index that have exactly the same abscissa
        /// and ordinate as node, first the run before it, then the run after it. The node itself is
        /// not included.
        /// </summary>
        private static List<INode> GetDuplicateNodes(INode node, int Index, IList<INode> nodes) {
            List<INode> retNodes = new List<INode>();
            for (int i = Index - 1; i >= 0; i--) {
                if (nodes[i].Abscissa != node.Abscissa || nodes[i].Ordinate != node.Ordinate) {
                    break;
                }
                else {
                    retNodes.Add(nodes[i]);
                }
            }
            if (retNodes.Count > 0) {
                // The backward scan gathered the earlier run in reverse, so reversing restores
                // list order.
                retNodes.Reverse();
            }
            // The forward run stops at the first node that differs in either coordinate.
            for (int i = Index + 1; i < nodes.Count; i++) {
                if (nodes[i].Abscissa != node.Abscissa || nodes[i].Ordinate != node.Ordinate) {
                    break;
                }
                else {
                    retNodes.Add(nodes[i]);
                }
            }
            return retNodes;
        }
        /// <summary>
        /// Simplifies a polyline in place. It removes repeated identical neighbours, trims extra
        /// points that share the first or last abscissa, and then drops interior points that add no
        /// shape, either inside a vertical step or on a straight line.
        /// </summary>
        private static void OptimizeNodes(List<INode> Nodes) {
            //重複項目を削除する
            for (int i = 0; i < Nodes.Count; i++) {
                // Each surviving node removes its run of identical neighbours. Removal goes from
                // the end of dupNodes backward while Nodes[i] itself stays.
                List<INode> dupNodes = GetDuplicateNodes(Nodes[i], i, Nodes);
                if (dupNodes.Count > 0) {
                    for (int j = dupNodes.Count - 1; j >= 0; j--) {
                        Nodes.Remove(dupNodes[j]);
                    }
                }
            }
            // Drops leading points while the first two share an abscissa, so the line starts at a
            // single point. For example, (0,5), (0,9), (10,9) becomes (0,9), (10,9).
            if (Nodes.Count >= 2) {
                while (Nodes[0].Abscissa == Nodes[1].Abscissa) {
                    Nodes.RemoveAt(0);
                    if (Nodes.Count < 2) {
                        break;
                    }
                }
            }
            // The same trimming at the end removes the last point while it shares an abscissa with
            // the one before. For example, (10,9), (10,3) ends at (10,9).
            if (Nodes.Count >= 2) {
                while (Nodes[Nodes.Count - 1].Abscissa == Nodes[Nodes.Count - 2].Abscissa) {
                    Nodes.RemoveAt(Nodes.Count - 1);
                    if (Nodes.Count < 2) {
                        break;
                    }
                }
            }
            //同一直線上にある項目は残す必要がないので削除する
            for (int i = 0; i < Nodes.Count; i++) {
                // At the front, the first point is dropped when the second lies at abscissa 0.
                if (i == 0) {
                    if (i + 1 < Nodes.Count && Nodes[i + 1].Abscissa == 0) {
                        Nodes.Remove(Nodes[i]);
                        i = 0;
                    }
                }
                else if (i == Nodes.Count - 1) {
                    break;
                }
                else {
                    // Nodes[i−1] and Nodes[i+1] share an abscissa, so Nodes[i] sits inside a
                    // vertical step and is redundant. If the two outer points also share an
                    // ordinate, the step collapses entirely.
                    if (Nodes[i - 1].Abscissa == Nodes[i + 1].Abscissa && Nodes[i - 1] is LineNode && Nodes[i + 1] is LineNode) {
                        if (Nodes[i - 1].Ordinate == Nodes[i + 1].Ordinate) {
                            // Nodes[i+1] is removed before Nodes[i] so that index i still points
                            // at the intended node for the second removal.
                            Nodes.Remove(Nodes[i + 1]);
                            Nodes.Remove(Nodes[i]);
                        }
                        else {
                            Nodes.Remove(Nodes[i]);
                        }
                        // Setting i to 0 restarts the scan; the loop increment then resumes it at
                        // index 1.
                        i = 0;
                    }
                    else if (Nodes[i].Abscissa != Nodes[i - 1].Abscissa && Nodes[i + 1].Abscissa != Nodes[i].Abscissa && Nodes[i - 1] is LineNode && Nodes[i] is LineNode && Nodes[i + 1] is LineNode) {
                        var firstNode = Nodes[i - 1];
                        var endNode = Nodes[i + 1];
                        var pointNode = Nodes[i];
                        var interpolatedOrdinate = (int)((endNode.Ordinate - firstNode.Ordinate) / (endNode.Abscissa - firstNode.Abscissa) * (pointNode.Abscissa - firstNode.Abscissa) + firstNode.Ordinate);
                        var actualOrdinate = (int)(Nodes[i].Ordinate);
                        // Both sides are truncated to int before comparing. For example, (0,10),
                        // (5,15.7), (10,20) interpolates to 15, and int(15.7) is 15, so the middle
                        // point is removed.
                        if (interpolatedOrdinate == actualOrdinate) {
                            Nodes.Remove(Nodes[i]);
                            i = 0;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Table of system base loading for PCM timbres, chosen by output sample rate (exactly
        /// 32000, 24000 or 16000), timbre sample rate band (up to 16000, 22050, 32000 or 44100) and
        /// semitone offset band (−24..−13, −12..−1, 0..11, 12..24). For example, output 32000,
        /// timbre 22050 and offset 5 give 8.67.
        /// </summary>
        private static double GetPcmSystemBaseLoading(int offset, double outputSampleRate, double timbreSampleRate) {
            double retVal = 0;
            // Output rates are matched by exact double equality; any other rate returns 0.
            if (outputSampleRate == 32000) {
                // Timbre bands are upper bounds tested in order, so a rate of 0 uses the first row
                // and a rate above 44100 returns 0.
                if (timbreSampleRate <= 16000) {
                    // Offsets are whole semitones; an offset outside −24..24 matches no band and
                    // leaves 0.
                    if (-24 <= offset && offset <= -13) {
                        retVal = 7.44;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 7.74;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 8.22;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 8.95;
                    }
                }
                else if (timbreSampleRate <= 22050) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 7.58;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 8.02;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 8.67;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 9.32;
                    }
                }
                else if (timbreSampleRate <= 32000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 7.66;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 8.62;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 8.81;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 11.07;
                    }
                }
                else if (timbreSampleRate <= 44100) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 8.07;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 8.84;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 9.46;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 13.07;
                    }
                }
            }
            else if (outputSampleRate == 24000) {
                if (timbreSampleRate <= 16000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 5.89;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 6.29;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 6.73;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 7.28;
                    }
                }
                else if (timbreSampleRate <= 22050) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 5.92;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 6.53;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 6.87;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 8.43;
                    }
                }
                else if (timbreSampleRate <= 32000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 5.97;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 6.7;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 7.24;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 10.23;
                    }
                }
                else if (timbreSampleRate <= 44100) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 6.36;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 6.69;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 8.53;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 11.89;
                    }
                }
            }
            else if (outputSampleRate == 16000) {
                if (timbreSampleRate <= 16000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 4.45;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 4.55;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 4.75;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 6.22;
                    }
                }
                else if (timbreSampleRate <= 22050) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 4.57;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 5.24;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 5.7;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 7.07;
                    }
                }
                else if (timbreSampleRate <= 32000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 4.68;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 5.33;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 6.06;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 8.64;
                    }
                }
                else if (timbreSampleRate <= 44100) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 5.55;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 5.44;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 7.11;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 7.75;
                    }
                }
            }
            // 0 means no table cell matched; callers add it like any other value.
            return retVal;
        }
        /// <summary>
        /// The same table layout as GetPcmSystemBaseLoading, used instead when a timbre is found to
        /// be M_LAW encoded. For example, output 32000, timbre 22050 and offset 5 give 10.05 here,
        /// against 8.67 in the PCM table.
        /// </summary>
        private static double GetMLawSystemBaseLoading(int offset, double outputSampleRate, double timbreSampleRate) {
            double retVal = 0;
            // Unmatched output rates, timbre rates above 44100 and offsets beyond ±24 all return
            // 0, as in the PCM table.
            if (outputSampleRate == 32000) {
                if (timbreSampleRate <= 16000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 8.63;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 8.98;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 9.53;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 10.38;
                    }
                }
                else if (timbreSampleRate <= 22050) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 8.79;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 9.3;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 10.05;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 10.81;
                    }
                }
                else if (timbreSampleRate <= 32000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 8.88;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 10;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 10.22;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 12.84;
                    }
                }
                else if (timbreSampleRate <= 44100) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 9.36;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 10.25;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 10.97;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 15.17;
                    }
                }
            }
            else if (outputSampleRate == 24000) {
                if (timbreSampleRate <= 16000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 6.83;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 7.29;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 7.8;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 8.45;
                    }
                }
                else if (timbreSampleRate <= 22050) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 6.87;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 7.57;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 7.97;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 9.78;
                    }
                }
                else if (timbreSampleRate <= 32000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 6.93;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 7.77;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 8.4;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 11.87;
                    }
                }
                else if (timbreSampleRate <= 44100) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 7.38;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 7.76;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 9.9;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 13.79;
                    }
                }
            }
            else if (outputSampleRate == 16000) {
                if (timbreSampleRate <= 16000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 5.17;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 5.28;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 5.51;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 7.21;
                    }
                }
                else if (timbreSampleRate <= 22050) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 5.3;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 6.04;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 6.57;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 8.2;
                    }
                }
                else if (timbreSampleRate <= 32000) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 5.42;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 6.19;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 7.03;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 10.03;
                    }
                }
                else if (timbreSampleRate <= 44100) {
                    if (-24 <= offset && offset <= -13) {
                        retVal = 6.44;
                    }
                    else if (-12 <= offset && offset <= -1) {
                        retVal = 6.31;
                    }
                    else if (0 <= offset && offset <= 11) {
                        retVal = 8.25;
                    }
                    else if (12 <= offset && offset <= 24) {
                        retVal = 8.98;
                    }
                }
            }
            return retVal;
        }
        /// <summary>
        /// Writes the report for the single-value estimators: the settings and maximum system base
        /// in a header, then for each section its time range, the sum of its entries, and every
        /// keyed note loading.
        /// </summary>
        private static void OutputListFile(string filePath, List<NoteSection> sections, double highClockFrequency, int maxMidChannelCount, double outputSampleRate, double maxSystemBaseLoading) {
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            // The separators match the ones OutputListFile2 writes, one semicolon and 112
            // characters.
            string sep = ";";
            for (int i = 0; i < 112; i++) {
                sep += "=";
            }
            string sepNext = ";";
            for (int i = 0; i < 112; i++) {
                sepNext += "-";
            }
            // The file is deleted above because File.OpenWrite keeps the old length, and a shorter
            // report would otherwise leave trailing bytes.
            using (var fs = File.OpenWrite(filePath)) {
                using (var writer = new StreamWriter(fs)) {
                    writer.WriteLine(sep);
                    writer.WriteLine(string.Format(";  High Clock Frequency = {0} Hz", highClockFrequency));
                    writer.WriteLine(string.Format(";  MIDI Channel = {0}", maxMidChannelCount));
                    writer.WriteLine(string.Format(";  Output Sample = {0} Hz", outputSampleRate));
                    // Only the maximum base loading from the caller is printed; the total column
                    // below does not include it.
                    writer.WriteLine(string.Format(";  System_Base Loading = {0} %", maxSystemBaseLoading));
                    writer.WriteLine(sep);
                    foreach (var sec in sections) {
                        // Truncates the section's own Start and End to three decimals in place, so
                        // the caller's sections keep the truncated values afterwards.
                        sec.Start = ((int)(sec.Start * 1000)) / 1000.0;
                        sec.End = ((int)(sec.End * 1000)) / 1000.0;
                        // Sums every entry in CpuLoadings, including those past the channel limit.
                        // For example, entries 5, 3 and 2 with a limit of 2 print a total of 10,
                        // while CpuLoading is 8.
                        double total = 0;
                        foreach (KeyValuePair<string, double> kvp6 in sec.CpuLoadings) {
                            total += kvp6.Value;
                        }
                        writer.WriteLine(string.Format(";  Start = {0} ms, End = {1} ms, Total Loading = {2} %", sec.Start, sec.End, total));
                        writer.WriteLine(sepNext);
                        // Entries print in the order they were added, with suffixed keys telling
                        // repeated notes apart.
                        foreach (KeyValuePair<string, double> kvp6 in sec.CpuLoadings) {
                            writer.WriteLine(string.Format(";  Note = {0}, CpuLoading = {1} %", kvp6.Key, kvp6.Value));
                        }
                        writer.WriteLine(sep);
                    }
                }
            }
        }
    }
}
