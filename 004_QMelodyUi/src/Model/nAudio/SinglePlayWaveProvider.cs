/*
 * NAudio 16-bit provider that plays a sample list once. The read position never rewinds, so after
 * the last sample Read returns 0 and the stream ends.
 */
using System.Collections.Generic;
using NAudio.Wave;

namespace QMelody.Ui.Model.nAudio;

internal class SinglePlayWaveProvider : WaveProvider16
{
    private int _sampleCounter;
    private readonly List<short> Samples;


    public SinglePlayWaveProvider(List<short> samples)
    {
        Samples = samples;
    }

    public override int Read(short[] buffer, int offset, int sampleCount)
    {
        var samples = Samples;

        if (_sampleCounter >= samples.Count)
        {
            return 0;
        }

        // With 5 samples and reads of 4, the calls return 4, 1, then 0.
        for (var i = 0; i < sampleCount; i++)
        {
            buffer[i + offset] = samples[_sampleCounter];
            _sampleCounter++;
            if (_sampleCounter >= samples.Count)
            {
                return i + 1;
            }
        }
        return sampleCount;
    }
}
