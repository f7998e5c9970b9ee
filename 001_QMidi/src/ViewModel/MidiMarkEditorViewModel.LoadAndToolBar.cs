/*
 * Loads a MIDI file into the marker editor and sets up its toolbars. It resets the timeline, zoom
 * and undo state, then rebuilds the file's marker list from the database's marker text events.
 * Old-format marker texts are rewritten in place, and remarks from the previous markers are
 * carried over. It then regenerates the viewer, ruler and scroll bars and scrolls to the first
 * note. `GenerateMidiMarkEditorContent` resets `_startTicks` and the zoom, so
 * `EnsureStartNoteVisible` has to run after it. The toolbar helpers fill the choice lists that the
 * marker-insert controls bind to, based on `_icSeries` and `_markerType`.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Audio.Midi;
using Nyquest.Tools;
using Nyquest.Undo;
using Q_Midi.Converters;
using Q_Midi.Model;
using Q_Midi.Properties;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Q_Midi.ViewModel
{
    public partial class MidiMarkEditorViewModel : ViewModelBase
    {
        #region Event Handler
        /// <summary>
        /// Handles an open-file request from the communicating service. Playback is stopped first,
        /// even when the request is then ignored because it is null or names the file already
        /// loaded. Otherwise the view state and undo history are reset and the marker list is
        /// rebuilt from the file's marker events.
        /// </summary>
        void CommunicatingService_OpenMidFile(object sender, MidiFileEventArgs e)
        {
            ExecuteStopMidi();

            if (e.MidFile == null)
            {
                return;
            }
            // Opening a file whose FilePath equals the current one keeps the current scroll
            // position, zoom and undo history untouched.
            if ((_midFile != null) && 
                (e.MidFile != null) && 
                _midFile.FilePath == e.MidFile.FilePath)
            {
                return;
            }
            // タイムライン表示を初期化
            _startTicks = 0;
            _cursorLineTicks = 0;
            _cursorLinePosX = 0;
            _hRulerPixelsPerTick = 1;
            _pianoKeyZoomRatio = 1;
            _noteEndTick = 0;

            // Each loaded file gets a fresh undo history with capacity int.MaxValue. CanUndo and
            // CanRedo are raised so the bound buttons disable at once.
            _undoManager = new UndoManager(int.MaxValue);
            RaisePropertyChanged("CanUndo");
            RaisePropertyChanged("CanRedo");

            _midFile = e.MidFile;

            if (_midFile != null)
            {
                MidFileName = Path.GetFileName(_midFile.FilePath);

                // The database is parsed only when the file object does not already carry one. A
                // database that is already attached, including any marker texts rewritten by an
                // earlier load, is reused as is.
                if (_midFile.MidiDataBase == null)
                {
                    // 音符情報を補足する
                    Nyquest.Audio.Midi.NormalMidiFile db = new Nyquest.Audio.Midi.NormalMidiFile(_midFile.FilePath);
                    _midFile.MidiDataBase = db;
                }

                // `_noteEndTick` becomes the latest note end over every track. For example, a note
                // at tick 960 with length 480 ends at 1440, and this wins unless some note ends
                // later.
                foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                {
                    foreach (NoteOnEventInfo noteOn in pair.Value)
                    {
                        if (noteOn.AbsoluteTime + noteOn.NoteLength > _noteEndTick)
                        {
                            _noteEndTick = noteOn.AbsoluteTime + noteOn.NoteLength;
                        }
                    }
                }

                List<MidMarker> newMarkerList = new List<MidMarker>();
                // NY8L files use a different marker parser. Events for which either parser returns
                // null get no MidMarker, but they stay in the database.
                if (_icSeries == IcSeries.NY8L)
                {
                    foreach (Nyquest.Audio.Midi.TextEvent ev in _midFile.MidiDataBase.MarkerEvents)
                    {
                        MidMarker mark = MarkerUtility.GenerateNy8LSupportedMark(ev.Text, ev.AbsoluteTime);
                        if (mark != null)
                        {
                            newMarkerList.Add(mark);
                            // Ny8Lサポートのマーカー文字列を新フォーマットに継ぎ足す
                            if (!ev.Text.Contains("-"))
                            {
                                // The rewrite changes the TextEvent held by the database itself.
                                // From here on, that event carries the text produced by
                                // CombineMarkerEventText, which is the form the undo and redo
                                // methods build when they look markers up.
                                string newText = CombineMarkerEventText(mark.Text, mark.Color, mark.MarkerType, mark.Track);
                                ev.Text = newText;
                            }
                        }
                    }
                }
                else
                {
                    foreach (Nyquest.Audio.Midi.TextEvent ev in _midFile.MidiDataBase.MarkerEvents)
                    {
                        MidMarker mark = MarkerUtility.GenerateMusicMark(ev.Text, ev.AbsoluteTime);
                        if (mark != null)
                        {
                            newMarkerList.Add(mark);
                            // 古いフォーマットのマーカー文字列を新フォーマットに継ぎ足す
                            if (!ev.Text.Contains("-"))
                            {
                                string newText = CombineMarkerEventText(mark.Text, mark.Color, mark.MarkerType, mark.Track);
                                ev.Text = newText;
                            }
                        }
                    }
                }
                // 新しく作られたMidMarkerインスタンスに備考文字列を移す。
                // （新しく作られたオブジェクトが備考情報以外は情報を持っているはず）
                for (int m = 0; m < newMarkerList.Count; m++)
                {
                    // Copies a remark only when all five fields match an old marker, and the first
                    // match wins. With no match, the new marker keeps whatever Remark the parser
                    // gave it.
                    MidMarker newMark = newMarkerList[m];
                    for (int i = 0; i < _midFile.MidiMarkers.Count; i++)
                    {
                        MidMarker oldMark = _midFile.MidiMarkers[i];
                        if (oldMark.MarkerType == newMark.MarkerType &&
                            oldMark.Track == newMark.Track &&
                            oldMark.Text == newMark.Text &&
                            oldMark.Color == newMark.Color &&
                            oldMark.AbsoluteTime == newMark.AbsoluteTime)
                        {
                            newMark.Remark = oldMark.Remark;
                            break;
                        }
                    }
                }
                // Replace existing markers by a new marker list.
                _midFile.MidiMarkers.Clear();
                // Markers are added in MarkerEvents order. Clear and Add work on the same
                // collection instance, so anything bound to MidiMarkers sees the change.
                for (int m = 0; m < newMarkerList.Count; m++)
                {
                    _midFile.MidiMarkers.Add(newMarkerList[m]);
                }

                // GenerateMidiMarkEditorContent resets `_startTicks` and the zoom to their
                // defaults. EnsureStartNoteVisible must follow it, or the view would stay at tick
                // 0.
                RaisePropertyChanged("HRulerWidth");
                GenerateMidiMarkEditorContent();

                EnsureStartNoteVisible();

                // Reads the tempo at `_cursorLineTicks`, which was reset to 0 above, so the
                // toolbar shows the opening tempo.
                RefreshMidiTempo();
            }

            RefreshPianoKeyStatus();
            RefreshPlayToolBarStatus();
        }

        /// <summary>
        /// Adds the column resize offset to both the ruler width and the note viewer width. The
        /// change is applied only if the ruler stays wider than 0, and the viewer width is clamped
        /// to at least 1. Example: with a ruler of 300 and a viewer of 500, an offset of -200 gives
        /// 100 and 300, while an offset of -350 changes nothing.
        /// </summary>
        void CommunicatingService_MainFormColumn2SizeChanged(object sender, ColumnSizeChangedEventArgs e)
        {
            if (_hRulerSize.Width + e.Offset > 0)
            {
                _hRulerSize = new Size(_hRulerSize.Width + e.Offset, _hRulerSize.Height);
                double width = _midiNoteViewerSize.Width + e.Offset;
                width = (width > 0) ? width : 1;
                _midiNoteViewerSize = new Size(width, _midiNoteViewerSize.Height);
            }
        }
        #endregion
        #region Private Method
#pragma warning disable IDE0051 // 使用されていないプライベート メンバーを削除
        /// <summary>
        /// Measures the rendered size of a TextBlock's text with its own font family, style,
        /// weight, stretch and size, using the current UI culture and left-to-right flow.
        /// </summary>
        Size MeasureString(TextBlock textBlock)
        {
            FormattedText text = new FormattedText(
                textBlock.Text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black);

            return new Size(text.Width, text.Height);
        }
#pragma warning restore IDE0051 // 使用されていないプライベート メンバーを削除
        /// <summary>
        /// Returns the time signature in effect at absoluteTime. It scans TimeSignatures from the
        /// end and takes the first entry whose Offset is not after absoluteTime, which relies on
        /// the list being in ascending Offset order. With no database, or no entry that applies,
        /// BeatPerMeasure stays 4.
        /// </summary>
        ChangeSignatureEvent GetChangeSignatureEvent(Int64 absoluteTime)
        {
            ChangeSignatureEvent evTsc = new ChangeSignatureEvent() { BeatPerMeasure = 4 };
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                evTsc.TickPerBeat = _midFile.MidiDataBase.DeltaTicksPerQuarterNote; // default value : 480

                // 拍子情報を探す
                for (int i = _midFile.MidiDataBase.TimeSignatures.Count - 1; i >= 0; i--)
                {
                    TimeSignature tsc = _midFile.MidiDataBase.TimeSignatures[i];
                    if (absoluteTime >= tsc.Offset)
                    {
                        evTsc.BeatPerMeasure = tsc.Numerator;
                        // The denominator is stored as a power-of-two exponent, as in the MIDI
                        // time signature event. For 6/8 the exponent is 3, giving 2^3 = 8, and at
                        // 480 ticks per quarter each beat is 480 * 4 / 8 = 240 ticks.
                        int denominater = (int)Math.Pow(2, tsc.Denominator);
                        evTsc.TickPerBeat = (int)(_midFile.MidiDataBase.DeltaTicksPerQuarterNote * (4.0 / denominater));

                        break;
                    }
                }
            }

            return evTsc;
        }
        /// <summary>
        /// Rebuilds the whole editor for the loaded file. It resets the start tick, cursor and
        /// zoom, then halves pixels-per-tick until one measure fits the viewer width. Example: with
        /// 480 ticks per beat, 4 beats and an 800 px viewer, 1 gives 1920 px, 0.5 gives 960 px, and
        /// 0.25 gives 480 px, which fits.
        /// </summary>
        void GenerateMidiMarkEditorContent()
        {
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                // カーソル開始位置を初期化
                _startTicks = 0;
                _cursorLineTicks = 0;

                _hRulerPixelsPerTick = 1;
                _pianoKeyZoomRatio = 1;

                // 拍子情報を探す
                int rulerMeassure = _midFile.MidiDataBase.TickToLocation(_startTicks).Measure;
                ChangeSignatureEvent evTsc = GetChangeSignatureEvent(_startTicks);

                // The beat width is taken at `_startTicks` (0 here), so the fit is judged against
                // the first time signature only.
                double beatWidth = TickToWidth(evTsc.TickPerBeat);
                if (beatWidth * evTsc.BeatPerMeasure > _midiNoteViewerSize.Width)
                {
                    for (; beatWidth * evTsc.BeatPerMeasure > _midiNoteViewerSize.Width; beatWidth = TickToWidth(evTsc.TickPerBeat))
                    {
                        _hRulerPixelsPerTick /= 2;
                    }
                }

                // 挿入ノートビューを生成
                GenerateMidiNoteViewer();

                // ルーラーの表示、最小値、最大値をセットする
                GenerateHRulerContent();
                _hScrollBarMinimum = 0;
                _hScrollBarMaximum = GenerateHScrollBarMaxValue();

                // The viewport is measured in ticks: viewer width divided by pixels-per-tick. For
                // example, 800 px at 0.25 gives 3200 ticks.
                _hScrollBarViewportSize = _midiNoteViewerSize.Width * (1.0 / _hRulerPixelsPerTick);
                _hScrollBarValue = 0;
                RaisePropertyChanged("HScrollBarMinimum");
                RaisePropertyChanged("HScrollBarMaximum");
                RaisePropertyChanged("HScrollBarValue");
                RaisePropertyChanged("HScrollBarViewportSize");

                // トラック設定パネルを生成
                GenerateTrackSettingPanel();

                // ピアノキーの表示、最大値をセットする
                _vScrollBarMaximum = _pianoMaxPitch - _pianoMinPitch;
                RaisePropertyChanged("VScrollBarMaximum");
                VScrollBarValue = 0;
                RefreshVScrollBarMaximum();

                RefreshMidiTempo();
            }
        }
        /// <summary>
        /// Loads the same way as the open-file handler, but only when midiFilePath exists on disk.
        /// The database is always re-parsed, and it is read from `_midFile.FilePath`, so `_midFile`
        /// must already be set before this call. The path argument only supplies the displayed name
        /// and the existence check.
        /// </summary>
        void LoadMidiFile(string midiFilePath)
        {
            ExecuteStopMidi();

            // タイムライン表示を初期化
            _startTicks = 0;
            _cursorLineTicks = 0;
            _cursorLinePosX = 0;
            _hRulerPixelsPerTick = 1;
            _pianoKeyZoomRatio = 1;
            _noteEndTick = 0;

            _undoManager = new UndoManager(int.MaxValue);
            RaisePropertyChanged("CanUndo");
            RaisePropertyChanged("CanRedo");
            
            if (File.Exists(midiFilePath))
            {
                MidFileName = Path.GetFileName(midiFilePath);

                // 音符情報を補足する
                Nyquest.Audio.Midi.NormalMidiFile db = new Nyquest.Audio.Midi.NormalMidiFile(_midFile.FilePath);
                _midFile.MidiDataBase = db;

                foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                {
                    foreach (NoteOnEventInfo noteOn in pair.Value)
                    {
                        if (noteOn.AbsoluteTime + noteOn.NoteLength > _noteEndTick)
                        {
                            _noteEndTick = noteOn.AbsoluteTime + noteOn.NoteLength;
                        }
                    }
                }

                List<MidMarker> newMarkerList = new List<MidMarker>();
                if (_icSeries == IcSeries.NY8L)
                {
                    foreach (Nyquest.Audio.Midi.TextEvent ev in _midFile.MidiDataBase.MarkerEvents)
                    {
                        MidMarker mark = MarkerUtility.GenerateNy8LSupportedMark(ev.Text, ev.AbsoluteTime);
                        if (mark != null)
                        {
                            newMarkerList.Add(mark);
                            // Ny8Lサポートのマーカー文字列を新フォーマットに継ぎ足す
                            if (!ev.Text.Contains("-"))
                            {
                                string newText = CombineMarkerEventText(mark.Text, mark.Color, mark.MarkerType, mark.Track);
                                ev.Text = newText;
                            }
                        }
                    }
                }
                else
                {
                    foreach (Nyquest.Audio.Midi.TextEvent ev in _midFile.MidiDataBase.MarkerEvents)
                    {
                        MidMarker mark = MarkerUtility.GenerateMusicMark(ev.Text, ev.AbsoluteTime);
                        if (mark != null)
                        {
                            newMarkerList.Add(mark);
                            // 古いフォーマットのマーカー文字列を新フォーマットに継ぎ足す
                            if (!ev.Text.Contains("-"))
                            {
                                string newText = CombineMarkerEventText(mark.Text, mark.Color, mark.MarkerType, mark.Track);
                                ev.Text = newText;
                            }
                        }
                    }
                }
                // 新しく作られたMidMarkerインスタンスに備考文字列を移す。
                // （新しく作られたオブジェクトが備考情報以外は情報を持っているはず）
                for (int m = 0; m < newMarkerList.Count; m++)
                {
                    MidMarker newMark = newMarkerList[m];
                    for (int i = 0; i < _midFile.MidiMarkers.Count; i++)
                    {
                        MidMarker oldMark = _midFile.MidiMarkers[i];
                        if (oldMark.MarkerType == newMark.MarkerType &&
                            oldMark.Track == newMark.Track &&
                            oldMark.Text == newMark.Text &&
                            oldMark.Color == newMark.Color &&
                            oldMark.AbsoluteTime == newMark.AbsoluteTime)
                        {
                            newMark.Remark = oldMark.Remark;
                            break;
                        }
                    }
                }
                // Replace existing markers by a new marker list.
                _midFile.MidiMarkers.Clear();
                foreach (MidMarker newMark in newMarkerList)
                {
                    _midFile.MidiMarkers.Add(newMark);
                }

                // The same regenerate-then-scroll order as the handler. Here the piano key and
                // toolbar refreshes happen only when the file exists.
                RaisePropertyChanged("HRulerWidth");
                GenerateMidiMarkEditorContent();

                EnsureStartNoteVisible();

                RefreshMidiTempo();

                RefreshPianoKeyStatus();
                RefreshPlayToolBarStatus();
            }
        }
        /// <summary>
        /// Returns the editor to its empty state: playback stopped, fresh undo history, the name
        /// "MIDI", no file, zoom 1, and zero scroll values. The grid generators in this class clear
        /// their line lists and add nothing when `_midFile` is null, so the views come out empty.
        /// </summary>
        void Clear()
        {
            ExecuteStopMidi();

            _undoManager = new UndoManager(int.MaxValue);
            RaisePropertyChanged("CanUndo");
            RaisePropertyChanged("CanRedo");

            MidFileName = "MIDI";
            _midFile = null;

            _hRulerPixelsPerTick = 1;

            MidiNoteLocation = string.Empty;
            MidiNotePitch = string.Empty;
            GenerateMidiNoteViewer();

            // ルーラーの表示、最小値、最大値をセットする
            GenerateHRulerContent();
            _hScrollBarViewportSize = 0;
            _hScrollBarMaximum = 0;
            _hScrollBarValue = 0;
            RaisePropertyChanged("HScrollBarMaximum");
            RaisePropertyChanged("HScrollBarValue");
            RaisePropertyChanged("HScrollBarViewportSize");

            // トラック設定パネルを生成
            GenerateTrackSettingPanel();

            // ピアノキーの表示、最大値をセットする
            _vScrollBarViewportSize = 0;
            _vScrollBarMaximum = 0;
            _vScrollBarValue = 0;
            RaisePropertyChanged("VScrollBarMaximum");
            RaisePropertyChanged("VScrollBarValue");
            RaisePropertyChanged("VScrollBarViewportSize");

            _pianoKeyStartPosition = 0;
            GeneratePianoRoll();
            RefreshPianoKeyStatus();
            RefreshPlayToolBarStatus();
        }
        /// <summary>
        /// Scrolls to the earliest first note among tracks keyed 1 or higher, so track 0 is
        /// skipped. Only each track's element 0 is examined, so each track list is assumed to be in
        /// time order. With no notes, the horizontal scroll goes to tick 0 and the pitch stays at
        /// -1.
        /// </summary>
        void EnsureStartNoteVisible()
        {
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                #region Track
                Int64 minAbsTimeTrack = -1;
                int pitchOnMinAbsTime = -1;
                foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                {
                    if (pair.Key >= 1)
                    {
                        List<NoteOnEventInfo> track = pair.Value;
                        if (track.Count > 0)
                        {
                            NoteOnEventInfo noteOnEvent = track[0];
                            if (minAbsTimeTrack == -1)
                            {
                                minAbsTimeTrack = noteOnEvent.AbsoluteTime;
                                pitchOnMinAbsTime = noteOnEvent.NoteNumber;
                            }
                            else
                            {
                                if (noteOnEvent.AbsoluteTime < minAbsTimeTrack)
                                {
                                    minAbsTimeTrack = noteOnEvent.AbsoluteTime;
                                    pitchOnMinAbsTime = noteOnEvent.NoteNumber;
                                }
                            }
                        }
                    }
                }
                if (minAbsTimeTrack == -1)
                {
                    _startTicks = 0;
                }
                else
                {
                    _startTicks = minAbsTimeTrack;
                }
                _hScrollBarValue = _startTicks;

                // Centres the first note's pitch vertically. contentNumber is the number of 12 px
                // rows at zoom 1. Example: a pitch span of 87 with pitch 60 gives 27, and a 240 px
                // viewer gives 20 rows, so the value is 27 - 10 = 17. The result is clamped to the
                // range 0 to VScrollBarMaximum, which also covers the no-note case, where the
                // pitch is -1.
                double vScrollBarValue = _pianoMaxPitch - _pianoMinPitch - pitchOnMinAbsTime;
                double contentNumber = _midiNoteViewerSize.Height / 12.0;
                if (vScrollBarValue - (int)(contentNumber / 2.0) < 0)
                {
                    _vScrollBarValue = 0;
                }
                else
                {
                    vScrollBarValue = vScrollBarValue - (int)(contentNumber / 2.0);
                    if (vScrollBarValue > VScrollBarMaximum)
                    {
                        vScrollBarValue = VScrollBarMaximum;
                    }
                    _vScrollBarValue = vScrollBarValue;
                }

                RaisePropertyChanged("HScrollBarValue");
                RaisePropertyChanged("VScrollBarValue");
                // The piano key position must be derived from the new scroll value before the
                // piano roll, note viewer and ruler are regenerated, because they position their
                // content from it.
                _pianoKeyStartPosition = VScrollBarValueToPosY(_vScrollBarValue);

                GeneratePianoRoll();
                GenerateMidiNoteViewer();
                GenerateHRulerContent();
                #endregion
            }
        }
        /// <summary>
        /// Fills the insert toolbar choices. The pitch list runs inclusively from the supported
        /// minimum to the supported maximum. NX1, and NY5Plus projects of type Lite, use their own
        /// bounds. The first entry of each list is preselected, so `_markerNumberMax` must be at
        /// least 1 when this runs. Track choices start as 1 and 2.
        /// </summary>
        void InitializeToolBar()
        {
            // 挿入制御部
            _insertMarkerTypeItems = new ObservableCollection<string>() { "By Beat", "By Note (With Mute)", "By Note (Without Mute)", "By Pitch" };
            _noteTypeItems = new ObservableCollection<string>() { "Whole Note", "Half Note", "Quarter Note", "Eighth Note", "Sixteenth Note", "Thirsty-Second Note" };
            _noteTypeItem = _noteTypeItems[0];

            // 音程の調整
            _pitchItems = new ObservableCollection<string>();

            int minPitch = PitchUtility.SupportedMinPitchNumber;
            int maxPitch = PitchUtility.SupportedMaxPitchNumber;
            if (_icSeries == IcSeries.NX1)
            {
                minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
                maxPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (_icSeries == IcSeries.NY5Plus)
            {
                if (((_projectService.GetCurrentDemoSetting()) as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }
            }
            for (int i = minPitch; i <= maxPitch; i++)
            {
                string pitchName = Converters.PitchTable.GetPitchStringByIntFromExtendPitchTable(i);
                _pitchItems.Add(pitchName);
            }
            _insertMarkerPitch = _pitchItems[0];

            // マーカーパネルの制御
            _markerItems = new ObservableCollection<string>();

            for (int i = 1; i <= _markerNumberMax; i++)
            {
                string markerName = "M" + i;
                _markerItems.Add(markerName);
            }
            _marker = _markerItems[0];

            // トラックの値
            _trackItems = new ObservableCollection<int>() { 1, 2 };
            _track = 1;
        }
        /// <summary>
        /// Appends 24 colour items to `_markerColorItems` without clearing it first. The item at
        /// index 3 (Blue, when the collection starts empty) is marked selected and becomes both the
        /// apply item and the current marker colour.
        /// </summary>
        void InitialMarkerColorGroup()
        {
            List<SolidColorBrush> initialMarkerColors = new List<SolidColorBrush>()
            {
                Brushes.LightGray,
                Brushes.Orange,
                Brushes.Aquamarine,
                Brushes.Blue,
                Brushes.Fuchsia,
                Brushes.Green,
                Brushes.GreenYellow,
                Brushes.HotPink,
                Brushes.LightBlue,
                Brushes.LightGreen,
                Brushes.LightPink,
                Brushes.Lime,
                Brushes.Navy,
                Brushes.Pink,
                Brushes.Purple,
                Brushes.Red,
                Brushes.RoyalBlue,
                Brushes.SeaGreen,
                Brushes.SkyBlue,
                Brushes.Tomato,
                Brushes.Violet,
                Brushes.Wheat,
                Brushes.Yellow,
                Brushes.YellowGreen
            };

            for (int i = 0; i < initialMarkerColors.Count; i++)
            {
                MarkerColorItem item = new MarkerColorItem();
                item.MarkerColor = initialMarkerColors[i];
                _markerColorItems.Add(item);
            }

            if (_markerColorItems.Count > 0)
            {
                MarkerColorItem item = _markerColorItems[3];
                item.Selected = true;
                _applyMarkerColorItem = item;
                _markerColor = item.MarkerColor.Color;
            }
        }
        /// <summary>
        /// Sets the track choices for `_markerType`. Envelope and music markers use tracks 1 and 2,
        /// and instrument markers use track 3 only. Any other type leaves the lists unchanged, but
        /// both notifications are still raised.
        /// </summary>
        void RefreshTrackItems()
        {
            if (_markerType == MarkerType.EnvelopeMarker)
            {
                _trackItems = new ObservableCollection<int>() { 1, 2 };
                _track = 1;
            }
            else if (_markerType == MarkerType.InstrumentMarker)
            {
                _trackItems = new ObservableCollection<int>() { 3 };
                _track = 3;
            }
            else if (_markerType == MarkerType.MusicMarker)
            {
                _trackItems = new ObservableCollection<int>() { 1, 2 };
                _track = 1;
            }

            RaisePropertyChanged("TrackItems");
            RaisePropertyChanged("Track");
        }
        /// <summary>
        /// Rebuilds the marker name choices. Envelope markers get E0 to E15 and instrument markers
        /// get I0 to I15. Every other type gets M1 to M{max}, where max depends on whether the
        /// series is NY5Plus. The first name is preselected, which requires at least one entry.
        /// </summary>
        void RefreshMarkerItems()
        {
            if (_icSeries == IcSeries.NY5Plus)
            {
                _markerNumberMax = _ny5PlusMarkerNumberMax;
            }
            else
            {
                _markerNumberMax = _midiMarkerNumberMax;
            }

            _markerItems.Clear();
            if (_markerType == MarkerType.EnvelopeMarker)
            {
                for (int i = 0; i < 16; i++)
                {
                    _markerItems.Add("E" + i);
                }
                _marker = _markerItems[0];
            }
            else if (_markerType == MarkerType.InstrumentMarker)
            {
                for (int i = 0; i < 16; i++)
                {
                    _markerItems.Add("I" + i);
                }
                _marker = _markerItems[0];
            }
            else
            {
                for (int i = 1; i <= _markerNumberMax; i++)
                {
                    _markerItems.Add("M" + i);
                }
                _marker = _markerItems[0];
            }

            RaisePropertyChanged("MarkerItems");
            RaisePropertyChanged("InsertMarker");
        }
        /// <summary>
        /// Shows the tempo at the cursor tick, rounded half up. For example, 119.5 shows as 120 and
        /// 120.4 shows as 120. If no tempo event is found, `_midiTempo` keeps its previous value,
        /// and with no file it becomes 0. MidiTempo is raised in every case.
        /// </summary>
        void RefreshMidiTempo()
        {
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                TempoEvent tempoEvent = _midFile.MidiDataBase.FindTempoEvent(_cursorLineTicks);
                if (tempoEvent != null)
                {
                    // 小数点がある場合は四捨五入して表示する
                    if (tempoEvent.Tempo % 1 != 0)
                    {
                        _midiTempo = (int)(tempoEvent.Tempo + 0.5);
                    }
                    else
                    {
                        _midiTempo = (int)tempoEvent.Tempo;
                    }
                }
            }
            else
            {
                _midiTempo = 0;
            }
            RaisePropertyChanged("MidiTempo");
        }
        /// <summary>
        /// Opens the colour picker popup passed in by the command.
        /// </summary>
        void ExecuteSetMarkerColor(Popup pop)
        {
            pop.IsOpen = true;
        }
        #endregion
    }
}
