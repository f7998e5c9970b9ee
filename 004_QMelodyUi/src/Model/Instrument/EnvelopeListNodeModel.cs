/*
 * Holds one envelope point as an integer X time, an integer Y value and a lock flag. Each setter
 * stores the value and raises PropertyChanged for that property only. IsLock is only stored here;
 * the XTime and YValue setters neither consult it nor check ranges.
 */
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 包络节点
    /// </summary>
    public class EnvelopeListNodeModel : ObservableObject
    {
        /// <summary>
        /// X轴位置
        /// </summary>
        public int XTime
        {
            get => _xTime;
            set
            {
                _xTime = value;
                RaisePropertyChanged(nameof(XTime));
            }
        }

        /// <summary>
        /// Y轴值
        /// </summary>
        public int YValue
        {
            get => _yValue;
            set
            {
                _yValue = value;
                RaisePropertyChanged(nameof(YValue));
            }
        }

        /// <summary>
        /// 节点是否锁定
        /// </summary>
        public bool IsLock
        {
            get => _isLock;
            set
            {
                _isLock = value;
                RaisePropertyChanged(nameof(IsLock));
            }
        }

        private int _xTime;

        private int _yValue;

        private bool _isLock;
    }
}
