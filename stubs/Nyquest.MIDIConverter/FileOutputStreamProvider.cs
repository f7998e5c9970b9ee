// Stand-in for the maker's Nyquest.MIDIConverter library: writes the files a tool makes into a directory.
using System.IO;

namespace Nyquest.MIDIConverter
{
    public class FileOutputStreamProvider : IOutputStreamProvider
    {
        private readonly string _directory;

        public FileOutputStreamProvider(string directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// The path of the last file made; null before any.
        /// </summary>
        public string FilePath { get; private set; }

        public Stream CreateStream(string fileName)
        {
            if (!Directory.Exists(_directory))
            {
                Directory.CreateDirectory(_directory);
            }
            FilePath = Path.Combine(_directory, fileName);
            return File.Create(FilePath);
        }
    }
}
