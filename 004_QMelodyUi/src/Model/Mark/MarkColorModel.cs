/*
 * Pairs a solid mark color brush with a selection flag, raising PropertyChanged on each change.
 */
using System.Windows.Media;
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Mark
{
    /// <summary>
    /// 标记颜色模型
    /// </summary>
    public class MarkColorModel : ObservableObject
    {
        /// <summary>
        /// 标记颜色
        /// </summary>
        public SolidColorBrush MarkColor
        {
            get => _markColor;
            set
            {
                _markColor = value;
                RaisePropertyChanged(nameof(MarkColor));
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
        /// Defaults to the shared Brushes.Red instance, which WPF freezes, so change the color by
        /// assigning a new brush rather than editing this one.
        /// </summary>
        private SolidColorBrush _markColor = Brushes.Red;

        private bool _isSelected;
    }
}
