
/*
 * Tree root labelled "Instrument DataBase", shown expanded when created.
 */
namespace QMelody.Ui.Model.TreeNode;

public sealed class IdbDirRootNode : AbstractTreeNode
{
    public IdbDirRootNode()
    {
        DisplayName = "Instrument DataBase";
        IsExpanded = true;
    }
}
