/*
 * Holds the contents of a .spr project: IC series, output path, and the IDB, envelope and audio
 * path lists, all defaulting to empty.
 */
using System.Collections.Generic;
using QMelody.Ui.Enum;

namespace QMelody.Ui.File.SprProject
{
    public class SprFileInfo : IFileInfo
    {
        public IcSeries IcSeries { get; set; }

        public string FilePath { get; set; } = string.Empty;

        public List<string> IdbList { get; set; } = new();

        public List<string> EnvelopeList { get; set; } = new();

        public List<string> AudioList { get; set; } = new();
    }
}
