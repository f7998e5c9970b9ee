// Stand-in for the maker's Nyquest.Core library: the product-name attribute that an executable carries.
using System;

namespace Nyquest.Core
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class NyquestProductNameAttribute : Attribute
    {
        public NyquestProductNameAttribute(string productName, string productShortName)
        {
            ProductName = productName;
            ProductShortName = productShortName;
        }

        public string ProductName { get; }

        public string ProductShortName { get; }
    }
}
