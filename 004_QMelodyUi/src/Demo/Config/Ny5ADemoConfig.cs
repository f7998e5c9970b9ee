/*
 * Holds the output script path for an NY5A demo export.
 */
namespace QMelody.Ui.Demo.Config
{
    internal class Ny5ADemoConfig : IDemoConfig
    {
        public string ProjectPath { get; set; }
    }
}
