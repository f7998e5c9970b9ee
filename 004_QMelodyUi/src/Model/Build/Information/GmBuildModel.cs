/*
 * Holds the build summary for one instrument: its name and number, a sub-patch label and mode, a
 * pitch range, and a list of per-patch results. Unlike the instrument editing models, the pitches
 * and the mode are kept as strings, so they are shown as given and never checked as numbers. Each
 * setter replaces the value and raises PropertyChanged for that one property. A MidiBuildModel
 * collects these objects in its GmDatas list.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Build.Information
{
    /// <summary>
    /// 编译结果描述模型
    /// </summary>
    public class GmBuildModel : ObservableObject
    {
        /// <summary>
        /// 乐器名称
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// 乐器编号
        /// </summary>
        public int Number
        {
            get => _number;
            set
            {
                _number = value;
                RaisePropertyChanged(nameof(Number));
            }
        }

        /// <summary>
        /// 子补丁
        /// </summary>
        public string SubPatch
        {
            get => _subPatch;
            set
            {
                _subPatch = value;
                RaisePropertyChanged(nameof(SubPatch));
            }
        }

        /// <summary>
        /// 音频补丁数据
        /// </summary>
        public ObservableCollection<PatchBuildModel> PatchDatas
        {
            get => _patchDatas;
            set
            {
                // Replacing the whole collection raises PatchDatas. Adding or removing items
                // inside it is reported by the ObservableCollection itself, not by this property.
                _patchDatas = value;
                RaisePropertyChanged(nameof(PatchDatas));
            }
        }

        /// <summary>
        /// 基音
        /// </summary>
        public string BasePitch
        {
            // BasePitch, MinPitch and MaxPitch are free text. Nothing here checks that MinPitch is
            // below MaxPitch or that BasePitch lies between them.
            get => _basePitch;
            set
            {
                _basePitch = value;
                RaisePropertyChanged(nameof(BasePitch));
            }
        }

        /// <summary>
        /// 低音
        /// </summary>
        public string MinPitch
        {
            get => _minPitch;
            set
            {
                _minPitch = value;
                RaisePropertyChanged(nameof(MinPitch));
            }
        }

        /// <summary>
        /// 高音
        /// </summary>
        public string MaxPitch
        {
            get => _maxPitch;
            set
            {
                _maxPitch = value;
                RaisePropertyChanged(nameof(MaxPitch));
            }
        }

        /// <summary>
        /// 子补丁模式
        /// </summary>
        public string Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                RaisePropertyChanged(nameof(Mode));
            }
        }

        /// <summary>
        /// Starts as an empty collection, so callers can add patch results without a null check
        /// unless the property is later set to null.
        /// </summary>
        private ObservableCollection<PatchBuildModel> _patchDatas = new ObservableCollection<PatchBuildModel>();

        private string _name;

        private int _number;

        private string _subPatch;

        private string _basePitch;

        private string _minPitch;

        private string _maxPitch;

        private string _mode;
    }
}
