namespace QMelody.Ui.Model.TreeNode;

/// <summary>
/// 專案樹的節點
/// </summary>
public interface ITreeNode
{
}
