/*
 * Time display units: MBT or HMSM, with MBT the default.
 */
namespace Q_Midi
{
    public enum MidiTimeUnit
    {
        MBT,
        HMSM,
    }
}
