// Stand-in for the maker's Nyquest.MIDIConverter.Utils library: shifts a sound's pitch without changing its length.
using System;

namespace Nyquest.MIDIConverter.Utils
{
    public static class PitchShifter
    {
        /// <summary>
        /// Shifts the pitch of the first sampleCount samples of data in place by the factor pitchShift
        /// (2 is an octave up). The sound is cut into overlapping windowed frames of frameSize samples
        /// (a power of two), frameSize / oversampling apart; each frame's partials are moved to their
        /// shifted frequencies with phases that follow on from frame to frame, and the frames are added back.
        /// </summary>
        public static void PitchShift(float pitchShift, long sampleCount, int frameSize, int oversampling, float sampleRate, float[] data)
        {
            int count = (int)Math.Min(sampleCount, data.Length);
            int hop = Math.Max(1, frameSize / Math.Max(1, oversampling));
            int bins = frameSize / 2;
            double[] window = new double[frameSize];
            for (int i = 0; i < frameSize; i++)
            {
                window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / frameSize);
            }

            double[] output = new double[count + frameSize];
            double[] weight = new double[count + frameSize];
            double[] lastPhase = new double[bins + 1];
            double[] sumPhase = new double[bins + 1];
            double[] re = new double[frameSize];
            double[] im = new double[frameSize];
            double[] magnitude = new double[bins + 1];
            double[] frequency = new double[bins + 1];
            double[] shiftedMagnitude = new double[bins + 1];
            double[] shiftedFrequency = new double[bins + 1];
            double expected = 2 * Math.PI * hop / frameSize;

            for (int start = -frameSize + hop; start < count; start += hop)
            {
                for (int i = 0; i < frameSize; i++)
                {
                    int index = start + i;
                    re[i] = index >= 0 && index < count ? data[index] * window[i] : 0;
                    im[i] = 0;
                }
                Fft(re, im, false);

                for (int k = 0; k <= bins; k++)
                {
                    double phase = Math.Atan2(im[k], re[k]);
                    magnitude[k] = 2 * Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
                    double delta = phase - lastPhase[k] - k * expected;
                    lastPhase[k] = phase;
                    delta -= 2 * Math.PI * Math.Round(delta / (2 * Math.PI));
                    frequency[k] = k + delta / expected;
                }

                Array.Clear(shiftedMagnitude, 0, shiftedMagnitude.Length);
                Array.Clear(shiftedFrequency, 0, shiftedFrequency.Length);
                for (int k = 0; k <= bins; k++)
                {
                    int target = (int)Math.Round(k * pitchShift);
                    if (target <= bins)
                    {
                        shiftedMagnitude[target] += magnitude[k];
                        shiftedFrequency[target] = frequency[k] * pitchShift;
                    }
                }

                for (int k = 0; k <= bins; k++)
                {
                    sumPhase[k] += shiftedFrequency[k] * expected;
                    re[k] = shiftedMagnitude[k] * Math.Cos(sumPhase[k]);
                    im[k] = shiftedMagnitude[k] * Math.Sin(sumPhase[k]);
                }
                for (int k = bins + 1; k < frameSize; k++)
                {
                    re[k] = re[frameSize - k];
                    im[k] = -im[frameSize - k];
                }
                Fft(re, im, true);

                for (int i = 0; i < frameSize; i++)
                {
                    int index = start + i;
                    if (index >= 0 && index < count)
                    {
                        output[index] += re[i] * window[i];
                        weight[index] += window[i];
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                data[i] = weight[i] > 1e-9 ? (float)(output[i] / weight[i]) : 0f;
            }
        }

        /// <summary>
        /// An in-place radix-2 fast Fourier transform; the inverse is scaled by 1 / n.
        /// </summary>
        private static void Fft(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = 2 * Math.PI / length * (inverse ? 1 : -1);
                double wr = Math.Cos(angle), wi = Math.Sin(angle);
                for (int i = 0; i < n; i += length)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < length / 2; k++)
                    {
                        int a = i + k, b = i + k + length / 2;
                        double xr = re[b] * cr - im[b] * ci;
                        double xi = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                        double nr = cr * wr - ci * wi;
                        ci = cr * wi + ci * wr;
                        cr = nr;
                    }
                }
            }
            if (inverse)
            {
                for (int i = 0; i < n; i++)
                {
                    re[i] /= n;
                    im[i] /= n;
                }
            }
        }
    }
}
