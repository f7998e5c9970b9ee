/*
 * Two PWM current levels; Normal is 0 and the default.
 */
namespace Q_Midi
{
    public enum PwmCurrent
    {
        Normal,
        Ultra,
    }
}
