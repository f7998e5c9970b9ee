/*
 * The marker editor's commands, the handlers the constructor subscribes to the project and
 * communicating services, the note viewer and track settings panel generators, zooming, undo and
 * redo, MIDI playback that moves the cursor line, and simulation to a wave file that is played
 * from the cursor.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using NAudio.Wave;
using Nyquest.Audio.Midi;
using Q_Midi.Converters;
using Q_Midi.Model;
using Q_Midi.Player;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Q_Midi.ViewModel
{
    public partial class MidiMarkEditorViewModel : ViewModelBase
    {
        #region 命令
        /// <summary>
        /// Each command is created on first access and kept in its backing field, so every binding
        /// to the same property gets the same RelayCommand instance.
        /// </summary>
        public RelayCommand<Popup> SetMarkerColorCommand => _setMarkerColor ?? (_setMarkerColor = new RelayCommand<Popup>(ExecuteSetMarkerColor));
        public RelayCommand InsertMarkByMethodCommand => _insertMarkByMethod ?? (_insertMarkByMethod = new RelayCommand(ExecuteInsertMarkerByMethod));
        public RelayCommand<MouseButtonEventArgs> MarkerColorItemMouseDownCommand => _markerColorItemMouseDown ?? (_markerColorItemMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorItemMouseDown));
        public RelayCommand<MouseWheelEventArgs> MidiPianoRollMouseWheelCommand => _midiPianoRollMouseWheel ?? (_midiPianoRollMouseWheel = new RelayCommand<MouseWheelEventArgs>(ExecuteMidiPianoRollMouseWheel));
        public RelayCommand<SizeChangedEventArgs> VScrollBarSizeChangedCommand => _vScrollBarSizeChanged ?? (_vScrollBarSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteVScrollBarSizeChanged));
        public RelayCommand<ScrollEventArgs> VScrollBarScrollCommand => _vScrollBarScroll ?? (_vScrollBarScroll = new RelayCommand<ScrollEventArgs>(ExecuteVScrollBarScroll));
        public RelayCommand<SizeChangedEventArgs> HScrollBarSizeChangedCommand => _hScrollBarSizeChanged ?? (_hScrollBarSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteHScrollBarSizeChanged));
        public RelayCommand<ScrollEventArgs> HScrollBarScrollCommand => _hScrollBarScroll ?? (_hScrollBarScroll = new RelayCommand<ScrollEventArgs>(ExecuteHScrollBarScroll));
        public RelayCommand<SizeChangedEventArgs> HRulerSizeChangedCommand => _hRulerSizeChanged ?? (_hRulerSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteHRulerSizeChanged));
        public RelayCommand<MouseEventArgs> HRulerMouseEnterCommand => _hRulerMouseEnter ?? (_hRulerMouseEnter = new RelayCommand<MouseEventArgs>(ExecuteHRulerMouseEnter));
        public RelayCommand<MouseButtonEventArgs> EditMarkerAreaMouseDownCommand => _editMarkerAreaMouseDown ?? (_editMarkerAreaMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteEditMarkerAreaMouseDown));
        public RelayCommand<MouseEventArgs> EditMarkerAreaMouseMoveCommand => _editMarkerAreaMouseMove ?? (_editMarkerAreaMouseMove = new RelayCommand<MouseEventArgs>(ExecuteEditMarkerAreaMouseMove));
        public RelayCommand<MouseButtonEventArgs> EditMarkerAreaMouseUpCommand => _editMarkerAreaMouseUp ?? (_editMarkerAreaMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteEditMarkerAreaMouseUp));
        public RelayCommand<MouseButtonEventArgs> EditMarkerAreaMouseDoubleClickCommand => _editMarkerAreaMouseDoubleClick ?? (_editMarkerAreaMouseDoubleClick = new RelayCommand<MouseButtonEventArgs>(ExecuteEditMarkerAreaMouseDoubleClick));
        public RelayCommand InsertMarkerCommand => _insertMarker ?? (_insertMarker = new RelayCommand(ExecuteInsertMarker));
        public RelayCommand DeleteMarkerCommand => _deleteMarker ?? (_deleteMarker = new RelayCommand(ExecuteDeleteMarker));
        public RelayCommand ClearAllMarkerCommand => _clearAllMarker ?? (_clearAllMarker = new RelayCommand(ExecuteClearAllMarker));
        public RelayCommand EditMarkerCommand => _editMarker ?? (_editMarker = new RelayCommand(ExecuteEditMarker));
        public RelayCommand CustomInsertMarkCommand => _customInsertMark ?? (_customInsertMark = new RelayCommand(ExecuteAdvancedInsertMarker));
        public RelayCommand MarkerListCommand => _markerList ?? (_markerList = new RelayCommand(ExecuteMarkerList));
        public RelayCommand<SizeChangedEventArgs> MidiNoteViewerSizeChangedCommand => _midiNoteViewerSizeChanged ?? (_midiNoteViewerSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteMidiNoteViewerSizeChanged));
        public RelayCommand<MouseEventArgs> MidiNoteViewerMouseEnterCommand => _midiNoteViewerMouseEnter ?? (_midiNoteViewerMouseEnter = new RelayCommand<MouseEventArgs>(ExecuteMidiNoteViewerMouseEnter));
        public RelayCommand<MouseButtonEventArgs> MidiNoteViewerMouseDownCommand => _midiNoteViewerMouseDown ?? (_midiNoteViewerMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMidiNoteViewerMouseDown));
        public RelayCommand<MouseEventArgs> MidiNoteViewerMouseMoveCommand => _midiNoteViewerMouseMove ?? (_midiNoteViewerMouseMove = new RelayCommand<MouseEventArgs>(ExecuteMidiNoteViewerMouseMove));
        /// <summary>
        /// The note viewer's wheel command is built on ExecuteMidiPianoRollMouseWheel, the same
        /// handler as the piano roll's wheel command, so wheel input behaves the same over the
        /// notes and over the keys.
        /// </summary>
        public RelayCommand<MouseWheelEventArgs> MidiNoteViewerMouseWheelCommand => _midiNoteViewerMouseWheel ?? (_midiNoteViewerMouseWheel = new RelayCommand<MouseWheelEventArgs>(ExecuteMidiPianoRollMouseWheel));
        public RelayCommand<ContextMenuEventArgs> MidiNoteViewerContextMenuOpeningCommand => _midiNoteViewerContextMenuOpening ?? (_midiNoteViewerContextMenuOpening = new RelayCommand<ContextMenuEventArgs>(ExecuteMidiNoteViewerContextMenuOpening));
        public RelayCommand MidiNoteViewerEditMidiNotePropertiesCommand => _midiNoteViewerEditMidiNoteProperties ?? (_midiNoteViewerEditMidiNoteProperties = new RelayCommand(ExecuteMidiNoteViewerEditMidiNoteProperties));
        public RelayCommand MidiNoteViewerZoomInHorizontallyCommand => _midiNoteViewerZoomInHorizontally ?? (_midiNoteViewerZoomInHorizontally = new RelayCommand(ExecuteMidiNoteViewerZoomInHorizontally));
        public RelayCommand MidiNoteViewerZoomOutHorizontallyCommand => _midiNoteViewerZoomOutHorizontally ?? (_midiNoteViewerZoomOutHorizontally = new RelayCommand(ExecuteMidiNoteViewerZoomOutHorizontally));
        public RelayCommand MidiNoteViewerZoomInVerticallyCommand => _midiNoteViewerZoomInVertically ?? (_midiNoteViewerZoomInVertically = new RelayCommand(ExecuteMidiNoteViewerZoomInVertically));
        public RelayCommand MidiNoteViewerZoomOutVerticallyCommand => _midiNoteViewerZoomOutVertically ?? (_midiNoteViewerZoomOutVertically = new RelayCommand(ExecuteMidiNoteViewerZoomOutVertically));
        public RelayCommand UndoCommand => _undo ?? (_undo = new RelayCommand(ExecuteUndo));
        public RelayCommand RedoCommand => _redo ?? (_redo = new RelayCommand(ExecuteRedo));
        public RelayCommand SimulationCommand => _simulation ?? (_simulation = new RelayCommand(ExecuteSimulation));
        public RelayCommand<MouseButtonEventArgs> PreviewMouseDownCommand => _previewMouseDown ?? (_previewMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecutePreviewMouseDown));
        public RelayCommand GoToStartCommand => _goToStart ?? (_goToStart = new RelayCommand(ExecuteGoToStart));
        public RelayCommand GoToEndCommand => _goToEnd ?? (_goToEnd = new RelayCommand(ExecuteGoToEnd));
        public RelayCommand<Line> PlayMidiCommand => _playMidi ?? (_playMidi = new RelayCommand<Line>(ExecutePlayMidi));
        public RelayCommand StopMidiCommand => _stopMidi ?? (_stopMidi = new RelayCommand(ExecuteStopMidi));
        public RelayCommand<Line> HotkeyPlayMidiCommand => _hotkeyPlayMidi ?? (_hotkeyPlayMidi = new RelayCommand<Line>(ExecuteHotkeyPlayMidi));
        #endregion

        #region 属性
        /// <summary>
        /// One zoom step doubles or halves the pixels per tick; a beat stays between a quarter of a
        /// pixel and 16 pixels per 120 ticks.
        /// </summary>
        public bool CanZoomInHorizontally => HaveMidi && _hRulerPixelsPerTick * _hRulerZoomRatio * _midFile.MidiDataBase.DeltaTicksPerQuarterNote / 120 <= 16;
        /// <summary>
        /// The zoom-out bound mirrors the zoom-in one: pixels per tick divided by the ratio, scaled
        /// to 120 ticks. For example, with 480 ticks per quarter, a ratio of 2 and 0.125 pixels per
        /// tick, this gives 0.0625 × 480 / 120 = 0.25, which still passes. At 0.0625 pixels per
        /// tick the result is 0.125, and zooming out is refused.
        /// </summary>
        public bool CanZoomOutHorizontally => HaveMidi && _hRulerPixelsPerTick / _hRulerZoomRatio * _midFile.MidiDataBase.DeltaTicksPerQuarterNote / 120 >= 0.25;
        /// <summary>
        /// The piano keys grow one key height per step, from 1 up to _pianoKeyZoomMaxCount times.
        /// </summary>
        public bool CanZoomInVertically => HaveMidi && _pianoKeyZoomRatio + 1 <= _pianoKeyZoomMaxCount;
        /// <summary>
        /// The ratio never drops below 1. From 2 the keys may shrink to 1, but from 1 the step
        /// would give 0 and is refused.
        /// </summary>
        public bool CanZoomOutVertically => HaveMidi && _pianoKeyZoomRatio - 1 >= 1;
        #endregion

        #region Event Handler
        /// <summary>
        /// A new IC series changes the toolbar lists, so the series is read again and the shown
        /// MIDI is cleared rather than kept with lists that may no longer fit it.
        /// </summary>
        void ProjectService_IcSeriesChanged(object sender, ProjectEventArgs e)
        {
            RefreshIcSeries();
            Clear();
        }

        void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            RefreshIcSeries();
            Clear();
        }

        void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            Clear();
        }

        /// <summary>
        /// The event can carry several files. Only the one whose FilePath matches the shown file is
        /// used. _midFile is swapped for the event's object before reloading, so later track and
        /// database lookups use the new instance. The search stops at the first match.
        /// </summary>
        void ProjectService_MidiFileChanged(object sender, MidiFileEventArgs e)
        {
            if (_midFile == null)
            {
                return;
            }
            foreach (MidFile midFile in e.MidiFiles)
            {
                if (_midFile.FilePath == midFile.FilePath)
                {
                    _midFile = midFile;
                    LoadMidiFile(midFile.FilePath);
                    break;
                }
            }
        }

        /// <summary>
        /// The view is cleared only when the shown file is among the removed ones. Removing other
        /// files leaves the editor untouched.
        /// </summary>
        void ProjectService_MidiFileRemoved(object sender, MidiFileEventArgs e)
        {
            if (_midFile == null)
            {
                return;
            }
            foreach (MidFile midFile in e.MidiFiles)
            {
                if (_midFile.FilePath == midFile.FilePath)
                {
                    Clear();
                    break;
                }
            }
        }

        /// <summary>
        /// A replacement is handled exactly like a change: the matching object is taken over and
        /// the file is read again from its path.
        /// </summary>
        void ProjectService_MidiFileReplaced(object sender, MidiFileEventArgs e)
        {
            if (_midFile == null)
            {
                return;
            }
            foreach (MidFile midFile in e.MidiFiles)
            {
                if (_midFile.FilePath == midFile.FilePath)
                {
                    _midFile = midFile;
                    LoadMidiFile(midFile.FilePath);
                    break;
                }
            }
        }

        /// <summary>
        /// A missing pack is ignored. Otherwise the view is cleared when the shown file belongs to
        /// the removed pack.
        /// </summary>
        void ProjectService_MidPackFileRemoved(object sender, MidPackFileEventArgs e)
        {
            if (_midFile == null || e.MidPackFile == null)
            {
                return;
            }
            foreach (MidFile midFile in e.MidPackFile.MidFiles)
            {
                if (_midFile.FilePath == midFile.FilePath)
                {
                    Clear();
                    break;
                }
            }
        }

        void ProjectService_MidPackFileChanged(object sender, MidPackFileEventArgs e)
        {
            // When RemoveMidPackFile is set, removal takes precedence and MidPackFile is not
            // examined, even if both are present.
            if (_midFile == null)
            {
                return;
            }
            // 削除された MidPack に表示中のファイルがあれば表示を消し、変更された MidPack にあれば読み直す
            if (e.RemoveMidPackFile != null)
            {
                foreach (MidFile midFile in e.RemoveMidPackFile.MidFiles)
                {
                    if (_midFile.FilePath == midFile.FilePath)
                    {
                        Clear();
                        break;
                    }
                }
            }
            else if (e.MidPackFile != null)
            {
                foreach (MidFile midFile in e.MidPackFile.MidFiles)
                {
                    if (_midFile.FilePath == midFile.FilePath)
                    {
                        _midFile = midFile;
                        LoadMidiFile(midFile.FilePath);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A stop request from elsewhere goes through ExecuteStopMidi. That one path halts the
        /// timer, both kinds of playback, and removes the temporary play directory.
        /// </summary>
        void CommunicatingService_StopPlay(object sender, EventArgs e)
        {
            ExecuteStopMidi();
        }

        /// <summary>
        /// Follows the playing MIDI (or the simulated wave) with the cursor line. The MCI position
        /// moves in coarse steps, so between two of them the tick is carried on by one timer
        /// interval plus the time the last tick took; the view scrolls when the cursor leaves it.
        /// </summary>
        void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // This time stamp measures how long the handler itself takes. At the end the duration
            // is stored in _makeup, and the next tick adds it when it has to extrapolate.
            DateTime tickStart = DateTime.Now;
            // If the MIDI disappears while playing, playback stops instead of computing ticks from
            // a missing database.
            if (_midFile == null || _midFile.MidiDataBase == null)
            {
                ExecuteStopMidi();
                return;
            }

            double playTime;
            // The play time is in milliseconds. It is taken from dv when dv is set, and otherwise
            // from the wave output device while that device is playing. If neither holds, nothing
            // is playing and the timer is shut down.
            if (dv != null)
            {
                playTime = dv.Position;
            }
            else if (_voiceOutputDevice != null && _voiceOutputDevice.PlaybackState == PlaybackState.Playing)
            {
                // Bytes played divided by bytes per second gives seconds, which are turned into
                // milliseconds and offset by where the simulation started. For example, 441000
                // bytes at 176400 bytes per second is 2500 ms; starting at 1000 ms, the play time
                // is 3500 ms.
                playTime = _simulationStartTime + _voiceOutputDevice.GetPosition() * 1000.0 / _voiceOutputDevice.OutputWaveFormat.AverageBytesPerSecond;
            }
            else
            {
                ExecuteStopMidi();
                return;
            }

            NormalMidiFile midiDataBase = _midFile.MidiDataBase;
            long currentTick = midiDataBase.CalculateTimeToTick(playTime);
            // A reading is accepted only when it lies beyond the last accepted reading,
            // _prevDvTick, not beyond the extrapolated _countTick. When it does not, the tick is
            // carried on from the last shown tick. For example, _countTick 960 plus _intervalTick
            // 48 plus 2 ticks of handler time gives 1010.
            if (currentTick > _prevDvTick)
            {
                _prevDvTick = currentTick;
            }
            else
            {
                currentTick = _countTick + _intervalTick + midiDataBase.CalculateTimeToTick(_makeup);
            }
            // _countTick always holds the tick shown by this tick, whether it was read or
            // extrapolated. The next extrapolation starts from it.
            _countTick = currentTick;

            // Playback stops at the end, and the tick is pinned to EndTick, so an extrapolated
            // value that overshoots still puts the cursor exactly at the end.
            if (currentTick >= midiDataBase.EndTick)
            {
                ExecuteStopMidi();
                currentTick = midiDataBase.EndTick;
            }

            // The visible span in ticks is the view width divided by pixels per tick. For example,
            // 1200 px at 0.5 px/tick is 2400 ticks. When the cursor leaves that span, the view
            // restarts one sixth of it before the cursor: tick 5000 gives 5000 − 400 = 4600.
            double visibleTicks = _midiNoteViewerSize.Width / _hRulerPixelsPerTick;
            if (currentTick < _startTicks || currentTick > _startTicks + visibleTicks)
            {
                long startTicks = currentTick - (long)(visibleTicks / 6);
                // The upper clamp runs before the lower one. If the scroll maximum is smaller than
                // the visible span, the upper clamp goes negative and the lower clamp then settles
                // the start at 0.
                if (startTicks > _hScrollBarMaximum - visibleTicks)
                {
                    startTicks = (long)(_hScrollBarMaximum - visibleTicks);
                }
                if (startTicks < 0)
                {
                    startTicks = 0;
                }
                _startTicks = startTicks;
                // The ruler, the notes and the vertical grid lines all depend on _startTicks. They
                // are redrawn only when the view jumps, not on every tick.
                HScrollBarValue = _startTicks;
                GenerateHRulerContent();
                GenerateMidiNoteViewerMidiNotes();
                GenerateMidiNoteViewerVGridLines();
            }

            // The cursor line moves on every tick, whether or not the view scrolled.
            SetCursorLine(currentTick);
            GenerateEditMarkerAreaCursorLine();
            // _makeup is measured after all the redrawing, so a tick that scrolled the view adds
            // more to the next extrapolation.
            _makeup = DateTime.Now.Subtract(tickStart).TotalMilliseconds;
        }

        private void MidiAction(NotificationMessageAction<string> notificationMessageAction)
        {
            string midiFile = string.Empty;
            if (midiFile != string.Empty)
            {
                notificationMessageAction.Execute(midiFile);
            }
        }

        /// <summary>
        /// Rows are identified by sender. Only a TrackSettingItem row is handled, and nothing
        /// happens without a loaded file. Property names that are not listed fall through the
        /// switch and are ignored.
        /// </summary>
        void TrackSettingItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            TrackSettingItem item = sender as TrackSettingItem;
            if (item == null || _midFile == null)
            {
                return;
            }
            switch (e.PropertyName)
            {
                case "VisibleColor":
                    // 表示・非表示が切り替わった
                    _trackVisibleDictionary[item.Number] = item.Visible;
                    GenerateMidiNoteViewerMidiNotes();
                    break;
                case "Key":
                case "Volume":
                case "IsMute":
                case "IsSolo":
                    // All four properties go to the project service together with the whole shown
                    // file, not with the single changed row.
                    _projectService.EditMidFileTrackSetting(_midFile);
                    break;
                case "PatchItem":
                    // A negative number means the empty item or an item whose prefix does not
                    // parse, and either clears the track's patch. Otherwise the number is set as
                    // the patch. MidTrack.PatchNumber receives the number in both cases, so a
                    // cleared patch is stored as -1.
                    int patchNumber = GetPatchNumber(item.PatchItem);
                    if (patchNumber < 0)
                    {
                        _projectService.ClearMidFileTrackPatch(_midFile, item.Number);
                    }
                    else
                    {
                        _projectService.EditMidFileTrackPatch(_midFile, item.Number, patchNumber);
                    }
                    if (item.MidTrack != null)
                    {
                        item.MidTrack.PatchNumber = patchNumber;
                    }
                    break;
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Takes the IC series of the current demo setting and rebuilds the toolbar lists that
        /// depend on it (pitches, marker numbers, marker types and tracks).
        /// </summary>
        void RefreshIcSeries()
        {
            // Without a current demo setting, _icSeries keeps its previous value, and the toolbar
            // is rebuilt from that.
            IDemoSetting demoSetting = _projectService.GetCurrentDemoSetting();
            if (demoSetting != null)
            {
                _icSeries = _projectService.GetIcSeries(demoSetting);
            }
            // When only one marker type is supported, the type is forced before the toolbar is
            // rebuilt, so the rebuilt lists already reflect it.
            if (!SupportMultiMarkerType)
            {
                _markerType = MarkerType.MusicMarker;
            }

            InitializeToolBar();
            RefreshMarkerItems();
            RefreshTrackItems();

            // Notifications are raised after all three rebuilds, so bindings read the new lists
            // and selections together.
            RaisePropertyChanged("SupportMultiMarkerType");
            RaisePropertyChanged("MarkerType");
            RaisePropertyChanged("NoteTypeItems");
            RaisePropertyChanged("NoteTypeItem");
            RaisePropertyChanged("PitchItems");
            RaisePropertyChanged("InsertMarkerPitch");
        }

        /// <summary>
        /// 鍵盤の横線、小節と拍の縦線、音符を生成する
        /// </summary>
        void GenerateMidiNoteViewer()
        {
            GenerateMidiNoteViewerHGridLines();
            GenerateMidiNoteViewerVGridLines();
            GenerateMidiNoteViewerMidiNotes();
        }

        /// <summary>
        /// 表示中のトラックの音符のうち、ビューに入るものを矩形にする
        /// </summary>
        void GenerateMidiNoteViewerMidiNotes()
        {
            // Rectangles are rebuilt from scratch on every call. The old selection belongs to the
            // discarded set, so it is dropped, and HasSelectMidiNote is raised at the end.
            _midiNoteRectangles.Clear();
            _selectMidiNoteRectangle = null;
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                foreach (KeyValuePair<int, List<NoteOnEventInfo>> pair in _midFile.MidiDataBase.NoteOnEventsByTrack)
                {
                    bool visible;
                    // Only an explicit false hides a track. A track missing from the dictionary is
                    // drawn.
                    if (_trackVisibleDictionary.TryGetValue(pair.Key, out visible) && !visible)
                    {
                        continue;
                    }
                    SolidColorBrush trackBrush;
                    // A track without an assigned brush is drawn in black. The track setting rows
                    // use the same fallback, so a row's colour matches its notes.
                    if (!_trackColorBrushes.TryGetValue(pair.Key, out trackBrush))
                    {
                        trackBrush = Brushes.Black;
                    }
                    foreach (NoteOnEventInfo noteOn in pair.Value)
                    {
                        // GenerateMidiNoteRectangle may return null for a note; such notes are
                        // skipped.
                        Rectangle rect = GenerateMidiNoteRectangle(noteOn);
                        if (rect == null)
                        {
                            continue;
                        }
                        double x = MidiNoteViewerTickToPosX(noteOn.AbsoluteTime);
                        double y = PitchNumberToPosY(noteOn.NoteNumber);
                        // Notes outside the view are culled by position and size. The number of
                        // rectangles therefore follows what is visible, not the length of the
                        // file.
                        if (!MidiNoteIsVisible(x, y, rect.Width, rect.Height))
                        {
                            continue;
                        }
                        rect.Fill = trackBrush;
                        _midiNoteRectangles.Add(rect);
                        Canvas.SetLeft(rect, x);
                        Canvas.SetTop(rect, y);
                    }
                }
            }
            RaisePropertyChanged("MidiNoteRectangles");
            RaisePropertyChanged("HasSelectMidiNote");
        }

        /// <summary>
        /// 音符のあるトラックごとに設定行を作る。行の変更は MidTrack に入り、プロジェクトサービスに伝える
        /// </summary>
        void GenerateTrackSettingPanel()
        {
            // Old rows are unsubscribed before being cleared, so discarded rows no longer reach
            // TrackSettingItem_PropertyChanged.
            foreach (TrackSettingItem oldItem in _trackSettingItems)
            {
                oldItem.PropertyChanged -= TrackSettingItem_PropertyChanged;
            }
            _trackSettingItems.Clear();
            _trackVisibleDictionary.Clear();

            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                // The leading empty string stands for "no patch" and parses to -1. The one
                // collection is shared by every row.
                ObservableCollection<string> patchItems = new ObservableCollection<string>() { string.Empty };
                List<string> instrumentNames = _projectService.GetInstrumentNames();
                if (instrumentNames != null)
                {
                    foreach (string instrumentName in instrumentNames)
                    {
                        patchItems.Add(instrumentName);
                    }
                }

                // Rows are made only for tracks that have note-on events. The matching MidTrack is
                // found by number. When none exists, the row keeps its defaults and has no
                // MidTrack.
                foreach (int trackNumber in _midFile.MidiDataBase.NoteOnEventsByTrack.Keys)
                {
                    MidTrack midTrack = null;
                    foreach (MidTrack track in _midFile.MidiTracks)
                    {
                        if (track.Number == trackNumber)
                        {
                            midTrack = track;
                            break;
                        }
                    }
                    SolidColorBrush trackBrush;
                    if (!_trackColorBrushes.TryGetValue(trackNumber, out trackBrush))
                    {
                        trackBrush = Brushes.Black;
                    }

                    // The row gets the same colour as its notes through the shared brush
                    // dictionary.
                    TrackSettingItem item = new TrackSettingItem()
                    {
                        Number = trackNumber,
                        TrackColor = trackBrush,
                        PatchItems = patchItems,
                    };
                    if (midTrack != null)
                    {
                        item.TrackName = midTrack.Name;
                        item.Key = midTrack.Key;
                        item.Volume = midTrack.Volume;
                        item.IsMute = midTrack.Mute;
                        item.IsSolo = midTrack.Solo;
                        item.PatchItem = GetPatchItem(patchItems, midTrack.PatchNumber);
                        item.MidTrack = midTrack;
                    }
                    // All properties are set before the handler is subscribed. Loading a row's
                    // values therefore never calls TrackSettingItem_PropertyChanged or pushes
                    // settings back to the project.
                    item.IsEnabled = EnableTrackSettings;
                    item.PropertyChanged += TrackSettingItem_PropertyChanged;
                    _trackSettingItems.Add(item);
                    // The initial visibility comes from the row's own Visible value, so rebuilding
                    // the panel resets any hidden tracks to that value.
                    _trackVisibleDictionary[trackNumber] = item.Visible;
                }
            }
            RaisePropertyChanged("TrackSettingItems");
            RaisePropertyChanged("EnableTrackSettings");
        }

        /// <summary>
        /// パッチアイテム "000_Name" の音色番号。空のアイテム（基準音色なし）は -1
        /// </summary>
        static int GetPatchNumber(string patchItem)
        {
            // Examples: "012_Piano" has its underscore at index 3 and parses "012" to 12. "Piano"
            // has no underscore, so the whole text is tried and fails, giving -1. "_x" has its
            // underscore at index 0, so the whole text is tried and fails. An empty or null item
            // returns -1.
            int patchNumber = -1;
            if (!string.IsNullOrEmpty(patchItem))
            {
                int index = patchItem.IndexOf("_");
                string numberText = index > 0 ? patchItem.Substring(0, index) : patchItem;
                if (!int.TryParse(numberText, out patchNumber))
                {
                    patchNumber = -1;
                }
            }
            return patchNumber;
        }

        /// <summary>
        /// Returns the first item whose number matches. A negative number never matches, and like a
        /// number with no item it yields the empty string, the "no patch" entry.
        /// </summary>
        static string GetPatchItem(ObservableCollection<string> patchItems, int patchNumber)
        {
            foreach (string patchItem in patchItems)
            {
                if (patchNumber >= 0 && GetPatchNumber(patchItem) == patchNumber)
                {
                    return patchItem;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the MIDI as it is edited, with the track keys and volumes applied and only the
        /// soloed (or the not muted) tracks kept, into the play directory.
        /// </summary>
        string GeneratePlayMidFile()
        {
            // On any failure the result is the empty string. The caller checks File.Exists, and
            // File.Exists returns false for an empty path.
            string playMidFile = string.Empty;
            try
            {
                // The directory gets a random name once and is reused until ExecuteStopMidi
                // deletes it and clears the field. The file keeps the source file's name.
                if (string.IsNullOrEmpty(_playMidTempDirectory))
                {
                    _playMidTempDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                }
                Directory.CreateDirectory(_playMidTempDirectory);
                playMidFile = System.IO.Path.Combine(_playMidTempDirectory, System.IO.Path.GetFileName(_midFile.FilePath));

                Dictionary<int, int> keys = new Dictionary<int, int>();
                Dictionary<int, int> volumes = new Dictionary<int, int>();
                bool hasSolo = false;
                bool hasMute = false;
                foreach (MidTrack midTrack in _midFile.MidiTracks)
                {
                    // Only non-zero key shifts are recorded. A volume is recorded for every track,
                    // so the volume change is added whenever the file has any tracks.
                    if (midTrack.Key != 0)
                    {
                        keys[midTrack.Number] = midTrack.Key;
                    }
                    volumes[midTrack.Number] = midTrack.Volume;
                    hasSolo |= midTrack.Solo;
                    hasMute |= midTrack.Mute;
                }

                List<IMidiModify> modifies = new List<IMidiModify>();
                if (keys.Count > 0)
                {
                    modifies.Add(new KeyAdjustment(keys));
                }
                if (volumes.Count > 0)
                {
                    modifies.Add(new VolumeChange(false, volumes));
                }
                // Tracks are filtered only when some track is soloed or muted. With any solo, only
                // soloed tracks are kept; otherwise only unmuted ones. For example, track 1
                // soloed, track 2 muted and track 3 plain keeps only track 1. With no solo and
                // only track 2 muted, tracks 1 and 3 are kept. A track without a MidTrack is kept
                // only when nothing is soloed.
                if (hasSolo || hasMute)
                {
                    List<int> usedTracks = new List<int>();
                    foreach (int trackNumber in _midFile.MidiDataBase.NoteOnEventsByTrack.Keys)
                    {
                        MidTrack midTrack = null;
                        foreach (MidTrack track in _midFile.MidiTracks)
                        {
                            if (track.Number == trackNumber)
                            {
                                midTrack = track;
                                break;
                            }
                        }
                        bool used = midTrack == null ? !hasSolo : (hasSolo ? midTrack.Solo : !midTrack.Mute);
                        if (used)
                        {
                            usedTracks.Add(trackNumber);
                        }
                    }
                    // The kept track numbers are handed to ReserveTrackChannel, after the key and
                    // volume changes in the list.
                    modifies.Add(new ReserveTrackChannel(ModifyMidiEventBy.Copying, usedTracks));
                }

                // When the list is empty, the database is saved unchanged.
                NormalMidiFile playMidiFile = modifies.Count > 0 ? _midFile.MidiDataBase.MidiModify(modifies) : _midFile.MidiDataBase;
                playMidiFile.SaveMidi(playMidFile);
            }
            catch (Exception exception)
            {
                string message = exception.Message;
                playMidFile = string.Empty;
            }
            return playMidFile;
        }

        /// <summary>
        /// Scrolls the ruler, the notes and the markers to _startTicks and puts the cursor line at
        /// the given tick.
        /// </summary>
        void MoveViewTo(long cursorTick)
        {
            // The caller must set _startTicks first. The scroll value is updated before the ruler,
            // notes and grid are regenerated from it, and only then is the cursor placed.
            HScrollBarValue = _startTicks;
            GenerateHRulerContent();
            GenerateMidiNoteViewerMidiNotes();
            GenerateMidiNoteViewerVGridLines();
            SetCursorLine(cursorTick);
            GenerateEditMarkerAreaCursorLine();
        }

        /// <summary>
        /// After pixels per tick change, the scroll maximum and viewport are recomputed. The
        /// viewport is the view width divided by pixels per tick. Then the ruler, notes and grid
        /// are redrawn, and the play toolbar status is refreshed.
        /// </summary>
        void RefreshHorizontalZoom()
        {
            _hScrollBarMaximum = GenerateHScrollBarMaxValue();
            RaisePropertyChanged("HScrollBarMaximum");
            HScrollBarViewportSize = _midiNoteViewerSize.Width / _hRulerPixelsPerTick;
            GenerateHRulerContent();
            GenerateMidiNoteViewerMidiNotes();
            GenerateMidiNoteViewerVGridLines();
            RefreshPlayToolBarStatus();
        }

        void RefreshVerticalZoom()
        {
            // The scroll value is clamped to the new maximum before it becomes the piano key start
            // position, so zooming out cannot leave the keys scrolled past their end.
            RefreshVScrollBarMaximum();
            if (VScrollBarValue > VScrollBarMaximum)
            {
                VScrollBarValue = VScrollBarMaximum;
            }
            _pianoKeyStartPosition = VScrollBarValueToPosY(VScrollBarValue);
            GeneratePianoRoll();
            RefreshPianoKeyStatus();
            GenerateMidiNoteViewerHGridLines();
            GenerateMidiNoteViewerMidiNotes();
            RefreshPlayToolBarStatus();
        }
        #endregion

        #region Command Method
        private void ExecuteMidiNoteViewerSizeChanged(SizeChangedEventArgs e)
        {
            // The new size is stored first because the scroll maximum, the viewport and the note
            // culling all read it. The viewport is updated only when a MIDI is loaded.
            _midiNoteViewerSize = e.NewSize;
            RefreshVScrollBarMaximum();
            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                HScrollBarViewportSize = _midiNoteViewerSize.Width / _hRulerPixelsPerTick;
            }
            GeneratePianoRoll();
            RefreshPianoKeyStatus();
            GenerateMidiNoteViewer();
            GenerateHRulerContent();
        }

        private void ExecuteMidiNoteViewerMouseEnter(MouseEventArgs e)
        {
            // Focusing the control on entry lets the wheel and hot keys reach it without a click
            // first.
            if (e.Source is UserControl)
            {
                UserControl userControl = e.Source as UserControl;
                if (!userControl.IsFocused)
                {
                    userControl.Focus();
                }
            }
        }

        /// <summary>
        /// 音符をクリックすると選択し、左ボタンならカーソル直線をその位置に移動する
        /// </summary>
        private void ExecuteMidiNoteViewerMouseDown(MouseButtonEventArgs e)
        {
            if (_midFile == null || _midFile.MidiDataBase == null)
            {
                return;
            }

            // The previous selection's stroke is restored. A new selection is made only when the
            // clicked element is one of the current note rectangles, so clicks on grid lines or
            // the background just deselect.
            if (_selectMidiNoteRectangle != null)
            {
                _selectMidiNoteRectangle.Stroke = _midNoteStroke;
            }
            _selectMidiNoteRectangle = null;
            Rectangle rect = e.OriginalSource as Rectangle;
            if (rect != null && _midiNoteRectangles.Contains(rect))
            {
                _selectMidiNoteRectangle = rect;
                _selectMidiNoteRectangle.Stroke = Brushes.Red;
            }
            RaisePropertyChanged("HasSelectMidiNote");

            // Any button selects a note, which is what the context menu relies on, but only the
            // left button moves the cursor. A position left of tick 0 is clamped to 0.
            if (e.ChangedButton == MouseButton.Left)
            {
                Point pos = e.GetPosition(e.Source as IInputElement);
                long tick = MidiNoteViewerPosXToTick(pos.X);
                if (tick < 0)
                {
                    tick = 0;
                }
                CursorLineIsVisible = true;
                SetCursorLine(tick);
            }
        }

        /// <summary>
        /// マウス位置の時刻と音名を表示する
        /// </summary>
        private void ExecuteMidiNoteViewerMouseMove(MouseEventArgs e)
        {
            if (_midFile == null || _midFile.MidiDataBase == null)
            {
                return;
            }

            Point pos = e.GetPosition(e.Source as IInputElement);
            RefreshMidiNoteLocation(MidiNoteViewerPosXToTick(pos.X));
            int pitchNumber = PosYToPitchNumber(pos.Y);
            // A pitch name is shown only inside the piano's range. Outside it the name is cleared,
            // so no stale name is left.
            if (_pianoMinPitch <= pitchNumber && pitchNumber <= _pianoMaxPitch)
            {
                MidiNotePitch = PitchTable.GetPitchStringByIntFromExtendPitchTable(pitchNumber);
            }
            else
            {
                MidiNotePitch = string.Empty;
            }
        }

        private void ExecuteMidiNoteViewerContextMenuOpening(ContextMenuEventArgs e)
        {
            // Marking the event handled suppresses the context menu when no MIDI is loaded.
            if (_midFile == null || _midFile.MidiDataBase == null)
            {
                e.Handled = true;
                return;
            }
            RaisePropertyChanged("HasSelectMidiNote");
            RefreshPlayToolBarStatus();
        }

        private void ExecuteMidiNoteViewerEditMidiNoteProperties()
        {
            // The dialog opens only when the selected rectangle's Tag holds a NoteOnEvent.
            if (_selectMidiNoteRectangle != null && _selectMidiNoteRectangle.Tag is NoteOnEvent)
            {
                _dialogService.EditMidiNoteProperties(_selectMidiNoteRectangle.Tag as NoteOnEvent);
            }
        }

        private void ExecuteMidiNoteViewerZoomInHorizontally()
        {
            if (!CanZoomInHorizontally)
            {
                return;
            }
            // The guard checks the bound before the step, so pixels per tick never go past the
            // zoom limits. RefreshHorizontalZoom then rebuilds everything that depends on the
            // scale.
            _hRulerPixelsPerTick *= _hRulerZoomRatio;
            RefreshHorizontalZoom();
        }

        private void ExecuteMidiNoteViewerZoomOutHorizontally()
        {
            if (!CanZoomOutHorizontally)
            {
                return;
            }
            _hRulerPixelsPerTick /= _hRulerZoomRatio;
            RefreshHorizontalZoom();
        }

        private void ExecuteMidiNoteViewerZoomInVertically()
        {
            if (!CanZoomInVertically)
            {
                return;
            }
            // The key height changes in whole steps. RefreshVerticalZoom rebuilds the keys, the
            // horizontal grid and the notes to match.
            _pianoKeyZoomRatio += 1;
            RefreshVerticalZoom();
        }

        private void ExecuteMidiNoteViewerZoomOutVertically()
        {
            if (!CanZoomOutVertically)
            {
                return;
            }
            _pianoKeyZoomRatio -= 1;
            RefreshVerticalZoom();
        }

        private void ExecuteUndo()
        {
            // The toolbar is refreshed even when nothing could be undone, so its enabled states
            // stay in step with the undo manager.
            if (_undoManager.CanUndo)
            {
                _undoManager.Undo();
            }
            RefreshToolBarStatus();
        }

        private void ExecuteRedo()
        {
            if (_undoManager.CanRedo)
            {
                _undoManager.Redo();
            }
            RefreshToolBarStatus();
        }

        /// <summary>
        /// Renders the MIDI through the current IDB into a wave file and plays it from the cursor;
        /// the notes the IDB lacks are reported to the error list.
        /// </summary>
        private void ExecuteSimulation()
        {
            if (_midFile == null || _midFile.MidiDataBase == null)
            {
                return;
            }
            // Any playback is stopped first, so the timer, both devices and the temporary play
            // directory are reset before the new output starts.
            ExecuteStopMidi();

            SimulationResult result = _projectService.Simulate(_midFile, false, false);
            if (result == null)
            {
                return;
            }
            // Errors are reported even when a wave file was produced. Playback is skipped only
            // when no wave file exists.
            if (result.ErrorMessages.Count > 0)
            {
                _communicatingService.ReportMessages(result.ErrorMessages);
            }
            if (string.IsNullOrEmpty(result.SimulationWavFile) || !File.Exists(result.SimulationWavFile))
            {
                return;
            }

            WaveFileReader reader = new WaveFileReader(result.SimulationWavFile);
            // The start time in milliseconds comes from the cursor tick. The reader seeks there
            // only when that time lies inside the wave; otherwise it stays at its beginning.
            _simulationStartTime = _midFile.MidiDataBase.CalculateTickToTime(_cursorLineTicks);
            if (_simulationStartTime < reader.TotalTime.TotalMilliseconds)
            {
                reader.CurrentTime = TimeSpan.FromMilliseconds(_simulationStartTime);
            }
            _voiceOutputDevice = new WaveOut();
            // The reader is a local that only the output device holds after Init, so it is
            // disposed when playback stops.
            _voiceOutputDevice.PlaybackStopped += (s, args) => reader.Dispose();
            _voiceOutputDevice.Init(reader);
            _voiceOutputDevice.Play();

            // The timer state is seeded as in ExecutePlayMidi. _intervalTick is one timer interval
            // in ticks, both tick counters start at the cursor, and _makeup is 0, so the first
            // tick extrapolates from the cursor until the wave position moves on.
            _intervalTick = _midFile.MidiDataBase.CalculateTimeToTick(_dispatcherTimer.Interval.TotalMilliseconds);
            _prevDvTick = _cursorLineTicks;
            _countTick = _cursorLineTicks;
            _makeup = 0;
            _dispatcherTimer.Start();
        }

        /// <summary>
        /// Gives the editor the keyboard focus, so that its hot keys reach it.
        /// </summary>
        private void ExecutePreviewMouseDown(MouseButtonEventArgs e)
        {
            UIElement element = e.Source as UIElement;
            // Focus is taken only when the keyboard focus is not already inside the element, so a
            // click into a focused child keeps its focus.
            if (element != null && !element.IsKeyboardFocusWithin)
            {
                element.Focus();
            }
        }

        private void ExecuteGoToStart()
        {
            if (_midFile == null || _midFile.MidiDataBase == null)
            {
                return;
            }
            // Playback is stopped before the view is moved, so the timer cannot move the view away
            // again.
            ExecuteStopMidi();
            _startTicks = 0;
            MoveViewTo(0);
        }

        private void ExecuteGoToEnd()
        {
            if (_midFile == null || _midFile.MidiDataBase == null)
            {
                return;
            }
            ExecuteStopMidi();
            long endTick = _midFile.MidiDataBase.EndTick;
            // The view starts one third of the visible span before the end. For example, 2400
            // visible ticks gives 800, so an end at 10000 starts the view at 9200 and puts the
            // cursor a third of the way in. A negative start is clamped to 0.
            long startTicks = endTick - (long)(_midiNoteViewerSize.Width / _hRulerPixelsPerTick / 3);
            _startTicks = startTicks < 0 ? 0 : startTicks;
            MoveViewTo(endTick);
        }

        /// <summary>
        /// Plays the edited MIDI from the cursor line through MCI and starts the timer that moves
        /// the cursor with it. Track settings stay locked while it plays.
        /// </summary>
        private void ExecutePlayMidi(Line playLine)
        {
            // A play request while the timer runs is ignored; the hot key toggles playback
            // instead.
            if (_midFile == null || _midFile.MidiDataBase == null || _dispatcherTimer.IsEnabled)
            {
                return;
            }
            ExecuteStopMidi();

            // The play file is written before the player is created. An empty path from a failed
            // write fails the existence check and aborts.
            string playMidFile = GeneratePlayMidFile();
            if (!File.Exists(playMidFile))
            {
                return;
            }

            // A fractional time is rounded half up to whole milliseconds: 1234.5 becomes 1235 and
            // 1234.4 becomes 1234.
            double time = _midFile.MidiDataBase.CalculateTickToTime(_cursorLineTicks);
            if (time % 1 != 0)
            {
                time = (int)(time + 0.5);
            }
            _myPlayer = new MciPlayer(playMidFile);
            dv = _myPlayer;
            dv.Position = (long)time;
            dv.Play();

            // The counters are seeded before the timer starts, so the first tick compares against
            // the cursor tick, not against a previous run.
            _intervalTick = _midFile.MidiDataBase.CalculateTimeToTick(_dispatcherTimer.Interval.TotalMilliseconds);
            _prevDvTick = _cursorLineTicks;
            _countTick = _cursorLineTicks;
            _makeup = 0;
            _dispatcherTimer.Start();
            // The rows' IsEnabled values are refreshed from EnableTrackSettings now that playback
            // has begun.
            RefreshTrackSettingsStatus();
        }

        private void ExecuteStopMidi()
        {
            // The method also runs when nothing plays, because each part is checked first. The
            // timer stops before the devices close, so no tick reads a closed device.
            if (_dispatcherTimer != null)
            {
                _dispatcherTimer.Stop();
            }
            if (dv != null)
            {
                dv.Stop();
                dv.Close();
                dv = null;
            }
            _myPlayer = null;
            if (_voiceOutputDevice != null)
            {
                _voiceOutputDevice.Stop();
                _voiceOutputDevice.Dispose();
                _voiceOutputDevice = null;
            }
            // The play directory is deleted with its contents. The field is cleared even when
            // deletion fails, so the next play creates a new random directory.
            if (!string.IsNullOrEmpty(_playMidTempDirectory))
            {
                try
                {
                    if (Directory.Exists(_playMidTempDirectory))
                    {
                        Directory.Delete(_playMidTempDirectory, true);
                    }
                }
                catch (Exception exception)
                {
                    string message = exception.Message;
                }
                _playMidTempDirectory = string.Empty;
            }
            RefreshTrackSettingsStatus();
        }

        private void ExecuteHotkeyPlayMidi(Line playLine)
        {
            // The hot key toggles playback: it stops when the timer runs and plays from the cursor
            // otherwise.
            if (_dispatcherTimer.IsEnabled)
            {
                ExecuteStopMidi();
            }
            else
            {
                ExecutePlayMidi(playLine);
            }
        }

        /// <summary>
        /// EnableTrackSettings is copied into every row, then raised, so the panel and its rows
        /// agree after play and stop.
        /// </summary>
        void RefreshTrackSettingsStatus()
        {
            foreach (TrackSettingItem item in _trackSettingItems)
            {
                item.IsEnabled = EnableTrackSettings;
            }
            RaisePropertyChanged("EnableTrackSettings");
        }
        #endregion
    }
}
