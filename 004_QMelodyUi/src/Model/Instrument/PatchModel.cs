/*
 * Models one instrument patch node with a numeric id, a name, a patch type and a list of
 * sub-patches that serves as its tree children. Its label combines the id and the name. Setting
 * SubPatchList also raises Children so the tree refreshes.
 */
using System.Collections;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.TreeNode;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Model.Instrument
{
    /// <summary>
    /// 乐器补丁模型
    /// </summary>
    public class PatchModel : AbstractTreeNode, IPatch
    {
        /// <summary>
        /// 编号
        /// </summary>
        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                RaisePropertyChanged(nameof(Id));
            }
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>
        /// 音晕类型
        /// </summary>
        public PatchType Type
        {
            get => _mode;
            set
            {
                _mode = value;
                RaisePropertyChanged(nameof(Type));
            }
        }

        /// <summary>
        /// The 000 format pads the id to at least three digits. For example, Id 5 with Name Piano
        /// gives 005_Piano, Id 1234 gives 1234_Piano, and a null Name with Id 5 gives 005_.
        /// </summary>
        public override string DisplayName => $"{Id:000}_{Name}";

        public void SetName(string name)
        {
            Name = name;
        }

        /// <summary>
        /// 子补丁集合
        /// </summary>
        public IList SubPatchList
        {
            get => _subPatchList;
            set
            {
                _subPatchList = value;
                RaisePropertyChanged(nameof(SubPatchList));
                RaisePropertyChanged(nameof(Children));
            }
        }

        /// <summary>
        /// Children returns the same list instance as SubPatchList, so an edit made through either
        /// one changes the same list.
        /// </summary>
        public override IList Children => SubPatchList;

        private int _id;
        private string _name;
        private PatchType _mode;
        private IList _subPatchList;
    }
}
