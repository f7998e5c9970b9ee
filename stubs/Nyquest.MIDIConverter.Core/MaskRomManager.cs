// Stand-in for the maker's Nyquest.MIDIConverter.Core library: mask ROM bodies and MIDI option data, part of the converter.
namespace Nyquest.MIDIConverter.Core
{
    /// <summary>
    /// A mask ROM body.
    /// </summary>
    public class MaskRomBody
    {
    }

    public static class MaskRomManager
    {
        /// <summary>
        /// The body of a mask ROM; what it holds belongs to the converter, which is not rebuilt.
        /// </summary>
        public static MaskRomBody GetBody(MaskRomId id)
        {
            return new MaskRomBody();
        }
    }

    public static class MidiConfigService
    {
        /// <summary>
        /// The MIDI option data is made by the converter, which is not at hand: nothing is written.
        /// </summary>
        public static void GenerateMidiConfigData(IOutputStreamProvider outputStreamProvider, MaskRomBody maskRom, byte cpuClock,
            bool option1, bool option2, bool option3, Nyquest.Core.SpiAccessMode spiAccessMode, MidiFormatVersion formatVersion)
        {
        }
    }
}
