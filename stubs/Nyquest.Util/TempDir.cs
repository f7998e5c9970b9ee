// Stand-in for the maker's Nyquest.Util library: a temporary working directory that is deleted when disposed.
using System;
using System.IO;

namespace Nyquest.Util
{
    public class TempDir : IDisposable
    {
        /// <param name="name">the start of the directory's name</param>
        /// <param name="parentDirectory">where to make it; null means the user's temporary directory</param>
        public TempDir(string name, string parentDirectory = null)
        {
            WorkDir = Path.Combine(parentDirectory ?? Path.GetTempPath(), name + "_" + Path.GetRandomFileName());
            Directory.CreateDirectory(WorkDir);
        }

        public string WorkDir { get; }

        public void Dispose()
        {
            Nyquest.Core.IOUtils.SafeDeleteDirectory(WorkDir);
        }
    }
}
