// Stand-in for the maker's Nyquest.MIDIConverter library: the MIDI converter, which is not rebuilt.
using Nyquest.MIDIConverter.Core;

namespace Nyquest.MIDIConverter
{
    public static class MIDIConverterManager
    {
        private const string NotAvailable = "The MIDI converter is not available; nothing was converted.";

        /// <summary>
        /// No converter is at hand: the result reports that nothing was converted.
        /// </summary>
        public static IMidiConvertFullResult Convert(AbstractQMidiConfig config)
        {
            return new FailedMidiConvertResult(NotAvailable);
        }

        /// <summary>
        /// No converter is at hand: the result reports that nothing was converted.
        /// </summary>
        public static IMidiConvertResult Convert(NY8LToneConfig config)
        {
            return new FailedMidiConvertResult(NotAvailable);
        }
    }
}
