using System.Collections.Generic;

namespace Q_Midi.Model
{
    /// <summary>
    /// The argument and the result of rendering a MIDI file through an IDB into one wave file on
    /// the simulation background workers.
    /// </summary>
    public class SimulationResult
    {
        public IDemoSetting Settings { get; set; }

        public MidFile MidFile { get; set; }

        public IdbFile IdbFile { get; set; }

        public bool IsEngineerMode { get; set; }

        public bool OutputNoteWavFile { get; set; }

        public List<Message> ErrorMessages { get; set; } = new List<Message>();

        public string SimulationWavFile { get; set; } = string.Empty;
    }
}
