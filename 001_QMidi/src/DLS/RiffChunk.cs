/*
 * A RIFF chunk read from a stream for DlsFileReader: its four-character ID, and the IDs of what it
 * holds, read one after another. After the top-level chunk's form type, each ReadChunkID returns the
 * ID of the next subchunk and leaves the reader at its data; the following call skips to the end of
 * that subchunk first. For a LIST subchunk the call after "LIST" returns the list type.
 */
using System.IO;
using System.Text;

namespace Q_Midi.DLS
{
    public class RiffChunk
    {
        private readonly BinaryReader _reader;
        private readonly long _endPosition;
        private bool _formTypeRead;
        private bool _listTypePending;
        private long _subChunkEndPosition = -1;

        private RiffChunk(BinaryReader reader, string chunkID, long size)
        {
            _reader = reader;
            ChunkID = chunkID;
            _endPosition = reader.BaseStream.Position + size;
        }

        public string ChunkID { get; private set; }

        /// <summary>
        /// Reads the chunk header at the reader's position: the ID and the little-endian size.
        /// </summary>
        public static RiffChunk GetTopLevelChunk(BinaryReader reader)
        {
            string chunkID = Encoding.ASCII.GetString(reader.ReadBytes(4));
            long size = reader.ReadUInt32();
            return new RiffChunk(reader, chunkID, size);
        }

        /// <summary>
        /// Returns the next ID inside this chunk, or null at its end.
        /// </summary>
        public string ReadChunkID()
        {
            Stream stream = _reader.BaseStream;
            if (!_listTypePending && _subChunkEndPosition >= 0)
            {
                stream.Position = _subChunkEndPosition;
                _subChunkEndPosition = -1;
            }

            if (stream.Position + 4 > _endPosition || stream.Position + 4 > stream.Length)
            {
                return null;
            }

            string chunkID = Encoding.ASCII.GetString(_reader.ReadBytes(4));
            if (!_formTypeRead)
            {
                _formTypeRead = true;
            }
            else if (_listTypePending)
            {
                _listTypePending = false;
            }
            else
            {
                long size = _reader.ReadUInt32();
                // Chunks are word aligned: an odd size is followed by one pad byte.
                _subChunkEndPosition = stream.Position + size + (size % 2);
                _listTypePending = chunkID == "LIST";
            }

            return chunkID;
        }
    }
}
