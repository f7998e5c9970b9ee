/*
 * Models one instrument audio database file as the root of an instrument tree. It holds the file
 * path, a chip series, a flag for whether it is the current database, a flag for unsaved edits,
 * and two patch lists: one for timbres and one for percussion. The tree label is the file name
 * taken from the path, so the path setter also raises DisplayName.
 */
using System.Collections.ObjectModel;
using System.IO;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.File;
using QMelody.Ui.Model.TreeNode;

namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 乐器音频数据库模型
    /// </summary>
    public class IdbModel : AbstractTreeNode, IFileModel
    {
        /// <summary>
        /// IC 系列
        /// </summary>
        public IcSeries IcSeries { get; set; } = IcSeries.Ny5B5C;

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
                // Path.GetFileName keeps the extension and drops the folders; a null path gives a
                // null label.
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        public override string DisplayName => Path.GetFileName(FilePath);

        /// <summary>
        /// 是否当前
        /// </summary>
        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                _isCurrent = value;
                RaisePropertyChanged(nameof(IsCurrent));
            }
        }

        /// <summary>
        /// 音晕列表
        /// </summary>
        public ObservableCollection<PatchModel> Timbres
        {
            get => _timbers;
            set
            {
                _timbers = value;
                RaisePropertyChanged(nameof(Timbres));
            }
        }

        /// <summary>
        /// 打击乐列表
        /// </summary>
        public ObservableCollection<PatchModel> Percussion
        {
            get => _percussion;
            set
            {
                _percussion = value;
                RaisePropertyChanged(nameof(Percussion));
            }
        }

        /// <summary>
        /// IsDirty is only stored and raised here. Nothing in this class sets it when the patch
        /// lists change.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                _isDirty = value;
                RaisePropertyChanged(nameof(IsDirty));
            }
        }

        /// <summary>
        /// Both lists start empty. Items added to them are reported by the collections themselves,
        /// while replacing a whole list raises Timbres or Percussion.
        /// </summary>
        private ObservableCollection<PatchModel> _timbers = new ObservableCollection<PatchModel>();
        private ObservableCollection<PatchModel> _percussion = new ObservableCollection<PatchModel>();
        private string _filePath;
        private bool _isCurrent;
        private bool _isDirty;
    }
}
