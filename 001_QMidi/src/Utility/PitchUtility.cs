/*
 * Assigns and corrects the pitch ranges of an instrument's pitch sections for several IcSeries
 * targets, and computes the Ph values those checks rely on. The bulk layout methods sort sections
 * by BasePitch and let AveragePitchRange spread ranges around each base pitch without overlap.
 * They then walk each MinPitch and MaxPitch toward the base pitch until a per-series test passes:
 * a Ph limit through GetPhValue, or TimerSourceCalculator through Ny5PlusValidPitchRange. Finally
 * they clamp to the series' pitch window and install the sorted list as a new PitchSections
 * collection. The single-section methods instead fit one section into the gap between its sorted
 * neighbours, and GetPhValue rewrites the shared static _interpolationValue on each call. The
 * remaining members sort sections and wav files, map a frequency to the nearest pitch, return
 * fixed tone tables, and change a sample buffer's pitch through PitchShifter.
 */
using Nyquest.Audio.Idb2;
using Nyquest.MIDIConverter.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Q_Midi.Utility
{
    /// <summary>
    /// All members are static and share the fields below; of those fields, GetPhValue is the one
    /// method here that writes any (_interpolationValue), so every caller of it reads and writes
    /// the same field.
    /// </summary>
    public static class PitchUtility
    {
        /// <summary>
        /// Channel counts divide the system clock in the Ph formulas: 8 for NY7 and for any series
        /// without its own count (NX1 included), 6 for NY6; NY5Plus uses _ny5PlusMaxChannelCount
        /// further down.
        /// </summary>
        private const int _ny7MaxChannelCount = 8;
        private const int _ny6MaxChannelCount = 6;
        /// <summary>
        /// Default pitch window, 24 to 119 inclusive (96 pitches), used for clamping by
        /// AutoPitchRange and the NY7, NY6 and NY5Plus methods; pitch 24 is also the one pitch
        /// whose frequency gets 0.003 added before a Ph ratio is taken.
        /// </summary>
        private const int _supportedMinPitchNumber = 24;
        private const int _supportedMaxPitchNumber = 119;

        /// <summary>
        /// Interpolation factor read by GetPhValue, which resets it to 16 and lowers it to 8 for
        /// NY5Plus and NY6 on every call, so between calls it holds whatever the last series
        /// needed. GetVariableMaxPitch and CalculatePhValue use their own literal 16 or 8 instead.
        /// </summary>
        private static int _interpolationValue = 16;

        /// <summary>
        /// NX1 pitch window, 12 to 119 inclusive (108 pitches), used by AveragePitchRange,
        /// Nx1SetPitchRange, Nx1AutoPitchRange and AutoValidPitchRange.
        /// </summary>
        private static int _nx1SupportedMinPitchNumber = 12;
        private static int _nx1SupportedMaxPitchNumber = 119;

        /// <summary>
        /// Narrower window for NY5Plus Lite projects, 24 to 108 inclusive (85 pitches); the
        /// four-subpatch tone tables near the end cover exactly this span.
        /// </summary>
        private static int _ny5PlusToneSupportedMinPitchNumber = 24;
        private static int _ny5PlusToneSupportedMaxPitchNumber = 108;

        /// <summary>
        /// Ph limits. The NY7 and NX1 range checks compare against _ny7BestPhValue (4096), not
        /// _ny7MaxPhValue; NY6 checks use _ny6MaxPhValue (4095). _ny7MaxPhValue and _nx1MaxPhValue
        /// are only returned by their properties.
        /// </summary>
        private static int _ny7MaxPhValue = 16383;
        private static int _ny7BestPhValue = 4096;
        private static int _ny6MaxPhValue = 4095;
        private static int _nx1MaxPhValue = 16777215;

        /// <summary>
        /// Largest distance in pitches that an NX1 section may reach from its base pitch on either
        /// side; NxpIsValidPitch and Nx1AutoPitchRange enforce it.
        /// </summary>
        private static int _nx1PitchRangeOffset = 12;

        /// <summary>
        /// NY5Plus values: the Ph limit is exposed through Ny5PlusSupportedMaxPhValue, and the
        /// channel count of 4 is what GetPhValue divides by for NY5Plus.
        /// </summary>
        private static int _ny5PlusMaxPhValue = (4096 - 1);
        private static int _ny5PlusMaxChannelCount = 4;

        public static int Nx1PitchOffsetMaximum = 24;
        public static int Nx1PitchSuggestOffsetMaximum = 12;

        /// <summary>
        /// Frame size and overlap are passed unchanged to each PitchShifter.PitchShift call in
        /// ShiftPitch.
        /// </summary>
        private static int _fftFrameSize = 128;

        private static int _overlapSamples = 120;

        /// <summary>
        /// Returns false when maxPitch lies more than 12 pitches above the base or minPitch more
        /// than 12 below it; a bound lying on the other side of the base is not measured at all.
        /// Example with base 60: max 72 passes, max 73 fails (73 - 60 = 13 &gt; 12), and min 47
        /// fails (60 - 47 = 13).
        /// </summary>
        public static bool NxpIsValidPitch(int basePitch, int minPitch, int maxPitch)
        {
            var result = true;
            if (maxPitch >= basePitch && maxPitch - basePitch > _nx1PitchRangeOffset)
            {
                result = false;
            }
            if (minPitch <= basePitch && basePitch - minPitch > _nx1PitchRangeOffset)
            {
                result = false;
            }
            return result;

        }

        /// <summary>
        /// Computes the Ph value of pitch relative to basePitch as round(sampleRate × 4096 ÷
        /// (systemClock ÷ channels ÷ interpolation) × freq ÷ baseFreq). NY5Plus uses 4 channels and
        /// 8, NY6 uses 6 and 8, and every other series uses 8 and 16. Example for NY7 with
        /// sampleRate 16000, systemClock 32,000,000 and pitch equal to basePitch: the divisor is
        /// 32,000,000 ÷ 8 ÷ 16 = 250,000, so 65,536,000 ÷ 250,000 = 262.144, and the result is 262.
        /// </summary>
        public static int GetPhValue(int pitch, int basePitch, double sampleRate, int systemClock, IcSeries icSeries)
        {
            double freq = Q_Midi.Converters.PitchFreqTable.Freq(pitch);
            // Only the lowest supported pitch, 24, has 0.003 added to its frequency; the same
            // adjustment appears in each Ph formula in the class.
            if (pitch == _supportedMinPitchNumber)
            {
                freq += 0.003;
            }
            double baseFreq = Q_Midi.Converters.PitchFreqTable.Freq(basePitch);

            int maxChannelCount = _ny7MaxChannelCount;
            // Resetting before the branch matters because the field is static: without it, an NY7
            // call made after an NY6 call would keep the NY6 value 8.
            _interpolationValue = 16;
            if (icSeries == IcSeries.NY5Plus)
            {
                maxChannelCount = _ny5PlusMaxChannelCount;
                _interpolationValue = 8;
            }
            else if (icSeries == IcSeries.NY6)
            {
                maxChannelCount = _ny6MaxChannelCount;
                _interpolationValue = 8;
            }
            else
            {
            }

            // The double casts keep the divisor fractional; adding 0.5 before the int cast rounds
            // positive results half up, since the cast truncates toward zero.
            return (int)(sampleRate * 4096 / ((double)systemClock / (double)maxChannelCount / _interpolationValue) * (freq / baseFreq) + 0.5);
        }

        /// <summary>
        /// Finds the highest pitch above basePitch whose Ph value stays at or below 4096, stepping
        /// up from basePitch + 1 and stopping at the first pitch that exceeds it. The result is
        /// basePitch when none qualifies. The channel count is 6 for NY6 and 8 for every other
        /// series, and the interpolation is fixed at 16 here, unlike in GetPhValue.
        /// </summary>
        public static int GetVariableMaxPitch(int basePitch, double sampleRate, int systemClock, IcSeries icSeries)
        {
            double baseFreq = Q_Midi.Converters.PitchFreqTable.Freq(basePitch);

            int result = 0;

            for (int pitchIndex = (basePitch + 1); pitchIndex <= _supportedMaxPitchNumber; pitchIndex++)
            {
                double freq = Q_Midi.Converters.PitchFreqTable.Freq(pitchIndex);
                if (pitchIndex == _supportedMinPitchNumber)
                {
                    freq += 0.003;
                }

                int maxChannelCount = _ny7MaxChannelCount;
                if (icSeries == IcSeries.NY6)
                {
                    maxChannelCount = _ny6MaxChannelCount;
                }
                else
                {
                }

                // The divisor uses integer division, so systemClock / maxChannelCount / 16 drops
                // any remainder before the double arithmetic; with 32,000,000 and 8 channels it is
                // exactly 250,000.
                int phValue = (int)(sampleRate * 4096 / (systemClock / maxChannelCount / 16) * (freq / baseFreq) + 0.5);
                // Pitches after the first failure are not tried, so result is the top of the
                // unbroken passing run that starts at basePitch + 1.
                if (phValue > _ny7BestPhValue)
                {
                    break;
                }

                result = pitchIndex;
            }

            for (int pitchIndex = (basePitch - 1); pitchIndex >= _supportedMinPitchNumber; pitchIndex--)
            {

                double freq = Q_Midi.Converters.PitchFreqTable.Freq(pitchIndex);
                if (pitchIndex == _supportedMinPitchNumber)
                {
                    freq += 0.003;
                }

                int phValue = (int)(sampleRate * 4096 / (systemClock / 8d / 8d) * (freq / baseFreq) + 0.5);
                if (phValue < 0)
                {
                    break;
                }
            }

            // result is still 0 when the first pitch above the base already fails, or when
            // basePitch is 119 or more so that no upward step is made; basePitch is returned then.
            if (result == 0)
            {
                result = basePitch;
            }

            return result;
        }

        /// <summary>
        /// Splits the default window 24 to 119 into consecutive, non-overlapping ranges, one per
        /// section in BasePitch order. Each section spans from the previous section's MaxPitch + 1
        /// to that value plus rangeSize. With 4 sections, 95 / 4 = 23 gives 24–47, 48–71, 72–95 and
        /// 96–119. The base pitches only decide the order; they do not move the boundaries.
        /// </summary>
        public static void AutoPitchRange(Instrument instrument)
        {
            if (instrument != null && instrument.PitchSections.Count > 0)
            {
                // Both operands are int, so the quotient is truncated before it becomes a double:
                // 3 sections give 31, producing 24–55, 56–87 and 88–119. With more than 95
                // sections the quotient is 0, so each section gets a single pitch until 119 is
                // reached, and every later one gets 119–119.
                double rangeSize = 95 / instrument.PitchSections.Count;
                int minPitchValue = _supportedMinPitchNumber;

                // The loop runs over a sorted copy, so the instrument's collection keeps its
                // order; only MinPitch and MaxPitch of the shared section objects change.
                foreach (var section in new ObservableCollection<PitchSection>(instrument.PitchSections.OrderBy(i => i.BasePitch)))
                {
                    // Once earlier sections have used up the window, minPitchValue passes 119 and
                    // the section is pinned to 119.
                    if (minPitchValue > _supportedMaxPitchNumber)
                    {
                        section.MinPitch = _supportedMaxPitchNumber;
                    }
                    else
                    {
                        section.MinPitch = minPitchValue;
                    }

                    double maxPitchValue = minPitchValue + rangeSize;
                    if ((maxPitchValue % 1) != 0)
                    {
                        maxPitchValue = (int)(maxPitchValue + 0.5);
                    }
                    if (maxPitchValue > _supportedMaxPitchNumber)
                    {
                        maxPitchValue = _supportedMaxPitchNumber;
                    }

                    section.MaxPitch = (int)(maxPitchValue); ;

                    // Starting the next section one above this MaxPitch leaves neither a gap nor
                    // an overlap between neighbours.
                    minPitchValue = section.MaxPitch + 1;
                }
            }
        }

        /// <summary>
        /// Snaps one section to its neighbours in BasePitch order. MinPitch becomes the previous
        /// section's MaxPitch + 1 and MaxPitch the next section's MinPitch - 1, so the section
        /// fills the gap between them, whether that widens or narrows it. The first section's
        /// MinPitch is raised to 24 only when lower, and the last section's MaxPitch is lowered to
        /// 119 only when higher. Neighbours are not changed, and nothing happens when the section
        /// is not in the instrument. Example: previous max 55 and next min 88 give 56–87.
        /// </summary>
        public static void AutoPitchRange(Instrument instrument, PitchSection pitchSection)
        {
            if (instrument != null && pitchSection != null)
            {
                if (instrument.PitchSections.Contains(pitchSection))
                {
                    ObservableCollection<PitchSection> pitchSectionCollection = new ObservableCollection<PitchSection>(instrument.PitchSections.OrderBy(i => i.BasePitch));

                    int currentPitchSectionIndex = pitchSectionCollection.IndexOf(pitchSection);
                    if ((currentPitchSectionIndex - 1) >= 0)
                    {
                        PitchSection previousPitchSection = pitchSectionCollection[currentPitchSectionIndex - 1];
                        if (pitchSection.MinPitch != (previousPitchSection.MaxPitch + 1))
                        {
                            pitchSection.MinPitch = (previousPitchSection.MaxPitch + 1);
                        }
                    }
                    else
                    {
                        if (pitchSection.MinPitch < _supportedMinPitchNumber)
                        {
                            pitchSection.MinPitch = _supportedMinPitchNumber;
                        }
                    }

                    // Comparing against the instrument's count is equivalent to using the sorted
                    // copy's count, since the copy holds the same sections.
                    if ((currentPitchSectionIndex + 1) < instrument.PitchSections.Count)
                    {
                        PitchSection nextPitchSection = pitchSectionCollection[currentPitchSectionIndex + 1];
                        if (pitchSection.MaxPitch != (nextPitchSection.MinPitch - 1))
                        {
                            pitchSection.MaxPitch = (nextPitchSection.MinPitch - 1);
                        }
                    }
                    else
                    {
                        if (pitchSection.MaxPitch > _supportedMaxPitchNumber)
                        {
                            pitchSection.MaxPitch = _supportedMaxPitchNumber;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Centres the section on its base pitch with validPitchOffset on each side, then trims
        /// only where that range overlaps a neighbour or leaves the NX1 window. Example: base 60
        /// and offset 12 give 48–72; with a previous MaxPitch of 50 and a next MinPitch of 70 the
        /// result is 51–69. Unlike the one-section AutoPitchRange, a bound that doesn't collide
        /// keeps its centred value, so gaps to neighbours can remain.
        /// </summary>
        public static void Nx1SetPitchRange(Instrument instrument, PitchSection pitchSection, int validPitchOffset)
        {
            if (instrument != null && pitchSection != null)
            {
                if (instrument.PitchSections.Contains(pitchSection))
                {
                    List<PitchSection> pitchSectionCollection = instrument.PitchSections.OrderBy(i => i.BasePitch).ToList();

                    int minPitch = pitchSection.BasePitch - validPitchOffset;
                    int maxPitch = pitchSection.BasePitch + validPitchOffset;

                    int currentPitchSectionIndex = pitchSectionCollection.IndexOf(pitchSection);
                    if ((currentPitchSectionIndex - 1) >= 0)
                    {
                        PitchSection previousPitchSection = pitchSectionCollection[currentPitchSectionIndex - 1];
                        if (minPitch <= previousPitchSection.MaxPitch)
                        {
                            minPitch = previousPitchSection.MaxPitch + 1;
                        }
                    }
                    else
                    {
                        // The NX1 lower limit of 12 applies only to the first section, and the
                        // upper limit of 119 only to the last; inner bounds are limited by their
                        // neighbours instead.
                        if (minPitch < _nx1SupportedMinPitchNumber)
                        {
                            minPitch = _nx1SupportedMinPitchNumber;
                        }
                    }

                    if ((currentPitchSectionIndex + 1) < instrument.PitchSections.Count)
                    {
                        PitchSection nextPitchSection = pitchSectionCollection[currentPitchSectionIndex + 1];
                        if (maxPitch >= nextPitchSection.MinPitch)
                        {
                            maxPitch = nextPitchSection.MinPitch - 1;
                        }
                    }
                    else
                    {
                        if (maxPitch > _nx1SupportedMaxPitchNumber)
                        {
                            maxPitch = _nx1SupportedMaxPitchNumber;
                        }
                    }

                    pitchSection.MinPitch = minPitch;
                    pitchSection.MaxPitch = maxPitch;
                }
            }
        }

        /// <summary>
        /// Gives each section in the list a range of BasePitch ± a radius, then separates
        /// overlapping neighbours and clamps to the series window; the list must already be sorted
        /// by BasePitch, as each caller here sorts it. The window is 24–119 by default, 12–119 for
        /// NX1 and 24–108 for NY5Plus Lite; NY5Plus with any other project type keeps the default.
        /// The radius is the window size divided by count - 1, or the whole window size for a
        /// single section.
        /// </summary>
        private static void AveragePitchRange(List<PitchSection> pitchSections, IcSeries icSeries = IcSeries.NY7, ProjectType type = ProjectType.MIDI)
        {
            if (pitchSections != null && pitchSections.Count > 0)
            {
                var minPitch = _supportedMinPitchNumber;
                var maxPitch = _supportedMaxPitchNumber;
                var pitchRange = (_supportedMaxPitchNumber - minPitch + 1);

                if (icSeries == IcSeries.NX1)
                {
                    minPitch = _nx1SupportedMinPitchNumber;
                    maxPitch = _nx1SupportedMaxPitchNumber;
                    pitchRange = (_nx1SupportedMaxPitchNumber - _nx1SupportedMinPitchNumber + 1);
                }
                else if (icSeries == IcSeries.NY5Plus)
                {
                    if (type == ProjectType.Lite)
                    {
                        minPitch = _ny5PlusToneSupportedMinPitchNumber;
                        maxPitch = _ny5PlusToneSupportedMaxPitchNumber;
                        pitchRange = (_ny5PlusToneSupportedMaxPitchNumber - _ny5PlusToneSupportedMinPitchNumber + 1);
                    }
                }

                int pitchRadius = _nx1PitchRangeOffset;
                // Example with the default window of 96 pitches: three sections get a radius of 96
                // / (3 - 1) = 48, so bases 36, 60 and 84 start as 24–84, 24–108 and 36–119 after
                // clamping.
                if (pitchSections.Count == 1)
                {
                    pitchRadius = pitchRange / pitchSections.Count;
                }
                else
                {
                    pitchRadius = pitchRange / (pitchSections.Count - 1);
                }

                // Clamping both bounds into the window here means the overlap loops below start
                // from in-window values.
                foreach (var item in pitchSections)
                {
                    int min = item.BasePitch - pitchRadius;
                    int max = item.BasePitch + pitchRadius;
                    if (min < minPitch)
                    {
                        min = minPitch;
                    }
                    else if (min > maxPitch)
                    {
                        min = maxPitch;
                    }

                    if (max < minPitch)
                    {
                        max = minPitch;
                    }
                    else if (max > maxPitch)
                    {
                        max = maxPitch;
                    }

                    item.MinPitch = min;
                    item.MaxPitch = max;
                }

                // Single pass in list order; resolving a section's overlap with its next neighbour
                // moves that neighbour's MinPitch, and the next iteration then sees the moved
                // value.
                for (int i = 0; i < pitchSections.Count; i++)
                {
                    PitchSection currentSection = pitchSections[i];
                    if ((i - 1) >= 0)
                    {
                        PitchSection previousSection = pitchSections[i - 1];
                        if (currentSection.MinPitch <= previousSection.MaxPitch)
                        {
                            // Each pass raises this MinPitch by one and, while they still overlap,
                            // lowers the previous MaxPitch by one, so the boundary settles about
                            // halfway through the overlap.
                            bool conflict = true;
                            while (conflict)
                            {
                                currentSection.MinPitch++;

                                if (currentSection.MinPitch <= previousSection.MaxPitch)
                                {
                                    previousSection.MaxPitch--;
                                }

                                if (currentSection.MinPitch > previousSection.MaxPitch)
                                {
                                    conflict = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (currentSection.MinPitch < minPitch)
                        {
                            currentSection.MinPitch = minPitch;
                        }
                    }

                    if ((i + 1) < pitchSections.Count)
                    {
                        PitchSection nextSection = pitchSections[i + 1];
                        if (currentSection.MaxPitch >= nextSection.MinPitch)
                        {
                            // Same meeting-in-the-middle scheme from the other side. Continuing
                            // the three-section example: 24–84 against 24–108 takes 30 double
                            // steps to reach 54 and 54, then one more step lowers the max to 53,
                            // giving 24–53 and 54–108. The second pair then resolves the same way
                            // to 54–71 and 72–119.
                            bool conflict = true;
                            while (conflict)
                            {
                                currentSection.MaxPitch--;

                                if (currentSection.MaxPitch >= nextSection.MinPitch)
                                {
                                    nextSection.MinPitch++;
                                }

                                if (currentSection.MaxPitch < nextSection.MinPitch)
                                {
                                    conflict = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The last section has no neighbour above, so only the top of the window
                        // applies.
                        if (currentSection.MaxPitch > maxPitch)
                        {
                            currentSection.MaxPitch = maxPitch;
                        }
                    }
                }

                // Final pass that brings every bound back inside the window after the overlap
                // loops; it does not re-check overlaps or whether MinPitch stays at or below
                // MaxPitch.
                foreach (var item in pitchSections)
                {
                    if (item.MinPitch < minPitch)
                    {
                        item.MinPitch = minPitch;
                    }
                    else if (item.MinPitch > maxPitch)
                    {
                        item.MinPitch = maxPitch;
                    }

                    if (item.MaxPitch < minPitch)
                    {
                        item.MaxPitch = minPitch;
                    }
                    else if (item.MaxPitch > maxPitch)
                    {
                        item.MaxPitch = maxPitch;
                    }
                }
            }
        }

        /// <summary>
        /// Lays out NX1 ranges. AveragePitchRange runs with the 12–119 window, each section is then
        /// limited to 12 pitches either side of its base, and with more than one section the
        /// outermost sections are stretched toward the window edges. The sorted list replaces
        /// instrument.PitchSections as a new ObservableCollection, so code holding the previous
        /// collection object does not see the new order.
        /// </summary>
        public static void Nx1AutoPitchRange(Instrument instrument)
        {
            if (instrument != null && instrument.PitchSections.Count > 0)
            {
                List<PitchSection> pitchSectionCollection = instrument.PitchSections.OrderBy(i => i.BasePitch).ToList();

                AveragePitchRange(pitchSectionCollection, IcSeries.NX1);

                foreach (PitchSection pitchSection in pitchSectionCollection)
                {
                    // Example: base 60 with MaxPitch 80 is 20 above, so MaxPitch becomes 72; the
                    // matching check below does the same for MinPitch, setting it to 48.
                    if (Math.Abs(pitchSection.MaxPitch - pitchSection.BasePitch) > _nx1PitchRangeOffset)
                    {
                        pitchSection.MaxPitch = pitchSection.BasePitch + _nx1PitchRangeOffset;
                    }

                    if (Math.Abs(pitchSection.BasePitch - pitchSection.MinPitch) > _nx1PitchRangeOffset)
                    {
                        pitchSection.MinPitch = pitchSection.BasePitch - _nx1PitchRangeOffset;
                    }

                    // If the bounds have crossed, MaxPitch is raised to MinPitch, leaving a
                    // one-pitch range.
                    if (pitchSection.MaxPitch < pitchSection.MinPitch)
                    {
                        pitchSection.MaxPitch = pitchSection.MinPitch;
                    }
                }

                // The stretch applies only with two or more sections; a single section already got
                // the whole window as its radius in AveragePitchRange. The first section, when its
                // MinPitch is above 12, reaches down to 12 if its base is at most 24 and otherwise
                // to base - 12: base 20 gives 12, base 40 gives 28. The last section is treated
                // the same way against 119.
                if (pitchSectionCollection.Count > 1)
                {
                    PitchSection firstSection = pitchSectionCollection[0];
                    if (firstSection.MinPitch > _nx1SupportedMinPitchNumber)
                    {
                        if ((firstSection.BasePitch - _nx1SupportedMinPitchNumber) <= _nx1PitchRangeOffset)
                        {
                            firstSection.MinPitch = _nx1SupportedMinPitchNumber;
                        }
                        else
                        {
                            firstSection.MinPitch = firstSection.BasePitch - _nx1PitchRangeOffset;
                        }
                    }

                    PitchSection lastSection = pitchSectionCollection[pitchSectionCollection.Count - 1];
                    if (lastSection.MaxPitch < _nx1SupportedMaxPitchNumber)
                    {
                        if ((_nx1SupportedMaxPitchNumber - lastSection.BasePitch) <= _nx1PitchRangeOffset)
                        {
                            lastSection.MaxPitch = _nx1SupportedMaxPitchNumber;
                        }
                        else
                        {
                            lastSection.MaxPitch = lastSection.BasePitch + _nx1PitchRangeOffset;
                        }
                    }
                }

                instrument.PitchSections = new ObservableCollection<PitchSection>(pitchSectionCollection);
            }
        }

        private static double Ny5PlusSampleRateConvert(int sourcePitch, int basePitch, int sampleRate)
        {
            double freq = Ny5PlusPitchFreqTable.Freq(sourcePitch);
            if (sourcePitch == _supportedMinPitchNumber)
            {
                freq += 0.003;
            }

            double baseFreq = Ny5PlusPitchFreqTable.Freq(basePitch);

            return ((freq / baseFreq) * sampleRate);
        }

        /// <summary>
        /// Tests pitch against the range that TimerSourceCalculator.SupportPitchRange reports for
        /// this base pitch, sample rate and loop length, with both ends inclusive. validRange
        /// receives that range as a Range, or null when the calculator returns null; in that case
        /// the result is false.
        /// </summary>
        public static bool Ny5PlusValidPitchRange(int pitch, int basePitch, int sampleRate, SynthesizeMode mode, Range loopRange, out Range validRange)
        {
            validRange = null;

            var isValid = false;

            int loopLength = 0;

            // The loop length counts only when the mode isn't HeadOnly and a loop range exists;
            // otherwise 0 is passed. Example: a loop from 100 to 199 gives |199 - 100| + 1 = 100,
            // and the absolute value makes a reversed 199-to-100 range give the same.
            if (mode != SynthesizeMode.HeadOnly)
            {
                if (loopRange != null)
                {
                    loopLength = (int)(Math.Abs(loopRange.End - loopRange.Start) + 1);
                }
            }

            var pitchRange = TimerSourceCalculator.SupportPitchRange(basePitch, sampleRate, loopLength);
            if (pitchRange != null)
            {
                validRange = new Range(pitchRange.MinPitch, pitchRange.MaxPitch);

                if (pitchRange.MinPitch <= pitch && pitch <= pitchRange.MaxPitch)
                {
                    isValid = true;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Overload for callers that need only the yes/no answer; the computed range is discarded.
        /// </summary>
        public static bool Ny5PlusValidPitchRange(int pitch, int basePitch, int sampleRate, SynthesizeMode mode, Range loopRange)
        {
            Range validRange;
            return Ny5PlusValidPitchRange(pitch, basePitch, sampleRate, mode, loopRange, out validRange);
        }

        /// <summary>
        /// NY5Plus version of the bulk layout. AveragePitchRange runs with the NY5Plus window for
        /// the project type. Each bound that fails Ny5PlusValidPitchRange is then stepped one pitch
        /// at a time until it passes, clamped to 24–119 for MIDI projects or 24–108 for Lite ones,
        /// and MaxPitch is raised to MinPitch if they crossed. Each section's own
        /// SourceFile.SampleRate, Mode and LoopRange feed the test, so every section needs a
        /// SourceFile. The sorted list replaces instrument.PitchSections.
        /// </summary>
        public static void Ny5PlusAutoPitchRange(Instrument instrument, double systemClock, ProjectType type = ProjectType.MIDI)
        {
            if (instrument != null && instrument.PitchSections.Count > 0)
            {
                List<PitchSection> pitchSectionCollection = instrument.PitchSections.OrderBy(i => i.BasePitch).ToList();

                AveragePitchRange(pitchSectionCollection, IcSeries.NY5Plus, type);

                foreach (PitchSection pitchSection in pitchSectionCollection)
                {
                    if (!Ny5PlusValidPitchRange(pitchSection.MaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                    {
                        var isReduceRange = true;
                        // A MaxPitch at or above the base is lowered and one below the base is
                        // raised, so in both cases the search moves toward the base pitch.
                        if (pitchSection.MaxPitch < pitchSection.BasePitch)
                        {
                            isReduceRange = false;
                        }

                        var validMaxPitch = pitchSection.MaxPitch;

                        bool onCheck = true;
                        // Example: base 60, MaxPitch 90 and a reported valid range of 30–80 step
                        // 90, 89, … down to 80, which is kept.
                        while (onCheck)
                        {
                            if (Ny5PlusValidPitchRange(validMaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                            {
                                onCheck = false;
                            }
                            else
                            {
                                if (isReduceRange)
                                {
                                    validMaxPitch--;
                                }
                                else
                                {
                                    validMaxPitch++;
                                }
                            }

                            // If the search steps outside 24–119, the value is pinned to that edge
                            // and the loop stops, so the stored bound is then 24 or 119 without a
                            // further validity check.
                            if (validMaxPitch < _supportedMinPitchNumber)
                            {
                                validMaxPitch = _supportedMinPitchNumber;
                                break;
                            }
                            else if (validMaxPitch > _supportedMaxPitchNumber)
                            {
                                validMaxPitch = _supportedMaxPitchNumber;
                                break;
                            }
                        }

                        pitchSection.MaxPitch = validMaxPitch;

                    }


                    if (!Ny5PlusValidPitchRange(pitchSection.MinPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                    {
                        var isReduceRange = true;
                        // For MinPitch the direction is mirrored: a MinPitch at or below the base
                        // is raised and one above it is lowered, again moving toward the base.
                        if (pitchSection.MinPitch > pitchSection.BasePitch)
                        {
                            isReduceRange = false;
                        }

                        var validMinPitch = pitchSection.MinPitch;

                        bool onCheck = true;
                        while (onCheck)
                        {
                            if (Ny5PlusValidPitchRange(validMinPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                            {
                                onCheck = false;
                            }
                            else
                            {
                                if (isReduceRange)
                                {
                                    validMinPitch++;
                                }
                                else
                                {
                                    validMinPitch--;
                                }
                            }

                            if (validMinPitch < _supportedMinPitchNumber)
                            {
                                validMinPitch = _supportedMinPitchNumber;
                                break;
                            }
                            else if (validMinPitch > _supportedMaxPitchNumber)
                            {
                                validMinPitch = _supportedMaxPitchNumber;
                                break;
                            }
                        }

                        pitchSection.MinPitch = validMinPitch;
                    }

                    // Project types other than MIDI and Lite skip this clamp.
                    if (type == ProjectType.MIDI)
                    {
                        if (pitchSection.MinPitch < _supportedMinPitchNumber)
                        {
                            pitchSection.MinPitch = _supportedMinPitchNumber;
                        }
                        else if (pitchSection.MinPitch > _supportedMaxPitchNumber)
                        {
                            pitchSection.MinPitch = _supportedMaxPitchNumber;
                        }

                        if (pitchSection.MaxPitch < _supportedMinPitchNumber)
                        {
                            pitchSection.MaxPitch = _supportedMinPitchNumber;
                        }
                        else if (pitchSection.MaxPitch > _supportedMaxPitchNumber)
                        {
                            pitchSection.MaxPitch = _supportedMaxPitchNumber;
                        }
                    }
                    else if (type == ProjectType.Lite)
                    {
                        if (pitchSection.MinPitch < _ny5PlusToneSupportedMinPitchNumber)
                        {
                            pitchSection.MinPitch = _ny5PlusToneSupportedMinPitchNumber;
                        }
                        else if (pitchSection.MinPitch > _ny5PlusToneSupportedMaxPitchNumber)
                        {
                            pitchSection.MinPitch = _ny5PlusToneSupportedMaxPitchNumber;
                        }

                        if (pitchSection.MaxPitch < _ny5PlusToneSupportedMinPitchNumber)
                        {
                            pitchSection.MaxPitch = _ny5PlusToneSupportedMinPitchNumber;
                        }
                        else if (pitchSection.MaxPitch > _ny5PlusToneSupportedMaxPitchNumber)
                        {
                            pitchSection.MaxPitch = _ny5PlusToneSupportedMaxPitchNumber;
                        }
                    }

                    // A crossed pair is resolved by raising MaxPitch to MinPitch, giving a
                    // one-pitch range.
                    if (pitchSection.MaxPitch < pitchSection.MinPitch)
                    {
                        pitchSection.MaxPitch = pitchSection.MinPitch;
                    }
                }

                instrument.PitchSections = new ObservableCollection<PitchSection>(pitchSectionCollection);
            }
        }

        /// <summary>
        /// NY6 version of the bulk layout. It spreads ranges over the default 24–119 window,
        /// because AveragePitchRange is called with NY7. It then moves any bound whose NY6 Ph value
        /// exceeds 4095 toward the base one pitch at a time, clamps to 24–119, and raises MaxPitch
        /// to MinPitch if they crossed. systemClock is cast to int for GetPhValue, dropping any
        /// fraction, and each call also sets the shared interpolation field to 8.
        /// </summary>
        public static void Ny6AutoPitchRange(Instrument instrument, double systemClock)
        {
            if (instrument != null && instrument.PitchSections.Count > 0)
            {
                List<PitchSection> pitchSectionCollection = instrument.PitchSections.OrderBy(i => i.BasePitch).ToList();

                AveragePitchRange(pitchSectionCollection, IcSeries.NY7);

                foreach (PitchSection pitchSection in pitchSectionCollection)
                {
                    // Same stepping rules as the NY5Plus layout: search toward the base until the
                    // Ph value is at or below the limit, pinning to 24 or 119 if the search runs
                    // off the window.
                    if (GetPhValue(pitchSection.MaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY6) > _ny6MaxPhValue)
                    {
                        var isReduceRange = true;
                        if (pitchSection.MaxPitch < pitchSection.BasePitch)
                        {
                            isReduceRange = false;
                        }

                        var validMaxPitch = pitchSection.MaxPitch;

                        bool onCheck = true;
                        while (onCheck)
                        {
                            if (GetPhValue(validMaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY6) <= _ny6MaxPhValue)
                            {
                                onCheck = false;
                            }
                            else
                            {
                                if (isReduceRange)
                                {
                                    validMaxPitch--;
                                }
                                else
                                {
                                    validMaxPitch++;
                                }
                            }

                            if (validMaxPitch < _supportedMinPitchNumber)
                            {
                                validMaxPitch = _supportedMinPitchNumber;
                                break;
                            }
                            else if (validMaxPitch > _supportedMaxPitchNumber)
                            {
                                validMaxPitch = _supportedMaxPitchNumber;
                                break;
                            }
                        }

                        pitchSection.MaxPitch = validMaxPitch;

                    }


                    // The MinPitch search is mirrored: raised while at or below the base, lowered
                    // while above it.
                    if (GetPhValue(pitchSection.MinPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY6) > _ny6MaxPhValue)
                    {
                        var isReduceRange = true;
                        if (pitchSection.MinPitch > pitchSection.BasePitch)
                        {
                            isReduceRange = false;
                        }

                        var validMinPitch = pitchSection.MinPitch;

                        bool onCheck = true;
                        while (onCheck)
                        {
                            if (GetPhValue(validMinPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY6) <= _ny6MaxPhValue)
                            {
                                onCheck = false;
                            }
                            else
                            {
                                if (isReduceRange)
                                {
                                    validMinPitch++;
                                }
                                else
                                {
                                    validMinPitch--;
                                }
                            }

                            if (validMinPitch < _supportedMinPitchNumber)
                            {
                                validMinPitch = _supportedMinPitchNumber;
                                break;
                            }
                            else if (validMinPitch > _supportedMaxPitchNumber)
                            {
                                validMinPitch = _supportedMaxPitchNumber;
                                break;
                            }
                        }

                        pitchSection.MinPitch = validMinPitch;
                    }

                    if (pitchSection.MinPitch < _supportedMinPitchNumber)
                    {
                        pitchSection.MinPitch = _supportedMinPitchNumber;
                    }
                    else if (pitchSection.MinPitch > _supportedMaxPitchNumber)
                    {
                        pitchSection.MinPitch = _supportedMaxPitchNumber;
                    }

                    if (pitchSection.MaxPitch < _supportedMinPitchNumber)
                    {
                        pitchSection.MaxPitch = _supportedMinPitchNumber;
                    }
                    else if (pitchSection.MaxPitch > _supportedMaxPitchNumber)
                    {
                        pitchSection.MaxPitch = _supportedMaxPitchNumber;
                    }

                    if (pitchSection.MaxPitch < pitchSection.MinPitch)
                    {
                        pitchSection.MaxPitch = pitchSection.MinPitch;
                    }
                }

                instrument.PitchSections = new ObservableCollection<PitchSection>(pitchSectionCollection);
            }
        }

        /// <summary>
        /// NY7 version of the bulk layout, the same shape as the NY6 one but checking NY7 Ph values
        /// (8 channels, interpolation 16) against _ny7BestPhValue, 4096, rather than the larger
        /// _ny7MaxPhValue. AveragePitchRange runs with its defaults, NY7 and MIDI, so the window is
        /// 24–119.
        /// </summary>
        public static void Ny7AutoPitchRange(Instrument instrument, double systemClock)
        {
            if (instrument != null && instrument.PitchSections.Count > 0)
            {
                List<PitchSection> pitchSectionCollection = instrument.PitchSections.OrderBy(i => i.BasePitch).ToList();

                AveragePitchRange(pitchSectionCollection);

                foreach (PitchSection pitchSection in pitchSectionCollection)
                {
                    if (GetPhValue(pitchSection.MaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY7) > _ny7BestPhValue)
                    {
                        var isReduceRange = true;
                        if (pitchSection.MaxPitch < pitchSection.BasePitch)
                        {
                            isReduceRange = false;
                        }

                        var validMaxPitch = pitchSection.MaxPitch;

                        bool onCheck = true;
                        while (onCheck)
                        {
                            if (GetPhValue(validMaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY7) <= _ny7BestPhValue)
                            {
                                onCheck = false;
                            }
                            else
                            {
                                if (isReduceRange)
                                {
                                    validMaxPitch--;
                                }
                                else
                                {
                                    validMaxPitch++;
                                }
                            }

                            if (validMaxPitch < _supportedMinPitchNumber)
                            {
                                validMaxPitch = _supportedMinPitchNumber;
                                break;
                            }
                            else if (validMaxPitch > _supportedMaxPitchNumber)
                            {
                                validMaxPitch = _supportedMaxPitchNumber;
                                break;
                            }
                        }

                        pitchSection.MaxPitch = validMaxPitch;
                    }

                    // MinPitch is checked against the same 4096 limit and searched toward the base
                    // from below or above as in the other layouts.
                    if (GetPhValue(pitchSection.MinPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY7) > _ny7BestPhValue)
                    {
                        var isReduceRange = true;
                        if (pitchSection.MinPitch > pitchSection.BasePitch)
                        {
                            isReduceRange = false;
                        }

                        var validMinPitch = pitchSection.MinPitch;

                        bool onCheck = true;
                        while (onCheck)
                        {
                            if (GetPhValue(validMinPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY7) <= _ny7BestPhValue)
                            {
                                onCheck = false;
                            }
                            else
                            {
                                if (isReduceRange)
                                {
                                    validMinPitch++;
                                }
                                else
                                {
                                    validMinPitch--;
                                }
                            }

                            if (validMinPitch < _supportedMinPitchNumber)
                            {
                                validMinPitch = _supportedMinPitchNumber;
                                break;
                            }
                            else if (validMinPitch > _supportedMaxPitchNumber)
                            {
                                validMinPitch = _supportedMaxPitchNumber;
                                break;
                            }
                        }

                        pitchSection.MinPitch = validMinPitch;
                    }

                    // Final clamp to 24–119 for both bounds, followed by the crossed-bounds fix.
                    if (pitchSection.MinPitch < _supportedMinPitchNumber)
                    {
                        pitchSection.MinPitch = _supportedMinPitchNumber;
                    }
                    else if (pitchSection.MinPitch > _supportedMaxPitchNumber)
                    {
                        pitchSection.MinPitch = _supportedMaxPitchNumber;
                    }

                    if (pitchSection.MaxPitch < _supportedMinPitchNumber)
                    {
                        pitchSection.MaxPitch = _supportedMinPitchNumber;
                    }
                    else if (pitchSection.MaxPitch > _supportedMaxPitchNumber)
                    {
                        pitchSection.MaxPitch = _supportedMaxPitchNumber;
                    }

                    if (pitchSection.MaxPitch < pitchSection.MinPitch)
                    {
                        pitchSection.MaxPitch = pitchSection.MinPitch;
                    }
                }

                instrument.PitchSections = new ObservableCollection<PitchSection>(pitchSectionCollection);
            }
        }

        /// <summary>
        /// Refits one section into the gap between its sorted neighbours, using the series window
        /// edge on any side without a neighbour, then shrinks that gap until the Ph values at both
        /// ends pass the series limit. The window is 12–119 for NX1 and 24–119 otherwise; the limit
        /// is 4095 for NY6 and 4096 for every other series. Nothing changes when the section isn't
        /// in the instrument or the gap has no more than one pitch. Otherwise the section's old
        /// bounds are replaced by the shrunk gap.
        /// </summary>
        public static void AutoValidPitchRange(Instrument instrument, PitchSection pitchSection, int systemClock, IcSeries icSeries)
        {
            int minPitchNumber = _supportedMinPitchNumber;
            int maxPitchNumber = _supportedMaxPitchNumber;
            if (icSeries == IcSeries.NX1)
            {
                minPitchNumber = _nx1SupportedMinPitchNumber;
                maxPitchNumber = _nx1SupportedMaxPitchNumber;
            }

            if (instrument != null && pitchSection != null)
            {
                if (instrument.PitchSections.Contains(pitchSection))
                {
                    List<PitchSection> pitchSectionCollection = instrument.PitchSections.OrderBy(i => i.BasePitch).ToList();

                    int currentPitchSectionIndex = pitchSectionCollection.IndexOf(pitchSection);

                    int minPitch = minPitchNumber;
                    int maxPitch = maxPitchNumber;

                    // Each side is bounded by the neighbour on that side when there is one; the
                    // neighbour's value is used as is, without clamping to the window.
                    if ((currentPitchSectionIndex + 1) < instrument.PitchSections.Count)
                    {
                        maxPitch = pitchSectionCollection[currentPitchSectionIndex + 1].MinPitch - 1;
                    }

                    if ((currentPitchSectionIndex - 1) >= 0)
                    {
                        minPitch = pitchSectionCollection[currentPitchSectionIndex - 1].MaxPitch + 1;
                    }

                    if (minPitch < maxPitch)
                    {
                        int maxPhValue = _ny7BestPhValue;

                        if (icSeries == IcSeries.NX1)
                        {
                            maxPhValue = _ny7BestPhValue;
                        }
                        else if (icSeries == IcSeries.NY6)
                        {
                            maxPhValue = _ny6MaxPhValue;
                        }
                        else if (icSeries == IcSeries.NY7)
                        {
                            maxPhValue = _ny7BestPhValue;
                        }

                        // Only a top end above the base is checked. It is lowered while its Ph
                        // value exceeds the limit, but not below the higher of the base pitch and
                        // minPitch; because the break follows the step, it can stop at that floor
                        // without that pitch being checked.
                        if (maxPitch > pitchSection.BasePitch)
                        {
                            if (GetPhValue(maxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, systemClock, icSeries) > maxPhValue)
                            {
                                int lowerLimitPitch = pitchSection.BasePitch;
                                if (minPitch > pitchSection.BasePitch)
                                {
                                    lowerLimitPitch = minPitch;
                                }

                                bool onCheck = false;
                                while (!onCheck)
                                {
                                    if (GetPhValue(maxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, systemClock, icSeries) > maxPhValue)
                                    {
                                        maxPitch--;
                                    }
                                    else
                                    {
                                        onCheck = true;
                                    }

                                    if (maxPitch <= lowerLimitPitch)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // Mirror for the bottom end: only a minPitch below the base is checked,
                        // and it is raised while over the limit but not above the lower of the
                        // base pitch and the possibly shrunk maxPitch.
                        if (minPitch < pitchSection.BasePitch)
                        {
                            if (GetPhValue(minPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, systemClock, icSeries) > maxPhValue)
                            {
                                int upperLimitPitch = pitchSection.BasePitch;
                                if (maxPitch < pitchSection.BasePitch)
                                {
                                    upperLimitPitch = maxPitch;
                                }

                                bool onCheck = false;
                                while (!onCheck)
                                {
                                    if (GetPhValue(minPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, systemClock, icSeries) > maxPhValue)
                                    {
                                        minPitch++;
                                    }
                                    else
                                    {
                                        onCheck = true;
                                    }

                                    if (minPitch >= upperLimitPitch)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // Both bounds are written in this branch even when neither needed
                        // shrinking, so the section ends up filling its gap.
                        pitchSection.MinPitch = minPitch;
                        pitchSection.MaxPitch = maxPitch;
                    }
                }
            }
        }

        /// <summary>
        /// NY5Plus counterpart of AutoValidPitchRange. It bounds the section by its sorted
        /// neighbours, clamps those bounds to 24–119, walks each end toward the base until
        /// Ny5PlusValidPitchRange accepts it, and writes the result. It doesn't check that the
        /// instrument contains the section: IndexOf then returns -1, so the first sorted section's
        /// MinPitch - 1 becomes the upper bound and no lower neighbour is used. Nothing changes
        /// when the clamped bounds leave no room.
        /// </summary>
        public static void Ny5PlusAutoValidPitchRange(Instrument instrument, PitchSection pitchSection)
        {
            if (instrument == null || pitchSection == null)
            {
                return;
            }

            List<PitchSection> pitchSectionCollection = instrument.PitchSections.OrderBy(i => i.BasePitch).ToList();

            int currentPitchSectionIndex = pitchSectionCollection.IndexOf(pitchSection);

            int minPitch = _supportedMinPitchNumber;
            int maxPitch = _supportedMaxPitchNumber;

            if ((currentPitchSectionIndex + 1) < pitchSectionCollection.Count)
            {
                maxPitch = pitchSectionCollection[currentPitchSectionIndex + 1].MinPitch - 1;
            }

            if ((currentPitchSectionIndex - 1) >= 0)
            {
                minPitch = pitchSectionCollection[currentPitchSectionIndex - 1].MaxPitch + 1;
            }

            // Clamping the neighbour-derived bounds here keeps a neighbour outside 24–119 from
            // pulling the section out of the default window; the Lite window is not applied in
            // this method.
            if (minPitch < _supportedMinPitchNumber)
            {
                minPitch = _supportedMinPitchNumber;
            }
            else if (minPitch > _supportedMaxPitchNumber)
            {
                minPitch = _supportedMaxPitchNumber;
            }

            if (maxPitch < _supportedMinPitchNumber)
            {
                maxPitch = _supportedMinPitchNumber;
            }
            else if (maxPitch > _supportedMaxPitchNumber)
            {
                maxPitch = _supportedMaxPitchNumber;
            }

            if (minPitch < maxPitch)
            {
                // Same search as in Ny5PlusAutoPitchRange: a top end at or above the base is
                // lowered and one below it raised, until the pitch is valid or the search pins to
                // 24 or 119. A bound that is already valid is stored unchanged, widening the
                // section to the gap.
                if (!Ny5PlusValidPitchRange(maxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                {
                    var isReduce = true;
                    if (maxPitch < pitchSection.BasePitch)
                    {
                        isReduce = false;
                    }

                    var validPitch = maxPitch;

                    bool onCheck = true;
                    while (onCheck)
                    {
                        if (Ny5PlusValidPitchRange(validPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                        {
                            onCheck = false;
                        }
                        else
                        {
                            if (isReduce)
                            {
                                validPitch--;
                            }
                            else
                            {
                                validPitch++;
                            }
                        }

                        if (validPitch < _supportedMinPitchNumber)
                        {
                            validPitch = _supportedMinPitchNumber;
                            break;
                        }
                        else if (validPitch > _supportedMaxPitchNumber)
                        {
                            validPitch = _supportedMaxPitchNumber;
                            break;
                        }
                    }

                    pitchSection.MaxPitch = validPitch;
                }
                else
                {
                    pitchSection.MaxPitch = maxPitch;
                }

                // Mirror for the bottom end: a minPitch at or below the base is raised and one
                // above it lowered until valid or pinned.
                if (!Ny5PlusValidPitchRange(minPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                {
                    var isReduce = true;
                    if (minPitch > pitchSection.BasePitch)
                    {
                        isReduce = false;
                    }

                    var validPitch = minPitch;

                    bool onCheck = true;
                    while (onCheck)
                    {
                        if (Ny5PlusValidPitchRange(validPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                        {
                            onCheck = false;
                        }
                        else
                        {
                            if (isReduce)
                            {
                                validPitch++;
                            }
                            else
                            {
                                validPitch--;
                            }
                        }

                        if (validPitch < _supportedMinPitchNumber)
                        {
                            validPitch = _supportedMinPitchNumber;
                            break;
                        }
                        else if (validPitch > _supportedMaxPitchNumber)
                        {
                            validPitch = _supportedMaxPitchNumber;
                            break;
                        }
                    }

                    pitchSection.MinPitch = validPitch;
                }
                else
                {
                    pitchSection.MinPitch = minPitch;
                }

                // Final clamp to 24–119 and crossed-bounds fix, as in the bulk layouts.
                if (pitchSection.MinPitch < _supportedMinPitchNumber)
                {
                    pitchSection.MinPitch = _supportedMinPitchNumber;
                }
                else if (pitchSection.MinPitch > _supportedMaxPitchNumber)
                {
                    pitchSection.MinPitch = _supportedMaxPitchNumber;
                }

                if (pitchSection.MaxPitch < _supportedMinPitchNumber)
                {
                    pitchSection.MaxPitch = _supportedMinPitchNumber;
                }
                else if (pitchSection.MaxPitch > _supportedMaxPitchNumber)
                {
                    pitchSection.MaxPitch = _supportedMaxPitchNumber;
                }

                if (pitchSection.MaxPitch < pitchSection.MinPitch)
                {
                    pitchSection.MaxPitch = pitchSection.MinPitch;
                }
            }
        }

        /// <summary>
        /// Orders by BasePitch ascending, returning -1, 0 or 1. Equal base pitches compare as 0,
        /// and List&lt;T&gt;.Sort is not stable, so wav files sharing a base pitch can end up in
        /// any order.
        /// </summary>
        private static int CompareWavFileBasePitch(WavFile wavFile1, WavFile wavFile2)
        {
            int result = 0;

            if (wavFile1.BasePitch != wavFile2.BasePitch)
            {
                if (wavFile1.BasePitch < wavFile2.BasePitch)
                {
                    result = -1;
                }
                else
                {
                    result = 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Sorts the caller's list in place; a null or empty list is left alone.
        /// </summary>
        public static void SortWavFileByBasePitch(List<WavFile> wavFiles)
        {
            if (wavFiles != null && wavFiles.Count > 0)
            {
                wavFiles.Sort(CompareWavFileBasePitch);
            }
        }

        /// <summary>
        /// Same three-way BasePitch comparison for sections; ties are again left to the unstable
        /// List&lt;T&gt;.Sort.
        /// </summary>
        private static int ComparePitchSectionBasePitch(PitchSection pitchSection1, PitchSection pitchSection2)
        {
            int result = 0;

            if (pitchSection1.BasePitch != pitchSection2.BasePitch)
            {
                if (pitchSection1.BasePitch < pitchSection2.BasePitch)
                {
                    result = -1;
                }
                else
                {
                    result = 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Needs at least two sections; null, empty and single-item lists are returned untouched.
        /// </summary>
        public static void SortPitchSectionByBasePitch(List<PitchSection> pitchSections)
        {
            if (pitchSections != null && pitchSections.Count > 1)
            {
                pitchSections.Sort(ComparePitchSectionBasePitch);
            }
        }

        /// <summary>
        /// Sorts a copy and then clears and refills the instrument's existing PitchSections, so the
        /// collection object itself is kept, unlike the auto-range methods, which assign a new
        /// collection. Anything reading that collection between Clear and the last Add sees it
        /// partly filled.
        /// </summary>
        public static void SortPitchSectionByBasePitch(Instrument instrument)
        {
            if (instrument != null && instrument.PitchSections.Count > 0)
            {
                List<PitchSection> pitchSectionCollection = new List<PitchSection>();
                pitchSectionCollection.AddRange(instrument.PitchSections);

                pitchSectionCollection.Sort(ComparePitchSectionBasePitch);

                instrument.PitchSections.Clear();

                foreach (var pitchSection in pitchSectionCollection)
                {
                    instrument.PitchSections.Add(pitchSection);
                }
            }
        }


        /// <summary>
        /// Read-only views of the pitch window fields; they return the same values the clamping
        /// code uses.
        /// </summary>
        public static int SupportedMaxPitchNumber
        {
            get
            {
                return _supportedMaxPitchNumber;
            }
        }

        public static int SupportedMinPitchNumber
        {
            get
            {
                return _supportedMinPitchNumber;
            }
        }

        public static int Nx1SupportedMinPitchNumber
        {
            get
            {
                return _nx1SupportedMinPitchNumber;
            }
        }

        public static int Nx1SupportedMaxPitchNumber
        {
            get
            {
                return _nx1SupportedMaxPitchNumber;
            }
        }


        public static int Ny5PlusToneSupportedMaxPitchNumber
        {
            get
            {
                return _ny5PlusToneSupportedMaxPitchNumber;
            }
        }

        public static int Ny5PlusToneSupportedMinPitchNumber
        {
            get
            {
                return _ny5PlusToneSupportedMinPitchNumber;
            }
        }

        /// <summary>
        /// The NY7 "safe" value is _ny7BestPhValue, 4096, the limit the NY7 and NX1 checks use;
        /// Ny7SupportedMaxPhValue below returns the larger 16383, which no check in this class
        /// compares against.
        /// </summary>
        public static int Ny7SafeMaxPhValue
        {
            get
            {
                return _ny7BestPhValue;
            }
        }

        public static int Ny7SupportedMaxPhValue
        {
            get
            {
                return _ny7MaxPhValue;
            }
        }

        public static int Ny6SupportedMaxPhValue
        {
            get
            {
                return _ny6MaxPhValue;
            }
        }

        public static int Nx1SupportedMaxPhValue
        {
            get
            {
                return _nx1MaxPhValue;
            }
        }

        public static int Ny5PlusSupportedMaxPhValue
        {
            get
            {
                return _ny5PlusMaxPhValue;
            }
        }

        /// <summary>
        /// Maps a frequency to the nearest pitch in 24–119: values at or below pitch 24's frequency
        /// give 24, values at or above pitch 119's give 119, and others pick the closer of the two
        /// surrounding pitches. The 96-entry frequency list is rebuilt on each call from the
        /// PitchFreqTable visible in this namespace. The search takes the first entry not below
        /// freq, which brackets freq correctly only if the list rises with pitch.
        /// </summary>
        public static int GetSupportedBasePitch(double freq)
        {
            int result = _supportedMinPitchNumber;


            List<double> freqList = new List<double>();
            for (int index = _supportedMinPitchNumber; index <= _supportedMaxPitchNumber; index++)
            {
                freqList.Add(PitchFreqTable.Freq(index));
            }

            if (freq <= freqList[0])
            {
                result = _supportedMinPitchNumber;
            }
            else if (freq >= freqList[(freqList.Count - 1)])
            {
                result = _supportedMaxPitchNumber;
            }
            else
            {
                // The first entry at or above freq has index at least 1 here, because freq is
                // strictly above the first entry, so freqList[currentIndex - 1] exists.
                foreach (double item in freqList)
                {
                    if (item >= freq)
                    {
                        int currentIndex = freqList.IndexOf(item);

                        if (item == freq)
                        {
                            result = currentIndex + _supportedMinPitchNumber;
                            break;
                        }
                        else
                        {
                            double lastValue = freqList[currentIndex - 1];

                            // A frequency exactly halfway between two pitches goes to the lower
                            // one, since the comparison uses <=. Example: with neighbouring
                            // entries 100 and 110, a frequency of 105 gives the lower pitch and
                            // 106 gives the upper.
                            if ((freq - lastValue) <= (item - freq))
                            {
                                result = currentIndex - 1 + _supportedMinPitchNumber;
                            }
                            else
                            {
                                result = currentIndex + _supportedMinPitchNumber;
                            }
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Base pitches for NY5Plus tone patches: a count of exactly 2 gives seven bases from 24 to
        /// 96 in steps of 12, and any other count gives the four bases 36, 60, 84 and 96 that the
        /// min and max tables below cover. The count is a double compared with ==.
        /// </summary>
        public static List<int> GetNy5PlusToneBasePitch(double toneSubpatchCount)
        {
            List<int> result = null;
            if (toneSubpatchCount == 2)
            {
                result = new List<int>() { _supportedMinPitchNumber, 36, 48, 60, 72, 84, 96 };
            }
            else
            {
                result = new List<int>() { 36, 60, 84, 96 };
            }

            return result;
        }

        /// <summary>
        /// For a count of exactly 4, the bases 36, 60, 84 and 96 start at 24, 60, 84 and 96; any
        /// other count or base returns 24.
        /// </summary>
        public static int GetNy5PlusToneMinPitchByBasePitch(double toneSubpatchCount, double basePitch)
        {
            int result = _supportedMinPitchNumber;
            if (toneSubpatchCount == 4)
            {
                if (basePitch == 36)
                {
                    result = _supportedMinPitchNumber;
                }
                else if (basePitch == 60)
                {
                    result = 60;
                }
                else if (basePitch == 84)
                {
                    result = 84;
                }
                else if (basePitch == 96)
                {
                    result = 96;
                }
            }
            return result;
        }

        /// <summary>
        /// Paired with the min table, the four-subpatch bases cover 24–59, 60–83, 84–95 and 96–108,
        /// which together fill the Lite window 24–108 without gaps. Any other count or base returns
        /// 24, the same default as the min table.
        /// </summary>
        public static int GetNy5PlusToneMaxPitchByBasePitch(double toneSubpatchCount, double basePitch)
        {
            int result = _supportedMinPitchNumber;
            if (toneSubpatchCount == 4)
            {
                if (basePitch == 36)
                {
                    result = 59;
                }
                else if (basePitch == 60)
                {
                    result = 83;
                }
                else if (basePitch == 84)
                {
                    result = 95;
                }
                else if (basePitch == 96)
                {
                    result = 108;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a new list on each call, so callers can change it without affecting later calls.
        /// </summary>
        public static List<int> GetNy5PlusTone4SubpatchSampleRates()
        {
            List<int> result = new List<int> { 15625, 31250 };
            return result;
        }

        /// <summary>
        /// NY7 Ph value with 8 channels and interpolation 16 through CalculatePhValue. It uses the
        /// same formula as GetPhValue for NY7, but it doesn't touch the shared interpolation field,
        /// and it reads frequencies from the PitchFreqTable visible in this namespace rather than
        /// Q_Midi.Converters.PitchFreqTable.
        /// </summary>
        public static int GetNy7PhValue(int targetPitch, int basePitch, int sampleRate, int systemClock)
        {
            return CalculatePhValue(targetPitch, basePitch, sampleRate, 8, systemClock, true);
        }

        /// <summary>
        /// NY6 Ph value with 6 channels and interpolation 8, matching GetPhValue's NY6 settings
        /// without writing the shared field.
        /// </summary>
        public static int GetNy6PhValue(int targetPitch, int basePitch, int sampleRate, int systemClock)
        {
            return CalculatePhValue(targetPitch, basePitch, sampleRate, 6, systemClock, false);
        }

        /// <summary>
        /// Shared formula for the NY7 and NY6 wrappers: round(sampleRate × 4096 ÷ (systemClock ÷
        /// channelCount ÷ interpolation) × freq ÷ baseFreq). sampleRate × 4096 is multiplied as int
        /// before the division promotes it to double, so a sampleRate above 524,287 overflows.
        /// Example for NY6 with sampleRate 16000 and systemClock 24,000,000 at the base pitch:
        /// 24,000,000 ÷ 6 ÷ 8 = 500,000, and 65,536,000 ÷ 500,000 = 131.072, which gives 131.
        /// </summary>
        private static int CalculatePhValue(int pitch, int basePitch, int sampleRate, int channelCount, int systemClock, bool interpolation)
        {
            double freq = PitchFreqTable.Freq(pitch);
            if (pitch == _supportedMinPitchNumber)
            {
                freq += 0.003;
            }

            double baseFreq = PitchFreqTable.Freq(basePitch);

            int interpolationValue = interpolation ? 16 : 8;
            return (int)(sampleRate * 4096 / ((double)systemClock / (double)channelCount / interpolationValue) * (freq / baseFreq) + 0.5);
        }

        private static int CalculatePhValueRange(int basePitch, int systemClock, int sampleRate, int defaultChannel)
        {
            double baseFreq = PitchFreqTable.Freq(basePitch);

            int result = 0;

            for (int pitchIndex = _supportedMinPitchNumber; pitchIndex <= _supportedMaxPitchNumber; pitchIndex++)
            {
                double freq = PitchFreqTable.Freq(pitchIndex);
                if (pitchIndex == _supportedMinPitchNumber)
                {
                    freq += 0.003;
                }

                int phValue = (int)(sampleRate * 4096 / ((double)systemClock / (double)defaultChannel / 16) * (freq / baseFreq) + 0.5);
                if (phValue > _ny7BestPhValue)
                {
                    break;
                }

                result = pitchIndex;
            }

            for (int pitchIndex = _supportedMaxPitchNumber; pitchIndex >= _supportedMinPitchNumber; pitchIndex--)
            {
                double freq = PitchFreqTable.Freq(pitchIndex);
                if (pitchIndex == _supportedMinPitchNumber)
                {
                    freq += 0.003;
                }

                int phValue = (int)(sampleRate * 4096 / (systemClock / 8d / 8d) * (freq / baseFreq) + 0.5);
                if (phValue < 0)
                {
                    break;
                }
            }

            if (result == 0)
            {
                result = basePitch;
            }

            return result;
        }

        /// <summary>
        /// Changes the pitch of 16-bit samples by the ratio newSampleRate ÷ sampleRate, using
        /// PitchShifter on a float copy scaled to about ±1, and returns a new list of ints clamped
        /// to the Int16 range and as long as the input. Ratios outside 0.5 to 2 are split into
        /// repeated passes at 0.5 or 2, followed by one pass with the remaining ratio.
        /// </summary>
        public static List<int> ShiftPitch(List<int> samples, int sampleRate, int newSampleRate)
        {
            List<int> result = null;

            float rate = (float)newSampleRate / (float)sampleRate;

            float[] waveData = new float[samples.Count];

            for (int sampleIndex = 0; sampleIndex < waveData.Length; sampleIndex++)
            {
                // Dividing by Int16.MaxValue maps 32767 to 1.0; the result is read back from this
                // same array afterwards, so PitchShift's output has to land in it.
                waveData[sampleIndex] = (float)samples[sampleIndex] / (float)Int16.MaxValue;
            }

            // Downward trace: 32000 to 8000 is a ratio of 0.25. rate1 starts at 16000; the loop
            // shifts by 0.5, halves rate1 to 8000, and the new ratio 8000 ÷ 8000 = 1 ends the
            // loop. rate1 is then doubled back to 16000, and the final pass uses 8000 ÷ 16000 =
            // 0.5, giving 0.5 × 0.5 = 0.25 overall.
            if (rate < 0.5)
            {
                int rate1 = (int)(sampleRate * 0.5);

                while (rate < 0.5)
                {
                    rate = 0.5f;
                    PitchShifter.PitchShift(rate, (long)waveData.Length, _fftFrameSize, _overlapSamples, sampleRate, waveData);

                    rate1 = (int)(rate1 * 0.5);
                    rate = (float)newSampleRate / (float)rate1;
                }

                rate1 = (int)(rate1 / 0.5);

                rate = (float)newSampleRate / (float)rate1;
                PitchShifter.PitchShift(rate, (long)waveData.Length, _fftFrameSize, _overlapSamples, sampleRate, waveData);
            }
            else if (rate > 2)
            {
                int rate1 = sampleRate * 2;

                while (rate > 2)
                {
                    rate = 2f;
                    PitchShifter.PitchShift(rate, (long)waveData.Length, _fftFrameSize, _overlapSamples, sampleRate, waveData);

                    rate1 = (int)(rate1 * 2);
                    rate = (float)newSampleRate / (float)rate1;
                }

                rate1 = (int)(rate1 / 2);

                rate = (float)newSampleRate / (float)rate1;
                PitchShifter.PitchShift(rate, (long)waveData.Length, _fftFrameSize, _overlapSamples, sampleRate, waveData);
            }
            else
            {
                // Within 0.5 to 2 a single pass at the full ratio is made; samples.Count equals
                // waveData.Length here.
                PitchShifter.PitchShift(rate, (long)samples.Count, _fftFrameSize, _overlapSamples, sampleRate, waveData);
            }

            result = new List<int>();
            foreach (float sample in waveData)
            {
                // Scaling back by Int16.MaxValue and casting truncates toward zero, so 0.50001 ×
                // 32767 becomes 16383; the clamp keeps results within −32768 to 32767 when a
                // shifted value lies beyond ±1.
                int newSample = (int)(sample * Int16.MaxValue);

                if (newSample > Int16.MaxValue)
                {
                    newSample = Int16.MaxValue;
                }
                else if (newSample < Int16.MinValue)
                {
                    newSample = Int16.MinValue;
                }

                result.Add(newSample);
            }

            return result;
        }
    }
}
