
/*
 * Tree root labelled "Percussions" that starts collapsed, with no children added here.
 */
namespace QMelody.Ui.Model.TreeNode;

public sealed class PercussionRootNode : AbstractTreeNode
{
    public PercussionRootNode()
    {
        DisplayName = "Percussions";
        IsExpanded = false;
    }
}
