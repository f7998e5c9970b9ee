
/*
 * Tree root labelled "MIDI" that starts expanded, with no children added here.
 */
namespace QMelody.Ui.Model.TreeNode;

public sealed class MidiRootNode : AbstractTreeNode
{
    public MidiRootNode()
    {
        DisplayName = "MIDI";
        IsExpanded = true;
    }
}
