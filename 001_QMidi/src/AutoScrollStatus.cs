/*
 * Scroll direction states, with Stop as the zero-valued default member.
 */
namespace Q_Midi
{
    public enum AutoScrollStatus
    {
        Stop,
        Left,
        Right,
    }
}
