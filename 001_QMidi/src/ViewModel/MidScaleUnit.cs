/*
 * Explicit values 0, 1 and 2 keep each unit's integer fixed if members are reordered.
 */
namespace Q_Midi.ViewModel
{
    public enum MidScaleUnit
    {
        MBT = 0,
        Tick = 1,
        Time = 2
    }
}
