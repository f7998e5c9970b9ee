namespace QMelody.Ui.File
{
    /// <summary>
    /// 檔案的內容
    /// </summary>
    public interface IFileInfo
    {
        /// <summary>
        /// 檔案路徑
        /// </summary>
        string FilePath { get; set; }
    }
}
