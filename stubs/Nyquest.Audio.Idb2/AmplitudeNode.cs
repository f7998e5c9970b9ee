// Stand-in for the maker's Nyquest.Audio.Idb2 library: a node of an amplitude envelope.
using System.Xml.Serialization;

namespace Nyquest.Audio.Idb2
{
    public enum AmplitudeNodeType
    {
        Line,
        Curve
    }

    /// <summary>
    /// An envelope node: a time in milliseconds, a level in percent, and how the envelope runs to it.
    /// </summary>
    public class AmplitudeNode
    {
        public AmplitudeNode()
        {
        }

        public AmplitudeNode(double time, double percentage, AmplitudeNodeType type)
        {
            Time = time;
            Percentage = percentage;
            Type = type;
        }

        [XmlAttribute]
        public double Time { get; set; }

        [XmlAttribute]
        public double Percentage { get; set; }

        [XmlAttribute]
        public AmplitudeNodeType Type { get; set; }
    }
}
