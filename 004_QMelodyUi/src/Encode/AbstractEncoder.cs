/*
 * Base for the encoders. Subclasses implement Encode and call ConvertMessageSend to push lines of
 * progress text to ConvertMessageEvent subscribers. They use GetMessageCountByType to tally
 * results by severity and GetNy2EncodeErrorMessage to turn a converter status code into English
 * text. No state is kept beyond the event's subscriber list.
 */
using System.Collections.Generic;
using QMelody.Ui.Encode.Option;
using QMelody.Ui.Encode.Result;
using QMelody.Ui.Enum;
using Nyquest.MIDIConverter.NY2;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Encode;

internal abstract class AbstractEncoder : IEncode
{
    public abstract IEncodeResult Encode(EncodeConfig encodeConfig);

    public event ConvertMessageEventHandler ConvertMessageEvent;

    protected virtual void ConvertMessageSend(object sender, List<string> messageList)
    {
        // Invoked synchronously on the calling thread; with no subscribers the call does nothing.
        ConvertMessageEvent?.Invoke(sender, messageList);
    }

    /// <summary>
    /// Linear count of entries matching resultType; an empty list gives 0, and two Errors plus one
    /// Warning queried for Error give 2.
    /// </summary>
    public virtual int GetMessageCountByType(List<MessageResult> messageResultList, ResultType resultType)
    {
        var counts = 0;

        foreach (var result in messageResultList)
        {
            if (result.ResultType == resultType)
            {
                counts++;
            }
        }

        return counts;
    }

    public delegate void ConvertMessageEventHandler(object sender, List<string> messageList);

    /// <summary>
    /// Codes not listed, including SUCCESS, fall to the generic unknown text.
    /// </summary>
    public virtual string GetNy2EncodeErrorMessage(MessageCode messageCode)
    {
        switch (messageCode)
        {
            case MessageCode.NO_NOTE:
                return "The MIDI contains no notes!";
            case MessageCode.UNQUANTIZATION:
                return "The MIDI is not quantized. It may cause some difference in beat length after encoding!";
            case MessageCode.NO_TRACKS:
                return "The MIDI contains no track!";
            case MessageCode.OPEN_ERROR:
                return "Error opening MIDI file!";
            case MessageCode.TOO_MORE_TRACKS:
                return "The MIDI is more than 2 tracks!";
            case MessageCode.SIMULTANEOUSLY_ERROR:
                return "2 note events occurred simultaneously!";
            case MessageCode.COMBINE_ERROR:
                return "Can not insert Combine mark in the first note of any track!";
            default:
                return "Unknown error type!";
        }
    }
}
