// Stand-in for the maker's Nyquest.Audio.Idb2 library: a patch that a MIDI conversion used, as the converters report it.
using System.Collections.Generic;
using Nyquest.Audio.Midi;
using Nyquest.Core;

namespace Nyquest.Audio.Idb2
{
    public enum SourceWaveMode
    {
        HeadAndTail,
        All = HeadAndTail,
        HeadOnly,
        OnlyHead = HeadOnly,
        TailOnly,
        OnlyTail = TailOnly
    }

    public class IdbFileV2Patch
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool IsPercussion { get; set; }

        public List<SubPatchDataBase> SubPatches { get; } = new List<SubPatchDataBase>();

        /// <summary>
        /// The lowest and highest note the MIDI files play with the patch.
        /// </summary>
        public PatchPitchRange MidiUsedPitchRange { get; set; }
    }

    public class SubPatchDataBase
    {
        public SourceFileInfo SourceFileInfo { get; set; }

        public int BasePitch { get; set; }

        public int MinPitch { get; set; }

        public int MaxPitch { get; set; }

        public SourceWaveMode UsedWaveMode { get; set; }

        public int HeadWaveRomSizeByte { get; set; }

        public int TailWaveRomSizeByte { get; set; }

        public int EnvlopeRomSizeinByte { get; set; }

        public VoiceEncodingAlgorithm HeadAudioSourceEncodeMode { get; set; }

        public VoiceEncodingAlgorithm TailAudioSourceEncodeMode { get; set; }
    }

    public class SourceFileInfo
    {
        public string Name { get; set; }

        public int SampleRate { get; set; }
    }
}
