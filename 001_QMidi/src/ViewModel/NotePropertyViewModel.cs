/*
 * Backs the note properties dialog and holds every note value as text. These are the start
 * location as measure, beat and tick; the pitch as a number and as a note name; the velocity; the
 * duration as measure, beat and tick; and the channel. Per-field preview-text commands block typed
 * characters that do not fit a field, and setting PitchText converts a note name into the Pitch
 * number through PitchTable. ExecuteOk parses and range-checks the groups in the order location,
 * pitch, velocity, duration, channel and stops at the first bad group. A read-only dialog skips
 * all checks and closes with a true result.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Converters;
using Q_Midi.Service;

namespace Q_Midi.ViewModel
{
    public class NotePropertyViewModel : ViewModelBase
    {
        /// <summary>
        /// This pattern is anchored and uses '*', so it accepts a chunk made only of digits,
        /// including an empty one. For example, '7' passes and '-' or '.' fails, which also keeps
        /// minus signs out of the velocity and channel boxes.
        /// </summary>
        private Regex _numberRegex = new Regex("^[0-9]*$");
        /// <summary>
        /// This is the same digits-only pattern as the number regex, kept as a separate field for
        /// the time and duration inputs.
        /// </summary>
        private Regex _mbtRegex = new Regex("^[0-9]*$");
        /// <summary>
        /// Allows the letters A to G in either case, digits and '#'. For example, 'C#4' passes,
        /// while 'H' or 'b-' fails.
        /// </summary>
        private Regex _pitchRegex = new Regex("^[A-Ga-g0-9#]*$");

        #region Properties
        /// <summary>
        /// When true, ExecuteOk closes the dialog without validating or normalizing any field.
        /// </summary>
        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get
            {
                return this._isReadOnly;
            }
            set
            {
                if (this._isReadOnly == value)
                {
                    return;
                }
                this._isReadOnly = value;
                this.RaisePropertyChanged("IsReadOnly");
            }
        }

        private string _timeMeasure = string.Empty;
        public string TimeMeasure
        {
            get
            {
                return this._timeMeasure;
            }
            set
            {
                if (this._timeMeasure == value)
                {
                    return;
                }
                this._timeMeasure = value;
                this.RaisePropertyChanged("TimeMeasure");
            }
        }

        private string _timeBeat = string.Empty;
        public string TimeBeat
        {
            get
            {
                return this._timeBeat;
            }
            set
            {
                if (this._timeBeat == value)
                {
                    return;
                }
                this._timeBeat = value;
                this.RaisePropertyChanged("TimeBeat");
            }
        }

        private string _timeTick = string.Empty;
        public string TimeTick
        {
            get
            {
                return this._timeTick;
            }
            set
            {
                if (this._timeTick == value)
                {
                    return;
                }
                this._timeTick = value;
                this.RaisePropertyChanged("TimeTick");
            }
        }

        private string _pitch = string.Empty;
        public string Pitch
        {
            get
            {
                return this._pitch;
            }
            set
            {
                if (this._pitch == value)
                {
                    return;
                }
                this._pitch = value;
                this.RaisePropertyChanged("Pitch");
            }
        }

        private string _pitchText = string.Empty;
        public string PitchText
        {
            get
            {
                return this._pitchText;
            }
            set
            {
                if (this._pitchText == value)
                {
                    return;
                }
                // Pitch is converted and set first, and the text is stored only if the conversion
                // succeeds.
                try
                {
                    this.Pitch = PitchTable.GetPitchNumberByStringFromExtendPitchTable(value).ToString();
                    this._pitchText = value;
                    this.RaisePropertyChanged("PitchText");
                }
                catch (Exception)
                {
                    // On a failed conversion the field keeps its previous text and Pitch is
                    // unchanged. The notification makes the bound box read back the old value,
                    // which discards the rejected entry.
                    this.RaisePropertyChanged("PitchText");
                }
            }
        }

        private string _velocity = string.Empty;
        public string Velocity
        {
            get
            {
                return this._velocity;
            }
            set
            {
                if (this._velocity == value)
                {
                    return;
                }
                this._velocity = value;
                this.RaisePropertyChanged("Velocity");
            }
        }

        private string _durationMeasure = string.Empty;
        public string DurationMeasure
        {
            get
            {
                return this._durationMeasure;
            }
            set
            {
                if (this._durationMeasure == value)
                {
                    return;
                }
                this._durationMeasure = value;
                this.RaisePropertyChanged("DurationMeasure");
            }
        }

        private string _durationBeat = string.Empty;
        public string DurationBeat
        {
            get
            {
                return this._durationBeat;
            }
            set
            {
                if (this._durationBeat == value)
                {
                    return;
                }
                this._durationBeat = value;
                this.RaisePropertyChanged("DurationBeat");
            }
        }

        private string _durationTick = string.Empty;
        public string DurationTick
        {
            get
            {
                return this._durationTick;
            }
            set
            {
                if (this._durationTick == value)
                {
                    return;
                }
                this._durationTick = value;
                this.RaisePropertyChanged("DurationTick");
            }
        }

        private string _channel = string.Empty;
        public string Channel
        {
            get
            {
                return this._channel;
            }
            set
            {
                if (this._channel == value)
                {
                    return;
                }
                this._channel = value;
                this.RaisePropertyChanged("Channel");
            }
        }
        #endregion

        #region Commands

        private RelayCommand<TextCompositionEventArgs> _timePreviewTextInput;
        private RelayCommand<TextCompositionEventArgs> _pitchPreviewTextInput;
        private RelayCommand<TextCompositionEventArgs> _velocityPreviewTextInput;
        private RelayCommand<TextCompositionEventArgs> _durationPreviewTextInput;
        private RelayCommand<TextCompositionEventArgs> _channelPreviewTextInput;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        public RelayCommand<TextCompositionEventArgs> TimePreviewTextInputCommand
        {
            get
            {
                return this._timePreviewTextInput ?? (this._timePreviewTextInput = new RelayCommand<TextCompositionEventArgs>(this.ExecuteTimePreviewTextInput));
            }
        }

        public RelayCommand<TextCompositionEventArgs> PitchPreviewTextInputCommand
        {
            get
            {
                return this._pitchPreviewTextInput ?? (this._pitchPreviewTextInput = new RelayCommand<TextCompositionEventArgs>(this.ExecutePitchPreviewTextInput));
            }
        }

        public RelayCommand<TextCompositionEventArgs> VelocityPreviewTextInputCommand
        {
            get
            {
                return this._velocityPreviewTextInput ?? (this._velocityPreviewTextInput = new RelayCommand<TextCompositionEventArgs>(this.ExecuteVelocityPreviewTextInput));
            }
        }

        public RelayCommand<TextCompositionEventArgs> DurationPreviewTextInputCommand
        {
            get
            {
                return this._durationPreviewTextInput ?? (this._durationPreviewTextInput = new RelayCommand<TextCompositionEventArgs>(this.ExecuteDurationPreviewTextInput));
            }
        }

        public RelayCommand<TextCompositionEventArgs> ChannelPreviewTextInputCommand
        {
            get
            {
                return this._channelPreviewTextInput ?? (this._channelPreviewTextInput = new RelayCommand<TextCompositionEventArgs>(this.ExecuteChannelPreviewTextInput));
            }
        }

        public RelayCommand<Window> OkCommand
        {
            get
            {
                return this._ok ?? (this._ok = new RelayCommand<Window>(this.ExecuteOk));
            }
        }

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return this._cancel ?? (this._cancel = new RelayCommand<Window>(this.ExecuteCancel));
            }
        }
        #endregion

        #region  Methods

        #region Execute commands

        private void ExecuteTimePreviewTextInput(TextCompositionEventArgs e)
        {
            // The event is marked handled when the typed text contains anything other than digits,
            // so the character never reaches the measure, beat or tick box.
            e.Handled = !this._mbtRegex.IsMatch(e.Text);
        }

        private void ExecutePitchPreviewTextInput(TextCompositionEventArgs e)
        {
            // Blocks characters outside the note-name set. Whether the whole text forms a valid
            // name is decided only when PitchText is assigned.
            e.Handled = !this._pitchRegex.IsMatch(e.Text);
        }

        private void ExecuteVelocityPreviewTextInput(TextCompositionEventArgs e)
        {
            // Velocity input is limited to digits here. Its 0 to 127 range is enforced only in
            // ExecuteOk.
            e.Handled = !this._numberRegex.IsMatch(e.Text);
        }

        private void ExecuteDurationPreviewTextInput(TextCompositionEventArgs e)
        {
            // Duration parts use the same digits-only pattern as the location parts.
            e.Handled = !this._mbtRegex.IsMatch(e.Text);
        }

        private void ExecuteChannelPreviewTextInput(TextCompositionEventArgs e)
        {
            // Channel input is limited to digits here. Its 0 to 256 range is enforced only in
            // ExecuteOk.
            e.Handled = !this._numberRegex.IsMatch(e.Text);
        }

        private void ExecuteOk(Window window)
        {
            //If the note property window is read-only, the format check is skipped.
            if (this._isReadOnly)
            {
                // The dialog closes with a true result without parsing any field and without
                // replacing blanks with '0'.
                if (window != null)
                {
                    window.DialogResult = true;
                    window.Close();
                }
                return;
            }
            // A single flag is shared by every group. It is only ever set to true, and each group
            // returns as soon as it is set, so reaching a later group means the flag is still
            // false.
            bool wrongFormat = false;
            long tMeasure;
            bool isMeasureInt = long.TryParse(this._timeMeasure, out tMeasure);
            long tBeat;
            bool isBeatInt = long.TryParse(this._timeBeat, out tBeat);
            long tTick;
            bool isTickInt = long.TryParse(this._timeTick, out tTick);
            // All three location parts must parse as long. Measure and beat must then be at least
            // 1 and tick at least 0, so 1/1/0 passes while 0/1/0 and 1/1/-1 fail.
            if (!isMeasureInt || !isBeatInt || !isTickInt)
            {
                wrongFormat = true;
            }
            else if (tMeasure <= 0 || tBeat <= 0 || tTick < 0)
            {
                wrongFormat = true;
            }
            if (wrongFormat)
            {
                // Looks up the localized field name and requests message 1060 with it, then
                // returns and leaves the window open.
                var para = new[] { UiService.GetValueByKey("Location") };
                MessageService.GetMessage(1060, para);
                return;
            }
            //PITCH
            int p;
            // Pitch only has to parse as an int. No range is enforced here.
            bool isPitchInt = int.TryParse(this._pitch, out p);
            if (!isPitchInt)
            {
                var para = new[] { UiService.GetValueByKey("Pitch") };
                MessageService.GetMessage(1060, para);
                return;
            }
            //VEL
            int v;
            // Velocity must parse as an int from 0 to 127 inclusive. For example, 127 passes and
            // 128 fails.
            bool isVelInt = int.TryParse(this._velocity, out v);
            if (!isVelInt)
            {
                wrongFormat = true;
            }
            else if (v < 0 || v > 127)
            {
                wrongFormat = true;
            }
            if (wrongFormat)
            {
                var para = new[] { UiService.GetValueByKey("Velocity") };
                MessageService.GetMessage(1060, para);
                return;
            }
            //DURATION
            long dMeasure;
            bool isdMeasureInt = long.TryParse(this._durationMeasure, out dMeasure);
            long dBeat;
            bool isdBeatInt = long.TryParse(this._durationBeat, out dBeat);
            long dTick;
            bool isdTickInt = long.TryParse(this._durationTick, out dTick);
            // Duration parts need only be zero or more, so 0/0/0 passes, unlike the location
            // check, which requires measure and beat of at least 1.
            if (!isdMeasureInt || !isdBeatInt || !isdTickInt)
            {
                wrongFormat = true;
            }
            else if (dMeasure < 0 || dBeat < 0 || dTick < 0)
            {
                wrongFormat = true;
            }
            if (wrongFormat)
            {
                var para = new[] { UiService.GetValueByKey("Duration") };
                MessageService.GetMessage(1060, para);
                return;
            }
            //CHANNEL
            int ch = 0;
            // The channel accepts every int from 0 through 256 inclusive. For example, 256 passes
            // and 257 fails.
            bool isChInt = int.TryParse(this._channel, out ch);
            if (!isChInt)
            {
                wrongFormat = true;
            }
            else if (ch < 0 || ch > 256)
            {
                wrongFormat = true;
            }
            if (wrongFormat)
            {
                var para = new[] { UiService.GetValueByKey("Channel") };
                MessageService.GetMessage(1060, para);
                return;
            }

            // Each blank field is set to '0' through its property setter, so the view is notified
            // of the new value before the window closes.
            if (this._timeMeasure.Trim() == string.Empty)
            {
                this.TimeMeasure = "0";
            }
            if (this._timeBeat.Trim() == string.Empty)
            {
                this.TimeBeat = "0";
            }
            if (this._timeTick.Trim() == string.Empty)
            {
                this.TimeTick = "0";
            }
            if (this._durationMeasure.Trim() == string.Empty)
            {
                this.DurationMeasure = "0";
            }
            if (this._durationBeat.Trim() == string.Empty)
            {
                this.DurationBeat = "0";
            }
            if (this._durationTick.Trim() == string.Empty)
            {
                this.DurationTick = "0";
            }
            if (this._velocity.Trim() == string.Empty)
            {
                this.Velocity = "0";
            }
            if (this._channel.Trim() == string.Empty)
            {
                this.Channel = "0";
            }
            if (this._pitch.Trim() == string.Empty)
            {
                this.Pitch = "0";
            }
            // A null window leaves the dialog open even though every check has passed.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }
        private void ExecuteCancel(Window window)
        {
            // Closes with a false result and applies no validation or normalization.
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }
        #endregion
        #endregion
    }
}
