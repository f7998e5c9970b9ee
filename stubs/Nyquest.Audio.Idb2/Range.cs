// Stand-in for the maker's Nyquest.Audio.Idb2 library: a range of samples or of envelope node indexes.
using System.Xml.Serialization;

namespace Nyquest.Audio.Idb2
{
    public class Range
    {
        public Range()
        {
        }

        public Range(long startIndex, long endIndex)
        {
            StartIndex = (int)startIndex;
            EndIndex = (int)endIndex;
        }

        [XmlAttribute]
        public int StartIndex { get; set; }

        [XmlAttribute]
        public int EndIndex { get; set; }
    }
}
