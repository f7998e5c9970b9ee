// Stand-in for the maker's Nyquest.Md2FileConverter library: the converter of MIDI files to M5X songs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Midi;
using Nyquest.Md2FileConverter.Core;
using Nyquest.Md2FileConverter.SoundFile;

namespace Nyquest.Md2FileConverter
{
    public static class Convert
    {
        /// <summary>
        /// Converts each MIDI file into an M5X song, written through the options' provider as name.m5x. This stand-in
        /// writes a plain binary song of its own: "M5X ", the time base, the output channel count, the AD/SR smoothing,
        /// instrument message and tempo message options, the note count, then each note in time order as start and
        /// length in milliseconds, channel, note number, velocity and patch. Each song reports the IDB's timbres and
        /// drums that its notes play, a timbre with the sub-patches whose pitch ranges its notes reach. An IDB that
        /// cannot be read is an error; a MIDI file that cannot be read is reported and left out.
        /// </summary>
        public static Md2FileConvertToM5XFileResult ToM5XFile(List<Md2MidiFile> midiFiles, string idbFilePath, Md2FileConverterOptions options)
        {
            IdbFile2 idbFile = new IdbFile2();
            if (!idbFile.Open(idbFilePath))
            {
                Md2FileConvertToM5XFileResult failed = new Md2FileConvertToM5XFileResult(Md2FileConverterResults.Error);
                failed.Errors.Add(new Md2ConverterError(Path.GetFileName(idbFilePath) + " is not an IDB file."));
                return failed;
            }
            List<IM5XFileInfo> songs = new List<IM5XFileInfo>();
            List<Md2ConverterError> errors = new List<Md2ConverterError>();
            foreach (Md2MidiFile midiFile in midiFiles)
            {
                string name = Path.GetFileNameWithoutExtension(midiFile.FileName);
                try
                {
                    NormalMidiFile midi = new NormalMidiFile(midiFile.FilePath);
                    byte[] song = WriteSong(midiFile, midi);
                    using (Stream stream = options.OutputStreamProvider.CreateStream(name + ".m5x"))
                    {
                        stream.Write(song, 0, song.Length);
                    }
                    songs.Add(new M5XFileInfo(name, song.Length, UsedPatches(midi, idbFile)));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                    || ex is FormatException)
                {
                    errors.Add(new Md2ConverterMidiError(ex.Message, false, Path.GetFileName(midiFile.FileName), new Md2MidiLocation(-1, -1, -1, -1)));
                }
            }
            Md2FileConvertToM5XFileResult result = new Md2FileConvertToM5XFileResult(errors.Count == 0
                ? Md2FileConverterResults.Success
                : songs.Count > 0 ? Md2FileConverterResults.ErrorButSuccess : Md2FileConverterResults.Error);
            result.M5XFileFacts.AddRange(songs);
            result.Errors.AddRange(errors);
            return result;
        }

        private static byte[] WriteSong(Md2MidiFile midiFile, NormalMidiFile midi)
        {
            List<NoteOnEventInfo> notes = midi.NoteOnEventsByChannel.Values.SelectMany(n => n).OrderBy(n => n.AbsoluteTime).ToList();
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("M5X "));
                writer.Write((int)midiFile.TimeBase);
                writer.Write(midiFile.OutputChannel);
                writer.Write(midiFile.EnableAdSmooth);
                writer.Write(midiFile.EnableInstrumentMessage);
                writer.Write(midiFile.EnableTempoMessage);
                writer.Write(notes.Count);
                foreach (NoteOnEventInfo note in notes)
                {
                    int start = (int)Math.Round(midi.CalculateTickToTime(note.AbsoluteTime));
                    writer.Write(start);
                    writer.Write((int)Math.Round(midi.CalculateTickToTime(note.AbsoluteTime + note.NoteLength)) - start);
                    writer.Write((byte)note.Channel);
                    writer.Write((byte)note.NoteNumber);
                    writer.Write((byte)note.Velocity);
                    writer.Write((byte)note.PatchId);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static List<IdbFileV2Patch> UsedPatches(NormalMidiFile midi, IdbFile2 idbFile)
        {
            List<IdbFileV2Patch> usedPatches = new List<IdbFileV2Patch>();
            foreach (KeyValuePair<int, PatchPitchRange> program in midi.InstrumentPatchList)
            {
                Patch timbre = idbFile.Patches.FirstOrDefault(p => p.ID == program.Key.ToString(CultureInfo.InvariantCulture));
                if (timbre != null)
                {
                    IdbFileV2Patch patch = new IdbFileV2Patch { Id = program.Key, Name = timbre.Name, MidiUsedPitchRange = program.Value };
                    patch.SubPatches.AddRange(timbre.SubPatchs
                        .Where(s => s.SubPatchInfo.MinPitch <= program.Value.MaxPitch && s.SubPatchInfo.MaxPitch >= program.Value.MinPitch)
                        .Select(s => ToPatchContent(s.Name, s.SubPatchInfo, s.ADPatchInfo, s.SRPatchInfo)));
                    usedPatches.Add(patch);
                }
            }
            foreach (int drumNote in midi.PercussionPatchList)
            {
                Patch drum = idbFile.Drums.FirstOrDefault(p => p.ID == drumNote.ToString(CultureInfo.InvariantCulture));
                if (drum != null)
                {
                    IdbFileV2Patch patch = new IdbFileV2Patch { Id = drumNote, Name = drum.Name, IsPercussion = true };
                    patch.SubPatches.AddRange(drum.PatchDatas
                        .Select(s => ToPatchContent(s.FileName, s.Info, s.Info.Mode == 0 ? null : s, s.Info.Mode == 0 ? s : null)));
                    usedPatches.Add(patch);
                }
            }
            return usedPatches;
        }

        private static PatchContent ToPatchContent(string name, PatchData info, NYWPatch head, NYWPatch tail)
        {
            return new PatchContent
            {
                Name = name,
                SampleRate = info.SampleRate,
                BasePitch = info.BasePitch,
                MinPitch = info.MinPitch,
                MaxPitch = info.MaxPitch,
                AdPatch = head == null ? null : new PatchSample { Name = head.FileName, Length = head.Info.WaveInfo.Count },
                SrPatch = tail == null ? null : new PatchSample { Name = tail.FileName, Length = tail.Info.WaveInfo.Count }
            };
        }

        private class M5XFileInfo : IM5XFileInfo
        {
            public M5XFileInfo(string name, int length, List<IdbFileV2Patch> usedPatches)
            {
                Name = name;
                Length = length;
                UsedPatches = usedPatches;
            }

            public string Name { get; }

            public int Length { get; }

            public List<IdbFileV2Patch> UsedPatches { get; }
        }
    }

    public class Md2FileConverterOptions
    {
        /// <param name="outputStreamProvider">where the converter writes</param>
        public Md2FileConverterOptions(MIDIConverter.IOutputStreamProvider outputStreamProvider)
        {
            OutputStreamProvider = outputStreamProvider;
        }

        internal MIDIConverter.IOutputStreamProvider OutputStreamProvider { get; }
    }
}
