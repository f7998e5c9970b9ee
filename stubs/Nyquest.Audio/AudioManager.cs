// Stand-in for the maker's Nyquest.Audio library: reads and writes audio files; its converters are not rebuilt.
using System;
using System.IO;
using Nyquest.Audio.Core;
using Nyquest.Audio.Midi;
using Nyquest.Md2FileConverter;
using Nyquest.Md2FileConverter.Core;

namespace Nyquest.Audio
{
    public static class AudioManager
    {
        /// <summary>
        /// Reads a wave file (.wav) or an audio patch (.nyw).
        /// </summary>
        public static AudioSourceResult Read(string filePath, AudioReadConfigure configure)
        {
            try
            {
                return new AudioSourceResult(RiffWave.Read(filePath), null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                || ex is InvalidDataException || ex is System.Xml.XmlException || ex is FormatException)
            {
                return new AudioSourceResult(null, ex.Message);
            }
        }

        /// <summary>
        /// Writes an audio patch (.nyw); false when it cannot be written.
        /// </summary>
        public static bool Write(NywFile file, string filePath)
        {
            try
            {
                file.Write(filePath);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The IDB converter is a program of its own and is not rebuilt: no .idb3 file is made.
        /// </summary>
        public static bool ConvertToIdb3File(TransIdbFileV2 idbFile, ConvertIdbSettings settings)
        {
            return false;
        }

        /// <summary>
        /// The MIDI converter is a program of its own and is not rebuilt: no file is made.
        /// </summary>
        public static bool ConvertToNY5MIDIFile(Md2MidiFile midiFile, string filePath)
        {
            return false;
        }

        /// <summary>
        /// The MIDI converter is a program of its own and is not rebuilt: no file is made.
        /// </summary>
        public static bool ConvertToNY5MIDIFile(NormalMidiFile midiFile, string filePath)
        {
            return false;
        }
    }
}
