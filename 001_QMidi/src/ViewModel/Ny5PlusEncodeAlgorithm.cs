using System;

namespace Q_Midi
{
    /// <summary>
    /// The encode algorithms of the head and the tail of an NY5+ sample; two are equal when both
    /// halves are.
    /// </summary>
    [Serializable]
    public class Ny5PlusEncodeAlgorithm : IEncodeAlgorithm
    {
        public EncodeAlgorithm Head { get; set; } = EncodeAlgorithm.PCM;

        public EncodeAlgorithm Tail { get; set; } = EncodeAlgorithm.PCM;

        public override bool Equals(object encodeAlgorithm)
        {
            Ny5PlusEncodeAlgorithm other = encodeAlgorithm as Ny5PlusEncodeAlgorithm;
            return other != null && other.Head == Head && other.Tail == Tail;
        }

        public override int GetHashCode()
        {
            return ((int)Head * 397) ^ (int)Tail;
        }
    }
}
