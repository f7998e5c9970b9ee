using System.Collections.Generic;

namespace Q_Midi.Model
{
    /// <summary>
    /// The argument and the result of converting an old project into a new one on the
    /// background worker.
    /// </summary>
    public class ConvertNy5Project
    {
        public string OldPath { get; set; } = string.Empty;

        public string NewPath { get; set; } = string.Empty;

        public Dictionary<string, string> RenameMidFiles { get; set; }

        public IcSeries IcSeries { get; set; }

        public ConvertResult Result { get; set; } = ConvertResult.Success;

        public List<Message> Messages { get; set; } = new List<Message>();

        public QMidiProject Project { get; set; }
    }
}
