/*
 * Six audio encoding choices, each with its own label text; ADPCM5 is 0 and the default.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum EncodeAlgorithm
    {
        [Description("ADPCM5")]
        ADPCM5,
        [Description("ADPCM")]
        DPCM,
        [Description("PCM")]
        PCM,
        [Description("μ-LAW")]
        M_LAW,
        [Description("ADPCM4")]
        ADPCM4,
        [Description("PCM8")]
        PCM8,
    }
}
