using System.Collections.Generic;
using QMelody.Ui.Encode.Infomation;

namespace QMelody.Ui.Encode.Result.Midi
{
    /// <summary>
    /// Ny5Bc変換ファイルの結果クラス
    /// </summary>
    class Ny5BcMidiResult : AbstractMidiResult
    {
        /// <summary>
        /// GM音源情報の一覧
        /// </summary>
        public List<GmEncodeData> GmDataList { get; set; } = new List<GmEncodeData>();
    }
}
