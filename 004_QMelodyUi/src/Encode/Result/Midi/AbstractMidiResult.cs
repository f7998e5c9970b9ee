using QMelody.Ui.Data.Midi;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Encode.Result.Midi
{
    /// <summary>
    /// Midiファイルのエンコード結果を格納する抽象クラスです。
    /// </summary>
    public abstract class AbstractMidiResult : IEncodeResult
    {
        /// <summary>
        /// Midiデータ
        /// </summary>
        public MidiData MidiData { get; set; }
        /// <summary>
        /// 結果のタイプを表します。
        /// </summary>
        public ResultType ResultType { get; set; }
        /// <summary>
        /// u16次元のROMサイズ
        /// </summary>
        /// <remarks>u8に変換するには2倍する必要がある。</remarks>
        public int RomSize { get; set; }
    }
}
