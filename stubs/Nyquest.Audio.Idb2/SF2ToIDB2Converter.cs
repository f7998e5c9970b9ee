// Stand-in for the maker's Nyquest.Audio.Idb2 library: the SoundFont converter, which is not rebuilt.
using System;

namespace Nyquest.Audio.Idb2
{
    public class SF2ToIDB2Converter
    {
        private readonly string _sf2FilePath;

        public SF2ToIDB2Converter(string sf2FilePath)
        {
            _sf2FilePath = sf2FilePath;
        }

        /// <summary>
        /// No SoundFont converter is at hand: no IDB file is made.
        /// </summary>
        public void ConvertToIdb2(string idbFilePath)
        {
            throw new NotSupportedException("The SoundFont converter is not available: " + _sf2FilePath + " was not converted.");
        }
    }
}
