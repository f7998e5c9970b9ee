/*
 * Keeps the editor's two marker stores in step: the MidMarker list on `_midFile` and the marker
 * text events in its MIDI database. The marker-list dialog and the undo and redo entry points
 * change both stores together. Each change rebuilds event text with CombineMarkerEventText and
 * finishes with one GenerateMidiMarkers redraw. The rest converts between ticks, pitches and
 * canvas coordinates and builds the note viewer's grid lines and note rectangles from the shared
 * scroll and zoom fields.
 */
using Nyquest.Audio.Midi;
using Nyquest.QFile;
using Nyquest.Tools;
using Nyquest.Undo;
using Q_Midi.Model;
using Q_Midi.UndoRedo;
using Q_Midi.Utility;
using QMelody.Ui;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;

namespace Q_Midi.ViewModel
{
    public partial class MidiMarkEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Opens the marker list dialog on markers parsed afresh from the database's marker events.
        /// Each marker's text, colour, type and track come from the event text, and its measure,
        /// beat and tick come from TickToLocation. Remarks are copied from existing markers that
        /// match on Text and AbsoluteTime only. A null result from the dialog leaves everything
        /// unchanged.
        /// </summary>
        private void ExecuteMarkerList()
        {
            if (_midFile == null || _midFile.MidiDataBase == null)
                return;
            List<MidMarker> midiMarkers = new List<MidMarker>();
            foreach (TextEvent marker in _midFile.MidiDataBase.MarkerEvents)
            {
                MidMarker tempMarker = new MidMarker();
                tempMarker.Text = GenerateMarkerNumber(marker.Text);
                tempMarker.Color = GenerateMarkerColor(marker.Text);
                tempMarker.AbsoluteTime = marker.AbsoluteTime;
                MidiLocation loc = _midFile.MidiDataBase.TickToLocation(marker.AbsoluteTime);
                tempMarker.Measure = loc.Measure;
                tempMarker.Beat = loc.Beat;
                tempMarker.Tick = loc.Tick;
                tempMarker.MarkerType = GenerateMarkerType(marker.Text);
                tempMarker.Track = GenerateMarkerTrack(marker.Text);
                midiMarkers.Add(tempMarker);
            }
            //retain the remark
            foreach (MidMarker v1 in midiMarkers)
            {
                foreach (MidMarker v2 in _midFile.MidiMarkers)
                {
                    if (v1.Text == v2.Text && v1.AbsoluteTime == v2.AbsoluteTime)
                    {
                        v1.Remark = v2.Remark;
                        break;
                    }

                }
            }

            // Once the dialog returns a list, both stores are replaced wholesale. The list is
            // sorted with CompareMidiMarkerAbsoluteTime, a snapshot of the old markers is taken,
            // every marker event and list entry is removed, and each new marker is inserted in the
            // sorted order.
            List<MidMarker> newMidiMarkers = _dialogService.EditMarkList(midiMarkers, _midFile.MidiDataBase, _icSeries);
            if (newMidiMarkers != null)
            {
                newMidiMarkers.Sort(CompareMidiMarkerAbsoluteTime);
                List<MidMarker> oldMidiMarkers = new List<MidMarker>();
                List<MidMarker> currentMidiMarkers = new List<MidMarker>();
                foreach (MidMarker oldMidiMarker in _midFile.MidiMarkers)
                {
                    // The undo snapshot holds Clone() results rather than references to the live
                    // markers, which later edits go on changing.
                    MidMarker clonedMidiMarker = oldMidiMarker.Clone();
                    oldMidiMarkers.Add(clonedMidiMarker);
                }
                _midFile.MidiDataBase.RemoveAllMarkerEvent();
                _midFile.MidiMarkers.Clear();
                //Insert new marker to the MIDI database
                foreach (MidMarker midiMarker in newMidiMarkers)
                {
                    // The adjusted time is written back before the event text is inserted and
                    // before measure, beat and tick are computed, so the event, the location
                    // fields and the list entry all use the same tick.
                    midiMarker.AbsoluteTime = GetInvalidMarkAbsoluteTime(midiMarker.AbsoluteTime);
                    string text = CombineMarkerEventText(midiMarker.Text, midiMarker.Color, midiMarker.MarkerType, midiMarker.Track);
                    _projectService.InsertMarker(_midFile, text, midiMarker.AbsoluteTime);
                    MidiLocation loc = _midFile.MidiDataBase.TickToLocation(midiMarker.AbsoluteTime);
                    midiMarker.Measure = loc.Measure;
                    midiMarker.Beat = loc.Beat;
                    midiMarker.Tick = loc.Tick;
                    _midFile.MidiMarkers.Add(midiMarker);
                    MidMarker currentMidiMarker = midiMarker.Clone();
                    currentMidiMarkers.Add(currentMidiMarker);
                }
                GenerateMidiMarkers();
                // Pushes one undo step for the whole dialog edit, holding the before and after
                // lists of clones.
                ChangeMidiMarkersUndo undo = new ChangeMidiMarkersUndo(this, oldMidiMarkers, currentMidiMarkers);
                _undoManager.Push(undo);
            }
        }

        /// <summary>
        /// Reverses an add. Each marker's event text is rebuilt and deleted from the database
        /// through the project service, and the first list entry matching time, text and marker
        /// type is removed. Track and colour are not compared, so among look-alikes the earliest in
        /// the list goes. Null or empty input, or no loaded database, does nothing.
        /// </summary>
        internal void UndoAddMidiMarker(List<MidMarker> midiMarkers)
        {
            if (midiMarkers != null && midiMarkers.Count > 0 && _midFile != null && _midFile.MidiDataBase != null)
            {
                foreach (MidMarker marker in midiMarkers)
                {
                    string text = CombineMarkerEventText(marker.Text, marker.Color, marker.MarkerType, marker.Track);
                    _projectService.DeleteMarker(_midFile, text, marker.AbsoluteTime);
                    for (int i = 0; i < _midFile.MidiMarkers.Count; i++)
                    {
                        MidMarker v = _midFile.MidiMarkers[i];
                        if (v.AbsoluteTime == marker.AbsoluteTime &&
                            v.Text == marker.Text &&
                            v.MarkerType == marker.MarkerType)
                        {
                            _midFile.MidiMarkers.RemoveAt(i);
                            break;
                        }
                    }
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Re-adds markers. Each event is inserted into the database, and a clone goes into the
        /// list at a position that keeps it in time order. The scan runs from the end to the last
        /// entry whose time is not later. Example: with times [0, 480, 960], a marker at 480 goes
        /// at index 2, after the existing 480. When every entry is later, the clone goes to the
        /// front.
        /// </summary>
        internal void RedoAddMidiMarker(List<MidMarker> midiMarkers)
        {
            if (midiMarkers != null && midiMarkers.Count > 0 &&
                _midFile != null && _midFile.MidiDataBase != null)
            {
                foreach (MidMarker marker in midiMarkers)
                {
                    string text = CombineMarkerEventText(marker.Text, marker.Color, marker.MarkerType, marker.Track);
                    _projectService.InsertMarker(_midFile, text, marker.AbsoluteTime);
                    MidMarker current = marker.Clone();
                    bool insert = false;
                    for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
                    {
                        MidMarker v = _midFile.MidiMarkers[i];
                        if (marker.AbsoluteTime >= v.AbsoluteTime)
                        {
                            insert = true;
                            _midFile.MidiMarkers.Insert(i + 1, current);
                            break;
                        }
                    }
                    if (!insert)
                    {
                        _midFile.MidiMarkers.Insert(0, current);
                    }
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Restores deleted markers with the same ordered insert used when redoing an add.
        /// </summary>
        internal void UndoDeleteMidiMarker(List<MidMarker> midiMarkers)
        {
            if (midiMarkers != null && midiMarkers.Count > 0 &&
                _midFile != null && _midFile.MidiDataBase != null)
            {
                foreach (MidMarker marker in midiMarkers)
                {
                    string text = CombineMarkerEventText(marker.Text, marker.Color, marker.MarkerType, marker.Track);
                    _projectService.InsertMarker(_midFile, text, marker.AbsoluteTime);
                    MidMarker current = marker.Clone();
                    bool insert = false;
                    for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
                    {
                        MidMarker v = _midFile.MidiMarkers[i];
                        if (marker.AbsoluteTime >= v.AbsoluteTime)
                        {
                            insert = true;
                            _midFile.MidiMarkers.Insert(i + 1, current);
                            break;
                        }
                    }
                    if (!insert)
                    {
                        _midFile.MidiMarkers.Insert(0, current);
                    }
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Deletes the markers again with the same matching used when undoing an add: time, text
        /// and marker type, first match only.
        /// </summary>
        internal void RedoDeleteMidiMarker(List<MidMarker> midiMarkers)
        {
            if (midiMarkers != null && midiMarkers.Count > 0 &&
                _midFile != null && _midFile.MidiDataBase != null)
            {
                foreach (MidMarker marker in midiMarkers)
                {
                    string text = CombineMarkerEventText(marker.Text, marker.Color, marker.MarkerType, marker.Track);
                    _projectService.DeleteMarker(_midFile, text, marker.AbsoluteTime);
                    for (int i = 0; i < _midFile.MidiMarkers.Count; i++)
                    {
                        MidMarker v = _midFile.MidiMarkers[i];
                        if (v.AbsoluteTime == marker.AbsoluteTime &&
                            v.Text == marker.Text &&
                            v.MarkerType == marker.MarkerType)
                        {
                            _midFile.MidiMarkers.RemoveAt(i);
                            break;
                        }
                    }
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Puts one edited marker back to its earlier values. The live marker is found by the new
        /// values' text, time and type. Its old combined text and time are captured before it is
        /// overwritten, because EditMarkerProperties locates the database event by them.
        /// </summary>
        internal void UndoChangeMidiMarker(MidMarker oldMidiMarker, MidMarker newMidiMarker)
        {
            if (oldMidiMarker != null && newMidiMarker != null &&
                _midFile != null && _midFile.MidiDataBase != null)
            {
                foreach (MidMarker marker in _midFile.MidiMarkers)
                {
                    if (marker.Text == newMidiMarker.Text &&
                       marker.AbsoluteTime == newMidiMarker.AbsoluteTime &&
                       marker.MarkerType == newMidiMarker.MarkerType)
                    {
                        string oldText = CombineMarkerEventText(marker.Text, marker.Color, marker.MarkerType, marker.Track);
                        long oldAbsoluteTime = marker.AbsoluteTime;
                        marker.MarkerType = oldMidiMarker.MarkerType;
                        marker.Track = oldMidiMarker.Track;
                        marker.AbsoluteTime = oldMidiMarker.AbsoluteTime;
                        marker.Text = oldMidiMarker.Text;
                        marker.Color = oldMidiMarker.Color;
                        marker.Measure = oldMidiMarker.Measure;
                        marker.Beat = oldMidiMarker.Beat;
                        marker.Tick = oldMidiMarker.Tick;
                        marker.Remark = oldMidiMarker.Remark;
                        // The list is rebuilt as a new collection sorted by time, and OrderBy
                        // keeps equal times in their previous order. The break after this stops at
                        // the first match, and the loop was enumerating the instance that has just
                        // been replaced.
                        _midFile.MidiMarkers = new ObservableCollection<MidMarker>(_midFile.MidiMarkers.OrderBy(i => i.AbsoluteTime));

                        string newText = CombineMarkerEventText(oldMidiMarker.Text, oldMidiMarker.Color, oldMidiMarker.MarkerType, oldMidiMarker.Track);
                        _projectService.EditMarkerProperties(_midFile, oldText, oldAbsoluteTime, newText, oldMidiMarker.AbsoluteTime);
                        break;
                    }
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Reapplies one marker edit. It finds the live marker by the old values' text, time and
        /// type and overwrites every field with the new values. The database event is then updated
        /// from the captured old text and time to the new text and time.
        /// </summary>
        internal void RedoChangeMidiMarker(MidMarker oldMidiMarker, MidMarker newMidiMarker)
        {
            if (oldMidiMarker != null && newMidiMarker != null &&
                _midFile != null && _midFile.MidiDataBase != null)
            {
                foreach (MidMarker marker in _midFile.MidiMarkers)
                {
                    if (marker.Text == oldMidiMarker.Text &&
                       marker.AbsoluteTime == oldMidiMarker.AbsoluteTime &&
                       marker.MarkerType == oldMidiMarker.MarkerType)
                    {
                        string oldText = CombineMarkerEventText(marker.Text, marker.Color, marker.MarkerType, marker.Track);
                        long oldAbsoluteTime = marker.AbsoluteTime;
                        marker.MarkerType = newMidiMarker.MarkerType;
                        marker.Track = newMidiMarker.Track;
                        marker.AbsoluteTime = newMidiMarker.AbsoluteTime;
                        marker.Text = newMidiMarker.Text;
                        marker.Color = newMidiMarker.Color;
                        marker.Measure = newMidiMarker.Measure;
                        marker.Beat = newMidiMarker.Beat;
                        marker.Tick = newMidiMarker.Tick;
                        marker.Remark = newMidiMarker.Remark;
                        _midFile.MidiMarkers = new ObservableCollection<MidMarker>(_midFile.MidiMarkers.OrderBy(i => i.AbsoluteTime));
                        // marker.MarkerType and marker.Track were just copied from newMidiMarker,
                        // so the text is built from the new values throughout.
                        string newText = CombineMarkerEventText(newMidiMarker.Text, newMidiMarker.Color, marker.MarkerType, marker.Track);
                        _projectService.EditMarkerProperties(_midFile, oldText, oldAbsoluteTime, newText, newMidiMarker.AbsoluteTime);
                        break;
                    }
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Restores the whole marker set from the snapshot. Both stores are emptied, then each
        /// snapshot marker is cloned into the list and its text is inserted directly into the
        /// database at the snapshot's time. An empty snapshot leaves the file with no markers, and
        /// only a null snapshot is ignored.
        /// </summary>
        internal void UndoChangeMidiMarkers(List<MidMarker> oldMidiMarkers, List<MidMarker> newMidiMarkers)
        {
            if (oldMidiMarkers != null && _midFile != null && _midFile.MidiDataBase != null)
            {
                _midFile.MidiMarkers.Clear();
                _midFile.MidiDataBase.RemoveAllMarkerEvent();
                foreach (MidMarker marker in oldMidiMarkers)
                {
                    MidMarker midiMarker = marker.Clone();
                    _midFile.MidiMarkers.Add(midiMarker);
                    string text = CombineMarkerEventText(midiMarker.Text, midiMarker.Color, midiMarker.MarkerType, midiMarker.Track);
                    _midFile.MidiDataBase.InsertMarkerEvent(text, marker.AbsoluteTime);
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Reapplies the whole marker set from the after list the same way, leaving both stores
        /// holding exactly those markers.
        /// </summary>
        internal void RedoChangeMidiMarkers(List<MidMarker> oldMidiMarkers, List<MidMarker> newMidiMarkers)
        {
            if (newMidiMarkers != null && _midFile != null && _midFile.MidiDataBase != null)
            {
                _midFile.MidiMarkers.Clear();
                _midFile.MidiDataBase.RemoveAllMarkerEvent();
                foreach (MidMarker marker in newMidiMarkers)
                {
                    MidMarker midiMarker = marker.Clone();
                    _midFile.MidiMarkers.Add(midiMarker);
                    string text = CombineMarkerEventText(midiMarker.Text, midiMarker.Color, midiMarker.MarkerType,midiMarker.Track);
                    _midFile.MidiDataBase.InsertMarkerEvent(text, marker.AbsoluteTime);
                }
                GenerateMidiMarkers();
            }
        }

        /// <summary>
        /// Re-raises the four zoom availability properties so their toolbar buttons re-evaluate
        /// after a load or a clear.
        /// </summary>
        void RefreshPlayToolBarStatus()
        {
            RaisePropertyChanged("CanZoomInHorizontally");
            RaisePropertyChanged("CanZoomOutHorizontally");
            RaisePropertyChanged("CanZoomInVertically");
            RaisePropertyChanged("CanZoomOutVertically");
        }

        /// <summary>
        /// Re-raises CanUndo and CanRedo after the undo history changes.
        /// </summary>
        void RefreshToolBarStatus()
        {
            RaisePropertyChanged("CanUndo");
            RaisePropertyChanged("CanRedo");
        }

        /// <summary>
        /// 產生鋼琴清單檢視區的藍色橫格線
        /// </summary>
        /// <returns></returns>
        Line GenerateMidiNoteViewerHGridBlueLine()
        {
            // A line spanning the viewer width at Y 0. The caller places it with Canvas.SetTop.
            // Its Name is "blue_" plus a number from `_hGridLineNumberRandom`.
            Line line = new Line()
            {
                X1 = 0,
                Y1 = 0,
                X2 = _midiNoteViewerSize.Width,
                Y2 = 0,
                Stroke = Brushes.Blue,
                StrokeThickness = 1,
                Name = "blue_" + _hGridLineNumberRandom.Next().ToString()
            };
            return line;
        }

        /// <summary>
        /// 產生鋼琴清單檢視區的綠色橫格線
        /// </summary>
        /// <returns></returns>
        Line GenerateMidiNoteViewerHGridGreenLine()
        {
            // Built the same way as the blue line, in green with the "green_" prefix, and placed
            // vertically by the caller.
            Line line = new Line()
            {
                X1 = 0,
                Y1 = 0,
                X2 = _midiNoteViewerSize.Width,
                Y2 = 0,
                Stroke = Brushes.Green,
                StrokeThickness = 1,
                Name = "green_" + _hGridLineNumberRandom.Next().ToString()
            };
            return line;
        }

        /// <summary>
        /// 產生擊琴清單檢視區的橫格線
        /// </summary>
        void GenerateMidiNoteViewerHGridLines()
        {
            // Rebuilds the horizontal grid. With no file it stays empty, but the change is still
            // raised.
            _midiNoteViwerHGridLines.Clear();
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                // Key heights are truncated to whole pixels after zooming, so successive octaves
                // advance by the same whole-pixel step: 4 * height1 + 3 * height2.
                double height1 = _whiteKeyHeight1 * _pianoKeyZoomRatio;　//琴鍵H1
                height1 = (int)height1;
                double height2 = _whiteKeyHeight2 * _pianoKeyZoomRatio;　//琴鍵h2
                height2 = (int)height2;
                double blackHeight = _blackKeyHeight *_pianoKeyZoomRatio; //琴鍵h3
                blackHeight = (int)blackHeight;

                //keyOffsetY是MidiNoteViewer的水平方向起始格線位置
                double keyOffsetY = _pianoKeyStartPosition + 1;

                // Per octave, one blue line sits at the top edge. Five pairs of green lines sit
                // half a black key above and below each boundary that has a black key, and one
                // single green line sits at the boundary 2 * height1 + 2 * height2 down, which has
                // none. That makes 12 lines per octave. Lines outside 0 to the viewer height are
                // skipped.
                for (int i = 0; i < _pianoOctaveCount; i++)
                {
                    double temp = keyOffsetY;
                    if (0 <= temp && temp <= _midiNoteViewerSize.Height)
                    {
                        Line blueLine = GenerateMidiNoteViewerHGridBlueLine();
                        _midiNoteViwerHGridLines.Add(blueLine);
                        Canvas.SetTop(blueLine, temp);
                    }

                    double temp2Y = temp + height1 - blackHeight / 2;
                    if (0 <= temp2Y && temp2Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine2 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine2);
                        Canvas.SetTop(greenLine2, temp2Y);
                    }

                    double temp2bY = temp2Y + blackHeight;
                    if (0 <= temp2bY && temp2bY <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine2 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine2);
                        Canvas.SetTop(greenLine2, temp2bY);
                    }

                    double temp3Y = temp + height1 + height2 - blackHeight / 2;
                    if (0 <= temp3Y && temp3Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine3 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine3);
                        Canvas.SetTop(greenLine3, temp3Y);
                    }

                    temp3Y = temp3Y + blackHeight;
                    if (0 <= temp3Y && temp3Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine3 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine3);
                        Canvas.SetTop(greenLine3, temp3Y);
                    }

                    double temp4Y = temp + height1 + height2 * 2 - blackHeight / 2;
                    if (0 <= temp4Y && temp4Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine4 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine4);
                        Canvas.SetTop(greenLine4, temp4Y);
                    }

                    temp4Y = temp4Y + blackHeight;
                    if (0 <= temp4Y && temp4Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine4 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine4);
                        Canvas.SetTop(greenLine4, temp4Y);
                    }

                    double temp5Y = temp + height1 * 2 + height2 * 2;
                    if (0 <= temp5Y && temp5Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine5 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine5);
                        Canvas.SetTop(greenLine5, temp5Y);
                    }

                    double temp6Y = temp + height1 * 3 + height2 * 2 - blackHeight / 2;
                    if (0 <= temp6Y && temp6Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine6 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine6);
                        Canvas.SetTop(greenLine6, temp6Y);
                    }

                    temp6Y = temp6Y + blackHeight;
                    if (0 <= temp6Y && temp6Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine6 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine6);
                        Canvas.SetTop(greenLine6, temp6Y);
                    }

                    double temp7Y = temp + height1 * 3 + height2 * 3 - blackHeight / 2;
                    if (0 <= temp7Y && temp7Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine7 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine7);
                        Canvas.SetTop(greenLine7, temp7Y);
                    }

                    double temp8Y = temp7Y + blackHeight;
                    if (0 <= temp8Y && temp8Y <= _midiNoteViewerSize.Height)
                    {
                        Line greenLine8 = GenerateMidiNoteViewerHGridGreenLine();
                        _midiNoteViwerHGridLines.Add(greenLine8);
                        Canvas.SetTop(greenLine8, temp8Y);
                    }

                    keyOffsetY = keyOffsetY + height1 * 4 + height2 * 3;
                }

                // One more blue line closes the bottom of the last octave.
                double temp2 = keyOffsetY;
                if (0 <= temp2 && temp2 <= _midiNoteViewerSize.Height)
                {
                    Line blueLine1 = GenerateMidiNoteViewerHGridBlueLine();
                    _midiNoteViwerHGridLines.Add(blueLine1);
                    Canvas.SetTop(blueLine1, temp2);
                }
            }
            RaisePropertyChanged("HorizontalScaleLines");
        }

        /// <summary>
        /// 產生擊琴清單檢視區的縱格線
        /// </summary>
        void GenerateMidiNoteViewerVGridLines()
        {
            // Draws the vertical grid only for the MBT scale; Tick and Time leave it empty. The
            // walk starts at the measure that contains `_startTicks`. Example: at 480 ticks per
            // beat in 4/4, a start of 2000 is beat 1, tick 80 of its measure, so it starts at 2000
            // - 80 - 0 = 1920. Ticks become X with MidiNoteViewerTickToPosX.
            _midiNoteViwerVGridLines.Clear();
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                switch (_hRulerScaleUnit)
                {
                    case MidScaleUnit.MBT:
                        MidiLocation loc = _midFile.MidiDataBase.TickToLocation(_startTicks);
                        int currentMeasure = loc.Measure;
                        Q_Midi.Utility.ChangeSignatureEvent chgSigEvent = GetChangeSignatureEvent(_startTicks);
                        long currentTick = _startTicks - loc.Tick - (loc.Beat - 1) * chgSigEvent.TickPerBeat;
                        double currentX = MidiNoteViewerTickToPosX(currentTick);
                        // A blue measure line is drawn only at X greater than 0. Green lines mark
                        // beats 2 to n, and drawing stops at the viewer width. The signature is
                        // looked up again at each measure start, so a change takes effect from the
                        // next measure drawn.
                        while (currentX <= _midiNoteViewerSize.Width)
                        {
                            //畫小節線
                            if (currentX > 0)
                            {
                                Line measureLine = new Line();
                                measureLine.X1 = 0;
                                measureLine.Y1 = 0;
                                measureLine.X2 = 0;
                                measureLine.Y2 = _midiNoteViewerSize.Height;
                                measureLine.Stroke = Brushes.Blue;
                                measureLine.StrokeThickness = 1;
                                _midiNoteViwerVGridLines.Add(measureLine);
                                Canvas.SetLeft(measureLine, currentX);
                            }
                            Q_Midi.Utility.ChangeSignatureEvent chgSigEvent2 = GetChangeSignatureEvent(currentTick);
                            //畫拍線
                            for (int i = 1; i < chgSigEvent2.BeatPerMeasure; i++)
                            {
                                double beatX = currentX + i * TickToWidth(chgSigEvent2.TickPerBeat);
                                if (beatX >= 0)
                                {
                                    if (beatX > _midiNoteViewerSize.Width)
                                        break;
                                    Line beatLine = new Line();
                                    beatLine.X1 = 0;
                                    beatLine.Y1 = 0;
                                    beatLine.X2 = 0;
                                    beatLine.Y2 = _midiNoteViewerSize.Height;
                                    beatLine.Stroke = Brushes.Green;
                                    beatLine.StrokeThickness = 1;
                                    _midiNoteViwerVGridLines.Add(beatLine);
                                    Canvas.SetLeft(beatLine, beatX);
                                }
                            }
                            currentX += TickToWidth(chgSigEvent2.BeatPerMeasure * chgSigEvent2.TickPerBeat);
                            currentTick += chgSigEvent2.BeatPerMeasure * chgSigEvent2.TickPerBeat;
                            currentMeasure++;
                        }
                        break;
                    case MidScaleUnit.Tick:
                        break;
                    case MidScaleUnit.Time:
                        break;
                }
            }
            RaisePropertyChanged("VerticalScaleLines");
        }

        /// <summary>
        /// 取得tick軸對應到的Canvs座標位置
        /// </summary>
        /// <param name="tick"></param>
        /// <returns></returns>
        double MidiNoteViewerTickToPosX(long tick)
        {
            // Maps a tick to canvas X relative to the scroll start. Example: with start 1920, 0.25
            // pixels per tick and a left margin of 10, tick 2400 maps to 480 * 0.25 + 10 = 130.
            return (tick - _startTicks) * _hRulerPixelsPerTick + _hRulerMarginLeft;
        }

        /// <summary>
        /// 取得canvs座標對應到的tick位置
        /// </summary>
        /// <param name="posX"></param>
        /// <returns></returns>
        long MidiNoteViewerPosXToTick(double posX)
        {
            // The inverse of MidiNoteViewerTickToPosX, truncated toward zero. With the same
            // values, X 130 maps back to 480 + 1920 = 2400.
            return (long)((posX - _hRulerMarginLeft) / _hRulerPixelsPerTick) + _startTicks;
        }

        /// <summary>
        /// 將音高轉成ViewPort的Y值座標
        /// </summary>
        /// <param name="pitchNumber"></param>
        /// <returns></returns>
        double PitchNumberToPosY(int pitchNumber)
        {
            // Finds a pitch's Y by walking one semitone at a time from the top visible pitch,
            // which is the maximum pitch minus the scroll value, rounded up when fractional. The
            // walk starts at 1, matching the grid's one-pixel offset. Each step inside an octave
            // adds the gap between neighbouring entries of GetPianoKeyPosYDictionary. Crossing
            // between pitch classes 0 and 11 adds height1 - blackHeight / 2 instead. Lower pitches
            // get larger Y, and higher ones get negative Y.
            double pitchPosY = 0;
            pitchPosY = 1;
            double temp1 = _pianoMaxPitch - _vScrollBarValue;
            if (temp1 % 1 != 0)
            {
                temp1 = (int)temp1 + 1;
            }
            double temp2 = pitchNumber;
            if (temp1 != temp2)
            {
                double height1 = _whiteKeyHeight1 * _pianoKeyZoomRatio;　//琴鍵H1
                height1 = (int)height1;
                double blackHeight = _blackKeyHeight * _pianoKeyZoomRatio; //琴鍵h3
                blackHeight = (int)blackHeight;
                Dictionary<int, double> dictHeight = GetPianoKeyPosYDictionary();

                if (temp2 < temp1)
                {
                    int count = (int)(temp1 - temp2);
                    // Example: if the top pitch is 72 (class 0) and the target is 71, then start -
                    // 1 is below 0. Start wraps to 11 and Y grows by height1 - blackHeight / 2.
                    int start = (int)(temp1 % 12);
                    while (count > 0)
                    {
                        if (start - 1 >= 0)
                        {
                            pitchPosY += dictHeight[start] - dictHeight[(start - 1)];
                            start -= 1;
                        }
                        else
                        {
                            start = 11;
                            pitchPosY += height1 - blackHeight / 2;
                        }
                        count--;
                    }
                }
                else
                {
                    int count = (int)(temp2 - temp1);
                    int start = (int)(temp1 % 12);
                    while (count > 0)
                    {
                        if (start + 1 < 12)
                        {
                            pitchPosY -= dictHeight[start + 1] - dictHeight[start];
                            start += 1;
                        }
                        else
                        {
                            start = 0;
                            pitchPosY -= height1 - blackHeight / 2;
                        }
                        count--;
                    }
                }
            }

            return pitchPosY;
        }

        /// <summary>
        /// 將座標轉換成音高
        /// </summary>
        /// <param name="posY"></param>
        /// <returns></returns>
        int PosYToPitchNumber(double posY)
        {
            // Uses a uniform row of 12 * zoom pixels per pitch, not the key-shaped layout.
            // Example: with a maximum pitch of 108, a scroll value of 20 and zoom 1, posY 30 gives
            // 108 - 20 - 2 = 86.
            return _pianoMaxPitch - (int)(_vScrollBarValue) - (int)((posY)/(12 * _pianoKeyZoomRatio));
        }

        /// <summary>
        /// 檢查此音符是否有部份顯示在Viewport
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        bool MidiNoteIsVisible(double x, double y, double width, double height)
        {
            // True when the top or bottom edge lies within the viewer height, both ends inclusive,
            // and horizontally the left edge is inside, the right edge is inside, or the note
            // spans the full width.
            bool result = false;
            double x2 = x + width;
            double y2 = y + height;
            //左上右上
            if (0 <= y && y <= _midiNoteViewerSize.Height)
            {
                if (0 <= x && x <= _midiNoteViewerSize.Width)
                    result = true;
                if (0 <= x2 && x2 <= _midiNoteViewerSize.Width)
                    result = true;
                if (x <= 0 && x2 >= _midiNoteViewerSize.Width)
                    result = true;
            }

            //左下右下
            if (0 <= y2 && y2 <= _midiNoteViewerSize.Height)
            {
                if (0 <= x && x <= _midiNoteViewerSize.Width)
                    result = true;
                if (0 <= x2 && x2 <= _midiNoteViewerSize.Width)
                    result = true;
                if (x <= 0 && x2 >= _midiNoteViewerSize.Width)
                    result = true;
            }
            return result;
        }

        double PitchNumberToHeight(int pitchNumber)
        {
            // The height ignores the pitch and is 12 * zoom, the same row height PosYToPitchNumber
            // divides by.
            return 12 * _pianoKeyZoomRatio;
        }

        double TickToWidth(long tick)
        {
            // Converts a tick count to pixels at the current zoom. For example, 480 ticks at 0.25
            // pixels per tick gives 120 pixels.
            return tick * _hRulerPixelsPerTick;
        }

        /// <summary>
        /// 產生MIDI音符的矩形
        /// </summary>
        /// <param name="noteOn">傳進來的音符</param>
        /// <returns></returns>
        Rectangle GenerateMidiNoteRectangle(NoteOnEvent noteOn)
        {
            // Returns null for a null note, a note without an OffEvent, or a pitch outside the
            // piano range. The rectangle is sized from the note length and the row height, but not
            // positioned. Its Tag carries the NoteOnEvent to whoever handles the shape.
            Rectangle rect = null;
            if (noteOn != null && noteOn.OffEvent != null)
            {
                if ((noteOn.NoteNumber < _pianoMinPitch) || (noteOn.NoteNumber > _pianoMaxPitch))
                    return rect;
                rect = new Rectangle();
                rect.Height = PitchNumberToHeight(noteOn.NoteNumber);
                rect.Width = TickToWidth(noteOn.NoteLength);
                rect.Stroke = _midNoteStroke;
                rect.StrokeThickness = 1;
                rect.RadiusX = 2;
                rect.RadiusY = 2;
                rect.Tag = noteOn;
            }
            return rect;
        }
    }
}
