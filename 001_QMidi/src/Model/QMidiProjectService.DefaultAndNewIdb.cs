/*
 * Builds and registers instrument databases (IDB files) for the current project. A bundled default
 * database is copied from the application's default folder into the project's IDB folder, opened,
 * corrected for the active demo setting's IC series, given an encoding and added to the project.
 * For an NY6 setting, the instrument and percussion definitions are instead rebuilt from an XML
 * resource embedded in the assembly, and each subpatch is tied to a wave file already listed in
 * the IDB's source files. Other entry points convert SF2 files or older IDB files to the .idb3
 * format, or create an empty IDB holding one instrument and one percussion per entry in the name
 * tables. All of them depend on the current project and its demo settings, so a project must be
 * loaded before calling them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Threading;
using Microsoft.Win32;
using System.Reflection;

using Nyquest.Core;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Idb3;
using Nyquest.Md2FileConverter.SoundFile;
using Nyquest.Gui;

using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using System.Linq.Expressions;
using System.Drawing.Imaging;
using System.Media;
using NAudio.Midi;
using WPath = System.Windows.Shapes.Path;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region Public Method

        /// <summary>
        /// Rebuilds idbFile's instruments and percussions from the embedded NY6 XML that matches
        /// the GM_LE, GM_Vintage or GM_Ultimate type. Each XML subpatch is bound to the source wave
        /// whose file name matches, and its envelopes, ADSR ranges, encoding and vibrato are
        /// converted onto a new PitchSection or Timbre. The built lists then replace
        /// idbFile.Instruments and idbFile.Percussions as a whole. Instrument and percussion
        /// numbers come from the XML, while pitch sections and timbres are renumbered from zero in
        /// the order they are kept.
        /// </summary>
        public void LoadNy6DefaultIdb(IdbFile idbFile, DefaultIdbType type)
        {
            Idb3XmlFile idb3XmlFile = null;
            string resourceFileName = string.Empty;
            switch (type)
            {
                case DefaultIdbType.GM_LE:
                    resourceFileName = "Q_Midi.IdbXmlFile.IDB_LE_Ny6.xml";
                    break;
                case DefaultIdbType.GM_Vintage:
                    resourceFileName = "Q_Midi.IdbXmlFile.IDB_Vintage_Ny6.xml";
                    break;
                case DefaultIdbType.GM_Ultimate:
                    resourceFileName = "Q_Midi.IdbXmlFile.IDB_Ultimate_Ny6.xml";
                    break;
            }
            // Any other type, including every NY5plus type, leaves the name empty, so the method
            // returns without touching idbFile.
            if (resourceFileName != string.Empty)
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                var resources = assembly.GetManifestResourceNames();
                idb3XmlFile = new Idb3XmlFile();
                // GetManifestResourceStream returns null when no embedded resource has exactly
                // this name, so these names must match the build's resource naming of namespace,
                // folder and file.
                using (var stream = assembly.GetManifestResourceStream(resourceFileName))
                {
                    idb3XmlFile.Read(stream);
                }
                // Names of XML subpatches whose wave could not be found among idbFile.SourceFiles,
                // shared by the instrument and percussion loops.
                List<string> lostSourceFiles = new List<string>();
                List<Instrument> instruments = new List<Instrument>();
                foreach (var instrument in idb3XmlFile.Instruments)
                {
                    Instrument inst = new Instrument();
                    inst.Name = instrument.Name;
                    inst.Number = instrument.Number;
                    // The counter is incremented only after the missing-wave check, so numbers
                    // stay contiguous over the kept subpatches. For example, if the second of
                    // three subpatches has no wave, the first and third become 0 and 1.
                    int subPatchNumber = 0;
                    foreach (var subpatch in instrument.SubPatches)
                    {
                        PitchSection ps = new PitchSection();
                        // Only the file-name part of each wave's path is compared with the XML
                        // SourceFile. The comparison is exact and case-sensitive, and the first
                        // match wins.
                        foreach (WavFile wf in idbFile.SourceFiles)
                        {
                            if (Path.GetFileName(wf.FilePath) == subpatch.SourceFile)
                            {
                                ps.SourceFile = wf;
                                break;
                            }
                        }
                        // A subpatch without a matching wave is dropped instead of being added
                        // half-built. Its SourceFile name is recorded in lostSourceFiles, and
                        // numbering skips it.
                        if (ps.SourceFile == null)
                        {
                            lostSourceFiles.Add(subpatch.SourceFile);
                            ps = null;
                            continue;
                        }
                        ps.BasePitch = Convert.ToInt32(subpatch.BasePitch);
                        ps.MaxPitch = Convert.ToInt32(subpatch.MaxPitch);
                        ps.MinPitch = Convert.ToInt32(subpatch.MinPitch);
                        if (subpatch.LoopRange != null)
                            ps.LoopRange = new Range(subpatch.LoopRange.StartIndex, subpatch.LoopRange.EndIndex);
                        // The mode strings are matched exactly. Any other value leaves Mode at
                        // whatever the new PitchSection starts with.
                        if (subpatch.SynthesizeMode == "HeadOnly")
                            ps.Mode = SynthesizeMode.HeadOnly;
                        else if (subpatch.SynthesizeMode == "Head+Tail")
                            ps.Mode = SynthesizeMode.HeadAndTail;
                        else if (subpatch.SynthesizeMode == "TailOnly")
                            ps.Mode = SynthesizeMode.TailOnly;
                        ps.Name = subpatch.Name;
                        ps.Number = subPatchNumber;
                        subPatchNumber++;
                        // When the XML gives no NY6 encoding factor, a pitch section falls back to
                        // ADPCM5 for the head and PCM for the tail. When a factor is given, a head
                        // or tail string other than ADPCM5 or PCM leaves that part at the new
                        // Ny6EncodeAlgorithm's initial value.
                        if (subpatch.EncodingMode.NY6EncodingFactor != null)
                        {
                            ps.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                            if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5")
                                ps.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                            else if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM")
                                ps.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                            if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5")
                                ps.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                            else if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM")
                                ps.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                        }
                        else
                        {
                            ps.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                            ps.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                            ps.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                        }
                        #region Original Amplitude Nodes
                        if (ps.SourceFile != null)
                        {
                            // Halving the byte length gives the count of two-byte samples. For
                            // example, 20000 bytes give 10000 samples, with a last index of 9999.
                            // Every clamp below uses sampleDataCount - 1 as the final valid index.
                            long sampleDataCount = ps.SourceFile.SampleDataLength / 2;
                            double waveTime = (double)sampleDataCount / ps.SourceFile.SampleRate;
                            ps.OriginalDefaultAmplitudeNodes.Clear();
                            // The default envelope is a flat line at 32767, the largest 16-bit
                            // signed value, running from the first to the last sample.
                            INode firstNode = new LineNode(0, 32767);
                            INode lastNode = new LineNode(sampleDataCount - 1, 32767);
                            ps.OriginalDefaultAmplitudeNodes.Add(firstNode);
                            ps.OriginalDefaultAmplitudeNodes.Add(lastNode);
                            ps.OriginalAmplitudeNodes.Clear();
                            // Each source node time is converted from milliseconds to a sample
                            // index at the wave's own sample rate and then clamped into the range
                            // 0 to sampleDataCount - 1.
                            foreach (var ampNode in subpatch.SourceNodes)
                            {
                                INode tmpNode = null;
                                long abscissa = WavUtility.MsToSampleIndex(ampNode.Time, ps.SourceFile.SampleRate);
                                if (abscissa < 0)
                                {
                                    abscissa = 0;
                                }
                                else if (abscissa >= sampleDataCount)
                                {
                                    // A node past the end collapses onto the last index only once.
                                    // With 10000 samples, two nodes converting to 10400 and 11000
                                    // are handled like this: the first becomes 9999, and the
                                    // second is skipped because the previous kept node already
                                    // sits at 9999.
                                    if (ps.OriginalAmplitudeNodes.Count > 0 && ps.OriginalAmplitudeNodes[ps.OriginalAmplitudeNodes.Count - 1].Abscissa == sampleDataCount - 1)
                                        continue;
                                    else
                                        abscissa = sampleDataCount - 1;
                                }
                                // The last XML node is pulled or pushed onto the final sample so
                                // the original envelope always reaches the end of the wave. For
                                // example, a last node at 8000 of 10000 samples moves to 9999.
                                if (subpatch.SourceNodes.IndexOf(ampNode) == subpatch.SourceNodes.Count - 1 && abscissa != sampleDataCount - 1)
                                    abscissa = sampleDataCount - 1;
                                int sampleValue = WavUtility.PercentageToSampleValue(ampNode.Percentage);
                                // Node types other than Line and Curve produce no node and are
                                // left out of the envelope.
                                if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                                {
                                    tmpNode = new LineNode(abscissa, sampleValue);
                                }
                                else if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                                {
                                    tmpNode = new CurveNode(abscissa, sampleValue);
                                }
                                if (tmpNode != null)
                                {
                                    ps.OriginalAmplitudeNodes.Add(tmpNode);
                                }
                            }
                            // Fewer than two kept nodes cannot form even one segment, so the list
                            // falls back to the same flat full-scale line used for the default
                            // envelope.
                            if (ps.OriginalAmplitudeNodes.Count < 2)
                            {
                                ps.OriginalAmplitudeNodes.Clear();
                                INode sfnode = new LineNode(0, 32767);
                                INode slnode = new LineNode(sampleDataCount - 1, 32767);
                                ps.OriginalAmplitudeNodes.Add(sfnode);
                                ps.OriginalAmplitudeNodes.Add(slnode);
                            }
                        }
                        #endregion
                        #region Synthesize Amplitude Nodes
                        // Synthesize nodes are converted with the source wave's sample rate but
                        // clamped only at zero. No upper bound against the source length applies
                        // to them.
                        ps.SynthesizeAmplitudeNodes.Clear();
                        foreach (var ampNode in subpatch.SynthesizeNodes)
                        {
                            INode tmpNode = null;
                            // ps.SourceFile is set here, because the missing-wave case was skipped
                            // by the earlier continue.
                            long abscissa = WavUtility.MsToSampleIndex(ampNode.Time, ps.SourceFile.SampleRate);
                            if (abscissa < 0)
                            {
                                abscissa = 0;
                            }
                            int sampleValue = WavUtility.PercentageToSampleValue(ampNode.Percentage);
                            if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                            {
                                tmpNode = new LineNode(abscissa, sampleValue);
                            }
                            else if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                            {
                                tmpNode = new CurveNode(abscissa, sampleValue);
                            }
                            if (tmpNode != null)
                            {
                                // Two consecutive synthesize nodes may not share an index. A node
                                // that lands on the previous node's abscissa is shifted one sample
                                // later, so 500 and 500 become 500 and 501. Only the immediately
                                // preceding node is compared.
                                if (ps.SynthesizeAmplitudeNodes.Count > 0 && ps.SynthesizeAmplitudeNodes[ps.SynthesizeAmplitudeNodes.Count - 1].Abscissa == tmpNode.Abscissa)
                                    tmpNode.Abscissa += 1;
                                ps.SynthesizeAmplitudeNodes.Add(tmpNode);
                            }
                        }
                        // For Head+Tail with a loop, the part before the loop start becomes the
                        // attack/decay range, and the second synthesize node is moved onto the
                        // loop start. For example, LoopRange.Start 1200 gives AttackDecayRange (0,
                        // 1200) and node 1 at 1200. A loop starting at 0 sets no attack/decay
                        // range, so no node is moved.
                        if (ps.Mode == SynthesizeMode.HeadAndTail && ps.LoopRange != null)
                        {
                            if (ps.LoopRange.Start > 0)
                                ps.AttackDecayRange = new Range(0, ps.LoopRange.Start);
                            if (ps.AttackDecayRange != null && ps.SynthesizeAmplitudeNodes.Count > 1)
                            {
                                INode tmpNode = ps.SynthesizeAmplitudeNodes[1];
                                if (tmpNode.Abscissa != ps.LoopRange.Start)
                                    tmpNode.Abscissa = ps.LoopRange.Start;
                            }
                        }
                        #endregion
                        #region ADSR
                        // The XML stores sustain as indices into the synthesize node list, and
                        // these are turned into the sample positions of those nodes. Both indices
                        // must be in range and start must be strictly below end. For example, with
                        // 4 nodes whose abscissas are 0, 800, 3000 and 5000, Sustain 1..2 gives
                        // SustainRange (800, 3000), while 2..2 or 1..4 is rejected.
                        if (subpatch.ADSR.Sustain != null)
                        {
                            bool canSet = true;
                            if (subpatch.ADSR.Sustain.StartIndex < 0 || subpatch.ADSR.Sustain.StartIndex >= ps.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Sustain.EndIndex < 0 || subpatch.ADSR.Sustain.EndIndex >= ps.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Sustain.StartIndex >= subpatch.ADSR.Sustain.EndIndex)
                                canSet = false;
                            if (canSet)
                            {
                                // The indices are resolved after the attack/decay adjustment, so a
                                // node moved to the loop start contributes its new abscissa.
                                var node1 = ps.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.StartIndex];
                                var node2 = ps.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.EndIndex];
                                ps.SustainRange = new Range((long)node1.Abscissa, (long)node2.Abscissa);
                            }
                            else
                            {
                                // A rejected sustain is cleared on the parsed XML subpatch object
                                // itself; the pitch section's SustainRange is simply not set.
                                subpatch.ADSR.Sustain = null;
                            }
                        }
                        // Release uses the same index checks as sustain. A release with bad
                        // indices also discards the sustain, both on the pitch section and in the
                        // XML object, so a broken release never leaves a sustain behind.
                        if (subpatch.ADSR.Release != null)
                        {
                            bool canSet = true;
                            if (subpatch.ADSR.Release.StartIndex < 0 || subpatch.ADSR.Release.StartIndex >= ps.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Release.EndIndex < 0 || subpatch.ADSR.Release.EndIndex >= ps.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Release.StartIndex >= subpatch.ADSR.Release.EndIndex)
                                canSet = false;
                            if (canSet)
                            {
                                var node1 = ps.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.StartIndex];
                                var node2 = ps.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.EndIndex];
                                ps.ReleaseRange = new Range((long)node1.Abscissa, (long)node2.Abscissa);
                            }
                            else
                            {
                                ps.SustainRange = null;
                                subpatch.ADSR.Sustain = null;
                                subpatch.ADSR.Release = null;
                            }
                        }
                        #endregion

                        // The sustain and release ranges were copied from node abscissas before
                        // this correction runs, so they keep the positions the nodes had at that
                        // point.
                        CorrectAmplitudeNodes(ps.OriginalAmplitudeNodes);
                        CorrectAmplitudeNodes(ps.SynthesizeAmplitudeNodes);
                        ps.SynthesizeWavTime = subpatch.SynthesizedWavTime;

                        #region vibrato
                        // Vibrato settings are copied field by field onto the pitch section's
                        // existing Vibrato object.
                        ps.Vibrato.IsEnabled = subpatch.Vibrato.IsEnabled;
                        ps.Vibrato.Delay = subpatch.Vibrato.Delay;
                        ps.Vibrato.Depth = subpatch.Vibrato.Depth;
                        ps.Vibrato.Frequency = subpatch.Vibrato.Frequency;
                        // Removing the handler before adding it keeps a single subscription.
                        // Delegate removal matches by target and method, so the newly created
                        // delegate removes any earlier equal one.
                        ps.Vibrato.PropertyChanged -= new PropertyChangedEventHandler(Vibrato_PropertyChanged);
                        ps.Vibrato.PropertyChanged += new PropertyChangedEventHandler(Vibrato_PropertyChanged);
                        #endregion
                        ps.PropertyChanged -= new PropertyChangedEventHandler(PitchSection_PropertyChanged);
                        ps.PropertyChanged += new PropertyChangedEventHandler(PitchSection_PropertyChanged);
                        inst.PitchSections.Add(ps);
                    }
                    instruments.Add(inst);
                }
                List<Percussion> percussions = new List<Percussion>();
                // Percussions follow the same conversion as instruments, with the differences
                // noted below; missing waves land in the same lostSourceFiles list.
                foreach (var percussion in idb3XmlFile.Percussions)
                {
                    Percussion perc = new Percussion();
                    perc.Name = percussion.Name;
                    perc.Number = percussion.Number;
                    // Like subPatchNumber, this counts only timbres that found their wave, so
                    // numbering stays contiguous.
                    int timbreNumber = 0;
                    foreach (var subpatch in percussion.SubPatches)
                    {
                        Timbre timbre = new Timbre();
                        foreach (WavFile wf in idbFile.SourceFiles)
                        {
                            if (Path.GetFileName(wf.FilePath) == subpatch.SourceFile)
                            {
                                timbre.SourceFile = wf;
                                break;
                            }
                        }
                        if (timbre.SourceFile == null)
                        {
                            lostSourceFiles.Add(subpatch.SourceFile);
                            timbre = null;
                            continue;
                        }
                        // Only the base pitch is read for a timbre; no minimum or maximum pitch is
                        // set here.
                        timbre.BasePitch = Convert.ToInt32(subpatch.BasePitch);
                        if (subpatch.LoopRange != null)
                            timbre.LoopRange = new Range(subpatch.LoopRange.StartIndex, subpatch.LoopRange.EndIndex);
                        if (subpatch.SynthesizeMode == "HeadOnly")
                            timbre.Mode = SynthesizeMode.HeadOnly;
                        else if (subpatch.SynthesizeMode == "Head+Tail")
                            timbre.Mode = SynthesizeMode.HeadAndTail;
                        else if (subpatch.SynthesizeMode == "TailOnly")
                            timbre.Mode = SynthesizeMode.TailOnly;
                        timbre.Name = subpatch.Name;
                        timbre.Number = timbreNumber;
                        timbreNumber++;
                        // Unlike pitch sections, a timbre whose XML has no NY6 encoding factor
                        // gets a null Ny6EncodeAlgorithm instead of the ADPCM5 head and PCM tail
                        // fallback.
                        if (subpatch.EncodingMode.NY6EncodingFactor != null)
                        {
                            timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                            if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5")
                                timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                            else if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM")
                                timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
                            if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5")
                                timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                            else if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM")
                                timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                        }
                        else
                        {
                            timbre.Ny6EncodeAlgorithm = null;
                        }
                        #region Original Amplitude Nodes
                        if (timbre.SourceFile != null)
                        {
                            // Same sample count and flat 32767 default envelope as for pitch
                            // sections; for example, 20000 bytes of data give a last index of
                            // 9999.
                            long sampleDataCount = timbre.SourceFile.SampleDataLength / 2;
                            double waveTime = (double)sampleDataCount / timbre.SourceFile.SampleRate;
                            timbre.OriginalDefaultAmplitudeNodes.Clear();
                            INode firstNode = new LineNode(0, 32767);
                            INode lastNode = new LineNode(sampleDataCount - 1, 32767);
                            timbre.OriginalDefaultAmplitudeNodes.Add(firstNode);
                            timbre.OriginalDefaultAmplitudeNodes.Add(lastNode);
                            timbre.OriginalAmplitudeNodes.Clear();
                            // Source nodes get the same clamping as for pitch sections: below zero
                            // becomes 0, past the end collapses once onto the last index, and the
                            // last XML node is pinned to the final sample.
                            foreach (var ampNode in subpatch.SourceNodes)
                            {
                                INode tmpNode = null;
                                long abscissa = WavUtility.MsToSampleIndex(ampNode.Time, timbre.SourceFile.SampleRate);
                                if (abscissa < 0)
                                {
                                    abscissa = 0;
                                }
                                else if (abscissa >= sampleDataCount)
                                {
                                    if (timbre.OriginalAmplitudeNodes.Count > 0 && timbre.OriginalAmplitudeNodes[timbre.OriginalAmplitudeNodes.Count - 1].Abscissa == sampleDataCount - 1)
                                        continue;
                                    else
                                        abscissa = sampleDataCount - 1;
                                }
                                if (subpatch.SourceNodes.IndexOf(ampNode) == subpatch.SourceNodes.Count - 1 && abscissa != sampleDataCount - 1)
                                    abscissa = sampleDataCount - 1;
                                int sampleValue = WavUtility.PercentageToSampleValue(ampNode.Percentage);
                                if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                                {
                                    tmpNode = new LineNode(abscissa, sampleValue);
                                }
                                else if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                                {
                                    tmpNode = new CurveNode(abscissa, sampleValue);
                                }
                                if (tmpNode != null)
                                {
                                    timbre.OriginalAmplitudeNodes.Add(tmpNode);
                                }
                            }
                            // With fewer than two kept nodes the timbre falls back to the flat
                            // full-scale line over the whole wave.
                            if (timbre.OriginalAmplitudeNodes.Count < 2)
                            {
                                timbre.OriginalAmplitudeNodes.Clear();
                                INode sfnode = new LineNode(0, 32767);
                                INode slnode = new LineNode(sampleDataCount - 1, 32767);
                                timbre.OriginalAmplitudeNodes.Add(sfnode);
                                timbre.OriginalAmplitudeNodes.Add(slnode);
                            }
                        }
                        #endregion
                        #region Synthesize Amplitude Nodes
                        timbre.SynthesizeAmplitudeNodes.Clear();
                        // Unlike pitch sections, timbre synthesize nodes that share an abscissa
                        // are kept as they are and are not shifted by one sample.
                        foreach (var ampNode in subpatch.SynthesizeNodes)
                        {
                            INode tmpNode = null;
                            long abscissa = WavUtility.MsToSampleIndex(ampNode.Time, timbre.SourceFile.SampleRate);
                            if (abscissa < 0)
                            {
                                abscissa = 0;
                            }
                            int sampleValue = WavUtility.PercentageToSampleValue(ampNode.Percentage);
                            if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line)
                            {
                                tmpNode = new LineNode(abscissa, sampleValue);
                            }
                            else if (ampNode.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve)
                            {
                                tmpNode = new CurveNode(abscissa, sampleValue);
                            }
                            if (tmpNode != null)
                            {
                                timbre.SynthesizeAmplitudeNodes.Add(tmpNode);
                            }
                        }
                        // Same attack/decay rule as for pitch sections: a Head+Tail loop starting
                        // after 0 sets AttackDecayRange from 0 to the loop start and moves the
                        // second synthesize node there.
                        if (timbre.Mode == SynthesizeMode.HeadAndTail && timbre.LoopRange != null)
                        {
                            if (timbre.LoopRange.Start > 0)
                                timbre.AttackDecayRange = new Range(0, timbre.LoopRange.Start);
                            if (timbre.AttackDecayRange != null && timbre.SynthesizeAmplitudeNodes.Count > 1)
                            {
                                INode tmpNode = timbre.SynthesizeAmplitudeNodes[1];
                                if (tmpNode.Abscissa != timbre.LoopRange.Start)
                                    tmpNode.Abscissa = timbre.LoopRange.Start;
                            }
                        }
                        #endregion
                        #region ADSR
                        // Same index validation and conversion as for pitch sections. A bad
                        // sustain is cleared in the XML object, and a bad release clears the
                        // sustain on both the timbre and the XML.
                        if (subpatch.ADSR.Sustain != null)
                        {
                            bool canSet = true;
                            if (subpatch.ADSR.Sustain.StartIndex < 0 || subpatch.ADSR.Sustain.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Sustain.EndIndex < 0 || subpatch.ADSR.Sustain.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Sustain.StartIndex >= subpatch.ADSR.Sustain.EndIndex)
                                canSet = false;
                            if (canSet)
                            {
                                var node1 = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.StartIndex];
                                var node2 = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.EndIndex];
                                timbre.SustainRange = new Range((long)node1.Abscissa, (long)node2.Abscissa);
                            }
                            else
                            {
                                subpatch.ADSR.Sustain = null;
                            }
                        }
                        if (subpatch.ADSR.Release != null)
                        {
                            bool canSet = true;
                            if (subpatch.ADSR.Release.StartIndex < 0 || subpatch.ADSR.Release.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Release.EndIndex < 0 || subpatch.ADSR.Release.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count)
                                canSet = false;
                            if (subpatch.ADSR.Release.StartIndex >= subpatch.ADSR.Release.EndIndex)
                                canSet = false;
                            if (canSet)
                            {
                                var node1 = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.StartIndex];
                                var node2 = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.EndIndex];
                                timbre.ReleaseRange = new Range((long)node1.Abscissa, (long)node2.Abscissa);
                            }
                            else
                            {
                                timbre.SustainRange = null;
                                subpatch.ADSR.Sustain = null;
                                subpatch.ADSR.Release = null;
                            }
                        }
                        #endregion

                        CorrectAmplitudeNodes(timbre.OriginalAmplitudeNodes);
                        CorrectAmplitudeNodes(timbre.SynthesizeAmplitudeNodes);
                        timbre.SynthesizeWavTime = subpatch.SynthesizedWavTime;

                        timbre.PropertyChanged -= new PropertyChangedEventHandler(Timbre_PropertyChanged);
                        timbre.PropertyChanged += new PropertyChangedEventHandler(Timbre_PropertyChanged);
                        perc.Timbres.Add(timbre);
                    }
                    // The first kept timbre becomes the applied one. A percussion whose subpatches
                    // all lacked waves is still added, with no timbres and no applied timbre set
                    // here.
                    if (perc.Timbres.Count > 0)
                    {
                        perc.ApplyTimbre = perc.Timbres[0];
                    }
                    percussions.Add(perc);
                }
                // The rebuilt lists replace any instruments and percussions idbFile held before,
                // rather than being merged with them.
                if (idbFile != null)
                {
                    idbFile.Instruments = instruments;
                    idbFile.Percussions = percussions;
                }
            }
        }

        /// <summary>
        /// Adds one of the bundled default databases to the current project. The chosen file is
        /// copied from the default folder next to the executable into the project's IDB folder,
        /// opened, and its pitch ranges corrected for the current IC series. It then gets an
        /// encoding that depends on the demo setting and is registered with the project. If no IDB
        /// is current yet, it becomes the current one. Failures are reported in a message box
        /// rather than thrown.
        /// </summary>
        public void AddDefaultIdb(DefaultIdbType type)
        {
            // The default databases are looked up relative to the running executable, not the
            // project.
            string defaultDir = Path.Combine(AppUtility.GetExeDirectory(), _defaultIdbFileDirectoryName);
            string idbFilePath = string.Empty;
            switch (type)
            {
                case DefaultIdbType.GM_Ultimate:
                    idbFilePath = Path.Combine(defaultDir, "GM_Ultimate.idb3");
                    break;
                case DefaultIdbType.GM_Vintage:
                    idbFilePath = Path.Combine(defaultDir, "GM_Vintage.idb3");
                    break;
                case DefaultIdbType.GM_LE:
                    idbFilePath = Path.Combine(defaultDir, "GM_LE.idb3");
                    break;
                case DefaultIdbType.NY5plus_GM_Ultimate:
                    idbFilePath = Path.Combine(defaultDir, "NY5plus_GM_Ultimate.idb3");
                    break;
                case DefaultIdbType.NY5plus_GM_Vintage:
                    idbFilePath = Path.Combine(defaultDir, "NY5plus_GM_Vintage.idb3");
                    break;
                case DefaultIdbType.NY5plus_GM_LE:
                    idbFilePath = Path.Combine(defaultDir, "NY5plus_GM_LE.idb3");
                    break;
                case DefaultIdbType.NY5plus_Compact_2SP:
                    idbFilePath = Path.Combine(defaultDir, "NY5plus_Compact_2SP.idb3");
                    break;
                case DefaultIdbType.NY5plus_Compact_4SP:
                    idbFilePath = Path.Combine(defaultDir, "NY5plus_Compact_4SP.idb3");
                    break;
            }
            // A type with no case above leaves the path empty, and the method returns silently
            // without a message.
            if (idbFilePath != string.Empty)
            {
                // If the bundled file is absent from the default folder, message 6 is shown and
                // nothing is added.
                if (File.Exists(idbFilePath))
                {
                    // The IDB folder lives beside the project file, so the project and IDB folders
                    // are created on demand before the copy.
                    string projDir = Path.GetDirectoryName(_currentProject.FilePath);
                    if (!Directory.Exists(projDir))
                        Directory.CreateDirectory(projDir);
                    string idbCenterDir = Path.Combine(projDir, _idbDirectoryName);
                    if (!Directory.Exists(idbCenterDir))
                        Directory.CreateDirectory(idbCenterDir);
                    string fileName = Path.GetFileName(idbFilePath);
                    string newpath = Path.Combine(idbCenterDir, fileName);
                    // Two duplicate checks run in turn, first by full target path and then by file
                    // name alone. Either match shows message 8 and leaves the project unchanged.
                    if (!ContainsIdbFile(newpath))
                    {
                        if (!ContainsIdb(Path.GetFileName(newpath)))
                        {
                            #region    新idb文件向Idb中心目录复制，这样同一文件路径的Idb文件只存在一个
                            // The paths are compared case-insensitively, so the copy is skipped
                            // only when the source already is the target. Otherwise the copy
                            // overwrites any file already at the target path.
                            if (idbFilePath.ToLower() != newpath.ToLower())
                                File.Copy(idbFilePath, newpath, true);
                            #endregion
                            IdbFile idbFile = OpenNewIdbFile(newpath);
                            if (idbFile != null)
                            {
                                GetIcSeries(_currentProject.DemoSettings.Current);
                                // Pitch ranges are corrected for the current demo setting's IC
                                // series before any encoding is chosen.
                                CorrectPitchRangeByIcSeries(idbFile, _currentProject.DemoSettings.Current);
                                #region    设置Idb文件的编码方式
                                if (_currentProject != null && _currentProject.DemoSettings.Current != null)
                                {
                                    IDemoSetting currentDemoSetting = _currentProject.DemoSettings.Current;
                                    // NX1 and NY5Plus settings set PCM as the encoding for the
                                    // matching series. An NY6 setting instead rebuilds instruments
                                    // and percussions from the embedded XML, which only happens
                                    // for the three GM types. Any other setting keeps the file as
                                    // opened.
                                    if (currentDemoSetting is Nx1DemoSetting)
                                    {
                                        SetIdbFileEncodeAlgorithm(idbFile, IcSeries.NX1, EncodeAlgorithm.PCM);
                                    }
                                    else if (currentDemoSetting is Ny5PlusDemoSetting)
                                    {
                                        SetIdbFileEncodeAlgorithm(idbFile, IcSeries.NY5Plus, EncodeAlgorithm.PCM);
                                    }
                                    else if (currentDemoSetting is Ny6DemoSetting)
                                    {
                                        LoadNy6DefaultIdb(idbFile, type);
                                    }
                                    else
                                    {

                                    }
                                }
                                #endregion
                                AddNewIdb(idbFile);
                                // Only the first IDB added to a project becomes current
                                // automatically; later additions leave the current choice alone.
                                if (_currentProject.CurrentIdbFile == null)
                                    SetCurrentIdb(idbFile);
                            }
                        }
                        else
                        {
                            MessageBox.Show(MessageService.GetMessage(8), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        MessageBox.Show(MessageService.GetMessage(8), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                else
                {
                    MessageBox.Show(MessageService.GetMessage(6), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Converts an SF2 file into an .idb3 file of the same base name in the project's IDB
        /// folder, then reopens that output from disk. For example, C:\a\Piano.sf2 becomes
        /// Piano.idb3 under the project's IDB folder. An existing file of that name is the
        /// converter's target.
        /// </summary>
        public IdbFile ConvertSf2FileToIdb3File(string filePath)
        {
            SF2ToIDB2Converter sf2ToIDB2Converter = new SF2ToIDB2Converter(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath) + ".idb3";
            string idbFileDir = Path.Combine(Path.GetDirectoryName(_currentProject.FilePath), _idbDirectoryName);
            string outFilePath = Path.Combine(idbFileDir, fileName);

            sf2ToIDB2Converter.ConvertToIdb2(outFilePath);
            return OpenNewIdbFile(outFilePath);
        }

        /// <summary>
        /// Converts an older IdbFile2-format database at filePath into the current format and saves
        /// it. idb3FilePath is passed on as the destination. If the old file fails to open, nothing
        /// is written and no error is raised.
        /// </summary>
        public void ConvertIdbFileToIdb3File(string filePath, string idb3FilePath)
        {
            IdbFile2 iDbFile = new IdbFile2();
            // A null progress reporter and CancellationToken.None make the open run to completion
            // uncancelled.
            if (iDbFile.Open(filePath, null, CancellationToken.None))
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath) + ".idb3";
                string tempDir = AppUtility.GetTempDirectory();
                if (!Directory.Exists(tempDir))
                    Directory.CreateDirectory(tempDir);

                IDemoSetting demoSetting = GetCurrentDemoSetting();
                // The IC series of the current demo setting steers the conversion of the old
                // file's data.
                IcSeries icSeries = GetIcSeries(demoSetting);

                // A fresh temporary directory serves as the conversion's working area. It is
                // deleted after the save, so it must not be kept as the IDB's temp directory.
                IdbFile idbFile = ConvertIdbFile2ToIdbFile(iDbFile, idb3FilePath, tempDir, icSeries);
                if (_currentProject != null)
                {
                    Ny5PlusDemoSetting demo = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                    // For an NY5Plus Lite project, the converted IDB is marked ReducedMidi before
                    // it is saved.
                    if (demo != null && demo.Type == ProjectType.Lite)
                    {
                        idbFile.Type = IdbType.ReducedMidi;
                    }
                }
                SaveNewIdbFile(idbFile, idbFile.FilePath);
                IOUtils.SafeDeleteDirectory(tempDir);
            }
        }

        /// <summary>
        /// Creates an empty IDB at filePath, adds it to the current project and saves it at once.
        /// It then marks the project dirty and raises IdbFileAdded with the single new file.
        /// Without a current project it does nothing.
        /// </summary>
        public void CreateNewIdb(string filePath)
        {
            if (_currentProject != null)
            {
                IdbFile idbFile = CreateNewIdbFile(filePath);
                if (idbFile != null)
                {
                    _currentProject.IdbFiles.Add(idbFile);
                    Ny5PlusDemoSetting demo = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                    if (demo != null && demo.Type == ProjectType.Lite)
                    {
                        idbFile.Type = IdbType.ReducedMidi;
                    }
                }
                SaveNewIdbFile(idbFile, idbFile.FilePath);
                _currentProject.IsDirty = true;
                IdbFileEventArgs args = new IdbFileEventArgs();
                args.IdbFiles.Add(idbFile);
                if (IdbFileAdded != null)
                    IdbFileAdded(this, args);
            }
        }

        /// <summary>
        /// Creates an in-memory IDB with one empty instrument per InstrumentPatchNames entry and
        /// one empty percussion per PercussionNames entry. Each is numbered by its position, so for
        /// example the third name gets number 2. The file is not saved here.
        /// </summary>
        public IdbFile CreateNewIdbFile(string filePath)
        {
            IdbFile idbFile = new IdbFile();
            idbFile.FilePath = filePath;
            // The temporary directory is recorded in _idbTempDirectories only once, even when
            // several IDBs share the same path.
            string tempDir = AppUtility.GetTempDirectory();
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);
            idbFile.TempDirectory = tempDir;
            if (!_idbTempDirectories.Contains(tempDir))
                _idbTempDirectories.Add(tempDir);
            for (int i = 0; i < InstrumentPatchNames.Length; i++)
            {
                Instrument instrument = new Instrument();
                instrument.Name = InstrumentPatchNames[i];
                instrument.Number = i;
                idbFile.Instruments.Add(instrument);
            }
            for (int i = 0; i < PercussionNames.Length; i++)
            {
                Percussion percussion = new Percussion();
                percussion.Name = PercussionNames[i];
                percussion.Number = i;
                idbFile.Percussions.Add(percussion);
            }

            if (_currentProject != null)
            {
                Ny5PlusDemoSetting demo = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                // For an NY5Plus Lite project the new IDB is marked ReducedMidi; other settings
                // keep the IdbFile's initial type.
                if (demo != null && demo.Type == ProjectType.Lite)
                {
                    idbFile.Type = IdbType.ReducedMidi;
                }
            }
            // The current demo setting's information is written into the new IDB, with null for
            // the last argument.
            if (_currentProject != null && _currentProject.DemoSettings != null)
                WriteIdbFileInfo(_currentProject.DemoSettings.Current, idbFile, null);
            return idbFile;
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Copies IC series, IC body and NY5Plus subpatch count from the file info onto idbFile.
        /// Nothing happens if either argument is null.
        /// </summary>
        private void GetIdbFileInfo(IdbFile idbFile, IdbFileInfo idbFileInfo)
        {
            if (idbFile == null || idbFileInfo == null)
                return;
            idbFile.IcSeries = idbFileInfo.IcSeries;
            idbFile.IcBody = idbFileInfo.IcBody;
            // Only the exact string "Compact" maps to ReducedMidi. Any other value leaves
            // idbFile.Type as it was, rather than resetting it.
            if (idbFileInfo.Type == "Compact")
            {
                idbFile.Type = IdbType.ReducedMidi;
            }
            idbFile.Ny5PlusSubpatchCount = idbFileInfo.Ny5PlusSubpatchCount;
        }

        #endregion
    }
}
