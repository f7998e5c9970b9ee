/*
 * Holds the demo settings for three chip families as plain mutable objects, one class each, all
 * implementing IDemoConfig. Each property is backed by a private field whose initializer gives the
 * default, and each setter stores the value as given, with no range check, conversion or change
 * notification, so whatever a caller writes is exactly what later readers get. The classes share
 * most settings and defaults but differ in SystemClock and in a few members that only one class
 * declares. No property depends on another, so setters can be called in any order.
 */
namespace Q_Midi
{
    /// <summary>
    /// The largest of the three sets: besides the shared settings it alone carries ProjectType,
    /// ToneSubpatchMaximum, EnableShiftPitch and ShiftSemitone, and its SystemClock default is
    /// 1000000.0 against 4000000.0 in the other two classes.
    /// </summary>
    public class Ny5PlusDemoConfig : IDemoConfig
    {
        #region フィールド

        /// <summary>
        /// These bool fields have no initializer, so they start false by the language default; a
        /// new config has pitch shifting, linear velocity and noise filtering off.
        /// </summary>
        private bool _enableShiftPitch;
        private bool _linearVelocity;
        private bool _noiseFilter;
        /// <summary>
        /// Name starts empty rather than null, but the setter accepts null, after which the getter
        /// returns null.
        /// </summary>
        private string _name = string.Empty;
        private string _projectType = "MIDI";
        /// <summary>
        /// ToneSubpatchMaximum and ShiftSemitone both default to 4 yet are separate fields, so
        /// setting one leaves the other as it was.
        /// </summary>
        private int _toneSubpatchMaximum = 4;
        private bool _dynamicAllocation = true;
        private int _volume = 6;
        private string _voiceOutput = "DAC";
        private string _pwmCurrent = "Normal";
        private double _systemClock = 1000000.0;
        private int _shiftSemitone = 4;
        /// <summary>
        /// TimeBase, TimeInterval and DecayTime are stored independently: changing TimeBase from
        /// 0.256 does not rescale TimeInterval (5.12) or DecayTime (50.0).
        /// </summary>
        private double _timeBase = 0.256;
        private double _decayTime = 50.0;
        private double _timeInterval = 5.12;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// The constructor adds nothing to the field initializers, so every default comes from
        /// those initializers alone.
        /// </summary>
        public Ny5PlusDemoConfig()
        {
        }

        #endregion

        #region プロパティ

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        /// <summary>
        /// Free text defaulting to "MIDI"; only this class holds it, and the setter takes any
        /// string, null included.
        /// </summary>
        public string ProjectType
        {
            get
            {
                return this._projectType;
            }

            set
            {
                this._projectType = value;
            }
        }

        public int ToneSubpatchMaximum
        {
            get
            {
                return this._toneSubpatchMaximum;
            }

            set
            {
                this._toneSubpatchMaximum = value;
            }
        }

        /// <summary>
        /// DynamicAllocation is the only bool that starts true, here and in both other classes.
        /// </summary>
        public bool DynamicAllocation
        {
            get
            {
                return this._dynamicAllocation;
            }

            set
            {
                this._dynamicAllocation = value;
            }
        }

        /// <summary>
        /// Volume stores any int, negative or very large ones included; no clamping happens here,
        /// so an out-of-range value reaches readers unchanged.
        /// </summary>
        public int Volume
        {
            get
            {
                return this._volume;
            }

            set
            {
                this._volume = value;
            }
        }

        /// <summary>
        /// Free text defaulting to "DAC"; the setter does not check it against a fixed list, so a
        /// misspelled value is kept as written.
        /// </summary>
        public string VoiceOutput
        {
            get
            {
                return this._voiceOutput;
            }

            set
            {
                this._voiceOutput = value;
            }
        }

        /// <summary>
        /// Like VoiceOutput, a string kept as given, defaulting to "Normal".
        /// </summary>
        public string PwmCurrent
        {
            get
            {
                return this._pwmCurrent;
            }

            set
            {
                this._pwmCurrent = value;
            }
        }

        /// <summary>
        /// Defaults to 1000000.0 here, whereas the same property defaults to 4000000.0 in the Ny6
        /// and Ny7a configs, so switching config classes also changes this default.
        /// </summary>
        public double SystemClock
        {
            get
            {
                return this._systemClock;
            }

            set
            {
                this._systemClock = value;
            }
        }

        /// <summary>
        /// EnableShiftPitch and ShiftSemitone are kept apart: turning the flag off leaves the
        /// semitone count (4 by default) in place, and turning it back on finds that count
        /// unchanged.
        /// </summary>
        public bool EnableShiftPitch
        {
            get
            {
                return this._enableShiftPitch;
            }

            set
            {
                this._enableShiftPitch = value;
            }
        }

        public int ShiftSemitone
        {
            get
            {
                return this._shiftSemitone;
            }

            set
            {
                this._shiftSemitone = value;
            }
        }

        public bool LinearVelocity
        {
            get
            {
                return this._linearVelocity;
            }

            set
            {
                this._linearVelocity = value;
            }
        }


        /// <summary>
        /// Like every other setter in these classes, TimeBase accepts zero or negative values
        /// without complaint.
        /// </summary>
        public double TimeBase
        {
            get
            {
                return this._timeBase;
            }

            set
            {
                this._timeBase = value;
            }
        }

        public bool NoiseFilter
        {
            get
            {
                return this._noiseFilter;
            }

            set
            {
                this._noiseFilter = value;
            }
        }

        public double TimeInterval
        {
            get
            {
                return this._timeInterval;
            }

            set
            {
                this._timeInterval = value;
            }
        }

        public double DecayTime
        {
            get
            {
                return this._decayTime;
            }

            set
            {
                this._decayTime = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries only the settings the three classes share, with the same defaults as Ny5Plus apart
    /// from SystemClock at 4000000.0; it has no project type, subpatch limit or pitch shift
    /// members.
    /// </summary>
    public class Ny6DemoConfig : IDemoConfig
    {
        #region フィールド

        /// <summary>
        /// NoiseFilter and LinearVelocity start false through the language default.
        /// </summary>
        private bool _noiseFilter;
        private bool _linearVelocity;

        private string _name = string.Empty;
        private bool _dynamicAllocation = true;
        private int _volume = 6;
        private string _voiceOutput = "DAC";
        private string _pwmCurrent = "Normal";
        /// <summary>
        /// The same 4000000.0 default that Ny7a uses.
        /// </summary>
        private double _systemClock = 4000000.0;
        private double _timeInterval = 5.12;
        private double _timeBase = 0.256;
        /// <summary>
        /// Written as the int literal 50, which converts to 50.0, the same value Ny5Plus writes as
        /// 50.0.
        /// </summary>
        private double _decayTime = 50;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// As in Ny5Plus, the constructor leaves all defaults to the field initializers.
        /// </summary>
        public Ny6DemoConfig()
        {
        }

        #endregion

        #region プロパティ

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        public bool DynamicAllocation
        {
            get
            {
                return this._dynamicAllocation;
            }

            set
            {
                this._dynamicAllocation = value;
            }
        }

        public int Volume
        {
            get
            {
                return this._volume;
            }

            set
            {
                this._volume = value;
            }
        }

        public string VoiceOutput
        {
            get
            {
                return this._voiceOutput;
            }

            set
            {
                this._voiceOutput = value;
            }
        }

        public string PwmCurrent
        {
            get
            {
                return this._pwmCurrent;
            }

            set
            {
                this._pwmCurrent = value;
            }
        }

        public double SystemClock
        {
            get
            {
                return this._systemClock;
            }

            set
            {
                this._systemClock = value;
            }
        }

        public bool NoiseFilter
        {
            get
            {
                return this._noiseFilter;
            }

            set
            {
                this._noiseFilter = value;
            }
        }

        public bool LinearVelocity
        {
            get
            {
                return this._linearVelocity;
            }

            set
            {
                this._linearVelocity = value;
            }
        }

        public double TimeInterval
        {
            get
            {
                return this._timeInterval;
            }

            set
            {
                this._timeInterval = value;
            }
        }

        public double TimeBase
        {
            get
            {
                return this._timeBase;
            }

            set
            {
                this._timeBase = value;
            }
        }

        public double DecayTime
        {
            get
            {
                return this._decayTime;
            }

            set
            {
                this._decayTime = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Matches Ny6 member for member and default for default, with CrossFade added on top.
    /// </summary>
    public class Ny7aDemoConfig : IDemoConfig
    {
        #region フィールド

        private bool _noiseFilter;
        /// <summary>
        /// CrossFade has no initializer, so like the other bools besides DynamicAllocation it
        /// starts false.
        /// </summary>
        private bool _crossFade;
        private bool _linearVelocity;

        private string _name = string.Empty;
        private bool _dynamicAllocation = true;
        private int _volume = 6;
        private string _voiceOutput = "DAC";
        private string _pwmCurrent = "Normal";
        private double _systemClock = 4000000.0;
        private double _timeInterval = 5.12;
        private double _timeBase = 0.256;
        private double _decayTime = 50;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// The empty constructor relies on the field initializers for every default.
        /// </summary>
        public Ny7aDemoConfig()
        {
        }

        #endregion

        #region プロパティ

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        public bool DynamicAllocation
        {
            get
            {
                return this._dynamicAllocation;
            }

            set
            {
                this._dynamicAllocation = value;
            }
        }

        public int Volume
        {
            get
            {
                return this._volume;
            }

            set
            {
                this._volume = value;
            }
        }

        public string VoiceOutput
        {
            get
            {
                return this._voiceOutput;
            }

            set
            {
                this._voiceOutput = value;
            }
        }

        public string PwmCurrent
        {
            get
            {
                return this._pwmCurrent;
            }

            set
            {
                this._pwmCurrent = value;
            }
        }

        public double SystemClock
        {
            get
            {
                return this._systemClock;
            }

            set
            {
                this._systemClock = value;
            }
        }

        public bool NoiseFilter
        {
            get
            {
                return this._noiseFilter;
            }

            set
            {
                this._noiseFilter = value;
            }
        }

        /// <summary>
        /// Of the three classes only this one declares CrossFade, so it is reachable only through
        /// an Ny7aDemoConfig reference unless IDemoConfig also exposes it.
        /// </summary>
        public bool CrossFade
        {
            get
            {
                return this._crossFade;
            }

            set
            {
                this._crossFade = value;
            }
        }
        public bool LinearVelocity
        {
            get
            {
                return this._linearVelocity;
            }

            set
            {
                this._linearVelocity = value;
            }
        }
     
        public double TimeInterval
        {
            get
            {
                return this._timeInterval;
            }

            set
            {
                this._timeInterval = value;
            }
        }

        public double TimeBase
        {
            get
            {
                return this._timeBase;
            }

            set
            {
                this._timeBase = value;
            }
        }

        /// <summary>
        /// Returns the stored value directly; 50.0 unless a caller has set it.
        /// </summary>
        public double DecayTime
        {
            get
            {
                return _decayTime;
            }

            set
            {
                this._decayTime = value;
            }
        }

        #endregion
    }
}
