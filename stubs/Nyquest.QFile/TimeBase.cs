// Stand-in for the maker's Nyquest.QFile library: the time base of a converted song.
namespace Nyquest.QFile
{
    public enum TimeBase
    {
        Ms1024,
        Ms2048,
        Ms4096
    }
}
