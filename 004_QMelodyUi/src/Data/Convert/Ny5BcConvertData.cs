/*
 * Holds NY5BC conversion settings: the ADSR smoothing flag, the destination path and the time
 * base.
 */
using System;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Data.Convert
{
    public class Ny5BcConvertData : IConvertData
    {
        public Boolean IsAdSrSmooth { get; set; }
        public String DestinationPath { get; set; }
        public TimeBaseType TimeBase { get; set; }
    }
}
