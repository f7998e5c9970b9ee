/*
 * Holds the format fields, raw bytes and decoded int samples of one wave file, plus a loop range
 * and a base pitch. Clone produces a copy with its own byte array and sample list. Duration
 * derives a length in milliseconds from the stored byte count and the sample rate.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi
{
    [Serializable]
    public class WavFile
    {
        #region Field

        /// <summary>
        /// Format fields are stored as given. Nothing here checks them against each other or
        /// against SampleData.
        /// </summary>
        private int _averageBytesPerSecond;
        private int _bitsPerSample;
        private int _blockAlign;
        private int _channels;
        private string _name = string.Empty;
        private string _filePath = string.Empty;
        private int _sampleRate;
        /// <summary>
        /// Raw bytes and decoded samples are set separately through their properties, and nothing
        /// here keeps the two in step.
        /// </summary>
        private byte[] _sampleData;
        private List<int> _samples;
        /// <summary>
        /// Set separately from SampleData, so it need not equal SampleData.Length; Duration reads
        /// this field, not the array.
        /// </summary>
        private long _sampleDataLength;
        private Range _loopRange;
        /// <summary>
        /// Starts at 24, the same initial base pitch as Subpatch.
        /// </summary>
        private int _basePitch = 24;

        #endregion


        #region Ctor

        public WavFile()
        {
            _samples = new List<int>();
        }

        #endregion


        #region Method

        /// <summary>
        /// SampleData is duplicated into a new array and Samples into a new list, so the copy's
        /// audio data can change without affecting this object. LoopRange is assigned rather than
        /// rebuilt. Samples must be non-null, because the loop reads it directly.
        /// </summary>
        public WavFile Clone()
        {
            var wavFile = new WavFile
            {
                AverageBytesPerSecond = _averageBytesPerSecond,
                BasePitch = _basePitch,
                BitsPerSample = _bitsPerSample,
                BlockAlign = _blockAlign,
                Channels = _channels,
                FilePath = _filePath,
                LoopRange = _loopRange,
                Name = _name,
                SampleDataLength = _sampleDataLength,
                SampleRate = _sampleRate
            };

            if (_sampleData != null)
            {
                wavFile.SampleData = (byte[]) _sampleData?.Clone();
            }

            foreach (var sample in _samples)
            {
                wavFile.Samples.Add(sample);
            }

            return wavFile;
        }

        #endregion


        #region Property

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public string FilePath
        {
            get => _filePath;
            set => _filePath = value;
        }

        /// <summary>
        /// 每秒平均数据量
        /// </summary>
        public int AverageBytesPerSecond
        {
            get => _averageBytesPerSecond;
            set => _averageBytesPerSecond = value;
        }

        public int BitsPerSample
        {
            get => _bitsPerSample;
            set => _bitsPerSample = value;
        }

        public int BlockAlign
        {
            get => _blockAlign;
            set => _blockAlign = value;
        }

        public int Channels
        {
            get => _channels;
            set => _channels = value;
        }

        public int SampleRate
        {
            get => _sampleRate;
            set => _sampleRate = value;
        }

        /// <summary>
        /// 数据
        /// </summary>
        public byte[] SampleData
        {
            get => _sampleData;
            set => _sampleData = value;
        }

        public List<int> Samples
        {
            get => _samples;
            set => _samples = value;
        }

        /// <summary>
        /// 数据长度
        /// </summary>
        public long SampleDataLength
        {
            get => _sampleDataLength;
            set => _sampleDataLength = value;
        }

        /// <summary>
        /// 循环范围
        /// </summary>
        public Range LoopRange
        {
            get => _loopRange;
            set => _loopRange = value;
        }

        /// <summary>
        /// 持续时间
        /// </summary>
        public double Duration
        {
            // Counts every two bytes as one sample, whatever Channels or BitsPerSample say, then
            // converts to milliseconds. For example, 88200 bytes at 44100 Hz gives 44100 samples
            // and 1000 ms, and integer division drops an odd trailing byte, so 5 bytes count as 2
            // samples. A length of zero or less returns 0. Because the division is done in double,
            // a SampleRate of 0 gives infinity, or NaN when the length is 1.
            get
            {
                if (_sampleDataLength > 0)
                {
                    var sampleCount = _sampleDataLength / 2;
                    return (double) sampleCount / _sampleRate * 1000;
                }

                return 0;
            }
        }

        /// <summary>
        /// 基础音高
        /// </summary>
        public int BasePitch
        {
            get => _basePitch;
            set => _basePitch = value;
        }

        #endregion
    }
}
