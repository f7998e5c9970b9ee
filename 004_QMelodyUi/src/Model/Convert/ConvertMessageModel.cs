/*
 * Wraps a single conversion output message so a list of messages can be bound, raising
 * PropertyChanged whenever Message changes.
 */
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Convert
{
    /// <summary>
    /// 输出消息模型
    /// </summary>
    public class ConvertMessageModel : ObservableObject
    {
        /// <summary>
        /// 输出消息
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

        private string _message;
    }
}
