// Stand-in for the maker's Nyquest.MIDIConverter.Utils library: shifts a sound's pitch without changing its length.
using NAudio.Dsp;

namespace Nyquest.MIDIConverter.Utils
{
    public static class PitchShifter
    {
        /// <summary>
        /// Shifts the pitch of the first sampleCount samples of data in place by the factor pitchShift
        /// (2 is an octave up), with NAudio's phase-vocoder pitch shifter.
        /// </summary>
        public static void PitchShift(float pitchShift, long sampleCount, int frameSize, int oversampling, float sampleRate, float[] data)
        {
            new SmbPitchShifter().PitchShift(pitchShift, sampleCount, frameSize, oversampling, sampleRate, data);
        }
    }
}
