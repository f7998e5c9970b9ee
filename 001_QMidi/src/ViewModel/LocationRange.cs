/*
 * Two ways to express a location range: per measure or per beat.
 */
namespace Q_Midi.ViewModel
{
    /// <summary>
    /// AvailableMeasure和RelativeLocationOfTheBeat中的LocationRange
    /// </summary>
    public enum LocationRange
    {
        ByMeasure,
        ByBeat
    }
}
