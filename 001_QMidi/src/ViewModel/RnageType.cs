/*
 * Two range modes, All or Custom, with implicit values 0 and 1.
 */
namespace Q_Midi.ViewModel
{
    public enum RnageType
    {
        All,
        Custom
    }
}
