/*
 * Reloads a source WAV into two views that share state on this view model: a tail editor that
 * applies an amplitude envelope to the raw samples, and a synthesize editor that holds
 * attack-decay, sustain, release and loop ranges. ReloadWavFile2 reads the loop and ADSR ranges
 * from the current pitch section or timbre, while ReloadWavFile keeps the editors' own ranges and
 * amplitude nodes and clamps them to the new sample count. Both stop playback first, then rebuild
 * the tail editor (samples, ruler, content, bound info) before the synthesize editor, because the
 * synthesize loop range is copied from the tail loop range. The rest of the file holds the lazily
 * created commands, the notifying properties, pixel/sample coordinate conversions for the tail
 * editor, and its play-line animation.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Shapes;
using Microsoft.Win32;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Ioc;
using NAudio;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Xml.XPath;
using System.Windows.Media.TextFormatting;

using Q_Midi;
using Q_Midi.Utility;


namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        #region 方法
        /// <summary>
        /// Stops both players first so no playback keeps running against samples that are about to
        /// be replaced.
        /// </summary>
        private void ReloadWavFile2()
        {
            TailEditorStopPlayer();
            _tailEditorIsPlaying = false;
            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;

            // The pitch section takes priority over the timbre; if both are null,
            // _tailEditorLoopRange keeps its previous value.
            if (_pitchSection != null)
            {
                if (_pitchSection.LoopRange == null)
                {
                    _tailEditorLoopRange = null;
                }
                else
                {
                    // Normalises the stored loop so Start <= End, e.g. a section loop of Start
                    // 900, End 300 becomes Range(300, 900).
                    long min = Math.Min(_pitchSection.LoopRange.Start, _pitchSection.LoopRange.End);
                    long max = Math.Max(_pitchSection.LoopRange.Start, _pitchSection.LoopRange.End);
                    _tailEditorLoopRange = new Range(min, max);
                }
            }
            else if (_timbre != null)
            {
                if (_timbre.LoopRange == null)
                {
                    _tailEditorLoopRange = null;
                }
                else
                {
                    long min = Math.Min(_timbre.LoopRange.Start, _timbre.LoopRange.End);
                    long max = Math.Max(_timbre.LoopRange.Start, _timbre.LoopRange.End);
                    _tailEditorLoopRange = new Range(min, max);
                }
            }

            // Envelope samples are regenerated before the ruler is reset, and the content is
            // rebuilt only after the ruler, selection and current index are reset, so the redraw
            // sees the reset state.
            GenerateTailEditorSynthesizeSamples();
            _tailEditorHRulerProperties.Minimum = 0;
            // The ruler spans sample indices from 0 up to half of SampleDataLength minus one, e.g.
            // a SampleDataLength of 2000 gives a Maximum of 999.
            long max1 = _wavFile.SampleDataLength / 2;
            _tailEditorHRulerProperties.Maximum = max1 - 1;
            _tailEditorHRulerProperties.StartValue = 0;
            _tailEditorHRulerProperties.Ratio = 1;
            // 生成小块编辑区横向滚动条
            _tailEditorHScrollbarMinimum = 0;
            _tailEditorHScrollbarMaximum = 0;
            // 无选择
            _tailEditorSelectedSampleRange = null;
            _tailEditorCurrentSampleIndex = 0;
            GenerateTailEditorContent();
            RefreshTailEditorInformation();

            // The synthesize editor's loop is taken from the tail loop just normalised above, not
            // read again from the section.
            long coSampleIndex = 0;
            if (_tailEditorLoopRange != null)
            {
                coSampleIndex = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                long end = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                _synthesizeEditorLoopRange = new Range(coSampleIndex, end);
            }
            else
            {
                _synthesizeEditorLoopRange = null;
            }

            // The ADSR ranges are rebuilt as new Range objects with Start and End as stored;
            // unlike the loop range, they are not reordered.
            if (_pitchSection != null)
            {
                if (_pitchSection.AttackDecayRange != null)
                {
                    _synthesizeEditorAttackDecayRange = new Range(_pitchSection.AttackDecayRange.Start, _pitchSection.AttackDecayRange.End);
                }
                else
                {
                    _synthesizeEditorAttackDecayRange = null;
                }
                if (_pitchSection.SustainRange != null)
                {
                    _synthesizeEditorSustainRange = new Range(_pitchSection.SustainRange.Start, _pitchSection.SustainRange.End);
                }
                else
                {
                    _synthesizeEditorSustainRange = null;
                }
                if (_pitchSection.ReleaseRange != null)
                {
                    _synthesizeEditorReleaseRange = new Range(_pitchSection.ReleaseRange.Start, _pitchSection.ReleaseRange.End);
                }
                else
                {
                    _synthesizeEditorReleaseRange = null;
                }
            }
            else if (_timbre != null)
            {
                if (_timbre.AttackDecayRange != null)
                {
                    _synthesizeEditorAttackDecayRange = new Range(_timbre.AttackDecayRange.Start, _timbre.AttackDecayRange.End);
                }
                else
                {
                    _synthesizeEditorAttackDecayRange = null;
                }
                if (_timbre.SustainRange != null)
                {
                    _synthesizeEditorSustainRange = new Range(_timbre.SustainRange.Start, _timbre.SustainRange.End);
                }
                else
                {
                    _synthesizeEditorSustainRange = null;
                }
                if (_timbre.ReleaseRange != null)
                {
                    _synthesizeEditorReleaseRange = new Range(_timbre.ReleaseRange.Start, _timbre.ReleaseRange.End);
                }
                else
                {
                    _synthesizeEditorReleaseRange = null;
                }
            }


            // In HeadOnly mode the synthesize length only grows, to at least the number of source
            // samples; a longer existing count is kept.
            if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadOnly)
            {
                // 波形合成时，_synthesizeSampleCount与合成波形的长度相同
                if (_synthesizeSampleCount < _wavFile.Samples.Count)
                {
                    _synthesizeSampleCount = _wavFile.Samples.Count;
                }
            }
            else
            { // HeadAndTail，将_synthesizeSampleCount调整至与最后一个节点一致
                if (_pitchSection != null)
                {
                    // In any mode other than HeadOnly and HeadAndTail, the count is left
                    // unchanged.
                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                    {
                        // Needs at least one synthesize amplitude node; the last node fixes the
                        // end of the synthesized wave.
                        INode last = _pitchSection.SynthesizeAmplitudeNodes[_pitchSection.SynthesizeAmplitudeNodes.Count - 1];
                        // Abscissa + 1 is the sample count the last node implies. When it exceeds
                        // the current count, the node's time is rounded up to a whole millisecond
                        // and the node, the sample count and SynthesizeWavTime are all moved to
                        // match.
                        if (last.Abscissa + 1 > _synthesizeSampleCount)
                        {
                            double n = Q_Midi.Utility.WavUtility.SampleIndexToMs((long)(last.Abscissa), _pitchSection.SourceFile.SampleRate);
                            // A nonzero remainder of n % 1 means a fractional millisecond; (int)n
                            // + 1 rounds positive values up, e.g. 10.25 ms becomes 11 ms.
                            if (n % 1 != 0)
                            {
                                n = (int)n + 1;
                            }
                            long sampleIndex = Q_Midi.Utility.WavUtility.MsToSampleIndex(n, _pitchSection.SourceFile.SampleRate);
                            last.Abscissa = sampleIndex;
                            _synthesizeSampleCount = sampleIndex + 1;
                            _pitchSection.SynthesizeWavTime = n;
                        }
                    }
                }
                else if (_timbre != null)
                {
                    if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
                    {
                        INode last = _timbre.SynthesizeAmplitudeNodes[_timbre.SynthesizeAmplitudeNodes.Count - 1];
                        if (last.Abscissa + 1 > _synthesizeSampleCount)
                        {
                            double n = Q_Midi.Utility.WavUtility.SampleIndexToMs((long)(last.Abscissa), _timbre.SourceFile.SampleRate);
                            if (n % 1 != 0)
                            {
                                n = (int)n + 1;
                            }
                            long sampleIndex = Q_Midi.Utility.WavUtility.MsToSampleIndex(n, _timbre.SourceFile.SampleRate);
                            last.Abscissa = sampleIndex;
                            _synthesizeSampleCount = sampleIndex + 1;
                            _timbre.SynthesizeWavTime = n;
                        }
                    }
                }
            }

            // AdjustADSR runs after the ranges and sample count are settled, and before both
            // sample sets are regenerated from them.
            AdjustADSR();
            GenerateSynthesizeEditorOriginalSamples();
            GenerateSynthesizeEditorSynthesizeSamples();

            _synthesizeEditorHRulerProperties.Minimum = 0;
            // The synthesize ruler covers indices 0 to _synthesizeSampleCount - 1, so it follows
            // any change to the count made above.
            _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
            _synthesizeEditorHRulerProperties.StartValue = 0;
            _synthesizeEditorHRulerProperties.Ratio = 1;
            _synthesizeEditorHScrollbarMinimum = 0;
            _synthesizeEditorHScrollbarMaximum = 0;
            // 无选择
            _synthesizeEditorSelectedSampleRange = null;
            _synthesizeEditorCurrentSampleIndex = 0;
            GenerateSynthesizeEditorContent();
            RefreshSynthesizeEditorInformation();

            // 刷新软音源名称
            InstrumentName = _wavFile.Name;
        }
        /// <summary>
        /// Unlike ReloadWavFile2, this keeps the editors' current loop range and amplitude nodes
        /// and fits them to _wavFile.Samples.Count rather than rereading them from the section.
        /// </summary>
        private void ReloadWavFile()
        {
            TailEditorStopPlayer();
            _tailEditorIsPlaying = false;
            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;

            // Clamps the loop to the new length. With 1000 samples, (1200, 1500) starts past the
            // end and becomes (0, 999), (200, 1500) becomes (200, 999), and (200, 400) is left as
            // it is.
            if (_tailEditorLoopRange != null)
            {
                long min0 = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                if (min0 >= _wavFile.Samples.Count)
                {
                    _tailEditorLoopRange = new Range(0, _wavFile.Samples.Count - 1);
                }
                else
                {
                    long max0 = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                    if (max0 >= _wavFile.Samples.Count)
                    {
                        _tailEditorLoopRange = new Range(min0, _wavFile.Samples.Count - 1);
                    }
                }
                // A loop of zero length is dropped, and SetLoopRange is then called with null.
                if (_tailEditorLoopRange.Start == _tailEditorLoopRange.End)
                {
                    _tailEditorLoopRange = null;
                }
                SetLoopRange(_tailEditorLoopRange);
            }
            // The last original envelope node is pinned to the last sample index whether the file
            // grew or shrank.
            if (_tailEditorOriginalAmplitudeNodes.Count > 0)
            {
                INode lastNode = _tailEditorOriginalAmplitudeNodes[_tailEditorOriginalAmplitudeNodes.Count - 1];
                if (lastNode.Abscissa != _wavFile.Samples.Count - 1)
                {
                    lastNode.Abscissa = _wavFile.Samples.Count - 1;
                }
            }
            if (_tailEditorAmplitudeNodes.Count > 0)
            {
                // 根据新的原始采样波，调整当前波形
                INode lastNode = _tailEditorAmplitudeNodes[_tailEditorAmplitudeNodes.Count - 1];
                // The edited envelope has to end exactly on the last sample, because
                // GenerateTailEditorSynthesizeSamples adds no value for indices past the last
                // node.
                if (lastNode.Abscissa != _wavFile.Samples.Count - 1)
                {
                    // When the file grew, a flat segment is appended so that the final gain
                    // carries on to the new end.
                    if (lastNode.Abscissa < _wavFile.Samples.Count - 1)
                    {
                        // 末尾补1个节点
                        INode newNode = new LineNode(_wavFile.Samples.Count - 1, lastNode.Ordinate);
                        _tailEditorAmplitudeNodes.Add(newNode);
                    }
                    else
                    {// 末尾块的位置在实际波形之后
                        // When the file shrank, this scans back to the last node still inside the
                        // samples, removes every node after it, and closes with a node at the end
                        // that copies its ordinate. With 1000 samples and nodes at 0, 500, 1200
                        // and 1500, the scan stops at i = 1, keeps 0 and 500, and appends (999,
                        // ordinate of node 500).
                        for (int i = _tailEditorAmplitudeNodes.Count - 1; i >= 0; i--)
                        {
                            if (_tailEditorAmplitudeNodes[i].Abscissa <= _wavFile.Samples.Count - 1)
                            {
                                _tailEditorAmplitudeNodes.RemoveRange(i + 1, _tailEditorAmplitudeNodes.Count - i - 1);
                                INode lastNode2 = _tailEditorAmplitudeNodes[_tailEditorAmplitudeNodes.Count - 1];
                                if (lastNode2.Abscissa < _wavFile.Samples.Count - 1)
                                {
                                    INode newNode = new LineNode(_wavFile.Samples.Count - 1, lastNode2.Ordinate);
                                    _tailEditorAmplitudeNodes.Add(newNode);
                                }
                                break;
                            }
                        }
                    }
                }
            }

            GenerateTailEditorSynthesizeSamples();
            _tailEditorHRulerProperties.Minimum = 0;
            long max = _wavFile.SampleDataLength / 2;
            _tailEditorHRulerProperties.Maximum = max - 1;
            _tailEditorHRulerProperties.StartValue = 0;
            _tailEditorHRulerProperties.Ratio = 1;
            // 生成小块编辑区横向滚动条
            _tailEditorHScrollbarMinimum = 0;
            _tailEditorHScrollbarMaximum = 0;
            // 无选择
            _tailEditorSelectedSampleRange = null;
            _tailEditorCurrentSampleIndex = 0;
            GenerateTailEditorContent();
            RefreshTailEditorInformation();

            // sampleIndex keeps the loop start after the normalisation below and later fixes the
            // end of the locked head range.
            long sampleIndex = 0;
            if (_tailEditorLoopRange != null)
            {
                sampleIndex = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                long end = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                _synthesizeEditorLoopRange = new Range(sampleIndex, end);
            }
            else
            {
                _synthesizeEditorLoopRange = null;
            }
            // The last original node in the synthesize editor is pinned to the last source sample,
            // like the tail editor's.
            if (_synthesizeEditorOriginalAmplitudeNodes.Count > 0)
            {
                INode lastNode = _synthesizeEditorOriginalAmplitudeNodes[_synthesizeEditorOriginalAmplitudeNodes.Count - 1];
                if (lastNode.Abscissa != _wavFile.Samples.Count - 1)
                {
                    lastNode.Abscissa = _wavFile.Samples.Count - 1;
                }
            }

            // 合成长度依赖于合成时间，当原始文件变短或变化较大，需要根据不同情况处理
            int sampleCount = 0;
            if (_pitchSection != null)
            {
                // Converts the stored synthesis time in milliseconds to samples, rounded to
                // nearest, e.g. 250 ms at 44100 Hz gives 11025. When _pitchSection is null,
                // _timbre must be set.
                sampleCount = (int)(_pitchSection.SynthesizeWavTime / 1000.0 * _wavFile.SampleRate + 0.5);
            }
            else
            {
                sampleCount = (int)(_timbre.SynthesizeWavTime / 1000.0 * _wavFile.SampleRate + 0.5);
            }
            // _synthesizeSampleCount itself is not changed here; only the stored time is raised to
            // cover it.
            if (sampleCount < _synthesizeSampleCount)
            {
                // 若合成时间的点数小于合成range的点数，将合成时间设置为合成range表示的时间，最小为1
                double n = _synthesizeSampleCount / (double)_wavFile.SampleRate * 1000d;
                if (n % 1 != 0)
                {
                    n = (int)n + 1;
                }
                if (_pitchSection != null)
                {
                    _pitchSection.SynthesizeWavTime = n;
                }
                else
                {
                    _timbre.SynthesizeWavTime = n;
                }
            }
            // In HeadAndTail the attack-decay range is rebuilt as [0, loop start]. Without a loop,
            // or when the loop starts at 0, it is cleared. Sustain and release are not touched
            // here.
            if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
            {
                if (sampleIndex > 0)
                {
                    _synthesizeEditorAttackDecayRange = new Range(0, sampleIndex);// 锁定头部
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

            AdjustADSR();
            GenerateSynthesizeEditorOriginalSamples();
            GenerateSynthesizeEditorSynthesizeSamples();

            _synthesizeEditorHRulerProperties.Minimum = 0;
            _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
            _synthesizeEditorHRulerProperties.StartValue = 0;
            _synthesizeEditorHRulerProperties.Ratio = 1;
            _synthesizeEditorHScrollbarMinimum = 0;
            _synthesizeEditorHScrollbarMaximum = 0;
            // 无选择
            _synthesizeEditorSelectedSampleRange = null;
            _synthesizeEditorCurrentSampleIndex = 0;
            GenerateSynthesizeEditorContent();
            RefreshSynthesizeEditorInformation();

            // 刷新软音源名称
            InstrumentName = _wavFile.Name;
        }

        // 如果某个文件被移出当前工程，那么如果当前有显示该文件的内容，则清空
        private void ProjectService_WavFileRemoved(object sender, IdbFileEventArgs e)
        {
            // Compares file paths with string ==, an exact, case-sensitive match; a single match
            // is enough to clear the editor once.
            bool isCleared = false;
            if (_pitchSection != null)
            {
                foreach (Q_Midi.WavFile wav in e.WavFiles)
                {
                    if (_pitchSection.SourceFile.FilePath == wav.FilePath)
                    {
                        isCleared = true;
                        break;
                    }
                }
            }
            else if (_timbre != null)
            {
                foreach (WavFile wav in e.WavFiles)
                {
                    if (_timbre.SourceFile.FilePath == wav.FilePath)
                    {
                        isCleared = true;
                        break;
                    }
                }
            }
            if (isCleared)
            {
                ClearAll();
            }
        }
        #endregion
        #region Commands
        #region Common
        // 空命令
        public RelayCommand EmptyCommand
        {
            get
            {
                // Created on first access and cached in _empty, so every later get returns the
                // same command instance.
                return _empty
                    ?? (_empty = new RelayCommand(ExecuteEmpty));
            }
        }

        // ContextMenu.Opening
        public RelayCommand<ContextMenuEventArgs> ContextMenuOpeningCommand
        {
            get
            {
                // Created lazily like the other commands, so bindings that read the property more
                // than once share one instance.
                return _contextMenuOpening
                    ?? (_contextMenuOpening = new RelayCommand<ContextMenuEventArgs>(
                                              ExecuteContextMenuOpening));
            }
        }
        #endregion

        #region Tail Editor
        // 设为头部区
        public RelayCommand SetTailSectionCommand
        {
            get
            {
                // The command objects below follow the same pattern: a backing field that is
                // filled on first get and reused afterwards.
                return _setTailSection
                    ?? (_setTailSection = new RelayCommand(
                                          ExecuteSetTailSection));
            }
        }

        // 清除头部区
        public RelayCommand ClearTailSectionCommand
        {
            get
            {
                return _clearTailSection
                    ?? (_clearTailSection = new RelayCommand(
                                            ExecuteClearTailSection));
            }
        }

        // 设为尾部区
        public RelayCommand SetReleaseSectionCommand
        {
            get
            {
                return _setReleaseSection
                    ?? (_setReleaseSection = new RelayCommand(
                                             ExecuteSetReleaseSection));
            }
        }

        // 清除尾部区
        public RelayCommand ClearReleaseSectionCommand
        {
            get
            {
                return _clearReleaseSection
                    ?? (_clearReleaseSection = new RelayCommand(
                                               ExecuteClearReleaseSection));
            }
        }

        // 将头部区尾部区切换设置到合成编辑器
        public RelayCommand SynchroizeCommand
        {
            get
            {
                // Created lazily on first read of the property and returned from the same field
                // afterwards.
                return _synchroize
                    ?? (_synchroize = new RelayCommand(
                                      ExecuteSynchroize));
            }
        }
        #endregion
        #endregion
        #region Attributes
        #region 通用
        // 同步属性
        public bool IsSync
        {
            get { return _isSync; }
            set
            {
                // Notifies only on an actual change, so setting the same value does not trigger
                // bindings.
                if (_isSync != value)
                {
                    _isSync = value;
                    RaisePropertyChanged("IsSync");
                }
            }
        }

        // 软音源名称
        public string InstrumentName
        {
            get { return _instrumentName; }
            set
            {
                // Compares with string ==, so the assignment at the end of each reload raises a
                // notification only when the name really differs.
                if (_instrumentName != value)
                {
                    _instrumentName = value;
                    RaisePropertyChanged("InstrumentName");
                }
            }
        }


        public bool HasSource
        {
            get { return _hasSource; }
            set
            {
                // Unlike the other setters, this one raises PropertyChanged on every set, even
                // when the value does not change.
                _hasSource = value;
                RaisePropertyChanged("HasSource");
            }
        }

        public IcSeries IcSeries
        {
            get { return _icSeries; }
            set
            {
                // Compares with the type's != operator, which is reference inequality unless
                // IcSeries defines its own.
                if (_icSeries != value)
                {
                    _icSeries = value;
                    RaisePropertyChanged("IcSeries");
                }
            }
        }

        public bool CanEdit
        {
            get { return _canEdit; }
            set
            {
                if (_canEdit != value)
                {
                    _canEdit = value;
                    RaisePropertyChanged("CanEdit");
                }
            }
        }
        #endregion
        #endregion
        #region 小块编辑器方法
        #region 小块编辑器坐标变换

        // 辅助
        private double TailEditorSampleIndexToPosX(double index)
        {
            double result = 0;
            // x = StartOffset + (index - StartValue) / ValuePerScale * PixelPerScale * Ratio. With
            // StartValue 100, ValuePerScale 10, PixelPerScale 5, Ratio 2 and StartOffset 0, index
            // 150 maps to 50 px.
            result = (index - _tailEditorHRulerProperties.StartValue) / _tailEditorHRulerProperties.ValuePerScale * (_tailEditorHRulerProperties.PixelPerScale * _tailEditorHRulerProperties.Ratio);
            result = _tailEditorHRulerProperties.StartOffset + result;
            return result;
        }

        // 辅助
        // 6是Canvas在Grid中的边框宽度
        private double TailEditorSampleValueToPosY(double sampleValue)
        {
            // The Y axis is inverted: values above StartValue give smaller Y, so larger samples
            // are drawn higher up.
            return (_tailEditorVRulerProperties.StartValue - sampleValue) / _tailEditorVRulerProperties.ValuePerScale * (_tailEditorVRulerProperties.PixelPerScale * _tailEditorVRulerProperties.Ratio) + 6;
        }

        // 辅助
        // 和上面一个相比，不同之处在于没有加6（Canvas的偏值）
        private double TailEditorVRulerSampleValueToPosY(double sampleValue)
        {
            return _tailEditorVRulerProperties.StartOffset + (_tailEditorVRulerProperties.StartValue - sampleValue) / _tailEditorVRulerProperties.ValuePerScale * (_tailEditorVRulerProperties.PixelPerScale * _tailEditorVRulerProperties.Ratio);
        }

        private int TailEditorVRulerPosYToSampleValue(double posY)
        {
            int result = 0;
            // Inverse of TailEditorVRulerSampleValueToPosY; any fractional result is truncated and
            // then increased by one, e.g. 12.3 gives 13, while whole values are kept.
            double offset = (posY - (_tailEditorVRulerProperties.StartOffset)) / (_tailEditorVRulerProperties.PixelPerScale * _tailEditorVRulerProperties.Ratio) * _tailEditorVRulerProperties.ValuePerScale;
            double d = (_tailEditorVRulerProperties.StartValue - offset);
            result = (int)d;
            if (d % 1 != 0)
            {
                result++;
            }
            return result;
        }


        // 响应
        double TailEditorVRulerSampleValueToPercentage(double sampleValue)
        {
            // Expresses a value relative to 32768, e.g. 16384 gives 50.
            return sampleValue / 32768d * 100;
        }

        // 响应
        private int TailEditorPosXToSampleIndex(double posX)
        {
            int result = 0;
            double offset = (posX - _tailEditorHRulerProperties.StartOffset) / (_tailEditorHRulerProperties.PixelPerScale * _tailEditorHRulerProperties.Ratio) * _tailEditorHRulerProperties.ValuePerScale;
            // Adding 0.5 before the int cast rounds non-negative positions to the nearest sample;
            // the result is clamped to [0, max - 1] only while a file is loaded.
            result = (int)(_tailEditorHRulerProperties.StartValue + offset + 0.5);
            if (_wavFile != null)
            {
                long max = _wavFile.SampleDataLength / 2;
                if (result < 0)
                {
                    result = 0;
                }
                else if (result >= max)
                {
                    result = (int)(max - 1);
                }
            }
            return result;
        }

        // 响应
        // 6：Canvas的偏值
        private int TailEditorPosYToSampleValue(double posY)
        {
            int result = 0;
            // Same inverse mapping as TailEditorVRulerPosYToSampleValue, but measured from the 6
            // px canvas offset instead of StartOffset, and clamped to ±65536.
            double offset = (posY - 6) / (_tailEditorVRulerProperties.PixelPerScale * _tailEditorVRulerProperties.Ratio) * _tailEditorVRulerProperties.ValuePerScale;
            double d = (_tailEditorVRulerProperties.StartValue - offset);
            result = (int)d;
            if (d % 1 != 0)
            {
                result++;
            }
            if (result < -65536)
            {
                result = -65536;
            }
            else if (result > 65536)
            {
                result = 65536;
            }
            return result;
        }
        #endregion

        private int TailEditorMsToSampleIndex(double ms)
        {
            int result = 0;
            if (_wavFile != null)
            {
                long max = _wavFile.SampleDataLength / 2;
                // Rounds the duration to a sample count and subtracts one, so the index is the
                // last sample inside that time, e.g. 10 ms at 44100 Hz gives 441 - 1 = 440;
                // out-of-range results are clamped.
                result = (int)(ms / 1000.0 * _wavFile.SampleRate + 0.5) - 1;
                if (result < 0)
                {
                    result = 0;
                }
                else if (result >= _wavFile.Samples.Count)
                {
                    result = (int)(max - 1);
                }
            }
            return result;
        }

        private void TailEditorStopPlayer()
        {
            // Passing null to BeginAnimation removes the running Canvas.Left animation, so the
            // line stops moving before it is hidden and released.
            if (_editTailAreaPlayLine != null)
            {
                _editTailAreaPlayLine.BeginAnimation(Canvas.LeftProperty, null);
                _editTailAreaPlayLine.Visibility = System.Windows.Visibility.Hidden;
                _editTailAreaPlayLine = null;
            }
            if (_tailEditorVoiceOutputDevice != null)
            {
                // The output device is stopped, then disposed, and the field is cleared even when
                // it was already null.
                _tailEditorVoiceOutputDevice.Stop();
                _tailEditorVoiceOutputDevice.Dispose();

            }
            _tailEditorVoiceOutputDevice = null;

            if (_tailPlayer != null)
            {
                _tailPlayer.Stop();
                _tailPlayer.Close();
                // A newly built delegate removes the handler because delegates compare equal by
                // target and method.
                _tailPlayer.MediaEnded -= new EventHandler(_tailPlayer_MediaEnded);
                _tailPlayer = null;
                // Deletes the temporary playback file and then its folder. Directory.Delete
                // without recursion fails on a non-empty folder, and any file-system exception is
                // caught so the player state is still reset.
                try
                {
                    if (File.Exists(_tailPlayerTmpFile))
                    {
                        File.Delete(_tailPlayerTmpFile);
                    }
                    string tmpDir = System.IO.Path.GetDirectoryName(_tailPlayerTmpFile);
                    if (Directory.Exists(tmpDir))
                    {
                        Directory.Delete(tmpDir);
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                }
                _tailPlayerTmpFile = string.Empty;
            }
        }

        private void TailEditorHidePlayLine()
        {
        }

        // 显示小块编辑区的播放线
        // 假设isPlaything = false,tailEditorPlayer已关闭
        private void TailEditorShowPlayLine(Line playLine)
        {
            // Marks playback as started and shows the line; the range played depends on the edit
            // mode and the selection.
            _tailEditorIsPlaying = true;
            _editTailAreaPlayLine = playLine;
            _editTailAreaPlayLine.Visibility = System.Windows.Visibility.Visible;

            double startTime = 0;
            double endTime = 0;
            double startX = 0;
            double endX = 0;
            if (_tailEditorMode == EditMode.Pencil)
            {// 铅笔工具
                startX = TailEditorSampleIndexToPosX(0);
                long max = _wavFile.SampleDataLength / 2;
                endX = TailEditorSampleIndexToPosX(max - 1);
                // The pencil tool plays the whole file, e.g. 44100 samples at 44100 Hz gives an
                // endTime of 1000 ms.
                startTime = SampleIndexToMs(0);
                endTime = _wavFile.Samples.Count / (double)_wavFile.SampleRate * 1000;
            }
            else
            {	// 选择工具
                // With no selection, playback runs from the current sample index to the end of the
                // file; with a selection it covers the selection, whichever direction it was
                // dragged in.
                if (_tailEditorSelectedSampleRange == null)
                {
                    startX = TailEditorSampleIndexToPosX(_tailEditorCurrentSampleIndex);
                    long max = _wavFile.SampleDataLength / 2;
                    endX = TailEditorSampleIndexToPosX(max - 1);
                    startTime = SampleIndexToMs(_tailEditorCurrentSampleIndex);
                    endTime = _wavFile.Samples.Count / (double)_wavFile.SampleRate * 1000;
                }
                else
                {
                    long startOndex = Math.Min(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
                    long endIndex = Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
                    startX = TailEditorSampleIndexToPosX(startOndex);
                    endX = TailEditorSampleIndexToPosX(endIndex);
                    startTime = SampleIndexToMs(startOndex);
                    endTime = SampleIndexToMs(endIndex);
                }
            }

            // X1 and X2 both stay at startX while Canvas.Left is animated from 0, so the line is
            // drawn at startX plus the animated offset.
            playLine.X1 = startX;
            playLine.Y1 = 0;
            playLine.X2 = startX;
            playLine.Y2 = _editTailAreaSize.Height;
            // Duration is rounded to whole milliseconds, e.g. 0 to 1500.4 ms gives 1500.
            int tick = (int)(endTime - startTime + 0.5);

            TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, tick);
            Duration duration = new Duration(timeSpan);

            DoubleAnimation animation = new DoubleAnimation(0, endX - startX, duration);
            if (_tailEditorIsLoop)
            {
                // A Forever animation never completes, so in loop mode the Completed handler does
                // not run and the line stays until TailEditorStopPlayer removes it.
                animation.RepeatBehavior = RepeatBehavior.Forever;
            }
            animation.Completed += new EventHandler(tailEditorPlayLineAnimation_Completed);
            playLine.BeginAnimation(Canvas.LeftProperty, animation);
        }

        private void tailEditorPlayLineAnimation_Completed(object sender, EventArgs e)
        {
            // Runs when a non-looping animation ends; it hides the line and resets the playing
            // flag without touching the audio device.
            if (_editTailAreaPlayLine != null)
            {
                _editTailAreaPlayLine.Visibility = System.Windows.Visibility.Hidden;
                _editTailAreaPlayLine = null;
            }

            _tailEditorIsPlaying = false;
        }

        /// <summary>
        /// Re-raises the selection-bound properties so the view reads their current values again.
        /// </summary>
        private void RefreshTailEditorSelectedRangeInformation()
        {
            RaisePropertyChanged("TailEditorSelectRangeStart");
            RaisePropertyChanged("TailEditorSelectRangeEnd");
            RaisePropertyChanged("TailEditorHeadDuration");
            RaisePropertyChanged("TailEditorSelectRangeDuration");
        }

        private void RefreshTailEditorHeadTailSectionInformation()
        {
            RaisePropertyChanged("TailEditorLoopRangeStart");
            RaisePropertyChanged("TailEditorLoopRangeEnd");
            RaisePropertyChanged("TailEditorLoopRangeDuration");
        }

        /// <summary>
        /// Refreshes every bound value of the tail editor, including the selection and loop groups
        /// raised by the two helpers above.
        /// </summary>
        private void RefreshTailEditorInformation()
        {
            RaisePropertyChanged("TailEditorHRulerUnit");
            RefreshTailEditorSelectedRangeInformation();
            RefreshTailEditorHeadTailSectionInformation();
            RaisePropertyChanged("TailEditorWavLength");
            RaisePropertyChanged("TailEditorSourceEnd");
            RaisePropertyChanged("TailEditorHorizontalRulerUnit");
        }

        private void GenerateTailEditorSynthesizeSamples()
        {
            // For each source sample, the first node at or after index i gives the gain, linearly
            // interpolated from the node before it. Nodes must be sorted by Abscissa with the
            // first at index 0; any index past the last node adds no value.
            _tailEditorSynthesizeSamples.Clear();
            if (_wavFile != null)
            {
                for (int i = 0; i < _wavFile.Samples.Count; i++)
                {
                    int sampleValue = 0;
                    foreach (INode node in _tailEditorAmplitudeNodes)
                    {
                        if (node.Abscissa >= i)
                        {
                            int currrentNodeValue = 0;
                            if (node.Abscissa > i)
                            {
                                int index = _tailEditorAmplitudeNodes.IndexOf(node);
                                INode lastNode = _tailEditorAmplitudeNodes[index - 1];
                                // Interpolates the gain, e.g. with nodes (0, 32767) and (100, 0),
                                // index 50 gives 32767 + (int)(-16383.5 + 0.5) = 16384.
                                currrentNodeValue = (int)(lastNode.Ordinate + ((i - lastNode.Abscissa) * (node.Ordinate - lastNode.Ordinate) / (node.Abscissa - lastNode.Abscissa) + 0.5));
                            }
                            else
                            {
                                currrentNodeValue = (int)node.Ordinate;
                            }
                            // Scales the sample by gain / 32767 and rounds half away from zero,
                            // e.g. gain 16384 and sample 1000 give 500.015, which becomes 500; the
                            // result is then clamped to the 16-bit range.
                            double d = currrentNodeValue / 32767.0 * _wavFile.Samples[i];
                            if (d % 1 != 0)
                            {
                                if (d >= 0)
                                {
                                    sampleValue = (int)(d + 0.5);
                                }
                                else
                                {
                                    sampleValue = (int)(d - 0.5);
                                }
                            }
                            else
                            {
                                sampleValue = (int)d;
                            }
                            if (sampleValue > 32767)
                            {
                                sampleValue = 32767;
                            }
                            else if (sampleValue < -32768)
                            {
                                sampleValue = -32768;
                            }
                            _tailEditorSynthesizeSamples.Add(sampleValue);
                            break;
                        }
                    }
                }
            }
        }

        private void GenerateTailEditorHScrollbarContent()
        {
            // Raises the scrollbar bindings so the view rereads the range, value, viewport and
            // enabled state after they are reset.
            RaisePropertyChanged("TailEditorHScrollbarMaximum");
            RaisePropertyChanged("TailEditorHScrollbarMinimum");
            RaisePropertyChanged("TailEditorHScrollbarValue");
            RaisePropertyChanged("TailEditorHScrollbarViewportSize");
            RaisePropertyChanged("TailEditorHScrollbarIsEnabled");
        }
        #endregion
    }
}
