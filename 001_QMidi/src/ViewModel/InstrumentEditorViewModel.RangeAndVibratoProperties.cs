/*
 * Exposes the amplitude envelope's sustain and release boundaries as editable numbers, plus
 * vibrato and loop-playback flags, for the instrument editor. Ranges are stored as sample indices.
 * Each getter converts a stored boundary or length into the horizontal ruler's unit, either
 * samples or rounded milliseconds. Each setter converts the incoming value back to a sample index
 * and finds the envelope node sitting exactly on the boundary by scanning the ellipses' Tag. It
 * then moves that node, and sometimes removes or shifts neighbouring nodes, and updates the range
 * objects. Finally it pushes both ranges through SetSustainRange and SetReleaseRange, regenerates
 * the synthesized samples, redraws the mark and edit areas and refreshes the information display.
 * Setters silently do nothing when the ruler, wav file or required ranges are missing, or when no
 * node matches the boundary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;
using System.Windows.Shapes;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Q_Midi.Utility;
using Microsoft.Win32;
using Q_Midi.WCFService;
using QMelody.Ui;
using Nyquest.QFile;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        #region 字段

        #region 声音编辑器

        #region 振幅编辑区

        #region 振幅属性

        /// <summary>
        /// 持续区终点
        /// </summary>
        public long SynthesizeEditorLoopRangeEnd
        {
            // Reports the later of the sustain range's two boundaries, since Start and End may be
            // stored either way round. It returns 0 when nothing is loaded and -1 when there is no
            // sustain range, so a caller can tell "no sustain" apart from "no file".
            get 
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return 0;

                if (_synthesizeEditorSustainRange == null)
                    return -1;

                long result = Math.Max(_synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    return result;
                }

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    // Adding 0.5 before truncating to int rounds the converted millisecond value
                    // to the nearest whole number: a converted 12.6 becomes 13, while 12.4 becomes
                    // 12.
                    return (int)(WavUtility.SampleIndexToMs(result, _wavFile.SampleRate) + 0.5);
                }

                // Any ruler unit other than Sample or Time yields 0.
                return 0;
            }
            // Only has an effect in HeadAndTail mode with sustain, release and tail loop ranges
            // all present; in every other case the assignment is dropped without notification.
            set 
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return;

                if (_synthesizeEditorSynthesizeMode != SynthesizeMode.HeadAndTail || _tailEditorLoopRange == null)
                    return;

                if (_synthesizeEditorSustainRange == null 
                    || _synthesizeEditorReleaseRange == null || _tailEditorLoopRange == null)
                    return;

                long newEnd = 0;

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    newEnd = Convert.ToInt64(value);
                }

                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    newEnd = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }

                else
                    return;

                // The new sustain end must lie to the right of the earlier boundary of the tail
                // loop range. With a tail loop of 50..80 and a requested end of 30, newEnd becomes
                // 51. If the tail loop starts at 0, a request of 0 or less becomes 0.
                long minLoopRangeStart = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);

                if (newEnd <= minLoopRangeStart)
                {
                    if (minLoopRangeStart == 0)
                    {
                        newEnd = minLoopRangeStart;
                    }

                    else
                    {
                        newEnd = minLoopRangeStart + 1;
                    }
                }

                // The node on the sustain end is found through the ellipse Tags by exact equality
                // with the stored sustain End. If no ellipse carries such a node, nothing is
                // changed and nothing is redrawn.
                foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                {
                    if (ellipse.Tag != null && ellipse.Tag is INode)
                    {
                        var tagNode = ellipse.Tag as INode;
                        //在编辑区，声音结束点的节点就是持续区终点的节点
                        if (tagNode.Abscissa == _synthesizeEditorSustainRange.End)
                        {
                            //判断出来的点，持续区间起点，调节混合后，持续区间起点应该是声音的结尾
                            if (newEnd <= _synthesizeEditorSustainRange.Start)
                            {
                                //首先将持续区起点节点删除
                                int tagNodeIndex = _synthesizeEditorAmplitudeNodes.IndexOf(tagNode);
                                // Case reached when the new end is at or before the sustain start,
                                // so the sustain region collapses. The node just before the
                                // sustain-end node is removed as the sustain-start node. This
                                // relies on the sustain-end node having a predecessor in
                                // _synthesizeEditorAmplitudeNodes. Nodes between newEnd and the
                                // old end are then removed, and the end node moves to newEnd and
                                // becomes the release start.
                                _synthesizeEditorAmplitudeNodes.RemoveAt(tagNodeIndex - 1);

                                //删除出来的点后的振幅点
                                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(newEnd, _synthesizeEditorSustainRange.End);
                                //将释放区前一个节点的横坐标修改到目标位置，该点成为了持续区终点，成为了新的持续区间起点
                                tagNode.Abscissa = newEnd;
                                //使持续区消失
                                _synthesizeEditorSustainRange = null;
                                //将释放区起点设置为新节点位置
                                _synthesizeEditorReleaseRange.Start = newEnd;
                            }
                            //判断出来的点，持续区间起点，想把持续区间起点放在释放区间后，即调节混合后，持续区间起点应该是Release区间的结尾
                            else if (newEnd >= _synthesizeEditorReleaseRange.Start)
                            {
                                //计算释放区间的长度
                                var releaseLength = Math.Abs(_synthesizeEditorReleaseRange.End - _synthesizeEditorReleaseRange.Start);

                                //判断出来的点与释放区间的长度的和，如果计算结果大于声音最大结束点，则将其撞向声音最大结束点墙壁
                                if (newEnd + releaseLength >= _synthesizeSampleCount)
                                {
                                    // Case reached when the new end is at or past the release
                                    // start; the shown setters keep the release start equal to the
                                    // sustain end, so this is any move to the right. The release
                                    // segment is shifted as a whole, keeping its length. For
                                    // example, with 1000 samples, a release length of 200 and a
                                    // request of 850, 850+200 ≥ 1000, so newEnd becomes 1000-1-200
                                    // = 799.
                                    newEnd = _synthesizeSampleCount - 1 - releaseLength;
                                }

                                //计算新节点与旧节点偏移量
                                var theNewNodeOffset = newEnd - (long)tagNode.Abscissa;
                                //设置声音结束节点的横坐标
                                tagNode.Abscissa = newEnd;

                                //遍历声音结束节点后面的节点，对其横坐标进行偏移
                                for (int i = _synthesizeEditorAmplitudeNodes.IndexOf(tagNode) + 1; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                                {
                                    // Every node after the moved one gets the same offset, so the
                                    // shape of the release envelope is preserved. For example, an
                                    // old position of 600 and a new one of 650 add 50 to each
                                    // later node. The offset can be negative if the clamp pulled
                                    // newEnd left of the old position.
                                    _synthesizeEditorAmplitudeNodes[i].Abscissa += theNewNodeOffset;
                                }

                                //将持续区终点设为新节点位置
                                _synthesizeEditorSustainRange.End = newEnd;
                                //将释放区起点设为持续区终点
                                _synthesizeEditorReleaseRange = new Range(newEnd, newEnd + releaseLength);
                            }
                            else
                            {
                                // Remaining case, where the new end lies strictly between the
                                // sustain start and the release start. Only this one node moves,
                                // and the sustain end and release start both follow it so they
                                // stay equal.
                                tagNode.Abscissa = newEnd;
                                _synthesizeEditorSustainRange.End = newEnd;
                                _synthesizeEditorReleaseRange.Start = newEnd;
                            }

                            //首先设置该范围
                            SetSustainRange(_synthesizeEditorSustainRange);
                            // Both ranges are pushed even after the first case, where the sustain
                            // range is now null. Only then are the samples regenerated, the mark
                            // area and edit area redrawn and the information refreshed.
                            SetReleaseRange(_synthesizeEditorReleaseRange);

                            //重新生成编辑器合成样本
                            GenerateSynthesizeEditorSynthesizeSamples();
                            //生成声音编辑器编辑标记区（绘制边框）
                            GenerateSynthesizeEditorEditMarkAreaCanvas();
                            //开始绘制区域边框
                            GenerateEditWavAreaContent();
                            //刷新编辑区内容信息
                            RefreshSynthesizeEditorInformation();
                            // Stops after the first matching node. Without it, the next iteration
                            // would read _synthesizeEditorSustainRange.End, which the collapse
                            // case has just set to null.
                            return;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// 持续区长度
        /// </summary>
        public long SynthesizeEditorLoopRangeDuration
        {
            // Sample duration is an inclusive count: a range of 100..199 gives abs(100-199)+1 =
            // 100 samples, and equal boundaries give 0. The Time branch always converts length+1,
            // so equal boundaries still give one sample's duration in milliseconds rather than 0.
            get 
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return 0;

                if (_synthesizeEditorSustainRange == null)
                    return -1;

                long sustainRangeLength = Math.Abs(_synthesizeEditorSustainRange.Start - _synthesizeEditorSustainRange.End);

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    return sustainRangeLength <= 0 ? 0 : sustainRangeLength + 1;
                }

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    return (int)(WavUtility.SampleIndexToMs(sustainRangeLength + 1, _wavFile.SampleRate) + 0.5);
                }

                return 0;
            }
            // Changes the sustain length by moving its end while keeping its start. Unlike the
            // sustain-end setter, it does not clamp newEnd against the tail loop range.
            set
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return;

                //调整持续区间只能是HeadAndTail合成模式才起效
                if (_synthesizeEditorSynthesizeMode != SynthesizeMode.HeadAndTail)
                    return;

                if (_synthesizeEditorSustainRange == null 
                    || _synthesizeEditorReleaseRange == null || _tailEditorLoopRange == null)
                    return;

                long newDuration = 0;

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    newDuration = Convert.ToInt64(value);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    newDuration = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }
                else
                {
                    return;
                }

                // Turns the inclusive count into an offset from the start. For example, 100
                // samples from a start of 100 gives an end of 199. A requested length of 1 or less
                // puts newEnd at or before the start, which takes the collapse branch below.
                newDuration -= 1;

                //计算新的结尾点的样本下标
                long newEnd = _synthesizeEditorSustainRange.Start + newDuration;
                
                // From here the handling matches the sustain-end setter: find the node on the
                // sustain end, then collapse, shift the release segment, or move the single node.
                foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                {
                    if (ellipse.Tag != null && ellipse.Tag is INode)
                    {
                        var tagNode = ellipse.Tag as INode;
                        //在编辑区，声音结束点的节点就是持续区终点的节点
                        if (tagNode.Abscissa == _synthesizeEditorSustainRange.End)
                        {
                            //判断出来的点，持续区间起点，调节混合后，持续区间起点应该是声音的结尾
                            if (newEnd <= _synthesizeEditorSustainRange.Start)
                            {
                                // As in the sustain-end setter, the collapse branch relies on the
                                // sustain-end node having a predecessor, which is taken to be the
                                // sustain-start node.
                                int tagNodeIndex = _synthesizeEditorAmplitudeNodes.IndexOf(tagNode);
                                //首先将持续区起点节点删除
                                _synthesizeEditorAmplitudeNodes.RemoveAt(tagNodeIndex - 1);

                                //删除出来的点后的振幅点
                                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(newEnd, _synthesizeEditorSustainRange.End);
                                //将释放区前一个节点的横坐标修改到目标位置，该点成为了持续区终点，成为了新的持续区间起点
                                tagNode.Abscissa = newEnd;

                                //使持续区消失
                                _synthesizeEditorSustainRange = null;
                                //将释放区起点设置为新节点位置
                                _synthesizeEditorReleaseRange.Start = newEnd;
                            }
                            //判断出来的点，持续区间起点，想把持续区间起点放在释放区间后，即调节混合后，持续区间起点应该是Release区间的结尾
                            else if (newEnd >= _synthesizeEditorReleaseRange.Start)
                            {
                                //计算释放区间的长度
                                var releaseLength = Math.Abs(_synthesizeEditorReleaseRange.End - _synthesizeEditorReleaseRange.Start);

                                //判断出来的点与释放区间的长度的和，如果计算结果大于声音最大结束点，则将其撞向声音最大结束点墙壁
                                if (newEnd + releaseLength >= _synthesizeSampleCount)
                                {
                                    // Same clamp as in the sustain-end setter: the release segment
                                    // keeps its length, and its end stays at most the last sample
                                    // index, _synthesizeSampleCount - 1.
                                    newEnd = _synthesizeSampleCount - 1 - releaseLength;
                                }

                                //计算新节点与旧节点偏移量
                                var theNewNodeOffset = newEnd - (long)tagNode.Abscissa;
                                //设置声音结束节点的横坐标
                                tagNode.Abscissa = newEnd;

                                //遍历声音结束节点后面的节点，对其横坐标进行偏移
                                for (int i = _synthesizeEditorAmplitudeNodes.IndexOf(tagNode) + 1; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                                {
                                    _synthesizeEditorAmplitudeNodes[i].Abscissa += theNewNodeOffset;
                                }

                                //将持续区终点设为新节点位置
                                _synthesizeEditorSustainRange.End = newEnd;
                                //将释放区起点设为持续区终点
                                _synthesizeEditorReleaseRange = new Range(newEnd, newEnd + releaseLength);
                            }
                            else
                            {
                                tagNode.Abscissa = newEnd;
                                _synthesizeEditorSustainRange.End = newEnd;
                                _synthesizeEditorReleaseRange.Start = newEnd;
                            }

                            //首先设置该范围
                            SetSustainRange(_synthesizeEditorSustainRange);
                            SetReleaseRange(_synthesizeEditorReleaseRange);

                            //重新生成编辑器合成样本
                            GenerateSynthesizeEditorSynthesizeSamples();
                            //生成声音编辑器编辑标记区（绘制边框）
                            GenerateSynthesizeEditorEditMarkAreaCanvas();
                            //开始绘制区域边框
                            GenerateEditWavAreaContent();
                            //刷新编辑区内容信息
                            RefreshSynthesizeEditorInformation();
                            // The return is needed because the collapse branch leaves the sustain
                            // range null, and the loop condition would dereference it on the next
                            // ellipse.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 释放区起点
        /// </summary>
        public long SynthesizeEditorReleaseRangeStart
        {
            // Reports the earlier release boundary. It returns 0, not -1, when there is no release
            // range, so 0 can mean either a missing range or a release starting at sample 0.
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return 0;

                if (_synthesizeEditorReleaseRange == null)
                    return 0;

                long result = Math.Min(_synthesizeEditorReleaseRange.Start, _synthesizeEditorReleaseRange.End);

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    return result;
                }

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    return (int)(WavUtility.SampleIndexToMs(result, _wavFile.SampleRate) + 0.5);
                }

                return 0;
            }
            set
            {
                // Moves the node shared by the sustain end and release start. Unlike the sustain
                // setters, it works in any synthesize mode.
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return;

                if (_synthesizeEditorReleaseRange == null)
                    return;

                long newStart = 0;

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    newStart = Convert.ToInt64(value);
                }

                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    newStart = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }

                else
                    return;



                // A release start at or before the sustain start removes the sustain region first.
                // The node on the sustain start leaves both the node list and the ellipse
                // collection, and a null sustain range is pushed out.
                if (_synthesizeEditorSustainRange != null && newStart <= _synthesizeEditorSustainRange.Start)
                {
                    foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                    {
                        if (ellipse.Tag != null && ellipse.Tag is INode)
                        {
                            var tagNode = ellipse.Tag as INode;
                            if (tagNode.Abscissa == _synthesizeEditorSustainRange.Start)
                            {
                                //删除持续区，删除持续节点
                                _synthesizeEditorAmplitudeNodes.Remove(tagNode);
                                _editWavAreaAmplitudeEllipses.Remove(ellipse);

                                //设置持续区为null
                                _synthesizeEditorSustainRange = null;
                                SetSustainRange(_synthesizeEditorSustainRange);

                                // The break is required because the ellipse collection was just
                                // modified; continuing the foreach over a changed
                                // ObservableCollection would throw InvalidOperationException.
                                break;
                            }
                        }
                    }
                }

                // This second pass locates the node on the release start in the collection as it
                // stands after any sustain removal.
                foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                {
                    if (ellipse.Tag != null && ellipse.Tag is INode)
                    {
                        var tagNode = ellipse.Tag as INode;
                        //起始节点横坐标等于当前节点横坐标，说明当前节点就是释放区起点
                        if (tagNode.Abscissa == _synthesizeEditorReleaseRange.Start)
                        {
                            int index = _synthesizeEditorAmplitudeNodes.IndexOf(tagNode);

                            //最小值，默认为0；该值为释放区起点左边的节点的横坐标
                            long minOfStart = 0;
                            //最新值，默认为声音终点；该值为释放区起点右边的节点的横坐标
                            long maxOfEnd = _synthesizeSampleCount - 1;

                            // The new start is kept strictly between its neighbouring nodes.
                            // Without a neighbour, the bounds default to 0 and the last sample
                            // index. For example, with neighbours at 100 and 300, a request of 50
                            // becomes 101 and a request of 400 becomes 299. If a sustain range
                            // remains, its end is set to the same value so both boundaries stay on
                            // this node.
                            if (index - 1 >= 0)
                            {
                                minOfStart = (long)(_synthesizeEditorAmplitudeNodes[index - 1].Abscissa);
                            }
                            if (index + 1 < _synthesizeEditorAmplitudeNodes.Count)
                            {
                                maxOfEnd = (long)(_synthesizeEditorAmplitudeNodes[index + 1].Abscissa);
                            }

                            //如果新释放起点小于等于左边的节点，则强制向右推
                            if (newStart <= minOfStart)
                            {
                                newStart = minOfStart + 1;
                            }
                            //如果新释放起点大于等于右边的节点，则强制向左拉伸
                            if (newStart >= maxOfEnd)
                            {
                                newStart = maxOfEnd - 1;
                            }

                            //如果持续区起点不为空，说明当前释放区起点前面 为持续区终点
                            if (_synthesizeEditorSustainRange != null)
                            {
                                //将持续区终点的横坐标设为当前释放区起点
                                _synthesizeEditorSustainRange.End = newStart;
                            }

                            //设置释放区起点横坐标
                            _synthesizeEditorReleaseRange.Start = newStart;
                            //设置选中的节点的横坐标
                            tagNode.Abscissa = newStart;

                            //首先设置该范围
                            SetSustainRange(_synthesizeEditorSustainRange);
                            // SetSustainRange above receives null if the sustain region was just
                            // removed, so the sustain display is cleared along with the release
                            // update.
                            SetReleaseRange(_synthesizeEditorReleaseRange);

                            //重新生成编辑器合成样本
                            GenerateSynthesizeEditorSynthesizeSamples();
                            //生成声音编辑器编辑标记区（绘制边框）
                            GenerateSynthesizeEditorEditMarkAreaCanvas();
                            //开始绘制区域边框
                            GenerateEditWavAreaContent();
                            //刷新编辑区内容信息
                            RefreshSynthesizeEditorInformation();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 释放区终点
        /// </summary>
        public long SynthesizeEditorReleaseRangeEnd
        {
            // Reports the later release boundary, or 0 when there is no release range.
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return 0;

                if (_synthesizeEditorReleaseRange == null)
                    return 0;

                long result = Math.Max(_synthesizeEditorReleaseRange.Start, _synthesizeEditorReleaseRange.End);

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    return result;
                }

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    return (int)(WavUtility.SampleIndexToMs(result, _wavFile.SampleRate) + 0.5);
                }

                return 0;
            }
            // Moves only the release end node and works in any synthesize mode; sustain boundaries
            // are left unchanged.
            set
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return;

                if (_synthesizeEditorReleaseRange == null)
                    return;

                long newEnd = 0;

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    newEnd = Convert.ToInt64(value);
                }

                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    newEnd = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }

                else
                    return;

                foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                {
                    if (ellipse.Tag != null && ellipse.Tag is INode)
                    {
                        var tagNode = ellipse.Tag as INode;
                        //结束节点横坐标等于当前节点横坐标，说明当前节点就是释放区结尾
                        if (tagNode.Abscissa == _synthesizeEditorReleaseRange.End)
                        {
                            // Only the left neighbour bounds the move. On the right, the limit is
                            // the last sample index, not the next node. For example, with a left
                            // neighbour at 500, a request of 480 becomes 501; with 1000 samples, a
                            // request of 1200 becomes 999.
                            int index = _synthesizeEditorAmplitudeNodes.IndexOf(tagNode);

                            //控制新节点不要小于左边的节点
                            if (index - 1 >= 0)
                            {
                                INode leftNode = _synthesizeEditorAmplitudeNodes[index - 1];
                                if (newEnd <= leftNode.Abscissa)
                                    newEnd = (long)leftNode.Abscissa + 1;
                            }

                            //控制新节点不要超过声音终点
                            if (newEnd >= _synthesizeSampleCount)
                                newEnd = _synthesizeSampleCount - 1;

                            //设置选中节点横坐标
                            tagNode.Abscissa = newEnd;
                            //设置释放区结尾点
                            _synthesizeEditorReleaseRange.End = newEnd;

                            //首先设置该范围
                            SetSustainRange(_synthesizeEditorSustainRange);
                            // The unchanged sustain range, possibly null, is pushed again together
                            // with the new release range before regeneration.
                            SetReleaseRange(_synthesizeEditorReleaseRange);

                            //重新生成编辑器合成样本
                            GenerateSynthesizeEditorSynthesizeSamples();
                            //生成声音编辑器编辑标记区（绘制边框）
                            GenerateSynthesizeEditorEditMarkAreaCanvas();
                            //开始绘制区域边框
                            GenerateEditWavAreaContent();
                            //刷新编辑区内容信息
                            RefreshSynthesizeEditorInformation();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 释放区长度
        /// </summary>
        public long SynthesizeEditorReleaseRangeDuration
        {
            // Inclusive sample count, as for the sustain length: equal boundaries give 0 samples,
            // but one sample's duration in the Time unit.
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return 0;

                if (_synthesizeEditorReleaseRange == null)
                    return 0;

                long releaseLength = Math.Abs(_synthesizeEditorReleaseRange.Start - _synthesizeEditorReleaseRange.End);

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    return releaseLength <= 0 ? 0 : releaseLength + 1;
                }

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    return (int)(WavUtility.SampleIndexToMs(releaseLength + 1, _wavFile.SampleRate) + 0.5);
                }

                return 0;
            }
            set
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                    return;

                if (_synthesizeEditorReleaseRange == null)
                    return;

                long newDuration = 0;

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    newDuration = Convert.ToInt64(value);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    newDuration = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }
                else
                {
                    return;
                }

                // Turns the inclusive count into an end offset from the release start. For
                // example, a start of 400 and 100 samples gives 499. That end is then clamped
                // exactly as in the release-end setter.
                newDuration -= 1;

                foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                {
                    if (ellipse.Tag != null && ellipse.Tag is INode)
                    {
                        var tagNode = ellipse.Tag as INode;
                        //结束节点横坐标等于当前节点横坐标，说明当前节点就是释放区结尾
                        if (tagNode.Abscissa == _synthesizeEditorReleaseRange.End)
                        {
                            //计算新节点坐标
                            long newEnd = _synthesizeEditorReleaseRange.Start + newDuration;
                            int index = _synthesizeEditorAmplitudeNodes.IndexOf(tagNode);

                            //控制新节点不要小于左边的节点
                            if (index - 1 >= 0)
                            {
                                INode leftNode = _synthesizeEditorAmplitudeNodes[index - 1];
                                if (newEnd <= leftNode.Abscissa)
                                    newEnd = (long)leftNode.Abscissa + 1;
                            }

                            //控制新节点不要超过声音终点
                            if (newEnd >= _synthesizeSampleCount)
                                newEnd = _synthesizeSampleCount - 1;

                            //设置选中节点横坐标
                            tagNode.Abscissa = newEnd;
                            //设置释放区结尾点
                            _synthesizeEditorReleaseRange.End = newEnd;

                            //首先设置该范围
                            SetSustainRange(_synthesizeEditorSustainRange);
                            SetReleaseRange(_synthesizeEditorReleaseRange);

                            //重新生成编辑器合成样本
                            GenerateSynthesizeEditorSynthesizeSamples();
                            //生成声音编辑器编辑标记区（绘制边框）
                            GenerateSynthesizeEditorEditMarkAreaCanvas();
                            //开始绘制区域边框
                            GenerateEditWavAreaContent();
                            //刷新编辑区内容信息
                            RefreshSynthesizeEditorInformation();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 振幅面板中的ADSR区间线集合
        /// </summary>
        public ObservableCollection<Line> EditWavAreaAdsrLines
        {
            get
            {
                return _editWavAreaAdsrLines;
            }
            set
            {
                // Reference comparison: assigning the same collection instance raises no
                // notification, so changes made inside the collection are not announced through
                // this property.
                if (_editWavAreaAdsrLines == value)
                    return;

                _editWavAreaAdsrLines = value;
                RaisePropertyChanged("EditWavAreaAdsrLines");
            }
        }

        #endregion 

        #region 动态合成

        #region 颤音合成

        /// <summary>
        /// 启用颤音
        /// </summary>
        public bool EnableVibrato
        {
            // Reads false whenever no pitch section is loaded.
            get { return _pitchSection == null ? false : _pitchSection.Vibrato.IsEnabled; }
            set
            {
                if (_pitchSection != null)
                {
                    _pitchSection.Vibrato.IsEnabled = value;
                }
                // The notification is raised even when _pitchSection is null and the value is
                // dropped, so listeners re-query and see false again.
                RaisePropertyChanged("EnableVibrato");
            }
        }

        /// <summary>
        /// 是否支持颤音
        /// </summary>
        public bool SupportVibrato
        {
            get
            {
                // True only for the NY7 series when _timbre is null; every other series, or a
                // non-null _timbre, gives false.
                if (_icSeries == IcSeries.NY7)
                {
                    if (_timbre != null)
                        return false;
                    return true;
                }
                return false;
            }
            set
            {
                // The assigned value is ignored; any assignment just raises the notification so
                // listeners re-evaluate the computed getter.
                RaisePropertyChanged("SupportVibrato");
            }
        }

        /// <summary>
        /// 颤音编辑区的振幅折线集合
        /// </summary>
        public ObservableCollection<Point> EditWavAreaVibratoPoints
        {
            get { return _editWavAreaVibratoPoints; }
            set
            {
                // Same reference-equality guard as the ADSR line collection: only replacing the
                // collection instance raises a notification.
                if (_editWavAreaVibratoPoints == value)
                    return;

                _editWavAreaVibratoPoints = value;
                RaisePropertyChanged("EditWavAreaVibratoPoints");
            }
        }

        /// <summary>
        /// 颤音编辑区内容面板中的圆点集合
        /// </summary>
        public ObservableCollection<Ellipse> EditWavAreaVibratoEllipses
        {
            get { return _editWavAreaVibratoEllipses; }
            set
            {
                // Replacing the ellipse collection instance notifies listeners; adding or removing
                // ellipses inside the current instance does not go through here.
                if (_editWavAreaVibratoEllipses == value)
                    return;

                _editWavAreaVibratoEllipses = value;
                RaisePropertyChanged("EditWavAreaVibratoEllipses");
            }
        }
        #endregion 

        #endregion 

        #region 元音合成

        #region 属性

        /// <summary>
        /// 声音编辑合成是否循环
        /// </summary>
        public bool SynthesizeEditorIsLoop
        {
            get { return _synthesizeEditorIsLoop; }
            set
            {
                // While playback is running, the loop flag cannot change: the new value is dropped
                // without any notification.
                if (_synthesizeEditorIsPlaying)
                {
                    return;
                }


                if (_synthesizeEditorIsLoop == value)
                    return;

                _synthesizeEditorIsLoop = value;
                RaisePropertyChanged("SynthesizeEditorIsLoop");
            }
        }

        #endregion

        #endregion 

        #endregion 

        #endregion 

        #endregion
    }
}
