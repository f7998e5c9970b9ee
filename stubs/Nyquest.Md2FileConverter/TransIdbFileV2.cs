// Stand-in for the maker's Nyquest.Md2FileConverter library: an NY5 IDB file handed to the IDB converter.
namespace Nyquest.Md2FileConverter
{
    public class TransIdbFileV2
    {
        /// <param name="filePath">the .idb file</param>
        /// <param name="readOnly">whether the file is only read</param>
        /// <param name="progressHandler">where the reading would report progress</param>
        public TransIdbFileV2(string filePath, bool readOnly, object progressHandler = null)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// The .idb file the IDB converter reads.
        /// </summary>
        internal string FilePath { get; }
    }

    /// <summary>
    /// Where and for which chip the IDB converter writes an .idb3 file.
    /// </summary>
    public class ConvertIdbSettings
    {
        public event System.EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProgressChanged;

        public string OutputDirectory { get; set; }

        public string OutputFileName { get; set; }

        public Nyquest.Core.ChipFamily ChipFamily { get; set; }
    }
}
