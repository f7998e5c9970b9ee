/*
 * Holds the editing state for an instrument's two waveform editors and keeps that state in step
 * when the edited pitch section changes. The tail editor shows the source WAV with its loop range
 * and a tail amplitude envelope. The synthesize editor shows an amplitude envelope of nodes split
 * into attack/decay, sustain and release ranges, over a synthesized length counted in samples.
 * When the pitch section's Mode, SynthesizeWavTime, SourceFile or EnvFile changes,
 * _pitchSection_PropertyChanged stops both players and recomputes ranges and lengths. In the Mode
 * and SourceFile cases it also calls AdjustADSR to realign the envelope nodes before the samples
 * and displayed content are regenerated. CheckSynthesizeTime and AutoTuneSynthesizeTime keep the
 * synthesized length long enough for the last envelope node.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.View;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 乐器编辑器视图模型。
    /// </summary>
    public partial class InstrumentEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Used only to reload a WAV from its file path when the chosen source file arrives without
        /// decoded samples.
        /// </summary>
        private QMidiProjectService _projectService = null;
        /// <summary>
        /// Shows the warning raised when head-and-tail mode is chosen but the source has no loop
        /// range.
        /// </summary>
        private DialogService _dialogService = null;
        /// <summary>
        /// The pitch section being edited. Property-change events from any other pitch section are
        /// ignored. AutoTuneSynthesizeTime writes to it in preference to _timbre.
        /// </summary>
        private PitchSection _pitchSection = null;
        /// <summary>
        /// Fallback target for AutoTuneSynthesizeTime when no pitch section is set.
        /// </summary>
        private Timbre _timbre = null;
        /// <summary>
        /// Source WAV. Its SampleRate converts between milliseconds and sample indices, and
        /// SampleDataLength / 2 is taken as its sample count.
        /// </summary>
        private WavFile _wavFile = null;
        /// <summary>
        /// Tail editor ruler. A source change resets it to span samples 0 to sampleCount - 1 at
        /// ratio 1.
        /// </summary>
        private HRulerProperties _tailEditorHRulerProperties = null;
        /// <summary>
        /// Copy of the source WAV's loop range, with its end clamped to the last sample. In
        /// head-and-tail mode its Start becomes the end of the attack/decay range.
        /// </summary>
        private Range _tailEditorLoopRange = null;
        private long _tailEditorCurrentSampleIndex = 0;
        private Range _tailEditorSelectedSampleRange = null;
        /// <summary>
        /// Reference envelope for the tail editor: a flat full-amplitude line from the first to the
        /// last sample, rebuilt on every source change.
        /// </summary>
        private List<INode> _tailEditorOriginalAmplitudeNodes = new List<INode>();
        /// <summary>
        /// User-edited tail envelope. On a source change it is trimmed or stretched so that it ends
        /// on the new last sample.
        /// </summary>
        private List<INode> _tailEditorAmplitudeNodes = new List<INode>();
        /// <summary>
        /// Playing flags are cleared right after the matching player is stopped at the start of
        /// each property change.
        /// </summary>
        private bool _tailEditorIsPlaying = false;
        /// <summary>
        /// Synthesize editor ruler. Its Maximum is kept at _synthesizeSampleCount - 1 and reset to
        /// ratio 1 whenever the length or mode changes.
        /// </summary>
        private HRulerProperties _synthesizeEditorHRulerProperties = null;
        /// <summary>
        /// Attack/decay, sustain and release ranges, in sample indices on the synthesize envelope.
        /// AdjustADSR guarantees envelope nodes at their boundaries and publishes them through
        /// SetAttackDecayRange, SetSustainRange and SetReleaseRange.
        /// </summary>
        private Range _synthesizeEditorAttackDecayRange = null;
        private Range _synthesizeEditorSustainRange = null;
        private Range _synthesizeEditorReleaseRange = null;
        /// <summary>
        /// The Mode handler switches Pencil back to Select when head-and-tail mode has no loop
        /// range.
        /// </summary>
        private EditMode _synthesizeEditorMode = EditMode.Select;
        private long _synthesizeEditorCurrentSampleIndex = 0;
        /// <summary>
        /// The selection is clamped, or dropped, when the synthesized length shrinks.
        /// </summary>
        private Range _synthesizeEditorSelectedSampleRange = null;
        /// <summary>
        /// Synthesize envelope: Abscissa is a sample index and Ordinate an amplitude, with 32767,
        /// the largest 16-bit signed value, used as full level. The searches in AdjustADSR take the
        /// list as sorted by ascending Abscissa and insert new nodes so that the order is kept.
        /// </summary>
        private List<INode> _synthesizeEditorAmplitudeNodes = new List<INode>();
        /// <summary>
        /// Synthesized output length in samples. The last envelope node must lie at or before index
        /// _synthesizeSampleCount - 1, which CheckSynthesizeTime and AdjustADSR enforce by
        /// lengthening it.
        /// </summary>
        private long _synthesizeSampleCount = 0;
        private bool _synthesizeEditorIsPlaying = false;
        private double _synthesizeEditorHScrollbarValue = 0;

        /// <summary>
        /// Reshapes the synthesize envelope so every ADSR boundary has a node. The attack/decay
        /// edges are held at full level, the sustain is level, and the release begins and ends on
        /// interpolated values. Later nodes are pushed right when the attack/decay range overruns
        /// them, and the length grows to fit. The method ends by pushing the three ranges to their
        /// setters.
        /// </summary>
        private void AdjustADSR()
        {
            // Only head-and-tail mode is reshaped. Head-only, tail-only and any other mode leave
            // the nodes untouched and skip the final range setters.
            switch (_synthesizeEditorSynthesizeMode)
            {
                case SynthesizeMode.HeadOnly:
                case SynthesizeMode.TailOnly:
                    return;

                case SynthesizeMode.HeadAndTail:
                    break;

                default:
                    return;
            }

            if (_synthesizeEditorAttackDecayRange != null)
            {
                // The envelope always starts at full level when an attack/decay range exists.
                if (_synthesizeEditorAmplitudeNodes.Count > 0)
                {
                    INode node0 = _synthesizeEditorAmplitudeNodes[0];
                    if (node0.Ordinate != 32767)
                    {
                        node0.Ordinate = 32767;
                    }
                }

                // Detects the attack/decay end passing the second node, and how far it passes.
                // Example: node1 at 1000 and attack/decay end 1500 give bounder 1000 and length
                // 500. Every node at 1000 or later then moves 500 right, so node1 lands at 1500.
                bool _isOverLoopRange = false;
                long nodeAbscissaBounder = -1;
                long attackDecayRangeLength = 0;
                INode node1 = _synthesizeEditorAmplitudeNodes.Count > 1 ? _synthesizeEditorAmplitudeNodes[1] : null;
                if (node1 != null && _synthesizeEditorAttackDecayRange.End > node1.Abscissa)
                {
                    _isOverLoopRange = true;
                    nodeAbscissaBounder = (long)node1.Abscissa;
                    attackDecayRangeLength = (long)(_synthesizeEditorAttackDecayRange.End - node1.Abscissa);
                }

                if (_isOverLoopRange == true)
                {
                    foreach (INode node in _synthesizeEditorAmplitudeNodes)
                    {
                        if (node.Abscissa >= nodeAbscissaBounder)
                        {
                            node.Abscissa += attackDecayRangeLength;
                        }
                    }

                    // After the shift, any node exactly on either attack/decay edge is forced to
                    // full level.
                    if (_synthesizeEditorAttackDecayRange != null)
                    {
                        foreach (INode node in _synthesizeEditorAmplitudeNodes)
                        {
                            if (node.Abscissa == _synthesizeEditorAttackDecayRange.Start
                                || node.Abscissa == _synthesizeEditorAttackDecayRange.End)
                            {
                                if (node.Ordinate != 32767)
                                {
                                    node.Ordinate = 32767;
                                }
                            }
                        }
                    }

                    // A sustain range that the attack/decay end has overrun is moved right by the
                    // same length, and the release range moves with it, so their spacing is kept.
                    if (_synthesizeEditorSustainRange != null
                        && _synthesizeEditorAttackDecayRange.End > _synthesizeEditorSustainRange.Start)
                    {
                        var start = _synthesizeEditorSustainRange.Start + attackDecayRangeLength;
                        var end = _synthesizeEditorSustainRange.End + attackDecayRangeLength;
                        _synthesizeEditorSustainRange = new Range(start, end);

                        if (_synthesizeEditorReleaseRange != null)
                        {
                            var start1 = _synthesizeEditorReleaseRange.Start + attackDecayRangeLength;
                            var end1 = _synthesizeEditorReleaseRange.End + attackDecayRangeLength;
                            _synthesizeEditorReleaseRange = new Range(start1, end1);
                        }
                    }

                    // A release range that is overrun on its own is moved right by the overrun
                    // length.
                    if (_synthesizeEditorReleaseRange != null
                        && _synthesizeEditorAttackDecayRange.End > _synthesizeEditorReleaseRange.Start)
                    {
                        var start2 = _synthesizeEditorReleaseRange.Start + attackDecayRangeLength;
                        var end = _synthesizeEditorReleaseRange.End + attackDecayRangeLength;
                        _synthesizeEditorReleaseRange = new Range(start2, end);
                    }

                    // When attack/decay and sustain meet at one sample, a full-level node is
                    // inserted at index 1 at that sample. Every later node and both later ranges
                    // then move one sample right, so each boundary owns a distinct node. Example:
                    // attack/decay end 1500 with sustain 1500..3000 gives a node at 1500 and a
                    // sustain of 1501..3001.
                    if (_synthesizeEditorAttackDecayRange != null && _synthesizeEditorSustainRange != null
                        && _synthesizeEditorAttackDecayRange.End == _synthesizeEditorSustainRange.Start)
                    {
                        var node2 = new LineNode(_synthesizeEditorAttackDecayRange.End, 32767);
                        _synthesizeEditorAmplitudeNodes.Insert(1, node2);

                        int delta1 = 1;
                        for (int i = 2; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                        {
                            _synthesizeEditorAmplitudeNodes[i].Abscissa += delta1;
                        }

                        _synthesizeEditorSustainRange = new Range(
                            _synthesizeEditorSustainRange.Start + delta1,
                            _synthesizeEditorSustainRange.End + delta1);

                        if (_synthesizeEditorReleaseRange != null)
                        {
                            _synthesizeEditorReleaseRange = new Range(
                                _synthesizeEditorReleaseRange.Start + delta1,
                                _synthesizeEditorReleaseRange.End + delta1);
                        }
                    }

                    // The length grows so the last node fits. A last node at 5000 with a length of
                    // 4800 makes the length 5001.
                    var t1 = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                    if (t1.Abscissa > _synthesizeSampleCount - 1)
                    {
                        _synthesizeSampleCount = (long)t1.Abscissa + 1;
                    }
                }
                else
                {
                    // Without an overrun, the first node at or past the attack/decay end is found.
                    // If it lies beyond the end, a full-level node is inserted before it at the
                    // end; if it lies exactly on the end, it is set to full level. If no node
                    // reaches the end, nothing is added.
                    foreach (INode node in _synthesizeEditorAmplitudeNodes)
                    {
                        if (node.Abscissa >= _synthesizeEditorAttackDecayRange.End)
                        {
                            if (node.Abscissa > _synthesizeEditorAttackDecayRange.End)
                            {
                                int index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                                INode newNode = new LineNode(_synthesizeEditorAttackDecayRange.End, 32767);
                                _synthesizeEditorAmplitudeNodes.Insert(index, newNode);
                            }
                            else
                            {
                                if (node.Ordinate != 32767)
                                {
                                    node.Ordinate = 32767;
                                }
                            }
                            break;
                        }
                    }
                }

                // Runs only after the attack/decay end boundary node is in place.
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(
                    _synthesizeEditorAttackDecayRange.Start, _synthesizeEditorAttackDecayRange.End);
            }

            // A full-level node is inserted at the sustain start just before the first node beyond
            // it, unless one already sits there. Nothing is inserted when no node reaches the
            // start.
            if (_synthesizeEditorSustainRange != null)
            {
                for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                {
                    INode node = _synthesizeEditorAmplitudeNodes[i];
                    if (node.Abscissa >= _synthesizeEditorSustainRange.Start)
                    {
                        if (node.Abscissa > _synthesizeEditorSustainRange.Start)
                        {
                            int index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                            INode newNode = new LineNode(_synthesizeEditorSustainRange.Start, 32767);
                            _synthesizeEditorAmplitudeNodes.Insert(index, newNode);
                        }
                        break;
                    }
                }

                // Scans backward for the last node at or before the sustain end and inserts a
                // full-level node right after it, unless it already sits on the end.
                for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                {
                    INode node = _synthesizeEditorAmplitudeNodes[i];
                    if (node.Abscissa <= _synthesizeEditorSustainRange.End)
                    {
                        if (node.Abscissa < _synthesizeEditorSustainRange.End)
                        {
                            INode newNode = new LineNode(_synthesizeEditorSustainRange.End, 32767);
                            _synthesizeEditorAmplitudeNodes.Insert(i + 1, newNode);
                        }
                        break;
                    }
                }

                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(
                    _synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);

                // Finds the nodes sitting on the sustain start and end after removal. The end
                // takes the start's level so the sustain is flat. A zero-length sustain resolves
                // both to one index and is skipped.
                int index0 = -1;
                int index1 = -1;
                foreach (INode node in _synthesizeEditorAmplitudeNodes)
                {
                    if (node.Abscissa == _synthesizeEditorSustainRange.Start)
                    {
                        index0 = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                        break;
                    }
                }

                foreach (INode node in _synthesizeEditorAmplitudeNodes)
                {
                    if (node.Abscissa == _synthesizeEditorSustainRange.End)
                    {
                        index1 = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                        break;
                    }
                }

                if (index0 != -1 && index1 != -1 && index0 != index1)
                {
                    INode node0 = _synthesizeEditorAmplitudeNodes[index0];
                    INode node1 = _synthesizeEditorAmplitudeNodes[index1];
                    if (node0.Ordinate != node1.Ordinate)
                    {
                        node1.Ordinate = node0.Ordinate;
                    }
                }
            }

            // A release starting at or before the attack/decay end leaves no room for sustain, so
            // sustain is cleared. A release starting strictly before it is cleared too. Example:
            // end 1500 and release start 1500 drops only sustain; a release start of 1400 drops
            // both.
            if (_synthesizeEditorAttackDecayRange != null && _synthesizeEditorReleaseRange != null)
            {
                if (_synthesizeEditorReleaseRange.Start <= _synthesizeEditorAttackDecayRange.End)
                {
                    _synthesizeEditorSustainRange = null;
                    SetSustainRange(_synthesizeEditorSustainRange);
                }

                if (_synthesizeEditorReleaseRange.Start < _synthesizeEditorAttackDecayRange.End)
                {
                    _synthesizeEditorReleaseRange = null;
                    SetReleaseRange(_synthesizeEditorReleaseRange);
                }
            }

            // Places a node at the release start, interpolated linearly between its neighbours.
            // Example: nodes (1000, 32000) and (3000, 0) with start 2000 give y = 32000 + 1000 *
            // -32000 / 2000 = 16000. If the first node at or past the start is index 0, nothing is
            // inserted.
            if (_synthesizeEditorReleaseRange != null)
            {
                bool bHasExpectScaleNode = false;
                foreach (INode node in _synthesizeEditorAmplitudeNodes)
                {
                    if (node.Abscissa >= _synthesizeEditorReleaseRange.Start)
                    {
                        if (node.Abscissa > _synthesizeEditorReleaseRange.Start)
                        {
                            int index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                            if (index - 1 < 0)
                            {
                                break;
                            }
                            INode tmpNode = _synthesizeEditorAmplitudeNodes[index - 1];
                            var y = tmpNode.Ordinate + (_synthesizeEditorReleaseRange.Start - tmpNode.Abscissa)
                                * (node.Ordinate - tmpNode.Ordinate) / (node.Abscissa - tmpNode.Abscissa);
                            INode newNode = new LineNode(_synthesizeEditorReleaseRange.Start, y);
                            _synthesizeEditorAmplitudeNodes.Insert(index, newNode);
                            bHasExpectScaleNode = true;
                        }
                        else
                        {
                            bHasExpectScaleNode = true;
                        }
                        break;
                    }
                }

                // A release start beyond every node gets an appended node that holds the last
                // node's level.
                if (!bHasExpectScaleNode)
                {
                    INode node = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                    if (_synthesizeEditorReleaseRange.Start > node.Abscissa)
                    {
                        INode newNode = new LineNode(_synthesizeEditorReleaseRange.Start, node.Ordinate);
                        _synthesizeEditorAmplitudeNodes.Add(newNode);
                    }
                }

                // Places a node at the release end, interpolated between the last node at or
                // before it and the next one. When that last node is also the final node, the loop
                // adds nothing and the fallback below runs.
                bool b = false;
                for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                {
                    INode node = _synthesizeEditorAmplitudeNodes[i];
                    if (node.Abscissa <= _synthesizeEditorReleaseRange.End)
                    {
                        if (node.Abscissa < _synthesizeEditorReleaseRange.End)
                        {
                            if (i + 1 >= _synthesizeEditorAmplitudeNodes.Count)
                            {
                                break;
                            }
                            INode node1 = _synthesizeEditorAmplitudeNodes[i + 1];
                            var v1 = node.Ordinate + (node1.Ordinate - node.Ordinate) * (_synthesizeEditorReleaseRange.End - node.Abscissa) / (node1.Abscissa - node.Abscissa);
                            INode newNode = new LineNode(_synthesizeEditorReleaseRange.End, v1);
                            _synthesizeEditorAmplitudeNodes.Insert(i + 1, newNode);
                            b = true;
                        }
                        else
                        {
                            b = true;
                        }
                        break;
                    }
                }
                // A release end beyond every node gets an appended node at amplitude 0, so the
                // envelope finishes silent.
                if (!b)
                {
                    INode node = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                    if (_synthesizeEditorReleaseRange.End > node.Abscissa)
                    {
                        INode newNode = new LineNode(_synthesizeEditorReleaseRange.End, 0);
                        _synthesizeEditorAmplitudeNodes.Add(newNode);
                    }
                }
            }

            // The sustain end is snapped, in place, onto the release start so the two ranges
            // touch.
            if (_synthesizeEditorReleaseRange != null)
            {
                if (_synthesizeEditorSustainRange != null)
                {
                    if (_synthesizeEditorSustainRange.End != _synthesizeEditorReleaseRange.Start)
                    {
                        _synthesizeEditorSustainRange.End = _synthesizeEditorReleaseRange.Start;
                    }

                    int index = -1;
                    foreach (INode node in _synthesizeEditorAmplitudeNodes)
                    {
                        if (node.Abscissa == _synthesizeEditorSustainRange.Start)
                        {
                            index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                            break;
                        }
                    }
                    // The sustain start node takes the level found at the release start, keeping
                    // the sustain level equal to the level where the release begins.
                    if (index != -1)
                    {
                        //重新将起点值赋给SUSTAIN段的起点。
                        for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                        {
                            INode node = _synthesizeEditorAmplitudeNodes[i];
                            if (node.Abscissa == _synthesizeEditorReleaseRange.Start)
                            {
                                if (node.Ordinate != _synthesizeEditorAmplitudeNodes[index].Ordinate)
                                {
                                    _synthesizeEditorAmplitudeNodes[index].Ordinate = node.Ordinate;
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        // With no node on the sustain start, one is inserted before the first node
                        // past it. Its level is copied from the release-start node, or is 0 if
                        // none exists.
                        for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                        {
                            INode node = _synthesizeEditorAmplitudeNodes[i];
                            if (node.Abscissa >= _synthesizeEditorSustainRange.Start)
                            {
                                if (node.Abscissa > _synthesizeEditorSustainRange.Start)
                                {
                                    double ordinate = 0;
                                    for (int ii = _synthesizeEditorAmplitudeNodes.Count - 1; ii >= 0; ii--)
                                    {
                                        INode node2 = _synthesizeEditorAmplitudeNodes[ii];
                                        if (node2.Abscissa == _synthesizeEditorReleaseRange.Start)
                                        {
                                            ordinate = node2.Ordinate;
                                            break;
                                        }
                                    }
                                    INode newNode = new LineNode(_synthesizeEditorSustainRange.Start, ordinate);
                                    int index0 = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                                    _synthesizeEditorAmplitudeNodes.Insert(index0, newNode);
                                }
                                break;
                            }
                        }
                    }

                    RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(
                        _synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);
                }

                // Drops every node after the node on the release end. Nothing changes if that node
                // is already last or is missing.
                for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                {
                    if (_synthesizeEditorAmplitudeNodes[i].Abscissa == _synthesizeEditorReleaseRange.End)
                    {
                        if (i == _synthesizeEditorAmplitudeNodes.Count - 1)
                        {
                            break;
                        }

                        _synthesizeEditorAmplitudeNodes.RemoveRange(i + 1,
                            _synthesizeEditorAmplitudeNodes.Count - (i + 1));

                        break;
                    }
                }
            }

            // Publishes the final ranges in the order attack/decay, sustain, release. Ranges may
            // be null here after clearing.
            SetAttackDecayRange(_synthesizeEditorAttackDecayRange);
            SetSustainRange(_synthesizeEditorSustainRange);
            SetReleaseRange(_synthesizeEditorReleaseRange);
        }

        /// <summary>
        /// Lengthens the stored synthesize time when the last envelope node lies past it and the
        /// view is unzoomed (ratio 1). The new time is the ruler maximum converted to milliseconds
        /// and rounded. Example: a last node at 48000 at 48000 Hz is 1000 ms, so a stored 900 ms is
        /// replaced.
        /// </summary>
        private void AutoTuneSynthesizeTime()
        {
            if (_synthesizeEditorAmplitudeNodes.Count > 0)
            {
                INode node = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];

                // Milliseconds equal sample index / sample rate * 1000.
                double timeInMs0 = (double)node.Abscissa / (double)_wavFile.SampleRate * 1000.0;
                double timeInMs1 = SampleIndexToMs(_synthesizeEditorHRulerProperties.Maximum);
                if (_pitchSection != null)
                {
                    if (_pitchSection.SynthesizeWavTime < timeInMs0 && _synthesizeEditorHRulerProperties.Ratio == 1)
                    {
                        // The handler is detached around the write so this assignment does not
                        // re-enter _pitchSection_PropertyChanged.
                        _pitchSection.PropertyChanged -= _pitchSection_PropertyChanged;
                        _pitchSection.SynthesizeWavTime = (int)(timeInMs1 + 0.5);
                        _pitchSection.PropertyChanged += _pitchSection_PropertyChanged;
                    }
                }
                else if (_timbre != null)
                {
                    if (_timbre.SynthesizeWavTime < timeInMs0 && _synthesizeEditorHRulerProperties.Ratio == 1)
                    {
                        // Same detach-and-reattach guard for the timbre's handler.
                        _timbre.PropertyChanged -= _timbre_PropertyChanged;
                        _timbre.SynthesizeWavTime = (int)(timeInMs1 + 0.5);
                        _timbre.PropertyChanged += _timbre_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the requested length would cut off the last envelope node, that is,
        /// newSampleCount &lt; last Abscissa + 1. The length is then set from the last node instead
        /// and the view is rezoomed. The mode is stored and everything is regenerated, so the
        /// caller must not apply the requested length. It returns false, changing nothing, when the
        /// length fits or there are no nodes.
        /// </summary>
        private bool CheckSynthesizeTime(int newSampleCount, SynthesizeMode mode)
        {
            bool b = false;

            double syVzheRatio = _synthesizeEditorHRulerProperties.Ratio;
            // Visible width in samples = (area width - 13 px) / (PixelPerScale * ratio) *
            // ValuePerScale. Example: width 1013, PixelPerScale 10, ratio 1 and ValuePerScale 100
            // give 1000 / 10 * 100 = 10000 samples.
            double currentVisibleWidth = ((_editWavAreaSize.Width - 13.0)
                / (_synthesizeEditorHRulerProperties.PixelPerScale * syVzheRatio))
                * _synthesizeEditorHRulerProperties.ValuePerScale;

            if (_synthesizeEditorAmplitudeNodes.Count > 0)
            {
                INode node = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                if (newSampleCount < node.Abscissa + 1)
                {
                    b = true;
                    _synthesizeEditorHRulerProperties.StartValue = 0;
                    _synthesizeEditorHScrollbarValue = 0;

                    // Counts zoom steps. Each step multiplies the ratio by ZoomRatio and
                    // recomputes the width until it no longer exceeds the new length. A ratio of 1
                    // or less clamps to 1 and stops.
                    int zoomLevel = 0;
                    if (currentVisibleWidth > newSampleCount)
                    {
                        while (currentVisibleWidth > newSampleCount)
                        {
                            zoomLevel++;
                            syVzheRatio *= _synthesizeEditorHRulerProperties.ZoomRatio;
                            currentVisibleWidth = ((_editWavAreaSize.Width - 13.0)
                                / (_synthesizeEditorHRulerProperties.PixelPerScale * syVzheRatio))
                                * _synthesizeEditorHRulerProperties.ValuePerScale;

                            if (syVzheRatio <= 1)
                            {
                                syVzheRatio = 1;
                                currentVisibleWidth = ((_editWavAreaSize.Width - 13.0)
                                    / (_synthesizeEditorHRulerProperties.PixelPerScale * syVzheRatio))
                                        * _synthesizeEditorHRulerProperties.ValuePerScale;
                                break;
                            }
                        }
                    }
                    else if (currentVisibleWidth < newSampleCount)
                    {
                        // The opposite direction divides the ratio, counting down, with the same
                        // clamp at 1. The final +1 takes one step back from the last count.
                        while (currentVisibleWidth < newSampleCount)
                        {
                            zoomLevel--;
                            syVzheRatio /= _synthesizeEditorHRulerProperties.ZoomRatio;
                            currentVisibleWidth = ((_editWavAreaSize.Width - 13.0)
                                / (_synthesizeEditorHRulerProperties.PixelPerScale * syVzheRatio))
                                * _synthesizeEditorHRulerProperties.ValuePerScale;

                            if (syVzheRatio <= 1)
                            {
                                syVzheRatio = 1;
                                currentVisibleWidth = ((_editWavAreaSize.Width - 13.0)
                                    / (_synthesizeEditorHRulerProperties.PixelPerScale * syVzheRatio))
                                        * _synthesizeEditorHRulerProperties.ValuePerScale;
                                break;
                            }
                        }
                        zoomLevel += 1;
                    }

                    // The view is scrolled back to the start before the counted steps are applied.
                    if (zoomLevel != 0)
                    {
                        SynthesizeEditorZoomInOutHorizontally(0, zoomLevel);
                    }

                    // The length comes from the last node, not from the requested count.
                    _synthesizeSampleCount = (long)(node.Abscissa + 1);
                    _synthesizeEditorSynthesizeMode = mode;

                    GenerateSynthesizeEditorOriginalSamples();
                    GenerateSynthesizeEditorSynthesizeSamples();
                    GenerateSynthesizeEditorContent();
                    RefreshSynthesizeEditorInformation();
                }
            }

            return b;
        }

        /// <summary>
        /// Reacts to edits of the pitch section by property name. Both players are stopped first,
        /// so nothing plays while samples and content are rebuilt. Events raised by a different
        /// pitch section than the one being edited are ignored.
        /// </summary>
        private void _pitchSection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PitchSection temp = sender as PitchSection;
            if (temp != null && _pitchSection != null && temp != _pitchSection)
            {
                return;
            }
            TailEditorStopPlayer();
            _tailEditorIsPlaying = false;
            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;

            switch (e.PropertyName)
            {
                case "Mode":
                {
                    // Attack/decay runs from sample 0 to the loop start only in head-and-tail mode
                    // with a loop range; every other case clears it.
                    _synthesizeEditorSynthesizeMode = _pitchSection.Mode;
                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                    {
                        if (_tailEditorLoopRange != null)
                        {
                            _synthesizeEditorAttackDecayRange = new Range(0, _tailEditorLoopRange.Start);
                        }
                        else
                        {
                            _synthesizeEditorAttackDecayRange = null;
                        }
                    }
                    else
                    {
                        _synthesizeEditorAttackDecayRange = null;
                    }
                    _synthesizeEditorHRulerProperties.Minimum = 0;
                    switch (_synthesizeEditorSynthesizeMode)
                    {
                        // Head-only mode grows the length to the whole source, writing the
                        // matching time in milliseconds. Example: 96000 samples at 48000 Hz gives
                        // 2000 ms. With no release range and more than one node, the last node
                        // moves onto the new final sample. Sustain is always cleared in this mode.
                        case SynthesizeMode.HeadOnly:
                            {
                                if (_wavFile != null)
                                {
                                    long sampleCount = _wavFile.SampleDataLength / 2;
                                    if (sampleCount > _synthesizeSampleCount)
                                    {
                                        _synthesizeSampleCount = (int)sampleCount;

                                        double tempTimeMs = (double)_synthesizeSampleCount
                                            / (double)_wavFile.SampleRate * 1000.0;
                                        _pitchSection.SynthesizeWavTime = (int)(tempTimeMs + 0.5);

                                        if (_synthesizeEditorReleaseRange == null && _synthesizeEditorAmplitudeNodes.Count > 1)
                                        {
                                            INode node = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                                            if (node.Abscissa != _synthesizeSampleCount - 1)
                                            {
                                                node.Abscissa = _synthesizeSampleCount - 1;
                                            }
                                        }
                                    }
                                }

                                _synthesizeEditorSustainRange = null;
                                SetSustainRange(_synthesizeEditorSustainRange);
                            }
                            break;
                        case SynthesizeMode.HeadAndTail:
                            break;
                    }

                    // The ruler is reset to the full length, unzoomed and scrolled to the start,
                    // with the scrollbar zeroed.
                    _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
                    _synthesizeEditorHRulerProperties.StartValue = 0;
                    _synthesizeEditorHRulerProperties.Ratio = 1;
                    _synthesizeEditorHScrollbarMaximum = 0;
                    _synthesizeEditorHScrollbarMinimum = 0;
                    _synthesizeEditorHScrollbarValue = 0;
                    _synthesizeEditorHScrollbarViewportSize = 0;

                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.TailOnly)
                    {
                        _synthesizeEditorAttackDecayRange = null;
                        SetAttackDecayRange(_synthesizeEditorAttackDecayRange);
                    }

                    // AdjustADSR runs before the sample and content generators, so they use the
                    // realigned nodes.
                    GenerateEditTailAreaHeadTailRectangles();
                    AdjustADSR();
                    GenerateSynthesizeEditorOriginalSamples();
                    GenerateSynthesizeEditorSynthesizeSamples();
                    GenerateSynthesizeEditorContent();
                    RefreshSynthesizeEditorInformation();

                    // Head-and-tail mode without a loop range leaves pencil editing unusable, so
                    // the mode falls back to Select and message 14 is shown.
                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                    {
                        if (_tailEditorLoopRange == null)
                        {
                            if (_synthesizeEditorMode == EditMode.Pencil)
                            {
                                var mode = EditMode.Select;
                                SynthesizeEditorMode = mode;
                            }
                            var msg = MessageService.GetMessage(14);
                            _dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }

                    RefreshSynthesizeEditorCanEditAmplitudeNode();
                }
                break;

                case "SynthesizeWavTime":
                {
                    // Converts the new time to samples with rounding. Example: 1500 ms at 44100 Hz
                    // gives 66150. If CheckSynthesizeTime rejects the length, it has already
                    // rebuilt everything, so the handler returns.
                    int deltaSampleCount = (int)((_pitchSection.SynthesizeWavTime / 1000.0) * _wavFile.SampleRate + 0.5);
                    if (CheckSynthesizeTime(deltaSampleCount, _pitchSection.Mode))
                    {
                        return;
                    }

                    _synthesizeSampleCount = (int)(_pitchSection.SynthesizeWavTime / 1000.0 * _wavFile.SampleRate + 0.5);
                    _synthesizeEditorSynthesizeMode = _pitchSection.Mode;
                    SynthesizeMode mode = _synthesizeEditorSynthesizeMode;

                    GenerateSynthesizeEditorOriginalSamples();
                    GenerateSynthesizeEditorSynthesizeSamples();

                    _synthesizeEditorHRulerProperties.Minimum = 0;
                    _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
                    // A zero length would make the maximum -1, so it is held at 0.
                    if (_synthesizeEditorHRulerProperties.Maximum < 0)
                    {
                        _synthesizeEditorHRulerProperties.Maximum = 0;
                    }
                    _synthesizeEditorHRulerProperties.StartValue = 0;
                    _synthesizeEditorHRulerProperties.Ratio = 1;
                    _synthesizeEditorHScrollbarMaximum = 0;
                    _synthesizeEditorHScrollbarMinimum = 0;
                    _synthesizeEditorHScrollbarValue = 0;
                    _synthesizeEditorHScrollbarViewportSize = 0;

                    // The selection is normalised and clamped to the new length. Example:
                    // 900..1200 with length 1000 becomes 900..999. A selection of 1100..1200
                    // collapses to 999..999 and is dropped, with the cursor left on sample 999.
                    if (_synthesizeEditorSelectedSampleRange != null)
                    {
                        long min = Math.Min(_synthesizeEditorSelectedSampleRange.Start,
                            _synthesizeEditorSelectedSampleRange.End);
                        long max = Math.Max(_synthesizeEditorSelectedSampleRange.Start,
                            _synthesizeEditorSelectedSampleRange.End);

                        if (max >= _synthesizeSampleCount)
                        {
                            max = _synthesizeSampleCount - 1;
                        }
                        if (min >= _synthesizeSampleCount)
                        {
                            min = _synthesizeSampleCount - 1;
                        }

                        if (min == max)
                        {
                            _synthesizeEditorSelectedSampleRange = null;
                            _synthesizeEditorCurrentSampleIndex = _synthesizeSampleCount - 1;
                        }
                        else
                        {
                            _synthesizeEditorSelectedSampleRange = new Range(min, max);
                        }
                    }
                    else if (_synthesizeEditorCurrentSampleIndex >= _synthesizeSampleCount)
                    {
                        _synthesizeEditorCurrentSampleIndex = _synthesizeSampleCount - 1;
                    }

                    GenerateSynthesizeEditorContent();
                    RefreshSynthesizeEditorInformation();
                }
                break;

                case "SourceFile":
                {
                    // The previous source's sample data is released before switching.
                    if (_wavFile != null)
                    {
                        _wavFile.SampleData = null;
                        _wavFile.Samples.Clear();
                    }

                    if (_pitchSection == null)
                    {
                        return;
                    }

                    _wavFile = _pitchSection.SourceFile;

                    // A source without decoded samples is reloaded from its path. Only the
                    // reloaded Samples list is taken over.
                    if (_wavFile.Samples.Count == 0)
                    {
                        var wavFile = _projectService.OpenWavFile(_wavFile.FilePath);
                        if (wavFile != null)
                        {
                            _wavFile.Samples = wavFile.Samples;
                        }
                    }
                    
                    // The tail ruler spans the new source, whose sample count is SampleDataLength
                    // / 2.
                    _tailEditorHRulerProperties.Minimum = 0;
                    long sampleCount = _wavFile.SampleDataLength / 2;
                    _tailEditorHRulerProperties.Maximum = sampleCount - 1;
                    _tailEditorHRulerProperties.StartValue = 0;
                    _tailEditorHRulerProperties.Ratio = 1;

                    // The loop range is copied, not shared. Its end is clamped to the last sample
                    // and the copy is written back to the pitch section.
                    if (_wavFile != null && _wavFile.LoopRange != null)
                    {
                        _tailEditorLoopRange = new Range(_wavFile.LoopRange.Start, _wavFile.LoopRange.End);
                    }
                    else
                    {
                        _tailEditorLoopRange = null;
                    }

                    if (_wavFile != null && _wavFile.Samples.Count > 0 && _tailEditorLoopRange != null
                        && _tailEditorLoopRange.End >= _wavFile.Samples.Count)
                    {
                        _tailEditorLoopRange.End = _wavFile.Samples.Count - 1;
                    }

                    if(_pitchSection != null)
                    {
                        _pitchSection.LoopRange = _tailEditorLoopRange;
                    }

                    // Attack/decay is recomputed from the new loop start with the same rule as the
                    // Mode case.
                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                    {
                        if (_tailEditorLoopRange != null)
                        {
                            _synthesizeEditorAttackDecayRange = new Range(0, _tailEditorLoopRange.Start);
                        }
                        else
                        {
                            _synthesizeEditorAttackDecayRange = null;
                        }
                    }
                    else
                    {
                        _synthesizeEditorAttackDecayRange = null;
                    }

                    _tailEditorCurrentSampleIndex = 0;
                    _tailEditorOriginalAmplitudeNodes.Clear();
                    _tailEditorOriginalAmplitudeNodes.Add(new LineNode(0, 32767));
                    _tailEditorOriginalAmplitudeNodes.Add(new LineNode(sampleCount - 1, 32767));

                    // The tail envelope is refitted to the new length. If the last node lies
                    // before Samples.Count, it is moved onto the final sample. Otherwise the first
                    // node at or past the count is cut, along with everything after it. A node
                    // exactly at the count moves to count - 1 and is kept. Example: (800, 32767)
                    // and (1200, 0) with count 1000 end at an interpolated (999, 16384).
                    if (_tailEditorAmplitudeNodes[_tailEditorAmplitudeNodes.Count - 1].Abscissa < _wavFile.Samples.Count)
                    {
                        _tailEditorAmplitudeNodes[_tailEditorAmplitudeNodes.Count - 1].Abscissa = sampleCount - 1;
                    }
                    else
                    {
                        for (int i = 0; i < _tailEditorAmplitudeNodes.Count; i++)
                        {
                            INode node = _tailEditorAmplitudeNodes[i];
                            if (node.Abscissa >= _wavFile.Samples.Count)
                            {
                                int index = i;
                                INode newNode = null;
                                if (node.Abscissa == _wavFile.Samples.Count)
                                {
                                    node.Abscissa = _wavFile.Samples.Count - 1;
                                    index++;
                                }
                                else
                                {
                                    INode node1 = _tailEditorAmplitudeNodes[i - 1];
                                    var ordinate = (int)(node1.Ordinate + (_wavFile.Samples.Count - node1.Abscissa) * (node.Ordinate - node1.Ordinate) / (node.Abscissa - node1.Abscissa) + 0.5);
                                    newNode = new LineNode(_wavFile.Samples.Count - 1, ordinate);
                                }
                                _tailEditorAmplitudeNodes.RemoveRange(index, _tailEditorAmplitudeNodes.Count - index);
                                if (newNode == null)
                                {
                                    break;
                                }
                                _tailEditorAmplitudeNodes.Add(newNode);
                                break;
                            }
                        }
                    }

                    // Selection and cursor restart at the beginning of the new source.
                    _tailEditorSelectedSampleRange = null;
                    _tailEditorCurrentSampleIndex = 0;

                    GenerateTailEditorSynthesizeSamples();
                    GenerateTailEditorContent();

                    _synthesizeEditorHRulerProperties.Minimum = 0;
                    // Head-only growth to the new source length, as in the Mode case.
                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadOnly && _wavFile != null)
                    {
                        if (sampleCount > _synthesizeSampleCount)
                        {
                            _synthesizeSampleCount = (int)sampleCount;

                            double tempTimeMs = (double)_synthesizeSampleCount
                                / (double)_wavFile.SampleRate * 1000.0;
                            _pitchSection.SynthesizeWavTime = (int)(tempTimeMs + 0.5);

                            if (_synthesizeEditorReleaseRange == null && _synthesizeEditorAmplitudeNodes.Count > 1)
                            {
                                INode node = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                                if (node.Abscissa != _synthesizeSampleCount - 1)
                                {
                                    node.Abscissa = _synthesizeSampleCount - 1;
                                }
                            }
                        }
                    }

                    AdjustADSR();
                    GenerateSynthesizeEditorOriginalSamples();
                    GenerateSynthesizeEditorSynthesizeSamples();

                    _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
                    _synthesizeEditorHRulerProperties.StartValue = 0;
                    _synthesizeEditorHRulerProperties.Ratio = 1;
                    _synthesizeEditorHScrollbarMaximum = 0;
                    _synthesizeEditorHScrollbarMinimum = 0;
                    _synthesizeEditorHScrollbarValue = 0;
                    _synthesizeEditorHScrollbarViewportSize = 0;

                    _synthesizeEditorSelectedSampleRange = null;
                    _synthesizeEditorCurrentSampleIndex = 0;

                    GenerateSynthesizeEditorContent();
                    RefreshSynthesizeEditorInformation();

                {
                    var time = (double)_synthesizeSampleCount / (double)_wavFile.SampleRate * 1000.0;
                    if (time % 1d == 0)
                    {
                        time = (int)time;
                    }
                    else
                    {
                        time = (int)(time + 0.5);
                    }
                    if (_pitchSection.SynthesizeWavTime != time)
                    {
                        _pitchSection.SynthesizeWavTime = time;
                    }
                }

                    // A new source clears IsSync and renames the instrument after the WAV.
                    IsSync = false;

                    InstrumentName = _wavFile.Name;
                }
                break;

                case "EnvFile":
                {
                    // The envelope is rebuilt from the envelope file. Percentage levels become
                    // sample values and millisecond positions become sample indices at the source
                    // rate. A null file just empties the envelope without regenerating anything.
                    _synthesizeEditorAmplitudeNodes.Clear();
                    if (_pitchSection.EnvFile != null)
                    {
                        foreach (EnvNode node in _pitchSection.EnvFile.EnvNodes)
                        {
                            int y = WavUtility.PercentageToSampleValue(node.Ordinate);
                            LineNode tempNode = new LineNode(
                                WavUtility.MsToSampleIndex(node.Abscissa, _wavFile.SampleRate), y);
                            _synthesizeEditorAmplitudeNodes.Add(tempNode);
                        }
                        GenerateSynthesizeEditorSynthesizeSamples();
                        GenerateSynthesizeEditorContent();
                        RefreshSynthesizeEditorInformation();
                    }
                }
                break;
            }
        }
    }
}
