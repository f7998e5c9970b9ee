using System.Collections.Generic;

namespace QMelody.Ui.Encode.Infomation
{
    /// <summary>
    /// GM音色情報結果
    /// </summary>
    class GmEncodeData
    {
        /// <summary>
        /// 名前
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 発音モジュール上のvoice number
        /// </summary>
        public int Number { get; set; }
        /// <summary>
        /// サブパッチ名
        /// </summary>
        public string SubPatch { get; set; }
        /// <summary>
        /// 基準音の発音Noteナンバー
        /// </summary>
        public int BasePitch { get; set; }
        /// <summary>
        /// Patch部分の再生範囲の下限(Noteナンバー)
        /// </summary>
        public int MinPitch { get; set; }
        /// <summary>
        /// 再生範囲の上限(Noteナンバー)
        /// </summary>
        public int MaxPitch { get; set; }
        /// <summary>
        /// Patch利用モード
        /// </summary>
        public string Mode { get; set; }
        /// <summary>
        /// GM音色情報を格納したリスト
        /// </summary>
        public List<PatchEncodeData> PatchList { get; set; } = new List<PatchEncodeData>();
    }
}
