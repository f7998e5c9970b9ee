/*
 * Holds a project's settings for a WPF dialog as bindable properties. Each setter stores a new
 * value and raises PropertyChanged with the property's name, and returns early when the value is
 * unchanged. Changing CurrentChip also resets VoiceOutput for two of the chips. ChipSeries builds
 * its display strings from the chip enum by reflection each time it is read. The OK and Cancel
 * commands take the dialog window as their parameter, set its DialogResult and close it, so
 * ShowDialog returns true or false to the code that opened it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using System.Reflection;

namespace Q_Midi.ViewModel
{
    public class ProjectSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Field initializers are the defaults the dialog shows until a caller assigns the
        /// properties.
        /// </summary>
        private bool _dynamicAllocation = true;
        private bool _quantize = true;
        private double _systemClock = 4000000d;
        private double _timeBase = 0.256d;
        private int _initialVolume = 6;
        private int _fadeOuttick = 5;
        private ChipSeriesEnum _currentChip = ChipSeriesEnum.NY7B_C;
        private VoiceOutputModeEnum _voiceOutput = VoiceOutputModeEnum.PushPull;
        private double _outputVolume = 100d;
        private bool _noiseFilter = false;
        private PwmCurrent _pwmCurrent = PwmCurrent.Normal;
        private bool _isEngineerMode = false;
        private bool _encryption = true;
        private bool _crossFade = false;
        private bool _linearVelocity = false;
        private ObservableCollection<double> _timeIntervals;
        /// <summary>
        /// The default 5.120 equals the first entry the constructor adds (5.12), so TimeInterval
        /// starts as a value that TimeIntervals contains.
        /// </summary>
        private double _timeInterval = 5.120d;
        private int _decayTime = 50;
        public ProjectSettingsViewModel()
        {
            // The entries run from largest to smallest, each a multiple of 1.024: 5×1.024 = 5.12
            // down to 1×1.024 = 1.024.
            _timeIntervals = new ObservableCollection<double>();
            _timeIntervals.Add(5.12);
            _timeIntervals.Add(4.096);
            _timeIntervals.Add(3.072);
            _timeIntervals.Add(2.048);
            _timeIntervals.Add(1.024);
        }
        #region command
        private RelayCommand<Window> _ok;
        /// <summary>
        /// A null parameter, such as a binding with no CommandParameter, leaves the window open.
        /// WPF allows DialogResult to be set only on a window opened with ShowDialog and throws
        /// InvalidOperationException otherwise.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            if (window == null)
            {
                return;
            }
            // Setting true here makes ShowDialog return true to the caller.
            window.DialogResult = true;
            window.Close();
        }
        private RelayCommand<Window> _cancel;
        /// <summary>
        /// Same as ExecuteOk except that ShowDialog returns false.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window == null)
            {
                return;
            }
            window.DialogResult = false;
            window.Close();
        }
        #endregion
        #region property
        public bool DynamicAllocation
        {
            set
            {
                // The same guard appears in every setter. An equal value returns before
                // RaisePropertyChanged, so a binding that writes back an unchanged value raises no
                // notification.
                if (_dynamicAllocation == value)
                {
                    return;
                }
                _dynamicAllocation = value;
                RaisePropertyChanged("DynamicAllocation");
            }
            get
            {
                return _dynamicAllocation;
            }
        }

        public bool Quantize
        {
            set
            {
                if (_quantize == value)
                {
                    return;
                }
                _quantize = value;
                RaisePropertyChanged("Quantize");
            }
            get { return _quantize; }
        }

        public double SystemClock
        {
            set
            {
                // The double comparison is exact, so two values that differ only by floating-point
                // rounding still count as a change and raise a notification.
                if (_systemClock == value)
                {
                    return;
                }
                _systemClock = value;
                RaisePropertyChanged("SystemClock");
            }
            get { return _systemClock; }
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

        public int FadeOutTick
        {
            set
            {
                if (_fadeOuttick == value)
                {
                    return;
                }
                _fadeOuttick = value;
                RaisePropertyChanged("FadeOutTick");
            }
            get { return _fadeOuttick; }
        }

        public ObservableCollection<string> ChipSeries
        {
            // A new collection is built on every read, and nothing raises a notification for this
            // property, so a binding sees the list as it is when read.
            get
            {
                ObservableCollection<string> tmpList = new ObservableCollection<string>();
                // With the default binding flags, GetFields also returns the enum's public
                // instance field value__. That field has no DescriptionAttribute, so the null
                // check below skips it.
                FieldInfo[] fields = typeof(ChipSeriesEnum).GetFields();
                foreach (var item in fields)
                {
                    Attribute att = Attribute.GetCustomAttribute(item, typeof(DescriptionAttribute));
                    // Enum members without a DescriptionAttribute are left out, so a position in
                    // this list may not line up with the enum's underlying values.
                    if (att != null)
                    {
                        DescriptionAttribute desc = att as DescriptionAttribute;
                        tmpList.Add(desc.Description);
                    }
                }
                return tmpList;

            }
        }

        public ChipSeriesEnum CurrentChip
        {
            set
            {
                if (_currentChip == value)
                {
                    return;
                }
                // The new chip is stored and announced before VoiceOutput is reset, so CurrentChip
                // observers see the new chip while VoiceOutput still holds its old mode.
                _currentChip = value;
                RaisePropertyChanged("CurrentChip");
                // Going from the default NY7B_C with PushPull to NY7A sets AutoDetect. Going back
                // sets PushPull again, so a mode the user picked is overwritten whenever the chip
                // changes to either of these two. Any other chip leaves VoiceOutput as it was.
                if (_currentChip == ChipSeriesEnum.NY7A)
                {
                    if (_voiceOutput != VoiceOutputModeEnum.AutoDetect)
                    {
                        // The assignment goes through the property rather than the field, so
                        // VoiceOutput raises its own change notification.
                        VoiceOutput = VoiceOutputModeEnum.AutoDetect;
                    }
                }
                else if (_currentChip == ChipSeriesEnum.NY7B_C)
                {
                    if (_voiceOutput != VoiceOutputModeEnum.PushPull)
                    {
                        VoiceOutput = VoiceOutputModeEnum.PushPull;
                    }
                }
            }
            get { return _currentChip; }
        }

        public VoiceOutputModeEnum VoiceOutput
        {
            set
            {
                // This setter does not look at CurrentChip, so any mode can be set for any chip.
                // Only a later chip change resets it.
                if (_voiceOutput == value)
                {
                    return;
                }
                _voiceOutput = value;
                RaisePropertyChanged("VoiceOutput");
            }
            get { return _voiceOutput; }
        }

        public double OutputVolume
        {
            set
            {
                if (_outputVolume == value)
                {
                    return;
                }
                _outputVolume = value;
                RaisePropertyChanged("OutputVolume");
            }
            get { return _outputVolume; }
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

        public PwmCurrent PwmCurrent
        {
            // The property has the same name as its enum type, so PwmCurrent.Normal in the field
            // initializer still refers to the enum member.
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

        public ObservableCollection<double> TimeIntervals
        {
            get { return _timeIntervals; }
            set
            {
                // The comparison is by reference, so assigning the same collection instance raises
                // no notification. Assigning a new list does not check whether TimeInterval is
                // still one of its entries.
                if (_timeIntervals == value)
                {
                    return;
                }
                _timeIntervals = value;
                RaisePropertyChanged("TimeIntervals");
            }
        }
        public double TimeInterval
        {
            // Any double is accepted; the value is not checked against TimeIntervals.
            set
            {
                if (_timeInterval == value)
                {
                    return;
                }
                _timeInterval = value;
                RaisePropertyChanged("TimeInterval");
            }
            get
            {
                return _timeInterval;
            }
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


        #endregion
        #region Command
        public RelayCommand<Window> OkCommand
        {
            get
            {
                // The command is created on first read and cached, so later reads return the same
                // instance. No predicate is passed, so MVVM Light's RelayCommand always reports
                // CanExecute as true.
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                // Built and cached the same way as OkCommand, using ExecuteCancel.
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }
        #endregion
    }
}
