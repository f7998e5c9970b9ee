/*
 * Backs a dialog for entering an envelope node's time and value as two nullable integers bound to
 * input fields. Two preview commands filter keystrokes before they reach the text box, so only
 * digits can be typed. The OK command closes the dialog with a true result. Because filtering
 * happens in the preview events, rejected input is never inserted and never reaches the bound
 * properties.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace QMelody.Ui.ViewModel
{
    public class AddEnvelopeNodeViewModel:ViewModelBase
    {
        private RelayCommand<Window> _okBtnCommand;
        private RelayCommand<KeyEventArgs> _previewKeyDownCommand;
        private RelayCommand<TextCompositionEventArgs> _previewTextInputCommand;
        /// <summary>
        /// Null means the field has no value yet.
        /// </summary>
        private int? _xTime;
        private int? _yValue;

        /// <summary> 
        /// XTime
        /// </summary>
        public int? XTime
        {
            get => _xTime;
            set
            {
                _xTime = value;
                RaisePropertyChanged(nameof(XTime));
            }
        }

        /// <summary> 
        /// YValue
        /// </summary>
        public int? YValue
        {
            get => _yValue;
            set
            {
                _yValue = value;
                RaisePropertyChanged(nameof(YValue));
            }
        }

        public ICommand PreviewTextInputCommand => _previewTextInputCommand ??
                                                   (_previewTextInputCommand =
                                                       new RelayCommand<TextCompositionEventArgs>(TextInputMethod,false));

        private void TextInputMethod(TextCompositionEventArgs e)
        {
            // The pattern matches exactly one ASCII digit, so a composition of several characters
            // such as "12" also fails and is blocked.
            Regex numberRegex = new Regex("^[0-9]$");
            if (!numberRegex.IsMatch(e.Text))
            {
                // Marking the event handled stops the character from being inserted. For example,
                // "a" or "-" is rejected, so negative values cannot be typed.
                e.Handled = true;
            }
        }
        public ICommand PreviewKeyDownCommand => _previewKeyDownCommand ??
                                               (_previewKeyDownCommand =
                                                   new RelayCommand<KeyEventArgs>(PreviewKeyDownMethod,false));

        private void PreviewKeyDownMethod(KeyEventArgs e)
        {
            // Space is blocked at the key level, separately from the digit filter.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }
        public ICommand OkButtonCommand => _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick,false));

        private void OkClick(Window e)
        {
            // Closes the dialog with a true result; a null window leaves it open.
            if (e != null) e.DialogResult = true;
        }
    }
}
