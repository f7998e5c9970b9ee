using System.Collections.Generic;
using QMelody.Ui.Encode.Result.Midi;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Encode.Result
{
    /// <summary>
    /// エンコードの結果を表します。
    /// </summary>
    public class MelodyEncodeResult : IEncodeResult
    {
        /// <summary>
        /// 結果のタイプを表します。
        /// </summary>
        public ResultType ResultType { get; set; }
        /// <summary>
        /// Midiエンコードの結果一覧
        /// </summary>
        public List<AbstractMidiResult> MidiResultList { get; set; } = new List<AbstractMidiResult>();
        /// <summary>
        /// 通知リスト
        /// </summary>
        public List<MessageResult> MessageResultList { get; set; } = new List<MessageResult>();
    }

    /// <summary>
    /// メッセージコードの結果を表します。
    /// </summary>
    public class MessageResult : IEncodeResult
    {
        /// <summary>
        /// 結果のタイプを表します。
        /// </summary>
        public ResultType ResultType { get; set; }
        /// <summary>
        /// ファイル名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// メッセージ
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// トラック番号
        /// </summary>
        public int Track { get; set; }
        /// <summary>
        /// 小節数
        /// </summary>
        public int Meas { get; set; }
        /// <summary>
        /// 拍数
        /// </summary>
        public int Beat { get; set; }
        /// <summary>
        /// 拍内clock
        /// </summary>
        public int Tick { get; set; }
    }
}
