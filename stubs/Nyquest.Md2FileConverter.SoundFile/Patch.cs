// Stand-in for the maker's Nyquest.Md2FileConverter.SoundFile library: a timbre or drum of an NY5 IDB file.
using System.Collections.Generic;

namespace Nyquest.Md2FileConverter.SoundFile
{
    public class Patch
    {
        public string ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The sub-patches of a timbre.
        /// </summary>
        public List<SubPatch> SubPatchs { get; set; } = new List<SubPatch>();

        /// <summary>
        /// The audio patches of a drum.
        /// </summary>
        public List<NYWPatch> PatchDatas { get; set; } = new List<NYWPatch>();
    }
}
