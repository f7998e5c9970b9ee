/*
 * Turns mouse and drag events on the waveform editing area of the instrument editor into edits of
 * the amplitude envelope and of the selected sample range. In pencil mode, a left release either
 * adds a node or commits a dragged one. A right release removes a node, and a double click edits
 * one through a dialog. In select mode the events set or clear
 * _synthesizeEditorSelectedSampleRange. _synthesizeEditorAmplitudeNodes is kept ordered by
 * Abscissa; under the NY5Plus Lite setting _pitchSection.EnvFile.EnvNodes is changed at the same
 * index, so the two lists stay parallel, and each node edit rebuilds canvas, samples and polylines
 * and calls ReportContentChanged.
 */
using GalaSoft.MvvmLight;
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// 音形编辑区，鼠标左键或右键抬起
        /// </summary>
        private void ExecuteEditWavAreaMouseUp(MouseButtonEventArgs e)
        {
            // Edits are ignored while the editor plays; this early return also skips the mouse
            // capture release at the end of the method.
            if (_synthesizeEditorIsPlaying) { return; }

            // The event source must be the editing UserControl, because positions are measured
            // against it and its cursor and capture are read below; any other source ends the
            // handler.
            UserControl userControl = e.Source as UserControl;

            if (userControl == null) { return; }

            Point position = e.GetPosition(userControl);

            // Only the button that changed picks the branch, so a left release with another button
            // still held still takes the left branch.
            if (e.ChangedButton == MouseButton.Left)
            {
                #region 鼠标左键
                switch (_synthesizeEditorMode)
                {
                    case EditMode.Pencil:
                        #region 铅笔模式

                        // Under the NY5Plus Lite setting a loaded timbre makes the envelope
                        // read-only in pencil mode, so the release changes nothing.
                        if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                        {
                            if (_timbre != null)
                            {
                                return;
                            }
                        }

                        // A non-null selected ellipse means a node was grabbed before this
                        // release; releasing commits that node's current position and level
                        // instead of inserting a new node.
                        if (_editWavAreaSelectAmplitudeEllipse != null)//进行修改
                        {
                            // Only the Lite setting with a loaded env file copies the change into
                            // EnvNodes; otherwise the change lives in the amplitude node list
                            // alone.
                            if (_icSeries == IcSeries.NY5Plus
                                && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite
                                && _pitchSection != null
                                && _pitchSection.EnvFile != null)
                            {
                                // The ellipse's Tag holds the node it draws, and that node's index
                                // in the amplitude list addresses the matching env node, because
                                // inserts and removals below touch both lists at the same
                                // position.
                                INode lineNode = _editWavAreaSelectAmplitudeEllipse.Tag as INode;

                                if (lineNode != null)
                                {
                                    // An index of -1 means the grabbed node is not in the list,
                                    // and the env file is then left alone.
                                    int lineNodeIndex = _synthesizeEditorAmplitudeNodes.IndexOf(lineNode);

                                    if (lineNodeIndex != -1)
                                    {
                                        // Env nodes hold time in milliseconds and level in
                                        // percent, while amplitude nodes hold a sample index and a
                                        // sample value, so both coordinates are converted before
                                        // being written.
                                        double ms = Utility.WavUtility.SampleIndexToMs((int)lineNode.Abscissa, _pitchSection.SourceFile.SampleRate);

                                        double percentage = Utility.WavUtility.SampleValueToPercentage(lineNode.Ordinate);

                                        _pitchSection.EnvFile.EnvNodes[lineNodeIndex].Abscissa = ms;
                                        _pitchSection.EnvFile.EnvNodes[lineNodeIndex].Ordinate = percentage;

                                        if (percentage < 0)
                                        {
                                            percentage = 0;
                                        }
                                        else if (percentage > 100)
                                        {
                                            percentage = 100;
                                        }

                                        // Listeners are told the pitch section's env nodes changed
                                        // only after both coordinates have been written.
                                        _communicatingService.ReportPitchSectionEnvFileNodesChanged(_pitchSection);
                                    }
                                }
                            }

                            // The synthesized samples, waveform polylines and node canvas are all
                            // regenerated from the updated node list so the drawing matches the
                            // committed node.
                            GenerateSynthesizeEditorSynthesizeSamples();
                            GenerateEditWavAreaWavPolylines();
                            GenerateEditWavAreaPencilModeCanvas();

                            // Clearing the grabbed ellipse ends the drag, so the next release
                            // without a new grab inserts a node instead.
                            _editWavAreaSelectAmplitudeEllipse = null;
                            _communicatingService.ReportContentChanged();
                        }
                        else
                        {
                            #region 增加振幅点（音形编辑器）

                            // Samples per pixel is the ruler's value per scale divided by its
                            // zoomed pixel width. For example, ValuePerScale 100, PixelPerScale 50
                            // and Ratio 2 give 1 sample per pixel. Then X 130.6 with StartOffset
                            // 10 gives an offset of 120.6, and StartValue 1000 plus 0.5 gives
                            // 1121.1, which the cast turns into sample 1121.
                            double valuePerPixel = _synthesizeEditorHRulerProperties.ValuePerScale / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio);

                            double offset = (position.X - _synthesizeEditorHRulerProperties.StartOffset) * valuePerPixel;

                            // Adding 0.5 before the int cast rounds a non-negative position to the
                            // nearest sample instead of truncating it.
                            int mouseSampleIndex = (int)(_synthesizeEditorHRulerProperties.StartValue + offset + 0.5);

                            // canInsert starts true and every rule below can only clear it, so a
                            // point must pass all checks of the current synthesize mode plus the
                            // shared distance checks.
                            bool canInsert = true;

                            switch (_synthesizeEditorSynthesizeMode)
                            {
                                // In head-and-tail mode a new node may not go at or before the
                                // attack-decay end, inside a timbre's sustain range, or past the
                                // release end, and segments are capped by a 255-step index gap.
                                case SynthesizeMode.HeadAndTail:
                                    // The attack-decay test uses the unrounded position and
                                    // refuses any click at or before the range end.
                                    double mouseStartValue = _synthesizeEditorHRulerProperties.StartValue + offset;

                                    if (_synthesizeEditorAttackDecayRange != null)//不能置于起音衰减点之前
                                    {
                                        if (mouseStartValue <= _synthesizeEditorAttackDecayRange.End)
                                        {
                                            canInsert = false;
                                        }
                                    }

                                    if (_timbre != null && _synthesizeEditorSustainRange != null)//不能置于保持区间
                                    {
                                        // Sustain bounds are inclusive, so a click exactly on
                                        // either sustain edge is refused as well.
                                        if (_synthesizeEditorSustainRange.Start <= mouseSampleIndex && mouseSampleIndex <= _synthesizeEditorSustainRange.End)
                                        {
                                            canInsert = false;
                                        }
                                    }

                                    if (_synthesizeEditorReleaseRange != null)
                                    {
                                        if (mouseSampleIndex > _synthesizeEditorReleaseRange.End)//不能置于释放点之后
                                        {
                                            canInsert = false;
                                        }

                                        // Inside the release range, the node indices at the
                                        // release start and end are looked up, and their index gap
                                        // measures the release segment. For example, a start at
                                        // index 10 and an end at index 265 give a gap of 255,
                                        // which already refuses the insert.
                                        if (_synthesizeEditorReleaseRange.Start < mouseSampleIndex
                                            && mouseSampleIndex < _synthesizeEditorReleaseRange.End)//释放区间内的点最多255个
                                        {
                                            int start = -1;
                                            int end = -1;

                                            // Scanning backwards meets the release end before the
                                            // release start, and the break at the start ends the
                                            // scan. If either boundary node is not found, its
                                            // index stays -1 and the cap is not applied.
                                            for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                                            {
                                                INode lineNode = _synthesizeEditorAmplitudeNodes[i];

                                                if (lineNode.Abscissa == _synthesizeEditorReleaseRange.End)
                                                {
                                                    end = i;
                                                }
                                                else if (lineNode.Abscissa == _synthesizeEditorReleaseRange.Start)
                                                {
                                                    start = i;
                                                    break;
                                                }
                                            }

                                            if (start != -1 && end != -1 && end - start >= 255)
                                            {
                                                canInsert = false;
                                            }
                                        }

                                        int indexS = -1;
                                        int indexE = -1;

                                        // Without a sustain range the decay segment runs from the
                                        // attack-decay end to the release start, and the same
                                        // 255-step index cap applies between the nodes found at
                                        // those two positions.
                                        if (_synthesizeEditorSustainRange == null)//保持区间为空时，衰竭区间与保持区间的总区间内的总点数不能超过255(只有起音衰减时)
                                        {
                                            if (_synthesizeEditorAttackDecayRange != null
                                                && _synthesizeEditorAttackDecayRange.End < mouseSampleIndex
                                                && mouseSampleIndex < _synthesizeEditorReleaseRange.Start)
                                            {
                                                // The same backward scan finds the release start
                                                // first and stops at the attack-decay end node.
                                                for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                                                {
                                                    INode lineNode = _synthesizeEditorAmplitudeNodes[i];

                                                    if (lineNode.Abscissa == _synthesizeEditorReleaseRange.Start)
                                                    {
                                                        indexE = i;
                                                    }
                                                    else if (lineNode.Abscissa == _synthesizeEditorAttackDecayRange.End)
                                                    {
                                                        indexS = i;
                                                        break;
                                                    }
                                                }

                                                if (indexS != -1 && indexE != -1 && indexE - indexS >= 255)
                                                {
                                                    canInsert = false;
                                                }
                                            }
                                        }
                                        else//保持区间不为空时
                                        {
                                            // With a sustain range the decay segment ends at the
                                            // sustain start. startSampleIndex defaults to 0, but
                                            // the condition below still requires an attack-decay
                                            // range before counting.
                                            long startSampleIndex = 0;

                                            if (_synthesizeEditorAttackDecayRange != null)
                                            {
                                                startSampleIndex = _synthesizeEditorAttackDecayRange.End;//衰竭区间起始点
                                            }

                                            // Clicks strictly between the attack-decay end and the
                                            // sustain start are counted against the cap; clicks
                                            // elsewhere skip it.
                                            if (startSampleIndex < mouseSampleIndex
                                                && mouseSampleIndex < _synthesizeEditorSustainRange.Start
                                                && _synthesizeEditorAttackDecayRange != null)//衰竭区间与保持区间的总区间内的总点数不能超过255
                                            {
                                                for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                                                {
                                                    INode lineNode = _synthesizeEditorAmplitudeNodes[i];

                                                    if (lineNode.Abscissa == _synthesizeEditorSustainRange.Start)
                                                    {
                                                        indexE = i;
                                                    }
                                                    else if (lineNode.Abscissa == _synthesizeEditorAttackDecayRange.End)
                                                    {
                                                        indexS = i;
                                                        break;
                                                    }
                                                }

                                                if (indexS != -1 && indexE != -1 && indexE - indexS >= 255)
                                                {
                                                    canInsert = false;
                                                }
                                            }
                                        }
                                    }
                                    break;
                                // In head-only mode a point can only go strictly inside the
                                // release range, and with no release range nothing can be
                                // inserted.
                                case SynthesizeMode.HeadOnly:
                                    if (_synthesizeEditorReleaseRange == null)
                                    {
                                        canInsert = false;
                                    }
                                    else
                                    {
                                        if (mouseSampleIndex <= _synthesizeEditorReleaseRange.Start
                                            || mouseSampleIndex >= _synthesizeEditorReleaseRange.End)
                                        {
                                            canInsert = false;
                                        }
                                    }
                                    break;
                                // In tail-only mode the point must lie strictly after sample 0 and
                                // before the end of the synthesized samples.
                                case SynthesizeMode.TailOnly:
                                    if (mouseSampleIndex <= 0)
                                    {
                                        canInsert = false;
                                    }
                                    else if (mouseSampleIndex >= _synthesizeEditorSynthesizeSamples.Count)
                                    {
                                        canInsert = false;
                                    }

                                    // A timbre's sustain range, ends included, is closed to new
                                    // nodes in tail-only mode as well.
                                    if (_timbre != null && _synthesizeEditorSustainRange != null)//不能置于保持区间
                                    {
                                        if (_synthesizeEditorSustainRange.Start <= mouseSampleIndex && mouseSampleIndex <= _synthesizeEditorSustainRange.End)
                                        {
                                            canInsert = false;
                                        }
                                    }
                                    break;
                                default: break;
                            }

                            // A node already at the same sample index blocks the insert in every
                            // mode.
                            foreach (INode lineNode in _synthesizeEditorAmplitudeNodes)
                            {
                                if (mouseSampleIndex == lineNode.Abscissa)//不能置于同一点
                                {
                                    canInsert = false;
                                    break;
                                }
                            }

                            // The second pass keeps at least one sample of gap to each neighbour.
                            // For example, with nodes at 100 and 104, clicks from 99 to 101 and
                            // from 103 to 105 are refused, so only 102 is accepted.
                            if (canInsert)
                            {
                                int sample = 1;

                                foreach (INode lineNode in _synthesizeEditorAmplitudeNodes)
                                {
                                    if (lineNode.Abscissa - sample <= mouseSampleIndex
                                                    && mouseSampleIndex <= lineNode.Abscissa + sample)//不能置于同一个点及附近
                                    {
                                        canInsert = false;
                                        break;
                                    }

                                    // The first node to the right of the click ends the scan after
                                    // the gap to its left neighbour is checked; because nodes are
                                    // in ascending Abscissa order, later nodes need no check.
                                    if (lineNode.Abscissa > mouseSampleIndex)
                                    {
                                        if (lineNode.Abscissa - mouseSampleIndex < sample) { canInsert = false; }

                                        // IndexOf gives the position of the right-hand neighbour;
                                        // at index 0 there is no left neighbour, so the scan ends
                                        // with the insert allowed.
                                        int index = _synthesizeEditorAmplitudeNodes.IndexOf(lineNode);

                                        if (index - 1 < 0)
                                        {
                                            break;
                                        }

                                        INode beforeLineNode = _synthesizeEditorAmplitudeNodes[index - 1];

                                        if (mouseSampleIndex - beforeLineNode.Abscissa >= sample)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            canInsert = false;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (canInsert)
                            {
                                // The click's Y becomes a sample value, which is rounded to a
                                // whole percent away from zero, limited to 0 to 100 and converted
                                // back. Every inserted node therefore sits on a whole-percent
                                // level; for example, 37.5% is stored as the sample value for 38%.
                                int valueIndex = SynthesizeEditorPosYToSampleValue(position.Y);

                                double percentage = SynthesizeEditorVRulerSampleValueToPercentage(valueIndex);

                                if (percentage % 1 != 0)
                                {
                                    percentage = Math.Round(percentage, MidpointRounding.AwayFromZero);
                                }

                                if (percentage < 0)
                                {
                                    percentage = 0;
                                }
                                else if (percentage > 100)
                                {
                                    percentage = 100;
                                }

                                valueIndex = Utility.WavUtility.PercentageToSampleValue(percentage);

                                // A negative value from the conversion is raised to 0, so inserted
                                // levels do not go below zero.
                                if (valueIndex < 0) { valueIndex = 0; }

                                {
                                    // Walking backwards finds the last node at or before the
                                    // click, and the new node goes right after it, which keeps the
                                    // list sorted. For example, with nodes at 0, 500 and 1000, a
                                    // click at 700 stops at index 1 and inserts at index 2.
                                    for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                                    {
                                        INode lineNode = _synthesizeEditorAmplitudeNodes[i];

                                        if (lineNode.Abscissa <= mouseSampleIndex)
                                        {
                                            int abscissa = mouseSampleIndex;

                                            // If a node already sits at the click index, the new
                                            // one is moved one sample to the right so no two nodes
                                            // share an Abscissa.
                                            if (lineNode.Abscissa == mouseSampleIndex)
                                            {
                                                abscissa = abscissa + 1;
                                            }

                                            LineNode insertLineNode = new LineNode(abscissa, valueIndex);

                                            int insertIndex = i + 1;

                                            // The env node below is inserted at this same index,
                                            // keeping the amplitude list and the env node list
                                            // aligned position by position.
                                            _synthesizeEditorAmplitudeNodes.Insert(insertIndex, insertLineNode);

                                            if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite
                                                            && _pitchSection != null
                                                            && _pitchSection.EnvFile != null)
                                            {
                                                // The env node takes its time in milliseconds from
                                                // the source file's sample rate, and its level as a
                                                // percentage limited to 0 to 100.
                                                double ms = Utility.WavUtility.SampleIndexToMs(abscissa, _pitchSection.SourceFile.SampleRate);

                                                double percentage1 = Utility.WavUtility.SampleValueToPercentage(valueIndex);

                                                if (percentage1 < 0)
                                                {
                                                    percentage1 = 0;
                                                }
                                                else if (percentage1 > 100)
                                                {
                                                    percentage1 = 100;
                                                }

                                                EnvNode envNode = new EnvNode(ms, percentage1);
                                                _pitchSection.EnvFile.EnvNodes.Insert(insertIndex, envNode);

                                                _communicatingService.ReportPitchSectionEnvFileNodesChanged(_pitchSection);
                                            }

                                            // After the insert the node canvas, synthesized
                                            // samples and polylines are rebuilt and the change is
                                            // reported; the break stops the backward walk so only
                                            // one node is added.
                                            GenerateEditWavAreaPencilModeCanvas();
                                            GenerateSynthesizeEditorSynthesizeSamples();
                                            GenerateEditWavAreaWavPolylines();

                                            _communicatingService.ReportContentChanged();

                                            break;
                                        }
                                    }
                                }
                            }

                            // When the control's cursor is SizeNS, the samples and polylines are
                            // rebuilt again even if no node was inserted.
                            if (userControl.Cursor == Cursors.SizeNS)
                            {
                                GenerateSynthesizeEditorSynthesizeSamples();
                                GenerateEditWavAreaWavPolylines();
                            }

                            #endregion
                        }

                        #endregion

                        break;
                    case EditMode.Select:
                        #region Selected Range

                        // Releasing the button ends any auto scroll, resetting the timer and its
                        // status together so a later scroll starts from Stop.
                        if (_synthesizeEditorAutoScrollTimer.Enabled)
                        {
                            _synthesizeEditorAutoScrollTimer.Stop();
                            _synthesizeEditorAutoScrollTimer.Enabled = false;
                            _synthesizeEditorAutoScrollStatus = AutoScrollStatus.Stop;
                        }

                        // A zero-width selection is treated as a plain click: the point becomes
                        // the current sample index, the selection is dropped, and the selection
                        // canvas and information are refreshed.
                        if (_synthesizeEditorSelectedSampleRange != null &&_synthesizeEditorSelectedSampleRange.Start == _synthesizeEditorSelectedSampleRange.End)
                        {
                            _synthesizeEditorCurrentSampleIndex = _synthesizeEditorSelectedSampleRange.Start;

                            _synthesizeEditorSelectedSampleRange = null;

                            GenerateEditWavAreaSelectModeCanvas();

                            RefreshSynthesizeEditorSelectedRangeInformation();
                        }

                        break;

                        #endregion
                }

                #endregion
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                #region 鼠标右键

                // A right release while the left or middle button is still down is consumed and
                // ignored, returning before the mouse capture release at the end.
                if (e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed)
                {
                    e.Handled = true;
                    return;
                }

                switch (_synthesizeEditorMode)
                {
                    case EditMode.Pencil:
                        #region 铅笔模式

                        // As with the left button, a timbre under the Lite setting blocks node
                        // removal.
                        if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                        {
                            if (_timbre != null)
                            {
                                return;
                            }
                        }

                        // Only the ellipse under the pointer is considered, and a Tag that is not
                        // an INode ends the search without removing anything.
                        foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                        {
                            if (ellipse.IsMouseOver)
                            {
                                if (ellipse.Tag == null || !(ellipse.Tag is INode))
                                {
                                    break;
                                }

                                INode lineNode = ellipse.Tag as INode;

                                // In head-and-tail mode only nodes strictly inside the release
                                // range can be removed; in other modes a node at or past the end
                                // of the synthesized samples cannot be removed.
                                if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                                {
                                    if (_synthesizeEditorReleaseRange == null
                                       || lineNode.Abscissa <= _synthesizeEditorReleaseRange.Start
                                       || lineNode.Abscissa >= _synthesizeEditorReleaseRange.End)
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    if (lineNode.Abscissa >= _synthesizeEditorSynthesizeSamples.Count) { return; }
                                }

                                // The list position is taken first because both the removal and
                                // the env node removal below go by index.
                                int index = _synthesizeEditorAmplitudeNodes.IndexOf(lineNode);

                                bool canRemove = true;

                                // Nodes on the attack-decay, sustain or release boundaries are
                                // kept, since the 255-step scans above locate segments by finding
                                // nodes at exactly these Abscissa values.
                                if (_synthesizeEditorAttackDecayRange != null)
                                {
                                    if (lineNode.Abscissa == _synthesizeEditorAttackDecayRange.Start || lineNode.Abscissa == _synthesizeEditorAttackDecayRange.End)
                                    {
                                        canRemove = false;
                                    }
                                }

                                if (_synthesizeEditorSustainRange != null)
                                {
                                    if (lineNode.Abscissa == _synthesizeEditorSustainRange.Start || lineNode.Abscissa == _synthesizeEditorSustainRange.End)
                                    {
                                        canRemove = false;
                                    }
                                }

                                if (_synthesizeEditorReleaseRange != null)
                                {
                                    if (lineNode.Abscissa == _synthesizeEditorReleaseRange.Start || lineNode.Abscissa == _synthesizeEditorReleaseRange.End)
                                    {
                                        canRemove = false;
                                    }
                                }

                                // The first and last nodes of the list are never removed, so the
                                // envelope keeps its two end nodes.
                                if (index == 0 || index == _synthesizeEditorAmplitudeNodes.Count - 1)
                                {
                                    canRemove = false;
                                }

                                if (canRemove == false)
                                {
                                    break;
                                }

                                // The env node at the same index is removed right after, under the
                                // Lite setting, keeping both lists aligned.
                                _synthesizeEditorAmplitudeNodes.RemoveAt(index);

                                if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite
                                                            && _pitchSection != null
                                                            && _pitchSection.EnvFile != null)
                                {
                                    _pitchSection.EnvFile.EnvNodes.RemoveAt(index);

                                    _communicatingService.ReportPitchSectionEnvFileNodesChanged(_pitchSection);
                                }

                                GenerateEditWavAreaPencilModeCanvas();
                                GenerateSynthesizeEditorSynthesizeSamples();
                                GenerateEditWavAreaWavPolylines();

                                _communicatingService.ReportContentChanged();

                                // Marking the event handled after a removal stops further routing
                                // of this right release.
                                e.Handled = true;
                                break;
                            }
                        }

                        #endregion

                        break;
                    default:
                        break;
                }

                #endregion
            }

            // Any mouse capture the control holds is released here on every path that reaches the
            // end of the method.
            if (userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
        }

        /// <summary>
        ///音形编辑区，滚轮滚动
        /// </summary>
        private void ExecuteEditWavAreaMouseWheel(MouseWheelEventArgs e)
        {
            // Zooming does nothing while playing or before a wav file is loaded.
            if (_synthesizeEditorIsPlaying) { return; }

            if (_wavFile == null) { return; }

            UserControl userControl = e.Source as UserControl;

            if (userControl == null) { return; }

            if (e.Delta != 0)
            {
                // The wheel delta is counted in notches of 120: 120 gives 1 and -240 gives -2,
                // while a partial delta such as 60 divides to 0 and is ignored.
                int delta = e.Delta / 120;

                if (delta != 0)
                {
                    Point position = e.GetPosition(userControl);

                    // The sample index under the pointer and the notch count are handed to the
                    // horizontal zoom, and AutoTuneSynthesizeTime runs after it.
                    long sample = SynthesizeEditorPosXToSampleIndex(position.X);

                    SynthesizeEditorZoomInOutHorizontally(sample, delta);

                    AutoTuneSynthesizeTime();
                }
            }
        }

        /// <summary>
        ///　音形编辑区，鼠标双击
        /// </summary>
        private void ExecuteEditWavAreaMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Double clicks are ignored during playback; only the left button acts, and the event
            // is marked handled after either mode.
            if (_synthesizeEditorIsPlaying) { return; }

            if (e.ChangedButton == MouseButton.Left)
            {
                switch (_synthesizeEditorMode)
                {
                    case EditMode.Pencil:
                        #region 铅笔模式

                        // A timbre under the Lite setting keeps node properties from being edited,
                        // matching the other pencil handlers.
                        if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                        {
                            if (_timbre != null)
                            {
                                return;
                            }
                        }

                        UserControl userControl = e.Source as UserControl;

                        // The cursor is reset to Arrow and the coordinate display is hidden before
                        // any dialog opens.
                        if (userControl.Cursor != Cursors.Arrow)
                        {
                            userControl.Cursor = Cursors.Arrow;
                        }

                        if (_editWavAreaIsShowCoordinate)
                        {
                            EditWavAreaIsShowCoordinate = false;
                        }

                        if (_editWavAreaAmplitudeEllipses.Count > 0)
                        {
                            // The ellipse under the pointer decides which node is edited, and a
                            // Tag that is not an INode stops the search.
                            foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                            {
                                if (ellipse.IsMouseOver)
                                {
                                    if (ellipse.Tag == null || !(ellipse.Tag is INode))
                                    {
                                        break;
                                    }

                                    INode lineNode = ellipse.Tag as INode;

                                    bool fixAbscissa = false;
                                    bool changeSustain = false;
                                    INode result = null;

                                    // In head-and-tail mode only nodes within the release range,
                                    // ends included, open the dialog. On the two range ends
                                    // fixAbscissa is set, so their position is not applied below;
                                    // the dialog receives its negation.
                                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                                    {
                                        if (_synthesizeEditorReleaseRange != null
                                          && _synthesizeEditorReleaseRange.Start <= lineNode.Abscissa
                                          && lineNode.Abscissa <= _synthesizeEditorReleaseRange.End)
                                        {
                                            if (_synthesizeEditorReleaseRange.Start == lineNode.Abscissa
                                                || _synthesizeEditorReleaseRange.End == lineNode.Abscissa)
                                            {
                                                fixAbscissa = true;
                                            }

                                            // The dialog gets the node, sample rate, total sample
                                            // count and both ruler units, and returns a node value
                                            // or null.
                                            result = _dialogService.EditSynthesizeEditorAmplitudeNodeProperties(lineNode, _wavFile.SampleRate, _synthesizeSampleCount, !fixAbscissa, true, _synthesizeEditorHRulerProperties.Unit, _synthesizeEditorVRulerProperties.Unit);
                                        }
                                    }
                                    else
                                    {
                                        // Outside head-and-tail mode, the node at 0 and the last
                                        // node keep their position. A node on an attack-decay
                                        // boundary returns without opening the dialog, and nodes
                                        // on sustain or release boundaries keep their position.
                                        if (lineNode.Abscissa == 0 || _synthesizeEditorAmplitudeNodes.IndexOf(lineNode) == _synthesizeEditorAmplitudeNodes.Count - 1)
                                        {
                                            fixAbscissa = true;
                                        }

                                        if (_synthesizeEditorAttackDecayRange != null)
                                        {
                                            if (lineNode.Abscissa == _synthesizeEditorAttackDecayRange.Start || lineNode.Abscissa == _synthesizeEditorAttackDecayRange.End)
                                            {
                                                fixAbscissa = true; return;
                                            }
                                        }

                                        if (_synthesizeEditorSustainRange != null)
                                        {
                                            if (lineNode.Abscissa == _synthesizeEditorSustainRange.Start || lineNode.Abscissa == _synthesizeEditorSustainRange.End)
                                            {
                                                fixAbscissa = true;
                                                // changeSustain marks a sustain boundary, so its new
                                                // level is copied to the other sustain boundary
                                                // below.
                                                changeSustain = true;
                                            }
                                        }

                                        if (_synthesizeEditorReleaseRange != null)
                                        {
                                            if (lineNode.Abscissa == _synthesizeEditorReleaseRange.Start || lineNode.Abscissa == _synthesizeEditorReleaseRange.End)
                                            {
                                                fixAbscissa = true;
                                            }
                                        }

                                        result = _dialogService.EditSynthesizeEditorAmplitudeNodeProperties(lineNode, _wavFile.SampleRate, _synthesizeSampleCount, !fixAbscissa, true, _synthesizeEditorHRulerProperties.Unit, _synthesizeEditorVRulerProperties.Unit);
                                    }

                                    // A null result from the dialog leaves the node unchanged.
                                    if (result == null)
                                    {
                                        break;
                                    }

                                    // Only a node whose position is not fixed gets the new
                                    // Abscissa, and only after the neighbour clamp below.
                                    if (fixAbscissa != true)
                                    {
                                        // A requested position is clamped to stay at least one
                                        // sample inside its neighbours. For example, with
                                        // neighbours at 100 and 110, a request of 100 becomes 101,
                                        // and a request of 120 becomes 109.
                                        int index = _synthesizeEditorAmplitudeNodes.IndexOf(lineNode);

                                        bool canChange = true;

                                        if (index != -1)
                                        {
                                            int sample = 1;

                                            INode beforeLineNode = null;
                                            INode afterLineNode = null;

                                            if (index - 1 >= 0)
                                            {
                                                beforeLineNode = _synthesizeEditorAmplitudeNodes[index - 1];

                                                if (result.Abscissa <= beforeLineNode.Abscissa + sample)
                                                {
                                                    result.Abscissa = beforeLineNode.Abscissa + sample;
                                                }
                                            }

                                            if (index + 1 < _synthesizeEditorAmplitudeNodes.Count)
                                            {
                                                afterLineNode = _synthesizeEditorAmplitudeNodes[index + 1];

                                                if (result.Abscissa >= afterLineNode.Abscissa - sample)
                                                {
                                                    result.Abscissa = afterLineNode.Abscissa - sample;
                                                }
                                            }

                                            // Neighbours less than two samples apart leave no room
                                            // between them, so the position is kept while the
                                            // level still applies.
                                            if (beforeLineNode != null && afterLineNode != null)
                                            {
                                                if (afterLineNode.Abscissa - beforeLineNode.Abscissa < 2 * sample)
                                                {
                                                    canChange = false;
                                                }
                                            }
                                        }

                                        if (canChange)
                                        {
                                            lineNode.Abscissa = result.Abscissa;
                                        }
                                    }

                                    // The level from the dialog is applied in every case,
                                    // including nodes whose position is fixed.
                                    lineNode.Ordinate = result.Ordinate;

                                    // Copying the level to the node after a sustain start, or
                                    // before a sustain end, keeps the sustain segment flat; this
                                    // indexing assumes the two sustain boundaries are adjacent in
                                    // the list.
                                    if (changeSustain && _synthesizeEditorSustainRange != null)
                                    {
                                        int index = _synthesizeEditorAmplitudeNodes.IndexOf(lineNode);

                                        if (lineNode.Abscissa == _synthesizeEditorSustainRange.Start)
                                        {
                                            _synthesizeEditorAmplitudeNodes[index + 1].Ordinate = result.Ordinate;
                                        }
                                        else
                                        {
                                            _synthesizeEditorAmplitudeNodes[index - 1].Ordinate = result.Ordinate;
                                        }
                                    }

                                    GenerateEditWavAreaPencilModeCanvas();
                                    GenerateSynthesizeEditorSynthesizeSamples();
                                    GenerateEditWavAreaWavPolylines();

                                    // Under the Lite setting, the edited node's time and level are
                                    // written to the env node at the same index using the loaded
                                    // wav file's sample rate, and the sustain partner's level is
                                    // copied there too.
                                    if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite
                                                            && _pitchSection != null
                                                            && _pitchSection.EnvFile != null)
                                    {
                                        int index = _synthesizeEditorAmplitudeNodes.IndexOf(lineNode);

                                        // The index is checked against the env node count before
                                        // any env node is written.
                                        if (index < _pitchSection.EnvFile.EnvNodes.Count)
                                        {
                                            double ms = Utility.WavUtility.SampleIndexToMs((long)lineNode.Abscissa, _wavFile.SampleRate);

                                            double percentage1 = Utility.WavUtility.SampleValueToPercentage(lineNode.Ordinate);

                                            _pitchSection.EnvFile.EnvNodes[index].Abscissa = ms;
                                            _pitchSection.EnvFile.EnvNodes[index].Ordinate = percentage1;

                                            if (changeSustain && _synthesizeEditorSustainRange != null)
                                            {
                                                if (lineNode.Abscissa == _synthesizeEditorSustainRange.Start)
                                                {
                                                    _pitchSection.EnvFile.EnvNodes[index + 1].Ordinate = percentage1;
                                                }
                                                else
                                                {
                                                    _pitchSection.EnvFile.EnvNodes[index - 1].Ordinate = percentage1;
                                                }
                                            }
                                        }
                                    }

                                    // Coordinate display is switched off once the edit is applied.
                                    EditWavAreaIsShowCoordinate = false;

                                    break;
                                }
                            }
                        }
                        #endregion
                        break;
                    case EditMode.Select:
                        #region 选中模式下的相关操作
                        // A double click in select mode selects the envelope segment under the
                        // pointer; the bounds default to the whole range from 0 to
                        // _synthesizeSampleCount - 1.
                        long startSampleIndex = 0;
                        long endSampleIndex = _synthesizeSampleCount - 1;

                        UserControl currentUserControl = e.Source as UserControl;

                        Point position = e.GetPosition(currentUserControl);
                        long mouseSampleIndex = SynthesizeEditorPosXToSampleIndex(position.X);

                        // The checks run in order and each match overwrites the bounds, so at a
                        // shared boundary the later range wins. For example, a click exactly at
                        // the attack-decay end selects the decay segment, not the attack-decay
                        // range.
                        if (_synthesizeEditorAttackDecayRange != null
                            && _synthesizeEditorAttackDecayRange.Start <= mouseSampleIndex
                            && mouseSampleIndex <= _synthesizeEditorAttackDecayRange.End)
                        {
                            startSampleIndex = _synthesizeEditorAttackDecayRange.Start;
                            endSampleIndex = _synthesizeEditorAttackDecayRange.End;
                        }

                        if (_synthesizeEditorAttackDecayRange != null
                            && _synthesizeEditorReleaseRange != null
                            && _synthesizeEditorAttackDecayRange.End <= mouseSampleIndex
                            && mouseSampleIndex <= _synthesizeEditorReleaseRange.Start)
                        {
                            startSampleIndex = _synthesizeEditorAttackDecayRange.End;
                            endSampleIndex = _synthesizeEditorReleaseRange.Start;
                        }

                        if (_synthesizeEditorAttackDecayRange != null
                            && _synthesizeEditorSustainRange != null
                            && _synthesizeEditorAttackDecayRange.End <= mouseSampleIndex
                            && mouseSampleIndex <= _synthesizeEditorSustainRange.Start)
                        {
                            startSampleIndex = _synthesizeEditorAttackDecayRange.End;
                            endSampleIndex = _synthesizeEditorSustainRange.Start;
                        }

                        if (_synthesizeEditorSustainRange != null && _synthesizeEditorSustainRange.Start <= mouseSampleIndex
                            && mouseSampleIndex <= _synthesizeEditorSustainRange.End)
                        {
                            startSampleIndex = _synthesizeEditorSustainRange.Start;
                            endSampleIndex = _synthesizeEditorSustainRange.End;
                        }

                        // A click inside the release range selects that range. In head-and-tail
                        // mode, a click from 0 to the release start instead selects everything
                        // from sample 0 to the release start, overriding the segments found above.
                        if (_synthesizeEditorReleaseRange != null)
                        {
                            if (_synthesizeEditorReleaseRange.Start <= mouseSampleIndex
                                && mouseSampleIndex <= _synthesizeEditorReleaseRange.End)
                            {
                                startSampleIndex = _synthesizeEditorReleaseRange.Start;
                                endSampleIndex = _synthesizeEditorReleaseRange.End;
                            }
                            else
                            {
                                if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail && 0 <= mouseSampleIndex
                                    && mouseSampleIndex <= _synthesizeEditorReleaseRange.Start)
                                {
                                    startSampleIndex = 0;
                                    endSampleIndex = _synthesizeEditorReleaseRange.Start;
                                }
                            }
                        }

                        // A zero-width result leaves the existing selection as it was, and the
                        // canvas and selection information are refreshed either way.
                        if (endSampleIndex - startSampleIndex > 0)
                        {
                            _synthesizeEditorSelectedSampleRange = new Range(startSampleIndex, endSampleIndex);
                        }

                        GenerateEditWavAreaSelectModeCanvas();
                        RefreshSynthesizeEditorSelectedRangeInformation();
                        #endregion
                        break;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        ///　音形编辑区，鼠标移入
        /// </summary>
        private void ExecuteEditWavAreaMouseEnter(MouseEventArgs e)
        {
            // Entering the area gives the control keyboard focus unless it already has it.
            UserControl userControl = e.Source as UserControl;

            if (!userControl.IsFocused)
            {
                userControl.Focus();
            }
        }

        #region Edit Wav Area File Drag & Drop

        /// <summary>
        /// Decides whether a drop is accepted on the edit area. It accepts an EnvFile object or a
        /// single dropped .ev2 file, and under the Lite setting also an AdsrEnvFile object or a
        /// single .ent5 file. Nothing is applied to the editor here.
        /// </summary>
        private bool EditWavAreaCanDragDrop(DragEventArgs e)
        {
            bool result = false;

            // Drops are refused unless a pitch section or a timbre is loaded.
            if (_pitchSection == null && _timbre == null)
            {
                return false;
            }

            // A timbre under the Lite setting refuses drops, matching the read-only pencil mode.
            if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
            {
                if (_timbre != null)
                {
                    return result;
                }
            }

            try
            {
                // The drag data is first asked for an EnvFile object; without one, a file drop is
                // examined.
                EnvFile envFile = (EnvFile)e.Data.GetData(typeof(EnvFile));

                if (envFile == null)
                {
                    var dropData = (string[])e.Data.GetData(DataFormats.FileDrop);

                    // Only a drop of exactly one file is considered; more files or none leave
                    // result false.
                    if (dropData != null && dropData.Length == 1)
                    {
                        string path = dropData[0];

                        // The extension test lowercases the path first, so .EV2 is accepted as
                        // well.
                        if (path.ToLower().EndsWith(".ev2"))
                        {
                            // The file name without extension must pass CheckSubpatchWavFileName;
                            // a failing name refuses the drop at once, before the file is opened.
                            result = AppUtility.CheckSubpatchWavFileName(System.IO.Path.GetFileNameWithoutExtension(path));

                            if (!result) { return result; }

                            // The file is opened here, and its FilePath is what the test below
                            // checks.
                            envFile = _projectService.OpenEnvFileEx(path);
                        }
                    }
                }

                // An EnvFile whose FilePath ends in .ev2, whether dragged as an object or opened
                // from the path, makes the drop acceptable.
                if (envFile != null && envFile.FilePath.ToLower().EndsWith(".ev2"))
                {
                    result = true;
                }

                if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    // Under the Lite setting, an AdsrEnvFile object or a single .ent5 file opened
                    // through OpenAdsrEnvFile also makes the drop acceptable.
                    AdsrEnvFile adsrEnvFile = (AdsrEnvFile)e.Data.GetData(typeof(AdsrEnvFile));

                    if (adsrEnvFile == null)
                    {
                        var dropData = (string[])e.Data.GetData(DataFormats.FileDrop);

                        if (dropData != null && dropData.Length == 1)
                        {
                            string path = dropData[0];

                            if (path.ToLower().EndsWith(".ent5"))
                            {
                                adsrEnvFile = _projectService.OpenAdsrEnvFile(path);
                            }
                        }
                    }

                    if (adsrEnvFile != null && adsrEnvFile.FilePath.ToLower().EndsWith(".ent5"))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from reading the drag data or opening a file is caught, and the
                // method returns the result reached before it.
                string m = ex.Message;
            }

            return result;
        }

        #endregion
    }
}
