/*
 * Handles mouse input on the marker strip above the MIDI note view, plus the insert, delete,
 * clear-all and edit marker commands. A press either selects the marker triangle under the pointer
 * or moves the cursor line, and then captures the mouse. A move updates the location readout and
 * cursor shape, and during a left drag it repositions the selected marker's polygon, label and
 * line, snapping to note starts and ends. A release commits the drag through `_projectService`,
 * pushes an undo entry and re-sorts `_midFile.MidiMarkers`. The handlers share `_editMarkerArea`,
 * `_selectMarkerPolygon` and `_cursorLineTicks`. Every command changes the MIDI file through
 * `_projectService`, updates `MidiMarkers`, pushes an undo object, and redraws with
 * `GenerateMidiMarkers` and `RefreshToolBarStatus`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Linq;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Nyquest.Tools;
using Nyquest.Audio;
using Nyquest.Audio.Midi;
using Nyquest.Undo;

using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.UndoRedo;
using Q_Midi.Utility;
using System.Windows.Threading;

// ReSharper disable InconsistentNaming
namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Viewモデルの動的データを表すモデルクラス
    /// </summary>
    public partial class MidiMarkEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// 操作領域（<see cref="UserControl"/>）上でマウスの
        /// </summary>
        #region private void ExecuteEditMarkerAreaMouseDown(MouseButtonEventArgs e)

        private void ExecuteEditMarkerAreaMouseDown(MouseButtonEventArgs e)
        {
            // The event source is kept in a field that the move handler also overwrites; sources
            // that are not a `UserControl` are ignored.
            _editMarkerArea = e.Source as UserControl;
            if (_editMarkerArea == null)
            {
                return;
            }

            // Both left and right presses can select a marker, but only a left press on empty
            // space moves the cursor line.
            if ((e.ChangedButton == MouseButton.Left) || (e.ChangedButton == MouseButton.Right))
            {
                Point pos = e.GetPosition(_editMarkerArea);
                // A press to the right of the note viewer's width skips selection entirely, yet it
                // still refreshes the tempo and captures the mouse below.
                if ((0.0 <= pos.X) && (pos.X <= this._midiNoteViewerSize.Width))
                {
                    #region 左ボタン動作

                    // 編集領域上でマーカーをクリックしたかの判定
                    this._selectMarkerPolygon = null;
                    // The search runs from the last polygon to the first, so the one drawn on top
                    // wins where triangles overlap. The hit window is X from left-6 to left+4 and
                    // Y from 0 to 16; a marker at Canvas.Left 100 catches X 94 to 104.
                    for (int i = this._midiMarkerPolygons.Count - 1; i >= 0; i--)
                    {
                        Polygon polygon = this._midiMarkerPolygons[i] as Polygon;
                        double left = System.Windows.Controls.Canvas.GetLeft(polygon);
                        double top = System.Windows.Controls.Canvas.GetTop(polygon);

                        if ((left - 6.0 <= pos.X) && (pos.X <= left + 4.0)
                            && (0.0 <= pos.Y) && (pos.Y <= 16.0)) // X座標、Y座標はマウスポインターは三角のどこでも良いようにマージンを持たせる。
                        {
                            this._selectMarkerPolygon = polygon;
                            break;
                        }
                    }
                    // A right press on empty space only clears the selection, and the cursor line
                    // stays where it was.
                    if (this._selectMarkerPolygon == null && e.ChangedButton == MouseButton.Left)
                    {
                        #region カーソル直線移動

                        this.CursorLineIsVisible = true;
                        this.CursorLinePosX = pos.X;
                        this._cursorLineTicks = this.HRulerPosXToTick(pos.X);
                        // A pointer left of tick 0 on the ruler yields negative ticks; these clamp
                        // to 0 and the X is recomputed, so the line sits at the start.
                        if (this._cursorLineTicks < 0)
                        {
                            this._cursorLineTicks = 0;
                            this.CursorLinePosX = this.HRulerTickToPosX(this._cursorLineTicks);
                        }
                        #endregion カーソル直線移動
                    }

                    // This is raised unconditionally because the selection was reset above,
                    // whether or not a marker was hit.
                    RaisePropertyChanged(nameof(HasSelectMidiMarker));

                    #endregion 左ボタン動作
                }

                this.RefreshMidiTempo();
                // Capture keeps move and up events arriving while the pointer is outside the
                // control; MouseMove clamps those positions and MouseUp releases the capture.
                this._editMarkerArea.CaptureMouse();
            }

        }

        #endregion private void ExecuteEditMarkerAreaMouseDown(MouseButtonEventArgs e)

        /// <summary>
        /// カーソル直線を設定します。
        /// </summary>
        /// <param name="tick">カーソル直線を設定する時刻（tick）</param>
        #region private void SetCursorLine(long tick)

        private void SetCursorLine(long tick)
        {
            this._cursorLineTicks = tick;
            // The backing field is written directly, so the change notification has to be raised
            // explicitly below.
            this._cursorLinePosX = this.HRulerTickToPosX(tick);

            // X座標算出
            RaisePropertyChanged(nameof(CursorLinePosX));

            this.RefreshMidiTempo();
        }

        #endregion private void SetCursorLine(long tick)

        /// <summary>
        /// 指定した介助のマーカポリゴンを指定した時刻に移動します。
        /// </summary>
        /// <param name="index">移動するマーカポリゴンの配列添字</param>
        /// <param name="tick">移動する時刻（tick）</param>
        #region private void SetMidiMarkerPosX(int index, long tick)

        private void SetMidiMarkerPosX(int index, long tick)
        {
            // -1 is what `IndexOf` returns when the selected polygon is not in
            // `_midiMarkerPolygons`.
            if (index == -1)
            {
                return;
            }

            // The polygon and label use ruler coordinates, while the marker line further down uses
            // note viewer coordinates.
            double hrulerposx = this.HRulerTickToPosX(tick); // マーカーX座標

            // The same index addresses all three collections, and each collection is
            // bounds-checked on its own, so a shorter list is simply skipped.
            if ((0 <= index) && (index < this._midiMarkerPolygons.Count))
            {
                System.Windows.Controls.Canvas.SetLeft(this._midiMarkerPolygons[index], hrulerposx);
            }
            if ((0 <= index) && (index < this._midiMarkerTextBlocks.Count))
            {
                Size textSize = this.MeasureString(this._midiMarkerTextBlocks[index]);
                // The label is centred on the marker; at X 200 with a text width of 30, its left
                // edge is 185.
                System.Windows.Controls.Canvas.SetLeft(this._midiMarkerTextBlocks[index], hrulerposx - textSize.Width / 2);
            }
            if ((0 <= index) && (index < this._markerLines.Count))
            {
                double x = this.MidiNoteViewerTickToPosX(tick);
                System.Windows.Controls.Canvas.SetLeft(this._markerLines[index], x);
            }
        }

        #endregion private void SetMidiMarkerPosX(int index, long tick)

        /// <summary>
        /// 指定した時刻を「小節：拍：Tick」に変換して<see cref="MidiNoteLocation"/>に設定する。
        /// </summary>
        /// <param name="tick">指定した時刻（Tick）</param>
        #region private void RefreshMidiNoteLocation(long tick)

        private void RefreshMidiNoteLocation(long tick)
        {
            // Negative ticks are shown as tick 0.
            if (tick < 0)
            {
                tick = 0;
            }
            if (this._midiTimeUnit == MidiTimeUnit.MBT)
            {
                MidiLocation location = ((AbstractNyquestMidiFile)this._midFile.MidiDataBase).TickToLocation(tick);
                // Only the measure is unpadded, giving e.g. "12 : 03 : 045".
                this._midiNoteLocation = location.Measure.ToString() + " : " + location.Beat.ToString("D2") + " : " + location.Tick.ToString("D3");
            }
            else if (this._midiTimeUnit == MidiTimeUnit.HMSM)
            {
                // The tick is converted to milliseconds and split by `TimeToHMSM`. Milliseconds
                // use "D2", so 5 ms shows "05" and 123 ms shows "123".
                double time = ((AbstractNyquestMidiFile)this._midFile.MidiDataBase).CalculateTickToTime(tick); // Mdi時刻(msec)に変換する。
                TimeHMSM timeHMSM = TimeToHMSM(time);
                this._midiNoteLocation = timeHMSM.Hour.ToString() + " : " + timeHMSM.Minute.ToString("D2")
                    + " : " + timeHMSM.Second.ToString("D2") + " : " + timeHMSM.Millisecond.ToString("D2");
            }
            else
            {
                // Any other time unit leaves the readout unchanged and raises no notification.
                return;
            }

            // The backing field was set directly, so the notification is raised by name.
            RaisePropertyChanged("MidiNoteLocation");
        }

        #endregion private void RefreshMidiNoteLocation(long tick)

        /// <summary>
        /// [時：分：秒：ミリ秒]に変換する。
        /// </summary>
        /// <param name="ms">[時：分：秒：ミリ秒]に変換する対象時刻</param>
        /// <returns>[時：分：秒：ミリ秒]に変換した結果</returns>
        #region private TimeHMSM TimeToHMSM(double ms)

        private TimeHMSM TimeToHMSM(double ms)
        {
            // 計算結果
            int hour;
            int minute;
            int second;
            int millisecond;

            // Fractional milliseconds are rounded half up by adding 0.5 and truncating, so 1234.5
            // becomes 1235 and 1234.4 becomes 1234.
            if ((ms % 1) != 0) // もし小数点以下があれば繰り上げ処理を行う。
            {
                ms = (int)(ms + 0.5);
            }

            // Each unit is peeled off in turn. For 3,723,004 ms: hour 1 leaves 123,004; minute 2
            // leaves 3,004; second 3 leaves 4 milliseconds.
            int HOUR = 3600 * 1000;
            hour = (int)(ms / HOUR);
            // Quotients below zero, which arise only from negative input, are clamped to zero.
            if (hour < 0)
            {
                hour = 0;
            }
            ms -= HOUR * hour;


            int MINUTE = 60 * 1000;
            minute = (int)(ms / MINUTE);
            if (minute < 0)
            {
                minute = 0;
            }
            ms -= MINUTE * minute;


            int SECOND = 1000;
            second = (int)(ms / SECOND);
            if (second < 0)
            {
                second = 0;
            }
            ms -= SECOND * second;

            // After the rounding above `ms` is already whole, so this cast only narrows the type.
            millisecond = (int)ms; // ミリ秒には小数点部分は切り捨てで設定する。

            TimeHMSM timeHMSM = new TimeHMSM
            {
                Hour = hour,
                Minute = minute,
                Second = second,
                Millisecond = millisecond
            };

            return timeHMSM;
        }

        #endregion private TimeHMSM TimeToHMSM(double ms)

        /// <summary>
        /// 操作領域（<see cref="UserControl"/>）上でマウスが移動
        /// </summary>
        #region private void ExecuteEditMarkerAreaMouseMove(MouseEventArgs e)

        private void ExecuteEditMarkerAreaMouseMove(MouseEventArgs e)
        {
            // The same source caching as in the press handler, so the release and double-click
            // handlers see the latest control.
            _editMarkerArea = e.Source as UserControl;
            if (_editMarkerArea == null)
            {
                return;
            }

            Point pos = e.GetPosition(_editMarkerArea);
            #region キャプチャ中でマウスが内部から外に出た場合の位置補正

            // While captured, the pointer can leave the control; coordinates are clamped to its
            // bounds, so X -20 becomes 0 and X beyond `ActualWidth` becomes `ActualWidth`.
            if ((pos.X < 0) || (pos.X > _editMarkerArea.ActualWidth)
                || (pos.Y < 0) || (pos.Y > _editMarkerArea.ActualHeight))
            {
                double x = pos.X;
                double y = pos.Y;
                if (x < 0)
                {
                    x = 0;
                }
                else if (x > _editMarkerArea.ActualWidth)
                {
                    x = _editMarkerArea.ActualWidth;
                }
                if (y < 0)
                {
                    y = 0;
                }
                else if (y > _editMarkerArea.ActualHeight)
                {
                    y = _editMarkerArea.ActualHeight;
                }
                pos = new Point(x, y);

            }
            #endregion キャプチャ中でマウスが内部から外に出た場合の位置補正

            #region マウスがマーカー鍵盤ポイントに来た場合の動作

            bool hover = false;
            long time = 0;
            // The hover window is X from left-6 to left+6, two pixels wider on the right than the
            // press window, and it is searched last-drawn first.
            for (int i = this._midiMarkerPolygons.Count - 1; i >= 0; i--)
            {
                Polygon polygon = this._midiMarkerPolygons[i];
                double left = System.Windows.Controls.Canvas.GetLeft(polygon);
                double top = System.Windows.Controls.Canvas.GetTop(polygon);

                if ((left - 6.0 <= pos.X) && (pos.X <= left + 6.0)
                    && (0.0 <= pos.Y) && (pos.Y <= 16.0)) // X座標、Y座標はマウスポインターは三角のどこでも良いようにマージンを持たせる。
                {
                    hover = true;
                    MidMarker mkr = polygon.Tag as MidMarker;
                    // A polygon without a `MidMarker` tag still counts as a hover, but `time`
                    // stays 0, so the readout shows tick 0.
                    if (mkr == null)
                    {
                        break;
                    }
                    time = mkr.AbsoluteTime; // マーカー時刻
                    break;
                }
            }
            if (hover)
            {
                // While hovering, the readout shows the marker's own time rather than the
                // pointer's position.
                if (this._midFile != null && this._midFile.MidiDataBase != null)
                {
                    // 指定した時刻を「小節：拍：Tick」に変換して表示
                    RefreshMidiNoteLocation(time);
                }
                else
                {
                    this.MidiNoteLocation = string.Empty;
                }
                // The hand cursor shows that the marker under the pointer can be grabbed.
                this._editMarkerArea.Cursor = Cursors.Hand;
            }
            else // マーカーポイント上になければ元に戻す。
            {
                if (this._midFile != null && this._midFile.MidiDataBase != null)
                {
                    // Away from any marker, the readout follows the ruler position under the
                    // pointer.
                    long tick = (long)this.HRulerPosXToTick(pos.X);
                    // 指定した時刻を「小節：拍：Tick」に変換して表示
                    RefreshMidiNoteLocation(tick);
                }
                else
                {
                    this.MidiNoteLocation = string.Empty;
                }
                this._editMarkerArea.Cursor = Cursors.Arrow;
            }

            #endregion マウスがマーカー鍵盤ポイントに来た場合の動作

            #region 左ボタン移動しながらなら直線移動

            // A drag happens only while the left button is held alone; any chord with the middle
            // or right button is ignored.
            if ((e.LeftButton == MouseButtonState.Pressed) && (e.MiddleButton == MouseButtonState.Released) && (e.RightButton == MouseButtonState.Released))
            {
                // `_selectMarkerPolygon` is set by the press handler, so a drag only moves
                // something when the press landed on a marker.
                if (this._selectMarkerPolygon != null && this._selectMarkerPolygon.Tag is MidMarker)
                {
                    long newtick = this.HRulerPosXToTick(pos.X);
                    // The target is clamped to the range 0 to `_noteEndTick`.
                    if (newtick < 0)
                    {
                        newtick = 0;
                    }
                    else if (newtick > _noteEndTick)
                    {
                        newtick = _noteEndTick;
                    }
                    // The snap tolerance is two pixels expressed in ticks; at 0.1 pixels per tick
                    // that is 20 ticks on each side.
                    double durationTick = (double)2 / this._hRulerPixelsPerTick;     //ロング又はインディゲーションマーカー持続デュレーション(テンポ変更がある場合などでも対応できるように*2を行っておく）

                    // Only tracks marked visible are snapped to; a track missing from the
                    // dictionary counts as hidden. Each track starts from the current `newtick`,
                    // so a later track can move an already-snapped value again.
                    foreach (KeyValuePair<int, List<NoteOnEventInfo>> kvp in _midFile.MidiDataBase.NoteOnEventsByTrack)
                    {
                        bool chkTrackVisible = false;
                        if (_trackVisibleDictionary.ContainsKey(kvp.Key))
                        {
                            chkTrackVisible = _trackVisibleDictionary[kvp.Key];
                        }

                        if (chkTrackVisible)
                        {
                            foreach (NoteOnEventInfo noe in kvp.Value)
                            {
                                // This early exit relies on a track's notes being in ascending
                                // start time: once a note starts beyond the tolerance, no later
                                // note is examined.
                                if (newtick < noe.AbsoluteTime - durationTick)
                                {
                                    break;
                                }
                                // With a note at 480, length 240 and tolerance 20, a target of 470
                                // snaps to the start 480, and 715 snaps to the end 720.
                                if (noe.AbsoluteTime - durationTick <= newtick && newtick <= noe.AbsoluteTime + durationTick)
                                {
                                    newtick = noe.AbsoluteTime;
                                    break;
                                }
                                if (noe.AbsoluteTime + noe.NoteLength - durationTick <= newtick && newtick <= noe.AbsoluteTime + noe.NoteLength + durationTick)
                                {
                                    newtick = noe.AbsoluteTime + noe.NoteLength;
                                    break;
                                }
                            }
                        }
                    }

                    // Only the on-screen shapes move during a drag; the file and `MidiMarkers` are
                    // not touched until the button is released.
                    int index = this._midiMarkerPolygons.IndexOf(this._selectMarkerPolygon);

                    this.SetMidiMarkerPosX(index, newtick);
                    // The readout shows the snapped tick, not the raw pointer position.
                    this.RefreshMidiNoteLocation(newtick);
                }
            }

            #endregion 左ボタン移動しながらなら直線移動
        }

        #endregion private void ExecuteEditMarkerAreaMouseMove(MouseEventArgs e)

        /// <summary>
        /// 操作領域（<see cref="UserControl"/>）上でマウス
        /// </summary>
        #region private void ExecuteEditMarkerAreaMouseUp(MouseButtonEventArgs e)

        private void ExecuteEditMarkerAreaMouseUp(MouseButtonEventArgs e)
        {
            // The release uses the event source directly rather than the cached `_editMarkerArea`.
            if (e.Source is UserControl)
            {
                UserControl usercontrol = e.Source as UserControl;
                Point pos = e.GetPosition(usercontrol);
                if ((e.ChangedButton == MouseButton.Left) || (e.ChangedButton == MouseButton.Right))
                {
                    // A release beyond the viewer's width commits nothing, but capture is still
                    // released at the end.
                    if ((0.0 <= pos.X) && (pos.X <= this._midiNoteViewerSize.Width))
                    {
                        // A right release over a selected marker changes nothing here, and the
                        // selection stays for the delete and edit commands.
                        if (this._selectMarkerPolygon != null)
                        {
                            // 左ボタンの場合
                            if (e.ChangedButton == MouseButton.Left)
                            {
                                #region マーカ左ボタン動作

                                MidMarker mkr = this._selectMarkerPolygon.Tag as MidMarker;  // 選択しているマーカー情報
                                if (mkr != null)
                                {
                                    #region マーカーを時刻変更しドラッグアンドドロップを行いMidFileのマーカーリストを更新する

                                    // The committed time is read back from the polygon's current
                                    // left edge, which the drag set to the snapped position. This
                                    // also runs for a left release without any movement.
                                    double left = System.Windows.Controls.Canvas.GetLeft(this._selectMarkerPolygon); // マーカーポリゴン左上のXY座標
                                    long newtick = (long)this.HRulerPosXToTick(left);
                                    string oldText = CombineMarkerEventText(mkr.Text, mkr.Color, mkr.MarkerType, mkr.Track);
                                    // The same text is passed as both the old and the new text, so
                                    // only the event's time changes.
                                    this._projectService.EditMarkerProperties(this._midFile, oldText, mkr.AbsoluteTime, oldText, newtick);

                                    // Despite its name, this holds the location of the new tick.
                                    MidiLocation oldlocation = ((AbstractNyquestMidiFile)this._midFile.MidiDataBase).TickToLocation(newtick);

                                    #region マーカー編集Undoオブジェクトの作成、設定
                                    // Both clones are taken before `mkr` is mutated, so the undo
                                    // entry keeps the prior state.
                                    MidMarker oldMarker = mkr.Clone();
                                    MidMarker newMarker = mkr.Clone();
                                    newMarker.AbsoluteTime = newtick;
                                    newMarker.Measure = oldlocation.Measure;
                                    newMarker.Beat = oldlocation.Beat;
                                    newMarker.Tick = oldlocation.Tick;
                                    ChangeMidiMarkerUndo undo = new ChangeMidiMarkerUndo(this, oldMarker, newMarker);
                                    _undoManager.Push(undo);
                                    #endregion マーカー編集Undoオブジェクトの作成、設定

                                    mkr.AbsoluteTime = newtick;
                                    mkr.Measure = oldlocation.Measure;
                                    mkr.Beat = oldlocation.Beat;
                                    mkr.Tick = oldlocation.Tick;
                                    // A new sorted collection replaces the old one, keeping
                                    // markers ordered by time after the move.
                                    this._midFile.MidiMarkers = new ObservableCollection<MidMarker>(this._midFile.MidiMarkers.OrderBy(mk => mk.AbsoluteTime));
                                    #endregion マーカーを時刻変更しドラッグアンドドロップを行いMidFileのマーカーリストを更新する

                                    // The polygons are rebuilt from the re-sorted list, so polygon
                                    // indices match marker order again.
                                    this.GenerateMidiMarkers();
                                    RefreshToolBarStatus();
                                }

                                #endregion マーカ左ボタン動作
                            }
                        }
                        else
                        {
                            #region マーカ操作対象ではない場合はカーソル直線移動する。

                            this._selectMarkerPolygon = null; // 選択を解除する。
                            this.CursorLineIsVisible = true;
                            // The press handler has already set `CursorLinePosX` to the press X. A
                            // release at the same X only recomputes the ticks, while a release
                            // elsewhere leaves the line where the press put it.
                            if (pos.X == this.CursorLinePosX) // XY移動していない場合はクリックした位置に直線移動させる。
                            {
                                this.CursorLinePosX = pos.X;
                                this._cursorLineTicks = this.HRulerPosXToTick(pos.X);
                            }
                            #endregion マーカ操作対象ではない場合はカーソル直線移動する。
                        }
                    }
                }
                // This releases the capture taken in the press handler.
                usercontrol.ReleaseMouseCapture();
            }
            return;
        }

        #endregion private void ExecuteEditMarkerAreaMouseUp(MouseButtonEventArgs e)

        /// <summary>
        /// 操作領域（<see cref="UserControl"/>）上でマウスダブルクリック。マウス左ボタンのみを対象とする。
        /// </summary>
        #region private void ExecuteEditMarkerAreaMouseDoubleClick(MouseButtonEventArgs e)

        private void ExecuteEditMarkerAreaMouseDoubleClick(MouseButtonEventArgs e)
        {
            if (e.Source is UserControl usercontrol)
            {
                // The capture from the preceding press is released before any dialog opens.
                if (usercontrol.IsMouseCaptured)
                {
                    usercontrol.ReleaseMouseCapture();
                }


                if (e.ChangedButton == MouseButton.Left)
                {
                    // The marker edited is the one selected by the first press of the double
                    // click.
                    if (this._selectMarkerPolygon != null)
                    {
                        this.ExecuteEditMarker();
                    }
                }
            }
        }

        #endregion private void ExecuteEditMarkerAreaMouseDoubleClick(MouseButtonEventArgs e)

        /// <summary>
        /// [Insert] キーで現在のカーソル位置にマーカーを追加します。
        /// </summary>
        #region private void ExecuteInsertMarker()

        private void ExecuteInsertMarker()
        {
            if ((this._midFile != null) && (this._midFile.MidiDataBase != null))
            {
                // The dialog is prefilled with the cursor line's position, converted to measure,
                // beat and tick.
                MidiLocation loc = ((AbstractNyquestMidiFile)this._midFile.MidiDataBase).TickToLocation(this._cursorLineTicks);
                MidMarker value = this._dialogService.InsertMidiMarker(this._marker, loc.Measure, loc.Beat, loc.Tick, this._icSeries, this._markerType, this._track, this._midFile.MidiDataBase);
                // A null result means the dialog produced no marker, and nothing is changed.
                if (value != null)
                {
                    // 変更した小節：拍：Tickを絶対時刻（Tick）に変換する。
                    long tick = MidiUtility.MbtToTick(this._midFile.MidiDataBase, value.Measure, value.Beat, value.Tick);
                    // If `MarkRepeated` returns false, the tick goes through
                    // `GetInvalidMarkAbsoluteTime`. If it returns true, an error quoting the
                    // marker text is shown and nothing is inserted.
                    bool rtn = this.MarkRepeated(value.Text, tick);
                    if (!rtn)
                    {
                        tick = this.GetInvalidMarkAbsoluteTime(tick);
                    }
                    if (rtn)
                    {
                        // エラーメッセージ「指定した小節：拍：Tickが他のマーク位置と同じ、又は近すぎるためマークが追加できません。」
                        string[] bodyparams = { value.Text };
                        string msg = MessageService.GetMessage(1011, bodyparams);
                        this._dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }

                    // The dialog's measure, beat and tick are replaced here by the absolute tick
                    // that is actually used.
                    value.AbsoluteTime = tick;

                    string text = CombineMarkerEventText(value.Text, value.Color, value.MarkerType, value.Track);
                    // The MIDI file is changed first; the in-memory list is updated afterwards.
                    this._projectService.InsertMarker(this._midFile, text, tick);

                    #region マーカーリストに追加する。

                    /// 既存のマーカーリストのデータ時間より大きい場所に配置する。
                    if (this._midFile != null)
                    {
                        bool inserted = false;
                        // The walk runs from the end and inserts after the last marker whose time
                        // is less than or equal to the new one, so ties go after existing markers.
                        // With times [0, 480, 960] and a new time of 480, the insert goes at index
                        // 2.
                        for (int index = this._midFile.MidiMarkers.Count - 1; index >= 0; index--)
                        {
                            MidMarker mkr = this._midFile.MidiMarkers[index];
                            if (value.AbsoluteTime >= mkr.AbsoluteTime)
                            {
                                inserted = true;
                                this._midFile.MidiMarkers.Insert(index + 1, value);
                                break;
                            }
                        }
                        if (!inserted)
                        {
                            // A marker earlier than every existing one, or the first marker in an
                            // empty list, goes to the front.
                            this._midFile.MidiMarkers.Insert(0, value);
                        }
                    }


                    #endregion マーカーリストに追加する。

                    // マーカー情報再表示
                    this.GenerateMidiMarkers();

                    #region Undoオブジェクトの作成、設定

                    List<MidMarker> newmarkers = new List<MidMarker>();
                    // The undo entry gets a clone, so later edits to `value` do not alter it.
                    MidMarker newmk = value.Clone();
                    newmarkers.Add(newmk);
                    AddMidiMarkerUndo undo = new AddMidiMarkerUndo(this, newmarkers);
                    this._undoManager.Push(undo);

                    #endregion Undoオブジェクトの作成、設定

                    this.RefreshToolBarStatus();

                }
            }
        }
        #endregion private void ExecuteInsertMarker()

        /// <summary>
        /// 現在の選択マーカーを削除します。
        /// </summary>
        #region private void ExecuteDeleteMarker()

        private void ExecuteDeleteMarker()
        {
            // MIDIファイルデータが存在していないと表示しない。
            if (this._midFile == null || this._midFile.MidiDataBase == null)
            {
                return;
            }

            if (this._selectMarkerPolygon != null && this._selectMarkerPolygon.Tag != null)
            {
                // `mkr` comes from the polygon's tag, which `GenerateMidiMarkers` set from the
                // marker list.
                MidMarker mkr = this._selectMarkerPolygon.Tag as MidMarker;
                string mkrTxt = CombineMarkerEventText(mkr.Text, mkr.Color, mkr.MarkerType, mkr.Track);
                this._projectService.DeleteMarker(this._midFile, mkrTxt, mkr.AbsoluteTime);

                #region マーカーリストから削除する。

                if (this._midFile != null)
                {
                    for (int index = 0; index < this._midFile.MidiMarkers.Count; index++)
                    {
                        MidMarker m = this._midFile.MidiMarkers[index];
                        // Reference equality means only the exact object behind the polygon is
                        // removed, even if another marker has identical fields.
                        if (m == mkr)
                        {
                            this._midFile.MidiMarkers.RemoveAt(index);

                            #region Undoオブジェクトの作成、設定
                            List<MidMarker> delmarkers = new List<MidMarker>();
                            MidMarker delmk = m.Clone();
                            delmarkers.Add(delmk);
                            // The undo entry is pushed only when the marker was actually found and
                            // removed.
                            DeleteMidiMarkerUndo undo = new DeleteMidiMarkerUndo(this, delmarkers);
                            this._undoManager.Push(undo);
                            #endregion Undoオブジェクトの作成、設定

                            break;
                        }
                    }
                }

                #endregion マーカーリストから削除する。

                this.GenerateMidiMarkers();
                this.RefreshToolBarStatus();

                // The old polygon was replaced by the redraw, so the selection is cleared and its
                // notification raised.
                this._selectMarkerPolygon = null;
                this.RaisePropertyChanged("HasSelectMidiMarker");
            }
        }

        #endregion private void ExecuteDeleteMarker()

        /// <summary>
        /// 現在全てのマーカーを削除します。
        /// </summary>
        #region private void ExecuteClearAllMarker()

        private void ExecuteClearAllMarker()
        {
            // MIDIファイルデータが存在していないと表示しない。
            if (this._midFile == null || this._midFile.MidiDataBase == null)
            {
                return;
            }

            // 全てのマーカーを削除する。
            {
                // The file's markers are removed first, but `MidiMarkers` is still intact, so the
                // undo snapshot below can clone every marker.
                this._projectService.RemoveAllMarker(this._midFile);

                if (this._midFile != null)
                {
                    #region Undoオブジェクトの作成、設定
                    List<MidMarker> delmarkers = new List<MidMarker>();
                    foreach (MidMarker mk in this._midFile.MidiMarkers)
                    {
                        MidMarker delmk = mk.Clone();
                        delmarkers.Add(delmk);
                    }
                    DeleteMidiMarkerUndo undo = new DeleteMidiMarkerUndo(this, delmarkers);
                    this._undoManager.Push(undo);
                    #endregion Undoオブジェクトの作成、設定

                    // The list is cleared only after the snapshot is taken; reversing these steps
                    // would leave an empty undo entry.
                    this._midFile.MidiMarkers.Clear();
                }
                this.GenerateMidiMarkers();
                this.RefreshToolBarStatus();

                this._selectMarkerPolygon = null;
                this.RaisePropertyChanged("HasSelectMidiMarker");
            }
        }

        #endregion private void ExecuteClearAllMarker()

        /// <summary>
        /// 現在の選択マーカーを編集します。
        /// </summary>
        #region private void ExecuteEditMarker()

        private void ExecuteEditMarker()
        {

            if (this._selectMarkerPolygon != null && this._selectMarkerPolygon.Tag != null)
            {
                MidMarker mkr = this._selectMarkerPolygon.Tag as MidMarker; // 変更前マーカー
                string mkrTxt = CombineMarkerEventText(mkr.Text, mkr.Color, mkr.MarkerType, mkr.Track);

                MidiLocation loc = ((AbstractNyquestMidiFile)this._midFile.MidiDataBase).TickToLocation(mkr.AbsoluteTime);
                // The dialog is prefilled from the selected marker; a null result leaves
                // everything unchanged.
                MidMarker editedMkr = this._dialogService.EditMidiMarker(mkr.Text, loc.Measure, loc.Beat, loc.Tick, mkr.Color, this._icSeries, mkr.MarkerType, mkr.Track, this._midFile.MidiDataBase);
                if (editedMkr != null)
                {
                    // 変更した小節：拍：Tickを絶対時刻（Tick）に変換する。
                    editedMkr.AbsoluteTime = MidiUtility.MbtToTick(this._midFile.MidiDataBase, editedMkr.Measure, editedMkr.Beat, editedMkr.Tick);

                    // MidiEventを編集
                    string editedMkrTxt = CombineMarkerEventText(editedMkr.Text, editedMkr.Color, editedMkr.MarkerType, editedMkr.Track);
                    // The old text and time identify the existing event, which is then given the
                    // edited text and time.
                    this._projectService.EditMarkerProperties(this._midFile, mkrTxt, mkr.AbsoluteTime, editedMkrTxt, editedMkr.AbsoluteTime);

                    #region マーカーリスト変更を反映する。

                    if (this._midFile != null)
                    {
                        for (int index = 0; index < this._midFile.MidiMarkers.Count; index++)
                        {
                            MidMarker m = this._midFile.MidiMarkers[index];
                            if (m == mkr)
                            {
                                #region マーカー編集Undoオブジェクトの作成、設定

                                // Clones are taken before any field is copied into `m`, so undo
                                // keeps the pre-edit values.
                                MidMarker oldmarkers = mkr.Clone();
                                MidMarker newmarkers = editedMkr.Clone();
                                ChangeMidiMarkerUndo undo = new ChangeMidiMarkerUndo(this, oldmarkers, newmarkers);
                                this._undoManager.Push(undo);

                                #endregion マーカー編集Undoオブジェクトの作成、設定

                                // Fields are copied onto the existing object instead of replacing
                                // it, so anything still holding a reference to it sees the edit.
                                m.MarkerType = editedMkr.MarkerType;
                                m.Track = editedMkr.Track;
                                m.Text = editedMkr.Text;
                                m.Color = editedMkr.Color;
                                m.AbsoluteTime = editedMkr.AbsoluteTime;
                                m.Measure = editedMkr.Measure;
                                m.Beat = editedMkr.Beat;
                                m.Tick = editedMkr.Tick;
                                m.Remark = editedMkr.Remark;

                                break;
                            }
                        }

                        // Re-sorting is needed because the edit may have changed the marker's
                        // time.
                        var list = this._midFile.MidiMarkers.OrderBy(i => i.AbsoluteTime);
                        this._midFile.MidiMarkers = new ObservableCollection<MidMarker>(list);

                    }

                    #endregion マーカーリスト変更を反映する。

                    this.GenerateMidiMarkers();
                    this.RefreshToolBarStatus();


                }

            }
        }

        #endregion private void ExecuteEditMarker()

        /// <summary>
        /// 2つのNoteEventの時刻を比較し、比較結果を返す。
        /// </summary>
        /// <param name="ev1">比較対象１（タイプ：<see cref="NoteEvent"/>）</param>
        /// <param name="ev2">比較対象２（タイプ：<see cref="NoteEvent"/>）</param>
        /// <returns>
        /// 比較結果
        /// 比較対象１の時刻が比較対象２の時刻より小さい場合負の整数
        /// 比較対象１の時刻が比較対象２の時刻と等しい場合0 
        /// 比較対象１の時刻が比較対象２より大きい場合正の整数 
        /// </returns>
        #region private static int CompareAbsoluteTime(NoteEvent ev1, NoteEvent ev2)

        private static int CompareAbsoluteTime(NoteEvent ev1, NoteEvent ev2)
        {
            // A null on either side returns 0, treating the pair as equal; otherwise the result is
            // -1, 0 or 1 by `AbsoluteTime`.
            int ret = 0;
            if (ev1 == null)
            {
                return ret;
            }
            if (ev2 == null)
            {
                return ret;
            }

            if (ev1.AbsoluteTime != ev2.AbsoluteTime)
            {
                if (ev1.AbsoluteTime < ev2.AbsoluteTime)
                {
                    ret = -1;
                }
                else
                {
                    ret = 1;
                }

            }
            return ret;
        }

        #endregion private static int CompareAbsoluteTime(NoteEvent ev1, NoteEvent ev2)
    }
}
