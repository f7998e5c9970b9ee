/*
 * Seven IC series choices, each with a label; NY5Plus is labelled NY5+, because a plus sign can't
 * appear in a C# identifier.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum IcSeries
    {
        [Description("NX1")]
        NX1,
        [Description("NY2")]
        NY2,
        [Description("NY5")]
        NY5,
        [Description("NY5+")]
        NY5Plus,
        [Description("NY6")]
        NY6,
        [Description("NY7")]
        NY7,
        [Description("NY8L")]
        NY8L,
    }
}
