// Stand-in for the maker's Nyquest.QFile library: the .qmd file, which packs a build's MIDI, IDB and option files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nyquest.QFile
{
    /// <summary>
    /// The files of a .qmd package. This stand-in writes a plain binary package of its own: "QMD ", the format
    /// version, then each file as name and bytes.
    /// </summary>
    public class QmdFile
    {
        public QmdFile(List<string> filePaths)
        {
            FilePaths = filePaths ?? new List<string>();
        }

        /// <summary>
        /// The files the package holds.
        /// </summary>
        public List<string> FilePaths { get; }

        public int FormatVersion { get; set; }
    }

    /// <summary>
    /// Writes a .qmd package when made; Close ends the writing.
    /// </summary>
    public class QmdFileWriter : IDisposable
    {
        private BinaryWriter _writer;

        public QmdFileWriter(string filePath, QmdFile qmdFile)
        {
            _writer = new BinaryWriter(File.Create(filePath), Encoding.UTF8);
            try
            {
                _writer.Write(Encoding.ASCII.GetBytes("QMD "));
                _writer.Write(qmdFile.FormatVersion);
                _writer.Write(qmdFile.FilePaths.Count);
                foreach (string path in qmdFile.FilePaths)
                {
                    byte[] data = File.ReadAllBytes(path);
                    _writer.Write(Path.GetFileName(path));
                    _writer.Write(data.Length);
                    _writer.Write(data);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_writer != null)
            {
                _writer.Dispose();
                _writer = null;
            }
        }
    }
}
