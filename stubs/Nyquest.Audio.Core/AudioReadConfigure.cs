// Stand-in for the maker's Nyquest.Audio.Core library: how AudioManager.Read reads a file.
using System;
using System.Threading;
using Nyquest.Core;

namespace Nyquest.Audio.Core
{
    public class AudioReadConfigure
    {
        /// <param name="progress">where the reading would report progress (a file is read at once)</param>
        /// <param name="cancellationToken">would stop the reading (a file is read at once)</param>
        public AudioReadConfigure(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
        }

        public FileType FileType { get; set; }

        /// <summary>
        /// Whether the reader checks the format (it always reads format and samples).
        /// </summary>
        public bool IsReadFormat { get; set; }
    }
}
