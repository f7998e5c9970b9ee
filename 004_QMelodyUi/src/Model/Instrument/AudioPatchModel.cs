/*
 * Models one audio sample patch in the instrument tree. It holds a file name that also serves as
 * its display name and patch name, timing fields, sample format, ROM size, envelope points and a
 * list of 16-bit samples. The pitch range and mode are inherited from AbstractSynthesize; a
 * SubPatchModel whose children are AudioPatchModel items reads these values to report its own
 * range and mode. Most setters raise PropertyChanged for their own property, but Factor, Channel,
 * Type and SampleData are plain auto-properties that notify nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.TreeNode;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 乐器子补丁模型
    /// </summary>
    public class AudioPatchModel : AbstractSynthesize, IPatch
    {
        /// <summary>
        /// Factor defaults to 12 and Channel to 1. Neither raises a change notification, so bound
        /// views do not refresh when they are reassigned.
        /// </summary>
        public int Factor { get; set; } = 12;

        public int Channel { get; set; } = 1;
        /// <summary>
        /// 包络数据
        /// </summary>
        public ObservableCollection<Point> EnvelopeCollection
        {
            get => _envelopeCollection;
            set
            {
                _envelopeCollection = value;
                RaisePropertyChanged(nameof(EnvelopeCollection));
            }
        }

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                RaisePropertyChanged(nameof(FileName));
                // DisplayName and Name both read FileName, so a rename must also raise DisplayName
                // for tree labels to refresh.
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        public override string DisplayName => FileName;

        /// <summary>
        /// 节奏
        /// </summary>
        public int Step
        {
            get => _step;
            set
            {
                _step = value;
                RaisePropertyChanged(nameof(Step));
            }
        }

        /// <summary>
        /// 速度
        /// </summary>
        public int Tempo
        {
            get => _tempo;
            set
            {
                _tempo = value;
                RaisePropertyChanged(nameof(Tempo));
            }
        }

        /// <summary>
        /// 时长
        /// </summary>
        public int Interval
        {
            get => _interval;
            set
            {
                _interval = value;
                RaisePropertyChanged(nameof(Interval));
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
        /// 位深度
        /// </summary>
        public int BitsPerSample
        {
            get => _bitsPerSample;
            set
            {
                _bitsPerSample = value;
                RaisePropertyChanged(nameof(BitsPerSample));
            }
        }

        /// <summary>
        /// ROM大小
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
        /// 类型
        /// </summary>
        public PatchType Type { get; set; }

        /// <summary>
        /// 采样数据
        /// </summary>
        public List<short> SampleData { get; set; }
        
        public string Name => FileName;

        /// <summary>
        /// SetName renames the patch by writing FileName, so Name, FileName and DisplayName always
        /// return the same text.
        /// </summary>
        public void SetName(string name)
        {
            FileName = name;
        }
        
        /// <summary>
        /// Starts as an empty point list, so envelope points can be added without first creating
        /// the collection.
        /// </summary>
        private ObservableCollection<Point> _envelopeCollection = new ObservableCollection<Point>();

        private string _fileName;
        private int _step;
        private int _tempo;
        private int _interval;
        private int _sampleRate;
        private int _bitsPerSample;
        private int _romSize;
    }
}
