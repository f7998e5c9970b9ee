/*
 * Defines two enums whose Description attributes give the text a description converter shows.
 * Converting back needs that exact text. In DefaultIdbType each description equals its member
 * name, but in ApplyIdbType it does not.
 */
using GalaSoft.MvvmLight;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Q_Midi.SharedComponent
{
    /// <summary>
    /// "NewIdb" will not convert back, because matching is exact and case-sensitive; only "New IDB"
    /// maps to NewIdb.
    /// </summary>
    public enum ApplyIdbType
    {
        [Description("Default IDB")]
        DefaultIdb,
        [Description("New IDB")]
        NewIdb,
        [Description("Link IDB")]
        LinkIdb
    }

    public enum DefaultIdbType
    {
        [Description("GM_Ultimate")]
        GM_Ultimate,
        [Description("GM_Vintage")]
        GM_Vintage,
        [Description("GM_LE")]
        GM_LE,
        [Description("GM_Timbre")]
        GM_Timbre,
        [Description("NY5plus_GM_Ultimate")]
        NY5plus_GM_Ultimate,
        [Description("NY5plus_GM_Vintage")]
        NY5plus_GM_Vintage,
        [Description("NY5plus_GM_LE")]
        NY5plus_GM_LE,
        [Description("NY5plus_Compact_2SP")]
        NY5plus_Compact_2SP,
        [Description("NY5plus_Compact_4SP")]
        NY5plus_Compact_4SP,
    }
}
