/*
 * Converts a set of MIDI files and an instrument database into the output file set through the
 * external MD2 converter. Encode prepares rewritten copies of the MIDI files in a temporary work
 * folder and copies the database there. It runs the conversion and writes the output files unless
 * the converter reports Error. It then maps the converter's file facts and errors into result
 * objects and sends summary messages. Used patches are flattened into one GmEncodeData per
 * sub-patch. Any exception during the run becomes an Error result that carries the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Midi;
using Nyquest.Core;
using Nyquest.MIDIConverter;
using Nyquest.Md2FileConverter;
using Nyquest.Md2FileConverter.Core;
using Nyquest.QFile;
using Nyquest.Util;
using QMelody.Ui.Data.Convert;
using QMelody.Ui.Data.Midi;
using QMelody.Ui.Data.Track;
using QMelody.Ui.Enum;
using QMelody.Ui.Encode.Infomation;
using QMelody.Ui.Encode.Option;
using QMelody.Ui.Encode.Result;
using QMelody.Ui.Encode.Result.Midi;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Encode
{
    using File = System.IO.File;

    #region Encoder

    /// <summary>
    /// Ny5B, Ny5C の変換クラス
    /// </summary>
    class Ny5BcEncoder : AbstractEncoder
    {
        /// <summary>
        /// エンコードします。
        /// </summary>
        /// <param name="encodeConfig"></param>
        /// <returns></returns>
        public override IEncodeResult Encode(EncodeConfig encodeConfig)
        {
            // Everything, including temporary folder disposal, runs inside this try. No exception
            // escapes Encode.
            try
            {
                EncodeConfig config = encodeConfig;

                // The option must be the Ny5Bc type. For any other type the result is Error with
                // empty result lists.
                Ny5BcEncodeOption option = config.Option as Ny5BcEncodeOption;
                if (option == null)
                {
                    return new MelodyEncodeResult{ResultType = ResultType.Error};
                }
                //処理付帯データなど一時個作成先用
                using (TempDir tempDir = new TempDir("QMelodyUI"))
                {
                    // The MIDI files are rewritten before the IdbPath check below, so an empty
                    // IdbPath is only detected after that work is done.
                    var md2Midi = ConvertToMd2MidiFiles(option, tempDir.WorkDir);
                    string m02 = ResourceHelp.GetResourceValue<string>(MessageType.M0023) ?? "";
                    ConvertMessageSend(this, new List<string> {m02});

                    // An empty database path ends the run with an Error result and no messages.
                    if (string.IsNullOrEmpty(option.IdbPath))
                    {
                        return new MelodyEncodeResult{ResultType = ResultType.Error};
                    }
                    // The converter is given this copy inside the work folder. Copying with
                    // overwrite allowed replaces any file of the same name.
                    string idbCopyPath = Path.Combine(tempDir.WorkDir, Path.GetFileName(option.IdbPath));
                    File.Copy(option.IdbPath, idbCopyPath, true);

                    //中間書き出しファイル
                    var midiFileProvider = new FileOutputStreamProvider(config.ProjectDir);

                    // Intermediate converter output goes through a provider rooted at the project
                    // folder, not the temporary folder.
                    var ioptions = new Md2FileConverterOptions(midiFileProvider);
                    Md2FileConvertToM5XFileResult result
                        = Nyquest.Md2FileConverter.Convert.ToM5XFile(md2Midi, idbCopyPath, ioptions);

                    // Writing is done before the results are mapped. Md2FileWrite itself skips
                    // writing when the converter result is Error.
                    Md2FileWrite(result, md2Midi, option);
                    var midiResult = ConvertToMidiResult(result, option);
                    var messageResult = ConvertToMessageResultList(result);
                    // The counts only include MIDI-located errors, because
                    // ConvertToMessageResultList drops other error kinds.
                    int warningCount = GetMessageCountByType(messageResult, ResultType.Warning);
                    int errorCount = GetMessageCountByType(messageResult, ResultType.Error);

                    // The first message reports success only when errorCount is 0, even if
                    // warnings exist. The second message is formatted with the error count and
                    // then the warning count.
                    List<string> resultMessages =
                    [
                        errorCount == 0
                            ? ResourceHelp.GetResourceValue<string>(MessageType.M0024) ?? ""
                            : ResourceHelp.GetResourceValue<string>(MessageType.M0021) ?? "",
                        string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0025),
                            errorCount,
                            warningCount)
                    ];
                    ConvertMessageSend(this, resultMessages);

                    // The overall type comes from the converter's own result code, not from the
                    // counted messages.
                    return new MelodyEncodeResult
                    {
                        ResultType = ConvertToResultType(result.Result),
                        MessageResultList = messageResult,
                        MidiResultList = midiResult
                    };
                }
            }
            catch (Exception e)
            {
                // The exception is reported as the only message. No MIDI results are returned.
                return new MelodyEncodeResult
                {
                    ResultType = ResultType.Error,
                    MessageResultList = new List<MessageResult>
                    {
                        new MessageResult { ResultType = ResultType.Error, Message = e.Message }
                    }
                };
            }
        }

        /// <summary>
        /// タイムベースの値を変換します。
        /// </summary>
        /// <param name="timeBase"></param>
        /// <returns></returns>
        private TimeBase ConvertTimeBase(TimeBaseType timeBase)
        {
            // Any time base outside the three known values falls back to Ms2048.
            return timeBase switch
            {
                TimeBaseType.Ms1024 => Nyquest.QFile.TimeBase.Ms1024,
                TimeBaseType.Ms2048 => Nyquest.QFile.TimeBase.Ms2048,
                TimeBaseType.Ms4096 => Nyquest.QFile.TimeBase.Ms4096,
                _ => Nyquest.QFile.TimeBase.Ms2048
            };
        }

        private ResultType ConvertToResultType(Md2FileConverterResults result)
        {
            // ErrorButSuccess is reported as Warning. Unknown codes count as Error.
            return result switch
            {
                Md2FileConverterResults.Success => ResultType.Success,
                Md2FileConverterResults.Error => ResultType.Error,
                Md2FileConverterResults.ErrorButSuccess => ResultType.Warning,
                _ => ResultType.Error
            };
        }

        /// <summary>
        /// Returns one Md2MidiFile per input that has a file path. Each source is first copied into
        /// its own temporary folder, then written into tempDir, either rewritten or as a plain
        /// copy. Destination names come from the source file name alone, so two inputs with the
        /// same name share one path and the later one overwrites the earlier.
        /// </summary>
        private List<Md2MidiFile> ConvertToMd2MidiFiles(Ny5BcEncodeOption option, string tempDir)
        {
            List<MidiData> list = option.MidiDataList;
            var convertData = option.ConvertData as Ny5BcConvertData;
            List<Md2MidiFile> md2MidiFiles = new List<Md2MidiFile>();
            // Without Ny5Bc convert data the list is empty, and the converter is later called with
            // no files.
            if(convertData == null) {
                return md2MidiFiles;
            }

            using (TempDir midiSourceTemp = new TempDir("QMelodyMidiSource"))
            {
                string sourceTempDir = midiSourceTemp.WorkDir;
                foreach (MidiData midiData in list)
                {
                    // Entries without a file path are skipped silently and produce no result.
                    if (string.IsNullOrEmpty(midiData.FilePath)) continue;

                    //変換前midiファイルをテンポラリにコピー
                    string sourceMidiPath = midiData.FilePath;
                    string copySourceMidiPath = Path.Combine(sourceTempDir, Path.GetFileName(sourceMidiPath));

                    File.Copy(sourceMidiPath, copySourceMidiPath, true);

                    //入れ替えmidiの一時出力パス
                    string replaceMidiDestinationPath = Path.Combine(tempDir, Path.GetFileName(sourceMidiPath));

                    //ch使用状況取得
                    var trackConfigData = midiData.TrackDataList?.FirstOrDefault(i => i is Ny5BcTrackConfigData) as
                        Ny5BcTrackConfigData;
                    // Only the first Ny5Bc track configuration is used. Without one, the MIDI
                    // passes through unchanged.
                    if (trackConfigData != null)
                    {
                        //ch入れ替え
                        var reserveTrack = new ReserveTrackChannel(ModifyMidiEventBy.Copying,
                            trackConfigData.UsedTrackList.ToList());
                        var instrumentReplacement = ConvertInstrumentReplacement(trackConfigData.PatchDataList);

                        //楽器入れ替え
                        var mergeMidi = new NormalMidiFile(copySourceMidiPath);
                        // Channel reservation runs before instrument replacement, and both work on
                        // copies of the MIDI events.
                        var modifyList = new List<IMidiModify> { reserveTrack, instrumentReplacement };
                        mergeMidi.MidiModify(modifyList).SaveMidi(replaceMidiDestinationPath);
                    }
                    else
                    {
                        File.Copy(copySourceMidiPath, replaceMidiDestinationPath, true);
                    }
                    var tineBase = ConvertTimeBase(convertData.TimeBase);
                    // OutputChannel is capped at 4: a count of 6 becomes 4, and 3 stays 3.
                    var md2Midi = new Md2MidiFile(replaceMidiDestinationPath)
                    {
                        EnableAdSmooth = convertData.IsAdSrSmooth,
                        TimeBase = tineBase,
                        EnableInstrumentMessage = true,//おそらくどこまでいってもデフォルトでよいとおもうのでQMelodyでも常につける
                        EnableTempoMessage = midiData.IsTempoMessage,
                        OutputChannel = midiData.OutputChannelCount > 4 ? 4 : midiData.OutputChannelCount
                    };
                    md2MidiFiles.Add(md2Midi);
                }
            }
            return md2MidiFiles;
        }

        private InstrumentReplacement ConvertInstrumentReplacement(Dictionary<int, List<TrackPatchData>> data)
        {
            Dictionary<int, List<InstReplaceInfo>> changeList = ConvertInstrumentReplaceData(data);
            return new InstrumentReplacement(ModifyMidiEventBy.Copying, changeList);
        }

        private Dictionary<int, List<InstReplaceInfo>> ConvertInstrumentReplaceData(
            Dictionary<int, List<TrackPatchData>> data)
        {
            // Builds a map from each track to its list of original-to-replacement patch pairs,
            // keeping list order. A null map gives an empty replacement.
            Dictionary<int, List<InstReplaceInfo>> changeList = new Dictionary<int, List<InstReplaceInfo>>();
            if (data == null)
            {
                return changeList;
            }

            foreach (KeyValuePair<int, List<TrackPatchData>> keyValuePair in data)
            {
                int track = keyValuePair.Key;
                List<TrackPatchData> list = keyValuePair.Value;
                List<InstReplaceInfo> listInfo = new List<InstReplaceInfo>();
                foreach (TrackPatchData changeData in list)
                {
                    InstReplaceInfo changePatch = new InstReplaceInfo(changeData.OriginalPatchId, changeData.ChangePatchId);
                    listInfo.Add(changePatch);
                }

                // Keys come from a dictionary, so Add never meets a duplicate track.
                changeList.Add(track, listInfo);
            }

            return changeList;
        }

        private List<AbstractMidiResult> ConvertToMidiResult(Md2FileConvertToM5XFileResult result,
            Ny5BcEncodeOption option)
        {
            List<AbstractMidiResult> midiResultList = new List<AbstractMidiResult>();
            var midiDatas = option.MidiDataList;
            // Each converted file is matched to an input by base name, ignoring case. Converted
            // files with no matching input are dropped, and among duplicate names the first input
            // wins.
            foreach (IM5XFileInfo m5XFile in result.M5XFileFacts)
            {
                var midiData = midiDatas.FirstOrDefault(file =>
                    string.Compare(m5XFile.Name, Path.GetFileNameWithoutExtension(file.FilePath),
                        StringComparison.OrdinalIgnoreCase) == 0);
                if (midiData != null)
                {
                    var gmDatas = ConvertToGmEncodeDataList(m5XFile);
                    // RomSize is stored in 16-bit units: a Length of 1001 gives 500 by integer
                    // division.
                    var ny5BcMidiResult = new Ny5BcMidiResult
                    {
                        ResultType = ResultType.Success,
                        MidiData = midiData,
                        RomSize = m5XFile.Length / 2,
                        GmDataList = gmDatas
                    };
                    midiResultList.Add(ny5BcMidiResult);
                }
            }

            return midiResultList;
        }

        private List<GmEncodeData> ConvertToGmEncodeDataList(IM5XFileInfo m5XFile)
        {
            List<GmEncodeData> gmList = new List<GmEncodeData>();
            foreach (IdbFileV2Patch usedPatch in m5XFile.UsedPatches)
            {
                foreach (PatchContent subPatch in usedPatch.SubPatches)
                {
                    // Ad and Sr together give "H+T", Ad alone gives "Head", and every other case,
                    // including neither, gives "Tail".
                    string modeName = subPatch.HasAdPatch
                        ? subPatch.HasSrPatch ? "H+T" : "Head"
                        : "Tail";

                    var gmEncodeData = new GmEncodeData
                    {
                        Number = usedPatch.Id,
                        Name = usedPatch.Name,
                        SubPatch = subPatch.Name,
                        BasePitch = subPatch.BasePitch,
                        MinPitch = subPatch.MinPitch,
                        MaxPitch = subPatch.MaxPitch,
                        Mode = modeName,
                    };
                    // PatchList lists the Sr sample before the Ad sample. Both use the sub-patch's
                    // sample rate.
                    if (subPatch.HasSrPatch)
                    {
                        gmEncodeData.PatchList.Add(ConvertToPatchEncodeData(subPatch.SrPatch, subPatch.SampleRate));
                    }

                    if (subPatch.HasAdPatch)
                    {
                        gmEncodeData.PatchList.Add(ConvertToPatchEncodeData(subPatch.AdPatch, subPatch.SampleRate));
                    }

                    // One entry is added per sub-patch, so a patch with three sub-patches repeats
                    // its number and name three times.
                    gmList.Add(gmEncodeData);
                }
            }

            return gmList;
        }

        private PatchEncodeData ConvertToPatchEncodeData(PatchSample patchSample, int sampleRate)
        {
            // Sample ROM size is halved the same way as file ROM size, with the remainder dropped.
            return new PatchEncodeData
            {
                Name = patchSample.Name, SampleRate = sampleRate, RomSize = patchSample.Length / 2
            };
        }

        private List<MessageResult> ConvertToMessageResultList(Md2FileConvertToM5XFileResult result)
        {
            List<MessageResult> messageResultList = new List<MessageResult>();
            // Only errors tied to a MIDI location become messages. Other error kinds are ignored.
            foreach (Md2ConverterError convertResultError in result.Errors)
            {
                if (convertResultError is Md2ConverterMidiError error)
                {
                    MessageResult r = new MessageResult
                    {
                        ResultType = error.IsWarning ? ResultType.Warning : ResultType.Error,
                        FileName = error.FileName,
                        Track = error.Location.Track,
                        Meas = error.Location.Measure,
                        Beat = error.Location.Beat,
                        Tick = error.Location.Tick,
                        Message = error.Description
                    };
                    messageResultList.Add(r);
                }
            }

            return messageResultList;
        }

        private void Md2FileWrite(Md2FileConvertToM5XFileResult result, List<Md2MidiFile> files,
            Ny5BcEncodeOption option)
        {
            // When the converter result is Error, nothing is written.
            if (result.Result == Md2FileConverterResults.Error)
            {
                return;
            }

            List<AbstractFileData> writeList = new List<AbstractFileData>();

            // The database is written from the path given in the option, not from the copy in the
            // work folder.
            IdbFileData idbFileData = new IdbFileData(option.IdbPath);
            writeList.Add(idbFileData);

            foreach (Md2MidiFile file in files)
            {
                string filePath = file.FileName;
                string extension = Path.GetExtension(filePath);
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                // Files whose path lacks a name or an extension are left out of the write list.
                if (!string.IsNullOrEmpty(extension) && !string.IsNullOrEmpty(fileName))
                {
                    Md2MidiData writeFile = new Md2MidiData(filePath)
                    {
                        AdSmooth = file.EnableAdSmooth,
                        InstrumentMessage = file.EnableInstrumentMessage,
                        TempoMessage = file.EnableTempoMessage,
                        OutputChannel = file.OutputChannel,
                        TimeBase = file.TimeBase
                    };
                    writeList.Add(writeFile);
                }
            }
            // Without Ny5Bc convert data the write list is built but nothing is written, because
            // there is no destination path.
            var convertData = option.ConvertData as Ny5BcConvertData;
            if(convertData == null) {
                return;
            }

            //書き込み
            Md2FileManager.Write(convertData.DestinationPath, writeList);
        }
    }
    #endregion
}
