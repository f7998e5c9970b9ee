/*
 * Gives a test its own directory under the system temp path, made by the constructor and deleted
 * with everything in it by Dispose.
 */
namespace Q_Midi.Tests.Melody
{
    using System;
    using System.IO;

    /// <summary>
    /// A new folder under the temp path for one test's files, deleted afterwards.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "QMelodyTest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// Joins the parts onto Path one at a time, in order; with no parts it returns Path itself.
        /// </summary>
        public string Combine(params string[] parts)
        {
            string path = Path;
            foreach (string part in parts)
            {
                path = System.IO.Path.Combine(path, part);
            }
            return path;
        }

        public void Dispose()
        {
            // An IOException, such as from a file still held open, is swallowed so cleanup never
            // fails the test.
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
