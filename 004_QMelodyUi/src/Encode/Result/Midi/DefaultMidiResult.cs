/*
 * Concrete AbstractMidiResult that adds no members of its own.
 */
namespace QMelody.Ui.Encode.Result.Midi
{
    internal class DefaultMidiResult : AbstractMidiResult
    {
    }
}
