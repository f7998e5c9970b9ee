/*
 * NY7B/C voice outputs: DAC or push pull, with DAC the default.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum Ny7bcVoiceOutput
    {
        [Description("DAC")]
        DAC,
        [Description("Push Pull")]
        PushPull,
    }
}
