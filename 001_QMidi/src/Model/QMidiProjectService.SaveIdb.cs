/*
 * Turns the in-memory IDB model into an Idb3 XML description plus a packed Idb3 file on disk, and
 * also converts SF2 banks, rewrites ".idb2" paths to ".idb3" and stamps chip-series info.
 * SaveNewIdbAs is the entry point: it removes file watchers for the source wavs, fixes the
 * extension, calls SaveNewIdbFile, and then records the final path on the model. SaveNewIdbFile
 * copies every wav, envelope, instrument and percussion into Idb3 XML objects, calling
 * WriteIdbFileInfo with the current demo setting along the way. While it does so, it collects the
 * matching file paths in a fixed order: wavs, ev1, ev2, then env files. The Idb3File snapshot
 * packs those paths together with the XML description, saves to a temp folder and copies the
 * result over the target. CorrectIdbFileExtension works separately on the shared _currentProject
 * and changes only the stored paths.
 */
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
		#region Methods
		#region SF2
		/// <summary>
		/// Converts the SF2 file at filePath into a file in the system temp folder, named after the
		/// source with an ".idb3" extension, and returns that path. Errors are not rethrown; they
		/// show a message box instead. If the converter constructor throws, the empty string is
		/// returned. If ConvertToIdb2 throws, the path has already been assigned and is returned,
		/// so a non-empty result does not by itself mean the file was written.
		/// </summary>
		public string OpenSF2(String filePath)
        {
            String idbFilePath = String.Empty;

            try
            {
                Nyquest.Audio.Idb2.SF2ToIDB2Converter sf2ConverterInstance = null;
                sf2ConverterInstance = new Nyquest.Audio.Idb2.SF2ToIDB2Converter(filePath);
                // Only the base name is kept and the extension is replaced. For example,
                // "C:\banks\Piano.sf2" gives "Piano.idb3", even though the converter method is
                // named for idb2.
                String idbFileName = Path.GetFileNameWithoutExtension(filePath) + ".idb3";
                String tempDir = Path.GetTempPath();
                // Path.GetTempPath returns a path that ends with a directory separator, so plain
                // concatenation yields a full file path such as "<temp>\Piano.idb3".
                idbFilePath = tempDir + idbFileName;

                sf2ConverterInstance.ConvertToIdb2(idbFilePath);
            }
            catch (Exception exp)
            {
                // The exception is swallowed here; the user sees only its message, and the caller
                // still receives whatever idbFilePath held at that moment.
                MessageBox.Show(exp.Message, "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return idbFilePath;
        }
        #endregion

        #region CorrectIdbFileExtension
        /// <summary>
        /// Does nothing when no project is open. Otherwise, every IdbFile whose file name ends in
        /// ".idb2" gets its FilePath changed to the same path with ".idb3". Only the stored string
        /// changes; no file on disk is renamed or checked for existence.
        /// </summary>
        public void CorrectIdbFileExtension()
        {
			if (_currentProject == null)
			{
				return;
			}

            foreach (IdbFile idbFile in _currentProject.IdbFiles)
            {
                // Lower-casing makes the test case-insensitive, so "Bank.IDB2" matches. Taking
                // only the file name keeps a directory that happens to end in ".idb2" from
                // matching.
                if (Path.GetFileName(idbFile.FilePath).ToLower().EndsWith(".idb2"))
                {
                    // ChangeExtension replaces only the last extension, for example
                    // "D:\proj\Bank.IDB2" becomes "D:\proj\Bank.idb3".
                    String filePath = Path.ChangeExtension(idbFile.FilePath, ".idb3");
                    idbFile.FilePath = filePath;
                }
            }
        }        
        #endregion

        #region PopulateIdbSetting
        /// <summary>
        /// Dispatches on the concrete type of demoSetting and writes the chip-series label onto the
        /// model IdbFile and a fresh IdbFileInfo onto the XML file. Either target may be null, and
        /// a null target is simply skipped. A setting of any type not tested below leaves both
        /// targets unchanged. Each branch replaces idbXmlFile.IdbFileInfo with a new object, so any
        /// fields set on the previous one are dropped.
        /// </summary>
        public void WriteIdbFileInfo(IDemoSetting demoSetting, IdbFile idbFile, Nyquest.Audio.Idb3.Idb3XmlFile idbXmlFile)
        {
            if (demoSetting == null)
            {
                return;
            }

            // The "as" cast followed by a null check acts as a type test. The cast is repeated
            // wherever the subtype's members are needed.
            if (demoSetting as Nx1DemoSetting != null)
            {
                if (idbFile != null)
                {
                    idbFile.IcSeries = "NX1";
                    // Only the NX1 branch records an IC body, taken from Nx1IcBody.ToString(); the
                    // other series leave IcBody as it was on the model.
                    idbFile.IcBody = (demoSetting as Nx1DemoSetting).Nx1IcBody.ToString();
                }

                if (idbXmlFile != null)
                {
                    // Builds the file info with both series and body in one object initializer,
                    // mirroring the two model fields set just above.
                    idbXmlFile.IdbFileInfo = new Nyquest.Audio.Idb3.IdbFileInfo() { IcSeries = "NX1", IcBody = (demoSetting as Nx1DemoSetting).Nx1IcBody.ToString() };
                }
            }
            else if (demoSetting as Ny5PlusDemoSetting != null)
            {
                if (idbFile != null)
                {
                    idbFile.IcSeries = "NY5Plus";
                }

                if (idbXmlFile != null)
                {
                    idbXmlFile.IdbFileInfo = new Nyquest.Audio.Idb3.IdbFileInfo() {IcSeries = "NY5Plus"};
                }


                // The compact extras apply only when a model IdbFile is given and it is a
                // ReducedMidi bank. This check must come after the IdbFileInfo assignment above,
                // because the XML update inside relies on that object already existing.
                if (idbFile!=null&&idbFile.Type == IdbType.ReducedMidi)
                {
                    // ToneSubpatchMaximum from the demo setting becomes the bank's subpatch count,
                    // and the same number is written to the XML info below.
                    idbFile.Ny5PlusSubpatchCount = (demoSetting as Ny5PlusDemoSetting).ToneSubpatchMaximum;

                    if (idbXmlFile != null&&idbXmlFile.IdbFileInfo!=null)
                    {
                        // The type string "Compact" is written only in this NY5Plus ReducedMidi
                        // case; every other branch leaves IdbFileInfo.Type at its default.
                        idbXmlFile.IdbFileInfo.Type = "Compact";
                        idbXmlFile.IdbFileInfo.Ny5PlusSubpatchCount = (demoSetting as Ny5PlusDemoSetting).ToneSubpatchMaximum;
                    }
                }
            }
            else if (demoSetting as Ny6DemoSetting != null)
            {
                if (idbFile != null)
                {
                    idbFile.IcSeries = "NY6";
                }

                if (idbXmlFile != null)
                {
                    idbXmlFile.IdbFileInfo = new Nyquest.Audio.Idb3.IdbFileInfo() { IcSeries = "NY6" };
                }
            }
            else if (demoSetting as Ny7aDemoSetting != null)
            {
                if (idbFile != null)
                {
                    idbFile.IcSeries = "NY7";
                }

                if (idbXmlFile != null)
                {
                    idbXmlFile.IdbFileInfo = new Nyquest.Audio.Idb3.IdbFileInfo() { IcSeries = "NY7" };
                }
            }
            else if (demoSetting as Ny7bcDemoSetting != null)
            {
                if (idbFile != null)
                {
                    idbFile.IcSeries = "NY7";
                }

                if (idbXmlFile != null)
                {
                    idbXmlFile.IdbFileInfo = new Nyquest.Audio.Idb3.IdbFileInfo() { IcSeries = "NY7" };
                }
            }
        }
        #endregion

        #region SaveToAs
        /// <summary>
        /// Builds the full Idb3 XML description of idbFile, packs the referenced files with it and
        /// writes the result to filePath. The target directory is created first, even when idbFile
        /// is null; in that case nothing else happens apart from the final GC.Collect. Exceptions
        /// from packing or saving propagate to the caller, after the snapshot has been disposed.
        /// </summary>
        public void SaveNewIdbFile(IdbFile idbFile, String filePath)
        {
            // filePath must include a directory part: for a bare file name, GetDirectoryName
            // returns an empty string and CreateDirectory then throws an ArgumentException.
            String tmpDir = Path.GetDirectoryName(filePath);

            if (!Directory.Exists(tmpDir))
            {
                Directory.CreateDirectory(tmpDir);
            }

            #region Transfer Idb From Memory To XmlFile Class
            if (idbFile != null)
            {
                Nyquest.Audio.Idb3.Idb3XmlFile idbXmlFile = new Nyquest.Audio.Idb3.Idb3XmlFile();
                // Every new file is stamped with the current format version and tool information,
                // whatever version it was loaded from.
                idbXmlFile.FormatVersion = IdbFileFormatVersion;
                idbXmlFile.ToolInformation = GetNewIdbFileToolInformation();
                // Only ReducedMidi is mapped; for any other model type the XML file keeps the
                // default Type of a new Idb3XmlFile.
                if (idbFile.Type == IdbType.ReducedMidi)
                {
                    idbXmlFile.Type = Nyquest.Audio.Idb3.IdbType.ReducedMidi;
                }

                // The chip-series info comes from the currently selected demo setting, not from
                // idbFile. With no setting selected, no IdbFileInfo is written.
                IDemoSetting demoSetting = GetCurrentDemoSetting();
                if (demoSetting != null)
                {
                    WriteIdbFileInfo(demoSetting, idbFile, idbXmlFile);
                }

                // Collects the on-disk paths handed to AddWaveSourceFiles, appended in section
                // order: source wavs, ev1 files, ev2 files and env files. The XML entries only
                // hold names, so these paths are what supply the file contents to the packer.
                List<String> sourceFilePathList = new List<String>();

                #region Source Files
                // Each WavFile becomes a SourceFile entry holding its name, base pitch as a
                // string, length and sample rate. A loop range is copied into a new Range rather
                // than shared.
                foreach (WavFile wavFile in idbFile.SourceFiles)
                {
                    Nyquest.Audio.Idb3.SourceFile sourceFile = new Nyquest.Audio.Idb3.SourceFile();
                    sourceFile.Name = wavFile.Name;
                    if (wavFile.LoopRange != null)
                    {
                        sourceFile.LoopRange = new Nyquest.Audio.Idb2.Range(wavFile.LoopRange.Start, wavFile.LoopRange.End);
                    }
                    sourceFile.BasePitch = wavFile.BasePitch.ToString();
                    // The explicit Int32 cast narrows SampleDataLength, so lengths beyond
                    // Int32.MaxValue cannot be represented in the XML entry.
                    sourceFile.Length = (Int32)wavFile.SampleDataLength;
                    sourceFile.SampleRate = wavFile.SampleRate;

                    idbXmlFile.SourceFiles.Add(sourceFile);
                    sourceFilePathList.Add(wavFile.FilePath);
                }
                #endregion

                // Each ev1 envelope is described by its file name, an optional embedded wav
                // description and its nodes. Node Abscissa and Ordinate are written as Time and
                // Percentage unchanged, with none of the ms or percentage conversion used for
                // subpatch nodes further down.
                foreach (EnvFile ev1File in idbFile.Ev1Files)
                {
                    Nyquest.Audio.Idb3.EvFile ev1XmlFile = new Nyquest.Audio.Idb3.EvFile() { Name = Path.GetFileName(ev1File.FilePath) };
                    if (ev1File.WavFile != null)
                    {
                        Nyquest.Audio.Idb3.SourceFile ev1WavFile = new Nyquest.Audio.Idb3.SourceFile();
                        ev1WavFile.Name = ev1File.WavFile.Name;
                        ev1WavFile.BasePitch = ev1File.WavFile.BasePitch.ToString();
                        if (ev1File.WavFile.LoopRange != null)
                        {
                            ev1WavFile.LoopRange = new Nyquest.Audio.Idb2.Range(ev1File.WavFile.LoopRange.Start, ev1File.WavFile.LoopRange.End);
                        }
                        ev1WavFile.SampleRate = ev1File.WavFile.SampleRate;
                        ev1WavFile.Length = (Int32)ev1File.WavFile.SampleDataLength;
                        ev1XmlFile.SourceFile = ev1WavFile;
                    }

                    foreach (var nd in ev1File.EnvNodes)
                    {
                        Nyquest.Audio.Idb2.AmplitudeNode nfNodeXml = new Nyquest.Audio.Idb2.AmplitudeNode();
                        // Only CurveNode instances are marked Curve; every other node keeps the
                        // default Type of a new AmplitudeNode.
                        if (nd is CurveNode)
                        {
                            nfNodeXml.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                        }
                        nfNodeXml.Time = nd.Abscissa;
                        nfNodeXml.Percentage = nd.Ordinate;
                        ev1XmlFile.EnvNodes.Add(nfNodeXml);
                    }

                    idbXmlFile.Ev1Files.Add(ev1XmlFile);
                    // The path of the envelope file itself is packed, not the path of its wav.
                    sourceFilePathList.Add(ev1File.FilePath);
                }

                // Handled like the ev1 loop above, plus an optional ADSR block. The wav
                // description built here goes into ev2XmlFile even though its local is named
                // ev1WavFile.
                foreach (EnvFile ev2File in idbFile.Ev2Files)
                {
                    Nyquest.Audio.Idb3.EvFile ev2XmlFile = new Nyquest.Audio.Idb3.EvFile() { Name = Path.GetFileName(ev2File.FilePath) };
                    if (ev2File.WavFile != null)
                    {
                        Nyquest.Audio.Idb3.SourceFile ev1WavFile = new Nyquest.Audio.Idb3.SourceFile();
                        ev1WavFile.Name = ev2File.WavFile.Name;
                        ev1WavFile.BasePitch = ev2File.WavFile.BasePitch.ToString();
                        if (ev2File.WavFile.LoopRange != null)
                        {
                            ev1WavFile.LoopRange = new Nyquest.Audio.Idb2.Range(ev2File.WavFile.LoopRange.Start, ev2File.WavFile.LoopRange.End);
                        }
                        ev1WavFile.SampleRate = ev2File.WavFile.SampleRate;
                        ev1WavFile.Length = (Int32)ev2File.WavFile.SampleDataLength;
                        ev2XmlFile.SourceFile = ev1WavFile;
                    }

                    foreach (var nd in ev2File.EnvNodes)
                    {
                        Nyquest.Audio.Idb2.AmplitudeNode nfNodeXml = new Nyquest.Audio.Idb2.AmplitudeNode();
                        if (nd is CurveNode)
                        {
                            nfNodeXml.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                        }
                        nfNodeXml.Time = nd.Abscissa;
                        nfNodeXml.Percentage = nd.Ordinate;
                        ev2XmlFile.EnvNodes.Add(nfNodeXml);
                    }

                    // Each ADSR stage is copied into a new Range only when present; a null stage
                    // leaves the matching property of the new AdsrSynthesize unset.
                    if (ev2File.ADSR != null)
                    {
                        ev2XmlFile.ADSR = new Nyquest.Audio.Idb3.AdsrSynthesize();
                        if (ev2File.ADSR.Attack != null)
                        {
                            ev2XmlFile.ADSR.Attack = new Nyquest.Audio.Idb2.Range(ev2File.ADSR.Attack.Start, ev2File.ADSR.Attack.End);
                        }
                        if (ev2File.ADSR.Decay != null)
                        {
                            ev2XmlFile.ADSR.Decay = new Nyquest.Audio.Idb2.Range(ev2File.ADSR.Decay.Start, ev2File.ADSR.Decay.End);
                        }
                        if (ev2File.ADSR.Sustain != null)
                        {
                            ev2XmlFile.ADSR.Sustain = new Nyquest.Audio.Idb2.Range(ev2File.ADSR.Sustain.Start, ev2File.ADSR.Sustain.End);
                        }
                        if (ev2File.ADSR.Release != null)
                        {
                            ev2XmlFile.ADSR.Release = new Nyquest.Audio.Idb2.Range(ev2File.ADSR.Release.Start, ev2File.ADSR.Release.End);
                        }
                    }

                    idbXmlFile.Ev2Files.Add(ev2XmlFile);
                    sourceFilePathList.Add(ev2File.FilePath);
                }

                // This first pass over the env files rebuilds each node list as INode objects and
                // passes it to ExportAdsrEnvFile with the file's own path. It runs before the
                // describing loop below, so the export call happens for every env file before its
                // path joins sourceFilePathList.
                foreach (AdsrEnvFile envFile in idbFile.EnvFiles)
                {
                    List<INode> nodeList = new List<INode>();
                    foreach (EnvNode nd in envFile.EnvNodes)
                    {
                        INode node = null;
                        // Only Line maps to LineNode; any other node type, not just Curve, becomes
                        // a CurveNode.
                        if (nd.Type == EnvNodeType.Line)
                        {
                            node = new LineNode(nd.Abscissa, nd.Ordinate);
                        }
                        else
                        {
                            node = new CurveNode(nd.Abscissa, nd.Ordinate);
                        }
                        nodeList.Add(node);
                    }
                    ExportAdsrEnvFile(envFile.FilePath, null, nodeList, null);
                }

                #region Env Files
                // This second pass over the same env files writes their XML entries. Here a node
                // is marked Curve only when its type is exactly EnvNodeType.Curve, the reverse of
                // the test in the first pass.
                foreach (AdsrEnvFile envFile in idbFile.EnvFiles)
                {
                    Nyquest.Audio.Idb3.EvFile envFileXml = new Nyquest.Audio.Idb3.EvFile() { Name = Path.GetFileName(envFile.FilePath) };
                    foreach (EnvNode nd in envFile.EnvNodes)
                    {
                        Nyquest.Audio.Idb2.AmplitudeNode nfNodeXml = new Nyquest.Audio.Idb2.AmplitudeNode();
                        if (nd.Type == EnvNodeType.Curve)
                        {
                            nfNodeXml.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                        }
                        nfNodeXml.Time = nd.Abscissa;
                        nfNodeXml.Percentage = nd.Ordinate;
                        envFileXml.EnvNodes.Add(nfNodeXml);
                    }

                    idbXmlFile.EnvFiles.Add(envFileXml);
                    sourceFilePathList.Add(envFile.FilePath);
                }
                #endregion

                #region Instruments
                // Each instrument becomes a Patch with one SubPatch per PitchSection, carrying
                // synthesis mode, pitches, loop, ADSR node indices, encoding factors, amplitude
                // nodes and vibrato.
                foreach (Instrument inst in idbFile.Instruments)
                {
                    Nyquest.Audio.Idb3.Patch patchXml = new Nyquest.Audio.Idb3.Patch();
                    patchXml.Number = inst.Number;
                    patchXml.Name = inst.Name;

                    foreach (PitchSection section in inst.PitchSections)
                    {
                        Nyquest.Audio.Idb3.SubPatch subPatchXml = new Nyquest.Audio.Idb3.SubPatch();
                        subPatchXml.Name = section.Name;
                        // Only the file name of the section's source is stored, for example
                        // "D:\wav\flute.wav" gives "flute.wav". SourceFile must be non-null here,
                        // and also further down where its sample rate is read.
                        subPatchXml.SourceFile = Path.GetFileName(section.SourceFile.FilePath);

                        // Three modes are mapped to fixed strings; any other SynthesizeMode leaves
                        // SynthesizeMode at the SubPatch default.
                        if (section.Mode == SynthesizeMode.HeadAndTail)
                        {
                            subPatchXml.SynthesizeMode = "Head+Tail";
                        }
                        else if (section.Mode == SynthesizeMode.HeadOnly)
                        {
                            subPatchXml.SynthesizeMode = "HeadOnly";
                        }
                        else if (section.Mode == SynthesizeMode.TailOnly)
                        {
                            subPatchXml.SynthesizeMode = "TailOnly";
                        }

                        subPatchXml.BasePitch = section.BasePitch.ToString();
                        subPatchXml.MaxPitch = section.MaxPitch.ToString();
                        subPatchXml.MinPitch = section.MinPitch.ToString();

                        if (section.LoopRange != null)
                        {
                            subPatchXml.LoopRange = new Nyquest.Audio.Idb2.Range(section.LoopRange.Start, section.LoopRange.End);
                        }

                        #region ADSR
                        // The ADSR stages are written as node indices into
                        // SynthesizeAmplitudeNodes, not as sample positions. Each bound is looked
                        // up as the first node whose Abscissa equals it exactly. For example,
                        // abscissas [0, 120, 480, 900] with an AttackDecayRange of 0..120 give
                        // Attack (0, 1). If either bound matches no node exactly, the stage is
                        // left out.
                        if (section.AttackDecayRange != null)
                        {
                            int attackStart = -1;
                            int attackEnd = -1;
                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == (double)section.AttackDecayRange.Start)
                                {
                                    attackStart = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == (double)section.AttackDecayRange.End)
                                {
                                    attackEnd = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            if (attackStart != -1 && attackEnd != -1)
                            {
                                subPatchXml.ADSR.Attack = new Nyquest.Audio.Idb2.Range(attackStart, attackEnd);
                            }
                        }

                        // Unlike the attack lookup, the sustain and release bounds are compared
                        // without a cast to double, but the matching is the same: exact equality,
                        // first hit wins, and the stage is omitted if either end is missing.
                        if (section.SustainRange != null)
                        {
                            int sustainStart = -1;
                            int sustainEnd = -1;
                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.SustainRange.Start)
                                {
                                    sustainStart = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.SustainRange.End)
                                {
                                    sustainEnd = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            if (sustainStart != -1 && sustainEnd != -1)
                            {
                                subPatchXml.ADSR.Sustain = new Nyquest.Audio.Idb2.Range(sustainStart, sustainEnd);
                            }
                        }

                        if (section.ReleaseRange != null)
                        {
                            int releaseStart = -1;
                            int releaseEnd = -1;
                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.ReleaseRange.Start)
                                {
                                    releaseStart = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.ReleaseRange.End)
                                {
                                    releaseEnd = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            if (releaseStart != -1 && releaseEnd != -1)
                            {
                                subPatchXml.ADSR.Release = new Nyquest.Audio.Idb2.Range(releaseStart, releaseEnd);
                            }
                        }

                        #region TEST
                        // Decay is derived rather than stored. It runs from the end of attack, or
                        // from index 0 when there is no attack, to the start of sustain, falling
                        // back to the start of release. For example, Attack (0,1) and Sustain
                        // (2,3) give Decay (1,2). With no attack, no sustain and Release (3,4),
                        // Decay is (0,3). If neither sustain nor release exists, Decay stays
                        // unset.
                        if (subPatchXml.ADSR.Attack != null)
                        {
                            if (subPatchXml.ADSR.Sustain != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(subPatchXml.ADSR.Attack.EndIndex, subPatchXml.ADSR.Sustain.StartIndex);
                            }
                            else if (subPatchXml.ADSR.Release != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(subPatchXml.ADSR.Attack.EndIndex, subPatchXml.ADSR.Release.StartIndex);
                            }
                        }
                        else
                        {
                            if (subPatchXml.ADSR.Sustain != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(0, subPatchXml.ADSR.Sustain.StartIndex);
                            }
                            else if (subPatchXml.ADSR.Release != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(0, subPatchXml.ADSR.Release.StartIndex);
                            }
                        }
                        #endregion


                        #endregion

                        // One head/tail factor pair is written per chip family, and only when the
                        // section has that family's algorithm. The Head and Tail values are stored
                        // as strings.
                        if (section.Ny5PlusEncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NY5PlusEncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor = section.Ny5PlusEncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor = section.Ny5PlusEncodeAlgorithm.Tail.ToString();
                        }

                        if (section.Ny6EncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NY6EncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NY6EncodingFactor.HeadEncodingFactor = section.Ny6EncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NY6EncodingFactor.TailEncodingFactor = section.Ny6EncodeAlgorithm.Tail.ToString();
                        }

                        if (section.Ny7EncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NY7EncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NY7EncodingFactor.HeadEncodingFactor = section.Ny7EncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NY7EncodingFactor.TailEncodingFactor = section.Ny7EncodeAlgorithm.Tail.ToString();
                        }

                        if (section.NxpEncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NXPEncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NXPEncodingFactor.HeadEncodingFactor = section.NxpEncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NXPEncodingFactor.TailEncodingFactor = section.NxpEncodeAlgorithm.Tail.ToString();
                        }

                        // Node Abscissa is treated as a sample index and converted to milliseconds
                        // with the source file's sample rate, and Ordinate is turned from a sample
                        // value into a percentage. The (long) cast drops any fraction, so 120.7
                        // becomes sample 120. Every node is written as Line.
                        foreach (INode nd in section.OriginalAmplitudeNodes)
                        {
                            double ms = (double)WavUtility.SampleIndexToMs((long)nd.Abscissa, section.SourceFile.SampleRate);
                            double percentage = WavUtility.SampleValueToPercentage(nd.Ordinate);

                            Nyquest.Audio.Idb2.AmplitudeNode ampNode = new Nyquest.Audio.Idb2.AmplitudeNode(ms, percentage, Nyquest.Audio.Idb2.AmplitudeNodeType.Line);
                            subPatchXml.SourceNodes.Add(ampNode);
                        }

                        foreach (INode nd in section.SynthesizeAmplitudeNodes)
                        {
                            double ms = (double)WavUtility.SampleIndexToMs((long)nd.Abscissa, section.SourceFile.SampleRate);
                            double percentage = WavUtility.SampleValueToPercentage(nd.Ordinate);

                            Nyquest.Audio.Idb2.AmplitudeNode ampNode = new Nyquest.Audio.Idb2.AmplitudeNode(ms, percentage, Nyquest.Audio.Idb2.AmplitudeNodeType.Line);
                            subPatchXml.SynthesizeNodes.Add(ampNode);
                        }

                        // When the section uses an env file, the synthesize nodes computed just
                        // above are discarded and replaced by the env file's nodes. This must come
                        // after that loop for Clear to take effect. The env nodes are copied raw,
                        // with no ms or percentage conversion, and keep their Curve type. The ADSR
                        // indices set earlier still refer to positions in
                        // SynthesizeAmplitudeNodes.
                        if (section.EnvFile != null)
                        {
                            subPatchXml.EnvFile = Path.GetFileName(section.EnvFile.FilePath);
                            subPatchXml.SynthesizeNodes.Clear();
                            foreach (EnvNode envNode in section.EnvFile.EnvNodes)
                            {
                                Nyquest.Audio.Idb2.AmplitudeNode ampNode = new Nyquest.Audio.Idb2.AmplitudeNode(envNode.Abscissa, envNode.Ordinate, Nyquest.Audio.Idb2.AmplitudeNodeType.Line);

                                if (envNode.Type == EnvNodeType.Curve)
                                {
                                    ampNode.Type = Nyquest.Audio.Idb2.AmplitudeNodeType.Curve;
                                }
                                subPatchXml.SynthesizeNodes.Add(ampNode);
                            }
                        }

                        subPatchXml.SynthesizedWavTime = section.SynthesizeWavTime;

                        #region Vibrato
                        // The four vibrato fields are copied onto the Vibrato object the SubPatch
                        // already holds; with no section vibrato, that object keeps its defaults.
                        if (section.Vibrato != null)
                        {
                            subPatchXml.Vibrato.IsEnabled = section.Vibrato.IsEnabled;
                            subPatchXml.Vibrato.Delay = section.Vibrato.Delay;
                            subPatchXml.Vibrato.Frequency = section.Vibrato.Frequency;
                            subPatchXml.Vibrato.Depth = section.Vibrato.Depth;
                        }
                        #endregion

                        patchXml.SubPatches.Add(subPatchXml);
                    }

                    idbXmlFile.Instruments.Add(patchXml);
                }
                #endregion

                #region Percussions
                // Each percussion becomes a Patch with at most one SubPatch, built from
                // ApplyTimbre; with no timbre the Patch is saved empty. The steps mirror the
                // instrument loop above, except that there is no max or min pitch, no env-file
                // override and no vibrato.
                foreach (Percussion perc in idbFile.Percussions)
                {
                    Nyquest.Audio.Idb3.Patch patchXml = new Nyquest.Audio.Idb3.Patch();
                    patchXml.Number = perc.Number;
                    patchXml.Name = perc.Name;

                    if (perc.ApplyTimbre != null)
                    {
                        Timbre section = perc.ApplyTimbre;
                        Nyquest.Audio.Idb3.SubPatch subPatchXml = new Nyquest.Audio.Idb3.SubPatch();
                        subPatchXml.Name = section.Name;
                        // As for instruments, only the source file name is stored, and the
                        // timbre's SourceFile must be non-null.
                        subPatchXml.SourceFile = Path.GetFileName(section.SourceFile.FilePath);

                        if (section.Mode == SynthesizeMode.HeadAndTail)
                        {
                            subPatchXml.SynthesizeMode = "Head+Tail";
                        }
                        else if (section.Mode == SynthesizeMode.HeadOnly)
                        {
                            subPatchXml.SynthesizeMode = "HeadOnly";
                        }
                        else if (section.Mode == SynthesizeMode.TailOnly)
                        {
                            subPatchXml.SynthesizeMode = "TailOnly";
                        }

                        subPatchXml.BasePitch = section.BasePitch.ToString();

                        if (section.LoopRange != null)
                        {
                            subPatchXml.LoopRange = new Nyquest.Audio.Idb2.Range(section.LoopRange.Start, section.LoopRange.End);
                        }

                        #region ADSR
                        // Same exact-match index lookup as for instruments: each bound maps to the
                        // index of the first node in SynthesizeAmplitudeNodes whose Abscissa
                        // equals it, or the stage is skipped.
                        if (section.AttackDecayRange != null)
                        {
                            int attackStart = -1;
                            int attackEnd = -1;
                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == (double)section.AttackDecayRange.Start)
                                {
                                    attackStart = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == (double)section.AttackDecayRange.End)
                                {
                                    attackEnd = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            if (attackStart != -1 && attackEnd != -1)
                            {
                                subPatchXml.ADSR.Attack = new Nyquest.Audio.Idb2.Range(attackStart, attackEnd);
                            }
                        }

                        if (section.SustainRange != null)
                        {
                            int sustainStart = -1;
                            int sustainEnd = -1;
                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.SustainRange.Start)
                                {
                                    sustainStart = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.SustainRange.End)
                                {
                                    sustainEnd = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            if (sustainStart != -1 && sustainEnd != -1)
                            {
                                subPatchXml.ADSR.Sustain = new Nyquest.Audio.Idb2.Range(sustainStart, sustainEnd);
                            }
                        }

                        if (section.ReleaseRange != null)
                        {
                            int releaseStart = -1;
                            int releaseEnd = -1;
                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.ReleaseRange.Start)
                                {
                                    releaseStart = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            foreach (INode nd in section.SynthesizeAmplitudeNodes)
                            {
                                if (nd.Abscissa == section.ReleaseRange.End)
                                {
                                    releaseEnd = section.SynthesizeAmplitudeNodes.IndexOf(nd);
                                    break;
                                }
                            }

                            if (releaseStart != -1 && releaseEnd != -1)
                            {
                                subPatchXml.ADSR.Release = new Nyquest.Audio.Idb2.Range(releaseStart, releaseEnd);
                            }
                        }

                        #region TEST
                        // Decay is derived as for instruments, from the attack end (or 0) to the
                        // sustain start, or to the release start when there is no sustain.
                        if (subPatchXml.ADSR.Attack != null)
                        {
                            if (subPatchXml.ADSR.Sustain != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(subPatchXml.ADSR.Attack.EndIndex, subPatchXml.ADSR.Sustain.StartIndex);
                            }
                            else if (subPatchXml.ADSR.Release != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(subPatchXml.ADSR.Attack.EndIndex, subPatchXml.ADSR.Release.StartIndex);
                            }
                        }
                        else
                        {
                            if (subPatchXml.ADSR.Sustain != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(0, subPatchXml.ADSR.Sustain.StartIndex);
                            }
                            else if (subPatchXml.ADSR.Release != null)
                            {
                                subPatchXml.ADSR.Decay = new Nyquest.Audio.Idb2.Range(0, subPatchXml.ADSR.Release.StartIndex);
                            }
                        }
                        #endregion

                        #endregion

                        if (section.Ny5PlusEncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NY5PlusEncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor = section.Ny5PlusEncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor = section.Ny5PlusEncodeAlgorithm.Tail.ToString();
                        }

                        if (section.Ny6EncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NY6EncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NY6EncodingFactor.HeadEncodingFactor = section.Ny6EncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NY6EncodingFactor.TailEncodingFactor = section.Ny6EncodeAlgorithm.Tail.ToString();
                        }

                        if (section.Ny7EncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NY7EncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NY7EncodingFactor.HeadEncodingFactor = section.Ny7EncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NY7EncodingFactor.TailEncodingFactor = section.Ny7EncodeAlgorithm.Tail.ToString();
                        }

                        if (section.NxpEncodeAlgorithm != null)
                        {
                            subPatchXml.EncodingMode.NXPEncodingFactor = new Nyquest.Audio.Idb3.HeadTailEncodingFactor();
                            subPatchXml.EncodingMode.NXPEncodingFactor.HeadEncodingFactor = section.NxpEncodeAlgorithm.Head.ToString();
                            subPatchXml.EncodingMode.NXPEncodingFactor.TailEncodingFactor = section.NxpEncodeAlgorithm.Tail.ToString();
                        }

                        // Same conversion as for instruments: sample index to milliseconds using
                        // the source sample rate, sample value to percentage, with the fraction of
                        // Abscissa truncated by the (long) cast.
                        foreach (INode nd in section.OriginalAmplitudeNodes)
                        {
                            double ms = (double)WavUtility.SampleIndexToMs((long)nd.Abscissa, section.SourceFile.SampleRate);
                            double percentage = WavUtility.SampleValueToPercentage(nd.Ordinate);

                            Nyquest.Audio.Idb2.AmplitudeNode ampNode = new Nyquest.Audio.Idb2.AmplitudeNode(ms, percentage, Nyquest.Audio.Idb2.AmplitudeNodeType.Line);
                            subPatchXml.SourceNodes.Add(ampNode);
                        }

                        foreach (INode nd in section.SynthesizeAmplitudeNodes)
                        {
                            double ms = (double)WavUtility.SampleIndexToMs((long)nd.Abscissa, section.SourceFile.SampleRate);
                            double percentage = WavUtility.SampleValueToPercentage(nd.Ordinate);

                            Nyquest.Audio.Idb2.AmplitudeNode ampNode = new Nyquest.Audio.Idb2.AmplitudeNode(ms, percentage, Nyquest.Audio.Idb2.AmplitudeNodeType.Line);
                            subPatchXml.SynthesizeNodes.Add(ampNode);
                        }

                        subPatchXml.SynthesizedWavTime = section.SynthesizeWavTime;

                        patchXml.SubPatches.Add(subPatchXml);
                    }

                    idbXmlFile.Percussions.Add(patchXml);
                }
                #endregion

                #region Save Idb File
                // Packing and saving go through one Idb3File, which the finally block disposes
                // whether or not the steps succeed. The inner catch rethrows with "throw;",
                // keeping the original stack trace, so a failure leaves SaveNewIdbFile early and
                // skips the IsNeedUpgrade reset below.
                Nyquest.Audio.Idb3.Idb3File idbFileSnapShot = new Nyquest.Audio.Idb3.Idb3File();
                try
                {
                var p1Start = DateTime.Now;
                // Every path collected above is handed over in its collection order, so each of
                // those files must be readable at this point.
                idbFileSnapShot.AddWaveSourceFiles(sourceFilePathList);
                var p1End = DateTime.Now;
                var p1T = p1End.Subtract(p1Start).TotalMilliseconds;
                GC.Collect();
                try
                {
                    // Attaches the XML description built above to the snapshot, after the source
                    // files have been added.
                    idbFileSnapShot.SaveIdbFile(idbXmlFile);
                    GC.Collect();

                    #region TEST
                    string tmpOut = AppUtility.GetTempDirectory();
                    if (!Directory.Exists(tmpOut))
                    {
                        Directory.CreateDirectory(tmpOut);
                    }
                    string fileNameOnly = Path.GetFileName(filePath);
                    string tmpOutValue = Path.Combine(tmpOut, fileNameOnly);
                    // The snapshot is written to a temp folder first, under the target's file
                    // name. The target is overwritten only if that temp file exists afterwards;
                    // otherwise filePath is left untouched and the temp folder remains.
                    idbFileSnapShot.Save(tmpOutValue);
                    if (File.Exists(tmpOutValue))
                    {
                        // File.Copy with overwrite set to true replaces any existing file at
                        // filePath. The temp copy is then deleted.
                        File.Copy(tmpOutValue, filePath, true);
                        File.Delete(tmpOutValue);
                        // Directory.Delete without recursion needs tmpOut to be empty once the
                        // temp file is gone; any other entry in it makes this call throw.
                        Directory.Delete(tmpOut);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    throw;
                }

                var p2End = DateTime.Now;
                var p2T = p2End.Subtract(p1End).TotalMilliseconds;
                }
                finally
                {
                    idbFileSnapShot.Dispose();
                }
                sourceFilePathList = null;
                idbXmlFile = null;
                // Cleared only after the whole save has succeeded, because an exception above
                // skips this line.
                idbFile.IsNeedUpgrade = false;
                #endregion
            }
            #endregion
            GC.Collect();
        }

        /// <summary>
        /// Saves idbFile to filePath and then records that path on the model. Unlike
        /// SaveNewIdbFile, idbFile must be non-null here, since its source files are enumerated
        /// first. Watchers are removed for every source wav path and are not re-added by this
        /// method. FilePath is updated only when the save returns without throwing.
        /// </summary>
        public void SaveNewIdbAs(String filePath, IdbFile idbFile)
        {
            foreach (WavFile wav in idbFile.SourceFiles)
            {
                RemoveWavFileWatcher(wav.FilePath);
            }

            // A target ending in ".idb2", in any letter case, is redirected to ".idb3", because
            // the saved content is always in the Idb3 format.
            if (filePath.ToLower().EndsWith(".idb2"))
            {
                String dir = Path.GetDirectoryName(filePath);
                String name = Path.GetFileNameWithoutExtension(filePath);
                name += ".idb3";

                // For example, "D:\out\Bank.IDB2" becomes "D:\out\Bank.idb3". This rewritten path
                // is also the one stored on the model below.
                filePath = Path.Combine(dir, name);
            }
            SaveNewIdbFile(idbFile, filePath);
            idbFile.FilePath = filePath;
        }
        #endregion        
		#endregion
    }
}
