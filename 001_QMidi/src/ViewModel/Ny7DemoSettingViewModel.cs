namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Demo (chip) settings of an NY7A or NY7B/C project, edited in the NY7 convert settings
    /// window. Choosing the chip puts its default voice output back.
    /// </summary>
    public class Ny7DemoSettingViewModel : ProjectSettingsViewModel
    {
        private double _pushPullGain = 100;
        public Ny7DemoSettingViewModel()
        {
        }
        #region property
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

        /// <summary>
        /// The VoiceOutput, under the name the NY7 window binds.
        /// </summary>
        public VoiceOutputModeEnum VoiceOutputMode
        {
            set { VoiceOutput = value; }
            get { return VoiceOutput; }
        }

        #endregion
        /// <summary>
        /// A change of VoiceOutput (also the one that choosing the chip makes) is a change of
        /// VoiceOutputMode too.
        /// </summary>
        public override void RaisePropertyChanged(string propertyName = null)
        {
            base.RaisePropertyChanged(propertyName);
            if (propertyName == "VoiceOutput")
            {
                base.RaisePropertyChanged("VoiceOutputMode");
            }
        }
    }
}
