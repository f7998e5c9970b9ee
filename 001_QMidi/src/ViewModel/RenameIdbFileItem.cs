/*
 * Bindable row for one rename entry. It pairs an original name with an editable new name and has
 * an input filter that lets only letters, digits, underscore and hyphen be typed.
 */
using System.Text.RegularExpressions;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    public class RenameIdbFileItem : ObservableObject
    {
        private Regex _renameRegex;

        private RelayCommand<TextCompositionEventArgs> _renamePreviewTextInput;

        private RelayCommand _empty;

        private string _originalName = string.Empty;

        private string _newName = string.Empty;

        public RenameIdbFileItem()
        {
            // Unlike RenameItem, this allows the hyphen and not the dot.
            _renameRegex = new Regex(@"^[0-9a-zA-Z_-]*$");
        }

        public string OriginalName
        {
            get
            {
                return _originalName;
            }
            set
            {
                if (_originalName == value)
                {
                    return;
                }

                _originalName = value;
                RaisePropertyChanged(nameof(OriginalName));
            }
        }

        public string NewName
        {
            get
            {
                return _newName;
            }
            set
            {
                if (_newName == value)
                {
                    return;
                }

                _newName = value;
                RaisePropertyChanged(nameof(NewName));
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

        /// <summary>
        /// A typed chunk with any other character is marked handled and never reaches the TextBox:
        /// "a_1" passes, while "a.1" is blocked.
        /// </summary>
        private void ExecuteRenamePreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !_renameRegex.IsMatch(e.Text);
        }

        private void ExecuteEmpty()
        {
        }

        /// <summary>
        /// Running this command changes nothing, because ExecuteEmpty has an empty body.
        /// </summary>
        public RelayCommand EmptyCommand
        {
            get
            {
                return _empty
                    ?? (_empty = new RelayCommand(ExecuteEmpty));
            }
        }
    }
}
