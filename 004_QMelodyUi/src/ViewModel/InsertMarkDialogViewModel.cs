/*
 * Backs the dialog that collects a mark's type, number, colour, output pin and track, plus an
 * insertion method whose choice decides which extra input areas are shown. The constructor must
 * set the chip series before the mark type, because assigning SelectMarkType asks MarkService for
 * that series' mark numbers and preselects the first one. Edit mode hides the method area and
 * insert mode shows it. The colour palette is then built from CustomColorUtils, with blue
 * preselected. View-bound commands handle the method combo box change, a left click on a colour
 * swatch, and OK, which closes the window with a true dialog result; MarkListDialogViewModel reads
 * the chosen values back from the properties afterwards.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using QMelody.Ui.View;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// 插入Mark弹窗VM
    /// </summary>
    public class InsertMarkDialogViewModel : ViewModelBase
    {
        #region [自定义字段]

        /// <summary>
        /// Created on first read of OkButtonCommand and reused after that; the other command fields
        /// here are built the same way.
        /// </summary>
        RelayCommand<Window> _okBtnCommand;
        RelayCommand<SelectionChangedEventArgs> _selectMarkMethodCommand;

        /// <summary>
        /// Starts as BySingleNote, which falls in the default case of MarkMethodChanged; that case
        /// hides both the notation and pitch areas, matching the false starting values of the two
        /// visibility fields below.
        /// </summary>
        MarkMethodType _selectMarkMethodType = MarkMethodType.BySingleNote;
        List<MarkMethodType> _markMethodList;
        NotationType _selectNotationType;
        List<NotationType> _markNotationList;
        Brush _selectColor;
        ObservableCollection<MarkColorModel> _markColorList = new ObservableCollection<MarkColorModel>();
        /// <summary>
        /// Stays 0 until a caller assigns SelectOutputPin, as the edit path in
        /// MarkListDialogViewModel does.
        /// </summary>
        int _selectOutputPin;
        MarkType _selectMarkType = MarkType.MusicMark;
        MarkNumberModel _selectMarkNumber;
        List<MarkNumberModel> _markNumberList;
        List<int> _outputPinList;
        List<string> _markPitchList;
        /// <summary>
        /// Starting pitch shown until the user picks another one from MarkPitchList.
        /// </summary>
        string _selectMarkPitch = "C8";
        List<int> _trackList;
        int _trackIndex;
        List<MarkType> _markTypeList;
        /// <summary>
        /// Starts true, but the constructor overwrites it through InsertMode or EditMode.
        /// </summary>
        bool _isMethodVisibility = true;
        bool _isNotationVisibility;
        bool _isPitchVisibility;

        #endregion

        #region [Service]

        /// <summary>
        /// Mark插入Service
        /// </summary>
        private MarkService MarkService { get; set; } = new MarkService();

        #endregion

        #region [构造函数]
        /// <summary>
        /// 构造函数
        /// </summary>
        public InsertMarkDialogViewModel(MarkType type, List<MarkType> markList, IcSeries ic, bool isEditMode = false)
        {
            // Must come before SelectMarkType, whose setter passes IcSeries to MarkService to load
            // the mark number list.
            IcSeries = ic;
            // This is the set of types the user may choose from; the edit path passes a
            // one-element list, so the type cannot be changed there.
            MarkTypeList = markList;
            SelectMarkType = type;
            // Edit mode only hides the insertion method area; all other fields are filled the same
            // way in both modes.
            if (isEditMode) EditMode();
            else InsertMode();
            // Runs last and sets SelectColor to blue. A caller that wants another colour must
            // assign it after construction, for example in an object initializer, because
            // initializers run after the constructor.
            UpdateColorList();
        }

        #endregion

        #region [Field]
        /// <summary>
        /// 机种
        /// </summary>
        private IcSeries IcSeries { get; set; }

        /// <summary>
        /// 投入方法区域可视性
        /// </summary>
        public bool IsMethodVisibility
        {
            get
            {
                return _isMethodVisibility;
            }
            set
            {
                _isMethodVisibility = value;
                RaisePropertyChanged("IsMethodVisibility");
            }
        }

        /// <summary>
        /// 音符类型区域可视性
        /// </summary>
        public bool IsNotationVisibility
        {
            get
            {
                return _isNotationVisibility;
            }
            set
            {
                _isNotationVisibility = value;
                RaisePropertyChanged("IsNotationVisibility");
            }
        }

        /// <summary>
        /// 音高区域可视性
        /// </summary>
        public bool IsPitchVisibility
        {
            get
            {
                return _isPitchVisibility;
            }
            set
            {
                _isPitchVisibility = value;
                RaisePropertyChanged("IsPitchVisibility");
            }
        }

        /// <summary>
        /// 插入方法
        /// </summary>
        public MarkMethodType SelectMarkMethodType
        {
            get
            {
                return _selectMarkMethodType;
            }
            // Only stores the value and notifies. The notation and pitch areas are updated by
            // SelectMarkMethodCommand when the combo box selection changes, so setting this from
            // code alone leaves them as they were.
            set
            {
                _selectMarkMethodType = value;
                RaisePropertyChanged("SelectMarkMethodType");
            }
        }

        /// <summary>
        /// 插入方法列表
        /// </summary>
        public List<MarkMethodType> MarkMethodList
        {
            get
            {
                return _markMethodList;
            }
            set
            {
                _markMethodList = value;
                RaisePropertyChanged("MarkMethodList");
            }
        }

        /// <summary>
        /// 音符类型
        /// </summary>
        public NotationType SelectNotationType
        {
            get
            {
                return _selectNotationType;
            }
            set
            {
                _selectNotationType = value;
                RaisePropertyChanged("SelectNotationType");
            }
        }

        /// <summary>
        /// 音高列表
        /// </summary>
        public List<string> MarkPitchList
        {
            get
            {
                return _markPitchList;
            }
            set
            {
                _markPitchList = value;
                RaisePropertyChanged("MarkPitchList");
            }
        }

        /// <summary>
        /// 音高
        /// </summary>
        public string SelectMarkPitch
        {
            get
            {
                return _selectMarkPitch;
            }
            set
            {
                _selectMarkPitch = value;
                RaisePropertyChanged("SelectMarkPitch");
            }
        }

        /// <summary>
        /// 音符类型列表
        /// </summary>
        public List<NotationType> MarkNotationList
        {
            get
            {
                return _markNotationList;
            }
            set
            {
                _markNotationList = value;
                RaisePropertyChanged("MarkNotationList");
            }
        }

        /// <summary>
        /// 颜色
        /// </summary>
        public Brush SelectColor
        {
            get
            {
                return _selectColor;
            }
            set
            {
                _selectColor = value;
                RaisePropertyChanged("SelectColor");
            }
        }

        /// <summary>
        /// Color集合
        /// </summary>
        public ObservableCollection<MarkColorModel> MarkColorList
        {
            get
            {
                return _markColorList;
            }
            set
            {
                _markColorList = value;
                RaisePropertyChanged("MarkColorList");
            }
        }

        /// <summary>
        /// Mark类型
        /// </summary>
        public MarkType SelectMarkType
        {
            get
            {
                return _selectMarkType;
            }
            // Changing the type also replaces MarkNumberList and resets SelectMarkNumber. A caller
            // restoring a saved number must therefore set SelectMarkNumber after this property,
            // not before.
            set
            {
                _selectMarkType = value;
                MarkNumberList = MarkService.GetMarkNumberList(IcSeries, value);
                // A null list gives a null selection through ?. and an empty list gives null
                // through FirstOrDefault, so SelectMarkNumber can be null after a type change.
                SelectMarkNumber = MarkNumberList?.FirstOrDefault();
                RaisePropertyChanged("SelectMarkType");
            }
        }

        /// <summary>
        /// 输出脚位
        /// </summary>
        public int SelectOutputPin
        {
            get
            {
                return _selectOutputPin;
            }
            set
            {
                _selectOutputPin = value;
                RaisePropertyChanged("SelectOutputPin");
            }
        }

        /// <summary>
        /// Mark类型列表
        /// </summary>
        public List<MarkType> MarkTypeList
        {
            get
            {
                return _markTypeList;
            }
            set
            {
                _markTypeList = value;
                RaisePropertyChanged("MarkTypeList");
            }
        }

        /// <summary>
        /// Track列表
        /// </summary>
        public List<int> TrackList
        {
            get
            {
                return _trackList;
            }
            set
            {
                _trackList = value;
                RaisePropertyChanged("TrackList");
            }
        }

        /// <summary>
        /// 选择的Track
        /// </summary>
        public int SelectTrackIndex
        {
            get
            {
                return _trackIndex;
            }
            // The track cannot be chosen freely: the combo box list is replaced by the selected
            // value alone, so setting 3 makes TrackList [3] and the only option is track 3.
            set
            {
                // The list is replaced before the index is stored, so the new value is already
                // present in TrackList when the SelectTrackIndex notification fires.
                TrackList = new List<int> { value };
                _trackIndex = value;
                RaisePropertyChanged("SelectTrackIndex");
            }
        }

        /// <summary>
        /// 选择的Mark Number　
        /// </summary>
        public MarkNumberModel SelectMarkNumber
        {
            get
            {
                return _selectMarkNumber;
            }
            set
            {
                _selectMarkNumber = value;
                RaisePropertyChanged("SelectMarkNumber");
            }
        }

        /// <summary>
        /// MarkNumber列表
        /// </summary>
        public List<MarkNumberModel> MarkNumberList
        {
            get
            {
                return _markNumberList;
            }
            set
            {
                _markNumberList = value;
                RaisePropertyChanged("MarkNumberList");
            }
        }

        /// <summary>
        /// 輸出腳位
        /// </summary>
        public List<int> OutputPinList
        {
            get
            {
                return _outputPinList;
            }
            set
            {
                _outputPinList = value;
                RaisePropertyChanged("OutputPinList");
            }
        }

        #endregion

        #region [自定义Function]

        /// <summary>
        /// 插入模式
        /// </summary>
        private void InsertMode()
        {
            IsMethodVisibility = true;
        }

        /// <summary>
        /// 编辑模式
        /// </summary>
        private void EditMode()
        {
            IsMethodVisibility = false;
        }

        /// <summary>
        /// 更新Color列表
        /// </summary>
        private void UpdateColorList()
        {
            // Every entry is cast to SolidColorBrush below, so an entry of any other Brush type
            // would throw InvalidCastException.
            List<Brush> markColor = CustomColorUtils.MarkColor;
            ObservableCollection<MarkColorModel> markColors = new ObservableCollection<MarkColorModel>();
            for (int i = 0; i < markColor.Count; i++)
            {
                MarkColorModel model = new MarkColorModel { MarkColor = (SolidColorBrush)markColor[i] };
                markColors.Add(model);
            }

            // Builds a fresh collection and assigns it once, rather than adding to the existing
            // one, so the view is notified a single time.
            MarkColorList = markColors;
            SelectColor = Brushes.Blue;
        }

        #endregion

        #region [按钮Event]
        /// <summary>
        /// 確定按鈕 Command
        /// </summary>
        public ICommand OkButtonCommand
        {
            get
            {
                // With keepTargetAlive false, the MVVM Light command holds its execute delegate
                // weakly and does not on its own keep this view model alive.
                if (_okBtnCommand == null)
                    _okBtnCommand = new RelayCommand<Window>(
                        execute: e => OkClick(e)
                        , keepTargetAlive: false);

                return _okBtnCommand;
            }
        }

        /// <summary>
        /// 確定按鈕Event
        /// </summary>
        private void OkClick(Window e)
        {
            var view = e;
            // A null parameter means the view passed no window, and the click does nothing.
            if (view == null) return;

            // Setting DialogResult closes a window that was opened with ShowDialog and becomes
            // that call's return value. WPF throws if the window was not opened as a dialog.
            view.DialogResult = true;
        }

        /// <summary>
        /// 選擇方法ComboBox Event
        /// </summary>
        public ICommand SelectMarkMethodCommand
        {
            get
            {
                if (_selectMarkMethodCommand == null)
                    _selectMarkMethodCommand = new RelayCommand<SelectionChangedEventArgs>(
                        execute: e => SelectMarkMethodEvent(e)
                        , keepTargetAlive: false);

                return _selectMarkMethodCommand;
            }
        }

        /// <summary>
        /// 方法Event
        /// </summary>
        private void SelectMarkMethodEvent(SelectionChangedEventArgs e)
        {
            // The event args are not read; the method comes from the property bound to the same
            // combo box.
            var method = SelectMarkMethodType;

            MarkMethodChanged(method);
        }

        /// <summary>
        /// MarkMethod 变化
        /// </summary>
        private void MarkMethodChanged(MarkMethodType type)
        {
            // ByBeat shows only the notation area, ByPitch shows only the pitch area, and every
            // other method, including the default BySingleNote, hides both.
            switch (type)
            {
                case MarkMethodType.ByBeat:
                    IsNotationVisibility = true;
                    IsPitchVisibility = false;
                    break;
                case MarkMethodType.ByPitch:
                    IsNotationVisibility = false;
                    IsPitchVisibility = true;
                    break;
                default:
                    IsNotationVisibility = false;
                    IsPitchVisibility = false;
                    break;
            }
        }

        /// <summary>
        /// MarkerColorItem MouseDown Command
        /// </summary>
        RelayCommand<MouseButtonEventArgs> _markerColorItemMouseDown;
        public RelayCommand<MouseButtonEventArgs> MarkerColorItemMouseDownCommand
        {
            get
            {
                // The positional false is keepTargetAlive, the same setting the other commands
                // pass by name.
                if (_markerColorItemMouseDown == null) _markerColorItemMouseDown = new RelayCommand<MouseButtonEventArgs>(e => ExecuteMarkerColorItemMouseDown(e), false);
                return _markerColorItemMouseDown;
            }
        }

        /// <summary>
        /// MarkerColorItem MouseDown Event
        /// </summary>
        private void ExecuteMarkerColorItemMouseDown(MouseButtonEventArgs e)
        {
            // Only the left button picks a colour; right and middle clicks are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                // OriginalSource is the innermost element hit inside the swatch template, and its
                // inherited DataContext is the MarkColorModel of that swatch. A hit whose
                // DataContext is anything else leaves the colour unchanged.
                var element = e.OriginalSource as FrameworkElement;
                MarkColorModel item = element?.DataContext as MarkColorModel;
                if (item == null) return;
                SelectColor = item.MarkColor;
            }
        }

        #endregion
    }
}
