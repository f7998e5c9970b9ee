using System.Collections.ObjectModel;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Demo (chip) settings of an NY7A or NY7B/C project, edited in the NY7 convert settings
    /// window. Choosing the chip puts its default voice output back.
    /// </summary>
    public class Ny7DemoSettingViewModel : ViewModelBase
    {
        private bool _dynamicAllocation = true;
        private int _initialVolume = 6;
        private PwmCurrent _pwmCurrent = PwmCurrent.Normal;
        private double _systemClock = 4000000.0;
        private double _pushPullGain = 100;
        private bool _noiseFilter;
        private bool _isEngineerMode;
        private bool _encryption = true;
        private bool _crossFade;
        private bool _linearVelocity;
        private double _timeInterval = 5.12;
        private double _timeBase = 0.256;
        private int _decayTime = 50;
        private ChipSeriesEnum _currentChip = ChipSeriesEnum.NY7B_C;
        private VoiceOutputModeEnum _voiceOutputMode = VoiceOutputModeEnum.PushPull;
        private ObservableCollection<double> _timeIntervals;
        public Ny7DemoSettingViewModel()
        {
            _timeIntervals = new ObservableCollection<double>();
            _timeIntervals.Add(5.12);
            _timeIntervals.Add(4.096);
            _timeIntervals.Add(3.072);
            _timeIntervals.Add(2.048);
            _timeIntervals.Add(1.024);
        }
        #region command
        private RelayCommand<Window> _ok;
        private void ExecuteOk(Window window)
        {
            if (window == null)
            {
                return;
            }
            window.DialogResult = true;
            window.Close();
        }
        private RelayCommand<Window> _cancel;
        private void ExecuteCancel(Window window)
        {
            if (window == null)
            {
                return;
            }
            window.DialogResult = false;
            window.Close();
        }
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }
        #endregion
        #region property
        public bool DynamicAllocation
        {
            set
            {
                if (_dynamicAllocation == value)
                {
                    return;
                }
                _dynamicAllocation = value;
                RaisePropertyChanged("DynamicAllocation");
            }
            get { return _dynamicAllocation; }
        }

        public int InitialVolume
        {
            set
            {
                if (_initialVolume == value)
                {
                    return;
                }
                _initialVolume = value;
                RaisePropertyChanged("InitialVolume");
            }
            get { return _initialVolume; }
        }

        public PwmCurrent PwmCurrent
        {
            set
            {
                if (_pwmCurrent == value)
                {
                    return;
                }
                _pwmCurrent = value;
                RaisePropertyChanged("PwmCurrent");
            }
            get { return _pwmCurrent; }
        }

        public double SystemClock
        {
            set
            {
                if (_systemClock == value)
                {
                    return;
                }
                _systemClock = value;
                RaisePropertyChanged("SystemClock");
            }
            get { return _systemClock; }
        }

        public double PushPullGain
        {
            set
            {
                if (_pushPullGain == value)
                {
                    return;
                }
                _pushPullGain = value;
                RaisePropertyChanged("PushPullGain");
            }
            get { return _pushPullGain; }
        }

        public bool NoiseFilter
        {
            set
            {
                if (_noiseFilter == value)
                {
                    return;
                }
                _noiseFilter = value;
                RaisePropertyChanged("NoiseFilter");
            }
            get { return _noiseFilter; }
        }

        public bool IsEngineerMode
        {
            set
            {
                if (_isEngineerMode == value)
                {
                    return;
                }
                _isEngineerMode = value;
                RaisePropertyChanged("IsEngineerMode");
            }
            get { return _isEngineerMode; }
        }

        public bool Encryption
        {
            set
            {
                if (_encryption == value)
                {
                    return;
                }
                _encryption = value;
                RaisePropertyChanged("Encryption");
            }
            get { return _encryption; }
        }

        public bool CrossFade
        {
            set
            {
                if (_crossFade == value)
                {
                    return;
                }
                _crossFade = value;
                RaisePropertyChanged("CrossFade");
            }
            get { return _crossFade; }
        }

        public bool LinearVelocity
        {
            set
            {
                if (_linearVelocity == value)
                {
                    return;
                }
                _linearVelocity = value;
                RaisePropertyChanged("LinearVelocity");
            }
            get { return _linearVelocity; }
        }

        public double TimeInterval
        {
            set
            {
                if (_timeInterval == value)
                {
                    return;
                }
                _timeInterval = value;
                RaisePropertyChanged("TimeInterval");
            }
            get { return _timeInterval; }
        }

        public double TimeBase
        {
            set
            {
                if (_timeBase == value)
                {
                    return;
                }
                _timeBase = value;
                RaisePropertyChanged("TimeBase");
            }
            get { return _timeBase; }
        }

        public int DecayTime
        {
            set
            {
                if (_decayTime == value)
                {
                    return;
                }
                _decayTime = value;
                RaisePropertyChanged("DecayTime");
            }
            get { return _decayTime; }
        }

        public ChipSeriesEnum CurrentChip
        {
            set
            {
                if (_currentChip == value)
                {
                    return;
                }
                _currentChip = value;
                RaisePropertyChanged("CurrentChip");
                if (_currentChip == ChipSeriesEnum.NY7A)
                {
                    if (_voiceOutputMode != VoiceOutputModeEnum.AutoDetect)
                    {
                        VoiceOutputMode = VoiceOutputModeEnum.AutoDetect;
                    }
                }
                else if (_currentChip == ChipSeriesEnum.NY7B_C)
                {
                    if (_voiceOutputMode != VoiceOutputModeEnum.PushPull)
                    {
                        VoiceOutputMode = VoiceOutputModeEnum.PushPull;
                    }
                }
            }
            get { return _currentChip; }
        }

        public VoiceOutputModeEnum VoiceOutputMode
        {
            set
            {
                if (_voiceOutputMode == value)
                {
                    return;
                }
                _voiceOutputMode = value;
                RaisePropertyChanged("VoiceOutputMode");
            }
            get { return _voiceOutputMode; }
        }

        public ObservableCollection<double> TimeIntervals
        {
            set
            {
                if (_timeIntervals == value)
                {
                    return;
                }
                _timeIntervals = value;
                RaisePropertyChanged("TimeIntervals");
            }
            get { return _timeIntervals; }
        }

        #endregion
    }
}
