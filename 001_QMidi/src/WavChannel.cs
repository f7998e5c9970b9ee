/*
 * Holds one channel's 16-bit samples under an Id, starting with an empty list.
 */
using System.Collections.Generic;

namespace Q_Midi
{
    public class WavChannel
    {
        public WavChannel()
        {
            Samples = new List<short>();
        }

        public int Id { get; set; }

        public List<short> Samples { get; set; }
    }
}
