// Stand-in for the maker's Nyquest.MIDIConverter library: the MIDI converter. The maker's converter is not rebuilt; this
// one converts plainly into files of its own form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Idb3;
using Nyquest.Audio.Midi;
using Nyquest.Core;
using Nyquest.MIDIConverter.Core;

namespace Nyquest.MIDIConverter
{
    public static class MIDIConverterManager
    {
        /// <summary>
        /// The channels that a CPU-loading curve counts where the settings give no channel count.
        /// </summary>
        private const int DefaultChannelCount = 8;

        /// <summary>
        /// Converts the MIDI files with the instrument bank (.idb3). Through the provider it writes midiOption.xml
        /// (the settings, one element each), Midi_Lib\&lt;name&gt;.mx ("MX" and the notes, see WriteNotes) for each
        /// MIDI file and Inst_Lib\&lt;source&gt; (as the bank holds it) for each source wave the notes play. The
        /// result lists the bank's instruments (program and section of the note's pitch) and percussions (note
        /// number, first section) that the notes play, with their ROM sizes at the family's encodings, one file
        /// fact per MIDI file and each file's CPU-loading curve for every pitch shift.
        /// </summary>
        public static IMidiConvertFullResult Convert(AbstractQMidiConfig config)
        {
            if (!File.Exists(config.IdbFilePath))
            {
                return new MidiConvertResult(false, new MidiConverterError("The instrument bank " + config.IdbFilePath + " is not found.", false, false));
            }
            MidiConvertResult result = new MidiConvertResult(true);
            int channels = config is NX1QMidiConfig nx1 && nx1.MIDIChannel > 0 ? nx1.MIDIChannel : DefaultChannelCount;
            using (Idb3File idbFile = new Idb3File(config.IdbFilePath))
            {
                Idb3XmlFile idb = idbFile.ReadIdbFile();
                for (int i = 0; i < config.MidiFilePaths.Count; i++)
                {
                    string path = config.MidiFilePaths[i];
                    List<NoteOnEventInfo> notes = new NormalMidiFile(path).NoteOnEventsByChannel.Values.SelectMany(n => n).ToList();
                    MxFileInfo mx = new MxFileInfo { Name = Path.GetFileNameWithoutExtension(path) };
                    foreach (NoteOnEventInfo note in notes)
                    {
                        SubPatch section = FindSection(idb, note, 0, out Patch patch);
                        if (section != null)
                        {
                            AddUse(mx.UsedPatches, idb, patch, section, note, config);
                            AddUse(result.UsedPatches, idb, patch, section, note, config);
                        }
                    }
                    using (Stream stream = config.OutputStreamProvider.CreateStream(Path.Combine("Midi_Lib", mx.Name + ".mx")))
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        writer.Write(Encoding.ASCII.GetBytes("MX"));
                        WriteNotes(writer, notes);
                        writer.Flush();
                        mx.Length = (int)stream.Length;
                    }
                    result.MxFileFacts.Add(mx);

                    MidiInfoResult info = new MidiInfoResult { FilePath = Path.GetFileName(path) };
                    for (int shift = -config.PitchShift; shift <= config.PitchShift; shift++)
                    {
                        info.CpuLoading.Add(shift, CpuLoading(notes.Where(n => FindSection(idb, n, shift, out _) != null), channels));
                    }
                    result.ConvertedMidiInfo.MidiFileInfo.Add(info);
                    config.ReportProgress((i + 1) * 100 / config.MidiFilePaths.Count);
                }
                List<SubPatchDataBase> usedSections = result.UsedPatches.SelectMany(p => p.SubPatches).ToList();
                idbFile.ExtractAllSourceFiles(new LibraryProvider(config.OutputStreamProvider, "Inst_Lib", usedSections.Select(s => s.SourceFileInfo.Name).ToList()));
                result.ConvertedMidiInfo.UsedVoiceEncodingAlgorithm.AddRange(usedSections
                    .SelectMany(s => new[] { s.HeadAudioSourceEncodeMode, s.TailAudioSourceEncodeMode }).Distinct());
            }
            using (Stream stream = config.OutputStreamProvider.CreateStream("midiOption.xml"))
            {
                new XElement("MidiOption", config.GetType().GetProperties().Where(p => p.PropertyType.IsValueType)
                    .Select(p => new XElement(p.Name, p.GetValue(config)))).Save(stream);
            }
            return result;
        }

        /// <summary>
        /// Converts each MIDI file to &lt;name&gt;.m8lx through the provider: "M8LX", the oscillator, the patch points
        /// of both tones, the instruments (name, base pitch) and the notes (see WriteNotes).
        /// </summary>
        public static IMidiConvertResult Convert(NY8LToneConfig config)
        {
            foreach (string path in config.MidiFilePaths)
            {
                using (BinaryWriter writer = new BinaryWriter(config.OutputStreamProvider.CreateStream(Path.GetFileNameWithoutExtension(path) + ".m8lx")))
                {
                    writer.Write(Encoding.ASCII.GetBytes("M8LX"));
                    writer.Write(config.Oscillator);
                    writer.Write(config.Tone1PathPoint);
                    writer.Write(config.Tone2PathPoint);
                    writer.Write(config.Instruments.Count);
                    foreach (Ny8LInstrumentFile instrument in config.Instruments)
                    {
                        writer.Write(instrument.Name);
                        writer.Write(instrument.BasePitch);
                    }
                    WriteNotes(writer, new NormalMidiFile(path).NoteOnEventsByChannel.Values.SelectMany(n => n).ToList());
                }
            }
            return new MidiConvertResult(true);
        }

        /// <summary>
        /// The note count, then each note in tick order: tick and length (Int32), channel, program (the drum on
        /// the percussion channel), note number and velocity (a byte each).
        /// </summary>
        private static void WriteNotes(BinaryWriter writer, List<NoteOnEventInfo> notes)
        {
            writer.Write(notes.Count);
            foreach (NoteOnEventInfo note in notes.OrderBy(n => n.AbsoluteTime))
            {
                writer.Write((int)note.AbsoluteTime);
                writer.Write(note.NoteLength);
                writer.Write((byte)note.Channel);
                writer.Write((byte)note.PatchId);
                writer.Write((byte)note.NoteNumber);
                writer.Write((byte)note.Velocity);
            }
        }

        /// <summary>
        /// The bank's section that plays the note shifted by the semitones (a drum is not shifted); null if none.
        /// </summary>
        private static SubPatch FindSection(Idb3XmlFile idb, NoteOnEventInfo note, int shift, out Patch patch)
        {
            if (note.Channel == NormalMidiFile.PercussionChannel)
            {
                patch = idb.Percussions.FirstOrDefault(p => p.Number == note.PatchId);
                return patch?.SubPatches.FirstOrDefault();
            }
            int pitch = note.NoteNumber + shift;
            patch = idb.Instruments.FirstOrDefault(p => p.Number == note.PatchId);
            return patch?.SubPatches.FirstOrDefault(s => int.Parse(s.MinPitch) <= pitch && pitch <= int.Parse(s.MaxPitch));
        }

        /// <summary>
        /// Adds the patch and section that play the note to the used patches, widening the patch's pitch range.
        /// </summary>
        private static void AddUse(List<IdbFileV2Patch> usedPatches, Idb3XmlFile idb, Patch patch, SubPatch section, NoteOnEventInfo note, AbstractQMidiConfig config)
        {
            bool isPercussion = note.Channel == NormalMidiFile.PercussionChannel;
            IdbFileV2Patch used = usedPatches.FirstOrDefault(p => p.Id == patch.Number && p.IsPercussion == isPercussion);
            if (used == null)
            {
                used = new IdbFileV2Patch { Id = patch.Number, Name = patch.Name, IsPercussion = isPercussion, MidiUsedPitchRange = new PatchPitchRange(note.NoteNumber, note.NoteNumber) };
                usedPatches.Add(used);
            }
            used.MidiUsedPitchRange = new PatchPitchRange(Math.Min(used.MidiUsedPitchRange.MinPitch, note.NoteNumber), Math.Max(used.MidiUsedPitchRange.MaxPitch, note.NoteNumber));
            SubPatchDataBase usedSection = UsedSection(idb, section, config, isPercussion ? patch.Number : (int?)null);
            if (!used.SubPatches.Any(s => s.SourceFileInfo.Name == usedSection.SourceFileInfo.Name && s.BasePitch == usedSection.BasePitch
                && s.MinPitch == usedSection.MinPitch && s.MaxPitch == usedSection.MaxPitch))
            {
                used.SubPatches.Add(usedSection);
            }
        }

        /// <summary>
        /// A section with its source wave and ROM sizes: without a loop the whole wave is the head; with one, the
        /// head runs to the loop and the tail is the loop; a head-only section keeps the whole wave as head, a
        /// tail-only one no head. The envelope takes 4 bytes a node. A drum's section has no pitches: its note is
        /// its pitch.
        /// </summary>
        private static SubPatchDataBase UsedSection(Idb3XmlFile idb, SubPatch section, AbstractQMidiConfig config, int? drum)
        {
            SourceFile source = idb.SourceFiles.FirstOrDefault(f => f.Name == section.SourceFile) ?? new SourceFile { Name = section.SourceFile };
            SourceWaveMode mode = section.SynthesizeMode == "HeadOnly" ? SourceWaveMode.HeadOnly
                : section.SynthesizeMode == "TailOnly" ? SourceWaveMode.TailOnly : SourceWaveMode.HeadAndTail;
            Range loop = section.LoopRange ?? source.LoopRange;
            int samples = source.Length / 2;
            int headSamples = mode == SourceWaveMode.TailOnly ? 0 : loop == null || mode == SourceWaveMode.HeadOnly ? samples : loop.StartIndex;
            int tailSamples = loop == null || mode == SourceWaveMode.HeadOnly ? 0 : loop.EndIndex - loop.StartIndex;
            HeadTailEncodingFactor factor = config is NX1QMidiConfig ? section.EncodingMode?.NXPEncodingFactor
                : config is NY6QMidiConfig ? section.EncodingMode?.NY6EncodingFactor
                : config is NY7QMidiConfig ? section.EncodingMode?.NY7EncodingFactor
                : section.EncodingMode?.NY5PlusEncodingFactor;
            VoiceEncodingAlgorithm head = Algorithm(factor?.HeadEncodingFactor);
            VoiceEncodingAlgorithm tail = Algorithm(factor?.TailEncodingFactor);
            return new SubPatchDataBase
            {
                SourceFileInfo = new SourceFileInfo { Name = section.SourceFile, SampleRate = source.SampleRate },
                BasePitch = drum ?? int.Parse(section.BasePitch),
                MinPitch = drum ?? int.Parse(section.MinPitch),
                MaxPitch = drum ?? int.Parse(section.MaxPitch),
                UsedWaveMode = mode,
                HeadAudioSourceEncodeMode = head,
                TailAudioSourceEncodeMode = tail,
                HeadWaveRomSizeByte = (headSamples * Bits(head) + 7) / 8,
                TailWaveRomSizeByte = (tailSamples * Bits(tail) + 7) / 8,
                EnvlopeRomSizeinByte = section.SynthesizeNodes.Count * 4
            };
        }

        /// <summary>
        /// The encoding that the bank names (as the project writes it: PCM, PCM8, M_LAW, ADPCM5, DPCM, ADPCM4); PCM
        /// where it names none.
        /// </summary>
        private static VoiceEncodingAlgorithm Algorithm(string factor)
        {
            switch (factor)
            {
                case "PCM8":
                    return VoiceEncodingAlgorithm.PCM8;
                case "M_LAW":
                    return VoiceEncodingAlgorithm.MuLaw;
                case "ADPCM5":
                    return VoiceEncodingAlgorithm.ADPCM5;
                case "DPCM":
                case "ADPCM4":
                    return VoiceEncodingAlgorithm.ADPCM;
                default:
                    return VoiceEncodingAlgorithm.PCM;
            }
        }

        private static int Bits(VoiceEncodingAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case VoiceEncodingAlgorithm.PCM:
                    return 16;
                case VoiceEncodingAlgorithm.PCM8:
                case VoiceEncodingAlgorithm.MuLaw:
                    return 8;
                case VoiceEncodingAlgorithm.ADPCM:
                    return 4;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// The curve of the notes sounding together, as a step at each tick where the count changes: the count
        /// (at most the channel count) as a percentage of the channel count.
        /// </summary>
        private static CpuLoadingResult CpuLoading(IEnumerable<NoteOnEventInfo> notes, int channels)
        {
            CpuLoadingResult loading = new CpuLoadingResult();
            double previous = 0;
            foreach (IGrouping<long, KeyValuePair<long, int>> tick in NormalMidiFile.SoundingNoteCounts(notes).GroupBy(c => c.Key))
            {
                double percentage = Math.Min(tick.Last().Value, channels) * 100.0 / channels;
                loading.Details.Add(new AmplitudeNode(tick.Key, previous, AmplitudeNodeType.Line));
                loading.Details.Add(new AmplitudeNode(tick.Key, percentage, AmplitudeNodeType.Line));
                previous = percentage;
            }
            return loading;
        }

        /// <summary>
        /// Hands the named files on to a provider under a subdirectory and drops the others.
        /// </summary>
        private class LibraryProvider : IOutputStreamProvider
        {
            private readonly IOutputStreamProvider _provider;
            private readonly string _directory;
            private readonly List<string> _fileNames;

            public LibraryProvider(IOutputStreamProvider provider, string directory, List<string> fileNames)
            {
                _provider = provider;
                _directory = directory;
                _fileNames = fileNames;
            }

            public Stream CreateStream(string fileName)
            {
                return _fileNames.Contains(fileName) ? _provider.CreateStream(Path.Combine(_directory, fileName)) : Stream.Null;
            }
        }
    }
}
