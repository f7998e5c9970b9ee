/*
 * Manages the MIDI files of the open project. These are the loose files in
 * _currentProject.MidFiles and the files extracted from password-protected zip packs in
 * _currentProject.MidPackFiles. Methods find the project's own MidFile by path and change its
 * flags, patch entries or MidiDataBase. They then set IsDirty and raise one of the class's events
 * so listeners can update. Loose files get a file watcher when they join the project and lose it
 * when they leave; a watcher is also removed while a file is being written. Reloading or replacing
 * a file rebuilds its instrument list, channels, patch entries and position data from a freshly
 * loaded NormalMidiFile.
 */
using Microsoft.Win32;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Midi;
using Ionic.Zip;
using Q_Midi.Model;
using Q_Midi.Service;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        //MIDI

        /// <summary>
        /// 選択状態をすべて解除する
        /// </summary>
        public void UnselectAllMid()
        {
            // Without an open project nothing is cleared and no event is raised.
            if (_currentProject != null)
            {
                // Collects only the files whose flag actually flips, so listeners receive exactly
                // the files whose state changed.
                var args = new MidiFileEventArgs();

                //まずはMID
                foreach (var midFile in _currentProject.MidFiles)
                {
                    if (midFile.IsSelected)
                    {
                        midFile.IsSelected = false;
                        args.MidiFiles.Add(midFile);
                    }
                }

                //次にママ譜
                foreach (var midPackFile in _currentProject.MidPackFiles)
                {
                    // Files inside packs carry their own selection flags and are cleared the same
                    // way, after the loose files.
                    foreach (var midFile in midPackFile.MidFiles)
                    { 
                        if (midFile.IsSelected)
                        {
                            midFile.IsSelected = false;
                            args.MidiFiles.Add(midFile);
                        }
                    }
                }

                // The event fires only when at least one flag was cleared, so calling this with
                // nothing selected raises nothing.
                if (args.MidiFiles.Count > 0)
                {
                    MidFileIsSelectedChanged?.Invoke(this, args);
                }
            }
        }

        /// <summary>
        /// 選択状態をすべて解除する
        /// </summary>
        public void UnselectAllMid(List<MidFile> midFiles)
        {
            if (_currentProject == null)
            {
                return;
            }

            var args = new MidiFileEventArgs();
            // Each requested file is matched by FilePath, not by reference, against the project's
            // own instances. A different MidFile object with the same path therefore still
            // unselects the project's object.
            foreach (var midFile in midFiles)
            {
                var isFind = false;
                //まずはMID
                foreach (var midFile1 in _currentProject.MidFiles)
                {
                    // Only a selected match counts. An unselected loose file with the same path is
                    // passed over, and the search goes on into the packs.
                    if (midFile.FilePath == midFile1.FilePath && midFile1.IsSelected)
                    {
                        isFind = true;
                        midFile1.IsSelected = false;
                        args.MidiFiles.Add(midFile1);
                        // Stops at the first selected match; isFind then skips the pack search for
                        // this request.
                        break;
                    }
                }
                //次にママ譜
                if (!isFind)
                {
                    foreach (var midPackFile1 in _currentProject.MidPackFiles)
                    {
                        foreach (var midFile1 in midPackFile1.MidFiles)
                        {
                            if (midFile.FilePath == midFile1.FilePath && midFile1.IsSelected)
                            {
                                isFind = true;
                                midFile1.IsSelected = false;
                                args.MidiFiles.Add(midFile1);
                                break;
                            }
                        }

                        // The inner break leaves only the file loop; this one also leaves the pack
                        // loop once a match was cleared.
                        if (isFind)
                        {
                            break;
                        }
                    }
                }
            }

            // As in the other overload, listeners hear nothing when no request matched a selected
            // file.
            if (args.MidiFiles.Count > 0)
            {
                MidFileIsSelectedChanged?.Invoke(this, args);
            }
        }

        /// <summary>
        /// MIDIファイル追加
        /// </summary>
        public void AddMidi(string[] filePaths)
        {
            // Without a project the paths are ignored and no event is raised.
            if (_currentProject == null)
            {
                return;
            }
            try
            {
                List<MidFile> addMidFiles = new List<MidFile>();
                foreach (var filePath in filePaths)
                {
                    // OpenMidi returns null for a path it cannot open. Such a path is skipped
                    // without a message, so the added list may be shorter than filePaths or even
                    // empty.
                    var midFile = OpenMidi(filePath);
                    if (midFile != null)
                    {
                        // Only files that opened get a watcher and a PropertyChanged handler.
                        AddMidFileWatcher(filePath);
                        addMidFiles.Add(midFile);
                        midFile.PropertyChanged += MidiFile_PropertyChanged;
                    }
                }
                // The batch joins the project in a single AddRange after the loop, so an exception
                // part way through leaves the project list untouched.
                _currentProject.MidFiles.AddRange(addMidFiles);
                var args = new MidiFileEventArgs
                {
                    MidiFiles = addMidFiles
                };
                // MidiFileAdded is raised even when the list is empty, and IsDirty is set
                // regardless.
                MidiFileAdded?.Invoke(this, args);
                _currentProject.IsDirty = true;
            }
            catch (Exception exception)
            {
                // On failure the same event carries the exception instead of files, so listeners
                // must check Exception before reading MidiFiles.
                var args = new MidiFileEventArgs
                {
                    Exception = exception,
                };
                MidiFileAdded?.Invoke(this, args);
            }
        }

        /// <summary>
        /// MIDIファイル削除
        /// </summary>
        public void RemoveMidi(List<MidFile> midFiles)
        {
            // Watchers are removed for every given file before the project check, so this part
            // also runs when no project is open.
            foreach (var midFile in midFiles)
            {
                RemoveMidFileWatcher(midFile.FilePath);
            }
            if (_currentProject != null)
            {
                var args = new MidiFileEventArgs();
                foreach (var midFile in midFiles)
                {
                    // Only files found in the loose list are removed and reported. Pack members
                    // are never touched by this overload.
                    if (_currentProject.MidFiles.Contains(midFile))
                    {
                        _currentProject.MidFiles.Remove(midFile);
                        args.MidiFiles.Add(midFile);
                    }
                }
                // Raised even when none of the files was found, with an empty list, and IsDirty is
                // set in that case too.
                MidiFileRemoved?.Invoke(this, args);
                _currentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// MIDIファイル削除
        /// </summary>
        public void RemoveMidi(List<string> filePaths)
        {
            if (_currentProject != null)
            {
                var args = new MidiFileEventArgs();
                foreach (var filePath in filePaths)
                {
                    // The watcher for each path is removed whether or not a loose file with that
                    // path exists.
                    RemoveMidFileWatcher(filePath);
                    foreach (var midFile in _currentProject.MidFiles)
                    {
                        if (midFile.FilePath == filePath)
                        {
                            // Removing from the list being enumerated works only because the break
                            // right after leaves the loop before the enumerator moves on. Only the
                            // first file with that path is removed.
                            _currentProject.MidFiles.Remove(midFile);
                            _currentProject.IsDirty = true;
                            args.MidiFiles.Add(midFile);
                            break;
                        }
                    }
                }

                // Unlike the MidFile overload, nothing is raised when no path matched.
                if (args.MidiFiles.Count > 0)
                {
                    MidiFileRemoved?.Invoke(this, args);
                }
                args = null;
            }
        }
        /// <summary>
        /// Removes the watcher for the path first, even without a project. It then removes the
        /// first loose file with that exact path and reports it in its own MidiFileRemoved event.
        /// </summary>
        public void RemoveMidi(string filePath)
        {
            RemoveMidFileWatcher(filePath);

            if (_currentProject != null)
            {
                foreach (var midFile in _currentProject.MidFiles)
                {
                    if (midFile.FilePath == filePath)
                    {
                        _currentProject.MidFiles.Remove(midFile);
                        _currentProject.IsDirty = true;
                        var args = new MidiFileEventArgs();
                        args.MidiFiles.Add(midFile);
                        MidiFileRemoved?.Invoke(this, args);
                        // Returning right after Remove keeps the foreach from resuming over the
                        // changed list.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// MIDIファイルを別名で保存する
        /// </summary>
        /// <param name="midFile"></param>
        /// <param name="filePath"></param>
        public void SaveMidFileAs(MidFile midFile, string filePath = "")
        {
            if (midFile == null)
            {
                return;
            }
            // An empty filePath means overwriting the file at the MidFile's own path. Only the
            // exact empty string counts.
            if (filePath == "")
            {
                filePath = midFile.FilePath;
            }
            // The target path's watcher is removed before writing and added back at the end, so
            // the write happens while that path is not watched.
            RemoveMidFileWatcher(filePath);

            // Loads the database from the MidFile's current path when none is loaded yet. That
            // path may differ from the save target.
            if (midFile.MidiDataBase == null)
            {
                midFile.MidiDataBase = new NormalMidiFile(midFile.FilePath);
            }

            //トラック音量書き出し
            Dictionary<int, int> volumeByTrack = new Dictionary<int, int>();
            // A track's volume is exported only when the database has note-on events for that
            // track number. Example: tracks 0, 1 and 2 with notes only on 1 and 2 give {1:
            // volume1, 2: volume2}. A track number listed twice in MidiTracks would make
            // Dictionary.Add throw.
            foreach (var midTrack1 in midFile.MidiTracks)
            {
                foreach (var maxNoteData in midFile.MidiDataBase.NoteOnEventsByTrack)
                {
                    if (midTrack1.Number == maxNoteData.Key)
                    {
                        volumeByTrack.Add(midTrack1.Number, midTrack1.Volume);
                        break;
                    }
                }
            }
            List<IMidiModify> iMidiModifies = new List<IMidiModify>();
            // The volume change is the only modification built here. With no qualifying track, the
            // database is saved as it is.
            if (volumeByTrack.Count > 0)
            {
                VolumeChange change = new VolumeChange(false, volumeByTrack);
                iMidiModifies.Add(change);
            }

            if (iMidiModifies.Count > 0)
            {
                // MidiModify returns a NormalMidiFile with the changes applied, and that result is
                // what gets written. midFile.MidiDataBase is not replaced by it. When the result
                // is null, nothing is written.
                NormalMidiFile midModifyFile = midFile.MidiDataBase.MidiModify(iMidiModifies);
                if (midModifyFile != null)
                {
                    midModifyFile.SaveMidi(filePath);
                    midModifyFile = null;
                }
            }
            else
            {
                midFile.MidiDataBase.SaveMidi(filePath);
            }

            iMidiModifies.Clear();
            iMidiModifies = null;

            volumeByTrack.Clear();
            volumeByTrack = null;

            // The watcher is re-added for the target path, which after a save-as is the new path
            // rather than the MidFile's own.
            AddMidFileWatcher(filePath);

        }

        /// <summary>
        /// MIDIファイルのパッチを変更する
        /// </summary>
        /// <param name="changeMidFile"></param>
        /// <param name="channel"></param>
        /// <param name="isPercussion"></param>
        /// <param name="originalPatch"></param>
        /// <param name="newPatch"></param>
        public void ChangePatch(MidFile changeMidFile, int channel, bool isPercussion, int originalPatch, int newPatch)
        {
            if (_currentProject == null)
            {
                return;
            }
            if (changeMidFile == null)
            {
                return;
            }

            // The edit is applied to the project's own instance with the same FilePath, searched
            // first among loose files and then inside packs. A MidFile not found in the project is
            // ignored.
            MidFile midFile = null;
            foreach (var midFile1 in _currentProject.MidFiles)
            {
                if (changeMidFile.FilePath == midFile1.FilePath)
                {
                    midFile = midFile1;
                    break;
                }
            }
            if (midFile == null)
            {
                foreach (var midPackFile1 in _currentProject.MidPackFiles)
                {
                    foreach (var midFile2 in midPackFile1.MidFiles)
                    {
                        if (midFile2.FilePath == changeMidFile.FilePath)
                        {
                            midFile = midFile2;
                            break;
                        }
                    }

                    if (midFile != null)
                    {
                        break;
                    }
                }
            }
            if (midFile == null)
            {
                return;
            }

            // Each MidChannel keeps a list of MidPatchChange entries keyed by the percussion flag
            // and the original patch number.
            var hasChannel = false;
            foreach (var midChannel in midFile.MidiChannels)
            {
                if (midChannel.Number == channel)
                {
                    hasChannel = true;

                    var hasPatch = false;
                    foreach (var midPatchChange in midChannel.MidPatchChanges)
                    {
                        // An existing entry for the same percussion flag and original patch is
                        // updated in place rather than duplicated.
                        if (midPatchChange.IsPercussion == isPercussion && midPatchChange.OriginalPatch == originalPatch)
                        {
                            hasPatch = true;
                            midPatchChange.NewPatch = newPatch;
                            _currentProject.IsDirty = true;
                            var patchChangeArgs = new MidPatchChangeEventArgs
                            {
                                MidFile = midFile,
                                Channel = channel,
                                IsPercussion = isPercussion,
                                OriginalPatch = originalPatch,
                                NewPatch = newPatch
                            };
                            MidPatchChanged?.Invoke(this, patchChangeArgs);
                            break;
                        }
                    }

                    // After an update the channel loop ends; otherwise a new entry is inserted
                    // below.
                    if (hasPatch)
                    {
                        break;
                    }

                    var midiPatchChange = new MidPatchChange
                    {
                        OriginalPatch = originalPatch,
                        NewPatch = newPatch,
                        IsPercussion = isPercussion
                    };
                    // The index is the count of entries whose OriginalPatch is less than or equal
                    // to the new one, which keeps a list already ordered by OriginalPatch in
                    // order. Example: originals [0, 5, 5, 40] and a new 5 give index 3, between
                    // the last 5 and 40. The percussion flag plays no part in the position.
                    midChannel.MidPatchChanges.Insert(midChannel.MidPatchChanges.Count(i => i.OriginalPatch <= originalPatch), midiPatchChange);
                    _currentProject.IsDirty = true;

                    var patchChangeArgs2 = new MidPatchChangeEventArgs
                    {
                        MidFile = midFile,
                        Channel = channel,
                        IsPercussion = isPercussion,
                        OriginalPatch = originalPatch,
                        NewPatch = newPatch
                    };
                    MidPatchChanged?.Invoke(this, patchChangeArgs2);
                    break;
                }
            }

            // A channel not yet present is created holding just this one patch entry.
            if (hasChannel == false)
            {
                var midChannel = new MidChannel
                {
                    Number = channel,
                };

                var midPatchChange = new MidPatchChange
                {
                    IsPercussion = isPercussion,
                    OriginalPatch = originalPatch,
                    NewPatch = newPatch
                };
                midChannel.MidPatchChanges.Add(midPatchChange);
                midChannel.MidPatchChanges.OrderBy(i => i.OriginalPatch);
                // The new channel is inserted at the count of channels numbered below it, keeping
                // channels in ascending order. Example: channels [0, 2, 9] and a new channel 4
                // give index 2.
                midFile.MidiChannels.Insert(midFile.MidiChannels.Count(i => i.Number < channel), midChannel);
                _currentProject.IsDirty = true;

                var patchChangeArgs = new MidPatchChangeEventArgs
                {
                    MidFile = midFile,
                    Channel = channel,
                    IsPercussion = isPercussion,
                    OriginalPatch = originalPatch,
                    NewPatch = newPatch
                };
                MidPatchChanged?.Invoke(this, patchChangeArgs);
            }
        }

        /// <summary>
        /// ファイルを削除する
        /// </summary>
        /// <param name="filePath"></param>
        public void DeleteMidFile(string filePath)
        {
            // Unlike RemoveMidi(string), the watcher is removed only when a matching loose file
            // exists in an open project.
            if (_currentProject != null)
            {
                foreach (var midFile in _currentProject.MidFiles)
                {
                    if (midFile.FilePath == filePath)
                    {
                        RemoveMidFileWatcher(midFile.FilePath);
                        // Returns right after Remove so the enumeration does not continue over the
                        // modified list.
                        _currentProject.MidFiles.Remove(midFile);
                        _currentProject.IsDirty = true;
                        var args = new MidiFileEventArgs();
                        args.MidiFiles.Add(midFile);
                        MidiFileRemoved?.Invoke(this, args);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// プロジェクト内のファイルがディスク上で更新された場合に配布ファイルをリロードする
        /// </summary>
        /// <param name="midFile"></param>
        public void ReloadMidFile(MidFile midFile)
        {
            // A null file or a path missing on disk leaves the project unchanged.
            if (midFile == null || !File.Exists(midFile.FilePath))
            {
                return;
            }

            if (_currentProject == null)
            {
                return;
            }
            // Only the project's loose files are searched, by path. Pack members are not reloaded
            // here, and the passed object is updated only if it is the project's own instance.
            foreach (var midFile2 in _currentProject.MidFiles)
            {
                if (midFile2.FilePath == midFile.FilePath)
                {
                    _currentProject.IsDirty = true;
                    // The file is parsed again from disk into a new database that replaces the old
                    // one.
                    var midFileDb = new NormalMidiFile(midFile.FilePath);
                    midFile2.MidiDataBase = midFileDb;

                    //楽器リストの更新
                    midFile2.InstrumentInformations.Clear();
                    // CpuLoadings is left empty. The instrument list is refilled with melodic
                    // patches and their pitch ranges first, then percussion numbers.
                    midFile2.CpuLoadings.Clear();
                    foreach (var patch in midFileDb.InstrumentPatchList)
                    {
                        var instrumentInfo = new InstrumentInformation(patch.Key, patch.Value.MinPitch, patch.Value.MaxPitch);
                        midFile2.InstrumentInformations.Add(instrumentInfo);
                    }
                    //パーカッションリストの更新
                    foreach (var percussionNumber in midFileDb.PercussionPatchList)
                    {
                        var percussionInfo = new InstrumentInformation(percussionNumber);
                        midFile2.InstrumentInformations.Add(percussionInfo);
                    }

                    //チャンネル設定
                    midFile2.MidiChannels = new System.Collections.ObjectModel.ObservableCollection<MidChannel>();
                    foreach (var channel in midFileDb.NoteOnEventsByChannel)
                    {
                        var midChannel = new MidChannel
                        {
                            Number = channel.Key
                        };
                        midFile2.MidiChannels.Add(midChannel);
                    }
                    // AddMidPatchChanges fills the new channels' patch lists from the database.
                    // The old channel objects and their patch entries are dropped along with the
                    // old collection.
                    AddMidPatchChanges(midFileDb, midFile2.MidiChannels);

                    // MaxChannelCountPosition is set only when the database reports a location;
                    // otherwise the previous value remains.
                    if (midFileDb.MaxChannelCountLocation != null)
                    {
                        int usedChannelCount = midFileDb.UsedChannelCount;
                        int maxMeasure = midFileDb.MaxChannelCountLocation.Measure;
                        int maxBeat = midFileDb.MaxChannelCountLocation.Beat;
                        int maxTick = midFileDb.MaxChannelCountLocation.Tick;
                        midFile2.MaxChannelCountPosition = new MaxChannelCountPosition(usedChannelCount, maxMeasure, maxBeat, maxTick);
                    }

                    // Tracks are rebuilt with the database's default volumes, so volumes set on
                    // the old track objects are replaced.
                    midFile2.MidiTracks.Clear();
                    foreach (var track in midFileDb.DefaultTrackVolume)
                    {
                        MidTrack midTrack = new MidTrack()
                        {
                            Number = track.Key,
                            Volume = track.Value
                        };
                        midFile2.MidiTracks.Add(midTrack);
                    }

                    var args = new MidiFileEventArgs();
                    args.MidiFiles.Add(midFile2);
                    MidiFileChanged?.Invoke(this, args);
                    return;
                }
            }
        }

        /// <summary>
        /// プロジェクトに登録されているファイルを入れ替える
        /// </summary>
        /// <param name="midFile"></param>
        /// <param name="oldFilePath"></param>
        /// <param name="newFilePath"></param>
        public void ReplaceMidFile(MidFile midFile, string oldFilePath, string newFilePath)
        {
            // A null file or an empty path ends the call with no change.
            if (midFile == null || string.IsNullOrEmpty(oldFilePath) || string.IsNullOrEmpty(newFilePath))
            {
                return;
            }
            if (_currentProject == null)
            {
                return;
            }
            // The new file is opened before anything is touched, so a path OpenMidi cannot open
            // leaves the project as it was. newMidFile serves only as the source of the database.
            var newMidFile = OpenMidi(newFilePath);
            if (newMidFile == null)
            {
                return;
            }
            foreach (var originalMidFile in _currentProject.MidFiles)
            {
                // The matching loose entry is updated in place, keeping the same object so
                // references held elsewhere still point at it.
                if (originalMidFile.FilePath == oldFilePath)
                {
                    RemoveMidFileWatcher(oldFilePath);

                    originalMidFile.FilePath = newFilePath;
                    originalMidFile.FileName = Path.GetFileName(newFilePath);
                    originalMidFile.MidiDataBase = newMidFile.MidiDataBase;

                    //楽器リストの更新
                    originalMidFile.InstrumentInformations.Clear();
                    // Rebuilds the instrument list, channels and patch entries from the new
                    // database, as ReloadMidFile does.
                    originalMidFile.CpuLoadings.Clear();
                    foreach (var patch in newMidFile.MidiDataBase.InstrumentPatchList)
                    {
                        var instrumentInfo = new InstrumentInformation(patch.Key, patch.Value.MinPitch, patch.Value.MaxPitch);
                        originalMidFile.InstrumentInformations.Add(instrumentInfo);
                    }
                    //パーカッションリストの更新
                    foreach (var percussionNumber in newMidFile.MidiDataBase.PercussionPatchList)
                    {
                        var percussionInfo = new InstrumentInformation(percussionNumber);
                        originalMidFile.InstrumentInformations.Add(percussionInfo);
                    }

                    //チャンネル設定
                    originalMidFile.MidiChannels = new System.Collections.ObjectModel.ObservableCollection<MidChannel>();
                    foreach (var channel in newMidFile.MidiDataBase.NoteOnEventsByChannel)
                    {
                        var midChannel = new MidChannel
                        {
                            Number = channel.Key
                        };
                        originalMidFile.MidiChannels.Add(midChannel);
                    }
                    AddMidPatchChanges(newMidFile.MidiDataBase, originalMidFile.MidiChannels);

                    // As in reload, a missing location leaves the old position in place.
                    if (newMidFile.MidiDataBase.MaxChannelCountLocation != null)
                    {
                        int usedChannelCount = newMidFile.MidiDataBase.UsedChannelCount;
                        int maxMeasure = newMidFile.MidiDataBase.MaxChannelCountLocation.Measure;
                        int maxBeat = newMidFile.MidiDataBase.MaxChannelCountLocation.Beat;
                        int maxTick = newMidFile.MidiDataBase.MaxChannelCountLocation.Tick;
                        originalMidFile.MaxChannelCountPosition = new MaxChannelCountPosition(usedChannelCount, maxMeasure, maxBeat, maxTick);
                    }

                    _currentProject.IsDirty = true;

                    // The watcher follows the file: the old path was unwatched above, and the new
                    // one is watched now.
                    AddMidFileWatcher(newFilePath);

                    var args = new MidiFileEventArgs();
                    // OldFilePath lets listeners find entries still keyed by the previous path,
                    // since the MidFile now reports the new one.
                    args.OldFilePath = oldFilePath;
                    args.MidiFiles.Add(originalMidFile);
                    MidiFileReplaced?.Invoke(this, args);

                    return;
                }
            }
        }

        /// <summary>
        /// プロジェクト内のファイルがディスク上で更新された場合に配布ファイルをリロードする
        /// </summary>
        /// <param name="filePath"></param>
        public void ReloadMidi(string filePath)
        {
            // Reloads a loose file by path. Unlike ReloadMidFile, there is no File.Exists check
            // before the file is parsed.
            if (_currentProject != null)
            {
                foreach (var midFile in _currentProject.MidFiles)
                {
                    if (midFile.FilePath == filePath)
                    {
                        _currentProject.IsDirty = true;
                        var midFileDb = new NormalMidiFile(filePath);
                        midFile.MidiDataBase = midFileDb;

                        //楽器リストの更新
                        midFile.InstrumentInformations.Clear();
                        midFile.CpuLoadings.Clear();
                        foreach (var patch in midFileDb.InstrumentPatchList)
                        {
                            var instrumentInfo = new InstrumentInformation(patch.Key, patch.Value.MinPitch, patch.Value.MaxPitch);
                            midFile.InstrumentInformations.Add(instrumentInfo);
                        }
                        //パーカッションリストの更新
                        foreach (var percussionNumber in midFileDb.PercussionPatchList)
                        {
                            var percussionInfo = new InstrumentInformation(percussionNumber);
                            midFile.InstrumentInformations.Add(percussionInfo);
                        }

                        if (midFileDb.MaxChannelCountLocation != null)
                        {
                            int usedChannelCount = midFileDb.UsedChannelCount;
                            int maxMeasure = midFileDb.MaxChannelCountLocation.Measure;
                            int maxBeat = midFileDb.MaxChannelCountLocation.Beat;
                            int maxTick = midFileDb.MaxChannelCountLocation.Tick;
                            midFile.MaxChannelCountPosition = new MaxChannelCountPosition(usedChannelCount, maxMeasure, maxBeat, maxTick);
                        }

                        //チャンネル設定
                        midFile.MidiChannels = new System.Collections.ObjectModel.ObservableCollection<MidChannel>();
                        // Reads through midFile.MidiDataBase, which is the midFileDb assigned just
                        // above.
                        foreach (var channel in midFile.MidiDataBase.NoteOnEventsByChannel)
                        {
                            var midChannel = new MidChannel
                            {
                                Number = channel.Key
                            };
                            midFile.MidiChannels.Add(midChannel);
                        }
                        AddMidPatchChanges(midFileDb, midFile.MidiChannels);

                        midFile.MidiTracks.Clear();
                        foreach (var track in midFileDb.DefaultTrackVolume)
                        {
                            MidTrack midTrack = new MidTrack()
                            {
                                Number = track.Key,
                                Volume = track.Value
                            };

                            midFile.MidiTracks.Add(midTrack);
                        }
                        var args = new MidiFileEventArgs();
                        args.MidiFiles.Add(midFile);
                        // Listeners get the same MidiFileChanged event as ReloadMidFile raises.
                        MidiFileChanged?.Invoke(this, args);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// マーカーイベントを挿入する
        /// </summary>
        /// <param name="midFile"></param>
        /// <param name="text"></param>
        public void InsertMarker(MidFile midFile, string text, long absoluteTime)
        {
            // Marker edits go straight to the database. Without a project they still happen and
            // the event still fires; only IsDirty is skipped.
            if (midFile == null || midFile.MidiDataBase == null)
            {
                return;
            }

            //マーカーを挿入する
            midFile.MidiDataBase.InsertMarkerEvent(text, absoluteTime);
            if (_currentProject != null)
            {
                _currentProject.IsDirty = true;
            }
            var midiFileEventArgs = new MidiFileEventArgs();
            midiFileEventArgs.MidiFiles.Add(midFile);
            MidiMarkerAdded?.Invoke(this, midiFileEventArgs);
            return;
        }

        /// <summary>
        /// マーカーイベントを削除する
        /// </summary>
        /// <param name="midFile"></param>
        /// <param name="text"></param>
        public void DeleteMarker(MidFile midFile, string text, long absoluteTime)
        {
            // Removal is delegated with the text and absolute time that identify the marker.
            // MidiMarkerRemoved fires whether or not such a marker existed.
            if (midFile == null || midFile.MidiDataBase == null)
            {
                return;
            }

            //マーカーを削除する
            midFile.MidiDataBase.RemoveMarkerEvent(text, absoluteTime);
            if (_currentProject != null)
            {
                _currentProject.IsDirty = true;
            }
            var midiFileEventArgs = new MidiFileEventArgs();
            midiFileEventArgs.MidiFiles.Add(midFile);
            MidiMarkerRemoved?.Invoke(this, midiFileEventArgs);
            return;
        }

        /// <summary>
        /// マーカーをすべて削除する
        /// </summary>
        /// <param name="midFile"></param>
        public void RemoveAllMarker(MidFile midFile)
        {
            // Clears every marker in the database and reports through the same MidiMarkerRemoved
            // event used for single deletions.
            if (midFile == null || midFile.MidiDataBase == null)
            {
                return;
            }

            //マーカーを削除する
            midFile.MidiDataBase.RemoveAllMarkerEvent();
            if (_currentProject != null)
            {
                _currentProject.IsDirty = true;
            }
            var midiFileEventArgs = new MidiFileEventArgs();
            midiFileEventArgs.MidiFiles.Add(midFile);
            MidiMarkerRemoved?.Invoke(this, midiFileEventArgs);
            return;
        }

        /// <summary>
        /// マーカーのプロパティを編集する
        /// </summary>
        /// <param name="midFile"></param>
        /// <param name="text"></param>
        public void EditMarkerProperties(MidFile midFile, string text, long absoluteTime, string newText, long newAbsoluteTime)
        {
            // The old text and time select the marker and the new ones replace it; listeners get
            // MidiMarkerChanged.
            if (midFile == null || midFile.MidiDataBase == null)
            {
                return;
            }

            //マーカーを編集する
            midFile.MidiDataBase.ReplaceMarkerEvent(text, absoluteTime, newText, newAbsoluteTime);
            if (_currentProject != null)
            {
                _currentProject.IsDirty = true;
            }
            var midiFileEventArgs = new MidiFileEventArgs();
            midiFileEventArgs.MidiFiles.Add(midFile);
            MidiMarkerChanged?.Invoke(this, midiFileEventArgs);
            return;
        }

        /// <summary>
        /// MIDIファイルトラック設定が変更された
        /// </summary>
        /// <param name="midFile"></param>
        public void EditMidFileTrackSetting(MidFile midFile)
        {
            // Only marks the project dirty; the setting itself is neither read nor stored here.
            if (midFile == null || _currentProject == null)
            {
                return;
            }
            _currentProject.IsDirty = true;
        }

        /// <summary>
        /// MIDIファイルトラックの音色を変更する
        /// </summary>
        /// <param name="midFile"></param>
        /// <param name="track"></param>
        /// <param name="patchNumber"></param>
        public void EditMidFileTrackPatch(MidFile midFile, int track, int patchNumber)
        {
            if (midFile == null || _currentProject == null)
            {
                return;
            }

            // Adds a default patch change event for the track in the database, then rebuilds
            // everything derived from patches.
            midFile.MidiDataBase.AddDefaultPatchChagneEvent(track, patchNumber);

            //楽器リストの更新
            midFile.InstrumentInformations.Clear();
            // The instrument list is rebuilt from the updated database; unlike reload, CpuLoadings
            // is not cleared.
            foreach (var patch in midFile.MidiDataBase.InstrumentPatchList)
            {
                var instrumentInfo = new InstrumentInformation(patch.Key, patch.Value.MinPitch, patch.Value.MaxPitch);
                midFile.InstrumentInformations.Add(instrumentInfo);
            }
            //パーカッションリストの更新
            foreach (var percussionNumber in midFile.MidiDataBase.PercussionPatchList)
            {
                var percussionInfo = new InstrumentInformation(percussionNumber);
                midFile.InstrumentInformations.Add(percussionInfo);
            }
            // Every channel's patch list is emptied and then refilled by AddMidPatchChanges from
            // the updated database. The channel objects themselves are kept.
            foreach (var channel in midFile.MidiChannels)
            {
                channel.MidPatchChanges.Clear();
            }
            AddMidPatchChanges(midFile.MidiDataBase, midFile.MidiChannels);

            _currentProject.IsDirty = true;

            // NewPatch carries the patch number set on the track.
            var args = new MidFileTrackPatchChangeEventArgs()
            {
                MidFile = midFile,
                Track = track,
                NewPatch = patchNumber
            };
            MidFileTrackPatchChanged?.Invoke(this, args);
        }

        /// <summary>
        /// MIDIファイルトラックの基準音色を元に戻す
        /// </summary>
        /// <param name="midFile"></param>
        /// <param name="track"></param>
        public void ClearMidFileTrackPatch(MidFile midFile, int track)
        {
            if (midFile == null || _currentProject == null)
            {
                return;
            }

            // Removes the track's default patch change event, then rebuilds instruments and patch
            // entries the same way as EditMidFileTrackPatch.
            midFile.MidiDataBase.RemoveDefaultPatchChagneEvent(track);

            //楽器リストの更新
            midFile.InstrumentInformations.Clear();
            foreach (var patch in midFile.MidiDataBase.InstrumentPatchList)
            {
                var instrumentInfo = new InstrumentInformation(patch.Key, patch.Value.MinPitch, patch.Value.MaxPitch);
                midFile.InstrumentInformations.Add(instrumentInfo);
            }
            //パーカッションリストの更新
            foreach (var percussionNumber in midFile.MidiDataBase.PercussionPatchList)
            {
                var percussionInfo = new InstrumentInformation(percussionNumber);
                midFile.InstrumentInformations.Add(percussionInfo);
            }
            foreach (var channel in midFile.MidiChannels)
            {
                channel.MidPatchChanges.Clear();
            }
            AddMidPatchChanges(midFile.MidiDataBase, midFile.MidiChannels);

            _currentProject.IsDirty = true;

            // NewPatch is -1 for a cleared track patch, where EditMidFileTrackPatch passes the
            // chosen patch number.
            var args = new MidFileTrackPatchChangeEventArgs()
            {
                MidFile = midFile,
                Track = track,
                NewPatch = -1
            };
            MidFileTrackPatchChanged?.Invoke(this, args);
        }

        //CPU負荷
        public event EventHandler ShowMidCpuLoading;
        /// <summary>
        /// Raises ShowMidCpuLoading with null event args, so handlers must not read the args.
        /// </summary>
        public void ShowCpuLoading()
        {
            ShowMidCpuLoading?.Invoke(this, null);
        }

        /// <summary>
        /// プロジェクト内のママ譜ファイル情報を返す
        ///重いので必要な時だけ呼び出す必要がある
        /// </summary>
        public List<MidPackFile> GetCurrentMidPackFiles()
        {
            //リストが重い重いので必要な時に呼び出す
            List<MidPackFile> midPackFiles = null;
            // Returns the project's live list, not a copy, so changes by the caller affect the
            // project. Without a project the result is null.
            if (_currentProject != null)
            {
                return _currentProject.MidPackFiles;
            }
            return midPackFiles;
        }

        /// <summary>
        /// MIDECSファイルを追加する　戻り値は追加できなかったメッセージ一覧
        /// </summary>
        /// <param name="filePath"></param>
        public List<Message> AddMidiPackFile2(string filePath)
        {
            // Collects the reasons the pack was not added. An empty list from the checks below
            // means the pack was handed to the background worker.
            List<Message> messages = new List<Message>();

            //現在編集中のプロジェクトの取得
            if (_currentProject == null)
            {
                // Without a project, a single error message from MessageService is returned and
                // nothing is extracted.
                Message promptNoProject = new Message { Type = MessageType.Error, Description = MessageService.GetMessage(63) };
                messages.Add(promptNoProject);
                return messages;
            }
            _currentProject.IsDirty = true;

            List<string> midFilePaths = new List<string>();

            // Pack contents are extracted into the temp directory returned by AppUtility, which is
            // created on demand.
            string tempDir = AppUtility.GetTempDirectory();
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            // The pack is copied into tempDir under its base name with a .zip extension. File.Copy
            // without overwrite throws if a file of that name is already present.
            string fileName = Path.GetFileNameWithoutExtension(filePath) + ".zip";
            string newFile = Path.Combine(tempDir, fileName);
            File.Copy(filePath, newFile);
            // Entry names in the archive are decoded as UTF-8.
            ReadOptions options = new ReadOptions
            {
                Encoding =Encoding.UTF8
            };
            var zipFile = ZipFile.Read(newFile, options);
            try
            {

            // Rejects the whole pack when the project's current file count plus this archive's
            // entries would pass MidFileMaximum. Example: 90 files and 15 entries against a
            // maximum of 100 give 105, so an error carrying the maximum is returned.
            if (GetTotalMidFileCount() + zipFile.Entries.Count > MidFileMaximum)
            {
                messages = new List<Message>();
                string[] messageparams = { MidFileMaximum.ToString() };
                var errorMessage = MessageService.GetMessage(1038, messageparams);
                Message dlg = new Message { Type = MessageType.Error, Description = errorMessage };
                messages.Add(dlg);
                zipFile.Dispose();
                zipFile = null;
                File.Delete(newFile);
                return messages;
            }

            // Maps the index of each entry that failed to extract to a replacement name for a
            // second attempt.
            Dictionary<int, string> NameNewPacjFileList = new Dictionary<int, string>();
            for (int i = 0; i < zipFile.Entries.Count; i++)
            {
                var entry = zipFile.Entries.ElementAt(i);
                try
                {
                    // The target path is built from the entry name and checked with
                    // IsPathInsideDirectory before extraction. A failing check throws and is
                    // handled by the catch like any other extraction failure.
                    var midFilePath = Path.Combine(tempDir, entry.FileName);
                    if (!IsPathInsideDirectory(tempDir, midFilePath))
                    {
                        throw new InvalidDataException("Entry path is outside of the extraction directory: " + entry.FileName);
                    }
                    // Extraction uses the pack password held in _midiPackagePassword, and the
                    // entry keeps its name inside tempDir.
                    entry.ExtractWithPassword(tempDir, _midiPackagePassword);
                    midFilePaths.Add(midFilePath);
                }
                catch (Exception ex)
                {
                    var errorMessage = ex.Message;
                    // A failed entry gets a name from its one-based position; for example, index 2
                    // becomes Rename_3.mid. The exception text is not reported.
                    NameNewPacjFileList.Add(i, "Rename_" + (i + 1).ToString() + ".mid");
                }
            }

            foreach (var NewName in NameNewPacjFileList)
            {
                var entry = zipFile.Entries.ElementAt(NewName.Key);
                // Renaming the entry before extracting writes it to tempDir under the new name,
                // and that path is recorded. Exceptions in this second pass are not caught here,
                // but the finally block still releases the archive and deletes the copy.
                entry.FileName = NewName.Value;
                entry.ExtractWithPassword(tempDir, _midiPackagePassword);

                var midFilePath = Path.Combine(tempDir, entry.FileName);
                midFilePaths.Add(midFilePath);
            }

            }
            finally
            {
                //zipはもう使わないので削除
                zipFile?.Dispose();
                // Clearing the reference after Dispose leaves the archive object unreachable from
                // this method once the copied file is deleted.
                zipFile = null;
                File.Delete(newFile);
            }

            // Returns any message collected so far before the duplicate checks run.
            if (messages.Count > 0)
            {
                return messages;
            }

            #region プロジェクトの既存ファイルにかぶるものがあるかどうか
            //中身のチェック
            foreach (var midFilePath in midFilePaths)
            {
                // Duplicates are found by base name without extension, ignoring case; for example,
                // Song.MID in the pack matches song.mid in the project.
                var midFileName = Path.GetFileNameWithoutExtension(midFilePath).ToLower();
                foreach (var midFile1 in _currentProject.MidFiles)
                {
                    var midFileName1 = Path.GetFileNameWithoutExtension(midFile1.FilePath).ToLower();
                    if (midFileName == midFileName1)
                    {
                        if (messages == null)
                        {
                            messages = new List<Message>();
                        }
                        var messageParams1 = new string[] { Path.GetFileName(midFile1.FilePath) };
                        var message = MessageService.GetMessage(1002, messageParams1);
                        Message dlg = new Message { Type = MessageType.Error, Description = message };
                        messages.Add(dlg);
                        // One message per clashing extracted file is enough, so the search over
                        // loose files stops at the first match.
                        break;
                    }
                }
            }
            foreach (var midFilePath in midFilePaths)
            {
                var midFileName = Path.GetFileNameWithoutExtension(midFilePath).ToLower();
                // Pack members are checked the same way, and the message names both the clashing
                // file and the pack holding it. The break leaves only the current pack, so each
                // pack can add its own message.
                foreach (var midPackFile in _currentProject.MidPackFiles)
                {
                    foreach (var midFile1 in midPackFile.MidFiles)
                    {
                        var midFileName1 = Path.GetFileNameWithoutExtension(midFile1.FilePath).ToLower();
                        if (midFileName == midFileName1)
                        {
                            if (messages == null)
                            {
                                messages = new List<Message>();
                            }
                            var messageParams1 = new string[] { Path.GetFileName(midFile1.FilePath), Path.GetFileName(midPackFile.FilePath) };
                            var message = MessageService.GetMessage(2006, messageParams1);
                            Message dlg = new Message { Type = MessageType.Error, Description = message };
                            messages.Add(dlg);
                            break;
                        }
                    }
                }
            }
            #endregion


            //プロジェクトに空きがあれば追加する
            if (messages.Count <= 0)
            {
                // Only a pack that passed every check has its temp directory recorded in
                // _midTempDirectories.
                _midTempDirectories.Add(tempDir);

                // The pack entry keeps the original pack path. Each extracted file becomes a
                // MidFile with only a path and name; no database is loaded here.
                MidPackFile midPackFile = new MidPackFile
                {
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath),
                };
                foreach (var midiFilePath in midFilePaths)
                {
                    MidFile midFile = new MidFile
                    {
                        FilePath = midiFilePath,
                        FileName = Path.GetFileName(midiFilePath)
                    };
                    midPackFile.MidFiles.Add(midFile);
                }

                //ここからバッググラウンドで処理する
                //バックグラウンドワーカースレッド
                MidPackFileEventArgs args = new MidPackFileEventArgs();
                args.MidPackFile = midPackFile;
                // Further processing runs on _midPackFileBackgroundWorker with the args object as
                // its argument. RunWorkerAsync throws InvalidOperationException when the worker is
                // already busy.
                _midPackFileBackgroundWorker.RunWorkerAsync(args);

                //プログレスバー開始
                RaiseProcessBeginEvent(Application.Current.MainWindow);
                // The returned list is the args' Messages object itself, not a snapshot, read
                // right after the worker was started.
                messages = args.Messages;
            }

            return messages;
        }
    }
}
