/*
 * View-model rows for an editable property grid. PropertyItem holds a name, text and description
 * that raise change notifications, and it supplies commands that a bound TextBox can route its
 * PreviewTextInput and Loaded events to. The input filter lets only digits be typed. The Loaded
 * handler replaces the TextBox's clipboard gestures, so text can't enter another way.
 * ItemsPropertyItem adds a list of choices and a choice-to-description map, and it keeps
 * Description in step with Text by listening to its own change events; its drop-down command
 * pushes the ComboBox selection to the source at once and commits the surrounding DataGrid edit.
 * EnvFilePropertyItem adds a command that only raises an event for its owner to handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Plain text and tooltip pair with no change notification; both default to an empty string,
    /// not null.
    /// </summary>
    public class EncodeItem
    {
        public string Text { get; set; } = string.Empty;

        public string ToolTip { get; set; } = string.Empty;
    }

    public class PropertyItem : ObservableObject
    {
        private string _name = string.Empty;

        private bool _isEditable = true;

        private string _text = string.Empty;

        private string _description = string.Empty;

        private RelayCommand<TextCompositionEventArgs> _previewTextInput;

        /// <summary>
        /// Matches a whole chunk of zero or more digits, so any typed chunk holding a non-digit
        /// fails; an empty chunk matches.
        /// </summary>
        private Regex _regex = new Regex("^[0-9]*$");

        /// <summary>
        /// Ctrl+C, Ctrl+X and Ctrl+V are mapped to NotACommand, which has no handler to run, so
        /// attaching these bindings to a TextBox swallows those gestures instead of letting them
        /// reach the TextBox's own clipboard handling.
        /// </summary>
        private KeyBinding _copyBinding
            = new KeyBinding(
                ApplicationCommands.NotACommand,
                new KeyGesture(Key.C, ModifierKeys.Control));

        private KeyBinding _cutBinding
            = new KeyBinding(
                ApplicationCommands.NotACommand,
                new KeyGesture(Key.X, ModifierKeys.Control));

        private KeyBinding _pasteBinding
            = new KeyBinding(
                ApplicationCommands.NotACommand,
                new KeyGesture(Key.V, ModifierKeys.Control));

        private RelayCommand<RoutedEventArgs> _loaded;

        public PropertyItem()
        {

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
                {
                    return;
                }

                _name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public bool IsEditable
        {
            get
            {
                return _isEditable;
            }
            set
            {
                if (_isEditable == value)
                {
                    return;
                }

                _isEditable = value;
                RaisePropertyChanged(nameof(IsEditable));
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                if (_text == value)
                {
                    return;
                }

                _text = value;
                RaisePropertyChanged(nameof(Text));
            }
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description == value)
                {
                    return;
                }

                _description = value;
                RaisePropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// Created on first read and reused afterwards, so every binding gets the same command
        /// instance.
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> PreviewTextInputCommand
        {
            get
            {
                return _previewTextInput
                    ?? (_previewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecutePreviewTextInput));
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

        /// <summary>
        /// Marking the event handled stops the typed text from reaching the TextBox: "7" passes,
        /// while "7a" or "a" is blocked. Paste does not go through PreviewTextInput, which is why
        /// ExecuteLoaded also disables the clipboard keys.
        /// </summary>
        private void ExecutePreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !_regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Does nothing unless the event began at a TextBox. Selecting all lets the first keystroke
        /// replace the shown value.
        /// </summary>
        private void ExecuteLoaded(RoutedEventArgs e)
        {
            var element = e.OriginalSource as System.Windows.Controls.TextBox;
            if (element != null)
            {
                element.SelectAll();

                // Clear drops any input bindings already on the TextBox before the three blocking
                // gestures are added, and it keeps them from piling up if Loaded fires again.
                element.InputBindings.Clear();

                element.InputBindings.Add(_copyBinding);
                element.InputBindings.Add(_cutBinding);
                element.InputBindings.Add(_pasteBinding);
            }
        }
    }

    public class ItemsPropertyItem : PropertyItem
    {
        private ObservableCollection<string> _items;

        private Dictionary<string, string> _itemDescriptions;

        private RelayCommand<ComboBox> _dropDownClosed;

        public ItemsPropertyItem()
        {
            _items = new ObservableCollection<string>();
            _itemDescriptions = new Dictionary<string, string>();

            // Subscribing to its own notifications lets any change of Text, from the UI or from
            // code, refresh Description.
            this.PropertyChanged += ItemsPropertyItem_PropertyChanged;
        }

        public ObservableCollection<string> Items
        {
            get
            {
                return _items;
            }
            set
            {
                if (_items == value)
                {
                    return;
                }

                _items = value;
                RaisePropertyChanged(nameof(Items));
            }
        }

        public Dictionary<string, string> ItemDescriptions
        {
            get
            {
                return _itemDescriptions;
            }
            set
            {
                if (_itemDescriptions == value)
                {
                    return;
                }

                _itemDescriptions = value;
                RaisePropertyChanged(nameof(ItemDescriptions));
            }
        }

        public RelayCommand<ComboBox> DropDownClosedCommand
        {
            get
            {
                return _dropDownClosed
                    ?? (_dropDownClosed = new RelayCommand<ComboBox>(ExecuteDropDownClosed));
            }
        }

        /// <summary>
        /// A null ComboBox is ignored. UpdateSource writes SelectedItem back as soon as the list
        /// closes, whatever the binding's update trigger is. CommitEdit then ends the row edit if
        /// UiUtility.TryFindParent returns a DataGrid.
        /// </summary>
        private void ExecuteDropDownClosed(ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return;
            }

            var bindingExpression = comboBox.GetBindingExpression(System.Windows.Controls.Primitives.Selector.SelectedItemProperty);
            if (bindingExpression != null)
            {
                bindingExpression.UpdateSource();
            }

            var parent = Utility.UiUtility.TryFindParent<DataGrid>(comboBox);
            if (parent != null)
            {
                parent.CommitEdit();
            }
        }

        private void ItemsPropertyItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When the new Text is a key of ItemDescriptions, its description is copied over: Text
            // "B" with the map {"B": "second"} sets Description to "second". A null or unknown
            // Text leaves Description as it was.
            if (e.PropertyName == nameof(Text))
            {
                if (Text != null && _itemDescriptions.ContainsKey(Text))
                {
                    Description = _itemDescriptions[Text];
                }
            }
        }
    }

    public class EnvFilePropertyItem : ItemsPropertyItem
    {
        private RelayCommand _newEnvFile;

        public EnvFilePropertyItem()
        {

        }

        /// <summary>
        /// Raised by NewEnvFileCommand with null event args, so handlers must not read them.
        /// </summary>
        public event EventHandler RaiseNewEnvFile;

        public RelayCommand NewEnvFileCommand
        {
            get
            {
                return _newEnvFile
                    ?? (_newEnvFile = new RelayCommand(ExecuteNewEnvFile));
            }
        }

        private void ExecuteNewEnvFile()
        {
            RaiseNewEnvFile?.Invoke(this, null);
        }
    }
}
