/*
 * Builds the inputs for a QMD package and runs the background work that creates a new project on
 * disk. Each selected MIDI file, whether standalone or inside a pack, is copied into a temp
 * directory and rewritten with its track key and volume settings, its reserved channels and its
 * instrument replacements. GetQmdConvertSettings2 returns those paths along with a chip
 * configuration. That configuration is built from the current demo setting, and the project's
 * other demo settings are attached to it by chip family. GenerateQmdFile then packs the MIDI
 * files, IDB and config into one file. The new-project worker loads or creates the IDB, adjusts
 * its encode algorithms, lays out the project folders and saves the project file, and its
 * completion handler publishes the result through ProjectLoaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Windows;
using System.IO.Compression;

using Nyquest.Audio.Midi;
using Nyquest.Core;
using Nyquest.QFile;
using Nyquest.MIDIConverter.Core;

using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;


using IcSeries = Q_Midi.IcSeries;
using Nyquest.Bin;
using System.ComponentModel;
using System.Timers;
using System.Xml.Linq;
using GalaSoft.MvvmLight.Threading;
using QMelody;
using Q_Midi.WCFService;
using System.Xml.Serialization;
using Nyquest.Tools;
using Q_Midi.SharedComponent;

namespace Q_Midi.Model
{
    using MidiFile = Nyquest.Audio.Midi.NormalMidiFile;

    public partial class QMidiProjectService
    {
        #region Get Qmd Convert Setting
        /// <summary>
        /// Copies one MIDI file into midTempDirectory, applies the project's edits to the copy, and
        /// returns the copy's path. The source file is never written. The edits come from the
        /// MidFile model: keys and volumes from its tracks, patch replacements and converted flags
        /// from its channels, and note-on data from its MidiDataBase.
        /// </summary>
        private string GenerateConvertMidFile(MidFile midFile, string midTempDirectory)
        {
            string convertMidFile = string.Empty;

            // The copy is named only by the source file name and overwrites any existing file. Two
            // selected files that share a name in different folders therefore end up at the same
            // temp path, and the later copy wins.
            string fileName = System.IO.Path.GetFileName(midFile.FilePath);
            convertMidFile = System.IO.Path.Combine(midTempDirectory, fileName);

            System.IO.File.Copy(midFile.FilePath, convertMidFile, true);
            MidiFile tempMidFile = new MidiFile(convertMidFile);

            // Both dictionaries are keyed by track number. Dictionary.Add throws if two tracks
            // report the same number.
            Dictionary<int, int> keyList = new Dictionary<int, int>();
            Dictionary<int, int> volumeList = new Dictionary<int, int>();
            foreach (MidTrack midTrack in midFile.MidiTracks)
            {
                // A key of zero means no transposition, so only tracks with a nonzero key go into
                // the KeyAdjustment.
                if ((midTrack.Key != 0))
                {
                    keyList.Add(midTrack.Number, midTrack.Key);
                }

                // Every track adds a volume entry, so volumeList is empty only when the file has
                // no tracks.
                volumeList.Add(midTrack.Number, midTrack.Volume);
            }

            List<IMidiModify> modifies = new List<IMidiModify>();
            if (keyList.Count > 0)
            {
                KeyAdjustment keyAdjustment = new KeyAdjustment(keyList);
                modifies.Add(keyAdjustment);
            }

            if (volumeList.Count > 0)
            {
                VolumeChange volumeChange = new VolumeChange(false, volumeList);
                modifies.Add(volumeChange);
            }

            // Maps each channel number to its list of original-to-new patch pairs. The list is
            // handed to InstrumentReplacement with ModifyMidiEventBy.Place.
            Dictionary<int, List<InstReplaceInfo>> replaceInfo = new Dictionary<int, List<InstReplaceInfo>>();
            foreach (MidChannel midChannel in midFile.MidiChannels)
            {
                List<InstReplaceInfo> instReplaceInfos = new List<InstReplaceInfo>();
                foreach (MidPatchChange midPatchChange in midChannel.MidPatchChanges)
                {
                    // Only targets inside the MIDI program range 0 to 127 are kept. A NewPatch of
                    // -1 or 128 is dropped without notice.
                    if (midPatchChange.NewPatch < 0 || midPatchChange.NewPatch > 127) { continue; }
                    InstReplaceInfo instReplaceInfo = new InstReplaceInfo(midPatchChange.OriginalPatch, midPatchChange.NewPatch);
                    instReplaceInfos.Add(instReplaceInfo);
                }

                // Channels whose patch changes were all filtered out get no entry, so replaceInfo
                // holds only channels with real replacements.
                if (instReplaceInfos.Count > 0)
                {
                    replaceInfo.Add(midChannel.Number, instReplaceInfos);
                }
            }

            // Collects the channel numbers passed to ReserveTrackChannel.
            List<int> converteds = new List<int>();

            // When the channel model and the note-on table have the same count, the list is
            // exactly the channels flagged IsConverted. Otherwise it starts from every channel
            // that has note-on events and removes those the model marks as not converted. Example:
            // note-on keys 0, 1 and 9 with model channels 0 (converted) and 9 (not converted) give
            // counts 2 and 3. The list starts as 0, 1, 9, loses 9, and ends as 0, 1, so channel 1
            // stays even though the model has no entry for it.
            if (midFile.MidiChannels.Count == midFile.MidiDataBase.NoteOnEventsByChannel.Count)
            {
                foreach (MidChannel midChannel in midFile.MidiChannels)
                {
                    if (midChannel.IsConverted)
                    {
                        converteds.Add(midChannel.Number);
                    }
                }
            }
            else
            {
                foreach (var item in midFile.MidiDataBase.NoteOnEventsByChannel)
                {
                    converteds.Add(item.Key);
                }

                foreach (MidChannel midChannel in midFile.MidiChannels)
                {
                    if (!midChannel.IsConverted
                      && converteds.Contains(midChannel.Number))
                    {
                        converteds.Remove(midChannel.Number);
                    }
                }
            }
            // This modifier is added unconditionally, even with an empty channel list. That makes
            // modifies non-empty from here on.
            modifies.Add(new ReserveTrackChannel(ModifyMidiEventBy.Channel, converteds));

            if (replaceInfo.Count > 0)
            {
                InstrumentReplacement instrumentReplacement = new InstrumentReplacement(ModifyMidiEventBy.Place, replaceInfo);
                modifies.Add(instrumentReplacement);
            }

            // Because of the ReserveTrackChannel entry this branch always runs. If MidiModify
            // returns null, the unmodified copy stays on disk and its path is still returned.
            if (modifies.Count > 0)
            {
                MidiFile newFile = tempMidFile.MidiModify(modifies);
                if (newFile != null)
                {
                    // The modified file is saved over the same temp copy, so the returned path
                    // holds the edited MIDI data.
                    newFile.SaveMidi(convertMidFile);
                    newFile = null;
                }
            }
            return convertMidFile;
        }
        /// <summary>
        /// Converts every selected MIDI file and returns a chip configuration for the current demo
        /// setting, or null when there is none or its type is not one of the five handled. The
        /// converted paths are returned through convertMidFiles, in the same order they are passed
        /// to each per-chip config builder.
        /// </summary>
        private AbstractQMidiConfig GetQmdConvertSettings2(out List<string> convertMidFiles)
        {
            convertMidFiles = new List<string>();

            // The temp directory is created on demand. It is recorded once in _midTempDirectories,
            // and the Contains check keeps repeated calls from adding duplicates.
            string midTempDirectory = AppUtility.GetTempDirectory();
            if (!Directory.Exists(midTempDirectory))
            {
                Directory.CreateDirectory(midTempDirectory);
            }

            if (!_midTempDirectories.Contains(midTempDirectory))
            {
                _midTempDirectories.Add(midTempDirectory);
            }

            // Order of the output list: selected standalone files first, then selected files of
            // each pack in pack order.
            foreach (MidFile midFile in _currentProject.MidFiles)
            {
                if (midFile.IsSelected)
                {
                    string convertMidFile = GenerateConvertMidFile(midFile, midTempDirectory);
                    convertMidFiles.Add(convertMidFile);
                }
            }

            foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
            {
                foreach (MidFile midFile in midPackFile.MidFiles)
                {
                    if (midFile.IsSelected)
                    {
                        string convertMidFile = GenerateConvertMidFile(midFile, midTempDirectory);
                        convertMidFiles.Add(convertMidFile);
                    }
                }
            }

            // An empty string stands for "no IDB" when the project has no current IDB or its file
            // is missing on disk. Every config builder below receives this same value.
            string idbFile = string.Empty;
            if (_currentProject.CurrentIdbFile != null &&
                System.IO.File.Exists(_currentProject.CurrentIdbFile.FilePath))
            {
                idbFile = _currentProject.CurrentIdbFile.FilePath;
            }

            // The current setting's type picks the main config. The other demo settings then
            // become entries in its OtherOptions, keyed by ChipFamily. The branches differ in
            // iteration direction and in how NY7 entries are chosen, so changes to one branch do
            // not carry over to the others.
            if (_currentProject.DemoSettings.Current != null)
            {
                if (_currentProject.DemoSettings.Current is Nx1DemoSetting)
                {
                    Nx1DemoSetting nx1DemoSetting = _currentProject.DemoSettings.Current as Nx1DemoSetting;
                    NX1QMidiConfig nx1Settings = GetNx1QMidiConfig(nx1DemoSetting, convertMidFiles, idbFile);
                    // With an NX1 main config the settings are walked front to back, and the
                    // current NX1 setting is skipped only because no branch here matches
                    // Nx1DemoSetting.
                    foreach (var curDemoSetting in _currentProject.DemoSettings)
                    {
                        if (curDemoSetting is Ny5PlusDemoSetting)
                        {
                            Ny5PlusDemoSetting ny5PlusDemoSetting = curDemoSetting as Ny5PlusDemoSetting;
                            NY5PlusQMidiConfig _ny5PlusSettings = GetNy5PlusQMidiConfig(ny5PlusDemoSetting, convertMidFiles, idbFile);
                            nx1Settings.OtherOptions.Add(ChipFamily.NY5Plus, _ny5PlusSettings);
                        }
                        else if (curDemoSetting is Ny6DemoSetting)
                        {
                            Ny6DemoSetting ny6DemoSetting = curDemoSetting as Ny6DemoSetting;
                            NY6QMidiConfig ny6Settings = GetNy6QMidiConfig(ny6DemoSetting, convertMidFiles, idbFile);
                            nx1Settings.OtherOptions.Add(ChipFamily.NY6, ny6Settings);
                        }
                        else if (curDemoSetting is Ny7aDemoSetting)
                        {
                            Ny7aDemoSetting ny7aDemoSetting = curDemoSetting as Ny7aDemoSetting;

                            // NY7A and NY7B/C share the single ChipFamily.NY7 key, so whichever of
                            // the two comes first in the list supplies it.
                            if (!nx1Settings.OtherOptions.ContainsKey(ChipFamily.NY7))
                            {
                                NY7QMidiConfig ny7Settings1 = GetNy7aQMidiConfig(ny7aDemoSetting, convertMidFiles, idbFile);
                                nx1Settings.OtherOptions.Add(ChipFamily.NY7, ny7Settings1);
                            }
                        }
                        else if (curDemoSetting is Ny7bcDemoSetting)
                        {
                            Ny7bcDemoSetting ny7bcDemoSetting = curDemoSetting as Ny7bcDemoSetting;
                            if (!nx1Settings.OtherOptions.ContainsKey(ChipFamily.NY7))
                            {
                                NY7QMidiConfig ny7Settings2 = GetNy7bcQMidiConfig(ny7bcDemoSetting, convertMidFiles, idbFile);
                                nx1Settings.OtherOptions.Add(ChipFamily.NY7, ny7Settings2);
                            }
                        }
                    }

                    return nx1Settings;
                }
                else if (_currentProject.DemoSettings.Current is Ny5PlusDemoSetting)
                {
                    Ny5PlusDemoSetting ny5PlusDemoSetting = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                    NY5PlusQMidiConfig ny5plusSettings = GetNy5PlusQMidiConfig(ny5PlusDemoSetting, convertMidFiles, idbFile);


                    // The list is walked from the end, so among NY7 variants the one nearest the
                    // end claims the NY7 key. Example: settings NX1, NY5Plus (current), NY7A,
                    // NY7B/C with _prevChipSeries None. The NY7B/C setting is visited first and
                    // stored, and NY7A is then rejected by the ContainsKey check.
                    for (int i = _currentProject.DemoSettings.Count - 1; i >= 0; i--)
                    {
                        IDemoSetting curDemoSetting = _currentProject.DemoSettings[i];
                        // This is a reference comparison with Current, so only that exact setting
                        // object is excluded. Any other NY5Plus setting falls through, because no
                        // branch matches its type.
                        if (curDemoSetting != _currentProject.DemoSettings.Current)
                        {
                            if (curDemoSetting is Nx1DemoSetting)
                            {
                                Nx1DemoSetting nx1DemoSetting = curDemoSetting as Nx1DemoSetting;
                                NX1QMidiConfig nx1Settings = GetNx1QMidiConfig(nx1DemoSetting, convertMidFiles, idbFile);
                                ny5plusSettings.OtherOptions.Add(ChipFamily.Nx1, nx1Settings);
                            }
                            else if (curDemoSetting is Ny6DemoSetting)
                            {
                                Ny6DemoSetting ny6DemoSetting = curDemoSetting as Ny6DemoSetting;
                                NY6QMidiConfig ny6Settings = GetNy6QMidiConfig(ny6DemoSetting, convertMidFiles, idbFile);
                                ny5plusSettings.OtherOptions.Add(ChipFamily.NY6, ny6Settings);
                            }
                            else if (curDemoSetting is Ny7aDemoSetting)
                            {
                                // An NY7 variant is used only when no previous chip series is
                                // recorded or when it matches the recorded one. With
                                // _prevChipSeries NY7A, an NY7B/C setting is never attached.
                                if (_prevChipSeries == ChipSeriesEnum.None ||
                                    _prevChipSeries == ChipSeriesEnum.NY7A)
                                {
                                    Ny7aDemoSetting ny7aDemoSetting = curDemoSetting as Ny7aDemoSetting;

                                    if (!ny5plusSettings.OtherOptions.ContainsKey(ChipFamily.NY7))
                                    {
                                        NY7QMidiConfig ny7Settings = GetNy7aQMidiConfig(ny7aDemoSetting, convertMidFiles, idbFile);
                                        ny5plusSettings.OtherOptions.Add(ChipFamily.NY7, ny7Settings);
                                    }
                                }
                            }
                            else if (curDemoSetting is Ny7bcDemoSetting)
                            {
                                if (_prevChipSeries == ChipSeriesEnum.None ||
                                    _prevChipSeries == ChipSeriesEnum.NY7B_C)
                                {
                                    Ny7bcDemoSetting ny7bcDemoSetting = curDemoSetting as Ny7bcDemoSetting;

                                    if (!ny5plusSettings.OtherOptions.ContainsKey(ChipFamily.NY7))
                                    {
                                        NY7QMidiConfig ny7Settings = GetNy7bcQMidiConfig(ny7bcDemoSetting, convertMidFiles, idbFile);
                                        ny5plusSettings.OtherOptions.Add(ChipFamily.NY7, ny7Settings);
                                    }
                                }
                            }
                        }
                    }

                    return ny5plusSettings;
                }
                else if (_currentProject.DemoSettings.Current is Ny6DemoSetting)
                {
                    Ny6DemoSetting ny6DemoSetting = _currentProject.DemoSettings.Current as Ny6DemoSetting;
                    NY6QMidiConfig ny6Settings = GetNy6QMidiConfig(ny6DemoSetting, convertMidFiles, idbFile);

                    // Same reverse walk, Current exclusion and _prevChipSeries filter as the
                    // NY5Plus branch, with NX1 and NY5Plus configs attached instead of NY6.
                    for (int i = _currentProject.DemoSettings.Count - 1; i >= 0; i--)
                    {
                        IDemoSetting curDemoSetting = _currentProject.DemoSettings[i];
                        if (curDemoSetting != _currentProject.DemoSettings.Current)
                        {
                            if (curDemoSetting is Nx1DemoSetting)
                            {
                                Nx1DemoSetting nx1DemoSetting = curDemoSetting as Nx1DemoSetting;
                                NX1QMidiConfig nx1Settings = GetNx1QMidiConfig(nx1DemoSetting, convertMidFiles, idbFile);
                                ny6Settings.OtherOptions.Add(ChipFamily.Nx1, nx1Settings);
                            }
                            else if (curDemoSetting is Ny5PlusDemoSetting)
                            {
                                Ny5PlusDemoSetting ny5PlusDemoSetting = curDemoSetting as Ny5PlusDemoSetting;
                                NY5PlusQMidiConfig ny5plusSettings = GetNy5PlusQMidiConfig(ny5PlusDemoSetting, convertMidFiles, idbFile);
                                ny6Settings.OtherOptions.Add(ChipFamily.NY5Plus, ny5plusSettings);
                            }
                            else if (curDemoSetting is Ny7aDemoSetting)
                            {
                                if (_prevChipSeries == ChipSeriesEnum.None ||
                                    _prevChipSeries == ChipSeriesEnum.NY7A)
                                {
                                    Ny7aDemoSetting ny7aDemoSetting = curDemoSetting as Ny7aDemoSetting;

                                    if (!ny6Settings.OtherOptions.ContainsKey(ChipFamily.NY7))
                                    {
                                        NY7QMidiConfig ny7Settings = GetNy7aQMidiConfig(ny7aDemoSetting, convertMidFiles, idbFile);
                                        ny6Settings.OtherOptions.Add(ChipFamily.NY7, ny7Settings);
                                    }
                                }
                            }
                            else if (curDemoSetting is Ny7bcDemoSetting)
                            {
                                if (_prevChipSeries == ChipSeriesEnum.None ||
                                    _prevChipSeries == ChipSeriesEnum.NY7B_C)
                                {
                                    Ny7bcDemoSetting ny7bcDemoSetting = curDemoSetting as Ny7bcDemoSetting;

                                    if (!ny6Settings.OtherOptions.ContainsKey(ChipFamily.NY7))
                                    {
                                        NY7QMidiConfig ny7Settings = GetNy7bcQMidiConfig(ny7bcDemoSetting, convertMidFiles, idbFile);
                                        ny6Settings.OtherOptions.Add(ChipFamily.NY7, ny7Settings);
                                    }
                                }
                            }
                        }
                    }
                    return ny6Settings;
                }
                else if (_currentProject.DemoSettings.Current is Ny7aDemoSetting)
                {
                    Ny7aDemoSetting ny7aDemoSetting = _currentProject.DemoSettings.Current as Ny7aDemoSetting;
                    NY7QMidiConfig ny7Settings = GetNy7aQMidiConfig(ny7aDemoSetting, convertMidFiles, idbFile);
                    // With an NY7 main config, no other NY7 variant is attached, because neither
                    // NY7 setting type has a branch in this loop. The current setting itself is
                    // skipped for the same reason.
                    foreach (var curDemoSetting in _currentProject.DemoSettings)
                    {
                        if (curDemoSetting is Nx1DemoSetting)
                        {
                            Nx1DemoSetting nx1DemoSetting = curDemoSetting as Nx1DemoSetting;
                            NX1QMidiConfig nx1Settings = GetNx1QMidiConfig(nx1DemoSetting, convertMidFiles, idbFile);
                            ny7Settings.OtherOptions.Add(ChipFamily.Nx1, nx1Settings);
                        }
                        else if (curDemoSetting is Ny5PlusDemoSetting)
                        {
                            Ny5PlusDemoSetting ny5PlusDemoSetting = curDemoSetting as Ny5PlusDemoSetting;
                            NY5PlusQMidiConfig ny5plusSettings = GetNy5PlusQMidiConfig(ny5PlusDemoSetting, convertMidFiles, idbFile);
                            ny7Settings.OtherOptions.Add(ChipFamily.NY5Plus, ny5plusSettings);
                        }
                        else if (curDemoSetting is Ny6DemoSetting)
                        {
                            Ny6DemoSetting ny6DemoSetting = curDemoSetting as Ny6DemoSetting;
                            NY6QMidiConfig ny6Settings = GetNy6QMidiConfig(ny6DemoSetting, convertMidFiles, idbFile);
                            ny7Settings.OtherOptions.Add(ChipFamily.NY6, ny6Settings);
                        }
                    }
                    return ny7Settings;
                }
                else if (_currentProject.DemoSettings.Current is Ny7bcDemoSetting)
                {
                    Ny7bcDemoSetting ny7bcDemoSetting = _currentProject.DemoSettings.Current as Ny7bcDemoSetting;
                    NY7QMidiConfig ny7Settings = GetNy7bcQMidiConfig(ny7bcDemoSetting, convertMidFiles, idbFile);
                    foreach (var curDemoSetting in _currentProject.DemoSettings)
                    {
                        if (curDemoSetting is Nx1DemoSetting)
                        {
                            Nx1DemoSetting nx1DemoSetting = curDemoSetting as Nx1DemoSetting;
                            NX1QMidiConfig nx1Settings = GetNx1QMidiConfig(nx1DemoSetting, convertMidFiles, idbFile);
                            ny7Settings.OtherOptions.Add(ChipFamily.Nx1, nx1Settings);
                        }
                        else if (curDemoSetting is Ny5PlusDemoSetting)
                        {
                            Ny5PlusDemoSetting ny5PlusDemoSetting = curDemoSetting as Ny5PlusDemoSetting;
                            NY5PlusQMidiConfig ny5plusSettings = GetNy5PlusQMidiConfig(ny5PlusDemoSetting, convertMidFiles, idbFile);
                            ny7Settings.OtherOptions.Add(ChipFamily.NY5Plus, ny5plusSettings);
                        }
                        else if (curDemoSetting is Ny6DemoSetting)
                        {
                            Ny6DemoSetting ny6DemoSetting = curDemoSetting as Ny6DemoSetting;
                            NY6QMidiConfig ny6Settings = GetNy6QMidiConfig(ny6DemoSetting, convertMidFiles, idbFile);
                            ny7Settings.OtherOptions.Add(ChipFamily.NY6, ny6Settings);
                        }
                    }
                    return ny7Settings;
                }

            }
            // Reached when there is no current demo setting or its type matches none of the five
            // branches. The converted MIDI paths are still returned through the out parameter.
            return null;
        }
        /// <summary>
        /// Writes a QMD package at qmdFile from the given MIDI paths, IDB path and config path.
        /// </summary>
        private void GenerateQmdFile(List<string> midFiles, string idbFile, string configFile,
            string qmdFile, bool pcm8Used = false, bool isNy5PlusReducedMidProject = false)
        {
            // Package member order is all MIDI files, then the IDB, then the config file.
            List<string> list = new List<string>();
            list.AddRange(midFiles);
            list.Add(idbFile);
            list.Add(configFile);

            QmdFile qmd = new QmdFile(list);
            // pcm8Used takes precedence: it forces version 2 even for a reduced NY5Plus project.
            // With both flags false, FormatVersion keeps whatever QmdFile sets by default.
            if (pcm8Used)
                qmd.FormatVersion = 2;
            else if (isNy5PlusReducedMidProject)
                qmd.FormatVersion = 1;
            (new QmdFileWriter(qmdFile, qmd)).Close();

            // Forces a full garbage collection after each package write.
            GC.Collect();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets both the formatting culture and the UI culture, for the calling thread only. Any
        /// language other than the two Chinese variants maps to en-US.
        /// </summary>
        private void SetThreadCulture(LanguageType type)
        {
            if (type == LanguageType.SimplifiedChinese)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("zh-CN");
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("zh-CN");
            }
            else if (type == LanguageType.TraditionalChinese)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("zh-TW");
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("zh-TW");
            }
            else
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            }
        }
        #endregion

        #region NewProjectBackground Event

        /// <summary>
        /// 創建新的專案 ＢＫ
        /// </summary>
        private void NewProjectBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker runs on a thread other than the UI thread, so the UI language is applied
            // here first. Culture-dependent work done during the job then follows it.
            SetThreadCulture(UiService.LanguageType);

            // The argument must be a ProjectEventArgs that carries the project. A null here
            // throws, and BackgroundWorker hands that exception to RunWorkerCompleted as e.Error.
            ProjectEventArgs newProjectEventArgs = e.Argument as ProjectEventArgs;
            QMidiProject project = newProjectEventArgs.Project;
            _newProjectBackgroundWorker.ReportProgress(10);
            IcSeries icSeries = GetIcSeries(project.DemoSettings.Current);
            // NY8L projects skip all IDB handling here and later get env and instrument folders
            // instead of an IDB folder.
            if (icSeries != IcSeries.NY8L)
            {
                List<string> defaultNonOfficialIdbFiles = GetDefaultIdbPaths();

                // Three cases: an IDB path whose file exists is opened and adjusted, a missing
                // file is created fresh, and a null CurrentIdbFile leaves the project without an
                // IDB.
                if (project.CurrentIdbFile != null &&
                    System.IO.File.Exists(project.CurrentIdbFile.FilePath))
                {
                    IdbFile newIdbFile = OpenNewIdbFile(project.CurrentIdbFile.FilePath);
                    // A failed open ends the job with a new ProjectEventArgs that carries one
                    // error message. The completion handler treats it as a failure because it is
                    // not a QMidiProject.
                    if (newIdbFile == null)
                    {
                        ProjectEventArgs args = new ProjectEventArgs();
                        var message = MessageService.GetMessage(MessageCode.OpenIdbFail);
                        Message msg = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(MessageCode.OpenIdbFail) };
                        args.Messages.Add(msg);
                        e.Result = args;
                        return;
                    }
                    // Compatibility problems are returned by reusing the incoming args with
                    // Project cleared, so no project reaches the completion handler.
                    List<Message> messages = CanAddIdb(project.DemoSettings.Current, newIdbFile);
                    if (messages != null && messages.Count > 0)
                    {
                        newProjectEventArgs.Messages = messages;
                        newProjectEventArgs.Project = null;
                        e.Result = newProjectEventArgs;
                        return;
                    }

                    CorrectPitchRangeByIcSeries(newIdbFile, project.DemoSettings.Current);
                    _newProjectBackgroundWorker.ReportProgress(40);

                    _newProjectBackgroundWorker.ReportProgress(50);
                    // MessageBox.Show is modal, so this notice blocks the worker until the user
                    // closes it. Bundled default IDBs never trigger it.
                    if (newIdbFile.IsNeedUpgrade)
                    {
                        if (!defaultNonOfficialIdbFiles.Contains(project.CurrentIdbFile.FilePath))
                        {
                            string[] parameters = { Path.GetFileName(project.CurrentIdbFile.FilePath), "Q-MIDI" };
                            System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(MessageCode.UpgradeIdb, parameters), "Q-MIDI", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        }
                    }
                    // Replaces the first IDB slot in place, so IdbFiles must already hold at least
                    // one entry. CurrentIdbFile is re-pointed at the same object.
                    project.IdbFiles[0] = newIdbFile;
                    project.CurrentIdbFile = project.IdbFiles[0];

                    // When the IDB declares no encode algorithms, one series is assumed from
                    // GetCurrentDemoSetting(). Any setting that is not NX1, NY5Plus or NY6 counts
                    // as NY7.
                    List<IcSeries> encodeAlgorithmIcSeries = GetEncodeAlgorithms(project.CurrentIdbFile);
                    if (encodeAlgorithmIcSeries.Count == 0)
                    {
                        IDemoSetting demoSetting = GetCurrentDemoSetting();
                        if (demoSetting is Nx1DemoSetting)
                        {
                            encodeAlgorithmIcSeries.Add(IcSeries.NX1);
                        }
                        else if (demoSetting is Ny5PlusDemoSetting)
                        {
                            encodeAlgorithmIcSeries.Add(IcSeries.NY5Plus);
                        }
                        else if (demoSetting is Ny6DemoSetting)
                        {
                            encodeAlgorithmIcSeries.Add(IcSeries.NY6);
                        }
                        else
                        {
                            encodeAlgorithmIcSeries.Add(IcSeries.NY7);
                        }
                    }

                    var tagetDemoSetting = project.DemoSettings.Current;
                    // For bundled default IDBs, every pitch section, percussion timbre and applied
                    // timbre gets a fresh algorithm object for the target chip. This happens only
                    // for NX1 and NY5Plus targets, and other targets leave these IDBs untouched.
                    if (defaultNonOfficialIdbFiles.Contains(project.CurrentIdbFile.FilePath))
                    {
                        foreach (var instrument in project.CurrentIdbFile.Instruments)
                        {
                            foreach (var pitchSection in instrument.PitchSections)
                            {
                                if (tagetDemoSetting is Nx1DemoSetting)
                                {
                                    pitchSection.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                }
                                else if (tagetDemoSetting is Ny5PlusDemoSetting)
                                {
                                    pitchSection.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                }
                            }
                        }

                        foreach (var percussion in project.CurrentIdbFile.Percussions)
                        {
                            foreach (var timbre in percussion.Timbres)
                            {
                                if (tagetDemoSetting is Nx1DemoSetting)
                                {
                                    timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                }
                                else if (tagetDemoSetting is Ny5PlusDemoSetting)
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                }
                            }
                            if (percussion.ApplyTimbre != null)
                            {
                                if (tagetDemoSetting is Nx1DemoSetting)
                                {
                                    percussion.ApplyTimbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                }
                                else if (tagetDemoSetting is Ny5PlusDemoSetting)
                                {
                                    percussion.ApplyTimbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                }
                            }
                        }
                    }
                    else
                    {
                        // For other IDBs, the target series is derived from the demo setting,
                        // defaulting to NY7. PCM is set only when the IDB does not already list
                        // that series. Example: an NY6 project whose IDB lists only NX1 gets PCM
                        // for NY6.
                        IcSeries icSeres = IcSeries.NY7;
                        if (tagetDemoSetting is Nx1DemoSetting)
                        {
                            icSeres = IcSeries.NX1;
                        }
                        else if (tagetDemoSetting is Ny5PlusDemoSetting)
                        {
                            icSeres = IcSeries.NY5Plus;
                        }
                        else if (tagetDemoSetting is Ny6DemoSetting)
                        {
                            icSeres = IcSeries.NY6;
                        }
                        if (!encodeAlgorithmIcSeries.Contains(icSeres))
                        {
                            SetIdbFileEncodeAlgorithm(project.CurrentIdbFile, icSeres, EncodeAlgorithm.PCM);
                        }
                    }



                    // For NY5Plus projects this runs after the steps above and overrides them.
                    // Every pitch section and percussion timbre ends with an ADPCM5 head and a PCM
                    // tail. ApplyTimbre entries are not touched here.
                    if (icSeries == IcSeries.NY5Plus)
                    {
                        foreach (var inst in newIdbFile.Instruments)
                        {
                            foreach (var ps in inst.PitchSections)
                            {
                                if (ps.Ny5PlusEncodeAlgorithm == null)
                                {
                                    ps.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                }
                                ps.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                ps.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                            }
                        }
                        foreach (var percu in newIdbFile.Percussions)
                        {
                            foreach (var timbre in percu.Timbres)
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
                }
                else if (project.CurrentIdbFile != null && !System.IO.File.Exists(project.CurrentIdbFile.FilePath))
                {
                    // Builds a new IDB at the recorded path. A Lite NY5Plus project marks it
                    // ReducedMidi before WriteIdbFileInfo fills in its details.
                    IdbFile newIdbFile = CreateNewIdbFile(project.CurrentIdbFile.FilePath);
                    if (project != null)
                    {
                        Ny5PlusDemoSetting ny5PlusDemoSetting = project.DemoSettings.Current as Ny5PlusDemoSetting;
                        if (ny5PlusDemoSetting != null && ny5PlusDemoSetting.Type == ProjectType.Lite)
                        {
                            newIdbFile.Type = IdbType.ReducedMidi;
                        }
                    }
                    WriteIdbFileInfo(project.DemoSettings.Current, newIdbFile, null);
                    project.IdbFiles[0] = newIdbFile;
                    project.CurrentIdbFile = project.IdbFiles[0];

                }
            }
            // Every failure from here to the save is caught below and reported as a
            // directory-creation error for the project folder, including failures while copying or
            // saving IDB files.
            _newProjectBackgroundWorker.ReportProgress(70);
            try
            {
                // File watchers are cleared before any files are copied or saved into the project
                // folders.
                ClearAllFileWatcher();
                string projectDirectory = Path.GetDirectoryName(project.FilePath);
                if (!Directory.Exists(projectDirectory))
                {
                    Directory.CreateDirectory(projectDirectory);
                }

                string midDirectory = Path.Combine(projectDirectory, _midDirectoryName);
                if (!Directory.Exists(midDirectory))
                {
                    Directory.CreateDirectory(midDirectory);
                }

                string midPackFileDirectories = Path.Combine(projectDirectory, _midPackFileDirectoryName);
                if (!Directory.Exists(midPackFileDirectories))
                {
                    Directory.CreateDirectory(midPackFileDirectories);
                }

                if (icSeries != IcSeries.NY8L)
                {
                    List<string> defaultNonOfficialIdbFiles = GetDefaultIdbPaths();

                    string idbDirectory = Path.Combine(projectDirectory, _idbDirectoryName);
                    if (!Directory.Exists(idbDirectory))
                    {
                        Directory.CreateDirectory(idbDirectory);
                    }
                    List<string> defaultIdbFiles = GetDefaultIdbPaths();
                    foreach (IdbFile idbFile in project.IdbFiles)
                    {
                        string fileName = Path.GetFileName(idbFile.FilePath);
                        string newIdbPath = Path.Combine(idbDirectory, fileName);
                        // Paths are compared case-insensitively through ToLower. An IDB that
                        // already sits in the project's IDB folder is not copied onto itself.
                        if (!idbFile.FilePath.ToLower().Equals(newIdbPath.ToLower()))
                        {
                            // The source file is copied over any existing file of the same name in
                            // the project's IDB folder.
                            File.Copy(idbFile.FilePath, newIdbPath, true);

                            // For bundled default IDBs on NY5Plus or NY6, the in-memory IDB is
                            // saved over the raw copy so the encode-algorithm changes made above
                            // reach the disk.
                            if (defaultIdbFiles.Contains(idbFile.FilePath) && (icSeries == IcSeries.NY5Plus || icSeries == IcSeries.NY6))
                            {
                                SaveNewIdbFile(idbFile, newIdbPath);

                            }
                        }

                        else if (!File.Exists(idbFile.FilePath))
                        {
                            // An IDB already in the project folder but with no file yet, such as
                            // one created above, is written out at its own path.
                            SaveNewIdbFile(idbFile, idbFile.FilePath);
                        }

                        // Every IDB ends up pointing into the project's IDB folder, whichever
                        // branch ran.
                        idbFile.FilePath = newIdbPath;
                    }

                    // Only fills CurrentIdbFile when it is null. It never replaces an existing
                    // choice.
                    if (project.CurrentIdbFile == null && project.IdbFiles.Count > 0)
                    {
                        project.CurrentIdbFile = project.IdbFiles[0];
                    }
                }
                else
                {
                    string envFileDirectory = Path.Combine(projectDirectory, _envDirectoryName);
                    if (!Directory.Exists(envFileDirectory))
                    {
                        Directory.CreateDirectory(envFileDirectory);
                    }

                    string instrumentFileDirectory = Path.Combine(projectDirectory, _instrumentDirectoryName);
                    if (!Directory.Exists(instrumentFileDirectory))
                    {
                        Directory.CreateDirectory(instrumentFileDirectory);
                    }
                }

                _newProjectBackgroundWorker.ReportProgress(90);
                // The project file is saved last, after every folder and IDB copy is in place.
                SaveNewMprFileAs(project, project.FilePath);
            }
            catch (Exception ex)
            {
                // The exception text is appended to the localized message, so the user sees both
                // the folder path and the underlying cause.
                string msg = ex.Message;
                ProjectEventArgs projectEventArgs = new ProjectEventArgs();

                string[] parameters = { Path.GetDirectoryName(project.FilePath) };
                string message = MessageService.GetMessage(MessageCode.CreateDirectoryFail, parameters);
                Message msgTemp = new Message() { Type = MessageType.Error, Description = message + Environment.NewLine + msg };
                projectEventArgs.Messages.Add(msgTemp);
                e.Result = projectEventArgs;
                return;
            }
            _newProjectBackgroundWorker.ReportProgress(100);

            // On success the result is the QMidiProject itself. On failure it is a
            // ProjectEventArgs. The completion handler tells the two apart by type.
            e.Result = project;
        }

        /// <summary>
        /// Forwards the worker's percentage (10, 40, 50, 70, 90 or 100) to ProcessValueChanged
        /// subscribers unchanged.
        /// </summary>
        private void NewProjectBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProcessValueChanged != null)
            {
                ProcessEventArgs processEventArgs = new ProcessEventArgs();
                processEventArgs.Value = e.ProgressPercentage;
                ProcessValueChanged(this, processEventArgs);
            }
        }

        /// <summary>
        /// Publishes the outcome of the new-project job. An unhandled exception in DoWork arrives
        /// as e.Error and is turned into a single error message.
        /// </summary>
        private void NewProjectBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ProjectEventArgs failedEventArgs = new ProjectEventArgs();
                failedEventArgs.Messages.Add(new Message() { Type = MessageType.Error, Description = e.Error.Message });
                if (ProjectLoaded != null)
                {
                    ProjectLoaded(this, failedEventArgs);
                }
                RaiseProcessEndEvent();
                return;
            }

            // A ProjectEventArgs result carries the failure messages, and for the CanAddIdb case
            // it also carries a null Project. It is passed to listeners as is.
            ProjectEventArgs errorProjectEventArgs = e.Result as ProjectEventArgs;
            if (errorProjectEventArgs != null)
            {
                if (ProjectLoaded != null)
                {
                    ProjectLoaded(this, errorProjectEventArgs);
                }
            }

            // Only a successful result is a QMidiProject, and only then is the current project
            // replaced.
            QMidiProject project = e.Result as QMidiProject;
            if (project != null)
            {
                // Without a current IDB, _sourceWavFiles keeps its earlier value.
                if (project.CurrentIdbFile != null)
                {
                    _sourceWavFiles = project.CurrentIdbFile.SourceFiles;
                }
                _currentProject = project;
                ProjectEventArgs projectEventArgs = new ProjectEventArgs { Project = project };

                if (ProjectLoaded != null)
                {
                    ProjectLoaded(this, projectEventArgs);
                }
            }

            // Every path through this handler ends by raising the process-end event.
            RaiseProcessEndEvent();
        }
        #endregion
    }
}
