// Stand-in for the maker's Nyquest.Md2FileConverter library: what a conversion to M5X reports.
using System.Collections.Generic;
using Nyquest.Audio.Idb2;

namespace Nyquest.Md2FileConverter
{
    public enum Md2FileConverterResults
    {
        Success,
        Error,
        ErrorButSuccess
    }

    public class Md2FileConvertToM5XFileResult
    {
        public Md2FileConvertToM5XFileResult(Md2FileConverterResults result)
        {
            Result = result;
        }

        public Md2FileConverterResults Result { get; }

        /// <summary>
        /// The converted songs.
        /// </summary>
        public List<IM5XFileInfo> M5XFileFacts { get; } = new List<IM5XFileInfo>();

        public List<Md2ConverterError> Errors { get; } = new List<Md2ConverterError>();
    }

    /// <summary>
    /// A converted song: its name (without extension), its length in bytes and the patches it uses.
    /// </summary>
    public interface IM5XFileInfo
    {
        string Name { get; }

        int Length { get; }

        List<IdbFileV2Patch> UsedPatches { get; }
    }

    public class Md2ConverterError
    {
        public Md2ConverterError(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    /// <summary>
    /// An error or warning at a place in a MIDI file.
    /// </summary>
    public class Md2ConverterMidiError : Md2ConverterError
    {
        public Md2ConverterMidiError(string description, bool isWarning, string fileName, Md2MidiLocation location)
            : base(description)
        {
            IsWarning = isWarning;
            FileName = fileName;
            Location = location;
        }

        public bool IsWarning { get; }

        public string FileName { get; }

        public Md2MidiLocation Location { get; }
    }

    public class Md2MidiLocation
    {
        public Md2MidiLocation(int track, int measure, int beat, int tick)
        {
            Track = track;
            Measure = measure;
            Beat = beat;
            Tick = tick;
        }

        public int Track { get; }

        public int Measure { get; }

        public int Beat { get; }

        public int Tick { get; }
    }

    /// <summary>
    /// A sub-patch as the M5X conversion uses it: its head (attack/decay) and tail (sustain/release) samples.
    /// </summary>
    public class PatchContent : SubPatchDataBase
    {
        public string Name { get; set; }

        public int SampleRate { get; set; }

        public PatchSample AdPatch { get; set; }

        public PatchSample SrPatch { get; set; }

        public bool HasAdPatch
        {
            get { return AdPatch != null; }
        }

        public bool HasSrPatch
        {
            get { return SrPatch != null; }
        }
    }

    public class PatchSample
    {
        public string Name { get; set; }

        /// <summary>
        /// The length in bytes.
        /// </summary>
        public int Length { get; set; }
    }
}
