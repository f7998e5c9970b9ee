/*
 * Holds one key of a pitch keyboard: a pitch index, a name derived from that index on each read,
 * and flags for whether the key can be edited and whether it is shown. The Index setter also
 * raises PitchName, so bound labels follow index changes.
 */
using GalaSoft.MvvmLight;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 按键模型
    /// </summary>
    public class PitchModel : ObservableObject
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
                RaisePropertyChanged(nameof(PitchName));
            }
        }

        /// <summary>
        /// 音高名称
        /// </summary>
        public string PitchName => MidiUtils.GetMusicAlphabet(Index);

        /// <summary>
        /// 是否可编辑
        /// </summary>
        public bool IsEnable
        {
            get => _isEnable;
            set
            {
                _isEnable = value;
                RaisePropertyChanged(nameof(IsEnable));
            }
        }

        /// <summary>
        /// 是否显示音高按键
        /// </summary>
        public bool IsVisibility
        {
            get => _isVisibility;
            set
            {
                _isVisibility = value;
                RaisePropertyChanged(nameof(IsVisibility));
            }
        }

        private int _index;

        /// <summary>
        /// Keys start enabled and visible, so a new key is shown and editable until a caller clears
        /// these flags.
        /// </summary>
        private bool _isEnable = true;

        private bool _isVisibility = true;
    }
}
