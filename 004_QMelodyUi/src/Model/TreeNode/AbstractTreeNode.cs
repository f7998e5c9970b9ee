using System.Collections;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.TreeNode;

/// <summary>
/// 專案樹節點的基底類別
/// </summary>
public abstract class AbstractTreeNode : ObservableObject, ITreeNode
{
    private string _displayName;

    /// <summary>
    /// 顯示名稱
    /// </summary>
    public virtual string DisplayName
    {
        get => _displayName;
        set
        {
            _displayName = value;
            RaisePropertyChanged(nameof(DisplayName));
        }
    }

    /// <summary>
    /// 完整路徑名稱 (提示文字)
    /// </summary>
    public virtual string FullPathName => null;

    private IList _children = new ObservableCollection<AbstractTreeNode>();

    /// <summary>
    /// 子節點
    /// </summary>
    public virtual IList Children
    {
        get => _children;
        set
        {
            _children = value;
            RaisePropertyChanged(nameof(Children));
        }
    }

    private bool _isExpanded;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            RaisePropertyChanged(nameof(IsExpanded));
        }
    }

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            RaisePropertyChanged(nameof(IsSelected));
        }
    }

    private bool _isVisible = true;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            _isVisible = value;
            RaisePropertyChanged(nameof(IsVisible));
        }
    }
}
