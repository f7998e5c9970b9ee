// Stand-in for the maker's Nyquest.Audio.Midi library: what a MIDI conversion found in one MIDI file.
using System.Collections.Generic;
using Nyquest.Audio.Idb2;

namespace Nyquest.Audio.Midi
{
    public interface IMidiInfoResult
    {
        /// <summary>
        /// The file name of the MIDI file.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// The CPU loading of the song, by pitch shift in semitones (0: unshifted).
        /// </summary>
        Dictionary<int, CpuLoadingResult> CpuLoading { get; }
    }

    /// <summary>
    /// A CPU-loading curve: tick (as Time) and load (percent) as nodes.
    /// </summary>
    public class CpuLoadingResult
    {
        public List<AmplitudeNode> Details { get; } = new List<AmplitudeNode>();
    }
}
