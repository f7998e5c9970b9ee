using System;

namespace Q_Midi.Model
{
    /// <summary>
    /// Asks whether a timbre that already exists in the current IDB is replaced while IDB files
    /// are merged. One of ReplaceInstrument and ReplacePercussion names the timbre; the answer
    /// comes back in Replace and ApplyAll.
    /// </summary>
    public class MergeIdbEventArgs : EventArgs
    {
        public Instrument ReplaceInstrument { get; set; }

        public Percussion ReplacePercussion { get; set; }

        public bool Replace { get; set; }

        public bool ApplyAll { get; set; }
    }
}
