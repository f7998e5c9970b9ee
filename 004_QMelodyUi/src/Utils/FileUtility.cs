/*
 * Deletes files by path, skipping files that do not exist and catching every exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QMelody.Ui.Utils
{
    using File = System.IO.File;

    public class FileUtility
    {
        public static void DeleteFiles(List<string> files)
        {
            try
            {
                foreach (var f in files)
                {
                    // DeleteFile catches its own errors, so one failed delete does not stop the
                    // remaining paths.
                    DeleteFile(f);
                }
            }
            catch (Exception ex)
            {
                string err = ex.Message;
            }
        }

        public static void DeleteFile(string file)
        {
            try
            {
                // A path that does not exist returns quietly, without any exception.
                if (!File.Exists(file))
                    return;

                File.Delete(file);
            }
            catch (Exception ex)
            {
                string err = ex.Message;
            }
        }
    }
}
