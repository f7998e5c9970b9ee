/*
 * PWM current kinds: Normal at 0 or Ultra at 1.
 */
namespace Q_Midi
{
    public enum PwmCurrentType
    {
        Normal,
        Ultra,
    }
}
