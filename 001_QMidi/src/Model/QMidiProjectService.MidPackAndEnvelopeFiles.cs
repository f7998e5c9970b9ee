/*
 * Keeps the current project's MIDI packages and the current IDB file's two envelope lists,
 * Ev1Files and Ev2Files, in step with files on disk. Packages are password-protected zip archives
 * read and written with Ionic.Zip; a save first rewrites each MIDI file with its track volumes
 * applied, and an extract unzips entries one by one into a directory. Methods that change a
 * project list usually set IsDirty. They take a path's watcher off before its entry goes and put
 * one on after the new entry is in, then raise the matching event so listeners can refresh. Add
 * and delete methods validate the whole batch first and change nothing if any item fails. Replace
 * and reload methods read the new file before touching the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using System.IO.Ports;
using System.ComponentModel;

using GalaSoft.MvvmLight;

using Nyquest.Audio;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Midi;

using Q_Midi.Service;

using Ionic.Zip;
using Ionic.Zlib;
using Nyquest.Tools;

namespace Q_Midi.Model
{
    /// <summary>
    /// 專案服務
    /// </summary>
    public partial class QMidiProjectService
    {
        /// <summary>
        /// 樂曲包檔增加 *.mid檔
        /// </summary>
        /// <param name="midPackFilePath">樂曲包檔</param>
        /// <param name="midFiles"> 要增加的 mid檔</param>
        /// <returns>錯誤訊息串列</returns>
        public List<Message> AddMidPackFileMidFiles(string midPackFilePath, List<string> midFiles)
        {
            // An empty returned list means the files were added. It is also empty when there is no
            // current project.
            List<Message> messages = new List<Message>();

            if (_currentProject == null) return messages; //不應該發生的。

            //先找出傳入的樂曲包檔是否為目前專案中的樂曲包檔
            MidPackFile midPackFile = null;
            // Finds the package by exact, case-sensitive equality with FilePath, so a path that
            // differs only in letter case falls into the error branch below.
            foreach (MidPackFile item in _currentProject.MidPackFiles)
            {
                if (item.FilePath == midPackFilePath)
                {
                    midPackFile = item;
                    break;
                }
            }

            // For an unknown package, one error built from message id 1005 and the package's file
            // name is returned, and no other check runs.
            if (midPackFile == null) //不存在目前專案中，理論上不會發生
            {
                string midFileName = Path.GetFileName(midPackFilePath);
                string description = MessageService.GetMessage(1005, midFileName);
                Message message = new Message { Type = MessageType.Error, Description = description };
                messages.Add(message);
                return messages;
            }

            string midPackFileName = Path.GetFileName(midPackFile.FilePath);

            //檢查加入的檔名中是否已經存在該樂曲包檔中
            foreach (string midFile in midFiles)
            {
                // Matching is by lower-cased file name only, so C:\a\Song.MID and D:\b\song.mid
                // count as the same entry in the package.
                string fileName = Path.GetFileName(midFile);
                string myFileName = fileName.ToLower();

                //判斷是否在該樂曲包之內
                foreach (MidFile item in midPackFile.MidFiles)
                {
                    string name = Path.GetFileName(item.FilePath);
                    if (myFileName == name.ToLower())
                    {
                        // Each incoming file that collides adds exactly one error, made from
                        // message id 2006 with the file name and package name. The break stops
                        // further matching for that file.
                        string description = MessageService.GetMessage(2006, fileName, midPackFileName);
                        Message message = new Message { Type = MessageType.Error, Description = description };
                        messages.Add(message);
                        break; //一條就夠了
                    }
                }
            }

            //無錯誤訊息才真正加入 *.mid檔
            if (messages.Count <= 0)
            {
                MidPackFileEventArgs e = new MidPackFileEventArgs { MidPackFile = midPackFile };

                // This block runs only when nothing collided, so one duplicate blocks the whole
                // batch. Files that OpenMidi cannot load (it returns null) are skipped silently
                // and are left out of the event args.
                foreach (string midFile in midFiles)
                {
                    MidFile mid = OpenMidi(midFile);
                    if (mid != null)
                    {
                        midPackFile.MidFiles.Add(mid);
                        e.MidFiles.Add(mid);
                    }
                }

                // The event is raised whenever validation passed, even if every OpenMidi call
                // returned null and e.MidFiles is empty. This method does not set IsDirty.
                if (MidPackFileMidiFileAdded != null)
                {
                    MidPackFileMidiFileAdded(this, e);
                }
            }

            return messages;
        }

        /// <summary>
        /// 樂曲包檔刪除 *.mid檔
        /// </summary>
        /// <param name="midPackFilePath">樂曲包檔</param>
        /// <param name="midFiles">要刪掉的 *.mid 檔</param>
        /// <returns>錯誤訊息串列</returns>
        public List<Message> DeleteMidPackFileMidFiles(string midPackFilePath, List<string> midFiles)
        {
            // Uses the same lookup and error handling as AddMidPackFileMidFiles: one error with
            // message id 1005 if the package is not in the project.
            List<Message> messages = new List<Message>();

            if (_currentProject == null) return messages; //不應該發生的。

            //先找出傳入的樂曲包檔是否為目前專案中的樂曲包檔
            MidPackFile midPackFile = null;
            foreach (MidPackFile item in _currentProject.MidPackFiles)
            {
                if (item.FilePath == midPackFilePath)
                {
                    midPackFile = item;
                    break;
                }
            }

            if (midPackFile == null) //不存在目前專案中，理論上不會發生
            {
                string midFileName = Path.GetFileName(midPackFilePath);
                string description = MessageService.GetMessage(1005, midFileName);
                Message message = new Message { Type = MessageType.Error, Description = description };
                messages.Add(message);
                return messages;
            }

            string midPackFileName = Path.GetFileName(midPackFile.FilePath);

            //檢查要刪除的 *.mid檔是否有檔案不在指定的樂曲包檔中
            foreach (string midFile in midFiles)
            {
                // Existence is checked by lower-cased file name. Each missing file adds one error
                // from message id 2001, and any error cancels the whole deletion.
                string fileName = Path.GetFileName(midFile);
                string myFileName = fileName.ToLower();

                //判斷是否在該樂曲包之內
                bool isExist = false;
                foreach (MidFile item in midPackFile.MidFiles)
                {
                    string name = Path.GetFileName(item.FilePath);
                    if (myFileName == name.ToLower())
                    {
                        isExist = true;
                        break;
                    }
                }

                if (isExist == false)
                {
                    string description = MessageService.GetMessage(2001, fileName, midPackFileName);
                    Message message = new Message { Type = MessageType.Error, Description = description };
                    messages.Add(message);
                }
            }

            //無錯誤訊息才真正刪除 *.mid檔
            if (messages.Count <= 0)
            {
                MidPackFileEventArgs e = new MidPackFileEventArgs { MidPackFile = midPackFile };

                // Removal matches the full path without regard to case. It records indices instead
                // of removing at once, because removing during the search would shift the
                // positions of entries found later.
                List<int> indexs = new List<int>(); //紀錄被刪除的index
                foreach (string midFile in midFiles)
                {
                    for (int i = 0; i < midPackFile.MidFiles.Count; i++)
                    {
                        MidFile item = midPackFile.MidFiles[i];

                        if (item.FilePath.ToLower() == midFile.ToLower())
                        {
                            e.MidFiles.Add(item);
                            indexs.Add(i);
                            break;
                        }
                    }
                }

                //反排序 index
                indexs.Sort();
                // Indices are removed from highest to lowest so a removal never shifts one still
                // pending. For example, [1,3] becomes [3,1], and removing 3 first leaves index 1
                // on the same entry.
                indexs.Reverse();

                //依序刪除
                foreach (int index in indexs)
                {
                    midPackFile.MidFiles.RemoveAt(index);
                }

                // Listeners receive the removed MidFile objects in the order of midFiles, not in
                // the order they were removed. IsDirty is left unchanged.
                if (MidPackFileMidiFileRemoved != null)
                {
                    MidPackFileMidiFileRemoved(this, e);
                }
            }

            return messages;
        }

        /// <summary>
        /// 刪除樂曲包檔(從專案檔中刪除)
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool DeleteMpkFile(string filePath)
        {
            bool result = false;

            // The watcher for this path is removed first, whether or not a matching package is
            // found in the project.
            RemoveMidPackageFileWatcher(filePath);

            foreach (MidPackFile item in _currentProject.MidPackFiles)
            {
                if (item.FilePath == filePath)
                {
                    // The break right after Remove keeps the foreach from resuming over the
                    // changed list. The result is true only when a package with exactly this path
                    // existed.
                    _currentProject.MidPackFiles.Remove(item);
                    MidPackFileEventArgs e = new MidPackFileEventArgs { MidPackFile = item };
                    if (MidPackFileRemoved != null)
                    {
                        MidPackFileRemoved(this, e);
                    }
                    _currentProject.IsDirty = true;
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// 匯出 midi packages
        /// </summary>
        /// <param name="midFiles"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool ExportMidiPackage(List<string> midFiles, string filePath)
        {
            bool isSuccess = true;

            // Returns false without touching disk when the list is null or empty or the target
            // path is empty.
            if (midFiles == null || midFiles.Count <= 0 || filePath == "" || filePath == string.Empty)
            {
                return false;
            }

            ZipFile zip = null;
            string tempFile = null;
            try
            {
                // initialize
                zip = new ZipFile(Encoding.UTF8);
                // Entry names are written as UTF-8, and every entry added afterwards is encrypted
                // with _midiPackagePassword, the same field ExtractMidPackage uses to read them
                // back.
                zip.Password = this._midiPackagePassword;

                // pass args
                foreach (string midFile in midFiles)
                {
                    // The empty directory-in-archive argument puts each file at the archive root
                    // under its own file name, dropping its source folders.
                    zip.AddFile(midFile, "");
                }
                // The archive is saved under the target name with a .zip extension, then copied
                // over the target (overwriting it), and the .zip is deleted. For example,
                // D:\songs\pack.mpk is first written as D:\songs\pack.zip.
                tempFile = Path.ChangeExtension(filePath, ".zip");
                zip.Save(tempFile);
                File.Copy(tempFile, filePath, true);
                File.Delete(tempFile);

                // dispose
                zip.Dispose();
                zip = null;
            }
            catch (Exception ex)
            {
                // Any failure only turns the result false. The exception text is kept in a local
                // and goes no further.
                string message = ex.Message;
                isSuccess = false;
                if (zip != null) zip.Dispose();
                // The temporary .zip is deleted only if it differs from the target path (compared
                // without regard to case) and still exists. A failure to delete it is swallowed.
                if (tempFile != null && !string.Equals(tempFile, filePath, StringComparison.OrdinalIgnoreCase) && File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); }
                    catch (Exception) { }
                }
            }

            return isSuccess;
        }
        
        /// <summary>
        /// 解開樂曲包
        /// </summary>
        /// <param name="file">樂曲包檔案</param>
        /// <param name="directory">要解開到的目錄</param>
        /// <returns>解開結果成功(true)失敗(false)</returns>
        public bool ExtractMidPackage(MidPackFile file, string directory)
        {
            bool isSuccess = true;

            // Returns false before touching disk when file is null or directory is empty.
            if (file == null || directory == string.Empty || directory == "")
            {
                return false;
            }

            ZipFile zip = null;
            string zipPathByWorkingDir = null;
            try
            {
                //若指定的目錄不存在，直接建立!
                if (Directory.Exists(directory) == false) Directory.CreateDirectory(directory);

                //由於 Ionic.Zip 無法接受 *.mpk，因此改成 *.zip 複製到指定目錄，等解開完成再刪除
                string zipName = Path.GetFileNameWithoutExtension(file.FilePath) + ".zip";
                // The package is copied into the destination directory as <name>.zip, overwriting
                // any file of that name, and this copy is the one read below.
                zipPathByWorkingDir = Path.Combine(directory, zipName);
                File.Copy(file.FilePath, zipPathByWorkingDir, true);

                //紀錄解開的錯誤資訊
                Dictionary<int, string> errorInfo = new Dictionary<int, string>();

                // 依正常方式解開 ,並記錄任何的失敗與成功
                var options = new ReadOptions { Encoding = Encoding.UTF8 };
                // Entry names are decoded as UTF-8, the same encoding ExportMidiPackage writes.
                zip = ZipFile.Read(zipPathByWorkingDir, options);
                // In this first pass each entry is extracted inside its own try, so one failure
                // does not stop the rest. A failed entry's index is kept in errorInfo with a
                // replacement name.
                for (int i = 0; i < zip.Entries.Count; i++)
                {
                    ZipEntry entry = zip.Entries.ElementAt(i);
                    try
                    {
                        // An entry whose name resolves outside directory is rejected by throwing.
                        // That sends it down the same rename-and-retry path as any other
                        // extraction failure.
                        if (IsEntryInsideDirectory(directory, entry.FileName) == false)
                            throw new IOException(entry.FileName);
                        entry.ExtractWithPassword(directory, _midiPackagePassword);
                    }
                    catch (Exception ex)
                    {
                        string message = ex.Message; //紀錄解壓縮失敗原因為何
                        // Any failed entry makes the whole result false, even if the retry
                        // succeeds. Replacement names use the 1-based position: index 0 becomes
                        // Rename_1.mid and index 4 becomes Rename_5.mid.
                        isSuccess = false;
                        //重新命名解壓縮失敗的檔案
                        string newFileName = "Rename_" + (i + 1).ToString() + ".mid";
                        //重新記錄此檔失敗的解壓縮與要存成的新檔名
                        errorInfo.Add(i, newFileName);
                    }
                }

                //重新解開失敗的檔案
                foreach (var item in errorInfo)
                {
                    // In the second pass each failed entry is renamed and extracted again. The new
                    // name has no folder part, so the file lands directly in directory. An
                    // exception here has no per-entry catch and ends in the outer catch.
                    ZipEntry entry = zip.Entries.ElementAt(item.Key);
                    entry.FileName = item.Value;
                    entry.ExtractWithPassword(directory, _midiPackagePassword);
                }

                // dispose
                zip.Dispose();
                // The archive is disposed before the .zip copy it was read from is deleted.
                zip = null;

                //刪除 *.zip
                File.Delete(zipPathByWorkingDir);
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                isSuccess = false;
                if (zip != null)
                {
                    zip.Dispose();
                    try { File.Delete(zipPathByWorkingDir); }
                    catch (Exception) { }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// 判斷壓縮項目解開後的位置是否位於指定目錄之內
        /// </summary>
        /// <param name="directory">要解開到的目錄</param>
        /// <param name="entryName">壓縮項目名稱</param>
        /// <returns>位於目錄之內(true)</returns>
        private static bool IsEntryInsideDirectory(string directory, string entryName)
        {
            // Both paths are made absolute, and the base gets a trailing separator so that C:\out2
            // cannot pass as inside C:\out. Example: base C:\out\ with entry sub\a.mid gives
            // C:\out\sub\a.mid (true); entry ..\a.mid gives C:\a.mid (false). The prefix test
            // ignores case.
            string basePath = Path.GetFullPath(directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 重新 Reload 樂曲包檔
        /// </summary>
        /// <param name="mpkFile">指定的樂曲包檔</param>
        public void ReloadMpkFile(MidPackFile mpkFile)
        {
            // Does nothing when the package is null or its file is no longer on disk. A package
            // not found in the current project is also left alone.
            if (mpkFile == null || !File.Exists(mpkFile.FilePath)) return;

            //目前專案是否存在
            if (_currentProject != null)
            {
                //找出要reload的mpk的index
                int index = -1;
                // Finds the package's position by exact path so the reloaded copy can take the
                // same slot and keep the list order.
                foreach (MidPackFile item in _currentProject.MidPackFiles)
                {
                    if (item.FilePath == mpkFile.FilePath)
                    {
                        index = _currentProject.MidPackFiles.IndexOf(item);
                        break;
                    }
                }

                if (index != -1)
                {
                    // The file is parsed before anything changes. If OpenMidPackFile returns null,
                    // the project keeps the old entry and its watcher.
                    MidPackFile result = OpenMidPackFile(mpkFile.FilePath);
                    if (result == null) return;

                    _currentProject.IsDirty = true;

                    // The old entry is swapped for the freshly read one at the same index. The
                    // watcher is taken off before the swap and put back on the same path after
                    // listeners have been told.
                    RemoveMidPackageFileWatcher(mpkFile.FilePath);
                    _currentProject.MidPackFiles.RemoveAt(index);

                    _currentProject.MidPackFiles.Insert(index, result);

                    MidPackFileEventArgs e = new MidPackFileEventArgs();
                    e.MidPackFile = result;
                    if (MidPackFileChanged != null) MidPackFileChanged(this, e);

                    AddMidPackageFileWatcher(mpkFile.FilePath);
                }
            }
        }

        /// <summary>
        /// 直接以另一個樂曲包檔，來取代目前專案檔中的樂曲包檔
        /// </summary>
        /// <param name="mpkFile">替換前的樂曲包檔</param>
        /// <param name="oldFilePath">替換前的檔名</param>
        /// <param name="newFilePath">使用者選取的樂曲包檔</param>
        public void ReplaceMpkFile(MidPackFile mpkFile, string oldFilePath, string newFilePath)
        {
            // Returns without effect on a null package, an empty path or no current project.
            if (mpkFile == null || string.IsNullOrEmpty(oldFilePath) || string.IsNullOrEmpty(newFilePath)) return;

            if (_currentProject == null) return;

            //找出被替換的mpk的index
            int index = -1;
            foreach (MidPackFile item in _currentProject.MidPackFiles)
            {
                if (item.FilePath == oldFilePath)
                {
                    index = _currentProject.MidPackFiles.IndexOf(item);
                    break;
                }
            }

            // Proceeds only when oldFilePath is in the project and newFilePath exists. The new
            // package is read first, so a failed read leaves the list and watchers as they were.
            if (index != -1 && File.Exists(newFilePath))
            {
                MidPackFile result = OpenMidPackFile(newFilePath);
                if (result == null) return;

                // The watcher moves from the old path to the new one. The event carries the new
                // package and, as RemoveMidPackFile, the mpkFile argument passed in.
                RemoveMidPackageFileWatcher(oldFilePath);
                _currentProject.MidPackFiles.RemoveAt(index);
                _currentProject.MidPackFiles.Insert(index, result);
                _currentProject.IsDirty = true;
                AddMidPackageFileWatcher(newFilePath);

                MidPackFileEventArgs e = new MidPackFileEventArgs();
                e.MidPackFile = result;
                e.RemoveMidPackFile = mpkFile;
                if (MidPackFileChanged != null) MidPackFileChanged(this, e);
            }
        }

        /// <summary>
        /// 將目前專案中的樂曲包檔"另存"成另一檔(依新檔名確認新增或者覆蓋?)
        /// </summary>
        /// <param name="mpkFile"></param>
        /// <param name="filePath"></param>
        public void SaveMpkFileAs(MidPackFile mpkFile, string filePath = "")
        {
            if (mpkFile == null) return;
            // With no path given, the package is saved over its own file.
            if (filePath == "") filePath = mpkFile.FilePath;

            // The watcher on the target path is removed for the rewrite and re-added at the end,
            // even when the export fails.
            RemoveMidPackageFileWatcher(filePath);

            string sourcePath = filePath;

            List<string> midFiles = new List<string>();
            foreach (MidFile item in mpkFile.MidFiles)
            {
                // MIDI data is loaded from the entry's own file if it has not been loaded before.
                if (item.MidiDataBase == null)
                    item.MidiDataBase = new NormalMidiFile(item.FilePath);

                // Maps track number to the track's Volume, but only for tracks that have a key in
                // NoteOnEventsByTrack. For example, tracks 1 and 3 with note-ons and volumes 90
                // and 70 give {1:90, 3:70}; a track with no note-ons gets no entry.
                Dictionary<int, int> volumUnitPairs = new Dictionary<int, int>();
                foreach (MidTrack track in item.MidiTracks)
                {
                    foreach (var noteon in item.MidiDataBase.NoteOnEventsByTrack)
                    {
                        if (track.Number == noteon.Key)
                        {
                            volumUnitPairs.Add(track.Number, track.Volume);
                            break;
                        }
                    }
                }

                List<IMidiModify> modifies = new List<IMidiModify>();
                // The map is applied as a single VolumeChange. Only when at least one track
                // qualifies is a modified copy produced and saved over the entry's own .mid file,
                // so the package holds the adjusted volumes.
                if (volumUnitPairs.Count > 0)
                {
                    VolumeChange volumeChange = new VolumeChange(false, volumUnitPairs);
                    modifies.Add(volumeChange);
                }
                if (modifies.Count > 0)
                {
                    NormalMidiFile newMidi = item.MidiDataBase.MidiModify(modifies);
                    if (newMidi != null)
                    {
                        newMidi.SaveMidi(item.FilePath);
                        newMidi = null;
                    }
                }
                modifies.Clear();
                modifies = null;
                volumUnitPairs.Clear();
                volumUnitPairs = null;

                // Every entry's path goes into the package, whether or not its MIDI file was
                // rewritten.
                midFiles.Add(item.FilePath);
            }

            // Packs the files into sourcePath, which equals filePath. A failed export shows an
            // error box built from message id 1062 and the package's file name, and the method
            // still goes on to re-add the watcher.
            if (midFiles.Count > 0 && !ExportMidiPackage(midFiles, sourcePath))
            {
                System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(1062, Path.GetFileName(sourcePath)), "Q-MIDI", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }

            AddMidPackageFileWatcher(filePath);
        }

        /// <summary>
        /// 增加 *.ev1 檔
        /// </summary>
        /// <param name="filePaths"></param>
        /// <param name="failFiles"></param>
        /// <returns></returns>
        public bool AddEv1(string[] filePaths, out List<string> failFiles)
        {
            // failFiles stays null when every file opens, so callers must test it for null before
            // reading it.
            failFiles = null;
            bool isSuccess = true;
            List<EnvFile> results = new List<EnvFile>();
            foreach (string filePath in filePaths)
            {
                // A file already in Ev1Files (same full path, ignoring case) is skipped silently.
                // It is neither a failure nor part of the event.
                EnvFile envFile = OpenEnvFileEx(filePath);

                if (envFile != null)
                {
                    //該檔不存在 Ev1File 之下才允許增加
                    if (ContainsEv1File(filePath) == false)
                    {
                        //確認專案存在 ，且 當前 Idb 檔必須有物件之下才允許增加
                        if (_currentProject != null && _currentProject.CurrentIdbFile != null)
                        {
                            //確認 Ev1Files 物件存在才可以增加
                            if (_currentProject.CurrentIdbFile.Ev1Files != null)
                            {
                                // Each added file also gets a watcher on its path, which the
                                // rollback below removes again.
                                _currentProject.CurrentIdbFile.Ev1Files.Add(envFile);

                                AddEv1FileWatcher(filePath);
                            }

                            _currentProject.IsDirty = true;
                        }

                        // Without a project or a current IDB file, the opened file is still
                        // counted in results, so it reaches the Ev1FileAdded event even though no
                        // list received it.
                        results.Add(envFile);
                    }
                }
                else
                {
                    if (failFiles == null) { failFiles = new List<string>(); }
                    failFiles.Add(filePath);
                }
            }

            //若有讀取失敗的檔案，則整個動作結果視為失敗!
            if (failFiles != null && failFiles.Count > 0)
            {
                // One unreadable file undoes the whole call. Example: for a.ev1, bad.ev1 and
                // c.ev1, a and c are added and bad fails; then a and c are removed with their
                // watchers, no event fires, and the method returns false with failFiles =
                // [bad.ev1].
                if (_currentProject != null && _currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile.Ev1Files != null)
                {
                    foreach (EnvFile item in results)
                    {
                        _currentProject.CurrentIdbFile.Ev1Files.Remove(item);
                        RemoveEv1FileWatcher(item.FilePath);
                    }
                }
                results.Clear(); //清除所有已經增加的 *.ev1
                isSuccess = false;
            }

            // results is non-empty here only when nothing failed. The event receives this same
            // list object.
            if (results.Count > 0)
            {
                //EVENT OR MESSENGER
                EnvFileEventArgs e = new EnvFileEventArgs { EnvFiles = results };
                if (Ev1FileAdded != null) Ev1FileAdded(this, e);
            }

            return isSuccess;
        }

        /// <summary>
        /// 目前 Ev1Files集合中是否包含指定的檔案
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool ContainsEv1File(string filePath)
        {
            // Matches on the full path, ignoring case, unlike ContainsEv1, which compares file
            // names only.
            bool isExist = false;
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) return isExist;

            foreach (EnvFile file in _currentProject.CurrentIdbFile.Ev1Files)
            {
                if (file.FilePath.ToLower() == filePath.ToLower())
                {
                    isExist = true;
                    break;
                }
            }

            return isExist;
        }

        /// <summary>
        /// 移除指定的檔案 使用 EnvFile
        /// </summary>
        /// <param name="envFile"></param>
        public void RemoveEv1(EnvFile envFile)
        {
            if (_currentProject != null && _currentProject.CurrentIdbFile != null
                && _currentProject.CurrentIdbFile.Ev1Files != null)
            {
                foreach (EnvFile item in _currentProject.CurrentIdbFile.Ev1Files)
                {
                    // Matches by exact, case-sensitive path. The break straight after Remove keeps
                    // the foreach from continuing over the changed list. The instance passed in is
                    // the one removed and reported.
                    if (item.FilePath == envFile.FilePath)
                    {
                        _currentProject.CurrentIdbFile.Ev1Files.Remove(envFile);
                        _currentProject.IsDirty = true;
                        RemoveEv1FileWatcher(envFile.FilePath);

                        //EVENT OR MESSENGER
                        EnvFileEventArgs e = new EnvFileEventArgs();
                        e.EnvFiles.Add(envFile);
                        if (Ev1FileRemoved != null) Ev1FileRemoved(this, e);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 移除指定的檔案 使用 filePath
        /// </summary>
        /// <param name="filePath"></param>
        public void RemoveEv1(string filePath)
        {
            // Works like the overload above, but the matching list entry itself is removed,
            // unwatched and reported.
            if (_currentProject != null && _currentProject.CurrentIdbFile != null
                && _currentProject.CurrentIdbFile.Ev1Files != null)
            {
                foreach (EnvFile envFile in _currentProject.CurrentIdbFile.Ev1Files)
                {
                    if (envFile.FilePath == filePath)
                    {
                        _currentProject.CurrentIdbFile.Ev1Files.Remove(envFile);
                        _currentProject.IsDirty = true;
                        RemoveEv1FileWatcher(filePath);

                        //EVENT OR MESSENGER
                        EnvFileEventArgs e = new EnvFileEventArgs();
                        e.EnvFiles.Add(envFile);
                        if (Ev1FileRemoved != null) Ev1FileRemoved(this, e);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 替換檔案
        /// </summary>
        /// <param name="oldFile"></param>
        /// <param name="newFile"></param>
        public void ReplaceEv1(string oldFile, string newFile)
        {
            if (_currentProject != null && _currentProject.CurrentIdbFile != null
                && _currentProject.CurrentIdbFile.Ev1Files != null)
            {
                //要被取代的檔案的記錄的 index
                int index = -1;
                // Locates the entry to replace by exact path. Nothing changes when it is absent,
                // when newFile does not exist, or when OpenEnvFileEx returns null.
                foreach (EnvFile item in _currentProject.CurrentIdbFile.Ev1Files)
                {
                    if (item.FilePath == oldFile)
                    {
                        index = _currentProject.CurrentIdbFile.Ev1Files.IndexOf(item);
                        break;
                    }
                }

                if (index != -1 && File.Exists(newFile))
                {
                    //讀入要取代的檔案
                    EnvFile result = OpenEnvFileEx(newFile);

                    if (result == null) return;

                    RemoveEv1FileWatcher(oldFile);

                    //紀錄原記錄做完成結果的交換
                    EnvFile removeEntry = _currentProject.CurrentIdbFile.Ev1Files[index];

                    // The old entry is captured before RemoveAt so the event can report it as
                    // OldFile. The new file takes the same index, keeping the list order.
                    _currentProject.CurrentIdbFile.Ev1Files.RemoveAt(index);
                    _currentProject.CurrentIdbFile.Ev1Files.Insert(index, result);
                    _currentProject.IsDirty = true;

                    AddEv1FileWatcher(newFile);

                    //EVENT OR MESSENGER
                    EnvFileEventArgs e = new EnvFileEventArgs { OldFile = removeEntry, NewFile = result };
                    if (Ev1FileReplaced != null) Ev1FileReplaced(this, e);
                }
            }
        }

        /// <summary>
        /// 往上移動 Ev1File
        /// </summary>
        /// <param name="ev1Files"></param>
        /// <returns></returns>
        public bool MoveUpEv1File(List<EnvFile> ev1Files)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) return false;

            //自動由小到大排序
            var temp = new SortedDictionary<int, EnvFile>();

            //找出要移動的所有檔案
            foreach (EnvFile envFile in ev1Files)
            {
                // The SortedDictionary is keyed by current index, so iteration runs in ascending
                // index order. Selected files that are not in Ev1Files are ignored.
                int index = _currentProject.CurrentIdbFile.Ev1Files.IndexOf(envFile);
                if (index != -1) temp.Add(index, envFile);
            }

            if (temp.Count <= 0) return false; //無項目移動

            bool isMove = true;
            //是否可以全部進行往上調換?  
            foreach (var item in temp)
            {
                // All-or-nothing: if any selected file is already at index 0, nothing moves and
                // the method returns false.
                if (item.Key - 1 < 0)
                {
                    isMove = false;
                    break;
                }
            }

            //進行往上調換?
            if (isMove)
            {
                _currentProject.IsDirty = true;

                //for UI event
                var resIndexEnvFileDictionary = new Dictionary<int, EnvFile>();
                // Ascending order is required, because moving from k to k-1 only shifts the item
                // at k-1, which was either not selected or has already moved. Example: [A,B,C,D]
                // moving B and D gives [B,A,C,D], then [B,A,D,C].
                foreach (var item in temp)
                {
                    int beforeIndex = item.Key;
                    int afterIndex = item.Key - 1;

                    //移除原本項目，並且把它放到新 index
                    _currentProject.CurrentIdbFile.Ev1Files.RemoveAt(beforeIndex);
                    _currentProject.CurrentIdbFile.Ev1Files.Insert(afterIndex, item.Value);

                    //for UI event
                    resIndexEnvFileDictionary.Add(afterIndex, item.Value);
                }

                //INDEX CHANED EVENT
                EnvFileEventArgs e = new EnvFileEventArgs { IndexEnvFileDictionary = resIndexEnvFileDictionary };
                // The event dictionary maps each moved file's new index to the file. It is cleared
                // as soon as the handlers return, so a handler that keeps it must copy it.
                if (Ev1FileIndexChanged != null) Ev1FileIndexChanged(this, e);
                resIndexEnvFileDictionary.Clear();
                resIndexEnvFileDictionary = null;
            }

            temp.Clear();
            temp = null;

            return isMove;
        }

        /// <summary>
        /// 往下移動 Ev1File
        /// </summary>
        /// <param name="ev1Files"></param>
        /// <returns></returns>
        public bool MoveDownEv1File(List<EnvFile> ev1Files)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) return false;

            //為了避免由大到小超過索引，將目前 ev1Files依式自動由小往大排序
            var temp = new SortedDictionary<int, EnvFile>();

            //找出要移動的所有檔案
            foreach (EnvFile envFile in ev1Files)
            {
                // Collects the current indices in ascending order; selected files that are not in
                // the list are ignored.
                int index = _currentProject.CurrentIdbFile.Ev1Files.IndexOf(envFile);
                if (index != -1) temp.Add(index, envFile);
            }

            if (temp.Count <= 0) return false; //無項目移動

            bool isMove = true;
            //是否可以全部進行往下調換?
            foreach (var item in temp)
            {
                // Any selected file at the last index blocks the whole move, and the method
                // returns false.
                if (item.Key + 1 >= _currentProject.CurrentIdbFile.Ev1Files.Count)
                {
                    isMove = false;
                    break;
                }
            }

            //進行往下調換?
            if (isMove)
            {
                _currentProject.IsDirty = true;

                //為了避免由大到小超過索引，將目前 ev1Files索引鍵反轉排序
                List<int> keys = new List<int>();
                // Keys are walked from highest to lowest so each item moves into a slot no pending
                // item holds. Example: [A,B,C,D] moving A and C: C goes first, giving [A,B,D,C],
                // then A gives [B,A,D,C].
                foreach (var item in temp) { keys.Add(item.Key); }
                keys.Sort();
                keys.Reverse();

                //for UI event
                var resIndexEnvFileDictionary = new Dictionary<int, EnvFile>();

                foreach (int key in keys)
                {
                    int beforeIndex = key;
                    int afterIndex = key + 1;

                    _currentProject.CurrentIdbFile.Ev1Files.RemoveAt(beforeIndex);
                    _currentProject.CurrentIdbFile.Ev1Files.Insert(afterIndex, temp[key]);

                    //for UI event
                    resIndexEnvFileDictionary.Add(afterIndex, temp[key]);
                }

                //INDEX CHANED EVENT
                EnvFileEventArgs e = new EnvFileEventArgs { IndexEnvFileDictionary = resIndexEnvFileDictionary };
                if (Ev1FileIndexChanged != null) Ev1FileIndexChanged(this, e);
                resIndexEnvFileDictionary.Clear();
                resIndexEnvFileDictionary = null;
                keys.Clear();
                keys = null;
            }

            temp.Clear();
            temp = null;


            return isMove;
        }

        /// <summary>
        /// 重排 Ev1File
        /// </summary>
        /// <param name="ev1Files"></param>
        public void ReOrderEv1Files(List<EnvFile> ev1Files)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) return;

            _currentProject.IsDirty = true;

            // The list is cleared and refilled in the given order, so ev1Files must hold every
            // file that should remain. A file left out is dropped from the list.
            _currentProject.CurrentIdbFile.Ev1Files.Clear();
            //for UI event
            var resIndexEnvFileDictionary = new Dictionary<int, EnvFile>();
            foreach (EnvFile envFile in ev1Files)
            {
                _currentProject.CurrentIdbFile.Ev1Files.Add(envFile);
            }

            //for UI event
            //注意：位置反排列
            for (int i = ev1Files.Count - 1; i >= 0; i--)
            {
                // The event dictionary maps each new position to its file and is filled from the
                // last position to the first. An empty ev1Files clears the list and sends an empty
                // dictionary.
                EnvFile item = ev1Files[i];
                resIndexEnvFileDictionary.Add(i, item);
            }

            //INDEX CHANED EVENT
            EnvFileEventArgs e = new EnvFileEventArgs { IndexEnvFileDictionary = resIndexEnvFileDictionary };
            if (Ev1FileIndexChanged != null) Ev1FileIndexChanged(this, e);
            resIndexEnvFileDictionary.Clear();
            resIndexEnvFileDictionary = null;
        }

        /// <summary>
        /// 判斷目前的 IDB WorkPiece是否已經存在指定的 Ev2檔
        /// </summary>
        /// <param name="fileName"></param>
        public bool ContainsEv2(string fileName)
        {
            bool result = false;

            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                // Compares lower-cased file names only, so a file with the same name in another
                // folder counts as present.
                string myFileName = fileName.ToLower();
                if (_currentProject.CurrentIdbFile.Ev2Files != null)
                {
                    foreach (EnvFile envFile in _currentProject.CurrentIdbFile.Ev2Files)
                    {
                        string name = Path.GetFileName(envFile.FilePath);
                        if (myFileName == name.ToLower())
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 判斷目前的 IDB WorkPiece是否已經存在指定的 Ev1檔
        /// </summary>
        /// <param name="fileName"></param>
        public bool ContainsEv1(string fileName)
        {
            bool result = false;

            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                string myFileName = fileName.ToLower();
                if (_currentProject.CurrentIdbFile.Ev1Files != null)
                {
                    foreach (EnvFile envFile in _currentProject.CurrentIdbFile.Ev1Files)
                    {
                        string name = Path.GetFileName(envFile.FilePath);
                        if (myFileName == name.ToLower())
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 利用 Node 儲存為 EV1檔
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="amplitudeNodes"></param>
        /// <param name="sampleRate"></param>
        public void ExportEv1File(string filePath, List<AmplitudeNode> amplitudeNodes, double sampleRate)
        {
            // File.Create truncates any existing file at filePath. The XML is written inside the
            // using block, so the stream is closed before the change event fires.
            using (FileStream fs = File.Create(filePath))
            {
                AmplitudeCurveFile root = new AmplitudeCurveFile();

                // Product comes from the entry assembly's AssemblyProductAttribute when one is
                // present; otherwise it is left unset.
                Assembly currentAsm = Assembly.GetEntryAssembly();
                object[] attbs = currentAsm.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attbs.Length > 0)
                {
                    root.Product = ((AssemblyProductAttribute)attbs[0]).Product;
                }
                root.Version = "4.60";

                // All the nodes form one amplitude curve whose ADSR receives the sample rate, and
                // the file holds only this single curve.
                AmplitudeCurve amplitudeCurve = new AmplitudeCurve(amplitudeNodes);
                amplitudeCurve.ADSR.SampleRate = sampleRate;

                root.AmplitudeCurves.Add(amplitudeCurve);

                XmlSerializer serializer = new XmlSerializer(typeof(AmplitudeCurveFile));
                serializer.Serialize(fs, root);
            }

            //EVENT OR MESSENGER
            if (Ev1FileChanged != null)
            {
                // Listeners get a new EnvFile holding only the path, not the matching entry from
                // Ev1Files.
                EnvFile file = new EnvFile { FilePath = filePath };
                EnvFileEventArgs e = new EnvFileEventArgs();
                e.EnvFiles.Add(file);
                Ev1FileChanged(this, e);
            }
        }

        /// <summary>
        /// 增加 *.ev2 檔
        /// </summary>
        /// <param name="filePaths"></param>
        /// <param name="failFiles"></param>
        /// <returns></returns>
        public bool AddEv2(string[] filePaths, out List<string> failFiles)
        {
            // Mirrors AddEv1 against Ev2Files. Duplicates by full path are skipped, any unreadable
            // file rolls back every file added in this call, and Ev2FileAdded fires only when
            // nothing failed.
            failFiles = null;
            bool isSuccess = true;
            List<EnvFile> results = new List<EnvFile>();
            foreach (string filePath in filePaths)
            {
                EnvFile envFile = OpenEnvFileEx(filePath);

                if (envFile != null)
                {
                    //該檔不存在 Ev2File 之下才允許增加
                    if (ContainsEv2File(filePath) == false)
                    {
                        //確認專案存在 ，且 當前 Idb 檔必須有物件之下才允許增加
                        if (_currentProject != null && _currentProject.CurrentIdbFile != null)
                        {
                            //確認 Ev2Files 物件存在才可以增加
                            if (_currentProject.CurrentIdbFile.Ev2Files != null)
                            {
                                _currentProject.CurrentIdbFile.Ev2Files.Add(envFile);

                                AddEv2FileWatcher(filePath);
                            }

                            _currentProject.IsDirty = true;
                        }


                        results.Add(envFile);
                    }
                }
                else
                {
                    if (failFiles == null) { failFiles = new List<string>(); }
                    failFiles.Add(filePath);
                }
            }

            //若有讀取失敗的檔案，則整個動作結果視為失敗!
            if (failFiles != null && failFiles.Count > 0)
            {
                if (_currentProject != null && _currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile.Ev2Files != null)
                {
                    foreach (EnvFile item in results)
                    {
                        _currentProject.CurrentIdbFile.Ev2Files.Remove(item);
                        RemoveEv2FileWatcher(item.FilePath);
                    }
                }
                results.Clear(); //清除所有已經增加的 *.ev2
                isSuccess = false;
            }

            if (results.Count > 0)
            {
                //EVENT OR MESSENGER
                EnvFileEventArgs e = new EnvFileEventArgs { EnvFiles = results };
                if (Ev2FileAdded != null) Ev2FileAdded(this, e);
            }
            return isSuccess;
        }

        /// <summary>
        /// 增加 QMidi 5.0 *.ev2 & 5.0 *.env 檔
        /// </summary>
        /// <param name="filePaths"></param>
        /// <param name="failFiles"></param>
        /// <returns></returns>
        public bool AddNy5PlusEv2(string[] filePaths, out List<string> failFiles)
        {
            failFiles = null;
            bool isSuccess = true;
            List<EnvFile> results = new List<EnvFile>();
            foreach (string filePath in filePaths)
            {
                EnvFile envFile = null;

                //5.0 env 檔多增加 00 , 3C , end bias
                if (filePath.ToLower().EndsWith(".env"))
                {
                    // The .env check ignores letter case. Other files go through OpenEnvFileEx
                    // unchanged.
                    envFile = OpenNy5EnvFile(filePath);
                    if (envFile != null)
                    {
                        //首要新增的節點
                        double maxAbsDiff = 100;
                        // Three nodes at level 100 go in front, at abscissas 0, 100 and 110, and
                        // every existing node shifts right by 110 (nodes at 0 and 50 end at 110
                        // and 160). Inserting each at index 0 in reverse order leaves zeroNode,
                        // secondNode, thirdsNode first.
                        LineNode zeroNode = new LineNode(0, 100);
                        LineNode secondNode = new LineNode(zeroNode.Abscissa + maxAbsDiff, 100);
                        LineNode thirdsNode = new LineNode(secondNode.Abscissa + 10, 100);

                        //其它節點往後推 第三節點的橫軸長
                        foreach (INode node in envFile.EnvNodes) { node.Abscissa += thirdsNode.Abscissa; }

                        //最後將最後還節點插入記錄中
                        envFile.EnvNodes.Insert(0, thirdsNode);
                        envFile.EnvNodes.Insert(0, secondNode);
                        envFile.EnvNodes.Insert(0, zeroNode);

                        //再置入 ADSR
                        envFile.ADSR = new ADSR();
                        // Release ends at Count - 1, the last node index. With two original nodes
                        // the list has five, giving attack Range(0, 1), decay Range(1, 2) and
                        // release Range(2, 4).
                        envFile.ADSR.Attack = new Range(0, 1);
                        envFile.ADSR.Decay = new Range(1, 2);
                        envFile.ADSR.Release = new Range(2, envFile.EnvNodes.Count - 1);
                    }
                }
                else envFile = OpenEnvFileEx(filePath);

                // Unlike AddEv2, a duplicate path is skipped with continue and leaves results
                // unchanged, and an unreadable file does not undo the files already added.
                if (envFile != null)
                {
                    //該檔不存在 Ev2File 之下才允許增加
                    if (_currentProject != null && _currentProject.CurrentIdbFile != null && _currentProject.CurrentIdbFile.Ev2Files != null && ContainsEv2File(filePath)) continue;

                    //確認專案存在 ，且 當前 Idb 檔必須有物件之下才允許增加
                    if (_currentProject != null && _currentProject.CurrentIdbFile != null)
                    {
                        //確認 Ev2Files 物件存在才可以增加
                        if (_currentProject.CurrentIdbFile.Ev2Files != null)
                        {
                            _currentProject.CurrentIdbFile.Ev2Files.Add(envFile);

                            AddEv2FileWatcher(filePath);
                        }

                        _currentProject.IsDirty = true;
                    }


                    results.Add(envFile);
                }
                else
                {
                    if (failFiles == null) { failFiles = new List<string>(); }
                    failFiles.Add(filePath);
                }
            }

            //若沒有任何讀取成功的檔案，則整個動作結果視為失敗!
            if (results.Count > 0)
            {
                // Success here means at least one file was added. Failures roll nothing back, and
                // a call where every file failed or was a duplicate returns false without raising
                // an event.
                if (Ev2FileAdded != null)
                {
                    EnvFileEventArgs e = new EnvFileEventArgs();
                    e.EnvFiles = results;
                    Ev2FileAdded(this, e);
                }
            }
            else
            {
                results = null;
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// 目前 Ev2Files 集合中是否包含指定的檔案
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool ContainsEv2File(string filePath)
        {
            bool isExist = false;
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) return isExist;

            // Matches on the full path, ignoring case, unlike ContainsEv2, which compares file
            // names only.
            foreach (EnvFile file in _currentProject.CurrentIdbFile.Ev2Files)
            {
                if (file.FilePath.ToLower() == filePath.ToLower())
                {
                    isExist = true;
                    break;
                }
            }

            return isExist;
        }

        /// <summary>
        /// 移除指定的檔案 使用 EnvFile
        /// </summary>
        /// <param name="envFile"></param>
        public void RemoveEv2(EnvFile envFile)
        {
            // Matches by exact path and removes the passed instance, breaking right after the
            // change, as RemoveEv1 does for Ev1Files.
            if (_currentProject != null && _currentProject.CurrentIdbFile != null
                && _currentProject.CurrentIdbFile.Ev2Files != null)
            {
                foreach (EnvFile item in _currentProject.CurrentIdbFile.Ev2Files)
                {
                    if (item.FilePath == envFile.FilePath)
                    {
                        _currentProject.CurrentIdbFile.Ev2Files.Remove(envFile);
                        _currentProject.IsDirty = true;
                        RemoveEv2FileWatcher(envFile.FilePath);

                        //EVENT OR MESSENGER
                        EnvFileEventArgs e = new EnvFileEventArgs();
                        e.EnvFiles.Add(envFile);
                        if (Ev2FileRemoved != null) Ev2FileRemoved(this, e);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 移除指定的檔案 使用 filePath
        /// </summary>
        /// <param name="filePath"></param>
        public void RemoveEv2(string filePath)
        {
            // Removes, unwatches and reports the list's own entry whose path matches exactly.
            if (_currentProject != null && _currentProject.CurrentIdbFile != null
                && _currentProject.CurrentIdbFile.Ev2Files != null)
            {
                foreach (EnvFile envFile in _currentProject.CurrentIdbFile.Ev2Files)
                {
                    if (envFile.FilePath == filePath)
                    {
                        _currentProject.CurrentIdbFile.Ev2Files.Remove(envFile);
                        _currentProject.IsDirty = true;
                        RemoveEv2FileWatcher(filePath);

                        //EVENT OR MESSENGER
                        EnvFileEventArgs e = new EnvFileEventArgs();
                        e.EnvFiles.Add(envFile);
                        if (Ev2FileRemoved != null) Ev2FileRemoved(this, e);

                        break;
                    }
                }
            }

        }

        /// <summary>
        /// 替換檔案
        /// </summary>
        /// <param name="oldFile"></param>
        /// <param name="newFile"></param>
        public void ReplaceEv2(string oldFile, string newFile)
        {
            // Performs the same in-place swap as ReplaceEv1 over Ev2Files: the new file is read
            // before the list changes, and the event carries the old entry and the new one.
            if (_currentProject != null && _currentProject.CurrentIdbFile != null
                && _currentProject.CurrentIdbFile.Ev2Files != null)
            {
                //要被取代的檔案的記錄的 index
                int index = -1;
                foreach (EnvFile item in _currentProject.CurrentIdbFile.Ev2Files)
                {
                    if (item.FilePath == oldFile)
                    {
                        index = _currentProject.CurrentIdbFile.Ev2Files.IndexOf(item);
                        break;
                    }
                }

                if (index != -1 && File.Exists(newFile))
                {
                    //讀入要取代的檔案
                    EnvFile result = OpenEnvFileEx(newFile);

                    if (result == null) return;

                    RemoveEv2FileWatcher(oldFile);

                    //紀錄原記錄做完成結果的交換
                    EnvFile removeEntry = _currentProject.CurrentIdbFile.Ev2Files[index];

                    _currentProject.CurrentIdbFile.Ev2Files.RemoveAt(index);
                    _currentProject.CurrentIdbFile.Ev2Files.Insert(index, result);
                    _currentProject.IsDirty = true;

                    AddEv2FileWatcher(newFile);

                    //EVENT OR MESSENGER
                    EnvFileEventArgs e = new EnvFileEventArgs { OldFile = removeEntry, NewFile = result };
                    if (Ev2FileReplaced != null) Ev2FileReplaced(this, e);
                }

            }
        }

        /// <summary>
        /// 往上移動 Ev2File
        /// </summary>
        /// <param name="ev2Files"></param>
        /// <returns></returns>
        public bool MoveUpEv2File(List<EnvFile> ev2Files)
        {
            // Applies the same all-or-nothing upward move as MoveUpEv1File to Ev2Files and reports
            // it through Ev2FileIndexChanged.
            if (_currentProject == null || _currentProject.CurrentIdbFile == null) return false;

            //自動由小到大排序
            var temp = new SortedDictionary<int, EnvFile>();

            //找出要移動的所有檔案
            foreach (EnvFile envFile in ev2Files)
            {
                // Selected files not in Ev2Files are ignored. The remaining ones are ordered by
                // current index.
                int index = _currentProject.CurrentIdbFile.Ev2Files.IndexOf(envFile);
                if (index != -1) temp.Add(index, envFile);
            }

            if (temp.Count <= 0) return false; //無項目移動

            bool isMove = true;
            //是否可以全部進行往上調換?  
            foreach (var item in temp)
            {
                // A selected file at index 0 blocks the whole move.
                if (item.Key - 1 < 0)
                {
                    isMove = false;
                    break;
                }
            }

            //進行往上調換?
            if (isMove)
            {
                _currentProject.IsDirty = true;

                //for UI event
                var resIndexEnvFileDictionary = new Dictionary<int, EnvFile>();
                // Ascending order keeps each move from disturbing a selected item that has not
                // moved yet.
                foreach (var item in temp)
                {
                    int beforeIndex = item.Key;
                    int afterIndex = item.Key - 1;

                    //移除原本項目，並且把它放到新 index
                    _currentProject.CurrentIdbFile.Ev2Files.RemoveAt(beforeIndex);
                    _currentProject.CurrentIdbFile.Ev2Files.Insert(afterIndex, item.Value);

                    //for UI event
                    resIndexEnvFileDictionary.Add(afterIndex, item.Value);
                }

                //INDEX CHANED EVENT
                EnvFileEventArgs e = new EnvFileEventArgs { IndexEnvFileDictionary = resIndexEnvFileDictionary };
                // The dictionary maps new index to file and is cleared right after the handlers
                // run.
                if (Ev2FileIndexChanged != null) Ev2FileIndexChanged(this, e);
                resIndexEnvFileDictionary.Clear();
                resIndexEnvFileDictionary = null;
            }

            temp.Clear();
            temp = null;

            return isMove;
        }
    }
}
