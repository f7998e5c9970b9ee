/*
 * Converts instrument database files into the UI model tree rooted at IdbModel, and converts that
 * tree back into files. Loading checks that the file exists, opens it with IdbFile2 and compares
 * its Comment against the expected IC series. It then builds timbre patches three levels deep
 * (patch, sub patch, audio) and percussion patches two levels deep (patch, audio), with Parent
 * links pointing back up. Saving walks the same tree back into Patch lists, writes a temporary
 * file and copies it over the target. Failures are mostly reported through caller-supplied
 * callbacks rather than thrown, and the class keeps no fields, so calls share no state.
 */
using Nyquest.Md2FileConverter.SoundFile;
using QMelody.Ui.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;

namespace QMelody.Ui.Service
{
    using File = System.IO.File;

    /// <summary>
    /// Stateless service; each public method builds its own IdbFile2 and model objects, so separate
    /// calls do not affect each other.
    /// </summary>
    internal class IdbService
    {
        /// <summary>
        /// 指定されたファイルパスで新しいIdbModelオブジェクトを作成します。
        /// isDefaultListがtrueの場合、Timbresリストには128個の標準音色、
        /// Percussionリストには128個の標準打楽器がデフォルトで含まれます。
        /// </summary>
        /// <param name="path">IDBファイルのパス。</param>
        /// <param name="isDefaultList">リストをデフォルトで初期化するかどうか。</param>
        /// <returns>作成されたIdbModelオブジェクト。</returns>
        public Model.Instrument.IdbModel CreateNewIdbModel(string path, bool isDefaultList)
        {
            // IsDirty starts true so a freshly created model counts as unsaved even before any
            // patch is edited; IcSeries is left at its default here.
            var idbModel = new Model.Instrument.IdbModel()
            {
                FilePath = path,
                IsDirty = true,
            };

            // 復号化されていないフォルダから選択して読み込んだ場合、Timbre, Percussionのリストは空である
            if (!isDefaultList)
            {
                // An empty model has null Timbres and Percussion, which ConvertToIdbFile handles
                // on save through the null-conditional ToList and the null checks in the list
                // converters.
                return idbModel;
            }

            // 音色リスト生成
            var timbreList = new ObservableCollection<Model.Instrument.PatchModel>();
            for (int i = 0; i < 128; i++)
            {
                // Timbre entries get a SubPatchModel collection, because ConvertToTimbreList later
                // casts SubPatchList to exactly that type; a different element type would make the
                // cast yield null and the patch would be saved with no sub patches.
                var timbre = new Model.Instrument.PatchModel()
                {
                    Id = i,
                    Name = MidiUtils.GetIdbTimbrePatchName(i),
                    Type = Enum.PatchType.Timbre,
                    SubPatchList = new ObservableCollection<Model.Instrument.SubPatchModel>(),
                };
                timbreList.Add(timbre);
            }
            idbModel.Timbres = timbreList;

            // 打楽器リスト生成
            var percussionList = new ObservableCollection<Model.Instrument.PatchModel>();
            for (int i = 0; i < 128; i++)
            {
                // Percussion entries get an AudioPatchModel collection instead, matching the
                // two-level shape built by ConvertPercussionPatchModels and the cast in
                // ConvertToPercussionList.
                var percussion = new Model.Instrument.PatchModel()
                {
                    Id = i,
                    Name = MidiUtils.GetIdbPercussionName(i),
                    Type = Enum.PatchType.Percussion,
                    SubPatchList = new ObservableCollection<Model.Instrument.AudioPatchModel>(),
                };
                percussionList.Add(percussion);
            }
            idbModel.Percussion = percussionList;

            return idbModel;
        }

        /// <summary>
        /// Converts each path in turn, keeps every model that loaded, and reports the outcome once
        /// after the loop. The callback gets false with a path-to-message map when any file failed,
        /// otherwise true with null. Partial success still returns the models that did load.
        /// </summary>
        public List<Model.Instrument.IdbModel> ConvertIdbModels(Action<bool, Dictionary<string, string>> action, List<string> idbPaths, Enum.IcSeries icSeries)
        {
            var idbModels = new List<Model.Instrument.IdbModel>();
            var idbPathList = idbPaths;
            var failedList = new Dictionary<string, string>();
            var selectedIcSeries = icSeries;
            foreach (var idbPath in idbPathList)
            {
                // Captured by the lambda below, so after ConvertIdbModel returns it holds the last
                // message that call reported, or stays empty if nothing was reported.
                var msg = string.Empty;
                var idbModel = this.ConvertIdbModel(
                    (message) => { msg = message; },
                    idbPath, selectedIcSeries);
                if (idbModel == null)
                {
                    // Keyed by path: if the same path appears twice in the input and fails both
                    // times, Dictionary.Add throws ArgumentException, and that exception is not
                    // caught here.
                    failedList.Add(idbPath, msg);
                    continue;
                }

                idbModels.Add(idbModel);
            }

            if (failedList.Count() > 0)
            {
                // Invoked once for the whole batch, not once per file, so the caller sees all
                // failures together.
                action(false, failedList);
            }
            else
            {
                action(true, null);
            }

            return idbModels;
        }

        /// <summary>
        /// Runs the checks in a fixed order (file exists, file opens, IC series matches) and
        /// converts only when all of them pass. On each failure it passes one message to the
        /// callback and returns null. Any exception, including one thrown during conversion, also
        /// becomes a callback message with a null result.
        /// </summary>
        public Model.Instrument.IdbModel ConvertIdbModel(Action<string> action, string idbPath, Enum.IcSeries icSeries)
        {
            try
            {
                // ファイルのチェック
                var path = idbPath;
                var icType = icSeries;
                if (!File.Exists(path))
                {
                    var fileName = Path.GetFileName(path);
                    // F0004;{0}ファイルが存在しません
                    var message = string.Format(ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0022), fileName);
                    action(message);
                    return null;
                }
                var idbFile = new IdbFile2();
                if (!idbFile.Open(path))
                {
                    // F0006;{0}ファイルは開けませんでした
                    var message = string.Format(ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0008), path);
                    action(message);
                    return null;
                }
                // IDBファイルより、ICシリーズ：NYWの変換と比較する
                var icString = idbFile.Comment;
                // An unrecognised comment maps to null, and null never equals the non-nullable
                // icType. For example, a comment "NY6" against a selected Ny5A, or even against
                // NyNone, is still reported as a mismatch.
                var icTypeFromFile = this.ConvertIcSeries(icString);
                if (icTypeFromFile != icType)
                {
                    // F0010:選択したICシリーズ：{1}と、IDBファイル：{0}に含まれたICシリーズの{1}と一致しません
                    var message = string.Format(
                        ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0010),
                        Path.GetFileName(path),
                        icType.GetString());
                    action(message);
                    return null;
                }

                // Reached only after the series matched, so the NyNone fallback inside
                // ConvertToIdbModel never applies on this path.
                var idbModel = ConvertToIdbModel(idbFile);
                return idbModel;
            }
            catch (Exception ex)
            {
                action(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 指定されたファイルパスでIDBファイルを再読み込みし、指定されたIDBモデルのTimbresとPercussionプロパティを更新します。
        /// 操作が成功した場合はtrueを、失敗した場合はfalseを返します。
        /// </summary>
        /// <param name="action"></param>
        /// <param name="idbModel"></param>
        /// <returns></returns>
        public bool ReloadIdbModel(Action<string> action, Model.Instrument.IdbModel idbModel)
        {
            // Uses the model's own FilePath and IcSeries rather than parameters, so the model must
            // already hold both before reloading.
            try
            {
                var model = idbModel;
                var path = model.FilePath;
                var icType = model.IcSeries;
                if (!File.Exists(path))
                {
                    // F0004;配置ファイルが存在しません「{0}」アンインストールしてください。
                    var memssag = string.Format(ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0004), path);
                    action(memssag);
                    return false;
                }

                var idbFile = new IdbFile2();
                if (!idbFile.Open(path))
                {
                    // F0006;ファイルは開けませんでした。{0}
                    var message = string.Format(ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0008), path);
                    action(message);
                    return false;
                }
                // IDBファイルより、ICシリーズ：NYWの変換と比較する
                var icString = idbFile.Comment;
                var icTypeFromFile = this.ConvertIcSeries(icString);
                // The same comparison as ConvertIdbModel: a file whose series was changed on disk
                // since the first load is rejected, and the model is left as it was.
                if (icTypeFromFile != icType)
                {
                    //  F0010:選択したICシリーズ：{1}と、IDBファイル：{0}に含まれたICシリーズの{1}と一致しません
                    var message = string.Format(
                        ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0010),
                        Path.GetFileName(path),
                        icType.GetString());
                    action(message);
                    return false;
                }

                var timbreList = ConvertTimbrePatchModels(idbFile.Patches);
                var percussionList = ConvertPercussionPatchModels(idbFile.Drums);
                // Both collections are built before either is assigned, so an exception during
                // conversion leaves the model's existing Timbres and Percussion untouched.
                // FilePath and IcSeries are never changed by a reload.
                model.Timbres = timbreList;
                model.Percussion = percussionList;

                return true;
            }
            catch (Exception ex)
            {
                action(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Builds a complete model from an already opened file; the path comes from the file
        /// object's strFileName, not from the caller's string.
        /// </summary>
        private Model.Instrument.IdbModel ConvertToIdbModel(IdbFile2 idbFile)
        {
            var filePath = idbFile.strFileName;
            var tiberList = this.ConvertTimbrePatchModels(idbFile.Patches);
            var percList = this.ConvertPercussionPatchModels(idbFile.Drums);
            var comment = idbFile.Comment;
            // A comment that matches no known series gives NyNone rather than a null series on the
            // model.
            var icSeries = this.ConvertIcSeries(comment) ?? Enum.IcSeries.NyNone;

            var idbModel = new Model.Instrument.IdbModel()
            {
                FilePath = filePath,
                Timbres = tiberList,
                Percussion = percList,
                IcSeries = icSeries,
            };
            return idbModel;
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower, so "NY5A", "Ny5a" and "ny5a" all map to
        /// Ny5A. This is the inverse of the overload below, which writes the upper-case forms.
        /// </summary>
        private Enum.IcSeries? ConvertIcSeries(string icString)
        {
            switch (icString.ToLower())
            {
                case "ny5a":
                    return Enum.IcSeries.Ny5A;
                case "ny5b/5c":
                    return Enum.IcSeries.Ny5B5C;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Produces the text stored in the file's Comment on save. Any series other than the two
        /// listed, NyNone included, gives an empty string, which the string overload reads back as
        /// null.
        /// </summary>
        private string ConvertIcSeries(Enum.IcSeries icType)
        {
            switch (icType)
            {
                case Enum.IcSeries.Ny5A:
                    return "NY5A";
                case Enum.IcSeries.Ny5B5C:
                    return "NY5B/5C";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// IDBFileのDrums(Patch)を、変換して、UIパッチプロパティにセットする
        /// </summary>
        /// <param name="patchList"></param>
        /// <returns></returns>
        private ObservableCollection<Model.Instrument.PatchModel> ConvertPercussionPatchModels(List<Patch> patchList)
        {
            // Percussion patches have no sub-patch level: the patch's own PatchDatas become
            // AudioPatchModels placed directly in SubPatchList.
            var patchPatchs = patchList;
            var patchType = Enum.PatchType.Percussion;
            var modelList = new ObservableCollection<Model.Instrument.PatchModel>();
            foreach (var patch in patchPatchs)
            {
                // Convert.ToInt32 throws FormatException for a non-numeric ID; on the load paths
                // that exception is caught by the caller and reported as a message.
                var model = new Model.Instrument.PatchModel()
                {
                    Id = Convert.ToInt32(patch.ID),
                    Name = patch.Name,
                    Type = patchType,
                };
                var audioList = this.ConvertAudioPatchModels(patch.PatchDatas, patchType);
                foreach (var audio in audioList)
                {
                    // Parent points at the patch itself, because percussion audio sits one level
                    // below the patch.
                    audio.Parent = model;
                }
                model.SubPatchList = audioList;
                modelList.Add(model);
            }
            return modelList;
        }

        /// <summary>
        /// IDBFileのPatches(Patch)を、変換して、UIパッチプロパティにセットする
        /// </summary>
        /// <param name="patchList"></param>
        /// <returns></returns>
        private ObservableCollection<Model.Instrument.PatchModel> ConvertTimbrePatchModels(List<Patch> patchList)
        {
            var patchPatchs = patchList;
            var patchType = Enum.PatchType.Timbre;
            var modelList = new ObservableCollection<Model.Instrument.PatchModel>();
            foreach (var patch in patchPatchs)
            {
                var model = new Model.Instrument.PatchModel()
                {
                    Id = Convert.ToInt32(patch.ID),
                    Name = patch.Name,
                    Type = patchType,
                };
                // Timbre patches keep the extra sub-patch level: each SubPatch becomes a
                // SubPatchModel whose Children are the audio models.
                var subPatchList = this.ConvertSubPatchModels(patch, patchType);
                foreach (var subPatch in subPatchList)
                {
                    // Sub patches point to the patch, while their audio children are linked to the
                    // sub patch inside ConvertSubPatchModels, giving an upward chain audio → sub
                    // patch → patch.
                    subPatch.Parent = model;
                }
                model.SubPatchList = subPatchList;
                modelList.Add(model);
            }
            return modelList;
        }

        /// <summary>
        /// Keeps the file's sub-patch order and sets each audio child's Parent to its
        /// SubPatchModel. The Mode of the new SubPatchModel is not set here.
        /// </summary>
        private ObservableCollection<Model.Instrument.SubPatchModel> ConvertSubPatchModels(Patch patch, Enum.PatchType type)
        {
            var subPatchList = new ObservableCollection<Model.Instrument.SubPatchModel>();


            var patchType = type;
            foreach (var subPatch in patch.SubPatchs)
            {
                var children = this.ConvertAudioPatchModels(subPatch.PatchDatas, patchType);
                var model = new Model.Instrument.SubPatchModel()
                {
                    Name = subPatch.Name,
                    Type = patchType,
                    Children = children,
                };
                foreach (var audio in children)
                {
                    audio.Parent = model;
                }
                subPatchList.Add(model);
            }
            return subPatchList;
        }

        /// <summary>
        /// A thin loop over GetAudioPatchModel that keeps the input order, so index positions match
        /// between the file list and the model list.
        /// </summary>
        private ObservableCollection<Model.Instrument.AudioPatchModel> ConvertAudioPatchModels(List<NYWPatch> patch, Enum.PatchType patchType)
        {
            var list = new ObservableCollection<Model.Instrument.AudioPatchModel>();

            var nywPatchList = patch;
            var patchTypes = patchType;
            foreach (var nywPatch in nywPatchList)
            {
                var model = this.GetAudioPatchModel(nywPatch, patchTypes);
                list.Add(model);
            }
            return list;
        }

        /// <summary>
        /// Turns one NYWPatch into an AudioPatchModel. An envelope stored at interval 4 is rescaled
        /// to interval 8, so the model only ever holds interval 8 for such data. Wave bytes are
        /// reinterpreted as 16-bit samples in platform byte order.
        /// </summary>
        private Model.Instrument.AudioPatchModel GetAudioPatchModel(NYWPatch patch, Enum.PatchType patchType)
        {
            var nywPatch = patch;
            var patchTypes = patchType;
            var patchData = nywPatch.Info;
            var envList = patchData.EnvList;
            // エンベロープコレクションを二倍に変換させる
            var envCollection = new ObservableCollection<System.Windows.Point>();
            var interval = patchData.Interval;
            // Only the value 4 is rescaled; any other interval is copied as is, together with its
            // envelope.
            if (interval == 4)
            {
                interval = 8;
                // The model keeps the rescaled points, and ConvertAudioPatch writes them back
                // unchanged, so a file loaded at interval 4 is saved with interval 8 and doubled X
                // values.
                envList = ConvertEnvelopeInterval4To8(envList);
            }
            foreach (var point in envList)
            {
                envCollection.Add(new System.Windows.Point(point.X, point.Y));
            }
            // Two bytes per sample: for example, 8 wave bytes give a 4-element short array, and
            // BlockCopy fills it byte for byte.
            var waveData = new short[patchData.WaveInfo.Count / 2];// バイトから、ショートの配離へ変換する
            System.Buffer.BlockCopy(patchData.WaveInfo.ToArray(), 0, waveData, 0, patchData.WaveInfo.Count);
            var waves = waveData.ToList();
            var audio = new Model.Instrument.AudioPatchModel()
            {
                FileName = nywPatch.FileName,
                MaxPitch = patchData.MaxPitch,
                MinPitch = patchData.MinPitch,
                BasePitch = patchData.BasePitch,
                SampleRate = patchData.SampleRate,
                BitsPerSample = patchData.BitPerSample,
                RomSize = patchData.RomSize,
                Interval = interval,
                Step = patchData.Step,
                Tempo = patchData.Tempo,
                Factor = patchData.Factor,
                EnvelopeCollection = envCollection,
                SampleData = waves,
                Mode = patchData.Mode == 0 ? Enum.SynthesizedMode.Tail : Enum.SynthesizedMode.Head,
                Type = patchTypes,
            };

            return audio;
        }

        /// <summary>
        /// IDBファイルを保存する
        /// </summary>
        /// <param name="action"></param>
        /// <param name="model"></param>
        /// <param name="path"></param>
        public void SaveIdbFile(Action<bool, string> action, int index, Model.Instrument.IdbModel model, string path)
        {
            string tempFolderPath = null;
            try
            {
                if (model == null || string.IsNullOrEmpty(path))
                {
                    return;
                }

                // The content is first written to a temporary file, so the target file is replaced
                // only after a full write has finished.
                tempFolderPath = Path.GetTempFileName();
                var idbFile = this.ConvertToIdbFile(index, model, Path.GetFileName(path));
                // 付加情報を書き出す
                idbFile.WriteIDBFileValue();
                idbFile.Write(tempFolderPath);
                if (!File.Exists(tempFolderPath))
                {
                    action(false, path);
                    return;
                }

                // Overwrite is allowed, so an existing file at the path is replaced in one copy.
                File.Copy(tempFolderPath, path, true);
                FileUtility.DeleteFile(tempFolderPath);
                action(true, string.Empty);
            }
            catch (Exception ex)
            {
                var errMessage = ex.Message;
                action(false, errMessage);
                // Removes the temporary file if it was already created when the exception
                // happened, so a failed save does not leave it behind.
                if (tempFolderPath != null && File.Exists(tempFolderPath))
                {
                    FileUtility.DeleteFile(tempFolderPath);
                }
            }
        }

        /// <summary>
        /// Assembles an IdbFile2 from the model. The index parameter only feeds the patch IDs.
        /// Comment receives the series text that loading later compares, so the saved series must
        /// be one of the two recognised values for the file to reload under that series.
        /// </summary>
        private IdbFile2 ConvertToIdbFile(int index, Model.Instrument.IdbModel idbModel, string fileName)
        {
            var model = idbModel;
            var idbIndex = index;
            // The null-conditional ToList passes null for a missing collection, and both
            // converters return an empty list in that case.
            var timbreList = this.ConvertToTimbreList(idbIndex, model.Timbres?.ToList());
            var percussionList = this.ConvertToPercussionList(idbIndex, model.Percussion?.ToList());

            //以下の要素は、WriteIDBFileValue()メソッドを呼ぶと、毎回計算しなおされる
            var idbFile = new IdbFile2()
            {
                Date = "20090615", // 日付
                CopyRight = "NYQUEST", // 著作権情報
                SystemDefine = "1", // システム定義
                Comment = this.ConvertIcSeries(model.IcSeries),
                Version = "2.0",
                FileName = fileName, // IDB ファイル名
            };

            idbFile.Patches.AddRange(timbreList);
            idbFile.Drums.AddRange(percussionList);

            return idbFile;
        }

        /// <summary>
        /// Builds one Patch per percussion model, with its audio taken straight from SubPatchList.
        /// IDs are "IP" followed by the index and the patch Id concatenated, so index 1 and Id 35
        /// give "IP135".
        /// </summary>
        private List<Patch> ConvertToPercussionList(int index, List<Model.Instrument.PatchModel> patchModelList)
        {
            var patchList = new List<Patch>();
            var modelList = patchModelList;
            var idbIndex = index;
            if (modelList == null)
            {
                return patchList;
            }

            foreach (var patchModel in modelList)
            {
                // The as cast yields null when SubPatchList holds another element type, and
                // ConvertAudioPatchList then returns an empty list, so the patch is written with
                // no audio data.
                var audioModelList = (patchModel.SubPatchList as ObservableCollection<Model.Instrument.AudioPatchModel>)?.ToList();
                var patchDatas = this.ConvertAudioPatchList(audioModelList);
                var patch = new Patch()
                {
                    ID = $"IP{idbIndex}{patchModel.Id}",
                    Name = patchModel.Name,
                    PatchDatas = patchDatas,
                };
                patchList.Add(patch);
            }
            return patchList;
        }

        /// <summary>
        /// The timbre counterpart: the ID prefix is "IG" (index 2, Id 7 gives "IG27"), and the data
        /// is written as SubPatchs rather than direct PatchDatas.
        /// </summary>
        private List<Patch> ConvertToTimbreList(int index, List<Model.Instrument.PatchModel> patchModelList)
        {
            var patchList = new List<Patch>();
            var modelList = patchModelList;
            var idbIndex = index;
            if (modelList == null)
            {
                return patchList;
            }

            foreach (var patchModel in modelList)
            {
                // As with percussion, a SubPatchList of any other element type produces an empty
                // sub-patch list for this patch.
                var subPatchModelList = (patchModel.SubPatchList as ObservableCollection<Model.Instrument.SubPatchModel>)?.ToList();
                var subPatchs = this.ConvertSubPatchList(subPatchModelList);
                var patch = new Patch()
                {
                    ID = $"IG{idbIndex}{patchModel.Id}",
                    Name = patchModel.Name,
                    SubPatchs = subPatchs,
                };
                patchList.Add(patch);
            }
            return patchList;
        }

        /// <summary>
        /// Converts sub-patch models, skipping any whose Mode is None or whose required audio is
        /// missing, so the file can hold fewer sub patches than the model. Each written sub patch
        /// gets a PatchData summary built from the chosen audio, and every sub patch receives ID
        /// "0".
        /// </summary>
        private List<SubPatch> ConvertSubPatchList(List<Model.Instrument.SubPatchModel> subPatchModelList)
        {
            var subPatchList = new List<SubPatch>();


            var subPatchModels = subPatchModelList;
            if (subPatchModels == null)
            {
                return subPatchList;
            }
            foreach (var subPatchModel in subPatchModels)
            {
                // A sub patch with no synthesis mode is left out of the file altogether, even if
                // it has children.
                if (subPatchModel.Mode == Enum.SynthesizedMode.None)
                {
                    continue;
                }
                // All children are written as patch data, whatever their mode; the mode only
                // decides which child supplies the summary values below.
                var audioPatchList = (subPatchModel.Children as ObservableCollection<Model.Instrument.AudioPatchModel>)?.ToList();
                var audiList = this.ConvertAudioPatchList(audioPatchList);
                var subName = subPatchModel.Name;
                int patMode = 0;
                int patMax = 0;
                int patMin = 0;
                int patBase = 0;
                int patSampleRate = 0;
                int patBitsPerSample = 0;
                int patInterval = 0;
                int patStep = 0;
                int patTempo = 0;
                // These defaults survive only when Mode matches none of the switch cases. Each
                // case overwrites every value, Factor included, from the selected audio.
                int patFactor = 12;
                int patRomSize = 0;
                switch (subPatchModel.Mode)
                {
                    case Enum.SynthesizedMode.Tail:
                        var tailAudio = subPatchModel.GetAudioPatchModel(Enum.SynthesizedMode.Tail);
                        if (tailAudio == null)
                        {
                            // Here continue applies to the enclosing foreach, so the whole sub
                            // patch is skipped, not just this case.
                            continue;
                        }
                        patMode = 0;
                        patMax = tailAudio.MaxPitch;
                        patMin = tailAudio.MinPitch;
                        patBase = tailAudio.BasePitch;
                        patSampleRate = tailAudio.SampleRate;
                        patBitsPerSample = tailAudio.BitsPerSample;
                        patInterval = tailAudio.Interval;
                        patStep = tailAudio.Step;
                        patTempo = tailAudio.Tempo;
                        patFactor = tailAudio.Factor;
                        patRomSize = tailAudio.RomSize;
                        break;
                    case Enum.SynthesizedMode.Head:
                        var headAudio = subPatchModel.GetAudioPatchModel(Enum.SynthesizedMode.Head);
                        if (headAudio == null)
                        {
                            continue;
                        }
                        patMode = 1;
                        patMax = headAudio.MaxPitch;
                        patMin = headAudio.MinPitch;
                        patBase = headAudio.BasePitch;
                        patSampleRate = headAudio.SampleRate;
                        patBitsPerSample = headAudio.BitsPerSample;
                        patInterval = headAudio.Interval;
                        patStep = headAudio.Step;
                        patTempo = headAudio.Tempo;
                        patFactor = headAudio.Factor;
                        patRomSize = headAudio.RomSize;
                        break;
                    case Enum.SynthesizedMode.HeadAndTail:
                        var headAudioModel = subPatchModel.GetAudioPatchModel(Enum.SynthesizedMode.Head);
                        if (headAudioModel == null)
                        {
                            continue;
                        }
                        var tailAudioModel = subPatchModel.GetAudioPatchModel(Enum.SynthesizedMode.Tail);
                        if (tailAudioModel == null)
                        {
                            continue;
                        }
                        // Mode code 2 marks the combined case. Pitch, rate and timing come from
                        // the tail audio, while the ROM size is the sum of both parts: for
                        // example, a head of 300 and a tail of 500 give 800.
                        patMode = 2;
                        patMax = tailAudioModel.MaxPitch;
                        patMin = tailAudioModel.MinPitch;
                        patBase = tailAudioModel.BasePitch;
                        patSampleRate = tailAudioModel.SampleRate;
                        patBitsPerSample = tailAudioModel.BitsPerSample;
                        patInterval = tailAudioModel.Interval;
                        patStep = tailAudioModel.Step;
                        patTempo = tailAudioModel.Tempo;
                        patFactor = tailAudioModel.Factor;
                        patRomSize = headAudioModel.RomSize + tailAudioModel.RomSize;
                        break;
                }
                var patchData = new PatchData()
                {
                    Mode = patMode,
                    MaxPitch = patMax,
                    MinPitch = patMin,
                    BasePitch = patBase,
                    BitPerSample = patBitsPerSample,
                    SampleRate = patSampleRate,
                    Interval = patInterval,
                    Step = patStep,
                    Tempo = patTempo,
                    Factor = patFactor,
                    RomSize = patRomSize,
                };
                // The summary goes into SubPatchInfo, while the per-audio data in audiList keeps
                // each child's own values.
                var subPatch = new SubPatch()
                {
                    Name = subName,
                    ID = "0",
                    PatchDatas = audiList,
                    SubPatchInfo = patchData,
                };
                subPatchList.Add(subPatch);
            }
            return subPatchList;
        }

        /// <summary>
        /// A null list gives an empty result, so callers do not need their own null checks for
        /// missing audio collections.
        /// </summary>
        private List<NYWPatch> ConvertAudioPatchList(List<Model.Instrument.AudioPatchModel> audioModelList)
        {
            var audiList = new List<NYWPatch>();
            if (audioModelList == null)
            {
                return audiList;
            }
            foreach (var audio in audioModelList)
            {
                var audiModel = this.ConvertAudioPatch(audio);
                audiList.Add(audiModel);
            }
            return audiList;
        }

        /// <summary>
        /// The reverse of GetAudioPatchModel. Samples are packed back into bytes two per short, and
        /// the envelope is copied as is. Mode Tail is written as 0 and every other mode as 1.
        /// </summary>
        private NYWPatch ConvertAudioPatch(Model.Instrument.AudioPatchModel audioPatch)
        {
            var model = audioPatch;
            // Pointの情報を変更する
            var envList = this.ConvertEnvelopePoint(model);
            // The byte array is exactly twice the sample count; for example, 4 samples become 8
            // bytes, which is the same count BlockCopy is told to copy.
            var wavedByte = new byte[model.SampleData.Count * 2];
            Buffer.BlockCopy(model.SampleData.ToArray(), 0, wavedByte, 0, wavedByte.Length);
            var wavelist = wavedByte.ToList();

            var patchData = new PatchData()
            {
                BasePitch = model.BasePitch,
                MinPitch = model.MinPitch,
                MaxPitch = model.MaxPitch,
                BitPerSample = model.BitsPerSample,
                EnvList = envList,
                Factor = model.Factor,
                Interval = model.Interval,
                Mode = model.Mode == Enum.SynthesizedMode.Tail ? 0 : 1,
                RomSize = model.RomSize,
                SampleRate = model.SampleRate,
                Step = model.Step,
                Tempo = model.Tempo,
                WaveInfo = wavelist,
            };
            var patch = new NYWPatch()
            {
                FileName = model.FileName,
                Info = patchData,
            };

            return patch;
        }

        /// <summary>
        /// Narrows each double coordinate to float. A null collection gives an empty list instead
        /// of throwing.
        /// </summary>
        private List<PointF> ConvertEnvelopePoint(Model.Instrument.AudioPatchModel model)
        {
            var pointList = new List<PointF>();
            var envelopeList = model.EnvelopeCollection;
            if (envelopeList == null)
            {
                return pointList;
            }
            foreach (var point in envelopeList)
            {
                var pointF = new PointF((float)point.X, (float)point.Y);
                pointList.Add(pointF);
            }

            return pointList;
        }

        /// <summary>
        /// Builds a 44-byte RIFF/WAVE header for 16-bit sample data. Each 32-bit field is split
        /// into two 16-bit halves and then into bytes, least significant first.
        /// </summary>
        private List<byte> GetAudioWaveHeader(Model.Instrument.AudioPatchModel audioPatch)
        {
            var model = audioPatch;
            // 44バイトを作成する
            var headers = new List<byte>();
            var lowPart = 0;
            var highPart = 0;
            headers.Add((byte)'R');
            headers.Add((byte)'I');
            headers.Add((byte)'F');
            headers.Add((byte)'F');
            // The RIFF size counts everything after the first 8 bytes. For example, 1000 samples
            // give 2000 data bytes and 2000 + 44 − 8 = 2036, written as bytes 244, 7, 0, 0.
            var dataLeft1 = model.SampleData.Count * 2 + 44 - 8;
            lowPart = dataLeft1 % 65536;
            highPart = dataLeft1 / 65536;
            headers.Add(Convert.ToByte(lowPart % 256));
            headers.Add(Convert.ToByte(lowPart / 256));
            headers.Add(Convert.ToByte(highPart % 256));
            headers.Add(Convert.ToByte(highPart / 256));
            headers.Add((byte)'W');
            headers.Add((byte)'A');
            headers.Add((byte)'V');
            headers.Add((byte)'E');
            headers.Add((byte)'f');
            headers.Add((byte)'m');
            headers.Add((byte)'t');
            headers.Add((byte)' ');
            // fmt chunk length 16, followed by format tag 1 (PCM).
            headers.Add((byte)16);
            headers.Add((byte)0);
            headers.Add((byte)0);
            headers.Add((byte)0);
            headers.Add((byte)1);
            headers.Add((byte)0);
            headers.Add((byte)model.Channel);
            headers.Add((byte)0);
            var data = model.SampleRate;
            lowPart = data % 65536;
            highPart = data / 65536;
            headers.Add(Convert.ToByte(lowPart % 256));
            headers.Add(Convert.ToByte(lowPart / 256));
            headers.Add(Convert.ToByte(highPart % 256));
            headers.Add(Convert.ToByte(highPart / 256));
            // The byte rate is computed with a fixed 16 bits and no channel term. For example, a
            // rate of 16000 gives 32000, written as 0, 125, 0, 0.
            var data2 = (model.SampleRate * 16) / 8;
            lowPart = data2 % 65536;
            highPart = data2 / 65536;
            headers.Add(Convert.ToByte(lowPart % 256));
            headers.Add(Convert.ToByte(lowPart / 256));
            headers.Add(Convert.ToByte(highPart % 256));
            headers.Add(Convert.ToByte(highPart / 256));
            // Block align is derived from Channel and BitsPerSample, while the byte rate above is
            // not.
            headers.Add((byte)((model.Channel * model.BitsPerSample) / 8));
            headers.Add((byte)0);
            headers.Add((byte)model.BitsPerSample);
            headers.Add((byte)0);
            headers.Add((byte)'d');
            headers.Add((byte)'a');
            headers.Add((byte)'t');
            headers.Add((byte)'a');
            // The data chunk size is the raw sample byte count, which is the RIFF size minus 36.
            var data3 = model.SampleData.Count * 2;
            lowPart = data3 % 65536;
            highPart = data3 / 65536;
            headers.Add(Convert.ToByte(lowPart % 256));
            headers.Add(Convert.ToByte(lowPart / 256));
            headers.Add(Convert.ToByte(highPart % 256));
            headers.Add(Convert.ToByte(highPart / 256));
            return headers;
        }

        /// <summary>
        /// エンベロープインターバルは、４の場合、８びに変更するメソッド
        /// </summary>
        /// <param name="envelopeList"></param>
        /// <returns></returns>
        public static List<PointF> ConvertEnvelopeInterval4To8(List<PointF> envelopeList)
        {
            var newEnv = new List<PointF>();
            foreach (var point in envelopeList)
            {
                var x = point.X * 2;
                var y = point.Y;
                var newPoint = new PointF(x, y);
                var isPass = false;
                foreach (var item in newEnv)
                {
                    // Compares floats exactly, so only identical doubled X values count as
                    // duplicates.
                    if (item.X == newPoint.X)
                    {
                        isPass = true;
                        break;
                    }
                }
                if (!isPass)
                {
                    newEnv.Add(newPoint);
                }
            }
            return newEnv;
        }

        /// <summary>
        /// 音色情報の変更で、ROMサイズを計算するメソッド
        /// </summary>
        /// <param name="waveRomSize">ウエーブデータのRomサイズ</param>
        /// <param name="factor">変更情報</param>
        /// <returns></returns>
        public int CountFactorRomSize(int waveRomSize, int factor)
        {
            var romSize = 0;
            int percent = 0;
            switch (factor)
            {
                case 0:
                    percent = 100;
                    break;
                case 1:
                    percent = 150;
                    break;
                case 2:
                    percent = 151;
                    break;
                case 3:
                    percent = 152;
                    break;
                case 4:
                    percent = 170;
                    break;
                case 5:
                    percent = 171;
                    break;
                case 6:
                    percent = 172;
                    break;
                case 7:
                    percent = 220;
                    break;
                case 8:
                    percent = 221;
                    break;
                case 9:
                    percent = 222;
                    break;
                case 10:
                    percent = 238;
                    break;
                case 11:
                    percent = 239;
                    break;
                case 12:
                    percent = 240;
                    break;
            }
            // Any factor outside 0 to 12, including negative values, leaves percent at 0 and takes
            // this branch, so only the halving applies: 3000 becomes 1500.
            if (percent == 0)
            {
                romSize = waveRomSize / 2;
            }
            else
            {
                // The multiplication comes first so precision is kept before dividing, but a very
                // large waveRomSize can overflow int at the *100 step.
                romSize = waveRomSize * 100 / percent / 2;
            }
            return romSize;
        }
    }
}
