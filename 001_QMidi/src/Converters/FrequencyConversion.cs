/*
 * Converts note numbers to frequencies. FrequencyTable holds a fixed frequency per note index and
 * rescales a sample rate by the ratio of a target note's entry to a base note's entry; one
 * overload also writes the new rate into a byte buffer. PitchFreqTable instead computes a
 * frequency from note 69 at 440 Hz in equal-tempered steps.
 */
using System;


namespace Q_Midi.Converters
{
    public static class FrequencyTable
    {
        /// <summary>
        /// The table has 132 entries, indices 0–131, twelve per octave; the first twelve are zero.
        /// </summary>
        public static readonly float[] PitchFrequces = new float[]{0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 
                                                                   16.3f, 17.3f, 18.3f, 19.4f, 20.6f, 21.8f, 23.1f, 24.5f, 25.9f, 27.5f, 29.1f, 30.8f,
                                                    32.7f, 34.6f, 36.7f, 38.9f, 41.2f, 43.7f, 46.2f, 49.0f, 51.9f, 55.0f, 58.3f, 61.7f, 
                                                    65.4f, 69.3f, 73.4f, 77.8f, 82.4f, 87.3f, 92.5f, 98.0f, 103.8f, 110.0f, 116.5f, 123.5f, 
                                                    130.8f, 138.6f, 146.8f, 155.6f, 164.8f, 174.6f, 185.0f, 196.0f, 207.7f, 220.0f, 233.1f, 246.9f, 
                                                    261.6f, 277.2f, 293.7f, 311.1f, 329.6f, 349.2f, 370.0f, 392.0f, 415.3f, 440.0f, 466.2f, 493.9f, 
                                                    523.3f, 554.4f, 587.3f, 622.3f, 659.3f, 698.5f, 740.0f, 784.0f, 830.6f, 880.0f, 932.3f, 987.8f, 
                                                    1046.5f, 1108.7f, 1174.7f, 1244.5f, 1318.5f, 1396.9f, 1480.0f, 1568.0f, 1661.2f, 1760.0f, 1864.7f, 1975.5f, 
                                                    2093.0f, 2217.5f, 2349.3f, 2489.0f, 2637.0f, 2793.8f, 2960.0f, 3136.0f, 3322.4f, 3520.0f, 3729.3f, 3951.1f, 
                                                    4186.0f, 4434.9f, 4698.6f, 4978.0f, 5274.0f, 5587.7f, 5919.9f, 6271.9f, 6644.9f, 7040.0f, 7458.6f, 7902.1f, 
                                                    8372.0f, 8869.8f, 9397.2f, 9956.0f, 10548.0f, 11175.4f, 11839.8f, 12543.8f, 13289.8f, 14080.0f, 14917.2f, 15804.2f};


        public static int SampleRateConvert(int sampleRate, int keyNumber, int basePitchNumber, ref byte[] wavBuf)
        {
            if (keyNumber >= 24 && keyNumber <= 119)
            {
                // Example: rate 22050 with key 81 and base 69 reads 880.0 and 440.0 and gives
                // 44100. The base must index a nonzero entry.
                int newSampleRateNumber = (int)(sampleRate * ((float)PitchFrequces[keyNumber] / (float)PitchFrequces[basePitchNumber]));
                // The new rate goes into bytes 24–27 of wavBuf, least significant byte first, so
                // the buffer needs at least 28 bytes.
                wavBuf[24] = (byte)(newSampleRateNumber & 0xFF);
                wavBuf[25] = (byte)((newSampleRateNumber & 0xFF00) >> 8);
                wavBuf[26] = (byte)((newSampleRateNumber & 0xFF0000) >> 16);
                wavBuf[27] = (byte)((newSampleRateNumber & 0xFF000000) >> 24);
                return newSampleRateNumber;
            }
            else
            {
                // Keys outside 24–119 return 0 and leave the buffer unchanged.
                return 0;
            }
            
        }


        public static int SampleRateConvert(int sampleRate, int keyNumber, int basePitchNumber)
        {
            
            // This overload accepts every nonzero entry, 12–131.
            if (keyNumber >= 12 && keyNumber <= 131)
            {
                return (int)(sampleRate * ((float)PitchFrequces[keyNumber] / (float)PitchFrequces[basePitchNumber]));
            }
            else
            {
                return 0;
            }

        }

    }



    public static class PitchFreqTable
    {     

        static readonly int middlePitch = 69;
        static readonly double middlePitchFreq = 440.0;


        public static double Freq(int pitch)
        {
            // Notes sharing note 69's pitch class are whole octaves away from it: 81 gives 440 × 2
            // = 880.0.
            if (PitchOnScale(pitch) == PitchOnScale(middlePitch))
            {
                int octCount = (pitch - middlePitch) / NoteCountPerScale;
                return Math.Round(middlePitchFreq * Math.Pow(2, octCount), 1);
            }
            else
            {
                // Otherwise the call recurses on the note of that class in the same 12-note block
                // and scales the result by the semitone ratio. For example, 60 has a difference of
                // −9 and gives 440 × 2^(−9/12) ≈ 261.6. The inner value is already rounded to one
                // decimal before this scaling.
                int diffPitchOnScale = PitchOnScale(pitch) - PitchOnScale(middlePitch);
                return Math.Round(Freq(pitch - diffPitchOnScale) * Math.Pow(CommonRatio, diffPitchOnScale), 1);
            }
        }

        static double CommonRatio
        {
            get
            {
                return Math.Pow(2.0, 1.0 / (double)NoteCountPerScale);
            }
        }

        static int PitchOnScale(int pitch)
        {
            return pitch % NoteCountPerScale;
        }

        public static int NoteCountPerScale
        {
            get
            {
                return 12;
            }
        }



    }
}
