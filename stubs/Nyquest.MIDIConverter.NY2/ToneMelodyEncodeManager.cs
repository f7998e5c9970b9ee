// Stand-in for the maker's Nyquest.MIDIConverter.NY2 library: the NY2 melody encoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nyquest.Audio.Midi;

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
        COMBINE_ERROR
    }

    public class MelodyEncodingConfigure
    {
        public MelodyEncodingConfigure(string midiFilePath, NY2Body body, PatchSettingType patchSetting1, PatchSettingType patchSetting2,
            bool option1, bool option2, int trackCount)
        {
            MidiFilePath = midiFilePath;
            Body = body;
            TrackCount = trackCount;
        }

        public string MidiFilePath { get; }

        internal NY2Body Body { get; }

        /// <summary>
        /// The most tracks with notes that the melody plays.
        /// </summary>
        internal int TrackCount { get; }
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
        /// Encodes the MIDI file into a melody written beside it as name.t2x. This stand-in writes a plain binary melody
        /// of its own: "T2X ", the body, the note count, then each note in time order as start and length in
        /// milliseconds, track, note number and velocity. OPEN_ERROR when the file cannot be read, NO_NOTE when it has no
        /// notes and TOO_MORE_TRACKS when more tracks have notes than the configuration allows; nothing is written then.
        /// </summary>
        public static MelodyEncodeResult Encode(MelodyEncodingConfigure configure)
        {
            MelodyEncodeResult result = new MelodyEncodeResult { FilePath = configure.MidiFilePath };
            NormalMidiFile midi;
            try
            {
                midi = new NormalMidiFile(configure.MidiFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                || ex is FormatException)
            {
                result.Code = MessageCode.OPEN_ERROR;
                return result;
            }
            Dictionary<int, List<NoteOnEventInfo>> tracks = midi.NoteOnEventsByTrack;
            result.Code = tracks.Count == 0 ? MessageCode.NO_NOTE : tracks.Count > configure.TrackCount ? MessageCode.TOO_MORE_TRACKS : MessageCode.SUCCESS;
            if (result.Code != MessageCode.SUCCESS)
            {
                return result;
            }
            List<KeyValuePair<int, NoteOnEventInfo>> notes = tracks.SelectMany(t => t.Value.Select(n => new KeyValuePair<int, NoteOnEventInfo>(t.Key, n)))
                .OrderBy(n => n.Value.AbsoluteTime).ToList();
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.ChangeExtension(configure.MidiFilePath, "t2x"))))
            {
                writer.Write(Encoding.ASCII.GetBytes("T2X "));
                writer.Write((int)configure.Body);
                writer.Write(notes.Count);
                foreach (KeyValuePair<int, NoteOnEventInfo> note in notes)
                {
                    int start = (int)Math.Round(midi.CalculateTickToTime(note.Value.AbsoluteTime));
                    writer.Write(start);
                    writer.Write((int)Math.Round(midi.CalculateTickToTime(note.Value.AbsoluteTime + note.Value.NoteLength)) - start);
                    writer.Write((byte)note.Key);
                    writer.Write((byte)note.Value.NoteNumber);
                    writer.Write((byte)note.Value.Velocity);
                }
            }
            return result;
        }
    }
}
