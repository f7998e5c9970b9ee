/*
 * Holds one draggable pitch marker for a keyboard view: a pitch index, a horizontal offset, the
 * drag type it represents, and two brushes for drawing. PitchName and PitchTypeName have no
 * backing fields and are recomputed through helper utilities on every read. For that reason, the
 * Index and PitchType setters also raise those names to keep bound text current.
 */
using System;
using System.Text;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 按键标记模型
    /// </summary>
    public class PitchMarkModel : ObservableObject
    {
        /// <summary>
        /// 音高枚举
        /// </summary>
        public int Index
        {
            get => _index;
            set
            {
                _index = value;
                RaisePropertyChanged(nameof(Index));
                // Without this notification, a view bound to PitchName would keep showing the name
                // of the previous index.
                RaisePropertyChanged(nameof(PitchName));
            }
        }

        /// <summary>
        /// 音高名称
        /// </summary>
        public string PitchName => MidiUtils.GetMusicAlphabet(Index);

        /// <summary>
        /// 标记距离 X 坐标距离
        /// </summary>
        public double Left
        {
            get => _left;
            set
            {
                _left = value;
                RaisePropertyChanged(nameof(Left));
            }
        }

        /// <summary>
        /// 拖动按键类型
        /// </summary>
        public DragPitchType PitchType
        {
            get => _pitchType;
            set
            {
                _pitchType = value;
                RaisePropertyChanged(nameof(PitchType));
                // PitchTypeName converts the current PitchType with EnumHelp each time it is read,
                // so it follows this notification.
                RaisePropertyChanged(nameof(PitchTypeName));
            }
        }

        public string PitchTypeName => EnumHelp.GetString(PitchType);

        /// <summary>
        /// 标记显示颜色
        /// </summary>
        public Brush Color
        {
            get => _color;
            set
            {
                _color = value;
                RaisePropertyChanged(nameof(Color));
            }
        }

        /// <summary>
        /// 显示颜色
        /// </summary>
        public Brush FillColor
        {
            get => _fillColor;
            set
            {
                _fillColor = value;
                RaisePropertyChanged(nameof(FillColor));
            }
        }

        private DragPitchType _pitchType;

        private int _index;

        private double _left;

        /// <summary>
        /// Both brushes start null until a caller assigns them.
        /// </summary>
        private Brush _color;

        private Brush _fillColor;
    }
}
