using System.Collections.Generic;

namespace Q_Midi.Model
{
    /// <summary>
    /// The argument and the result of extracting an .md2 file into MIDI files and an IDB file
    /// on the background worker.
    /// </summary>
    public class Md2FileExtractResult
    {
        public string Md2File { get; set; } = string.Empty;

        public string FileDirectory { get; set; } = string.Empty;

        public List<string> MidFiles { get; set; } = new List<string>();

        public string IdbFile { get; set; } = string.Empty;

        public List<Message> ErrorMessages { get; set; } = new List<Message>();
    }
}
