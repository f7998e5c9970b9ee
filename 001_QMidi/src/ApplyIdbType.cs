/*
 * Three ways an IDB can be applied, each with a text label.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum ApplyIdbType
    {
        [Description("Default IDB")]
        DefaultIdb,
        [Description("New IDB")]
        NewIdb,
        [Description("Link IDB")]
        LinkIdb
    }
}
