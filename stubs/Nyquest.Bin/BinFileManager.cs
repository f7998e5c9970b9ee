// Stand-in for the maker's Nyquest.Bin library: edits the .bin files of the Q-Code build, which is not rebuilt.
namespace Nyquest.Bin
{
    public static class BinFileManager
    {
        /// <summary>
        /// Would export the raw SPI data of a build; nothing is exported.
        /// </summary>
        public static void ExportRawDataSPIBinFile(string spiFilePath, string outputFilePath)
        {
        }

        /// <summary>
        /// Would put the SPI data into a package; false, as nothing is changed.
        /// </summary>
        public static bool BinFileSPIDataChange(string qcSpiFilePath, string spiFilePath, string packageFilePath)
        {
            return false;
        }

        /// <summary>
        /// Would add the names of the tools to a built file; the file is left as it is.
        /// </summary>
        public static void AnnexationToolInformation(string sourceFilePath, string destinationFilePath, string[] toolInformation)
        {
        }
    }
}
