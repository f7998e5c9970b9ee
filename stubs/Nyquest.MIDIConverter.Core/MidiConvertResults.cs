// Stand-in for the maker's Nyquest.MIDIConverter.Core library: what a MIDI conversion reports.
using System.Collections.Generic;
using System.Linq;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Midi;
using Nyquest.Core;

namespace Nyquest.MIDIConverter.Core
{
    public interface IMidiConvertResult
    {
        bool IsConvertOK { get; }

        List<MidiConverterError> Message { get; }
    }

    public interface IMidiConvertFullResult : IMidiConvertResult
    {
        /// <summary>
        /// The patches the MIDI files use.
        /// </summary>
        List<IdbFileV2Patch> UsedPatches { get; }

        /// <summary>
        /// The converted files.
        /// </summary>
        List<IMxFileInfo> MxFileFacts { get; }

        ConvertedMidiInfo ConvertedMidiInfo { get; }
    }

    /// <summary>
    /// A converted file: its name (without extension), its length in bytes and the patches it uses.
    /// </summary>
    public interface IMxFileInfo
    {
        string Name { get; }

        int Length { get; }

        List<IdbFileV2Patch> UsedPatches { get; }
    }

    /// <summary>
    /// What the conversion found in the MIDI files.
    /// </summary>
    public class ConvertedMidiInfo
    {
        public List<IMidiInfoResult> MidiFileInfo { get; } = new List<IMidiInfoResult>();

        public List<VoiceEncodingAlgorithm> UsedVoiceEncodingAlgorithm { get; } = new List<VoiceEncodingAlgorithm>();
    }

    /// <summary>
    /// An error or warning of a conversion.
    /// </summary>
    public class MidiConverterError
    {
        public MidiConverterError(string description, bool isWarning, bool isCpuLoading, params string[] descriptions)
        {
            Description = description;
            IsWarning = isWarning;
            IsCpuLoading = isCpuLoading;
            Descriptions = descriptions.ToList();
        }

        public string Description { get; }

        /// <summary>
        /// The description with its details.
        /// </summary>
        public string FullDescription
        {
            get { return Descriptions.Count == 0 ? Description : Description + " " + string.Join(" ", Descriptions); }
        }

        /// <summary>
        /// The details of the description, one per line.
        /// </summary>
        public List<string> Descriptions { get; }

        public bool IsWarning { get; }

        /// <summary>
        /// Whether the message reports a CPU-loading overflow.
        /// </summary>
        public bool IsCpuLoading { get; }
    }

    /// <summary>
    /// The result of a conversion: whether it ran, its messages, and what it found and made.
    /// </summary>
    internal class MidiConvertResult : IMidiConvertFullResult
    {
        public MidiConvertResult(bool isConvertOK, params MidiConverterError[] messages)
        {
            IsConvertOK = isConvertOK;
            Message = messages.ToList();
        }

        public bool IsConvertOK { get; }

        public List<MidiConverterError> Message { get; }

        public List<IdbFileV2Patch> UsedPatches { get; } = new List<IdbFileV2Patch>();

        public List<IMxFileInfo> MxFileFacts { get; } = new List<IMxFileInfo>();

        public ConvertedMidiInfo ConvertedMidiInfo { get; } = new ConvertedMidiInfo();
    }

    internal class MxFileInfo : IMxFileInfo
    {
        public string Name { get; set; }

        public int Length { get; set; }

        public List<IdbFileV2Patch> UsedPatches { get; } = new List<IdbFileV2Patch>();
    }

    internal class MidiInfoResult : IMidiInfoResult
    {
        public string FilePath { get; set; }

        public Dictionary<int, CpuLoadingResult> CpuLoading { get; } = new Dictionary<int, CpuLoadingResult>();
    }
}
