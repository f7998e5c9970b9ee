// Stand-in for the maker's Nyquest.Core library: the product-version attribute that an executable carries.
using System;

namespace Nyquest.Core
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class NyquestProductVersionAttribute : Attribute
    {
        /// <param name="version">major.minor.build.revision, e.g. "4.60.0.2037"</param>
        /// <param name="buildVersion">the build as shown after the product name, e.g. "[Build 250904.00]"</param>
        public NyquestProductVersionAttribute(string version, string buildVersion)
        {
            Version v = new Version(version);
            Version = new ProductVersion(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0), buildVersion);
        }

        public ProductVersion Version { get; }
    }
}
