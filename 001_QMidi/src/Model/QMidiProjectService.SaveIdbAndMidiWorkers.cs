/*
 * Converts an in-memory IdbFile project into an Idb3 XML model and writes it, together with its
 * wave and envelope source files, through a temporary folder to the target path. A second set of
 * handlers opens a list of MIDI files into MidFile models, each holding per-channel patch entries,
 * instrument pitch ranges, track volumes and the position where the most channels are in use. The
 * DoWork handlers run on a BackgroundWorker thread and report fixed progress steps through
 * ReportProgress. The ProgressChanged handlers pass those steps on as ProcessValueChanged events,
 * and the save completion handler raises the process-end event before IdbFileSaved. Failures are
 * collected as Message objects in the event arguments instead of being thrown. Both DoWork
 * handlers return early, leaving e.Result unset, when the argument has the wrong type.
 */
using Nyquest.Audio.Idb2;
using GalaSoft.MvvmLight.Messaging;
using Nyquest.Audio.Midi;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Timers;
using System.Windows;
using Nyquest.Audio.Idb3;
using Nyquest.QFile;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Save worker: it takes a SaveIdbFileEventArgs, rebuilds every part of the project as Idb3
        /// data and writes it to eventArgs.FilePath, or to the .idb3 sibling of that path when it
        /// ends in .idb2. Progress is reported as 10, 20, 30, 40 and then 100. If the write throws,
        /// the handler adds error 1027 and returns the args early, without clearing IsNeedUpgrade
        /// and without reporting 100.
        /// </summary>
        private void SaveIdbFileBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This handler runs on a worker thread, so the culture that matches the UI language is
            // set on it before any message text is produced.
            SetThreadCulture(UiService.LanguageType);

            SaveIdbFileEventArgs eventArgs = e.Argument as SaveIdbFileEventArgs;
            // When the argument has the wrong type, e.Result stays null, so the completed handler
            // raises only the process-end event and not IdbFileSaved.
            if (eventArgs == null)
            {
                return;
            }

            string filePath = eventArgs.FilePath;
            IdbFile idbFile = eventArgs.IdbFile;

            // The watchers on every wave, Ev1, Ev2 and ADSR envelope file are removed before
            // anything is written. The ADSR envelope files are rewritten further down, and nothing
            // in this handler adds the watchers back.
            foreach (WavFile file in idbFile.SourceFiles)
            {
                RemoveWavFileWatcher(file.FilePath);
            }

            foreach (EnvFile file in idbFile.Ev1Files)
            {
                RemoveEv1FileWatcher(file.FilePath);
            }

            foreach (EnvFile file in idbFile.Ev2Files)
            {
                RemoveEv2FileWatcher(file.FilePath);
            }

            foreach (AdsrEnvFile envFile in idbFile.EnvFiles)
            {
                RemoveAdsrEnvFileWatcher(envFile.FilePath);
            }

            // An .idb2 target is redirected to an .idb3 file with the same name in the same
            // folder. For example, C:\p\song.IDB2 becomes C:\p\song.idb3; ToLower makes the
            // extension check ignore case.
            if (filePath.ToLower().EndsWith(".idb2"))
            {
                string oldDirPath = Path.GetDirectoryName(filePath);
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                fileName += ".idb3";
                string newFilePath = Path.Combine(oldDirPath, fileName);
                filePath = newFilePath;
            }

            _saveIdbFileBackgroundWorker.ReportProgress(10);

            // The target folder is created here if it is missing, because the final File.Copy into
            // filePath needs it to exist.
            string dirPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            // This object gathers the whole project model in memory. It is written out only inside
            // the try block below.
            Idb3XmlFile idb = new Idb3XmlFile();
            idb.FormatVersion = idbFile.FormatVersion;
            idb.ToolInformation = this.GetNewIdbFileToolInformation();
            // Only ReducedMidi is carried across. Any other project type leaves the Idb3 type at
            // the value the new object starts with.
            if (idbFile.Type == IdbType.ReducedMidi)
            {
                idb.Type = Nyquest.Audio.Idb3.IdbType.ReducedMidi;
            }

            // The project information taken from the demo setting is written only when a current
            // demo setting exists.
            IDemoSetting demoSetting = this.GetCurrentDemoSetting();
            if (demoSetting != null)
            {
                this.WriteIdbFileInfo(demoSetting, idbFile, idb);
            }

            // Collects the disk path of every wave, Ev1, Ev2 and ADSR envelope file, in that
            // order. The list is passed to AddWaveSourceFiles before the model itself is saved.
            List<string> sourceFiles = new List<string>();
            foreach (WavFile file in idbFile.SourceFiles)
            {
                Nyquest.Audio.Idb3.SourceFile sourceFile = new Nyquest.Audio.Idb3.SourceFile();
                sourceFile.Name = file.Name;
                // The loop range is copied into a new Range only when it is present; otherwise it
                // stays null in the output.
                if (file.LoopRange != null)
                {
                    sourceFile.LoopRange = new Nyquest.Audio.Idb2.Range(
                        file.LoopRange.Start,
                        file.LoopRange.End);
                }
                // The base pitch is stored as its ToString text, and the sample data length is
                // cast to int.
                sourceFile.BasePitch = file.BasePitch.ToString();
                sourceFile.Length = (int)file.SampleDataLength;
                sourceFile.SampleRate = file.SampleRate;
                idb.SourceFiles.Add(sourceFile);

                sourceFiles.Add(file.FilePath);
            }

            // Each Ev1 entry is stored under its file name only. Its wave, if it has one, is
            // described with the same fields as a source file, and its envelope nodes are added as
            // amplitude nodes.
            foreach (var file in idbFile.Ev1Files)
            {
                Nyquest.Audio.Idb3.EvFile evFile = new Nyquest.Audio.Idb3.EvFile();
                evFile.Name = System.IO.Path.GetFileName(file.FilePath);

                if (file.WavFile != null)
                {
                    Nyquest.Audio.Idb3.SourceFile evWaveFile = new Nyquest.Audio.Idb3.SourceFile();
                    evWaveFile.Name = file.WavFile.Name;
                    evWaveFile.BasePitch = file.WavFile.BasePitch.ToString();
                    if (file.WavFile.LoopRange != null)
                    {
                        evWaveFile.LoopRange = new Nyquest.Audio.Idb2.Range(
                            file.WavFile.LoopRange.Start,
                            file.WavFile.LoopRange.End);
                    }
                    evWaveFile.SampleRate = file.WavFile.SampleRate;
                    evWaveFile.Length = (int)file.WavFile.SampleDataLength;
                    evFile.SourceFile = evWaveFile;
                }

                foreach (var node in file.EnvNodes)
                {
                    Nyquest.Audio.Idb2.AmplitudeNode amplitude = new Nyquest.Audio.Idb2.AmplitudeNode();
                    // Nodes that are not CurveNode keep the default type of a new AmplitudeNode.
                    if (node is CurveNode)
                    {
                        amplitude.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                    }
                    // Abscissa and Ordinate are copied unchanged. Unlike the patch nodes further
                    // down, they get no conversion to milliseconds or percentage.
                    amplitude.Time = node.Abscissa;
                    amplitude.Percentage = node.Ordinate;
                    evFile.EnvNodes.Add(amplitude);
                }
                idb.Ev1Files.Add(evFile);

                sourceFiles.Add(file.FilePath);
            }

            // Ev2 entries are built the same way as Ev1 entries, and they also carry a copy of
            // their ADSR ranges.
            foreach (var file in idbFile.Ev2Files)
            {
                Nyquest.Audio.Idb3.EvFile evFile = new Nyquest.Audio.Idb3.EvFile();
                evFile.Name = System.IO.Path.GetFileName(file.FilePath);

                if (file.WavFile != null)
                {
                    Nyquest.Audio.Idb3.SourceFile evWaveFile = new Nyquest.Audio.Idb3.SourceFile();
                    evWaveFile.Name = file.WavFile.Name;
                    evWaveFile.BasePitch = file.WavFile.BasePitch.ToString();
                    if (file.WavFile.LoopRange != null)
                    {
                        evWaveFile.LoopRange = new Nyquest.Audio.Idb2.Range(
                            file.WavFile.LoopRange.Start,
                            file.WavFile.LoopRange.End);
                    }
                    evWaveFile.SampleRate = file.WavFile.SampleRate;
                    evWaveFile.Length = (int)file.WavFile.SampleDataLength;
                    evFile.SourceFile = evWaveFile;
                }

                foreach (var node in file.EnvNodes)
                {
                    Nyquest.Audio.Idb2.AmplitudeNode amplitude = new Nyquest.Audio.Idb2.AmplitudeNode();
                    if (node is CurveNode)
                    {
                        amplitude.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                    }
                    amplitude.Time = node.Abscissa;
                    amplitude.Percentage = node.Ordinate;
                    evFile.EnvNodes.Add(amplitude);
                }

                // Each of the four ADSR ranges is copied only when it is set, so a partly filled
                // ADSR stays partly filled in the output.
                if (file.ADSR != null)
                {
                    evFile.ADSR = new Nyquest.Audio.Idb3.AdsrSynthesize();
                    if (file.ADSR.Attack != null)
                    {
                        evFile.ADSR.Attack = new Nyquest.Audio.Idb2.Range(
                            file.ADSR.Attack.Start,
                            file.ADSR.Attack.End);
                    }
                    if (file.ADSR.Decay != null)
                    {
                        evFile.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                            file.ADSR.Decay.Start,
                            file.ADSR.Decay.End);
                    }
                    if (file.ADSR.Sustain != null)
                    {
                        evFile.ADSR.Sustain = new Nyquest.Audio.Idb2.Range(
                            file.ADSR.Sustain.Start,
                            file.ADSR.Sustain.End);
                    }
                    if (file.ADSR.Release != null)
                    {
                        evFile.ADSR.Release = new Nyquest.Audio.Idb2.Range(
                            file.ADSR.Release.Start,
                            file.ADSR.Release.End);
                    }
                }

                idb.Ev2Files.Add(evFile);

                sourceFiles.Add(file.FilePath);
            }

            // First pass over the ADSR envelope files. Each file's nodes are rebuilt as LineNode
            // or CurveNode objects and written back to the file's own path through
            // ExportAdsrEnvFile, with the other two arguments null. The casts assume that every
            // node is an EnvNode.
            foreach (var file in idbFile.EnvFiles)
            {
                List<INode> nodes = new List<INode>();

                foreach (var node in file.EnvNodes)
                {
                    INode newNode = null;
                    // A Line node becomes a LineNode, and every other node type becomes a
                    // CurveNode.
                    if (((EnvNode)node).Type == EnvNodeType.Line)
                    {
                        newNode = new LineNode(((EnvNode)node).Abscissa, ((EnvNode)node).Ordinate);
                    }
                    else
                    {
                        newNode = new CurveNode(((EnvNode)node).Abscissa, ((EnvNode)node).Ordinate);
                    }
                    nodes.Add(newNode);
                }

                ExportAdsrEnvFile(
                    file.FilePath,
                    null,
                    nodes,
                    null);
            }

            // Second pass: each envelope file is added to the Idb3 model under its file name. This
            // runs only after every file has been exported in the loop above.
            foreach (var file in idbFile.EnvFiles)
            {
                Nyquest.Audio.Idb3.EvFile evFile = new Nyquest.Audio.Idb3.EvFile();
                evFile.Name = System.IO.Path.GetFileName(file.FilePath);

                foreach (var node in file.EnvNodes)
                {
                    Nyquest.Audio.Idb2.AmplitudeNode amplitude = new Nyquest.Audio.Idb2.AmplitudeNode();
                    // Here the node's Type decides the output type, and only Curve is marked as
                    // Curve.
                    if (node.Type == EnvNodeType.Curve)
                    {
                        amplitude.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                    }
                    amplitude.Time = node.Abscissa;
                    amplitude.Percentage = node.Ordinate;
                    evFile.EnvNodes.Add(amplitude);
                }
                idb.EnvFiles.Add(evFile);

                sourceFiles.Add(file.FilePath);
            }

            _saveIdbFileBackgroundWorker.ReportProgress(20);

            // Each instrument becomes one patch, with one sub-patch for each of its pitch
            // sections.
            foreach (Instrument instrumentk in idbFile.Instruments)
            {
                Nyquest.Audio.Idb3.Patch patch = new Nyquest.Audio.Idb3.Patch();
                patch.Number = instrumentk.Number;
                patch.Name = instrumentk.Name;

                foreach (PitchSection section in instrumentk.PitchSections)
                {
                    Nyquest.Audio.Idb3.SubPatch subPatch = new Nyquest.Audio.Idb3.SubPatch();
                    subPatch.Name = section.Name;
                    // Only the file name of the source file is stored, without its folder, so
                    // section.SourceFile must not be null.
                    subPatch.SourceFile = System.IO.Path.GetFileName(section.SourceFile.FilePath);
                    // The modes are written as the texts "Head+Tail", "HeadOnly" and "TailOnly".
                    // Any other mode leaves SynthesizeMode at its default.
                    if (section.Mode == SynthesizeMode.HeadAndTail)
                    {
                        subPatch.SynthesizeMode = "Head+Tail";
                    }
                    else if (section.Mode == SynthesizeMode.HeadOnly)
                    {
                        subPatch.SynthesizeMode = "HeadOnly";
                    }
                    else if (section.Mode == SynthesizeMode.TailOnly)
                    {
                        subPatch.SynthesizeMode = "TailOnly";
                    }
                    subPatch.BasePitch = section.BasePitch.ToString();
                    subPatch.MaxPitch = section.MaxPitch.ToString();
                    subPatch.MinPitch = section.MinPitch.ToString();

                    if (section.LoopRange != null)
                    {
                        subPatch.LoopRange = new Nyquest.Audio.Idb2.Range(
                            section.LoopRange.Start,
                            section.LoopRange.End);
                    }

                    // ADSR ranges are stored as positions in SynthesizeAmplitudeNodes, not as
                    // abscissa values. The start is the first node whose Abscissa exactly equals
                    // the range start, and the end is the first node that matches the range end.
                    // Example: nodes at 0, 200, 800 and 1500 with AttackDecayRange 0..800 give
                    // Attack 0..2. If either end matches no node, Attack stays unset.
                    if (section.AttackDecayRange != null)
                    {
                        int startIndex = -1;
                        int endIndex = -1;

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.AttackDecayRange.Start)
                            {
                                // IndexOf turns the matched node into its position in the list.
                                startIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.AttackDecayRange.End)
                            {
                                endIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        if (startIndex != -1 && endIndex != -1)
                        {
                            subPatch.ADSR.Attack = new Nyquest.Audio.Idb2.Range(startIndex, endIndex);
                        }
                    }
                    // The sustain range is turned into node positions in the same way as the
                    // attack range, with the same exact-match rule.
                    if (section.SustainRange != null)
                    {
                        int startIndex = -1;
                        int endIndex = -1;

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.SustainRange.Start)
                            {
                                startIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.SustainRange.End)
                            {
                                endIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        if (startIndex != -1 && endIndex != -1)
                        {
                            subPatch.ADSR.Sustain = new Nyquest.Audio.Idb2.Range(startIndex, endIndex);
                        }
                    }
                    // The release range is turned into node positions in the same way, and it is
                    // left unset when either end matches no node.
                    if (section.ReleaseRange != null)
                    {
                        int startIndex = -1;
                        int endIndex = -1;

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.ReleaseRange.Start)
                            {
                                startIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.ReleaseRange.End)
                            {
                                endIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        if (startIndex != -1 && endIndex != -1)
                        {
                            subPatch.ADSR.Release = new Nyquest.Audio.Idb2.Range(startIndex, endIndex);
                        }
                    }

                    // Decay is worked out here rather than read from the section. It runs from the
                    // end of Attack to the start of Sustain, or to the start of Release when there
                    // is no Sustain. Without Attack it starts at index 0. Example: Attack 0..2 and
                    // Sustain 3..4 give Decay 2..3. If neither Sustain nor Release is set, Decay
                    // stays unset.
                    if (subPatch.ADSR.Attack != null)
                    {
                        if (subPatch.ADSR.Sustain != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                subPatch.ADSR.Attack.EndIndex,
                                subPatch.ADSR.Sustain.StartIndex);
                        }
                        else if (subPatch.ADSR.Release != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                subPatch.ADSR.Attack.EndIndex,
                                subPatch.ADSR.Release.StartIndex);
                        }
                    }
                    else
                    {
                        if (subPatch.ADSR.Sustain != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                0,
                                subPatch.ADSR.Sustain.StartIndex);
                        }
                        else if (subPatch.ADSR.Release != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                0,
                                subPatch.ADSR.Release.StartIndex);
                        }
                    }

                    // For each encoder, the head and tail factors are stored as text only when the
                    // section has that algorithm; the other encoders keep their defaults.
                    if (section.Ny5PlusEncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NY5PlusEncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor =
                            section.Ny5PlusEncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor =
                            section.Ny5PlusEncodeAlgorithm.Tail.ToString();
                    }
                    if (section.Ny6EncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NY6EncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor =
                            section.Ny6EncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor =
                            section.Ny6EncodeAlgorithm.Tail.ToString();
                    }
                    if (section.Ny7EncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NY7EncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor =
                            section.Ny7EncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor =
                            section.Ny7EncodeAlgorithm.Tail.ToString();
                    }
                    if (section.NxpEncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NXPEncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor =
                            section.NxpEncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor =
                            section.NxpEncodeAlgorithm.Tail.ToString();
                    }

                    // Source nodes are converted before they are stored. Abscissa is a sample
                    // index, cast to long so any fraction is dropped (1234.7 becomes 1234), and
                    // then turned into milliseconds using the source's sample rate. Ordinate is
                    // turned from a sample value into a percentage, and every node is stored as
                    // Line.
                    foreach (INode node in section.OriginalAmplitudeNodes)
                    {
                        double time = WavUtility.SampleIndexToMs(
                            (long)node.Abscissa,
                            section.SourceFile.SampleRate);
                        double level = WavUtility.SampleValueToPercentage(node.Ordinate);

                        Nyquest.Audio.Idb2.AmplitudeNode amplitude =
                            new Nyquest.Audio.Idb2.AmplitudeNode(
                            time,
                            level,
                            Nyquest.Audio.Idb2.AmplitudeNodeType.Line);
                        subPatch.SourceNodes.Add(amplitude);
                    }
                    // The synthesize nodes get the same conversion. The ADSR indices worked out
                    // above refer to positions in this list.
                    foreach (INode node in section.SynthesizeAmplitudeNodes)
                    {
                        double time = WavUtility.SampleIndexToMs(
                            (long)node.Abscissa,
                            section.SourceFile.SampleRate);
                        double level = WavUtility.SampleValueToPercentage(node.Ordinate);

                        Nyquest.Audio.Idb2.AmplitudeNode amplitude =
                            new Nyquest.Audio.Idb2.AmplitudeNode(
                            time,
                            level,
                            Nyquest.Audio.Idb2.AmplitudeNodeType.Line);


                        subPatch.SynthesizeNodes.Add(amplitude);
                    }

                    // When the section has an envelope file, that file's nodes replace the
                    // converted synthesize nodes. They are copied raw, without the conversion, and
                    // keep their Curve type. The ADSR indices computed above are not recalculated.
                    if (section.EnvFile != null)
                    {
                        subPatch.EnvFile = System.IO.Path.GetFileName(section.EnvFile.FilePath);

                        subPatch.SynthesizeNodes.Clear();
                        foreach (EnvNode node in section.EnvFile.EnvNodes)
                        {
                            Nyquest.Audio.Idb2.AmplitudeNode amplitude =
                            new Nyquest.Audio.Idb2.AmplitudeNode(
                            node.Abscissa,
                            node.Ordinate,
                            Nyquest.Audio.Idb2.AmplitudeNodeType.Line);

                            if (node.Type == EnvNodeType.Curve)
                            {
                                amplitude.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                            }
                            subPatch.SynthesizeNodes.Add(amplitude);
                        }
                    }

                    subPatch.SynthesizedWavTime = section.SynthesizeWavTime;

                    // Vibrato settings are copied field by field, and only when the section has a
                    // vibrato.
                    if (section.Vibrato != null)
                    {
                        subPatch.Vibrato.IsEnabled = section.Vibrato.IsEnabled;
                        subPatch.Vibrato.Delay = section.Vibrato.Delay;
                        subPatch.Vibrato.Frequency = section.Vibrato.Frequency;
                        subPatch.Vibrato.Depth = section.Vibrato.Depth;
                    }

                    patch.SubPatches.Add(subPatch);
                }

                idb.Instruments.Add(patch);
            }

            _saveIdbFileBackgroundWorker.ReportProgress(30);

            // Each percussion becomes a patch with at most one sub-patch, built from ApplyTimbre;
            // with no timbre, the patch is added with no sub-patches. Compared with instruments,
            // no min or max pitch, envelope file or vibrato is written.
            foreach (Percussion percussion in idbFile.Percussions)
            {
                Nyquest.Audio.Idb3.Patch patch = new Nyquest.Audio.Idb3.Patch();
                patch.Number = percussion.Number;
                patch.Name = percussion.Name;

                if (percussion.ApplyTimbre != null)
                {
                    Timbre section = percussion.ApplyTimbre;
                    Nyquest.Audio.Idb3.SubPatch subPatch = new Nyquest.Audio.Idb3.SubPatch();
                    subPatch.Name = section.Name;
                    subPatch.SourceFile = System.IO.Path.GetFileName(section.SourceFile.FilePath);

                    if (section.Mode == SynthesizeMode.HeadAndTail)
                    {
                        subPatch.SynthesizeMode = "Head+Tail";
                    }
                    else if (section.Mode == SynthesizeMode.HeadOnly)
                    {
                        subPatch.SynthesizeMode = "HeadOnly";
                    }
                    else if (section.Mode == SynthesizeMode.TailOnly)
                    {
                        subPatch.SynthesizeMode = "TailOnly";
                    }
                    // Only the base pitch is written here, because a timbre has no pitch span in
                    // this output.
                    subPatch.BasePitch = section.BasePitch.ToString();

                    if (section.LoopRange != null)
                    {
                        subPatch.LoopRange = new Nyquest.Audio.Idb2.Range(
                            section.LoopRange.Start,
                            section.LoopRange.End);
                    }

                    // Attack, sustain and release are turned into positions in
                    // SynthesizeAmplitudeNodes by the same exact-abscissa match used for
                    // instruments.
                    if (section.AttackDecayRange != null)
                    {
                        int startIndex = -1;
                        int endIndex = -1;

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.AttackDecayRange.Start)
                            {
                                startIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.AttackDecayRange.End)
                            {
                                endIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        if (startIndex != -1 && endIndex != -1)
                        {
                            subPatch.ADSR.Attack = new Nyquest.Audio.Idb2.Range(startIndex, endIndex);
                        }
                    }
                    if (section.SustainRange != null)
                    {
                        int startIndex = -1;
                        int endIndex = -1;

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.SustainRange.Start)
                            {
                                startIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.SustainRange.End)
                            {
                                endIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        if (startIndex != -1 && endIndex != -1)
                        {
                            subPatch.ADSR.Sustain = new Nyquest.Audio.Idb2.Range(startIndex, endIndex);
                        }
                    }
                    if (section.ReleaseRange != null)
                    {
                        int startIndex = -1;
                        int endIndex = -1;

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.ReleaseRange.Start)
                            {
                                startIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        foreach (var sectionNode in section.SynthesizeAmplitudeNodes)
                        {
                            if (sectionNode.Abscissa == section.ReleaseRange.End)
                            {
                                endIndex = section.SynthesizeAmplitudeNodes.IndexOf(sectionNode);
                                break;
                            }
                        }

                        if (startIndex != -1 && endIndex != -1)
                        {
                            subPatch.ADSR.Release = new Nyquest.Audio.Idb2.Range(startIndex, endIndex);
                        }
                    }

                    // Decay is derived by the same rule used for instruments: from the end of
                    // Attack, or from 0, up to the start of Sustain or else the start of Release.
                    if (subPatch.ADSR.Attack != null)
                    {
                        if (subPatch.ADSR.Sustain != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                subPatch.ADSR.Attack.EndIndex,
                                subPatch.ADSR.Sustain.StartIndex);
                        }
                        else if (subPatch.ADSR.Release != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                subPatch.ADSR.Attack.EndIndex,
                                subPatch.ADSR.Release.StartIndex);
                        }
                    }
                    else
                    {
                        if (subPatch.ADSR.Sustain != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                0,
                                subPatch.ADSR.Sustain.StartIndex);
                        }
                        else if (subPatch.ADSR.Release != null)
                        {
                            subPatch.ADSR.Decay = new Nyquest.Audio.Idb2.Range(
                                0,
                                subPatch.ADSR.Release.StartIndex);
                        }
                    }

                    if (section.Ny5PlusEncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NY5PlusEncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor =
                            section.Ny5PlusEncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor =
                            section.Ny5PlusEncodeAlgorithm.Tail.ToString();
                    }
                    if (section.Ny6EncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NY6EncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor =
                            section.Ny6EncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor =
                            section.Ny6EncodeAlgorithm.Tail.ToString();
                    }
                    if (section.Ny7EncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NY7EncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor =
                            section.Ny7EncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor =
                            section.Ny7EncodeAlgorithm.Tail.ToString();
                    }
                    if (section.NxpEncodeAlgorithm != null)
                    {
                        subPatch.EncodingMode.NXPEncodingFactor = new HeadTailEncodingFactor();
                        subPatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor =
                            section.NxpEncodeAlgorithm.Head.ToString();
                        subPatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor =
                            section.NxpEncodeAlgorithm.Tail.ToString();
                    }

                    // Source and synthesize nodes are converted to milliseconds and percentages in
                    // the same way as for instruments.
                    foreach (INode node in section.OriginalAmplitudeNodes)
                    {
                        double time = WavUtility.SampleIndexToMs(
                            (long)node.Abscissa,
                            section.SourceFile.SampleRate);
                        double level = WavUtility.SampleValueToPercentage(node.Ordinate);

                        Nyquest.Audio.Idb2.AmplitudeNode amplitude =
                            new Nyquest.Audio.Idb2.AmplitudeNode(
                            time,
                            level,
                            Nyquest.Audio.Idb2.AmplitudeNodeType.Line);
                        subPatch.SourceNodes.Add(amplitude);
                    }
                    foreach (INode node in section.SynthesizeAmplitudeNodes)
                    {
                        double time = WavUtility.SampleIndexToMs(
                            (long)node.Abscissa,
                            section.SourceFile.SampleRate);
                        double level = WavUtility.SampleValueToPercentage(node.Ordinate);

                        Nyquest.Audio.Idb2.AmplitudeNode amplitude =
                            new Nyquest.Audio.Idb2.AmplitudeNode(
                            time,
                            level,
                            Nyquest.Audio.Idb2.AmplitudeNodeType.Line);


                        subPatch.SynthesizeNodes.Add(amplitude);
                    }

                    subPatch.SynthesizedWavTime = section.SynthesizeWavTime;

                    patch.SubPatches.Add(subPatch);
                }

                idb.Percussions.Add(patch);
            }

            _saveIdbFileBackgroundWorker.ReportProgress(40);

            // Only the writing of the file is guarded here. A failure while building the model
            // above is not caught by this handler.
            try
            {
                Nyquest.Audio.Idb3.Idb3File saveFile = new Idb3File();

                // The source paths are added first, then the model is stored with SaveIdbFile, and
                // finally Save writes everything out.
                saveFile.AddWaveSourceFiles(sourceFiles);

                saveFile.SaveIdbFile(idb);

                //拷贝至临时文件夹，然后生成成功后再复制到当前目录
                string tempPath = AppUtility.GetTempDirectory();
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                string tFilePath = Path.GetFileName(filePath);

                // The temporary file has the same name as the final target.
                string tmpIdb3File = Path.Combine(tempPath, tFilePath);
                saveFile.Save(tmpIdb3File);

                //临时文件存在则复制文件并且删除目录
                if (File.Exists(tmpIdb3File))
                {
                    // The copy overwrites any existing target. Directory.Delete is not recursive,
                    // so it succeeds only when the temporary folder is empty once the file is
                    // deleted; any exception here goes to the catch below.
                    File.Copy(tmpIdb3File, filePath, true);
                    File.Delete(tmpIdb3File);
                    Directory.Delete(tempPath);
                }

                // On this success path the file object is disposed, the large lists are released
                // and a collection is forced.
                saveFile.Dispose();
                sourceFiles = null;
                idb = null;

                GC.Collect();
            }
            catch (Exception ex)
            {
                string text = ex.Message;

                // A failure is reported as message 1027 with the target file name, and the args
                // are returned as the result right away.
                string[] args = { Path.GetFileName(filePath) };
                string error = MessageService.GetMessage(1027, args);

                Message message = new Message();
                message.Type = MessageType.Error;
                message.Description = error;

                eventArgs.Messages.Add(message);
                e.Result = eventArgs;

                return;
            }

            // The upgrade flag is cleared only after a successful write.
            idbFile.IsNeedUpgrade = false;

            _saveIdbFileBackgroundWorker.ReportProgress(100);

            // Any Error-type message in eventArgs.Messages sets Result to false. Otherwise Result
            // keeps whatever value it already had.
            foreach (Message message in eventArgs.Messages)
            {
                if (message.Type == MessageType.Error)
                {
                    eventArgs.Result = false;
                    break;
                }
            }

            e.Result = eventArgs;
        }

        /// <summary>
        /// Passes the worker's percentage on to ProcessValueChanged listeners, wrapped in a
        /// ProcessEventArgs.
        /// </summary>
        private void SaveIdbFileBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProcessEventArgs args = new ProcessEventArgs();
            args.Value = e.ProgressPercentage;

            this.ProcessValueChanged?.Invoke(this, args);
        }

        /// <summary>
        /// The process-end event is always raised first. IdbFileSaved follows, carrying the file,
        /// messages and result, but only when e.Result holds a SaveIdbFileEventArgs, so the early
        /// returns produce no save event.
        /// </summary>
        private void SaveIdbFileBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.RaiseProcessEndEvent();

            SaveIdbFileEventArgs eventArgs = e.Result as SaveIdbFileEventArgs;
            if (eventArgs != null)
            {
                IdbFileEventArgs args = new IdbFileEventArgs() { IdbFile = eventArgs.IdbFile, Messages = eventArgs.Messages, Result = eventArgs.Result };
                this.IdbFileSaved?.Invoke(this, args);
            }
        }

        #region 打开MIDI工程

        /// <summary>
        /// Returns null when the path does not exist or when reading it throws. Otherwise it
        /// returns a MidFile filled with channels and patches, instrument pitch spans, the peak
        /// channel-use position and track volumes.
        /// </summary>
        private MidFile OpenMidi(string filePath)
        {
            MidFile midiFile = null;

            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    NormalMidiFile midiFileData = new NormalMidiFile(filePath);

                    midiFile = new MidFile();
                    midiFile.FilePath = filePath;
                    midiFile.FileName = Path.GetFileName(filePath);
                    midiFile.MidiDataBase = midiFileData;
                    // Channel and patch entries are added to the new MidFile's own channel
                    // collection.
                    AddMidPatchChanges(midiFileData, midiFile.MidiChannels);

                    // An instrument entry is built from the patch key and its min and max pitch,
                    // while a percussion entry is built from the list item alone.
                    foreach (var noteInfo in midiFileData.InstrumentPatchList)
                    {
                        InstrumentInformation instrumentInformation = new InstrumentInformation(
                            noteInfo.Key,
                            noteInfo.Value.MinPitch,
                            noteInfo.Value.MaxPitch);

                        midiFile.InstrumentInformations.Add(instrumentInformation);
                    }
                    foreach (var noteInfo in midiFileData.PercussionPatchList)
                    {
                        InstrumentInformation instrumentInformation = new InstrumentInformation(
                            noteInfo);
                        midiFile.InstrumentInformations.Add(instrumentInformation);
                    }

                    // The peak position is set only when the parsed data has a location. The count
                    // used is UsedChannelCount, together with that location's measure, beat and
                    // tick.
                    if (midiFileData.MaxChannelCountLocation != null)
                    {
                        int max = midiFileData.UsedChannelCount;
                        int measure = midiFileData.MaxChannelCountLocation.Measure;
                        int beat = midiFileData.MaxChannelCountLocation.Beat;
                        int tick = midiFileData.MaxChannelCountLocation.Tick;

                        midiFile.MaxChannelCountPosition = new MaxChannelCountPosition(
                            max,
                            measure,
                            beat,
                            tick);
                    }

                    // The track list is cleared and then refilled with one track for each entry in
                    // DefaultTrackVolume, keyed by track number.
                    midiFile.MidiTracks.Clear();
                    foreach (var item in midiFileData.DefaultTrackVolume)
                    {
                        MidTrack track = new MidTrack();
                        track.Number = item.Key;
                        track.Volume = item.Value;
                        midiFile.MidiTracks.Add(track);
                    }
                }
                catch (Exception ex)
                {
                    string text = ex.Message;

                    // Any read failure gives a null result, which the worker reports as message
                    // 2020.
                    midiFile = null;
                }
            }

            return midiFile;
        }

        /// <summary>
        /// Adds to the channels each channel that the MIDI's notes use, with an entry for each patch played on it
        /// (on channel 10 the drums), where they are not there yet; a new entry keeps its patch (NewPatch -1).
        /// </summary>
        private void AddMidPatchChanges(NormalMidiFile midiData, System.Collections.ObjectModel.ObservableCollection<MidChannel> midChannels)
        {
            // Channels are visited in ascending channel number, and a channel already in the
            // collection is reused rather than added again.
            foreach (var pair in midiData.NoteOnEventsByChannel.OrderBy(i => i.Key))
            {
                MidChannel midChannel = midChannels.FirstOrDefault(c => c.Number == pair.Key);
                if (midChannel == null)
                {
                    midChannel = new MidChannel() { Number = pair.Key };
                    midChannels.Add(midChannel);
                }
                // Patch IDs are taken as distinct values in ascending order. A patch already
                // listed on the channel is skipped, so calling this again adds no duplicates.
                foreach (int patch in pair.Value.Select(n => n.PatchId).Distinct().OrderBy(i => i))
                {
                    if (!midChannel.MidPatchChanges.Any(c => c.OriginalPatch == patch))
                    {
                        midChannel.MidPatchChanges.Add(new MidPatchChange() { IsPercussion = pair.Key == 10, OriginalPatch = patch });
                    }
                }
            }
        }

        #region BackgroundWorker

        /// <summary>
        /// MIDI open worker: it takes a MidiFileEventArgs and opens each path in FilePathes in
        /// order. Opened files go into MidiFiles and failures into Messages.
        /// </summary>
        private void MidFileBackgroundWorker_DoWork(
            object sender,
            DoWorkEventArgs e)
        {
            SetThreadCulture(UiService.LanguageType);

            MidiFileEventArgs eventArgs = e.Argument as MidiFileEventArgs;
            if (eventArgs == null)
            {
                return;
            }

            List<string> filePaths = eventArgs.FilePathes;
            // A null or empty path list returns without setting e.Result.
            if (filePaths == null || filePaths.Count <= 0)
            {
                return;
            }

            // Progress starts at 10, and the remaining 90 is split evenly across the files. For
            // example, 3 files add 30 each, giving 40, 70 and 100, followed by a final 100; the
            // int cast truncates any fraction.
            double percentage = 10;
            _midFileBackgroundWorker.ReportProgress((int)percentage);

            double percentageLength = (100 - percentage) / filePaths.Count;
            foreach (string filePath in filePaths)
            {
                // Cancellation is checked before each file. A cancelled run sets e.Cancel and
                // returns without setting e.Result.
                if (_midFileBackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                try
                {
                    // OpenMidi handles its own read errors and returns null, which is reported as
                    // message 2020 with the file name and "Q-MIDI". The catch below reports
                    // anything that escapes as message 1017.
                    MidFile midFile = this.OpenMidi(filePath);
                    if (midFile != null)
                    {
                        eventArgs.MidiFiles.Add(midFile);
                    }
                    else
                    {
                        string[] args = { Path.GetFileName(filePath), "Q-MIDI" };
                        Message message = new Message();
                        message.Description = MessageService.GetMessage(
                            2020,
                            args);
                        message.Type = MessageType.Error;
                        eventArgs.Messages.Add(message);
                    }

                }
                catch (Exception ex)
                {
                    string text = ex.Message;

                    string[] args = { Path.GetFileName(filePath) };
                    Message message = new Message();
                    message.Description = MessageService.GetMessage(
                        1017,
                        args);
                    message.Type = MessageType.Error;
                    eventArgs.Messages.Add(message);
                }

                percentage += percentageLength;
                _midFileBackgroundWorker.ReportProgress((int)percentage);

                // A collection is forced after each file, whether it opened or failed.
                GC.Collect();
            }

            _midFileBackgroundWorker.ReportProgress(100);

            e.Result = eventArgs;
        }

        /// <summary>
        /// Passes the MIDI worker's percentage on to ProcessValueChanged, in the same way as the
        /// save worker.
        /// </summary>
        private void MidFileBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProcessEventArgs args = new ProcessEventArgs();
            args.Value = e.ProgressPercentage;

            this.ProcessValueChanged?.Invoke(this, args);
        }

        #endregion

        #endregion
    }
}
