/*
 * SPI access modes; Dual, not Single, is 0 and the default.
 */
using System;
using System.ComponentModel;

namespace Q_Midi
{
    public enum SpiAccessMode
    {
        [Description("Dual")]
        Dual,
        [Description("Quad")]
        Quad,
        [Description("Single")]
        Single,
    }
}
