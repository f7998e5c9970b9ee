/*
 * Defines one settings class per chip family behind the shared IDemoSetting contract, each holding
 * that family's demo options with defaults from property initializers, field initializers or a
 * constructor. Callers keep them in a DemoSettings list and mark one as Current. Clone makes an
 * independent copy one value at a time. Most classes add an Equals(IDemoSetting) overload that
 * casts with 'as' and compares option by option. That overload is not an override of object.Equals
 * and none of the classes implements IEquatable, so List.Contains, IndexOf and dictionaries still
 * use reference equality.
 */
using System.Collections.Generic;

namespace Q_Midi
{
    /// <summary>
    /// Holds only a name, which comes from the property initializer, so a new instance reads
    /// "NY2AB" until a caller assigns something else.
    /// </summary>
    public class Ny2abDemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; } = "NY2AB";

        #endregion

        #region Methods

        /// <summary>
        /// Returns a separate instance built by the parameterless constructor, so the copy's Name
        /// is the initializer value rather than this instance's Name; with no other state to carry,
        /// that is the whole copy.
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny2abDemoSetting result = new Ny2abDemoSetting();
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Same shape as the NY2AB class: a single Name that starts as "NY2C".
    /// </summary>
    public class Ny2cDemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; } = "NY2C";

        #endregion

        #region Methods

        /// <summary>
        /// Builds a new instance, so the copy always starts with the initializer name "NY2C"
        /// whatever this instance's Name holds.
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny2cDemoSetting result = new Ny2cDemoSetting();
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Adds one option, CreateDefaultIdbList, which starts true; Name again comes from the property
    /// initializer.
    /// </summary>
    public class Ny5DemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; } = "NY5";
        public bool CreateDefaultIdbList { get; set; } = true;

        #endregion

        #region Methods

        /// <summary>
        /// Copies CreateDefaultIdbList onto a fresh instance; Name is not assigned here, so a
        /// source renamed to anything else yields a clone named "NY5".
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny5DemoSetting result = new Ny5DemoSetting();

            result.CreateDefaultIdbList = CreateDefaultIdbList;

            return result;
        }

        #endregion
    }

    /// <summary>
    /// Unlike the classes above, Name has no initializer and is set in the constructor. Type and
    /// PwmCurrent have no initializer either, so a new instance holds the zero value of each enum
    /// until a caller assigns one.
    /// </summary>
    public class Ny5PlusDemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; }
        public ProjectType Type { get; set; }

        /// <summary>
        /// SystemClock defaults to 1000000.0 here, while NY6 uses 2000000.0 and NY7A and NY7BC use
        /// 4000000.0; Volume starts at 6 as in the other families.
        /// </summary>
        public int ToneSubpatchMaximum { get; set; } = 4;
        public bool DynamicAllocation { get; set; } = true;
        public int Volume { get; set; } = 6;
        public Ny5PlusVoiceOutput VoiceOutput { get; set; } = Ny5PlusVoiceOutput.AutoDetect;
        public PwmCurrent2 PwmCurrent { get; set; }
        public double SystemClock { get; set; } = 1000000.0;
        /// <summary>
        /// Has no initializer, so it is null on a new instance; code reading it must allow for
        /// null.
        /// </summary>
        public List<int> ConvertChannelNumbers { get; set; }
        /// <summary>
        /// EnableShiftPitch starts false while ShiftSemitone already holds 4, so the semitone value
        /// is set before shifting is turned on.
        /// </summary>
        public bool EnableShiftPitch { get; set; }
        public int ShiftSemitone { get; set; } = 4;
        public bool Encryption { get; set; } = true;
        public bool NoiseFilter { get; set; }
        public double TimeBase { get; set; } = 0.256;
        public bool LinearVelocity { get; set; }
        public double TimeInterval { get; set; } = 5.12;
        public double DecayTime { get; set; } = 50;

        /// <summary>
        /// Runs after the property initializers, so Name reads "NY5Plus" on every new instance; an
        /// object initializer or a later assignment can still replace it.
        /// </summary>
        public Ny5PlusDemoSetting()
        {
            Name = "NY5Plus";
        }

        /// <summary>
        /// Returns false for a null argument or one of another settings class, because the 'as'
        /// cast yields null. Otherwise all seven checks run even after a mismatch, and only Type,
        /// ToneSubpatchMaximum, DynamicAllocation, Volume, VoiceOutput, PwmCurrent and SystemClock
        /// decide the result. For example, two instances that differ only in TimeBase, 0.256
        /// against 0.5, compare equal.
        /// </summary>
        public bool Equals(IDemoSetting settings)
        {
            bool result = true;

            Ny5PlusDemoSetting target = settings as Ny5PlusDemoSetting;

            if (target == null)
            {
                result = false;
            }
            else
            {
                if (target.Type != this.Type)
                {
                    result = false;
                }

                if (target.ToneSubpatchMaximum != this.ToneSubpatchMaximum)
                {
                    result = false;
                }

                if (target.DynamicAllocation != this.DynamicAllocation)
                {
                    result = false;
                }

                if (target.Volume != this.Volume)
                {
                    result = false;
                }

                if (target.VoiceOutput != this.VoiceOutput)
                {
                    result = false;
                }

                if (target.PwmCurrent != this.PwmCurrent)
                {
                    result = false;
                }

                // SystemClock is a double compared with !=, so the values must match to the last
                // bit; two values taken from the same literal, such as 1000000.0, always do.
                if (target.SystemClock != this.SystemClock)
                {
                    result = false;
                }
            }

            return result;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Assigns Name explicitly, so a renamed source keeps its name instead of the "NY5Plus" the
        /// constructor just set.
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny5PlusDemoSetting result = new Ny5PlusDemoSetting();
            result.Name = this.Name;
            result.Type = this.Type;
            result.ToneSubpatchMaximum = this.ToneSubpatchMaximum;
            result.DynamicAllocation = this.DynamicAllocation;
            result.Volume = this.Volume;
            result.VoiceOutput = this.VoiceOutput;
            result.PwmCurrent = this.PwmCurrent;
            result.SystemClock = this.SystemClock;
            result.DecayTime = this.DecayTime;
            result.TimeBase = this.TimeBase;
            result.NoiseFilter = this.NoiseFilter;
            result.TimeInterval = this.TimeInterval;
            result.Encryption = this.Encryption;
            result.LinearVelocity = this.LinearVelocity;
            result.EnableShiftPitch = this.EnableShiftPitch;
            result.ShiftSemitone = this.ShiftSemitone;
            result.ConvertChannelNumbers = this.ConvertChannelNumbers == null ? null : new List<int>(this.ConvertChannelNumbers);

            return result;
        }
        #endregion
    }

    /// <summary>
    /// Same pattern as NY5Plus: the constructor sets Name, and the property initializers give
    /// SystemClock 2000000.0, TimeInterval 5.12, TimeBase 0.256 and DecayTime 50.
    /// </summary>
    public class Ny6DemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; }
        public bool DynamicAllocation { get; set; } = true;
        public int Volume { get; set; } = 6;
        public Ny6VoiceOutput VoiceOutput { get; set; } = Ny6VoiceOutput.AutoDetect;
        /// <summary>
        /// Has no initializer, so a new instance holds the zero value of the PwmCurrent enum; this
        /// family and NY7A use PwmCurrent, while NY5Plus and NX1 use PwmCurrent2.
        /// </summary>
        public PwmCurrent PwmCurrent { get; set; }
        public double SystemClock { get; set; } = 2000000.0;
        public bool NoiseFilter { get; set; }
        public bool Encryption { get; set; } = true;
        public bool LinearVelocity { get; set; }
        public double TimeInterval { get; set; } = 5.12;
        public double TimeBase { get; set; } = 0.256;
        public double DecayTime { get; set; } = 50;

        public Ny6DemoSetting()
        {
            Name = "NY6";
        }

        /// <summary>
        /// Returns false for null or a non-NY6 argument. Otherwise it compares every option except
        /// Name, each by exact equality. It keeps checking after the first difference, so the order
        /// of the checks never changes the result.
        /// </summary>
        public bool Equals(IDemoSetting settings)
        {
            bool result = true;

            Ny6DemoSetting target = settings as Ny6DemoSetting;

            if (target == null)
            {
                result = false;
            }
            else
            {
                // DecayTime, TimeBase and TimeInterval are doubles compared exactly. A value set
                // from the same literal, such as 5.12, matches, but one reached by a different
                // calculation can differ in the last bit and compare unequal.
                if (target.DecayTime != this.DecayTime)
                {
                    result = false;
                }

                if (target.DynamicAllocation != this.DynamicAllocation)
                {
                    result = false;
                }

                if (target.Encryption != this.Encryption)
                {
                    result = false;
                }

                if (target.LinearVelocity != this.LinearVelocity)
                {
                    result = false;
                }

                if (target.NoiseFilter != this.NoiseFilter)
                {
                    result = false;
                }

                if (target.PwmCurrent != this.PwmCurrent)
                {
                    result = false;
                }

                if (target.SystemClock != this.SystemClock)
                {
                    result = false;
                }

                if (target.TimeBase != this.TimeBase)
                {
                    result = false;
                }

                if (target.TimeInterval != this.TimeInterval)
                {
                    result = false;
                }

                if (target.VoiceOutput != this.VoiceOutput)
                {
                    result = false;
                }

                if (target.Volume != this.Volume)
                {
                    result = false;
                }
            }

            return result;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies Name and all eleven options, so a clone compares equal to its source under Equals
        /// and can be edited without touching the source.
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny6DemoSetting result = new Ny6DemoSetting();
            result.Name = this.Name;

            result.DynamicAllocation = this.DynamicAllocation;
            result.Volume = this.Volume;
            result.VoiceOutput = this.VoiceOutput;
            result.PwmCurrent = this.PwmCurrent;
            result.SystemClock = this.SystemClock;
            result.NoiseFilter = this.NoiseFilter;
            result.Encryption = this.Encryption;
            result.LinearVelocity = this.LinearVelocity;
            result.TimeInterval = this.TimeInterval;
            result.TimeBase = this.TimeBase;
            result.DecayTime = this.DecayTime;

            return result;
        }
        #endregion
    }

    /// <summary>
    /// Same options as NY6 plus CrossFade, which starts false; SystemClock defaults to 4000000.0
    /// and the constructor sets Name to "NY7A".
    /// </summary>
    public class Ny7aDemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; }
        public bool DynamicAllocation { get; set; } = true;
        public int Volume { get; set; } = 6;
        public Ny7aVoiceOutput VoiceOutput { get; set; } = Ny7aVoiceOutput.AutoDetect;
        public PwmCurrent PwmCurrent { get; set; }
        public double SystemClock { get; set; } = 4000000.0;
        public bool NoiseFilter { get; set; }
        public bool Encryption { get; set; } = true;
        public bool CrossFade { get; set; }
        public bool LinearVelocity { get; set; }
        public double TimeInterval { get; set; } = 5.12;
        public double TimeBase { get; set; } = 0.256;
        public double DecayTime { get; set; } = 50;

        public Ny7aDemoSetting()
        {
            Name = "NY7A";
        }

        /// <summary>
        /// Follows the NY6 rule: false for null or another class; otherwise all twelve options
        /// except Name must match exactly, CrossFade included.
        /// </summary>
        public bool Equals(IDemoSetting settings)
        {
            bool result = true;

            Ny7aDemoSetting target = settings as Ny7aDemoSetting;

            if (target == null)
            {
                result = false;
            }
            else
            {
                if (target.CrossFade != this.CrossFade)
                {
                    result = false;
                }

                if (target.DecayTime != this.DecayTime)
                {
                    result = false;
                }

                if (target.DynamicAllocation != this.DynamicAllocation)
                {
                    result = false;
                }

                if (target.Encryption != this.Encryption)
                {
                    result = false;
                }

                if (target.LinearVelocity != this.LinearVelocity)
                {
                    result = false;
                }

                if (target.NoiseFilter != this.NoiseFilter)
                {
                    result = false;
                }

                if (target.PwmCurrent != this.PwmCurrent)
                {
                    result = false;
                }

                if (target.SystemClock != this.SystemClock)
                {
                    result = false;
                }

                if (target.TimeBase != this.TimeBase)
                {
                    result = false;
                }

                if (target.TimeInterval != this.TimeInterval)
                {
                    result = false;
                }

                if (target.VoiceOutput != this.VoiceOutput)
                {
                    result = false;
                }

                if (target.Volume != this.Volume)
                {
                    result = false;
                }
            }

            return result;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies Name and all twelve options, which keeps a clone equal to its source under
        /// Equals.
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny7aDemoSetting result = new Ny7aDemoSetting();
            result.Name = this.Name;

            result.DynamicAllocation = this.DynamicAllocation;
            result.Volume = this.Volume;
            result.VoiceOutput = this.VoiceOutput;
            result.PwmCurrent = this.PwmCurrent;
            result.SystemClock = this.SystemClock;
            result.NoiseFilter = this.NoiseFilter;
            result.Encryption = this.Encryption;
            result.CrossFade = this.CrossFade;
            result.LinearVelocity = this.LinearVelocity;
            result.TimeInterval = this.TimeInterval;
            result.TimeBase = this.TimeBase;
            result.DecayTime = this.DecayTime;
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Replaces PwmCurrent with PushPullGain, which defaults to 100. VoiceOutput defaults to
    /// PushPull rather than AutoDetect.
    /// </summary>
    public class Ny7bcDemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; }
        public bool DynamicAllocation { get; set; } = true;
        public int Volume { get; set; } = 6;
        public Ny7bcVoiceOutput VoiceOutput { get; set; } = Ny7bcVoiceOutput.PushPull;
        public double PushPullGain { get; set; } = 100;
        public double SystemClock { get; set; } = 4000000.0;
        public bool NoiseFilter { get; set; }
        public bool Encryption { get; set; } = true;
        public bool CrossFade { get; set; }
        public bool LinearVelocity { get; set; }
        public double TimeInterval { get; set; } = 5.12;
        public double TimeBase { get; set; } = 0.256;
        public double DecayTime { get; set; } = 50;

        public Ny7bcDemoSetting()
        {
            Name = "NY7BC";
        }

        /// <summary>
        /// Compares all twelve options except Name. PushPullGain is compared whatever VoiceOutput
        /// holds, whereas in NX1 the gain counts only in push-pull mode.
        /// </summary>
        public bool Equals(IDemoSetting settings)
        {
            bool result = true;

            Ny7bcDemoSetting target = settings as Ny7bcDemoSetting;

            if (target == null)
            {
                result = false;
            }
            else
            {
                if (target.CrossFade != this.CrossFade)
                {
                    result = false;
                }

                if (target.DecayTime != this.DecayTime)
                {
                    result = false;
                }

                if (target.DynamicAllocation != this.DynamicAllocation)
                {
                    result = false;
                }
                
                if (target.Encryption != this.Encryption)
                {
                    result = false;
                }
                
                if (target.LinearVelocity != this.LinearVelocity)
                {
                    result = false;
                }
                
                if (target.NoiseFilter != this.NoiseFilter)
                {
                    result = false;
                }
                
                if (target.PushPullGain != this.PushPullGain)
                {
                    result = false;
                }
                
                if (target.SystemClock != this.SystemClock)
                {
                    result = false;
                }
                
                if (target.TimeBase != this.TimeBase)
                {
                    result = false;
                }
                
                if (target.TimeInterval != this.TimeInterval)
                {
                    result = false;
                }
                
                if (target.VoiceOutput != this.VoiceOutput)
                {
                    result = false;
                }
                
                if (target.Volume != this.Volume)
                {
                    result = false;
                }

            }

            return result;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies Name and all twelve options, PushPullGain included, so the clone matches its
        /// source under Equals.
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny7bcDemoSetting result = new Ny7bcDemoSetting();
            result.Name = this.Name;

            result.DynamicAllocation = this.DynamicAllocation;
            result.Volume = this.Volume;
            result.VoiceOutput = this.VoiceOutput;
            result.PushPullGain = this.PushPullGain;
            result.SystemClock = this.SystemClock;
            result.NoiseFilter = this.NoiseFilter;
            result.Encryption = this.Encryption;
            result.CrossFade = this.CrossFade;
            result.LinearVelocity = this.LinearVelocity;
            result.TimeInterval = this.TimeInterval;
            result.TimeBase = this.TimeBase;
            result.DecayTime = this.DecayTime;

            return result;
        }
        #endregion
    }

    /// <summary>
    /// Has three options, with Oscillator defaulting to Osc_8000000 and both Tone1 and Tone2 to
    /// Point_4. Name comes from the initializer, and no constructor is declared.
    /// </summary>
    public class Ny8LDemoSetting : IDemoSetting
    {
        #region 屬性

        public string Name { get; set; } = "NY8L";
        public Ny8LOscillator Oscillator { get; set; } = Ny8LOscillator.Osc_8000000;
        public Ny8LTonePatchPoint Tone1 { get; set; } = Ny8LTonePatchPoint.Point_4;
        public Ny8LTonePatchPoint Tone2 { get; set; } = Ny8LTonePatchPoint.Point_4;

        #endregion      

        #region ULDemoSetting

        /// <summary>
        /// Compares only Oscillator, Tone1 and Tone2; Name plays no part, so a renamed copy still
        /// compares equal.
        /// </summary>
        public bool Equals(IDemoSetting settings)
        {
            bool result = true;

            Ny8LDemoSetting target = settings as Ny8LDemoSetting;

            if (target == null)
            {
                result = false;
            }
            else
            {
                if (target.Oscillator != this.Oscillator)
                {
                    result = false;
                }

                if (target.Tone1 != this.Tone1)
                {
                    result = false;
                }

                if (target.Tone2 != this.Tone2)
                {
                    result = false;
                }
            }

            return result;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Copies Name and the three options onto a fresh instance.
        /// </summary>
        public IDemoSetting Clone()
        {
            Ny8LDemoSetting result = new Ny8LDemoSetting();
            result.Name = this.Name;

            result.Oscillator = this.Oscillator;
            result.Tone1 = this.Tone1;
            result.Tone2 = this.Tone2;

            return result;
        }
        #endregion
    }

    public class Nx1DemoSetting : IDemoSetting
    {
        #region 屬性

        /// <summary>
        /// These backing fields have no initializers, so they start at false, zero or the enum's
        /// zero value; the remaining fields receive their defaults in the declarations further
        /// down.
        /// </summary>
        private bool _enableShiftPitch;
        private bool _enableCpuLoadingAnalysis;
        private Nx1IcBody _nx1IcBody;
        private int _cpuLoadingChannelCount;
        private PwmCurrent2 _pwmCurrent;
        private bool _noiseFilter;
        private bool _convertAllTimbres;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int Volume
        {
            get { return _volume; }
            set { _volume = value; }
        }

        public bool EnableShiftPitch
        {
            get { return _enableShiftPitch; }
            set { _enableShiftPitch = value; }
        }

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

        public Nx1IcBody Nx1IcBody
        {
            get { return _nx1IcBody; }
            set { _nx1IcBody = value; }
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

        /// <summary>
        /// Besides being compared itself, this value decides in Equals whether PwmCurrent with
        /// SpeakerImpedance, PushPullGain, or none of them are compared.
        /// </summary>
        public VoiceOutputModeEnum VoiceOutput
        {
            get { return _voiceOutput; }
            set { _voiceOutput = value; }
        }

        public double PushPullGain
        {
            get { return _pushPullGain; }
            set { _pushPullGain = value; }
        }

        public PwmCurrent2 PwmCurrent
        {
            get { return _pwmCurrent; }
            set { _pwmCurrent = value; }
        }

        public SpeakerImpedance SpeakerImpedance
        {
            get { return _speakerImpedance; }
            set { _speakerImpedance = value; }
        }

        public bool NoiseFilter
        {
            get { return _noiseFilter; }
            set { _noiseFilter = value; }
        }

        public bool DynamicAllocation
        {
            get { return _dynamicAllocation; }
            set { _dynamicAllocation = value; }
        }

        public DataStorage DataStorage
        {
            get { return _dataStorage; }
            set { _dataStorage = value; }
        }

        public SpiAccessMode SpiAccessMode
        {
            get { return _spiAccessMode; }
            set { _spiAccessMode = value; }
        }

        public bool ConvertAllTimbres
        {
            get { return _convertAllTimbres; }
            set { _convertAllTimbres = value; }
        }

        public int Interpolation
        {
            get { return _interpolation; }
            set { _interpolation = value; }
        }

        public bool Encryption
        {
            get
            {
                return _encryption;
            }
            set
            {
                _encryption = value;
            }
        }

        #endregion

        #region 宣告變數

        /// <summary>
        /// The high clock frequencies (Hz) that the NX1 OTP body runs at.
        /// </summary>
        public const double HighClock24MHz = 24000000.0;
        public const double HighClock16MHz = 16000000.0;
        public const double HighClock12MHz = 12000000.0;

        /// <summary>
        /// Field initializers run before the constructor body, so _name is empty only until the
        /// constructor sets it. The other defaults are 8 channels, sample rate 24000, push-pull
        /// output with gain 11, SpeakerImpedance.Ohm_8, SPI flash storage with single access mode,
        /// and interpolation 4.
        /// </summary>
        private string _name = string.Empty;
        private int _volume = 6;
        private int _shiftSemitone = 4;
        private double _highClockFrequency = 16000000.0;
        private double _sampleRate = 24000;
        private int _channelCount = 8;
        private VoiceOutputModeEnum _voiceOutput = VoiceOutputModeEnum.PushPull;
        private SpeakerImpedance _speakerImpedance = SpeakerImpedance.Ohm_8;
        private double _pushPullGain = 11;
        private bool _dynamicAllocation = true;
        private DataStorage _dataStorage = DataStorage.SpiFlash;
        private SpiAccessMode _spiAccessMode = SpiAccessMode.Single;
        private int _interpolation = 4;
        private bool _encryption = true;

        #endregion

        #region Nx1DemoSetting
        /// <summary>
        /// Replaces the empty _name with "NX1"; Clone later overwrites it with the source's name.
        /// </summary>
        public Nx1DemoSetting()
        {
            this._name = "NX1";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns false for null or a non-NX1 argument. Otherwise the output-related values are
        /// checked in one if-else chain, and the remaining options are all checked one by one after
        /// that chain.
        /// </summary>
        public bool Equals(IDemoSetting settings)
        {
            bool result = true;

            Nx1DemoSetting target = settings as Nx1DemoSetting;

            if (target == null)
            {
                result = false;
            }
            else
            {
                // A differing Nx1IcBody or VoiceOutput sets false and skips the rest of the chain.
                // Only when both match does the mode pick the extra values: in PWM mode PwmCurrent
                // and SpeakerImpedance must match, and in PushPull mode only PushPullGain. For
                // example, two push-pull settings with gain 11 and different PwmCurrent values
                // still pass this chain.
                if (target.Nx1IcBody != this.Nx1IcBody)
                {
                    result = false;
                }
                else if (target.VoiceOutput != this.VoiceOutput)
                {
                    result = false;
                }
                else if (target.VoiceOutput == VoiceOutputModeEnum.PWM)
                {
                    if (target.PwmCurrent != this.PwmCurrent)
                    {
                        result = false;
                    }
                    if (target.SpeakerImpedance != this.SpeakerImpedance)
                    {
                        result = false;
                    }
                }
                else if (target.VoiceOutput == VoiceOutputModeEnum.PushPull)
                {
                    if (target.PushPullGain != this.PushPullGain)
                    {
                        result = false;
                    }
                }

                // These checks run for every pair, whatever the chain above decided, so any single
                // difference among them still yields false.
                if (target.ChannelCount != this.ChannelCount)
                {
                    result = false;
                }

                if (target.DynamicAllocation != this.DynamicAllocation)
                {
                    result = false;
                }

                if (target.Encryption != this.Encryption)
                {
                    result = false;
                }

                if (target.HighClockFrequency != this.HighClockFrequency)
                {
                    result = false;
                }

                if (target.NoiseFilter != this.NoiseFilter)
                {
                    result = false;
                }

                if (target.SampleRate != this.SampleRate)
                {
                    result = false;
                }

                if (target.Volume != this.Volume)
                {
                    result = false;
                }

                if (target.EnableShiftPitch != this.EnableShiftPitch)
                {
                    result = false;
                }

                if (target.ShiftSemitone != this.ShiftSemitone)
                {
                    result = false;
                }

                if (target.EnableCpuLoadingAnalysis != this.EnableCpuLoadingAnalysis)
                {
                    result = false;
                }

                if (target.CpuLoadingChannelCount != this.CpuLoadingChannelCount)
                {
                    result = false;
                }

                if (target.DataStorage != this.DataStorage)
                {
                    result = false;
                }

                if (target.SpiAccessMode != this.SpiAccessMode)
                {
                    result = false;
                }

                if (target.ConvertAllTimbres != this.ConvertAllTimbres)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the backing fields directly and writes through the setters, which only store the
        /// value. Assigning Name replaces the "NX1" that the constructor set, so the clone keeps
        /// the source's name.
        /// </summary>
        public IDemoSetting Clone()
        {
            Nx1DemoSetting result = new Nx1DemoSetting();
            result.Name = this._name;

            result.Nx1IcBody = this._nx1IcBody;
            result.Volume = this._volume;
            result.EnableShiftPitch = this._enableShiftPitch;
            result.ShiftSemitone = this._shiftSemitone;
            result.EnableCpuLoadingAnalysis = this._enableCpuLoadingAnalysis;
            result.HighClockFrequency = this._highClockFrequency;
            result.SampleRate = this._sampleRate;
            result.ChannelCount = this._channelCount;
            result.VoiceOutput = this._voiceOutput;
            result.PushPullGain = this._pushPullGain;
            result.PwmCurrent = this._pwmCurrent;
            result.SpeakerImpedance = this._speakerImpedance;
            result.NoiseFilter = this._noiseFilter;
            result.DynamicAllocation = this._dynamicAllocation;
            result.Encryption = this._encryption;
            result.CpuLoadingChannelCount = this._cpuLoadingChannelCount;
            result.DataStorage = this._dataStorage;
            result.SpiAccessMode = this._spiAccessMode;
            result.ConvertAllTimbres = this._convertAllTimbres;
            result.Interpolation = this._interpolation;

            return result;
        }
        #endregion
    }

    /// <summary>
    /// The only contract that all settings classes share is a settable Name and Clone. Equals is
    /// declared separately in each class, so callers must cast to the concrete type to compare two
    /// settings.
    /// </summary>
    public interface IDemoSetting
    {
        string Name { get; set; }
        IDemoSetting Clone();
    }

    /// <summary>
    /// Nothing here keeps Current inside the list. It may be null or point at an object the list
    /// does not hold, and replacing a list entry leaves Current pointing at the old object.
    /// </summary>
    public class DemoSettings : List<IDemoSetting>
    {
        public IDemoSetting Current { get; set; }
    }
}
