using System;

namespace Q_Midi.SharedComponent.EventArg
{
    /// <summary>
    /// EventArgs for project.
    /// </summary>
    public class ProjectEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// Full path of project file.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the wrapper of new project settings.
        /// </summary>
        public NewProjectSettings NewProjectSettings { get; set; }

        #endregion
    }
}
