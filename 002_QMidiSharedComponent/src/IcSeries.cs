/*
 * IC series with display texts, for example NY2AB shows as "NY2A/B" and NY5Plus as "NY5+".
 */
using System.ComponentModel;

namespace Q_Midi.SharedComponent
{
    public enum IcSeries
    {
        [Description("NX1")]
        NX1,
        [Description("NY2A/B")]
        NY2AB,
        [Description("NY2C")]
        NY2C,
        [Description("NY5")]
        NY5,
        [Description("NY5+")]
        NY5Plus,
        [Description("NY6")]
        NY6,
        [Description("NY7")]
        NY7
    }
}
