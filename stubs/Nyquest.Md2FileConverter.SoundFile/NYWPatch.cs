// Stand-in for the maker's Nyquest.Md2FileConverter.SoundFile library: an audio patch of an NY5 IDB file.
namespace Nyquest.Md2FileConverter.SoundFile
{
    public class NYWPatch
    {
        public string FileName { get; set; }

        public PatchData Info { get; set; }
    }
}
