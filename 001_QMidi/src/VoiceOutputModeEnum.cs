/*
 * Voice output modes; None is -1, so AutoDetect is 0, DAC 1, PushPull 2 and PWM 3.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum VoiceOutputModeEnum
    {
        None = -1,
        [Description("Auto Detect")]
        AutoDetect,
        [Description("DAC")]
        DAC,
        [Description("Push Pull")]
        PushPull,
        [Description("PWM")]
        PWM,
    }
}
