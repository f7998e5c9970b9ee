// Stand-in for the maker's Nyquest.Audio.Midi library: one patch to replace by another.
namespace Nyquest.Audio.Midi
{
    public class InstReplaceInfo
    {
        public InstReplaceInfo(int originalPatch, int newPatch)
        {
            OriginalPatch = originalPatch;
            NewPatch = newPatch;
        }

        public int OriginalPatch { get; }

        public int NewPatch { get; }
    }
}
