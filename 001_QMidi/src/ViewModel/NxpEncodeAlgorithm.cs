using System;

namespace Q_Midi
{
    /// <summary>
    /// The encode algorithms of the head and the tail of an NX1 sample; two are equal when both
    /// halves are.
    /// </summary>
    [Serializable]
    public class NxpEncodeAlgorithm : IEncodeAlgorithm
    {
        public EncodeAlgorithm Head { get; set; } = EncodeAlgorithm.PCM;

        public EncodeAlgorithm Tail { get; set; } = EncodeAlgorithm.PCM;

        public override bool Equals(object encodeAlgorithm)
        {
            NxpEncodeAlgorithm other = encodeAlgorithm as NxpEncodeAlgorithm;
            return other != null && other.Head == Head && other.Tail == Tail;
        }

        public override int GetHashCode()
        {
            return ((int)Head * 397) ^ (int)Tail;
        }
    }
}
