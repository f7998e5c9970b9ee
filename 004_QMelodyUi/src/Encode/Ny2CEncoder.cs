/*
 * Same batch pipeline as Ny2AbEncoder but requesting the NY2C body from the Nyquest converter.
 * Each MIDI is copied into a temporary work directory, encoded there, and its .t2x result copied
 * to the project directory before the directory's using block ends. Per-file messages are
 * summarized through ConvertMessageEvent and merged into one list whose worst severity becomes the
 * returned ResultType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QMelody.Ui.Data.Midi;
using QMelody.Ui.Encode.Option;
using QMelody.Ui.Encode.Result;
using QMelody.Ui.Encode.Result.Midi;
using QMelody.Ui.Enum;
using QMelody.Ui.Utils;
using Nyquest.Core;
using Nyquest.MIDIConverter.NY2;
using Nyquest.Util;

namespace QMelody.Ui.Encode;

internal class Ny2CEncoder : AbstractEncoder
{
    public override IEncodeResult Encode(EncodeConfig encodeConfig)
    {
        var encodeArg = encodeConfig;

        // The cast yields null for a missing or foreign option type, which ends the call with an
        // Error result carrying no messages.
        var encodeOption = encodeArg.Option as Ny2CEncodeOption;

        if (encodeOption == null)
        {
            return new Result.MelodyEncodeResult { ResultType = ResultType.Error };
        }

        var midiDataList = encodeOption.MidiDataList;
        
        var messageResultList = new List<MessageResult>();
        var midiResultList = new List<AbstractMidiResult>();

        using (var tempDir = new TempDir("QMelodyUI"))
        {
            var workDir = tempDir.WorkDir;

            foreach (var midiData in midiDataList)
            {
                var midiPath = midiData.FilePath;

                var midiName = Path.GetFileName(midiPath);

                // Paths with no file name part, such as an empty string or a trailing separator,
                // are passed over with no message.
                if (string.IsNullOrEmpty(midiName))
                {
                    continue;
                }

                var tempMidiPath = Path.Combine(workDir, midiName);
                
                // Encoding a copy places the converter's .t2x beside it in the work directory;
                // true overwrites an earlier file of the same name from this batch.
                System.IO.File.Copy(midiPath, tempMidiPath, true);

                var melodyConfig = new MelodyEncodingConfigure(tempMidiPath, NY2Body.NY2C, PatchSettingType.Auto,
                    PatchSettingType.Auto, true, true, 2);
                
                ConvertMessageSend(this, new List<string> { $"[{midiName}] " + ResourceHelp.GetResourceValue<string>(MessageType.M0023) });

                //encode
                var result = ToneMelodyEncodeManager.Encode(melodyConfig);

                //copy
                var tempT2xPath = Path.ChangeExtension(tempMidiPath, "t2x");
                // With ProjectDir null the target is the bare file name, resolved against the
                // current directory; no copy happens if target equals source ignoring case or the
                // .t2x does not exist.
                var t2xPath = Path.Combine(encodeArg.ProjectDir ?? "", Path.GetFileName(tempT2xPath));
                if (!string.Equals(tempT2xPath, t2xPath, StringComparison.CurrentCultureIgnoreCase) && System.IO.File.Exists(tempT2xPath))
                {
                    System.IO.File.Copy(tempT2xPath, t2xPath, true);
                }

                var messageResults = ConvertToMessageResultList(result);

                // SUCCESS, ALREADY_QUANTIZATION and SIMULTANEOUSLY_ERROR add no extra entry; every
                // other code appends an Error built from GetNy2EncodeErrorMessage with track,
                // measure, beat and tick at -1.
                if (result.Code != MessageCode.SUCCESS && 
                    result.Code != MessageCode.ALREADY_QUANTIZATION &&
                    result.Code != MessageCode.SIMULTANEOUSLY_ERROR)
                {
                    var messageResult = new MessageResult
                    {
                        ResultType = ResultType.Error,
                        FileName = midiName,
                        Message = GetNy2EncodeErrorMessage(result.Code),
                        Track = -1,
                        Meas = -1,
                        Beat = -1,
                        Tick = -1
                    };
                
                    messageResults.Add(messageResult);
                }

                messageResultList.AddRange(messageResults);

                //Convert result Message Send
                var errorCounts = GetMessageCountByType(messageResults, ResultType.Error);
                // These counts cover only the current file, so each summary is independent of
                // earlier files.
                var warningCounts = GetMessageCountByType(messageResults, ResultType.Warning);
                
                // A single error switches the status text from M0024 to M0021; null resources fall
                // back to empty.
                var convertFinalMessage = errorCounts == 0
                    ? ResourceHelp.GetResourceValue<string>(MessageType.M0024) ?? ""
                    : ResourceHelp.GetResourceValue<string>(MessageType.M0021) ?? "";
                
                ConvertMessageSend(this,
                    new List<string>
                    {
                        $"[{midiName}] "+convertFinalMessage,
                        string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0025),  errorCounts, warningCounts),
                        string.Empty
                    });
            }
            
            var errorsTotalCounts = GetMessageCountByType(messageResultList, ResultType.Error);
            var warningsTotalCounts = GetMessageCountByType(messageResultList, ResultType.Warning);

            var encodeResult = ResultType.Success;

            // Checked in this order so errors override warnings; with neither, the result stays
            // Success, including when no file was processed.
            if (warningsTotalCounts > 0)
            {
                encodeResult = ResultType.Warning;
            }

            if (errorsTotalCounts > 0)
            {
                encodeResult = ResultType.Error;
            }

            return new Result.MelodyEncodeResult
            {
                ResultType = encodeResult,
                MessageResultList = messageResultList,
                MidiResultList = midiResultList
            };
        }
    }

    /// <summary>
    /// Converter Error messages stay Error and all other types map to Warning, keeping their
    /// position fields; FileName is taken from the converter result's FilePath.
    /// </summary>
    private List<MessageResult> ConvertToMessageResultList(Nyquest.MIDIConverter.NY2.MelodyEncodeResult result)
    {
        var messageResultList = new List<MessageResult>();
        var fileName = Path.GetFileName(result.FilePath);

        foreach (var data in result.Messages)
        {
            var messageResult = new MessageResult
            {
                ResultType = data.MessageType == NY2MessageTypes.Error ? ResultType.Error : ResultType.Warning,
                FileName = fileName,
                Track = data.Track,
                Meas = data.Meas,
                Beat = data.Beat,
                Tick = data.Tick,
                Message = data.Message
            };

            messageResultList.Add(messageResult);
        }

        return messageResultList;
    }
}
