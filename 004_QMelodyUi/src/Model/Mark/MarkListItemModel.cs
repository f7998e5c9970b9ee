/*
 * Represents one row in a list of marks: a reference to a source MarkModel, plus its own fields
 * with the same names and types as a MarkModel's. Every displayed field has its own backing field,
 * so a change on the source mark does not reach the row until a caller copies it across. Each
 * setter raises PropertyChanged only for its own property.
 */
using System.Windows.Media;
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Model.Mark
{
    /// <summary>
    /// 标记列表项模型
    /// </summary>
    public class MarkListItemModel : ObservableObject
    {
        /// <summary>
        /// 标记对象
        /// </summary>
        public MarkModel Source
        {
            get => _source;
            set
            {
                // Replacing Source does not refresh the other fields; they keep whatever values
                // were last assigned.
                _source = value;
                RaisePropertyChanged(nameof(Source));
            }
        }

        /// <summary>
        /// 标记类型 
        /// </summary>
        public MarkType Type
        {
            get => _type;
            set
            {
                _type = value;
                RaisePropertyChanged(nameof(Type));
            }
        }

        /// <summary>
        /// 标记索引
        /// </summary>
        public int Index
        {
            // Index is stored as given; nothing here keeps indices unique across rows.
            get => _index;
            set
            {
                _index = value;
                RaisePropertyChanged(nameof(Index));
            }
        }

        /// <summary>
        /// 标记显示颜色
        /// </summary>
        public Brush MarkColor
        {
            get => _markColor;
            set
            {
                _markColor = value;
                RaisePropertyChanged(nameof(MarkColor));
            }
        }

        /// <summary>
        /// 绝对时间
        /// </summary>
        public long AbsoluteTime
        {
            // AbsoluteTime and Tick are long while Measure and Beat are int, matching MarkModel,
            // so values copy across without narrowing.
            get => _absoluteTime;
            set
            {
                _absoluteTime = value;
                RaisePropertyChanged(nameof(AbsoluteTime));
            }
        }

        /// <summary>
        /// 小节
        /// </summary>
        public int Measure
        {
            get => _measure;
            set
            {
                _measure = value;
                RaisePropertyChanged(nameof(Measure));
            }
        }

        /// <summary>
        /// 拍
        /// </summary>
        public int Beat
        {
            get => _beat;
            set
            {
                _beat = value;
                RaisePropertyChanged(nameof(Beat));
            }
        }

        /// <summary>
        /// 刻
        /// </summary>
        public long Tick
        {
            get => _tick;
            set
            {
                _tick = value;
                RaisePropertyChanged(nameof(Tick));
            }
        }

        /// <summary>
        /// 音轨索引
        /// </summary>
        public int TrackIndex
        {
            get => _trackIndex;
            set
            {
                _trackIndex = value;
                RaisePropertyChanged(nameof(TrackIndex));
            }
        }

        /// <summary>
        /// 输出口
        /// </summary>
        public int OutputPin
        {
            // OutputPin and TrackIndex accept any int; no range check is made here.
            get => _outputPin;
            set
            {
                _outputPin = value;
                RaisePropertyChanged(nameof(OutputPin));
            }
        }

        private MarkType _type;

        private int _index;

        /// <summary>
        /// MarkColor starts null, Type starts at the enum's zero value, and every number starts at
        /// 0 until assigned.
        /// </summary>
        private Brush _markColor;

        private long _absoluteTime;

        private int _measure;

        private int _beat;

        private long _tick;

        private int _trackIndex;

        private int _outputPin;
        private MarkModel _source;
    }
}
