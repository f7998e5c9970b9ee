using System.Runtime.Versioning;


namespace Q_Midi.SharedComponent
{
    /// <summary>
    /// Wrapper of new project settings that pass as parameters.
    /// </summary>
    public class NewProjectSettings
    {
        /// <summary>
        /// Gets or sets the project name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the project directory.
        /// </summary>
        public string Directory { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the IC series.
        /// </summary>
        public IcSeries IcSeries { get; set; } = IcSeries.NY7;

        /// <summary>
        /// Gets or sets how to apply the IDB.
        /// </summary>
        public ApplyIdbType ApplyIdbType { get; set; }

        /// <summary>
        /// Gets or sets the default IDB.
        /// </summary>
        public DefaultIdbType DefaultIdb { get; set; }

        /// <summary>
        /// Gets or sets whether to create the default IDB list.
        /// </summary>
        public bool CreateDefaultIdbList { get; set; } = true;

        /// <summary>
        /// Gets or sets the link IDB file path.
        /// </summary>
        public string LinkIdbPath { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the project type of NY5Plus.
        /// </summary>
        public NY5PlusProjectType NY5PlusProjectType { get; set; }

        /// <summary>
        /// Gets or sets the subpatch count of NY5Plus Compact project.
        /// </summary>
        public int SubpatchCount { get; set; } = 4;
    }
}
