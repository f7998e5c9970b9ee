/*
 * Two NX1 voice outputs, DAC or push pull, with labels.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum Nx1VoiceOutput
    {
        [Description("DAC")]
        DAC,
        [Description("Push Pull")]
        PushPull,
    }
}
