/*
 * Handles pointer input for the synthesize editor's mark strip and vertical ruler. Dragging the
 * sustain start, sustain end, release start or release end mark polygons rewrites the sustain and
 * release ranges. Each drag step also shifts, inserts or removes nodes in the amplitude node list,
 * then redraws the mark, envelope and overlay canvases; mouse up finishes the edit, drops
 * collapsed sustain spans and rebuilds the synthesized samples and every view. The vertical-ruler
 * handlers keep a window over the sample range -32768..32768 through StartValue, PixelPerScale and
 * Ratio: resizing refits it, the wheel zooms around the value under the pointer, and a left-button
 * drag pans it from an anchor stored at mouse down. Mark drags act only while
 * _synthesizeEditorSelectedPolygon is set, and the sustain start move also needs _nodeAbscissaMin
 * and _nodeAbscissaMax, which mouse up resets to -1.
 */
using Microsoft.Win32;
using Nyquest.Bin;
using Nyquest.Gui;
using Nyquest.Tools;
using QMelody.Ui;
using System;
using System.Collections.Generic;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Schema;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Runs on every mouse move over the mark strip. It first updates the hover cursor. Then,
        /// while a mark polygon is dragged with only the left button, it turns the pointer X into a
        /// sample index and applies the move for that mark. Each drag step ends by redrawing the
        /// mark, envelope, overlay and pencil canvases, so the views track the ranges while they
        /// change.
        /// </summary>
        private void ExecuteSynthesizeEditorEditMarkAreaMouseMove(MouseEventArgs e)
        {
            // Kept in a field so the position reads below are relative to the control that raised
            // the event.
            this._editMarkArea = e.Source as UserControl;

            //播放时禁止添加标记
            if (_synthesizeEditorIsPlaying) { return; }

            //当使用NY5Plus_L时禁止编辑Sustain和Release的标记
            if (this._icSeries == IcSeries.NY5Plus
                && (this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite
                && _timbre != null)
            { return; }

            // Hover feedback is updated only when neither the middle nor the right button is down;
            // a left drag still passes through here and can change the cursor.
            if (e.MiddleButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
            {
                Point position = e.GetPosition(this._editMarkArea);
                // Set when the pointer is over a mark that the current synthesize mode lets the
                // user drag; it chooses between the hand and arrow cursors below.
                Boolean isReleaseOrSustainEndMarkAreaMouseOver = false;

                // In head-and-tail and tail-only modes, the release marks react when a release
                // range exists. Both sustain marks react when a sustain range exists, and only the
                // sustain end mark reacts when there is none.
                if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail
                    || _synthesizeEditorSynthesizeMode == SynthesizeMode.TailOnly)
                {
                    if (_synthesizeEditorReleaseRange != null)
                    {
                        foreach (UIElement child in _synthesizeEditorEditMarkCanvas.Children)
                        {
                            // Mark polygons are told apart by Name against the mark-name
                            // constants; other canvas children are ignored.
                            if (child is Polygon polygon && child.IsMouseOver)
                            {
                                if (polygon.Name == _releaseStartMarkName || polygon.Name == _releaseEndMarkName)
                                {
                                    isReleaseOrSustainEndMarkAreaMouseOver = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (_synthesizeEditorSustainRange != null)
                    {
                        foreach (UIElement child in _synthesizeEditorEditMarkCanvas.Children)
                        {
                            if (child is Polygon polygon && child.IsMouseOver)
                            {
                                if (polygon.Name == _sustainStartMarkName || polygon.Name == _sustainEndMarkName)
                                {
                                    isReleaseOrSustainEndMarkAreaMouseOver = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a sustain range only the sustain end mark reacts, because
                        // dragging it left of the release start opens a new sustain range in the
                        // drag code below.
                        foreach (UIElement child in _synthesizeEditorEditMarkCanvas.Children)
                        {
                            if (child is Polygon polygon && child.IsMouseOver && polygon.Name == _sustainEndMarkName)
                            {
                                isReleaseOrSustainEndMarkAreaMouseOver = true;
                                break;
                            }
                        }
                    }
                }
                else if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadOnly)
                {
                    if (_synthesizeEditorReleaseRange != null)
                    {
                        foreach (UIElement child in _synthesizeEditorEditMarkCanvas.Children)
                        {
                            if (child is Polygon polygon && child.IsMouseOver)
                            {
                                if (polygon.Name == _releaseStartMarkName || polygon.Name == _releaseEndMarkName)
                                {
                                    isReleaseOrSustainEndMarkAreaMouseOver = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (isReleaseOrSustainEndMarkAreaMouseOver)
                {
                    // Compared first so the cursor property is written only when it actually
                    // changes.
                    if (_editMarkArea.Cursor != Cursors.Hand)
                    {
                        _editMarkArea.Cursor = Cursors.Hand;
                    }
                }
                else
                {
                    if (_editMarkArea.Cursor != Cursors.Arrow)
                    {
                        _editMarkArea.Cursor = Cursors.Arrow;
                    }
                }
            }

            // Drag branch: needs a selected mark polygon, and mouse up clears that selection,
            // which ends the drag.
            if (e.LeftButton == MouseButtonState.Pressed
                && e.MiddleButton == MouseButtonState.Released
                && e.RightButton == MouseButtonState.Released
                && _synthesizeEditorSelectedPolygon != null)
            {
                Point position = e.GetPosition(this._editMarkArea);
                // Set only when a sustain end drag opens a new sustain range; after the redraw it
                // makes the new sustain start mark the selected polygon.
                Boolean needToReloadWaveform = false;

                // The case labels are the same mark-name constants used for hover detection above.
                switch (_synthesizeEditorSelectedPolygon.Name)
                {
                    case _sustainStartMarkName:
                        // The sustain start has a floor of sample 1, or one past the attack-decay
                        // end in head-and-tail mode, so the sustain does not overlap the
                        // attack-decay span. Example: an attack-decay ending at 400 turns a
                        // candidate of 350 into 401.
                        Int64 candidateSustainStartSampleIndex = SynthesizeEditorPosXToSampleIndex(position.X);
                        Int64 sustainStartSampleIndexMin = 1;
                        if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail && _synthesizeEditorAttackDecayRange != null)
                        {
                            sustainStartSampleIndexMin = _synthesizeEditorAttackDecayRange.End + 1;
                        }
                        if (candidateSustainStartSampleIndex < sustainStartSampleIndexMin)
                        {
                            candidateSustainStartSampleIndex = sustainStartSampleIndexMin;
                        }

                        // With no sustain range yet, a new one is opened from the candidate up to
                        // _nodeAbscissaMax.
                        if (_synthesizeEditorSustainRange == null)
                        {
                            Boolean needToInsertNode = true;
                            // If the candidate reaches or passes the release start, no sustain
                            // span fits before the release, so no node is added.
                            if (_synthesizeEditorReleaseRange != null && candidateSustainStartSampleIndex >= _synthesizeEditorReleaseRange.Start)
                            {
                                needToInsertNode = false;
                            }

                            if (needToInsertNode)
                            {
                                // Inserts a node at the candidate just before the first node
                                // sitting at _nodeAbscissaMax, copying that node's amplitude, so
                                // the envelope is flat from the new sustain start to it.
                                foreach (INode node in _synthesizeEditorAmplitudeNodes)
                                {
                                    if (node.Abscissa == _nodeAbscissaMax)
                                    {
                                        LineNode newNode = new LineNode(candidateSustainStartSampleIndex, node.Ordinate);
                                        Int32 index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                                        _synthesizeEditorAmplitudeNodes.Insert(index, newNode);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Duplicate nodes at _nodeAbscissaMax are collected in list order
                                // and removed from the last down to entry 1. This keeps the first
                                // such node, and the indexes still waiting for removal do not
                                // shift.
                                List<Int32> needToRemoveNodeIndexes = new List<Int32>();
                                foreach (INode node in _synthesizeEditorAmplitudeNodes)
                                {
                                    if (node.Abscissa == _nodeAbscissaMax)
                                    {
                                        Int32 index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                                        needToRemoveNodeIndexes.Add(index);
                                    }
                                }
                                if (needToRemoveNodeIndexes.Count > 1)
                                {
                                    for (Int32 i = needToRemoveNodeIndexes.Count - 1; i >= 1; i--)
                                    {
                                        _synthesizeEditorAmplitudeNodes.RemoveAt(needToRemoveNodeIndexes[i]);
                                    }
                                }
                            }

                            // A candidate at or beyond _nodeAbscissaMax leaves no room, so the
                            // sustain range stays null.
                            if (candidateSustainStartSampleIndex < _nodeAbscissaMax)
                            {
                                _synthesizeEditorSustainRange = new Range(candidateSustainStartSampleIndex, _nodeAbscissaMax);
                            }
                            else
                            {
                                _synthesizeEditorSustainRange = null;
                            }
                            SetSustainRange(_synthesizeEditorSustainRange);
                        }
                        else
                        {
                            // The old start is kept so the amplitude node sitting on it can be
                            // found after the range is rewritten.
                            Int64 oldSustainStartSampleIndex = _synthesizeEditorSustainRange.Start;
                            // -1 is the cleared state set on mouse up; while either bound is unset
                            // the sustain start does not move.
                            if (_nodeAbscissaMax != -1 && _nodeAbscissaMin != -1)
                            {
                                // Keeps the start one sample inside each bound; it may reach
                                // _nodeAbscissaMax only when the release already starts there.
                                // Example: bounds 100 and 500 turn 60 into 101, and 520 into 499,
                                // or into 500 when the release starts at 500.
                                Int32 sampleValueMin = 1;
                                if (candidateSustainStartSampleIndex <= _nodeAbscissaMin + sampleValueMin)
                                {
                                    candidateSustainStartSampleIndex = _nodeAbscissaMin + sampleValueMin;
                                }
                                else if (candidateSustainStartSampleIndex >= _nodeAbscissaMax - sampleValueMin)
                                {
                                    if (_synthesizeEditorReleaseRange != null && _synthesizeEditorReleaseRange.Start == _nodeAbscissaMax)
                                    {
                                        candidateSustainStartSampleIndex = _nodeAbscissaMax;
                                    }
                                    else
                                    {
                                        candidateSustainStartSampleIndex = _nodeAbscissaMax - sampleValueMin;
                                    }
                                }

                                // With a release range the sustain ends where the release starts,
                                // and a start equal to that point collapses the sustain to null.
                                // Without a release range the sustain ends at _nodeAbscissaMax.
                                if (_synthesizeEditorReleaseRange != null)
                                {
                                    if (candidateSustainStartSampleIndex == _synthesizeEditorReleaseRange.Start)
                                    {
                                        _synthesizeEditorSustainRange = null;
                                    }
                                    else
                                    {
                                        _synthesizeEditorSustainRange = new Range(candidateSustainStartSampleIndex, _synthesizeEditorReleaseRange.Start);
                                    }
                                }
                                else
                                {
                                    _synthesizeEditorSustainRange = new Range(candidateSustainStartSampleIndex, _nodeAbscissaMax);
                                }
                                SetSustainRange(_synthesizeEditorSustainRange);

                                // Moves the amplitude node that sat on the old sustain start to
                                // the new start so the drawn envelope follows the mark; only the
                                // first match in ellipse order moves.
                                foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                                {
                                    if (ellipse.Tag != null && ellipse.Tag is INode)
                                    {
                                        INode node = ellipse.Tag as INode;
                                        if (node.Abscissa == oldSustainStartSampleIndex)
                                        {
                                            node.Abscissa = candidateSustainStartSampleIndex;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // The sustain end mark is the boundary between the sustain and release spans,
                    // so it acts only when a release range exists.
                    case _sustainEndMarkName:
                        if (_synthesizeEditorReleaseRange != null)
                        {
                            Int64 candidateSustainEndSampleIndex = SynthesizeEditorPosXToSampleIndex(position.X);
                            // The floor is sample 1. In head-and-tail mode it is the sustain start
                            // when a sustain exists, or else one past the loop start when a loop
                            // range exists.
                            Int64 temp = 1;
                            if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                            {
                                if (_synthesizeEditorSustainRange != null)
                                {
                                    temp = _synthesizeEditorSustainRange.Start;
                                }
                                else if (_synthesizeEditorLoopRange != null)
                                {
                                    temp = _synthesizeEditorLoopRange.Start + 1;
                                }
                            }
                            if (candidateSustainEndSampleIndex < temp)
                            {
                                candidateSustainEndSampleIndex = temp;
                            }

                            // Moving right shifts the whole release span by the same increment, so
                            // its length is kept.
                            if (candidateSustainEndSampleIndex > _synthesizeEditorReleaseRange.Start)
                            {
                                // Caps the move so the shifted release still ends inside the
                                // sample buffer. Example: 1000 samples and a release of 600..800
                                // (length 200) cap the candidate at 799, so the increment is 199
                                // and the release becomes 799..999.
                                Int64 releaseLength = _synthesizeEditorReleaseRange.End - _synthesizeEditorReleaseRange.Start;
                                if (candidateSustainEndSampleIndex >= _synthesizeSampleCount - 1 - releaseLength)
                                {
                                    candidateSustainEndSampleIndex = _synthesizeSampleCount - 1 - releaseLength;
                                }

                                Int64 increment = candidateSustainEndSampleIndex - _synthesizeEditorReleaseRange.Start;
                                // Walks the nodes from the end, shifting each one at or after the
                                // release start. It stops right after shifting the node exactly on
                                // the release start, so nodes before the release stay put.
                                for (Int32 index = _synthesizeEditorAmplitudeNodes.Count - 1; index >= 0; index--)
                                {
                                    INode node = _synthesizeEditorAmplitudeNodes[index];
                                    if (node.Abscissa >= _synthesizeEditorReleaseRange.Start)
                                    {
                                        Boolean shouldBreak = false;
                                        if (node.Abscissa == _synthesizeEditorReleaseRange.Start)
                                        {
                                            shouldBreak = true;
                                        }

                                        node.Abscissa = node.Abscissa + increment;

                                        if (shouldBreak)
                                        {
                                            break;
                                        }
                                    }
                                }

                                // With a sustain range, its end follows the mark, and a node is
                                // added there if none sits on it.
                                if (_synthesizeEditorSustainRange != null)
                                {
                                    _synthesizeEditorSustainRange.End = candidateSustainEndSampleIndex;
                                    Boolean isFound = false;
                                    for (Int32 index = _synthesizeEditorAmplitudeNodes.Count - 1; index >= 0; index--)
                                    {
                                        // If a node was on the old release start, the shift above
                                        // has already moved it onto the candidate, and it counts
                                        // as a match here.
                                        if (_synthesizeEditorAmplitudeNodes[index].Abscissa == _synthesizeEditorSustainRange.End)
                                        {
                                            isFound = true;
                                            break;
                                        }
                                    }
                                    if (!isFound)
                                    {
                                        // The new node takes its amplitude from the node on the
                                        // release start, or 32767 when no node matches.
                                        Int64 temp2 = 32767;
                                        for (Int32 index = _synthesizeEditorAmplitudeNodes.Count - 1; index >= 0; index--)
                                        {
                                            INode node = _synthesizeEditorAmplitudeNodes[index];
                                            if (node.Abscissa == _synthesizeEditorReleaseRange.Start)
                                            {
                                                temp2 = (Int64)node.Ordinate;
                                                break;
                                            }
                                        }
                                        // The insertion point keeps the list ordered by abscissa:
                                        // after the last node below the candidate, or in front of
                                        // a node already at the candidate. Example: nodes at 0,
                                        // 300 and 900 with a candidate of 500 insert at index 2,
                                        // between 300 and 900.
                                        for (Int32 index = _synthesizeEditorAmplitudeNodes.Count - 1; index >= 0; index--)
                                        {
                                            INode node = _synthesizeEditorAmplitudeNodes[index];
                                            if (node.Abscissa <= candidateSustainEndSampleIndex)
                                            {
                                                LineNode newNode = new LineNode(candidateSustainEndSampleIndex, temp2);
                                                Int32 index2 = index;
                                                if (node.Abscissa < candidateSustainEndSampleIndex)
                                                {
                                                    index2++;
                                                }
                                                _synthesizeEditorAmplitudeNodes.Insert(index2, newNode);
                                                break;
                                            }
                                        }
                                    }
                                }

                                // The release range is updated last because the node loops above
                                // compare against its old start.
                                _synthesizeEditorReleaseRange.Start = candidateSustainEndSampleIndex;
                                _synthesizeEditorReleaseRange.End = _synthesizeEditorReleaseRange.End + increment;
                            }
                            else if (candidateSustainEndSampleIndex < _synthesizeEditorReleaseRange.Start)
                            {
                                Int32 sampleValueMin;

                                sampleValueMin = 1;

                                // The new sustain span runs from the candidate to the current
                                // release start. Its start is floored at one past the attack-decay
                                // end in head-and-tail mode, and at sample 1.
                                if (_synthesizeEditorSustainRange == null)
                                {
                                    needToReloadWaveform = true;
                                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail
                                        && _synthesizeEditorAttackDecayRange != null && candidateSustainEndSampleIndex <= _synthesizeEditorAttackDecayRange.End + sampleValueMin)
                                    {
                                        candidateSustainEndSampleIndex = _synthesizeEditorAttackDecayRange.End + sampleValueMin;
                                    }

                                    if (candidateSustainEndSampleIndex <= 0)
                                    {
                                        candidateSustainEndSampleIndex = 1;
                                    }

                                    _synthesizeEditorSustainRange = new Range(candidateSustainEndSampleIndex, _synthesizeEditorReleaseRange.Start);
                                    RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(_synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);


                                    // The sustain level is the amplitude of the node on the
                                    // release start, or 32767 when none is found, so the envelope
                                    // holds flat into the release.
                                    Double tempAmplitude = 32767;
                                    for (Int32 index = _synthesizeEditorAmplitudeNodes.Count - 1; index >= 0; index--)
                                    {
                                        INode node = _synthesizeEditorAmplitudeNodes[index];
                                        if (node.Abscissa == _synthesizeEditorReleaseRange.Start)
                                        {
                                            tempAmplitude = node.Ordinate;
                                            break;
                                        }
                                    }

                                    // The first node at or after the new sustain start gets that
                                    // level if it sits exactly on the start; otherwise a node with
                                    // that level is inserted in front of it.
                                    for (Int32 index = 0; index < _synthesizeEditorAmplitudeNodes.Count; index++)
                                    {
                                        INode node = _synthesizeEditorAmplitudeNodes[index];
                                        if (node.Abscissa >= _synthesizeEditorSustainRange.Start)
                                        {
                                            if (node.Abscissa == _synthesizeEditorSustainRange.Start)
                                            {
                                                node.Ordinate = tempAmplitude;
                                            }
                                            else
                                            {
                                                LineNode newNode = new LineNode(candidateSustainEndSampleIndex, tempAmplitude);
                                                _synthesizeEditorAmplitudeNodes.Insert(index, newNode);
                                            }
                                            break;
                                        }
                                    }
                                    // After the redraw below, this flag makes the new sustain
                                    // start mark the selected polygon, so the rest of the same
                                    // drag moves the sustain start.
                                    needToReloadWaveform = true;
                                }
                                else
                                {
                                    // The end may land on _nodeAbscissaMin only if the sustain
                                    // also starts there, which leaves a zero-length sustain that
                                    // mouse up removes; otherwise it stays one sample past it.
                                    if (candidateSustainEndSampleIndex <= _nodeAbscissaMin)
                                    {
                                        if (_synthesizeEditorSustainRange != null && _synthesizeEditorSustainRange.Start == _nodeAbscissaMin)
                                        {
                                            candidateSustainEndSampleIndex = _nodeAbscissaMin;
                                            _synthesizeEditorSustainRange.End = candidateSustainEndSampleIndex;
                                        }
                                        else
                                        {
                                            candidateSustainEndSampleIndex = _nodeAbscissaMin + sampleValueMin;
                                            _synthesizeEditorSustainRange.End = candidateSustainEndSampleIndex;
                                        }
                                    }
                                    else
                                    {
                                        _synthesizeEditorSustainRange.End = candidateSustainEndSampleIndex;
                                    }

                                    // The node on the release start moves first to the new
                                    // boundary; since it is then below the old release start, the
                                    // next loop does not shift it again.
                                    for (Int32 index = _synthesizeEditorAmplitudeNodes.Count - 1; index >= 0; index--)
                                    {
                                        INode node = _synthesizeEditorAmplitudeNodes[index];
                                        if (node.Abscissa == _synthesizeEditorReleaseRange.Start)
                                        {
                                            node.Abscissa = candidateSustainEndSampleIndex;
                                            break;
                                        }
                                    }

                                    // The increment is negative here, so every node at or after
                                    // the old release start moves left by the same amount and the
                                    // release keeps its length. Example: a release of 600..800
                                    // with a candidate of 550 gives -50 and a release of 550..750.
                                    Int64 increment = candidateSustainEndSampleIndex - _synthesizeEditorReleaseRange.Start;
                                    foreach (INode node in _synthesizeEditorAmplitudeNodes)
                                    {
                                        if (node.Abscissa >= _synthesizeEditorReleaseRange.Start)
                                        {
                                            node.Abscissa = node.Abscissa + increment;
                                        }
                                    }

                                    _synthesizeEditorReleaseRange.Start = candidateSustainEndSampleIndex;
                                    _synthesizeEditorReleaseRange.End = _synthesizeEditorReleaseRange.End + increment;
                                }
                            }

                            // Both ranges go through their setters even when only one changed in
                            // this step.
                            SetSustainRange(_synthesizeEditorSustainRange);
                            SetReleaseRange(_synthesizeEditorReleaseRange);
                        }
                        break;
                    case _releaseStartMarkName:
                        {
                            // The X position is turned into a sample index inline. The pixel
                            // offset from the ruler start is divided by pixels per scale times the
                            // ratio, multiplied by the value per scale, and added to the start
                            // value; adding 0.5 before the cast rounds it. Example: X 110, offset
                            // 10, 50 pixels per scale, ratio 2, 1000 per scale and start 0 give
                            // 100 / 100 * 1000 = 1000.
                            Double pixel_diff = position.X - this._synthesizeEditorHRulerProperties.StartOffset;
                            Double options_horizontalValuePerPixel = this._synthesizeEditorHRulerProperties.PixelPerScale * this._synthesizeEditorHRulerProperties.Ratio;
                            Double options_horizontalValuePerScale = this._synthesizeEditorHRulerProperties.ValuePerScale;
                            Double value_diff = pixel_diff / options_horizontalValuePerPixel * options_horizontalValuePerScale;
                            Int32 candidateReleaseStartSampleIndex = (Int32)(this._synthesizeEditorHRulerProperties.StartValue + value_diff + 0.5);
                            // A position at or past the end of the synthesized samples drops this
                            // move entirely, including the redraw below.
                            if (candidateReleaseStartSampleIndex >= this._synthesizeEditorSynthesizeSamples.Count)
                            {
                                return;
                            }
                            // The node to move is found through the ellipses, as the one whose
                            // node sits on the release start; its neighbours are then taken from
                            // its index in the amplitude node list.
                            for (Int32 i = this._editWavAreaAmplitudeEllipses.Count - 1; i >= 0; i--)
                            {
                                Ellipse ellipse = this._editWavAreaAmplitudeEllipses[i];
                                if (ellipse.Tag != null && ellipse.Tag is INode)
                                {
                                    INode node = ellipse.Tag as INode;
                                    if (node.Abscissa == _synthesizeEditorReleaseRange.Start)
                                    {
                                        int candidateReleaseNessMinSampleValue = 1;
                                        INode beforeSelectedNode = null;
                                        INode nextSelectedNode = null;
                                        Boolean needToSetValue = true;

                                        Int32 nodeIndex = this._synthesizeEditorAmplitudeNodes.IndexOf(node);
                                        // The floor comes from the previous node. With a sustain,
                                        // the release start may reach the sustain start node,
                                        // which makes a zero-length sustain that is removed below;
                                        // otherwise it stays one sample after the previous node.
                                        // Without a sustain, it stays one past the attack-decay
                                        // end when that range ends on the release start, and one
                                        // past the previous node in all other cases.
                                        if (nodeIndex - 1 >= 0)
                                        {
                                            beforeSelectedNode = this._synthesizeEditorAmplitudeNodes[nodeIndex - 1];
                                            if (_synthesizeEditorSustainRange != null)
                                            {
                                                if (beforeSelectedNode.Abscissa == _synthesizeEditorSustainRange.Start) //手动添加的Sustain
                                                {
                                                    if (candidateReleaseStartSampleIndex <= beforeSelectedNode.Abscissa)
                                                    {
                                                        candidateReleaseStartSampleIndex = (int)beforeSelectedNode.Abscissa;
                                                    }
                                                }
                                                else if (candidateReleaseStartSampleIndex <= beforeSelectedNode.Abscissa)
                                                {
                                                    candidateReleaseStartSampleIndex = (Int32)beforeSelectedNode.Abscissa + 1;
                                                }
                                            }
                                            else
                                            {
                                                if (_synthesizeEditorAttackDecayRange != null
                                                    && _synthesizeEditorAttackDecayRange.End == _synthesizeEditorReleaseRange.Start)
                                                {
                                                    if (candidateReleaseStartSampleIndex < _synthesizeEditorAttackDecayRange.End + candidateReleaseNessMinSampleValue)
                                                    {
                                                        candidateReleaseStartSampleIndex = (int)(_synthesizeEditorAttackDecayRange.End + candidateReleaseNessMinSampleValue);
                                                    }
                                                }
                                                else if (candidateReleaseStartSampleIndex <= beforeSelectedNode.Abscissa + candidateReleaseNessMinSampleValue)
                                                {
                                                    candidateReleaseStartSampleIndex = (Int32)(beforeSelectedNode.Abscissa + candidateReleaseNessMinSampleValue);
                                                }
                                            }
                                        }
                                        // The ceiling is one sample before the next node, with a
                                        // floor of 0.
                                        if (nodeIndex + 1 < this._synthesizeEditorAmplitudeNodes.Count)
                                        {
                                            nextSelectedNode = this._synthesizeEditorAmplitudeNodes[nodeIndex + 1];
                                            if (candidateReleaseStartSampleIndex >= nextSelectedNode.Abscissa - candidateReleaseNessMinSampleValue)
                                            {
                                                candidateReleaseStartSampleIndex = (Int32)(nextSelectedNode.Abscissa - candidateReleaseNessMinSampleValue);
                                            }
                                            if (candidateReleaseStartSampleIndex < 0)
                                            {
                                                candidateReleaseStartSampleIndex = 0;
                                            }
                                        }
                                        // When the two neighbours are less than two samples apart,
                                        // no position between them is valid, so the move is
                                        // dropped.
                                        if (beforeSelectedNode != null && nextSelectedNode != null)
                                        {
                                            if (Math.Abs(nextSelectedNode.Abscissa - beforeSelectedNode.Abscissa) < candidateReleaseNessMinSampleValue * 2)
                                            {
                                                needToSetValue = false;
                                            }
                                        }
                                        if (!needToSetValue)
                                        {
                                            return;
                                        }
                                        node.Abscissa = candidateReleaseStartSampleIndex;

                                        if (_synthesizeEditorSustainRange != null)
                                        {
                                            // If the release start lands on the sustain start, the
                                            // first node at that abscissa in list order is
                                            // removed, and the sustain range is dropped. That node
                                            // is the sustain start node, which comes before the
                                            // moved one. Otherwise the sustain ends where the
                                            // release now starts.
                                            if (_synthesizeEditorSustainRange.Start == candidateReleaseStartSampleIndex)
                                            {
                                                foreach (INode node2 in this._synthesizeEditorAmplitudeNodes)
                                                {
                                                    if (node2.Abscissa == _synthesizeEditorSustainRange.Start)
                                                    {
                                                        this._synthesizeEditorAmplitudeNodes.Remove(node2);
                                                        break;
                                                    }
                                                }
                                                _synthesizeEditorSustainRange = null;
                                            }
                                            else
                                            {
                                                _synthesizeEditorSustainRange.End = candidateReleaseStartSampleIndex;
                                            }
                                            SetSustainRange(_synthesizeEditorSustainRange);
                                        }

                                        _synthesizeEditorReleaseRange.Start = candidateReleaseStartSampleIndex;
                                        SetReleaseRange(_synthesizeEditorReleaseRange);

                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    case _releaseEndMarkName:
                        {
                            // Uses the same pixel-to-sample conversion as the release start; a
                            // result at or past _synthesizeSampleCount drops the move.
                            Double pixel_diff = position.X - this._synthesizeEditorHRulerProperties.StartOffset;
                            Double options_horizontalValuePerPixel = this._synthesizeEditorHRulerProperties.PixelPerScale * this._synthesizeEditorHRulerProperties.Ratio;
                            Double options_horizontalValuePerScale = this._synthesizeEditorHRulerProperties.ValuePerScale;
                            Double value_diff = pixel_diff / options_horizontalValuePerPixel * options_horizontalValuePerScale;
                            Int32 candidateReleaseEndSampleIndex = (Int32)(this._synthesizeEditorHRulerProperties.StartValue + value_diff + 0.5);
                            if (candidateReleaseEndSampleIndex >= this._synthesizeSampleCount)
                            {
                                return;
                            }

                            // The release end must stay at least one sample after the
                            // second-to-last node.
                            Int32 candidateReleaseNessMinSampleValue = 1;
                            if (this._synthesizeEditorAmplitudeNodes.Count >= 2)
                            {
                                INode beforeSelectedNode = this._synthesizeEditorAmplitudeNodes[this._synthesizeEditorAmplitudeNodes.Count - 2];
                                if (candidateReleaseEndSampleIndex <= beforeSelectedNode.Abscissa + candidateReleaseNessMinSampleValue)
                                {
                                    candidateReleaseEndSampleIndex = (Int32)beforeSelectedNode.Abscissa + candidateReleaseNessMinSampleValue;
                                }
                            }

                            // The node under the release end ellipse moves first. Then the last
                            // node in the list is forced onto the same sample, so the envelope
                            // ends at the release end.
                            for (Int32 i = this._editWavAreaAmplitudeEllipses.Count - 1; i >= 0; i--)
                            {
                                Ellipse ellipse = this._editWavAreaAmplitudeEllipses[i];
                                if (ellipse.Tag != null && ellipse.Tag is INode)
                                {
                                    INode node = ellipse.Tag as INode;
                                    if (node.Abscissa == _synthesizeEditorReleaseRange.End)
                                    {
                                        node.Abscissa = candidateReleaseEndSampleIndex;
                                        break;
                                    }
                                }
                            }

                            if (this._synthesizeEditorAmplitudeNodes.Count > 0)
                            {
                                INode lastNode = this._synthesizeEditorAmplitudeNodes[this._synthesizeEditorAmplitudeNodes.Count - 1];
                                if (lastNode.Abscissa != candidateReleaseEndSampleIndex)
                                {
                                    lastNode.Abscissa = candidateReleaseEndSampleIndex;
                                }
                            }

                            _synthesizeEditorReleaseRange.End = candidateReleaseEndSampleIndex;
                            SetReleaseRange(_synthesizeEditorReleaseRange);
                        }
                        break;
                    default:
                        break;
                }

                // With no sustain, other nodes can share the release start's abscissa. Indexes are
                // collected from the end, so the list is descending, and removing all but its last
                // entry keeps only the earliest node in the list; removing from high to low also
                // keeps the remaining indexes valid. Example: duplicates at 3 and 4 give [4, 3],
                // and only index 4 is removed.
                if (_synthesizeEditorSustainRange == null && _synthesizeEditorReleaseRange != null)
                {
                    List<Int32> needToRemoveNodeIndexes = new List<Int32>();
                    for (Int32 i = this._synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                    {
                        if (this._synthesizeEditorAmplitudeNodes[i].Abscissa == _synthesizeEditorReleaseRange.Start)
                        {
                            needToRemoveNodeIndexes.Add(i);
                        }
                    }
                    if (needToRemoveNodeIndexes.Count > 1)
                    {
                        for (Int32 i = 0; i < needToRemoveNodeIndexes.Count - 1; i++)
                        {
                            this._synthesizeEditorAmplitudeNodes.RemoveAt(needToRemoveNodeIndexes[i]);
                        }
                    }
                }
                // Each drag step redraws the marks, envelope lines, head/tail/release rectangles
                // and pencil canvas; the synthesized samples are rebuilt only on mouse up.
                GenerateSynthesizeEditorEditMarkAreaCanvas();
                GenerateEditWavAreaAdsrLineCanvas();
                GenerateEditWavAreaHeadTailReleaseRectangles();
                GenerateEditWavAreaPencilModeCanvas();

                if (needToReloadWaveform)
                {
                    // After the redraw, the selection is looked up by Name among the mark canvas
                    // children.
                    foreach (UIElement child in _synthesizeEditorEditMarkCanvas.Children)
                    {
                        if (child is Polygon polygon)
                        {
                            if (polygon.Name == _sustainStartMarkName)
                            {
                                _synthesizeEditorSelectedPolygon = polygon;
                                break;
                            }
                        }
                    }
                }

                RefreshSynthesizeEditorInformation();
            }
        }

        /// <summary>
        /// Ends a mark drag. It applies cleanup for the dragged mark, clears the selected polygon,
        /// rebuilds the synthesized samples and every editor view from the edited ranges and nodes,
        /// and releases mouse capture. The same playback and lite-project guards as the move
        /// handler apply.
        /// </summary>
        private void ExecuteSynthesizeEditorEditMarkAreaMouseUp(MouseButtonEventArgs e)
        {
            //播放时禁止添加标记
            if (_synthesizeEditorIsPlaying) { return; }

            //当使用NY5Plus_L时禁止编辑Sustain和Release的标记
            if (this._icSeries == IcSeries.NY5Plus
                && (this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite
                && _timbre != null)
            { return; }

            // Positions are read relative to the control that raised the event, as in the move
            // handler.
            UserControl editWavAreaEditMarkArea = e.Source as UserControl;

            // Only the left button ends a drag; other buttons leave the selection and capture
            // untouched.
            if (e.ChangedButton == MouseButton.Left)
            {
                if (_synthesizeEditorSelectedPolygon != null)
                {
                    Point position = e.GetPosition(editWavAreaEditMarkArea);
                    Int64 candidateMarkSampleIndex = SynthesizeEditorPosXToSampleIndex(position.X);

                    switch (_synthesizeEditorSelectedPolygon.Name)
                    {
                        // Resetting both bounds to -1 disables the sustain start move branch until
                        // they are set again; the selected ellipse is also cleared.
                        case _sustainStartMarkName:
                            _nodeAbscissaMax = -1;
                            _nodeAbscissaMin = -1;
                            _editWavAreaSelectAmplitudeEllipse = null;
                            break;

                        case _sustainEndMarkName:
                            if (_synthesizeEditorSustainRange != null)
                            {
                                // A sustain whose start equals its end is dropped. All but the
                                // first node on that abscissa are removed, going from the back so
                                // indexes stay valid, and the range becomes null.
                                if (_synthesizeEditorSustainRange.Start == _synthesizeEditorSustainRange.End)
                                {
                                    List<Int32> needToRemoveNodeIndexes = new List<Int32>();
                                    foreach (INode node in this._synthesizeEditorAmplitudeNodes)
                                    {
                                        if (node.Abscissa == _synthesizeEditorSustainRange.Start)
                                        {
                                            Int32 index = this._synthesizeEditorAmplitudeNodes.IndexOf(node);
                                            needToRemoveNodeIndexes.Add(index);
                                        }
                                    }
                                    if (needToRemoveNodeIndexes.Count > 1)
                                    {
                                        for (Int32 i = needToRemoveNodeIndexes.Count - 1; i >= 1; i--)
                                        {
                                            this._synthesizeEditorAmplitudeNodes.RemoveAt(needToRemoveNodeIndexes[i]);
                                        }
                                    }
                                    _synthesizeEditorSustainRange = null;
                                    SetSustainRange(_synthesizeEditorSustainRange);
                                }
                            }

                            this._nodeAbscissaMax = -1;
                            this._nodeAbscissaMin = -1;
                            _editWavAreaSelectAmplitudeEllipse = null;
                            break;

                        case _releaseStartMarkName:
                            // If the envelope no longer begins at sample 0 after the drag, a node
                            // at 0 with amplitude 32767 is put at the front of the list.
                            if (this._synthesizeEditorAmplitudeNodes.Count > 0 && this._synthesizeEditorAmplitudeNodes[0].Abscissa > 0)
                            {
                                INode node = new LineNode(0, 32767);
                                this._synthesizeEditorAmplitudeNodes.Insert(0, node);
                            }
                            break;
                    }
                }

                // Clearing the selection stops later mouse moves from dragging a mark.
                _synthesizeEditorSelectedPolygon = null;
                // The samples are regenerated first, then every view that depends on the edited
                // ranges and nodes.
                GenerateSynthesizeEditorSynthesizeSamples();
                GenerateEditWavAreaWavPolylines();
                GenerateSynthesizeEditorEditMarkAreaCanvas();
                GenerateEditWavAreaAdsrLineCanvas();
                GenerateEditWavAreaPencilModeCanvas();
                RefreshSynthesizeEditorInformation();

                if (editWavAreaEditMarkArea.IsMouseCaptured)
                {
                    editWavAreaEditMarkArea.ReleaseMouseCapture();
                }
            }
        }

        /// <summary>
        /// Refits the vertical ruler to its new height. Unzoomed, the full 65536 span is spread
        /// over the height minus TotalOffset, with 32768 at the top. Example: a height of 540, an
        /// offset of 40 and 8192 per scale give 8 scales of 62.5 pixels.
        /// </summary>
        private void ExecuteSynthesizeEditorVRulerSizeChanged(SizeChangedEventArgs e)
        {
            _synthesizeEditorVRulerSize = e.NewSize;
            if(_synthesizeEditorVRulerProperties.Ratio == 1)
            {
                _synthesizeEditorVRulerProperties.StartValue = 32768;
                _synthesizeEditorVRulerProperties.PixelPerScale = (_synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.TotalOffset)
                    / (65536 / _synthesizeEditorVRulerProperties.ValuePerScale);
            }
            else
            {
                // When zoomed, if the full 65536 span at the current scale and ratio is at least
                // the available height, the zoom is reset to ratio 1 and refitted; this
                // PixelPerScale formula gives the same value as the one above.
                if (65536 / _synthesizeEditorVRulerProperties.ValuePerScale
                   * (_synthesizeEditorVRulerProperties.PixelPerScale * _synthesizeEditorVRulerProperties.Ratio)
                   >= _synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.TotalOffset)
                {
                    _synthesizeEditorVRulerProperties.Ratio = 1;
                    _synthesizeEditorVRulerProperties.PixelPerScale = (_synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.TotalOffset)
                    / 65536 * _synthesizeEditorVRulerProperties.ValuePerScale;
                    _synthesizeEditorVRulerProperties.StartValue = 32768;
                }
            }
            // The ruler content is rebuilt only for height changes; a width change just stores the
            // new size.
            if (e.HeightChanged)
            {
                GenerateSynthesizeEditorVRulerContent();
            }
        }

        /// <summary>
        /// A left click toggles the vertical unit between dB and percentage, then redraws the ruler
        /// and the horizontal grid lines; any other unit is left as it is. Nothing happens while no
        /// WAV file is loaded.
        /// </summary>
        private void ExecuteSynthesizeEditorVRulerUnitChanged(MouseButtonEventArgs e)
        {
            if (_wavFile == null)
            {
                return;
            }

            if (e.ChangedButton == MouseButton.Left)
            {
                if (_synthesizeEditorVRulerProperties != null)
                {
                    if (_synthesizeEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
                    {
                        _synthesizeEditorVRulerProperties.Unit = VerticalScaleUnit.Percentage;
                    }
                    else if (_synthesizeEditorVRulerProperties.Unit == VerticalScaleUnit.Percentage)
                    {
                        _synthesizeEditorVRulerProperties.Unit = VerticalScaleUnit.dB;
                    }
                    GenerateSynthesizeEditorVRulerContent();
                    GenerateEditWavAreaHorizontalGridLines();
                }
            }
        }

        /// <summary>
        /// Applies a new zoom ratio while keeping the value reference at the same pixel row. The
        /// pixel distance of reference below the start offset is read before Ratio is updated,
        /// converted to a value distance at the new ratio, and added to reference to give the new
        /// top value. Example: 62.5 pixels per scale, 8192 per scale, 500 usable pixels, a new
        /// ratio of 2 and reference 0 at 250 pixels give a top of 16384 and a visible span of
        /// 32768.
        /// </summary>
        private void SynthesizeEditorZoomInOutVertically(Double reference, Double ratio)
        {
            Double diff = (SynthesizeEditorVRulerSampleValueToPosY(reference) - _synthesizeEditorVRulerProperties.StartOffset)
                               / (_synthesizeEditorVRulerProperties.PixelPerScale * ratio)
                               * _synthesizeEditorVRulerProperties.ValuePerScale;
            Double start = reference + diff;
            // The top is capped at 32768, then raised if needed so the bottom of the visible span
            // stays at or above -32768; the second clamp wins when both apply.
            if (start > 32768)
            {
                start = 32768;
            }
            Double vRulerRangeValue = (_synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.TotalOffset)
                    / (_synthesizeEditorVRulerProperties.PixelPerScale * ratio) * _synthesizeEditorVRulerProperties.ValuePerScale;

            if (start - vRulerRangeValue < -32768)
            {
                start = -32768 + vRulerRangeValue;
            }
            // Ratio is stored only after the computation above, which needs the position of
            // reference under the old ratio.
            _synthesizeEditorVRulerProperties.StartValue = start;
            _synthesizeEditorVRulerProperties.Ratio = ratio;
            GenerateSynthesizeEditorVRulerContent();
            GenerateEditWavAreaHorizontalGridLines();
            GenerateEditWavAreaWavPolylines();
            GenerateEditWavAreaPencilModeCanvas();
        }

        /// <summary>
        /// Wheel zoom changes the ratio by one ZoomRatio step per event, however many detents the
        /// event carries. The ratio is kept between 1 and ZoomRatio to the sixth power, and the
        /// zoom centres on the sample value under the pointer.
        /// </summary>
        private void ExecuteSynthesizeEditorVRulerMouseWheel(MouseWheelEventArgs e)
        {
            if (_wavFile == null)
            {
                return;
            }

            UserControl userControl = e.Source as UserControl;
            // This is integer division, so wheel deltas smaller than 120 give 0 and are ignored
            // for zooming.
            Int32 detents = e.Delta / 120;
            if (userControl != null && detents != 0)
            {
                Double maxRatio = Math.Pow(_synthesizeEditorVRulerProperties.ZoomRatio, 6);
                Double minRatio = 1;
                Double ratio = _synthesizeEditorVRulerProperties.Ratio;
                if (detents > 0)
                {
                    ratio = ratio * _synthesizeEditorVRulerProperties.ZoomRatio;
                    if (ratio > maxRatio)
                    {
                        ratio = maxRatio;
                    }
                }
                else
                {
                    ratio = ratio / _synthesizeEditorVRulerProperties.ZoomRatio;
                    if (ratio < minRatio)
                    {
                        ratio = minRatio;
                    }
                }
                // At a limit the ratio does not change, and the handler returns before the redraw
                // and the cursor update.
                if (ratio == _synthesizeEditorVRulerProperties.Ratio)
                {
                    return;
                }

                Point position = e.GetPosition(userControl);
                Double reference = SynthesizeEditorVRulerPosYToSampleValue(position.Y);
                // The pointer value is clamped to the 16-bit range before it is used as the zoom
                // anchor.
                if (reference > 32768)
                {
                    reference = 32768;
                }
                else if (reference < -32768)
                {
                    reference = -32768;
                }

                SynthesizeEditorZoomInOutVertically(reference, ratio);

                // Raised so bindings on these two properties re-read them after the ratio changes.
                this.RaisePropertyChanged("SynthesizeEditorCanZoomInVertically");
                this.RaisePropertyChanged("SynthesizeEditorCanZoomOutVertically");
            }

            // The hand cursor is shown only when zoomed, which is when a drag can pan the view.
            if (_synthesizeEditorVRulerProperties.Ratio > 1)
            {
                userControl.Cursor = Cursors.Hand;
            }
            else
            {
                userControl.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Stores the pointer Y and the current top value as the pan anchor. It also captures the
        /// mouse, so moves and the button release still reach the ruler after the pointer leaves
        /// it.
        /// </summary>
        private void ExecuteSynthesizeEditorVRulerMouseDown(MouseButtonEventArgs e)
        {
            if(e.ChangedButton == MouseButton.Left)
            {
                UserControl userControl = e.Source as UserControl;
                if (userControl == null)
                {
                    return;
                }
                Point position = e.GetPosition(userControl);
                _synthesizeEditorVRulerPrevMouseLeftDownPosY = position.Y;
                _synthesizeEditorVRulerPrevMouseLeftDownSampleValue = _synthesizeEditorVRulerProperties.StartValue;
                userControl.CaptureMouse();
            }
        }

        /// <summary>
        /// Pans the ruler while the left button is down; offsets are measured from the anchor
        /// stored at mouse down, not from the previous move event.
        /// </summary>
        private void ExecuteSynthesizeEditorVRulerMouseMove(MouseEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if(userControl == null)
            {
                return;
            }
            if (_synthesizeEditorVRulerProperties.Ratio > 1)
            {
                userControl.Cursor = Cursors.Hand;
            }
            else
            {
                userControl.Cursor = Cursors.Arrow;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point position = e.GetPosition(userControl);
                // Positive when dragging upward, and the value offset is subtracted from the
                // anchor's top value, so dragging up lowers the top value. Example: 62.5 pixels
                // per scale, ratio 2 and 8192 per scale turn a 50-pixel upward drag into 3276.8.
                Double posDiff = _synthesizeEditorVRulerPrevMouseLeftDownPosY - position.Y;
                if (posDiff == 0)
                {
                    return;
                }
                Double diff = posDiff / (_synthesizeEditorVRulerProperties.PixelPerScale * _synthesizeEditorVRulerProperties.Ratio)
                               * _synthesizeEditorVRulerProperties.ValuePerScale;
                Double start = _synthesizeEditorVRulerPrevMouseLeftDownSampleValue + -1 * diff;
                // Uses the same clamps as zooming: the top is at most 32768 and the bottom at
                // least -32768. At ratio 1 with a fitted ruler the span is 65536, so both bounds
                // meet at 32768 and dragging has no effect.
                if (start > 32768)
                {
                    start = 32768;
                }
                Double vRulerRangeValue = (_synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.TotalOffset)
                    / (_synthesizeEditorVRulerProperties.PixelPerScale * _synthesizeEditorVRulerProperties.Ratio) * _synthesizeEditorVRulerProperties.ValuePerScale;

                if (start < -32768 + vRulerRangeValue)
                {
                    start = -32768 + vRulerRangeValue;
                }
                
                _synthesizeEditorVRulerProperties.StartValue = start;
                GenerateSynthesizeEditorVRulerContent();
                GenerateEditWavAreaHorizontalGridLines();
                GenerateEditWavAreaWavPolylines();
                GenerateEditWavAreaPencilModeCanvas();
            }
        }

        /// <summary>
        /// Releases the capture taken at mouse down and clears the pan anchor after a left-button
        /// release.
        /// </summary>
        private void ExecuteSynthesizeEditorVRulerMouseUp(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;

            if (userControl != null && userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
            
            if (e.ChangedButton == MouseButton.Left)
            {
                _synthesizeEditorVRulerPrevMouseLeftDownPosY = 0;
                _synthesizeEditorVRulerPrevMouseLeftDownSampleValue = 0;
            }
        }
    }
}
