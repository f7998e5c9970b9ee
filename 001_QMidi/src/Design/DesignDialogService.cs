/*
 * Declares a design-time IDialogService implementation with no members of its own.
 */
using Q_Midi.Model;

namespace Q_Midi.Design
{
    using Q_Midi.Model;

    public class DesignDialogService : IDialogService
    {

    }
}
