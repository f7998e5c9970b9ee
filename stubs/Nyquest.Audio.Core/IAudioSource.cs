// Stand-in for the maker's Nyquest.Audio.Core library: an audio source read from a file.
namespace Nyquest.Audio.Core
{
    public interface IAudioSource
    {
    }
}
