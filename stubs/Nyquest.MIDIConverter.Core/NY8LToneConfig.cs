// Stand-in for the maker's Nyquest.MIDIConverter.Core library: the settings of an NY8L tone (M8LX) conversion.
using System.Collections.Generic;

namespace Nyquest.MIDIConverter.Core
{
    public class NY8LToneConfig
    {
        /// <param name="midiFilePaths">the MIDI files to convert</param>
        /// <param name="instruments">the instrument waves they play with</param>
        /// <param name="outputStreamProvider">where the converter writes</param>
        public NY8LToneConfig(List<string> midiFilePaths, List<Ny8LInstrumentFile> instruments, IOutputStreamProvider outputStreamProvider)
        {
            MidiFilePaths = midiFilePaths;
            Instruments = instruments;
            OutputStreamProvider = outputStreamProvider;
        }

        internal List<string> MidiFilePaths { get; }

        internal List<Ny8LInstrumentFile> Instruments { get; }

        internal IOutputStreamProvider OutputStreamProvider { get; }

        /// <summary>
        /// The oscillator frequency in hertz.
        /// </summary>
        public int Oscillator { get; set; }

        /// <summary>
        /// The number of patch points of tone 1.
        /// </summary>
        public int Tone1PathPoint { get; set; }

        /// <summary>
        /// The number of patch points of tone 2.
        /// </summary>
        public int Tone2PathPoint { get; set; }
    }

    /// <summary>
    /// An instrument wave of an NY8L conversion.
    /// </summary>
    public class Ny8LInstrumentFile
    {
        public string Name { get; set; }

        public string FilePath { get; set; }

        public int BasePitch { get; set; }
    }
}
