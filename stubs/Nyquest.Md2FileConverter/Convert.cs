// Stand-in for the maker's Nyquest.Md2FileConverter library: the converter to M5X, which is not rebuilt.
using System.Collections.Generic;
using Nyquest.Md2FileConverter.Core;

namespace Nyquest.Md2FileConverter
{
    public static class Convert
    {
        /// <summary>
        /// No converter is at hand: the result is an error and no file is made.
        /// </summary>
        public static Md2FileConvertToM5XFileResult ToM5XFile(List<Md2MidiFile> midiFiles, string idbFilePath, Md2FileConverterOptions options)
        {
            Md2FileConvertToM5XFileResult result = new Md2FileConvertToM5XFileResult(Md2FileConverterResults.Error);
            result.Errors.Add(new Md2ConverterError("The M5X converter is not available; nothing was converted."));
            return result;
        }
    }

    public class Md2FileConverterOptions
    {
        /// <param name="outputStreamProvider">where the converter writes</param>
        public Md2FileConverterOptions(MIDIConverter.IOutputStreamProvider outputStreamProvider)
        {
        }
    }
}
