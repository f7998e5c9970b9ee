// Stand-in for the maker's Nyquest.Tools.QWriter library: what the writer tool (Q-Writer) is started with.
using System.Globalization;

namespace Nyquest.Tools.QWriter
{
    public class QWriterInvokeParameter
    {
        public QWriterInvokeParameter(string filePath, CultureInfo uiCulture)
        {
            FilePath = filePath;
            UiCulture = uiCulture;
        }

        /// <summary>
        /// The file to write to the device.
        /// </summary>
        public string FilePath { get; }

        public CultureInfo UiCulture { get; }

        public bool ShowDialog { get; set; }
    }
}
