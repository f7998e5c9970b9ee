// Stand-in for the maker's Nyquest.MIDIConverter.Utils library: the pitches an NY5+ timer source can play a sample at.
using System;
using Nyquest.Audio.Midi;

namespace Nyquest.MIDIConverter.Utils
{
    public static class TimerSourceCalculator
    {
        /// <summary>
        /// The lowest and highest playback rates of an NY5+ timer source, in hertz.
        /// </summary>
        private const double MinimumRate = 4000;
        private const double MaximumRate = 62500;

        /// <summary>
        /// The notes (0 to 127) at which a sample recorded at basePitch and sampleRate plays at a rate
        /// the timer source reaches (a note is played by changing the rate by 2^(semitones / 12));
        /// null when no note is playable.
        /// </summary>
        public static PatchPitchRange SupportPitchRange(int basePitch, int sampleRate, int loopLength)
        {
            int minPitch = -1;
            int maxPitch = -1;
            for (int pitch = 0; pitch <= 127; pitch++)
            {
                double rate = sampleRate * Math.Pow(2, (pitch - basePitch) / 12.0);
                if (rate >= MinimumRate && rate <= MaximumRate)
                {
                    if (minPitch < 0)
                    {
                        minPitch = pitch;
                    }
                    maxPitch = pitch;
                }
            }
            return minPitch < 0 ? null : new PatchPitchRange(minPitch, maxPitch);
        }
    }
}
