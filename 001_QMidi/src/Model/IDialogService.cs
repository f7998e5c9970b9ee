namespace Q_Midi.Model
{
    /// <summary>
    /// The dialog service as the design-time and run-time services share it. Callers use the
    /// concrete DialogService; nothing is called through this interface.
    /// </summary>
    public interface IDialogService
    {
    }
}
