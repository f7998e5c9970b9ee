// Stand-in for the maker's Nyquest.Audio.Encode library: the settings of one voice encoding.
namespace Nyquest.Audio.Encode
{
    public interface IEncodingConfigure
    {
    }
}
