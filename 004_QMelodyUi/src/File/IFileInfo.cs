namespace QMelody.Ui.File
{
    /// <summary>
    /// 檔案的內容
    /// </summary>
    public interface IFileInfo
    {
    }
}
