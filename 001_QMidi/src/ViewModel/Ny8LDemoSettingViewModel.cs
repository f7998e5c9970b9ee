/*
 * Holds the NY8L demo settings as bindable properties: the oscillator and the patch points of the
 * two tones. Each setter stores a new value and raises PropertyChanged under its own name, and
 * does nothing when the value is equal. Defaults come from the field initializers, since the
 * constructor is empty.
 */
namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Demo (chip) settings of an NY8L project: the oscillator and the patch points of the two
    /// tones. Of its base it uses only the OK and Cancel commands.
    /// </summary>
    public class Ny8LDemoSettingViewModel : ProjectSettingsViewModel
    {
        private Ny8LOscillator _oscillator = Ny8LOscillator.Osc_8000000;
        /// <summary>
        /// The two tones have separate fields, so setting one leaves the other unchanged.
        /// </summary>
        private Ny8LTonePatchPoint _tone1PatchPoint = Ny8LTonePatchPoint.Point_4;
        private Ny8LTonePatchPoint _tone2PatchPoint = Ny8LTonePatchPoint.Point_4;
        public Ny8LDemoSettingViewModel()
        {
        }
        #region property
        public Ny8LOscillator Oscillator
        {
            set
            {
                // An equal value returns here without raising the event.
                if (_oscillator == value)
                {
                    return;
                }
                _oscillator = value;
                RaisePropertyChanged("Oscillator");
            }
            get { return _oscillator; }
        }

        public Ny8LTonePatchPoint Tone1PatchPoint
        {
            set
            {
                if (_tone1PatchPoint == value)
                {
                    return;
                }
                _tone1PatchPoint = value;
                RaisePropertyChanged("Tone1PatchPoint");
            }
            get { return _tone1PatchPoint; }
        }

        public Ny8LTonePatchPoint Tone2PatchPoint
        {
            set
            {
                if (_tone2PatchPoint == value)
                {
                    return;
                }
                _tone2PatchPoint = value;
                RaisePropertyChanged("Tone2PatchPoint");
            }
            get { return _tone2PatchPoint; }
        }

        #endregion
    }
}
