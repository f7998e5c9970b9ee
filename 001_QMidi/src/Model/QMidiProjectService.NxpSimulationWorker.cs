/*
 * Renders every note of a song through an instrument or percussion bank on a background worker,
 * then mixes the notes into one wave file. The note list is checked against the bank first, and
 * any error message stops the run. Each note is then pitched by changing its sample rate, shaped
 * by an amplitude envelope that is cut, sustained or released to fit its length, and rendered by
 * GetNxpSynWavSamples. Next the note is scaled by velocity and volume and kept as a SimulationWav.
 * Finally SimulationWavMergeHandler mixes all notes. Progress flows from the worker through the
 * two handlers below into ProcessValueChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Nyquest.Audio.Midi;
using Q_Midi.Utility;

namespace Q_Midi.Model
{
    /// <summary>
    /// QMidi服务
    /// </summary>
    public partial class QMidiProjectService
    {
        /// <summary>
        /// NXP模拟合成线程工作函数
        /// </summary>
        private void NxpSimulationBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets the worker thread's culture from the UI language setting, so text built on this
            // thread matches the interface.
            SetThreadCulture(Q_Midi.Service.UiService.LanguageType);

            // The worker's argument must be a SimulationResult carrying an Nx1DemoSetting. The
            // same object is filled in and handed back through e.Result on both the error path and
            // the normal path.
            SimulationResult simulationResult = e.Argument as SimulationResult;
            Nx1DemoSetting nx1DemoSetting = simulationResult.Settings as Nx1DemoSetting;
            MidFile midFile = simulationResult.MidFile;
            IdbFile idbFile = simulationResult.IdbFile;

            // By default each run gets a fresh, randomly named folder under the temp path, so
            // repeated runs never share note files.
            string simulationDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // In engineer mode the output goes to a "Simualtion" folder beside the project file
            // instead, and that folder is not added to _simulationTempDirectories.
            if (simulationResult.IsEngineerMode)
            {
                simulationDirectory = Path.GetDirectoryName(_currentProject.FilePath);
                simulationDirectory = Path.Combine(simulationDirectory, "Simualtion");
            }
            else
            {
                // Only the random temp folders are recorded in _simulationTempDirectories.
                _simulationTempDirectories.Add(simulationDirectory);
            }
            try
            {
                // An existing folder is removed recursively and recreated, so an engineer-mode run
                // starts empty and clips from an earlier run cannot mix with new ones.
                if (Directory.Exists(simulationDirectory))
                {
                    Directory.Delete(simulationDirectory, true);
                }
                Directory.CreateDirectory(simulationDirectory);
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
                throw;
            }
            // The parsed MIDI data is built from the file path only when it is not already loaded,
            // and it is kept on the MidFile for later runs.
            if (simulationResult.MidFile.MidiDataBase == null)
            {
                simulationResult.MidFile.MidiDataBase = new NormalMidiFile(midFile.FilePath);
            }
            simulationResult.MidFile.MidiDataBase.CalculateTickToTime(25);

            List<NoteOnEventInfo> noteOnEventInfos = new List<NoteOnEventInfo>();
            // CheckSubpatchExisted checks the per-channel note-on events against the bank. It
            // returns the problem messages, and through the out parameter it returns the note list
            // that the rest of this method renders.
            List<Message> messages = CheckSubpatchExisted(midFile.MidiDataBase.NoteOnEventsByChannel, idbFile, out noteOnEventInfos);

            #region 检查音色、打击乐是否存在
            // Any message aborts the run before rendering. The messages are appended to
            // ErrorMessages, and the result comes back with no SimulationWavFile.
            if (messages.Count > 0)
            {
                simulationResult.ErrorMessages.AddRange(messages);
                e.Result = simulationResult;
                return;
            }
            #endregion

            // Progress is laid out as 5 after the check, 10 before rendering, 10 to 90 spread over
            // the notes, and 90 to 100 during the merge.
            _nxpSimulationBackgroundWorker.ReportProgress(5);
            // OrderBy is a stable sort, so notes with the same start tick keep their checked
            // order. A note's position in this list also becomes the index in its clip file name.
            List<NoteOnEventInfo> noteOnEventInfos2 = noteOnEventInfos.OrderBy(x => x.AbsoluteTime).ToList();
            // Song length in milliseconds, taken from the end tick; it sizes the merged output
            // below.
            double midiTotalTime = midFile.MidiDataBase.CalculateTickToTime(midFile.MidiDataBase.EndTick);

            _nxpSimulationBackgroundWorker.ReportProgress(10);
            #region 模拟合成并保存音符文件
            double progressValue = 10;//进度起始值
            // Each rendered note adds an equal share of 80 points. For example, 200 notes add 0.4
            // each, so progress moves from 10 to 90.
            double progressHandle = 80.0 / noteOnEventInfos2.Count;//进度递增大小
            List<SimulationWav> simulationWavs = new List<SimulationWav>();//存储模拟合成的最终结果到集合
            //遍历当前MIDI文件的所有NoteOn事件
            foreach (NoteOnEventInfo noteOnEvent in noteOnEventInfos2)
            {
                //发声时间（毫秒）
                double noteonTime = midFile.MidiDataBase.CalculateTickToTime(noteOnEvent.AbsoluteTime);
                //琶音和音长
                double noteLength = midFile.MidiDataBase.CalculateTickToTime(noteOnEvent.NoteLength);
                //每个音符的所有采样数
                List<int> simulationSamples = null;
                //采样率
                int simulationSampleRate = 0;
                //是否打击乐合成
                bool isPercussion = false;
                // Notes on percussionChannelNumber use the percussion bank and all other channels
                // use the instrument bank. Both branches take the first entry whose Number equals
                // the note's PatchId.
                if (noteOnEvent.Channel == percussionChannelNumber)
                {
                    isPercussion = true;
                }
                #region 合成过程
                if (!isPercussion)
                {
                    // If no instrument matches, or no pitch section covers the note number,
                    // simulationSamples stays null and the note is skipped at the save step
                    // without advancing progress.
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        if (noteOnEvent.PatchId == instrument.Number)
                        {
                            #region 旋律
                            foreach (PitchSection pitchSection in instrument.PitchSections)
                            {
                                // Both range ends are inclusive, and the first section that covers
                                // the note wins.
                                if (pitchSection.MinPitch <= noteOnEvent.NoteNumber && noteOnEvent.NoteNumber <= pitchSection.MaxPitch)
                                {
                                    // Source samples are loaded the first time a section is used
                                    // and stored on its SourceFile, so later notes sharing that
                                    // file reuse them. If the file is missing or does not open,
                                    // the samples stay as they were.
                                    if ((pitchSection.SourceFile.Samples == null || pitchSection.SourceFile.Samples.Count <= 0) && File.Exists(pitchSection.SourceFile.FilePath))
                                    {
                                        WavFile tempWavFile = OpenWavFile(pitchSection.SourceFile.FilePath);
                                        if (tempWavFile != null)
                                        {
                                            pitchSection.SourceFile.Samples = tempWavFile.Samples;
                                        }
                                    }
                                    //获取原始幅度包络线采样数
                                    List<int> originalSamples = Q_Midi.Utility.WavUtility.GenerateSamplesWithAmplitudeNodes(pitchSection.SourceFile.Samples, pitchSection.OriginalAmplitudeNodes);

                                    //获取声音频率
                                    double noteFrequency = Nx1PitchFrequencyTable[noteOnEvent.NoteNumber];
                                    // Pitch comes from a rate change, not from resampling the
                                    // data: the source rate is multiplied by the ratio of the note
                                    // frequency to the base-pitch frequency.
                                    double sampleFrequency = Nx1PitchFrequencyTable[pitchSection.BasePitch];
                                    // For example, a 16000 Hz source with a note at 440 Hz over a
                                    // base of 220 Hz gives 32000 Hz, so the same samples sound an
                                    // octave higher. The cast truncates toward zero.
                                    simulationSampleRate = (int)(pitchSection.SourceFile.SampleRate * (noteFrequency / sampleFrequency));

                                    // Held length in samples at the shifted rate: 500 ms at 32000
                                    // Hz gives 16000. Only the exact-fit render below uses it as
                                    // the render length.
                                    long simulationNoteCount = (long)(noteLength / 1000 * simulationSampleRate);
                                    Range CurrentReleaseRange = null;
                                    //获取合成幅度包络线节点
                                    List<INode> simulationRealAmplitudeNodes = new List<INode>();
                                    // The synthesis envelope is copied into new LineNode objects,
                                    // so nodes that are added or shifted later never change the
                                    // section's own envelope.
                                    foreach (INode synthesizeAmplitudeNode in pitchSection.SynthesizeAmplitudeNodes)
                                    {
                                        LineNode lineNode = new LineNode(synthesizeAmplitudeNode.Abscissa, synthesizeAmplitudeNode.Ordinate);
                                        simulationRealAmplitudeNodes.Add(lineNode);
                                    }
                                    // Without a defined release range, a fade is appended after
                                    // the last node. Its slope would take full scale (32767) to
                                    // zero in 0.1 s at the shifted rate.
                                    if (pitchSection.ReleaseRange == null)
                                    {
                                        int amplitudeMax = 32767;//音频数据采样值最大值
                                        double intervalTime = 0.1 * simulationSampleRate;//0.1表示声音衰减时间
                                        INode lastNode = simulationRealAmplitudeNodes[simulationRealAmplitudeNodes.Count - 1];
                                        double wavAttenuationSlope = -1 * (amplitudeMax / intervalTime);
                                        // Fade end = last abscissa + ordinate × 0.1 × rate /
                                        // 32767. At 16000 Hz, a last node at (1000, 32767) ends at
                                        // 2600, and one at (1000, 1000) would end near 1049.
                                        double reductionLineLastNodeAbscissa = lastNode.Abscissa + -1 * lastNode.Ordinate / wavAttenuationSlope;
                                        int intervalRealTotalSampleCount = (int)(0.004 * simulationSampleRate);//添加截止节点，声音排音处理
                                        // The fade is never shorter than 0.004 s, which is 64
                                        // samples at 16000 Hz. So the (1000, 1000) case is pushed
                                        // out to 1064, giving a release range of 1000 to 1064.
                                        if (reductionLineLastNodeAbscissa - lastNode.Abscissa < intervalRealTotalSampleCount)
                                        {
                                            reductionLineLastNodeAbscissa = lastNode.Abscissa + intervalRealTotalSampleCount;
                                        }
                                        LineNode lineNode = new LineNode(Math.Round(reductionLineLastNodeAbscissa), 0.0);
                                        simulationRealAmplitudeNodes.Add(lineNode);
                                        CurrentReleaseRange = new Range((long)lastNode.Abscissa, (long)lineNode.Abscissa);
                                    }
                                    else
                                    {
                                        // A defined release range is copied into a new Range, so
                                        // the section's own object is never touched.
                                        CurrentReleaseRange = new Range(pitchSection.ReleaseRange.Start, pitchSection.ReleaseRange.End);
                                    }
                                    #region 根据Release节点位置,处理当前音符时间长度
                                    if (CurrentReleaseRange != null)
                                    {
                                        double intervalTime = (double)(CurrentReleaseRange.End - CurrentReleaseRange.Start + 1) / (double)simulationSampleRate * 1000;
                                        noteLength += intervalTime;
                                    }
                                    noteLength = midFile.MidiDataBase.CalculateTickToTime(noteOnEvent.NoteLength);
                                    #endregion

                                    // The held length in samples at the shifted rate picks the
                                    // render case. Up to one past the release start means the note
                                    // ends within the envelope before the release; anything longer
                                    // is sustained.
                                    long noteLengthSimulationTotalCount = (long)(noteLength / 1000 * simulationSampleRate);
                                    #region 合成
                                    // With the release starting at 1000: a note of exactly 1001
                                    // samples renders the envelope as is, 600 samples cut the
                                    // envelope, and 5000 samples go to the sustain case.
                                    if (noteLengthSimulationTotalCount <= CurrentReleaseRange.Start + 1)
                                    {
                                        if (noteLengthSimulationTotalCount == CurrentReleaseRange.Start + 1)
                                        {
                                            // An exact fit renders the whole envelope unchanged,
                                            // with the render length taken from the note's held
                                            // length.
                                            simulationSamples = GetNxpSynWavSamples(
                                                originalSamples, pitchSection.SourceFile.SampleRate, pitchSection.SourceFile.FilePath, pitchSection.LoopRange,
                                                pitchSection.Mode, pitchSection.NxpEncodeAlgorithm, simulationNoteCount, (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                            simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, simulationRealAmplitudeNodes);
                                        }
                                        else//进行包络线截取
                                        {
                                            List<INode> intervalAmplitudeNodes = new List<INode>();
                                            // The envelope is cut at the note's last sample index.
                                            // Nodes before it are kept, and the first node at or
                                            // past it is either kept as is or replaced by a point
                                            // interpolated on the segment from the previous node.
                                            long intervalSamplesTotalCount = noteLengthSimulationTotalCount - 1;
                                            for (int i = 0; i < simulationRealAmplitudeNodes.Count; i++)
                                            {
                                                var node = simulationRealAmplitudeNodes[i];
                                                if (node.Abscissa >= intervalSamplesTotalCount)
                                                {
                                                    if (node.Abscissa == intervalSamplesTotalCount)
                                                    {
                                                        intervalAmplitudeNodes.Add(new LineNode(node.Abscissa, node.Ordinate));
                                                    }
                                                    else
                                                    {
                                                        var prevNode = simulationRealAmplitudeNodes[i - 1];
                                                        // Linear interpolation, then truncated to a whole
                                                        // value. Previous node (100, 20000), node (300, 0)
                                                        // and a cut at 199 give 20000 + 99 × −20000 / 200 =
                                                        // 10100.
                                                        double ordinate = prevNode.Ordinate + (intervalSamplesTotalCount - prevNode.Abscissa) * (node.Ordinate - prevNode.Ordinate) / (node.Abscissa - prevNode.Abscissa);
                                                        ordinate = (int)ordinate;
                                                        intervalAmplitudeNodes.Add(new LineNode(intervalSamplesTotalCount, ordinate));
                                                    }
                                                    break;
                                                }
                                                else
                                                {
                                                    intervalAmplitudeNodes.Add(new LineNode(node.Abscissa, node.Ordinate));
                                                }
                                            }
                                            var lastIntervalAmplitudeNode = intervalAmplitudeNodes[intervalAmplitudeNodes.Count - 1];
                                            // Searches backward for the node sitting exactly on
                                            // the release start. If there is none, no release is
                                            // appended and the envelope simply ends at the cut.
                                            for (int i = simulationRealAmplitudeNodes.Count - 1; i >= 0; i--)
                                            {
                                                var node = simulationRealAmplitudeNodes[i];
                                                if (node.Abscissa == CurrentReleaseRange.Start)
                                                {
                                                    // Each release node's abscissa is offset by the cut
                                                    // position, so the release follows the cut note
                                                    // rather than its place in the full envelope.
                                                    List<INode> CurrentReleaseNodes = GetRangeNodes(simulationRealAmplitudeNodes, CurrentReleaseRange);
                                                    double startPositionTemp = lastIntervalAmplitudeNode.Abscissa;
                                                    // When the cut level differs from the level at the
                                                    // release start, the release is delayed by 25 × 4 /
                                                    // 1000 of nx1DemoSetting.SampleRate. At 16000 Hz
                                                    // that is 1600 samples. This uses the output rate,
                                                    // not the shifted note rate.
                                                    if (node.Ordinate != lastIntervalAmplitudeNode.Ordinate)
                                                    {
                                                        int pValue = 25;
                                                        pValue = (int)(pValue * 4 / 1000.0 * nx1DemoSetting.SampleRate);
                                                        startPositionTemp += pValue;
                                                    }
                                                    foreach (var tempNode in CurrentReleaseNodes)
                                                    {
                                                        intervalAmplitudeNodes.Add(new LineNode(tempNode.Abscissa + startPositionTemp, tempNode.Ordinate));
                                                    }
                                                    break;
                                                }
                                            }
                                            lastIntervalAmplitudeNode = intervalAmplitudeNodes[intervalAmplitudeNodes.Count - 1];
                                            // The render length is one past the final node's
                                            // abscissa, so the last envelope node lands on the
                                            // last rendered sample.
                                            simulationSamples = GetNxpSynWavSamples(
                                                originalSamples, pitchSection.SourceFile.SampleRate, pitchSection.SourceFile.FilePath, pitchSection.LoopRange,
                                                pitchSection.Mode, pitchSection.NxpEncodeAlgorithm, (long)(lastIntervalAmplitudeNode.Abscissa + 1), (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                            simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, intervalAmplitudeNodes);
                                        }
                                    }
                                    else
                                    {
                                        // With no sustain range, a note longer than the
                                        // pre-release part plays the whole envelope once and ends
                                        // at its last node, whatever the held length.
                                        if (pitchSection.SustainRange == null)
                                        {
                                            INode lastNode = simulationRealAmplitudeNodes[simulationRealAmplitudeNodes.Count - 1];
                                            simulationSamples = GetNxpSynWavSamples(
                                                originalSamples, pitchSection.SourceFile.SampleRate, pitchSection.SourceFile.FilePath, pitchSection.LoopRange,
                                                pitchSection.Mode, pitchSection.NxpEncodeAlgorithm, (long)(lastNode.Abscissa + 1), (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                            simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, simulationRealAmplitudeNodes);
                                        }
                                        else
                                        {
                                            // With a sustain range, the envelope is rebuilt in
                                            // three parts: the nodes up to the sustain start, then
                                            // the sustain nodes repeated, then the release nodes.
                                            List<INode> Sustainnodes = GetRangeNodes(simulationRealAmplitudeNodes, pitchSection.SustainRange);
                                            List<INode> Releasenodes = GetRangeNodes(simulationRealAmplitudeNodes, CurrentReleaseRange);
                                            List<INode> actualNodes = new List<INode>();
                                            foreach (var n in simulationRealAmplitudeNodes)
                                            {
                                                if (n.Abscissa <= pitchSection.SustainRange.Start)
                                                {
                                                    actualNodes.Add(new LineNode(n.Abscissa, n.Ordinate));
                                                }
                                            }
                                            // The release begins at held samples + release length
                                            // − 1. For example, 16000 held samples and a release
                                            // of 1000 to 1064 (65 samples) give 16064.
                                            long lastSample = noteLengthSimulationTotalCount + (CurrentReleaseRange.End - CurrentReleaseRange.Start + 1) - 1;
                                            // Each repetition appends the sustain nodes except the
                                            // first, offsetting each by the abscissa of the last
                                            // node already appended.
                                            Sustainnodes.RemoveAt(0);
                                            var lastNode = actualNodes[actualNodes.Count - 1];
                                            if (lastNode.Abscissa < lastSample)
                                            {
                                                // Example: sustain offsets 100 and 200 after the
                                                // drop, last kept node at 900, lastSample 1250. The
                                                // first pass adds 1000 and 1100; the second adds
                                                // 1200 and stops because 1300 would pass 1250. So
                                                // the sustain always ends short of lastSample.
                                                while (Sustainnodes.Count > 0 && lastNode.Abscissa < lastSample)
                                                {
                                                    bool isBreak = true;
                                                    foreach (var n in Sustainnodes)
                                                    {
                                                        if (n.Abscissa + lastNode.Abscissa < lastSample)
                                                        {
                                                            LineNode lineNode = new LineNode(n.Abscissa + lastNode.Abscissa, n.Ordinate);
                                                            actualNodes.Add(lineNode);
                                                        }
                                                        else
                                                        {
                                                            isBreak = false;
                                                            break;
                                                        }
                                                    }
                                                    lastNode = actualNodes[actualNodes.Count - 1];
                                                    if (isBreak == false)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            // Release nodes are offset by lastSample, not by the
                                            // last sustain node, so the release always starts at
                                            // the position computed from the held length.
                                            foreach (var n in Releasenodes)
                                            {
                                                LineNode lineNode = new LineNode(n.Abscissa + lastSample, n.Ordinate);
                                                actualNodes.Add(lineNode);
                                            }
                                            var lastNodeTemp = actualNodes[actualNodes.Count - 1];
                                            simulationSamples = GetNxpSynWavSamples(
                                                originalSamples, pitchSection.SourceFile.SampleRate, pitchSection.SourceFile.FilePath, pitchSection.LoopRange,
                                                pitchSection.Mode, pitchSection.NxpEncodeAlgorithm, (long)(lastNodeTemp.Abscissa + 1), (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                            // The rebuilt envelope is applied to samples rendered
                                            // up to the final release node.
                                            simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, actualNodes);
                                        }
                                    }
                                    #endregion

                                    // This break ends the pitch-section search. The break after it
                                    // ends the instrument search, so only the first matching
                                    // instrument and section are ever used.
                                    break;
                                }
                            }
                            break;
                            #endregion
                        }
                    }
                }
                else
                {
                    // Percussion repeats the melodic steps on the entry's ApplyTimbre: sample
                    // loading, pitch-ratio rate, copied envelope, fallback fade and the same three
                    // render cases.
                    foreach (Percussion percussion in idbFile.Percussions)
                    {
                        if (noteOnEvent.PatchId == percussion.Number)
                        {
                            #region 打击乐

                            // The timbre's SourceFile caches loaded samples the same way, so
                            // percussion entries that share a timbre also share its samples.
                            Timbre percussionWav = percussion.ApplyTimbre;

                            if ((percussionWav.SourceFile.Samples == null || percussionWav.SourceFile.Samples.Count <= 0) && File.Exists(percussionWav.SourceFile.FilePath))
                            {
                                WavFile tempWavFile = OpenWavFile(percussionWav.SourceFile.FilePath);
                                if (tempWavFile != null)
                                {
                                    percussionWav.SourceFile.Samples = tempWavFile.Samples;
                                }
                            }
                            //获取原始幅度包络线采样数
                            List<int> originalSamples = Q_Midi.Utility.WavUtility.GenerateSamplesWithAmplitudeNodes(percussionWav.SourceFile.Samples, percussionWav.OriginalAmplitudeNodes);

                            //获取声音频率
                            double noteFrequency = Nx1PitchFrequencyTable[noteOnEvent.NoteNumber];
                            double sampleFrequency = Nx1PitchFrequencyTable[percussionWav.BasePitch];
                            // Percussion is also pitched by note number against the timbre's base
                            // pitch. A note equal to the base pitch keeps the source rate.
                            simulationSampleRate = (int)(percussionWav.SourceFile.SampleRate * (noteFrequency / sampleFrequency));

                            long simulationNoteCount = (long)(noteLength / 1000 * simulationSampleRate);
                            Range CurrentReleaseRange = null;
                            //获取合成幅度包络线节点
                            List<INode> simulationRealAmplitudeNodes = new List<INode>();

                            foreach (INode synthesizeAmplitudeNode in percussionWav.SynthesizeAmplitudeNodes)
                            {
                                LineNode lineNode = new LineNode(synthesizeAmplitudeNode.Abscissa, synthesizeAmplitudeNode.Ordinate);
                                simulationRealAmplitudeNodes.Add(lineNode);
                            }

                            if (percussionWav.ReleaseRange == null)
                            {
                                int amplitudeMax = 32767;//音频数据采样值最大值
                                // Same fade rule as the melodic branch: 0.1 s from full scale, and
                                // at least 0.004 s; at 22050 Hz the minimum is 88 samples.
                                double intervalTime = 0.1 * simulationSampleRate;//0.1表示声音衰减时间
                                INode lastNode = simulationRealAmplitudeNodes[simulationRealAmplitudeNodes.Count - 1];
                                double wavAttenuationSlope = -1 * (amplitudeMax / intervalTime);
                                double reductionLineLastNodeAbscissa = lastNode.Abscissa + -1 * lastNode.Ordinate / wavAttenuationSlope;
                                int intervalRealTotalSampleCount = (int)(0.004 * simulationSampleRate);//添加截止节点，声音排音处理
                                if (reductionLineLastNodeAbscissa - lastNode.Abscissa < intervalRealTotalSampleCount)
                                {
                                    reductionLineLastNodeAbscissa = lastNode.Abscissa + intervalRealTotalSampleCount;
                                }
                                LineNode lineNode = new LineNode(Math.Round(reductionLineLastNodeAbscissa), 0.0);
                                simulationRealAmplitudeNodes.Add(lineNode);
                                CurrentReleaseRange = new Range((long)lastNode.Abscissa, (long)lineNode.Abscissa);
                            }
                            else
                            {
                                CurrentReleaseRange = new Range(percussionWav.ReleaseRange.Start, percussionWav.ReleaseRange.End);
                            }

                            #region 根据Release节点位置,处理当前音符时间长度
                            if (CurrentReleaseRange != null)
                            {
                                double intervalTime = (double)(CurrentReleaseRange.End - CurrentReleaseRange.Start + 1) / (double)simulationSampleRate * 1000;
                                noteLength += intervalTime;
                            }
                            noteLength = midFile.MidiDataBase.CalculateTickToTime(noteOnEvent.NoteLength);
                            #endregion

                            long noteLengthSimulationTotalCount = (long)(noteLength / 1000 * simulationSampleRate);
                            #region 合成
                            // Same three cases: an exact fit at one past the release start,
                            // shorter notes cut, and longer notes sustained or played through.
                            if (noteLengthSimulationTotalCount <= CurrentReleaseRange.Start + 1)
                            {
                                if (noteLengthSimulationTotalCount == CurrentReleaseRange.Start + 1)
                                {
                                    simulationSamples = GetNxpSynWavSamples(
                                        originalSamples, percussionWav.SourceFile.SampleRate, percussionWav.SourceFile.FilePath, percussionWav.LoopRange,
                                        percussionWav.Mode, percussionWav.NxpEncodeAlgorithm, simulationNoteCount, (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                    simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, simulationRealAmplitudeNodes);
                                }
                                else//进行包络线截取
                                {
                                    List<INode> intervalAmplitudeNodes = new List<INode>();
                                    long intervalSamplesTotalCount = noteLengthSimulationTotalCount - 1;
                                    for (int i = 0; i < simulationRealAmplitudeNodes.Count; i++)
                                    {
                                        var node = simulationRealAmplitudeNodes[i];
                                        if (node.Abscissa >= intervalSamplesTotalCount)
                                        {
                                            if (node.Abscissa == intervalSamplesTotalCount)
                                            {
                                                intervalAmplitudeNodes.Add(new LineNode(node.Abscissa, node.Ordinate));
                                            }
                                            else
                                            {
                                                var prevNode = simulationRealAmplitudeNodes[i - 1];
                                                // For example, previous node (0, 0), node (400,
                                                // 30000) and a cut at 99 give 99 × 30000 / 400 =
                                                // 7425.
                                                double ordinate = prevNode.Ordinate + (intervalSamplesTotalCount - prevNode.Abscissa) * (node.Ordinate - prevNode.Ordinate) / (node.Abscissa - prevNode.Abscissa);
                                                ordinate = (int)ordinate;
                                                intervalAmplitudeNodes.Add(new LineNode(intervalSamplesTotalCount, ordinate));
                                            }
                                            break;
                                        }
                                        else
                                        {
                                            intervalAmplitudeNodes.Add(new LineNode(node.Abscissa, node.Ordinate));
                                        }
                                    }
                                    var lastIntervalAmplitudeNode = intervalAmplitudeNodes[intervalAmplitudeNodes.Count - 1];
                                    for (int i = simulationRealAmplitudeNodes.Count - 1; i >= 0; i--)
                                    {
                                        var node = simulationRealAmplitudeNodes[i];
                                        if (node.Abscissa == CurrentReleaseRange.Start)
                                        {
                                            List<INode> CurrentReleaseNodes = GetRangeNodes(simulationRealAmplitudeNodes, CurrentReleaseRange);
                                            double startPositionTemp = lastIntervalAmplitudeNode.Abscissa;
                                            if (node.Ordinate != lastIntervalAmplitudeNode.Ordinate)
                                            {
                                                int pValue = 25;
                                                // At an output rate of 22050 Hz the delay is 0.1 ×
                                                // 22050 = 2205 samples.
                                                pValue = (int)(pValue * 4 / 1000.0 * nx1DemoSetting.SampleRate);
                                                startPositionTemp += pValue;
                                            }
                                            foreach (var tempNode in CurrentReleaseNodes)
                                            {
                                                intervalAmplitudeNodes.Add(new LineNode(tempNode.Abscissa + startPositionTemp, tempNode.Ordinate));
                                            }
                                            break;
                                        }
                                    }
                                    lastIntervalAmplitudeNode = intervalAmplitudeNodes[intervalAmplitudeNodes.Count - 1];
                                    simulationSamples = GetNxpSynWavSamples(
                                        originalSamples, percussionWav.SourceFile.SampleRate, percussionWav.SourceFile.FilePath, percussionWav.LoopRange,
                                        percussionWav.Mode, percussionWav.NxpEncodeAlgorithm, (long)(lastIntervalAmplitudeNode.Abscissa + 1), (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                    simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, intervalAmplitudeNodes);
                                }
                            }
                            else
                            {
                                if (percussionWav.SustainRange == null)
                                {
                                    INode lastNode = simulationRealAmplitudeNodes[simulationRealAmplitudeNodes.Count - 1];
                                    simulationSamples = GetNxpSynWavSamples(
                                        originalSamples, percussionWav.SourceFile.SampleRate, percussionWav.SourceFile.FilePath, percussionWav.LoopRange,
                                        percussionWav.Mode, percussionWav.NxpEncodeAlgorithm, (long)(lastNode.Abscissa + 1), (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                    simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, simulationRealAmplitudeNodes);
                                }
                                else
                                {
                                    List<INode> Sustainnodes = GetRangeNodes(simulationRealAmplitudeNodes, percussionWav.SustainRange);
                                    List<INode> Releasenodes = GetRangeNodes(simulationRealAmplitudeNodes, CurrentReleaseRange);
                                    List<INode> actualNodes = new List<INode>();
                                    foreach (var n in simulationRealAmplitudeNodes)
                                    {
                                        if (n.Abscissa <= percussionWav.SustainRange.Start)
                                        {
                                            actualNodes.Add(new LineNode(n.Abscissa, n.Ordinate));
                                        }
                                    }
                                    // For example, 8000 held samples and a release of 500 to 599
                                    // (100 samples) give 8099.
                                    long lastSample = noteLengthSimulationTotalCount + (CurrentReleaseRange.End - CurrentReleaseRange.Start + 1) - 1;
                                    Sustainnodes.RemoveAt(0);
                                    var lastNode = actualNodes[actualNodes.Count - 1];
                                    if (lastNode.Abscissa < lastSample)
                                    {
                                        // The loop repeats only while every sustain node of a pass
                                        // fits before lastSample. The first node that does not fit
                                        // ends both loops.
                                        while (Sustainnodes.Count > 0 && lastNode.Abscissa < lastSample)
                                        {
                                            bool isBreak = true;
                                            foreach (var n in Sustainnodes)
                                            {
                                                if (n.Abscissa + lastNode.Abscissa < lastSample)
                                                {
                                                    LineNode lineNode = new LineNode(n.Abscissa + lastNode.Abscissa, n.Ordinate);
                                                    actualNodes.Add(lineNode);
                                                }
                                                else
                                                {
                                                    isBreak = false;
                                                    break;
                                                }
                                            }
                                            lastNode = actualNodes[actualNodes.Count - 1];
                                            if (isBreak == false)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    foreach (var n in Releasenodes)
                                    {
                                        LineNode lineNode = new LineNode(n.Abscissa + lastSample, n.Ordinate);
                                        actualNodes.Add(lineNode);
                                    }
                                    var lastNodeTemp = actualNodes[actualNodes.Count - 1];
                                    simulationSamples = GetNxpSynWavSamples(
                                        originalSamples, percussionWav.SourceFile.SampleRate, percussionWav.SourceFile.FilePath, percussionWav.LoopRange,
                                        percussionWav.Mode, percussionWav.NxpEncodeAlgorithm, (long)(lastNodeTemp.Abscissa + 1), (int)nx1DemoSetting.SampleRate, simulationDirectory);
                                    simulationSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(simulationSamples, actualNodes);
                                }
                            }
                            #endregion

                            // Only the first percussion entry with a matching Number is used.
                            break;
                            #endregion
                        }
                    }
                }
                #endregion

                // Only notes that produced samples at a nonzero rate are saved, merged and counted
                // for progress.
                if (simulationSamples != null && simulationSamples.Count > 0 && simulationSampleRate != 0)
                {
                    #region 保存音频数据到文件
                    // The format is "D" plus the digit count of the note total, so indexes are
                    // padded to equal width. With 1234 notes the format is "D4", and index 7
                    // becomes "0007" in a name such as NoteWav_Ch3_0007.wav.
                    string str = "D" + noteOnEventInfos2.Count.ToString().Length.ToString();// 将索引位数补足
                    //音符临时文件名
                    string fileName = "NoteWav_Ch" + noteOnEvent.Channel.ToString() + "_" + noteOnEventInfos2.IndexOf(noteOnEvent).ToString(str) + ".wav";
                    string filePathTemp = Path.Combine(simulationDirectory, fileName);
                    //影响因子
                    double a = Nx1VelocityTab[noteOnEvent.Velocity] / 127.0;

                    short[] simulationSamples2 = new short[simulationSamples.Count];
                    for (int i = 0; i < simulationSamples.Count; i++)
                    {
                        simulationSamples2[i] = (short)(simulationSamples[i] * a);
                    }

                    // Time is the note's start in ms and Length is the clip duration in ms at the
                    // note's own rate; for example, 48000 samples at 32000 Hz give 1500 ms.
                    SimulationWav simulationWav = new SimulationWav()
                    {
                        Time = noteonTime,//音符开始时间
                        Length = (double)simulationSamples2.Length / (double)simulationSampleRate * 1000.0,//音符的总时长
                        FilePath = filePathTemp,//音符临时文件
                        SampleRate = simulationSampleRate,//音符采样率
                        Samples = simulationSamples2,//音符最终合成的所有采样数
                        IsPercussion = isPercussion//是否是打击乐
                    };
                    simulationWavs.Add(simulationWav);

                    // Clips are written only when OutputNoteWavFile is set, and before the volume
                    // pass below, so saved clips carry only the first velocity scaling.
                    if (simulationResult.OutputNoteWavFile)
                    {
                        CreateWavFile(simulationSampleRate, simulationSamples2, filePathTemp);
                    }
                    #endregion

                    #region 每个音符的音频文件音量调整计算并再次赋值
                    // This pass changes the array in place, because Samples refers to
                    // simulationSamples2. The merge therefore receives samples scaled by velocity
                    // twice.
                    for (int i = 0; i < simulationWav.Samples.Length; ++i)
                    {
                        int samplePerSimulationwav = simulationWav.Samples[i];
                        int sensitivity = 64;
                        // This reduces to velocity × 127 × Volume / 15 / 32768. For example,
                        // velocity 127 at Volume 15 gives 16129 / 32768, about 0.49.
                        double b = (noteOnEvent.Velocity * sensitivity * ((127 * nx1DemoSetting.Volume) / 15.0)) / Math.Pow(2, 6) / Math.Pow(2, 15);
                        simulationWav.Samples[i] = (short)Math.Round(samplePerSimulationwav * b, MidpointRounding.AwayFromZero);
                    }
                    #endregion

                    // The cast drops fractions, so a share below one point shows only after
                    // several notes.
                    progressValue += progressHandle;
                    _nxpSimulationBackgroundWorker.ReportProgress((int)progressValue);
                }
            }
            #endregion
            _nxpSimulationBackgroundWorker.ReportProgress(90);

            #region 将所有分散的音符文件合成为一个音频文件
            //该音频文件的总采样数
            long simulationResultFileSampleCount = (long)(midiTotalTime / 1000 * nx1DemoSetting.SampleRate);

            // The merge handler reports through the same worker over the 90 to 100 band, and
            // PercentageChanged forwards each value through MergeHandler_PercentageChanged.
            SimulationWavMergeHandler mergeHandler = new SimulationWavMergeHandler()
            {
                BackgroundWorker = _nxpSimulationBackgroundWorker,
                InitialPercentage = 90,
                HandlePercentage = 10
            };
            mergeHandler.PercentageChanged += MergeHandler_PercentageChanged;

            // Merge receives all clips with their start times and rates, plus the target length,
            // output rate and channel count. It returns the mix as ints.
            List<int> simulationResultSamples = mergeHandler.Merge(simulationWavs, simulationResultFileSampleCount, nx1DemoSetting.SampleRate, nx1DemoSetting.ChannelCount);//放到合并的方法中
            // The mix is named after the MIDI file, so song.mid becomes song.wav in the simulation
            // folder.
            string simulationResultFileName = Path.GetFileNameWithoutExtension(midFile.FilePath) + ".wav";
            string simulationResultFileFullPath = Path.Combine(simulationDirectory, simulationResultFileName);
            short[] simulationResultSamples2 = new short[simulationResultSamples.Count];
            for (int i = 0; i < simulationResultSamples.Count; i++)
            {
                // Each mixed int is narrowed to short for the short array that CreateWavFile
                // takes.
                simulationResultSamples2[i] = (short)simulationResultSamples[i];
            }
            CreateWavFile((int)nx1DemoSetting.SampleRate, simulationResultSamples2, simulationResultFileFullPath);
            _nxpSimulationBackgroundWorker.ReportProgress(100);
            #endregion
            // Callers find the mix through SimulationWavFile; it is set only when rendering
            // reaches this point.
            simulationResult.SimulationWavFile = simulationResultFileFullPath;

            e.Result = simulationResult;
        }

        /// <summary>
        /// 将所有分散的音符文件合成为一个音频文件合成进度变化时执行（进度值90-100）
        /// </summary>
        private void MergeHandler_PercentageChanged(object sender, SimulationWavMergeHandlerEventArgs e)
        {
            // The merge's fractional percentage is rounded half away from zero, so 92.5 reports as
            // 93.
            e.BackgroundWorker.ReportProgress((int)Math.Round(e.Percentage, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// NXP模拟合成进度变化
        /// </summary>
        private void NxpSimulationBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Forwards worker progress to ProcessValueChanged only when it has subscribers.
            // BackgroundWorker raises ProgressChanged through the synchronization context captured
            // when the worker started, so WPF listeners get it on the UI thread.
            if (this.ProcessValueChanged != null)
            {
                ProcessEventArgs processEventArgs = new ProcessEventArgs();
                processEventArgs.Value = e.ProgressPercentage;
                this.ProcessValueChanged(this, processEventArgs);
            }
        }

        /// <summary>
        /// NXP模拟合成线程完成工作
        /// </summary>
        private void NxpSimulationBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SimulationResult result = e.Error == null ? e.Result as SimulationResult : null;

            // Completion raises the process end event; the worker has already put error messages
            // or the mix path into the SimulationResult.
            this.RaiseProcessEndEvent();
        }
    }
}
