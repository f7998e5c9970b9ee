// Stand-in for the maker's Nyquest.Audio.Idb3 library: the .idb3 package of an instrument bank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nyquest.MIDIConverter;

namespace Nyquest.Audio.Idb3
{
    /// <summary>
    /// The .idb3 package: a bank's description (Idb3XmlFile) and its source wave and envelope files. This stand-in
    /// writes a plain binary package of its own: "IDB3", the description as XML, then each file as name and bytes.
    /// </summary>
    public class Idb3File : IDisposable
    {
        private const string Magic = "IDB3";

        private readonly Dictionary<string, byte[]> _sourceFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private byte[] _description;

        public Idb3File()
        {
        }

        /// <summary>
        /// Reads a package into memory.
        /// </summary>
        public Idb3File(string filePath)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(filePath), Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != Magic)
                {
                    throw new InvalidDataException(Path.GetFileName(filePath) + " is not an IDB3 package.");
                }
                _description = reader.ReadBytes(reader.ReadInt32());
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString();
                    _sourceFiles[name] = reader.ReadBytes(reader.ReadInt32());
                }
            }
        }

        /// <summary>
        /// Whether the package is of an older format and should be saved again (this format has one version).
        /// </summary>
        public bool IsUpgrade
        {
            get { return false; }
        }

        public Idb3XmlFile ReadIdbFile()
        {
            Idb3XmlFile idbXmlFile = new Idb3XmlFile();
            if (_description != null)
            {
                using (MemoryStream stream = new MemoryStream(_description))
                {
                    idbXmlFile.Read(stream);
                }
            }
            return idbXmlFile;
        }

        public void SaveIdbFile(Idb3XmlFile idbXmlFile)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                idbXmlFile.Write(stream);
                _description = stream.ToArray();
            }
        }

        /// <summary>
        /// Adds files to the package under their file names; a file of the same name is replaced.
        /// </summary>
        public void AddWaveSourceFiles(List<string> filePaths)
        {
            foreach (string filePath in filePaths.Where(File.Exists))
            {
                _sourceFiles[Path.GetFileName(filePath)] = File.ReadAllBytes(filePath);
            }
        }

        public void RemoveWaveSourceFiles(List<string> fileNames)
        {
            foreach (string fileName in fileNames)
            {
                _sourceFiles.Remove(fileName);
            }
        }

        /// <summary>
        /// Writes every file of the package through the provider, under its file name.
        /// </summary>
        public void ExtractAllSourceFiles(IOutputStreamProvider outputStreamProvider)
        {
            foreach (KeyValuePair<string, byte[]> file in _sourceFiles)
            {
                using (Stream stream = outputStreamProvider.CreateStream(file.Key))
                {
                    stream.Write(file.Value, 0, file.Value.Length);
                }
            }
        }

        public void Save(string filePath)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(filePath), Encoding.UTF8))
            {
                writer.Write(Encoding.ASCII.GetBytes(Magic));
                byte[] description = _description ?? new byte[0];
                writer.Write(description.Length);
                writer.Write(description);
                writer.Write(_sourceFiles.Count);
                foreach (KeyValuePair<string, byte[]> file in _sourceFiles)
                {
                    writer.Write(file.Key);
                    writer.Write(file.Value.Length);
                    writer.Write(file.Value);
                }
            }
        }

        public void Dispose()
        {
            _sourceFiles.Clear();
            _description = null;
        }
    }
}
