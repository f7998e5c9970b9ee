using System.Collections.Generic;
using QMelody.Ui.Data.Convert;
using QMelody.Ui.Data.Midi;

namespace QMelody.Ui.Encode.Option
{
    /// <summary>
    /// Ny2Aのエンコードオプション
    /// </summary>
    class Ny2AbEncodeOption : IEncodeOption
    {
        /// <summary>
        /// 変換設定
        /// </summary>
        public IConvertData ConvertData { get; set; }
        /// <summary>
        /// Midiデータリスト
        /// </summary>
        public List<MidiData> MidiDataList { get; set; }
    }
}
