/*
 * Two encoding quality levels; ADPCM is 0 and the default.
 */
namespace Q_Midi
{
    public enum EncodeQuality
    {
        ADPCM,
        PCM,
    }
}
