/*
 * Carries the NY5BC demo export inputs: the script output path, the songs in index order and the
 * melody database file.
 */
using System.Collections.Generic;
using QMelody.Ui.Data.Midi;

namespace QMelody.Ui.Demo.Config
{
    internal class Ny5BcDemoConfig : IDemoConfig
    {
        public string ProjectPath { get; set; }
        public List<MidiData> MidiList { get; set; }
        public string MdbFilePath { get; set; }
    }
}
