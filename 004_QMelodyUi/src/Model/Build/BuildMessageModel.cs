/*
 * Describes one line of build output for binding: its message type, the file it refers to, a MIDI
 * track index, a measure, beat and tick position, and free text. Each setter stores the value and
 * raises PropertyChanged for that property alone, with no equality check, so assigning the same
 * value still notifies. Nothing here links the position fields, so callers fill them together.
 */
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Model.Build
{
    /// <summary>
    /// 编译输出模型
    /// </summary>
    public class BuildMessageModel : ObservableObject
    {
        /// <summary>
        /// 信息类型枚举
        /// </summary>
        public BuildMessageType Type
        {
            get => _type;
            set
            {
                _type = value;
                RaisePropertyChanged(nameof(Type));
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
            }
        }

        /// <summary>
        /// MIDI 音轨索引
        /// </summary>
        public int MidiTrack
        {
            // MidiTrack, Meas, Beat and Tick accept any int, including zero and negatives; no
            // range is enforced here.
            get => _midiTrack;
            set
            {
                _midiTrack = value;
                RaisePropertyChanged(nameof(MidiTrack));
            }
        }

        /// <summary>
        /// 小节
        /// </summary>
        public int Meas
        {
            get => _meas;
            set
            {
                _meas = value;
                RaisePropertyChanged(nameof(Meas));
            }
        }

        /// <summary>
        /// 拍
        /// </summary>
        public int Beat
        {
            get => _beat;
            set
            {
                _beat = value;
                RaisePropertyChanged(nameof(Beat));
            }
        }

        /// <summary>
        /// 刻度
        /// </summary>
        public int Tick
        {
            get => _tick;
            set
            {
                _tick = value;
                RaisePropertyChanged(nameof(Tick));
            }
        }

        /// <summary>
        /// 自定义消息
        /// </summary>
        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                RaisePropertyChanged(nameof(Message));
            }
        }

        /// <summary>
        /// A new message starts as Information until a caller sets another type. The numeric
        /// position fields start at 0 and the strings start at null.
        /// </summary>
        private BuildMessageType _type = BuildMessageType.Information;
        private string _fileName;
        private int _midiTrack;
        private int _meas;
        private int _beat;
        private int _tick;
        private string _message;
    }
}
