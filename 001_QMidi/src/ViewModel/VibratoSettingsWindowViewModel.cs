/*
 * Backs a vibrato settings dialog with fixed lists of frequency and depth choices held as strings,
 * the selected strings, a clamped delay and an on/off flag, plus commands the view binds to. The
 * Frequency and Depth integers are not the numbers in the strings but the 1-based positions of the
 * selected string in its list. Their setters pick a string by position and notify through
 * CurrentFrequency or CurrentDepth. Preview-input commands block typed characters other than
 * digits or underscores, and the delay text-changed command parses, clamps and rewrites the box's
 * text. OK clamps the delay again before closing the window with a true dialog result, and Cancel
 * closes it with false.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
    public class VibratoSettingsWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Range for Frequency; it matches the ten entries the constructor adds to _frequencies, so
        /// positions 1 to 10 are all valid.
        /// </summary>
        int _minFrequency = 1;
        int _maxFrequency = 10;

        int _depthInterval = 1;
        /// <summary>
        /// Depth spans 1 to 8, matching the eight entries the constructor adds to _depthes.
        /// </summary>
        int _minDepth = 1;
        int _maxDepth = 8;

        /// <summary>
        /// The Delay setter, the text-changed handler and ExecuteOk keep the delay between
        /// _minDelay and _maxDelay (0 to 5000 here). Changing either bound alone does not re-clamp
        /// the stored value.
        /// </summary>
        double _delay = 0.0;
        double _minDelay = 0.0;
        double _maxDelay = 5000.0;

        bool _enableVibrato = false;

        /// <summary>
        /// The selection is kept as the string itself rather than an index, and an empty string
        /// means nothing is selected.
        /// </summary>
        ObservableCollection<string> _frequencies;
        string _currentFrequency = string.Empty;

        ObservableCollection<string> _depthes;
        string _currentDepth = string.Empty;

        /// <summary>
        /// Each getter below creates its command lazily and caches it here.
        /// </summary>
        RelayCommand<TextCompositionEventArgs> _frequencyTextParsing;
        RelayCommand<TextCompositionEventArgs> _depthTextParsing;
        RelayCommand<TextCompositionEventArgs> _delayTextParsing;
        RelayCommand<TextChangedEventArgs> _delayTextChanged;

        RelayCommand<Window> _ok;
        RelayCommand<Window> _cancel;
        

        public VibratoSettingsWindowViewModel()
        {
            _frequencies = new ObservableCollection<string>();
            _frequencies.Add("1.5");
            _frequencies.Add("2");
            _frequencies.Add("3");
            _frequencies.Add("4");
            _frequencies.Add("5");
            _frequencies.Add("6");
            _frequencies.Add("7");
            _frequencies.Add("8");
            _frequencies.Add("10");
            _frequencies.Add("12");
            // Starts on the sixth entry, "6"; Frequency reads 6 because position and value happen
            // to coincide for this entry.
            _currentFrequency = _frequencies[5];

            _depthes = new ObservableCollection<string>();
            _depthes.Add("25");
            _depthes.Add("50");
            _depthes.Add("75");
            _depthes.Add("100");
            _depthes.Add("125");
            _depthes.Add("150");
            _depthes.Add("175");
            _depthes.Add("200");
            // Starts on "25", which Depth reports as 1.
            _currentDepth = _depthes[0];

        }



        // Frequency Parsing
        public RelayCommand<TextCompositionEventArgs> FrequencyPreviewTextInputCommand
        {
            get
            {
                // The ?? pattern builds the command on first read and returns that same instance
                // afterwards. No CanExecute delegate is given, so the command is always enabled.
                return _frequencyTextParsing
                    ?? (_frequencyTextParsing =
                    new RelayCommand<TextCompositionEventArgs>(ExecuteFrequencyTextParsing, false));
            }
        }
        /// <summary>
        /// Runs on PreviewTextInput, where setting Handled to true stops the typed characters from
        /// reaching the text box. Only digits and underscores pass, so "5" gets through while "."
        /// or "a" is swallowed; an empty composition matches and passes.
        /// </summary>
        void ExecuteFrequencyTextParsing(TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9_]*$");
            e.Handled = !regex.IsMatch(e.Text);
        }


        // Depth Parsing
        public RelayCommand<TextCompositionEventArgs> DepthPreviewTextInputCommand
        {
            get
            {
                return _depthTextParsing
                    ?? (_depthTextParsing =
                    new RelayCommand<TextCompositionEventArgs>(ExecuteDepthTextParsing, false));
            }
        }
        /// <summary>
        /// Applies the same filter as frequency input: any character other than a digit or
        /// underscore is blocked.
        /// </summary>
        void ExecuteDepthTextParsing(TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9_]*$");
            e.Handled = !regex.IsMatch(e.Text);
        }



        // Delay Parsing
        public RelayCommand<TextCompositionEventArgs> DelayPreviewTextInputCommand
        {
            get
            {
                return _delayTextParsing
                    ?? (_delayTextParsing =
                    new RelayCommand<TextCompositionEventArgs>(ExecuteDelayTextParsing, false));
            }
        }
        /// <summary>
        /// Applies the same filter again; because "." is blocked, a decimal point cannot be typed
        /// into the delay box even though Delay is a double.
        /// </summary>
        void ExecuteDelayTextParsing(TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9_]*$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        public RelayCommand<TextChangedEventArgs> DelayTextChangedCommand
        {
            get
            {
                return _delayTextChanged
                    ?? (_delayTextChanged =
                    new RelayCommand<TextChangedEventArgs>(ExecuteDelayTextChanged, false));
            }
        }
        /// <summary>
        /// Runs after each change to the delay box. It parses the text, clamps it to [_minDelay,
        /// _maxDelay], and stores it in _delay without raising Delay's notification. It then writes
        /// back the normalized text. For example "6000" becomes 5000, and the box is rewritten to
        /// "5000" with the caret at index 4. Text that fails to parse, such as an empty box, leaves
        /// _delay unchanged.
        /// </summary>
        void ExecuteDelayTextChanged(TextChangedEventArgs e)
        {
            TextBox textBox = e.Source as TextBox;
            // Only a TextBox source can be read and rewritten; any other source is ignored.
            if (textBox == null) return;

            double delay = 0.0;
            if (double.TryParse(textBox.Text, out delay))
            {
                if (delay < _minDelay) delay = _minDelay;
                else if (delay > _maxDelay) delay = _maxDelay;

                _delay = delay;

                string text = delay.ToString();
                // Writing Text raises TextChanged again, but the second pass parses "5000" to the
                // same string and stops here, so the rewrite cannot loop. Leading zeros are
                // normalized too: "007" becomes "7".
                if (textBox.Text != text)
                {
                    textBox.Text = text;
                    // Places the caret after the last character so typing continues at the end of
                    // the rewritten text.
                    textBox.CaretIndex = text.Length;
                }
            }
        }

        // Ok
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok
                    ?? (_ok =
                    new RelayCommand<Window>(ExecuteOk, false));
            }
        }

        // Cancel
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel
                    ?? (_cancel =
                    new RelayCommand<Window>(ExecuteCancel, false));
            }
        }


        // Frequency
        public int Frequency
        {
            // Returns the position of the selected string, not its numeric value: "1.5" gives 1,
            // "6" gives 6 and "12" gives 10. An empty selection or a string missing from the list
            // gives 1.
            get
            {
                int frequency = 1;

                if (_frequencies != null && _currentFrequency != string.Empty && _frequencies.Contains(_currentFrequency))
                {
                    frequency = _frequencies.IndexOf(_currentFrequency) + 1;
                }

                return frequency;
            }
            // Selects the string at position value, so 3 selects "3" and 10 selects "12". Values
            // outside 1..Count are ignored, and the notification names CurrentFrequency, not
            // Frequency.
            set
            {
                if (_frequencies != null)
                {
                    int index = value - 1;
                    if (0 <= index && index < _frequencies.Count)
                    {
                        _currentFrequency = _frequencies[index];

                        RaisePropertyChanged("CurrentFrequency");
                    }
                }
            }
        }

        public int MinFrequency
        {
            get { return _minFrequency; }
            set
            {
                if (_minFrequency == value) return;

                _minFrequency = value;
                
                RaisePropertyChanged("MinFrequency");
            }
        }

        public int MaxFrequency
        {
            get { return _maxFrequency; }
            set
            {
                if (_maxFrequency == value) return;

                _maxFrequency = value;
                
                RaisePropertyChanged("MaxFrequency");
            }
        }


        // Depth
        public int Depth
        {
            // Uses the same position mapping as Frequency: "25" gives 1, "200" gives 8, and no
            // selection or an unknown string gives 1.
            get
            {
                int depth = 1;

                if (_depthes != null && _currentDepth != string.Empty && _depthes.Contains(_currentDepth))
                {
                    depth = _depthes.IndexOf(_currentDepth) + 1;
                }

                return depth;
            }
            // Ignores out-of-range positions; a valid one selects the string and notifies
            // CurrentDepth.
            set
            {
                if (_depthes != null)
                {
                    int index = value - 1;
                    if (0 <= index && index < _depthes.Count)
                    {
                        _currentDepth = _depthes[index];

                        RaisePropertyChanged("CurrentDepth");
                    }
                }
            }
        }

        public int DepthInterval
        {
            get { return _depthInterval; }
            set
            {
                if (_depthInterval == value) return;

                _depthInterval = value;
                
                RaisePropertyChanged("DepthInterval");
            }
        }

        public int MinDepth
        {
            get { return _minDepth; }
            set
            {
                if (_minDepth == value) return;

                _minDepth = value;
                
                RaisePropertyChanged("MinDepth");
            }
        }

        public int MaxDepth
        {
            get { return _maxDepth; }
            set
            {
                if (_maxDepth == value) return;

                _maxDepth = value;
                
                RaisePropertyChanged("MaxDepth");
            }
        }


        // Delay
        public double Delay
        {
            get { return _delay; }
            // Clamps to [_minDelay, _maxDelay] before storing, so 6000 stores 5000 and -1 stores
            // 0.
            set
            {
                if (_delay == value) return;

                if (value < _minDelay) value = _minDelay;
                else if (value > _maxDelay) value = _maxDelay;

                _delay = value;

                RaisePropertyChanged("Delay");
            }
        }

        public double MinDelay
        {
            get { return _minDelay; }
            set
            {
                if (_minDelay == value) return;

                _minDelay = value;
                
                RaisePropertyChanged("MinDelay");
            }
        }

        public double MaxDelay
        {
            get { return _maxDelay; }
            set
            {
                if (_maxDelay == value) return;

                _maxDelay = value;
                
                RaisePropertyChanged("MaxDelay");
            }
        }


        // Frequencies
        public ObservableCollection<string> Frequencies
        {
            get { return _frequencies; }
            // Replacing the list leaves _currentFrequency untouched. If that string is absent from
            // the new list, Frequency reads 1 until another choice is made.
            set
            {
                _frequencies = value;
                
                RaisePropertyChanged("Frequencies");
            }
        }

        public string CurrentFrequency
        {
            get { return _currentFrequency; }
            set
            {
                if (_currentFrequency == value) return;

                _currentFrequency = value;
                
                RaisePropertyChanged("CurrentFrequency");
            }
        }


        // Depthes
        public ObservableCollection<string> Depthes
        {
            get { return _depthes; }
            set
            {
                _depthes = value;
                
                RaisePropertyChanged("Depthes");
            }
        }

        public string CurrentDepth
        {
            get { return _currentDepth; }
            set
            {
                if (_currentDepth == value) return;

                _currentDepth = value;
                
                RaisePropertyChanged("CurrentDepth");
            }
        }

        public bool EnableVibrato
        {
            get { return _enableVibrato; }
            set
            {
                if (_enableVibrato == value) return;

                _enableVibrato = value;

                RaisePropertyChanged("EnableVibrato");
            }
        }
        


        /// <summary>
        /// Re-clamps through the Delay setter, which raises Delay's notification, in case the
        /// bounds changed after _delay was stored. WPF only accepts DialogResult on a window opened
        /// with ShowDialog, which then returns true. A null window gets the clamp only.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            if (_delay < _minDelay) Delay = _minDelay;
            else if (_delay > _maxDelay) Delay = _maxDelay;
            
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// Closes with a false dialog result; no setting is reverted here, so values already
        /// written stay in this object.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

    }
}
