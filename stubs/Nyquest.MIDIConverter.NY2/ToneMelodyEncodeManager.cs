// Stand-in for the maker's Nyquest.MIDIConverter.NY2 library: the NY2 melody encoder, which is not rebuilt.
using System.Collections.Generic;

namespace Nyquest.MIDIConverter.NY2
{
    public enum NY2Body
    {
        NY2AB,
        NY2C
    }

    public enum PatchSettingType
    {
        Auto
    }

    public enum NY2MessageTypes
    {
        Error
    }

    public enum MessageCode
    {
        SUCCESS,
        ALREADY_QUANTIZATION,
        NO_NOTE,
        UNQUANTIZATION,
        NO_TRACKS,
        OPEN_ERROR,
        TOO_MORE_TRACKS,
        SIMULTANEOUSLY_ERROR,
        COMBINE_ERROR,
        ENCODER_NOT_AVAILABLE
    }

    public class MelodyEncodingConfigure
    {
        public MelodyEncodingConfigure(string midiFilePath, NY2Body body, PatchSettingType patchSetting1, PatchSettingType patchSetting2,
            bool option1, bool option2, int trackCount)
        {
            MidiFilePath = midiFilePath;
        }

        public string MidiFilePath { get; }
    }

    /// <summary>
    /// A message of an encoding at a place in the MIDI file.
    /// </summary>
    public class MelodyEncodeMessage
    {
        public NY2MessageTypes MessageType { get; set; }

        public int Track { get; set; }

        public int Meas { get; set; }

        public int Beat { get; set; }

        public int Tick { get; set; }

        public string Message { get; set; }
    }

    public class MelodyEncodeResult
    {
        public MessageCode Code { get; set; }

        public string FilePath { get; set; }

        public List<MelodyEncodeMessage> Messages { get; } = new List<MelodyEncodeMessage>();
    }

    public static class ToneMelodyEncodeManager
    {
        /// <summary>
        /// No encoder is at hand: nothing is encoded and the result says so.
        /// </summary>
        public static MelodyEncodeResult Encode(MelodyEncodingConfigure configure)
        {
            MelodyEncodeResult result = new MelodyEncodeResult { Code = MessageCode.ENCODER_NOT_AVAILABLE, FilePath = configure.MidiFilePath };
            result.Messages.Add(new MelodyEncodeMessage
            {
                MessageType = NY2MessageTypes.Error,
                Track = -1,
                Meas = -1,
                Beat = -1,
                Tick = -1,
                Message = "The NY2 encoder is not available; nothing was encoded."
            });
            return result;
        }
    }
}
