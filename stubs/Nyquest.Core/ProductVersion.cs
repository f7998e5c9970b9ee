// Stand-in for the maker's Nyquest.Core library: the version of a product.
namespace Nyquest.Core
{
    public class ProductVersion
    {
        public ProductVersion(int majorNumber, int minorNumber, int buildNumber, int revisionNumber, string buildVersion)
        {
            MajorNumber = majorNumber;
            MinorNumber = minorNumber;
            BuildNumber = buildNumber;
            RevisionNumber = revisionNumber;
            BuildVersion = buildVersion;
        }

        public int MajorNumber { get; }

        public int MinorNumber { get; }

        public int BuildNumber { get; }

        public int RevisionNumber { get; }

        /// <summary>
        /// The build as it is shown after the product name, e.g. "[Build 250904.00]".
        /// </summary>
        public string BuildVersion { get; }
    }
}
