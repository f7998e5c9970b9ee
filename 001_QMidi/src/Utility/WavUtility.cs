/*
 * Converts 16-bit sample values to and from decibels and percentages, and sample indexes to and
 * from milliseconds. It also builds new sample lists from a source sound. The synthesize methods
 * cut an inclusive loop range out of the samples and join a head with repeated loop passes up to a
 * target count. GenerateSamplesWithAmplitudeNodes then scales each sample by a piecewise linear
 * envelope, and WriteWavFile saves a list of short samples to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nyquest.Core;
using Nyquest.Audio.Core;
using Nyquest.Audio.Encode;
using NAudio.Wave;
using System.Windows;
using NAudio.MediaFoundation;
using NAudio.Wave.SampleProviders;

namespace Q_Midi.Utility
{
    public static class WavUtility
    {
        /// <summary>
        /// 取样点值转换为dB  20log(v/32767)
        /// </summary>
        /// <param name="sampleValue"></param>
        /// <returns></returns>
        public static double SampleValueToDb(double sampleValue)
        {
            // 32767 gives 0 dB and 16384 about -6.02 dB; 0 gives negative infinity and a negative
            // value gives NaN, because Math.Log10 is applied directly.
            return 20 * Math.Log10(sampleValue / 32767);
        }
        /// <summary>
        /// 取样点值转换为百分比
        /// </summary>
        /// <param name="sampleValue"></param>
        /// <returns></returns>
        public static double SampleValueToPercentage(double sampleValue)
        {
            double percentage = 0;
            // Positive values are scaled by 32767 and negative ones by 32768, so both ends of the
            // 16-bit range map to 100 and -100; the two negations cancel, so -16384 gives -50, and
            // 0 stays 0.
            if (sampleValue > 0)
            {
                percentage = (sampleValue / 32767) * 100;
            }
            else if (sampleValue < 0)
            {
                percentage = (-1) * (sampleValue / (-32768)) * 100;
            }
            return percentage;
        }
        /// <summary>
        /// 当前取样点的时间 （index+1）/sampleRate
        /// </summary>
        /// <param name="index"></param>
        /// <returns>返回毫秒</returns>
        public static double SampleIndexToMs(long index, double sampleRate)
        {
            double value = 0;
            // Index 0 and below return 0 instead of the formula's value; otherwise index 44099 at
            // 44100 Hz gives (44099+1)/44100*1000 = 1000 ms.
            if(index<=0)
            {
                return value;
            }            
            value = (index+1) /sampleRate * 1000;                        
            return value;
        }

        /// <summary>
        /// dB转换为取样点值
        /// </summary>
        /// <param name="dB"></param>
        /// <returns></returns>
        public static double DbToSampleValue(double dB)
        {
            // Rounds by adding 0.5 and truncating to long, then returns the result as a double: 0
            // dB gives 32767.5, kept as 32767, and -6 dB gives about 16422.4 + 0.5, kept as 16422.
            return (long)(32767 * (Math.Pow(10, dB / 20)) + 0.5);
        }
        /// <summary>
        /// 百分比转换为取样点值
        /// </summary>
        /// <param name="percentage"></param>
        /// <returns></returns>
        public static int PercentageToSampleValue(double percentage)
        {
            int v = 0;
            // Mirrors SampleValueToPercentage: 50 gives 16383.5 + 0.5, cast to 16384; -50 gives
            // -16384 - 0.5, which the int cast truncates toward zero to -16384; 100 and -100 reach
            // 32767 and -32768.
            if (percentage > 0)
            {
                v = (int)((percentage / 100) * 32767 + 0.5);
            }
            else if (percentage < 0)
            {
                v = (int)(Math.Abs(percentage) / 100 * (-32768) - 0.5);
            }
            return v;
        }
        /// <summary>
        ///  毫秒 * sampleRate / 1000 - 1（舍入）
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        public static long MsToSampleIndex(double ms,double sampleRate)
        {
            long index = 0;
            // Inverse of SampleIndexToMs: 1000 ms at 44100 Hz gives exactly 44099, which is kept
            // as is; 1 ms at 22050 Hz gives 21.05, rounded to 21; anything below 0.5 becomes 0.
            double value = (ms / 1000) * sampleRate - 1;
            if(value<0.5)
            {
                index= 0;
            }
            else if (value%1 != 0)
            {
                index= (long)(value + 0.5);
            }
            else
            {
                index = (long)value;
            }
            return index;
        }

        /// <summary>
        /// 根据合成方式 合成造型 调用返回合成取样集合
        /// </summary>
        /// <param name="wavFile"></param>
        /// <param name="loopRange"></param>
        /// <param name="mode"></param>
        /// <param name="type"></param>
        /// <param name="synthesizeTime"></param>
        /// <returns></returns>
        public static List<int> GenerateSynthesizeWavSamples(WavFile wavFile,Range loopRange,SynthesizeMode mode,TimbreType type, double synthesizeTime)
        {
            List<int> samples = new List<int>();
            if (loopRange != null)
            {
                // The endpoints may come in either order and both are inclusive, so Start 199 and
                // End 100 give a 100-sample loop that begins at 100; the range must lie inside
                // wavFile.Samples or CopyTo throws.
                long startLoopPoint = Math.Min(loopRange.Start, loopRange.End);
                long loopInterval = Math.Max(loopRange.Start, loopRange.End) - startLoopPoint + 1;
                int[] loopSamples = new int[loopInterval];
                wavFile.Samples.CopyTo((int)startLoopPoint, loopSamples, 0, (int)loopInterval);

                if (mode == SynthesizeMode.HeadAndTail)
                {
                    // Target length in samples, rounded half up from synthesizeTime in ms: 10 ms
                    // at 44100 Hz gives 441.
                    int synthesizeSampleCount = (int)(((double)synthesizeTime / 1000) * wavFile.SampleRate + 0.5);//合成数

                    // The head runs from sample 0 through the loop start inclusive, so its length
                    // is startLoopPoint + 1.
                    long startSynthesizePoint = startLoopPoint + 1;
                    //头部分取样集合
                    if (synthesizeSampleCount < startSynthesizePoint)//此时合成数小于头部分数目
                    {
                        int[] headSamples = new int[synthesizeSampleCount];
                        wavFile.Samples.CopyTo(0, headSamples, 0, synthesizeSampleCount);
                        samples.AddRange(headSamples);
                    }
                    else//此时合成数大于头部分数目 加上循环部分
                    {
                        int[] headSamples = new int[startSynthesizePoint];
                        wavFile.Samples.CopyTo(0, headSamples, 0, (int)startSynthesizePoint);
                        samples.AddRange(headSamples);
                        if (samples.Count != synthesizeSampleCount)
                        {
                            // The loop restarts at its second sample because its first, the sample
                            // at startLoopPoint, already ends the head. Trace with loop 100..199
                            // and count 250: the head is 101 samples, loop indexes 1 to 99 bring
                            // the total to 200, then the index wraps to 0 and indexes 0 to 49
                            // finish at 250.
                            int index = 1 % loopSamples.Length;
                            while (samples.Count < synthesizeSampleCount)
                            {
                                samples.Add(loopSamples[index]);
                                index++;
                                if (index >= loopSamples.Length)
                                {
                                    index = 0;
                                }
                            }
                        }

                    }
                }
                else if (mode == SynthesizeMode.HeadOnly)
                {
                    // HeadOnly ignores both the loop and the count and returns the source samples.
                    samples = wavFile.Samples;
                }
                else if (mode == SynthesizeMode.TailOnly)
                {
                    // Only Long and Short are handled here; any other TimbreType, like any
                    // unlisted mode, leaves the result empty.
                    if (type == TimbreType.Long)
                    {
                        int synthesizeSampleCount = (int)(((double)synthesizeTime / 1000) * wavFile.SampleRate + 0.5);//合成数
                        // For Long the loop alone is cut or repeated to the count: 250 with a
                        // 100-sample loop gives indexes 0 to 99 twice and then 0 to 49.
                        if (synthesizeSampleCount < loopSamples.Length)
                        {
                            for (int i = 0; i < synthesizeSampleCount; i++)
                            {
                                samples.Add(loopSamples[i]);
                            }
                        }
                        else
                        {
                            samples.AddRange(loopSamples);
                            if (synthesizeSampleCount > loopSamples.Length)
                            {
                                int index = 0;
                                while (samples.Count < synthesizeSampleCount)
                                {
                                    samples.Add(loopSamples[index]);
                                    index++;
                                    if (index >= loopSamples.Length)
                                    {
                                        index = 0;
                                    }
                                }
                            }
                        }
                    }
                    else if (type == TimbreType.Short)
                    {
                        // Short gives exactly one pass of the loop, whatever synthesizeTime is.
                        samples.AddRange(loopSamples);
                    }
                }
            }
            else
            {
                // Without a loop range every mode returns the full source samples.
                samples = wavFile.Samples;
            }
            return samples;
        }
        /// <summary>
        /// 根据音量包络 ADSR产生新的取样集合
        /// </summary>
        /// <param name="originalSamples"></param>
        /// <param name="amplitudeNodes"></param>
        /// <returns></returns>
        public static List<int> GenerateSamplesWithAmplitudeNodes(List<int> originalSamples, List<INode> amplitudeNodes)
        {
            List<int> samples = new List<int>();

            // For each index i the first node in list order with Abscissa >= i is used, so the
            // nodes must be sorted by ascending Abscissa; if no node reaches i, nothing is added
            // for that index and the result is shorter than the input.
            for (int i = 0; i < originalSamples.Count; i++)
            {
                int currentSample = 0;
                foreach (var v in amplitudeNodes)
                {
                    if (v.Abscissa >= i)
                    {
                        int linearNodeValue = 0;
                        if (v.Abscissa > i)
                        {
                            int index = amplitudeNodes.IndexOf(v);
                            // If the matched node is the first in the list and lies past i, index
                            // - 1 is -1 and this lookup throws, so the first node's Abscissa must
                            // be 0 or less.
                            INode preNode = amplitudeNodes[index - 1];
                            // Linear interpolation between preNode and v, rounded half up: with
                            // nodes (0, 0) and (100, 32000), index 25 gives a level of 8000.
                            linearNodeValue = (int)(preNode.Ordinate + ((i - preNode.Abscissa) * (v.Ordinate - preNode.Ordinate) / (v.Abscissa - preNode.Abscissa)) + 0.5);
                        }
                        else
                        {
                            linearNodeValue = (int)v.Ordinate;
                        }

                        // The level is a gain where 32767 leaves the sample unchanged: level 8000
                        // on a sample of 1000 gives about 244.15.
                        double vd = ((double)linearNodeValue / 32767) * originalSamples[i];

                        // Fractional results round half away from zero, so 244.15 becomes 244 and
                        // -244.5 becomes -245; whole values pass through unchanged.
                        if (vd % 1 != 0)
                        {
                            if (vd >= 0)
                            {
                                currentSample = (int)(vd + 0.5);
                            }
                            else
                            {
                                currentSample= (int)(vd - 0.5);
                            }
                        }
                        else
                        {
                            currentSample = (int)vd;
                        }
                        // Levels above 32767 amplify, so the result is clamped to the 16-bit
                        // range.
                        if(currentSample > 32767)
                        {
                            currentSample = 32767;
                        }else if(currentSample<-32768)
                        {
                            currentSample = -32768;
                        }
                        samples.Add(currentSample);
                        // Stops at the first matching node, so each input index adds at most one
                        // sample.
                        break;
                    }
                }
            }
            return samples;
        }
        /// <summary>
        /// 根据合成方式 合成时间 采样生成新的取样集合
        /// </summary>
        /// <param name="originalSamples"></param>
        /// <param name="loopRange"></param>
        /// <param name="mode"></param>
        /// <param name="sustainRange"></param>
        /// <param name="synthesizeSampleCount"></param>
        /// <returns></returns>
        public static List<int> GenerateSamplesBySynthesizeSettings(List<int> originalSamples, Range loopRange, SynthesizeMode mode, Range sustainRange, int synthesizeSampleCount)
        {
            // Uses the same combining rules as GenerateSynthesizeWavSamples, but the count is
            // given in samples and the loop is cut from originalSamples. Unlike there, HeadAndTail
            // and TailOnly with a null loop range return an empty list, and TailOnly always
            // repeats the loop up to the count.
            List<int> samples = new List<int>();
            switch (mode)
            {
                case SynthesizeMode.HeadAndTail:
                    if (loopRange != null)
                    {
                        long startLoopPoint = Math.Min(loopRange.Start, loopRange.End);
                        long loopInterval = Math.Max(loopRange.Start, loopRange.End) - startLoopPoint + 1;
                        int[] loopSamples = new int[loopInterval];
                        originalSamples.CopyTo((int)startLoopPoint, loopSamples, 0, (int)loopInterval);

                        long startSynthesizePoint = startLoopPoint + 1;
                        //头部分取样集合
                        if (synthesizeSampleCount < startSynthesizePoint)//此时合成数小于头部分数目
                        {
                            int[] headSamples = new int[synthesizeSampleCount];
                            originalSamples.CopyTo(0, headSamples, 0, synthesizeSampleCount);
                            samples.AddRange(headSamples);
                        }
                        else//此时合成数大于头部分数目 加上循环部分
                        {
                            int[] headSamples = new int[startSynthesizePoint];
                            originalSamples.CopyTo(0, headSamples, 0, (int)startSynthesizePoint);
                            samples.AddRange(headSamples);
                            if (samples.Count != synthesizeSampleCount)
                            {
                                // Starts at 1 because loop sample 0 is already the last sample of
                                // the head.
                                int index = 1 % loopSamples.Length;
                                while (samples.Count < synthesizeSampleCount)
                                {
                                    samples.Add(loopSamples[index]);
                                    index++;
                                    if (index >= loopSamples.Length)
                                    {
                                        index = 0;
                                    }

                                }
                            }

                        }
                    }
                    break;
                case SynthesizeMode.HeadOnly:
                    // HeadOnly copies the source into the new list.
                    samples.AddRange(originalSamples);
                    break;
                case SynthesizeMode.TailOnly:
                    if (loopRange != null)
                    {
                        long startLoopPoint = Math.Min(loopRange.Start, loopRange.End);
                        long loopInterval = Math.Max(loopRange.Start, loopRange.End) - startLoopPoint + 1;
                        int[] loopSamples = new int[loopInterval];
                        originalSamples.CopyTo((int)startLoopPoint, loopSamples, 0, (int)loopInterval);
                        if (synthesizeSampleCount < loopSamples.Length)
                        {
                            for (int i = 0; i < synthesizeSampleCount; i++)
                            {
                                samples.Add(loopSamples[i]);
                            }
                        }
                        else
                        {
                            samples.AddRange(loopSamples);
                            if (synthesizeSampleCount > loopSamples.Length)
                            {
                                int index = 0;
                                while (samples.Count < synthesizeSampleCount)
                                {
                                    samples.Add(loopSamples[index]);
                                    index++;
                                    if (index >= loopSamples.Length)
                                    {
                                        index = 0;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
            return samples;
        }
        /// <summary>
        /// 存取取样
        /// </summary>
        /// <param name="sampleRate"></param>
        /// <param name="samples"></param>
        /// <param name="filePath"></param>
        public static void WriteWavFile(double sampleRate, List<short> samples, string filePath)
        {
            // sampleRate is truncated to int when the file is built.
            Nyquest.Audio.Core.WavFile wavFile = new Nyquest.Audio.Core.WavFile((int)sampleRate, samples.ToArray(), null);
            wavFile.ToWaveFile(filePath);
        }


        private static void RestoreNy6EncodeDataToWavFile(string wavFile, EncodeAlgorithm encodeAlgorithm)
        {
            AudioReadConfigure readConfig = new AudioReadConfigure(null) { FileType = FileType.Wav };
            AudioSourceResult wavResult = Nyquest.Audio.AudioManager.Read(wavFile, readConfig);
            if (wavResult.IsReadOk)
            {
                var wav = wavResult.AudioSource;

                if (encodeAlgorithm == EncodeAlgorithm.M_LAW)
                {

                }
                else if (encodeAlgorithm == EncodeAlgorithm.PCM)
                {

                }
            }
        }

        private static void RestoreNy7EncodeDataToWavFile(string wavFile, EncodeAlgorithm encodeAlgorithm)
        {
            AudioReadConfigure readConfig = new AudioReadConfigure(null) { FileType = FileType.Wav };
            AudioSourceResult wavResult = Nyquest.Audio.AudioManager.Read(wavFile, readConfig);
            if (wavResult.IsReadOk)
            {
                var wav = wavResult.AudioSource;

                if (encodeAlgorithm == EncodeAlgorithm.M_LAW)
                {

                }
                else if (encodeAlgorithm == EncodeAlgorithm.DPCM)
                {

                }
            }
        }

        private static void RestoreNx1EncodeDataToWavFile(string wavFile, EncodeAlgorithm encodeAlgorithm)
        {
            AudioReadConfigure readConfig = new AudioReadConfigure(null) { FileType = FileType.Wav };
            AudioSourceResult wavResult = Nyquest.Audio.AudioManager.Read(wavFile, readConfig);
            if (wavResult.IsReadOk)
            {
                var wav = wavResult.AudioSource;
                if (encodeAlgorithm == EncodeAlgorithm.PCM8)
                {

                }
                else if (encodeAlgorithm == EncodeAlgorithm.M_LAW)
                {

                }
            }
        }


    }
}
