using System.Collections.Generic;
using QMelody.Ui.Data.Convert;
using QMelody.Ui.Data.Midi;

namespace QMelody.Ui.Encode.Option
{
    /// <summary>
    /// Ny5のエンコードオプション
    /// </summary>
    internal class Ny5AEncodeOption : IEncodeOption
    {
        /// <summary>
        /// Midiデータリスト
        /// </summary>
        public List<MidiData> MidiDataList { get; set; }
        /// <summary>
        /// 音色データ保存先
        /// </summary>
        public string IdbPath { get; set; }
        /// <summary>
        /// 変換設定
        /// </summary>
        public IConvertData ConvertData { get; set; }
    }
}
