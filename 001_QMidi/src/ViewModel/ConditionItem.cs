/*
 * A bindable row describing a note-shift condition: a name, an octave-shift flag, and up and down
 * shift flags, each with a note count that defaults to 12. Each setter returns early on an
 * unchanged value and otherwise raises a change notification by property name. Four commands, each
 * created on first read and then reused, handle text-box events from the view. The text-input
 * command refuses non-digit keystrokes, the two text-changed commands clamp the typed number
 * between _minimum (0 by default) and _maximum (12) and write it back, and the loaded command
 * selects and focuses the box.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
	public class ConditionItem : ObservableObject
	{
		private bool _shiftOctave;

		private bool _shiftUp;
		private bool _shiftDown;

		/// <summary>
		/// Matches only runs of the digits 0-9, so any keystroke containing a sign, decimal point
		/// or letter fails.
		/// </summary>
		private readonly Regex _shiftNoteRegex;

		private int _minimum;

		private RelayCommand<TextCompositionEventArgs> _shiftUpDownTextInput;
		private RelayCommand<TextChangedEventArgs> _shiftUpTextChanged;
		private RelayCommand<TextChangedEventArgs> _shiftDownTextChanged;

		private RelayCommand<RoutedEventArgs> _loaded;

		private string _name = string.Empty;

		private int _shiftUpNotes = 12;
		private int _shiftDownNotes = 12;

		private int _maximum = 12;

        public ConditionItem()
		{
			_shiftNoteRegex = new Regex("^[0-9]*$");
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				if (_name == value)
					return;

				_name = value;

				RaisePropertyChanged("Name");
			}
		}

		public bool ShiftOctave
		{
			get
			{
				return _shiftOctave;
			}
			set
			{
				if (_shiftOctave == value)
					return;

				_shiftOctave = value;

				RaisePropertyChanged("ShiftOctave");
			}
		}

		public bool ShiftUp
		{
			get
			{
				return _shiftUp;
			}
			set
			{
				if (_shiftUp == value)
					return;

				_shiftUp = value;

				RaisePropertyChanged("ShiftUp");
			}
		}

		public int ShiftUpNotes
		{
			get
			{
				return _shiftUpNotes;
			}
			set
			{
				if (_shiftUpNotes == value)
					return;

				_shiftUpNotes = value;

				RaisePropertyChanged("ShiftUpNotes");
			}
		}

		public bool ShiftDown
		{
			get
			{
				return _shiftDown;
			}
			set
			{
				if (_shiftDown == value)
					return;

				_shiftDown = value;

				RaisePropertyChanged("ShiftDown");
			}
		}

		public int ShiftDownNotes
		{
			get
			{
				return _shiftDownNotes;
			}
			set
			{
				if (_shiftDownNotes == value)
					return;

				_shiftDownNotes = value;

				RaisePropertyChanged("ShiftDownNotes");
			}
		}

		public RelayCommand<TextCompositionEventArgs> ShiftUpDownTextInputCommand
		{
			get
			{
				return _shiftUpDownTextInput ?? (_shiftUpDownTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteShiftUpDownTextInput, false));
			}
		}

		public RelayCommand<TextChangedEventArgs> ShiftUpTextChangedCommand
		{
			get
			{
				return _shiftUpTextChanged ?? (_shiftUpTextChanged = new RelayCommand<TextChangedEventArgs>(ExecuteShiftUpTextChanged, false));
			}
		}

		public RelayCommand<TextChangedEventArgs> ShiftDownTextChangedCommand
		{
			get
			{
				return _shiftDownTextChanged ?? (_shiftDownTextChanged = new RelayCommand<TextChangedEventArgs>(ExecuteShiftDownTextChanged, false));
			}
		}

		public RelayCommand<RoutedEventArgs> LoadedCommand
		{
			get
			{
				return _loaded ?? (_loaded = new RelayCommand<RoutedEventArgs>(ExecuteLoaded, false));
			}
		}

		private void ExecuteShiftUpDownTextInput(TextCompositionEventArgs e)
		{
			if (_shiftNoteRegex != null)
			{
				// Setting Handled to true keeps the text from reaching the box; typing "a" fails
				// the match and is swallowed, while "5" passes through.
				e.Handled = !_shiftNoteRegex.IsMatch(e.Text);
			}
		}

		private void ExecuteShiftUpTextChanged(TextChangedEventArgs e)
		{
			var _textBox = e.Source as TextBox;

			if (_textBox == null)
				return;

			var _activeValue = 0.0;

			// Text that does not parse is left as it is. For example, "25" parses to 25, which is
			// above 12, so the box is rewritten to "12"; "7" is written back unchanged.
			if (Double.TryParse(_textBox.Text, out _activeValue))
			{

				if (_activeValue < _minimum)
					_activeValue = _minimum;
				else if (_activeValue > _maximum)
					_activeValue = _maximum;

				// Rewriting Text raises TextChanged again, but the clamped value is now in range
				// and gives the same text, so the repeat stops there.
				_textBox.Text = _activeValue.ToString();
			}
		}

		/// <summary>
		/// Uses the same clamping as the up handler, applied to the down-shift box.
		/// </summary>
		private void ExecuteShiftDownTextChanged(TextChangedEventArgs e)
		{
			var _textBox = e.Source as TextBox;

			if (_textBox == null)
				return;

			var _activeValue = 0.0;

			if (Double.TryParse(_textBox.Text, out _activeValue))
			{

				if (_activeValue < _minimum)
					_activeValue = _minimum;
				else if (_activeValue > _maximum)
					_activeValue = _maximum;

				_textBox.Text = _activeValue.ToString();
			}
		}

		private void ExecuteLoaded(RoutedEventArgs e)
		{
			var _textBox = e.Source as TextBox;

			if (_textBox == null)
				return;

			// Selecting everything first lets the first keystroke replace the shown value instead
			// of being added to it.
			_textBox.SelectAll();
			_textBox.Focus();
		}
	}
}
