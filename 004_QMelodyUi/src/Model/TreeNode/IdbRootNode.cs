/*
 * Expanded tree root for an IdbModel, labelled with the model's display name at construction.
 */
using QMelody.Ui.Model.Instrument;

namespace QMelody.Ui.Model.TreeNode;

internal sealed class IdbRootNode : AbstractTreeNode
{
    private IdbModel DataSource { get; set; }

    public IdbRootNode(IdbModel model)
    {
        DataSource = model;
        DisplayName = model.DisplayName;
        IsExpanded = true;
    }
}
