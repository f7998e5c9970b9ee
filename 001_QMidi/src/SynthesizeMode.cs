/*
 * Whether synthesis uses the head, the tail or both; HeadOnly is the default.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum SynthesizeMode
    {
        [Description("Head Only")]
        HeadOnly,
        [Description("Head+Tail")]
        HeadAndTail,
        [Description("Tail Only")]
        TailOnly,
    }
}
