/*
 * Loads a saved project on a BackgroundWorker thread and hands the finished project model to the
 * caller when the worker completes. DoWork reads the chosen file as XML and picks one of two
 * readers. If the root is not MprProjectFile, OpenMprFile parses the older ProjectData layout and
 * its single data setting is mapped onto two demo settings. Otherwise OpenNewMprFile returns a
 * structured MprFile whose demo configs, MIDI files, MIDI packs, idb files, envelopes and
 * instrument wavs are rebuilt into a QMidiProject, each looked up in a fixed subfolder beside the
 * project file. Referenced files that cannot be loaded are gathered into lost-name lists, and
 * progress is reported in fixed shares that ProgressChanged forwards through ProcessValueChanged.
 * RunWorkerCompleted swaps the result in as the current project, resets MIDI file watchers, clears
 * the dirty flag, raises ProjectLoaded and then always raises the process-end event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using System.Xml.Linq;
using System.Xml.XPath;

using Nyquest.Audio;
using Nyquest.MIDIConverter;

using Q_Midi.Properties;
using Q_Midi.Service;
using Q_Midi.ViewModel;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region New method
        /// <summary>
        /// Parses the older project layout whose root element is ProjectData into a ProjectData
        /// object. Every child element is optional and a missing one leaves that member at its
        /// default. Returns null when the file does not exist or the root is named differently.
        /// Malformed values are not caught here: Enum.Parse, int.Parse, double.Parse and
        /// Convert.ToBoolean throw, and the exception reaches the catch block in
        /// OpenProjectBackgroundWorker_DoWork, which records it as the load error.
        /// </summary>
        private ProjectData OpenMprFile(string filePath)
        {
            ProjectData projectData = null;
            if (File.Exists(filePath) == true)
            {
                // The second argument turns on byte-order-mark detection, so UTF-8 and UTF-16
                // files with a BOM are decoded correctly without naming an encoding.
                using (StreamReader reader = new StreamReader(filePath, true))
                {
                    // Element returns null when the document root has a different name, so a file
                    // in the newer MprProjectFile layout is rejected here instead of being
                    // half-read.
                    var element = XDocument.Load(reader).Element("ProjectData");
                    if (element == null)
                    {
                        return null;
                    }

                    projectData = new ProjectData();

                    var toolInfoElement = element.Element("ToolInfo");
                    if (toolInfoElement != null)
                    {
                        projectData.ToolInfo = toolInfoElement.Value;
                    }

                    var idbFileElement = element.Element("IdbFile");
                    if (idbFileElement != null)
                    {
                        projectData.IdbFile = idbFileElement.Value;
                    }

                    var idbFilesElement = element.Element("IdbFiles");
                    if (idbFilesElement != null)
                    {
                        // The list is stored as repeated "string" child elements; each one's text
                        // becomes one entry, in document order, and duplicates are kept.
                        foreach (var fileElement in idbFilesElement.Elements("string"))
                        {
                            projectData.IdbFiles.Add(fileElement.Value);
                        }
                    }

                    // MIDI file names are only names; OpenProjectBackgroundWorker_DoWork later
                    // joins them with the MIDI subfolder to form full paths.
                    var midiFileElements = element.Element("MidiFile");
                    if (midiFileElements != null)
                    {
                        foreach (var fileElement in midiFileElements.Elements("string"))
                        {
                            projectData.MidiFile.Add(fileElement.Value);
                        }
                    }

                    var dataSettingElement = element.Element("DataSetting");
                    if (dataSettingElement != null)
                    {
                        // The setting object is assigned to projectData only after all its
                        // children have been read. If the DataSetting element is absent,
                        // projectData.DataSetting keeps whatever ProjectData's constructor gives
                        // it.
                        ConvertDataSetting dataSetting = new ConvertDataSetting();

                        var chipSeriesElement = dataSettingElement.Element("ChipSeries");
                        if (chipSeriesElement != null)
                        {
                            // Enum.Parse is case-sensitive here and also accepts a numeric string;
                            // an unknown name throws ArgumentException.
                            dataSetting.ChipSeries = (ChipSeriesEnum)Enum.Parse(typeof(ChipSeriesEnum), chipSeriesElement.Value);
                        }

                        var voiceOutputModeElement = dataSettingElement.Element("VoiceOutputMode");
                        if (voiceOutputModeElement != null)
                        {
                            // Both spellings are matched explicitly before falling back to
                            // Enum.Parse, so "Push_Pull" and "PushPull" each load as PushPull.
                            if (voiceOutputModeElement.Value == "Push_Pull" || voiceOutputModeElement.Value == "PushPull")
                            {
                                dataSetting.VoiceOutputMode = VoiceOutputModeEnum.PushPull;
                            }
                            else
                            {
                                dataSetting.VoiceOutputMode = (VoiceOutputModeEnum)Enum.Parse(typeof(VoiceOutputModeEnum), voiceOutputModeElement.Value);
                            }
                        }

                        var sysClockElement = dataSettingElement.Element("SysClock");
                        if (sysClockElement != null)
                        {
                            dataSetting.SysClock = int.Parse(sysClockElement.Value);
                        }

                        var timeBaseElement = dataSettingElement.Element("TimeBase");
                        if (timeBaseElement != null)
                        {
                            double tb;
                            // Tries the invariant culture first and falls back to the thread's
                            // current culture. For example, "0.5" succeeds on the first try. "0,5"
                            // fails there because NumberStyles.Float allows no group separator,
                            // and is then parsed by double.Parse under the culture set by
                            // SetThreadCulture, giving 0.5 in a comma-decimal culture.
                            dataSetting.TimeBase = double.TryParse(timeBaseElement.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out tb) ? tb : double.Parse(timeBaseElement.Value);
                        }

                        var dynamicAllocationElement = dataSettingElement.Element("DynamicAllocation");
                        if (dynamicAllocationElement != null)
                        {
                            // The comparison ignores case, so "Enable" and "ENABLE" both turn
                            // allocation on; any other text, including an empty element, turns it
                            // off.
                            if (dynamicAllocationElement.Value.ToLower() == "enable")
                            {
                                dataSetting.DynamicAllocation = true;
                            }
                            else
                            {
                                dataSetting.DynamicAllocation = false;
                            }
                        }

                        var gainIndexElement = dataSettingElement.Element("GainIndex");
                        if (gainIndexElement != null)
                        {
                            dataSetting.GainIndex = int.Parse(gainIndexElement.Value);
                        }

                        var initialVolumeElement = dataSettingElement.Element("InitialVolume");
                        if (initialVolumeElement != null)
                        {
                            dataSetting.InitialVolume = int.Parse(initialVolumeElement.Value);
                        }

                        var noiseFilterElement = dataSettingElement.Element("NoiseFilter");
                        if (noiseFilterElement != null)
                        {
                            // Convert.ToBoolean accepts "true" or "false" in any letter case and
                            // throws FormatException for anything else, such as "1" or "enable".
                            dataSetting.NoiseFilter = Convert.ToBoolean(noiseFilterElement.Value);
                        }

                        var pwmCurrentElement = dataSettingElement.Element("PwmCurrent");
                        if (pwmCurrentElement != null)
                        {
                            dataSetting.PwmCurrent = (PwmCurrentType)Enum.Parse(typeof(PwmCurrentType), pwmCurrentElement.Value);
                        }

                        projectData.DataSetting = dataSetting;
                    }
                }
            }

            // Still null if the file was not found, and the caller treats that the same as an
            // unreadable file.
            return projectData;
        }

        /// <summary>
        /// Worker body that builds a QMidiProject from the path passed in e.Argument and stores a
        /// ProjectEventArgs in e.Result. All failures are caught and returned as
        /// ProjectEventArgs.Exception instead of being thrown. When e.Argument is null, nothing is
        /// assigned to e.Result, and RunWorkerCompleted then raises only the process-end event.
        /// </summary>
        private void OpenProjectBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Set before any parsing, so all the work below on this worker thread runs under the
            // culture chosen from UiService.LanguageType.
            this.SetThreadCulture(UiService.LanguageType);

            if (e.Argument != null)
            {
                // The lost-file lists are kept separate per file kind and merged into projectEvent
                // only at the end, in the order MIDI, MIDI pack, idb.
                ProjectEventArgs projectEvent = new ProjectEventArgs();
                List<String> lostMidFileNames = new List<string>();
                List<String> lostMidPackFileNames = new List<string>();
                List<String> lostIdbFileNames = new List<string>();
                // Declared outside the try block so the catch block can still close the reader
                // when loading fails partway.
                StreamReader fileStream = null;

                try
                {
                    // Each asset folder is a fixed subfolder of the project file's own folder, so
                    // a project stays loadable after its whole folder is moved.
                    string filePath = Convert.ToString(e.Argument);
                    string directoryPath = Path.GetDirectoryName(filePath);
                    string midiDirectoryPath = Path.Combine(directoryPath, _midDirectoryName);
                    string idbDirectoryPath = Path.Combine(directoryPath, _idbDirectoryName);
                    string envDirectoryPath = Path.Combine(directoryPath, _envDirectoryName);
                    string insDirectoryPath = Path.Combine(directoryPath, _instrumentDirectoryName);
                    string midPackFileDirectoryPath = Path.Combine(directoryPath, _midPackFileDirectoryName);

                    QMidiProject qmidProject = null;
                    if (File.Exists(filePath) == true)
                    {
                        // Progress shares in percent: 10 reported after demo settings, 20 spread
                        // over MIDI files, 20 over MIDI packs and 50 over idb files, totalling
                        // 100.
                        double openMidiFilesRatio = 10.0;
                        double setDemoSettingRatio = 20.0;
                        double openMidPackFilesRatio = 20.0;
                        double openIdbFilesRatio = 50.0;

                        // If the project file does not exist, qmidProject stays null and the
                        // result carries a null Project with no exception.
                        qmidProject = new QMidiProject(filePath);
                        qmidProject.ExportDirectory = Path.GetDirectoryName(filePath);

                        fileStream = new StreamReader(filePath, true);

                        // The root element name picks the reader: MprProjectFile selects the newer
                        // format in the else branch, and anything else is handed to OpenMprFile.
                        var x = XDocument.Load(fileStream).Element("MprProjectFile");
                        if (x == null)
                        {
                            // OpenMprFile opens the file again with its own reader, so the parse
                            // above serves only to tell the two formats apart.
                            var projectData = OpenMprFile(filePath);
                            if (projectData != null)
                            {
                                // Coerces the stored output mode into the set each chip series
                                // allows. NY7A keeps AutoDetect, DAC or PWM and turns anything
                                // else into AutoDetect. NY7B_C keeps DAC or PushPull and turns
                                // anything else into PushPull, so a saved NY7B_C project with PWM
                                // loads as PushPull.
                                if (projectData.DataSetting.ChipSeries == ChipSeriesEnum.NY7A)
                                {
                                    if (projectData.DataSetting.VoiceOutputMode != VoiceOutputModeEnum.AutoDetect &&
                                        projectData.DataSetting.VoiceOutputMode != VoiceOutputModeEnum.DAC &&
                                        projectData.DataSetting.VoiceOutputMode != VoiceOutputModeEnum.PWM)
                                    {
                                        projectData.DataSetting.VoiceOutputMode = VoiceOutputModeEnum.AutoDetect;
                                    }
                                }
                                else if (projectData.DataSetting.ChipSeries == ChipSeriesEnum.NY7B_C)
                                {
                                    if (projectData.DataSetting.VoiceOutputMode != VoiceOutputModeEnum.DAC &&
                                        projectData.DataSetting.VoiceOutputMode != VoiceOutputModeEnum.PushPull)
                                    {
                                        projectData.DataSetting.VoiceOutputMode = VoiceOutputModeEnum.PushPull;
                                    }
                                }

                                // Both NY7A and NY7BC demo settings are always created from the
                                // same legacy data, so the user can switch chip series after
                                // loading; only the choice of Current depends on ChipSeries.
                                Ny7aDemoSetting ny7aDemoSetting = new Ny7aDemoSetting();
                                ny7aDemoSetting.Name = "NY7A";
                                ny7aDemoSetting.DynamicAllocation = projectData.DataSetting.DynamicAllocation;
                                // PwmCurrent is set to Normal for the NY7A setting here and is not
                                // taken from the parsed DataSetting.
                                ny7aDemoSetting.PwmCurrent = PwmCurrent.Normal;
                                // No branch handles PushPull, so an NY7B_C project using PushPull
                                // leaves the NY7A setting's VoiceOutput at its default.
                                if (projectData.DataSetting.VoiceOutputMode == VoiceOutputModeEnum.AutoDetect)
                                {
                                    ny7aDemoSetting.VoiceOutput = Ny7aVoiceOutput.AutoDetect;
                                }
                                else if (projectData.DataSetting.VoiceOutputMode == VoiceOutputModeEnum.DAC)
                                {
                                    ny7aDemoSetting.VoiceOutput = Ny7aVoiceOutput.DAC;
                                }
                                else if (projectData.DataSetting.VoiceOutputMode == VoiceOutputModeEnum.PWM)
                                {
                                    ny7aDemoSetting.VoiceOutput = Ny7aVoiceOutput.PWM;
                                }
                                ny7aDemoSetting.Volume = projectData.DataSetting.InitialVolume;
                                ny7aDemoSetting.SystemClock = projectData.DataSetting.SysClock;
                                ny7aDemoSetting.TimeBase = projectData.DataSetting.TimeBase;
                                qmidProject.DemoSettings.Add(ny7aDemoSetting);

                                Ny7bcDemoSetting ny7bcDemoSetting = new Ny7bcDemoSetting();
                                ny7bcDemoSetting.Name = "NY7BC";
                                ny7bcDemoSetting.DynamicAllocation = projectData.DataSetting.DynamicAllocation;
                                ny7bcDemoSetting.PushPullGain = projectData.DataSetting.GainIndex;
                                ny7bcDemoSetting.SystemClock = projectData.DataSetting.SysClock;
                                ny7bcDemoSetting.TimeBase = projectData.DataSetting.TimeBase;
                                // Likewise, an NY7A project using AutoDetect or PWM leaves the
                                // NY7BC setting's VoiceOutput at its default.
                                if (projectData.DataSetting.VoiceOutputMode == VoiceOutputModeEnum.PushPull)
                                {
                                    ny7bcDemoSetting.VoiceOutput = Ny7bcVoiceOutput.PushPull;
                                }
                                else if (projectData.DataSetting.VoiceOutputMode == VoiceOutputModeEnum.DAC)
                                {
                                    ny7bcDemoSetting.VoiceOutput = Ny7bcVoiceOutput.DAC;
                                }
                                ny7bcDemoSetting.Volume = projectData.DataSetting.InitialVolume;
                                qmidProject.DemoSettings.Add(ny7bcDemoSetting);

                                // Any chip series other than NY7A, not only NY7B_C, makes the
                                // NY7BC setting current.
                                if (projectData.DataSetting.ChipSeries == ChipSeriesEnum.NY7A)
                                {
                                    qmidProject.DemoSettings.Current = ny7aDemoSetting;
                                }
                                else
                                {
                                    qmidProject.DemoSettings.Current = ny7bcDemoSetting;
                                }

                                // The first 10 percent is reported once the demo settings exist.
                                double ratio = openMidiFilesRatio;
                                // Progress is reported only while the worker is marked busy, which
                                // is the case for the whole time DoWork runs.
                                if (_openProjectBackgroundWorker.IsBusy == true)
                                {
                                    _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                }

                                // With no MIDI files, the whole 20 percent share is added in one
                                // step so the bar still advances to 30.
                                if (projectData.MidiFile.Count == 0)
                                {
                                    ratio += setDemoSettingRatio;
                                    if (_openProjectBackgroundWorker.IsBusy == true)
                                    {
                                        _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                    }
                                }
                                else
                                {
                                    // Splits the share evenly. With 3 files each adds 6.67, so
                                    // ratio goes 10, 16.67, 23.33, about 30, and the (int) cast
                                    // truncates the reports to 16, 23 and so on.
                                    double size = setDemoSettingRatio / projectData.MidiFile.Count;
                                    foreach (var file in projectData.MidiFile)
                                    {
                                        string midiFilePath = Path.Combine(midiDirectoryPath, file);
                                        // A null result means the MIDI file could not be opened;
                                        // its full path is recorded as lost and loading continues
                                        // with the next file.
                                        var midFile = OpenMidi(midiFilePath);
                                        if (midFile != null)
                                        {
                                            // Subscribed on every loaded file so the service sees
                                            // property changes made to it after loading.
                                            midFile.PropertyChanged += new PropertyChangedEventHandler(MidiFile_PropertyChanged);
                                            qmidProject.MidFiles.Add(midFile);
                                        }
                                        else
                                        {
                                            lostMidFileNames.Add(midiFilePath);
                                        }

                                        ratio += size;
                                        if (_openProjectBackgroundWorker.IsBusy == true)
                                        {
                                            _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                        }
                                    }
                                }

                                // Upgrade path for a project that names a single old-style .idb
                                // file and no idb list; the extension check ignores case. The
                                // source is read from the project folder itself, and the result is
                                // written into the idb subfolder with an .idb3 extension. For
                                // example, "Song.idb" becomes "<project folder>/<idb
                                // folder>/Song.idb3", and "Song.idb3" is what gets added to
                                // IdbFiles.
                                if (string.IsNullOrEmpty(projectData.IdbFile) == false &&
                                    projectData.IdbFiles.Count == 0 &&
                                    projectData.IdbFile.ToLower().EndsWith(".idb"))
                                {
                                    // Convert old idb file to idb3 file
                                    string directoryName = Path.GetDirectoryName(filePath);
                                    string idbFilePath = Path.Combine(directoryName, projectData.IdbFile);
                                    string targetIdbDirectoryPath = Path.Combine(directoryName, _idbDirectoryName);
                                    string idbFileName = Path.GetFileNameWithoutExtension(projectData.IdbFile) + ".idb3";
                                    string targetIdbFilePath = Path.Combine(targetIdbDirectoryPath, idbFileName);

                                    // The target folder must exist before ConvertIdbFileToIdb3File
                                    // writes into it.
                                    if (Directory.Exists(targetIdbDirectoryPath) == false)
                                    {
                                        Directory.CreateDirectory(targetIdbDirectoryPath);
                                    }

                                    ConvertIdbFileToIdb3File(idbFilePath, targetIdbFilePath);

                                    // The name is added only when the converted file actually
                                    // exists afterwards, so a failed conversion leaves IdbFiles
                                    // empty and the whole 50 percent share is skipped below.
                                    if (File.Exists(targetIdbFilePath))
                                    {
                                        projectData.IdbFiles.Add(idbFileName);
                                    }
                                }

                                if (projectData.IdbFiles.Count == 0)
                                {
                                    ratio += openIdbFilesRatio;
                                    if (_openProjectBackgroundWorker.IsBusy == true)
                                    {
                                        _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                    }
                                }
                                else
                                {
                                    // Each idb file gets an equal part of the 50 percent share; a
                                    // file that fails to open still advances progress.
                                    double size = openIdbFilesRatio / projectData.IdbFiles.Count;

                                    GetIcSeries(qmidProject.DemoSettings.Current);

                                    foreach (var file in projectData.IdbFiles)
                                    {
                                        string idbFilePath = Path.Combine(idbDirectoryPath, file);
                                        var idbFile = OpenNewIdbFile(idbFilePath);
                                        if (idbFile != null)
                                        {
                                            // The pitch range is adjusted for the current demo
                                            // setting's IC series before the file is added to the
                                            // project.
                                            CorrectPitchRangeByIcSeries(idbFile, qmidProject.DemoSettings.Current);

                                            qmidProject.IdbFiles.Add(idbFile);
                                        }
                                        else
                                        {
                                            lostIdbFileNames.Add(idbFilePath);
                                        }

                                        ratio += size;
                                        if (_openProjectBackgroundWorker.IsBusy == true)
                                        {
                                            _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                        }
                                    }
                                }

                                // The current idb is chosen by matching each loaded file's
                                // FileName against the stored IdbFile name. When nothing matches,
                                // or no name is stored, the first loaded idb becomes current, and
                                // with no loaded idb files CurrentIdbFile is left unset.
                                if (projectData.IdbFile != String.Empty)
                                {
                                    bool isFound = false;
                                    foreach (var index in qmidProject.IdbFiles)
                                    {
                                        if (index.FileName == projectData.IdbFile)
                                        {
                                            isFound = true;
                                            qmidProject.CurrentIdbFile = index;
                                            break;
                                        }
                                    }

                                    if (isFound == false && qmidProject.IdbFiles.Count > 0)
                                    {
                                        qmidProject.CurrentIdbFile = qmidProject.IdbFiles[0];
                                    }
                                }
                                else if (qmidProject.IdbFiles.Count > 0)
                                {
                                    qmidProject.CurrentIdbFile = qmidProject.IdbFiles[0];
                                }
                            }
                        }
                        else
                        {
                            // Newer format, where the saved state is read into an MprFile and then
                            // mapped onto the project model piece by piece.
                            MprFile mprFile = OpenNewMprFile(filePath);

                            if (mprFile != null)
                            {
                                double ratio = 0.0;
                                foreach (var demoConfig in mprFile.DemoConfigs)
                                {
                                    // The format version is passed through so each stored config
                                    // is interpreted for the version that wrote it; a config that
                                    // converts to null is dropped.
                                    var demoSetting = ConvertDemoSetting(demoConfig, mprFile.FormatVersion);
                                    if (demoSetting != null)
                                    {
                                        qmidProject.DemoSettings.Add(demoSetting);
                                    }
                                }
                                // The saved current config is matched to the converted settings by
                                // Name, taking the first match. If none matches,
                                // DemoSettings.Current keeps whatever value the collection already
                                // had.
                                if (mprFile.DemoConfigs.Current != null)
                                {
                                    foreach (var current in qmidProject.DemoSettings)
                                    {
                                        if (current.Name == mprFile.DemoConfigs.Current.Name)
                                        {
                                            qmidProject.DemoSettings.Current = current;
                                            break;
                                        }
                                    }
                                }

                                // Starts the same 10/20/20/50 progress sequence as the legacy
                                // path; the demo settings step counts for the first 10.
                                ratio = openMidiFilesRatio;
                                if (_openProjectBackgroundWorker.IsBusy == true)
                                {
                                    _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                }

                                if (mprFile.MidiFiles.Count == 0)
                                {
                                    ratio += setDemoSettingRatio;
                                    if (_openProjectBackgroundWorker.IsBusy == true)
                                    {
                                        _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                    }
                                }
                                else
                                {
                                    double size = setDemoSettingRatio / mprFile.MidiFiles.Count;
                                    foreach (var file in mprFile.MidiFiles)
                                    {
                                        string midiFilePath = Path.Combine(midiDirectoryPath, file.Name);
                                        var midFile = OpenMidi(midiFilePath);
                                        if (midFile != null)
                                        {
                                            // Restores the per-file state saved in the project
                                            // (selection, markers, channel conversions) over what
                                            // OpenMidi read from the MIDI file itself.
                                            midFile.IsSelected = file.IsSelected;
                                            foreach (var marker in file.Markers)
                                            {
                                                MidMarker qmidMarker = new MidMarker();
                                                qmidMarker.AbsoluteTime = marker.AbsoluteTime;
                                                qmidMarker.Color = marker.Color;
                                                qmidMarker.Text = marker.Text;
                                                qmidMarker.Remark = marker.Remark;
                                                qmidMarker.MarkerType = marker.MarkerType;
                                                qmidMarker.Track = marker.Track;
                                                midFile.MidiMarkers.Add(qmidMarker);
                                            }

                                            // Channels are cleared first, so the channel list
                                            // comes entirely from the project file; a channel
                                            // absent from the project is not kept.
                                            midFile.MidiChannels.Clear();
                                            foreach (var channel in file.Channels)
                                            {
                                                MidChannel qmidChannel = new MidChannel() { Number = channel.Number, IsConverted = channel.IsConverted };
                                                foreach (var patchChange in channel.PatchChanges)
                                                {
                                                    MidPatchChange qmidPatchChange = new MidPatchChange() { IsPercussion = patchChange.IsPercussion, OriginalPatch = patchChange.OriginalPatch };
                                                    // NewPatch is copied only when it is a real
                                                    // override. With OriginalPatch 5, a stored NewPatch
                                                    // of -1 or 5 leaves it unset, while 7 sets it to 7.
                                                    if (patchChange.NewPatch != -1 && patchChange.NewPatch != patchChange.OriginalPatch)
                                                    {
                                                        qmidPatchChange.NewPatch = patchChange.NewPatch;
                                                    }

                                                    qmidChannel.MidPatchChanges.Add(qmidPatchChange);
                                                }

                                                midFile.MidiChannels.Add(qmidChannel);
                                            }
                                            // Called only after the channel list has been rebuilt,
                                            // so the patch changes are applied from the restored
                                            // channels and not from the ones OpenMidi produced.
                                            AddMidPatchChanges(midFile.MidiDataBase, midFile.MidiChannels);

                                            midFile.PropertyChanged += new PropertyChangedEventHandler(MidiFile_PropertyChanged);
                                            qmidProject.MidFiles.Add(midFile);
                                        }
                                        else
                                        {
                                            lostMidFileNames.Add(midiFilePath);
                                        }

                                        ratio += size;
                                        if (_openProjectBackgroundWorker.IsBusy == true)
                                        {
                                            _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                        }
                                    }
                                }

                                // A null or empty pack list takes the else branch, which adds the
                                // whole 20 percent share at once.
                                if (mprFile.MidiPackFiles != null && mprFile.MidiPackFiles.Count > 0)
                                {
                                    double size = openMidPackFilesRatio / mprFile.MidiPackFiles.Count;
                                    foreach (var file in mprFile.MidiPackFiles)
                                    {
                                        // Progress for a pack is advanced before it is opened, so
                                        // missing or unreadable packs still count toward the
                                        // share.
                                        ratio += size;
                                        if (_openProjectBackgroundWorker.IsBusy == true)
                                        {
                                            _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                        }

                                        string midPackFilePath = Path.Combine(midPackFileDirectoryPath, file.Name);
                                        // Only a pack file that is not on disk is recorded as
                                        // lost; one that exists but fails to open is skipped by
                                        // the continue below without being recorded.
                                        if (File.Exists(midPackFilePath) == true)
                                        {
                                            var midPackFile = OpenMidPackFile(midPackFilePath);
                                            if (midPackFile != null)
                                            {
                                                qmidProject.MidPackFiles.Add(midPackFile);
                                            }
                                            else
                                            {
                                                continue;
                                            }

                                            // Saved state is matched to the pack's MIDI entries by
                                            // name. For each saved entry only the first pack file
                                            // with that name is updated, because of the break, and
                                            // a saved entry with no match is ignored.
                                            foreach (var midiFile in file.MidiFiles)
                                            {
                                                foreach (var midFile in midPackFile.MidFiles)
                                                {
                                                    if (midiFile.Name == midFile.FileName)
                                                    {
                                                        midFile.IsSelected = midiFile.IsSelected;
                                                        foreach (var marker in midiFile.Markers)
                                                        {
                                                            MidMarker qmidMarker = new MidMarker();
                                                            qmidMarker.AbsoluteTime = marker.AbsoluteTime;
                                                            qmidMarker.Color = marker.Color;
                                                            qmidMarker.Text = marker.Text;
                                                            qmidMarker.Remark = marker.Remark;
                                                            qmidMarker.MarkerType = marker.MarkerType;
                                                            qmidMarker.Track = marker.Track;
                                                            midFile.MidiMarkers.Add(qmidMarker);
                                                        }

                                                        // Same rebuild as for standalone MIDI files: clear,
                                                        // restore the saved channels and patch overrides,
                                                        // then reapply patch changes to MidiDataBase.
                                                        midFile.MidiChannels.Clear();
                                                        foreach (var channel in midiFile.Channels)
                                                        {
                                                            MidChannel qmidChannel = new MidChannel() { Number = channel.Number, IsConverted = channel.IsConverted };
                                                            foreach (var patchChange in channel.PatchChanges)
                                                            {
                                                                MidPatchChange qmidPatchChange = new MidPatchChange() { IsPercussion = patchChange.IsPercussion, OriginalPatch = patchChange.OriginalPatch };
                                                                if (patchChange.NewPatch != -1 && patchChange.NewPatch != patchChange.OriginalPatch)
                                                                {
                                                                    qmidPatchChange.NewPatch = patchChange.NewPatch;
                                                                }

                                                                qmidChannel.MidPatchChanges.Add(qmidPatchChange);
                                                            }

                                                            midFile.MidiChannels.Add(qmidChannel);
                                                        }
                                                        AddMidPatchChanges(midFile.MidiDataBase, midFile.MidiChannels);

                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            lostMidPackFileNames.Add(midPackFilePath);
                                        }
                                    }
                                }
                                else
                                {
                                    ratio += openMidPackFilesRatio;
                                    if (_openProjectBackgroundWorker.IsBusy == true)
                                    {
                                        _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                    }
                                }

                                if (mprFile.IdbFileConfigs.Count == 0)
                                {
                                    ratio += openIdbFilesRatio;
                                    if (_openProjectBackgroundWorker.IsBusy == true)
                                    {
                                        _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                    }
                                }
                                else
                                {
                                    double size = openIdbFilesRatio / (mprFile.IdbFileConfigs.Count);
                                    // Resolved once for all idb files; it is used below to decide
                                    // whether the NY5Plus encoding defaults are forced.
                                    IcSeries icSeries = GetIcSeries(qmidProject.DemoSettings.Current);

                                    foreach (var file in mprFile.IdbFileConfigs)
                                    {
                                        string idbFilePath = Path.Combine(idbDirectoryPath, file.Name);
                                        var idbFile = OpenNewIdbFile(idbFilePath);
                                        if (idbFile != null)
                                        {
                                            CorrectPitchRangeByIcSeries(idbFile, qmidProject.DemoSettings.Current);

                                            // Instrument Pitch 자동 변환 기능 추가
                                            // c-midi에서 이루어지던 자동변환이 q-midi에서 누락되어 강제로 적용되도록 조치 (NY-524)
                                            foreach (var instrument in idbFile.Instruments)
                                            {
                                                // Copies the saved synthesize time onto each pitch
                                                // section whose name matches a subpatch config. The
                                                // break leaves only the innermost loop, so every
                                                // patch config is still searched and a name
                                                // appearing in several patch configs ends with the
                                                // last one's time.
                                                foreach (var pitchSection in instrument.PitchSections)
                                                {
                                                    foreach (var patchConfig in file.Instruments)
                                                    {
                                                        foreach (var subPatchConfig in patchConfig.SubpatchConfigs)
                                                        {
                                                            if (pitchSection.Name == subPatchConfig.Name)
                                                            {
                                                                pitchSection.SynthesizeWavTime = subPatchConfig.SynthesizeTime;
                                                                break;
                                                            }
                                                        }
                                                    }

                                                }
                                            }

                                            // Percussion Pitch 자동 변환 기능 추가
                                            foreach (var percussion in idbFile.Percussions)
                                            {
                                                // Same name-based copy for percussion timbres, using
                                                // the percussion patch configs from the saved file
                                                // entry.
                                                foreach (var timbre in percussion.Timbres)
                                                {
                                                    foreach (var patchConfig in file.Percussions)
                                                    {
                                                        foreach (var subPatchConfig in patchConfig.SubpatchConfigs)
                                                        {
                                                            if (timbre.Name == subPatchConfig.Name)
                                                            {
                                                                timbre.SynthesizeWavTime = subPatchConfig.SynthesizeTime;
                                                                break;
                                                            }
                                                        }
                                                    }

                                                }

                                                // The applied timbre is matched and updated
                                                // separately from the Timbres list, using the same
                                                // last-match-wins search.
                                                if (percussion.ApplyTimbre != null)
                                                {
                                                    foreach (var patchConfig in file.Percussions)
                                                    {
                                                        foreach (var subPatchConfig in patchConfig.SubpatchConfigs)
                                                        {
                                                            if (percussion.ApplyTimbre.Name == subPatchConfig.Name)
                                                            {
                                                                percussion.ApplyTimbre.SynthesizeWavTime = subPatchConfig.SynthesizeTime;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // For NY5Plus every pitch section and timbre ends with
                                            // ADPCM5 head and PCM tail encoding, replacing
                                            // whatever the idb file held. A missing algorithm
                                            // object is created first so the assignments have a
                                            // target.
                                            if (icSeries == IcSeries.NY5Plus)
                                            {
                                                foreach (var instrument in idbFile.Instruments)
                                                {
                                                    foreach (var pitchSection in instrument.PitchSections)
                                                    {
                                                        if (pitchSection.Ny5PlusEncodeAlgorithm == null)
                                                        {
                                                            pitchSection.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                                        }

                                                        pitchSection.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                                        pitchSection.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                                    }
                                                }

                                                foreach (var percussion in idbFile.Percussions)
                                                {
                                                    foreach (var timbre in percussion.Timbres)
                                                    {
                                                        if (timbre.Ny5PlusEncodeAlgorithm == null)
                                                        {
                                                            timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                                        }

                                                        timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                                        timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                                                    }
                                                }
                                            }

                                            // A Lite NY5Plus project marks each of its idb files
                                            // as ReducedMidi; other demo settings leave the loaded
                                            // type unchanged.
                                            if (qmidProject.DemoSettings.Current is Ny5PlusDemoSetting demoSetting && demoSetting.Type == ProjectType.Lite)
                                            {
                                                idbFile.Type = IdbType.ReducedMidi;
                                            }

                                            qmidProject.IdbFiles.Add(idbFile);
                                        }
                                        else
                                        {
                                            lostIdbFileNames.Add(idbFilePath);
                                        }

                                        ratio += size;
                                        if (_openProjectBackgroundWorker.IsBusy == true)
                                        {
                                            _openProjectBackgroundWorker.ReportProgress((int)ratio);
                                        }
                                    }
                                }

                                // Picks the current idb by the saved config's Name. If no loaded
                                // file matches, or no current config was saved, the first loaded
                                // idb is used, and with no idb files CurrentIdbFile stays unset.
                                if (mprFile.IdbFileConfigs.Current != null)
                                {
                                    bool isFound = false;
                                    foreach (var index in qmidProject.IdbFiles)
                                    {
                                        if (index.FileName == mprFile.IdbFileConfigs.Current.Name)
                                        {
                                            isFound = true;
                                            qmidProject.CurrentIdbFile = index;
                                            break;
                                        }
                                    }

                                    if (isFound == false && qmidProject.IdbFiles.Count > 0)
                                    {
                                        qmidProject.CurrentIdbFile = qmidProject.IdbFiles[0];
                                    }
                                }
                                else if (qmidProject.IdbFiles.Count > 0)
                                {
                                    qmidProject.CurrentIdbFile = qmidProject.IdbFiles[0];
                                }

                                // Envelope files missing from disk are skipped silently and are
                                // not added to the lost-file list; only their paths are stored,
                                // without opening them.
                                if (mprFile.EnvelpoeFiles != null)
                                {
                                    foreach (var file in mprFile.EnvelpoeFiles)
                                    {
                                        string envFilePath = Path.Combine(envDirectoryPath, file.Name);
                                        if (File.Exists(envFilePath) == true)
                                        {
                                            EnvFile qmidEnvfile = new EnvFile();
                                            qmidEnvfile.FilePath = envFilePath;
                                            qmidProject.EnvFiles.Add(qmidEnvfile);
                                        }
                                    }
                                }

                                // Instrument wavs are opened with OpenWavFile, and the saved
                                // BasePitch overrides the loaded value. Missing or unreadable
                                // files are skipped without being recorded as lost.
                                if (mprFile.InstrumentFiles != null)
                                {
                                    foreach (var file in mprFile.InstrumentFiles)
                                    {
                                        string insFilePath = Path.Combine(insDirectoryPath, file.Name);
                                        if (File.Exists(insFilePath) == true)
                                        {
                                            var insFile = OpenWavFile(insFilePath);
                                            if (insFile != null)
                                            {
                                                insFile.BasePitch = file.BasePitch;
                                                qmidProject.InsFiles.Add(insFile);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Closes the reader opened for the format check; on an exception the catch
                        // block closes it instead.
                        fileStream.Close();
                    }

                    // Reached on success and also when the file did not exist, in which case
                    // Project is null and no exception is set.
                    projectEvent.Project = qmidProject;
                    // Lost names are appended per kind, so listeners see MIDI paths first, then
                    // pack paths, then idb paths.
                    if (lostMidFileNames.Count > 0)
                    {
                        projectEvent.LostFileNames.AddRange(lostMidFileNames);
                    }

                    if (lostMidPackFileNames.Count > 0)
                    {
                        projectEvent.LostFileNames.AddRange(lostMidPackFileNames);
                    }

                    if (lostIdbFileNames.Count > 0)
                    {
                        projectEvent.LostFileNames.AddRange(lostIdbFileNames);
                    }

                    e.Result = projectEvent;
                }
                catch (Exception ex)
                {
                    // Any failure, such as a malformed enum, number or boolean in the file, ends
                    // here. Project is not set and the lost-file lists are not copied, so a failed
                    // load reports only the exception.
                    fileStream?.Close();
                    projectEvent.Exception = ex;
                    e.Result = projectEvent;
                }
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the context that started the worker, so listeners
        /// receive the percentage there and can update the UI directly.
        /// </summary>
        private void OpenProjectBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (this.ProcessValueChanged != null)
            {
                ProcessEventArgs processEvent = new ProcessEventArgs();
                processEvent.Value = e.ProgressPercentage;
                this.ProcessValueChanged(this, processEvent);
            }
        }

        /// <summary>
        /// Runs after DoWork finishes. The current project is replaced only when a project was
        /// actually built; a failed load keeps the previous project and its watchers.
        /// </summary>
        private void OpenProjectBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result is ProjectEventArgs)
            {
                ProjectEventArgs args = e.Result as ProjectEventArgs;
                if (args.Project != null)
                {
                    // Watchers for the previous project's MIDI files are removed before the new
                    // ones are added, so edits to files of a closed project are no longer tracked.
                    ClearAllFileWatcher();

                    _currentProject = args.Project;
                    if (this._currentProject.CurrentIdbFile != null)
                    {
                        // Without a current idb file, _sourceWavFiles keeps the value from the
                        // previous project.
                        _sourceWavFiles = this._currentProject.CurrentIdbFile.SourceFiles;
                    }

                    foreach (var index in _currentProject.MidFiles)
                    {
                        // Only standalone MIDI files get watchers; MIDI files inside packs are not
                        // watched.
                        AddMidFileWatcher(index.FilePath);
                    }
                }

                // Reset after the project has been assigned, so the newly loaded project starts
                // out unmodified.
                if (args.Project != null)
                    _currentProject.IsDirty = false;

                // Raised even when Project is null, so listeners must check Exception and
                // LostFileNames to tell success, a missing project file and a failed parse apart.
                this.ProjectLoaded?.Invoke(this, args);
            }

            // Raised in every case, including when DoWork set no result because the argument was
            // null.
            this.RaiseProcessEndEvent();
        }
        #endregion //New method
    }
}
