/*
 * Replaces a wave source inside the current project and keeps MIDI file bookkeeping for the
 * project service. For a wave replacement, the existing WavFile entry is located by path and
 * rewritten from a newly opened file. Every pitch section, timbre and applied percussion timbre
 * that then carries the new path has its loop, envelopes and synthesis ranges refitted to the new
 * sample count. The MIDI methods find MidFile entries first among the project's top-level files
 * and then inside its pack files. They load per-channel data lazily, set conversion flags and
 * selection, and report changes through the class's events. All methods except AddMidFiles do
 * nothing, or return null, false or an empty string, when no project is open.
 */
using System;
using System.Collections.Generic;
using Q_Midi.Service;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Threading;
using Q_Midi.WCFService;
using System.Collections.ObjectModel;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Points an existing wave entry at a new file, then refits everything that uses it. The
        /// new file's format, loop and sample data are copied into the existing WavFile. Each pitch
        /// section, percussion timbre and applied timbre whose source now has the new path then
        /// gets its loop, envelopes and synthesis ranges fitted to the new length. With
        /// replaceSubpatch true, base pitch and loop come from the new file. With false, the
        /// element's own loop is kept and only clamped. Only the first matching wave in each idb
        /// file is handled.
        /// </summary>
        public void ReplaceWav(string oldWavPath, string newWavPath, bool replaceSubpatch = true)
        {
            // Without an open project there is nothing to search, so the call has no effect.
            if (_currentProject == null)
                return;

            // The new file is opened once, before any search; when that gives null, nothing in the
            // project is changed, not even the file watchers.
            WavFile replaceWavFile = this.OpenWavFile(newWavPath);
            if (replaceWavFile == null)
                return;

            // Base pitches allowed by the current demo settings; only pitch sections check the new
            // file's base pitch against this list, and only when replaceSubpatch is set.
            List<int> supportBasePitch = GetSupportBasePitch(_currentProject.DemoSettings.Current);

            foreach (IdbFile idbFile in _currentProject.IdbFiles)
            {
                foreach (WavFile wavFile in idbFile.SourceFiles)
                {
                    // Matching is by exact path string, so a differently spelled path to the same
                    // file on disk does not match.
                    if (wavFile.FilePath == oldWavPath)
                    {
                        // The watcher on the old path is removed before the path changes, and one
                        // on the new path is added once this entry is done, so the entry is only
                        // ever watched under its current path.
                        this.RemoveWavFileWatcher(oldWavPath);

                        // The existing WavFile instance is rewritten in place rather than swapped
                        // for replaceWavFile, so anything already holding a reference to this
                        // entry sees the new data.
                        wavFile.FilePath = newWavPath;
                        wavFile.Name = Path.GetFileName(newWavPath);
                        wavFile.AverageBytesPerSecond = replaceWavFile.AverageBytesPerSecond;
                        wavFile.BasePitch = replaceWavFile.BasePitch;
                        wavFile.BitsPerSample = replaceWavFile.BitsPerSample;
                        wavFile.BlockAlign = replaceWavFile.BlockAlign;
                        wavFile.Channels = replaceWavFile.Channels;
                        if (replaceWavFile.LoopRange != null)
                        {
                            // Loop points are normalized so Start is never after End; for example
                            // a file loop with Start 500 and End 200 is stored as Range(200, 500).
                            // A file without a loop clears the stored loop.
                            long start = Math.Min(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                            long end = Math.Max(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                            wavFile.LoopRange = new Range(start, end);
                        }
                        else
                            wavFile.LoopRange = null;
                        wavFile.SampleData = replaceWavFile.SampleData;
                        wavFile.SampleDataLength = replaceWavFile.SampleDataLength;
                        wavFile.SampleRate = replaceWavFile.SampleRate;
                        wavFile.Samples = replaceWavFile.Samples;

                        // FilePath was set to newWavPath just above, and the comparison below
                        // checks for newWavPath, so this pass has to run after that update to find
                        // the sections that use the entry.
                        foreach (Instrument instrument in idbFile.Instruments)
                        {
                            foreach (PitchSection pitchSection in instrument.PitchSections)
                            {
                                if (pitchSection.SourceFile != null && pitchSection.SourceFile.FilePath == newWavPath)
                                {                                    
                                    // With replaceSubpatch, the section takes the new file's base
                                    // pitch, but only when it is in the supported list, and the
                                    // new file's loop. A file without a loop gives a loop over the
                                    // whole sample, e.g. 1000 samples give Range(0, 999).
                                    if (replaceSubpatch)
                                    {
                                        if (supportBasePitch.Contains(replaceWavFile.BasePitch))
                                            pitchSection.BasePitch = replaceWavFile.BasePitch;
                                        if (replaceWavFile.LoopRange == null)
                                            pitchSection.LoopRange = new Range(0, replaceWavFile.Samples.Count - 1);
                                        else
                                        {
                                            // Same normalization as for the wave entry above, so a
                                            // reversed loop in the file is stored in ascending
                                            // order on the section.
                                            long start = Math.Min(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                                            long end = Math.Max(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                                            pitchSection.LoopRange = new Range(start, end);
                                        }
                                    }
                                    else
                                    {
                                        // Without replaceSubpatch, the section's own loop is kept
                                        // and only changed when its end lies past the new last
                                        // sample index; a null loop stays null.
                                        if (pitchSection.LoopRange != null)
                                        {
                                            if (pitchSection.LoopRange.End > replaceWavFile.Samples.Count - 1)
                                            {
                                                int newEnd = replaceWavFile.Samples.Count - 1;
                                                if (newEnd <= pitchSection.LoopRange.Start)
                                                {
                                                    // Example with 1000 samples (newEnd 999): a loop
                                                    // (1200, 1500) starts past the end, so newStart =
                                                    // 999 - (1500 - 1200 + 1) = 698 and the loop becomes
                                                    // (698, 999), keeping its length. If that start came
                                                    // out below 0 it is clamped to 0. A loop (100, 1500)
                                                    // instead only has End set to 999 on the existing
                                                    // Range.
                                                    long newStart = newEnd - Math.Abs(pitchSection.LoopRange.End - pitchSection.LoopRange.Start + 1);
                                                    if (newStart < 0)
                                                        newStart = 0;
                                                    pitchSection.LoopRange = new Range(newStart, replaceWavFile.Samples.Count - 1);
                                                }
                                                else
                                                    pitchSection.LoopRange.End = newEnd;
                                            }
                                        }
                                    }

                                    // The default envelope is fitted to the new length. With at
                                    // least two nodes, a last node that ends before the last
                                    // sample index is simply moved out to it.
                                    if (pitchSection.OriginalDefaultAmplitudeNodes.Count >= 2)
                                    {
                                        INode endNode = pitchSection.OriginalDefaultAmplitudeNodes[pitchSection.OriginalDefaultAmplitudeNodes.Count - 1];
                                        if (endNode.Abscissa != replaceWavFile.Samples.Count - 1)
                                        {
                                            if (endNode.Abscissa < replaceWavFile.Samples.Count - 1)
                                            {
                                                endNode.Abscissa = replaceWavFile.Samples.Count - 1;
                                            }
                                            else
                                            {
                                                // When the envelope reaches past the end, the scan
                                                // runs from the back and stops at the last node at
                                                // or before the end. It removes every node after
                                                // that one and closes the list with a node at the
                                                // end that copies that node's ordinate. Example with
                                                // last index 999 and abscissas 0, 400, 1200, 1500:
                                                // the nodes at 1200 and 1500 are removed and
                                                // LineNode(999, ordinate of the 400 node) is added.
                                                // If no node lies at or before the end, the list is
                                                // left unchanged.
                                                for (int k = pitchSection.OriginalDefaultAmplitudeNodes.Count - 1; k >= 0; k--)
                                                {
                                                    INode node = pitchSection.OriginalDefaultAmplitudeNodes[k];
                                                    if (node.Abscissa <= replaceWavFile.Samples.Count - 1)
                                                    {
                                                        pitchSection.OriginalDefaultAmplitudeNodes.RemoveRange(k + 1, pitchSection.OriginalDefaultAmplitudeNodes.Count - (k + 1));
                                                        // A node that lands exactly on the last index
                                                        // already closes the envelope, so no extra node is
                                                        // added.
                                                        if (node.Abscissa == replaceWavFile.Samples.Count - 1)
                                                            break;
                                                        pitchSection.OriginalDefaultAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, node.Ordinate));
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With fewer than two nodes there is no usable shape, so
                                        // the envelope is rebuilt as two nodes at ordinate 32767,
                                        // one at sample 0 and one at the last sample index.
                                        pitchSection.OriginalDefaultAmplitudeNodes.Clear();
                                        pitchSection.OriginalDefaultAmplitudeNodes.Add(new LineNode(0, 32767));
                                        pitchSection.OriginalDefaultAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, 32767));
                                    }

                                    // OriginalAmplitudeNodes are fitted by the same rules as
                                    // OriginalDefaultAmplitudeNodes just above: extend a short
                                    // end, trim past the end, or rebuild when under two nodes.
                                    if (pitchSection.OriginalAmplitudeNodes.Count >= 2)
                                    {
                                        INode endNode = pitchSection.OriginalAmplitudeNodes[pitchSection.OriginalAmplitudeNodes.Count - 1];
                                        if (endNode.Abscissa != replaceWavFile.Samples.Count - 1)
                                        {
                                            if (endNode.Abscissa < replaceWavFile.Samples.Count - 1)
                                            {
                                                endNode.Abscissa = replaceWavFile.Samples.Count - 1;
                                            }
                                            else
                                            {
                                                for (int k = pitchSection.OriginalAmplitudeNodes.Count - 1; k >= 0; k--)
                                                {
                                                    INode node = pitchSection.OriginalAmplitudeNodes[k];
                                                    if (node.Abscissa <= replaceWavFile.Samples.Count - 1)
                                                    {
                                                        pitchSection.OriginalAmplitudeNodes.RemoveRange(k + 1, pitchSection.OriginalAmplitudeNodes.Count - (k + 1));
                                                        if (node.Abscissa == replaceWavFile.Samples.Count - 1)
                                                            break;
                                                        pitchSection.OriginalAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, node.Ordinate));
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        pitchSection.OriginalAmplitudeNodes.Clear();
                                        pitchSection.OriginalAmplitudeNodes.Add(new LineNode(0, 32767));
                                        pitchSection.OriginalAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, 32767));
                                    }

                                    // In HeadAndTail mode the synthesized envelope is realigned so
                                    // that its node at index 1 sits on the loop start. This reads
                                    // index 1 and LoopRange.Start, so it relies on at least two
                                    // synthesized nodes and a loop being present.
                                    if (pitchSection.Mode == SynthesizeMode.HeadAndTail)
                                    {
                                        INode endAmplitudeNode = pitchSection.SynthesizeAmplitudeNodes[1];

                                        // Example: loop start 698 with node 1 at 600 gives offset
                                        // 98. Every node from index 1 on moves 98 samples later,
                                        // node 0 stays where it is, and any node pushed below 0 is
                                        // clamped to 0. A zero offset leaves everything untouched.
                                        double offset = pitchSection.LoopRange.Start - endAmplitudeNode.Abscissa;
                                        if (offset != 0)
                                        {
                                            for (int k = 1; k < pitchSection.SynthesizeAmplitudeNodes.Count; k++)
                                            {
                                                INode node = pitchSection.SynthesizeAmplitudeNodes[k];
                                                node.Abscissa += offset;
                                                if (node.Abscissa < 0)
                                                    node.Abscissa = 0;
                                            }

                                            if (pitchSection.ReleaseRange != null)
                                            {
                                                // Release and sustain ranges move by the same
                                                // offset. The sums are doubles and are cast back to
                                                // long, which truncates toward zero.
                                                var start = pitchSection.ReleaseRange.Start + offset;
                                                var end = pitchSection.ReleaseRange.End + offset;

                                                pitchSection.ReleaseRange = new Range((long)start, (long)end);
                                            }

                                            if (pitchSection.SustainRange != null)
                                            {
                                                var start = pitchSection.SustainRange.Start + offset;
                                                var end = pitchSection.SustainRange.End + offset;

                                                pitchSection.SustainRange = new Range((long)start, (long)end);
                                            }

                                            if (pitchSection.LoopRange != null)
                                            {
                                                // The attack/decay range is rebuilt to run from
                                                // sample 0 up to the new loop start, e.g. Range(0,
                                                // 698) in the example above.
                                                pitchSection.AttackDecayRange = new Range(0, pitchSection.LoopRange.Start);
                                            }
                                        }
                                    }
                                    else if (pitchSection.Mode == SynthesizeMode.HeadOnly)
                                    {
                                        // In HeadOnly mode any sustain range left on the section
                                        // is cleared.
                                        if (pitchSection.SustainRange != null)
                                        {
                                            pitchSection.SustainRange = null;
                                        }
                                    }

                                    // The default synthesized envelope is stretched so that its
                                    // last node is not before the last synthesized node; it is
                                    // only ever lengthened here, never shortened. This reads the
                                    // last SynthesizeAmplitudeNodes entry, so that list is
                                    // expected to be non-empty whenever the default list is.
                                    if (pitchSection.SynthesizeDefaultAmplitudeNodes.Count > 0)
                                    {
                                        INode endNode = pitchSection.SynthesizeDefaultAmplitudeNodes[pitchSection.SynthesizeDefaultAmplitudeNodes.Count - 1];
                                        INode synthesizeEndNode = pitchSection.SynthesizeAmplitudeNodes[pitchSection.SynthesizeAmplitudeNodes.Count - 1];
                                        if (endNode.Abscissa < synthesizeEndNode.Abscissa)
                                            endNode.Abscissa = synthesizeEndNode.Abscissa;
                                    }
                                }
                            }
                        }

                        // Percussion timbres that use the replaced wave are refitted with the same
                        // steps as the pitch sections above.
                        foreach (Percussion percussion in idbFile.Percussions)
                        {
                            foreach (Timbre timbre in percussion.Timbres)
                            {
                                if (timbre.SourceFile != null && timbre.SourceFile.FilePath == newWavPath)
                                {
                                    if (replaceSubpatch)
                                    {
                                        // Unlike pitch sections, the base pitch is copied here
                                        // without checking it against the supported list.
                                        timbre.BasePitch = replaceWavFile.BasePitch;
                                        if (replaceWavFile.LoopRange == null)
                                            timbre.LoopRange = new Range(0, replaceWavFile.Samples.Count - 1);
                                        else
                                        {
                                            long start = Math.Min(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                                            long end = Math.Max(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                                            timbre.LoopRange = new Range(start, end);
                                        }
                                    }
                                    else
                                    {
                                        // Without replaceSubpatch the timbre keeps its loop,
                                        // clamped as for pitch sections. An end past the last
                                        // index is pulled back to it. A loop that starts at or
                                        // after the last index is moved to finish there, keeping
                                        // its length where the start stays at 0 or above.
                                        if (timbre.LoopRange != null)
                                        {
                                            if (timbre.LoopRange.End > replaceWavFile.Samples.Count - 1)
                                            {
                                                int newEnd = replaceWavFile.Samples.Count - 1;
                                                if (newEnd <= timbre.LoopRange.Start)
                                                {
                                                    long newStart = newEnd - Math.Abs(timbre.LoopRange.End - timbre.LoopRange.Start + 1);
                                                    if (newStart < 0)
                                                        newStart = 0;
                                                    timbre.LoopRange = new Range(newStart, replaceWavFile.Samples.Count - 1);
                                                }
                                                else
                                                    timbre.LoopRange.End = newEnd;
                                            }
                                        }
                                    }

                                    // Envelope fitting is the same as in the pitch section case: a
                                    // short end is extended, nodes past the end are trimmed with a
                                    // closing node, and fewer than two nodes are replaced by a
                                    // flat 32767 pair.
                                    if (timbre.OriginalDefaultAmplitudeNodes.Count >= 2)
                                    {
                                        INode endNode = timbre.OriginalDefaultAmplitudeNodes[timbre.OriginalDefaultAmplitudeNodes.Count - 1];
                                        if (endNode.Abscissa != replaceWavFile.Samples.Count - 1)
                                        {
                                            if (endNode.Abscissa < replaceWavFile.Samples.Count - 1)
                                            {
                                                endNode.Abscissa = replaceWavFile.Samples.Count - 1;
                                            }
                                            else
                                            {
                                                for (int k = timbre.OriginalDefaultAmplitudeNodes.Count - 1; k >= 0; k--)
                                                {
                                                    INode node = timbre.OriginalDefaultAmplitudeNodes[k];
                                                    if (node.Abscissa <= replaceWavFile.Samples.Count - 1)
                                                    {
                                                        timbre.OriginalDefaultAmplitudeNodes.RemoveRange(k + 1, timbre.OriginalDefaultAmplitudeNodes.Count - (k + 1));
                                                        if (node.Abscissa == replaceWavFile.Samples.Count - 1)
                                                            break;
                                                        timbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, node.Ordinate));
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        timbre.OriginalDefaultAmplitudeNodes.Clear();
                                        timbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(0, 32767));
                                        timbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, 32767));
                                    }

                                    // OriginalAmplitudeNodes of the timbre follow the same fitting
                                    // rules.
                                    if (timbre.OriginalAmplitudeNodes.Count >= 2)
                                    {
                                        INode endNode = timbre.OriginalAmplitudeNodes[timbre.OriginalAmplitudeNodes.Count - 1];
                                        if (endNode.Abscissa != replaceWavFile.Samples.Count - 1)
                                        {
                                            if (endNode.Abscissa < replaceWavFile.Samples.Count - 1)
                                            {
                                                endNode.Abscissa = replaceWavFile.Samples.Count - 1;
                                            }
                                            else
                                            {
                                                for (int k = timbre.OriginalAmplitudeNodes.Count - 1; k >= 0; k--)
                                                {
                                                    INode node = timbre.OriginalAmplitudeNodes[k];
                                                    if (node.Abscissa <= replaceWavFile.Samples.Count - 1)
                                                    {
                                                        timbre.OriginalAmplitudeNodes.RemoveRange(k + 1, timbre.OriginalAmplitudeNodes.Count - (k + 1));
                                                        if (node.Abscissa == replaceWavFile.Samples.Count - 1)
                                                            break;
                                                        timbre.OriginalAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, node.Ordinate));
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        timbre.OriginalAmplitudeNodes.Clear();
                                        timbre.OriginalAmplitudeNodes.Add(new LineNode(0, 32767));
                                        timbre.OriginalAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, 32767));
                                    }

                                    // HeadAndTail realignment as for pitch sections: the offset is
                                    // the loop start minus the abscissa of synthesized node 1, and
                                    // nodes, release and sustain ranges shift by it.
                                    if (timbre.Mode == SynthesizeMode.HeadAndTail)
                                    {
                                        INode endAmplitudeNode = timbre.SynthesizeAmplitudeNodes[1];

                                        double offset = timbre.LoopRange.Start - endAmplitudeNode.Abscissa;
                                        if (offset != 0)
                                        {
                                            for (int k = 1; k < timbre.SynthesizeAmplitudeNodes.Count; k++)
                                            {
                                                INode node = timbre.SynthesizeAmplitudeNodes[k];
                                                node.Abscissa += offset;
                                                if (node.Abscissa < 0)
                                                    node.Abscissa = 0;
                                            }

                                            if (timbre.ReleaseRange != null)
                                            {
                                                var start = timbre.ReleaseRange.Start + offset;
                                                var end = timbre.ReleaseRange.End + offset;

                                                timbre.ReleaseRange = new Range((long)start, (long)end);
                                            }

                                            if (timbre.SustainRange != null)
                                            {
                                                var start = timbre.SustainRange.Start + offset;
                                                var end = timbre.SustainRange.End + offset;

                                                timbre.SustainRange = new Range((long)start, (long)end);
                                            }

                                            if (timbre.LoopRange != null)
                                            {
                                                // The attack/decay range is recomputed as sample 0
                                                // up to the shifted loop start.
                                                timbre.AttackDecayRange = new Range(0, timbre.LoopRange.Start);
                                            }
                                        }
                                    }
                                    else if (timbre.Mode == SynthesizeMode.HeadOnly)
                                    {
                                        // HeadOnly timbres drop any sustain range.
                                        if (timbre.SustainRange != null)
                                        {
                                            timbre.SustainRange = null;
                                        }
                                    }

                                    // The default synthesized end is pushed out to at least the
                                    // synthesized end, never pulled in.
                                    if (timbre.SynthesizeDefaultAmplitudeNodes.Count > 0)
                                    {
                                        INode endNode = timbre.SynthesizeDefaultAmplitudeNodes[timbre.SynthesizeDefaultAmplitudeNodes.Count - 1];
                                        INode synthesizeEndNode = timbre.SynthesizeAmplitudeNodes[timbre.SynthesizeAmplitudeNodes.Count - 1];
                                        if (endNode.Abscissa < synthesizeEndNode.Abscissa)
                                            endNode.Abscissa = synthesizeEndNode.Abscissa;
                                    }
                                }
                            }

                            // The timbre applied to the percussion is checked on its own, apart
                            // from the Timbres list, and gets the same refitting when its source
                            // now has the new path.
                            if (percussion.ApplyTimbre != null && percussion.ApplyTimbre.SourceFile != null && percussion.ApplyTimbre.SourceFile.FilePath == newWavPath)
                            {
                                if (replaceSubpatch)
                                {
                                    // As with percussion timbres, the base pitch is taken from the
                                    // new file without the supported-pitch check.
                                    percussion.ApplyTimbre.BasePitch = replaceWavFile.BasePitch;
                                    if (replaceWavFile.LoopRange == null)
                                        percussion.ApplyTimbre.LoopRange = new Range(0, replaceWavFile.Samples.Count - 1);
                                    else
                                    {
                                        long start = Math.Min(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                                        long end = Math.Max(replaceWavFile.LoopRange.Start, replaceWavFile.LoopRange.End);
                                        percussion.ApplyTimbre.LoopRange = new Range(start, end);
                                    }
                                }
                                else
                                {
                                    // Loop clamping follows the same rules as for timbres and
                                    // pitch sections; a null loop is left as is.
                                    if (percussion.ApplyTimbre.LoopRange != null)
                                    {
                                        if (percussion.ApplyTimbre.LoopRange.End > replaceWavFile.Samples.Count - 1)
                                        {
                                            int newEnd = replaceWavFile.Samples.Count - 1;
                                            if (newEnd <= percussion.ApplyTimbre.LoopRange.Start)
                                            {
                                                // Same length-keeping move as above: with last index
                                                // 999 and loop (1200, 1500) the result is (698,
                                                // 999).
                                                long newStart = newEnd - Math.Abs(percussion.ApplyTimbre.LoopRange.End - percussion.ApplyTimbre.LoopRange.Start + 1);
                                                if (newStart < 0)
                                                    newStart = 0;
                                                percussion.ApplyTimbre.LoopRange = new Range(newStart, replaceWavFile.Samples.Count - 1);
                                            }
                                            else
                                                percussion.ApplyTimbre.LoopRange.End = newEnd;
                                        }
                                    }
                                }

                                // Default envelope fitted to the new last sample index by the same
                                // extend, trim or rebuild rules.
                                if (percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count >= 2)
                                {
                                    INode endNode = percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes[percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count - 1];
                                    if (endNode.Abscissa != replaceWavFile.Samples.Count - 1)
                                    {
                                        if (endNode.Abscissa < replaceWavFile.Samples.Count - 1)
                                        {
                                            endNode.Abscissa = replaceWavFile.Samples.Count - 1;
                                        }
                                        else
                                        {
                                            for (int k = percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count - 1; k >= 0; k--)
                                            {
                                                INode node = percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes[k];
                                                if (node.Abscissa <= replaceWavFile.Samples.Count - 1)
                                                {
                                                    percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.RemoveRange(k + 1, percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count - (k + 1));
                                                    if (node.Abscissa == replaceWavFile.Samples.Count - 1)
                                                        break;
                                                    percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, node.Ordinate));
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Clear();
                                    percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(0, 32767));
                                    percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, 32767));
                                }

                                // Amplitude envelope fitted the same way.
                                if (percussion.ApplyTimbre.OriginalAmplitudeNodes.Count >= 2)
                                {
                                    INode endNode = percussion.ApplyTimbre.OriginalAmplitudeNodes[percussion.ApplyTimbre.OriginalAmplitudeNodes.Count - 1];
                                    if (endNode.Abscissa != replaceWavFile.Samples.Count - 1)
                                    {
                                        if (endNode.Abscissa < replaceWavFile.Samples.Count - 1)
                                        {
                                            endNode.Abscissa = replaceWavFile.Samples.Count - 1;
                                        }
                                        else
                                        {
                                            for (int k = percussion.ApplyTimbre.OriginalAmplitudeNodes.Count - 1; k >= 0; k--)
                                            {
                                                INode node = percussion.ApplyTimbre.OriginalAmplitudeNodes[k];
                                                if (node.Abscissa <= replaceWavFile.Samples.Count - 1)
                                                {
                                                    percussion.ApplyTimbre.OriginalAmplitudeNodes.RemoveRange(k + 1, percussion.ApplyTimbre.OriginalAmplitudeNodes.Count - (k + 1));
                                                    if (node.Abscissa == replaceWavFile.Samples.Count - 1)
                                                        break;
                                                    percussion.ApplyTimbre.OriginalAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, node.Ordinate));
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    percussion.ApplyTimbre.OriginalAmplitudeNodes.Clear();
                                    percussion.ApplyTimbre.OriginalAmplitudeNodes.Add(new LineNode(0, 32767));
                                    percussion.ApplyTimbre.OriginalAmplitudeNodes.Add(new LineNode(replaceWavFile.Samples.Count - 1, 32767));
                                }

                                // HeadAndTail: synthesized nodes from index 1 on, release and
                                // sustain ranges shift so node 1 lands on the loop start, and
                                // attack/decay becomes 0 to the loop start.
                                if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadAndTail)
                                {
                                    INode endAmplitudeNode = percussion.ApplyTimbre.SynthesizeAmplitudeNodes[1];

                                    double offset = percussion.ApplyTimbre.LoopRange.Start - endAmplitudeNode.Abscissa;
                                    if (offset != 0)
                                    {
                                        for (int k = 1; k < percussion.ApplyTimbre.SynthesizeAmplitudeNodes.Count; k++)
                                        {
                                            INode node = percussion.ApplyTimbre.SynthesizeAmplitudeNodes[k];
                                            node.Abscissa += offset;
                                            if (node.Abscissa < 0)
                                                node.Abscissa = 0;
                                        }

                                        if (percussion.ApplyTimbre.ReleaseRange != null)
                                        {
                                            var start = percussion.ApplyTimbre.ReleaseRange.Start + offset;
                                            var end = percussion.ApplyTimbre.ReleaseRange.End + offset;

                                            percussion.ApplyTimbre.ReleaseRange = new Range((long)start, (long)end);
                                        }

                                        if (percussion.ApplyTimbre.SustainRange != null)
                                        {
                                            var start = percussion.ApplyTimbre.SustainRange.Start + offset;
                                            var end = percussion.ApplyTimbre.SustainRange.End + offset;

                                            percussion.ApplyTimbre.SustainRange = new Range((long)start, (long)end);
                                        }

                                        if (percussion.ApplyTimbre.LoopRange != null)
                                        {
                                            percussion.ApplyTimbre.AttackDecayRange = new Range(0, percussion.ApplyTimbre.LoopRange.Start);
                                        }
                                    }
                                }
                                else if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadOnly)
                                {
                                    // HeadOnly: any sustain range is cleared.
                                    if (percussion.ApplyTimbre.SustainRange != null)
                                    {
                                        percussion.ApplyTimbre.SustainRange = null;
                                    }
                                }

                                // The default synthesized envelope end is extended to the
                                // synthesized end when it falls short.
                                if (percussion.ApplyTimbre.SynthesizeDefaultAmplitudeNodes.Count > 0)
                                {
                                    INode endNode = percussion.ApplyTimbre.SynthesizeDefaultAmplitudeNodes[percussion.ApplyTimbre.SynthesizeDefaultAmplitudeNodes.Count - 1];
                                    INode synthesizeEndNode = percussion.ApplyTimbre.SynthesizeAmplitudeNodes[percussion.ApplyTimbre.SynthesizeAmplitudeNodes.Count - 1];
                                    if (endNode.Abscissa < synthesizeEndNode.Abscissa)
                                        endNode.Abscissa = synthesizeEndNode.Abscissa;
                                }
                            }
                        }

                        // WavFileChanged is raised only when this idb file is the project's
                        // current one, compared by path. Wave entries in other idb files are
                        // updated without an event.
                        if (_currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile.FilePath == idbFile.FilePath)
                        {
                            // The event carries the edited WavFile object together with the new
                            // and old paths, so handlers can find the entry under either path.
                            EditWavFileEventArgs e = new EditWavFileEventArgs()
                            {
                                EditWavFile = wavFile,
                                FullPath = newWavPath,
                                OldFullPath = oldWavPath,
                            };

                            if (this.WavFileChanged != null)
                                this.WavFileChanged(this, e);
                        }

                        // Watching resumes under the new path once all dependent elements are
                        // refitted.
                        this.AddWavFileWatcher(newWavPath);

                        // done with current IdbFile
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts adding MIDI files by handing the paths to the background worker and then raising
        /// the progress-begin event on the main window. There is no open-project check here. The
        /// returned list is the Messages list of the same event-args object the worker receives, so
        /// what it holds depends on the worker.
        /// </summary>
        public List<Message> AddMidFiles(List<string> filePathes)
        {
            MidiFileEventArgs e = new MidiFileEventArgs()
            {
                FilePathes = filePathes,
            };

            // RunWorkerAsync starts the work without waiting for it, so the progress-begin event
            // below is raised after the work has been started.
            _midFileBackgroundWorker.RunWorkerAsync(e);

            //For start progress dialog
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);

            return e.Messages;
        }

        /// <summary>
        /// Finds the MidFile for each requested path among the top-level files, or failing that
        /// inside the packs. It makes sure each one's channel list matches the channels that have
        /// note-on events and returns the found files in request order. Paths with no match are
        /// skipped. The result is null without a project and may be empty.
        /// </summary>
        public List<MidFile> GetMidiConvertChannels(List<string> midFilePaths)
        {
            List<MidFile> result = null;

            if (_currentProject != null)
            {
                result = new List<MidFile>();
                foreach (string midFilePath in midFilePaths)
                {
                    bool matched = false;

                    foreach (MidFile midFile in _currentProject.MidFiles)
                    {
                        if (midFile.FilePath == midFilePath)
                        {
                            matched = true;

                            // MIDI data is parsed from the path only on first request and kept on
                            // the MidFile, so later calls reuse it.
                            if (midFile.MidiDataBase == null)
                                midFile.MidiDataBase = new Nyquest.Audio.Midi.NormalMidiFile(midFilePath);

                            // Channel numbers are the keys of NoteOnEventsByChannel sorted
                            // ascending, so a rebuilt channel list is always in channel order.
                            List<int> channels = new List<int>();
                            foreach (var pair in midFile.MidiDataBase.NoteOnEventsByChannel)
                            {
                                channels.Add(pair.Key);
                            }
                            channels.Sort();

                            // The stored channel list is rebuilt when it is empty, when its count
                            // differs from the parsed channel count, or when it names a channel
                            // the file no longer has. Otherwise the existing MidChannel objects
                            // and their settings are kept. Example: stored 1, 2 and file channels
                            // 1, 3 have equal counts, but 2 is missing, so new entries 1 and 3
                            // with default settings replace them.
                            if (midFile.MidiChannels.Count == 0)
                            {
                                midFile.MidiChannels = new ObservableCollection<MidChannel>();
                                foreach (int channel in channels)
                                {
                                    MidChannel midChannel = new MidChannel() { Number = channel };
                                    midFile.MidiChannels.Add(midChannel);
                                }
                            }
                            else if (midFile.MidiChannels.Count != midFile.MidiDataBase.NoteOnEventsByChannel.Count)
                            {
                                // A count mismatch alone forces a rebuild, which discards any
                                // per-channel settings such as IsConverted.
                                midFile.MidiChannels = new ObservableCollection<MidChannel>();
                                foreach (int channel in channels)
                                {
                                    MidChannel midChannel = new MidChannel() { Number = channel };
                                    midFile.MidiChannels.Add(midChannel);
                                }
                            }
                            else
                            {
                                // Counts match here, so a rebuild is needed only if some stored
                                // number is absent from the parsed channels.
                                bool found = false;
                                foreach (MidChannel midChannel in midFile.MidiChannels)
                                {
                                    if (!channels.Contains(midChannel.Number))
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (found)
                                {
                                    // A new collection is assigned instead of clearing the old
                                    // one.
                                    midFile.MidiChannels = new ObservableCollection<MidChannel>();
                                    foreach (int channel in channels)
                                    {
                                        MidChannel midChannel = new MidChannel() { Number = channel };
                                        midFile.MidiChannels.Add(midChannel);
                                    }
                                }
                            }

                            // Only the first top-level file with this path is returned; the search
                            // for this path ends here.
                            result.Add(midFile);
                            break;
                        }
                    }

                    if (!matched)
                    {
                        // Packs are searched only when no top-level file matched, and the first
                        // pack that holds the path ends the search.
                        foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
                        {
                            foreach (MidFile midFile in midPackFile.MidFiles)
                            {
                                if (midFile.FilePath == midFilePath)
                                {
                                    matched = true;

                                    // Lazy parsing as for top-level files.
                                    if (midFile.MidiDataBase == null)
                                        midFile.MidiDataBase = new Nyquest.Audio.Midi.NormalMidiFile(midFilePath);

                                    List<int> channels = new List<int>();
                                    foreach (var pair in midFile.MidiDataBase.NoteOnEventsByChannel)
                                    {
                                        channels.Add(pair.Key);
                                    }
                                    channels.Sort();

                                    // Same rebuild rules as for top-level files: empty list, count
                                    // mismatch, or a stored channel missing from the file.
                                    if (midFile.MidiChannels.Count == 0)
                                    {
                                        midFile.MidiChannels = new ObservableCollection<MidChannel>();
                                        foreach (int channel in channels)
                                        {
                                            MidChannel midChannel = new MidChannel() { Number = channel };
                                            midFile.MidiChannels.Add(midChannel);
                                        }
                                    }
                                    else if (midFile.MidiChannels.Count != midFile.MidiDataBase.NoteOnEventsByChannel.Count)
                                    {
                                        midFile.MidiChannels = new ObservableCollection<MidChannel>();
                                        foreach (int channel in channels)
                                        {
                                            MidChannel midChannel = new MidChannel() { Number = channel };
                                            midFile.MidiChannels.Add(midChannel);
                                        }
                                    }
                                    else
                                    {
                                        bool found = false;
                                        foreach (MidChannel midChannel in midFile.MidiChannels)
                                        {
                                            if (!channels.Contains(midChannel.Number))
                                            {
                                                found = true;
                                                break;
                                            }
                                        }

                                        if (found)
                                        {
                                            midFile.MidiChannels = new ObservableCollection<MidChannel>();
                                            foreach (int channel in channels)
                                            {
                                                MidChannel midChannel = new MidChannel() { Number = channel };
                                                midFile.MidiChannels.Add(midChannel);
                                            }
                                        }
                                    }

                                    result.Add(midFile);
                                    break;
                                }
                            }

                            // A hit inside one pack stops the scan of the remaining packs.
                            if (matched)
                                break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sets IsConverted flags per channel. The keys of convertDic are bare file names compared
        /// with Path.GetFileName of each MidFile's path, not full paths. The inner dictionary maps
        /// a channel number to its flag. Matched files are reported through
        /// MidFileConvertChannelsChanged and the project is marked dirty.
        /// </summary>
        public void EditMidiConvertChannels(Dictionary<string, Dictionary<int, bool>> convertDic)
        {
            if (_currentProject != null)
            {
                MidiFileEventArgs e = new MidiFileEventArgs();

                foreach (KeyValuePair<string, Dictionary<int, bool>> pair in convertDic)
                {
                    bool matched = false;

                    // Top-level files are searched first and the first name match wins. So when
                    // two files share a name in different folders, only the first one found is
                    // updated.
                    foreach (MidFile midFile in _currentProject.MidFiles)
                    {
                        if(Path.GetFileName(midFile.FilePath) == pair.Key)
                        {
                            matched = true;

                            // Channel numbers that are not in the file's MidiChannels are ignored;
                            // the list is not extended.
                            foreach (KeyValuePair<int, bool> channelPair in pair.Value)
                            {
                                foreach (MidChannel midChannel in midFile.MidiChannels)
                                {
                                    if(midChannel.Number == channelPair.Key)
                                    {
                                        midChannel.IsConverted = channelPair.Value;
                                        break;
                                    }
                                }
                            }

                            // Every matched file is reported, whether or not any flag actually
                            // changed value.
                            e.MidiFiles.Add(midFile);
                            break;
                        }
                    }

                    if(!matched)
                    {
                        // Packs are searched only when no top-level file had the name, and the
                        // first pack hit ends the search for this key.
                        foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
                        {
                            foreach (MidFile midFile in midPackFile.MidFiles)
                            {
                                if (Path.GetFileName(midFile.FilePath) == pair.Key)
                                {
                                    matched = true;

                                    foreach (KeyValuePair<int, bool> channelPair in pair.Value)
                                    {
                                        foreach (MidChannel midChannel in midFile.MidiChannels)
                                        {
                                            if (midChannel.Number == channelPair.Key)
                                            {
                                                midChannel.IsConverted = channelPair.Value;
                                                break;
                                            }
                                        }
                                    }

                                    e.MidiFiles.Add(midFile);
                                    break;
                                }
                            }

                            if (matched)
                                break;
                        }
                    }
                }

                // The dirty flag and the event depend only on at least one file name matching. A
                // dictionary whose names all miss changes nothing and raises nothing.
                if (e.MidiFiles.Count > 0)
                {
                    _currentProject.IsDirty = true;

                    if (this.MidFileConvertChannelsChanged != null)
                        this.MidFileConvertChannelsChanged(this, e);
                }
            }
        }

        /// <summary>
        /// Case-insensitive name check over top-level files and then pack files, using ToLower on
        /// both sides and FileName rather than the full path. Returns false without a project. With
        /// a project open, a null fileName throws on ToLower.
        /// </summary>
        public bool ContainsMid(string fileName)
        {
            bool contains = false;

            if (_currentProject != null)
            {
                string mid = fileName.ToLower();
                foreach (MidFile midFile in _currentProject.MidFiles)
                {
                    if (midFile.FileName.ToLower() == mid)
                    {
                        contains = true;
                        break;
                    }
                }

                if(!contains)
                {
                    // Packs are scanned only when no top-level file matched; the inner break
                    // leaves one pack and the outer check stops the rest.
                    foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
                    {
                        foreach (MidFile midFile in midPackFile.MidFiles)
                        {
                            if (midFile.FileName.ToLower() == mid)
                            {
                                contains = true;
                                break;
                            }
                        }

                        if (contains)
                            break;
                    }
                }
            }

            return contains;
        }

        /// <summary>
        /// Same case-insensitive search as ContainsMid, but it returns message text instead of a
        /// flag. An empty string means no match or no project. A top-level match gives message 1002
        /// with the file name; a pack match gives message 2004 with the file name and the pack's
        /// file name.
        /// </summary>
        public string ContainsMidFile(string fileName)
        {
            string message = string.Empty;

            if (_currentProject != null)
            {
                string mid = fileName.ToLower();
                foreach (MidFile midFile in _currentProject.MidFiles)
                {
                    if (midFile.FileName.ToLower() == mid)
                    {
                        message = Q_Midi.Service.MessageService.GetMessage(1002, fileName);
                        break;
                    }
                }

                // The empty message doubles as the not-found flag, so packs are searched only when
                // no top-level file matched.
                if (message == string.Empty)
                {
                    foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
                    {
                        foreach (MidFile midFile in midPackFile.MidFiles)
                        {
                            if (midFile.FileName.ToLower() == mid)
                            {
                                message = Q_Midi.Service.MessageService.GetMessage(2004, fileName, Path.GetFileName(midPackFile.FilePath));
                                break;
                            }
                        }

                        // Stops at the first pack that holds the name, so the message names only
                        // that pack.
                        if (message != string.Empty)
                            break;
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// Returns the project's top-level MidFiles only; files inside packs are not part of it.
        /// Returns null without a project.
        /// </summary>
        public List<MidFile> GetCurrentMidFiles()
        {
            if (_currentProject != null)
                return _currentProject.MidFiles;

            return null;
        }

        /// <summary>
        /// Marks every top-level and pack MidFile as selected. The event lists only the files whose
        /// flag actually changed, so it is not raised when all were already selected.
        /// </summary>
        public void SelectAllMid()
        {
            if (_currentProject != null)
            {
                MidiFileEventArgs e = new MidiFileEventArgs();
                foreach (MidFile midFile in _currentProject.MidFiles)
                {
                    if (!midFile.IsSelected)
                    {
                        midFile.IsSelected = true;
                        e.MidiFiles.Add(midFile);
                    }
                }

                foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
                {
                    foreach (MidFile midFile in midPackFile.MidFiles)
                    {
                        if (!midFile.IsSelected)
                        {
                            midFile.IsSelected = true;
                            e.MidiFiles.Add(midFile);
                        }
                    }
                }

                if (e.MidiFiles.Count > 0)
                {
                    if (this.MidFileIsSelectedChanged != null)
                        this.MidFileIsSelectedChanged(this, e);
                }
            }
        }

        /// <summary>
        /// Selects the project files whose FilePath equals that of an entry in midFiles. Matching
        /// is by path, so the given objects are not marked themselves. At most one project file is
        /// selected per entry, and the event lists only newly selected files.
        /// </summary>
        public void SelectAllMid(List<MidFile> midFiles)
        {
            if (_currentProject == null)
                return;

            MidiFileEventArgs e = new MidiFileEventArgs();
            foreach (MidFile sourceItem in midFiles)
            {
                bool found = false;
                foreach (MidFile midFile in _currentProject.MidFiles)
                {
                    // A match that is already selected does not count as found, so the search goes
                    // on into the packs for an unselected file with the same path.
                    if (sourceItem.FilePath == midFile.FilePath && !midFile.IsSelected)
                    {
                        found = true;
                        midFile.IsSelected = true;
                        e.MidiFiles.Add(midFile);
                        break;
                    }
                }

                if (!found)
                {
                    // The first unselected pack file with the path is selected and ends the search
                    // for this entry.
                    foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
                    {
                        foreach (MidFile midFile in midPackFile.MidFiles)
                        {
                            if (sourceItem.FilePath == midFile.FilePath && !midFile.IsSelected)
                            {
                                found = true;
                                midFile.IsSelected = true;
                                e.MidiFiles.Add(midFile);
                                break;
                            }
                        }

                        if (found)
                            break;
                    }
                }
            }

            // The event is raised only when at least one file changed from unselected to selected.
            if (e.MidiFiles.Count > 0)
            {
                if (this.MidFileIsSelectedChanged != null)
                    this.MidFileIsSelectedChanged(this, e);
            }
        }
    }
}
