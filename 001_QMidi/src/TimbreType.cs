/*
 * Two timbre kinds, long or short; Long is the default.
 */
namespace Q_Midi
{
    public enum TimbreType
    {
        Long,
        Short
    }
}
