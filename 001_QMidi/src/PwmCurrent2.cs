/*
 * Three PWM current levels, adding Large between Normal and Ultra.
 */
namespace Q_Midi
{
    public enum PwmCurrent2
    {
        Normal,
        Large,
        Ultra,
    }
}
