/*
 * Re-reads a WAV file from disk and pushes its new format, samples and loop into each project
 * entry that lists that path, then brings the subpatches that use the path into line with the new
 * sample count. ReloadWav2 copies the loaded data into the first matching source entry of each idb
 * file. In the same pass it refits the loop range, both original amplitude envelopes, the
 * head-and-tail node positions and the default synthesis curve of each matching pitch section,
 * percussion timbre and applied timbre. ReloadWav copies the same data but only re-points those
 * subpatches at the refreshed entry, and can also copy its base pitch. Both raise WavFileChanged
 * only when the touched idb file is the project's current one, and GetSupportBasePitch builds the
 * list of pitch numbers a demo setting allows.
 */
using System;
using System.Collections.Generic;
using Q_Midi.Utility;

namespace Q_Midi.Model;

public partial class QMidiProjectService {
    /// <summary>
    /// Needs a current project and a file that opens; if either is missing the call does nothing.
    /// With replaceSubpatch true, each matching subpatch takes the file's base pitch and loop
    /// range, or the whole sample span when the file has no loop. With false, its own loop is kept
    /// and is only pulled back when it runs past the new last sample. Subpatches are visited only
    /// inside the pass over a matching source entry, so an idb file that does not list the path
    /// leaves its subpatches untouched.
    /// </summary>
    public void ReloadWav2(string filePath, bool replaceSubpatch = true) {
        if (_currentProject == null) return;

        // OpenWavFile supplies the freshly parsed header, samples and loop. A null result returns
        // before any entry is changed, so a failed read leaves the project as it was.
        var result = OpenWavFile(filePath);
        if(result == null) return;

        // Every idb file is searched, since more than one can list the same path.
        foreach (var idbFile in _currentProject.IdbFiles) {
            foreach (var wavFile in idbFile.SourceFiles) {
                // Matching is by exact path string. The break at the end of this body stops after
                // the first match, so only one source entry per idb file is refreshed.
                if (wavFile.FilePath != filePath) continue;

                // Fields are written one by one onto the existing entry object, so any subpatch
                // that already holds this same object sees the new values.
                wavFile.AverageBytesPerSecond = result.AverageBytesPerSecond;
                wavFile.BasePitch = result.BasePitch;
                wavFile.BitsPerSample = result.BitsPerSample;
                wavFile.BlockAlign = result.BlockAlign;
                wavFile.Channels = result.Channels;
                // The file's loop may have its ends swapped, and Min/Max stores it ordered, so a
                // loop of 800..200 is kept as 200..800. A file without a loop clears the entry's
                // loop.
                if (result.LoopRange != null) {
                    var start = Math.Min(result.LoopRange.Start, result.LoopRange.End);
                    var end = Math.Max(result.LoopRange.Start, result.LoopRange.End);
                    wavFile.LoopRange = new(start, end);
                }
                else {
                    wavFile.LoopRange = null;
                }

                // From here on the entry carries the new samples, and every bound below is
                // measured against the new last index, Samples.Count - 1.
                wavFile.SampleData = result.SampleData;
                wavFile.SampleDataLength = result.SampleDataLength;
                wavFile.SampleRate = result.SampleRate;
                wavFile.Samples = result.Samples;

                // Each pitch section whose source has the same path is refit to the new sample
                // length.
                foreach (var instrument in idbFile.Instruments) {
                    foreach (var pitchSection in instrument.PitchSections) {
                        // A section with no source, or with a source at another path, is skipped.
                        if (pitchSection.SourceFile == null ||
                            pitchSection.SourceFile.FilePath != filePath)
                            continue;
                        if (replaceSubpatch) {
                            pitchSection.BasePitch = result.BasePitch;
                            if (result.LoopRange == null) {
                                // Without a loop in the file, the loop covers the whole sample, so
                                // 1000 samples give 0..999.
                                pitchSection.LoopRange = new(0, result.Samples.Count - 1);
                            }
                            else {
                                var start = Math.Min(result.LoopRange.Start, result.LoopRange.End);
                                var end = Math.Max(result.LoopRange.Start, result.LoopRange.End);
                                pitchSection.LoopRange = new(start, end);
                            }
                        }
                        else if (pitchSection.LoopRange != null && pitchSection.LoopRange.End > result.Samples.Count - 1) {
                            // When the section keeps its own loop, only a loop that ends past the
                            // new last index is changed. If the whole loop now lies past the end,
                            // it is moved so that it ends on the last index and keeps its old
                            // length where that fits. Otherwise only its end is pulled in.
                            var newEnd = result.Samples.Count - 1;
                            if (newEnd <= pitchSection.LoopRange.Start) {
                                // Example with 1000 samples, so newEnd is 999: a loop of
                                // 1200..1500 gives 999 - (1500 - 1200 + 1) = 698 and becomes
                                // 698..999. A loop longer than the whole sample would give a
                                // negative start, which is clamped to 0.
                                var newStart = newEnd - Math.Abs(pitchSection.LoopRange.End - pitchSection.LoopRange.Start + 1);
                                if(newStart < 0) newStart = 0;
                                pitchSection.LoopRange = new(newStart, result.Samples.Count - 1);
                            }
                            else {
                                // A loop of 500..1500 over 1000 samples keeps its start and
                                // becomes 500..999. Here End is changed on the existing range
                                // object rather than through a new range.
                                pitchSection.LoopRange.End = newEnd;
                            }
                        }

                        // The original default envelope must end exactly on the last sample. A
                        // list of two or more nodes is refit at its tail, and a shorter list is
                        // replaced below.
                        if (pitchSection.OriginalDefaultAmplitudeNodes.Count >= 2) {
                            var lastNode = pitchSection.OriginalDefaultAmplitudeNodes[pitchSection.OriginalDefaultAmplitudeNodes.Count - 1];
                            if (lastNode.Abscissa != result.Samples.Count - 1) {
                                // When the envelope stops short of the end, its last node is moved
                                // out to the end. A last node at 799 becomes 999 for 1000 samples.
                                if (lastNode.Abscissa < result.Samples.Count - 1) {
                                    lastNode.Abscissa = result.Samples.Count - 1;
                                }
                                else {
                                    // When the envelope runs past the end, the loop walks back to
                                    // the last node still inside, drops every node after it, and
                                    // adds a node on the last index with that node's level unless
                                    // it already sits there. Nodes at 0, 400 and 1200 over 1000
                                    // samples become 0, 400 and 999, and the new node copies the
                                    // level of the node at 400. If no node lies inside, the list
                                    // is left as it was.
                                    for (var j = pitchSection.OriginalDefaultAmplitudeNodes.Count - 1; j >= 0; j--) {
                                        var node = pitchSection.OriginalDefaultAmplitudeNodes[j];
                                        if (node.Abscissa <= result.Samples.Count - 1) {
                                            pitchSection.OriginalDefaultAmplitudeNodes.RemoveRange(
                                                j + 1,
                                                pitchSection.OriginalDefaultAmplitudeNodes.Count - (j + 1));
                                            if (node.Abscissa == result.Samples.Count - 1) break;
                                            pitchSection.OriginalDefaultAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, node.Ordinate));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            // Fewer than two nodes cannot describe a curve, so the envelope is
                            // reset to a flat line at short.MaxValue (32767) from sample 0 to the
                            // last sample.
                            pitchSection.OriginalDefaultAmplitudeNodes.Clear();
                            pitchSection.OriginalDefaultAmplitudeNodes.Add(new LineNode(0, (double)short.MaxValue));
                            pitchSection.OriginalDefaultAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1,
                                (double)short.MaxValue));
                        }

                        // The original envelope is a separate list and gets the same tail fitting
                        // on its own, so the two curves may end up with different node sets.
                        if (pitchSection.OriginalAmplitudeNodes.Count >= 2) {
                            var lastNode = pitchSection.OriginalAmplitudeNodes[pitchSection.OriginalAmplitudeNodes.Count - 1];
                            if (lastNode.Abscissa != result.Samples.Count - 1) {
                                if (lastNode.Abscissa < result.Samples.Count - 1) {
                                    lastNode.Abscissa = result.Samples.Count - 1;
                                }
                                else {
                                    for (var j = pitchSection.OriginalAmplitudeNodes.Count - 1; j >= 0; j--) {
                                        var node = pitchSection.OriginalAmplitudeNodes[j];
                                        if (node.Abscissa <= result.Samples.Count - 1) {
                                            pitchSection.OriginalAmplitudeNodes.RemoveRange(
                                                j + 1,
                                                pitchSection.OriginalAmplitudeNodes.Count - (j + 1));
                                            if (node.Abscissa == result.Samples.Count - 1) break;
                                            pitchSection.OriginalAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, node.Ordinate));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            pitchSection.OriginalAmplitudeNodes.Clear();
                            pitchSection.OriginalAmplitudeNodes.Add(new LineNode(0, (double)short.MaxValue));
                            pitchSection.OriginalAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1,
                                (double)short.MaxValue));
                        }

                        // In head-and-tail mode the node at index 1 is tied to the loop start.
                        // offset is how far the loop start now lies from that node. A non-zero
                        // offset slides every node from index 1 on, and the release and sustain
                        // ranges, by that amount, while index 0 stays put. Example: a loop start
                        // of 600 with node 1 at 500 gives an offset of 100, so nodes at 500 and
                        // 800 move to 600 and 900.
                        if (pitchSection.Mode == SynthesizeMode.HeadAndTail) {
                            // Index 1 is read directly, so the synthesis node list is expected to
                            // hold at least two nodes in this mode.
                            var secondNode = pitchSection.SynthesizeAmplitudeNodes[1];
                            var offset = pitchSection.LoopRange.Start - secondNode.Abscissa;
                            if (offset != 0) {
                                for (var j = 1; j < pitchSection.SynthesizeAmplitudeNodes.Count; j++) {
                                    var node = pitchSection.SynthesizeAmplitudeNodes[j];
                                    node.Abscissa += offset;
                                    // The clamp only stops negative positions after a backward
                                    // shift. It can leave several nodes stacked at 0.
                                    if (node.Abscissa < 0) node.Abscissa = 0;
                                }

                                // Release and sustain ranges move by the same offset so they stay
                                // aligned with the shifted nodes. Their ends are not clamped at 0
                                // the way nodes are.
                                if (pitchSection.ReleaseRange != null) {
                                    var start = pitchSection.ReleaseRange.Start + offset;
                                    var end = pitchSection.ReleaseRange.End + offset;
                                    pitchSection.ReleaseRange = new((long)start, (long)end);
                                }

                                if (pitchSection.SustainRange != null) {
                                    var start = pitchSection.SustainRange.Start + offset;
                                    var end = pitchSection.SustainRange.End + offset;
                                    pitchSection.SustainRange = new((long)start, (long)end);
                                }

                                if (pitchSection.LoopRange != null) {
                                    // The attack-decay span is rebuilt to run from sample 0 up to
                                    // the current loop start, which is where node 1 now sits.
                                    pitchSection.AttackDecayRange = new(0, pitchSection.LoopRange.Start);
                                }
                            }
                        }
                        else if (pitchSection.Mode == SynthesizeMode.HeadOnly) {
                            // Head-only mode has no sustain part, so any leftover sustain range is
                            // dropped.
                            if (pitchSection.SustainRange != null) {
                                pitchSection.SustainRange = null;
                            }
                        }

                        // firstNode is taken from the end of the default synthesis list and
                        // compared with the last synthesis node. If it ends earlier it is pushed
                        // out to the same abscissa, so the default curve never stops short of the
                        // synthesis curve. It is never pulled back. The synthesis list is read at
                        // Count - 1 without a check, so it is expected to be non-empty here.
                        if (pitchSection.SynthesizeDefaultAmplitudeNodes.Count > 0) {
                            var firstNode = pitchSection.SynthesizeDefaultAmplitudeNodes[pitchSection.SynthesizeDefaultAmplitudeNodes.Count - 1];
                            var lastNode = pitchSection.SynthesizeAmplitudeNodes[pitchSection.SynthesizeAmplitudeNodes.Count - 1];
                            if (firstNode.Abscissa < lastNode.Abscissa) {
                                firstNode.Abscissa = lastNode.Abscissa;
                            }
                        }
                    }
                }

                // Percussion timbres that use the path get the same steps as pitch sections: base
                // pitch and loop are replaced or clamped, both original envelopes are refit,
                // head-and-tail nodes are shifted and the default synthesis curve is extended.
                foreach (var percussion in idbFile.Percussions) {
                    foreach (var timbre in percussion.Timbres) {
                        if (timbre.SourceFile == null ||
                            timbre.SourceFile.FilePath != filePath)
                            continue;
                        if (replaceSubpatch) {
                            timbre.BasePitch = result.BasePitch;
                            if (result.LoopRange == null) {
                                timbre.LoopRange = new(0, result.Samples.Count - 1);
                            }
                            else {
                                var start = Math.Min(result.LoopRange.Start, result.LoopRange.End);
                                var end = Math.Max(result.LoopRange.Start, result.LoopRange.End);
                                timbre.LoopRange = new(start, end);
                            }
                        }
                        else if (timbre.LoopRange != null && timbre.LoopRange.End > result.Samples.Count - 1) {
                            // The clamp is the same as for pitch sections: with 1000 samples a
                            // loop of 1200..1500 becomes 698..999, and a loop of 500..1500 becomes
                            // 500..999.
                            var newEnd = result.Samples.Count - 1;
                            if (newEnd <= timbre.LoopRange.Start) {
                                var newStart = newEnd - Math.Abs(timbre.LoopRange.End - timbre.LoopRange.Start + 1);
                                if(newStart < 0) newStart = 0;
                                timbre.LoopRange = new(newStart, result.Samples.Count - 1);
                            }
                            else {
                                timbre.LoopRange.End = newEnd;
                            }
                        }

                        // The timbre's original default envelope is tail-fitted in the same way,
                        // including the flat 32767 reset when it holds fewer than two nodes.
                        if (timbre.OriginalDefaultAmplitudeNodes.Count >= 2) {
                            var lastNode = timbre.OriginalDefaultAmplitudeNodes[timbre.OriginalDefaultAmplitudeNodes.Count - 1];
                            if (lastNode.Abscissa != result.Samples.Count - 1) {
                                if (lastNode.Abscissa < result.Samples.Count - 1) {
                                    lastNode.Abscissa = result.Samples.Count - 1;
                                }
                                else {
                                    for (var j = timbre.OriginalDefaultAmplitudeNodes.Count - 1; j >= 0; j--) {
                                        var node = timbre.OriginalDefaultAmplitudeNodes[j];
                                        if (node.Abscissa <= result.Samples.Count - 1) {
                                            timbre.OriginalDefaultAmplitudeNodes.RemoveRange(j + 1, timbre.OriginalDefaultAmplitudeNodes.Count - (j + 1));
                                            if (node.Abscissa == result.Samples.Count - 1) break;
                                            timbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, node.Ordinate));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            timbre.OriginalDefaultAmplitudeNodes.Clear();
                            timbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(0, (double)short.MaxValue));
                            timbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, (double)short.MaxValue));
                        }

                        if (timbre.OriginalAmplitudeNodes.Count >= 2) {
                            var lastNode = timbre.OriginalAmplitudeNodes[timbre.OriginalAmplitudeNodes.Count - 1];
                            if (lastNode.Abscissa != result.Samples.Count - 1) {
                                if (lastNode.Abscissa < result.Samples.Count - 1) {
                                    lastNode.Abscissa = result.Samples.Count - 1;
                                }
                                else {
                                    for (var j = timbre.OriginalAmplitudeNodes.Count - 1; j >= 0; j--) {
                                        var node = timbre.OriginalAmplitudeNodes[j];
                                        if (node.Abscissa <= result.Samples.Count - 1) {
                                            timbre.OriginalAmplitudeNodes.RemoveRange(j + 1, timbre.OriginalAmplitudeNodes.Count - (j + 1));
                                            if (node.Abscissa == result.Samples.Count - 1) break;
                                            timbre.OriginalAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, node.Ordinate));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            timbre.OriginalAmplitudeNodes.Clear();
                            timbre.OriginalAmplitudeNodes.Add(new LineNode(0, (double)short.MaxValue));
                            timbre.OriginalAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, (double)short.MaxValue));
                        }

                        // The head-and-tail shift for the timbre is again anchored on node 1 and
                        // the loop start, and it moves the release and sustain ranges with the
                        // nodes.
                        if (timbre.Mode == SynthesizeMode.HeadAndTail) {
                            var secondNode = timbre.SynthesizeAmplitudeNodes[1];
                            var offset = timbre.LoopRange.Start - secondNode.Abscissa;
                            if (offset != 0) {
                                for (var j = 1; j < timbre.SynthesizeAmplitudeNodes.Count; j++) {
                                    var node = timbre.SynthesizeAmplitudeNodes[j];
                                    node.Abscissa += offset;
                                    if (node.Abscissa < 0) node.Abscissa = 0;
                                }

                                if (timbre.ReleaseRange != null) {
                                    var start = timbre.ReleaseRange.Start + offset;
                                    var end = timbre.ReleaseRange.End + offset;
                                    timbre.ReleaseRange = new((long)start, (long)end);
                                }

                                if (timbre.SustainRange != null) {
                                    var start = timbre.SustainRange.Start + offset;
                                    var end = timbre.SustainRange.End + offset;
                                    timbre.SustainRange = new((long)start, (long)end);
                                }

                                if (timbre.LoopRange != null) {
                                    timbre.AttackDecayRange = new(0, timbre.LoopRange.Start);
                                }
                            }
                        }
                        else if (timbre.Mode == SynthesizeMode.HeadOnly) {
                            if (timbre.SustainRange != null) {
                                timbre.SustainRange = null;
                            }
                        }

                        // This keeps the timbre's default synthesis curve reaching at least as far
                        // as its synthesis curve.
                        if (timbre.SynthesizeDefaultAmplitudeNodes.Count > 0) {
                            var firstNode = timbre.SynthesizeDefaultAmplitudeNodes[timbre.SynthesizeDefaultAmplitudeNodes.Count - 1];
                            var lastNode = timbre.SynthesizeAmplitudeNodes[timbre.SynthesizeAmplitudeNodes.Count - 1];
                            if (firstNode.Abscissa < lastNode.Abscissa) {
                                firstNode.Abscissa = lastNode.Abscissa;
                            }
                        }
                    }

                    // The percussion's applied timbre is handled after its timbre list and on its
                    // own. When it is absent or uses another path, continue moves on to the next
                    // percussion.
                    if (percussion.ApplyTimbre == null ||
                        percussion.ApplyTimbre.SourceFile == null ||
                        percussion.ApplyTimbre.SourceFile.FilePath != filePath)
                        continue;
                    // The applied timbre's loop is replaced from the file, or clamped to the new
                    // length, by the same rules as above.
                    if (replaceSubpatch) {
                        percussion.ApplyTimbre.BasePitch = result.BasePitch;
                        if (result.LoopRange == null) {
                            percussion.ApplyTimbre.LoopRange = new(0, result.Samples.Count - 1);
                        }
                        else {
                            var start = Math.Min(result.LoopRange.Start, result.LoopRange.End);
                            var end = Math.Max(result.LoopRange.Start, result.LoopRange.End);
                            percussion.ApplyTimbre.LoopRange = new(start, end);
                        }
                    }
                    else if (percussion.ApplyTimbre.LoopRange != null && percussion.ApplyTimbre.LoopRange.End > result.Samples.Count - 1) {
                        var newEnd = result.Samples.Count - 1;
                        if (newEnd <= percussion.ApplyTimbre.LoopRange.Start) {
                            var newStart = newEnd - Math.Abs(percussion.ApplyTimbre.LoopRange.End - percussion.ApplyTimbre.LoopRange.Start + 1);
                            if(newStart < 0) newStart = 0;
                            percussion.ApplyTimbre.LoopRange = new(newStart, result.Samples.Count - 1);
                        }
                        else {
                            percussion.ApplyTimbre.LoopRange.End = newEnd;
                        }
                    }

                    // Both original envelopes of the applied timbre are refit to end on the last
                    // sample.
                    if (percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count >= 2) {
                        var lastNode = percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes[percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count - 1];
                        if (lastNode.Abscissa != result.Samples.Count - 1) {
                            if (lastNode.Abscissa < result.Samples.Count - 1) {
                                lastNode.Abscissa = result.Samples.Count - 1;
                            }
                            else {
                                for (var j = percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count - 1; j >= 0; j--) {
                                    var node = percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes[j];
                                    if (node.Abscissa <= result.Samples.Count - 1) {
                                        percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.RemoveRange(j + 1, percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Count - (j + 1));
                                        if (node.Abscissa == result.Samples.Count - 1) break;
                                        percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, node.Ordinate));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else {
                        percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Clear();
                        percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(0, (double)short.MaxValue));
                        percussion.ApplyTimbre.OriginalDefaultAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, (double)short.MaxValue));
                    }

                    if (percussion.ApplyTimbre.OriginalAmplitudeNodes.Count >= 2) {
                        var lastNode = percussion.ApplyTimbre.OriginalAmplitudeNodes[percussion.ApplyTimbre.OriginalAmplitudeNodes.Count - 1];
                        if (lastNode.Abscissa != result.Samples.Count - 1) {
                            if (lastNode.Abscissa < result.Samples.Count - 1) {
                                lastNode.Abscissa = result.Samples.Count - 1;
                            }
                            else {
                                for (var j = percussion.ApplyTimbre.OriginalAmplitudeNodes.Count - 1; j >= 0; j--) {
                                    var node = percussion.ApplyTimbre.OriginalAmplitudeNodes[j];
                                    if (node.Abscissa <= result.Samples.Count - 1) {
                                        percussion.ApplyTimbre.OriginalAmplitudeNodes.RemoveRange(j + 1, percussion.ApplyTimbre.OriginalAmplitudeNodes.Count - (j + 1));
                                        if (node.Abscissa == result.Samples.Count - 1) break;
                                        percussion.ApplyTimbre.OriginalAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, node.Ordinate));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else {
                        percussion.ApplyTimbre.OriginalAmplitudeNodes.Clear();
                        percussion.ApplyTimbre.OriginalAmplitudeNodes.Add(new LineNode(0, (double)short.MaxValue));
                        percussion.ApplyTimbre.OriginalAmplitudeNodes.Add(new LineNode(result.Samples.Count - 1, (double)short.MaxValue));
                    }

                    // The applied timbre's head-and-tail nodes and ranges follow its loop start by
                    // the same offset rule.
                    if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadAndTail) {
                        var secondNode = percussion.ApplyTimbre.SynthesizeAmplitudeNodes[1];
                        var offset = percussion.ApplyTimbre.LoopRange.Start - secondNode.Abscissa;
                        if (offset != 0) {
                            for (var j = 1; j < percussion.ApplyTimbre.SynthesizeAmplitudeNodes.Count; j++) {
                                var node = percussion.ApplyTimbre.SynthesizeAmplitudeNodes[j];
                                node.Abscissa += offset;
                                if (node.Abscissa < 0) node.Abscissa = 0;
                            }

                            if (percussion.ApplyTimbre.ReleaseRange != null) {
                                var start = percussion.ApplyTimbre.ReleaseRange.Start + offset;
                                var end = percussion.ApplyTimbre.ReleaseRange.End + offset;
                                percussion.ApplyTimbre.ReleaseRange = new((long)start, (long)end);
                            }

                            if (percussion.ApplyTimbre.SustainRange != null) {
                                var start = percussion.ApplyTimbre.SustainRange.Start + offset;
                                var end = percussion.ApplyTimbre.SustainRange.End + offset;
                                percussion.ApplyTimbre.SustainRange = new((long)start, (long)end);
                            }

                            if (percussion.ApplyTimbre.LoopRange != null) {
                                percussion.ApplyTimbre.AttackDecayRange = new(0, percussion.ApplyTimbre.LoopRange.Start);
                            }
                        }
                    }
                    else if (percussion.ApplyTimbre.Mode == SynthesizeMode.HeadOnly) {
                        if (percussion.ApplyTimbre.SustainRange != null) {
                            percussion.ApplyTimbre.SustainRange = null;
                        }
                    }

                    // The applied timbre's default synthesis curve is extended the same way as for
                    // timbres.
                    if (percussion.ApplyTimbre.SynthesizeDefaultAmplitudeNodes.Count > 0) {
                        var firstNode = percussion.ApplyTimbre.SynthesizeDefaultAmplitudeNodes[percussion.ApplyTimbre.SynthesizeDefaultAmplitudeNodes.Count - 1];
                        var lastNode = percussion.ApplyTimbre.SynthesizeAmplitudeNodes[percussion.ApplyTimbre.SynthesizeAmplitudeNodes.Count - 1];
                        if (firstNode.Abscissa < lastNode.Abscissa) {
                            firstNode.Abscissa = lastNode.Abscissa;
                        }
                    }
                }

                // If this idb file is not the project's current one, the loop ends with no event.
                // Otherwise WavFileChanged is raised with the refreshed entry and its path. In
                // both cases the search then moves to the next idb file.
                if (_currentProject.CurrentIdbFile.FilePath != idbFile.FilePath) break;
                var args = new EditWavFileEventArgs() {
                    EditWavFile = wavFile,
                    FullPath = wavFile.FilePath
                };
                this.WavFileChanged?.Invoke(this, args);

                break;
            }
        }
    }

    /// <summary>
    /// This lighter reload makes the same header and sample copy into the first matching source
    /// entry of each idb file, then re-points subpatches at that entry. Unlike ReloadWav2 it leaves
    /// subpatch loop ranges and envelopes untouched. Its subpatch pass also runs for every idb
    /// file, whether or not that file lists the path.
    /// </summary>
    public void ReloadWav(string filePath, bool replaceSubpatch = true) {
        if (_currentProject == null) return;

        var result = OpenWavFile(filePath);
        if(result == null) return;

        foreach (var idbFile in _currentProject.IdbFiles) {
            foreach (var wavFile in idbFile.SourceFiles) {
                if (wavFile.FilePath != filePath) continue;
                
                wavFile.AverageBytesPerSecond = result.AverageBytesPerSecond;
                wavFile.BasePitch = result.BasePitch;
                wavFile.BitsPerSample = result.BitsPerSample;
                wavFile.BlockAlign = result.BlockAlign;
                wavFile.Channels = result.Channels;
                // The loop is stored ordered from low to high, or cleared when the file has none.
                if (result.LoopRange != null) {
                    var start = Math.Min(result.LoopRange.Start, result.LoopRange.End);
                    var end = Math.Max(result.LoopRange.Start, result.LoopRange.End);
                    wavFile.LoopRange = new(start, end);
                }
                else {
                    wavFile.LoopRange = null;
                }

                wavFile.SampleData = result.SampleData;
                wavFile.SampleDataLength = result.SampleDataLength;
                wavFile.SampleRate = result.SampleRate;
                wavFile.Samples = result.Samples;

                // The break sits before the event, so a non-current idb file is refreshed with no
                // event. In both cases only the first matching entry is updated before the
                // subpatch pass below.
                if (_currentProject.CurrentIdbFile.FilePath != idbFile.FilePath) break;
                var args = new EditWavFileEventArgs() {
                    EditWavFile = wavFile,
                    FullPath = wavFile.FilePath
                };
                this.WavFileChanged?.Invoke(this, args);

                break;
            }

            // Each pitch section whose source path matches is pointed at the first source entry in
            // this idb file with that path, which is the entry just refreshed. When the idb file
            // lists no such entry, the section keeps its old source object.
            foreach (var instrument in idbFile.Instruments) {
                foreach (var pitchSection in instrument.PitchSections) {
                    if(pitchSection.SourceFile == null || 
                       pitchSection.SourceFile.FilePath != filePath) 
                        continue;
                    foreach (var wavFile in idbFile.SourceFiles) {
                        if(wavFile.FilePath != filePath) continue;
                        
                        pitchSection.SourceFile = wavFile;
                        // With replaceSubpatch false, only the reference is swapped. With true,
                        // the section also takes the refreshed entry's base pitch.
                        if (!replaceSubpatch) break;

                        pitchSection.BasePitch = wavFile.BasePitch;
                        break;
                    }
                }
            }

            // Percussion timbres and the applied timbre are re-pointed the same way. The applied
            // timbre and its source are checked for null before the path is compared.
            foreach (var percussion in idbFile.Percussions) {
                foreach (var timbre in percussion.Timbres) {
                    if(timbre.SourceFile == null || 
                       timbre.SourceFile.FilePath != filePath) 
                        continue;
                    foreach (var wavFile in idbFile.SourceFiles) {
                        if(wavFile.FilePath != filePath) continue;
                        
                        timbre.SourceFile = wavFile;
                        if (!replaceSubpatch) break;

                        timbre.BasePitch = wavFile.BasePitch;
                        break;
                    }
                }
                if (percussion.ApplyTimbre != null && 
                    percussion.ApplyTimbre.SourceFile != null && 
                    percussion.ApplyTimbre.SourceFile.FilePath == filePath) {
                    foreach (var wavFile in idbFile.SourceFiles) {
                        if(wavFile.FilePath != filePath) continue;
                        
                        percussion.ApplyTimbre.SourceFile = wavFile;
                        if (!replaceSubpatch) break;

                        percussion.ApplyTimbre.BasePitch = wavFile.BasePitch;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns a new list of the pitch numbers a demo setting allows, chosen by the IC series
    /// GetIcSeries reports for it. NX1 uses its own min..max range. NY5Plus Lite projects take the
    /// list PitchUtility builds from ToneSubpatchMaximum. Other NY5Plus types and all other series
    /// get the general range. Ranges include both ends, so a min of 3 and a max of 5 give 3, 4, 5.
    /// </summary>
    public List<int> GetSupportBasePitch(IDemoSetting setting) {
        var result = new List<int>();
        var icSeries = this.GetIcSeries(setting);
        if (icSeries == IcSeries.NY5Plus) {
            // The as cast yields null when the setting is not a Ny5PlusDemoSetting, so an NY5Plus
            // series is expected to come with that setting type.
            var ny5PlusSetting = setting as Ny5PlusDemoSetting;
            if (ny5PlusSetting.Type == ProjectType.Lite) {
                result = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusSetting.ToneSubpatchMaximum);
            }
            else {
                // A non-Lite NY5Plus project is not limited by subpatch count and lists every
                // number in the general range.
                var supportedMinPitchNumber = PitchUtility.SupportedMinPitchNumber;
                var supportedMaxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
                for (var i = supportedMinPitchNumber; i <= supportedMaxPitchNumber; i++) {
                    result.Add(i);
                }
            }
        }
        else if(icSeries == IcSeries.NX1) {
            var supportedMinPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
            var supportedMaxPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
            for (var i = supportedMinPitchNumber; i <= supportedMaxPitchNumber; i++) {
                result.Add(i);
            }
        }
        else {
            // Any series other than NY5Plus and NX1 falls back to the general range.
            var supportedMinPitchNumber = PitchUtility.SupportedMinPitchNumber;
            var supportedMaxPitchNumber = PitchUtility.SupportedMaxPitchNumber;
            for (var i = supportedMinPitchNumber; i <= supportedMaxPitchNumber; i++) {
                result.Add(i);
            }
        }

        return result;
    }
}
