using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Nyquest.Audio;
using Nyquest.Audio.Core;
using Nyquest.Audio.Midi;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Model.Track;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Service
{
    /// <summary>
    /// 讀取 MIDI 檔案與聲音檔案，轉換為專案的模型
    /// </summary>
    internal class AudioService
    {
        /// <summary>
        /// NY5B/5C 最多輸出的音軌數
        /// </summary>
        private const int MaxUsedTrackCount = 4;

        /// <summary>
        /// 標記文字 (MarkService.ConvertMarkString 寫入的格式)：類型、編號、輸出腳位、R-G-B 與音軌
        /// </summary>
        private static readonly Regex MarkTextRegex = new Regex(@"^([BCEIMQT])(\d+)(=O(\d+))?-(\d+)-(\d+)-(\d+)-(-?\d+)$");

        #region Midi

        /// <summary>
        /// 讀取 MIDI 檔案；無法讀取的檔案以其路徑為 Key 加入錯誤訊息
        /// </summary>
        public List<MidiModel> ConvertMidiModels(Action<bool, Dictionary<string, string>> action, List<string> filePaths)
        {
            var modelList = new List<MidiModel>();
            var errorDictionary = new Dictionary<string, string>();
            foreach (var path in filePaths)
            {
                var message = string.Empty;
                var model = ConvertMidiModel(m => message = m, path);
                if (model == null)
                {
                    errorDictionary[path] = message;
                    continue;
                }

                modelList.Add(model);
            }

            action.Invoke(errorDictionary.Count <= 0, errorDictionary);
            return modelList;
        }

        /// <summary>
        /// 重新讀取 MIDI 檔案，更新模型的音軌與標記
        /// </summary>
        public bool ReloadMidiModel(Action<string> action, MidiModel midiModel)
        {
            var message = string.Empty;
            var midiFile = ReadMidiFile(m => message = m, midiModel.FilePath);
            if (midiFile == null)
            {
                action.Invoke(message);
                return false;
            }

            midiModel.DataBase = midiFile;
            midiModel.TrackDataList = ConvertTrackModels(midiFile);
            midiModel.MarkCollection = ConvertMarkModels(midiFile);
            // 以新的音軌更新樹狀節點
            midiModel.IsDisplayTreeTrack = midiModel.IsDisplayTreeTrack;
            action.Invoke(string.Empty);
            return true;
        }

        private MidiModel ConvertMidiModel(Action<string> action, string path)
        {
            var midiFile = ReadMidiFile(action, path);
            if (midiFile == null)
            {
                return null;
            }

            return new MidiModel
            {
                FilePath = path,
                DataBase = midiFile,
                TrackDataList = ConvertTrackModels(midiFile),
                MarkCollection = ConvertMarkModels(midiFile)
            };
        }

        private NormalMidiFile ReadMidiFile(Action<string> action, string path)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    action.Invoke(string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0004) ?? "{0}", path));
                    return null;
                }

                var midiFile = new NormalMidiFile(path);
                // 讀取音符，格式錯誤時於此拋出例外
                var notes = midiFile.NoteOnEventsByTrack;
                return midiFile;
            }
            catch (Exception ex)
            {
                action.Invoke(path + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 每個有音符的音軌一個模型，其下為音軌使用的音色；前 4 個音軌預設為輸出音軌
        /// </summary>
        private ObservableCollection<TrackModel> ConvertTrackModels(NormalMidiFile midiFile)
        {
            var trackList = new ObservableCollection<TrackModel>();
            foreach (var kv in midiFile.NoteOnEventsByTrack.OrderBy(i => i.Key))
            {
                var patchCollection = new ObservableCollection<TrackPatchModel>();
                var patchGroups = kv.Value
                    .GroupBy(n => new { n.PatchId, IsPercussion = n.Channel == NormalMidiFile.PercussionChannel })
                    .OrderBy(g => g.Key.IsPercussion)
                    .ThenBy(g => g.Key.PatchId);
                foreach (var group in patchGroups)
                {
                    var type = group.Key.IsPercussion ? PatchType.Percussion : PatchType.Timbre;
                    var minNote = group.OrderBy(n => n.NoteNumber).First();
                    var maxNote = group.OrderByDescending(n => n.NoteNumber).First();
                    patchCollection.Add(new TrackPatchModel
                    {
                        DisplayName = $"{group.Key.PatchId:000}_{MidiUtils.GetIdbPatchName(type, group.Key.PatchId)}",
                        PatchId = group.Key.PatchId,
                        ChangedPatchId = group.Key.PatchId,
                        Type = type,
                        Channel = minNote.Channel,
                        MinNoteData = minNote,
                        MaxNoteData = maxNote,
                        MinNoteName = MidiUtils.GetMusicAlphabet(minNote.NoteNumber),
                        MaxNoteName = MidiUtils.GetMusicAlphabet(maxNote.NoteNumber)
                    });
                }

                trackList.Add(new TrackModel
                {
                    DisplayName = $"Track {kv.Key}",
                    Index = kv.Key,
                    PatchCollection = patchCollection,
                    IsUsedTrack = trackList.Count < MaxUsedTrackCount
                });
            }

            return trackList;
        }

        /// <summary>
        /// 由 MIDI 檔案的標記事件還原標記
        /// </summary>
        private ObservableCollection<MarkModel> ConvertMarkModels(NormalMidiFile midiFile)
        {
            var markList = new ObservableCollection<MarkModel>();
            foreach (var markerEvent in midiFile.MarkerEvents)
            {
                var match = MarkTextRegex.Match(markerEvent.Text ?? string.Empty);
                if (!match.Success)
                {
                    continue;
                }

                var hasOutput = match.Groups[3].Success;
                var type = ConvertMarkType(match.Groups[1].Value, hasOutput);
                if (type == MarkType.UnKnow)
                {
                    continue;
                }

                var location = midiFile.TickToLocation(markerEvent.AbsoluteTime);
                var color = Color.FromRgb(ConvertColorValue(match.Groups[5].Value), ConvertColorValue(match.Groups[6].Value), ConvertColorValue(match.Groups[7].Value));
                markList.Add(new MarkModel
                {
                    Type = type,
                    Index = int.Parse(match.Groups[2].Value),
                    OutputPin = hasOutput ? int.Parse(match.Groups[4].Value) : 0,
                    MarkColor = new SolidColorBrush(color),
                    TrackIndex = int.Parse(match.Groups[8].Value) + 1,
                    AbsoluteTime = markerEvent.AbsoluteTime,
                    Measure = location.Measure,
                    Beat = location.Beat,
                    Tick = location.Tick
                });
            }

            return markList;
        }

        private MarkType ConvertMarkType(string abbreviate, bool hasOutput)
        {
            switch (abbreviate)
            {
                case "B":
                    return hasOutput ? MarkType.BrightnessMark : MarkType.UnKnow;
                case "Q":
                    return hasOutput ? MarkType.QLedMark : MarkType.QLedMarkNonOutput;
                case "C":
                    return hasOutput ? MarkType.UnKnow : MarkType.CombineMark;
                case "E":
                    return hasOutput ? MarkType.UnKnow : MarkType.EnvelopeLengthMark;
                case "I":
                    return hasOutput ? MarkType.UnKnow : MarkType.InstrumentMark;
                case "M":
                    return hasOutput ? MarkType.UnKnow : MarkType.MusicMark;
                case "T":
                    return hasOutput ? MarkType.UnKnow : MarkType.TimbreMark;
                default:
                    return MarkType.UnKnow;
            }
        }

        private byte ConvertColorValue(string value)
        {
            return (byte)Math.Min(255, int.Parse(value));
        }

        #endregion

        #region Audio

        /// <summary>
        /// 讀取聲音檔案 (.wav、.nyw)；無法讀取的檔案以其路徑為 Key 加入錯誤訊息
        /// </summary>
        public List<AudioModel> ConvertAudioModels(Action<bool, Dictionary<string, string>> action, List<string> filePaths)
        {
            var modelList = new List<AudioModel>();
            var errorDictionary = new Dictionary<string, string>();
            foreach (var path in filePaths)
            {
                var message = string.Empty;
                var source = ReadAudioSource(m => message = m, path);
                if (source == null)
                {
                    errorDictionary[path] = message;
                    continue;
                }

                modelList.Add(new AudioModel
                {
                    FilePath = path,
                    Source = source
                });
            }

            action.Invoke(errorDictionary.Count <= 0, errorDictionary);
            return modelList;
        }

        /// <summary>
        /// 重新讀取聲音檔案
        /// </summary>
        public bool ReloadAudioModel(Action<string> action, AudioModel audioModel)
        {
            var message = string.Empty;
            var source = ReadAudioSource(m => message = m, audioModel.FilePath);
            if (source == null)
            {
                action.Invoke(message);
                return false;
            }

            audioModel.Source = source;
            action.Invoke(string.Empty);
            return true;
        }

        private IAudioSource ReadAudioSource(Action<string> action, string path)
        {
            if (!System.IO.File.Exists(path))
            {
                action.Invoke(string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0004) ?? "{0}", path));
                return null;
            }

            var result = AudioManager.Read(path, new AudioReadConfigure());
            if (!result.IsReadOk)
            {
                action.Invoke(path + " " + result.Message);
                return null;
            }

            return result.AudioSource;
        }

        #endregion
    }
}
