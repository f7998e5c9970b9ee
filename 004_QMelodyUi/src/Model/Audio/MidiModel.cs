/*
 * Tree node for a MIDI file in the project tree, wrapping the parsed NormalMidiFile together with
 * its track models, marks and output options. Setters raise PropertyChanged for bindings, also for
 * the computed names and counts that depend on them. IsDisplayTreeTrack decides whether the node's
 * Children show the track list or an empty collection, so toggling it hides or shows tracks in the
 * tree without changing TrackDataList.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using Nyquest.Audio.Midi;
using QMelody.Ui.Model.File;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Model.TreeNode;
using QMelody.Ui.Model.Track;

using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Audio;

public class MidiModel : AbstractTreeNode, IFileModel
{
    public MidiModel()
    {
    }

    /// <summary>
    /// TrackCount reads from this, so it must be set before that property is evaluated.
    /// </summary>
    public NormalMidiFile DataBase { get; set; }

    private string _filePath = string.Empty;

    public string FilePath
    {
        get => _filePath;
        set
        {
            _filePath = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(FilePath));
            // FullPathName and DisplayName are both computed from FilePath, so their changes are
            // announced with it.
            RaisePropertyChanged(nameof(FullPathName));
            RaisePropertyChanged(nameof(DisplayName));
        }
    }

    public override string FullPathName => FilePath;

    public override string DisplayName => Path.GetFileName(FilePath);

    private ObservableCollection<TrackModel> _trackDataList = new();

    public ObservableCollection<TrackModel> TrackDataList
    {
        get => _trackDataList;
        set
        {
            _trackDataList = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(TrackDataList));
            // TrackCount is raised here as well, though its value comes from DataBase rather than
            // from this list.
            RaisePropertyChanged(nameof(TrackCount));
        }
    }


    /// <summary>
    /// Number of entries in the note-on events grouped by track in DataBase.
    /// </summary>
    public int TrackCount => DataBase.NoteOnEventsByTrack.Count;

    private bool _isTempoMessage = true;

    public bool IsTempoMessage
    {
        get => _isTempoMessage;
        set
        {
            _isTempoMessage = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(IsTempoMessage));
        }
    }

    private int? _romSize;

    /// <summary>
    /// Nullable, so the size can be left without a value.
    /// </summary>
    public int? RomSize
    {
        get => _romSize;
        set
        {
            _romSize = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(RomSize));
        }
    }

    private ObservableCollection<MarkModel> _markCollection = new();

    public ObservableCollection<MarkModel> MarkCollection
    {
        get => _markCollection;
        set
        {
            _markCollection = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(MarkCollection));
        }
    }

    private bool _isChecked = true;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(IsChecked));
        }
    }

    private bool _isDisplayTreeTrack = true;

    public bool IsDisplayTreeTrack
    {
        get => _isDisplayTreeTrack;
        set
        {
            _isDisplayTreeTrack = value;

            // Children keeps whichever list is assigned here; replacing TrackDataList later does
            // not reach Children until this property is set again.
            IList list;
            if (value == false)
            {
                list = new ObservableCollection<AbstractTreeNode>();
            }
            else
            {
                list = TrackDataList;
            }

            // When shown, Children is the live TrackDataList itself, so tracks added to or removed
            // from that collection appear in the tree directly.
            Children = list;

            RaisePropertyChanged(nameof(IsDisplayTreeTrack));
        }
    }
}
