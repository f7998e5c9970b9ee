namespace QMelody.Ui.Model.File
{
    /// <summary>
    /// 對應磁碟上一個檔案的模型
    /// </summary>
    public interface IFileModel
    {
        /// <summary>
        /// 檔案路徑
        /// </summary>
        string FilePath { get; set; }
    }
}
