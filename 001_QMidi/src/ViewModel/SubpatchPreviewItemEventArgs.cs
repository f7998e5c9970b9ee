/*
 * Event data that carries a base pitch, a pitch section and a settable Handled flag.
 */
using System;

namespace Q_Midi.ViewModel
{
    public class SubpatchPreviewItemEventArgs:EventArgs
    {
        /// <summary>
        /// Starts at -1 unless the raiser sets it.
        /// </summary>
        public int BasePitch { get; set; } = -1;

        public SubpatchPreviewItemEventArgs()
        {
        }
        public PitchSection PitchSection { get; set; }
        public bool Handled { get; set; }
    }
}
