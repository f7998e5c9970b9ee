/*
 * Contract with one read-write flag, EnableMapping, for implementing view models.
 */
namespace Q_Midi.ViewModel
{
    public interface IEncodeAlgorithmViewModel
    {
        bool EnableMapping { set; get; }
    }
}
