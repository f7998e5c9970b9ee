// Stand-in for the maker's Nyquest.Tools library: the registry of the maker's installed tools. The tools (the writer
// drives a device, auto-update asks a server) are not rebuilt: each is listed as installed with the program, and starting
// it returns at once.
using System;
using System.Globalization;
using System.IO;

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
        /// The version that every tool is listed with: newer than any version the program asks for.
        /// </summary>
        private const string ListedVersion = "9.00";

        /// <summary>
        /// The tool, installed in the program's folder.
        /// </summary>
        public static IToolInfo GetInfo(ToolId toolId)
        {
            return new ToolInfo();
        }

        public static bool TryGetInfo(ToolId toolId, out IToolInfo toolInfo)
        {
            toolInfo = GetInfo(toolId);
            return toolInfo != null;
        }

        private class ToolInfo : IToolInfo
        {
            public ToolVersion Version { get; } = new ToolVersion(ListedVersion);

            public string InstallDir { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            /// <summary>
            /// The tool is not rebuilt: nothing is started.
            /// </summary>
            public void Invoke(object parameter)
            {
            }

            public void WaitForExit()
            {
            }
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
            ProductName = productName;
            Arguments = arguments;
        }

        internal string ProductName { get; }

        internal string Arguments { get; }

        public bool CheckForUpdates { get; set; }

        public CultureInfo UiCulture { get; set; }
    }
}
