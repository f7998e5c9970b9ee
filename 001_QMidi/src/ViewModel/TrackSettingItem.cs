/*
 * Backs one track's row in a WPF settings view. It holds the row's display state: name, colour,
 * visibility, score number, key, volume, mute, solo and patch choice. When a MidTrack is attached,
 * the Number, Key, Volume, IsMute and IsSolo setters write their new value through to it as well.
 * The MidTrack therefore has to be assigned before those values are set if it is to receive them.
 * Lazily created commands toggle visibility on click, filter typed characters for the key and
 * volume boxes, select text when a box loads, and push bindings before committing the enclosing
 * DataGrid's edit.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Utility;
using Q_Midi.View;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// TrackSettingItem の ViewModel です。
    /// </summary>
    /// <remarks>1つのトラックの設定情報を格納します。</remarks>
    public class TrackSettingItem : ObservableObject
    {
        // フィールド
        private SolidColorBrush _trackColor;                // 表示上のトラック固有色
        /// <summary>
        /// The VisibleColor getter computes its result from _visible and _trackColor, so this field
        /// only decides whether the VisibleColor setter raises a change notification.
        /// </summary>
        private SolidColorBrush _visibleColor;              // Visible を加味した表示上のトラック固有色
        private string _trackName = string.Empty;           // トラック名
        private int _number;                                // 楽譜番号
        private int _key;                                   // 標準設定キー
        /// <summary>
        /// Starts at -1, which is the lowest value the Volume setter will keep after clamping.
        /// </summary>
        private int _volume = -1;                              // 音量
        private bool _visible = true;                       // 表示・非表示
        private bool _isEnabled = true;                     // IsHitTestVisible が Enable / Disable どっちか
        private bool _isMute;                               // ミュート
        private bool _isSolo;                               // ソロ
        /// <summary>
        /// While this is null, every setter keeps its change local to this object and writes
        /// nothing through.
        /// </summary>
        private MidTrack _midTrack;                         // 特定トラック情報
        private string _patchItem = string.Empty;           // パッチアイテム
        private Regex _keyRegex;                            // キー用の正規表現
        private Regex _volumeRegex;                            // 音量用の正規表現
        /// <summary>
        /// Each command field below stays null until its property is first read, and then holds one
        /// RelayCommand for the object's lifetime.
        /// </summary>
        private RelayCommand<MouseButtonEventArgs> _previewMouseDown;               // ビジビリティがクリックされた時の実行コマンド
        private RelayCommand<TextCompositionEventArgs> _keyPreviewTextInput;             // キーが入力された時の実行コマンド
        private RelayCommand<TextCompositionEventArgs> _volumePreviewTextInput;             // 音量が入力された時の実行コマンド
        private RelayCommand<RoutedEventArgs> _loaded;                              // テキストボックスがロードされた時の実行コマンド
        private RelayCommand<KeyboardFocusChangedEventArgs> _lostKeyboardFocus;     // テキストボックスがフォーカスを失った時の実行コマンド
        private RelayCommand<ComboBox> _dropDownClosed;                             // コンボボックスのドロップダウンが閉じられた時の実行コマンド
        private ObservableCollection<string> _patchItems;                   // パッチアイテム格納用コレクション

        /// <summary>
        /// デフォルトコンストラクタです。
        /// </summary>
        public TrackSettingItem()
        {
            // The pattern matches text made only of digits and hyphens, including empty text; it
            // is applied to each chunk of typed input, so typing "a" fails the match and that
            // character is discarded.
            this._keyRegex = new Regex("^[0-9-]*$");    // 認められる文字を正規表現で作成しておく
            // Same character rule as the key box; the range of the final number is enforced later
            // by the Volume setter's clamp, not here.
            this._volumeRegex = new Regex("^[0-9-]*$");    // 認められる文字を正規表現で作成しておく
        }

        #region コマンド

        /// <summary>
        /// ビジビリティがクリックされた時の実行コマンドです。
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> PreviewMouseDownCommand => this._previewMouseDown ??
            (this._previewMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecutePreviewMouseDown));

        /// <summary>
        /// キーが入力された時の実行コマンドです。
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> KeyPreviewTextInputCommand => this._keyPreviewTextInput ??
            (this._keyPreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteKeyPreviewTextInput));

        /// <summary>
        /// 音量が入力された時の実行コマンドです。
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> VolumePreviewTextInputCommand => this._volumePreviewTextInput ??
            (this._volumePreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteVolumePreviewTextInput));

        /// <summary>
        /// テキストボックスがロードされた時の実行コマンドです。
        /// </summary>
        public RelayCommand<RoutedEventArgs> LoadedCommand => this._loaded ??
            (this._loaded = new RelayCommand<RoutedEventArgs>(ExecuteLoaded));

        /// <summary>
        /// テキストボックスがフォーカスを失った時の実行コマンドです。
        /// </summary>
        public RelayCommand<KeyboardFocusChangedEventArgs> LostKeyboardFocusCommand => this._lostKeyboardFocus ??
            (this._lostKeyboardFocus = new RelayCommand<KeyboardFocusChangedEventArgs>(ExecuteLostKeyboardFocus));

        /// <summary>
        /// コンボボックスのドロップダウンが閉じられた時の実行コマンドです。
        /// </summary>
        public RelayCommand<ComboBox> DropDownClosedCommand => this._dropDownClosed ??
            (this._dropDownClosed = new RelayCommand<ComboBox>(ExecuteDropDownClosed));
        #endregion コマンド

        #region プロパティ

        /// <summary>
        /// トラック名のプロパティです。
        /// </summary>
        public string TrackName
        {
            get
            {
                return this._trackName;
            }
            set
            {
                // Returning early on an equal value keeps bound views from receiving redundant
                // change notifications.
                if (this._trackName == value)
                {
                    return;
                }
                this._trackName = value;
                this.RaisePropertyChanged("TrackName");
            }
        }

        /// <summary>
        /// トラックの固有色を取得するプロパティです。
        /// </summary>
        public SolidColorBrush TrackColor
        {
            get
            {
                return this._trackColor;
            }
            set
            {
                // No notification is raised here, so a view showing VisibleColor picks up a new
                // brush only when VisibleColor is next notified.
                this._trackColor = value;
            }
        }

        /// <summary>
        /// Visible を加味したトラックの固有色を取得するプロパティです。
        /// </summary>
        public SolidColorBrush VisibleColor
        {
            get
            {
                // For example, a visible track returns its own brush, while a hidden one always
                // returns Brushes.Gray whatever TrackColor holds.
                if (this._visible)
                {
                    return this._trackColor;
                }
                return Brushes.Gray;
            }
            set
            {
                // Brushes are compared by reference, so a different brush instance with the same
                // colour still counts as a change.
                if (ReferenceEquals(this._visibleColor, value))
                {
                    return;
                }
                this._visibleColor = value;
                this.RaisePropertyChanged("VisibleColor");
            }
        }

        /// <summary>
        /// 表示・非表示プロパティです。
        /// </summary>
        public bool Visible
        {
            get
            {
                return this._visible;
            }
            set
            {
                // This setter notifies only "Visible"; the click command instead changes the field
                // directly and notifies "VisibleColor".
                if (this._visible == value)
                {
                    return;
                }
                this._visible = value;
                this.RaisePropertyChanged("Visible");
            }
        }

        /// <summary>
        /// IsEnable / IsDisable プロパティです。
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return this._isEnabled;
            }
            set
            {
                if (this._isEnabled == value)
                {
                    return;
                }
                this._isEnabled = value;
                this.RaisePropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// MidTrack プロパティです。
        /// </summary>
        public MidTrack MidTrack
        {
            get
            {
                return this._midTrack;
            }
            set
            {
                // Assigning a track pushes none of the current values into it; only later setter
                // calls write through.
                this._midTrack = value;
            }
        }

        /// <summary>
        /// 楽譜番号プロパティです。
        /// </summary>
        public int Number
        {
            get
            {
                return this._number;
            }
            set
            {
                if (this._number == value)
                {
                    return;
                }
                this._number = value;
                // The new number is written through only when a track is attached; the
                // notification is raised either way.
                if (this._midTrack != null)
                {
                    this._midTrack.Number = this._number;
                }
                this.RaisePropertyChanged("Number");
            }
        }

        /// <summary>
        /// 標準設定キープロパティです。
        /// </summary>
        public int Key
        {
            get
            {
                return this._key;
            }
            set
            {
                if (this._key == value)
                {
                    return;
                }
                // The equality check runs on the raw value before clamping, so setting 200 stores
                // 127, and setting 200 again passes the check (200 ≠ 127), clamps again and raises
                // "Key" again.
                this._key = value;
                // Key is kept within -127..127, for example -300 becomes -127.
                if (this._key < -127)
                {
                    this._key = -127;
                }
                else if (this._key > 127)
                {
                    this._key = 127;
                }
                // ミディトラック側にも設定を反映しておく
                if (this._midTrack != null)
                {
                    // The track receives the clamped value, never the raw input.
                    this._midTrack.Key = this._key;
                }
                this.RaisePropertyChanged("Key");
            }
        }

        /// <summary>
        /// 音量プロパティです。
        /// </summary>
        public int Volume
        {
            get
            {
                return this._volume;
            }
            set
            {
                if (this._volume == value)
                {
                    return;
                }
                this._volume = value;
                // Volume is kept within -1..127, for example -5 becomes -1 and 300 becomes 127,
                // and the clamped value is what the track receives.
                if (this._volume < -1)
                {
                    this._volume = -1;
                }
                else if (this._volume > 127)
                {
                    this._volume = 127;
                }
                // ミディトラック側にも設定を反映しておく
                if (this._midTrack != null)
                {
                    this._midTrack.Volume = this._volume;
                }
                this.RaisePropertyChanged("Volume");
            }
        }

        /// <summary>
        /// ミュートプロパティです。
        /// </summary>
        public bool IsMute
        {
            get
            {
                return this._isMute;
            }
            set
            {
                if (this._isMute == value)
                {
                    return;
                }
                this._isMute = value;
                // ミディトラック側にも設定を反映しておく
                if (this._midTrack != null)
                {
                    // Mute is mirrored only while a track is attached.
                    this._midTrack.Mute = this._isMute;
                }
                this.RaisePropertyChanged("IsMute");
            }
        }

        /// <summary>
        /// ソロプロパティです。
        /// </summary>
        public bool IsSolo
        {
            get
            {
                return this._isSolo;
            }
            set
            {
                if (this._isSolo == value)
                {
                    return;
                }
                this._isSolo = value;
                // ミディトラック側にも設定を反映しておく
                if (this._midTrack != null)
                {
                    // Solo is mirrored only while a track is attached.
                    this._midTrack.Solo = this._isSolo;
                }
                this.RaisePropertyChanged("IsSolo");
            }
        }

        /// <summary>
        /// パッチアイテムプロパティです。
        /// </summary>
        public string PatchItem
        {
            get
            {
                return this._patchItem;
            }
            set
            {
                // String equality compares contents, so reassigning the same patch name raises no
                // notification.
                if (this._patchItem == value)
                {
                    return;
                }
                this._patchItem = value;
                this.RaisePropertyChanged("PatchItem");
            }
        }

        /// <summary>
        /// パッチアイテムコレクションプロパティです。
        /// </summary>
        public ObservableCollection<string> PatchItems
        {
            get
            {
                return this._patchItems;
            }
            set
            {
                // Only a new collection instance raises "PatchItems"; adds and removes inside the
                // same collection are reported by the ObservableCollection itself.
                if (ReferenceEquals(this._patchItems, value))
                {
                    return;
                }
                this._patchItems = value;
                this.RaisePropertyChanged("PatchItems");
            }
        }
        #endregion プロパティ


        /// <summary>
        /// ビジビリティがクリックされた時の実行コマンドの実処理です。
        /// </summary>
        /// <param name="e">イベント引数</param>
        private void ExecutePreviewMouseDown(MouseButtonEventArgs e)
        {
            // 表示非表示を反転させる
            this._visible = !this._visible;
            // The Visible setter is bypassed, so only the colour binding is refreshed and nothing
            // bound to Visible is told of the toggle.
            this.RaisePropertyChanged("VisibleColor");
        }

        /// <summary>
        /// キーが入力された時の実行コマンドの実処理です。
        /// </summary>
        /// <param name="e">イベント引数</param>
        private void ExecuteKeyPreviewTextInput(TextCompositionEventArgs e)
        {
            // 数字とマイナスのみに限定する
            e.Handled = !this._keyRegex.IsMatch(e.Text);
        }

        /// <summary>
        /// 音量が入力された時の実行コマンドの実処理です。
        /// </summary>
        /// <param name="e">イベント引数</param>
        private void ExecuteVolumePreviewTextInput(TextCompositionEventArgs e)
        {
            // 数字とマイナスのみに限定する
            e.Handled = !this._volumeRegex.IsMatch(e.Text);
        }


        /// <summary>
        /// テキストボックスがロードされた時の実行コマンドの実処理です。
        /// </summary>
        /// <param name="e">イベント引数</param>
        private void ExecuteLoaded(RoutedEventArgs e)
        {
            // TemplateできたTextBoxのみを対象とする
            if (!(e.Source is TextBox box))
            {
                // Loaded events whose source is not a TextBox are ignored.
                return;
            }

            // 選択状態にしておく
            box.SelectAll();
            // The text is selected before the box takes focus, so the existing value is shown
            // selected when editing starts.
            box.Focus();
        }

        /// <summary>
        /// テキストボックスがフォーカスを失った時の実行コマンドの実処理です。
        /// </summary>
        /// <param name="e">イベント引数</param>
        private void ExecuteLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // TextBox のみを対象とする
            if (!(e.OriginalSource is TextBox box))
            {
                // OriginalSource is checked rather than Source, so the element that actually lost
                // focus is the one handled.
                return;
            }

            // バインディングを通しておく
            BindingExpression textBinding = box.GetBindingExpression(TextBox.TextProperty);
            // GetBindingExpression returns null when Text has no binding, and in that case there
            // is nothing to push.
            if (textBinding != null)
            {
                // This pushes the box's current text into the bound property right away, so its
                // value is in place before the grid edit is committed below.
                textBinding.UpdateSource();
            }

            // 編集を終了しておく
            DataGrid parent = UiUtility.TryFindParent<DataGrid>(box);
            // When the box is not inside a DataGrid the lookup yields null, and only the binding
            // push above takes effect.
            if (parent != null)
            {
                // Committing ends the row's edit mode after the new value has been written to the
                // source.
                parent.CommitEdit();
            }
        }

        /// <summary>
        /// コンボボックスのドロップダウンが閉じられた時の実行コマンドの実処理です。
        /// </summary>
        /// <param name="comboBox">コンボボックス</param>
        private void ExecuteDropDownClosed(ComboBox comboBox)
        {
            // A missing command parameter arrives as null and is ignored.
            if (comboBox == null)
            {
                return;
            }

            // バインディングを通しておく
            BindingExpression selectedBinding = comboBox.GetBindingExpression(ComboBox.SelectedItemProperty);
            // GetBindingExpression returns null when SelectedItem has no binding.
            if (selectedBinding != null)
            {
                // This writes the item chosen in the drop-down to its source as soon as the list
                // closes.
                selectedBinding.UpdateSource();
            }

            // 編集を終了しておく
            DataGrid parent = UiUtility.TryFindParent<DataGrid>(comboBox);
            if (parent != null)
            {
                // As with the text box, the grid edit is committed only after the selection has
                // reached the source.
                parent.CommitEdit();
            }
        }
    }
}
