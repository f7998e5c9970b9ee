// Stand-in for the maker's Nyquest.Bin.Html library: the HTML report of a built .bin file, which is not rebuilt.
namespace Nyquest.Bin.Html
{
    public static class HtmlManager
    {
        /// <summary>
        /// Would write an HTML report of the built file; no report is written.
        /// </summary>
        public static void GenerateHtml(string binFilePath, string htmlFilePath, object options)
        {
        }
    }
}
