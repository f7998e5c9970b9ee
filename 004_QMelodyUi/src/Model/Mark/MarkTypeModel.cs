/*
 * Describes one kind of mark for display: the mark type, its abbreviation, a visibility flag and a
 * color brush. Each setter raises PropertyChanged for its own property only.
 */
using System.Windows.Media;
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Model.Mark
{
    /// <summary>
    /// 标记类型模型
    /// </summary>
    public class MarkTypeModel : ObservableObject
    {
        /// <summary>
        /// 标记类型
        /// </summary>
        public MarkType MarkType
        {
            // MarkType can be set to any value of the enum; nothing here checks for duplicates
            // across instances.
            get => _markType;
            set
            {
                _markType = value;
                RaisePropertyChanged(nameof(MarkType));
            }
        }
        /// <summary>
        /// 步骤缩写
        /// </summary>
        public string Abbreviate
        {
            get => _abbreviate;
            set
            {
                _abbreviate = value;
                RaisePropertyChanged(nameof(Abbreviate));
            }
        }

        /// <summary>
        /// IsVisible is only stored and raised; this class does not act on it.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                RaisePropertyChanged(nameof(IsVisible));
            }
        }
        /// <summary>
        /// 颜色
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
        /// Types start visible, while Color and Abbreviate start null until assigned.
        /// </summary>
        private bool _isVisible = true;
        private MarkType _markType;
        private string _abbreviate;
        private Brush _color;
    }
}
