// Stand-in for the maker's Nyquest.Audio.Idb2 library: the envelope files (.ev1, .ev2), written with XmlSerializer.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Nyquest.Audio.Idb2
{
    public class AmplitudeCurveFile
    {
        [XmlAttribute]
        public string Product { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        public List<AmplitudeCurve> AmplitudeCurves { get; set; } = new List<AmplitudeCurve>();
    }

    public class AmplitudeCurve
    {
        public AmplitudeCurve()
        {
        }

        public AmplitudeCurve(List<AmplitudeNode> amplitudeNodes)
        {
            AmplitudeNodes = amplitudeNodes ?? new List<AmplitudeNode>();
        }

        public AmplitudeCurveAdsr ADSR { get; set; } = new AmplitudeCurveAdsr();

        public List<AmplitudeNode> AmplitudeNodes { get; set; } = new List<AmplitudeNode>();
    }

    /// <summary>
    /// What a curve keeps of the sound it was taken from.
    /// </summary>
    public class AmplitudeCurveAdsr
    {
        [XmlAttribute]
        public double SampleRate { get; set; }
    }
}
