// Stand-in for the maker's Nyquest.Tools library: the registry of the maker's installed tools (none is installed here).
using System.Globalization;

namespace Nyquest.Tools
{
    public enum ToolId
    {
        AutoUpdate,
        Data5,
        NyAssembler,
        NyCompiler,
        NyConverter,
        NyquestProjectBuilder,
        QCode,
        QMidi,
        QWriter,
        Q_Writer = QWriter,
        Quaneno,
        QuanenoForUpdate,
        SpiEncoder
    }

    /// <summary>
    /// An installed tool.
    /// </summary>
    public interface IToolInfo
    {
        ToolVersion Version { get; }

        /// <summary>
        /// The directory the tool is installed in.
        /// </summary>
        string InstallDir { get; }

        /// <summary>
        /// Starts the tool with the given parameter.
        /// </summary>
        void Invoke(object parameter);

        /// <summary>
        /// Waits until the started tool has ended.
        /// </summary>
        void WaitForExit();
    }

    public class ToolVersion
    {
        public ToolVersion(string mainVersion)
        {
            MainVersion = mainVersion;
        }

        /// <summary>
        /// The version as major.minor, e.g. "7.10".
        /// </summary>
        public string MainVersion { get; }
    }

    public static class ToolInfoManager
    {
        /// <summary>
        /// The installed tool; null because none is installed.
        /// </summary>
        public static IToolInfo GetInfo(ToolId toolId)
        {
            return null;
        }

        /// <summary>
        /// False because no tool is installed.
        /// </summary>
        public static bool TryGetInfo(ToolId toolId, out IToolInfo toolInfo)
        {
            toolInfo = GetInfo(toolId);
            return toolInfo != null;
        }
    }

    /// <summary>
    /// What the auto-update tool is started with.
    /// </summary>
    public class AutoUpdateInvokeParameter
    {
        /// <param name="productName">the product to look for updates of</param>
        /// <param name="arguments">more arguments for the tool</param>
        public AutoUpdateInvokeParameter(string productName, string arguments = null)
        {
        }

        public bool CheckForUpdates { get; set; }

        public CultureInfo UiCulture { get; set; }
    }
}
