// Stand-in for the maker's Nyquest.Audio.Midi library: the rendered notes of a simulation and the mixer that merges them.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// A rendered note: its start and length in milliseconds and its samples at its own rate.
    /// </summary>
    public class SimulationWav
    {
        public double Time { get; set; }

        public double Length { get; set; }

        public string FilePath { get; set; }

        public int SampleRate { get; set; }

        public short[] Samples { get; set; }

        public bool IsPercussion { get; set; }
    }

    public class SimulationWavMergeHandlerEventArgs : EventArgs
    {
        public SimulationWavMergeHandlerEventArgs(BackgroundWorker backgroundWorker, double percentage)
        {
            BackgroundWorker = backgroundWorker;
            Percentage = percentage;
        }

        public BackgroundWorker BackgroundWorker { get; }

        public double Percentage { get; }
    }

    /// <summary>
    /// Mixes rendered notes into one mono wave: each note is resampled (linearly) to the output rate,
    /// added at its start time, the sum is attenuated and clipped to 16 bits.
    /// </summary>
    public class SimulationWavMergeHandler
    {
        public event EventHandler<SimulationWavMergeHandlerEventArgs> PercentageChanged;

        /// <summary>
        /// The worker that the progress belongs to; it is handed on with each report.
        /// </summary>
        public BackgroundWorker BackgroundWorker { get; set; }

        /// <summary>
        /// The progress at the start of the merge.
        /// </summary>
        public double InitialPercentage { get; set; }

        /// <summary>
        /// The share of the progress that the merge covers.
        /// </summary>
        public double HandlePercentage { get; set; }

        /// <param name="wavs">the notes</param>
        /// <param name="sampleCount">the length of the mix in samples</param>
        /// <param name="sampleRate">the rate of the mix</param>
        /// <param name="attenuation">how much the mix is lowered, in decibels</param>
        public List<int> Merge(List<SimulationWav> wavs, long sampleCount, double sampleRate, int attenuation)
        {
            double[] mix = new double[Math.Max(0, sampleCount)];
            for (int index = 0; index < wavs.Count; index++)
            {
                SimulationWav wav = wavs[index];
                if (wav.Samples != null && wav.Samples.Length > 0 && wav.SampleRate > 0)
                {
                    long start = (long)Math.Round(wav.Time / 1000.0 * sampleRate);
                    double step = wav.SampleRate / sampleRate;
                    for (long i = Math.Max(0, start); i < mix.Length; i++)
                    {
                        double position = (i - start) * step;
                        int left = (int)position;
                        if (left >= wav.Samples.Length - 1)
                        {
                            if (left == wav.Samples.Length - 1)
                            {
                                mix[i] += wav.Samples[left];
                            }
                            break;
                        }
                        double fraction = position - left;
                        mix[i] += wav.Samples[left] * (1 - fraction) + wav.Samples[left + 1] * fraction;
                    }
                }
                PercentageChanged?.Invoke(this, new SimulationWavMergeHandlerEventArgs(BackgroundWorker,
                    InitialPercentage + HandlePercentage * (index + 1) / wavs.Count));
            }

            double gain = Math.Pow(10, -attenuation / 20.0);
            List<int> result = new List<int>(mix.Length);
            foreach (double sample in mix)
            {
                double value = Math.Round(sample * gain);
                result.Add((int)Math.Max(short.MinValue, Math.Min(short.MaxValue, value)));
            }
            return result;
        }
    }
}
