/*
 * Three message severities; Error is 0 and the default.
 */
namespace Q_Midi
{
    public enum MessageType
    {
        Error,
        Information,
        Warnning,
    }
}
