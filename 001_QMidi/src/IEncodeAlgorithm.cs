/*
 * Pairs one encoding algorithm for a head with one for a tail.
 */
namespace Q_Midi
{
    public interface IEncodeAlgorithm
    {
        EncodeAlgorithm Head { get; set; }
        EncodeAlgorithm Tail { get; set; }
    }
}
