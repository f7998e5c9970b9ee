/*
 * Finishes a background build of the current project and keeps the project's source files under
 * watch. When the worker completes, the result is turned into a ProjectConvertResult, CPU-loading
 * curves are copied into the matching MidFile objects of _currentProject, and ProjectBuilded is
 * raised. If the build counts as successful, the built .bin file next to the project file is
 * handed to the Q-Writer tool. Separate lists of FileSystemWatcher objects, one per file kind,
 * forward file changes as MidChanged, MpkChanged and WavChanged events. The remaining helpers read
 * an MPR file and copy demo settings into the matching demo config objects.
 */
namespace Q_Midi.Model
{
    using Q_Midi.Service;
    using Q_Midi.Utility;
    using Q_Midi.SharedComponent.Utility;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Forms;

    public partial class QMidiProjectService
    {
        /// <summary>
        /// Runs when the download or convert worker ends and picks one of four outcomes: error,
        /// cancelled, a result to process, or no result. For a result, it builds the messages and
        /// result state, updates the CPU loadings, raises ProjectBuilded, and then either opens
        /// Q-Writer on the output file or reports a failure.
        /// </summary>
        private void DownloadBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Error and Cancelled are checked before e.Result is read, because
            // RunWorkerCompletedEventArgs.Result throws when the worker failed or was cancelled.
            if (e.Error != null)
            {
                this.RaiseProcessEndEvent();
                AppUtility.CreateLogFile(e.Error.Message);
                System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(19), "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (e.Cancelled)
            {
                // A cancelled run only signals the end of processing; no result event or message
                // box follows.
                this.RaiseProcessEndEvent();
            }
            else if (e.Result != null)
            {
                // isSuccess decides whether Q-Writer is started at the end. It starts true and is
                // cleared only by CPU-loading errors, non-warning errors, download error messages
                // or an unknown result type.
                bool isSuccess = true;
                ProjectConvertResult convertResult = null;
                // The worker can return either a bare converter result or a QMidiDownloadResult
                // that wraps one. Both are handled the same way, and the wrapper can add its own
                // error strings.
                if (e.Result is Nyquest.MIDIConverter.Core.IMidiConvertFullResult)
                {
                    Nyquest.MIDIConverter.Core.IMidiConvertFullResult result = e.Result as Nyquest.MIDIConverter.Core.IMidiConvertFullResult;
                    convertResult = new ProjectConvertResult
                    {
                        ConvertInfo = result
                    };
                    // A conversion that reports OK still starts as Success, but one CPU-loading
                    // error below can turn it into Error.
                    if (result.IsConvertOK)
                    {
                        convertResult.Result = ConvertResult.Success;
                        foreach (Nyquest.MIDIConverter.Core.MidiConverterError error in result.Message)
                        {
                            // Only the first CPU-loading error changes the result and adds message
                            // 60, because the Result == Success test fails after that. Later
                            // CPU-loading errors fall through to the warning check. In this
                            // branch, entries that are neither warnings nor the first CPU-loading
                            // error add no message.
                            if (error.IsCpuLoading && (convertResult.Result == ConvertResult.Success))
                            {
                                convertResult.Result = ConvertResult.Error;
                                Q_Midi.Message message = MessageService.GetMessage(60, MessageType.Error);
                                convertResult.Messages.Add(message);
                                isSuccess = false;
                                continue;
                            }
                            // A warning becomes one message whose detail list holds each line from
                            // error.Descriptions, in order.
                            if (error.IsWarning)
                            {
                                Q_Midi.Message message2 = new Q_Midi.Message
                                {
                                    Type = MessageType.Warnning,
                                    Description = error.FullDescription
                                };
                                foreach (string descrip in error.Descriptions)
                                {
                                    DetailMessage detailmsg = new DetailMessage {
                                        DetailDescription = descrip
                                    };
                                    message2.DetailMessages.Add(detailmsg);
                                }
                                convertResult.Messages.Add(message2);
                            }
                        }
                        // CPU-loading data is copied even if a CPU-loading error was found above.
                        // Each analysed MIDI entry is matched to a project file by file name only.
                        // The stored path is reduced with Path.GetFileName and compared with
                        // midiInfo.FilePath, ignoring case, so "Song.MID" in any folder matches
                        // "song.mid".
                        foreach (Nyquest.Audio.Midi.IMidiInfoResult midiInfo in result.ConvertedMidiInfo.MidiFileInfo)
                        {
                            bool success = false;
                            foreach (MidFile mid in this._currentProject.MidFiles)
                            {
                                if (Path.GetFileName(mid.FilePath).ToLower() == midiInfo.FilePath.ToLower())
                                {
                                    success = true;
                                    // The old curves are cleared first, so the Add calls below
                                    // never meet a key left over from an earlier build.
                                    mid.CpuLoadings.Clear();
                                    foreach (KeyValuePair<int, Nyquest.Audio.Midi.CpuLoadingResult> pair in midiInfo.CpuLoading)
                                    {
                                        List<INode> outputs = new List<INode>();
                                        foreach (Nyquest.Audio.Idb2.AmplitudeNode node in pair.Value.Details)
                                        {
                                            LineNode node2 = new LineNode(node.Time, node.Percentage);
                                            outputs.Add(node2);
                                        }
                                        // An empty detail list is stored as an empty curve and
                                        // gets no padding.
                                        if (outputs.Count > 0)
                                        {
                                            INode node3 = outputs[0];
                                            // When the first point starts after time zero, the
                                            // curve is padded so it begins at (0, 0). For example,
                                            // a first point (2.0, 35) gives (0,0), (2,0), (2,35),
                                            // so the line stays at zero and then rises. A first
                                            // point (2.0, 0) gets only (0,0) in front, and a first
                                            // point at time 0 is left as it is.
                                            if (node3.Abscissa > 0.0)
                                            {
                                                LineNode node4;
                                                if (node3.Ordinate > 0.0)
                                                {
                                                    node4 = new LineNode(node3.Abscissa, 0.0);
                                                    outputs.Insert(0, node4);
                                                }
                                                // This insert goes to index 0 after the optional
                                                // (Abscissa, 0) point, so (0, 0) ends up first.
                                                node4 = new LineNode(0.0, 0.0);
                                                outputs.Insert(0, node4);
                                            }
                                        }
                                        mid.CpuLoadings.Add(pair.Key, outputs);
                                    }
                                    // Only the first loose MidFile with a matching name is
                                    // updated.
                                    break;
                                }
                            }
                            // Pack files are searched only when no loose MIDI file in the project
                            // matched.
                            if (!success)
                            {
                                foreach (MidPackFile packFile in this._currentProject.MidPackFiles)
                                {
                                    foreach (MidFile mid in packFile.MidFiles)
                                    {
                                        if (Path.GetFileName(mid.FilePath).ToLower() == midiInfo.FilePath.ToLower())
                                        {
                                            success = true;
                                            mid.CpuLoadings.Clear();
                                            foreach (KeyValuePair<int, Nyquest.Audio.Midi.CpuLoadingResult> pair in midiInfo.CpuLoading)
                                            {
                                                List<INode> outputs = new List<INode>();
                                                foreach (Nyquest.Audio.Idb2.AmplitudeNode node in pair.Value.Details)
                                                {
                                                    LineNode node2 = new LineNode(node.Time, node.Percentage);
                                                    outputs.Add(node2);
                                                }
                                                if (outputs.Count > 0)
                                                {
                                                    INode node3 = outputs[0];
                                                    if (node3.Abscissa > 0.0)
                                                    {
                                                        LineNode node4;
                                                        if (node3.Ordinate > 0.0)
                                                        {
                                                            node4 = new LineNode(node3.Abscissa, 0.0);
                                                            outputs.Insert(0, node4);
                                                        }
                                                        node4 = new LineNode(0.0, 0.0);
                                                        outputs.Insert(0, node4);
                                                    }
                                                }
                                                mid.CpuLoadings.Add(pair.Key, outputs);
                                            }
                                            // This break leaves only the current pack's file list.
                                            // The remaining packs are still scanned, so a file
                                            // with the same name in each later pack is updated as
                                            // well.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed conversion is Error whatever the messages say. Each entry below
                        // is sorted as a CPU-loading error, a warning or another error.
                        convertResult.Result = ConvertResult.Error;
                        foreach (Nyquest.MIDIConverter.Core.MidiConverterError error in result.Message)
                        {
                            // Here every CPU-loading error adds message 60, so several such errors
                            // produce several copies of it.
                            if (error.IsCpuLoading)
                            {
                                convertResult.Result = ConvertResult.Error;
                                Q_Midi.Message message = MessageService.GetMessage(60, MessageType.Error);
                                convertResult.Messages.Add(message);
                                isSuccess = false;
                                continue;
                            }
                            // Warnings are kept as warning messages and do not clear isSuccess. If
                            // a failed conversion reports only warnings, isSuccess is left
                            // unchanged.
                            if (error.IsWarning)
                            {
                                Q_Midi.Message message2 = new Q_Midi.Message
                                {
                                    Type = MessageType.Warnning,
                                    Description = error.FullDescription
                                };
                                foreach (string descrip in error.Descriptions)
                                {
                                    DetailMessage detailmsg = new DetailMessage {
                                        DetailDescription = descrip
                                    };
                                    message2.DetailMessages.Add(detailmsg);
                                }
                                convertResult.Messages.Add(message2);
                            }
                            else
                            {
                                // Other errors become error messages with the same detail-line
                                // layout as warnings, and they clear isSuccess.
                                Q_Midi.Message message3 = null;
                                if (error.IsCpuLoading)
                                {
                                    message3 = MessageService.GetMessage(60, MessageType.Error);
                                }
                                else
                                {
                                    message3 = new Q_Midi.Message
                                    {
                                        Type = MessageType.Error,
                                        Description = error.FullDescription
                                    };
                                    foreach (string descrip in error.Descriptions)
                                    {
                                        DetailMessage detailmsg = new DetailMessage {
                                            DetailDescription = descrip
                                        };
                                        message3.DetailMessages.Add(detailmsg);
                                    }
                                }
                                convertResult.Messages.Add(message3);
                                isSuccess = false;
                            }
                        }
                    }
                }
                else if (e.Result is QMidiDownloadResult)
                {
                    // Same processing as the branch above, applied to the converter result inside
                    // the download wrapper. ConvertInfo may be null here.
                    QMidiDownloadResult result = e.Result as QMidiDownloadResult;
                    convertResult = new ProjectConvertResult {
                        ConvertInfo = result.MidiConvertResult
                    };
                    // When the wrapper has no converter result, the state becomes Error and no CPU
                    // loadings are touched. Only the ErrorMessages check below can then clear
                    // isSuccess.
                    if (result.MidiConvertResult != null)
                    {
                        if (result.MidiConvertResult.IsConvertOK)
                        {
                            convertResult.Result = ConvertResult.Success;
                            foreach (Nyquest.MIDIConverter.Core.MidiConverterError error in result.MidiConvertResult.Message)
                            {
                                // Same rule as above: only the first CPU-loading error changes the
                                // result and adds message 60.
                                if (error.IsCpuLoading && (convertResult.Result == ConvertResult.Success))
                                {
                                    convertResult.Result = ConvertResult.Error;
                                    Q_Midi.Message message = MessageService.GetMessage(60, MessageType.Error);
                                    convertResult.Messages.Add(message);
                                    isSuccess = false;
                                    continue;
                                }
                                if (error.IsWarning)
                                {
                                    Q_Midi.Message message2 = new Q_Midi.Message
                                    {
                                        Type = MessageType.Warnning,
                                        Description = error.FullDescription
                                    };
                                    foreach (string descrip in error.Descriptions)
                                    {
                                        DetailMessage detailmsg = new DetailMessage {
                                            DetailDescription = descrip
                                        };
                                        message2.DetailMessages.Add(detailmsg);
                                    }
                                    convertResult.Messages.Add(message2);
                                }
                            }
                            // The wrapped result is cast to the full-result interface to reach
                            // ConvertedMidiInfo. Matching and curve padding then follow the
                            // loose-file-first, then-pack search used above.
                            foreach (Nyquest.Audio.Midi.IMidiInfoResult midiInfo in (result.MidiConvertResult as Nyquest.MIDIConverter.Core.IMidiConvertFullResult).ConvertedMidiInfo.MidiFileInfo)
                            {
                                bool success = false;
                                foreach (MidFile mid in this._currentProject.MidFiles)
                                {
                                    if (Path.GetFileName(mid.FilePath).ToLower() == midiInfo.FilePath.ToLower())
                                    {
                                        success = true;
                                        mid.CpuLoadings.Clear();
                                        foreach (KeyValuePair<int, Nyquest.Audio.Midi.CpuLoadingResult> pair in midiInfo.CpuLoading)
                                        {
                                            List<INode> outputs = new List<INode>();
                                            foreach (Nyquest.Audio.Idb2.AmplitudeNode node in pair.Value.Details)
                                            {
                                                LineNode node2 = new LineNode(node.Time, node.Percentage);
                                                outputs.Add(node2);
                                            }
                                            if (outputs.Count > 0)
                                            {
                                                INode node3 = outputs[0];
                                                if (node3.Abscissa > 0.0)
                                                {
                                                    LineNode node4;
                                                    if (node3.Ordinate > 0.0)
                                                    {
                                                        node4 = new LineNode(node3.Abscissa, 0.0);
                                                        outputs.Insert(0, node4);
                                                    }
                                                    node4 = new LineNode(0.0, 0.0);
                                                    outputs.Insert(0, node4);
                                                }
                                            }
                                            mid.CpuLoadings.Add(pair.Key, outputs);
                                        }
                                        break;
                                    }
                                }
                                // Pack files are searched only when no loose project file matched
                                // this entry.
                                if (!success)
                                {
                                    foreach (MidPackFile packFile in this._currentProject.MidPackFiles)
                                    {
                                        foreach (MidFile mid in packFile.MidFiles)
                                        {
                                            if (Path.GetFileName(mid.FilePath).ToLower() == midiInfo.FilePath.ToLower())
                                            {
                                                success = true;
                                                mid.CpuLoadings.Clear();
                                                foreach (KeyValuePair<int, Nyquest.Audio.Midi.CpuLoadingResult> pair in midiInfo.CpuLoading)
                                                {
                                                    List<INode> outputs = new List<INode>();
                                                    foreach (Nyquest.Audio.Idb2.AmplitudeNode node in pair.Value.Details)
                                                    {
                                                        LineNode node2 = new LineNode(node.Time, node.Percentage);
                                                        outputs.Add(node2);
                                                    }
                                                    if (outputs.Count > 0)
                                                    {
                                                        INode node3 = outputs[0];
                                                        if (node3.Abscissa > 0.0)
                                                        {
                                                            LineNode node4;
                                                            if (node3.Ordinate > 0.0)
                                                            {
                                                                node4 = new LineNode(node3.Abscissa, 0.0);
                                                                outputs.Insert(0, node4);
                                                            }
                                                            node4 = new LineNode(0.0, 0.0);
                                                            outputs.Insert(0, node4);
                                                        }
                                                    }
                                                    mid.CpuLoadings.Add(pair.Key, outputs);
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Same sorting of failed-conversion messages as in the bare-result
                            // branch.
                            convertResult.Result = ConvertResult.Error;
                            foreach (Nyquest.MIDIConverter.Core.MidiConverterError error in result.MidiConvertResult.Message)
                            {
                                if (error.IsCpuLoading)
                                {
                                    convertResult.Result = ConvertResult.Error;
                                    Q_Midi.Message message = MessageService.GetMessage(60, MessageType.Error);
                                    convertResult.Messages.Add(message);
                                    isSuccess = false;
                                    continue;
                                }
                                if (error.IsWarning)
                                {
                                    Q_Midi.Message message2 = new Q_Midi.Message
                                    {
                                        Type = MessageType.Warnning,
                                        Description = error.FullDescription
                                    };
                                    foreach (string descrip in error.Descriptions)
                                    {
                                        DetailMessage detailmsg = new DetailMessage {
                                            DetailDescription = descrip
                                        };
                                        message2.DetailMessages.Add(detailmsg);
                                    }
                                    convertResult.Messages.Add(message2);
                                }
                                else
                                {
                                    Q_Midi.Message message3 = null;
                                    if (error.IsCpuLoading)
                                    {
                                        message3 = MessageService.GetMessage(60, MessageType.Error);
                                    }
                                    else
                                    {
                                        message3 = new Q_Midi.Message
                                        {
                                            Type = MessageType.Error,
                                            Description = error.FullDescription
                                        };
                                        foreach (string descrip in error.Descriptions)
                                        {
                                            DetailMessage detailmsg = new DetailMessage {
                                                DetailDescription = descrip
                                            };
                                            message3.DetailMessages.Add(detailmsg);
                                        }
                                    }
                                    convertResult.Messages.Add(message3);
                                    isSuccess = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // No converter result means Error. No message is added here, so any
                        // explanation comes from ErrorMessages.
                        convertResult.Result = ConvertResult.Error;
                    }
                    // Each download error string becomes its own error message without details.
                    // Any such string blocks the Q-Writer step.
                    if (result.ErrorMessages.Count > 0)
                    {
                        foreach (string msg in result.ErrorMessages)
                        {
                            Q_Midi.Message message4 = new Q_Midi.Message {
                                Type = MessageType.Error,
                                Description = msg
                            };
                            convertResult.Messages.Add(message4);
                        }
                        isSuccess = false;
                    }
                }
                else
                {
                    // An unrecognised result type ends processing at once. convertResult stays
                    // null, so ProjectBuilded handlers receive a null ConvertResult.
                    this.RaiseProcessEndEvent();
                    isSuccess = false;
                }
                // A full garbage collection is forced both before and after the ProjectBuilded
                // handlers run.
                GC.Collect();
                ProjectEventArgs args = new ProjectEventArgs {
                    ConvertResult = convertResult,
                    Project = this._currentProject
                };
                // ProjectBuilded fires for every recognised or unrecognised non-null result,
                // before the success check, so listeners see failures as well.
                this.ProjectBuilded?.Invoke(this, args);
                GC.Collect();
                // Only a build that kept isSuccess goes on to look for the output file and open
                // Q-Writer.
                if (isSuccess)
                {
                    // The output name comes from the project file. A project named Demo in folder
                    // dir gives dir\Demo.bin, or dir\Demo_Pack.bin when the current demo setting
                    // is Nx1 with IC body NX13FM54A.
                    string binFileName = Path.GetFileNameWithoutExtension(this._currentProject.FilePath);
                    string dir = Path.GetDirectoryName(this._currentProject.FilePath);
                    Nx1DemoSetting current = this._currentProject.DemoSettings.Current as Nx1DemoSetting;
                    if ((current != null) && (current.Nx1IcBody == Nx1IcBody.NX13FM54A))
                    {
                        binFileName = binFileName + "_Pack";
                    }
                    binFileName = binFileName + ".bin";
                    string newFile = Path.Combine(dir, binFileName);
                    // If the expected .bin file is missing, message 1005 names it and Q-Writer is
                    // not started.
                    if (File.Exists(newFile))
                    {
                        try
                        {
                            Nyquest.Tools.IToolInfo info;
                            // TryGetInfo returning false shows message 20. A found but null info
                            // shows message 1008 naming Q-Writer.
                            if (Nyquest.Tools.ToolInfoManager.TryGetInfo(Nyquest.Tools.ToolId.QWriter, out info))
                            {
                                if (info != null)
                                {
                                    this.RaiseProcessEndEvent();
                                    if (this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                                    {
                                        // For Nx1 projects a _Pack or _SPI variant is tried before
                                        // the plain file. The name is built by removing ".bin" and
                                        // appending the suffix, so Demo.bin gives Demo_Pack.bin,
                                        // then Demo_SPI.bin, then Demo.bin. When newFile is
                                        // already Demo_Pack.bin, the first candidate becomes
                                        // Demo_Pack_Pack.bin.
                                        string temp1 = newFile.Replace(".bin", "") + "_Pack.bin";
                                        string temp2 = newFile.Replace(".bin", "") + "_SPI.bin";
                                        string file = string.Empty;
                                        if (File.Exists(temp1))
                                        {
                                            file = temp1;
                                        }
                                        else if (File.Exists(temp2))
                                        {
                                            file = temp2;
                                        }
                                        else
                                        {
                                            file = newFile;
                                        }
                                        // Q-Writer opens as a dialog, using the current UI culture
                                        // of this thread.
                                        Nyquest.Tools.QWriter.QWriterInvokeParameter param = new Nyquest.Tools.QWriter.QWriterInvokeParameter(file, Thread.CurrentThread.CurrentUICulture)
                                        {
                                            ShowDialog = true
                                        };
                                        info.Invoke(param);
                                    }
                                    else if (this._currentProject.DemoSettings.Current is Ny5PlusDemoSetting)
                                    {
                                        if (Convert.ToDouble(info.Version.MainVersion) < 4.6)
                                        {
                                            System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(1047, new string[] { "Q-Writer" }), "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                        else
                                        {
                                            Nyquest.Tools.QWriter.QWriterInvokeParameter param = new Nyquest.Tools.QWriter.QWriterInvokeParameter(newFile, Thread.CurrentThread.CurrentUICulture)
                                            {
                                                ShowDialog = true
                                            };
                                            info.Invoke(param);
                                        }
                                    }
                                    else
                                    {
                                        // Every other demo setting type passes the plain .bin path
                                        // to Q-Writer.
                                        Nyquest.Tools.QWriter.QWriterInvokeParameter param = new Nyquest.Tools.QWriter.QWriterInvokeParameter(newFile, Thread.CurrentThread.CurrentUICulture)
                                        {
                                            ShowDialog = true
                                        };
                                        info.Invoke(param);
                                    }
                                }
                                else
                                {
                                    string[] messageArgs = new string[] { "Q-Writer" };
                                    System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(1008, messageArgs), "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                            else
                            {
                                this.RaiseProcessEndEvent();
                                System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(20), "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception while finding or invoking Q-Writer is logged and shown
                            // with its raw message text.
                            this.RaiseProcessEndEvent();
                            AppUtility.CreateLogFile(ex.Message);
                            System.Windows.Forms.MessageBox.Show(ex.Message, "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        this.RaiseProcessEndEvent();
                        string[] messageArgs = new string[] { Path.GetFileName(newFile) };
                        System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(1005, messageArgs), "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    // A build that lost isSuccess ends processing and shows message 20. This
                    // includes an unrecognised result type, which raises ProcessEnd a second time
                    // here.
                    this.RaiseProcessEndEvent();
                    System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(20), "Q-MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                // A completed run with a null result only ends processing.
                this.RaiseProcessEndEvent();
            }
        }

        /// <summary>
        /// Raises ProcessBegin with the given owner, if any handler is attached.
        /// </summary>
        private void RaiseProcessBeginEvent(object owner)
        {
            if (null != this.ProcessBegin)
            {
                ProcessEventArgs args = new ProcessEventArgs {
                    Owner = owner
                };
                this.ProcessBegin(this, args);
            }
        }

        /// <summary>
        /// Raises ProcessEnd with arguments that carry no owner. With no handlers attached, nothing
        /// happens.
        /// </summary>
        private void RaiseProcessEndEvent()
        {
            if (null != this.ProcessEnd)
            {
                ProcessEventArgs args = new ProcessEventArgs();
                this.ProcessEnd(this, args);
            }
        }

        /// <summary>
        /// FileSystemWatcher raises this on a worker thread when no SynchronizingObject is set, so
        /// MidChanged handlers may run off the UI thread. Every change, including last-access
        /// updates, is forwarded with the full path.
        /// </summary>
        private void MidFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            MidChangedEventArgs args = new MidChangedEventArgs {
                FullPath = e.FullPath
            };
            this.MidChanged?.Invoke(this, args);
        }

        /// <summary>
        /// A deletion is reported only when the path ends in .mid (ignoring case) and no file
        /// exists there when the handler runs. If the file is already back, nothing is raised.
        /// </summary>
        private void MidFileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.FullPath.ToLower().EndsWith(".mid") && !File.Exists(e.FullPath))
            {
                MidChangedEventArgs args = new MidChangedEventArgs {
                    FullPath = e.FullPath
                };
                this.MidChanged?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Renames carry both the old and the new path, so listeners can find the entry to update.
        /// </summary>
        private void MidFileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            MidChangedEventArgs args = new MidChangedEventArgs {
                OldFullPath = e.OldFullPath,
                FullPath = e.FullPath
            };
            this.MidChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Starts watching one MIDI file unless a watcher for exactly this path is already in the
        /// list. Paths are compared case-sensitively, so the same file spelled with different case
        /// gets a second watcher.
        /// </summary>
        private void AddMidFileWatcher(string filePath)
        {
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._midiFileWatchers)
            {
                // A watcher is identified by rebuilding its path: watching dir\song.mid sets Path
                // dir and Filter song.mid, and Path.Combine gives dir\song.mid back.
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                // Each watcher covers one folder with the file name as its filter, so only that
                // file raises events. LastAccess is included, so merely reading the file can raise
                // Changed.
                FileSystemWatcher watcher = new FileSystemWatcher {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.MidFileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.MidFileWatcher_Deleted);
                watcher.Renamed += new RenamedEventHandler(this.MidFileWatcher_Renamed);
                // Events start only here, after all three handlers are attached, so no event is
                // missed by a handler that is not yet wired.
                watcher.EnableRaisingEvents = true;
                this._midiFileWatchers.Add(watcher);
            }
        }

        /// <summary>
        /// Stops and forgets the first watcher whose rebuilt path matches exactly, with case
        /// counted. An unknown path does nothing.
        /// </summary>
        private void RemoveMidFileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._midiFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    // Leaving the loop right after Remove means enumeration does not go on over
                    // the changed list.
                    this._midiFileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike Add and Remove, this lookup ignores case. A path differing only in letter case
        /// counts as watched here, but Remove would not find it.
        /// </summary>
        private bool ContainsMidFileWatcher(string filePath)
        {
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._midiFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter).ToLower() == filePath.ToLower())
                {
                    exist = true;
                    break;
                }
            }
            return exist;
        }

        /// <summary>
        /// Turns off events on every MIDI watcher before dropping them all from the list.
        /// </summary>
        private void ClearMidiFileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._midiFileWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
            this._midiFileWatchers.Clear();
        }

        /// <summary>
        /// Forwards every change to an MPK file as MpkChanged, on the watcher's thread.
        /// </summary>
        private void MpkFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            MpkChangedEventArgs args = new MpkChangedEventArgs {
                FullPath = e.FullPath
            };
            this.MpkChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Reported only for paths ending in .mpk whose file is gone when the handler runs,
        /// following the same rule as the MIDI delete handler.
        /// </summary>
        private void MpkFileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.FullPath.ToLower().EndsWith(".mpk") && !File.Exists(e.FullPath))
            {
                MpkChangedEventArgs args = new MpkChangedEventArgs {
                    FullPath = e.FullPath
                };
                this.MpkChanged?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Passes both the old and the new path of a renamed MPK file.
        /// </summary>
        private void MpkFileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            MpkChangedEventArgs args = new MpkChangedEventArgs {
                OldFullPath = e.OldFullPath,
                FullPath = e.FullPath
            };
            this.MpkChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Same exact-path duplicate check and single-file watcher setup as for MIDI files, kept in
        /// the package watcher list.
        /// </summary>
        private void AddMidPackageFileWatcher(string filePath)
        {
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._midiPackageFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                FileSystemWatcher watcher = new FileSystemWatcher {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.MpkFileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.MpkFileWatcher_Deleted);
                watcher.Renamed += new RenamedEventHandler(this.MpkFileWatcher_Renamed);
                watcher.EnableRaisingEvents = true;
                this._midiPackageFileWatchers.Add(watcher);
            }
        }

        /// <summary>
        /// Disables and removes the first package watcher whose rebuilt path matches exactly, with
        /// case counted.
        /// </summary>
        private void RemoveMidPackageFileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._midiPackageFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    this._midiPackageFileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        /// <summary>
        /// Disables every package watcher, then empties the list.
        /// </summary>
        private void ClearMidPackageFileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._midiPackageFileWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
            this._midiPackageFileWatchers.Clear();
        }

        /// <summary>
        /// WAV events also carry the change type, so one WavChanged event can cover changes,
        /// deletions and renames.
        /// </summary>
        private void WavFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            WavChangedEventArgs args = new WavChangedEventArgs {
                FullPath = e.FullPath,
                Type = e.ChangeType
            };
            this.WavChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Unlike the MIDI and MPK handlers, deletions are forwarded without any extension or
        /// existence check.
        /// </summary>
        private void WavFileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            WavChangedEventArgs args = new WavChangedEventArgs {
                FullPath = e.FullPath,
                Type = e.ChangeType
            };
            this.WavChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Sends the old path, the new path and the Renamed change type.
        /// </summary>
        private void WavFileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            WavChangedEventArgs args = new WavChangedEventArgs {
                FullPath = e.FullPath,
                OldFullPath = e.OldFullPath,
                Type = e.ChangeType
            };
            this.WavChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Same exact-path duplicate check and single-file watcher setup, kept in the WAV watcher
        /// list.
        /// </summary>
        private void AddWavFileWatcher(string filePath)
        {
            bool exist = false;
            foreach (FileSystemWatcher watcher in this._wavFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                FileSystemWatcher watcher = new FileSystemWatcher {
                    NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) | NotifyFilters.LastWrite) | NotifyFilters.LastAccess,
                    Path = Path.GetDirectoryName(filePath),
                    Filter = Path.GetFileName(filePath)
                };
                watcher.Changed += new FileSystemEventHandler(this.WavFileWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(this.WavFileWatcher_Deleted);
                watcher.Renamed += new RenamedEventHandler(this.WavFileWatcher_Renamed);
                watcher.EnableRaisingEvents = true;
                this._wavFileWatchers.Add(watcher);
            }
        }

        /// <summary>
        /// Disables and removes the first WAV watcher whose rebuilt path matches exactly, with case
        /// counted.
        /// </summary>
        private void RemoveWavFileWatcher(string filePath)
        {
            foreach (FileSystemWatcher watcher in this._wavFileWatchers)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == filePath)
                {
                    watcher.EnableRaisingEvents = false;
                    this._wavFileWatchers.Remove(watcher);
                    break;
                }
            }
        }

        /// <summary>
        /// Disables every WAV watcher, then empties the list.
        /// </summary>
        private void ClearWavFileWatcher()
        {
            foreach (FileSystemWatcher watcher in this._wavFileWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
            this._wavFileWatchers.Clear();
        }

        /// <summary>
        /// Stops and empties all eight watcher groups, so no file events from the previous set of
        /// files reach the project.
        /// </summary>
        private void ClearAllFileWatcher()
        {
            this.ClearMidiFileWatcher();
            this.ClearMidPackageFileWatcher();
            this.ClearWavFileWatcher();
            this.ClearInsFileWatcher();
            this.ClearEnvelopeFileWatcher();
            this.ClearEv1FileWatcher();
            this.ClearEv2FileWatcher();
            this.ClearAdsrEnvFileWatcher();
        }

        /// <summary>
        /// Returns null when the file does not exist. Otherwise it returns whatever
        /// MprFileReader.Read gives, and errors from the reader reach the caller.
        /// </summary>
        private MprFile OpenNewMprFile(string filePath)
        {
            MprFile file = null;
            if (System.IO.File.Exists(filePath))
            {
                MprFileReader reader = new MprFileReader();
                file = reader.Read(filePath);
            }
            return file;
        }

        /// <summary>
        /// Copies Ny5Plus demo settings into a new config. Enum values such as VoiceOutput,
        /// PwmCurrent and Type are stored as their enum names via ToString.
        /// </summary>
        private Ny5PlusDemoConfig GenerateNy5PlusDemoConfig(Ny5PlusDemoSetting setting)
        {
            return new Ny5PlusDemoConfig { 
                Name = setting.Name,
                DynamicAllocation = setting.DynamicAllocation,
                Volume = setting.Volume,
                VoiceOutput = setting.VoiceOutput.ToString(),
                PwmCurrent = setting.PwmCurrent.ToString(),
                SystemClock = setting.SystemClock,
                NoiseFilter = setting.NoiseFilter,
                TimeInterval = setting.TimeInterval,
                ProjectType = setting.Type.ToString(),
                ToneSubpatchMaximum = setting.ToneSubpatchMaximum,
                EnableShiftPitch = setting.EnableShiftPitch,
                ShiftSemitone = setting.ShiftSemitone,
                TimeBase = setting.TimeBase,
                DecayTime = setting.DecayTime
            };
        }

        /// <summary>
        /// Copies Ny6 demo settings into a new config, storing PwmCurrent and VoiceOutput as enum
        /// names.
        /// </summary>
        private Ny6DemoConfig GenerateNy6DemoConfig(Ny6DemoSetting setting)
        {
            return new Ny6DemoConfig { 
                Name = setting.Name,
                DynamicAllocation = setting.DynamicAllocation,
                PwmCurrent = setting.PwmCurrent.ToString(),
                VoiceOutput = setting.VoiceOutput.ToString(),
                Volume = setting.Volume,
                NoiseFilter = setting.NoiseFilter,
                SystemClock = setting.SystemClock,
                LinearVelocity = setting.LinearVelocity,
                TimeInterval = setting.TimeInterval,
                TimeBase = setting.TimeBase,
                DecayTime = setting.DecayTime
            };
        }

        /// <summary>
        /// Ny7a config: like Ny6, but with CrossFade added and no SystemClock copied.
        /// </summary>
        private Ny7aDemoConfig GenerateNy7aDemoConfig(Ny7aDemoSetting setting)
        {
            return new Ny7aDemoConfig { 
                Name = setting.Name, DynamicAllocation = setting.DynamicAllocation, PwmCurrent = setting.PwmCurrent.ToString(), VoiceOutput = setting.VoiceOutput.ToString(), Volume = setting.Volume, NoiseFilter = setting.NoiseFilter, CrossFade = setting.CrossFade, LinearVelocity = setting.LinearVelocity, TimeInterval = setting.TimeInterval, TimeBase = setting.TimeBase, 
                DecayTime = setting.DecayTime
             };
        }

        /// <summary>
        /// Ny7bc config: like Ny7a, but carrying PushPullGain in place of PwmCurrent.
        /// </summary>
        private Ny7bcDemoConfig GenerateNy7bcDemoConfig(Ny7bcDemoSetting setting)
        {
            return new Ny7bcDemoConfig { 
                Name = setting.Name, DynamicAllocation = setting.DynamicAllocation, PushPullGain = setting.PushPullGain, VoiceOutput = setting.VoiceOutput.ToString(), Volume = setting.Volume, NoiseFilter = setting.NoiseFilter, CrossFade = setting.CrossFade, LinearVelocity = setting.LinearVelocity, TimeInterval = setting.TimeInterval, TimeBase = setting.TimeBase, 
                DecayTime = setting.DecayTime
             };
        }

        /// <summary>
        /// Returns null for null settings. The number after the first underscore in each enum name
        /// becomes the numeric value.
        /// </summary>
        private Ny8LDemoConfig GenerateNy8LDemoConfig(Ny8LDemoSetting settings)
        {
            Ny8LDemoConfig config = null;
            if (settings != null)
            {
                config = new Ny8LDemoConfig();
                config.Name = settings.Name;
                // Oscillator becomes a double parsed from its enum name. A name like Osc_4 has its
                // underscore at index 3, so Substring(4) gives "4" and the value 4.0. With no
                // underscore, IndexOf gives -1 and the whole name is parsed, which makes Convert
                // throw a FormatException.
                string temp = settings.Oscillator.ToString();
                int index = temp.IndexOf("_");
                double value = Convert.ToDouble(temp.Substring(index + 1));
                config.Oscillator = value;
                // Tone1 and Tone2 are parsed the same way but as integers, so the text after the
                // underscore must be a whole number.
                temp = settings.Tone1.ToString();
                index = temp.IndexOf("_");
                int tone1 = Convert.ToInt32(temp.Substring(index + 1));
                config.Tone1 = tone1;
                temp = settings.Tone2.ToString();
                index = temp.IndexOf("_");
                int tone2 = Convert.ToInt32(temp.Substring(index + 1));
                config.Tone2 = tone2;
            }
            return config;
        }

        /// <summary>
        /// Copies Nx1 demo settings into a config, turning several enums into their names and
        /// mapping speaker impedance to a number of ohms.
        /// </summary>
        private Nx1DemoConfig GenerateNx1DemoConfig(Nx1DemoSetting setting)
        {
            Nx1DemoConfig config = new Nx1DemoConfig();
            config.Name = setting.Name;
            config.ChannelCount = setting.ChannelCount;
            config.PushPullGain = setting.PushPullGain;
            config.HighClockFrequency = setting.HighClockFrequency;
            config.SampleRate = setting.SampleRate;
            config.Volume = setting.Volume;
            config.EnableShiftPitch = setting.EnableShiftPitch;
            config.ShiftSemitone = setting.ShiftSemitone;
            config.EnableCpuLoadingAnalysis = setting.EnableCpuLoadingAnalysis;
            config.VoiceOutput = setting.VoiceOutput.ToString();
            config.NoiseFilter = setting.NoiseFilter;
            config.CpuLoadingChannelCount = setting.CpuLoadingChannelCount;
            config.IcBody = setting.Nx1IcBody.ToString();
            config.PwmCurrent = setting.PwmCurrent.ToString();
            // Ohm_16 gives 16 and Ohm_4 gives 4. Every other impedance value, including any added
            // later, gives 8.
            if (setting.SpeakerImpedance == SpeakerImpedance.Ohm_16)
            {
                config.SpeakerImpedance = 16;
            }
            else if (setting.SpeakerImpedance == SpeakerImpedance.Ohm_4)
            {
                config.SpeakerImpedance = 4;
            }
            else
            {
                config.SpeakerImpedance = 8;
            }
            config.DataStorage = setting.DataStorage.ToString();
            config.SpiAccessMode = setting.SpiAccessMode.ToString();
            config.ConvertAllTimbres = setting.ConvertAllTimbres;
            config.Interpolation = setting.Interpolation;
            return config;
        }
    }
}
