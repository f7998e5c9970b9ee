/*
 * Checks that a stream holds a RIFF container whose form type is "DLS ", then walks its subchunks
 * in order, creating a chunk object for each recognized ID and passing it the top-level chunk. All
 * work happens in the constructor; the reader keeps no fields, and the chunk objects it creates
 * are not stored.
 */
using System.IO;

namespace Q_Midi.DLS
{
    public class DlsFileReader
    {
        /// <summary>
        /// Opens the file read-only; FileMode.Open throws if the file does not exist, and the
        /// stream constructor then owns and closes it.
        /// </summary>
        public DlsFileReader(string fileName)
              : this(new FileStream(fileName, FileMode.Open, FileAccess.Read))
        {
        }

        public DlsFileReader(Stream stream)
        {
            // The using block disposes the stream on every exit, including the
            // InvalidDataException throws, so a caller's stream is always closed after
            // construction.
            using (stream)
            {
                RiffChunk topLevel = RiffChunk.GetTopLevelChunk(new BinaryReader(stream));
                if (topLevel.ChunkID == "RIFF")
                {
                    // The form type is four characters with a trailing space, so it must be
                    // compared as "DLS " and not as "DLS".
                    if (topLevel.ReadChunkID() != "DLS ")
                        throw new InvalidDataException("Not a DLS file");

                    string SubChunkID = string.Empty;
                    // Reading stops when ReadChunkID returns null; IDs that match no case fall
                    // through the switch with nothing done.
                    while ((SubChunkID = topLevel.ReadChunkID()) != null)
                    {
                        switch (SubChunkID)
                        {
                            case "vers":
                                new VersChunk(topLevel);
                                break;
                            case "dlid":
                                new DlidChunk(topLevel);
                                break;
                            case "colh":
                                new ColhChunk(topLevel);
                                break;
                            case "ptbl":
                                new PtblChunk(topLevel);
                                break;
                            case "msyn":
                                new MsynChunk(topLevel);
                                break;
                            case "LIST":
                                {
                                    // For a LIST, the next ID read is its list type, and that type
                                    // picks the handler; list types other than the three listed
                                    // are skipped.
                                    SubChunkID = topLevel.ReadChunkID();
                                    switch (SubChunkID)
                                    {
                                        case "lins":
                                            new LinsListChunk(topLevel);
                                            break;
                                        case "wvpl":
                                            new WvplListChunk(topLevel);
                                            break;
                                        case "INFO":
                                            new InfoListChunk(topLevel);
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                }
                else
                {
                    throw new InvalidDataException("Not a RIFF file");
                }
            }
        }
    }

    public class VersChunk
    {
        public VersChunk(RiffChunk riff)
        {
        }
    }

    public class DlidChunk
    {
        public DlidChunk(RiffChunk riff)
        {
        }
    }

    public class ColhChunk
    {
        public ColhChunk(RiffChunk riff)
        {
        }
    }

    public class PtblChunk
    {
        public PtblChunk(RiffChunk riff)
        {
        }
    }

    public class MsynChunk
    {
        public MsynChunk(RiffChunk riff)
        {
        }
    }

    public class LinsListChunk
    {
        public LinsListChunk(RiffChunk riff)
        {
        }
    }

    public class WvplListChunk
    {
        public WvplListChunk(RiffChunk riff)
        {
        }
    }

    public class InfoListChunk
    {
        public InfoListChunk(RiffChunk riff)
        {
        }
    }
}
