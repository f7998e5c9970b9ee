using System.Collections.Generic;
using System.Data;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Argument and result of the NX1 CPU-loading workers: the project whose selected MIDI files
    /// are estimated, and the loading found per MIDI file name or per channel count and output
    /// sample rate.
    /// </summary>
    public class LoadingResult
    {
        public QMidiProject Project { get; set; }

        public Dictionary<string, double> LoadingDic { get; set; }

        public DataTable LoadingTable { get; set; }
    }
}
