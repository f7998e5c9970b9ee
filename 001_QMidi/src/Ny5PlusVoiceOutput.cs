/*
 * NY5+ voice output choices; AutoDetect is shown with the label DAC+PWM.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum Ny5PlusVoiceOutput
    {
        [Description("DAC")]
        DAC,
        [Description("PWM")]
        PWM,
        [Description("DAC+PWM")]
        AutoDetect,
    }
}
