// Stand-in for the maker's Nyquest.MIDIConverter.Core library: the choices of a MIDI conversion.
namespace Nyquest.MIDIConverter.Core
{
    public enum MidiChipSeries
    {
        Nx1Otp,
        Nx1Mrom,
        Ny7A,
        Ny7BC
    }

    public enum MidiFormatVersion
    {
        Version_100,
        V200
    }

    public enum VoiceOutput
    {
        AutoDetect,
        DAC,
        PWM,
        PushPull
    }

    /// <summary>
    /// The mask ROM of an NX1 body.
    /// </summary>
    public enum MaskRomId
    {
        NX11FS10A,
        NX11FS21A,
        NX11FS22B,
        NX11FS23A,
        NX12FS51A,
        NX13FM54A
    }
}
