internal class GlobalAssemblyInfo
{
    #region GlobalAssemblyInfo

    public const string Major = "4";
    public const string Minor = "60";
    public const string Build = "0";
    public const string Revision = "2037";

    public const string MainVersion = Major + "." + Minor;
    public const string FullVersion = Major + "." + Minor + "." + Build + "." + Revision;

    public const string Product = "Q-MIDI";
    public const string Description = "8-ch MIDI Timbre Editor.";
    public const string Company = "Sample Sound Inc.";

    #endregion
}
