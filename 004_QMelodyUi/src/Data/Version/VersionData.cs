/*
 * Pairs a display name with a System.Version value.
 */
using System;

namespace QMelody.Ui.Data.Version
{
    public class VersionData
    {
        public String Name { get; set; }
        public System.Version Version { get; set; }
    }
}
