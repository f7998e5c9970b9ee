/*
 * Renders a MIDI melody into a preview mix on a background worker. There is one set of handlers
 * for Ny6 and one for Ny7, and they differ only in the pitch table, encode algorithm, sample
 * generator and gain reduction they use. The DoWork handler takes a SimulationResult, checks
 * subpatches and sorts the notes by start tick. For each note it picks an instrument pitch section
 * or a percussion timbre, shifts the sample rate by a pitch ratio, passes the samples to the
 * chip-specific generator and applies an amplitude envelope. Each note is written as its own wav,
 * then all notes are merged at the highest note rate into one file whose path goes back in the
 * result. Progress runs 5, 10, then up to 90 across the notes, and 90 to 100 during the merge;
 * ProgressChanged relays it to ProcessValueChanged, and RunWorkerCompleted raises the process-end
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nyquest.Audio.Midi;
using System.Windows;
using System.ComponentModel;
using Q_Midi.Utility;
using GalaSoft.MvvmLight;
using Nyquest.Tools;
using Nyquest.Audio;
using Nyquest.Gui;
using Microsoft.Win32;
using System.Windows.Controls;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region ToMidLength

        #region Ny6
        /// <summary>
        /// Worker entry point for the Ny6 render. The SimulationResult received as the argument is
        /// the same object handed back in e.Result, carrying either error messages or the final wav
        /// path.
        /// </summary>
        private void Ny6SimulationBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //設置CultureInfo
            SetThreadCulture(Service.UiService.LanguageType);

            // The as cast yields null for any other argument type, and the next line would then
            // throw, so the caller must pass a SimulationResult.
            SimulationResult systemRecordResult = e.Argument as SimulationResult;
            MidFile midFile = systemRecordResult.MidFile;
            IdbFile idbFile = systemRecordResult.IdbFile;
            // Step 0. 
            // Set up Wav Directory
            string outputDirectoryPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Engineer mode writes into a fixed folder named "Simualtion" beside the project file;
            // otherwise a random folder name under the system temp path is used, new on each run.
            if (systemRecordResult.IsEngineerMode)
            {
                outputDirectoryPath = Path.GetDirectoryName(this._currentProject.FilePath);
                outputDirectoryPath = Path.Combine(outputDirectoryPath, "Simualtion");
            }
            else
            {
                // Only temp folders are recorded in _simulationTempDirectories; the engineer-mode
                // folder is never added to it.
                _simulationTempDirectories.Add(outputDirectoryPath);
            }
            try
            {
                // Deleting first means a rerun in engineer mode removes every file from the
                // previous run, including earlier per-note wavs and the old mix, before the folder
                // is recreated empty.
                if (Directory.Exists(outputDirectoryPath))
                {
                    Directory.Delete(outputDirectoryPath, true);
                }
                Directory.CreateDirectory(outputDirectoryPath);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                throw;
            }
            // Step 1.
            // Get midi input data

            if (systemRecordResult.MidFile.MidiDataBase == null)
            {
                // The parsed MIDI data is created once from the file path and stored on the
                // MidFile, so later runs with the same MidFile reuse it instead of parsing again.
                systemRecordResult.MidFile.MidiDataBase = new NormalMidiFile(midFile.FilePath);
            }
            // Replaced through the out argument below; CheckSubpatchExisted supplies the notes to
            // render along with any problems it finds.
            List<NoteOnEventInfo> wavInfos = new List<NoteOnEventInfo>();
            // check if subpatch exist
            List<Message> msgList = CheckSubpatchExisted(midFile.MidiDataBase.NoteOnEventsByChannel, idbFile, out wavInfos);
            // Any message ends the run before progress is reported and before SimulationWavFile is
            // set, so the caller gets errors and no audio path; the created output folder is left
            // in place.
            if (msgList.Count > 0)
            {
                //系統記錄 
                systemRecordResult.ErrorMessages.AddRange(msgList);
                e.Result = systemRecordResult;
                return;
            }

            _ny6SimulationBackgroundWorker.ReportProgress(5);
            // Notes are rendered in start-tick order, and this order also fixes each note's index
            // in the per-note file names.
            List<NoteOnEventInfo> wavInfoList = wavInfos.OrderBy(x => x.AbsoluteTime).ToList();
            // 得到結束時間
            double endTime = midFile.MidiDataBase.CalculateTickToTime(midFile.MidiDataBase.EndTick);

            _ny6SimulationBackgroundWorker.ReportProgress(10);

            // Step 2.
            // Create Simulation Wav File from each Event
            double progress = 10;
            // The notes share an 80-point band from 10 to 90, so each rendered note adds 80/count;
            // with 40 notes each adds 2. With no notes the double division gives infinity without
            // throwing, and the loop never runs. Notes that produce no samples add nothing, so
            // progress can sit below 90 until the explicit report after the loop.
            double eventCount = 80d / wavInfoList.Count;
            List<SimulationWav> wavs = new List<SimulationWav>();
            // Tracks the highest per-note rate; the final mix is built at this rate.
            double maxSampleRate = 0;
            foreach (NoteOnEventInfo info in wavInfoList)
            {
                // Start time and duration in milliseconds, converted from ticks by
                // CalculateTickToTime; the divisions by 1000 below treat these values as ms.
                double time = midFile.MidiDataBase.CalculateTickToTime(info.AbsoluteTime);
                double length = midFile.MidiDataBase.CalculateTickToTime(info.NoteLength);

                // output
                List<int> input = null;
                int sampleRate = 0;
                bool isPercussion = false;
                // Every note on percussionChannelNumber is looked up among percussions by PatchId;
                // all other channels use instruments.
                if (info.Channel == percussionChannelNumber)
                {
                    isPercussion = true;
                }
                if (!isPercussion)
                {
                    // Only the first instrument whose Number equals PatchId is used, and within it
                    // only the first pitch section whose MinPitch..MaxPitch range holds the note.
                    // If none matches, input stays null and the note is skipped.
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        if (info.PatchId == instrument.Number)
                        {
                            foreach (PitchSection pitch in instrument.PitchSections)
                            {
                                if (pitch.MinPitch <= info.NoteNumber &&
                                    info.NoteNumber <= pitch.MaxPitch)
                                {
                                    // Source samples are loaded on first use and cached on the
                                    // shared SourceFile, so later notes using the same section
                                    // skip the disk read. A missing file or a null WavFile leaves
                                    // Samples as they were.
                                    if (pitch.SourceFile.Samples == null || pitch.SourceFile.Samples.Count <= 0)
                                    {
                                        if (File.Exists(pitch.SourceFile.FilePath))
                                        {
                                            WavFile wavFile = OpenWavFile(pitch.SourceFile.FilePath);
                                            if (wavFile != null)
                                            {
                                                pitch.SourceFile.Samples = wavFile.Samples;
                                            }
                                        }
                                    }
                                    // OriginalAmplitudeNodes shape the raw source before pitch and
                                    // length handling; SynthesizeAmplitudeNodes are applied later
                                    // to the generated note.
                                    List<int> originInput = WavUtility.GenerateSamplesWithAmplitudeNodes(
                                        pitch.SourceFile.Samples, pitch.OriginalAmplitudeNodes);
                                    if (pitch.ReleaseRange != null)
                                    {
                                        // Release length in ms from an inclusive frame range at
                                        // the source rate. For example, range 1000..1999 is 1000
                                        // frames, which at 16000 Hz is 62.5 ms. Adding it lets the
                                        // rendered note hold the release tail after the MIDI
                                        // duration.
                                        double releaseLength = ((double)(pitch.ReleaseRange.End - pitch.ReleaseRange.Start + 1) / (double)pitch.SourceFile.SampleRate) * 1000; //ms
                                        length += releaseLength;
                                    }
                                    double pitchFrequency = Ny6PitchFrequencyTable[info.NoteNumber];
                                    double basePitchFrequency = Ny6PitchFrequencyTable[pitch.BasePitch];

                                    // Pitch shift by playback rate: the source rate is scaled by
                                    // the note's table frequency over the base pitch's table
                                    // frequency. For example, a 16000 Hz source with a note
                                    // frequency twice the base gives 32000. The int cast drops any
                                    // fraction.
                                    sampleRate = (int)(pitch.SourceFile.SampleRate * (pitchFrequency / basePitchFrequency));
                                    // Target frames at the shifted rate; for example, 562.5 ms at
                                    // 32000 Hz gives 18000 frames. This count goes to the
                                    // generator and also sets where the release starts.
                                    long frameAmount = (long)((length / 1000d) * sampleRate);
                                    input = GetNy6SynWavSamples(originInput, pitch.SourceFile.SampleRate, pitch.SourceFile.FilePath,
                                    pitch.LoopRange, pitch.Mode, pitch.Ny6EncodeAlgorithm, frameAmount, outputDirectoryPath);
 
                                    // Without a sustain range the synthesize envelope is applied
                                    // as stored; with one, the envelope is stretched to the note
                                    // length by repeating its sustain part.
                                    if (pitch.SustainRange == null)
                                    {
                                        input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, pitch.SynthesizeAmplitudeNodes);
                                    }
                                    else
                                    {
                                        // put sustain node into result node
                                        List<INode> sustainNodes = GetRangeNodes(pitch.SynthesizeAmplitudeNodes, pitch.SustainRange);
                                        // When SustainRange is set, ReleaseRange must be set too,
                                        // because its bounds are read below without a null check.
                                        List<INode> releaseNodes = GetRangeNodes(pitch.SynthesizeAmplitudeNodes, pitch.ReleaseRange);
                                        List<INode> resultNodes = new List<INode>();
                                        // Keeps the attack part: every node at or before the
                                        // sustain start.
                                        foreach (INode node in pitch.SynthesizeAmplitudeNodes)
                                        {
                                            if (node.Abscissa <= pitch.SustainRange.Start)
                                            {
                                                resultNodes.Add(node);
                                            }
                                        }
                                        // Frame where the release envelope begins, so that the
                                        // release ends at the last frame. It is frameAmount minus
                                        // the release frames minus 1; for example, 18000 - 1000 -
                                        // 1 = 16999.
                                        long releaseStart = frameAmount - (pitch.ReleaseRange.End - pitch.ReleaseRange.Start + 1) - 1;
                                        // The first sustain node is dropped, so each pass appends
                                        // only the remaining sustain nodes, offset from the
                                        // previous pass's last node.
                                        sustainNodes.RemoveAt(0);
                                        INode lastNode = resultNodes[resultNodes.Count - 1];
                                        // set sustain node part
                                        if (lastNode.Abscissa < releaseStart)
                                        {
                                            // Each pass places every sustain node at its abscissa
                                            // plus the last node's abscissa, until a position
                                            // would reach releaseStart. Example: last node at 100,
                                            // sustain nodes at 20 and 40, releaseStart 300. The
                                            // passes add 120 and 140, then 160 and 180, 200 and
                                            // 220, 240 and 260. Next 280 fits but 300 does not, so
                                            // isBreak becomes false and the loop ends with the
                                            // last node at 280.
                                            while (sustainNodes.Count > 0 && lastNode.Abscissa < releaseStart)
                                            {
                                                bool isBreak = true;
                                                foreach (INode node in sustainNodes)
                                                {
                                                    if (node.Abscissa + lastNode.Abscissa < releaseStart)
                                                    {
                                                        LineNode temp = new LineNode(node.Abscissa + lastNode.Abscissa, node.Ordinate);
                                                        resultNodes.Add(temp);
                                                    }
                                                    else
                                                    {
                                                        isBreak = false;
                                                        break;
                                                    }
                                                }
                                                // lastNode moves to the newest node, so the next
                                                // pass is offset from the end of the previous one.
                                                lastNode = resultNodes[resultNodes.Count - 1];
                                                if (!isBreak)
                                                {
                                                    break;
                                                }
                                            }
                                            // Release nodes are shifted to start at releaseStart.
                                            // If the attack already reaches releaseStart, the
                                            // enclosing if skips both the sustain copies and the
                                            // release nodes, leaving only the attack part.
                                            foreach (INode node in releaseNodes)
                                            {
                                                LineNode temp = new LineNode(node.Abscissa + releaseStart, node.Ordinate);
                                                resultNodes.Add(temp);
                                            }
                                        }
                                        input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, resultNodes);
                                    }
                                    // Stops at the first matching pitch section; the break below
                                    // stops at the first matching instrument.
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // Percussions match on Number only, with no pitch range check. The note number
                    // only sets the pitch ratio against the timbre's BasePitch.
                    foreach (Percussion percussion in idbFile.Percussions)
                    {
                        if (info.PatchId == percussion.Number)
                        {
                            // ApplyTimbre supplies the source, envelopes, loop and ranges that a
                            // pitch section supplies for instruments, and the same steps follow.
                            Timbre timbre = percussion.ApplyTimbre;
                            // The loaded samples stay on the timbre's SourceFile for every later
                            // hit of this percussion.
                            if (timbre.SourceFile.Samples == null || timbre.SourceFile.Samples.Count <= 0)
                            {
                                if (File.Exists(timbre.SourceFile.FilePath))
                                {
                                    WavFile wavFile = OpenWavFile(timbre.SourceFile.FilePath);
                                    if (wavFile != null)
                                    {
                                        timbre.SourceFile.Samples = wavFile.Samples;
                                    }
                                }
                            }
                            List<int> originInput = WavUtility.GenerateSamplesWithAmplitudeNodes(
                                timbre.SourceFile.Samples, timbre.OriginalAmplitudeNodes);
                            if (timbre.ReleaseRange != null)
                            {
                                // Release frames are counted inclusively at the timbre's source
                                // rate and added as milliseconds to the note length.
                                double releaseLength = ((double)(timbre.ReleaseRange.End - timbre.ReleaseRange.Start + 1) / (double)timbre.SourceFile.SampleRate) * 1000; //ms
                                length += releaseLength;
                            }
                            double pitchFrequency = Ny6PitchFrequencyTable[info.NoteNumber];
                            double basePitchFrequency = Ny6PitchFrequencyTable[timbre.BasePitch];

                            // A hit at the timbre's BasePitch keeps the source rate; other notes
                            // scale it by the Ny6 table ratio.
                            sampleRate = (int)(timbre.SourceFile.SampleRate * (pitchFrequency / basePitchFrequency));
                            long frameAmount = (long)((length / 1000d) * sampleRate);
                            input = GetNy6SynWavSamples(originInput, timbre.SourceFile.SampleRate, timbre.SourceFile.FilePath,
                            timbre.LoopRange, timbre.Mode, timbre.Ny6EncodeAlgorithm, frameAmount, outputDirectoryPath);

                            if (timbre.SustainRange == null)
                            {
                                input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, timbre.SynthesizeAmplitudeNodes);
                            }
                            else
                            {
                                // put sustain node into result node
                                List<INode> sustainNodes = GetRangeNodes(timbre.SynthesizeAmplitudeNodes, timbre.SustainRange);
                                List<INode> releaseNodes = GetRangeNodes(timbre.SynthesizeAmplitudeNodes, timbre.ReleaseRange);
                                List<INode> resultNodes = new List<INode>();
                                foreach (INode node in timbre.SynthesizeAmplitudeNodes)
                                {
                                    if (node.Abscissa <= timbre.SustainRange.Start)
                                    {
                                        resultNodes.Add(node);
                                    }
                                }
                                // The last release node lands relative to frameAmount, so the
                                // release tail ends at the end of the generated note.
                                long releaseStart = frameAmount - (timbre.ReleaseRange.End - timbre.ReleaseRange.Start + 1) - 1;
                                sustainNodes.RemoveAt(0);
                                INode lastNode = resultNodes[resultNodes.Count - 1];
                                // set sustain node part
                                if (lastNode.Abscissa < releaseStart)
                                {
                                    // Repeats the sustain nodes toward releaseStart, ending a pass
                                    // at the first node that would reach it.
                                    while (sustainNodes.Count > 0 && lastNode.Abscissa < releaseStart)
                                    {
                                        bool isBreak = true;
                                        foreach (INode node in sustainNodes)
                                        {
                                            if (node.Abscissa + lastNode.Abscissa < releaseStart)
                                            {
                                                LineNode temp = new LineNode(node.Abscissa + lastNode.Abscissa, node.Ordinate);
                                                resultNodes.Add(temp);
                                            }
                                            else
                                            {
                                                isBreak = false;
                                                break;
                                            }
                                        }
                                        lastNode = resultNodes[resultNodes.Count - 1];
                                        if (!isBreak)
                                        {
                                            break;
                                        }
                                    }
                                    foreach (INode node in releaseNodes)
                                    {
                                        LineNode temp = new LineNode(node.Abscissa + releaseStart, node.Ordinate);
                                        resultNodes.Add(temp);
                                    }
                                }
                                input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, resultNodes);
                            }
                            // Only the first percussion with this Number is used.
                            break;
                        }
                    }
                }
                // A note is written only when a match produced samples at a non-zero rate.
                // Otherwise it gets no file and no progress step, and it does not affect
                // maxSampleRate.
                if (input != null && input.Count > 0 && sampleRate != 0)
                {
                    // Zero-pads the index to the digit count of the total, so names sort in render
                    // order. For example, 120 notes give format D3, and index 7 becomes 007.
                    string format = string.Concat('D', wavInfoList.Count.ToString().Length);
                    string fileName = "NoteWav_Ch" + info.Channel.ToString() + "_" + wavInfoList.IndexOf(info).ToString(format) + ".wav";

                    string filePath = Path.Combine(outputDirectoryPath, fileName);
                    short[] samples = new short[input.Count];
                    for (int i = 0; i < input.Count; i++)
                    {
                        // In the default unchecked context, a value outside the 16-bit range keeps
                        // only its low 16 bits.
                        samples[i] = (short)input[i];
                    }
                    // Length in ms from the generated sample count, including the release tail;
                    // for example, 18000 samples at 32000 Hz give 562.5 ms.
                    SimulationWav wav = new SimulationWav()
                    {
                        Time = time,
                        Length = (double)samples.Length / sampleRate * 1000,
                        FilePath = filePath,
                        SampleRate = sampleRate,
                        Samples = samples,
                        IsPercussion = isPercussion
                    };
                    wavs.Add(wav);

                    // The file is written in addition to keeping the samples in memory on the
                    // SimulationWav.
                    CreateWavFile(sampleRate, samples, filePath);

                    progress += eventCount;
                    // The cast truncates; for example, 10 + 3 × 80/7 ≈ 44.29 reports 44.
                    _ny6SimulationBackgroundWorker.ReportProgress((int)progress);
                    //Simulation的採樣率
                    if (sampleRate > maxSampleRate)
                    {
                        maxSampleRate = sampleRate;
                    }
                }
            }

            _ny6SimulationBackgroundWorker.ReportProgress(90);

            // Step 3.
            // Create Simulation wav File
            long totalFrameSize = (long)((endTime / 1000d) * (double)maxSampleRate);
            // The mix length comes from the song end time at the highest rate; for example, 30000
            // ms at 32000 Hz gives 960000 frames. The merge handler is given this worker and the
            // 90 to 100 band for its own progress reports.
            SimulationWavMergeHandler simulationWavHandler = new SimulationWavMergeHandler()
            {
                BackgroundWorker = this._ny6SimulationBackgroundWorker,
                InitialPercentage = 90d,
                HandlePercentage = 10d
            };
            // MergeHandler_PercentageChanged receives the handler's PercentageChanged events
            // during Merge.
            simulationWavHandler.PercentageChanged += MergeHandler_PercentageChanged;

            // The last argument is the chip's gain reduction; the Ny7 path passes 8 instead.
            List<int> mergeWav = simulationWavHandler.Merge(wavs, totalFrameSize, maxSampleRate, 7);//Ny6的音量減7db
            // The mix is named after the MIDI file and saved in the same output folder as the
            // per-note files.
            string simulationName = Path.GetFileNameWithoutExtension(midFile.FilePath) + ".wav";
            string simulationPath = Path.Combine(outputDirectoryPath, simulationName);
            // Same 16-bit narrowing as for the per-note samples.
            short[] finalSamples = new short[mergeWav.Count];
            for (int i = 0; i < mergeWav.Count; i++)
            {
                finalSamples[i] = (short)mergeWav[i];
            }
            // maxSampleRate only ever holds int values, so the cast is exact. If no note produced
            // samples, the rate passed is 0.
            CreateWavFile((int)maxSampleRate, finalSamples, simulationPath);


            _ny6SimulationBackgroundWorker.ReportProgress(100);
            // Only this path sets SimulationWavFile; the early return for subpatch errors leaves
            // it unset.
            systemRecordResult.SimulationWavFile = simulationPath;

            e.Result = systemRecordResult;
        }

        /// <summary>
        /// Relays the worker's percentage to ProcessValueChanged subscribers. BackgroundWorker
        /// raises ProgressChanged on the synchronization context that was current when it was
        /// started, so a start from the UI thread makes this run there.
        /// </summary>
        private void Ny6SimulationBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Nothing is sent when there are no subscribers.
            if (ProcessValueChanged != null)
            {
                ProcessEventArgs eventArgs = new ProcessEventArgs();
                eventArgs.Value = e.ProgressPercentage;
                ProcessValueChanged(this, eventArgs);
            }
        }

        private void Ny6SimulationBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SimulationResult systemRecordResult = e.Error == null ? e.Result as SimulationResult : null;
            // Raised after every run, whether DoWork stopped on subpatch errors or wrote the mix.
            // The outcome travels in the SimulationResult object the caller passed in.
            RaiseProcessEndEvent();
        }
        #endregion

        #region Ny7
        /// <summary>
        /// Ny7 worker entry point, with the same steps and progress points as the Ny6 one. Pitch
        /// ratios come from Ny7PitchFrequencyTable, samples come from GetNy7SynWavSamples with
        /// Ny7EncodeAlgorithm, and the mix gain reduction is 8.
        /// </summary>
        private void Ny7SimulationBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //設置CultureInfo
            SetThreadCulture(Service.UiService.LanguageType);

            // Same contract: the argument must be a SimulationResult, and that object is handed
            // back through e.Result.
            SimulationResult systemRecordResult = e.Argument as SimulationResult;
            MidFile midFile = systemRecordResult.MidFile;
            IdbFile idbFile = systemRecordResult.IdbFile;
            // Step 0. 
            // Set up Wav Directory
            string outputDirectoryPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Both chips use the same engineer-mode folder, so a Ny7 run there clears the files of
            // an earlier Ny6 run and vice versa.
            if (systemRecordResult.IsEngineerMode)
            {
                outputDirectoryPath = Path.GetDirectoryName(this._currentProject.FilePath);
                outputDirectoryPath = Path.Combine(outputDirectoryPath, "Simualtion");
            }
            else
            {
                // Each non-engineer run adds its own new temp folder to the shared
                // _simulationTempDirectories list.
                _simulationTempDirectories.Add(outputDirectoryPath);
            }
            try
            {
                // Deleting and then creating leaves the folder existing and empty before any note
                // file is written.
                if (Directory.Exists(outputDirectoryPath))
                {
                    Directory.Delete(outputDirectoryPath, true);
                }
                Directory.CreateDirectory(outputDirectoryPath);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                throw;
            }
            // Step 1.
            // Get midi input data
            if (systemRecordResult.MidFile.MidiDataBase == null)
            {
                // Shares the parsed MIDI data with the Ny6 path, since both store it on
                // MidFile.MidiDataBase.
                systemRecordResult.MidFile.MidiDataBase = new NormalMidiFile(midFile.FilePath);
            }
            List<NoteOnEventInfo> wavInfos= new List<NoteOnEventInfo>();

            // check if subpatch exist
            List<Message> msgList = CheckSubpatchExisted(midFile.MidiDataBase.NoteOnEventsByChannel, idbFile, out wavInfos);
            // On subpatch problems the run ends with only error messages, and no progress is
            // reported.
            if (msgList.Count > 0)
            {
                // 系統記錄
                systemRecordResult.ErrorMessages.AddRange(msgList);
                e.Result = systemRecordResult;
                return;
            }

            _ny7SimulationBackgroundWorker.ReportProgress(5);
            // LINQ OrderBy is stable, so notes starting on the same tick keep the order
            // CheckSubpatchExisted returned.
            List<NoteOnEventInfo> wavInfoList = wavInfos.OrderBy(x => x.AbsoluteTime).ToList();
            // 得到結束時間
            double endTime = midFile.MidiDataBase.CalculateTickToTime(midFile.MidiDataBase.EndTick);

            _ny7SimulationBackgroundWorker.ReportProgress(10);
            // Step 2.
            // Create Simulation Wav File from each Event
            double progress = 10;
            // Each rendered note moves progress by 80/count; for example, 16 notes give 5 points
            // each.
            double eventCount = 80d / wavInfoList.Count;
            List<SimulationWav> wavs = new List<SimulationWav>();
            // Starts at 0 and only grows from the rates of rendered notes.
            double maxSampleRate = 0;
            foreach (NoteOnEventInfo info in wavInfoList)
            {
                double time = midFile.MidiDataBase.CalculateTickToTime(info.AbsoluteTime);
                // This is the MIDI duration in ms, before any release tail is added.
                double length = midFile.MidiDataBase.CalculateTickToTime(info.NoteLength);

                // output
                List<int> input = null;
                int sampleRate = 0;
                bool isPercussion = false;
                // The channel alone decides the branch; the patch is then looked up among
                // percussions rather than instruments.
                if (info.Channel == percussionChannelNumber)
                {
                    isPercussion = true;
                }
                if (!isPercussion)
                {
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        if (info.PatchId == instrument.Number)
                        {
                            foreach (PitchSection pitch in instrument.PitchSections)
                            {
                                // Both bounds are inclusive, so a note equal to MinPitch or
                                // MaxPitch selects the section.
                                if (pitch.MinPitch <= info.NoteNumber &&
                                    info.NoteNumber <= pitch.MaxPitch)
                                {
                                    // An empty Samples list is treated like null, so it is
                                    // reloaded from disk when the file exists.
                                    if (pitch.SourceFile.Samples == null || pitch.SourceFile.Samples.Count <= 0)
                                    {
                                        if (File.Exists(pitch.SourceFile.FilePath))
                                        {
                                            WavFile wavFile = OpenWavFile(pitch.SourceFile.FilePath);
                                            if (wavFile != null)
                                            {
                                                pitch.SourceFile.Samples = wavFile.Samples;
                                            }
                                        }
                                    }
                                    List<int> originInput = WavUtility.GenerateSamplesWithAmplitudeNodes(
                                        pitch.SourceFile.Samples, pitch.OriginalAmplitudeNodes);
                                    if (pitch.ReleaseRange != null)
                                    {
                                        // Release frames are counted as End - Start + 1 at the
                                        // source rate, before any pitch shift.
                                        double releaseLength = ((double)(pitch.ReleaseRange.End - pitch.ReleaseRange.Start + 1) / (double)pitch.SourceFile.SampleRate) * 1000; //ms
                                        length += releaseLength;
                                    }
                                    double pitchFrequency = Ny7PitchFrequencyTable[info.NoteNumber];
                                    double basePitchFrequency = Ny7PitchFrequencyTable[pitch.BasePitch];

                                    // Pitch ratio from the Ny7 table; a note at its section's
                                    // BasePitch keeps the source rate unchanged.
                                    sampleRate = (int)(pitch.SourceFile.SampleRate * (pitchFrequency / basePitchFrequency));
                                    // Because length already includes the release tail,
                                    // frameAmount covers both the held note and its release.
                                    long frameAmount = (long)((length / 1000d) * sampleRate);

                                    // The Ny7 generator receives the processed source, original
                                    // rate, file path, loop range, mode, Ny7EncodeAlgorithm,
                                    // target frame count and output folder.
                                    input = GetNy7SynWavSamples(originInput, pitch.SourceFile.SampleRate, pitch.SourceFile.FilePath,
                                    pitch.LoopRange, pitch.Mode, pitch.Ny7EncodeAlgorithm, frameAmount, outputDirectoryPath);

                                    // A null SustainRange means the stored synthesize envelope is
                                    // used unchanged.
                                    if (pitch.SustainRange == null)
                                    {
                                        input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, pitch.SynthesizeAmplitudeNodes);
                                    }
                                    else
                                    {
                                        // put sustain node into result node
                                        List<INode> sustainNodes = GetRangeNodes(pitch.SynthesizeAmplitudeNodes, pitch.SustainRange);
                                        List<INode> releaseNodes = GetRangeNodes(pitch.SynthesizeAmplitudeNodes, pitch.ReleaseRange);
                                        List<INode> resultNodes = new List<INode>();
                                        foreach (INode node in pitch.SynthesizeAmplitudeNodes)
                                        {
                                            // Nodes exactly at SustainRange.Start are kept, so
                                            // such a node is the one the first repeat is offset
                                            // from.
                                            if (node.Abscissa <= pitch.SustainRange.Start)
                                            {
                                                resultNodes.Add(node);
                                            }
                                        }
                                        // When the note is short enough that releaseStart is not
                                        // above the attack's last node, no sustain or release
                                        // nodes are added.
                                        long releaseStart = frameAmount - (pitch.ReleaseRange.End - pitch.ReleaseRange.Start + 1) - 1;
                                        // RemoveAt(0) and the index below need at least one
                                        // sustain node and at least one attack node.
                                        sustainNodes.RemoveAt(0);
                                        INode lastNode = resultNodes[resultNodes.Count - 1];
                                        // set sustain node part
                                        if (lastNode.Abscissa < releaseStart)
                                        {
                                            // Repeats until a sustain node would land at or past
                                            // releaseStart.
                                            while (sustainNodes.Count > 0 && lastNode.Abscissa < releaseStart)
                                            {
                                                bool isBreak = true;
                                                foreach (INode node in sustainNodes)
                                                {
                                                    if (node.Abscissa + lastNode.Abscissa < releaseStart)
                                                    {
                                                        LineNode temp = new LineNode(node.Abscissa + lastNode.Abscissa, node.Ordinate);
                                                        resultNodes.Add(temp);
                                                    }
                                                    else
                                                    {
                                                        isBreak = false;
                                                        break;
                                                    }
                                                }
                                                lastNode = resultNodes[resultNodes.Count - 1];
                                                if (!isBreak)
                                                {
                                                    break;
                                                }
                                            }
                                            // Release nodes keep their spacing and are shifted by
                                            // releaseStart, so the release tail fills the time
                                            // added for it.
                                            foreach (INode node in releaseNodes)
                                            {
                                                LineNode temp = new LineNode(node.Abscissa + releaseStart, node.Ordinate);
                                                resultNodes.Add(temp);
                                            }
                                        }
                                        // The expanded node list is applied to the generated
                                        // samples in one call.
                                        input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, resultNodes);
                                    }
                                    // First matching section wins; the break below ends the
                                    // instrument search.
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // Same first-match lookup by Number over percussions as in the Ny6 path.
                    foreach (Percussion percussion in idbFile.Percussions)
                    {
                        if (info.PatchId == percussion.Number)
                        {
                            // The percussion's ApplyTimbre provides all of its sound settings.
                            Timbre timbre = percussion.ApplyTimbre;
                            // Loaded samples are cached on the timbre's SourceFile for later hits.
                            if (timbre.SourceFile.Samples == null || timbre.SourceFile.Samples.Count <= 0)
                            {
                                if (File.Exists(timbre.SourceFile.FilePath))
                                {
                                    WavFile wavFile = OpenWavFile(timbre.SourceFile.FilePath);
                                    if (wavFile != null)
                                    {
                                        timbre.SourceFile.Samples = wavFile.Samples;
                                    }
                                }
                            }
                            List<int> originInput = WavUtility.GenerateSamplesWithAmplitudeNodes(
                                timbre.SourceFile.Samples, timbre.OriginalAmplitudeNodes);
                            if (timbre.ReleaseRange != null)
                            {
                                double releaseLength = ((double)(timbre.ReleaseRange.End - timbre.ReleaseRange.Start + 1) / (double)timbre.SourceFile.SampleRate) * 1000; //ms
                                length += releaseLength;
                            }
                            // Percussion pitch is also shifted by the Ny7 table ratio between the
                            // note and the timbre's BasePitch.
                            double pitchFrequency = Ny7PitchFrequencyTable[info.NoteNumber];
                            double basePitchFrequency = Ny7PitchFrequencyTable[timbre.BasePitch];

                            sampleRate = (int)(timbre.SourceFile.SampleRate * (pitchFrequency / basePitchFrequency));
                            long frameAmount = (long)((length / 1000d) * sampleRate);
                            // Uses the timbre's own Ny7EncodeAlgorithm and loop settings.
                            input = GetNy7SynWavSamples(originInput, timbre.SourceFile.SampleRate, timbre.SourceFile.FilePath,
                            timbre.LoopRange, timbre.Mode, timbre.Ny7EncodeAlgorithm, frameAmount, outputDirectoryPath);

                            if (timbre.SustainRange == null)
                            {
                                input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, timbre.SynthesizeAmplitudeNodes);
                            }
                            else
                            {
                                // put sustain node into result node
                                List<INode> sustainNodes = GetRangeNodes(timbre.SynthesizeAmplitudeNodes, timbre.SustainRange);
                                List<INode> releaseNodes = GetRangeNodes(timbre.SynthesizeAmplitudeNodes, timbre.ReleaseRange);
                                List<INode> resultNodes = new List<INode>();
                                foreach (INode node in timbre.SynthesizeAmplitudeNodes)
                                {
                                    if (node.Abscissa <= timbre.SustainRange.Start)
                                    {
                                        resultNodes.Add(node);
                                    }
                                }
                                // Same release placement: each release node sits at releaseStart
                                // plus its own abscissa.
                                long releaseStart = frameAmount - (timbre.ReleaseRange.End - timbre.ReleaseRange.Start + 1) - 1;
                                sustainNodes.RemoveAt(0);
                                INode lastNode = resultNodes[resultNodes.Count - 1];
                                // set sustain node part
                                if (lastNode.Abscissa < releaseStart)
                                {
                                    // Sustain repetition for the timbre, stopping once a node
                                    // would reach releaseStart.
                                    while (sustainNodes.Count > 0 && lastNode.Abscissa < releaseStart)
                                    {
                                        bool isBreak = true;
                                        foreach (INode node in sustainNodes)
                                        {
                                            if (node.Abscissa + lastNode.Abscissa < releaseStart)
                                            {
                                                LineNode temp = new LineNode(node.Abscissa + lastNode.Abscissa, node.Ordinate);
                                                resultNodes.Add(temp);
                                            }
                                            else
                                            {
                                                isBreak = false;
                                                break;
                                            }
                                        }
                                        lastNode = resultNodes[resultNodes.Count - 1];
                                        if (!isBreak)
                                        {
                                            break;
                                        }
                                    }
                                    foreach (INode node in releaseNodes)
                                    {
                                        LineNode temp = new LineNode(node.Abscissa + releaseStart, node.Ordinate);
                                        resultNodes.Add(temp);
                                    }
                                }
                                // The expanded envelope is applied to the generated percussion
                                // samples.
                                input = WavUtility.GenerateSamplesWithAmplitudeNodes(input, resultNodes);
                            }
                            break;
                        }
                    }
                }
                // Notes with no samples or a rate of 0 are skipped here.
                if (input != null && input.Count > 0 && sampleRate != 0)
                {
                    // The padding width follows the note count; for example, 9 notes give D1 and
                    // 10 notes give D2.
                    string format = string.Concat('D', wavInfoList.Count.ToString().Length);
                    string fileName = "NoteWav_Ch" + info.Channel.ToString() + "_" + wavInfoList.IndexOf(info).ToString(format) + ".wav";

                    string filePath = Path.Combine(outputDirectoryPath, fileName);
                    short[] samples = new short[input.Count];
                    for (int i = 0; i < input.Count; i++)
                    {
                        samples[i] = (short)input[i];
                    }
                    // Each SimulationWav keeps the start time, length in ms, path, rate, samples
                    // and percussion flag for the merge.
                    SimulationWav wav = new SimulationWav()
                    {
                        Time = time,
                        Length = (double)samples.Length / sampleRate * 1000,
                        FilePath = filePath,
                        SampleRate = sampleRate,
                        Samples = samples,
                        IsPercussion = isPercussion
                    };
                    wavs.Add(wav);

                    // Each per-note file is written at that note's own shifted rate.
                    CreateWavFile(sampleRate, samples, filePath);

                    progress += eventCount;
                    _ny7SimulationBackgroundWorker.ReportProgress((int)progress);
                    //Simulation的採樣率
                    if (sampleRate > maxSampleRate)
                    {
                        // The mix rate is the largest rate among rendered notes.
                        maxSampleRate = sampleRate;
                    }
                }
            }

            _ny7SimulationBackgroundWorker.ReportProgress(90);
            //Step 3.
            //Create Simulation wav File
            long totalFrameSize = (long)((endTime / 1000d) * (double)maxSampleRate);
            // Mix frames come from the song end time at the Ny7 maximum rate. This handler reports
            // on the Ny7 worker within 90 to 100.
            SimulationWavMergeHandler simulationWavHandler = new SimulationWavMergeHandler()
            {
                BackgroundWorker = this._ny7SimulationBackgroundWorker,
                InitialPercentage = 90d,
                HandlePercentage = 10d
            };
            // Merge progress reaches the same MergeHandler_PercentageChanged handler as in the Ny6
            // path.
            simulationWavHandler.PercentageChanged += MergeHandler_PercentageChanged;

            // The merged samples come back as ints and are narrowed to 16 bits below.
            List<int> mergeWav = simulationWavHandler.Merge(wavs, totalFrameSize, maxSampleRate, 8);//Ny7的音量減8db
            string simulationName = Path.GetFileNameWithoutExtension(midFile.FilePath) + ".wav";
            string simulationPath = Path.Combine(outputDirectoryPath, simulationName);
            short[] finalSamples = new short[mergeWav.Count];
            for (int i = 0; i < mergeWav.Count; i++)
            {
                finalSamples[i] = (short)mergeWav[i];
            }
            // The mix is written at the highest note rate.
            CreateWavFile((int)maxSampleRate, finalSamples, simulationPath);


            _ny7SimulationBackgroundWorker.ReportProgress(100);
            // The mix path is set only after a complete run.
            systemRecordResult.SimulationWavFile = simulationPath;

            e.Result = systemRecordResult;
        }

        /// <summary>
        /// Same relay as the Ny6 handler, for the Ny7 worker.
        /// </summary>
        private void Ny7SimulationBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProcessValueChanged != null)
            {
                ProcessEventArgs eventArgs = new ProcessEventArgs();
                eventArgs.Value = e.ProgressPercentage;
                ProcessValueChanged(this, eventArgs);
            }
        }

        private void Ny7SimulationBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SimulationResult systemRecordResult = e.Error == null ? e.Result as SimulationResult : null;
            // Raised after every Ny7 run, whatever the outcome.
            RaiseProcessEndEvent();
        }
        #endregion

        #endregion
    }
}
