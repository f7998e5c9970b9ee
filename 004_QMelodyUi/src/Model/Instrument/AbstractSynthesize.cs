/*
 * Base for tree nodes that carry a pitch range and a synthesis mode: base, minimum and maximum
 * pitch as ints, a mode value, and an untyped parent link. The pitch properties are virtual so
 * derived nodes can compute or redirect them. Here, a pitch setter skips both the store and the
 * notification when the new value equals the current one, while Mode always stores and notifies.
 */
using QMelody.Ui.Enum;
using QMelody.Ui.Model.TreeNode;

namespace QMelody.Ui.Model.Instrument
{
    public abstract class AbstractSynthesize : AbstractTreeNode
    {
        /// <summary>
        /// 基音
        /// </summary>
        public virtual int BasePitch
        {
            get => _basePitch;
            set
            {
                if (value == _basePitch) return;
                _basePitch = value;
                RaisePropertyChanged(nameof(BasePitch));
            }
        }

        public virtual int MinPitch
        {
            get => _minPitch;
            set
            {
                if (value == _minPitch) return;
                _minPitch = value;
                RaisePropertyChanged(nameof(MinPitch));
            }
        }

        public virtual int MaxPitch
        {
            get => _maxPitch;
            set
            {
                if (value == _maxPitch) return;
                _maxPitch = value;
                RaisePropertyChanged(nameof(MaxPitch));
            }
        }

        public virtual SynthesizedMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                RaisePropertyChanged(nameof(Mode));
            }
        }

        /// <summary>
        /// 父级
        /// </summary>
        public object Parent { get; set; }
        
        /// <summary>
        /// The pitches start at 0 and Mode starts at the enum's zero value. Parent is a plain
        /// auto-property and raises no notification.
        /// </summary>
        private int _basePitch;
        private int _maxPitch;
        private int _minPitch;
        private SynthesizedMode _mode;
    }
}
