/*
 * Handles mouse input for the tail editor: a vertical ruler that can be zoomed, dragged and
 * switched between dB and percentage, and an editing area that works either as a sample-range
 * selector or as a pencil editor for a list of amplitude nodes. Ruler handlers change StartValue
 * and Ratio in _tailEditorVRulerProperties, then call the ruler, grid, waveform and pencil-canvas
 * generators again so the display follows the new values. In the area, mouse-down records the
 * pressed point, captures the mouse and picks what to change. Mouse-move then extends the
 * selection or drags the picked node, and mouse-up finishes the gesture, adds or removes nodes and
 * releases capture. Each node edit is followed by GenerateTailEditorSynthesizeSamples, a waveform
 * polyline rebuild, IsSync = false with ExecuteSynchroize, and a content-changed report.
 */
using System;
using System.Speech.Synthesis;
using GalaSoft.MvvmLight;
using Nyquest.Tools;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.View;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 音色編集のＶｉｅｗＭｏｄｅｌ（テール編集エリア）
    /// </summary>
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// 縦軸の単位変更
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteTailEditorVRulerUnitChanged(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Without a loaded wav file nothing happens. Only a left click on the ruler does
            // anything, and it only flips between dB and Percentage. Any other unit value is left
            // as it is, but the ruler content and horizontal grid lines are still regenerated.
            if (_wavFile == null) return;

            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && _tailEditorVRulerProperties != null)
            {
                // 縦軸の単位変更
                if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
                {
                    // The two branches are exclusive: this is an else-if, so a unit just set to
                    // Percentage is not flipped straight back to dB in the same click.
                    _tailEditorVRulerProperties.Unit = VerticalScaleUnit.Percentage;
                }
                else if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.Percentage)
                {
                    _tailEditorVRulerProperties.Unit = VerticalScaleUnit.dB;
                }

                // 根目盛り線を表示する。
                GenerateTailEditorVRulerContent();

                // 中間目盛り線・グリッドを表示する。
                GenerateEditTailAreaHorizontalGridLines();
            }
        }

        /// <summary>
        /// テール編集エリアの縦軸のズームイン/アウト処理
        /// </summary>
        /// <param name="reference">テール編集エリアの縦軸の基準位置</param>
        /// <param name="ratio">ズームイン/アウトの倍率</param>
        private void TailEditorZoomInOutVertically(double reference, double ratio)
        {
            // 基準位置の移動量
            double referenceMovingIn = (TailEditorVRulerSampleValueToPosY(reference) - _tailEditorVRulerProperties.StartOffset)
                    / (_tailEditorVRulerProperties.PixelPerScale * ratio) * _tailEditorVRulerProperties.ValuePerScale;

            // ズーム後の基準位置
            double startValueAfterZoomIn = reference + referenceMovingIn;
            // The arithmetic treats StartValue as the value at the ruler's top offset, with values
            // falling as Y grows. referenceMovingIn takes the reference's pixel distance below
            // StartOffset, measured before Ratio is updated, and turns it into a value span at the
            // new ratio. After zooming, the reference therefore sits the same number of pixels
            // below the top. Example: PixelPerScale 10, ValuePerScale 1000, new ratio 2 and the
            // reference 100 px below StartOffset give 100 / 20 * 1000 = 5000, so the new top is
            // reference + 5000. The top is capped at UInt16.MaxValue + 1 = 65536.
            if (startValueAfterZoomIn > UInt16.MaxValue + 1)
            {
                startValueAfterZoomIn = UInt16.MaxValue + 1;
            }

            // 上側となる終点の位置量
            double endValue = (_tailEditorVRulerSize.Height - _tailEditorVRulerProperties.TotalOffset)
                    / (_tailEditorVRulerProperties.PixelPerScale * ratio) * _tailEditorVRulerProperties.ValuePerScale;

            // endValue is the value span covered by the ruler height minus TotalOffset at the new
            // ratio, so StartValue - endValue is the bottom value. Raising StartValue here keeps
            // that bottom at or above -65536. This check runs after the 65536 cap, so it wins when
            // the span is wider than the whole range.
            if (startValueAfterZoomIn - endValue < -UInt16.MaxValue - 1)
            {
                startValueAfterZoomIn = -UInt16.MaxValue - 1 + endValue;
            }

            // 振幅編集エリアの縦軸設定値
            _tailEditorVRulerProperties.StartValue = startValueAfterZoomIn;
            // Ratio is stored only after the position conversion above, which is done at the old
            // zoom. The four generators called next read the new StartValue and Ratio.
            _tailEditorVRulerProperties.Ratio = ratio;

            // 根目盛り線を表示する。
            GenerateTailEditorVRulerContent();

            // 中間目盛り線を表示する。
            GenerateEditTailAreaHorizontalGridLines();

            // 波形データを表示する。
            GenerateEditTailAreaWavPolylines();

            // ペンモードで表示する。
            GenerateEditTailAreaPencilModeCanvas();
        }

        /// <summary>
        /// 縦軸のマウスホイール
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteTailEditorVRulerMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            // Without a wav file, or when the event source is not a UserControl, the wheel does
            // nothing, not even the cursor update at the end.
            if (_wavFile == null) return;

            System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;
            if (ctr == null)
            {
                return;
            }

            // e.Delta / 120 counts whole wheel notches. Only the sign is used below: any positive
            // count multiplies Ratio by ZoomRatio once, and any negative count divides it once. A
            // movement smaller than one notch gives 0, skips zooming and only updates the cursor.
            int delta = e.Delta / 120;

            // ズーム処理
            if (delta != 0)
            {
                // 最大ズーム倍率
                double maxZoomRatio = Math.Pow(_tailEditorVRulerProperties.ZoomRatio, 6);

                // 最小ズーム倍率
                double minZoomRatio = 1;

                // ズーム後の倍率
                double ratio = _tailEditorVRulerProperties.Ratio;
                // Ratio is kept between 1 and ZoomRatio to the 6th power. Example: with ZoomRatio
                // 2 the ceiling is 64. At ratio 64, a further wheel-up computes 128, is capped
                // back to 64, and the equality check below returns early without redrawing or
                // raising property changes.
                if (delta > 0)
                {
                    ratio *= _tailEditorVRulerProperties.ZoomRatio;
                    if (ratio > maxZoomRatio)
                    {
                        ratio = maxZoomRatio;
                    }
                }
                else
                {
                    // Zooming out below 1 is clamped to exactly 1. At ratio 1, a wheel-down
                    // therefore leaves Ratio unchanged and returns early.
                    ratio /= _tailEditorVRulerProperties.ZoomRatio;
                    if (ratio < minZoomRatio)
                    {
                        ratio = minZoomRatio;
                    }
                }

                // 倍率が変わらない場合、ズーム処理をスキップする。
                if (ratio == _tailEditorVRulerProperties.Ratio)
                {
                    // This early return also skips the cursor update at the end of the handler, so
                    // the cursor keeps its previous shape.
                    return;
                }

                // ドラッグ座標を特定する。
                System.Windows.Point dragPoint = e.GetPosition(ctr);

                // 基準位置
                double referenceValue = TailEditorVRulerPosYToSampleValue(dragPoint.Y);
                // The value under the pointer becomes the zoom anchor. It is clamped to
                // -65536..65536, the same bounds TailEditorZoomInOutVertically applies to
                // StartValue.
                if (referenceValue > UInt16.MaxValue + 1)
                {
                    referenceValue = UInt16.MaxValue + 1;
                }
                else if (referenceValue < -UInt16.MaxValue - 1)
                {
                    referenceValue = -UInt16.MaxValue - 1;
                }

                // ズーム処理
                TailEditorZoomInOutVertically(referenceValue, ratio);

                // ズーム処理の状態を更新する。
                RaisePropertyChanged("TailEditorCanZoomInVertically");
                // Both can-zoom properties are raised after every applied zoom so that bindings
                // read them again. A capped zoom that leaves Ratio unchanged has already returned
                // and raises neither.
                RaisePropertyChanged("TailEditorCanZoomOutVertically");
            }

            // ポインタの形をズーム状態に変更する処理
            if (_tailEditorVRulerProperties.Ratio > 1)
            {
                // The hand cursor is shown whenever Ratio is above 1, and the arrow at Ratio 1.
                // This also runs when the wheel movement was below one notch.
                ctr.Cursor = System.Windows.Input.Cursors.Hand;
            }
            else
            {
                ctr.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// 縦軸のマウスボタンダウン
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteTailEditorVRulerMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button starts a ruler drag. The pressed Y and the StartValue at that
            // moment are stored as the drag anchor. ExecuteTailEditorVRulerMouseMove measures
            // every later move against this anchor, not against the previous move. Capturing the
            // mouse keeps move events arriving when the pointer leaves the ruler.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // イベントが発生したユーザーコントロールを特定する。
                System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;
                if (ctr == null)
                {
                    return;
                }

                System.Windows.Point pt = e.GetPosition(ctr);

                _tailEditorVRulerPrevMouseLeftDownPosY = pt.Y;
                _tailEditorVRulerPrevMouseLeftDownSampleValue = _tailEditorVRulerProperties.StartValue;

                ctr.CaptureMouse();
            }
        }

        /// <summary>
        /// 縦軸のマウス移動
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteTailEditorVRulerMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            // イベントが発生したユーザーコントロールを特定する。
            System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;
            // Events not from a UserControl are ignored. Otherwise the cursor is refreshed on
            // every move, with or without a button held, before any drag handling.
            if (ctr == null)
            {
                return;
            }

            // ポインタの形の処理
            if (_tailEditorVRulerProperties.Ratio > 1)
            {
                ctr.Cursor = System.Windows.Input.Cursors.Hand;
            }
            else
            {
                ctr.Cursor = System.Windows.Input.Cursors.Arrow;
            }

            // ドラッグ処理
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                System.Windows.Point dragPoint = e.GetPosition(ctr);
                // dragDy is positive when the pointer is above the anchor. It is turned into a
                // value span at the current Ratio and subtracted from the anchored StartValue.
                // Example: PixelPerScale 10, Ratio 2, ValuePerScale 1000 and a pointer 20 px above
                // the anchor give 20 / 20 * 1000 = 1000, so StartValue becomes the anchored value
                // minus 1000. Returning exactly to the anchor Y returns early, leaving StartValue
                // as the last move set it.
                double dragDy = _tailEditorVRulerPrevMouseLeftDownPosY - dragPoint.Y;

                if (dragDy == 0)
                {
                    return;
                }

                // ドラッグ量
                double dragSampleValueDy = (dragDy) / (_tailEditorVRulerProperties.PixelPerScale * _tailEditorVRulerProperties.Ratio)
                                                * _tailEditorVRulerProperties.ValuePerScale;

                // 特定した開始値
                double dragedStartValue = _tailEditorVRulerPrevMouseLeftDownSampleValue + (-1) * dragSampleValueDy;
                // The same bounds as the wheel zoom apply. The top is capped at 65536, and
                // endValue, the span covered by the ruler height minus TotalOffset at the current
                // Ratio, keeps the bottom (StartValue minus endValue) at or above -65536. The
                // lower-bound check runs last, so it wins when both bounds apply.
                if (dragedStartValue > UInt16.MaxValue + 1)
                {
                    dragedStartValue = UInt16.MaxValue + 1;
                }

                // 上側となる終点の位置量
                double endValue = (_tailEditorVRulerSize.Height - _tailEditorVRulerProperties.TotalOffset)
                        / (_tailEditorVRulerProperties.PixelPerScale * _tailEditorVRulerProperties.Ratio)
                        * _tailEditorVRulerProperties.ValuePerScale;

                // 上側となる終点の値が限界値を超える場合、制約条件として上側となる終点の値を再設定する。
                if (dragedStartValue < -UInt16.MaxValue - 1 + endValue)
                {
                    dragedStartValue = -UInt16.MaxValue - 1 + endValue;
                }

                // テール編集エリアの縦軸の開始値を特定する。
                _tailEditorVRulerProperties.StartValue = dragedStartValue;

                // 根目盛り線を表示する。
                GenerateTailEditorVRulerContent();

                // 中間目盛り線を表示する。
                GenerateEditTailAreaHorizontalGridLines();

                // 波形を表示する。
                GenerateEditTailAreaWavPolylines();

                // ペンモードで表示する。
                GenerateEditTailAreaPencilModeCanvas();
            }
        }

        /// <summary>
        /// 縦軸のマウスボタンアップ
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteTailEditorVRulerMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Capture is released whichever button goes up. The drag anchor is reset to 0 only for
            // the left button, the one that set it in ExecuteTailEditorVRulerMouseDown.
            System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;
            if (ctr != null && ctr.IsMouseCaptured)
            {
                ctr.ReleaseMouseCapture();
            }

            // マウス左ボタン押下時の情報をクリアする。
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // After this reset, a move with the left button held that is not preceded by a new
                // mouse-down on the ruler would measure from Y 0 and StartValue 0.
                _tailEditorVRulerPrevMouseLeftDownPosY = 0;
                _tailEditorVRulerPrevMouseLeftDownSampleValue = 0;
            }
        }

        /// <summary>
        /// テール編集画領域のサイズ変更
        /// </summary>
        /// <param name="e">サイズ変更イベント</param>
        private void ExecuteEditTailAreaSizeChanged(System.Windows.SizeChangedEventArgs e)
        {
            // テール編集エリアのサイズを特定する。
            _editTailAreaSize = e.NewSize;

            // The viewport is the horizontal value span that fits in the area width minus 13
            // pixels at the current horizontal ratio. Example: width 1013, PixelPerScale 100,
            // Ratio 2 and ValuePerScale 1000 give 1000 / 200 * 1000 = 5000. The scrollbar maximum
            // is the ruler Maximum minus that span.
            if (e.HeightChanged || e.WidthChanged)
            {
                // ビューポートサイズを特定する。
                double newViewPortSizeValue = ((_editTailAreaSize.Width - 13) / (_tailEditorHRulerProperties.PixelPerScale * _tailEditorHRulerProperties.Ratio))
                                                    * _tailEditorHRulerProperties.ValuePerScale;
                _tailEditorHScrollbarViewportSize = newViewPortSizeValue;

                // 最小値を特定する。
                if (_tailEditorHRulerProperties.Ratio == 1)
                {
                    // The minimum depends on whether the horizontal Ratio is exactly 1. At 1 it is
                    // set to the ruler Maximum, and at any other ratio it is 0.
                    _tailEditorHScrollbarMinimum = _tailEditorHRulerProperties.Maximum;
                }
                else
                {
                    _tailEditorHScrollbarMinimum = 0;
                }

                // 最大値を特定する。
                _tailEditorHScrollbarMaximum = _tailEditorHRulerProperties.Maximum - newViewPortSizeValue;

                // テールエディタ（振幅編集領域）を再描画する。
                GenerateEditTailAreaContent();
            }
        }

        /// <summary>
        /// テール編集エリアのマウスボタンダウン
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteEditTailAreaMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Mouse-down is ignored during playback or without a wav file. Only a pure left press,
            // with middle and right up, is handled. It reports focus, stores the source control in
            // _tailArea, and records the press point that ExecuteEditTailAreaMouseMove compares
            // against to tell a click from a drag.
            if (_tailEditorIsPlaying)
            {
                return;
            }

            if (_wavFile == null)
            {
                return;
            }

            // 左ボタンのクリック
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                    && e.MiddleButton != System.Windows.Input.MouseButtonState.Pressed
                        && e.RightButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                // テール編集エリアにフォーカスが移動したことを通知する。
                _communicatingService.ReportWavEditorGetFocus();
                
                // イベントが発生したユーザーコントロールを特定する。
                _tailArea = e.Source as System.Windows.Controls.UserControl;

                // ドラッグ判定用にマウス左ボタンが押下された座標を保存する。
                _editTailAreaPrevMsLeftBtnDownPt = e.GetPosition(_tailArea);

                // テール編集エリアがフォーカス状態であることを確認する。
                if (!_tailArea.IsFocused)
                {
                    _tailArea.Focus();
                }

                // マウスイベントが発生した場所
                System.Windows.Point pt = e.GetPosition(_tailArea);

                
                switch (_tailEditorMode)
                {
                    // 選択モード
                    case EditMode.Select:
                        // A SizeWE cursor is set by ExecuteEditTailAreaMouseMove while a boundary
                        // line is hovered and a selection exists; here it means a selection edge
                        // was grabbed. If Start is nearer the click, ties included, End's value
                        // moves into Start and the clicked index becomes End. If End is nearer,
                        // the range is left as is. Example: for range 100..500, a click at 120
                        // gives Start 500, End 120, and a click at 480 keeps 100..500. Later drags
                        // only rewrite End.
                        if (_tailArea.Cursor == System.Windows.Input.Cursors.SizeWE)
                        {
                            // 選択の境界線を特定する。
                            if (_tailEditorSelectedSampleRange != null)
                            {
                                // サンプルインデックスに換算する。
                                long sampleIndex = TailEditorPosXToSampleIndex(pt.X);
                                // The distances use raw Start and End, so the range need not be
                                // ordered. Either way the far end becomes the fixed Start.
                                if (Math.Abs(sampleIndex - _tailEditorSelectedSampleRange.Start) <= Math.Abs(sampleIndex - _tailEditorSelectedSampleRange.End))
                                {
                                    _tailEditorSelectedSampleRange.Start = _tailEditorSelectedSampleRange.End;
                                    _tailEditorSelectedSampleRange.End = sampleIndex;

                                    // 選択範囲を表示する。
                                    GenerateEditTailAreaSelectModeCanvas();
                                }

                                // The select-mode drag in ExecuteEditTailAreaMouseMove proceeds
                                // only while the control holds capture, so this capture is what
                                // lets the grabbed edge follow the pointer.
                                if (!_tailArea.IsMouseCaptured)
                                {
                                    _tailArea.CaptureMouse();
                                }
                            }
                        }
                        else
                        {
                            // Shift-click extends or trims the selection. With no selection, a
                            // range runs from the playback position to the click, unless both are
                            // the same index. With a selection, its ends are ordered first. A
                            // click inside replaces the nearer end (the lower one on a tie), and a
                            // click outside replaces the end on that side. Example with 100..500:
                            // 200 gives 200..500, 450 gives 100..450, 50 gives 50..500, 600 gives
                            // 100..600.
                            if (_tailEditorShiftKeyIsPressed)
                            {
                                // サンプルインデックスに換算する。
                                long sampleIndex = TailEditorPosXToSampleIndex(pt.X);
                                if (_tailEditorSelectedSampleRange == null)
                                {
                                    if (_tailEditorCurrentSampleIndex != sampleIndex)
                                    {
                                        // This first range keeps the playback position as Start
                                        // even when the click lies to its left, so Start may be
                                        // greater than End.
                                        _tailEditorSelectedSampleRange = new Range(_tailEditorCurrentSampleIndex, sampleIndex);
                                    }
                                }
                                else
                                {
                                    long oldSampleIndex = Math.Min(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
                                    long newSampleIndex = Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);

                                    if (oldSampleIndex <= sampleIndex && sampleIndex <= newSampleIndex)
                                    {
                                        if (Math.Abs(sampleIndex - oldSampleIndex) <= Math.Abs(newSampleIndex - sampleIndex))
                                        {
                                            _tailEditorSelectedSampleRange = new Range(sampleIndex, newSampleIndex);
                                        }
                                        else
                                        {
                                            _tailEditorSelectedSampleRange = new Range(oldSampleIndex, sampleIndex);
                                        }
                                    }
                                    else if (sampleIndex < oldSampleIndex)
                                    {
                                        _tailEditorSelectedSampleRange = new Range(sampleIndex, newSampleIndex);
                                    }
                                    else
                                    {
                                        _tailEditorSelectedSampleRange = new Range(oldSampleIndex, sampleIndex);
                                    }
                                }
                            }
                            else
                            {
                                // 選択範囲をクリアする。
                                _tailEditorSelectedSampleRange = null;

                                // マウス左ボタンが押下された場所を「再生・停止の位置」にする。
                                _tailEditorCurrentSampleIndex = TailEditorPosXToSampleIndex(pt.X);
                            }

                            // 選択範囲を表示する。
                            GenerateEditTailAreaSelectModeCanvas();

                            // Capture is taken after both a shift-click and a plain click. A plain
                            // click has cleared the selection and moved the playback position, so
                            // a following drag builds a new range from that position.
                            if (!_tailArea.IsMouseCaptured)
                            {
                                _tailArea.CaptureMouse();
                            }
                        }

                        // 選択範囲を画面に反映する。
                        RefreshTailEditorSelectedRangeInformation();
                        // Every select-mode press ends with this refresh, including an edge grab
                        // nearest End that changed nothing.
                        break;

                    // ペンモード
                    case EditMode.Pencil:
                        // 新規波形作成中の場合、マウスボタンダウン不可。
                        if (_icSeries == IcSeries.NY5Plus)
                        {
                            // Here and in the matching branches of the move and up handlers,
                            // pencil editing is blocked when the series is NY5Plus, the current
                            // demo setting is a Lite project and _timbre is set. The cast result
                            // is used without a null check, so whenever the series is NY5Plus the
                            // current demo setting is expected to be an Ny5PlusDemoSetting.
                            Ny5PlusDemoSetting project = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                            if (project.Type == ProjectType.Lite)
                            {
                                if (_timbre != null)
                                {
                                    return;
                                }
                            }
                        }

                        // Ellipses are scanned from last to first, so when several are under the
                        // pointer the highest index is picked. The scan stops at the first hovered
                        // ellipse even if its Tag is not an INode, and then nothing is picked.
                        for (int idx = _editTailAreaAmplitudeEllipses.Count - 1;idx >= 0; idx--)
                        {
                            System.Windows.Shapes.Ellipse editPoint = _editTailAreaAmplitudeEllipses[idx];
                            if (editPoint.IsMouseOver)
                            {
                                if (editPoint.Tag != null)
                                {
                                    if (editPoint.Tag is INode)
                                    {
                                        // The picked ellipse drives the node drag in
                                        // ExecuteEditTailAreaMouseMove. It stays set until the
                                        // pencil branch of ExecuteEditTailAreaMouseUp clears it.
                                        _editTailAreaSelectAmplitudeEllipse = editPoint;
                                        if (!_tailArea.IsMouseCaptured)
                                        {
                                            _tailArea.CaptureMouse();
                                        }
                                    }
                                }
                                break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// テール編集エリアのマウスの移動
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteEditTailAreaMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            // Mouse-move is ignored during playback or without a wav file. With no button pressed
            // it only updates hover feedback; with only the left button pressed it drags. Other
            // button combinations do nothing.
            if (_tailEditorIsPlaying)
            {
                return;
            }

            if (_wavFile == null)
            {
                return;
            }

            // 何かしらのボタンが押されていない場合
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed
                && e.RightButton != System.Windows.Input.MouseButtonState.Pressed
                && e.MiddleButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                // ctr is used below without a null check, so events reaching this handler are
                // expected to come from a UserControl.
                System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;

                switch (_tailEditorMode)
                {
                    // 選択モード
                    case EditMode.Select:
                        // In select mode the resize cursor appears only while a selection exists
                        // and a line in _editTailAreaCursorLines is hovered.
                        // ExecuteEditTailAreaMouseDown reads this cursor to decide that an edge
                        // was grabbed, which is why it is reset to Arrow as soon as no line is
                        // hovered.
                        bool isOver = false;

                        // カーソルが選択範囲境界線の上にあるかどうか判定する。
                        foreach (System.Windows.Shapes.Line line in _editTailAreaCursorLines)
                        {
                            if (line.IsMouseOver)
                            {
                                if (_tailEditorSelectedSampleRange != null)
                                {
                                    isOver = true;
                                    ctr.Cursor = System.Windows.Input.Cursors.SizeWE;
                                    break;
                                }
                            }
                        }

                        // 左右移動カーソルが表示されていない場合、ポインタを通常の状態に戻す。
                        if (!isOver && ctr.Cursor != System.Windows.Input.Cursors.Arrow)
                        {
                            ctr.Cursor = System.Windows.Input.Cursors.Arrow;
                        }
                        break;

                    // ペンモード
                    case EditMode.Pencil:
                        // In pencil mode the first hovered node ellipse gets the hand cursor and,
                        // when its Tag is an INode, a coordinate label. A break inside the unit
                        // checks below leaves this foreach rather than the switch. An unknown unit
                        // therefore shows no new label, while the hand cursor stays.
                        bool isOverEditPoint = false;

                        // カーソルが編集点の上にあるかどうか判定する。
                        foreach (System.Windows.Shapes.Ellipse point in _editTailAreaAmplitudeEllipses)
                        {
                            if (point.IsMouseOver)
                            {
                                isOverEditPoint = true;
                                ctr.Cursor = System.Windows.Input.Cursors.Hand;

                                if (point.Tag != null)
                                {
                                    if (point.Tag is INode)
                                    {
                                        INode node = point.Tag as INode;

                                        string x = string.Empty;
                                        string y = string.Empty;

                                        // 横軸の分解能を確認する。
                                        if (_tailEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                                        {
                                            x = node.Abscissa.ToString();
                                        }
                                        else if (_tailEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                                        {
                                            // サンプルインデックスから秒に換算する。
                                            int ms = (int)(WavUtility.SampleIndexToMs((int)node.Abscissa, _wavFile.SampleRate) + 0.5);
                                            x = ms.ToString();
                                        }
                                        else
                                        {
                                            break;
                                        }

                                        // 縦軸の分解能を確認する。
                                        if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
                                        {
                                            // 音量をdBに換算する。
                                            if (node.Ordinate <= 1)
                                            {
                                                // Ordinates of 1 or less show the fixed label -96
                                                // without conversion. Larger values show in dB with
                                                // two decimals.
                                                y = "-96";
                                            }
                                            else
                                            {
                                                double db = WavUtility.SampleValueToDb(node.Ordinate);
                                                y = db.ToString("F2");
                                            }
                                        }
                                        else if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.Percentage)
                                        {
                                            // 音量をパーセンテージに換算する。
                                            int cent = (int)(WavUtility.SampleValueToPercentage(node.Ordinate) + 0.5);

                                            // The percentage is rounded half up and clamped to
                                            // 0..200 for display, the same range the pencil drag
                                            // and node insertion snap to.
                                            if (cent < 0)
                                            {
                                                cent = 0;
                                            }
                                            else if (cent > 200)
                                            {
                                                cent = 200;
                                            }

                                            y = cent.ToString();
                                        }
                                        else
                                        {
                                            break;
                                        }

                                        // Both strings are non-empty only when both units are
                                        // known, because the unknown-unit paths have already left
                                        // the loop.
                                        if (x != string.Empty && y != string.Empty)
                                        {
                                            // エディットポイントの座標を表示する。
                                            EditTailAreaIsShowCoordinate = true;
                                            EditTailAreaCoordinate = "Node : (" + x + "," + y + ")";

                                            System.Windows.Media.FormattedText formattedText = GetFormattedText(EditTailAreaCoordinate);
                                            // The label is placed one ellipse width to the right
                                            // of the ellipse centre. If that would pass the area
                                            // width minus the horizontal StartOffset, it goes left
                                            // of the centre by its own width plus the ellipse
                                            // width. Example: area 800, StartOffset 40, centre 740
                                            // and text width 60 give 800 > 760, so left = 740 - 60
                                            // - ellipse width.
                                            double pointCenterX = System.Windows.Controls.Canvas.GetLeft(point) + point.ActualWidth / 2;
                                            double pointCenterY = System.Windows.Controls.Canvas.GetTop(point) + point.ActualHeight / 2;

                                            if (pointCenterX + formattedText.Width > (_editTailAreaSize.Width - _tailEditorHRulerProperties.StartOffset))
                                            {
                                                EditTailAreaCoordinateCanvasLeft = pointCenterX - formattedText.Width - point.Width;
                                            }
                                            else
                                            {
                                                EditTailAreaCoordinateCanvasLeft = pointCenterX + point.Width;
                                            }

                                            // The label's top edge sits one text height above the
                                            // ellipse centre.
                                            EditTailAreaCoordinateCanvasTop = pointCenterY - formattedText.Height;
                                        }
                                    }
                                }

                                break;
                            }
                        }

                        // 上下左右移動カーソルが表示されていない場合、ポインタを通常の状態に戻す。
                        if (!isOverEditPoint)
                        {
                            if (ctr.Cursor != System.Windows.Input.Cursors.Arrow)
                            {
                                ctr.Cursor = System.Windows.Input.Cursors.Arrow;
                            }

                            // The label is hidden only when no ellipse is hovered. The flag is
                            // checked first so the property is not set again while already hidden.
                            if (_editTailAreaIsShowCoordinate)
                            {
                                EditTailAreaIsShowCoordinate = false;
                            }
                        }
                        break;
                }
            }

            // ドラッグ処理
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                    && e.MiddleButton != System.Windows.Input.MouseButtonState.Pressed
                        && e.RightButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                // イベントが発生したユーザーコントロールを特定する。
                System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;

                // マウスイベントが発生した場所
                System.Windows.Point pt = e.GetPosition(ctr);
                // A move that has not left the press point is not a drag, so the selection and
                // node positions stay as mouse-down set them. The check compares exact
                // coordinates, so returning precisely to that point later also does nothing.
                if (pt.X == _editTailAreaPrevMsLeftBtnDownPt.X && pt.Y == _editTailAreaPrevMsLeftBtnDownPt.Y)
                {
                    return;
                }

                switch (_tailEditorMode)
                {
                    // 選択モード
                    case EditMode.Select:
                        // Selection drag needs the capture that ExecuteEditTailAreaMouseDown takes
                        // in select mode; without it, moves are ignored.
                        if (!ctr.IsMouseCaptured)
                        {
                            return;
                        }

                        // サンプルインデックスに換算する。
                        long sampleIndex = TailEditorPosXToSampleIndex(pt.X);

                        if (_tailEditorSelectedSampleRange == null)
                        {
                            // A drag that starts without a selection creates one from the playback
                            // position to the pointer and draws it at once. Otherwise only End
                            // follows the pointer, while Start stays as the anchor set at
                            // mouse-down.
                            _tailEditorSelectedSampleRange = new Range(_tailEditorCurrentSampleIndex, sampleIndex);

                            // 選択範囲を表示する。
                            GenerateEditTailAreaSelectModeCanvas();
                        }
                        else
                        {
                            _tailEditorSelectedSampleRange.End = sampleIndex;

                            // ズーム有りの場合
                            if (_tailEditorHRulerProperties.Ratio > 1)
                            {
                                // 次回描画開始の横軸位置量
                                double nextStartValue = ((_editTailAreaSize.Width - 13) / (_tailEditorHRulerProperties.PixelPerScale * _tailEditorHRulerProperties.Ratio))
                                                            * _tailEditorHRulerProperties.ValuePerScale;

                                // 開始位置の左側にドラッグしているかどうか。
                                if (sampleIndex < _tailEditorHRulerProperties.StartValue)
                                {
                                    // When zoomed, nextStartValue is the sample span visible in
                                    // the area width minus 13 pixels, so the visible window runs
                                    // from StartValue to StartValue plus that span. A pointer left
                                    // of it sets status Left, and right of it sets Right. The
                                    // timer is started only from Stop, so repeated moves outside
                                    // do not restart it. Example: StartValue 1000 and span 5000
                                    // make 6500 Right and 3000 Stop. While the status is not Stop,
                                    // this handler skips the selection redraw.
                                    if (_tailEditorAutoScrollStatus == AutoScrollStatus.Stop)
                                    {
                                        // タイマーをカウントダウンし、自動スクロールを開始する。
                                        _tailEditorAutoScrollStatus = AutoScrollStatus.Left;
                                        _tailEditorAutoScrollTimer.Enabled = true;
                                        _tailEditorAutoScrollTimer.Start();
                                    }
                                }
                                // 終了位置の右側にドラッグしているかどうか。
                                else if (sampleIndex > _tailEditorHRulerProperties.StartValue + nextStartValue)
                                {
                                    if (_tailEditorAutoScrollStatus == AutoScrollStatus.Stop)
                                    {
                                        // タイマーをカウントダウンし、自動スクロールを開始する。
                                        _tailEditorAutoScrollStatus = AutoScrollStatus.Right;
                                        _tailEditorAutoScrollTimer.Enabled = true;
                                        _tailEditorAutoScrollTimer.Start();
                                    }
                                }
                                // 領域内だった場合
                                else
                                {
                                    // 自動スクロールを止める。
                                    _tailEditorAutoScrollTimer.Stop();
                                    // Coming back inside the visible window stops the timer and
                                    // resets the status, so the redraw below runs again.
                                    _tailEditorAutoScrollTimer.Enabled = false;
                                    _tailEditorAutoScrollStatus = AutoScrollStatus.Stop;
                                }
                            }
                            // ズーム無しの場合
                            else
                            {
                                // 自動スクロールを止める。
                                _tailEditorAutoScrollTimer.Stop();
                                // At a horizontal Ratio of 1 or below, auto-scroll is never
                                // started, and it is stopped here if it is running.
                                _tailEditorAutoScrollTimer.Enabled = false;
                                _tailEditorAutoScrollStatus = AutoScrollStatus.Stop;
                            }
                        }

                        // ドラッグアウトしていない場合、選択範囲を画面に表示する。
                        if (_tailEditorAutoScrollStatus == AutoScrollStatus.Stop)
                        {
                            // 選択範囲を表示する。
                            GenerateEditTailAreaSelectModeCanvas();

                            // 選択範囲を画面に反映する。
                            RefreshTailEditorSelectedRangeInformation();
                        }
                        break;

                    // ペンモード
                    case EditMode.Pencil:
                        // 新規波形作成中の場合、マウスボタンダウン不可。
                        if (_icSeries == IcSeries.NY5Plus)
                        {
                            // The same Lite-project block as in mouse-down stops the node from
                            // moving.
                            Ny5PlusDemoSetting project = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                            if (project.Type == ProjectType.Lite)
                            {
                                if (_timbre != null)
                                {
                                    return;
                                }
                            }
                        }

                        // Only a node picked in ExecuteEditTailAreaMouseDown is dragged. Its
                        // position in _tailEditorAmplitudeNodes, found with IndexOf, decides which
                        // neighbours limit it.
                        if (_editTailAreaSelectAmplitudeEllipse != null)
                        {
                            if ((_editTailAreaSelectAmplitudeEllipse.Tag != null)
                                                        && (_editTailAreaSelectAmplitudeEllipse.Tag is INode))
                            {
                                INode node = _editTailAreaSelectAmplitudeEllipse.Tag as INode;

                                // 処理を実行するノードのインデックスを特定する。
                                int idx = _tailEditorAmplitudeNodes.IndexOf(node);

                                // エディットポイントをマウスの上側に移動
                                // 横方向に関して、処理対象のノードの前のノードと処理対象のノードの次のノードとの間が２サンプル未満の場合に、処理対象のノードを移動出来ない。
                                // そのため横方向は移動処理の対象にしない。
                                double nextX = pt.X;
                                // The first and last nodes keep their abscissa and move only
                                // vertically. A middle node's X is clamped between the pixel of
                                // the previous neighbour's abscissa plus 1 and the next
                                // neighbour's minus 1. It is pinned to its current abscissa when
                                // the neighbours are less than 2 samples apart. Example:
                                // neighbours at 100 and 110 limit it to 101..109, while neighbours
                                // at 100 and 101 leave no room.
                                if (idx == 0 || idx == _tailEditorAmplitudeNodes.Count - 1)
                                {
                                    nextX = TailEditorSampleIndexToPosX(node.Abscissa);
                                }
                                else
                                {
                                    INode beforeNode = null;
                                    INode afterNode = null;

                                    if (idx - 1 >= 0)
                                    {
                                        beforeNode = _tailEditorAmplitudeNodes[idx - 1];
                                        double beforeNextX = TailEditorSampleIndexToPosX(beforeNode.Abscissa + 1);

                                        if (nextX < beforeNextX)
                                        {
                                            nextX = beforeNextX;
                                        }
                                    }

                                    if (idx + 1 < _tailEditorAmplitudeNodes.Count)
                                    {
                                        afterNode = _tailEditorAmplitudeNodes[idx + 1];
                                        double afterBeforeX = TailEditorSampleIndexToPosX(afterNode.Abscissa - 1);

                                        if (nextX > afterBeforeX)
                                        {
                                            nextX = afterBeforeX;
                                        }
                                    }

                                    if (beforeNode != null && afterNode != null && afterNode.Abscissa - beforeNode.Abscissa < 2)
                                    {
                                        // This check runs after both clamps, so its pinning
                                        // overrides whatever they produced.
                                        nextX = TailEditorSampleIndexToPosX(node.Abscissa);
                                    }
                                }

                                // エディットポイントをマウスの上側に移動
                                // 縦方向に関して、０から最大値の範囲を超えた場合、処理対象のノードの座標を修正する。
                                double nextY = pt.Y;
                                // Vertically the pointer is clamped between the pixel of the ruler
                                // Maximum and that of sample value 0. Inside that band Y is
                                // snapped: to a sample value, then to a percentage rounded half
                                // away from zero and clamped to 0..200, then back to a sample
                                // value and pixel. The node thus lands on a whole percentage, e.g.
                                // 37.6% becomes 38% and 37.4% becomes 37%. Positions clamped at
                                // the edges are not snapped.
                                double posYInInt16Max = TailEditorSampleValueToPosY(_tailEditorVRulerProperties.Maximum);
                                double posYInInt16Min = TailEditorSampleValueToPosY(0);

                                if (nextY < posYInInt16Max)
                                {
                                    nextY = posYInInt16Max;
                                }
                                else if (nextY > posYInInt16Min)
                                {
                                    nextY = posYInInt16Min;
                                }
                                else
                                {
                                    int currentSampleValue = TailEditorPosYToSampleValue(nextY);
                                    double percentage = TailEditorVRulerSampleValueToPercentage(currentSampleValue);

                                    // 現在のマウスの座標をサンプル値に変換してから、改めてパーセンテージに変換する。
                                    // パーセンテージ → サンプル値 → パーセンテージと繰り返して得られるサンプル値に誤差がある場合、現在の座標を補正する。
                                    if (percentage % 1 != 0)
                                    {
                                        percentage = Math.Round(percentage, MidpointRounding.AwayFromZero);
                                    }

                                    // 検算した結果を反映する。
                                    if (percentage < 0)
                                    {
                                        percentage = 0;
                                    }
                                    else if (percentage > 200)
                                    {
                                        percentage = 200;
                                    }

                                    // The round trip gives the pixel of the snapped sample value,
                                    // so nextY no longer equals the pointer Y.
                                    currentSampleValue = WavUtility.PercentageToSampleValue(percentage);
                                    nextY = TailEditorSampleValueToPosY(currentSampleValue);
                                }

                                // 現在の座標から処理対象のノードの横軸を特定する。
                                int abscissa = TailEditorPosXToSampleIndex(nextX);

                                // 現在の座標から処理対象のノードの縦軸を特定する。
                                int ordinate = TailEditorPosYToSampleValue(nextY);

                                // ノードの座標を更新する。
                                node.Abscissa = abscissa;
                                // Both coordinates are read back from the adjusted nextX and
                                // nextY, so the node gets the clamped or snapped position, not the
                                // raw pointer.
                                node.Ordinate = ordinate;

                                // 編集ポイント等をテールエディタ（振幅編集領域）に表示する。
                                GenerateEditTailAreaPencilModeCanvas();

                                // ドラッグしている編集点の座標を表示する。
                                if (_editTailAreaSelectAmplitudeEllipse != null)
                                {
                                    // The label text uses the adjusted position, but its placement
                                    // follows the raw pointer pt: one ellipse width to its right
                                    // or, near the right edge, to its left. Unlike the hover
                                    // label, the percentage here is not clamped. An unknown unit
                                    // leaves its part of the text empty but still shows the label.
                                    int clickSampleIndex = TailEditorPosXToSampleIndex(nextX);
                                    int clickSampleValue = TailEditorPosYToSampleValue(nextY);

                                    int ms = (int)(WavUtility.SampleIndexToMs(clickSampleIndex, _wavFile.SampleRate) + 0.5);
                                    int percent = (int)(WavUtility.SampleValueToPercentage(clickSampleValue) + 0.5);

                                    string x = string.Empty;
                                    string y = string.Empty;

                                    // 横軸の分解能を確認する。
                                    if (_tailEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                                    {
                                        x = clickSampleIndex.ToString();
                                    }
                                    else if (_tailEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                                    {
                                        x = ms.ToString();
                                    }

                                    // 縦軸の分解能を確認する。
                                    if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
                                    {
                                        // 音量をdBに換算する。
                                        if (clickSampleValue <= 1)
                                        {
                                            y = "-96";
                                        }
                                        else
                                        {
                                            double db = WavUtility.SampleValueToDb(clickSampleValue);
                                            y = db.ToString("F2");
                                        }
                                    }
                                    else if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.Percentage)
                                    {
                                        // 音量をパーセンテージに換算する。
                                        y = percent.ToString();
                                    }

                                    // エディットポイントの座標を表示する。
                                    EditTailAreaIsShowCoordinate = true;
                                    EditTailAreaCoordinate = "Node : (" + x + "," + y + ")";

                                    System.Windows.Media.FormattedText text = GetFormattedText(EditTailAreaCoordinate);

                                    if (pt.X + text.Width > (_editTailAreaSize.Width - _tailEditorHRulerProperties.StartOffset))
                                    {
                                        EditTailAreaCoordinateCanvasLeft = pt.X - text.Width - _editTailAreaSelectAmplitudeEllipse.Width;
                                    }
                                    else
                                    {
                                        EditTailAreaCoordinateCanvasLeft = pt.X + _editTailAreaSelectAmplitudeEllipse.Width;
                                    }

                                    EditTailAreaCoordinateCanvasTop = pt.Y - _editTailAreaSelectAmplitudeEllipse.Height;
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// テール編集エリアのマウスボタンアップ
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteEditTailAreaMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Mouse-up is ignored during playback, without a wav file, or from a non-UserControl
            // source. In those cases capture is not released by this handler.
            if (_tailEditorIsPlaying)
            {
                return;
            }

            if (_wavFile == null)
            {
                return;
            }

            // イベントが発生したユーザーコントロールを特定する。
            System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;
            if (ctr == null)
            {
                return;
            }

            // マウスイベントが発生した場所
            System.Windows.Point pt = e.GetPosition(ctr);
                       
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                switch (_tailEditorMode)
                {
                    // 選択モード
                    case EditMode.Select:
                        // Releasing the left button in select mode always stops auto-scroll when
                        // the timer is enabled.
                        if (_tailEditorAutoScrollTimer.Enabled)
                        {
                            _tailEditorAutoScrollTimer.Stop();
                            _tailEditorAutoScrollTimer.Enabled = false;
                            _tailEditorAutoScrollStatus = AutoScrollStatus.Stop;
                        }

                        // 開始値と終了値が同じの場合、マウスボタンのクリックで再生位置変更モードになる。
                        if (_tailEditorSelectedSampleRange != null)
                        {
                            if (_tailEditorSelectedSampleRange.Start == _tailEditorSelectedSampleRange.End)
                            {
                                // A selection whose Start equals End, such as a drag that ends on
                                // the sample where it began, becomes the playback position at that
                                // sample and is removed.
                                _tailEditorCurrentSampleIndex = _tailEditorSelectedSampleRange.Start;
                                _tailEditorSelectedSampleRange = null;

                                // 選択範囲を表示する（再生位置マーカーのポイントを移動させる。）
                                GenerateEditTailAreaSelectModeCanvas();

                                // 選択範囲を画面に反映する。
                                RefreshTailEditorSelectedRangeInformation();
                            }
                        }
                        break;

                    // ペンモード
                    case EditMode.Pencil:
                        // 新規波形作成中の場合、マウスボタンアップ不可。
                        if (_icSeries == IcSeries.NY5Plus)
                        {
                            // The same Lite-project block applies. Returning here skips the
                            // capture release at the end of the handler.
                            Ny5PlusDemoSetting project = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                            if (project.Type == ProjectType.Lite)
                            {
                                if (_timbre != null)
                                {
                                    return;
                                }
                            }
                        }

                        // ドラッグ中の場合、ドラッグ中のエディットポイントを特定する。
                        if (_editTailAreaSelectAmplitudeEllipse != null)
                        {
                            // 合成サンプルを生成する。
                            GenerateTailEditorSynthesizeSamples();

                            // 新しいノードを含めて波形表示を更新する。
                            GenerateEditTailAreaWavPolylines();

                            // 同期していない場合(同期情報を表示する場合)、同期をする。
                            IsSync = false;
                            // IsSync is set to false right before ExecuteSynchroize, the same pair
                            // that follows every node change in this handler. The drag ellipse is
                            // cleared after that, so later moves do not move the node until a new
                            // one is picked.
                            ExecuteSynchroize();

                            // ドラッグ移動情報をクリアする。
                            _editTailAreaSelectAmplitudeEllipse = null;

                            // コンテンツが変更されたことを通知する。
                            _communicatingService.ReportContentChanged();
                        }
                        else
                        {
                            // サンプルインデックスを特定する。
                            int clickSampleIndex = TailEditorPosXToSampleIndex(pt.X);

                            // 横軸が同じ値のノードが存在するかどうか。
                            bool isNewNode = true;
                            // A left release that did not end a node drag adds a node at the
                            // clicked sample. The click is refused when a node already has that
                            // abscissa.
                            foreach (INode node in _tailEditorAmplitudeNodes)
                            {
                                if (node.Abscissa == clickSampleIndex)
                                {
                                    isNewNode = false;
                                    break;
                                }
                            }

                            // The second scan finds the first node right of the click and its left
                            // neighbour. It refuses the click when either is less than one sample
                            // away.
                            if (isNewNode)
                            {
                                foreach (INode node in _tailEditorAmplitudeNodes)
                                {
                                    if (node.Abscissa > clickSampleIndex)
                                    {
                                        // 横軸が近い距離にあるかどうか。
                                        if (node.Abscissa - clickSampleIndex < 1)
                                        {
                                            isNewNode = false;
                                        }

                                        int beforeIdx = _tailEditorAmplitudeNodes.IndexOf(node);
                                        if (beforeIdx - 1 >= 0)
                                        {
                                            INode beforeNode = _tailEditorAmplitudeNodes[beforeIdx - 1];
                                            if (clickSampleIndex - beforeNode.Abscissa < 1)
                                            {
                                                isNewNode = false;
                                                break;
                                            }
                                        }

                                        break;
                                    }
                                }
                            }

                            // 新規ノードを付加する。
                            if (isNewNode)
                            {
                                // 現在のクリック座標から音量を特定する。
                                int clickSampleValue = TailEditorPosYToSampleValue(pt.Y);

                                // 縦方向に関して、ペンモードによるノードの追加は整数値でしか行われないが、
                                // 間違って実数のノードが入ってしまったときのために、原因を取り除いておく。
                                double percentage = TailEditorVRulerSampleValueToPercentage(clickSampleValue);

                                // 現在のマウスの座標をサンプル値に変換してから、改めてパーセンテージに変換する。
                                // パーセンテージ → サンプル値 → パーセンテージと繰り返して得られるサンプル値に誤差がある場合、現在の座標を補正する。
                                if (percentage % 1 != 0)
                                {
                                    // Same snapping as the node drag: the value under the pointer
                                    // becomes a whole percentage, rounded half away from zero and
                                    // clamped to 0..200, then goes back to a sample value.
                                    // Example: 150.5% becomes 151%. No pixel clamp to the
                                    // 0..Maximum band happens first, so only this clamp and the
                                    // non-negative check below bound the value.
                                    percentage = Math.Round(percentage, MidpointRounding.AwayFromZero);
                                }

                                // 検算した結果を反映する。
                                if (percentage < 0)
                                {
                                    percentage = 0;
                                }
                                else if (percentage > 200)
                                {
                                    percentage = 200;
                                }
                                clickSampleValue = WavUtility.PercentageToSampleValue(percentage);

                                if (clickSampleValue < 0)
                                {
                                    clickSampleValue = 0;
                                }

                                // The new node is inserted before the first node with a larger
                                // abscissa, which keeps the list ordered by abscissa. A click left
                                // of every node inserts at index 0 and becomes the new first node.
                                // A click right of the last node finds no larger abscissa, so
                                // nothing is added or redrawn.
                                INode newNode = new LineNode(clickSampleIndex, clickSampleValue);

                                for (int idx = 0; idx < _tailEditorAmplitudeNodes.Count; idx++)
                                {
                                    if (_tailEditorAmplitudeNodes[idx].Abscissa > clickSampleIndex)
                                    {
                                        // Insertion is followed by the pencil canvas, sample
                                        // synthesis, polyline rebuild, sync and change report. The
                                        // break stops the loop so the node is inserted only once.
                                        _tailEditorAmplitudeNodes.Insert(idx, newNode);

                                        // 編集ポイントをテールエディタ（振幅編集領域）に表示する
                                        GenerateEditTailAreaPencilModeCanvas();

                                        // 合成サンプルを生成する。
                                        GenerateTailEditorSynthesizeSamples();

                                        // 新しいノードを含めて波形表示を更新する。
                                        GenerateEditTailAreaWavPolylines();

                                        // 同期していない場合(同期情報を表示する場合)、同期をする。
                                        IsSync = false;
                                        ExecuteSynchroize();

                                        // コンテンツが変更されたことを通知する。
                                        _communicatingService.ReportContentChanged();

                                        break;
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            else if (e.ChangedButton == System.Windows.Input.MouseButton.Right)
            {
                // 右クリックしたとき、左ボタン、中央ボタンがクリックされているかどうか。
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed || e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    // A right release while left or middle is still held is consumed and returns
                    // early, before the capture release.
                    e.Handled = true;
                    return;
                }

                switch (_tailEditorMode)
                {
                    // 選択モード
                    case EditMode.Select:
                        break;

                    // ペンモード
                    case EditMode.Pencil:
                        // 新規波形作成中の場合、右クリック不可。
                        if (_icSeries == IcSeries.NY5Plus)
                        {
                            Ny5PlusDemoSetting project = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                            if (project.Type == ProjectType.Lite)
                            {
                                if (_timbre != null)
                                {
                                    return;
                                }
                            }
                        }

                        // In pencil mode a right release removes the node under the pointer,
                        // unless it is the first or last node. Only the first hovered ellipse is
                        // considered, and the loop stops there whether or not anything is removed.
                        foreach (System.Windows.Shapes.Ellipse point in _editTailAreaAmplitudeEllipses)
                        {
                            if (point.IsMouseOver)
                            {
                                if (point.Tag != null)
                                {
                                    if (point.Tag is INode)
                                    {
                                        INode node = point.Tag as INode;
                                        int idx = _tailEditorAmplitudeNodes.IndexOf(node);

                                        // 先頭のノードと最後のノードを除く全てのノードは削除対象である。
                                        if (idx != 0 && idx != _tailEditorAmplitudeNodes.Count - 1)
                                        {
                                            // ノードを削除する。
                                            _tailEditorAmplitudeNodes.RemoveAt(idx);

                                            // ペンモードの内容を更新する。
                                            GenerateEditTailAreaPencilModeCanvas();

                                            // 合成サンプルを生成する。
                                            GenerateTailEditorSynthesizeSamples();

                                            // 新しいノードを含めて波形表示を更新する。
                                            GenerateEditTailAreaWavPolylines();

                                            // 同期していない場合(同期情報を表示する場合)、同期をする。
                                            IsSync = false;
                                            ExecuteSynchroize();

                                            // コンテンツが変更されたことを通知する。
                                            _communicatingService.ReportContentChanged();

                                            // Handled is set only when a node was removed;
                                            // otherwise the right release stays unhandled.
                                            e.Handled = true;
                                        }
                                    }
                                }
                                break;
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            // Capture taken in mouse-down is released for any button that reaches this point,
            // including right releases in select mode.
            if (ctr.IsMouseCaptured)
            {
                ctr.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// テール編集エリア上でのマウスホイール処理
        /// </summary>
        /// <param name="e">イベント</param>
        private void ExecuteEditTailAreaMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            // Mouse wheel is ignored during playback or without a wav file. Otherwise it zooms the
            // horizontal axis around the sample under the pointer.
            if (_tailEditorIsPlaying)
            {
                return;
            }

            if (_wavFile == null)
            {
                return;
            }

            // 横軸ズームイン/アウト処理
            if (e.Delta != 0)
            {
                // Unlike the ruler wheel, the notch count is passed on with its magnitude, so a
                // delta of 240 gives 2. Movements below one notch, such as 60, give 0 and are
                // ignored.
                int delta = e.Delta / 120;
                if (delta != 0)
                {
                    // 音量調整エリアのコントロールを特定する。
                    System.Windows.Controls.UserControl ctr = e.Source as System.Windows.Controls.UserControl;

                    // マウスの位置を特定する。
                    System.Windows.Point dragPoint = e.GetPosition(ctr);

                    // ズーム基準位置を特定する。
                    int referenceSample = TailEditorPosXToSampleIndex(dragPoint.X);

                    // ズーム処理
                    TailEditorZoomInOutHorizontally(referenceSample, delta);
                }
            }
        }
    }
}
