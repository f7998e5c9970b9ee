/*
 * NY8L tone patch point counts; casting to int gives the count, so Point_8 is 8.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum Ny8LTonePatchPoint
    {
        [Description("4")]
        Point_4 = 4,
        [Description("8")]
        Point_8 = 8,
        [Description("16")]
        Point_16 = 16,
    }
}
