// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: System.Reflection.AssemblyTitle("QMelody-ui")]
[assembly: System.Reflection.AssemblyDescription("")]
[assembly: System.Reflection.AssemblyConfiguration("")]
[assembly: System.Reflection.AssemblyCompany("")]
[assembly: System.Reflection.AssemblyProduct("QMelody-ui")]
[assembly: System.Reflection.AssemblyCopyright("Copyright ©  2018")]
[assembly: System.Reflection.AssemblyTrademark("")]
[assembly: System.Reflection.AssemblyCulture("")]
[assembly: System.Runtime.InteropServices.ComVisible(false)]


[assembly: System.Resources.NeutralResourcesLanguage("en")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Q_Midi.Tests")]

internal class AssemblyInfo
{
    public const string Major = "1";
    public const string Minor = "01";
    public const string Build = "0";
    public const string Revision = "2012";
    public const string MainVersion = "1.01";
    public const string FullVersion = "1.01.0.2012";
    public const string NugetVersion = "1.01.2012";
    public const string Product = "QMelody.Ui";
    public const string Description = "Quaneno Library";
    public const string Company = "Quaneno Technology Co., Ltd.";
    public const string Copyright = "Copyright © Quaneno 2018";
}
