/*
 * Holds the label data for one numbered mark: its type, index, an abbreviation and a text tag.
 * Each setter stores the value and raises PropertyChanged for that property. Nothing builds Tag
 * from Type or Index, so callers set them together.
 */
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Model.Mark
{
    /// <summary>
    /// 标记编号模型
    /// </summary>
    public class MarkNumberModel : ObservableObject
    {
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
            get => _index;
            set
            {
                _index = value;
                RaisePropertyChanged(nameof(Index));
            }
        }

        /// <summary>
        /// 步骤缩写
        /// </summary>
        public string Abbreviate
        {
            // Abbreviate is kept as free text with no length or format check.
            get => _abbreviate;
            set
            {
                _abbreviate = value;
                RaisePropertyChanged(nameof(Abbreviate));
            }
        }

        /// <summary>
        /// 数字标签
        /// </summary>
        public string Tag
        {
            get => _tag;
            set
            {
                _tag = value;
                RaisePropertyChanged(nameof(Tag));
            }
        }


        /// <summary>
        /// Both strings start null, and Index starts at 0 until assigned.
        /// </summary>
        private MarkType _type;

        private int _index;

        private string _tag;

        private string _abbreviate;
    }
}
