/*
 * Tree node describing one patch within a track: patch id, channel, patch type, a changed patch
 * id, and the lowest and highest note as both event info and display names. The bindable
 * properties raise PropertyChanged by name on every set; the two note event infos do not.
 */
using Nyquest.Audio.Midi;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.TreeNode;

namespace QMelody.Ui.Model.Track;

public class TrackPatchModel : AbstractTreeNode
{
    private int _patchId;
    private string _maxNoteName;
    private string _minNoteName;

    /// <summary>
    /// MinNoteData and MaxNoteData raise no change notification, and MinNoteName and MaxNoteName
    /// are not derived from them, so each pair must be set separately.
    /// </summary>
    public NoteOnEventInfo MinNoteData { get; set; }

    public NoteOnEventInfo MaxNoteData { get; set; }

    public int PatchId
    {
        get => _patchId;
        set
        {
            _patchId = value;
            RaisePropertyChanged("PatchId");
        }
    }

    public string MaxNoteName
    {
        get => _maxNoteName;
        set
        {
            _maxNoteName = value;
            RaisePropertyChanged("MaxNoteName");
        }
    }

    public string MinNoteName
    {
        get => _minNoteName;
        set
        {
            _minNoteName = value;
            RaisePropertyChanged("MinNoteName");
        }
    }

    private int _channel;

    public int Channel
    {
        get => _channel;
        set
        {
            _channel = value;
            RaisePropertyChanged("Channel");
        }
    }

    private PatchType _type;

    public PatchType Type
    {
        get => _type;
        set
        {
            _type = value;
            RaisePropertyChanged("Type");
        }
    }

    private int _changedPatchId;

    public int ChangedPatchId
    {
        get => _changedPatchId;
        set
        {
            _changedPatchId = value;
            RaisePropertyChanged("ChangedPatchId");
        }
    }
}
