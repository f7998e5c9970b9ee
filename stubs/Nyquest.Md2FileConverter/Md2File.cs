// Stand-in for the maker's Nyquest.Md2FileConverter library: the MD2 package of an IDB file and MIDI files.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Nyquest.Md2FileConverter.Core;
using Nyquest.QFile;

namespace Nyquest.Md2FileConverter
{
    /// <summary>
    /// A file to put in an MD2 package.
    /// </summary>
    public abstract class AbstractFileData
    {
        protected AbstractFileData(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }

    /// <summary>
    /// The IDB file of an MD2 package.
    /// </summary>
    public class IdbFileData : AbstractFileData
    {
        public IdbFileData(string filePath)
            : base(filePath)
        {
        }
    }

    /// <summary>
    /// A MIDI file of an MD2 package, with its convert settings.
    /// </summary>
    public class Md2MidiData : AbstractFileData
    {
        public Md2MidiData(string filePath)
            : base(filePath)
        {
        }

        public bool AdSmooth { get; set; }

        public bool InstrumentMessage { get; set; }

        public bool TempoMessage { get; set; }

        public int OutputChannel { get; set; }

        public TimeBase TimeBase { get; set; } = TimeBase.Ms2048;
    }

    /// <summary>
    /// Writes MD2 packages. This stand-in uses a plain binary package of its own: "MD2S", then each file as kind,
    /// name, settings and bytes.
    /// </summary>
    public static class Md2FileManager
    {
        internal const string Magic = "MD2S";

        /// <summary>
        /// Writes the files into an MD2 package.
        /// </summary>
        public static void Write(string filePath, List<AbstractFileData> files)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(filePath), Encoding.UTF8))
            {
                writer.Write(Encoding.ASCII.GetBytes(Magic));
                writer.Write(files.Count);
                foreach (AbstractFileData file in files)
                {
                    Md2MidiData midi = file as Md2MidiData;
                    writer.Write(midi == null);
                    writer.Write(Path.GetFileName(file.FilePath));
                    writer.Write(midi != null && midi.AdSmooth);
                    writer.Write(midi != null && midi.InstrumentMessage);
                    writer.Write(midi != null && midi.TempoMessage);
                    writer.Write(midi == null ? 0 : midi.OutputChannel);
                    writer.Write((int)(midi == null ? TimeBase.Ms2048 : midi.TimeBase));
                    byte[] data = File.ReadAllBytes(file.FilePath);
                    writer.Write(data.Length);
                    writer.Write(data);
                }
            }
        }
    }

    /// <summary>
    /// An MD2 package read from a stream; its files are put in a temporary directory.
    /// </summary>
    public class Md2File
    {
        public Md2File(Stream stream)
        {
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != Md2FileManager.Magic)
                {
                    throw new InvalidDataException("Not an MD2 package.");
                }
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    bool isIdb = reader.ReadBoolean();
                    string name = Path.GetFileName(reader.ReadString());
                    string path = Path.Combine(directory, name);
                    Md2MidiFile midi = new Md2MidiFile(name, path)
                    {
                        EnableAdSmooth = reader.ReadBoolean(),
                        EnableInstrumentMessage = reader.ReadBoolean(),
                        EnableTempoMessage = reader.ReadBoolean(),
                        OutputChannel = reader.ReadInt32(),
                        TimeBase = (TimeBase)reader.ReadInt32()
                    };
                    File.WriteAllBytes(path, reader.ReadBytes(reader.ReadInt32()));
                    if (isIdb)
                    {
                        IdbFileName = path;
                    }
                    else
                    {
                        MidiFiles.Add(midi);
                    }
                }
            }
        }

        /// <summary>
        /// The path of the package's IDB file in the temporary directory.
        /// </summary>
        public string IdbFileName { get; }

        public TransIdbFileV2 IdbFile { get; set; }

        /// <summary>
        /// The package's MIDI files (named within the package) with their settings.
        /// </summary>
        public List<Md2MidiFile> MidiFiles { get; } = new List<Md2MidiFile>();
    }
}
