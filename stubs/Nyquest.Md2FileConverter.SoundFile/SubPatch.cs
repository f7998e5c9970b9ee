// Stand-in for the maker's Nyquest.Md2FileConverter.SoundFile library: a sub-patch (pitch range) of a timbre.
using System.Collections.Generic;
using System.Linq;

namespace Nyquest.Md2FileConverter.SoundFile
{
    public class SubPatch
    {
        public string ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The audio patches: the tail (Mode 0) and/or the head (Mode 1).
        /// </summary>
        public List<NYWPatch> PatchDatas { get; set; } = new List<NYWPatch>();

        /// <summary>
        /// The settings of the sub-patch as a whole.
        /// </summary>
        public PatchData SubPatchInfo { get; set; }

        /// <summary>
        /// Whether the sub-patch has a head (attack/decay) audio patch.
        /// </summary>
        public bool HasADPatchData
        {
            get { return ADPatchInfo != null; }
        }

        /// <summary>
        /// The head (attack/decay) audio patch; null when there is none.
        /// </summary>
        public NYWPatch ADPatchInfo
        {
            get { return PatchDatas.FirstOrDefault(p => p.Info != null && p.Info.Mode == 1); }
        }

        /// <summary>
        /// Whether the sub-patch has a tail (sustain/release) audio patch.
        /// </summary>
        public bool HasSRPatchData
        {
            get { return SRPatchInfo != null; }
        }

        /// <summary>
        /// The tail (sustain/release) audio patch; null when there is none.
        /// </summary>
        public NYWPatch SRPatchInfo
        {
            get { return PatchDatas.FirstOrDefault(p => p.Info != null && p.Info.Mode == 0); }
        }
    }
}
