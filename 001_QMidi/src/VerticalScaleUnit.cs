/*
 * Vertical scale units: dB or percentage, with dB the default.
 */
namespace Q_Midi
{
    public enum VerticalScaleUnit
    {
        dB,
        Percentage
    }
}
