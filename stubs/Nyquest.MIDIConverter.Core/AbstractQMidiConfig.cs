// Stand-in for the maker's Nyquest.MIDIConverter.Core library: the settings of a MIDI conversion to .qmd.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Nyquest.Core;

namespace Nyquest.MIDIConverter.Core
{
    public abstract class AbstractQMidiConfig
    {
        /// <param name="midiFilePaths">the MIDI files to convert</param>
        /// <param name="idbFilePath">the instrument bank they play with</param>
        /// <param name="outputStreamProvider">where the converter writes</param>
        protected AbstractQMidiConfig(List<string> midiFilePaths, string idbFilePath, IOutputStreamProvider outputStreamProvider)
        {
            MidiFilePaths = midiFilePaths;
            IdbFilePath = idbFilePath;
            OutputStreamProvider = outputStreamProvider;
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChange;

        internal List<string> MidiFilePaths { get; }

        internal string IdbFilePath { get; }

        internal IOutputStreamProvider OutputStreamProvider { get; }

        /// <summary>
        /// The settings of the other IC families, for a conversion that serves several.
        /// </summary>
        public Dictionary<ChipFamily, AbstractQMidiConfig> OtherOptions { get; } = new Dictionary<ChipFamily, AbstractQMidiConfig>();

        public double EnvelopeDecayTime { get; set; }

        public double EnvelopeServiceTime { get; set; }

        public int InitialVolume { get; set; }

        public bool NoiseFilter { get; set; }

        public VoiceOutput VoiceOutput { get; set; }

        public bool DynamicAllocation { get; set; }

        public byte PitchShift { get; set; }

        public int PushPullGainIndex { get; set; }

        public MidiFormatVersion MidiFormatVersion { get; set; }

        internal void ReportProgress(int percentage)
        {
            ProgressChange?.Invoke(this, new ProgressChangedEventArgs(percentage, null));
        }
    }

    public class NX1QMidiConfig : AbstractQMidiConfig
    {
        public NX1QMidiConfig(List<string> midiFilePaths, string idbFilePath, MaskRomId maskRomId,
            IOutputStreamProvider outputStreamProvider, bool isFullMidi)
            : base(midiFilePaths, idbFilePath, outputStreamProvider)
        {
        }

        public int MIDIChannel { get; set; }

        public int OutputSampleRate { get; set; }

        public int SystemClock { get; set; }

        public bool EnableCpuLoadingInfo { get; set; }

        public MidiChipSeries ChipSeries { get; set; }

        public SpiAccessMode SPIAccessMode { get; set; }
    }

    public class NY5PlusQMidiConfig : AbstractQMidiConfig
    {
        public NY5PlusQMidiConfig(List<string> midiFilePaths, string idbFilePath, IOutputStreamProvider outputStreamProvider, bool isFullMidi)
            : base(midiFilePaths, idbFilePath, outputStreamProvider)
        {
            IsFullMidi = isFullMidi;
        }

        public bool IsFullMidi { get; set; }

        public int SubPatchLimitCount { get; set; }
    }

    public class NY6QMidiConfig : AbstractQMidiConfig
    {
        public NY6QMidiConfig(List<string> midiFilePaths, string idbFilePath, IOutputStreamProvider outputStreamProvider, bool isFullMidi)
            : base(midiFilePaths, idbFilePath, outputStreamProvider)
        {
        }
    }

    public class NY7QMidiConfig : AbstractQMidiConfig
    {
        public NY7QMidiConfig(List<string> midiFilePaths, string idbFilePath, IOutputStreamProvider outputStreamProvider)
            : base(midiFilePaths, idbFilePath, outputStreamProvider)
        {
        }

        public MidiChipSeries ChipSeries { get; set; }

        public bool IsLinearVelocity { get; set; }
    }
}
