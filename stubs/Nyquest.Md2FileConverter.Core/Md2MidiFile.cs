// Stand-in for the maker's Nyquest.Md2FileConverter.Core library: a MIDI file of an MD2 package, with its convert settings.
using Nyquest.QFile;

namespace Nyquest.Md2FileConverter.Core
{
    public class Md2MidiFile
    {
        public Md2MidiFile(string fileName)
            : this(fileName, fileName)
        {
        }

        internal Md2MidiFile(string fileName, string filePath)
        {
            FileName = fileName;
            FilePath = filePath;
        }

        /// <summary>
        /// The file: a path, or a file name within a package.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Where the MIDI file is read from: the path it was made with, or where a package's file was extracted.
        /// </summary>
        internal string FilePath { get; }

        public bool EnableAdSmooth { get; set; }

        public TimeBase TimeBase { get; set; } = TimeBase.Ms2048;

        public bool EnableInstrumentMessage { get; set; }

        public bool EnableTempoMessage { get; set; }

        public int OutputChannel { get; set; }
    }
}
