// Stand-in for the maker's Nyquest.MIDIConverter library: where the tools write the files they make.
using System.IO;

namespace Nyquest.MIDIConverter
{
    public interface IOutputStreamProvider
    {
        /// <summary>
        /// Opens a new stream for a file of the given name.
        /// </summary>
        Stream CreateStream(string fileName);
    }
}
