/*
 * Backs a dialog for editing one node's horizontal and vertical coordinate values. Two
 * preview-text commands accept only digit keystrokes. The ordinate text-changed command then
 * clamps the parsed value into OrdinateMinimum..OrdinateMaximum and writes the result back to the
 * box. Ok and Cancel set the window's DialogResult and close it, and the caller reads Abscissa and
 * Ordinate afterwards. The edit flags and limits are plain notifying properties; this class itself
 * uses only the two limits, for clamping.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.CommandWpf;
using System.Text.RegularExpressions;



namespace Q_Midi.ViewModel
{
    #region EnvNodePropertiesViewModel class

    /// <summary>
    /// 表示音源节点属性的ViewModel类。
    /// </summary>
    public class EnvNodePropertiesViewModel : ViewModelBase
    {
        #region  private fields

        // 绘图坐标对象的横坐标
        private double _abscissa = 0;

        // 绘图坐标对象的纵坐标
        private double _ordinate = 0;

        // 横坐标值的正则表达式
        private Regex _abscissaRegex = null;

        // 纵坐标值的正则表达式
        private Regex _ordinateRegex = null;

        // 横坐标值是否可编辑
        private bool _canEditAbscissa = true;

        // 纵坐标值是否可编辑
        private bool _canEditOrdinate = true;

        // 纵坐标值的下限
        private double _ordinateMinimum = 0;

        // 纵坐标值的上限
        private double _ordinateMaximum = 100;

        /// <summary>
        /// Each command is created lazily by its property getter and cached here, so every binding
        /// to the same property gets the same instance.
        /// </summary>
        private RelayCommand<TextCompositionEventArgs> _abscissaPreviewTextInput;
        private RelayCommand<TextCompositionEventArgs> _ordinatePreviewTextInput;
        private RelayCommand<TextChangedEventArgs> _abscissaTextChanged;
        private RelayCommand<TextChangedEventArgs> _ordinateTextChanged;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        #endregion



        #region EnvNodePropertiesViewModel default constructor

        /// <summary>
        /// 构造“EnvNodePropertiesViewModel”类的新实例。
        /// </summary>
        public EnvNodePropertiesViewModel()
        {
            // The pattern accepts only strings made entirely of ASCII digits, so a minus sign or
            // decimal point is rejected and both coordinates can only be typed as non-negative
            // whole numbers.
            _abscissaRegex = new Regex("^[0-9]*$");
            _ordinateRegex = new Regex("^[0-9]*$");
        }

        #endregion



        #region public properties

        /// <summary>
        /// 获取或设置坐标对象的横坐标是否可编辑。
        /// 如果为true，则可编辑。
        /// 如果为false，则不可编辑。
        /// </summary>
        public bool CanEditAbscissa
        {
            get
            {
                return _canEditAbscissa;
            }

            set
            {
                // Returning early on an unchanged value keeps bindings from receiving redundant
                // PropertyChanged notifications; every property setter below follows the same
                // pattern.
                if (_canEditAbscissa == value)
                {
                    return;
                }
                _canEditAbscissa = value;
                RaisePropertyChanged("CanEditAbscissa");
            }
        }

        /// <summary>
        /// 获取或设置坐标对象的纵坐标是否可编辑。
        /// 如果为true，则可编辑。
        /// 如果为false，则不可编辑。
        /// </summary>
        public bool CanEditOrdinate
        {
            get
            {
                return _canEditOrdinate;
            }

            set
            {
                if (_canEditOrdinate == value)
                {
                    return;
                }
                _canEditOrdinate = value;
                RaisePropertyChanged("CanEditOrdinate");
            }
        }

        /// <summary>
        /// 获取或设置坐标对象的横坐标。
        /// </summary>
        public double Abscissa
        {
            get
            {
                return _abscissa;
            }

            set
            {
                if (_abscissa == value)
                {
                    return;
                }
                _abscissa = value;
                RaisePropertyChanged("Abscissa");
            }
        }

        /// <summary>
        /// 获取或设置坐标对象的纵坐标。
        /// </summary>
        public double Ordinate
        {
            get
            {
                return _ordinate;
            }

            set
            {
                if (_ordinate == value)
                {
                    return;
                }
                _ordinate = value;
                RaisePropertyChanged("Ordinate");
            }
        }

        /// <summary>
        /// 获取或设置坐标对象的纵坐标值的下限。
        /// </summary>
        public double OrdinateMinimum
        {
            get
            {
                return _ordinateMinimum;
            }

            set
            {
                if (_ordinateMinimum == value)
                {
                    return;
                }
                // Changing a limit does not re-clamp the current Ordinate; the new range applies
                // only on the next text change handled by ExecuteOrdinateTextChanged.
                _ordinateMinimum = value;
                RaisePropertyChanged("OrdinateMinimum");
            }
        }

        /// <summary>
        /// 获取或设置坐标对象的纵坐标值得上限。
        /// </summary>
        public double OrdinateMaximum
        {
            get
            {
                return _ordinateMaximum;
            }

            set
            {
                if (_ordinateMaximum == value)
                {
                    return;
                }
                _ordinateMaximum = value;
                RaisePropertyChanged("OrdinateMaximum");
            }
        }

        #endregion



        #region command wrapper

        /// <summary>
        /// 获取AbscissaPreviewTextInput命令。
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> AbscissaPreviewTextInputCommand
        {
            get
            {
                // The false argument is MvvmLight's keepTargetAlive flag, so the command holds
                // only a weak reference to this view model's handler.
                return _abscissaPreviewTextInput
                    ?? (_abscissaPreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteAbscissaPreviewTextInput, false));
            }
        }

        /// <summary>
        /// 获取OrdinatePreviewTextInput命令。
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> OrdinatePreviewTextInputCommand
        {
            get
            {
                return _ordinatePreviewTextInput
                    ?? (_ordinatePreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteOrdinatePreviewTextInput, false));
            }
        }

        /// <summary>
        /// 获取AbscissaTextChanged命令。
        /// </summary>
        public RelayCommand<TextChangedEventArgs> AbscissaTextChangedCommand
        {
            get
            {
                return _abscissaTextChanged
                    ?? (_abscissaTextChanged = new RelayCommand<TextChangedEventArgs>(ExecuteAbscissaTextChanged, false));
            }
        }

        /// <summary>
        /// 获取OrdinateTextChanged命令。
        /// </summary>
        public RelayCommand<TextChangedEventArgs> OrdinateTextChangedCommand
        {
            get
            {
                return _ordinateTextChanged
                    ?? (_ordinateTextChanged = new RelayCommand<TextChangedEventArgs>(ExecuteOrdinateTextChanged, false));
            }
        }

        /// <summary>
        /// 获取Ok命令。
        /// </summary>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk, false));
            }
        }

        /// <summary>
        /// 获取Cancel命令
        /// </summary>
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel, false));
            }
        }

        #endregion



        #region private methods

        /// <summary>
        /// 执行AbscissaPreviewTextInput命令的方法。
        /// </summary>
        /// <param name="e">命令参数。</param>
        private void ExecuteAbscissaPreviewTextInput(TextCompositionEventArgs e)
        {
            if (_abscissaRegex != null)
            {
                // Setting Handled to true stops WPF from inserting the typed text, so any input
                // containing a non-digit is discarded before it reaches the TextBox.
                e.Handled = !_abscissaRegex.IsMatch(e.Text);
            }
        }

        /// <summary>
        /// 执行OrdinatePreviewTextInput命令的方法。
        /// </summary>
        /// <param name="e">命令参数。</param>
        private void ExecuteOrdinatePreviewTextInput(TextCompositionEventArgs e)
        {
            if (_ordinateRegex != null)
            {
                // Same digit-only filter as the abscissa; pasted text does not pass through
                // PreviewTextInput, so unparseable text can still reach
                // ExecuteOrdinateTextChanged, where TryParse then leaves the value unchanged.
                e.Handled = !_ordinateRegex.IsMatch(e.Text);
            }
        }

        /// <summary>
        /// 执行AbscissaTextChanged命令的方法。
        /// </summary>
        /// <param name="e">命令参数。</param>
        private void ExecuteAbscissaTextChanged(TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// 执行OrdinateTextChanged命令的方法。
        /// </summary>
        /// <param name="e">命令参数。</param>
        private void ExecuteOrdinateTextChanged(TextChangedEventArgs e)
        {
            // Works on the TextBox that raised the event; any other source is ignored.
            TextBox tx = e.Source as TextBox;
            if (tx == null)
            {
                return;
            }
            double val = 0;
            // If the text does not parse as a double, neither the stored ordinate nor the box is
            // changed.
            if (double.TryParse(tx.Text, out val))
            {
                // Example with the default range 0..100: typing 150 parses to 150, exceeds the
                // maximum and becomes 100, while 42 stays 42.
                if (val < _ordinateMinimum)
                {
                    val = _ordinateMinimum;
                }
                else if (val > _ordinateMaximum)
                {
                    val = _ordinateMaximum;
                }
                // The backing field is written directly, so no PropertyChanged event for Ordinate
                // is raised here; the clamped value is seen the next time the property is read.
                _ordinate = val;
                string text = val.ToString();
                // Writing the text back raises TextChanged again; on that second pass the text
                // already equals the formatted value, so this comparison stops further recursion.
                // For 150 the box is rewritten to 100 and the caret moved to the end so typing
                // continues after it.
                if (tx.Text != text)
                {
                    tx.Text = text;
                    tx.CaretIndex = text.Length;
                }
            }
        }

        /// <summary>
        /// Sets a true DialogResult, which ShowDialog returns to the caller; a null window does
        /// nothing. Setting DialogResult is only valid for a window opened with ShowDialog.
        /// </summary>
        private void ExecuteOk(Window win)
        {
            if (win == null)
            {
                return;
            }
            win.DialogResult = true;
            win.Close();
        }

        /// <summary>
        /// Mirror of ExecuteOk that reports false to the caller of ShowDialog.
        /// </summary>
        private void ExecuteCancel(Window win)
        {
            if (win == null)
            {
                return;
            }
            win.DialogResult = false;
            win.Close();
        }

        #endregion
    }

    #endregion
}
