/*
 * Tree node for one track, carrying an index and a used flag, whose child nodes are its patches;
 * PatchCollection is exposed directly as the node's Children list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QMelody.Ui.Model.TreeNode;

namespace QMelody.Ui.Model.Track;

public class TrackModel : AbstractTreeNode
{
    private int _index;

    public int Index
    {
        get => _index;
        set
        {
            _index = value;
            RaisePropertyChanged("Index");
        }
    }

    private ObservableCollection<TrackPatchModel> _patchCollection = new();

    public ObservableCollection<TrackPatchModel> PatchCollection
    {
        get => _patchCollection;
        set
        {
            _patchCollection = value;
            RaisePropertyChanged("PatchCollection");
            // Children returns PatchCollection, so replacing the collection also notifies Children
            // and tree bindings pick up the new list.
            RaisePropertyChanged("Children");
        }
    }

    /// <summary>
    /// Returns the same collection object, not a copy.
    /// </summary>
    public override IList Children => PatchCollection;

    private bool _isUsedTrack;

    /// <summary>
    /// Trackの採用を選択する。
    /// Flseでは出力しない選択はPatchに対して行う。Patchの順序が逆になるため。
    /// </summary>
    public bool IsUsedTrack
    {
        get => _isUsedTrack;
        set
        {
            _isUsedTrack = value;
            RaisePropertyChanged("IsUsedTrack");
        }
    }
}
