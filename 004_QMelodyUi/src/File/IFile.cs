using System;

namespace QMelody.Ui.File
{
    /// <summary>
    /// 檔案的讀寫
    /// </summary>
    public interface IFile
    {
        /// <summary>
        /// 讀取檔案，失敗時以 message 回報並傳回 null
        /// </summary>
        IFileInfo Read(Action<string> message, string path);
    }
}
