// Stand-in for the maker's Nyquest.Core library: names the logo icon resource of an executable.
using System;

namespace Nyquest.Core
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ProductLogoIconAttribute : Attribute
    {
        public ProductLogoIconAttribute(string productLogoIconName)
        {
            ProductLogoIconName = productLogoIconName;
        }

        public string ProductLogoIconName { get; }

        /// <summary>
        /// The resources that hold the icon; null means the assembly's ".resources".
        /// </summary>
        public string ResourceName { get; set; }
    }
}
