/*
 * Adds two features to the MIDI marker editor view model: inserting markers in batches at ticks
 * taken from the loaded MIDI data, and an on-screen piano keyboard that plays notes through the
 * Windows multimedia MIDI output. Marker insertion picks candidate ticks by the selected mode,
 * writes each one through _projectService.InsertMarker, and mirrors it into the time-ordered
 * _midFile.MidiMarkers list. The whole batch is then recorded as a single undo entry. The piano
 * part builds key rectangles tagged with their pitch, computes per-octave key offsets and wires
 * mouse handlers that share _handle, _pressKeyPitchNumber and _pressKeyRectangle. Each press must
 * be paired with its release: the press opens the output device and sounds the note, and the
 * release sends note-off, closes the device and restores key and grid-line colors.
 */
using Nyquest.Audio.Midi;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Q_Midi.Utility;
using Nyquest.Tools;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Nyquest.Undo;
using Color = System.Windows.Media.Color;

namespace Q_Midi.ViewModel
{
    public partial class MidiMarkEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Inserts one marker, built from the current _marker text, _markerColor, _markerType and
        /// _track, at every tick the selected _insertMarkerType yields. Each of the five modes runs
        /// the same per-tick sequence: skip ticks where MarkRepeated reports a clash, adjust the
        /// tick with GetInvalidMarkAbsoluteTime, write the event, and add a sorted MidMarker to the
        /// view-model list.
        /// </summary>
        private void ExecuteInsertMarkerByMethod()
        {
            // Every mode reads MidiDataBase, so nothing is attempted until a file and its parsed
            // data exist.
            if (_midFile == null || _midFile.MidiDataBase == null)
                return;
            // Gathers a clone of each marker added in this call so the whole batch can be undone
            // as one step at the end.
            List<MidMarker> addedMarkers = new List<MidMarker>();
            // Any value not handled below falls to default, so addedMarkers stays empty and no
            // undo entry is pushed.
            switch (_insertMarkerType)
            {
                // Marks every note whose length equals the note value chosen in the list. Lengths
                // are multiples or fractions of DeltaTicksPerQuarterNote; with 480 ticks per
                // quarter, index 0 gives 1920, index 2 gives 480, index 3 gives 240 and index 5
                // gives 60.
                case InsertMarkerType.ByBeat:
                    long noteLength = 0L;
                    // The position of _noteTypeItem in _noteTypeItems selects the length. Index 0
                    // is four quarters and each later index halves the value, down to an eighth of
                    // a quarter at index 5.
                    int index = _noteTypeItems.IndexOf(_noteTypeItem);
                    if (index == 0)
                        noteLength = _midFile.MidiDataBase.DeltaTicksPerQuarterNote * 4;
                    else if (index == 1)
                        noteLength = _midFile.MidiDataBase.DeltaTicksPerQuarterNote * 2;
                    else if (index == 2)
                        noteLength = _midFile.MidiDataBase.DeltaTicksPerQuarterNote;
                    else if (index == 3)
                        noteLength = _midFile.MidiDataBase.DeltaTicksPerQuarterNote / 2;
                    else if (index == 4)
                        noteLength = _midFile.MidiDataBase.DeltaTicksPerQuarterNote / 4;
                    else if (index == 5)
                        noteLength = _midFile.MidiDataBase.DeltaTicksPerQuarterNote / 8;

                    // Any index outside 0 to 5, including -1 when the item is not in the list,
                    // leaves noteLength at zero. In that case this mode inserts nothing and
                    // GenerateMidiMarkers is not called.
                    if (noteLength != 0L)
                    {
                        foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                        {
                            // A track is included only when it has an entry in
                            // _trackVisibleDictionary and that entry is true. Tracks with no entry
                            // are skipped just like hidden ones. Every mode except ByTimeSignature
                            // applies this filter.
                            if (!this._trackVisibleDictionary.ContainsKey(pair.Key))
                                continue;
                            if (!this._trackVisibleDictionary[pair.Key])
                                continue;
                            foreach (NoteOnEventInfo info in pair.Value)
                            {
                                // The comparison is exact, so a note held even one tick longer or
                                // shorter than noteLength is not marked.
                                if (info.NoteLength == noteLength)
                                {
                                    // MarkRepeated is checked against the note's own time, before
                                    // GetInvalidMarkAbsoluteTime adjusts it. The adjusted time is
                                    // what gets stored.
                                    if (!MarkRepeated(_marker, info.AbsoluteTime))
                                    {
                                        // This adjusted tick is used everywhere after this point:
                                        // for the inserted event, for the location lookup and for
                                        // the view-model marker. That keeps the file and
                                        // MidiMarkers in agreement.
                                        long absoluteTime = GetInvalidMarkAbsoluteTime(info.AbsoluteTime);
                                        string eventText = CombineMarkerEventText(_marker, _markerColor, _markerType, _track);
                                        // Writes the marker event into the MIDI file first. The
                                        // MidMarker built below is only the editor's copy of that
                                        // event.
                                        _projectService.InsertMarker(_midFile, eventText, absoluteTime);
                                        if (_midFile != null)
                                        {
                                            // Splits the absolute tick into measure, beat and
                                            // tick, so the marker list can show musical positions
                                            // as well as raw ticks.
                                            MidiLocation loc = _midFile.MidiDataBase.TickToLocation(absoluteTime);
                                            MidMarker midMarker = new MidMarker();
                                            midMarker.Text = _marker;
                                            midMarker.AbsoluteTime = absoluteTime;
                                            midMarker.Measure = loc.Measure;
                                            midMarker.Beat = loc.Beat;
                                            midMarker.Tick = loc.Tick;
                                            midMarker.Color = _markerColor;
                                            midMarker.MarkerType = _markerType;
                                            midMarker.Track = _track;
                                            bool inserted = false;
                                            // Walks backward and inserts after the last marker
                                            // whose time is less than or equal to the new one.
                                            // This keeps MidiMarkers ascending, and a marker with
                                            // an equal time goes after the existing ones. Example:
                                            // with times [0, 480, 960] and a new time of 600, i=2
                                            // fails, i=1 matches, so the new marker is inserted at
                                            // index 2.
                                            for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
                                            {
                                                MidMarker item = _midFile.MidiMarkers[i];
                                                if (absoluteTime >= item.AbsoluteTime)
                                                {
                                                    inserted = true;
                                                    _midFile.MidiMarkers.Insert(i + 1, midMarker);
                                                    break;
                                                }
                                            }
                                            // Reached when the list is empty or every existing
                                            // marker is later than the new one, so the new marker
                                            // becomes the first entry.
                                            if (!inserted)
                                                _midFile.MidiMarkers.Insert(0, midMarker);
                                            // The clone, not the instance stored in MidiMarkers,
                                            // is what the undo record receives.
                                            MidMarker clone = midMarker.Clone();
                                            addedMarkers.Add(clone);
                                        }
                                    }
                                }
                            }
                        }
                        // Called once after all inserts in this mode rather than once per marker.
                        GenerateMidiMarkers();
                    }
                    break;
                // Marks every note-on in the visible tracks at its start time, with no velocity
                // check. Note-ons with velocity 0 are included, so the ends of such notes can be
                // marked too.
                case InsertMarkerType.ByNoteWithMute:
                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                    {
                        if (!this._trackVisibleDictionary.ContainsKey(pair.Key))
                            continue;
                        if (!this._trackVisibleDictionary[pair.Key])
                            continue;
                        foreach (NoteOnEventInfo info in pair.Value)
                        {
                            if (!MarkRepeated(_marker, info.AbsoluteTime))
                            {
                                long absoluteTime = GetInvalidMarkAbsoluteTime(info.AbsoluteTime);
                                string eventText = CombineMarkerEventText(_marker, _markerColor, _markerType, _track);
                                _projectService.InsertMarker(_midFile, eventText, absoluteTime);
                                if (_midFile != null)
                                {
                                    MidiLocation loc = _midFile.MidiDataBase.TickToLocation(absoluteTime);
                                    MidMarker midMarker = new MidMarker();
                                    midMarker.Text = _marker;
                                    midMarker.AbsoluteTime = absoluteTime;
                                    midMarker.Measure = loc.Measure;
                                    midMarker.Beat = loc.Beat;
                                    midMarker.Tick = loc.Tick;
                                    midMarker.Color = _markerColor;
                                    midMarker.MarkerType = _markerType;
                                    midMarker.Track = _track;
                                    bool inserted = false;
                                    for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
                                    {
                                        MidMarker item = _midFile.MidiMarkers[i];
                                        if (absoluteTime >= item.AbsoluteTime)
                                        {
                                            inserted = true;
                                            _midFile.MidiMarkers.Insert(i + 1, midMarker);
                                            break;
                                        }
                                    }
                                    if (!inserted)
                                        _midFile.MidiMarkers.Insert(0, midMarker);
                                    MidMarker clone = midMarker.Clone();
                                    addedMarkers.Add(clone);
                                }
                            }
                        }
                    }
                    GenerateMidiMarkers();
                    break;
                // Same as ByNoteWithMute, except note-ons with velocity 0 are skipped. In MIDI
                // those act as note-offs, so only notes that actually sound are marked.
                case InsertMarkerType.ByNoteWithoutMute:
                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                    {
                        if (!this._trackVisibleDictionary.ContainsKey(pair.Key))
                            continue;
                        if (!this._trackVisibleDictionary[pair.Key])
                            continue;
                        foreach (NoteOnEventInfo info in pair.Value)
                        {
                            if (info.Velocity > 0)
                            {
                                if (!MarkRepeated(_marker, info.AbsoluteTime))
                                {
                                    long absoluteTime = GetInvalidMarkAbsoluteTime(info.AbsoluteTime);
                                    string eventText = CombineMarkerEventText(_marker, _markerColor, _markerType, _track);
                                    _projectService.InsertMarker(_midFile, eventText, absoluteTime);
                                    if (_midFile != null)
                                    {
                                        MidiLocation loc = _midFile.MidiDataBase.TickToLocation(absoluteTime);
                                        MidMarker midMarker = new MidMarker();
                                        midMarker.Text = _marker;
                                        midMarker.AbsoluteTime = absoluteTime;
                                        midMarker.Measure = loc.Measure;
                                        midMarker.Beat = loc.Beat;
                                        midMarker.Tick = loc.Tick;
                                        midMarker.Color = _markerColor;
                                        midMarker.MarkerType = _markerType;
                                        midMarker.Track = _track;
                                        bool inserted = false;
                                        for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
                                        {
                                            MidMarker item = _midFile.MidiMarkers[i];
                                            if (absoluteTime >= item.AbsoluteTime)
                                            {
                                                inserted = true;
                                                _midFile.MidiMarkers.Insert(i + 1, midMarker);
                                                break;
                                            }
                                        }
                                        if (!inserted)
                                            _midFile.MidiMarkers.Insert(0, midMarker);
                                        MidMarker clone = midMarker.Clone();
                                        addedMarkers.Add(clone);
                                    }
                                }
                            }
                        }
                    }
                    GenerateMidiMarkers();
                    break;
                // Marks every note in the visible tracks whose note number equals the selected
                // pitch.
                case InsertMarkerType.ByPitch:
                    // The pitch list starts at note number 24, so the list index is offset by 24:
                    // index 0 gives 24 and index 36 gives 60. If _insertMarkerPitch is not in the
                    // list, IndexOf returns -1 and the pitch becomes 23.
                    int pitch = _pitchItems.IndexOf(_insertMarkerPitch) + 24;
                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                    {
                        if (!this._trackVisibleDictionary.ContainsKey(pair.Key))
                            continue;
                        if (!this._trackVisibleDictionary[pair.Key])
                            continue;
                        foreach (NoteOnEventInfo info in pair.Value)
                        {
                            if (info.NoteNumber == pitch)
                            {
                                if (!MarkRepeated(_marker, info.AbsoluteTime))
                                {
                                    long absoluteTime = GetInvalidMarkAbsoluteTime(info.AbsoluteTime);
                                    string eventText = CombineMarkerEventText(_marker, _markerColor, _markerType, _track);
                                    _projectService.InsertMarker(_midFile, eventText, absoluteTime);
                                    if (_midFile != null)
                                    {
                                        MidiLocation loc = _midFile.MidiDataBase.TickToLocation(absoluteTime);
                                        MidMarker midMarker = new MidMarker();
                                        midMarker.Text = _marker;
                                        midMarker.AbsoluteTime = absoluteTime;
                                        midMarker.Measure = loc.Measure;
                                        midMarker.Beat = loc.Beat;
                                        midMarker.Tick = loc.Tick;
                                        midMarker.Color = _markerColor;
                                        midMarker.MarkerType = _markerType;
                                        midMarker.Track = _track;
                                        bool inserted = false;
                                        for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
                                        {
                                            MidMarker item = _midFile.MidiMarkers[i];
                                            if (absoluteTime >= item.AbsoluteTime)
                                            {
                                                inserted = true;
                                                _midFile.MidiMarkers.Insert(i + 1, midMarker);
                                                break;
                                            }
                                        }
                                        if (!inserted)
                                            _midFile.MidiMarkers.Insert(0, midMarker);
                                        MidMarker clone = midMarker.Clone();
                                        addedMarkers.Add(clone);
                                    }
                                }
                            }
                        }
                    }
                    GenerateMidiMarkers();
                    break;
                // Marks the start of every measure, working out measure length from each time
                // signature. Track visibility is not checked here, because measure starts do not
                // belong to a track.
                case InsertMarkerType.ByTimeSignature:
                    int ticksPerMeasure = _midFile.MidiDataBase.DeltaTicksPerQuarterNote;
                    List<long> ticks = new List<long>();
                    long t = 0L;
                    // ef is the exclusive-style upper bound for the segment being walked. It
                    // starts at the end of the song and then moves down to each processed
                    // signature's offset.
                    long ef = _midFile.MidiDataBase.EndTick;
                    // Time signatures are processed from last to first. Each one covers ticks from
                    // its own Offset up to the Offset of the signature after it, or up to EndTick
                    // for the last one. If there are no time signatures, ticks stays empty and
                    // nothing is inserted.
                    for (int i = _midFile.MidiDataBase.TimeSignatures.Count - 1; i >= 0; i--)
                    {
                        TimeSignature timeSignature = _midFile.MidiDataBase.TimeSignatures[i];
                        // The denominator is stored as a power-of-two exponent, as in a MIDI
                        // time-signature meta event. So 2 means quarter notes and 3 means eighth
                        // notes.
                        int den = (int)Math.Pow(2, timeSignature.Denominator);
                        // Ticks per measure is quarter-note ticks × numerator × (4 / denominator).
                        // With 480 per quarter, 3/4 (exponent 2) gives 480×3×1 = 1440 and 6/8
                        // (exponent 3) gives 480×6×0.5 = 1440.
                        ticksPerMeasure = (int)(_midFile.MidiDataBase.DeltaTicksPerQuarterNote * timeSignature.Numerator * (4.0 / den));
                        t = timeSignature.Offset;
                        // The bound is inclusive. A measure start that falls exactly on a later
                        // signature's offset is listed both by that later signature's pass and by
                        // this one.
                        while (t <= ef)
                        {
                            ticks.Add(t);
                            t = t + ticksPerMeasure;
                        }
                        // The next, earlier signature stops where this one begins.
                        ef = timeSignature.Offset;
                    }
                    // The ticks list runs from later segments to earlier ones, not in time order.
                    // The backward sorted insert below still keeps MidiMarkers ascending.
                    foreach (long tick in ticks)
                    {
                        if (!MarkRepeated(_marker, tick))
                        {
                            long absoluteTime = GetInvalidMarkAbsoluteTime(tick);
                            string eventText = CombineMarkerEventText(_marker, _markerColor, _markerType, _track);
                            _projectService.InsertMarker(_midFile, eventText, absoluteTime);
                            if (_midFile != null)
                            {
                                MidiLocation loc = _midFile.MidiDataBase.TickToLocation(absoluteTime);
                                MidMarker midMarker = new MidMarker();
                                midMarker.Text = _marker;
                                midMarker.AbsoluteTime = absoluteTime;
                                midMarker.Measure = loc.Measure;
                                midMarker.Beat = loc.Beat;
                                midMarker.Tick = loc.Tick;
                                midMarker.Color = _markerColor;
                                midMarker.MarkerType = _markerType;
                                midMarker.Track = _track;
                                bool inserted = false;
                                for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
                                {
                                    MidMarker item = _midFile.MidiMarkers[i];
                                    if (absoluteTime >= item.AbsoluteTime)
                                    {
                                        inserted = true;
                                        _midFile.MidiMarkers.Insert(i + 1, midMarker);
                                        break;
                                    }
                                }
                                if (!inserted)
                                    _midFile.MidiMarkers.Insert(0, midMarker);
                                MidMarker clone = midMarker.Clone();
                                addedMarkers.Add(clone);
                            }
                        }
                    }
                    GenerateMidiMarkers();
                    break;
                default:
                    break;
            }
            // One undo entry is pushed only when at least one marker was added, so an undo
            // reverses the entire batch at once. The toolbar is then refreshed to reflect the new
            // undo state.
            if (addedMarkers.Count > 0)
            {
                UndoRedo.AddMidiMarkerUndo addMidiMarkerUndo = new UndoRedo.AddMidiMarkerUndo(this, addedMarkers);
                _undoManager.Push(addMidiMarkerUndo);
                RefreshToolBarStatus();
            }
        }
        /// <summary>
        /// Handles a left click on a color swatch inside the marker-color popup. It moves the
        /// Selected flag to the clicked MarkerColorItem, sets MarkerColor from it, and closes the
        /// popup.
        /// </summary>
        private void ExecuteMarkerColorItemMouseDown(MouseButtonEventArgs e)
        {
            // Only a left click that lands directly on a Rectangle counts. A click on padding or
            // another element inside the list is ignored.
            if (e.ChangedButton == MouseButton.Left && (e.OriginalSource is Rectangle))
            {
                // Clears the previous selection first, so at most one item is marked Selected.
                if (_applyMarkerColorItem != null)
                    _applyMarkerColorItem.Selected = false;
                Rectangle rect = e.OriginalSource as Rectangle;
                if (rect != null)
                {
                    // Each swatch's DataContext is the MarkerColorItem it represents. Its color
                    // becomes the color used for newly inserted markers.
                    _applyMarkerColorItem = rect.DataContext as MarkerColorItem;
                    _applyMarkerColorItem.Selected = true;
                    MarkerColor = _applyMarkerColorItem.MarkerColor.Color;
                }

                // e.Source is the ItemsControl the handler is attached to. When that control sits
                // directly in a Popup, the popup is closed once a color is picked.
                ItemsControl ic = e.Source as ItemsControl;
                if (ic.Parent != null)
                {
                    System.Windows.Controls.Primitives.Popup popup = ic.Parent as System.Windows.Controls.Primitives.Popup;
                    if (popup != null)
                    {
                        popup.IsOpen = false;
                    }
                }
            }
        }
        #region Pianokeys
        /// <summary>
        /// Returns the vertical offset of each of the 12 keys within one octave, keyed 0 to 11.
        /// Three kinds of heights are used: _whiteKeyHeight1, _whiteKeyHeight2 and _blackKeyHeight,
        /// each scaled by _pianoKeyZoomRatio and truncated to whole units.
        /// </summary>
        Dictionary<int, double> GetPianoKeyPosYDictionary()
        {
            Dictionary<int, double> pianoKeyPosYDictionary = new Dictionary<int, double>();
            // Truncating each height before use keeps offsets on whole units apart from the
            // half-black-key terms; for example 18.6 becomes 18. An odd black height still leaves
            // a .5 in those terms.
            double pianoKeyHeight1 = _whiteKeyHeight1 * _pianoKeyZoomRatio;
            pianoKeyHeight1 = (int)pianoKeyHeight1;
            double pianoKeyHeight2 = _whiteKeyHeight2 * _pianoKeyZoomRatio;
            pianoKeyHeight2 = (int)pianoKeyHeight2;
            double pianoKeyHeightBlack = _blackKeyHeight * _pianoKeyZoomRatio;
            pianoKeyHeightBlack = (int)pianoKeyHeightBlack;
            // White-key boundaries are stacked as h1, h1+h2, h1+2h2, 2h1+2h2, 3h1+2h2 and 3h1+3h2,
            // with most entries placed half a black key above or below a boundary. Example with
            // h1=20, h2=16, b=12: keys 1 and 2 get 14 and 26, keys 3 and 4 get 30 and 42, key 7
            // gets 72, and keys 10 and 11 get 102 and 114.
            pianoKeyPosYDictionary.Add(0, 0);
            pianoKeyPosYDictionary.Add(1, pianoKeyHeight1 - (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(2, pianoKeyHeight1 + (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(3, pianoKeyHeight1 + pianoKeyHeight2 - (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(4, pianoKeyHeight1 + pianoKeyHeight2 + (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(5, pianoKeyHeight1 + (pianoKeyHeight2 * 2) - (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(6, pianoKeyHeight1 + (pianoKeyHeight2 * 2) + (pianoKeyHeightBlack / 2));
            // Key 7 sits exactly on the 2h1+2h2 boundary, with no half-black-key shift, just as
            // key 0 sits at 0.
            pianoKeyPosYDictionary.Add(7, pianoKeyHeight1 * 2 + (pianoKeyHeight2 * 2));
            pianoKeyPosYDictionary.Add(8, pianoKeyHeight1 * 3 + (pianoKeyHeight2 * 2) - (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(9, pianoKeyHeight1 * 3 + (pianoKeyHeight2 * 2) + (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(10, pianoKeyHeight1 * 3 + (pianoKeyHeight2 * 3) - (pianoKeyHeightBlack / 2));
            pianoKeyPosYDictionary.Add(11, pianoKeyHeight1 * 3 + (pianoKeyHeight2 * 3) + (pianoKeyHeightBlack / 2));
            return pianoKeyPosYDictionary;
        }
        /// <summary>
        /// Decides whether a key starting at posY with height pianoHeight should be drawn, based on
        /// whether either end falls inside the note viewer.
        /// </summary>
        private bool pianoKeyIsVisible(double posY, double pianoHeight)
        {
            bool visible = false;
            // Before the viewer has a nonzero size, every key counts as visible, so nothing is
            // hidden based on an unmeasured area.
            if (_midiNoteViewerSize.Width == 0 || _midiNoteViewerSize.Height == 0) return true;
            // The visible band runs from 0 to 36 units past the viewer height. A key counts if its
            // top or its bottom lies in that band.
            if (0 <= posY && posY <= _midiNoteViewerSize.Height + 36)
                visible = true;
            // Because only the two ends are tested, a key whose top is above 0 and whose bottom is
            // past the band is reported as not visible.
            double endPosY = posY + pianoHeight;
            if (0 <= endPosY && endPosY <= (_midiNoteViewerSize.Height + 36))
                visible = true;
            return visible;
        }
        /// <summary>
        /// Opens MIDI output device 0 into _handle and sends a note-on at full velocity. Nothing is
        /// sent if midiOutOpen returns anything other than 0, which is success in the Windows
        /// multimedia API.
        /// </summary>
        private void PlayPianoNote(int pitchNumber)
        {
            int device = 0;
            if (midiOutOpen(ref this._handle, device, null, 0, 0) == 0)
            {
                byte command = 0x90; //鍵下
                byte note = Convert.ToByte(pitchNumber);
                byte velocity = 127;
                // A short MIDI message is packed as status in the low byte, note in the next byte
                // and velocity in the third. For pitch 60: 127<<16 + 60<<8 + 0x90 = 8323072 +
                // 15360 + 144 = 8338576.
                int dat = (int)(velocity << 16) + (int)(note << 8) + (int)command;
                midiOutShortMsg(_handle, dat);
            }
        }
        /// <summary>
        /// Counterpart to PlayPianoNote. It sends note-off (0x80) for the same pitch on _handle and
        /// closes the device, so each press-and-release opens and closes the output once.
        /// </summary>
        private void StopPianoNote(int pitchNumber)
        {
            byte command = 0x80;
            byte note = Convert.ToByte(pitchNumber);
            byte velocity = 127;
            int dat = (int)(velocity << 16) + (int)(note << 8) + (int)command;
            midiOutShortMsg(_handle, dat);
            // Closing here means the next PlayPianoNote has to reopen the device. That is why the
            // two calls must stay paired.
            midiOutClose(_handle);
        }
        /// <summary>
        /// Handles a press on a white key. It highlights the key, records it as the pressed key,
        /// plays its pitch, turns the matching note-grid lines red and captures the mouse.
        /// </summary>
        private void PianoWhiteKey_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this._midFile == null)
            {
                return;
            }
            if (sender is Rectangle)
            {
                Rectangle whiteKeyRTangle = sender as Rectangle;
                // Keys built by GenerateWhitePianoKey1 and GenerateWhitePianoKey2 carry their MIDI
                // pitch number in Tag. A key without a Tag is ignored.
                object tag = whiteKeyRTangle.Tag;
                if (tag == null)
                {
                    return;
                }
                int pitchNumber = Convert.ToInt32(tag);
                int minPitchNumber = PitchUtility.SupportedMinPitchNumber;
                int maxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
                // The playable range depends on the chip series. NX1 uses its own limits, NY5Plus
                // uses the tone limits only when the current demo setting's project type is Lite,
                // and everything else uses the general supported range. The same test appears in
                // every handler and in both key builders.
                if (this._icSeries == IcSeries.NX1)
                {
                    minPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
                }
                else if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    minPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }
                // Keys outside the range are drawn gray and do nothing when pressed.
                if (pitchNumber < minPitchNumber || pitchNumber > maxPitchNumber)
                {
                    return;
                }
                whiteKeyRTangle.Fill = Brushes.Aquamarine;
                // The pitch and rectangle are saved so the mouse-up handler can stop the right
                // note and reset the right key, even when mouse-up does not come from a Rectangle.
                this._pressKeyPitchNumber = pitchNumber;
                this._pressKeyRectangle = whiteKeyRTangle;
                PlayPianoNote(pitchNumber);
                // Finds the first grid line whose top maps to this pitch through
                // PosYToPitchNumber, colors it and the line after it red, then stops. If the match
                // is the last line, only that line is colored.
                foreach (Line line in _midiNoteViwerHGridLines)
                {
                    double hGridPosY = Canvas.GetTop(line);
                    int hGridPitchNumber = PosYToPitchNumber(hGridPosY);
                    if (hGridPitchNumber == pitchNumber)
                    {
                        line.Stroke = Brushes.Red;
                        int nextLineIndex = _midiNoteViwerHGridLines.IndexOf(line) + 1;
                        if (nextLineIndex >= _midiNoteViwerHGridLines.Count)
                        {
                            break;
                        }
                        _midiNoteViwerHGridLines[nextLineIndex].Stroke = Brushes.Red;
                        break;
                    }
                }
                // Capturing the mouse sends the matching mouse-up to this key even if the pointer
                // has moved off it, so the note gets stopped.
                whiteKeyRTangle.CaptureMouse();
            }
        }
        /// <summary>
        /// Handles a release on a white key. It restores the key fill, stops the note, resets the
        /// two grid lines that the press turned red and releases mouse capture.
        /// </summary>
        private void PianoWhiteKey_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this._midFile == null)
            {
                return;
            }
            if (sender is Rectangle)
            {
                Rectangle whiteKeyRTangle = sender as Rectangle;
                object tag = whiteKeyRTangle.Tag;
                if (tag == null)
                {
                    return;
                }
                int pitchNumber = Convert.ToInt32(tag);
                int minPitchNumber = PitchUtility.SupportedMinPitchNumber;
                int maxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
                if (_icSeries == IcSeries.NX1)
                {
                    minPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
                }
                else if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    minPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }
                if (pitchNumber < minPitchNumber || pitchNumber > maxPitchNumber)
                {
                    return;
                }
                // The range check above repeats the press handler's, so the release path runs only
                // for keys that could have been pressed.
                whiteKeyRTangle.Fill = Brushes.White;
                StopPianoNote(pitchNumber);
                foreach (Line line in _midiNoteViwerHGridLines)
                {
                    double hGridPosY = Canvas.GetTop(line);
                    int hGridPitchNumber = PosYToPitchNumber(hGridPosY);
                    if (hGridPitchNumber == pitchNumber)
                    {
                        // A grid line's original color is read from its Name: a prefix of "blue"
                        // before the first underscore restores Blue. Any other prefix, or a name
                        // with no underscore, restores Green.
                        int flatIndex = line.Name.IndexOf("_");
                        if (flatIndex != -1)
                        {
                            if (line.Name.Substring(0, flatIndex) == "blue")
                                line.Stroke = Brushes.Blue;
                            else
                                line.Stroke = Brushes.Green;
                        }
                        else
                        {
                            line.Stroke = Brushes.Green;
                        }
                        // Resets the line after the match as well, mirroring the two lines that
                        // were turned red on press.
                        int nextLineIndex = _midiNoteViwerHGridLines.IndexOf(line) + 1;
                        if (nextLineIndex >= _midiNoteViwerHGridLines.Count)
                        {
                            break;
                        }
                        Line nextline = _midiNoteViwerHGridLines[nextLineIndex];
                        int flatIndex2 = nextline.Name.IndexOf("_");
                        if (flatIndex2 != -1)
                        {
                            if (nextline.Name.Substring(0, flatIndex2) == "blue")
                                nextline.Stroke = Brushes.Blue;
                            else
                                nextline.Stroke = Brushes.Green;
                        }
                        else
                        {
                            nextline.Stroke = Brushes.Green;
                        }
                        break;
                    }
                }
                whiteKeyRTangle.ReleaseMouseCapture();
            }
            // When the event comes from something other than a Rectangle, the pitch saved at press
            // time is stopped instead.
            if (!(sender is Rectangle))
                StopPianoNote(this._pressKeyPitchNumber);
            // Whatever key was recorded at press time goes back to white and the record is
            // cleared, so a later release does not reset it again.
            if (this._pressKeyRectangle != null)
            {
                this._pressKeyRectangle.Fill = Brushes.White;
                this._pressKeyRectangle = null;
            }
        }

        /// <summary>
        /// Builds a white key with height _whiteKeyHeight1 scaled by the zoom ratio. It tags the
        /// key with pitchNumber and attaches the white-key press and release handlers.
        /// </summary>
        private Rectangle GenerateWhitePianoKey1(int pitchNumber)
        {
            Rectangle whiteKeyRectangle = new Rectangle();
            whiteKeyRectangle.Stroke = Brushes.Black;
            whiteKeyRectangle.StrokeThickness = 1;
            whiteKeyRectangle.Fill = Brushes.White;
            whiteKeyRectangle.Width = _whiteKeyWidth;
            // Truncated to a whole number, matching the heights used by GetPianoKeyPosYDictionary
            // so keys line up with the computed offsets.
            whiteKeyRectangle.Height = (int)(this._whiteKeyHeight1 * this._pianoKeyZoomRatio);
            whiteKeyRectangle.Tag = pitchNumber;
            whiteKeyRectangle.MouseLeftButtonDown += this.PianoWhiteKey_MouseLeftButtonDown;
            whiteKeyRectangle.MouseLeftButtonUp += this.PianoWhiteKey_MouseLeftButtonUp;
            whiteKeyRectangle.RadiusX = 2;
            whiteKeyRectangle.RadiusY = 2;
            int minPitchNumber = PitchUtility.SupportedMinPitchNumber;
            int maxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
            if (_icSeries == IcSeries.NX1)
            {
                minPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                maxPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
            {
                minPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                maxPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
            }
            // Out-of-range keys still get handlers but are filled gray. The handlers reject them
            // with the same range test.
            if (pitchNumber < minPitchNumber || pitchNumber > maxPitchNumber)
            {
                whiteKeyRectangle.Fill = Brushes.Gray;
            }
            return whiteKeyRectangle;
        }

        /// <summary>
        /// Same as GenerateWhitePianoKey1 except that the height comes from _whiteKeyHeight2, the
        /// second white-key height used in the octave layout.
        /// </summary>
        private Rectangle GenerateWhitePianoKey2(int pitchNumber)
        {
            Rectangle whiteKeyRectangle = new Rectangle();
            whiteKeyRectangle.Stroke = Brushes.Black;
            whiteKeyRectangle.StrokeThickness = 1;
            whiteKeyRectangle.Fill = Brushes.White;
            whiteKeyRectangle.Width = _whiteKeyWidth;
            whiteKeyRectangle.Height = (int)(_whiteKeyHeight2 * this._pianoKeyZoomRatio);
            whiteKeyRectangle.Tag = pitchNumber;
            whiteKeyRectangle.MouseLeftButtonDown += this.PianoWhiteKey_MouseLeftButtonDown;
            whiteKeyRectangle.MouseLeftButtonUp += this.PianoWhiteKey_MouseLeftButtonUp;
            whiteKeyRectangle.RadiusX = 2;
            whiteKeyRectangle.RadiusY = 2;
            int minPitchNumber = PitchUtility.SupportedMinPitchNumber;
            int maxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
            if (_icSeries == IcSeries.NX1)
            {
                minPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                maxPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
            {
                minPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                maxPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
            }
            if (pitchNumber < minPitchNumber || pitchNumber > maxPitchNumber)
            {
                whiteKeyRectangle.Fill = Brushes.Gray;
            }
            return whiteKeyRectangle;
        }

        /// <summary>
        /// Handles a release on a black key in the same way as the white-key release handler. The
        /// only difference is that the key and the recorded pressed key are refilled with Black
        /// instead of White.
        /// </summary>
        private void PianoBlackKey_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this._midFile == null)
            {
                return;
            }
            if (sender is Rectangle)
            {
                Rectangle blackKeyRTangle = sender as Rectangle;
                object tag = blackKeyRTangle.Tag;
                if (tag == null)
                {
                    return;
                }
                int pitchNumber = Convert.ToInt32(tag);
                int minPitchNumber = PitchUtility.SupportedMinPitchNumber;
                int maxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
                if (_icSeries == IcSeries.NX1)
                {
                    minPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
                }
                else if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    minPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }
                if (pitchNumber < minPitchNumber || pitchNumber > maxPitchNumber)
                {
                    return;
                }
                // Restores the unpressed black fill before stopping the note and resetting the
                // grid-line colors.
                blackKeyRTangle.Fill = Brushes.Black;
                StopPianoNote(pitchNumber);
                foreach (Line line in _midiNoteViwerHGridLines)
                {
                    double hGridPosY = Canvas.GetTop(line);
                    int hGridPitchNumber = PosYToPitchNumber(hGridPosY);
                    if (hGridPitchNumber == pitchNumber)
                    {
                        int flatIndex = line.Name.IndexOf("_");
                        if (flatIndex != -1)
                        {
                            if (line.Name.Substring(0, flatIndex) == "blue")
                            {
                                line.Stroke = Brushes.Blue;
                            }
                            else
                            {
                                line.Stroke = Brushes.Green;
                            }
                        }
                        else
                        {
                            line.Stroke = Brushes.Green;
                        }
                        int nextLineIndex = _midiNoteViwerHGridLines.IndexOf(line) + 1;
                        if (nextLineIndex >= _midiNoteViwerHGridLines.Count)
                        {
                            break;
                        }
                        Line nextline = _midiNoteViwerHGridLines[nextLineIndex];
                        int flatIndex2 = nextline.Name.IndexOf("_");
                        if (flatIndex2 != -1)
                        {
                            if (nextline.Name.Substring(0, flatIndex2) == "blue")
                                nextline.Stroke = Brushes.Blue;
                            else
                                nextline.Stroke = Brushes.Green;
                        }
                        else
                        {
                            nextline.Stroke = Brushes.Green;
                        }
                        break;
                    }
                }
                blackKeyRTangle.ReleaseMouseCapture();
            }
            // As with white keys, a release from something other than a Rectangle stops the pitch
            // saved at press time.
            if (!(sender is Rectangle))
                StopPianoNote(this._pressKeyPitchNumber);
            if (this._pressKeyRectangle != null)
            {
                this._pressKeyRectangle.Fill = Brushes.Black;
                this._pressKeyRectangle = null;
            }
        }
        /// <summary>
        /// Handles a press on a black key, doing the same as the white-key press handler: range
        /// check, Aquamarine highlight, recording the pressed key, playing the note, red grid lines
        /// and mouse capture.
        /// </summary>
        private void PianoBlackKey_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
            if (this._midFile == null)
            {
                return;
            }
            if (sender is Rectangle)
            {
                Rectangle blackKeyRTangle = sender as Rectangle;
                object tag = blackKeyRTangle.Tag;
                if (tag == null)
                {
                    return;
                }
                int pitchNumber = Convert.ToInt32(tag);
                int minPitchNumber = PitchUtility.SupportedMinPitchNumber;
                int maxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
                if (_icSeries == IcSeries.NX1)
                {
                    minPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
                }
                else if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    minPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }
                if (pitchNumber < minPitchNumber || pitchNumber > maxPitchNumber)
                {
                    return;
                }
                // The recorded rectangle is refilled with Black on release, so black and white
                // keys must each use their own release handler.
                blackKeyRTangle.Fill = Brushes.Aquamarine;
                this._pressKeyPitchNumber = pitchNumber;
                this._pressKeyRectangle = blackKeyRTangle;
                PlayPianoNote(pitchNumber);
                foreach (Line line in _midiNoteViwerHGridLines)
                {
                    double hGridPosY = Canvas.GetTop(line);
                    int hGridPitchNumber = PosYToPitchNumber(hGridPosY);
                    if (hGridPitchNumber == pitchNumber)
                    {
                        line.Stroke = Brushes.Red;
                        int nextLineIndex = _midiNoteViwerHGridLines.IndexOf(line) + 1;
                        if (nextLineIndex >= _midiNoteViwerHGridLines.Count)
                        {
                            break;
                        }
                        _midiNoteViwerHGridLines[nextLineIndex].Stroke = Brushes.Red;
                        break;
                    }
                }
                // Capture makes the paired PianoBlackKey_MouseLeftButtonUp fire on this key even
                // when the pointer is released somewhere else.
                blackKeyRTangle.CaptureMouse();
            }
        }
        #endregion
    }
}
