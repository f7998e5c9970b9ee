/*
 * Backs a dialog that edits one amplitude node by holding its horizontal and vertical values as
 * strings bound to text boxes. Preview-text commands filter keystrokes according to the current
 * scale unit, and the text-changed command clamps the vertical value into range. The OK command
 * only closes the window once both strings parse as doubles. Reading AmplitudeNode converts those
 * strings, the scale units and the sample rate into a new LineNode. The unit label strings are
 * rebuilt by RefreshUnitString, which runs in the constructor and whenever either scale unit
 * changes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Service;
using Q_Midi.Utility;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 波形編集モードの編集対象ノードの属性を表示するビューのビューモデルクラスです。
    /// </summary>
    public class AmplitudeNodePropertyViewModel : ViewModelBase
    {
        /// <summary>
        /// Abscissa（横軸）の上限値を設定します。
        /// </summary>
        private int _timeMaximum = 100;

        /// <summary>
        /// Ordinate（縦軸）の上限値を設定します。 （Percentageモード用）
        /// </summary>
        private int _percentageMaximum = 100;

        /// <summary>
        /// Abscissa（横軸）の値を書き込む際に呼ばれるコマンドです。
        /// </summary>
        private RelayCommand<TextCompositionEventArgs> _abscissaTextParsingCommand;

        /// <summary>
        /// Ordinate（縦軸）の値を書き込む際に呼ばれるコマンドです。
        /// </summary>
        private RelayCommand<TextCompositionEventArgs> _ordinateTextParsingCommand;

        /// <summary>
        /// Ordinate（縦軸）の値が変動した際に呼ばれるコマンドです。
        /// </summary>
        private RelayCommand<TextChangedEventArgs> _ordinateTextChanged;

        /// <summary>
        /// 決定ボタンが押された際に呼ばれるコマンドです。
        /// </summary>
        private RelayCommand<Window> _ok;

        /// <summary>
        /// キャンセルボタンが押された際に呼ばれるコマンドです。
        /// </summary>
        private RelayCommand<Window> _cancel;

        /// <summary>
        /// Abscissa（相対時間, ms）です。
        /// </summary>
        private int _time;

        /// <summary>
        /// Like the other notifying properties here, the setter returns early on an equal value, so
        /// bindings get no PropertyChanged event for an assignment that changes nothing.
        /// </summary>
        public int Time
        {
            get
            {
                return (this._time);
            }
            set
            {
                if (this._time == value)
                {
                    return;
                }

                this._time = value;
                this.RaisePropertyChanged(nameof(Time));
            }
        }

        public int TimeMaximum
        {
            get
            {
                return (this._timeMaximum);
            }
            set
            {
                if (this._timeMaximum == value)
                {
                    return;
                }

                this._timeMaximum = value;
                this.RaisePropertyChanged(nameof(TimeMaximum));
            }
        }

        /// <summary>
        /// Ordinate（音量, %）です。
        /// </summary>
        private int _percentage;

        public int Percentage
        {
            get
            {
                return (this._percentage);
            }
            set
            {
                if (this._percentage == value)
                {
                    return;
                }

                this._percentage = value;
                this.RaisePropertyChanged(nameof(Percentage));
            }
        }

        /// <summary>
        /// Besides being bindable, this is the upper bound that ExecuteOrdinateTextChanged clamps
        /// to in Percentage mode; it defaults to 100.
        /// </summary>
        public int PercentageMaximum
        {
            get
            {
                return (this._percentageMaximum);
            }
            set
            {
                if (this._percentageMaximum == value)
                {
                    return;
                }

                this._percentageMaximum = value;
                this.RaisePropertyChanged(nameof(PercentageMaximum));
            }
        }

        /// <summary>
        /// Abscissa（横軸）を編集できるか否かを表します。
        /// </summary>
        private bool _canEditTime = true;

        public bool CanEditTime
        {
            get
            {
                return (this._canEditTime);
            }
            set
            {
                if (this._canEditTime == value)
                {
                    return;
                }

                this._canEditTime = value;
                this.RaisePropertyChanged(nameof(CanEditTime));
            }
        }

        #region - Wav data -

        /// <summary>
        /// サンプルレートです。
        /// </summary>
        private double _sampleRate = 1000d;

        #endregion - Wav data -

        #region - Scale unit -

        /// <summary>
        /// Abscissa（横軸）の単位を表します。
        /// </summary>
        private HorizontalScaleUnit _horizontalScaleUnit = HorizontalScaleUnit.Time;

        /// <summary>
        /// Ordinate（縦軸）の単位を表します。
        /// </summary>
        private VerticalScaleUnit _verticalScaleUnit = VerticalScaleUnit.Percentage;

        /// <summary>
        /// Abscissa（横軸）の単位を表す文字列です。
        /// </summary>
        private string _abscissaUnitString = "Time(ms) : ";

        /// <summary>
        /// Ordinate（縦軸）の単位を表す文字列です。
        /// </summary>
        private string _ordinateUnitString = "Percentage : ";

        /// <summary>
        /// Abscissa（横軸）の単位を表します。
        /// </summary>
        public HorizontalScaleUnit HorizontalScaleUnit
        {
            get
            {
                return (this._horizontalScaleUnit);
            }
            set
            {
                if (this._horizontalScaleUnit == value)
                {
                    return;
                }

                // RefreshUnitString runs before the notifications so that listeners read the new
                // label. RefreshUnitString also raises both label notifications itself, so
                // AbscissaUnitString is announced twice here.
                this._horizontalScaleUnit = value;
                this.RefreshUnitString();
                this.RaisePropertyChanged(nameof(HorizontalScaleUnit));
                this.RaisePropertyChanged(nameof(AbscissaUnitString));
            }
        }

        /// <summary>
        /// Ordinate（縦軸）の単位を表します。
        /// </summary>
        public VerticalScaleUnit VerticalScaleUnit
        {
            get
            {
                return (this._verticalScaleUnit);
            }
            set
            {
                if (this._verticalScaleUnit == value)
                {
                    return;
                }

                // Same order as the horizontal setter. Changing this unit also changes which
                // keystroke filter and which clamp range the ordinate handlers apply.
                this._verticalScaleUnit = value;
                this.RefreshUnitString();
                this.RaisePropertyChanged(nameof(VerticalScaleUnit));
                this.RaisePropertyChanged(nameof(OrdinateUnitString));
            }
        }

        /// <summary>
        /// Abscissa（横軸）の単位を表す文字列です。
        /// </summary>
        public string AbscissaUnitString
        {
            get
            {
                return (this._abscissaUnitString);
            }
            set
            {
                if (this._abscissaUnitString == value)
                {
                    return;
                }

                this._abscissaUnitString = value;
                this.RaisePropertyChanged(nameof(AbscissaUnitString));
            }
        }

        /// <summary>
        /// Ordinate（縦軸）の単位を表す文字列です。
        /// </summary>
        public string OrdinateUnitString
        {
            get
            {
                return (this._ordinateUnitString);
            }
            set
            {
                if (this._ordinateUnitString == value)
                {
                    return;
                }

                this._ordinateUnitString = value;
                this.RaisePropertyChanged(nameof(OrdinateUnitString));
            }
        }

        /// <summary>
        /// 単位情報を文字列に反映させます。
        /// </summary>
        private void RefreshUnitString()
        {
            // Each case first assigns an English default label and then replaces it with the text
            // UiService returns for the key, unless that text is empty. For example, in Time mode
            // a lookup result of "T" gives "T (ms) : ". A unit outside these cases leaves the
            // previous label untouched.
            switch (this._horizontalScaleUnit)
            {
                case HorizontalScaleUnit.Sample:
                    this._abscissaUnitString = "Sample : ";
                    {
                        string l_itemName = Q_Midi.Service.UiService.GetValueByKey("Sample");

                        if (l_itemName != String.Empty)
                        {
                            this._abscissaUnitString = $"{l_itemName} : ";
                        }
                    }
                    break;

                case HorizontalScaleUnit.Time:
                    this._abscissaUnitString = "Time (ms) : ";
                    {
                        string l_itemName = Q_Midi.Service.UiService.GetValueByKey("Time");

                        if (l_itemName != String.Empty)
                        {
                            this._abscissaUnitString = $"{l_itemName} (ms) : ";
                        }
                    }
                    break;

                default:
                    break;
            }

            // The vertical label is rebuilt the same way, using the key "Decibel" for dB and
            // "Percentage" for Percentage.
            switch (this._verticalScaleUnit)
            {
                case VerticalScaleUnit.dB:
                    this._ordinateUnitString = "dB : ";
                    {
                        string l_itemName = Q_Midi.Service.UiService.GetValueByKey("Decibel");

                        if (l_itemName != String.Empty)
                        {
                            this._ordinateUnitString = $"{l_itemName} : ";
                        }
                    }
                    break;

                case VerticalScaleUnit.Percentage:
                    this._ordinateUnitString = "Percentage : ";
                    {
                        string l_itemName = Q_Midi.Service.UiService.GetValueByKey("Percentage");

                        if (l_itemName != String.Empty)
                        {
                            this._ordinateUnitString = $"{l_itemName} : ";
                        }
                    }
                    break;

                default:
                    break;
            }

            // The fields are written directly rather than through the setters, so both
            // notifications are raised explicitly here.
            this.RaisePropertyChanged(nameof(AbscissaUnitString));
            this.RaisePropertyChanged(nameof(OrdinateUnitString));
        }

        #endregion - Scale unit -

        #region - Edit -

        /// <summary>
        /// Abscissa（横軸）が編集可能か否かを表します。
        /// </summary>
        private bool _abscissaCanEdit = true;

        /// <summary>
        /// Ordinate（縦軸）が編集可能か否かを表します。
        /// </summary>
        private bool _ordinateCanEdit = true;

        /// <summary>
        /// ビューにバインドされている横軸の値です。
        /// </summary>
        private string _abscissa = "0";

        /// <summary>
        /// ビューにバインドされている縦軸の値です。
        /// </summary>
        private string _ordinate = "0";

        /// <summary>
        /// Abscissa（横軸）が編集可能か否かを表します。
        /// </summary>
        public bool AbscissaCanEdit
        {
            get
            {
                return (this._abscissaCanEdit);
            }
            set
            {
                if (this._abscissaCanEdit == value)
                {
                    return;
                }

                this._abscissaCanEdit = value;
                this.RaisePropertyChanged(nameof(AbscissaCanEdit));
            }
        }

        /// <summary>
        /// Ordinate（縦軸）が編集可能か否かを表します。
        /// </summary>
        public bool OrdinateCanEdit
        {
            get
            {
                return (this._ordinateCanEdit);
            }
            set
            {
                if (this._ordinateCanEdit == value)
                {
                    return;
                }

                this._ordinateCanEdit = value;
                this.RaisePropertyChanged(nameof(OrdinateCanEdit));
            }
        }

        /// <summary>
        /// ビューにバインドされている横軸の値です。
        /// </summary>
        public string Abscissa
        {
            get
            {
                return (this._abscissa);
            }
            set
            {
                if (this._abscissa == value)
                {
                    return;
                }

                this._abscissa = value;
                this.RaisePropertyChanged(nameof(Abscissa));
            }
        }

        /// <summary>
        /// ビューにバインドされている縦軸の値です。
        /// </summary>
        public string Ordinate
        {
            get
            {
                return (this._ordinate);
            }
            set
            {
                if (this._ordinate == value)
                {
                    return;
                }

                this._ordinate = value;
                this.RaisePropertyChanged(nameof(Ordinate));
            }
        }

        /// <summary>
        /// 入力可能な音量の最小値です。
        /// </summary>
        private double _dbMinimum = -96d;

        /// <summary>
        /// 入力可能な音量の最大値です。
        /// </summary>
        private double _dbMaximum;

        /// <summary>
        /// 入力可能な音量の最小値です。
        /// </summary>
        public double DbMinimum
        {
            // DbMinimum and DbMaximum raise no change notification. They only serve as clamp
            // bounds in ExecuteOrdinateTextChanged. DbMinimum defaults to -96.
            get
            {
                return (this._dbMinimum);
            }
            set
            {
                this._dbMinimum = value;
            }
        }

        /// <summary>
        /// 入力可能な音量の最大値です。
        /// </summary>
        public double DbMaximum
        {
            // The backing field has no initializer, so the maximum is 0 unless the caller sets it.
            // With that default, typed dB values above 0 are clamped to 0.
            get
            {
                return (this._dbMaximum);
            }
            set
            {
                this._dbMaximum = value;
            }
        }

        /// <summary>
        /// サンプルレートを取得または設定します。
        /// </summary>
        public double SampleRate
        {
            get
            {
                return (this._sampleRate);
            }
            // Defaults to 1000. It is only used when converting a Time-mode abscissa into a sample
            // index in GenerateAmplitudeNode.
            set
            {
                this._sampleRate = value;
            }
        }

        /// <summary>
        /// AmplitudeNodePropertyViewModelクラスのインスタンスを初期化します。
        /// </summary>
        public AmplitudeNodePropertyViewModel()
        {
            // Running RefreshUnitString here replaces the field initializers with the possibly
            // localized labels. For example, the initial "Time(ms) : " becomes "Time (ms) : " or
            // its translated form.
            this.RefreshUnitString();
        }

        /// <summary>
        /// 生成した振幅ノードを取得します。
        /// </summary>
        public INode AmplitudeNode
        {
            get
            {
                return (this.GenerateAmplitudeNode());
            }
        }

        /// <summary>
        /// 振幅ノードを生成します。
        /// </summary>
        /// <returns>振幅ノード</returns>
        private INode GenerateAmplitudeNode()
        {
            // These zero defaults are what the node gets when a scale unit matches no case below.
            long l_sampleIndex = 0;
            double l_amplitudeValue = 0d;
            double l_abscissa = Convert.ToDouble(this._abscissa);
            double l_ordinate = Convert.ToDouble(this._ordinate);

            switch (_horizontalScaleUnit)
            {
                case HorizontalScaleUnit.Sample:
                    // Whole numbers are cast directly. Fractions are rounded half up by adding 0.5
                    // and truncating, so 12.5 becomes 13 and 12.4 becomes 12. The result is cast
                    // to int and then widened to long.
                    if ((l_abscissa % 1) == 0)
                    {
                        l_sampleIndex = (int)l_abscissa;
                    }
                    else
                    {
                        l_sampleIndex = (int)(l_abscissa + 0.5);
                    }

                    break;

                case HorizontalScaleUnit.Time:
                    // In Time mode the abscissa is read as milliseconds, and the conversion to a
                    // sample index is delegated to WavUtility with the current sample rate.
                    l_sampleIndex = WavUtility.MsToSampleIndex(l_abscissa, this._sampleRate);
                    break;

                default:
                    break;
            }

            switch (_verticalScaleUnit)
            {
                case VerticalScaleUnit.dB:
                    // Here dB input is capped at 6 regardless of DbMaximum. No lower bound is
                    // applied at this point, because the -96 floor is enforced only by the
                    // text-changed handler.
                    if (l_ordinate > 6d)
                    {
                        l_ordinate = 6d;
                    }

                    l_amplitudeValue = WavUtility.DbToSampleValue(l_ordinate);
                    break;

                case VerticalScaleUnit.Percentage:
                    // The percentage is passed to WavUtility as it stands. Its 0 to
                    // PercentageMaximum range comes only from the text-changed clamp.
                    l_amplitudeValue = WavUtility.PercentageToSampleValue(l_ordinate);
                    break;

                default:
                    break;
            }

            // The node keeps the sample index from the horizontal switch and the amplitude from
            // the vertical switch.
            return new LineNode(l_sampleIndex, l_amplitudeValue);
        }

        /// <summary>
        /// Abscissa（横軸）の値を入力する隙間，入力した時のイベント処理を行います。
        /// </summary>
        /// <param name="e">入力イベントの情報</param>
        public RelayCommand<TextCompositionEventArgs> AbscissaPreviewTextInputCommand
        {
            get
            {
                // The command is created on first access and cached, so every binding that reads
                // this property gets the same instance.
                return (this._abscissaTextParsingCommand ?? (this._abscissaTextParsingCommand = new RelayCommand<TextCompositionEventArgs>(this.ExecuteAbscissaTextParsing)));
            }
        }

        /// <summary>
        /// Abscissa（横軸）の値を入力する隙間，入力した時のイベント処理を行います。
        /// </summary>
        /// <param name="e">入力イベントの情報</param>
        private void ExecuteAbscissaTextParsing(TextCompositionEventArgs e)
        {
            // The regex is applied to the text being inserted, not to the whole box content.
            // Setting Handled to true swallows the keystroke, so "5" goes through while "a" or "-"
            // is dropped. Because "*" also matches an empty string, empty input is never blocked.
            Regex l_regex = new Regex("^[0-9]*$");
            e.Handled = !l_regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Ordinate（縦軸）の値を入力する隙間，入力した時のイベント処理を行います。
        /// </summary>
        /// <param name="e">入力イベントの情報</param>
        public RelayCommand<TextCompositionEventArgs> OrdinatePreviewTextInputCommand
        {
            get
            {
                // The ordinate command is lazily created and cached in the same way as the
                // abscissa command.
                return (this._ordinateTextParsingCommand ?? (this._ordinateTextParsingCommand = new RelayCommand<TextCompositionEventArgs>(this.ExecuteOrdinateTextParsing)));
            }
        }

        /// <summary>
        /// Ordinate（縦軸）の値を入力する隙間，入力した時のイベント処理を行います。
        /// </summary>
        /// <param name="e">入力イベントの情報</param>
        private void ExecuteOrdinateTextParsing(TextCompositionEventArgs e)
        {
            switch (_verticalScaleUnit)
            {
                case VerticalScaleUnit.dB:
                    // dB mode also accepts '.' and '-' so that values like "-12.5" can be typed.
                    // Their position is not checked, so text such as "1-" can be entered;
                    // ExecuteOrdinateTextChanged then leaves it alone because TryParse fails.
                    Regex l_ordinateRegexDb = new Regex("^[0-9.-]*$");
                    e.Handled = !l_ordinateRegexDb.IsMatch(e.Text);
                    break;

                case VerticalScaleUnit.Percentage:
                    // In Percentage mode only digits are accepted, which means neither a sign nor
                    // a fraction can be typed.
                    Regex l_orindateRegexPercentage = new Regex("^[0-9]*$");
                    e.Handled = !l_orindateRegexPercentage.IsMatch(e.Text);
                    break;

                // For any other unit, Handled is left unchanged and the keystroke passes through.
                default:
                    break;
            }
        }

        /// <summary>
        /// Ordinate（縦軸）の値を入力する隙間，入力した時のイベント処理を行います。
        /// </summary>
        /// <param name="e">入力イベントの情報</param>
        public RelayCommand<TextChangedEventArgs> OrdinateTextChangedCommand
        {
            get
            {
                return (this._ordinateTextChanged ?? (this._ordinateTextChanged = new RelayCommand<TextChangedEventArgs>(this.ExecuteOrdinateTextChanged)));
            }
        }

        /// <summary>
        /// Ordinate（縦軸）の値を入力する隙間，入力した時のイベント処理を行います。
        /// </summary>
        /// <param name="e">入力イベントの情報</param>
        private void ExecuteOrdinateTextChanged(TextChangedEventArgs e)
        {
            // Only events raised by a TextBox are processed, because the handler needs the box to
            // read the text and, if necessary, rewrite it.
            if (!(e.Source is TextBox l_textBox))
            {
                return;
            }

            double l_value = 0;

            // When the text does not parse (for example an empty box or "-"), nothing changes, and
            // _ordinate keeps the last value that did parse.
            if (Double.TryParse(l_textBox.Text, out l_value))
            {
                switch (_verticalScaleUnit)
                {
                    case VerticalScaleUnit.dB:
                        // Example with the defaults: in dB mode "-120" becomes -96 and "3" becomes
                        // 0. In Percentage mode with a maximum of 100, "150" becomes 100 and "-5"
                        // becomes 0.
                        if (l_value < this._dbMinimum)
                        {
                            l_value = this._dbMinimum;
                        }
                        else if (l_value > this._dbMaximum)
                        {
                            l_value = this._dbMaximum;
                        }
                        break;

                    case VerticalScaleUnit.Percentage:
                        if (l_value < 0d)
                        {
                            l_value = 0d;
                        }
                        else if (l_value > this._percentageMaximum)
                        {
                            l_value = this._percentageMaximum;
                        }
                        break;

                    default:
                        break;
                }

                // The field is written directly, so no PropertyChanged event for Ordinate is
                // raised from here.
                this._ordinate = l_value.ToString();

                // The box is rewritten only when clamping changed the number. Setting Text raises
                // TextChanged again, but the clamped text then parses to itself, so the handler
                // stops after one round. Text like "007" equals 7 numerically and is left as
                // typed. Double.Parse cannot throw here because TryParse has just accepted the
                // same text.
                if (l_value != Double.Parse(l_textBox.Text))
                {
                    l_textBox.Text = l_value.ToString();
                }
            }
        }

        /// <summary>
        /// ウインドウを閉じそうになったときのイベント処理を行います。
        /// </summary>
        /// <param name="e">ウインドウを閉じるイベントの情報</param>
        private void ExecuteWindowClosing(CancelEventArgs e)
        {
            // Setting Cancel keeps the window open, and message 15 from MessageService is shown as
            // an error box.
            if (!CheckValue())
            {
                //ユーザーが決定ボタンを押さずに閉じると入力値が保存されないため
                //  決定ボタンを押していない場合は入力値の確認を行い
                //  正しくない場合はメッセージボックスを出して閉じる処理をキャンセルする
                e.Cancel = true;
                MessageBox.Show(MessageService.GetMessage(15), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// 値を検査します。
        /// </summary>
        /// <returns>適切な値であればtrue，そうでなければfalse</returns>
        private bool CheckValue()
        {
            // Only parseability is checked here, not range, and the parsed numbers are thrown
            // away. The ordinate is tested only when the abscissa has already parsed.
            bool l_isValid = true;
            double l_abscissa = 0;
            double l_ordinate = 0;

            l_isValid = Double.TryParse(this._abscissa, out l_abscissa);

            if (l_isValid)
            {
                l_isValid = Double.TryParse(this._ordinate, out l_ordinate);
            }

            return (l_isValid);
        }

        /// <summary>
        /// 決定ボタンを押した時のイベント処理を行います。
        /// </summary>
        /// <param name="window">親ウインドウ</param>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                // Like the other commands, this one is created lazily and cached.
                return (this._ok ?? (this._ok = new RelayCommand<Window>(this.ExecuteOk)));
            }
        }

        /// <summary>
        /// 決定ボタンを押した時のイベント処理を行います。
        /// </summary>
        /// <param name="window">親ウインドウ</param>
        private void ExecuteOk(Window window)
        {
            // Invalid input shows message 15 and keeps the dialog open without setting
            // DialogResult.
            if (!this.CheckValue())
            {
                MessageBox.Show(MessageService.GetMessage(15), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // A null parameter does nothing, so the view has to pass its own window as the command
            // parameter for the dialog to close.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// キャンセルボタンを押した時のイベント処理を行います。
        /// </summary>
        /// <param name="window">親ウインドウ</param>
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return (this._cancel ?? (this._cancel = new RelayCommand<Window>(this.ExecuteCancel)));
            }
        }

        /// <summary>
        /// キャンセルボタンを押した時のイベント処理を行います。
        /// </summary>
        /// <param name="window">親ウインドウ</param>
        private void ExecuteCancel(Window window)
        {
            // Cancel skips validation, so the dialog closes with a false result even when the
            // input does not parse.
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        #endregion - Edit -
    }
}
