/*
 * View-side wrapper around a TrackModel for one track row: it holds note data, a note brush, an
 * index, visibility flags and mark types, and forwards the used flag to the wrapped TrackModel.
 * Setting IsTrackUsed writes TrackModel.IsUsedTrack and recolors the notes, using the color for
 * Index when true and gray when false. TrackModel must be assigned before IsTrackUsed is read or
 * written, because both accessors go through it.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Model.Track;

public class TrackItemModel : ObservableObject
{
    /// <summary>
    /// 選択時のみ描画する。
    /// </summary>
    public IList? NoteData { get; set; }

    private Brush _noteColor;

    public Brush NoteColor
    {
        get => _noteColor;
        set
        {
            _noteColor = value;
            RaisePropertyChanged("NoteColor");
        }
    }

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

    private bool _isNoteVisible = true;

    public bool IsNoteVisible
    {
        get => _isNoteVisible;
        set
        {
            _isNoteVisible = value;
            RaisePropertyChanged("IsNoteVisible");
        }
    }

    private ObservableCollection<MarkTypeModel> _markTypeCollection = new();

    public ObservableCollection<MarkTypeModel> MarkTypeCollection
    {
        get => _markTypeCollection;
        set
        {
            _markTypeCollection = value;
            RaisePropertyChanged("MarkTypeCollection");
        }
    }

    /// <summary>
    /// Index must be set before this, since the color is picked from Index at the moment of
    /// assignment and a later Index change does not recolor the notes.
    /// </summary>
    public bool IsTrackUsed
    {
        get => TrackModel.IsUsedTrack;
        set
        {
            TrackModel.IsUsedTrack = value;
            NoteColor = value ? CustomColorUtils.GetTrackColor(Index) : Brushes.Gray;
            RaisePropertyChanged("IsTrackUsed");
        }
    }

    private bool _isTrackUsedVisible;

    public bool IsTrackUsedVisible
    {
        get => _isTrackUsedVisible;
        set
        {
            _isTrackUsedVisible = value;
            RaisePropertyChanged("IsTrackUsedVisible");
        }
    }

    private TrackModel _trackModel;

    public TrackModel TrackModel
    {
        get => _trackModel;
        set
        {
            _trackModel = value;
            RaisePropertyChanged("TrackModel");
        }
    }
}
