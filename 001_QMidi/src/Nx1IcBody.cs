/*
 * Six NX1 IC body choices, each labelled with its own text; NX1OTP is 0 and the default.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum Nx1IcBody
    {
        [Description("NX1 OTP")]
        NX1OTP,
        [Description("NX11FS21")]
        NX11FS21A,
        [Description("NX11FS22")]
        NX11FS22B,
        [Description("NX11FS23")]
        NX11FS23A,
        [Description("NX12/13FM")]
        NX13FM54A,
        [Description("NX12/13FS")]
        NX13FS51A,
    }
}
