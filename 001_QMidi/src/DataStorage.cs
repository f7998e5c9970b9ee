/*
 * Where data is stored: embedded flash or SPI flash, each labelled.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum DataStorage
    {
        [Description("Embedded Flash")]
        EmbeddedFlash,
        [Description("SPI Flash")]
        SpiFlash,
    }
}
