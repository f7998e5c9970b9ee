/*
 * Pitch condition kinds: a single pitch or a pitch interval.
 */
namespace Q_Midi.ViewModel
{
    public enum EnumPitchCondition
    {
        Pitch,
        PitchInterval
    }
}
