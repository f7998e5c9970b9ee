/*
 * Holds the options for one conversion with their defaults, a pair of algorithm-to-algorithm maps,
 * and two serializable start/end holders, one using long values and one using int values.
 */
using Nyquest.Tools;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Q_Midi
{
    public class ConvertDataSetting
    {
        #region 自定義類別
        /// <summary>
        /// XmlSerializer creates instances through this constructor, so the four XmlIgnore
        /// properties always come back from XML with these defaults: Encryption true, CrossFade
        /// false, LinearVelocity false and TimeInterval 5.12.
        /// </summary>
        public ConvertDataSetting()
        {
            ChipSeries = ChipSeriesEnum.NY7B_C;
            VoiceOutputMode = VoiceOutputModeEnum.PushPull;
            SysClock = 4000000;
            TimeBase = 0.256;
            DynamicAllocation = true;
            GainIndex = 3;
            InitialVolume = 6;
            NoiseFilter = false;
            PwmCurrent = PwmCurrentType.Normal;
            Encryption = true;
            CrossFade = false;
            LinearVelocity = false;
            TimeInterval = 5.12;
        }
        #endregion

        public ChipSeriesEnum ChipSeries { get; set; }
        public VoiceOutputModeEnum VoiceOutputMode { get; set; }
        public int SysClock { get; set; }
        public double TimeBase { get; set; }
        public bool DynamicAllocation { get; set; }
        public int GainIndex { get; set; }
        public int InitialVolume { get; set; }
        public bool NoiseFilter { get; set; }
        public PwmCurrentType PwmCurrent { get; set; }
        /// <summary>
        /// XmlSerializer neither writes nor reads this and the next three properties, so changes to
        /// them are lost when the object goes through XML.
        /// </summary>
        [XmlIgnore]
        public bool Encryption { get; set; }
        [XmlIgnore]
        public bool CrossFade { get; set; }
        [XmlIgnore]
        public bool LinearVelocity { get; set; }
        [XmlIgnore]
        public double TimeInterval { get; set; }
    }
    public class EncodeAlgorithmMapping
    {
        /// <summary>
        /// Both dictionaries are null until assigned, so callers must create them before adding
        /// entries.
        /// </summary>
        public Dictionary<EncodeAlgorithm, EncodeAlgorithm> Head { get; set; }
        public Dictionary<EncodeAlgorithm, EncodeAlgorithm> Tail { get; set; }
    }

    /// <summary>
    /// Both ends default to 0 with the parameterless constructor; nothing checks that Start is not
    /// greater than End.
    /// </summary>
    [Serializable]
    public class Range
    {
        private long _start;

        private long _end;

        public Range()
        {
        }

        public Range(long start, long end)
        {
            _start = start;
            _end = end;
        }

        //Start
        public long Start
        {
            get { return _start; }
            set { _start = value; }
        }

        //End
        public long End
        {
            get { return _end; }
            set { _end = value; }
        }
    }

    [Serializable]
    public class IndexPair
    {
        /// <summary>
        /// A pair made with the parameterless constructor reads -1 for both ends, unlike Range,
        /// whose ends start at 0.
        /// </summary>
        private int _start = -1;
        private int _end = -1;

        public IndexPair()
        {
        }

        public IndexPair(int start, int end)
        {
            _start = start;
            _end = end;
        }

        public int Start
        {
            get
            {
                return _start;
            }
            set
            {
                _start = value;
            }
        }

        public int End
        {
            get
            {
                return _end;
            }
            set
            {
                _end = value;
            }
        }
    }
}
