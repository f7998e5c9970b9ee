/*
 * Dialog view model for renaming files. Initialize turns a dictionary of original names to
 * proposed names into bindable RenameItem rows, and the user edits NewName in each row. OK turns
 * the rows back into a dictionary exposed as RenameDictionary. Cancel sets that dictionary to
 * null, so a caller reading it after the dialog gets a map only when OK was chosen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    public class RenameFilesViewModel : ViewModelBase
    {
        private Regex _renameRegex;

        private Dictionary<string, string> _renameDictionary;

        private ObservableCollection<RenameItem> _renameItems = new ObservableCollection<RenameItem>();

        private RelayCommand<TextCompositionEventArgs> _renamePreviewTextInput;

        private RelayCommand<Window> _ok;

        private RelayCommand<Window> _cancel;

        public RenameFilesViewModel()
        {
            // Allows letters, digits, underscore and dot only, the same set that RenameItem uses.
            _renameRegex = new Regex(@"^[0-9a-zA-Z_.]*$");
        }

        /// <summary>
        /// Existing rows are discarded first, so a repeat call replaces the rows rather than
        /// appending to them; rows follow the dictionary's enumeration order.
        /// </summary>
        public void Initialize(Dictionary<string, string> dic)
        {
            _renameItems.Clear();

            foreach (var pair in dic)
            {
                var item = new RenameItem
                {
                    OriginalName = pair.Key,
                    NewName = pair.Value,
                };
                _renameItems.Add(item);
            }

            RaisePropertyChanged(nameof(RenameItems));
        }

        /// <summary>
        /// Null until OK or Cancel runs; OK sets a new map and Cancel sets null.
        /// </summary>
        public Dictionary<string, string> RenameDictionary
        {
            get
            {
                return _renameDictionary;
            }
        }

        public ObservableCollection<RenameItem> RenameItems
        {
            get
            {
                return _renameItems;
            }
            set
            {
                if (_renameItems == value)
                {
                    return;
                }

                _renameItems = value;
                RaisePropertyChanged(nameof(RenameItems));
            }
        }

        public RelayCommand<TextCompositionEventArgs> RenamePreviewTextInputCommand
        {
            get
            {
                return _renamePreviewTextInput
                    ?? (_renamePreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteRenamePreviewTextInput));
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

        private void ExecuteRenamePreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !_renameRegex.IsMatch(e.Text);
        }

        /// <summary>
        /// Each NewName gets ".mid" appended unless it already ends with it in any case: "song"
        /// becomes "song.mid", and "Song.MID" is kept as it is. Keys are the original names. The
        /// map is built even when no window is passed; only the closing is skipped.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            _renameDictionary = new Dictionary<string, string>();
            foreach (var item in _renameItems)
            {
                string str = item.NewName;
                if (!str.ToLower().EndsWith(".mid"))
                {
                    str += ".mid";
                }
                _renameDictionary.Add(item.OriginalName, str);
            }

            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private void ExecuteCancel(Window window)
        {
            _renameDictionary = null;

            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }
    }
}
