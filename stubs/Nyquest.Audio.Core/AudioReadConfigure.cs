// Stand-in for the maker's Nyquest.Audio.Core library: how AudioManager.Read reads a file.
using System;
using System.Threading;
using Nyquest.Core;

namespace Nyquest.Audio.Core
{
    public class AudioReadConfigure
    {
        public AudioReadConfigure(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            Progress = progress;
            CancellationToken = cancellationToken;
        }

        public IProgress<int> Progress { get; }

        public CancellationToken CancellationToken { get; }

        public FileType FileType { get; set; }

        /// <summary>
        /// Whether the reader checks the format (it always reads format and samples).
        /// </summary>
        public bool IsReadFormat { get; set; }
    }
}
