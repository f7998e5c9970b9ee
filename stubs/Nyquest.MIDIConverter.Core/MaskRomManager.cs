// Stand-in for the maker's Nyquest.MIDIConverter.Core library: the mask ROM bodies and the MIDI option data
// made from them, part of the converter that is not rebuilt.
namespace Nyquest.MIDIConverter.Core
{
    /// <summary>
    /// A mask ROM body.
    /// </summary>
    public class MaskRomBody
    {
        public MaskRomBody(MaskRomId id)
        {
            Id = id;
        }

        public MaskRomId Id { get; }
    }

    public static class MaskRomManager
    {
        public static MaskRomBody GetBody(MaskRomId id)
        {
            return new MaskRomBody(id);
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
