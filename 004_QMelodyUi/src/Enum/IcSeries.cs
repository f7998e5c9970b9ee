using System.ComponentModel;

namespace QMelody.Ui.Enum
{
    /// <summary>
    /// IC 系列
    /// </summary>
    public enum IcSeries
    {
        [Description("NY5A")]
        Ny5A,
        [Description("NY5B/5C")]
        Ny5B5C,
        [Description("NY2A/B")]
        Ny2A2B,
        [Description("NY2C")]
        Ny2C,
        NyNone
    }
}
