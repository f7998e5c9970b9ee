/*
 * Holds the NY5+ demo settings as bindable properties. Each setter returns early when the value is
 * unchanged, and otherwise stores it and raises PropertyChanged under the property's own name.
 * VoiceOutput and PwmCurrent hide the base members with new, so code that holds this object as a
 * ProjectSettingsViewModel reads and writes the base values, not these. The constructor sets the
 * clock and builds the semitone choices before any binding reads them.
 */
using System.Collections.ObjectModel;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Demo (chip) settings of an NY5+ project, edited in the NY5+ convert settings window.
    /// </summary>
    public class Ny5dDemoSettingViewModel : ProjectSettingsViewModel
    {
        private Ny5PlusVoiceOutput _voiceOutput = Ny5PlusVoiceOutput.AutoDetect;
        private PwmCurrent2 _pwmCurrent = PwmCurrent2.Normal;
        private bool _enableShiftPitch;
        /// <summary>
        /// The default of 4 is one of the choices 1 to 12 that the constructor puts in
        /// ShiftSemitones.
        /// </summary>
        private int _shiftSemitone = 4;
        private ObservableCollection<int> _shiftSemitones;
        public Ny5dDemoSettingViewModel()
        {
            // The base constructor runs first, so this replaces whatever clock it set.
            SystemClock = 1000000.0;
            _shiftSemitones = new ObservableCollection<int>();
            // Adds 1 through 12 in ascending order, giving twelve entries.
            for (int i = 1; i <= 12; i++)
            {
                _shiftSemitones.Add(i);
            }
        }
        #region property
        /// <summary>
        /// The NY5+'s own voice outputs, in place of the NY7 ones.
        /// </summary>
        public new Ny5PlusVoiceOutput VoiceOutput
        {
            set
            {
                // Skipping the event on an equal value keeps a no-op set from refreshing bindings.
                if (_voiceOutput == value)
                {
                    return;
                }
                _voiceOutput = value;
                RaisePropertyChanged("VoiceOutput");
            }
            get { return _voiceOutput; }
        }

        /// <summary>
        /// The NY5+'s own PWM currents, in place of the NY7 ones.
        /// </summary>
        public new PwmCurrent2 PwmCurrent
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

        public bool EnableShiftPitch
        {
            set
            {
                if (_enableShiftPitch == value)
                {
                    return;
                }
                _enableShiftPitch = value;
                RaisePropertyChanged("EnableShiftPitch");
            }
            get { return _enableShiftPitch; }
        }

        public int ShiftSemitone
        {
            set
            {
                if (_shiftSemitone == value)
                {
                    return;
                }
                _shiftSemitone = value;
                RaisePropertyChanged("ShiftSemitone");
            }
            get { return _shiftSemitone; }
        }

        public ObservableCollection<int> ShiftSemitones
        {
            set
            {
                // This compares by reference, so a new collection with the same items still
                // replaces the list and raises the event.
                if (_shiftSemitones == value)
                {
                    return;
                }
                _shiftSemitones = value;
                RaisePropertyChanged("ShiftSemitones");
            }
            get { return _shiftSemitones; }
        }

        #endregion
    }
}
