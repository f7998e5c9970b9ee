namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Demo (chip) settings of an NY6 project, edited in the NY6 convert settings window.
    /// </summary>
    public class Ny6DemoSettingViewModel : ProjectSettingsViewModel
    {
        private Ny6VoiceOutput _voiceOutput = Ny6VoiceOutput.AutoDetect;
        public Ny6DemoSettingViewModel()
        {
            SystemClock = 2000000.0;
        }
        #region property
        /// <summary>
        /// The NY6's own voice outputs, in place of the NY7 ones.
        /// </summary>
        public new Ny6VoiceOutput VoiceOutput
        {
            set
            {
                if (_voiceOutput == value)
                {
                    return;
                }
                _voiceOutput = value;
                RaisePropertyChanged("VoiceOutput");
            }
            get { return _voiceOutput; }
        }

        #endregion
    }
}
