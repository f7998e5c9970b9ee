/*
 * Creates, empties, deletes and checks directories on disk. CreateDirectory and DeleteDirectory
 * catch every exception, so a caller gets no signal when they fail.
 */
using System;
using System.IO;

namespace QMelody.Ui.Utils
{
    public class DirectoryUtils
    {
        public static void CreateDirectory(string directoryPath)
        {
            CreateDirectory(directoryPath, false);
        }

        public static void CreateDirectory(string directoryPath, bool isDeleteFile)
        {
            try
            {
                var dir = new DirectoryInfo(directoryPath);

                // The non-short-circuit & still evaluates both sides. Files are removed only when
                // the folder exists and the flag is set. Only top-level files are removed, and
                // subfolders stay. In every other case Create runs, which does nothing to an
                // existing folder.
                if (dir.Exists & isDeleteFile)
                {
                    foreach (var f in dir.GetFiles())
                    {
                        // Resetting the attributes to Normal clears read-only, so Delete does not
                        // throw on a read-only file.
                        f.Attributes = FileAttributes.Normal;
                        f.Delete();
                    }
                }
                else
                {
                    dir.Create();
                }
            }
            catch (Exception ex)
            {
                // The message is captured and then dropped, so the failure goes unreported.
                string err = ex.Message;
            }
        }

        public static void DeleteDirectory(string directoryPath)
        {
            try
            {
                var dir = new DirectoryInfo(directoryPath);

                if (!dir.Exists)
                    return;

                // Only top-level files have their attributes reset before the recursive delete.
                // Files inside subfolders keep their attributes.
                foreach (var f in dir.GetFiles())
                {
                    f.Attributes = FileAttributes.Normal;
                }

                dir.Delete(true);
            }
            catch (Exception ex)
            {
                string err = ex.Message;
            }
        }

        public static bool DirectoryExists(string directoryPath)
        {
            // This method has no try block, so an exception from the constructor, such as one for
            // a null path, reaches the caller. A missing path gives false.
            var dir = new DirectoryInfo(directoryPath);
            return dir.Exists;
        }
    }
}
