// Stand-in for the maker's Nyquest.Audio.Core library: the result of reading an audio file.
namespace Nyquest.Audio.Core
{
    public class AudioSourceResult
    {
        public AudioSourceResult(IAudioSource audioSource, string message)
        {
            AudioSource = audioSource;
            Message = message;
        }

        public bool IsReadOk
        {
            get { return AudioSource != null; }
        }

        public IAudioSource AudioSource { get; }

        /// <summary>
        /// Why the file could not be read; null when it was.
        /// </summary>
        public string Message { get; }
    }
}
