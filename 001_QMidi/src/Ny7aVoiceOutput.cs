/*
 * NY7A voice outputs; AutoDetect carries the label DAC+PWM.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum Ny7aVoiceOutput
    {
        [Description("DAC")]
        DAC,
        [Description("PWM")]
        PWM,
        [Description("DAC+PWM")]
        AutoDetect,
    }
}
