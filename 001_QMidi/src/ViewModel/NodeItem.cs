/*
 * Backs one editable curve point whose number, time and percentage are bound to text boxes through
 * commands. Typed keystrokes first pass through the preview-input commands, which reject any input
 * that is not all digits. The resulting text then reaches the text-changed commands, which parse
 * it and clamp it between zero and the matching maximum. The loaded command selects and focuses
 * the box, so the first keystroke replaces the shown value. The maximums are read at every text
 * change, so the cap in force is whatever they hold at that moment.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    public class NodeItem : ObservableObject
    {
        private int _number;
        private double _time;
        private double _percentage;
        private Regex _abscissaRegex;
        private Regex _ordinateRegex;
        private RelayCommand<TextCompositionEventArgs> _timePreviewTextInput;
        private RelayCommand<TextCompositionEventArgs> _percentagePreviewTextInput;
        private RelayCommand<TextChangedEventArgs> _timeTextChanged;
        private RelayCommand<TextChangedEventArgs> _percentageTextChanged;
        private RelayCommand<RoutedEventArgs> _loaded;
        private bool _canEditTime = true;
        private bool _canEditPercentage = true;
        /// <summary>
        /// Both caps default to 100, and their setters raise no change notification, unlike the
        /// other properties.
        /// </summary>
        private double _timeMaximum = 100.0;
        private double _percentageMaximum = 100.0;

        public int Number
        {
            // Set raises PropertyChanged only when the new value differs from the stored one.
            set => Set(ref _number, value, "Number");
            get => _number;
        }

        public double Time
        {
            set => Set(ref _time, value, "Time");
            get => _time;
        }

        public double TimeMaximum
        {
            set => _timeMaximum = value;
            get => _timeMaximum;
        }

        public double Percentage
        {
            set => Set(ref _percentage, value, "Percentage");
            get => _percentage;
        }

        public double PercentageMaximum
        {
            set => _percentageMaximum = value;
            get => _percentageMaximum;
        }

        public bool CanEditTime
        {
            set => Set(ref _canEditTime, value, "CanEditTime");
            get => _canEditTime;
        }

        public bool CanEditPercentage
        {
            set => Set(ref _canEditPercentage, value, "CanEditPercentage");
            get => _canEditPercentage;
        }

        /// <summary>
        /// Each command is built on first read and cached in its field, so every binding receives
        /// the same instance.
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> TimePreviewTextInputCommand =>
            _timePreviewTextInput ?? (_timePreviewTextInput = new RelayCommand<TextCompositionEventArgs>(
                ExecuteTimePreviewTextInput, false));

        public RelayCommand<TextCompositionEventArgs> PercentagePreviewTextInputCommand =>
            _percentagePreviewTextInput ?? (_percentagePreviewTextInput = new RelayCommand<TextCompositionEventArgs>(
                ExecutePercentagePreviewTextInput, false));

        public RelayCommand<TextChangedEventArgs> TimeTextChangedCommand =>
            _timeTextChanged ?? (_timeTextChanged = new RelayCommand<TextChangedEventArgs>(
                ExecuteTimeTextChanged, false));

        public RelayCommand<TextChangedEventArgs> PercentageTextChangedCommand =>
            _percentageTextChanged ?? (_percentageTextChanged = new RelayCommand<TextChangedEventArgs>(
                ExecutePercentageTextChanged, false));

        public RelayCommand<RoutedEventArgs> LoadedCommand =>
            _loaded ?? (_loaded = new RelayCommand<RoutedEventArgs>(
                ExecuteLoaded, false));

        public NodeItem()
        {
            // Both patterns accept any run of ASCII digits, including the empty string, so decimal
            // points and minus signs are refused at the keystroke.
            _abscissaRegex = new Regex(@"^[0-9]*$");
            _ordinateRegex = new Regex(@"^[0-9]*$");
        }

        private void ExecuteTimePreviewTextInput(TextCompositionEventArgs e)
        {
            if (_abscissaRegex != null)
            {
                // Setting Handled to true drops the typed text before it reaches the box.
                e.Handled = !_abscissaRegex.IsMatch(e.Text);
            }
        }

        private void ExecuteTimeTextChanged(TextChangedEventArgs e)
        {
            if (!(e.Source is TextBox textBox))
            {
                return;
            }
            double result = 0;
            // Text that does not parse, such as an emptied box, is left as typed.
            if (!double.TryParse(textBox.Text, out result))
            {
                return;
            }
            // With TimeMaximum at 100, typing "150" parses to 150, is capped to 100, and the box
            // shows "100". Typing "007" parses to 7 and is rewritten as "7".
            if (result < 0)
            {
                result = 0;
            }
            else if (result > _timeMaximum)
            {
                result = _timeMaximum;
            }
            // Only the box text is rewritten here; this handler never assigns Time itself.
            string text = result.ToString();
            if (textBox.Text != text)
            {
                textBox.Text = text;
                textBox.CaretIndex = text.Length;
            }
        }

        private void ExecutePercentagePreviewTextInput(TextCompositionEventArgs e)
        {
            if (_ordinateRegex != null)
            {
                e.Handled = !_ordinateRegex.IsMatch(e.Text);
            }
        }

        private void ExecutePercentageTextChanged(TextChangedEventArgs e)
        {
            if (!(e.Source is TextBox textBox))
            {
                return;
            }
            double result = 0;
            // Same parse and clamp as the time handler, but against PercentageMaximum.
            if (!double.TryParse(textBox.Text, out result))
            {
                return;
            }
            if (result < 0)
            {
                result = 0;
            }
            else if (result > _percentageMaximum)
            {
                result = _percentageMaximum;
            }
            string text = result.ToString();
            if (textBox.Text != text)
            {
                textBox.Text = text;
                textBox.CaretIndex = text.Length;
            }
        }

        private void ExecuteLoaded(RoutedEventArgs e)
        {
            if (!(e.Source is TextBox textBox))
            {
                return;
            }
            // Selecting all and then focusing means the first typed digit replaces the whole
            // current value.
            textBox.SelectAll();
            textBox.Focus();
        }
    }
}
