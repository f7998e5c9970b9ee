/*
 * Two project kinds whose Description texts equal their member names.
 */
using System.ComponentModel;

namespace Q_Midi.SharedComponent
{
    public enum NY5PlusProjectType
    {
        [Description("Normal")]
        Normal,
        [Description("Compact")]
        Compact
    };
}
