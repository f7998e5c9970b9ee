// Stand-in for the maker's Nyquest.Audio.Midi library: what the keys of a MIDI modification name.
namespace Nyquest.Audio.Midi
{
    /// <summary>
    /// Copying: the keys are track numbers (0-based) whose events are changed;
    /// Channel and Place: the keys are channel numbers (1 to 16).
    /// </summary>
    public enum ModifyMidiEventBy
    {
        Copying,
        Channel,
        Place
    }
}
