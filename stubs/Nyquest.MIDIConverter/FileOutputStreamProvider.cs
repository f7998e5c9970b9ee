// Stand-in for the maker's Nyquest.MIDIConverter library: writes the files a tool makes into a directory (a name may
// hold a subdirectory).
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
            FilePath = Path.Combine(_directory, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            return File.Create(FilePath);
        }
    }
}
