/*
 * Carries a rename request: the original file path, the name that editing starts from, and the
 * edited name. Setting OriginalChangeFileName also resets ChangeFileName to the same value.
 * Editing ChangeFileName leaves the original untouched, so the two can be compared.
 */
using System.IO;
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.File
{
    /// <summary>
    /// 修改文件名模型
    /// </summary>
    public class ChangeFileNameModel : ObservableObject
    {
        /// <summary>
        /// 原始值文件路径
        /// </summary>
        public string OriginalFilePath
        {
            // OriginalFileName is derived from this path without folders or extension; for
            // example, a path ending in song.mid gives song, and a null path gives null.
            get => _originalFilePath;
            set
            {
                _originalFilePath = value;
                RaisePropertyChanged(nameof(OriginalFilePath));
            }
        }

        /// <summary>
        /// 原始值文件名
        /// </summary>
        public string OriginalFileName => Path.GetFileNameWithoutExtension(OriginalFilePath);

        public string OriginalChangeFileName
        {
            get => _originalChangeFileName;
            set
            {
                _originalChangeFileName = value;
                // The edited name is copied before the OriginalChangeFileName notification, so
                // listeners already see the reset edited name when that notification arrives.
                ChangeFileName = value;
                RaisePropertyChanged(nameof(OriginalChangeFileName));
            }
        }

        /// <summary>
        /// 修改后名称
        /// </summary>
        public string ChangeFileName
        {
            get => _changeFileName;
            set
            {
                _changeFileName = value;
                RaisePropertyChanged(nameof(ChangeFileName));
            }
        }

        private string _originalFilePath;
        private string _originalChangeFileName;
        private string _changeFileName;
    }
}
