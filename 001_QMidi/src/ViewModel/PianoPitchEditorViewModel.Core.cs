/*
 * Builds the on-screen piano for the pitch range that the current IC series allows. It keeps the
 * pitch editor in step with project and communication service events, and turns mouse and scroll
 * input in the pitch range area into live updates of the selected range polygon. The edit-target
 * fields (_percussions, _instrument, _percussion, _pitchSection, _timbre) are shared state: each
 * Edit* event clears them all through ClearEditTarget and then sets its own one, and the change
 * events read them to decide whether GeneratePianoPitchEditorContent must run. On an IC series
 * change or a project load, the keys are rebuilt before the content, so the content is laid over
 * the new key layout. The scroll offsets stored here feed the row arithmetic of the drag handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalaSoft.MvvmLight;
using Q_Midi.Converters;
using Q_Midi.Model;
using Q_Midi.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 鋼琴音高編輯器：鋼琴按鍵的生成、服務事件處理與音高範圍區塊的滑鼠/捲動命令。
    /// </summary>
    public partial class PianoPitchEditorViewModel : ViewModelBase
    {
        #region 鋼琴按鍵

        /// <summary>
        /// Lays out one key per pitch the IC series supports (and one closing key above the highest), white keys
        /// side by side, black keys over the border of their two white neighbours.
        /// </summary>
        private void GeneratePianoKey()
        {
            // Handlers are detached from the old rectangles before the list is cleared, so
            // discarded keys stop calling into this view model and a rebuild never leaves a key
            // wired twice.
            foreach (Rectangle rectangle in _pianoKeyRectangles)
            {
                rectangle.MouseLeftButtonDown -= PianoKey_MouseLeftButtonDown;
                rectangle.MouseMove -= PianoKey_MouseMove;
                rectangle.MouseLeftButtonUp -= PianoKey_MouseLeftButtonUp;
                rectangle.MouseEnter -= PianoKey_MouseEnter;
                rectangle.MouseLeave -= PianoKey_MouseLeave;
            }
            _pianoKeyRectangles.Clear();
            _pianoKeyPitchTexts.Clear();

            // These are the default limits. NX1 replaces them, and so does NY5Plus, but only when
            // the current demo setting is a Ny5PlusDemoSetting of type Lite; any other series or
            // setting keeps the defaults.
            int minPitch = PitchUtility.SupportedMinPitchNumber;
            int maxPitch = PitchUtility.SupportedMaxPitchNumber;
            if (_icSeries == IcSeries.NX1)
            {
                minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
                maxPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (_icSeries == IcSeries.NY5Plus && _projectService.GetCurrentDemoSetting() is Ny5PlusDemoSetting ny5Plus
                && ny5Plus.Type == ProjectType.Lite)
            {
                minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                maxPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
            }

            // Both loops run to maxPitch + 1, so one extra key closes the keyboard above the
            // highest supported pitch. White keys are counted first because their count fixes
            // every key's width.
            int whiteKeyCount = 0;
            for (int pitch = minPitch; pitch <= maxPitch + 1; pitch++)
            {
                if (!PitchTable.IsBlackPianoKey(pitch))
                {
                    whiteKeyCount++;
                }
            }
            // Two pixels are held back for a 1-pixel margin on each side, and widths are floored
            // to whole pixels. Example: 52 white keys on a 1042-pixel piano give floor(1040 / 52)
            // = 20 per white key and floor(20 * 0.6) = 12 per black key; a 100-pixel-high piano
            // gives black keys 60 high. Pixels lost to flooring stay as empty space at the right
            // end.
            _whiteKeySize = new Size(Math.Floor((_pianoWidth - 2) / whiteKeyCount), _pianoHeight);
            _blackKeySize = new Size(Math.Floor(_whiteKeySize.Width * 0.6), Math.Floor(_pianoHeight * 0.6));

            // left is the x of the next white key's left edge. Only white keys advance it, so a
            // black key always lands on the edge between the white key before it and the one after
            // it.
            double left = 1;
            for (int pitch = minPitch; pitch <= maxPitch + 1; pitch++)
            {
                bool isBlackKey = PitchTable.IsBlackPianoKey(pitch);
                Rectangle rectangle = new Rectangle
                {
                    Tag = pitch,
                    Stroke = _pianoKeyBorderBrush,
                    StrokeThickness = 1,
                    Width = isBlackKey ? _blackKeySize.Width : _whiteKeySize.Width,
                    Height = isBlackKey ? _blackKeySize.Height : _whiteKeySize.Height,
                    Fill = isBlackKey ? _releaseBlackPianoKeyBrush : _releasedWhitePianoKeyBrush
                };
                rectangle.MouseLeftButtonDown += PianoKey_MouseLeftButtonDown;
                rectangle.MouseMove += PianoKey_MouseMove;
                rectangle.MouseLeftButtonUp += PianoKey_MouseLeftButtonUp;
                rectangle.MouseEnter += PianoKey_MouseEnter;
                rectangle.MouseLeave += PianoKey_MouseLeave;

                if (isBlackKey)
                {
                    // The black key is centred on that edge: with left at 41 and a 12-pixel black
                    // key it is placed at 35, covering 6 pixels of each neighbour. Z-index 1 lifts
                    // it over the white key that is added after it in the list.
                    Canvas.SetLeft(rectangle, left - _blackKeySize.Width / 2);
                    Panel.SetZIndex(rectangle, 1);
                }
                else
                {
                    Canvas.SetLeft(rectangle, left);
                    // Only white keys whose pitch is a multiple of 12 get a label. It sits 14
                    // pixels above the key's bottom edge at z-index 2, over both key kinds, and
                    // ignores hit testing so a click on the text still reaches the key beneath.
                    if (pitch % 12 == 0)
                    {
                        TextBlock text = new TextBlock
                        {
                            Text = PitchTable.GetPitchStringByIntFromExtendPitchTable(pitch),
                            FontSize = 9,
                            IsHitTestVisible = false
                        };
                        _pianoKeyPitchTexts.Add(text);
                        Canvas.SetLeft(text, left + 2);
                        Canvas.SetTop(text, _whiteKeySize.Height - 14);
                        Panel.SetZIndex(text, 2);
                    }
                    left += _whiteKeySize.Width;
                }
                Canvas.SetTop(rectangle, 0);
                _pianoKeyRectangles.Add(rectangle);
            }

            // Raised by name so that views bound to these collections pick up the rebuilt keys and
            // labels.
            RaisePropertyChanged("PianoKeyRectangles");
            RaisePropertyChanged("PianoKeyPitchTexts");
        }

        private bool IsCtrlKeyDown()
        {
            // Either Ctrl key counts as held.
            return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        }

        /// <summary>
        /// Forgets what is being edited.
        /// </summary>
        private void ClearEditTarget()
        {
            // Clears every edit target and the selection, and also ends any range drag. A drag
            // that was in progress therefore stops acting on a section that is no longer being
            // edited.
            _percussions = null;
            _instrument = null;
            _percussion = null;
            _pitchSection = null;
            _timbre = null;
            _selectedPitchSection = null;
            _selectedPitchRangePolygon = null;
            _dragPitchRangeStatus = DragPitchRange.None;
            _dragPitchInfo = DragPitchInfo.None;
        }

        #endregion

        #region 服務事件處理

        private void ProjectService_IcSeriesChanged(object sender, ProjectEventArgs e)
        {
            // The series is read again only when the project has a current demo setting. The keys
            // are rebuilt in every case because the supported pitch range depends on the series.
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                IcSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
            }
            GeneratePianoKey();
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            // A newly loaded project drops whatever was being edited before the keyboard and
            // content are rebuilt for its IC series.
            ClearEditTarget();
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                IcSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
            }
            GeneratePianoKey();
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            // The keys stay as they are; only the edit target is cleared, and the content is
            // regenerated with nothing to show.
            ClearEditTarget();
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_CurrentIdbChanged(object sender, IdbFileEventArgs e)
        {
            ClearEditTarget();
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_InstrumentChanged(object sender, IdbFileEventArgs e)
        {
            // Only a change to the instrument currently in edit redraws; changes to other
            // instruments are ignored.
            if (_instrument != null && e.ChangedInstrument == _instrument)
            {
                GeneratePianoPitchEditorContent();
            }
        }

        private void ProjectService_PercussionChanged(object sender, IdbFileEventArgs e)
        {
            // A percussion change matters only while the percussion list or a single percussion is
            // being edited. The handler does not check which percussion changed.
            if (_percussions != null || _percussion != null)
            {
                GeneratePianoPitchEditorContent();
            }
        }

        private void ProjectService_PercussionReplaced(object sender, IdbFileEventArgs e)
        {
            if (_percussions != null || _percussion != null)
            {
                GeneratePianoPitchEditorContent();
            }
        }

        private void ProjectService_PitchSectionAdded(object sender, IdbFileEventArgs e)
        {
            if (_instrument != null && e.ChangedInstrument == _instrument)
            {
                GeneratePianoPitchEditorContent();
            }
        }

        private void ProjectService_PitchSectionRemoved(object sender, IdbFileEventArgs e)
        {
            // If the removed sections include the selected one, only the selection is dropped. If
            // they include the section that is itself the edit target, the whole edit target is
            // cleared. The content is regenerated in every case, also when the event carries no
            // section list.
            if (e.PitchSections != null)
            {
                if (_selectedPitchSection != null && e.PitchSections.Contains(_selectedPitchSection))
                {
                    _selectedPitchSection = null;
                    _selectedPitchRangePolygon = null;
                }
                if (_pitchSection != null && e.PitchSections.Contains(_pitchSection))
                {
                    ClearEditTarget();
                }
            }
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_PitchSectionIndexChanged(object sender, IdbFileEventArgs e)
        {
            // Any index change or move redraws while some instrument is in edit; the event's
            // instrument is not compared with it.
            if (_instrument != null)
            {
                GeneratePianoPitchEditorContent();
            }
        }

        private void ProjectService_PitchSectionMoved(object sender, EditInstrumentEventArgs e)
        {
            if (_instrument != null)
            {
                GeneratePianoPitchEditorContent();
            }
        }

        private void ProjectService_TimbreAdded(object sender, IdbFileEventArgs e)
        {
            if (_percussions != null || _percussion != null)
            {
                GeneratePianoPitchEditorContent();
            }
        }

        private void ProjectService_TimbreRemoved(object sender, IdbFileEventArgs e)
        {
            // Only a removed timbre that is the edit target clears it; the content is regenerated
            // for every removal.
            if (_timbre != null && e.Timbres != null && e.Timbres.Contains(_timbre))
            {
                ClearEditTarget();
            }
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_WavFileAdded(object sender, IdbFileEventArgs e)
        {
            // Adding or removing a wav file always redraws, whatever is being edited.
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_WavFileRemoved(object sender, IdbFileEventArgs e)
        {
            GeneratePianoPitchEditorContent();
        }

        private void ProjectService_WavChanged(object sender, WavChangedEventArgs e)
        {
            // The rebuild is queued on the stored synchronization context with Post rather than
            // run inline, so it runs on that context after this handler returns. When no context
            // is stored, the event does nothing.
            if (_synchronizationContext != null)
            {
                _synchronizationContext.Post(state => GeneratePianoPitchEditorContent(), null);
            }
        }

        private void CommunicatingService_ClearAll(object sender, EventArgs e)
        {
            ClearEditTarget();
            GeneratePianoPitchEditorContent();
        }

        private void CommunicatingService_EditPercusstions(object sender, EditPercussionEventArgs e)
        {
            // Each Edit* request first clears every target and the selection, then sets only its
            // own target. The content is then generated for exactly one kind of target.
            ClearEditTarget();
            _percussions = e.EditPercussions;
            GeneratePianoPitchEditorContent();
        }

        private void CommunicatingService_EditInstrument(object sender, EditInstrumentEventArgs e)
        {
            ClearEditTarget();
            _instrument = e.EditInstrument;
            GeneratePianoPitchEditorContent();
        }

        private void CommunicatingService_EditPercussion(object sender, EditPercussionEventArgs e)
        {
            ClearEditTarget();
            _percussion = e.EditPercussion;
            GeneratePianoPitchEditorContent();
        }

        private void CommunicatingService_EditPitchSection(object sender, EditPitchSectionEventArgs e)
        {
            ClearEditTarget();
            _pitchSection = e.EditPitchSection;
            GeneratePianoPitchEditorContent();
        }

        private void CommunicatingService_EditTimbre(object sender, EditTimbreEventArgs e)
        {
            ClearEditTarget();
            _timbre = e.EditTimbre;
            GeneratePianoPitchEditorContent();
        }

        private void CommunicatingService_IdbFileMerged(object sender, IdbFileEventArgs e)
        {
            ClearEditTarget();
            GeneratePianoPitchEditorContent();
        }

        /// <summary>
        /// A subpatch chosen in the instrument preview becomes the selected pitch section of the edited
        /// instrument.
        /// </summary>
        private void CommunicatingService_SelectPitchSectionByInstrumentPreview(object sender, EditPitchSectionEventArgs e)
        {
            // The request is ignored unless an instrument is in edit and the section belongs to
            // it. The edit target is kept; only the selection changes.
            if (_instrument != null && e.EditPitchSection != null && _instrument.PitchSections.Contains(e.EditPitchSection))
            {
                _selectedPitchSection = e.EditPitchSection;
                GeneratePianoPitchEditorContent();
            }
        }

        #endregion

        #region 音高範圍設定

        private void ExecutePitchRangeMouseDown(MouseButtonEventArgs e)
        {
            ExecuteMouseDown(e);
        }

        private void ExecuteMouseMove(MouseEventArgs e)
        {
            ExecutePitchRangeMouseMove(e);
        }

        private void ExecuteMouseUp(MouseButtonEventArgs e)
        {
            ExecutePitchRangeMouseUp(e);

            // After the drag handler has run, the element that raised the event gives up mouse
            // capture if it holds it. Later moves then go back to normal hit testing.
            UIElement element = e.Source as UIElement;
            if (element != null && element.IsMouseCaptured)
            {
                element.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Drags an end of the selected pitch range (or, with the whole range grabbed, marks the row it is
        /// dropped on); the pitch is written to the pitch section when the mouse is released.
        /// </summary>
        private void ExecutePitchRangeMouseMove(MouseEventArgs e)
        {
            // Nothing happens unless the left button is down, an instrument and a section are
            // selected, and a drag mode has been set.
            if (e.LeftButton != MouseButtonState.Pressed || _instrument == null || _selectedPitchSection == null
                || _dragPitchRangeStatus == DragPitchRange.None)
            {
                return;
            }

            Point mousePosition = e.GetPosition(e.Source as IInputElement);
            // The polygon is looked up again on every move. If a rebuild has replaced it, the
            // index is -1 and the move is ignored.
            int index = _pitchRangePolygons2.IndexOf(_selectedPitchRangePolygon);
            if (index == -1)
            {
                return;
            }

            if (_dragPitchRangeStatus == DragPitchRange.Full)
            {
                // the row under the mouse is where the pitch section goes
                int row = (int)((mousePosition.Y + _verticalOffset - 2) / 20);
                for (int i = 0; i < _pitchRangeBackgroundLines.Count; i++)
                {
                    _pitchRangeBackgroundLines[i].Stroke = (i == row && i != index) ? Brushes.Orange : Brushes.LightGray;
                }
                return;
            }

            int targetPitch = PosXToPitchNumber(mousePosition.X);
            // _tartgetPitch holds the pitch from the last move, so the polygon is rebuilt only
            // when the mouse crosses into a different key.
            if (_tartgetPitch == targetPitch)
            {
                return;
            }
            _tartgetPitch = targetPitch;

            int minPitch = _selectedPitchSection.MinPitch;
            int maxPitch = _selectedPitchSection.MaxPitch;
            // The dragged end follows the mouse, and the other end is pushed along when the drag
            // crosses it, so min never exceeds max. Example: with a range of 60..72, dragging the
            // max end to 55 gives 55..55, and dragging the min end to 80 gives 80..80.
            if (_dragPitchRangeStatus == DragPitchRange.Max)
            {
                maxPitch = targetPitch;
                minPitch = Math.Min(minPitch, targetPitch);
            }
            else
            {
                minPitch = targetPitch;
                maxPitch = Math.Max(maxPitch, targetPitch);
            }

            Brush fillBrush;
            Brush strokeBrush;
            // Brushes are chosen for the proposed range, so the colour reflects the new limits
            // during the drag. Note that GetPitchRangePolygonBrush takes the maximum before the
            // minimum.
            GetPitchRangePolygonBrush(maxPitch, minPitch, _selectedPitchSection.BasePitch, _selectedPitchSection.SourceFile.SampleRate,
                _selectedPitchSection.Mode, _selectedPitchSection.LoopRange, _projectService.GetCurrentDemoSetting(), out fillBrush, out strokeBrush);
            string fileName = System.IO.Path.GetFileName(_selectedPitchSection.SourceFile.FilePath);
            Polygon newPolygon = GeneratePitchRangePolygon(minPitch, maxPitch, fileName, fillBrush, strokeBrush);

            // The existing polygon keeps its place in _pitchRangePolygons2 and takes over the new
            // points, brushes and size; the freshly built polygon serves only as a template. Its
            // left edge then moves to the left edge of the new minimum pitch.
            Polygon polygon = _pitchRangePolygons2[index];
            polygon.Points = newPolygon.Points;
            polygon.Fill = newPolygon.Fill;
            polygon.Stroke = newPolygon.Stroke;
            polygon.Height = newPolygon.Height;
            polygon.Width = newPolygon.Width;
            Canvas.SetLeft(polygon, PitchNumberToPosX(minPitch, PianoKeyPosition.Left));
        }

        private void ExecutePatchRangeAreaSizeChanged(SizeChangedEventArgs e)
        {
            // The visible height follows every resize of the range area.
            PitchRangeAreaVisibleHeight = e.NewSize.Height;
        }

        private void ExecutePatchRangeAreaScrollChanged(ScrollChangedEventArgs e)
        {
            // Kept so that mouse positions in the range area can be turned into row numbers while
            // the area is scrolled.
            _verticalOffset = e.VerticalOffset;
        }

        private void ExecutePianoTabPageScrollChanged(ScrollChangedEventArgs e)
        {
            // This is the piano page's current horizontal scroll position.
            _horizontalOffset = e.HorizontalOffset;
        }

        /// <summary>
        /// A clicked key or range must not scroll the editor.
        /// </summary>
        private void ExecuteRequestBringIntoView(RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        #endregion
    }
}
