
/*
 * Expanded tree root whose label is the project name passed in.
 */
namespace QMelody.Ui.Model.TreeNode;

public sealed class ProjectRootNode : AbstractTreeNode
{
    public ProjectRootNode(string projectName)
    {
        DisplayName = projectName;
        IsExpanded = true;
    }
}
