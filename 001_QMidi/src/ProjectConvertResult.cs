using System.Collections.Generic;

namespace Q_Midi
{
    /// <summary>
    /// The outcome of a build (convert, download, M8LX, resource export) that ProjectBuilded reports.
    /// </summary>
    public class ProjectConvertResult
    {
        public ConvertResult Result { get; set; } = ConvertResult.Success;

        /// <summary>
        /// The MIDI converter's result (an IMidiConvertFullResult) or null when the converter gave none.
        /// </summary>
        public object ConvertInfo { get; set; }

        public List<Message> Messages { get; set; } = new List<Message>();
    }
}
