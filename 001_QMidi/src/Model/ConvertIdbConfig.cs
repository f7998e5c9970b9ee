using System.Collections.Generic;

namespace Q_Midi.Model
{
    /// <summary>
    /// The argument and the result of converting an old IDB file into an .idb3 file on the
    /// background worker.
    /// </summary>
    public class ConvertIdbConfig
    {
        public string IdbFilePath { get; set; } = string.Empty;

        public string OutputDirectory { get; set; } = string.Empty;

        public string OutputFileName { get; set; } = string.Empty;

        public bool ConvertResult { get; set; }

        public List<Message> Messages { get; set; } = new List<Message>();
    }
}
