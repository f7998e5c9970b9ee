/*
 * Holds one envelope node for display: a source point and a sample point as WPF Point values, plus
 * Left and Top offsets as doubles. Each setter stores the value and raises PropertyChanged for
 * that property. The two points and the two offsets are independent fields, so changing one never
 * recomputes the others.
 */
using System.Windows;
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 包络线节点模型
    /// </summary>
    public class EnvelopeNodeModel : ObservableObject
    {
        /// <summary>
        /// 乐器原始信息
        /// </summary>
        public Point SourcePoint
        {
            get => _sourcePoint;
            set
            {
                // Point is a struct, so the node holds its own copy. Changing a Point read from
                // here does not alter SourcePoint until the changed value is assigned back.
                _sourcePoint = value;
                RaisePropertyChanged(nameof(SourcePoint));
            }
        }

        /// <summary>
        /// 采样乐器信息
        /// </summary>
        public Point SamplePoint
        {
            get => _samplePoint;
            set
            {
                _samplePoint = value;
                RaisePropertyChanged(nameof(SamplePoint));
            }
        }

        /// <summary>
        /// 距离 X 轴距离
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
        /// 距离 Y 轴距离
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

        private Point _sourcePoint;

        private Point _samplePoint;

        private double _left;

        private double _top;
    }
}
