/*
 * Backs a settings dialog whose editable options (clock, sample rate, channel count, voice output,
 * push-pull gain, volume, filter flags) are bindable properties. Initialize loads these options
 * from a Nx1DemoSetting, and the Ok and Cancel commands close the window with a dialog result.
 * Setters trigger one another: a clock or channel-count change runs rules that cap the channel
 * count and sample rate and switch which choices are enabled. A channel-count change also resets
 * the initial volume, so the order of assignments in Initialize decides the final values.
 * Push-pull gain is picked from a fixed list of PushPullGainItem entries that pair a stored code
 * with a label.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.ObjectModel;
using System.Windows;


namespace Q_Midi.ViewModel
{
    public class NxpDemoSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Default 6 matches what ResetInitialVolumeDefaultValue gives for the default 8 channels.
        /// </summary>
        private int _initialVolume = 6;
        /// <summary>
        /// Clock frequency in Hz; it picks the tier used by ValidateByHighClockFrequency and the
        /// exact 16 MHz and 24 MHz cases in the ChannelCount setter.
        /// </summary>
        private double _highClockFrequency = 16000000;
        private double _sampleRate = 24000;
        private int _channelCount = 8;
        private VoiceOutputModeEnum _voiceOutput = VoiceOutputModeEnum.PushPull;
        private bool _pushPullGainIsEnabled = true;
        /// <summary>
        /// Stored gain code, not the label number; 11 is the code of list entry 4, labelled "12
        /// (100%)".
        /// </summary>
        private int _pushPullGain = 11;
        private bool _noiseFilter;
        private bool _dynamicAllocation = true;
        private bool _isEngineerMode;
        private bool _tableIsVisible;
        /// <summary>
        /// Base dialog height, raised or lowered by 150 when TableIsVisible toggles.
        /// </summary>
        private double _windowHeight = 352;

        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        /// <summary>
        /// These enable flags start true, but the constructor's validation pass turns the 12- and
        /// 16-channel flags off for the default 16 MHz clock.
        /// </summary>
        private bool _midiChannel8IsEnabled = true;
        private bool _midiChannel12IsEnabled = true;
        private bool _midiChannel16IsEnabled = true;
        private bool _sampleRate24KHzIsEnabled = true;
        private bool _sampleRate32KHzIsEnabled = true;

        private ObservableCollection<PushPullGainItem> _pushPullGainItems;
        private PushPullGainItem _pushPullGainItem;

        public NxpDemoSettingViewModel()
        {
            // Listed from the highest code (15) down to 0, and each label's leading number is one
            // more than its code. Index 4 (code 11) is the fallback default used below and in
            // Initialize.
            _pushPullGainItems = new ObservableCollection<PushPullGainItem>
            {
                new PushPullGainItem(15, "16 (130%)"),
                new PushPullGainItem(14, "15"),
                new PushPullGainItem(13, "14"),
                new PushPullGainItem(12, "13"),
                new PushPullGainItem(11, "12 (100%)"),
                new PushPullGainItem(10, "11"),
                new PushPullGainItem(9, "10"),
                new PushPullGainItem(8, "9 (83%)"),
                new PushPullGainItem(7, "8"),
                new PushPullGainItem(6, "7"),
                new PushPullGainItem(5, "6 (66%)"),
                new PushPullGainItem(4, "5"),
                new PushPullGainItem(3, "4"),
                new PushPullGainItem(2, "3 (50%)"),
                new PushPullGainItem(1, "2"),
                new PushPullGainItem(0, "1 (40%)"),
            };

            _pushPullGainItem = _pushPullGainItems[4];
            // With the defaults (16 MHz, 8 channels, 24000) this takes the 16 MHz tier, so only
            // the 8-channel option stays enabled and 32 kHz is disabled.
            ValidateByHighClockFrequency();
        }

        /// <summary>
        /// Copies stored settings into the dialog. ChannelCount is set before the new clock is
        /// stored, so its setter applies rules for the previous clock, and
        /// ValidateByHighClockFrequency then reapplies the limits for the loaded clock.
        /// </summary>
        public void Initialize(Nx1DemoSetting settings, bool isEngineerMode)
        {
            NoiseFilter = settings.NoiseFilter;

            // The gain fields are set directly, so no change notifications are raised for
            // PushPullGain or PushPullGainItem here.
            _pushPullGain = (int)settings.PushPullGain;
            bool isFind = false;
            foreach (var item in _pushPullGainItems)
            {
                if (item.Value == _pushPullGain)
                {
                    _pushPullGainItem = item;
                    isFind = true;
                    break;
                }
            }
            // A stored code with no matching entry falls back to code 11 and overwrites
            // _pushPullGain so the two fields agree.
            if (!isFind)
            {
                _pushPullGainItem = _pushPullGainItems[4];
                _pushPullGain = _pushPullGainItem.Value;
            }

            // Any output mode other than DAC is loaded as PushPull, which also keeps
            // PushPullGainIsEnabled in step through the VoiceOutput setter.
            if (settings.VoiceOutput == VoiceOutputModeEnum.DAC)
                VoiceOutput = VoiceOutputModeEnum.DAC;
            else
                VoiceOutput = VoiceOutputModeEnum.PushPull;

            SampleRate = settings.SampleRate;
            ChannelCount = settings.ChannelCount;

            // Written to the field, not through the setter, so validation runs exactly once below
            // even when the loaded clock equals the current one.
            _highClockFrequency = settings.HighClockFrequency;
            RaisePropertyChanged(nameof(HighClockFrequency));
            ValidateByHighClockFrequency();

            // Set last because setting ChannelCount and the validation pass can reset
            // InitialVolume to a channel-based default, and the stored volume must win.
            InitialVolume = settings.Volume;
            IsEngineerMode = isEngineerMode;
        }

        /// <summary>
        /// Created once on first access and then reused for later bindings.
        /// </summary>
        public RelayCommand<Window> OkCommand => _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk, false));

        /// <summary>
        /// Setting DialogResult only works on a window opened with ShowDialog, where it also
        /// reports true to the caller. A null parameter does nothing.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        public RelayCommand<Window> CancelCommand => _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel, false));

        /// <summary>
        /// Same as ExecuteOk but reports false, so the caller can discard the edits.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        #region Property

        public int InitialVolume
        {
            get => _initialVolume;
            set
            {
                if (_initialVolume == value)
                    return;

                _initialVolume = value;
                RaisePropertyChanged(nameof(InitialVolume));
            }
        }


        public double HighClockFrequency
        {
            get => _highClockFrequency;
            set
            {
                if (_highClockFrequency == value)
                    return;

                _highClockFrequency = value;
                RaisePropertyChanged(nameof(HighClockFrequency));
                ValidateByHighClockFrequency();
            }
        }

        public double SampleRate
        {
            get => _sampleRate;
            set
            {
                if (_sampleRate == value)
                    return;

                _sampleRate = value;
                RaisePropertyChanged(nameof(SampleRate));
            }
        }

        public int ChannelCount
        {
            get => _channelCount;
            set
            {
                if (_channelCount == value)
                    return;

                _channelCount = value;
                RaisePropertyChanged(nameof(ChannelCount));

                // Uses exact equality, so clocks such as 20 MHz fall to the final branch and
                // enable both sample rates. Example: at 16 MHz, choosing 8 channels with the rate
                // at 32000 lowers it to 24000 and disables 32 kHz.
                if (_highClockFrequency == 16000000)
                {
                    if (_channelCount == 8)
                    {
                        if (_sampleRate > 24000)
                            SampleRate = 24000;

                        SampleRate24KHzIsEnabled = true;
                        SampleRate32KHzIsEnabled = false;
                    }
                    else
                    {
                        SampleRate24KHzIsEnabled = true;
                        SampleRate32KHzIsEnabled = true;
                    }

                }
                else if (_highClockFrequency == 24000000)
                {
                    // At 24 MHz, 16 channels force the rate to 16000 even when it was lower, and
                    // both higher rates are disabled.
                    if (_channelCount == 16)
                    {
                        if (_sampleRate != 16000)
                            SampleRate = 16000;

                        SampleRate24KHzIsEnabled = false;
                        SampleRate32KHzIsEnabled = false;
                    }
                    else if (_channelCount == 12)
                    {
                        SampleRate24KHzIsEnabled = true;
                        SampleRate32KHzIsEnabled = true;
                    }
                    else
                    {
                        SampleRate24KHzIsEnabled = true;
                        SampleRate32KHzIsEnabled = true;
                    }
                }
                else
                {
                    SampleRate24KHzIsEnabled = true;
                    SampleRate32KHzIsEnabled = true;
                }

                // Runs after every real change, so switching channels discards a hand-set volume
                // unless it is set again afterwards.
                ResetInitialVolumeDefaultValue(_channelCount);
            }
        }

        public VoiceOutputModeEnum VoiceOutput
        {
            get => _voiceOutput;
            set
            {
                if (_voiceOutput == value)
                    return;

                _voiceOutput = value;
                RaisePropertyChanged(nameof(VoiceOutput));

                // The gain selector is active only in PushPull mode.
                if (_voiceOutput == VoiceOutputModeEnum.PushPull)
                    PushPullGainIsEnabled = true;
                else
                    PushPullGainIsEnabled = false;
            }
        }

        public bool PushPullGainIsEnabled
        {
            get => _pushPullGainIsEnabled;
            set
            {
                if (_pushPullGainIsEnabled == value)
                    return;

                _pushPullGainIsEnabled = value;
                RaisePropertyChanged(nameof(PushPullGainIsEnabled));
            }
        }

        public int PushPullGain
        {
            get => _pushPullGain;
            set
            {
                if (_pushPullGain == value)
                    return;

                _pushPullGain = value;
                RaisePropertyChanged(nameof(PushPullGain));
            }
        }

        public ObservableCollection<PushPullGainItem> PushPullGainItems
        {
            get => _pushPullGainItems;
            set
            {
                if (_pushPullGainItems == value)
                    return;

                _pushPullGainItems = value;
                RaisePropertyChanged(nameof(PushPullGainItems));
            }
        }

        /// <summary>
        /// The selected list entry; the setter copies its code into _pushPullGain without raising
        /// PushPullGain, so the value must not be null.
        /// </summary>
        public PushPullGainItem PushPullGainItem
        {
            get => _pushPullGainItem;
            set
            {
                if (_pushPullGainItem == value)
                    return;

                _pushPullGainItem = value;
                RaisePropertyChanged(nameof(PushPullGainItem));
                _pushPullGain = _pushPullGainItem.Value;
            }
        }

        public bool NoiseFilter
        {
            get => _noiseFilter;
            set
            {
                if (_noiseFilter == value)
                    return;

                _noiseFilter = value;
                RaisePropertyChanged(nameof(NoiseFilter));
            }
        }

        public bool DynamicAllocation
        {
            get => _dynamicAllocation;
            set
            {
                if (_dynamicAllocation == value)
                    return;

                _dynamicAllocation = value;
                RaisePropertyChanged(nameof(DynamicAllocation));
            }
        }

        public bool IsEngineerMode
        {
            get => _isEngineerMode;
            set
            {
                if (_isEngineerMode == value)
                    return;

                _isEngineerMode = value;
                RaisePropertyChanged(nameof(IsEngineerMode));
            }
        }

        public bool MidiChannel8IsEnabled
        {
            get => _midiChannel8IsEnabled;
            set
            {
                if (_midiChannel8IsEnabled == value)
                    return;

                _midiChannel8IsEnabled = value;
                RaisePropertyChanged(nameof(MidiChannel8IsEnabled));
            }
        }

        public bool MidiChannel12IsEnabled
        {
            get => _midiChannel12IsEnabled;
            set
            {
                if (_midiChannel12IsEnabled == value)
                    return;

                _midiChannel12IsEnabled = value;
                RaisePropertyChanged(nameof(MidiChannel12IsEnabled));
            }
        }

        public bool MidiChannel16IsEnabled
        {
            get => _midiChannel16IsEnabled;
            set
            {
                if (_midiChannel16IsEnabled == value)
                    return;

                _midiChannel16IsEnabled = value;
                RaisePropertyChanged(nameof(MidiChannel16IsEnabled));
            }
        }

        public bool SampleRate24KHzIsEnabled
        {
            get => _sampleRate24KHzIsEnabled;
            set
            {
                if (_sampleRate24KHzIsEnabled == value)
                    return;

                _sampleRate24KHzIsEnabled = value;
                RaisePropertyChanged(nameof(SampleRate24KHzIsEnabled));
            }
        }

        public bool SampleRate32KHzIsEnabled
        {
            get => _sampleRate32KHzIsEnabled;
            set
            {
                if (_sampleRate32KHzIsEnabled == value)
                    return;

                _sampleRate32KHzIsEnabled = value;
                RaisePropertyChanged(nameof(SampleRate32KHzIsEnabled));
            }
        }

        public double WindowHeight
        {
            get => _windowHeight;
            set
            {
                if (_windowHeight == value)
                    return;

                _windowHeight = value;
                RaisePropertyChanged(nameof(WindowHeight));
            }
        }

        public bool TableIsVisible
        {
            get => _tableIsVisible;
            set
            {
                if (_tableIsVisible == value)
                    return;

                _tableIsVisible = value;
                RaisePropertyChanged(nameof(TableIsVisible));

                // The height is changed by the field and announced once. The early return stops
                // repeated sets from stacking, so 352 goes to 502 and back to 352.
                if (_tableIsVisible == true)
                    _windowHeight = _windowHeight + 150;
                else
                    _windowHeight = _windowHeight - 150;
                RaisePropertyChanged(nameof(WindowHeight));
            }
        }

        #endregion

        #region Support

        /// <summary>
        /// Checks the clock in ascending tiers (at most 12 MHz, 16 MHz, 24 MHz, above) and caps
        /// channels through the ChannelCount setter. That setter call also reruns its own rules and
        /// the volume reset. Example: moving to 12 MHz with 8 channels sets 4 channels, its setter
        /// enables both rates (12 MHz is neither special clock), and the volume becomes 8.
        /// </summary>
        private void ValidateByHighClockFrequency()
        {
            // In this lowest tier the sample-rate flags are left as they were.
            if (_highClockFrequency <= 12000000)
            {
                if (_channelCount > 4)
                    ChannelCount = 4;

                MidiChannel8IsEnabled = false;
                MidiChannel12IsEnabled = false;
                MidiChannel16IsEnabled = false;
            }
            else if (_highClockFrequency <= 16000000)
            {
                MidiChannel8IsEnabled = true;
                if (_channelCount > 8)
                {
                    // The ChannelCount setter may already have lowered the rate at exactly 16 MHz.
                    // The next check covers clocks between 12 and 16 MHz, where the setter does
                    // not.
                    ChannelCount = 8;

                    if (_sampleRate > 24000)
                        SampleRate = 24000;
                }
                MidiChannel12IsEnabled = false;
                MidiChannel16IsEnabled = false;

                // Also applies when 8 channels were already selected, so 32 kHz stays disabled for
                // 8 channels in this tier.
                if (_channelCount == 8)
                {
                    if (_sampleRate > 24000)
                        SampleRate = 24000;
                    SampleRate32KHzIsEnabled = false;
                }
            }
            else if (_highClockFrequency <= 24000000)
            {
                MidiChannel8IsEnabled = true;
                MidiChannel12IsEnabled = true;
                MidiChannel16IsEnabled = true;

                if (_channelCount == 16)
                {
                    // Unlike the setter's exact 24 MHz rule, this only lowers a rate above 16000
                    // and keeps a lower one.
                    if (_sampleRate > 16000)
                        SampleRate = 16000;
                    SampleRate24KHzIsEnabled = false;
                    SampleRate32KHzIsEnabled = false;
                }
                else if (_channelCount == 12)
                {
                    SampleRate24KHzIsEnabled = true;
                    SampleRate32KHzIsEnabled = true;
                }
                else
                {
                    SampleRate24KHzIsEnabled = true;
                    SampleRate32KHzIsEnabled = true;
                }
            }
            else
            {
                MidiChannel8IsEnabled = true;
                MidiChannel12IsEnabled = true;
                MidiChannel16IsEnabled = true;
                SampleRate24KHzIsEnabled = true;
                SampleRate32KHzIsEnabled = true;
            }
        }

        /// <summary>
        /// Maps 4, 8, 12 and 16 channels to volumes 8, 6, 5 and 4. Any other count leaves
        /// InitialVolume unchanged.
        /// </summary>
        private void ResetInitialVolumeDefaultValue(int midiChannelCount)
        {
            if (midiChannelCount == 4)
            {
                InitialVolume = 8;
            }
            else if (midiChannelCount == 8)
            {
                InitialVolume = 6;
            }
            else if (midiChannelCount == 12)
            {
                InitialVolume = 5;
            }
            else if (midiChannelCount == 16)
            {
                InitialVolume = 4;
            }
        }

        #endregion
    }

    /// <summary>
    /// One entry of the gain list: Value is the code written back to settings and Text is the label
    /// shown to the user.
    /// </summary>
    public class PushPullGainItem
    {
        public int Value { get; set; }
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Parameterless constructor leaves Value at 0 and Text empty.
        /// </summary>
        public PushPullGainItem()
        {
        }

        public PushPullGainItem(int value, string text)
        {
            Value = value;
            Text = text;
        }
    }
}
