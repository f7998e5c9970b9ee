/*
 * Two IDB kinds, MIDI or reduced MIDI; Midi is the default.
 */
namespace Q_Midi
{
    public enum IdbType
    {
        Midi,
        ReducedMidi,
    }
}
