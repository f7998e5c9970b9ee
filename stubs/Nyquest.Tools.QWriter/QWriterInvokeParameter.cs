// Stand-in for the maker's Nyquest.Tools.QWriter library: what the writer tool (Q-Writer) is started with.
using System.Globalization;

namespace Nyquest.Tools.QWriter
{
    public class QWriterInvokeParameter
    {
        /// <param name="filePath">the file to write to the device</param>
        /// <param name="uiCulture">the language of the tool's window</param>
        public QWriterInvokeParameter(string filePath, CultureInfo uiCulture)
        {
            FilePath = filePath;
            UiCulture = uiCulture;
        }

        internal string FilePath { get; }

        internal CultureInfo UiCulture { get; }

        public bool ShowDialog { get; set; }
    }
}
