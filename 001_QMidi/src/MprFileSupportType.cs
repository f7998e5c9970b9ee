/*
 * Which MPR file version is supported: current, old or new.
 */
namespace Q_Midi
{
    public enum MprFileSupportType
    {
        CurrentVersion,
        OldVersion,
        NewVersion,
    }
}
