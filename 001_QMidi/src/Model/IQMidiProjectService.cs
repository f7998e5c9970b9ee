namespace Q_Midi.Model
{
    /// <summary>
    /// The project service as the design-time and run-time services share it. Callers use the
    /// concrete QMidiProjectService; nothing is called through this interface.
    /// </summary>
    public interface IQMidiProjectService
    {
    }
}
