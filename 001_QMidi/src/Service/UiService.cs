/*
 * Loads a language-specific table of UI strings from XAML resource files, merges it into the
 * application's resources, and serves lookups by string key. The static constructor selects
 * English, so a table exists before the first lookup. ChangeLanguage swaps only dictionaries whose
 * Source names one of the three function files, so message dictionaries merged by MessageService
 * stay in place.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Q_Midi.Service
{
    public static class UiService
    {
        #region Declaration
        private static LanguageType _language;
        private static CultureInfo _currentCulture;
        private static ResourceDictionary _functionDictionary;
        private static string _uiSrcFileNameEn;
        private static string _uiSrcFileNameTw;
        private static string _uiSrcFileNameCn;
        #endregion

        #region Constructor & Initial
        static UiService()
        {
            _language = LanguageType.English;
            _currentCulture = new CultureInfo("en-US");
            _functionDictionary = new ResourceDictionary();
            _uiSrcFileNameEn = "Function_en-US.xaml";
            _uiSrcFileNameTw = "Function_zh-TW.xaml";
            _uiSrcFileNameCn = "Function_zh-CN.xaml";
            ChangeLanguage(_language);
        }

        /// <summary>
        /// Reports the language last passed to ChangeLanguage, English until it is first called.
        /// </summary>
        public static LanguageType LanguageType
        {
            get
            {
                return _language;
            }
        }

        public static void ChangeLanguage(LanguageType type)
        {
            System.Uri translationUri = null;
            switch (type)
            {
                case LanguageType.English:
                    _currentCulture = new CultureInfo("en-US");
                    translationUri = new System.Uri("../Language/" + _uiSrcFileNameEn, System.UriKind.RelativeOrAbsolute);
                    break;
                case LanguageType.SimplifiedChinese:
                    _currentCulture = new CultureInfo("zh-CN");
                    translationUri = new System.Uri("../Language/" + _uiSrcFileNameCn, System.UriKind.RelativeOrAbsolute);
                    break;
                case LanguageType.TraditionalChinese:
                    _currentCulture = new CultureInfo("zh-TW");
                    translationUri = new System.Uri("../Language/" + _uiSrcFileNameTw, System.UriKind.RelativeOrAbsolute);
                    break;
                // Unrecognised language values fall back to English.
                default:
                    _currentCulture = new CultureInfo("en-US");
                    translationUri = new System.Uri("../Language/" + _uiSrcFileNameEn, System.UriKind.RelativeOrAbsolute);
                    break;
            }

            if (translationUri != null)
            {
                // The new dictionary replaces the field even when Application.Current is null, so
                // GetValueByKey still works outside a running application.
                _functionDictionary = new ResourceDictionary() { Source = translationUri };
            }

            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.MergedDictionaries != null)
            {
                List<int> tmpIndexList = new List<int>();
                // Indices are gathered first and then removed from the highest down, so earlier
                // indices stay valid and the collection is not changed mid-enumeration; e.g.
                // matches at 0 and 2 are removed as 2, then 0.
                foreach (ResourceDictionary resDict in Application.Current.Resources.MergedDictionaries)
                {
                    if (resDict.Source.OriginalString.Contains(_uiSrcFileNameEn) ||
                        resDict.Source.OriginalString.Contains(_uiSrcFileNameCn) ||
                        resDict.Source.OriginalString.Contains(_uiSrcFileNameTw))
                    {
                        tmpIndexList.Add(Application.Current.Resources.MergedDictionaries.IndexOf(resDict));
                    }
                }
                tmpIndexList.Reverse();
                foreach (int i in tmpIndexList)
                {
                    Application.Current.Resources.MergedDictionaries.RemoveAt(i);
                }
                // Added last, so its keys win over same-named keys in earlier merged dictionaries
                // during WPF resource lookup.
                Application.Current.Resources.MergedDictionaries.Add(_functionDictionary);
            }

            // Recorded only after the swap, so LanguageType reflects the dictionary now in use.
            _language = type;
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Reads the private dictionary directly; a key not present returns an empty string rather
        /// than throwing.
        /// </summary>
        public static string GetValueByKey(string key)
        {
            string result = string.Empty;
            if (_functionDictionary.Contains(key))
            {
                result = _functionDictionary[key].ToString();
            }

            return result;
        }
        #endregion
    }
}
