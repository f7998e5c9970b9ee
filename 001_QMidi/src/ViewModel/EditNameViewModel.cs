/*
 * Backs a rename dialog. It keeps the proposed name and filters keystrokes and edits in the bound
 * TextBox. On OK it checks the name against file-name rules, emptiness and a list of names already
 * in use, then closes with DialogResult true. Edits reach _newName through TextChanged rather than
 * the NewName setter, and the duplicate check applies only when the caller supplies UsedNames.
 */
namespace Q_Midi.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Q_Midi.Utility;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Q_Midi.Service;
    using Q_Midi.SharedComponent.Utility;

    public class EditNameViewModel : ViewModelBase
    {
        private string _title = "Edit Name";
        private string _newName = "NewName";

        private Regex _regex;
        private List<string> _usedNames;

        public EditNameViewModel()
        {
            // Matches any run of characters that are neither word characters nor hyphens.
            // ExecutePreviewTextInput refuses typed text containing such a run, so spaces and
            // punctuation other than '-' cannot be typed.
            string pattern = @"[^\w-]+";

            this._regex = new Regex(pattern);
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                this.RaisePropertyChanged("Title");
            }
        }

        public string NewName
        {
            get { return _newName; }
            set
            {
                _newName = value;
                this.RaisePropertyChanged("NewName");
            }
        }

        public List<string> UsedNames
        {
            get { return _usedNames; }
            set { this._usedNames = value; }
        }

        private RelayCommand<TextBox> _activated = null;
        public RelayCommand<TextBox> ActivatedCommand
        {
            get
            {
                return _activated ?? (_activated = new RelayCommand<TextBox>(ExecuteActivated));
            }
        }

        private RelayCommand<RoutedEventArgs> _load = null;
        public RelayCommand<RoutedEventArgs> LoadedCommand
        {
            get
            {
                return _load ?? (_load = new RelayCommand<RoutedEventArgs>(ExecuteLoaded));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _previewTextInput = null;
        public RelayCommand<TextCompositionEventArgs> PreviewTextInputCommand
        {
            get
            {
                return _previewTextInput ?? (_previewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecutePreviewTextInput));
            }
        }

        private RelayCommand<TextChangedEventArgs> _textChanged = null;
        public RelayCommand<TextChangedEventArgs> TextChangedCommand
        {
            get
            {
                return _textChanged ?? (_textChanged = new RelayCommand<TextChangedEventArgs>(ExecuteTextChanged));
            }
        }

        private RelayCommand<Window> _ok = null;
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        private RelayCommand<Window> _cancel = null;
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        /// <summary>
        /// Focuses the box and selects its text, so typing replaces the whole default name;
        /// ExecuteLoaded does the same for the Loaded event's source.
        /// </summary>
        private void ExecuteActivated(TextBox textBox)
        {
            if (textBox == null) return;

            textBox.Focus();
            textBox.SelectAll();
        }

        private void ExecuteLoaded(RoutedEventArgs e)
        {
            TextBox textBox = e.Source as TextBox;
            if (textBox == null) return;

            textBox.Focus();
            textBox.SelectAll();
        }

        private void ExecutePreviewTextInput(TextCompositionEventArgs e)
        {
            if (_regex.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reverts the box to the last accepted name when AppUtility.CheckSubpatchWavFileName
        /// returns false. Otherwise it stores the text in the field without raising a NewName
        /// change.
        /// </summary>
        private void ExecuteTextChanged(TextChangedEventArgs e)
        {
            TextBox textBox = e.Source as TextBox;
            if (textBox == null) return;

            if (!AppUtility.CheckSubpatchWavFileName(textBox.Text))
            {
                textBox.Text = this._newName;
                return;
            }

            this._newName = textBox.Text;
        }

        /// <summary>
        /// Runs its checks in this order, and the first failure shows its message and keeps the
        /// dialog open: invalid file-name characters (79), an empty or whitespace-only name (76),
        /// then a name already in use (1051, with the name as argument).
        /// </summary>
        private void ExecuteOk(Window win)
        {
            if (AppUtility.ContainsInvalidFileNameChars(_newName))
            {
                MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (_newName.Trim().Length <= 0)
            {
                MessageBox.Show(MessageService.GetMessage(76), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Both sides are lower-cased before comparing, so "Drum" is rejected when "drum" is in
            // UsedNames; a null or empty list skips the check.
            bool bMatched = false;
            if (_usedNames != null && _usedNames.Count > 0)
            {
                foreach (string name in _usedNames)
                {
                    if (name.ToLower() == _newName.ToLower())
                    {
                        bMatched = true;
                        break;
                    }
                }
            }

            if (bMatched)
            {
                string[] args = new string[] { _newName };
                MessageBox.Show(MessageService.GetMessage(1051, args), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // A valid name with no window passed does nothing further.
            if (win == null) return;

            win.DialogResult = true;
            win.Close();
        }

        private void ExecuteCancel(Window win)
        {
            if (win == null) return;

            win.DialogResult = false;
            win.Close();
        }
    }
}
