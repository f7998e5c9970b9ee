/*
 * Holds one audio file for binding: a path, a file name derived from that path, and an
 * IAudioSource object. FileName has no backing field and is recomputed from FilePath on every
 * read, so the path setter raises FileName as well as FilePath.
 */
using System.IO;
using GalaSoft.MvvmLight;
using Nyquest.Audio.Core;
using QMelody.Ui.Model.File;

namespace QMelody.Ui.Model.Audio
{
    /// <summary>
    /// 音频模型
    /// </summary>
    public class AudioModel : ObservableObject, IFileModel
    {
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                RaisePropertyChanged(nameof(FilePath));
                // Without this second notification, a view bound to FileName would keep showing
                // the previous name after the path changes.
                RaisePropertyChanged(nameof(FileName));
            }
        }

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName => Path.GetFileName(FilePath);

        /// <summary>
        /// 声音源数据
        /// </summary>
        public IAudioSource Source
        {
            get => _source;
            set
            {
                _source = value;
                RaisePropertyChanged(nameof(Source));
            }
        }

        private string _filePath;
        private IAudioSource _source;
    }
}
