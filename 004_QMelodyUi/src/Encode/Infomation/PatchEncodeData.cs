namespace QMelody.Ui.Encode.Infomation
{
    /// <summary>
    /// GM音色の情報
    /// </summary>
    class PatchEncodeData
    {
        /// <summary>
        /// 音色の名前
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Sample Rate
        /// </summary>
        public int SampleRate { get; set; }
        /// <summary>
        /// ROMサイズ
        /// </summary>
        public int RomSize { get; set; }
    }
}
