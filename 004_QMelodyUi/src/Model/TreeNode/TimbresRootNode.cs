
/*
 * Tree root labelled "Instruments" that starts collapsed, with no children added here.
 */
namespace QMelody.Ui.Model.TreeNode;

public sealed class TimbresRootNode : AbstractTreeNode
{
    public TimbresRootNode()
    {
        DisplayName = "Instruments";
        IsExpanded = false;
    }
}
