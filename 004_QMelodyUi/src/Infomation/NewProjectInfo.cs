/*
 * Collects the settings for creating a new project: name, location, IDB source and path, whether
 * to build an IDB list, and the IC series, which defaults to Ny5B5C.
 */
using QMelody.Ui.Enum;

namespace QMelody.Ui.Infomation
{
    public class NewProjectInfo
    {
        public string ProjectName { get; set; } = string.Empty;

        public string LocationPath { get; set; } = string.Empty;

        public IdbSourceType IdbSource { get; set; }

        public string IdbPath { get; set; } = string.Empty;

        public bool IsCreateIdbList { get; set; }

        public IcSeries IcSeries { get; set; } = IcSeries.Ny5B5C;
    }
}
