/*
 * Dialog view model for renaming entries. Each new name must pass
 * AppUtility.CheckSubpatchWavFileName, be non-empty, and not match, ignoring case, any name in
 * UsedNames. Initialize loads rows from a dictionary. OK and the Closing command validate the rows
 * the same way and show a message box on the first problem; then they keep the window open, OK by
 * returning early and Closing by setting Cancel. Loaded keeps a reference to the window so that
 * Closing can set its DialogResult, and after a successful run RenameDictionary maps each original
 * name to its new name.
 */
using Q_Midi.Service;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
    public class RenameIdbFilesViewModel : ViewModelBase
    {
        private Regex _renameRegex;

        private Dictionary<string, string> _renameDictionary;

        /// <summary>
        /// Names that new names must not match, compared with ToLower on both sides; a null or
        /// empty list skips the clash check.
        /// </summary>
        private List<string> _usedNames;

        /// <summary>
        /// Set by ExecuteLoaded; it stays null if Loaded was not routed from a Window, and then
        /// Closing sets no DialogResult.
        /// </summary>
        private Window _window;

        private ObservableCollection<RenameIdbFileItem> _renameItems = new ObservableCollection<RenameIdbFileItem>();

        private RelayCommand<TextCompositionEventArgs> _renamePreviewTextInput;

        private RelayCommand<Window> _ok;

        private RelayCommand<RoutedEventArgs> _loaded;

        private RelayCommand<CancelEventArgs> _closing;

        public RenameIdbFilesViewModel()
        {
            // Letters, digits, underscore and hyphen; the dot is not allowed.
            _renameRegex = new Regex(@"^[0-9a-zA-Z_-]*$");
        }

        /// <summary>
        /// Old rows are cleared first, so repeated calls replace the list.
        /// </summary>
        public void Initialize(Dictionary<string, string> dic)
        {
            _renameItems.Clear();

            foreach (var pair in dic)
            {
                var item = new RenameIdbFileItem
                {
                    OriginalName = pair.Key,
                    NewName = pair.Value,
                };
                _renameItems.Add(item);
            }

            RaisePropertyChanged(nameof(RenameItems));
        }

        /// <summary>
        /// Replaced on every validation run; after a failure it holds only the rows that passed
        /// before the failing one.
        /// </summary>
        public Dictionary<string, string> RenameDictionary
        {
            get
            {
                return _renameDictionary;
            }
        }

        public List<string> UsedNames
        {
            get
            {
                return _usedNames;
            }
            set
            {
                _usedNames = value;
            }
        }

        public ObservableCollection<RenameIdbFileItem> RenameItems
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

        public RelayCommand<RoutedEventArgs> LoadedCommand
        {
            get
            {
                return _loaded
                    ?? (_loaded = new RelayCommand<RoutedEventArgs>(ExecuteLoaded));
            }
        }

        public RelayCommand<CancelEventArgs> ClosingCommand
        {
            get
            {
                return _closing
                    ?? (_closing = new RelayCommand<CancelEventArgs>(ExecuteClosing));
            }
        }

        private void ExecuteRenamePreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !_renameRegex.IsMatch(e.Text);
        }

        /// <summary>
        /// Rows are checked in order, and the loop stops at the first failing row, so later rows
        /// are never checked. A clash breaks out of both loops at once, so dupItems holds at most
        /// one name. Example: with rows A→"x" and B→"y" and UsedNames ["Y"], A passes and is added,
        /// B matches "y", and message 1051 is shown with "y".
        /// </summary>
        private void ExecuteOk(Window window)
        {
            _renameDictionary = new Dictionary<string, string>();
            var dupItems = new List<string>();

            bool isSuccess = true;

            foreach (var item in _renameItems)
            {
                // A row fails when the name check rejects it or the name is empty, which leads to
                // message 79 below.
                if (AppUtility.CheckSubpatchWavFileName(item.NewName) && !string.IsNullOrEmpty(item.NewName))
                {
                    if (_usedNames != null && _usedNames.Count > 0)
                    {
                        foreach (var name in _usedNames)
                        {
                            if (name.ToLower() == item.NewName.ToLower())
                            {
                                dupItems.Add(item.NewName);
                                isSuccess = false;
                                break;
                            }
                        }
                    }

                    // Stops at the first clash, before that row is added to the map.
                    if (!isSuccess)
                    {
                        break;
                    }

                    _renameDictionary.Add(item.OriginalName, item.NewName);
                }
                else
                {
                    isSuccess = false;
                    break;
                }
            }

            // The clash message takes priority, because a clash also sets isSuccess to false; the
            // names are joined with ", ".
            if (dupItems.Count > 0)
            {
                var items = dupItems[0];
                for (int i = 1; i < dupItems.Count; i++)
                {
                    items += ", " + dupItems[i];
                }

                System.Windows.MessageBox.Show(
                    MessageService.GetMessage(1051, items),
                    "Q-MIDI",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            if (!isSuccess)
            {
                System.Windows.MessageBox.Show(
                    MessageService.GetMessage(79),
                    "Q-MIDI",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            // With no window passed, a valid result is kept but nothing closes.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private void ExecuteLoaded(RoutedEventArgs e)
        {
            _window = e.Source as Window;
        }

        /// <summary>
        /// Runs the same checks as ExecuteOk. Setting e.Cancel keeps the window open, so a close
        /// with an invalid or clashing name is refused whichever way the close was started.
        /// </summary>
        private void ExecuteClosing(CancelEventArgs e)
        {
            _renameDictionary = new Dictionary<string, string>();
            var dupItems = new List<string>();

            bool isSuccess = true;

            foreach (var item in _renameItems)
            {
                if (AppUtility.CheckSubpatchWavFileName(item.NewName) && !string.IsNullOrEmpty(item.NewName))
                {
                    if (_usedNames != null && _usedNames.Count > 0)
                    {
                        foreach (var name in _usedNames)
                        {
                            if (name.ToLower() == item.NewName.ToLower())
                            {
                                dupItems.Add(item.NewName);
                                isSuccess = false;
                                break;
                            }
                        }
                    }

                    if (!isSuccess)
                    {
                        break;
                    }

                    _renameDictionary.Add(item.OriginalName, item.NewName);
                }
                else
                {
                    isSuccess = false;
                    break;
                }
            }

            if (dupItems.Count > 0)
            {
                var items = dupItems[0];
                for (int i = 1; i < dupItems.Count; i++)
                {
                   items += ", " + dupItems[i];
                }

                System.Windows.MessageBox.Show(
                    MessageService.GetMessage(1051, items),
                    "Q-MIDI",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);

                e.Cancel = true;
                return;
            }

            if (!isSuccess)
            {
                System.Windows.MessageBox.Show(
                    MessageService.GetMessage(79),
                    "Q-MIDI",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);

                e.Cancel = true;
                return;
            }

            // The close itself continues; this only marks the result as accepted.
            if (_window != null)
            {
                _window.DialogResult = true;
            }
        }
    }
}
