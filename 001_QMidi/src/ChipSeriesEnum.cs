/*
 * Chip series choices; None is -1, so NY7A gets 0 and NY7B_C 1.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum ChipSeriesEnum
    {
        None = -1,
        [Description("NY7A")]
        NY7A,
        [Description("NY7B/C")]
        NY7B_C,
    }
}
