// Stand-in for the maker's Nyquest.Audio.Wave library: a cue point of a wave file (the parts pass none).
namespace Nyquest.Audio.Wave
{
    public class WaveCuePoint
    {
    }
}
