/*
 * Forms the top of the build summary tree: one MIDI file name, its ROM size, and a list of
 * instrument results, each of which holds its own patch results. Each setter raises
 * PropertyChanged for its own property, and the instrument list starts empty.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Build.Information
{
    /// <summary>
    /// 编译结果描述模型
    /// </summary>
    public class MidiBuildModel : ObservableObject
    {
        public MidiBuildModel() 
        {
        }

        /// <summary>
        /// MIDI 文件路径
        /// </summary>
        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                RaisePropertyChanged(nameof(FileName));
            }
        }

        /// <summary>
        /// 乐器集合
        /// </summary>
        public ObservableCollection<GmBuildModel> GmDatas
        {
            get => _gmDatas;
            set
            {
                _gmDatas = value;
                RaisePropertyChanged(nameof(GmDatas));
            }
        }

        /// <summary>
        /// ROM 容量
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

        /// <summary>
        /// The list is created here rather than in the empty constructor, so every instance starts
        /// with a usable empty list.
        /// </summary>
        private ObservableCollection<GmBuildModel> _gmDatas = new ObservableCollection<GmBuildModel>();

        private string _fileName;
        private int _romSize;
    }
}
