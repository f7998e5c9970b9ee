/*
 * NY8L oscillator choices whose integer values equal the rate in their labels, so casting
 * Osc_62500 gives 62500, shown as 62.5K. No member is zero, so default(Ny8LOscillator) matches
 * none.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum Ny8LOscillator
    {
        [Description("62.5K")]
        Osc_62500 = 62500,
        [Description("125K")]
        Osc_125000 = 125000,
        [Description("250K")]
        Osc_250000 = 250000,
        [Description("500K")]
        Osc_500000 = 500000,
        [Description("1M")]
        Osc_1000000 = 1000000,
        [Description("2M")]
        Osc_2000000 = 2000000,
        [Description("4M")]
        Osc_4000000 = 4000000,
        [Description("8M")]
        Osc_8000000 = 8000000,
    }
}
