/*
 * Quantize switch; None is -1, so On is 0 and Off 1.
 */
namespace Q_Midi
{
    public enum MidiQuantize
    {
        None = -1,
        On,
        Off,
    }
}
