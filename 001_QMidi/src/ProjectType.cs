/*
 * Two project kinds, MIDI or Lite; MIDI is the default.
 */
namespace Q_Midi
{
    public enum ProjectType
    {
        MIDI,
        Lite,
    }
}
