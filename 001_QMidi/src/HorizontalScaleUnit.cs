/*
 * Units for the horizontal scale: beat, sample or time.
 */
namespace Q_Midi
{
    public enum HorizontalScaleUnit
    {
        Beat,
        Sample,
        Time,
    }
}
