/*
 * Single-name rename dialog. On load, the bound text box is focused with its content selected.
 * Typed text is filtered, and each text change is checked with AppUtility.CheckSubpatchWavFileName
 * and rolled back to the last accepted value if it fails. OK checks the name again, rejects an
 * empty or blank name, and closes the window with a true result, while Cancel closes it with
 * false. NewName holds the result and starts as "NewName".
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
    public class RenameViewModel : ViewModelBase
    {
        private Regex _regex;

        private RelayCommand<RoutedEventArgs> _load;

        private RelayCommand<TextCompositionEventArgs> _previewTextInput;

        private RelayCommand<System.Windows.Controls.TextChangedEventArgs> _textChanged;

        private RelayCommand<Window> _ok;

        private RelayCommand<Window> _cancel;

        /// <summary>
        /// Last accepted name. ExecuteTextChanged writes this field directly, which raises no
        /// PropertyChanged.
        /// </summary>
        private string _newName = "NewName";

        public RenameViewModel()
        {
            // Matches one or more characters that are neither word characters nor hyphen; in .NET,
            // \w also covers Unicode letters and digits, not only ASCII.
            var oneByteChars = "[^" +
                "\\w-]+";

            _regex = new Regex(oneByteChars);
        }

        public string NewName
        {
            get
            {
                return _newName;
            }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                _newName = value;
                RaisePropertyChanged(nameof(NewName));
            }
        }

        public RelayCommand<RoutedEventArgs> LoadedCommand
        {
            get
            {
                return _load
                    ?? (_load = new RelayCommand<RoutedEventArgs>(ExecuteLoaded));
            }
        }

        public RelayCommand<TextCompositionEventArgs> PreviewTextInputCommand
        {
            get
            {
                return _previewTextInput
                    ?? (_previewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecutePreviewTextInput));
            }
        }

        public RelayCommand<System.Windows.Controls.TextChangedEventArgs> TextChangedCommand
        {
            get
            {
                return _textChanged
                    ?? (_textChanged = new RelayCommand<System.Windows.Controls.TextChangedEventArgs>(ExecuteTextChanged));
            }
        }

        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok
                    ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel
                    ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        /// <summary>
        /// Focus plus SelectAll lets the first keystroke replace the default text; events not
        /// coming from a TextBox are ignored.
        /// </summary>
        private void ExecuteLoaded(RoutedEventArgs e)
        {
            var textbox = e.Source as System.Windows.Controls.TextBox;
            if (textbox == null)
            {
                return;
            }

            textbox.Focus();
            textbox.SelectAll();
        }

        /// <summary>
        /// Typed text that contains any character outside word characters and hyphen is dropped
        /// whole: "ab-1" passes, while "a b" is blocked.
        /// </summary>
        private void ExecutePreviewTextInput(TextCompositionEventArgs e)
        {
            if (_regex.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        private void ExecuteTextChanged(System.Windows.Controls.TextChangedEventArgs e)
        {
            var textBox = e.Source as System.Windows.Controls.TextBox;
            if (textBox == null)
            {
                return;
            }

            // On a rejected edit, the TextBox is reset to the last good value. That assignment
            // raises TextChanged again, which then passes as long as _newName itself passes the
            // check.
            if (!AppUtility.CheckSubpatchWavFileName(textBox.Text))
            {
                textBox.Text = _newName;
                return;
            }

            _newName = textBox.Text;
        }

        /// <summary>
        /// Checks run in order: a failed name check shows message 79, and then a name that is empty
        /// or only whitespace after Trim shows message 76. Without a window nothing closes, even
        /// when the name has passed.
        /// </summary>
        private void ExecuteOk(Window win)
        {
            if (!AppUtility
                .CheckSubpatchWavFileName(_newName))
            {
                System.Windows.MessageBox.Show(
                    MessageService.GetMessage(79),
                    "Q-MIDI",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            if (_newName.Trim().Length <= 0)
            {
                System.Windows.MessageBox.Show(
                    MessageService.GetMessage(76),
                    "Q-MIDI",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            if (win == null)
            {
                return;
            }

            win.DialogResult = true;
            win.Close();
        }

        private void ExecuteCancel(Window win)
        {
            if (win == null)
            {
                return;
            }

            win.DialogResult = false;
            win.Close();
        }
    }
}
