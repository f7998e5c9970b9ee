/*
 * Handles the tree view's paste, save-as, WAV export, envelope export and expand/collapse actions
 * on the IDB data reached through the project service. Paste reads a subpatch group list from the
 * clipboard, or failing that a pitch-section list. It converts each subpatch into a pitch section
 * for an instrument or a timbre for a percussion, adjusts it for Lite projects, checks count
 * limits, and only then hands it to the project service. Save-as and WAV export walk the selected
 * tree nodes to build a new IDB file or a list of WAV paths to copy. Envelope export writes two
 * envelope files per pitch section and uses GetADSR to turn loop, sustain and release ranges into
 * node-index ranges.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Q_Midi.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Q_Midi.Service;
using System.Xml.Serialization;
using Microsoft.Win32;
using Q_Midi.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// InstrumentTreeView的ViewModel类
    /// </summary>
    public partial class InstrumentTreeViewModel:ViewModelBase
    {
        #region 命令动作执行列表


        /// <summary>
        /// 执行粘贴功能
        /// </summary>
        private void ExecuteNewIdbTreePaste3()
        {
            // The current IDB is read once and used for every env-file, source-file and instrument
            // lookup in this paste. The group branch also compares its path with the clipboard's
            // source path.
            IdbFile currentIdb = _projectService.GetCurrentIdbFile();

            //操作对象判断。
            SeriableSubpatchGroupList songSubpatchGroups = null;
            // The clipboard format key is the type's full name, so only data stored under that
            // same name is picked up. Anything else leaves songSubpatchGroups null, and control
            // falls through to the pitch-section format further down.
            IDataObject groupData = System.Windows.Clipboard.GetDataObject();
            string groupFormatName = typeof(SeriableSubpatchGroupList).FullName;
            if (groupData.GetDataPresent(groupFormatName))
            {
                object groupItem = groupData.GetData(groupFormatName);
                if (groupItem != null && groupItem is SeriableSubpatchGroupList)
                {
                    songSubpatchGroups = groupItem as SeriableSubpatchGroupList;
                }
            }

            // Once group data is found, this branch ends the method. The clipboard is cleared at
            // its end, but the early returns for a wrong selection leave the clipboard as it was.
            if (songSubpatchGroups != null)
            {
                // The paths are compared ignoring case. A group copied from this same IDB is
                // converted here. A group copied from any other IDB is passed to
                // ExecuteNewIdbTreePaste2.
                if (songSubpatchGroups.IdbFilePath.ToLower() == currentIdb.FilePath.ToLower())
                {
                    //粘贴目标必须是1个PatchNode。
                    if (_newIdbTreeSelectedNodes.Count != 1) return;
                    // Pasting needs exactly one selected node, and that node must be a PatchNode.
                    // Any other selection returns before anything is converted.
                    var treeTimbreNode = _newIdbTreeSelectedNodes[0] as PatchNode;
                    if (treeTimbreNode == null) return;
                    //实例编辑器对接
                    var instrument = treeTimbreNode.Tag as Instrument;
                    // An Instrument target receives pitch sections. If the Tag is neither
                    // Instrument nor Percussion, both branches are skipped and the clipboard is
                    // still cleared.
                    if (instrument != null)
                    {
                        // Converted sections are collected first so the count limit can be checked
                        // before anything is added. A rejected paste therefore leaves the
                        // instrument unchanged.
                        var pitchSections = new List<PitchSection>();
                        for (int songSubpatchGroupsIndex = 0; songSubpatchGroupsIndex < songSubpatchGroups.Count; songSubpatchGroupsIndex++)
                        {
                            var subpatchs = songSubpatchGroups[songSubpatchGroupsIndex].Subpatches;
                            foreach (Subpatch subpatch in subpatchs)
                            {
                                // Subpatches whose conversion returns null are dropped and do not
                                // count toward the pitch-section limit.
                                PitchSection pitchSection = subpatch.ConvertToPitchSection();
                                if (pitchSection != null)
                                {
                                    // The Lite adjustments below apply only when the demo setting
                                    // is a Ny5PlusDemoSetting of type Lite. Sections pasted into
                                    // other projects keep their converted values.
                                    var demo = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                                    if (demo != null && demo.Type == ProjectType.Lite)
                                    {
                                        // A subpatch with no env path takes the IDB's first env
                                        // file. A named env path is matched against the IDB's env
                                        // files by full path, ignoring case, and falls back to the
                                        // first env file when nothing matches. When the IDB has no
                                        // env files, EnvFile is left untouched.
                                        if (subpatch.EnvFile == string.Empty)
                                        {
                                            if (currentIdb.EnvFiles.Count > 0)
                                            {
                                                pitchSection.EnvFile = currentIdb.EnvFiles[0];
                                            }
                                        }
                                        else
                                        {
                                            foreach (var adsrEnvFile in currentIdb.EnvFiles)
                                            {
                                                if (adsrEnvFile.FilePath.ToLower() == subpatch.EnvFile.ToLower())
                                                {
                                                    pitchSection.EnvFile = adsrEnvFile;
                                                    break;
                                                }
                                            }

                                            if (pitchSection.EnvFile == null && currentIdb.EnvFiles.Count > 0)
                                            {
                                                pitchSection.EnvFile = currentIdb.EnvFiles[0];
                                            }
                                        }

                                        // The synthesis length must reach at least the last
                                        // envelope node's abscissa. It is only ever raised, never
                                        // shortened. Reading the last node requires the env file
                                        // to have at least one node.
                                        if (pitchSection.EnvFile != null)
                                        {
                                            //音色WAV时长与音高区WAV时长关联
                                            EnvNode endEnvNode = pitchSection.EnvFile.EnvNodes[
                                                pitchSection.EnvFile.EnvNodes.Count - 1];

                                            if (pitchSection.SynthesizeWavTime < endEnvNode.Abscissa)
                                            {
                                                double abscissa = endEnvNode.Abscissa;

                                                // This rounds a fractional abscissa up to the next
                                                // whole number: 12.3 becomes 13, while 12.0 stays
                                                // 12.
                                                if (abscissa % 1 != 0)
                                                {
                                                    abscissa = (int)abscissa + 1;
                                                }

                                                pitchSection.SynthesizeWavTime = abscissa;
                                            }
                                        }

                                        // The base pitch must be one the demo supports. An
                                        // unsupported pitch is replaced by the first supported
                                        // key, so the list returned here must hold at least one
                                        // entry.
                                        List<int> basicKeys = _projectService.GetSupportBasePitch(demo);

                                        if (!basicKeys.Contains(pitchSection.BasePitch))
                                            pitchSection.BasePitch = basicKeys[0];

                                        // With a subpatch maximum of 2, the pitch range is copied
                                        // from the first pitch section in any instrument of the
                                        // IDB that has the same base pitch. The rlt flag breaks
                                        // out of both loops once a match is found. Without a
                                        // match, the range collapses to the base pitch alone: base
                                        // 60 gives min 60 and max 60.
                                        if (demo.ToneSubpatchMaximum == 2)
                                        {
                                            bool rlt = false;

                                            foreach (var idbIns in currentIdb.Instruments)
                                            {
                                                foreach (var p in idbIns.PitchSections)
                                                {
                                                    if (pitchSection.BasePitch == p.BasePitch)
                                                    {
                                                        rlt = true;
                                                        pitchSection.MinPitch = p.MinPitch;
                                                        pitchSection.MaxPitch = p.MaxPitch;
                                                        break;
                                                    }
                                                }

                                                if (rlt) break;
                                            }


                                            if (!rlt)
                                            {
                                                pitchSection.MinPitch = pitchSection.BasePitch;
                                                pitchSection.MaxPitch = pitchSection.BasePitch;
                                            }
                                        }
                                        else
                                        {
                                            // For other subpatch maxima, the range bounds are
                                            // computed by PitchUtility from the maximum and the
                                            // base pitch, without looking at existing sections.
                                            pitchSection.MaxPitch =
                                                PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(
                                                    demo.ToneSubpatchMaximum, pitchSection.BasePitch);
                                            pitchSection.MinPitch =
                                                PitchUtility.GetNy5PlusToneMinPitchByBasePitch(
                                                    demo.ToneSubpatchMaximum, pitchSection.BasePitch);
                                        }
                                    }

                                    // Every non-null section is collected, whether or not the Lite
                                    // adjustments ran.
                                    pitchSections.Add(pitchSection);
                                }
                            }
                        }

                        // Example: with a limit of 8, an instrument holding 6 sections and 3 being
                        // pasted gives 9 > 8. Message 1001 is shown with the argument "8" and
                        // nothing is added.
                        if ((instrument.PitchSections.Count + pitchSections.Count) > _pitchSectionMaxCount)
                        {
                            var messageArgs = new string[1];
                            messageArgs[0] = _pitchSectionMaxCount.ToString();
                            var messageContent = MessageService.GetMessage(1001, messageArgs);
                            _dialogService.ShowMessageBox(messageContent, "Q-MIDI", MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                            pitchSections.Clear();
                            return;
                        }

                        foreach (PitchSection pitchSection in pitchSections)
                        {
                            // Sections are added one at a time through AddPitchSection, in
                            // clipboard order: group by group, then subpatch by subpatch.
                            _projectService.AddPitchSection(instrument, pitchSection);
                        }
                    }

                    //打击乐编辑器对接
                    var percussionPatch = treeTimbreNode.Tag as Percussion;
                    // A Percussion target receives timbres. Subpatches that convert to null are
                    // dropped, as in the instrument branch.
                    if (percussionPatch != null)
                    {
                        var timbres = new List<Timbre>();
                        for (int songSubpatchGroupsIndex = 0; songSubpatchGroupsIndex < songSubpatchGroups.Count; songSubpatchGroupsIndex++)
                        {
                            var subpatchs = songSubpatchGroups[songSubpatchGroupsIndex].Subpatches;
                            foreach (Subpatch subpatch in subpatchs)
                            {
                                Timbre timbre = subpatch.ConvertToTimbre();
                                if (timbre != null)
                                {
                                    timbres.Add(timbre);
                                }
                            }
                        }

                        // A percussion holds at most one timbre in total. Pasting one timbre into
                        // an empty percussion passes. Pasting anything into a percussion that
                        // already has a timbre, or pasting two into an empty one, is rejected with
                        // message 1001 and the argument "1".
                        if ((percussionPatch.Timbres.Count + timbres.Count) > 1)
                        {
                            var messageArgs = new string[1];
                            messageArgs[0] = "1";
                            var messageContent = MessageService.GetMessage(1001, messageArgs);
                            _dialogService.ShowMessageBox(messageContent, "Q-MIDI", MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                            timbres.Clear();
                            timbres = null;
                            return;
                        }

                        // In Lite projects each timbre becomes head-only. Its loop and ADSR ranges
                        // are removed, its amplitude envelope is made flat at full scale, and it
                        // is encoded with DPCM for both head and tail.
                        var demo = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                        if (demo != null && demo.Type == ProjectType.Lite)
                        {
                            foreach (Timbre timbre in timbres)
                            {
                                timbre.Mode = SynthesizeMode.HeadOnly;

                                timbre.LoopRange = null;
                                timbre.AttackDecayRange = null;
                                timbre.SustainRange = null;
                                timbre.ReleaseRange = null;

                                // Samples are loaded from disk when the source file holds none, so
                                // the length can be measured. If OpenWavFile returns null the
                                // samples stay empty: the last index below becomes -1 and the
                                // rounded duration becomes 0.
                                if (timbre.SourceFile.Samples.Count <= 0)
                                {
                                    WavFile wavFile = _projectService.OpenWavFile(timbre.SourceFile.FilePath);
                                    if (wavFile != null)
                                    {
                                        timbre.SourceFile.SampleData = wavFile.SampleData;
                                        timbre.SourceFile.SampleDataLength = wavFile.SampleDataLength;
                                        timbre.SourceFile.Samples.AddRange(wavFile.Samples);
                                    }
                                }

                                // This is the index of the last sample. It is used as the x
                                // position of the final amplitude node.
                                int synthesizeWavTime = timbre.SourceFile.Samples.Count - 1;

                                // The duration in milliseconds is rounded up. For example, 22050
                                // samples at 16000 Hz give 1378.125 ms, which becomes 1379.
                                double time = (double)timbre.SourceFile.Samples.Count /
                                              (double)timbre.SourceFile.SampleRate *
                                              1000;

                                if (time % 1 != 0)
                                {
                                    time = (int)(time + 1);
                                }

                                timbre.SynthesizeWavTime = time;

                                // Both the default and the working amplitude envelopes are
                                // replaced by two nodes at 32767, the largest 16-bit signed sample
                                // value. The nodes run from sample 0 to the last sample index.
                                timbre.SynthesizeDefaultAmplitudeNodes.Clear();
                                timbre.SynthesizeDefaultAmplitudeNodes.Add(new LineNode(0, 32767));
                                timbre.SynthesizeDefaultAmplitudeNodes.Add(new LineNode(synthesizeWavTime, 32767));

                                timbre.SynthesizeAmplitudeNodes.Clear();
                                timbre.SynthesizeAmplitudeNodes.Add(new LineNode(0, 32767));
                                timbre.SynthesizeAmplitudeNodes.Add(new LineNode(synthesizeWavTime, 32767));

                                //Ny5+Lite里音色输出的设置为Dpcm32
                                timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm()
                                {
                                    Head = EncodeAlgorithm.DPCM,
                                    Tail = EncodeAlgorithm.DPCM
                                };
                            }
                        }

                        if (timbres.Count > 1)
                        {
                            timbres.RemoveRange(1, timbres.Count - 1);
                        }

                        foreach (Timbre timbre in timbres)
                        {
                            // Each remaining timbre is handed to AddTimbre for the target
                            // percussion.
                            _projectService.AddTimbre(percussionPatch, timbre);
                        }


                    }
                }
                else
                {
                    // Groups copied from a different IDB go through ExecuteNewIdbTreePaste2
                    // instead of the conversion above.
                    ExecuteNewIdbTreePaste2();
                }

                // After clearing, a second paste finds neither clipboard format and does nothing.
                System.Windows.Clipboard.Clear();

                return;
            }

            // This fallback format is a list of Subpatch items that records the path of the IDB
            // they were copied from.
            SeriablePitchSectionList tmpSeriablePitchSectionList = null;

            IDataObject iData = System.Windows.Clipboard.GetDataObject();
            string formatName = typeof(SeriablePitchSectionList).FullName;
            if (iData.GetDataPresent(formatName))
            {
                object item = iData.GetData(formatName);
                if (item != null && item is SeriablePitchSectionList)
                {
                    tmpSeriablePitchSectionList = item as SeriablePitchSectionList;
                    // This format is cleared as soon as it is read. A paste that later stops on a
                    // path conflict, the selection or a limit therefore still consumes it.
                    System.Windows.Clipboard.Clear();
                }
            }
            if (tmpSeriablePitchSectionList == null)
                return;

            // A paste from another IDB is validated against the _currentIdb field first. A WAV or
            // env file in the current IDB with the same file name but a different full path raises
            // error 1051 for that name. For example, a\kick.wav on the clipboard against
            // b\kick.wav in the IDB reports kick.wav. Any such conflict reports all collected
            // messages and stops the paste.
            if (tmpSeriablePitchSectionList.IdbFilePath.ToLower() != _currentIdb.FilePath.ToLower())
            {
                bool needMessage = false;
                List<Message> messages = new List<Message>();
                for (int i = 0; i < tmpSeriablePitchSectionList.Count; i++)
                {
                    Subpatch subpatch = tmpSeriablePitchSectionList[i];
                    if (subpatch.SourceFile != null)
                    {
                        string subSourceFile = Path.GetFileName(subpatch.SourceFile.FilePath);
                        foreach (var currFile in currentIdb.SourceFiles)
                        {
                            string currFileName = Path.GetFileName(currFile.FilePath);

                            if (subSourceFile.ToLower() == currFileName.ToLower())
                            {
                                if (subpatch.SourceFile.FilePath.ToLower() != currFile.FilePath.ToLower())
                                {
                                    needMessage = true;
                                    string[] args = { subSourceFile };
                                    Message message = MessageService.GetMessage(1051, MessageType.Error, args);
                                    MessageService.AddMessage(messages, message);
                                    // Only the first conflicting source file per subpatch is
                                    // reported.
                                    break;
                                }
                            }
                        }
                    }

                    var demo = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                    // Env-file name conflicts are checked only in Lite projects, and only for
                    // subpatches that carry an env path.
                    if (demo != null && demo.Type == ProjectType.Lite && subpatch.EnvFile != string.Empty)
                    {
                        string subEnvFile = Path.GetFileName(subpatch.EnvFile);
                        foreach (var currEnv in currentIdb.EnvFiles)
                        {
                            string currEnvName = Path.GetFileName(currEnv.FilePath);
                            if (subEnvFile.ToLower() == currEnvName.ToLower())
                            {
                                if (subpatch.EnvFile.ToLower() != currEnv.FilePath.ToLower())
                                {
                                    needMessage = true;
                                    string[] args = { subEnvFile };
                                    Message message = MessageService.GetMessage(1051, MessageType.Error, args);
                                    MessageService.AddMessage(messages, message);
                                    break;
                                }
                            }
                        }
                    }
                }

                if (needMessage)
                {
                    _communicatingService.ReportMessages(messages);
                    return;
                }
            }

            var nowDemo = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;

            // The selection checks here come after the clipboard has already been cleared. Unlike
            // the group path, there is no null filtering of converted items.
            if (_newIdbTreeSelectedNodes.Count != 1) return;

            var pitchSectionTreeNode = _newIdbTreeSelectedNodes[0] as PatchNode;

            if (pitchSectionTreeNode == null) return;

            var ins = pitchSectionTreeNode.Tag as Instrument;

            if (ins != null)
            {
                List<PitchSection> tmpPitchSectionList = new List<PitchSection>();

                for (int i = 0; i < tmpSeriablePitchSectionList.Count; i++)
                {
                    Subpatch subpatch = tmpSeriablePitchSectionList[i];

                    PitchSection tmpPitchSection = subpatch.ConvertToPitchSection();
                    // In Lite projects the env file is matched by exact, case-sensitive path. When
                    // nothing matches, it is loaded from disk through OpenAdsrEnvFile. Unlike the
                    // group path, there is no first-file fallback and SynthesizeWavTime is not
                    // extended to the envelope.
                    if (nowDemo != null && nowDemo.Type == ProjectType.Lite)
                    {
                        if (subpatch.EnvFile != string.Empty)
                        {
                            foreach (var currEnv in currentIdb.EnvFiles)
                            {
                                if (currEnv.FilePath == subpatch.EnvFile)
                                {
                                    tmpPitchSection.EnvFile = currEnv;
                                    break;
                                }
                            }
                            if (tmpPitchSection.EnvFile == null)
                            {
                                tmpPitchSection.EnvFile = _projectService.OpenAdsrEnvFile(subpatch.EnvFile);
                            }
                        }
                        // The base-pitch and pitch-range rules are the same as in the group path:
                        // an unsupported pitch becomes the first supported key, and the range is
                        // either copied from a matching section or computed by PitchUtility.
                        List<int> basicKeys = _projectService.GetSupportBasePitch(nowDemo);

                        if (!basicKeys.Contains(tmpPitchSection.BasePitch))
                            tmpPitchSection.BasePitch = basicKeys[0];

                        if (nowDemo.ToneSubpatchMaximum == 2)
                        {
                            bool rlt = false;

                            foreach (var i1 in currentIdb.Instruments)
                            {
                                foreach (var p in i1.PitchSections)
                                {
                                    if (tmpPitchSection.BasePitch == p.BasePitch)
                                    {
                                        rlt = true;
                                        tmpPitchSection.MinPitch = p.MinPitch;
                                        tmpPitchSection.MaxPitch = p.MaxPitch;
                                        break;
                                    }
                                }

                                if (rlt) break;
                            }

                            if (!rlt)
                            {
                                tmpPitchSection.MinPitch = tmpPitchSection.BasePitch;
                                tmpPitchSection.MaxPitch = tmpPitchSection.BasePitch;
                            }
                        }
                        else
                        {
                            tmpPitchSection.MaxPitch =
                                PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(nowDemo.ToneSubpatchMaximum,
                                    tmpPitchSection.BasePitch);
                            tmpPitchSection.MinPitch =
                                PitchUtility.GetNy5PlusToneMinPitchByBasePitch(nowDemo.ToneSubpatchMaximum,
                                    tmpPitchSection.BasePitch);
                        }
                    }
                    tmpPitchSectionList.Add(tmpPitchSection);
                }

                // The same total-count limit as in the group path applies here. On rejection both
                // lists are emptied and nothing is pasted.
                if ((ins.PitchSections.Count + tmpPitchSectionList.Count) > _pitchSectionMaxCount)
                {
                    var messageArgs = new string[1];
                    messageArgs[0] = _pitchSectionMaxCount.ToString();
                    var messageContent = MessageService.GetMessage(1001, messageArgs);
                    _dialogService.ShowMessageBox(messageContent, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    tmpPitchSectionList.Clear();
                    tmpPitchSectionList = null;
                    tmpSeriablePitchSectionList.Clear();
                    tmpSeriablePitchSectionList = null;

                    return;
                }

                // Unlike the group path, the sections are handed over as one batch through
                // PastePitchSections.
                _projectService.PastePitchSections(ins, tmpPitchSectionList);
            }

            var percussion = pitchSectionTreeNode.Tag as Percussion;
            if (percussion != null)
            {
                List<Timbre> tmpTimbreList = new List<Timbre>();

                Ny5PlusDemoSetting demo;

                // Every clipboard item is converted, and the results are added without filtering.
                for (int i = 0; i < tmpSeriablePitchSectionList.Count; i++)
                {
                    Timbre tmpTimbre = tmpSeriablePitchSectionList[i].ConvertToTimbre();
                    tmpTimbreList.Add(tmpTimbre);
                }

                // The one-timbre rule is checked before any Lite adjustment, so a rejected paste
                // does no file loading.
                if ((percussion.Timbres.Count + tmpTimbreList.Count) > 1)
                {
                    var messageArgs = new string[1];
                    messageArgs[0] = "1";
                    var messageContent = MessageService.GetMessage(1001, messageArgs);
                    _dialogService.ShowMessageBox(messageContent, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    tmpTimbreList.Clear();
                    tmpTimbreList = null;
                    tmpSeriablePitchSectionList.Clear();
                    tmpSeriablePitchSectionList = null;

                    return;
                }

                demo = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;

                // The Lite normalisation is the same as in the group path: head-only mode, cleared
                // ranges, loaded samples, a flat full-scale envelope, a rounded-up duration and
                // DPCM encoding.
                if (demo != null && demo.Type == ProjectType.Lite)
                {
                    foreach (Timbre timbre in tmpTimbreList)
                    {
                        timbre.Mode = SynthesizeMode.HeadOnly;

                        timbre.LoopRange = null;
                        timbre.AttackDecayRange = null;
                        timbre.SustainRange = null;
                        timbre.ReleaseRange = null;

                        if (timbre.SourceFile.Samples.Count <= 0)
                        {
                            WavFile wavFile = _projectService.OpenWavFile(timbre.SourceFile.FilePath);
                            if (wavFile != null)
                            {
                                timbre.SourceFile.SampleData = wavFile.SampleData;
                                timbre.SourceFile.SampleDataLength = wavFile.SampleDataLength;
                                timbre.SourceFile.Samples.AddRange(wavFile.Samples);
                            }
                        }

                        int synthesizeWavTime = timbre.SourceFile.Samples.Count - 1;

                        double time = (double)timbre.SourceFile.Samples.Count /
                                        (double)timbre.SourceFile.SampleRate *
                                        1000;

                        if (time % 1 != 0)
                        {
                            time = (int)(time + 1);
                        }

                        timbre.SynthesizeWavTime = time;

                        timbre.SynthesizeDefaultAmplitudeNodes.Clear();
                        timbre.SynthesizeDefaultAmplitudeNodes.Add(new LineNode(0, 32767));
                        timbre.SynthesizeDefaultAmplitudeNodes.Add(new LineNode(synthesizeWavTime, 32767));

                        timbre.SynthesizeAmplitudeNodes.Clear();
                        timbre.SynthesizeAmplitudeNodes.Add(new LineNode(0, 32767));
                        timbre.SynthesizeAmplitudeNodes.Add(new LineNode(synthesizeWavTime, 32767));

                        //Ny5+Lite里音色输出的设置为Dpcm32
                        timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm()
                        {
                            Head = EncodeAlgorithm.DPCM,
                            Tail = EncodeAlgorithm.DPCM
                        };
                    }
                }

                // Accepted timbres are handed over as one batch through PasteTimbres.
                _projectService.PasteTimbres(percussion, tmpTimbreList);
            }
        }

        /// <summary>
        /// 将选中的乐器另存为IDB文件
        /// </summary>
        /// <param name="treeView">
        /// <para>TreeView对象</para>
        /// </param>
        private void ExecuteNewIdbTreeSaveSelectInstrumentsAs(TreeView treeView)
        {
            // Only PatchNode selections with content count: instruments with at least one pitch
            // section, and percussions with an ApplyTimbre set. If none qualify, no dialog is
            // shown and nothing is written.
            if (_newIdbTreeSelectedNodes.Count > 0)
            {
                List<Instrument> instruments = new List<Instrument>();
                List<Percussion> percussions = new List<Percussion>();

                foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
                {
                    if (node is PatchNode)
                    {
                        PatchNode patchNode = node as PatchNode;
                        if (patchNode.Tag is Instrument)
                        {
                            Instrument instrument = patchNode.Tag as Instrument;
                            if (instrument.PitchSections.Count > 0)
                            {
                                instruments.Add(instrument);
                            }
                        }
                        else if (patchNode.Tag is Percussion)
                        {
                            Percussion percussion = patchNode.Tag as Percussion;
                            if (percussion.ApplyTimbre != null)
                            {
                                percussions.Add(percussion);
                            }
                        }
                    }
                }

                if (instruments.Count > 0 || percussions.Count > 0)
                {
                    String initDirectory = _projectService.GetNewIdbInitialDirectory();
                    String path = _dialogService.SaveAsIdb(initDirectory);

                    // An empty path from the save dialog ends the command before any file is
                    // created.
                    if (path == string.Empty)
                    {
                        return;
                    }

                    // Selected instruments and percussions are matched to the new file's slots by
                    // Number. A selected patch whose number has no slot in the new file is
                    // skipped.
                    IdbFile idbFile = _projectService.CreateNewIdbFile(path);
                    foreach (Instrument newIns in instruments)
                    {
                        foreach (Instrument ins in idbFile.Instruments)
                        {
                            if (newIns.Number == ins.Number)
                            {
                                foreach (PitchSection newPs in newIns.PitchSections)
                                {
                                    // Each pitch section is added to the matching instrument. Its
                                    // source WAV is registered in the new file only once, detected
                                    // by exact path comparison.
                                    ins.PitchSections.Add(newPs);
                                    if (newPs.SourceFile != null)
                                    {
                                        bool isSourceFileExist = false;
                                        foreach (WavFile wavFile in idbFile.SourceFiles)
                                        {
                                            if (wavFile.FilePath == newPs.SourceFile.FilePath)
                                            {
                                                isSourceFileExist = true;
                                                break;
                                            }
                                        }

                                        if (!isSourceFileExist)
                                        {
                                            idbFile.SourceFiles.Add(newPs.SourceFile);
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }

                    foreach (Percussion newPercs in percussions)
                    {
                        foreach (Percussion percs in idbFile.Percussions)
                        {
                            if (newPercs.Number == percs.Number)
                            {
                                foreach (Timbre timbre in newPercs.Timbres)
                                {
                                    percs.Timbres.Add(timbre);
                                }

                                // Every timbre is copied and ApplyTimbre is carried over. Only the
                                // ApplyTimbre's source WAV is registered, and only if that path is
                                // not already listed.
                                percs.ApplyTimbre = newPercs.ApplyTimbre;
                                if (newPercs.ApplyTimbre.SourceFile != null)
                                {
                                    bool isSourceFileExist = false;
                                    foreach (WavFile wavFile in idbFile.SourceFiles)
                                    {
                                        if (wavFile.FilePath == newPercs.ApplyTimbre.SourceFile.FilePath)
                                        {
                                            isSourceFileExist = true;
                                            break;
                                        }
                                    }

                                    if (!isSourceFileExist)
                                    {
                                        idbFile.SourceFiles.Add(newPercs.ApplyTimbre.SourceFile);
                                    }
                                }
                                break;
                            }
                        }
                    }

                    // The assembled file is saved to the path chosen in the dialog.
                    _projectService.SaveNewIdbFile(idbFile, path);
                }
            }
        }

        /// <summary>
        /// 导出WAV文件
        /// </summary>
        /// <param name="treeView">
        /// <para>TreeView对象</para>
        /// </param>
        private void ExecuteNewIdbTreeExportWav(TreeView treeView)
        {
            // Export needs a tree view and at least one selected node. Otherwise the command does
            // nothing.
            if (treeView != null && _newIdbTreeSelectedNodes.Count > 0)
            {
                List<Instrument> instruments = new List<Instrument>();
                List<Percussion> percussions = new List<Percussion>();
                List<PitchSection> pitchSections = new List<PitchSection>();
                List<Timbre> timbres = new List<Timbre>();
                List<string> wavFiles = new List<string>();

                // Each node type contributes differently. An IdbNode adds all of its IDB's source
                // files, a PatchNode adds its instrument or percussion, and a SubpatchNode adds
                // its own pitch section or timbre.
                foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
                {
                    if (node is SubpatchNode)
                    {
                        SubpatchNode subpatchNode = node as SubpatchNode;
                        if (subpatchNode.Tag is PitchSection)
                        {
                            PitchSection pitchSection = subpatchNode.Tag as PitchSection;
                            pitchSections.Add(pitchSection);
                        }
                        else if (subpatchNode.Tag is Timbre)
                        {
                            Timbre timbre = subpatchNode.Tag as Timbre;
                            timbres.Add(timbre);
                        }
                    }
                    else if (node is PatchNode)
                    {
                        PatchNode patchNode = node as PatchNode;
                        if (patchNode.Tag is Instrument)
                        {
                            Instrument instrument = patchNode.Tag as Instrument;
                            instruments.Add(instrument);
                        }
                        else if (patchNode.Tag is Percussion)
                        {
                            Percussion Percussion = patchNode.Tag as Percussion;
                            percussions.Add(Percussion);
                        }
                    }
                    else if (node is IdbNode)
                    {
                        IdbNode idbNode = node as IdbNode;
                        if (idbNode.Tag is IdbFile)
                        {
                            // IDB source files are appended without a duplicate check. The later
                            // additions skip paths already in the list, compared as exact,
                            // case-sensitive strings.
                            foreach (var sourceFile in (idbNode.Tag as IdbFile).SourceFiles)
                            {
                                wavFiles.Add(sourceFile.FilePath);
                            }
                        }
                    }
                }

                foreach (Instrument instrument in instruments)
                {
                    foreach (PitchSection pitchSection in instrument.PitchSections)
                    {
                        if (pitchSection.SourceFile != null)
                        {
                            string wav = pitchSection.SourceFile.FilePath;
                            if (!wavFiles.Contains(wav))
                            {
                                wavFiles.Add(wav);
                            }
                        }
                    }
                }

                foreach (Percussion percussion in percussions)
                {
                    // For a percussion only the ApplyTimbre's WAV is exported, not those of its
                    // other timbres.
                    if (percussion.ApplyTimbre != null && percussion.ApplyTimbre.SourceFile != null)
                    {
                        string wav = percussion.ApplyTimbre.SourceFile.FilePath;
                        if (!wavFiles.Contains(wav))
                        {
                            wavFiles.Add(wav);
                        }
                    }
                }

                foreach (PitchSection pitchSection in pitchSections)
                {
                    if (pitchSection.SourceFile != null)
                    {
                        string wav = pitchSection.SourceFile.FilePath;
                        if (!wavFiles.Contains(wav))
                        {
                            wavFiles.Add(wav);
                        }
                    }
                }

                foreach (Timbre timbre in timbres)
                {
                    if (timbre.SourceFile != null)
                    {
                        string wav = timbre.SourceFile.FilePath;
                        if (!wavFiles.Contains(wav))
                        {
                            wavFiles.Add(wav);
                        }
                    }
                }


                // The folder dialog starts in the project file's directory. An empty result from
                // it ends the export.
                string directory = Path.GetDirectoryName(_projectService.GetProjectFilePath());
                String dest = _dialogService.ExportWav(directory);

                if (dest != string.Empty)
                {
                    try
                    {

                        // A missing destination folder is created before copying.
                        if (!Directory.Exists(dest))
                        {
                            Directory.CreateDirectory(dest);
                        }

                        foreach (string wavFile in wavFiles)
                        {
                            // Paths that no longer exist on disk are skipped silently. Files are
                            // copied by name alone, so two sources with the same name in different
                            // folders leave only the later one. Existing destination files are
                            // overwritten.
                            if (File.Exists(wavFile))
                            {
                                string fileName = Path.GetFileName(wavFile);
                                string destFileName = Path.Combine(dest, fileName);
                                File.Copy(wavFile, destFileName, true);
                            }
                        }

                        string msg = MessageService.GetMessage(33);
                        _dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    catch (Exception ex)
                    {
                        // Any exception while creating the folder or copying stops the loop. Files
                        // already copied stay in place, and message 34 is shown instead of the
                        // success message 33.
                        string msg = ex.Message;
                        msg = MessageService.GetMessage(34);
                        _dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
        }

        /// <summary>
        /// Translates a pitch section's time ranges into index ranges over its
        /// SynthesizeAmplitudeNodes by finding nodes with exactly matching abscissas. When
        /// LoopRange is null it returns an empty ADSR. Example: nodes at 0, 100, 300, 800 and 1000
        /// with loop start 100 and sustain 300 to 800 give Attack 0–1, Sustain 2–3 and Decay 1–2.
        /// </summary>
        private ADSR GetADSR(PitchSection pitchSection)
        {
            ADSR adsr = new ADSR();

            if (pitchSection.LoopRange != null)
            {
                // Attack runs from node 0 to the first node whose abscissa equals the loop start.
                // It is left unset when the loop starts at 0 or no node matches exactly.
                if (pitchSection.LoopRange.Start > 0)
                {
                    foreach (var node in pitchSection.SynthesizeAmplitudeNodes)
                    {
                        if (node.Abscissa == pitchSection.LoopRange.Start)
                        {
                            adsr.Attack = new Range(0L, pitchSection.SynthesizeAmplitudeNodes.IndexOf(node));
                            break;
                        }
                    }
                }

                // The search runs backward from the last node. Matching the end records an index,
                // and repeated matches overwrite it with lower indices. Matching the start records
                // that index and ends the scan. Release is set only when both ends were found.
                if (pitchSection.ReleaseRange != null)
                {
                    int releaseRangeStart = -1;
                    int releaseRangeEnd = -1;
                    for (int index = pitchSection.SynthesizeAmplitudeNodes.Count - 1; index >= 0; index--)
                    {
                        var node = pitchSection.SynthesizeAmplitudeNodes[index];
                        if (node.Abscissa == pitchSection.ReleaseRange.End)
                        {
                            releaseRangeEnd = pitchSection.SynthesizeAmplitudeNodes.IndexOf(node);
                        }
                        else if (node.Abscissa == pitchSection.ReleaseRange.Start)
                        {
                            releaseRangeStart = pitchSection.SynthesizeAmplitudeNodes.IndexOf(node);
                            break;
                        }
                    }

                    if (releaseRangeStart != -1 && releaseRangeEnd != -1)
                    {
                        adsr.Release = new Range(releaseRangeStart, releaseRangeEnd);
                    }
                }

                // Sustain is found with the same backward scan as Release.
                if (pitchSection.SustainRange != null)
                {

                    int sustainRangeStart = -1;
                    int sustainRangeEnd = -1;
                    for (int index = pitchSection.SynthesizeAmplitudeNodes.Count - 1; index >= 0; index--)
                    {
                        var node = pitchSection.SynthesizeAmplitudeNodes[index];
                        if (node.Abscissa == pitchSection.SustainRange.End)
                        {
                            sustainRangeEnd = pitchSection.SynthesizeAmplitudeNodes.IndexOf(node);
                        }
                        else if (node.Abscissa == pitchSection.SustainRange.Start)
                        {
                            sustainRangeStart = pitchSection.SynthesizeAmplitudeNodes.IndexOf(node);
                            break;
                        }
                    }
                    if (sustainRangeStart != -1 && sustainRangeEnd != -1)
                    {
                        adsr.Sustain = new Range(sustainRangeStart, sustainRangeEnd);
                    }

                    // Decay fills the gap from the attack end to the sustain start. Without a
                    // sustain range it fills the gap to the release start instead. In both cases
                    // the attack must end strictly before the next range begins.
                    if (adsr.Attack != null && adsr.Sustain != null && adsr.Attack.End < adsr.Sustain.Start)
                    {
                        adsr.Decay = new Range(adsr.Attack.End, adsr.Sustain.Start);
                    }
                }
                else
                {
                    if (adsr.Attack != null && adsr.Release!=null && adsr.Attack.End < adsr.Release.Start)
                    {
                        adsr.Decay = new Range(adsr.Attack.End, adsr.Release.Start);
                    }
                }
            }

            return adsr;
        }
        private void ExecuteExportAllEnv()
        {
            // Without a current IDB there is nothing to export.
            if (_currentIdb == null)
            {
                return;
            }
            string dir = _projectService.GetIdbFileDirectory();
            // The output folder is named after the IDB file with an "_Env" suffix and placed in
            // the IDB file directory.
            string outputFolderName = Path.GetFileNameWithoutExtension(_currentIdb.FilePath) + "_Env";
            string outputDir = Path.Combine(dir, outputFolderName);

            // An existing output folder is deleted first so no old envelope files remain. A failed
            // delete is ignored, and CreateDirectory then simply keeps the existing folder.
            if (Directory.Exists(outputDir))
            {
                try { Directory.Delete(outputDir, true); } catch (Exception) { }
            }
            Directory.CreateDirectory(outputDir);


            foreach (var ins in _currentIdb.Instruments)
            {
                List<string> envFileNameList = new List<string>();//防止重命名

                foreach (var ps in ins.PitchSections)
                {
                    if (ps.SourceFile != null)
                    {
                        // Envelope file names come from the WAV name. Pitch sections that share a
                        // WAV file name, in any instrument, write the same two paths, and the last
                        // one written remains.
                        string wavFileName = Path.GetFileNameWithoutExtension(ps.SourceFile.FilePath);
                        string ev1FileName = wavFileName + ".ev1";
                        string ev2FileName = wavFileName + ".ev2";
                        if (!envFileNameList.Contains(ev1FileName))
                        {
                            envFileNameList.Add(ev1FileName);
                        }
                        if (!envFileNameList.Contains(ev2FileName))
                        {
                            envFileNameList.Add(ev2FileName);
                        }
                        string ev1File = Path.Combine(outputDir, ev1FileName);
                        string ev2File = Path.Combine(outputDir, ev2FileName);

                        List<INode> nodes1 = new List<INode>();
                        foreach (INode node in ps.OriginalAmplitudeNodes)
                        {
                            // x turns the node's sample position into milliseconds by dividing by
                            // the sample rate and multiplying by 1000.
                            double x = node.Abscissa / ps.SourceFile.SampleRate * 1000;
                            double y = WavUtility.SampleValueToPercentage(node.Ordinate);
                            // A fractional percentage is rounded half away from zero, so 49.5
                            // becomes 50. Values are then clamped to 0–200 for this original
                            // envelope.
                            if (y % 1 != 0)
                            {
                                y = Math.Round(y, MidpointRounding.AwayFromZero);
                            }
                            if (y < 0)
                            {
                                y = 0;
                            }
                            else if (y > 200)
                            {
                                y = 200;
                            }
                            INode nodet = null;
                            // The node kind is kept: curve nodes stay curve nodes, and everything
                            // else becomes a line node.
                            if (node is CurveNode)
                            {
                                nodet = new CurveNode(x, y);
                            }
                            else
                            {
                                nodet = new LineNode(x, y);
                            }

                            if (nodet != null)
                            {
                                nodes1.Add(nodet);
                            }
                        }
                        ADSR adsr = null;
                        // The .ev1 file holds the original amplitude envelope and carries no ADSR
                        // ranges.
                        _projectService.ExportAdsrEnvFile(ev1File, ps.SourceFile, nodes1, adsr);

                        List<INode> nodes2 = new List<INode>();
                        foreach (INode node in ps.SynthesizeAmplitudeNodes)
                        {
                            double x = node.Abscissa / ps.SourceFile.SampleRate * 1000;
                            double y = WavUtility.SampleValueToPercentage(node.Ordinate);
                            if (y % 1 != 0)
                            {
                                y = Math.Round(y, MidpointRounding.AwayFromZero);
                            }
                            if (y < 0)
                            {
                                y = 0;
                            }
                            else if (y > 100)
                            {
                                // The synthesis envelope is clamped to 0–100, half the range
                                // allowed for the original envelope.
                                y = 100;
                            }
                            INode nodet = null;
                            if (node is CurveNode)
                            {
                                nodet = new CurveNode(x, y);
                            }
                            else
                            {
                                nodet = new LineNode(x, y);
                            }

                            if (nodet != null)
                            {
                                nodes2.Add(nodet);
                            }
                        }
                        // The .ev2 file holds the synthesis envelope together with the index
                        // ranges computed by GetADSR.
                        adsr = GetADSR(ps);
                        _projectService.ExportAdsrEnvFile(ev2File, ps.SourceFile, nodes2, adsr);
                    }
                }
            }
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// 设置TreeViewItem节点闭合或展开
        /// </summary>
        /// <param name="treeViewItem">
        /// <para>TreeViewItem节点</para>
        /// </param>
        /// <param name="isExpand">
        /// <para>闭合或展开</para>
        /// </param>
        private void SetTreeViewItemIsExpanded(TreeViewItem treeViewItem, bool isExpand)
        {
            // The item is expanded or collapsed first, then each child that has a generated
            // container is handled recursively. ContainerFromIndex returns null for children whose
            // containers have not been generated, and those children are skipped.
            treeViewItem.IsExpanded = isExpand;
            for (int i = 0; i < treeViewItem.Items.Count; i++)
            {
                TreeViewItem childTreeItem = treeViewItem.ItemContainerGenerator.ContainerFromIndex(i)
                    as TreeViewItem;
                if (childTreeItem != null)
                {
                    childTreeItem.IsExpanded = isExpand;
                    if (childTreeItem.Items.Count > 0)
                    {
                        this.SetTreeViewItemIsExpanded(childTreeItem, isExpand);
                    }
                }
            }
        }

        /// <summary>
        /// 设置TreeView节点闭合或展开
        /// </summary>
        /// <param name="treeView">
        /// <para>TreeView对象</para>
        /// </param>
        /// <param name="isExpand">
        /// <para>闭合或展开</para>
        /// </param>
        private void SetTreeViewNodeIsExpand(TreeView treeView, bool isExpand)
        {
            // Only the root items' containers are passed to the recursive helper; deeper levels
            // are reached through it.
            if (treeView == null)
            {
                return;
            }

            for (int i = 0; i < treeView.Items.Count; i++)
            {
                TreeViewItem treeViewItem = treeView.ItemContainerGenerator.ContainerFromIndex(i)
                    as TreeViewItem;
                if (treeViewItem != null)
                {
                    this.SetTreeViewItemIsExpanded(treeViewItem, isExpand);
                }
            }
        }

        /// <summary>
        /// 折叠所有节点
        /// </summary>
        /// <param name="treeView">
        /// <para>TreeView对象</para>
        /// </param>
        private void ExecuteCollapseAll(TreeView treeView)
        {
            if (treeView == null)
            {
                return;
            }

            // Collapsing reuses the recursive walk with false.
            this.SetTreeViewNodeIsExpand(treeView, false);
        }

        /// <summary>
        /// 展开所有节点
        /// </summary>
        /// <param name="treeView">
        /// <para>TreeView对象</para>
        /// </param>
        private void ExecuteExpandAll(TreeView treeView)
        {
            if (treeView == null)
            {
                return;
            }

            // Expanding reuses the recursive walk with true.
            this.SetTreeViewNodeIsExpand(treeView, true);
        }

        /// <summary>
        /// 设置右键菜单项为可用或不可用
        /// </summary>
        /// <param name="contextMenu">
        /// <para>右键菜单</para>
        /// </param>
        /// <param name="menuItemName">
        /// <para>菜单项名称</para>
        /// </param>
        /// <param name="isEnabled">
        /// <para>是否可用</para>
        /// </param>
        /// <returns>
        /// <para>是否设置成功</para>
        /// </returns>
        private bool SetMenuItemIsEnabled(ContextMenu contextMenu, string menuItemName, bool isEnabled)
        {
            // Only the menu's top-level items are searched. Entries that are not MenuItems, such
            // as separators, are skipped. The first item with a matching Name is changed and the
            // search stops, and the result is false when no item matched.
            bool rlt = false;

            foreach (object item in contextMenu.Items)
            {
                MenuItem menuItem = item as MenuItem;
                if (menuItem != null && menuItem.Name == menuItemName)
                {
                    rlt = true;
                    menuItem.IsEnabled = isEnabled;
                    break;
                }
            }

            return rlt;
        }
        #endregion

    }
}
