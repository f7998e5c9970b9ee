/*
 * Holds the build result for one patch (its name, sample rate and ROM size), listed under a
 * GmBuildModel's PatchDatas. Each setter stores the value and raises PropertyChanged for that
 * property only. There are no range checks, so zero or negative sizes pass through unchanged.
 */
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Build.Information
{
    /// <summary>
    /// 编译结果描述模型
    /// </summary>
    public class PatchBuildModel : ObservableObject
    {
        /// <summary>
        /// 补丁名称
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
        /// 采样率
        /// </summary>
        public int SampleRate
        {
            get => _sampleRate;
            set
            {
                _sampleRate = value;
                RaisePropertyChanged(nameof(SampleRate));
            }
        }

        /// <summary>
        /// 内存大小
        /// </summary>
        public int RomSize
        {
            get => _romSize;
            set
            {
                _romSize = value;
                RaisePropertyChanged(nameof(RomSize));
            }
        }

        private string _name;

        private int _sampleRate;

        private int _romSize;
    }
}
