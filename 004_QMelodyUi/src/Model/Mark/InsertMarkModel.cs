/*
 * Places one mark on a track view by tying together a track item, the mark itself, and the mark's
 * type description, along with a screen position and a selection flag. The model only holds
 * references and never derives Left or Top from the mark's timing, so callers set the position
 * separately. Each setter raises PropertyChanged only for its own property.
 */
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Track;

namespace QMelody.Ui.Model.Mark
{
    /// <summary>
    /// 插入标记模型
    /// </summary>
    public class InsertMarkModel : ObservableObject
    {
        /// <summary>
        /// 音轨项模型
        /// </summary>
        public TrackItemModel TrackItem
        {
            get => _trackItem;
            set
            {
                _trackItem = value;
                RaisePropertyChanged(nameof(TrackItem));
            }
        }

        /// <summary>
        /// 标记模型
        /// </summary>
        public MarkModel Mark
        {
            get => _mark;
            set
            {
                _mark = value;
                RaisePropertyChanged(nameof(Mark));
            }
        }

        /// <summary>
        /// 标记类型模型
        /// </summary>
        public MarkTypeModel MarkTypeModel
        {
            get => _markTypeModel;
            set
            {
                _markTypeModel = value;
                RaisePropertyChanged(nameof(MarkTypeModel));
            }
        }

        /// <summary>
        /// 标记距离 X 坐标距离
        /// </summary>
        public double Left
        {
            // Left and Top are view offsets stored as doubles, independent of the mark's
            // AbsoluteTime, Measure, Beat and Tick. Changing those values on the mark does not
            // move this placement.
            get => _left;
            set
            {
                _left = value;
                RaisePropertyChanged(nameof(Left));
            }
        }

        /// <summary>
        /// 标记距离 Y 坐标距离
        /// </summary>
        public double Top
        {
            get => _top;
            set
            {
                _top = value;
                RaisePropertyChanged(nameof(Top));
            }
        }

        /// <summary>
        /// 是否被选中
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// All three references start null until assigned, and IsSelected starts false.
        /// </summary>
        private double _left;
        private double _top;
        private bool _isSelected;
        private TrackItemModel _trackItem;
        private MarkModel _mark;
        private MarkTypeModel _markTypeModel;
    }
}
