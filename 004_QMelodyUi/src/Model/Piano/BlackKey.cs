/*
 * Keyboard key type that adds no members to its AbstractKeyboard base.
 */
namespace QMelody.Ui.Model.Piano;

internal class BlackKey : AbstractKeyboard
{
}
