// Stand-in for the maker's Nyquest.Core library: file system helpers.
using System.IO;

namespace Nyquest.Core
{
    public static class IOUtils
    {
        /// <summary>
        /// Deletes a directory with all it holds; a directory that is missing or in use is left.
        /// </summary>
        public static void SafeDeleteDirectory(string directory)
        {
            try
            {
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }
    }
}
