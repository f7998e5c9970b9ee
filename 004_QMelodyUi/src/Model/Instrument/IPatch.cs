namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 音色 (音色、子音色、聲音檔)
    /// </summary>
    public interface IPatch
    {
        /// <summary>
        /// 名稱
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 更改名稱
        /// </summary>
        void SetName(string name);
    }
}
