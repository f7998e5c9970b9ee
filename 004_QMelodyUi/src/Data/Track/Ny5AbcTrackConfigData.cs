/*
 * Holds per-track settings: a list of used track numbers and, per int key, a list of patch
 * replacements, each pairing an original patch ID with its substitute and a type. Both collections
 * start empty.
 */
using System.Collections.Generic;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Data.Track
{
    public class Ny5BcTrackConfigData : ITrackConfigData
    {
        public List<int> UsedTrackList { get; set; } = new List<int>();

        public Dictionary<int, List<TrackPatchData>> PatchDataList { get; set; } =
            new Dictionary<int, List<TrackPatchData>>();
    }

    public class TrackPatchData
    {
        public int OriginalPatchId { get; set; }
        public int ChangePatchId { get; set; }
        public PatchType Type { get; set; }
    }
}
