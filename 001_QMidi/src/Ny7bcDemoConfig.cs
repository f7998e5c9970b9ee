/*
 * Holds one chip model's demo playback settings as plain read-write properties behind IDemoConfig,
 * each backed by a private field that carries its default. No setter checks, clamps or converts
 * its value, so whatever a caller or loader assigns is stored and returned unchanged. A new
 * instance is usable at once, because every field starts with a value and no string starts null.
 */
namespace Q_Midi
{
    public class Ny7bcDemoConfig : IDemoConfig
    {
        #region Member Variables
        private bool _noiseFilter;
        private bool _crossFade;
        private bool _linearVelocity;
        private string _name = string.Empty;
        /// <summary>
        /// Dynamic allocation is the only flag that starts on; the other flags start false.
        /// </summary>
        private bool _dynamicAllocation = true;
        private int _volume = 6;
        /// <summary>
        /// Output mode is kept as free text, so any string is accepted here, not only this default.
        /// </summary>
        private string _voiceOutput = "PushPull";
        private double _pushPullGain = 100d;
        private double _systemClock = 4000000d;
        /// <summary>
        /// The defaults keep TimeInterval at twenty times TimeBase (0.256 × 20 = 5.12), but neither
        /// setter adjusts the other.
        /// </summary>
        private double _timeInterval = 5.12d;
        private double _timeBase = 0.256d;
        private double _decayTime = 50d;
        #endregion
        #region Properties
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool DynamicAllocation
        {
            get { return _dynamicAllocation; }
            set { _dynamicAllocation = value; }
        }

        public int Volume
        {
            get { return _volume; }
            set { _volume = value; }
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

        public double SystemClock
        {
            get { return _systemClock; }
            set { _systemClock = value; }
        }

        public bool NoiseFilter
        {
            get { return _noiseFilter; }
            set { _noiseFilter = value; }
        }

        public bool CrossFade
        {
            get { return _crossFade; }
            set { _crossFade = value; }
        }

        public bool LinearVelocity
        {
            get { return _linearVelocity; }
            set { _linearVelocity = value; }
        }

        public double TimeInterval
        {
            get { return _timeInterval; }
            set { _timeInterval = value; }
        }

        public double TimeBase
        {
            get { return _timeBase; }
            set { _timeBase = value; }
        }

        public double DecayTime
        {
            get { return _decayTime; }
            set { _decayTime = value; }
        }
        #endregion

    }
}
