/*
 * Backs the NX1 demo settings dialog. It holds the chip body, clock, output, channel, sample-rate,
 * volume and transpose choices as bindable properties, and the OK and Cancel commands close the
 * window with a dialog result. Initialize copies a stored Nx1DemoSetting into the fields; after
 * that, the chip-body setter derives storage, SPI mode, clock and interpolation defaults whenever
 * the user picks another body. CPU loading is estimated on BackgroundWorkers and shown as a
 * percentage, a text and a red or green brush. One worker asks MidiUtility for each selected MIDI
 * file; the other scales fixed tables keyed by clock frequency. Changing clock, sample rate or
 * channel count clears any estimate already shown.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Audio.Midi;
using Q_Midi.Service;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
    public class NxpDemoSettingViewModel2 : ViewModelBase
    {
        /// <summary>
        /// Fills the fixed choice lists and selects their defaults before any binding reads them.
        /// Initialize may later overwrite many of these selections with stored values, but it
        /// leaves the CPU loading channel choices untouched.
        /// </summary>
        public NxpDemoSettingViewModel2()
        {
            // The list holds the enum description strings in a fixed order, not Nx1IcBody values,
            // while the Nx1IcBody property itself holds the enum.
            _nx1IcBodyItems = new ObservableCollection<string>();
            string nx1OTP = EnumUtility.GetDescription(Nx1IcBody.NX1OTP);
            string nx11FS21A = EnumUtility.GetDescription(Nx1IcBody.NX11FS21A);
            string nx11FS22B = EnumUtility.GetDescription(Nx1IcBody.NX11FS22B);
            string nx11FS23A = EnumUtility.GetDescription(Nx1IcBody.NX11FS23A);
            string nx13FM54A = EnumUtility.GetDescription(Nx1IcBody.NX13FM54A);
            string nx13FS51A = EnumUtility.GetDescription(Nx1IcBody.NX13FS51A);
            _nx1IcBodyItems.Add(nx1OTP);
            _nx1IcBodyItems.Add(nx11FS21A);
            _nx1IcBodyItems.Add(nx11FS22B);
            _nx1IcBodyItems.Add(nx11FS23A);
            _nx1IcBodyItems.Add(nx13FM54A);
            _nx1IcBodyItems.Add(nx13FS51A);

            // Initial volume choices run from 1 to 15 inclusive.
            _initialVolumes = new List<int>();
            for (int i = 1; i <= 15; i++)
            {
                _initialVolumes.Add(i);
            }

            // Semitone choices run from 1 to 12; index 3 holds 4, the same value the field starts
            // with.
            _shiftSemitones = new List<int>();
            for (int i = 1; i <= 12; i++)
            {
                _shiftSemitones.Add(i);
            }
            _shiftSemitone = _shiftSemitones[3];

            // Values run from 15 down to 0, so the highest gain is listed first. The label text is
            // for display only; the Value is what ends up in _pushPullGain and is matched in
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
                new PushPullGainItem(0, "1 (40%)")
            };
            // Index 4 holds value 11, the same as the initial _pushPullGain. Writing the field
            // skips the setter, so no notification fires and _pushPullGain is not touched.
            _pushPullGainItem = _pushPullGainItems[4];

            // Drives the table-based estimate. WorkerReportsProgress must be on, or ReportProgress
            // throws InvalidOperationException.
            _loadingBackgroundWorker = new BackgroundWorker();
            _loadingBackgroundWorker.WorkerReportsProgress = true;
            _loadingBackgroundWorker.DoWork += LoadingBackgroundWorker_DoWork;
            _loadingBackgroundWorker.ProgressChanged += LoadingBackgroundWorker_ProgressChanged;
            _loadingBackgroundWorker.RunWorkerCompleted += LoadingBackgroundWorker_RunWorkerCompleted;

            // Drives the per-file estimate started by EstimateLoadingCommand. Its handlers are
            // attached once here and reused for every run.
            _loadingBackgroundWorker2 = new BackgroundWorker();
            _loadingBackgroundWorker2.WorkerReportsProgress = true;
            _loadingBackgroundWorker2.DoWork += LoadingBackgroundWorker2_DoWork;
            _loadingBackgroundWorker2.ProgressChanged += LoadingBackgroundWorker2_ProgressChanged;
            _loadingBackgroundWorker2.RunWorkerCompleted += LoadingBackgroundWorker2_RunWorkerCompleted;

            // CPU loading analysis offers channels 1 through 16, and the last item, 16, is
            // selected to match the field default.
            for (int chCount = 1; chCount <= 16; chCount++)
            {
                _cpuLoadingChannelItems.Add(chCount);
            }
            _cpuLoadingChannel = _cpuLoadingChannelItems[_cpuLoadingChannelItems.Count - 1];
        }

        #region -Commands-

        private RelayCommand<RoutedEventArgs> _enableShiftPitchChecked;
        public RelayCommand<RoutedEventArgs> EnableShiftPitchCheckedCommand
        {
            get
            {
                // Created on first read and cached, so every binding shares one command instance.
                return _enableShiftPitchChecked ?? (_enableShiftPitchChecked = new RelayCommand<RoutedEventArgs>(ExecuteEnableShiftPitchChecked));
            }
        }

        /// <summary>
        /// Shows a warning only when shift pitch is enabled. The message service text 1059 is
        /// filled with the current semitone value, for example "4" on a fresh dialog.
        /// </summary>
        private void ExecuteEnableShiftPitchChecked(RoutedEventArgs e)
        {
            if (_enableShiftPitch)
            {
                string content = MessageService.GetMessage(1059, _shiftSemitone.ToString());
                MessageBox.Show(content, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private RelayCommand<Window> _ok;
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        /// <summary>
        /// Setting DialogResult to true is what a ShowDialog caller reads back. WPF throws
        /// InvalidOperationException if the window was not opened with ShowDialog. A null
        /// parameter, as from an unbound CommandParameter, makes the command do nothing.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private RelayCommand<Window> _cancel;
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        /// <summary>
        /// Mirrors ExecuteOk but reports false, so a ShowDialog caller sees the dialog as
        /// cancelled.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        #endregion

        #region -Properties-

        private ObservableCollection<string> _nx1IcBodyItems = new ObservableCollection<string>();
        public ObservableCollection<string> Nx1IcBodyItems
        {
            get { return _nx1IcBodyItems; }
            set
            {
                if (_nx1IcBodyItems == value)
                {
                    return;
                }

                _nx1IcBodyItems = value;
                RaisePropertyChanged("Nx1IcBodyItems");
            }
        }

        private Nx1IcBody _nx1IcBody;
        public Nx1IcBody Nx1IcBody
        {
            get { return _nx1IcBody; }
            set
            {
                if (_nx1IcBody == value)
                {
                    return;
                }

                // This runs before the field is assigned, so RefreshInterpolations still sees the
                // previous body in _nx1IcBody. That is how it tells a move away from NX1OTP
                // (interpolation becomes 16) from a move between two other bodies (the current
                // interpolation is kept).
                RefreshInterpolations(value);

                _nx1IcBody = value;
                RaisePropertyChanged("Nx1IcBody");

                // The four enable and visibility properties have no fields and are computed from
                // _nx1IcBody. They must be re-announced after it changes, or bound controls keep
                // their old state.
                RefreshEnableVisibility();

                // Each body forces its own storage, SPI and clock values, overwriting what the
                // user had chosen. For example, NX11FS22B gives PWM output, embedded flash, quad
                // SPI and a 40 MHz NX11 clock, while NX11FS21A differs only in using single SPI.
                // Only NX1OTP writes HighClockFrequency, the field the table estimate reads.
                if (_nx1IcBody == Nx1IcBody.NX1OTP)
                {
                    DataStorage = DataStorage.SpiFlash;
                    SpiAccessMode = SpiAccessMode.Single;
                    // Going through the HighClockFrequency setter also clears any loading estimate
                    // on screen.
                    HighClockFrequency = 16000000d;
                }
                else if (_nx1IcBody == Nx1IcBody.NX11FS21A || _nx1IcBody == Nx1IcBody.NX11FS22B || _nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    VoiceOutputNx1F = VoiceOutputModeEnum.PWM;
                    DataStorage = DataStorage.EmbeddedFlash;
                    if (_nx1IcBody == Nx1IcBody.NX11FS21A)
                    {
                        SpiAccessMode = SpiAccessMode.Single;
                    }
                    else
                    {
                        SpiAccessMode = SpiAccessMode.Quad;
                    }
                    
                    HighClockFrequencyNx11F = 40000000d;
                }
                else if (_nx1IcBody == Nx1IcBody.NX13FM54A)
                {
                    DataStorage = DataStorage.SpiFlash;
                    SpiAccessMode = SpiAccessMode.Single;
                    HighClockFrequencyNx1213F = 48000000d;
                }
                else if (_nx1IcBody == Nx1IcBody.NX13FS51A)
                {
                    DataStorage = DataStorage.SpiFlash;
                    SpiAccessMode = SpiAccessMode.Quad;
                    HighClockFrequencyNx1213F = 48000000d;
                }

                // NX1OTP turns off ConvertAllTimbres on top of its other defaults; the other
                // bodies leave that flag as it was.
                if (_nx1IcBody == Nx1IcBody.NX1OTP)
                {
                    ConvertAllTimbres = false;
                }
            }
        }

        /// <summary>
        /// Must follow every write to _nx1IcBody, including the direct field write in Initialize,
        /// because the four properties it announces are derived rather than stored.
        /// </summary>
        private void RefreshEnableVisibility()
        {
            RaisePropertyChanged("EnableNX1EF");
            RaisePropertyChanged("VisibleNX1EF");
            RaisePropertyChanged("EnableNX1213");
            RaisePropertyChanged("VisibleNX1213");
        }

        /// <summary>
        /// True only for the three NX11 bodies; NX1OTP and both NX13 bodies give false.
        /// </summary>
        public bool EnableNX1EF
        {
            get
            {
                if (_nx1IcBody == Nx1IcBody.NX11FS21A || _nx1IcBody == Nx1IcBody.NX11FS22B || _nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Same test as EnableNX1EF. Collapsed is returned instead of Hidden, so the hidden NX11
        /// controls take no layout space.
        /// </summary>
        public Visibility VisibleNX1EF
        {
            get
            {
                if (_nx1IcBody == Nx1IcBody.NX11FS21A || _nx1IcBody == Nx1IcBody.NX11FS22B || _nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True only for NX13FM54A and NX13FS51A.
        /// </summary>
        public bool EnableNX1213
        {
            get
            {
                if (_nx1IcBody == Nx1IcBody.NX13FM54A || _nx1IcBody == Nx1IcBody.NX13FS51A)
                {
                    return true;
                }

                return false;
            }
        }

        public Visibility VisibleNX1213
        {
            get
            {
                if (_nx1IcBody == Nx1IcBody.NX13FM54A || _nx1IcBody == Nx1IcBody.NX13FS51A)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clock in hertz for the NX13 bodies. 48 MHz is the default here, in the body setter, and
        /// as the fallback in Initialize.
        /// </summary>
        double _highClockFrequencyNx1213F = 48000000d;
        public double HighClockFrequencyNx1213F
        {
            get { return _highClockFrequencyNx1213F; }
            set
            {
                if (_highClockFrequencyNx1213F == value)
                {
                    return;
                }

                _highClockFrequencyNx1213F = value;
                RaisePropertyChanged("HighClockFrequencyNx1213F");
            }
        }

        /// <summary>
        /// Clock in hertz for the NX11 bodies. The body setter and the fallback in Initialize both
        /// use 40 MHz.
        /// </summary>
        double _highClockFrequencyNx11F = 40000000d;
        public double HighClockFrequencyNx11F
        {
            get { return _highClockFrequencyNx11F; }
            set
            {
                if (_highClockFrequencyNx11F == value)
                {
                    return;
                }

                _highClockFrequencyNx11F = value;
                RaisePropertyChanged("HighClockFrequencyNx11F");
            }
        }

        /// <summary>
        /// Output mode used by the NX11 and NX13 bodies; NX1OTP uses VoiceOutput instead.
        /// </summary>
        VoiceOutputModeEnum _voiceOutputNx1F = VoiceOutputModeEnum.PWM;
        public VoiceOutputModeEnum VoiceOutputNx1F
        {
            get { return _voiceOutputNx1F; }
            set
            {
                if (_voiceOutputNx1F == value)
                {
                    return;
                }
                _voiceOutputNx1F = value;
                RaisePropertyChanged("VoiceOutputNx1F");
            }
        }

        /// <summary>
        /// Restored from settings only for bodies other than NX1OTP.
        /// </summary>
        PwmCurrent2 _pwmCurrentNx1F;
        public PwmCurrent2 PwmCurrentNx1F
        {
            get { return _pwmCurrentNx1F; }
            set
            {
                if (_pwmCurrentNx1F == value)
                {
                    return;
                }

                _pwmCurrentNx1F = value;
                RaisePropertyChanged("PwmCurrentNx1F");
            }
        }

        SpeakerImpedance _speakerImpedance = SpeakerImpedance.Ohm_8;
        public SpeakerImpedance SpeakerImpedance
        {
            get { return _speakerImpedance; }
            set
            {
                if (_speakerImpedance == value)
                {
                    return;
                }
                _speakerImpedance = value;
                RaisePropertyChanged("SpeakerImpedance");
            }
        }

        private List<int> _initialVolumes = new List<int>();
        public List<int> InitialVolumes
        {
            get
            {
                return _initialVolumes;
            }

            set
            {
                if (_initialVolumes == value)
                {
                    return;
                }

                _initialVolumes = value;
                RaisePropertyChanged("InitialVolumes");
            }
        }

        /// <summary>
        /// The default of 6 matches what ResetInitialVolumeDefaultValue gives for the default of 8
        /// channels.
        /// </summary>
        int _initialVolume = 6;
        public int InitialVolume
        {
            get { return _initialVolume; }
            set
            {
                if (_initialVolume == value)
                {
                    return;
                }
                _initialVolume = value;
                RaisePropertyChanged("InitialVolume");
            }
        }

        /// <summary>
        /// Starts with only 4, the single choice RefreshInterpolations allows for NX1OTP.
        /// </summary>
        private List<int> _interpolations = new List<int> { 4 };
        public List<int> Interpolations
        {
            get
            {
                return _interpolations;
            }

            set
            {
                if (_interpolations == value)
                {
                    return;
                }

                _interpolations = value;
                RaisePropertyChanged("Interpolations");
            }
        }

        /// <summary>
        /// A bound selector can only show this value if it is in Interpolations. For NX1OTP,
        /// RefreshInterpolations keeps that true by forcing index 0.
        /// </summary>
        int _interpolation = 4;
        public int Interpolation
        {
            get { return _interpolation; }
            set
            {
                if (_interpolation == value)
                {
                    return;
                }
                _interpolation = value;
                RaisePropertyChanged("Interpolation");
            }
        }

        /// <summary>
        /// Rebuilds the interpolation choices for the body about to be selected. It writes the
        /// fields directly, then raises both notifications so the list and the selection refresh
        /// together. NX1OTP gets only 4 and its selection is forced to 4. Any other body gets 4, 8,
        /// 16 and 32.
        /// </summary>
        private void RefreshInterpolations(Nx1IcBody nx1IcBody)
        {
            if (nx1IcBody == Nx1IcBody.NX1OTP)
            {
                _interpolations = new List<int> { 4 };
                _interpolation = _interpolations[0];
            }
            else
            {
                _interpolations = new List<int> { 4, 8, 16, 32 };
                // _nx1IcBody is still the previous body here. Coming from NX1OTP, the selection
                // becomes 16; between two other bodies the present value stays, and it is already
                // one of the four choices.
                if (_nx1IcBody == Nx1IcBody.NX1OTP)
                {
                    _interpolation = _interpolations[2];
                }
            }

            RaisePropertyChanged("Interpolations");
            RaisePropertyChanged("Interpolation");
        }

        /// <summary>
        /// ExecuteEnableShiftPitchChecked reads this to decide whether to show its warning.
        /// </summary>
        bool _enableShiftPitch = false;
        public bool EnableShiftPitch
        {
            get { return _enableShiftPitch; }
            set
            {
                if (_enableShiftPitch == value)
                {
                    return;
                }
                _enableShiftPitch = value;
                RaisePropertyChanged("EnableShiftPitch");
            }
        }

        bool _enableCpuLoadingAnalysis = false;
        public bool EnableCpuLoadingAnalysis
        {
            get { return _enableCpuLoadingAnalysis; }
            set
            {
                if (_enableCpuLoadingAnalysis == value)
                {
                    return;
                }
                _enableCpuLoadingAnalysis = value;
                RaisePropertyChanged("EnableCpuLoadingAnalysis");
            }
        }

        private List<int> _shiftSemitones = new List<int>();
        public List<int> ShiftSemitones
        {
            get
            {
                return _shiftSemitones;
            }

            set
            {
                if (_shiftSemitones == value)
                {
                    return;
                }

                _shiftSemitones = value;
                RaisePropertyChanged("ShiftSemitones");
            }
        }

        /// <summary>
        /// Initial value 4. Initialize replaces it only when the stored settings have shift pitch
        /// enabled.
        /// </summary>
        int _shiftSemitone = 4;
        public int ShiftSemitone
        {
            get { return _shiftSemitone; }
            set
            {
                if (_shiftSemitone == value)
                {
                    return;
                }
                _shiftSemitone = value;
                RaisePropertyChanged("ShiftSemitone");
            }
        }

        /// <summary>
        /// Clock in hertz used with NX1OTP. The table estimate uses it as a dictionary key, and
        /// tables exist only for 12, 16, 24 and 32 MHz.
        /// </summary>
        double _highClockFrequency = 16000000d;
        public double HighClockFrequency
        {
            get { return _highClockFrequency; }
            set
            {
                if (_highClockFrequency == value)
                {
                    return;
                }
                _highClockFrequency = value;
                RaisePropertyChanged("HighClockFrequency");

                // The old estimate was worked out for the previous clock, so the bar and the text
                // are cleared until a new estimate finishes.
                Loading = 0.0;
                LoadingText = string.Empty;
            }
        }

        /// <summary>
        /// Output sample rate in hertz. The table estimate compares it with the OutputSampleRate
        /// column, which only holds 16000, 24000 and 32000.
        /// </summary>
        double _sampleRate = 24000d;
        public double SampleRate
        {
            get { return _sampleRate; }
            set
            {
                if (_sampleRate == value)
                {
                    return;
                }
                _sampleRate = value;
                RaisePropertyChanged("SampleRate");

                // A shown estimate depends on the sample rate, so it is cleared here as well.
                Loading = 0.0;
                LoadingText = string.Empty;
            }
        }

        /// <summary>
        /// Controller channel count. The table estimate compares it with the Channel column, which
        /// holds only 4, 8, 12 and 16, so other counts find no row.
        /// </summary>
        int _channelCount = 8;
        public int ChannelCount
        {
            get { return _channelCount; }
            set
            {
                if (_channelCount == value)
                {
                    return;
                }
                _channelCount = value;
                RaisePropertyChanged("ChannelCount");

                Loading = 0.0;
                LoadingText = string.Empty;

                // Resets InitialVolume to the default for the new count; for example, 12 channels
                // give 5. Initialize assigns InitialVolume after ChannelCount, so a stored volume
                // still wins over this default.
                ResetInitialVolumeDefaultValue(_channelCount);
            }
        }

        VoiceOutputModeEnum _voiceOutput = VoiceOutputModeEnum.PushPull;
        public VoiceOutputModeEnum VoiceOutput
        {
            get { return _voiceOutput; }
            set
            {
                if (_voiceOutput == value)
                {
                    return;
                }
                _voiceOutput = value;
                RaisePropertyChanged("VoiceOutput");

                // Gain only matters for push-pull output, so the gain selector is disabled for
                // every other output mode.
                if (_voiceOutput == VoiceOutputModeEnum.PushPull)
                {
                    PushPullGainIsEnabled = true;
                }
                else
                {
                    PushPullGainIsEnabled = false;
                }
            }
        }

        bool _pushPullGainIsEnabled = true;
        public bool PushPullGainIsEnabled
        {
            get
            {
                return _pushPullGainIsEnabled;
            }
            set
            {
                if (_pushPullGainIsEnabled == value)
                {
                    return;
                }

                _pushPullGainIsEnabled = value;
                RaisePropertyChanged("PushPullGainIsEnabled");
            }
        }

        /// <summary>
        /// Stored gain code, 0 to 15 according to the item list. The default 11 is the Value of the
        /// item at index 4.
        /// </summary>
        int _pushPullGain = 11;
        public int PushPullGain
        {
            get { return _pushPullGain; }
            set
            {
                if (_pushPullGain == value)
                {
                    return;
                }
                _pushPullGain = value;
                RaisePropertyChanged("PushPullGain");
            }
        }

        private ObservableCollection<PushPullGainItem> _pushPullGainItems;
        public ObservableCollection<PushPullGainItem> PushPullGainItems
        {
            get { return _pushPullGainItems; }
            set
            {
                if (_pushPullGainItems == value)
                {
                    return;
                }

                _pushPullGainItems = value;
                RaisePropertyChanged("PushPullGainItems");
            }
        }

        private PushPullGainItem _pushPullGainItem;
        public PushPullGainItem PushPullGainItem
        {
            get { return _pushPullGainItem; }
            set
            {
                if (_pushPullGainItem == value)
                {
                    return;
                }

                _pushPullGainItem = value;
                RaisePropertyChanged("PushPullGainItem");

                // Copies the selected item's Value into _pushPullGain without raising
                // PushPullGain. The setter expects a non-null item, because .Value is read without
                // a check.
                _pushPullGain = _pushPullGainItem.Value;
            }
        }

        bool _noiseFilter = false;
        public bool NoiseFilter
        {
            get { return _noiseFilter; }
            set
            {
                if (_noiseFilter == value)
                {
                    return;
                }
                _noiseFilter = value;
                RaisePropertyChanged("NoiseFilter");
            }
        }

        bool _dynamicAllocation = true;
        public bool DynamicAllocation
        {
            get { return _dynamicAllocation; }
            set
            {
                if (_dynamicAllocation == value)
                {
                    return;
                }
                _dynamicAllocation = value;
                RaisePropertyChanged("DynamicAllocation");
            }
        }

        bool _isEngineerMode = false;
        public bool IsEngineerMode
        {
            get { return _isEngineerMode; }
            set
            {
                if (_isEngineerMode == value)
                {
                    return;
                }

                _isEngineerMode = value;
                RaisePropertyChanged("IsEngineerMode");
            }
        }

        /// <summary>
        /// The 8, 12 and 16 channel flags are switched by ValidateByHighClockFrequency according to
        /// the clock; nothing in this class changes the 32 channel flag.
        /// </summary>
        bool _midiChannel8IsEnabled = true;
        public bool MidiChannel8IsEnabled
        {
            get
            {
                return _midiChannel8IsEnabled;
            }
            set
            {
                if (_midiChannel8IsEnabled == value)
                {
                    return;
                }

                _midiChannel8IsEnabled = value;
                RaisePropertyChanged("MidiChannel8IsEnabled");
            }
        }

        bool _midiChannel12IsEnabled = true;
        public bool MidiChannel12IsEnabled
        {
            get
            {
                return _midiChannel12IsEnabled;
            }
            set
            {
                if (_midiChannel12IsEnabled == value)
                {
                    return;
                }

                _midiChannel12IsEnabled = value;
                RaisePropertyChanged("MidiChannel12IsEnabled");
            }
        }

        bool _midiChannel16IsEnabled = true;
        public bool MidiChannel16IsEnabled
        {
            get
            {
                return _midiChannel16IsEnabled;
            }
            set
            {
                if (_midiChannel16IsEnabled == value)
                {
                    return;
                }

                _midiChannel16IsEnabled = value;
                RaisePropertyChanged("MidiChannel16IsEnabled");
            }
        }

        bool _midiChannel32IsEnabled = true;
        public bool MidiChannel32IsEnabled
        {
            get
            {
                return _midiChannel32IsEnabled;
            }
            set
            {
                if (_midiChannel32IsEnabled == value)
                {
                    return;
                }

                _midiChannel32IsEnabled = value;
                RaisePropertyChanged("MidiChannel32IsEnabled");
            }
        }

        /// <summary>
        /// ValidateByHighClockFrequency turns this off at 16 channels on clocks from 16 to 24 MHz,
        /// and on again for other cases.
        /// </summary>
        private bool _sampleRate24KHzIsEnabled = true;
        public bool SampleRate24KHzIsEnabled
        {
            get { return _sampleRate24KHzIsEnabled; }
            set
            {
                if (_sampleRate24KHzIsEnabled == value)
                {
                    return;
                }

                _sampleRate24KHzIsEnabled = value;
                RaisePropertyChanged("SampleRate24KHzIsEnabled");
            }
        }

        /// <summary>
        /// ValidateByHighClockFrequency turns this off at 8 channels on clocks from 12 to 16 MHz,
        /// and at 16 channels on clocks up to 24 MHz.
        /// </summary>
        private bool _sampleRate32KHzIsEnabled = true;
        public bool SampleRate32KHzIsEnabled
        {
            get { return _sampleRate32KHzIsEnabled; }
            set
            {
                if (_sampleRate32KHzIsEnabled == value)
                {
                    return;
                }

                _sampleRate32KHzIsEnabled = value;
                RaisePropertyChanged("SampleRate32KHzIsEnabled");
            }
        }

        /// <summary>
        /// Window height in device-independent units. TableIsVisible adjusts it by 150 in either
        /// direction.
        /// </summary>
        double _windowHeight = 320.0;
        public double WindowHeight
        {
            get { return _windowHeight; }
            set
            {
                if (_windowHeight == value)
                {
                    return;
                }

                _windowHeight = value;
                RaisePropertyChanged("WindowHeight");
            }
        }

        bool _tableIsVisible = false;
        public bool TableIsVisible
        {
            get { return _tableIsVisible; }
            set
            {
                if (_tableIsVisible == value)
                {
                    return;
                }

                _tableIsVisible = value;
                RaisePropertyChanged("TableIsVisible");

                // Showing the table adds 150 and hiding it subtracts 150, so 320 becomes 470 and
                // then 320 again. The early return on an unchanged value keeps repeated sets from
                // stacking the change. The field is written directly, and WindowHeight is
                // announced afterward.
                if (_tableIsVisible)
                {
                    _windowHeight += 150;
                }
                else
                {
                    _windowHeight -= 150;
                }
                RaisePropertyChanged("WindowHeight");
            }
        }

        /// <summary>
        /// The percentage shown by the bar. The table estimate caps it at 100; the per-file
        /// estimate passes larger values through unchanged.
        /// </summary>
        double _loading = 0.0;
        public double Loading
        {
            get { return _loading; }
            set
            {
                if (_loading == value)
                {
                    return;
                }

                _loading = value;
                RaisePropertyChanged("Loading");
            }
        }

        /// <summary>
        /// Holds the "Calculating" dots while a worker runs, then the final "NN%" text; it is
        /// emptied when settings change or the per-file run fails.
        /// </summary>
        string _loadingText = "";
        public string LoadingText
        {
            get { return _loadingText; }
            set
            {
                if (_loadingText == value)
                {
                    return;
                }

                _loadingText = value;
                RaisePropertyChanged("LoadingText");
            }
        }

        /// <summary>
        /// Worker for the per-file estimate. Its IsBusy flag is what stops ExecuteEstimateLoading
        /// from starting a second run.
        /// </summary>
        private BackgroundWorker _loadingBackgroundWorker2;
        /// <summary>
        /// Runs on a thread-pool thread and returns its LoadingResult through e.Result. Clock,
        /// channel count and sample rate come from the project's current Nx1DemoSetting, not from
        /// this dialog's unsaved fields. Any exception here reaches the completed handler in
        /// e.Error, for example when the current setting is not an Nx1DemoSetting and the as-cast
        /// yields null. A null argument leaves e.Result null.
        /// </summary>
        private void LoadingBackgroundWorker2_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets this worker thread's culture to the UI language, so text or numbers the loading
            // code formats here follow the user's choice.
            SetThreadCulture(UiService.LanguageType);

            LoadingResult loadingResult = e.Argument as LoadingResult;
            if (loadingResult != null)
            {
                Nx1DemoSetting nx1DemoSetting = loadingResult.Project.DemoSettings.Current as Nx1DemoSetting;

                // Only files marked as selected are estimated; the others are neither parsed nor
                // measured.
                List<MidFile> midFiles = new List<MidFile>();
                foreach (MidFile midFile in loadingResult.Project.MidFiles)
                {
                    if (midFile.IsSelected)
                    {
                        midFiles.Add(midFile);
                    }
                }

                // Each file gets an equal share of 100, reported in two halves: one after parsing
                // and one after the loading is computed. With 4 files the increment is 25, and the
                // truncated reports are 12, 25, 37, 50, 62, 75, 87 and 100. With no selected files
                // the loop never runs, only the final 100 is reported, and LoadingDic stays empty.
                double increment = 100.0 / midFiles.Count;
                loadingResult.LoadingDic = new Dictionary<string, double>();
                double processValue = 0.0;
                foreach (MidFile midFile in midFiles)
                {
                    // 检查并创建MIDI文件解析数据库实例
                    if (midFile.MidiDataBase == null)
                    {
                        // The parsed file is kept on the MidFile, so later estimates reuse it
                        // instead of reading the file again.
                        midFile.MidiDataBase = new Nyquest.Audio.Midi.NormalMidiFile(midFile.FilePath);
                    }

                    processValue += increment / 2;
                    _loadingBackgroundWorker2.ReportProgress((int)processValue);

                    string midiFileName = Path.GetFileName(midFile.FilePath);
                    double loading = MidiUtility.GetMaxCpuLoading(midFile.MidiDataBase, loadingResult.Project.CurrentIdbFile, nx1DemoSetting.HighClockFrequency, nx1DemoSetting.ChannelCount, nx1DemoSetting.SampleRate, string.Empty);
                    // Keyed by file name without its folder. Two selected files with the same name
                    // make Add throw ArgumentException, which ends the run with e.Error set.
                    loadingResult.LoadingDic.Add(midiFileName, loading);

                    processValue += increment / 2;
                    _loadingBackgroundWorker2.ReportProgress((int)processValue);
                }

                // The final report guarantees the last stage is reached even when summed
                // fractional increments truncate below 100; with 3 files, for instance, the sum
                // may land just under 100.
                _loadingBackgroundWorker2.ReportProgress(100);
                e.Result = loadingResult;
            }
        }

        private void LoadingBackgroundWorker2_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Maps the percentage to dots: 25 to 49 gives one dot and 50 to 74 gives two. 0 to 24
            // and 75 to 100 give three, since 100 / 25 = 4 and 4 % 4 = 0. Runs on the UI thread
            // because the worker was started from it.
            int num = e.ProgressPercentage / 25 % 4;
            if (num == 1)
            {
                LoadingText = "Calculating.";
            }
            else if (num == 2)
            {
                LoadingText = "Calculating..";
            }
            else
            {
                LoadingText = "Calculating...";
            }
        }

        private void LoadingBackgroundWorker2_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reading e.Result when e.Error is set would rethrow the error, so this check must
            // come first. A failed run just clears the text.
            if (e.Error != null)
            {
                LoadingText = string.Empty;
                return;
            }

            LoadingResult loadingResult = e.Result as LoadingResult;
            if (loadingResult == null)
            {
                return;
            }

            // When no files were selected, the dictionary is empty and the handler returns here,
            // leaving the "Calculating..." text in place.
            if (loadingResult.LoadingDic == null || loadingResult.LoadingDic.Count <= 0)
            {
                return;
            }

            // Takes the highest loading across all files. Starting from 0 means a set of all-zero
            // results shows 0.
            double maxLoading = 0;
            foreach (KeyValuePair<string, double> keyValue in loadingResult.LoadingDic)
            {
                if (keyValue.Value > maxLoading)
                {
                    maxLoading = keyValue.Value;
                }
            }

            // 小数点处理：有进位
            if (maxLoading % 1 != 0)
            {
                // Rounds half up: 37.4 becomes 37 and 37.5 becomes 38. Whole numbers skip this and
                // keep their value.
                maxLoading = (int)(maxLoading + 0.5);
            }

            // Loading is not capped here, so a result of 130 goes to the bar as 130. Results of
            // 100 or more turn the brush red, and anything lower uses the default green.
            Loading = maxLoading;
            LoadingText = maxLoading.ToString() + "%";

            if (maxLoading >= 100)
            {
                LoadingBrush = new SolidColorBrush(Colors.Red);
            }
            else
            {
                LoadingBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x01, 0xD3, 0x28));
            }
        }

        private BackgroundWorker _loadingBackgroundWorker;
        /// <summary>
        /// Collects the distinct pitch sections and percussion timbres actually played by the
        /// selected files, then finds which encoding head/tail pairs they use and the highest
        /// source sample rate for each pair. It then takes the loading table for the current clock
        /// and scales its Loading column. The project and clock are read from this view model's
        /// fields, not from the argument. The completed handler receives a DataTable, not per-file
        /// numbers.
        /// </summary>
        private void LoadingBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SetThreadCulture(UiService.LanguageType);

            LoadingResult loadingResult = e.Argument as LoadingResult;
            if (loadingResult != null)
            {
                List<MidFile> midFiles = new List<MidFile>();
                foreach (MidFile midFile in loadingResult.Project.MidFiles)
                {
                    // Only selected files are parsed, and the parsed data is cached on the MidFile
                    // just as in the per-file worker.
                    if (midFile.IsSelected)
                    {
                        // 检查并创建MIDI文件解析数据库实例
                        if (midFile.MidiDataBase == null)
                        {
                            midFile.MidiDataBase = new Nyquest.Audio.Midi.NormalMidiFile(midFile.FilePath);
                        }

                        midFiles.Add(midFile);
                    }
                }

                // Progress marks the four stages: 25 after parsing, 50 after collecting sections,
                // 75 after merging algorithms and 100 at the end.
                _loadingBackgroundWorker.ReportProgress(25);

                // 统计解析波形和乐器
                List<PitchSection> pitchSections = new List<PitchSection>();
                List<Timbre> percusstringTimbres = new List<Timbre>();
                foreach (MidFile midFile in midFiles)
                {
                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> keyValue in midFile.MidiDataBase.NoteOnEventsByChannel)
                    {
                        foreach (NoteOnEventInfo noteOnEvent in keyValue.Value)
                        {
                            // Entries with any other command code are ignored.
                            if (noteOnEvent.CommandCode == MidiCommandCode.NoteOn)
                            {
                                // Channel value 10 is treated as percussion. Each such note looks
                                // up the first percussion in the project's CurrentIdbFile whose
                                // Number equals the event's PatchId.
                                if (noteOnEvent.Channel == 0x0A) // 10 percussion
                                {
                                    foreach (Percussion percussion in _project.CurrentIdbFile.Percussions)
                                    {
                                        if (noteOnEvent.PatchId == percussion.Number)
                                        {
                                            // A matching percussion without an applied timbre adds
                                            // nothing. The break also ends the search, since only
                                            // the first percussion with that number is used.
                                            if (percussion.ApplyTimbre == null)
                                                break;

                                            // Timbres are deduplicated by BasePitch alone, so two
                                            // different timbres with equal base pitches count
                                            // once.
                                            bool existed1 = false;
                                            foreach (Timbre timbre in percusstringTimbres)
                                            {
                                                if (timbre.BasePitch == percussion.ApplyTimbre.BasePitch)
                                                {
                                                    existed1 = true;
                                                    break;
                                                }
                                            }

                                            if (existed1)
                                                break;

                                            percusstringTimbres.Add(percussion.ApplyTimbre);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Other channels use the first instrument whose Number equals
                                    // the PatchId, then the first of its pitch sections whose
                                    // inclusive MinPitch to MaxPitch range holds the note. For
                                    // example, note 60 falls in a 48 to 72 section.
                                    foreach (Instrument instrument in _project.CurrentIdbFile.Instruments)
                                    {
                                        if (noteOnEvent.PatchId == instrument.Number)
                                        {
                                            foreach (PitchSection pitchSection in instrument.PitchSections)
                                            {
                                                if (pitchSection.MinPitch <= noteOnEvent.NoteNumber && noteOnEvent.NoteNumber <= pitchSection.MaxPitch)
                                                {
                                                    bool existed2 = false;
                                                    foreach (PitchSection exPitchSection in pitchSections)
                                                    {
                                                        // A section counts as already collected only when
                                                        // base pitch, source file and both range ends all
                                                        // match.
                                                        if (exPitchSection.BasePitch == pitchSection.BasePitch &&
                                                            exPitchSection.SourceFile == pitchSection.SourceFile &&
                                                            exPitchSection.MinPitch == pitchSection.MinPitch &&
                                                            exPitchSection.MaxPitch == pitchSection.MaxPitch)
                                                        {
                                                            existed2 = true;
                                                            break;
                                                        }
                                                    }

                                                    if (existed2)
                                                        break;

                                                    pitchSections.Add(pitchSection);
                                                    break;
                                                }
                                            }

                                            // Only the first instrument with a matching number is
                                            // examined, whether or not one of its sections held
                                            // the note.
                                            break;
                                        }
                                    }
                                }


                            }
                        }
                    }
                }

                _loadingBackgroundWorker.ReportProgress(50);

                // 合并编码方式
                List<IEncodeAlgorithm> nxpCodecAlgs = new List<IEncodeAlgorithm>();
                // Tracks the highest source sample rate for each of the three head/tail
                // combinations. Other combinations still enter nxpCodecAlgs but update none of
                // these maxima.
                double maxMLawMLaw = 0.0, maxMLawPcm = 0.0, maxPcmPcm = 0.0;
                foreach (PitchSection pitchSection in pitchSections)
                {
                    if (pitchSection.NxpEncodeAlgorithm != null)
                    {
                        bool existed = false;
                        foreach (NxpEncodeAlgorithm nxpCodecAlg in nxpCodecAlgs)
                        {
                            // Two algorithms are treated as the same when Head and Tail match, so
                            // the list keeps one entry per pair.
                            if (nxpCodecAlg.Head == pitchSection.NxpEncodeAlgorithm.Head && nxpCodecAlg.Tail == pitchSection.NxpEncodeAlgorithm.Tail)
                            {
                                existed = true;
                                break;
                            }
                        }

                        if (!existed)
                        {
                            nxpCodecAlgs.Add(pitchSection.NxpEncodeAlgorithm);
                        }

                        if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW && pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW)
                        {
                            if (pitchSection.SourceFile.SampleRate > maxMLawMLaw)
                            {
                                maxMLawMLaw = pitchSection.SourceFile.SampleRate;
                            }
                        }
                        else if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW && pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.PCM)
                        {
                            if (pitchSection.SourceFile.SampleRate > maxMLawPcm)
                            {
                                maxMLawPcm = pitchSection.SourceFile.SampleRate;
                            }
                        }
                        else if (pitchSection.NxpEncodeAlgorithm.Head == EncodeAlgorithm.PCM && pitchSection.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.PCM)
                        {
                            if (pitchSection.SourceFile.SampleRate > maxPcmPcm)
                            {
                                maxPcmPcm = pitchSection.SourceFile.SampleRate;
                            }
                        }
                    }
                }

                // Percussion timbres go through the same deduplication and maximum tracking,
                // sharing the list and maxima, so sections and timbres are pooled.
                foreach (Timbre timbre in percusstringTimbres)
                {
                    if (timbre.NxpEncodeAlgorithm != null)
                    {
                        bool existed = false;
                        foreach (NxpEncodeAlgorithm nxpCodecAlg in nxpCodecAlgs)
                        {
                            if (nxpCodecAlg.Head == timbre.NxpEncodeAlgorithm.Head && nxpCodecAlg.Tail == timbre.NxpEncodeAlgorithm.Tail)
                            {
                                existed = true;
                                break;
                            }
                        }

                        if (!existed)
                        {
                            nxpCodecAlgs.Add(timbre.NxpEncodeAlgorithm);
                        }

                        if (timbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW && timbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.M_LAW)
                        {
                            if (timbre.SourceFile.SampleRate > maxMLawMLaw)
                            {
                                maxMLawMLaw = timbre.SourceFile.SampleRate;
                            }
                        }
                        else if (timbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.M_LAW && timbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.PCM)
                        {
                            if (timbre.SourceFile.SampleRate > maxMLawPcm)
                            {
                                maxMLawPcm = timbre.SourceFile.SampleRate;
                            }
                        }
                        else if (timbre.NxpEncodeAlgorithm.Head == EncodeAlgorithm.PCM && timbre.NxpEncodeAlgorithm.Tail == EncodeAlgorithm.PCM)
                        {
                            if (timbre.SourceFile.SampleRate > maxPcmPcm)
                            {
                                maxPcmPcm = timbre.SourceFile.SampleRate;
                            }
                        }
                    }
                }

                _loadingBackgroundWorker.ReportProgress(75);

                // Only the two M_LAW-headed pairs need flags; PCM/PCM is the fallback and needs
                // none.
                bool existedMlawMlaw = false;
                bool existedMlawPcm = false;
                foreach (NxpEncodeAlgorithm nxpCodecAlg in nxpCodecAlgs)
                {
                    if (nxpCodecAlg.Head == EncodeAlgorithm.M_LAW && nxpCodecAlg.Tail == EncodeAlgorithm.M_LAW)
                    {
                        existedMlawMlaw = true;
                    }
                    else if (nxpCodecAlg.Head == EncodeAlgorithm.M_LAW && nxpCodecAlg.Tail == EncodeAlgorithm.PCM)
                    {
                        existedMlawPcm = true;
                    }
                }

                // Scaling depends on the highest source rate for the chosen pair: 32000 Hz or more
                // multiplies by 1.14, 22000 up to 32000 by 1, and below 22000 by 0.89. For
                // example, the 16 MHz M_LAW/M_LAW value for 8 channels at 24 kHz is 78, which
                // becomes 88.92 with a 32000 Hz source and 69.42 with a 16000 Hz source.
                double ratio32KHz = 1.14d, ratio24KHz = 1, ratio16KHz = 0.89d;
                DataTable dataTable = null;
                // Priority is M_LAW/M_LAW if any is used, else M_LAW/PCM, else PCM/PCM, which also
                // covers files with no encoding algorithm at all. The dictionaries are keyed by
                // 12, 16, 24 and 32 MHz. Any other clock, or an empty dictionary, makes the
                // indexer throw KeyNotFoundException, and that exception arrives in e.Error.
                if (existedMlawMlaw)
                {
                    // The table taken here is the instance stored in the dictionary, so the
                    // rescaled Loading values stay in it after this run.
                    dataTable = _mLawMLawTables[_highClockFrequency];
                    if (maxMLawMLaw >= 32000)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio32KHz;
                        }
                    }
                    else if (maxMLawMLaw >= 22000)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio24KHz;
                        }
                    }
                    else
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio16KHz;
                        }
                    }
                }
                else if (existedMlawPcm)
                {
                    dataTable = _mLawPcmTables[_highClockFrequency];
                    if (maxMLawPcm >= 32000)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio32KHz;
                        }
                    }
                    else if (maxMLawPcm >= 22000)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio24KHz;
                        }
                    }
                    else
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio16KHz;
                        }
                    }
                }
                else
                {
                    dataTable = _pcmPcmTables[_highClockFrequency];
                    if (maxPcmPcm >= 32000)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio32KHz;
                        }
                    }
                    else if (maxPcmPcm >= 22000)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio24KHz;
                        }
                    }
                    else
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            double loading = Convert.ToDouble(dataRow["Loading"]);
                            dataRow["Loading"] = loading * ratio16KHz;
                        }
                    }
                }

                // The result carries the whole scaled table; choosing the row for the current
                // channel count and sample rate is left to the completed handler.
                loadingResult.LoadingTable = dataTable;
                e.Result = loadingResult;
                _loadingBackgroundWorker.ReportProgress(100);
            }
        }

        /// <summary>
        /// Uses the same dot mapping as the other worker; the reports at 25, 50, 75 and 100 give
        /// one, two, three and three dots.
        /// </summary>
        private void LoadingBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int num = e.ProgressPercentage / 25 % 4;
            if (num == 1)
            {
                LoadingText = "Calculating.";
            }
            else if (num == 2)
            {
                LoadingText = "Calculating..";
            }
            else
            {
                LoadingText = "Calculating...";
            }
        }

        /// <summary>
        /// Finds the row whose Channel and OutputSampleRate equal the dialog's current ChannelCount
        /// and SampleRate. It rounds that Loading half up and shows it as text, then caps the bar
        /// at 100 and turns it red only when the value is above 100. For example, 122 shows "122%"
        /// with a full red bar, while exactly 100 stays green. If no row matches, as with 6
        /// channels, nothing changes.
        /// </summary>
        private void LoadingBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LoadingResult loadingResult = e.Result as LoadingResult;
            if (loadingResult == null)
            {
                return;
            }

            foreach (DataRow dataRow in loadingResult.LoadingTable.Rows)
            {
                // Both columns are doubles, so _channelCount is compared as a double; 8 matches a
                // stored 8.0.
                if (Convert.ToDouble(dataRow["Channel"]) == _channelCount &&
                    Convert.ToDouble(dataRow["OutputSampleRate"]) == _sampleRate)
                {
                    double loading = Convert.ToDouble(dataRow["Loading"]);
                    // 小数点处理：有进位
                    if (loading % 1 != 0)
                    {
                        // Same half-up rounding as the per-file handler: 88.92 becomes 89 and
                        // 69.42 becomes 69.
                        loading = (int)(loading + 0.5);
                    }

                    LoadingText = loading.ToString() + "%";

                    if (loading > 100)
                    {
                        loading = 100;
                        LoadingBrush = new SolidColorBrush(Colors.Red);
                    }
                    else
                    {
                        LoadingBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x01, 0xD3, 0x28));
                    }

                    Loading = loading;
                    break;
                }
            }
        }

        private RelayCommand _estimateLoading;
        public RelayCommand EstimateLoadingCommand
        {
            get
            {
                return _estimateLoading ?? (_estimateLoading = new RelayCommand(ExecuteEstimateLoading));
            }
        }

        /// <summary>
        /// Starts the per-file estimate. It does nothing without a project or while a run is in
        /// progress, because RunWorkerAsync on a busy worker throws InvalidOperationException. Each
        /// run gets a fresh LoadingResult, so results are never shared between runs.
        /// </summary>
        private void ExecuteEstimateLoading()
        {
            if (_project == null)
                return;

            if (_loadingBackgroundWorker2.IsBusy)
                return;

            // Sets the text immediately, because the first progress report only arrives after the
            // first file is parsed.
            LoadingText = "Calculating...";

            LoadingResult loadingResult = new LoadingResult();
            loadingResult.Project = _project;
            _loadingBackgroundWorker2.RunWorkerAsync(loadingResult);
            GC.Collect();
        }

        /// <summary>
        /// Setting Project raises no notification. It must be assigned before
        /// EstimateLoadingCommand does anything, and the table worker reads this field directly.
        /// </summary>
        private QMidiProject _project;
        public QMidiProject Project
        {
            get { return _project; }
            set
            {
                _project = value;
            }
        }

        /// <summary>
        /// The default green. Both completed handlers replace it with a new brush on every finished
        /// estimate.
        /// </summary>
        Brush _loadingBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x01, 0xD3, 0x28));
        public Brush LoadingBrush
        {
            get { return _loadingBrush; }
            set
            {
                if (_loadingBrush == value)
                {
                    return;
                }

                _loadingBrush = value;
                RaisePropertyChanged("LoadingBrush");
            }
        }

        /// <summary>
        /// One table per clock for each encoding pair, keyed by the clock in hertz and filled by
        /// InitialLoadingTable. Each table has 12 rows.
        /// </summary>
        private Dictionary<double, DataTable> _mLawMLawTables = new Dictionary<double, DataTable>();
        private Dictionary<double, DataTable> _mLawPcmTables = new Dictionary<double, DataTable>();
        private Dictionary<double, DataTable> _pcmPcmTables = new Dictionary<double, DataTable>();

        /// <summary>
        /// Fills all three dictionaries. Each method clears its dictionary first, so calling this
        /// again does not make Add throw on duplicate keys.
        /// </summary>
        private void InitialLoadingTable()
        {
            // M_LAW + M_LAW
            InitialMLawMLawTable();
            // M_LAW + PCM
            InitialMLawPcmTable();
            // PCM + PCM
            InitialPcmPcmTable();
        }

        /// <summary>
        /// Builds four tables, each with double columns Channel, OutputSampleRate and Loading. Rows
        /// run with channel as the outer loop (4, 8, 12, 16) and output rate as the inner loop
        /// (16000, 24000, 32000). So a loadings entry sits at index (channel / 4 - 1) * 3 + (rate /
        /// 8000 - 2); 12 channels at 32 kHz is index 8.
        /// </summary>
        private void InitialMLawMLawTable()
        {
            _mLawMLawTables.Clear();

            for (int i = 0; i < 4; i++)
            {
                DataTable dataTable = new System.Data.DataTable();
                DataColumn channelDataColumn = new DataColumn();
                channelDataColumn.DataType = System.Type.GetType("System.Double");
                channelDataColumn.ColumnName = "Channel";
                channelDataColumn.AutoIncrement = false;
                channelDataColumn.Caption = "Channel";
                // A read-only column can still be set on a detached row created by NewRow, which
                // is why Channel and OutputSampleRate are assigned before Rows.Add. Loading stays
                // writable because it is filled after the rows are added and later rescaled by the
                // table worker.
                channelDataColumn.ReadOnly = true;
                channelDataColumn.Unique = false;
                dataTable.Columns.Add(channelDataColumn);

                DataColumn outputSampleRateDataColumn = new DataColumn();
                outputSampleRateDataColumn.DataType = System.Type.GetType("System.Double");
                outputSampleRateDataColumn.ColumnName = "OutputSampleRate";
                outputSampleRateDataColumn.AutoIncrement = false;
                outputSampleRateDataColumn.Caption = "OutputSampleRate";
                outputSampleRateDataColumn.ReadOnly = true;
                outputSampleRateDataColumn.Unique = false;
                dataTable.Columns.Add(outputSampleRateDataColumn);

                DataColumn loadingDataColumn = new DataColumn();
                loadingDataColumn.DataType = System.Type.GetType("System.Double");
                loadingDataColumn.ColumnName = "Loading";
                loadingDataColumn.AutoIncrement = false;
                loadingDataColumn.Caption = "Loading";
                loadingDataColumn.Unique = false;
                dataTable.Columns.Add(loadingDataColumn);

                // 4 channel counts times 3 rates give 12 rows. A loadings list shorter than 12
                // would make the index throw ArgumentOutOfRangeException; extra entries would go
                // unused.
                for (int channel = 4; channel <= 16; channel += 4)
                {
                    for (int outputSampleRate = 16; outputSampleRate <= 32; outputSampleRate += 8)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        dataRow[channelDataColumn] = channel;
                        dataRow[outputSampleRateDataColumn] = outputSampleRate * 1000;
                        dataTable.Rows.Add(dataRow);
                    }
                }

                // Iteration 0 keeps this 32 MHz list, and iterations 1, 2 and 3 switch to 24, 16
                // and 12 MHz. For example, 32 MHz with 8 channels at 24 kHz is 39.
                List<double> loadings = new List<double> { 24, 32, 38, 33, 39, 46, 49, 62, 77, 66, 79, 92 };
                int highClockFrequency = 32000000;
                if (i == 1)
                {
                    highClockFrequency = 24000000;
                    loadings = new List<double> { 33, 41, 51, 44, 52, 61, 65, 83, 101, 88, 105, 122 };
                }
                else if (i == 2)
                {
                    highClockFrequency = 16000000;
                    loadings = new List<double> { 48, 61, 76, 65, 78, 90, 96, 124, 150, 130, 155, 180 };
                }
                else if (i == 3)
                {
                    highClockFrequency = 12000000;
                    loadings = new List<double> { 66, 83, 102, 88, 105, 122, 129, 166, 203, 176, 210, 244 };
                }

                for (int j = 0; j < dataTable.Rows.Count; j++)
                {
                    dataTable.Rows[j][loadingDataColumn] = loadings[j];
                }

                // The int key is converted to double, so a lookup with a HighClockFrequency such
                // as 16000000d finds it.
                _mLawMLawTables.Add(highClockFrequency, dataTable);
            }
        }



        /// <summary>
        /// Same layout and clocks as InitialMLawMLawTable, but with the M_LAW/PCM values; at each
        /// clock every entry is at or below the matching M_LAW/M_LAW one.
        /// </summary>
        private void InitialMLawPcmTable()
        {
            _mLawPcmTables.Clear();

            for (int i = 0; i < 4; i++)
            {
                DataTable dataTable = new System.Data.DataTable();
                DataColumn channelDataColumn = new DataColumn();
                channelDataColumn.DataType = System.Type.GetType("System.Double");
                channelDataColumn.ColumnName = "Channel";
                channelDataColumn.AutoIncrement = false;
                channelDataColumn.Caption = "Channel";
                channelDataColumn.ReadOnly = true;
                channelDataColumn.Unique = false;
                dataTable.Columns.Add(channelDataColumn);

                DataColumn outputSampleRateDataColumn = new DataColumn();
                outputSampleRateDataColumn.DataType = System.Type.GetType("System.Double");
                outputSampleRateDataColumn.ColumnName = "OutputSampleRate";
                outputSampleRateDataColumn.AutoIncrement = false;
                outputSampleRateDataColumn.Caption = "OutputSampleRate";
                outputSampleRateDataColumn.ReadOnly = true;
                outputSampleRateDataColumn.Unique = false;
                dataTable.Columns.Add(outputSampleRateDataColumn);

                DataColumn loadingDataColumn = new DataColumn();
                loadingDataColumn.DataType = System.Type.GetType("System.Double");
                loadingDataColumn.ColumnName = "Loading";
                loadingDataColumn.AutoIncrement = false;
                loadingDataColumn.Caption = "Loading";
                loadingDataColumn.Unique = false;
                dataTable.Columns.Add(loadingDataColumn);

                for (int channel = 4; channel <= 16; channel += 4)
                {
                    for (int outputSampleRate = 16; outputSampleRate <= 32; outputSampleRate += 8)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        dataRow[channelDataColumn] = channel;
                        dataRow[outputSampleRateDataColumn] = outputSampleRate * 1000;
                        dataTable.Rows.Add(dataRow);
                    }
                }

                // For example, 16 channels at 32 kHz on a 32 MHz clock is 83 here, against 92 for
                // M_LAW/M_LAW.
                List<double> loadings = new List<double> { 22, 29, 34, 30, 36, 42, 44, 57, 70, 60, 72, 83 };
                int highClockFrequency = 32000000;
                if (i == 1)
                {
                    highClockFrequency = 24000000;
                    loadings = new List<double> { 30, 38, 47, 40, 48, 56, 59, 75, 92, 80, 95, 111 };
                }
                else if (i == 2)
                {
                    highClockFrequency = 16000000;
                    loadings = new List<double> { 44, 56, 69, 59, 72, 83, 88, 113, 138, 119, 142, 165 };
                }
                else if (i == 3)
                {
                    highClockFrequency = 12000000;
                    loadings = new List<double> { 60, 75, 93, 80, 95, 111, 118, 151, 184, 160, 191, 222 };
                }

                for (int j = 0; j < dataTable.Rows.Count; j++)
                {
                    dataTable.Rows[j][loadingDataColumn] = loadings[j];
                }

                _mLawPcmTables.Add(highClockFrequency, dataTable);
            }
        }

        /// <summary>
        /// Same layout again for PCM/PCM, the table the worker falls back to when no M_LAW-headed
        /// pair is used.
        /// </summary>
        private void InitialPcmPcmTable()
        {
            _pcmPcmTables.Clear();

            for (int i = 0; i < 4; i++)
            {
                DataTable dataTable = new System.Data.DataTable();
                DataColumn channelDataColumn = new DataColumn();
                channelDataColumn.DataType = System.Type.GetType("System.Double");
                channelDataColumn.ColumnName = "Channel";
                channelDataColumn.AutoIncrement = false;
                channelDataColumn.Caption = "Channel";
                channelDataColumn.ReadOnly = true;
                channelDataColumn.Unique = false;
                dataTable.Columns.Add(channelDataColumn);

                DataColumn outputSampleRateDataColumn = new DataColumn();
                outputSampleRateDataColumn.DataType = System.Type.GetType("System.Double");
                outputSampleRateDataColumn.ColumnName = "OutputSampleRate";
                outputSampleRateDataColumn.AutoIncrement = false;
                outputSampleRateDataColumn.Caption = "OutputSampleRate";
                outputSampleRateDataColumn.ReadOnly = true;
                outputSampleRateDataColumn.Unique = false;
                dataTable.Columns.Add(outputSampleRateDataColumn);

                DataColumn loadingDataColumn = new DataColumn();
                loadingDataColumn.DataType = System.Type.GetType("System.Double");
                loadingDataColumn.ColumnName = "Loading";
                loadingDataColumn.AutoIncrement = false;
                loadingDataColumn.Caption = "Loading";
                loadingDataColumn.Unique = false;
                dataTable.Columns.Add(loadingDataColumn);

                for (int channel = 4; channel <= 16; channel += 4)
                {
                    for (int outputSampleRate = 16; outputSampleRate <= 32; outputSampleRate += 8)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        dataRow[channelDataColumn] = channel;
                        dataRow[outputSampleRateDataColumn] = outputSampleRate * 1000;
                        dataTable.Rows.Add(dataRow);
                    }
                }

                // For example, at 24 MHz, 16 channels at 32 kHz is exactly 100 before scaling. The
                // table handler shows that green, since only values above 100 turn red.
                List<double> loadings = new List<double> { 20, 26, 31, 27, 32, 38, 40, 51, 63, 54, 65, 75 };
                int highClockFrequency = 32000000;
                if (i == 1)
                {
                    highClockFrequency = 24000000;
                    loadings = new List<double> { 27, 34, 42, 36, 43, 50, 53, 68, 83, 72, 86, 100 };
                }
                else if (i == 2)
                {
                    highClockFrequency = 16000000;
                    loadings = new List<double> { 40, 51, 63, 54, 65, 75, 80, 103, 125, 108, 129, 150 };
                }
                else if (i == 3)
                {
                    highClockFrequency = 12000000;
                    loadings = new List<double> { 54, 68, 84, 72, 86, 100, 106, 136, 166, 144, 172, 200 };
                }

                for (int j = 0; j < dataTable.Rows.Count; j++)
                {
                    dataTable.Rows[j][loadingDataColumn] = loadings[j];
                }

                _pcmPcmTables.Add(highClockFrequency, dataTable);
            }
        }

        bool _cpuLoadingChannelIsEnabled = false;
        public bool CpuLoadingChannelIsEnabled
        {
            get
            {
                return _cpuLoadingChannelIsEnabled;
            }
            set
            {
                if (_cpuLoadingChannelIsEnabled == value)
                {
                    return;
                }
                _cpuLoadingChannelIsEnabled = value;
                RaisePropertyChanged("CpuLoadingChannelIsEnabled");
            }
        }

        /// <summary>
        /// Filled with 1 to 16 by the constructor. RefreshCpuLoadingChannelItems rebuilds it for
        /// another count.
        /// </summary>
        ObservableCollection<int> _cpuLoadingChannelItems = new ObservableCollection<int>();
        public ObservableCollection<int> CpuLoadingChannelItems
        {
            get { return _cpuLoadingChannelItems; }
            set
            {
                if (_cpuLoadingChannelItems == value)
                {
                    return;
                }

                _cpuLoadingChannelItems = value;
                RaisePropertyChanged("CpuLoadingChannelItems");
            }
        }

        int _cpuLoadingChannel = 16;
        public int CpuLoadingChannel
        {
            get { return _cpuLoadingChannel; }
            set
            {
                if (_cpuLoadingChannel == value)
                {
                    return;
                }
                _cpuLoadingChannel = value;
                RaisePropertyChanged("CpuLoadingChannel");
            }
        }
        
        /// <summary>
        /// Defaults to SPI flash. The NX11 bodies switch it to embedded flash through the body
        /// setter, and Initialize restores the stored value directly.
        /// </summary>
        DataStorage _dataDataStorage = DataStorage.SpiFlash;
        public DataStorage DataStorage
        {
            get { return _dataDataStorage; }
            set
            {
                if (_dataDataStorage == value)
                {
                    return;
                }
                _dataDataStorage = value;
                RaisePropertyChanged("DataStorage");
            }
        }

        SpiAccessMode _spiAccessMode = SpiAccessMode.Single;
        public SpiAccessMode SpiAccessMode
        {
            get { return _spiAccessMode; }
            set
            {
                if (_spiAccessMode == value)
                {
                    return;
                }
                _spiAccessMode = value;
                RaisePropertyChanged("SpiAccessMode");
            }
        }

        bool _spiAccessModeIsVisibled = true;
        public bool SpiAccessModeIsVisibled
        {
            get { return _spiAccessModeIsVisibled; }
            set
            {
                if (_spiAccessModeIsVisibled == value)
                {
                    return;
                }

                _spiAccessModeIsVisibled = value;
                RaisePropertyChanged("SpiAccessModeIsVisibled");
            }
        }

        /// <summary>
        /// Forced off whenever NX1OTP is picked through the Nx1IcBody setter.
        /// </summary>
        bool _convertAllTimbres = false;
        public bool ConvertAllTimbres
        {
            get { return _convertAllTimbres; }
            set
            {
                if (_convertAllTimbres == value)
                {
                    return;
                }

                _convertAllTimbres = value;
                RaisePropertyChanged("ConvertAllTimbres");
            }
        }

        #endregion

        /// <summary>
        /// Loads stored settings into the dialog. The body goes straight into its field instead of
        /// through the Nx1IcBody setter, so the setter's per-body defaults are skipped and the
        /// stored DataStorage, SpiAccessMode and ConvertAllTimbres are restored instead. Order
        /// matters. RefreshInterpolations runs before the body is stored, and Interpolation is set
        /// last so the stored value is picked from the new list. InitialVolume follows
        /// ChannelCount, so the stored volume replaces the channel-based default.
        /// </summary>
        public void Initialize(Nx1DemoSetting settings, bool isEngineerMode)
        {
            // Runs while _nx1IcBody still holds the earlier body, so the same old-body check as in
            // the setter applies.
            RefreshInterpolations(settings.Nx1IcBody);
            _nx1IcBody = settings.Nx1IcBody;
            RaisePropertyChanged("Nx1IcBody");
            RefreshEnableVisibility();

            // NX1OTP restores HighClockFrequency and VoiceOutput. Other bodies restore their own
            // clock and output fields, plus PWM current and speaker impedance.
            if (settings.Nx1IcBody == Nx1IcBody.NX1OTP)
            {
                HighClockFrequency = settings.HighClockFrequency;
                VoiceOutput = settings.VoiceOutput;
            }
            else
            {
                if (settings.Nx1IcBody == Nx1IcBody.NX13FM54A || settings.Nx1IcBody == Nx1IcBody.NX13FS51A)
                {
                    // NX13 bodies accept a stored clock of 16, 32, 40 or 48 MHz. Any other value,
                    // for example 24 MHz, falls back to 48 MHz.
                    if (settings.HighClockFrequency == 16000000d || settings.HighClockFrequency == 32000000d || settings.HighClockFrequency == 40000000d || settings.HighClockFrequency == 48000000)
                    {
                        HighClockFrequencyNx1213F = settings.HighClockFrequency;
                    }
                    else
                    {
                        HighClockFrequencyNx1213F = 48000000;
                    }
                }
                else if (settings.Nx1IcBody == Nx1IcBody.NX11FS21A || settings.Nx1IcBody == Nx1IcBody.NX11FS22B || settings.Nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    // NX11 bodies accept 16, 32 or 40 MHz and fall back to 40 MHz.
                    if (settings.HighClockFrequency == 16000000d || settings.HighClockFrequency == 32000000d || settings.HighClockFrequency == 40000000d)
                    {
                        HighClockFrequencyNx11F = settings.HighClockFrequency;
                    }
                    else
                    {
                        HighClockFrequencyNx11F = 40000000d;
                    }
                }

                VoiceOutputNx1F = settings.VoiceOutput;
                PwmCurrentNx1F = settings.PwmCurrent;
                SpeakerImpedance = settings.SpeakerImpedance;
            }

            // 降噪滤波器
            NoiseFilter = settings.NoiseFilter;

            // 后级推挽增益
            _pushPullGain = (int)settings.PushPullGain;
            // Looks for the item whose Value equals the stored gain; a value outside 0 to 15 falls
            // back to index 4, value 11. Only fields are written, so neither PushPullGain nor
            // PushPullGainItem is announced here.
            bool findIt = false;
            foreach (PushPullGainItem pushPullGainItem in _pushPullGainItems)
            {
                if (pushPullGainItem.Value == _pushPullGain)
                {
                    _pushPullGainItem = pushPullGainItem;
                    findIt = true;
                    break;
                }
            }

            if (!findIt)
            {
                _pushPullGainItem = _pushPullGainItems[4];
                _pushPullGain = _pushPullGainItem.Value;
            }

            // 输出采样率
            SampleRate = settings.SampleRate;

            // 控制器通道数量
            ChannelCount = settings.ChannelCount;
            // Counts above 16 are cut to 16. That second set resets InitialVolume to 4 and clears
            // the estimate again, before the stored volume is applied below.
            if (ChannelCount > 16)
            {
                ChannelCount = 16;
            }

            // 初始通道拟合音量
            InitialVolume = settings.Volume;

            // 移调
            EnableShiftPitch = settings.EnableShiftPitch;
            // With shift pitch off, ShiftSemitone keeps its current value, which is 4 on a fresh
            // dialog.
            if (settings.EnableShiftPitch)
            {
                ShiftSemitone = settings.ShiftSemitone;
            }

            // CPU负载分析
            EnableCpuLoadingAnalysis = settings.EnableCpuLoadingAnalysis;

            // 工程师模式
            IsEngineerMode = isEngineerMode;

            // 数据存储
            _dataDataStorage = settings.DataStorage;
            // Written through the field with an explicit notification, so the value set by any
            // earlier body logic is replaced by the stored one.
            RaisePropertyChanged("DataStorage");

            // 数据存储访问方式
            _spiAccessMode = settings.SpiAccessMode;
            RaisePropertyChanged("SpiAccessMode");

            // 转换所有满足条件的乐曲
            ConvertAllTimbres = settings.ConvertAllTimbres;

            // Must follow RefreshInterpolations, so that a stored 8, 16 or 32 is already in the
            // list for bodies other than NX1OTP.
            Interpolation = settings.Interpolation;
        }

        /// <summary>
        /// Caps the channel count and sample rate for HighClockFrequency and enables the matching
        /// choices. Up to 12 MHz allows at most 4 channels and disables 8, 12 and 16. Up to 16 MHz
        /// allows at most 8 channels and disables 12 and 16; at 8 channels the rate is capped at
        /// 24000 and 32 kHz is disabled. Up to 24 MHz, 16 channels cap the rate at 16000 and
        /// disable 24 and 32 kHz. Above 24 MHz everything is enabled.
        /// </summary>
        private void ValidateByHighClockFrequency()
        {
            if (_highClockFrequency <= 12000000)
            {
                if (_channelCount > 4)
                {
                    // Going through the ChannelCount setter also resets InitialVolume to 8 and
                    // clears any estimate shown.
                    ChannelCount = 4;
                }

                MidiChannel8IsEnabled = false;
                MidiChannel12IsEnabled = false;
                MidiChannel16IsEnabled = false;
            }
            else if (_highClockFrequency <= 16000000)
            {
                MidiChannel8IsEnabled = true;
                if (_channelCount > 8)
                {
                    ChannelCount = 8;
                    if (_sampleRate > 24000)
                    {
                        SampleRate = 24000;
                    }
                }

                MidiChannel12IsEnabled = false;
                MidiChannel16IsEnabled = false;

                if (_channelCount == 8)
                {
                    if (_sampleRate > 24000)
                    {
                        SampleRate = 24000;
                    }

                    SampleRate32KHzIsEnabled = false;
                }
            }
            else if (_highClockFrequency <= 24000000)
            {
                MidiChannel8IsEnabled = true;
                MidiChannel12IsEnabled = true;
                MidiChannel16IsEnabled = true;

                // Only 16 channels restrict the rate at this clock; 12 and lower counts re-enable
                // both higher rates.
                if (_channelCount == 16)
                {
                    if (_sampleRate > 16000)
                    {
                        SampleRate = 16000;
                    }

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
        /// Volume steps by channel count: up to 4 gives 8, 5 to 8 gives 6, 9 to 12 gives 5, and 13
        /// to 16 gives 4. Counts above 16 leave InitialVolume unchanged, and zero or negative
        /// counts give 8.
        /// </summary>
        private void ResetInitialVolumeDefaultValue(int midiChannelCount)
        {
            if (midiChannelCount <= 4)
            {
                InitialVolume = 8;
            }
            else if (midiChannelCount <= 8)
            {
                InitialVolume = 6;
            }
            else if (midiChannelCount <= 12)
            {
                InitialVolume = 5;
            }
            else if (midiChannelCount <= 16)
            {
                InitialVolume = 4;
            }
        }

        /// <summary>
        /// Rebuilds the choices as 1 to channelCount; zero or a negative count leaves the list
        /// empty. CpuLoadingChannel is not adjusted, so it can end up holding a value no longer in
        /// the list.
        /// </summary>
        void RefreshCpuLoadingChannelItems(int channelCount)
        {
            _cpuLoadingChannelItems.Clear();
            if (channelCount > 0)
            {
                for (int i = 1; i <= channelCount; i++)
                {
                    _cpuLoadingChannelItems.Add(i);
                }
            }

            RaisePropertyChanged("CpuLoadingChannelItems");
        }

        /// <summary>
        /// Simplified and Traditional Chinese map to zh-CN and zh-TW, and every other language uses
        /// en-US. CurrentCulture governs number and date formatting, and CurrentUICulture governs
        /// resource lookup, so both are set on the calling thread.
        /// </summary>
        private void SetThreadCulture(LanguageType type)
        {
            if (type == LanguageType.SimplifiedChinese)
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            }
            else if (type == LanguageType.TraditionalChinese)
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-TW");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
            }
            else
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            }
        }
    }
}
