/*
 * Publishes the entry assembly's metadata to the WPF application as resources: its title, its
 * product name and its logo at two sizes. It also swaps the merged language dictionaries when the
 * language changes. The metadata comes from assembly attributes. Title and product name are read
 * through reflection. The logo icon is looked up in the assembly's compiled resource sets and
 * turned into bitmap sources. Each value is stored with ResourceHelp under a key taken from
 * UiResourceType. The public getters let other code read the title, version and long product name
 * without going through resources.
 */
using Nyquest.Core;
using QMelody.Ui.Enum;
using QMelody.Ui.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Size = System.Drawing.Size;
namespace QMelody.Ui.Service
{
    /// <summary>
    /// 資源管理類別。
    /// </summary>
    public class ResourceService
    {
        /// <summary>
        /// 初始化資源。
        /// </summary>
        public void InitializeResources()
        {
            // The steps run in order inside one try. An exception in any step skips every step
            // after it and is not rethrown. For example, a failure while building the icon leaves
            // the language dictionaries unchanged.
            try
            {
                //取得程式執行檔參考。
                Assembly executingAssembly = Assembly.GetEntryAssembly();

                //設定標題文字資源。
                SetTitleResource(executingAssembly);

                //設定產品名稱文字資源。
                SetProductNameResource(executingAssembly);

                //設定 Icon 檔案資源。
                SetIconResource(executingAssembly);

                //設定語言資源。
                SetLanguageResource(Enum.LanguageType.English);
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// <para>設定標題文字資源。</para>
        /// <para>Id = Title。</para>
        /// </summary>
        private void SetTitleResource(Assembly assembly)
        {
            // GetTitle returns an empty string instead of null when the attribute is absent. The
            // resource is therefore always set to a string.
            string title = GetTitle(assembly);
            ResourceHelp.SetResourceValue(EnumHelp.GetString(UiResourceType.Title), title);
        }

        /// <summary>
        /// <para>設定產品名稱文字資源。</para>
        /// <para>Id = ProductName。</para>
        /// </summary>
        private void SetProductNameResource(Assembly assembly)
        {
            // The product name comes from NyquestProductNameAttribute and falls back to an empty
            // string, the same way the title does.
            string productName = GetProductName(assembly);
            ResourceHelp.SetResourceValue(EnumHelp.GetString(UiResourceType.ProductName), productName);
        }

        /// <summary>
        /// <para>設定 Icon 檔案資源。</para>
        /// <para>Id = Logo, Logo16X16。</para>
        /// </summary>
        private void SetIconResource(Assembly assembly)
        {
            // The icon may be null when no logo attribute or icon resource exists.
            // ConvertToImageSource then returns null for both sizes, and both resource keys are
            // set to null.
            Icon icon = GetProductLogoIcon(assembly);
            // The 80x80 source goes under the Logo key and the 16x16 source under Logo16X16. Both
            // are rendered from the same icon handle.
            ImageSource source = ConvertToImageSource(icon, new Size(80, 80));
            ImageSource source_16X16 = ConvertToImageSource(icon, new Size(16, 16));
            // Disposal must come after both conversions, because each conversion reads
            // icon.Handle. Disposing earlier would hand CreateBitmapSourceFromHIcon a released
            // handle.
            icon?.Dispose();

            string resourceKey = EnumHelp.GetString(UiResourceType.Logo);
            string resourceKey_16X16 = EnumHelp.GetString(UiResourceType.Logo16X16);
            ResourceHelp.SetResourceValue(resourceKey, source);
            ResourceHelp.SetResourceValue(resourceKey_16X16, source_16X16);
        }

        /// <summary>
        /// 設定語言。
        /// </summary>
        public void SetLanguageResource(LanguageType language)
        {
            try
            {
                // Both dictionaries are built before anything is removed. If a pack URI fails to
                // load, the exception is thrown here and the current language dictionaries stay
                // merged.
                var uiResource = new Uri(GetUiSourceString(language), UriKind.RelativeOrAbsolute);
                var uiResourceDictionary = new ResourceDictionary { Source = uiResource };

                var languageResource = new Uri(GetLanguageSourceString(language), UriKind.RelativeOrAbsolute);
                var languageResourceDictionary = new ResourceDictionary { Source = languageResource };

                //先移除前一次設定的語言。
                List<int> removeIndex = new List<int>();
                // Matching is by file name inside each dictionary's Source string. It catches any
                // of the six known files whichever language was merged before, so switching from
                // zh-TW to en-US removes both zh-TW dictionaries.
                foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
                {
                    if (dictionary.Source.OriginalString.Contains(_uiSrcFileNameEn)
                        || dictionary.Source.OriginalString.Contains(_uiSrcFileNameTw)
                        || dictionary.Source.OriginalString.Contains(_uiSrcFileNameCn)
                        || dictionary.Source.OriginalString.Contains(_messageSrcFileNameEn)
                        || dictionary.Source.OriginalString.Contains(_messageSrcFileNameTw)
                        || dictionary.Source.OriginalString.Contains(_messageSrcFileNameCn))
                    {
                        // Indices are collected rather than removed inside the loop, because
                        // changing MergedDictionaries while enumerating it would break the
                        // foreach.
                        removeIndex.Add(Application.Current.Resources.MergedDictionaries.IndexOf(dictionary));
                    }
                }
                // Removal runs from the highest index down, so earlier removals do not shift the
                // positions still to be removed. For example, with indices 2 and 5, removing 2
                // first would move the target at 5 to 4.
                removeIndex.Reverse();
                foreach (int index in removeIndex)
                {
                    Application.Current.Resources.MergedDictionaries.RemoveAt(index);
                }

                //再設定新的語言。
                Application.Current.Resources.MergedDictionaries.Add(uiResourceDictionary);
                // The message dictionary is added after the UI dictionary. WPF searches merged
                // dictionaries from last to first, so for a key defined in both files the message
                // file's value wins.
                Application.Current.Resources.MergedDictionaries.Add(languageResourceDictionary);
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// 取得語言檔來源字串。
        /// </summary>
        public string GetLanguageSourceString(LanguageType language)
        {
            // Any LanguageType value other than the two Chinese ones falls through to English. An
            // unknown value still yields a loadable dictionary.
            switch (language)
            {
                case LanguageType.TraditionalChinese:
                    // These are pack URIs for XAML compiled as components of the QMelody.Ui
                    // assembly. Their file names must match the constants below, or
                    // SetLanguageResource will not find them for removal.
                    return "pack://application:,,,/QMelody.Ui;component/Language/QMelody-zh-TW.xaml";
                case LanguageType.SimplifiedChinese:
                    return "pack://application:,,,/QMelody.Ui;component/Language/QMelody-zh-CN.xaml";
                case LanguageType.English:
                default:
                    return "pack://application:,,,/QMelody.Ui;component/Language/QMelody-en-US.xaml";
            }
        }

        /// <summary>
        /// 取得介面語言檔來源字串。
        /// </summary>
        public string GetUiSourceString(LanguageType language)
        {
            // Mirrors GetLanguageSourceString but selects the UI dictionary. It has the same
            // English fallback for unlisted values.
            switch (language)
            {
                case LanguageType.TraditionalChinese:
                    return "pack://application:,,,/QMelody.Ui;component/Language/QMelody-UI-zh-TW.xaml";
                case LanguageType.SimplifiedChinese:
                    return "pack://application:,,,/QMelody.Ui;component/Language/QMelody-UI-zh-CN.xaml";
                case LanguageType.English:
                default:
                    return "pack://application:,,,/QMelody.Ui;component/Language/QMelody-UI-en-US.xaml";
            }
        }

        /// <summary>
        /// These six file names are the markers SetLanguageResource uses to recognise dictionaries
        /// it merged earlier. A new language needs its two names added here and in the Contains
        /// checks.
        /// </summary>
        private const string _uiSrcFileNameEn = "QMelody-UI-en-US.xaml";
        private const string _uiSrcFileNameTw = "QMelody-UI-zh-TW.xaml";
        private const string _uiSrcFileNameCn = "QMelody-UI-zh-CN.xaml";
        private const string _messageSrcFileNameEn = "QMelody-en-US.xaml";
        private const string _messageSrcFileNameTw = "QMelody-zh-TW.xaml";
        private const string _messageSrcFileNameCn = "QMelody-zh-CN.xaml";


        /// <summary>
        /// 取得程式屬性中的 [ICON] 資料並轉換為 Icon。
        /// </summary>
        /// <param name="executingAssembly">目前程式集。</param>
        private Icon GetProductLogoIcon(Assembly executingAssembly)
        {
            try
            {
                // Only the first ProductLogoIconAttribute is used. Its absence is reported as a
                // null icon, not as an error.
                object[] objs = executingAssembly.GetCustomAttributes(typeof(ProductLogoIconAttribute), true);
                if (objs.Length == 0)
                {
                    return null;
                }

                ProductLogoIconAttribute logoIcon = objs.FirstOrDefault() as ProductLogoIconAttribute;
                // Any exception from the resource search, such as a resource set that fails to
                // load, is caught below and turned into null.
                Icon icon = GetToolLogoIcon(executingAssembly, logoIcon);
                return icon;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 取得程式屬性中的 [ProductName] 資料。
        /// </summary>
        /// <param name="executingAssembly">目前程式集。</param>
        private string GetProductName(Assembly executingAssembly)
        {
            try
            {
                string productName = string.Empty;

                //取得程式屬性中的 [ProductName] 資料。
                object[] objs = executingAssembly.GetCustomAttributes(typeof(NyquestProductNameAttribute), true);
                if (objs.Length > 0)
                {
                    NyquestProductNameAttribute productNameAttribute = objs.FirstOrDefault() as NyquestProductNameAttribute;
                    productName = productNameAttribute?.ProductName ?? string.Empty;
                }
                return productName;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 取得程式屬性中的版本序號資料。
        /// </summary>
        /// <param name="executingAssembly">目前程式集。</param>
        private ProductVersion GetProductVersion(Assembly executingAssembly)
        {
            try
            {
                ProductVersion productVersion = null;

                //取得程式屬性中的 ProductVersion 資料。
                object[] objs = executingAssembly.GetCustomAttributes(typeof(NyquestProductVersionAttribute), true);
                if (objs.Length > 0)
                {
                    NyquestProductVersionAttribute productVersionAttribute = objs.FirstOrDefault() as NyquestProductVersionAttribute;
                    productVersion = productVersionAttribute?.Version;
                }
                return productVersion;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// <para>取得程式屬性中標題。</para>
        /// <para>取得程式屬性中的 [AssemblyTitle] 資料。</para>
        /// </summary>
        public string GetTitle()
        {
            try
            {
                //取得程式執行檔參考。
                Assembly executingAssembly = Assembly.GetEntryAssembly();
                // Any exception, including one caused by GetEntryAssembly returning null, becomes
                // an empty string.
                return GetTitle(executingAssembly);
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 取得程式屬性中的產品版本序號資料。
        /// </summary>
        public System.Version GetProductVersion()
        {
            try
            {
                //取得程式執行檔參考。
                Assembly executingAssembly = Assembly.GetEntryAssembly();

                // A missing version yields null rather than a default such as 0.0.0.0.
                ProductVersion productVersion = GetProductVersion(executingAssembly);
                if (productVersion == null)
                {
                    return null;
                }

                // The four parts map directly. For example, Major 1, Minor 2, Build 3 and Revision
                // 4 give Version 1.2.3.4. System.Version throws on a negative part, and the catch
                // turns that into null.
                return new System.Version(productVersion.MajorNumber, productVersion.MinorNumber,
                    productVersion.BuildNumber, productVersion.RevisionNumber);
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 取得程式的正式名稱：名稱 + 版本號碼。
        /// </summary>
        public string GetNyquestLongProductName()
        {
            try
            {
                //取得程式執行檔參考。
                Assembly executingAssembly = Assembly.GetEntryAssembly();
                // Delegates to the overload and converts any failure into an empty string.
                return GetNyquestLongProductName(executingAssembly);
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 取得程式的正式名稱：名稱 + 版本號碼。
        /// </summary>
        /// <param name="executingAssembly">目前程式集。</param>
        private string GetNyquestLongProductName(Assembly executingAssembly)
        {
            try
            {
                string productName = GetProductName(executingAssembly);
                // A long name needs both parts. A missing name or missing version gives an empty
                // string rather than a partial name.
                if (string.IsNullOrEmpty(productName))
                {
                    return string.Empty;
                }

                var productVersion = GetProductVersion(executingAssembly);
                if (productVersion == null)
                {
                    return string.Empty;
                }

                // The result is the product name, one space, then the version's BuildVersion text,
                // for example the name followed by " " and that value.
                return productName + " " + productVersion.BuildVersion;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 取得程式屬性中標題。
        /// </summary>
        /// <param name="executingAssembly">目前程式集。</param>
        private string GetTitle(Assembly executingAssembly)
        {
            try
            {
                string title = string.Empty;

                //取得程式屬性中的 [AssemblyTitle] 資料。
                object[] objs = executingAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
                // Only the first AssemblyTitleAttribute is read. A null Title becomes an empty
                // string.
                if (objs.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = objs.FirstOrDefault() as AssemblyTitleAttribute;
                    title = titleAttribute?.Title ?? string.Empty;
                }
                return title;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 將 Icon 資料轉換為 ImageSource。
        /// </summary>
        /// <param name="icon">Icon。</param>
        /// <param name="imageSize">影像尺寸。</param>
        private ImageSource ConvertToImageSource(Icon icon, Size? imageSize = null)
        {
            if (icon == null)
            {
                return null;
            }

            // When a size is given, the bitmap is scaled to that width and height, for example 16
            // by 16 for the small logo. Without a size, the icon's own dimensions are kept.
            var boxSize = imageSize != null
                ? BitmapSizeOptions.FromWidthAndHeight((int)imageSize.Value.Width, (int)imageSize.Value.Height)
                : BitmapSizeOptions.FromEmptyOptions();
            // Int32Rect.Empty takes the whole icon rather than a sub-rectangle. The result depends
            // on the icon still being undisposed at this point.
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, boxSize);
        }

        /// <summary>
        /// 取得工具程式標誌 Icon 檔案。
        /// </summary>
        /// <param name="executingAssembly">程式集。</param>
        /// <param name="logoIcon">程式標誌 Icon 對象。</param>
        private Icon GetToolLogoIcon(Assembly executingAssembly, ProductLogoIconAttribute logoIcon)
        {
            if (logoIcon == null)
            {
                return null;
            }

            Assembly assembly = executingAssembly;
            // With no ResourceName, the filter string ".resources" matches every compiled resource
            // set in the assembly, so all of them are searched for the icon name.
            string resourceName = logoIcon.ResourceName ?? ".resources";
            return SearchResourcesIcon(assembly, logoIcon.ProductLogoIconName, resourceName);
        }

        /// <summary>
        /// 搜尋資源檔並取得 Icon 檔。
        /// </summary>
        /// <param name="assembly">搜尋資源的程式集。</param>
        /// <param name="logoPictureName">Icon 名稱。</param>
        /// <param name="resourceName">資源名稱。</param>
        private Icon SearchResourcesIcon(Assembly assembly, string logoPictureName, string resourceName)
        {
            // The query is lazy: it stops at the first resource set whose entry named
            // logoPictureName is an Icon. Each matching manifest name has ".resources" stripped to
            // form the base name that ResourceManager expects, for example
            // "App.Properties.Resources.resources" becomes "App.Properties.Resources". The name
            // match is ordinal and case-sensitive, and entries of other types are skipped by
            // OfType.
            return assembly.GetManifestResourceNames()
                .Where(resourcesName => resourcesName.IndexOf(resourceName, StringComparison.Ordinal) >= 0)
                .Select(resources => new ResourceManager(resources.Replace(".resources", string.Empty), assembly).GetObject(logoPictureName))
                .OfType<Icon>()
                .FirstOrDefault();
        }
    }
}
