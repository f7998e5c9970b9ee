// Stand-in for the maker's Nyquest.Core library: the audio file types the audio reader knows.
namespace Nyquest.Core
{
    /// <summary>
    /// An audio file type.
    /// </summary>
    public enum FileType
    {
        Wav
    }
}
