/*
 * Runs the background work behind project conversion and resource export, and turns its results
 * into messages and project events. The M8LX worker saves the project, copies each selected MIDI
 * file into a temp directory and applies key, volume, channel and instrument edits to the copy. It
 * then converts each copy with the NY8L tone settings and merges the converter messages; its
 * completed handler flags the run as Error if any message is an error. The export worker clears
 * the Inst_Lib and Midi_Lib folders and runs one full conversion; the export and QMD completed
 * handlers turn a full converter result or a list of error texts into a ProjectConvertResult, and
 * the QMD handler also rebuilds CPU-loading curves on the shared _currentProject. The remaining
 * callbacks rescale converter and QCode build progress into the download worker's progress and
 * collect QCode build messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Windows;
using Nyquest.SpiEncoder;
using Microsoft.Win32;
using Nyquest.Core;
using Nyquest.Audio.Midi;
using Nyquest.Audio.Core;
using Nyquest.Audio.Idb2;
using Nyquest.MIDIConverter;
using Nyquest.MIDIConverter.Core;
using Nyquest.QFile;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.Service;
using System.ComponentModel;
using Q_Midi.Properties;
using System.Web;
using System.Net.NetworkInformation;
using Nyquest.Tools.Nyasm;
using Nyquest.Tools.QCode;
using System.Diagnostics.Eventing.Reader;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region BackgroundWorker

        /// <summary>
        /// Turns a finished QMD conversion into a ProjectConvertResult, refreshes the CPU-loading
        /// curves of matching project MIDI files, then raises the end and completion events. A null
        /// e.Result only ends the progress display and raises no project event.
        /// </summary>
        private void ConvertQmdBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {
                ProjectConvertResult result = new ProjectConvertResult();
                // e.Result can take three shapes: a full converter result, a List<string> of error
                // texts, or a List<Message> of ready-made messages. Only the first shape provides
                // ConvertInfo and CPU-loading data.
                var convertResult = e.Result as IMidiConvertFullResult;
                if (convertResult == null)//转换失败
                {
                    result.Result = ConvertResult.Error;
                    result.ConvertInfo = null;
                    // Both casts are tried independently and whichever matches adds its messages.
                    // Any other shape leaves an Error result with no messages.
                    var messageResult = e.Result as List<string>;
                    if (messageResult != null)
                    {
                        foreach (var m in messageResult)
                        {
                            Message message = new Message { Type = MessageType.Error, Description = m };
                            result.Messages.Add(message);
                        }
                    }
                    var checkResult = e.Result as List<Message>;
                    if (checkResult != null)
                    {
                        result.Messages.AddRange(checkResult);
                    }
                }
                else
                {
                    // ConvertInfo keeps the full converter result whether or not the conversion
                    // succeeded.
                    result.ConvertInfo = convertResult;
                    if (convertResult.IsConvertOK)//转换成功
                    {
                        result.Result = ConvertResult.Success;
                        // Only the first CPU-loading entry turns a successful result into Error
                        // and adds stock message 60. Once Result is Error, a later CPU-loading
                        // entry falls through to the warning check and is added only if it is also
                        // a warning.
                        foreach (MidiConverterError m in convertResult.Message)
                        {
                            if (m.IsCpuLoading && result.Result == ConvertResult.Success)
                            {
                                result.Result = ConvertResult.Error;
                                var message = MessageService.GetMessage(60, MessageType.Error);
                                result.Messages.Add(message);
                            }
                            else if (m.IsWarning)
                            {
                                // A warning keeps the converter's FullDescription as its headline
                                // and each string in Descriptions as a detail line.
                                Message message = new Message { Type = MessageType.Warnning, Description = m.FullDescription };
                                foreach (string str in m.Descriptions)
                                {
                                    DetailMessage detailMessage = new DetailMessage { DetailDescription = str };
                                    message.DetailMessages.Add(detailMessage);
                                }
                                result.Messages.Add(message);
                            }
                        }
                    }
                    else//转换失败
                    {
                        // In a failed conversion every CPU-loading entry adds message 60 again and
                        // warnings stay warnings. Every other entry becomes an Error carrying its
                        // detail lines.
                        result.Result = ConvertResult.Error;
                        foreach (MidiConverterError m in convertResult.Message)
                        {
                            if (m.IsCpuLoading)
                            {
                                result.Result = ConvertResult.Error;
                                var message = MessageService.GetMessage(60, MessageType.Error);
                                result.Messages.Add(message);
                            }
                            else if (m.IsWarning)
                            {
                                Message message = new Message { Type = MessageType.Warnning, Description = m.FullDescription };
                                foreach (string str in m.Descriptions)
                                {
                                    DetailMessage detailMessage = new DetailMessage { DetailDescription = str };
                                    message.DetailMessages.Add(detailMessage);
                                }
                                result.Messages.Add(message);
                            }
                            else 
                            {
                                Message message = null;
                                if (m.IsCpuLoading)
                                {
                                    message = MessageService.GetMessage(60, MessageType.Error);
                                
                                }
                                else
                                {
                                    message = new Message { Type = MessageType.Error, Description = m.FullDescription };
                                    foreach (string str in m.Descriptions)
                                    {
                                        DetailMessage detailMessage = new DetailMessage { DetailDescription = str };
                                        message.DetailMessages.Add(detailMessage);
                                    }
                                }


                                result.Messages.Add(message);
                            }
                        }
                    }

                    // Curves are rebuilt whenever a full result came back, even for a failed
                    // conversion. Each reported file is matched by comparing the project file's
                    // name, without its directory, to the reported path, ignoring case. Direct
                    // MidFiles are searched first, then the files inside each MidPack.
                    foreach (var i in convertResult.ConvertedMidiInfo.MidiFileInfo)
                    {
                        bool isFileFound = false;
                        foreach (MidFile m in this._currentProject.MidFiles)
                        {
                            if (Path.GetFileName(m.FilePath).ToLower() == i.FilePath.ToLower())
                            {
                                isFileFound = true;
                                // Clearing first drops curves for keys that are no longer
                                // reported, and keeps Add below from meeting a key left over from
                                // an earlier run.
                                m.CpuLoadings.Clear();
                                foreach (var cl in i.CpuLoading)
                                {
                                    var l = new List<INode>();
                                    foreach (var d in cl.Value.Details)
                                    {
                                        LineNode ln = new LineNode(d.Time, d.Percentage);
                                        l.Add(ln);
                                    }
                                    // A curve that does not start at time zero is anchored to the
                                    // origin. A first point (120, 35) becomes (0, 0), (120, 0),
                                    // (120, 35), so the line stays at zero and then rises straight
                                    // up, while a first point (120, 0) only gains (0, 0). An empty
                                    // detail list is stored as an empty curve.
                                    if (l.Count > 0)
                                    {
                                        var point1 = l[0];
                                        if (point1.Abscissa > 0)
                                        {
                                            if (point1.Ordinate > 0)
                                            {
                                                LineNode ln = new LineNode(point1.Abscissa, 0);
                                                l.Insert(0, ln);
                                            }
                                            // Both points are inserted at index 0, so inserting
                                            // the origin second puts it first.
                                            LineNode lnFirst = new LineNode(0, 0);
                                            l.Insert(0, lnFirst);
                                        }
                                    }
                                    m.CpuLoadings.Add(cl.Key, l);
                                }
                                // The first name match in MidFiles ends the search, and pack files
                                // are scanned only when no direct file matched.
                                break;
                            }
                        }
                        if (!isFileFound)
                        {
                            // Applies the same curve rebuild to files inside MidPack files. The
                            // break leaves only the current pack's inner loop.
                            foreach (var midPack in this._currentProject.MidPackFiles)
                            {
                                foreach (MidFile m in midPack.MidFiles)
                                {
                                    if (Path.GetFileName(m.FilePath).ToLower() == i.FilePath.ToLower())
                                    {
                                        isFileFound = true;
                                        m.CpuLoadings.Clear();
                                        foreach (var cl in i.CpuLoading)
                                        {
                                            var l = new List<INode>();
                                            foreach (var d in cl.Value.Details)
                                            {
                                                LineNode ln = new LineNode(d.Time, d.Percentage);
                                                l.Add(ln);
                                            }
                                            if (l.Count > 0)
                                            {
                                                var point1 = l[0];
                                                if (point1.Abscissa > 0)
                                                {
                                                    if (point1.Ordinate > 0)
                                                    {
                                                        LineNode ln = new LineNode(point1.Abscissa, 0);
                                                        l.Insert(0, ln);
                                                    }
                                                    LineNode lnFirst = new LineNode(0, 0);
                                                    l.Insert(0, lnFirst);
                                                }
                                            }
                                            m.CpuLoadings.Add(cl.Key, l);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // The progress display is closed before listeners run. ProjectBuilded and
                // ProjectConverted each get their own ProjectEventArgs, but both share the same
                // result object.
                RaiseProcessEndEvent();
                var arg = new ProjectEventArgs { ConvertResult = result, Project = this._currentProject };
                if (this.ProjectBuilded != null)
                    this.ProjectBuilded(this, arg);

                var arg1 = new ProjectEventArgs { ConvertResult = result, Project = this._currentProject };
                if (this.ProjectConverted != null)
                {
                    this.ProjectConverted(this, arg1);
                }
            }
            else
            {
                RaiseProcessEndEvent();
            }
            // A garbage collection is forced on both paths, after any listeners have returned.
            GC.Collect();
        }

        /// <summary>
        /// Runs on the worker thread. It saves the project, prepares edited temporary copies of
        /// every selected MIDI file, converts each copy and leaves a List&lt;Message&gt; in
        /// e.Result for the completed handler. Progress reaches 30 after saving and 40 after
        /// preparing, then climbs to 100 across the files.
        /// </summary>
        private void ConvertM8LXBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets the worker thread's culture from UiService.LanguageType before any message text
            // is built on this thread.
            this.SetThreadCulture(UiService.LanguageType);
            if (this._currentProject != null)
            {
                double percentage = 0;

                // The save must succeed before anything is converted. Any save error text ends the
                // work with a List<Message> of errors, which the completed handler treats like any
                // other message list.
                var list = SaveCurrentProjectAs(_currentProject.FilePath);
                if (list.Count > 0)
                {
                    var result = new List<Message>();
                    foreach (string s in list)
                    {
                        Message message = new Message { Type = MessageType.Error, Description = s };
                        result.Add(message);
                    }
                    e.Result = result;
                    return;
                }

                // The project is marked as not dirty only after a save that reported no errors.
                this._currentProject.IsDirty = false;

                percentage = 30;
                this._convertM8LXBackgroundWorker.ReportProgress((int)(percentage));

                List<string> tempFiles = new List<string>();
                // The temp directory is created if needed and recorded once in
                // _midTempDirectories. After the last file is converted, the directory is deleted
                // and its entry removed.
                string dir = AppUtility.GetTempDirectory();
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                if (!this._midTempDirectories.Contains(dir))
                {
                    this._midTempDirectories.Add(dir);
                }
                foreach (MidFile midFile in this._currentProject.MidFiles)
                {
                    if (midFile.IsSelected)
                    {
                        // Each selected file is copied under its bare file name, overwriting any
                        // earlier copy. Every edit below is loaded from and saved back to this
                        // copy, so the project's own file is not written.
                        string fileName = Path.GetFileName(midFile.FilePath);
                        string fileTempPath = Path.Combine(dir, fileName);
                        File.Copy(midFile.FilePath, fileTempPath, true);
                        NormalMidiFile midiFile = new NormalMidiFile(fileTempPath);
                        // Key shifts are recorded only for tracks whose Key is non-zero, while
                        // every track records its volume. Dictionary.Add throws if two tracks
                        // share a Number.
                        Dictionary<int, int> keys = new Dictionary<int, int>();
                        Dictionary<int, int> volumes = new Dictionary<int, int>();
                        foreach (MidTrack track in midFile.MidiTracks)
                        {
                            if (track.Key != 0)
                                keys.Add(track.Number, track.Key);
                            volumes.Add(track.Number, track.Volume);
                        }
                        List<IMidiModify> modifies = new List<IMidiModify>();
                        if (keys.Count > 0)
                        {
                            KeyAdjustment keyAdjustMent = new KeyAdjustment(keys);
                            modifies.Add(keyAdjustMent);
                        }
                        if (volumes.Count > 0)
                        {
                            VolumeChange volumeChange = new VolumeChange(false, volumes);
                            modifies.Add(volumeChange);
                        }
                        // Instrument replacements are grouped by channel number. A patch change
                        // whose NewPatch lies outside the MIDI program range 0 to 127 is left out,
                        // and a channel with no valid change gets no entry.
                        Dictionary<int, List<InstReplaceInfo>> instReplacements = new Dictionary<int, List<InstReplaceInfo>>();
                        foreach (var item in midFile.MidiChannels)
                        {
                            var list1 = new List<InstReplaceInfo>();
                            foreach (var ins in item.MidPatchChanges)
                            {
                                if (ins.NewPatch >= 0 && ins.NewPatch <= 127)
                                {
                                    InstReplaceInfo info = new InstReplaceInfo(ins.OriginalPatch, ins.NewPatch);
                                    list1.Add(info);
                                }
                            }
                            if (list1.Count > 0)
                            {
                                instReplacements.Add(item.Number, list1);
                            }
                        }
                        // The list passed to ReserveTrackChannel is built one of two ways. If the
                        // project lists as many channels as the file has note-on channels, the
                        // list holds just the channels marked IsConverted. Otherwise it starts
                        // from every note-on channel and drops those the project lists as not
                        // converted, so note-on channels the project does not list stay in.
                        // Example: note-ons on 0, 1 and 9, with listed channels 0 (converted) and
                        // 1 (not converted), give 0 and 9.
                        List<int> removedChannels = new List<int>();
                        if (midFile.MidiChannels.Count == midFile.MidiDataBase.NoteOnEventsByChannel.Count)
                        {
                            foreach (var c in midFile.MidiChannels)
                            {
                                if (c.IsConverted)
                                {
                                    removedChannels.Add(c.Number);
                                }
                            }
                        }
                        else
                        {
                            foreach (var c in midFile.MidiDataBase.NoteOnEventsByChannel)
                            {
                                removedChannels.Add(c.Key);
                            }
                            foreach (var c in midFile.MidiChannels)
                            {
                                if (!c.IsConverted && removedChannels.Contains(c.Number))
                                {
                                    removedChannels.Remove(c.Number);
                                }
                            }

                        }
                        // ReserveTrackChannel is always added, so modifies is never empty here and
                        // every selected file passes through MidiModify.
                        modifies.Add(new ReserveTrackChannel(ModifyMidiEventBy.Channel, removedChannels));
                        if (instReplacements.Count > 0)
                        {
                            InstrumentReplacement instReplace = new InstrumentReplacement(ModifyMidiEventBy.Channel, instReplacements);
                            modifies.Add(instReplace);
                        }
                        if (modifies.Count > 0)
                        {
                            // MidiModify returns a new file instead of changing midiFile. When it
                            // returns null, the unedited copy stays on disk and is still
                            // converted.
                            NormalMidiFile newFile = midiFile.MidiModify(modifies);
                            if (newFile != null)
                            {
                                newFile.SaveMidi(fileTempPath);
                                newFile = null;
                            }
                        }
                        tempFiles.Add(fileTempPath);
                    }
                }
                // Files inside MidPack files are prepared exactly like the direct MidFiles above,
                // in the same temp directory.
                foreach (var midPack in this._currentProject.MidPackFiles)
                {
                    foreach (MidFile midFile in midPack.MidFiles)
                    {
                        if (midFile.IsSelected)
                        {
                            string fileName = Path.GetFileName(midFile.FilePath);
                            string fileTempPath = Path.Combine(dir, fileName);
                            File.Copy(midFile.FilePath, fileTempPath, true);
                            NormalMidiFile midiFile = new NormalMidiFile(fileTempPath);
                            Dictionary<int, int> keys = new Dictionary<int, int>();
                            Dictionary<int, int> volumes = new Dictionary<int, int>();
                            foreach (MidTrack track in midFile.MidiTracks)
                            {
                                if (track.Key != 0)
                                    keys.Add(track.Number, track.Key);
                                volumes.Add(track.Number, track.Volume);
                            }
                            List<IMidiModify> modifies = new List<IMidiModify>();
                            if (keys.Count > 0)
                            {
                                KeyAdjustment keyAdjustMent = new KeyAdjustment(keys);
                                modifies.Add(keyAdjustMent);
                            }
                            if (volumes.Count > 0)
                            {
                                VolumeChange volumeChange = new VolumeChange(false, volumes);
                                modifies.Add(volumeChange);
                            }
                            Dictionary<int, List<InstReplaceInfo>> instReplacements = new Dictionary<int, List<InstReplaceInfo>>();
                            foreach (var item in midFile.MidiChannels)
                            {
                                var list1 = new List<InstReplaceInfo>();
                                foreach (var ins in item.MidPatchChanges)
                                {
                                    if (ins.NewPatch >= 0 && ins.NewPatch <= 127)
                                    {
                                        InstReplaceInfo info = new InstReplaceInfo(ins.OriginalPatch, ins.NewPatch);
                                        list1.Add(info);
                                    }
                                }
                                if (list1.Count > 0)
                                {
                                    instReplacements.Add(item.Number, list1);
                                }
                            }
                            List<int> removedChannels = new List<int>();
                            if (midFile.MidiChannels.Count == midFile.MidiDataBase.NoteOnEventsByChannel.Count)
                            {
                                foreach (var c in midFile.MidiChannels)
                                {
                                    if (c.IsConverted)
                                    {
                                        removedChannels.Add(c.Number);
                                    }
                                }
                            }
                            else
                            {
                                foreach (var c in midFile.MidiDataBase.NoteOnEventsByChannel)
                                {
                                    removedChannels.Add(c.Key);
                                }
                                foreach (var c in midFile.MidiChannels)
                                {
                                    if (!c.IsConverted && removedChannels.Contains(c.Number))
                                    {
                                        removedChannels.Remove(c.Number);
                                    }
                                }
                            }
                            modifies.Add(new ReserveTrackChannel(ModifyMidiEventBy.Channel, removedChannels));

                            if (instReplacements.Count > 0)
                            {
                                InstrumentReplacement instReplace = new InstrumentReplacement(ModifyMidiEventBy.Channel, instReplacements);
                                modifies.Add(instReplace);
                            }
                            if (modifies.Count > 0)
                            {
                                NormalMidiFile newFile = midiFile.MidiModify(modifies);
                                if (newFile != null)
                                {
                                    newFile.SaveMidi(fileTempPath);
                                    newFile = null;
                                }
                            }
                            tempFiles.Add(fileTempPath);
                        }
                    }
                }
                // Each project instrument goes to the converter with its path and base pitch,
                // named Instrument_ plus its position in InsFiles; the third entry, for example,
                // becomes Instrument_2.
                List<Ny8LInstrumentFile> instruments = new List<Ny8LInstrumentFile>();
                foreach (var item in this._currentProject.InsFiles)
                {
                    Ny8LInstrumentFile insFile = new Ny8LInstrumentFile();
                    int index = this._currentProject.InsFiles.IndexOf(item);
                    insFile.Name = "Instrument_" + index.ToString();
                    insFile.FilePath = item.FilePath;
                    insFile.BasePitch = item.BasePitch;
                    instruments.Add(insFile);
                }

                percentage = 40;
                this._convertM8LXBackgroundWorker.ReportProgress((int)(percentage));

                // The current demo setting, read as an Ny8LDemoSetting, supplies the oscillator
                // and both tone patch point settings for every conversion below.
                Ny8LDemoSetting demoSetting = this._currentProject.DemoSettings.Current as Ny8LDemoSetting;

                // The remaining 60 percent is split evenly across the files. With three files,
                // each adds 20, giving 60, 80 and then 100. The last file sets 100 outright so
                // that fractions such as 60/7 cannot leave the truncated value at 99.
                var percentageWillAdd = 60.0 / tempFiles.Count;
                string directory = Path.GetDirectoryName(this._currentProject.FilePath);
                var convertResult = new List<Message>();
                foreach (string midFile in tempFiles)
                {
                    // Cancellation is checked once before each file. On cancellation the method
                    // returns at once, leaving the temp directory and its entry in
                    // _midTempDirectories in place, and e.Cancel makes the completed handler skip
                    // the result.
                    if (this._convertM8LXBackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    try
                    {
                        // Outputs are written into the project's directory. Each file is converted
                        // on its own as a one-source list, with the shared instrument list.
                        IOutputStreamProvider streamProvider = new FileOutputStreamProvider(directory);
                        List<string> sources = new List<string>();
                        sources.Add(midFile);
                        IMidiConvertResult result = MIDIConverterManager.Convert(new NY8LToneConfig(sources, instruments, streamProvider)
                        {
                            Oscillator = ConvertToConfigOsc(demoSetting.Oscillator),
                            Tone1PathPoint = ConvertToConfigTonePatchPoints(demoSetting.Tone1),
                            Tone2PathPoint = ConvertToConfigTonePatchPoints(demoSetting.Tone2)
                        });
                        // Messages from successful conversions are merged across files. A message
                        // whose Description matches an earlier one only adds the detail lines that
                        // the earlier message lacks, so the same warning from two files ends up
                        // once, with the details of both. Type is not compared.
                        if (result.IsConvertOK == true)
                        {
                            foreach (MidiConverterError m in result.Message)
                            {
                                Message message = new Message();
                                if (m.IsWarning)
                                {
                                    message.Type = MessageType.Warnning;
                                }
                                else
                                {
                                    message.Type = MessageType.Error;
                                }
                                message.Description = m.Description;
                                foreach (string txt in m.Descriptions)
                                {
                                    DetailMessage detailMessage = new DetailMessage { DetailDescription = txt };
                                    message.DetailMessages.Add(detailMessage);
                                }
                                bool isFind = false;
                                foreach (var item in convertResult)
                                {
                                    if (item.Description == message.Description)
                                    {

                                        isFind = true;
                                        var isDetailFind = false;
                                        foreach (var m1 in message.DetailMessages)
                                        {
                                            isDetailFind = false;
                                            foreach (var m2 in item.DetailMessages)
                                            {
                                                if (m1.DetailDescription == m2.DetailDescription)
                                                {

                                                    
                                                    isDetailFind = true;
                                                    break;
                                                }
                                            }
                                            if (!isDetailFind)
                                            {
                                                item.DetailMessages.Add(m1);
                                            }
                                        }
                                        break;
                                    }
                                }
                                if (!isFind)
                                {
                                    convertResult.Add(message);
                                }
                            }
                        }
                        else
                        {
                            // Messages from a failed conversion are appended as they are, without
                            // the merging used for successful ones, so the same text can appear
                            // more than once.
                            foreach (MidiConverterError m in result.Message)
                            {
                                Message message = new Message();
                                if (m.IsWarning)
                                {
                                    message.Type = MessageType.Warnning;
                                }
                                else
                                {
                                    message.Type = MessageType.Error;
                                }
                                message.Description = m.Description;
                                foreach (string txt in m.Descriptions)
                                {
                                    DetailMessage detailMessage = new DetailMessage { DetailDescription = txt };
                                    message.DetailMessages.Add(detailMessage);
                                }
                                convertResult.Add(message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = ex.Message;
                        // Any exception while converting one file becomes stock message 1016
                        // naming that temp file path, and the loop moves on to the next file.
                        Message message1 = MessageService.GetMessage(1016, MessageType.Error, midFile);
                        convertResult.Add(message1);
                    }
                    percentage += percentageWillAdd;
                    if (tempFiles.IndexOf(midFile) == tempFiles.Count - 1)
                    {
                        percentage = 100;
                    }
                    // The temp file path is sent as UserState, but
                    // ConvertM8LXBackgroundWorker_ProgressChanged forwards only the percentage.
                    this._convertM8LXBackgroundWorker.ReportProgress((int)(percentage), midFile);
                }
                // The message list becomes the result even when it is empty. The temp directory is
                // then deleted and its entry dropped from _midTempDirectories.
                e.Result = convertResult;
                if (dir != string.Empty && Directory.Exists(dir))
                {
                    IOUtils.SafeDeleteDirectory(dir);
                    if (this._midTempDirectories.Contains(dir))
                    {
                        this._midTempDirectories.Remove(dir);
                    }

                }
            }
        }

        /// <summary>
        /// Forwards the worker's percentage to ProcessValueChanged. BackgroundWorker raises
        /// ProgressChanged through the synchronization context of the thread that started it.
        /// </summary>
        private void ConvertM8LXBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (this.ProcessValueChanged != null)
            {
                ProcessEventArgs arg = new ProcessEventArgs { Value = e.ProgressPercentage };
                this.ProcessValueChanged(this, arg);
            }
        }

        /// <summary>
        /// Maps the M8LX message list to a ProjectConvertResult: any Error message marks the whole
        /// result as Error, and otherwise Result keeps the default set by ProjectConvertResult. A
        /// cancelled run, or a result that is not a List&lt;Message&gt;, only ends the progress
        /// display.
        /// </summary>
        private void ConvertM8LXBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Result != null && e.Result is List<Message>)
            {
                ProjectConvertResult result = new ProjectConvertResult();
                List<Message> list = e.Result as List<Message>;
                foreach (Message m in list)
                {
                    if (m.Type == MessageType.Error)
                    {
                        result.Result = ConvertResult.Error;
                        break;
                    }
                }
                // The list from DoWork becomes the result's Messages as is, replacing the result's
                // own list.
                result.Messages = list;
                RaiseProcessEndEvent();
                var arg = new ProjectEventArgs { ConvertResult = result, Project = this._currentProject };
                if (this.ProjectBuilded != null)
                    this.ProjectBuilded(this, arg);

                var arg1 = new ProjectEventArgs { ConvertResult = result, Project = this._currentProject };
                if (this.ProjectConverted != null)
                {
                    this.ProjectConverted(this, arg1);
                }
            }
            else
            {
                RaiseProcessEndEvent();
            }

        }

        /// <summary>
        /// Saves the project and runs one full conversion from the QMD convert settings. It leaves
        /// either the converter's full result or a List&lt;string&gt; holding the exception text in
        /// e.Result, and reports progress at fixed steps of 20, 50 and 100.
        /// </summary>
        private void ExportResourcesBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.SetThreadCulture(UiService.LanguageType);
            this._exportResourcesBackgroundWorker.ReportProgress(20);
            if (this._currentProject != null)
            {
                SaveCurrentProjectAs(this._currentProject.FilePath);
            }
            this._exportResourcesBackgroundWorker.ReportProgress(50);

            string rootPath = string.Empty;
            List<string> errors = new List<string>();
            // If GetQmdConvertSettings2 returns entries in errors, the directory of the first
            // entry becomes rootPath, which is deleted after the conversion call returns without
            // throwing. With no entries, rootPath stays empty and nothing is deleted.
            var config = GetQmdConvertSettings2(out errors);
            if (errors.Count > 0)
            {
                rootPath = Path.GetDirectoryName(errors[0]);
            }

            string path = this._currentProject.CurrentIdbFile.FilePath;
            string dir = Path.GetDirectoryName(this._currentProject.FilePath);
            // Any Inst_Lib and Midi_Lib folders in the project directory are deleted with their
            // contents before converting, so no earlier output is left in them when the conversion
            // starts.
            string instLibPath = Path.Combine(dir, "Inst_Lib");
            if (Directory.Exists(instLibPath))
            {
                Directory.Delete(instLibPath, true);
            }
            string midiLibPath = Path.Combine(dir, "Midi_Lib");
            if (Directory.Exists(midiLibPath))
            {
                Directory.Delete(midiLibPath, true);
            }
            try
            {
                IMidiConvertFullResult result = MIDIConverterManager.Convert(config);
                e.Result = result;
                if (rootPath != string.Empty && Directory.Exists(rootPath))
                {
                    IOUtils.SafeDeleteDirectory(rootPath);
                }
            }
            catch (Exception ex)
            {
                string error = ex.Message;
                e.Result = new List<string> { error };
            }
            this._exportResourcesBackgroundWorker.ReportProgress(100);
        }

        private void ExportResourcesBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (this.ProcessValueChanged != null)
            {
                ProcessEventArgs arg = new ProcessEventArgs { Value = e.ProgressPercentage };
                this.ProcessValueChanged(this, arg);
            }
        }

        /// <summary>
        /// Ends the progress display first in every case. It then maps the export result into a
        /// ProjectConvertResult and raises ProjectBuilded and ProjectResourcesExported; a null
        /// e.Result raises neither.
        /// </summary>
        private void ExportResourcesBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RaiseProcessEndEvent();
            if (e.Result != null)
            {
                IMidiConvertFullResult convertResult = e.Result as IMidiConvertFullResult;
                ProjectConvertResult result = new ProjectConvertResult { ConvertInfo = convertResult };
                // ConvertInfo is assigned before this check, so for a List<string> result it is
                // null and each string becomes an Error message.
                if (convertResult == null)
                {
                    result.Result = ConvertResult.Error;
                    var messageResult = e.Result as List<string>;
                    if (messageResult != null)
                    {
                        foreach (var m in messageResult)
                        {
                            Message message = new Message { Type = MessageType.Error, Description = m };
                            result.Messages.Add(message);
                        }
                    }
                }
                else if (convertResult.IsConvertOK)
                {
                    result.Result = ConvertResult.Success;

                    // Unlike the QMD handler, this keeps only FullDescription, without detail
                    // lines, and a successful export reports warnings only.
                    foreach (MidiConverterError d in convertResult.Message)
                    {
                        if (d.IsWarning)
                        {
                            Message message = new Message { Type = MessageType.Warnning, Description = d.FullDescription };
                            result.Messages.Add(message);
                        }
                    }
                }
                else
                {
                    // A failed export keeps every converter entry, either as a warning or as an
                    // Error.
                    result.Result = ConvertResult.Error;
                    foreach (MidiConverterError d in convertResult.Message)
                    {
                        if (d.IsWarning)
                        {
                            Message message = new Message { Type = MessageType.Warnning, Description = d.FullDescription };
                            result.Messages.Add(message);
                        }
                        else
                        {
                            Message message = new Message { Type = MessageType.Error, Description = d.FullDescription };
                            result.Messages.Add(message);
                        }
                    }
                }
                var arg = new ProjectEventArgs { ConvertResult = result, Project = this._currentProject };
                if (this.ProjectBuilded != null)
                    this.ProjectBuilded(this, arg);

                var arg1 = new ProjectEventArgs { ConvertResult = result, Project = this._currentProject };
                if (this.ProjectResourcesExported != null)
                {
                    this.ProjectResourcesExported(this, arg1);
                }
            }
        }

        /// <summary>
        /// Maps the converter's own 0 to 100 progress into the download worker's range. With
        /// _downloadProcessPercentage 10 and _midiConverterProcessPercentage 50, a converter
        /// progress of 40 reports 10 + 50 × 0.4 = 30. Midpoints round away from zero, and nothing
        /// is reported while _downloadBackgroundWorker is null.
        /// </summary>
        private void Config_ProgressChange(object sender, ProgressChangedEventArgs e)
        {
            int percentage = (int)Math.Round(this._downloadProcessPercentage + this._midiConverterProcessPercentage * (double)e.ProgressPercentage / 100, MidpointRounding.AwayFromZero);
            if (this._downloadBackgroundWorker != null)
                this._downloadBackgroundWorker.ReportProgress(percentage);
        }

        /// <summary>
        /// Maps QCode build progress into the span of the download worker's progress from
        /// _buildQcFileStartPercentage to 100. A progress of -1 returns before any percentage is
        /// reported.
        /// </summary>
        private void QcConfig_ProgressChange(object sender, NyasmConsoleProgress e)
        {
            if (e.Progress == -1)
            {
                string result = e.UserState.ToString();
                return;
            }

            double QDodeConvertPercentage = 100 - this._buildQcFileStartPercentage;
            // Adding 0.5 before the int cast rounds to the nearest whole percent. With a start of
            // 20 and progress 51, the span is 80 and the value is 20 + 40.8 + 0.5 = 61.3, reported
            // as 61.
            int percentage = (int)((double)this._buildQcFileStartPercentage + Convert.ToDouble(e.Progress) * (QDodeConvertPercentage / 100.0) + 0.5);
            this._downloadBackgroundWorker.ReportProgress(percentage);
        }

        /// <summary>
        /// Appends every QCode build message text to _qCodeBuildMessages. The OVER_ROM_SIZE text
        /// also sets qCodeBuildMessage to a readable summary, which later messages in this method
        /// do not clear.
        /// </summary>
        private void QcConfig_Message(object sender, QCodeConsoleMessage e)
        {
            this._qCodeBuildMessages.Add(e.MsgText);
            if (e.MsgText == "OVER_ROM_SIZE")
            {
                this.qCodeBuildMessage = "Over ROM Size.";
            }
        }

        #endregion BackgroundWorker


    }
}
