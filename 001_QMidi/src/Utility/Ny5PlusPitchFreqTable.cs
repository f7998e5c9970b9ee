/*
 * Converts a pitch number to an equal-tempered frequency in hertz, rounded to one decimal and
 * anchored at pitch 69 = 440 Hz.
 */
namespace Q_Midi.Utility
{
    public static class Ny5PlusPitchFreqTable
    {
        private const int MiddlePitch = 69;
        private const double MiddlePitchFreq = 440.0;

        internal static double Freq(int pitch)
        {
            // Pitches in pitch 69's class (remainder 9) are whole octaves of 440, e.g. 81 gives
            // 880.
            if (PitchOnScale(pitch) == PitchOnScale(MiddlePitch))
            {
                int diffNoteToA = (pitch - MiddlePitch) / NoteCountPerScale;

                return System.Math.Round(MiddlePitchFreq * System.Math.Pow(2, diffNoteToA), 1);
            }
            int diffPitch = PitchOnScale(pitch) - PitchOnScale(MiddlePitch);
            // Other pitches recurse to class 9 in the same octave and then scale by semitones,
            // e.g. 60: 440 × 2^(-9/12) = 261.6.
            return System.Math.Round(Freq(pitch - diffPitch) * System.Math.Pow(CommonRatio, diffPitch), 1);
        }

        private static double CommonRatio => System.Math.Pow(2, 1.0 / NoteCountPerScale);

        private static int PitchOnScale(int pitch) => pitch % NoteCountPerScale;

        internal static int NoteCountPerScale => 12;
    }
}
