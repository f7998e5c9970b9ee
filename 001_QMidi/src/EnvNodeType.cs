/*
 * Two envelope node kinds, line or curve; Line is the default.
 */
namespace Q_Midi
{
    public enum EnvNodeType
    {
        Line,
        Curve,
    }
}
