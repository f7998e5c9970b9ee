using System.Collections.Generic;
using Nyquest.MIDIConverter.Core;

namespace Q_Midi
{
    /// <summary>
    /// What the download worker hands to its completion handler: the MIDI converter's result (null when
    /// the conversion did not run or failed) and the errors met on the way.
    /// </summary>
    public class QMidiDownloadResult
    {
        public IMidiConvertFullResult MidiConvertResult { get; set; }

        public List<string> ErrorMessages { get; set; } = new List<string>();
    }
}
