/*
 * Three speaker impedances, each labelled with its ohm value.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum SpeakerImpedance
    {
        [Description("4Ω")]
        Ohm_4,
        [Description("8Ω")]
        Ohm_8,
        [Description("16Ω")]
        Ohm_16,
    }
}
