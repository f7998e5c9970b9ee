/*
 * Holds the demo playback settings for a larger chip model as read-write properties over private
 * fields with defaults, covering clock, sample rate, channels, output, storage and pitch shift.
 * Every setter stores its value as given. Choices such as output mode, chip body, PWM current,
 * storage and SPI access are kept as strings, not enums, so no set of allowed values is enforced.
 * Flags and the values they enable live side by side without any link between them.
 */
using System;

namespace Q_Midi
{
    public class Nx1DemoConfig : IDemoConfig
    {
        #region Member Variables
        private bool _enableShiftPitch;
        private bool _enableCpuLoadingAnalysis;
        private int _shiftSemitone;
        private bool _noiseFilter;
        /// <summary>
        /// Starts at 0, unlike ChannelCount's 8, and nothing ties the two counts together.
        /// </summary>
        private int _cpuLoadingChannelCount;
        private bool _convertAllTimbres;
        private string _name = string.Empty;
        private int _volume = 6;
        private double _highClockFrequency = 16000000d;
        private double _sampleRate = 24000d;
        private int _channelCount = 8;
        private string _voiceOutput = "PushPull";
        /// <summary>
        /// Default gain here is 11, while the other push-pull config above defaults to 100.
        /// </summary>
        private double _pushPullGain = 11d;
        private string _icBody = "NX1OTP";
        private string _pwmCurrent = "Normal";
        private int _speakerImpedance = 8;
        private string _dataStorage = "SpiFlash";
        private string _spiAccessMode = "Single";
        private int _interpolation = 4;
        #endregion
        #region Properties
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public double HighClockFrequency
        {
            get { return _highClockFrequency; }
            set { _highClockFrequency = value; }
        }

        public double SampleRate
        {
            get { return _sampleRate; }
            set { _sampleRate = value; }
        }

        public int ChannelCount
        {
            get { return _channelCount; }
            set { _channelCount = value; }
        }

        public int CpuLoadingChannelCount
        {
            get { return _cpuLoadingChannelCount; }
            set { _cpuLoadingChannelCount = value; }
        }

        public int Volume
        {
            get { return _volume; }
            set { _volume = value; }
        }

        /// <summary>
        /// Switching this off leaves ShiftSemitone's stored value in place, because the class does
        /// not link the flag to the semitone count.
        /// </summary>
        public bool EnableShiftPitch
        {
            get { return _enableShiftPitch; }
            set { _enableShiftPitch = value; }
        }

        /// <summary>
        /// Any int is accepted, including negatives and zero, and the default is 0.
        /// </summary>
        public int ShiftSemitone
        {
            get { return _shiftSemitone; }
            set { _shiftSemitone = value; }
        }

        public bool EnableCpuLoadingAnalysis
        {
            get { return _enableCpuLoadingAnalysis; }
            set { _enableCpuLoadingAnalysis = value; }
        }

        public string VoiceOutput
        {
            get { return _voiceOutput; }
            set { _voiceOutput = value; }
        }

        public double PushPullGain
        {
            get { return _pushPullGain; }
            set { _pushPullGain = value; }
        }

        public bool NoiseFilter
        {
            get { return _noiseFilter; }
            set { _noiseFilter = value; }
        }

        public string IcBody
        {
            get { return _icBody; }
            set { _icBody = value; }
        }

        public string PwmCurrent
        {
            get { return _pwmCurrent; }
            set { _pwmCurrent = value; }
        }

        public int SpeakerImpedance
        {
            get { return _speakerImpedance; }
            set { _speakerImpedance = value; }
        }

        public string DataStorage
        {
            get { return _dataStorage; }
            set { _dataStorage = value; }
        }

        public string SpiAccessMode
        {
            get { return _spiAccessMode; }
            set { _spiAccessMode = value; }
        }

        public bool ConvertAllTimbres
        {
            get { return _convertAllTimbres; }
            set { _convertAllTimbres = value; }
        }

        /// <summary>
        /// Stored as a bare int whose default is 4, with no range check.
        /// </summary>
        public int Interpolation
        {
            get { return _interpolation; }
            set { _interpolation = value; }
        }
        #endregion

    }
}
