/*
 * Feeds a list of int samples to NAudio as 16-bit audio. SinglePlayWaveProvider plays the list
 * once and LoopPlayWaveProvider repeats it. Both keep a read position across Read calls and hold
 * the caller's own list, so later changes to that list are heard.
 */
using System.Collections.Generic;
using NAudio.Wave;

namespace Q_Midi
{
    public class SinglePlayWaveProvider : WaveProvider16
    {
        private int _sampleCounter;
        private readonly List<int> _samples;

        public SinglePlayWaveProvider(List<int> samples)
        {
            _samples = samples;
        }

        /// <summary>
        /// With three samples and a request for five, this writes three and returns 3, and every
        /// later call returns 0. Each int is cast to short.
        /// </summary>
        public override int Read(short[] buffer, int offset, int sampleCount)
        {
            if (_sampleCounter >= _samples.Count)
            {
                return 0;
            }

            for (var i = 0; i < sampleCount; i++)
            {
                buffer[i + offset] = (short) _samples[_sampleCounter];
                ++_sampleCounter;
                if (_sampleCounter >= _samples.Count)
                {
                    return i + 1;
                }
            }

            return sampleCount;
        }
    }

    public class LoopPlayWaveProvider : WaveProvider16
    {
        private int _sampleCounter;
        private readonly List<int> _samples;

        public LoopPlayWaveProvider(List<int> samples)
        {
            _samples = samples;
        }

        /// <summary>
        /// The same request writes s0, s1, s2, s0, s1 and returns 5. It returns 0 only when the
        /// list is empty.
        /// </summary>
        public override int Read(short[] buffer, int offset, int sampleCount)
        {
            if (_sampleCounter >= _samples.Count)
            {
                return 0;
            }

            for (var i = 0; i < sampleCount; i++)
            {
                buffer[i + offset] = (short) _samples[_sampleCounter];
                ++_sampleCounter;
                if (_sampleCounter >= _samples.Count)
                {
                    _sampleCounter = 0;
                }
            }

            return sampleCount;
        }
    }
}
