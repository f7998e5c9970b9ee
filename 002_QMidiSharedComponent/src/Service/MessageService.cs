/*
 * Holds the current message table as static state. ChangeLanguage loads one of three XAML resource
 * dictionaries chosen by culture name. GetMessage looks up a text by its number and optionally
 * fills in format arguments. Until ChangeLanguage has been called, the dictionary is empty and
 * every lookup returns an empty string, which is why the new-project dialog switches language
 * before reading any message.
 */
using System;
using System.Linq;
using System.Windows;

namespace Q_Midi.SharedComponent.Service
{
    /// <summary>
    /// Provides methods for get message resource.
    /// </summary>
    public static class MessageService
    {
        #region Fields
        private static System.Globalization.CultureInfo _currentCulture = new System.Globalization.CultureInfo("en-US");
        /// <summary>
        /// Starts empty and is replaced, never modified in place, on each language change.
        /// </summary>
        private static ResourceDictionary _messageDictionary = new ResourceDictionary();
        private static string _messageSrcFileNameEn = "Message_en-US.xaml";
        private static string _messageSrcFileNameTw = "Message_zh-TW.xaml";
        private static string _messageSrcFileNameCn = "Message_zh-CN.xaml";
        #endregion

        #region Methods
        /// <summary>
        /// Changes language.
        /// </summary>
        public static void ChangeLanguage(System.Globalization.CultureInfo cultureInfo)
        {
            Uri uri = null;

            // Matches the full culture name exactly; any other name, such as a neutral "zh" or
            // "en-GB", falls back to the English table.
            switch (cultureInfo.Name)
            {
                case "en-US":
                    _currentCulture = new System.Globalization.CultureInfo("en-US");
                    uri = new Uri("../Language/" + _messageSrcFileNameEn, UriKind.RelativeOrAbsolute);
                    break;
                case "zh-CN":
                    _currentCulture = new System.Globalization.CultureInfo("zh-CN");
                    uri = new Uri("../Language/" + _messageSrcFileNameCn, UriKind.RelativeOrAbsolute);
                    break;
                case "zh-TW":
                    _currentCulture = new System.Globalization.CultureInfo("zh-TW");
                    uri = new Uri("../Language/" + _messageSrcFileNameTw, UriKind.RelativeOrAbsolute);
                    break;
                default:
                    _currentCulture = new System.Globalization.CultureInfo("en-US");
                    uri = new Uri("../Language/" + _messageSrcFileNameEn, UriKind.RelativeOrAbsolute);
                    break;
            }

            if (uri != null)
            {
                // A new dictionary replaces the old one rather than merging into it, so keys
                // missing from the new file are no longer found.
                _messageDictionary = new ResourceDictionary() { Source = uri };
            }
        }

        /// <summary>
        /// Gets the message from MessageDictionary by number key.
        /// </summary>
        /// <param name="number">Integer number.</param>
        /// <param name="parameters">Parameters.</param>
        public static string GetMessage(int number, params string[] parameters)
        {
            string result = string.Empty;
            
            // Keys are the decimal text of the number; for example, 43 is looked up as "43".
            string key = number.ToString();

            if (_messageDictionary != null && _messageDictionary.Contains(key))
            {
                result = _messageDictionary[key].ToString();
                if (parameters != null && parameters.Length > 0)
                {
                    // Parameters fill the {0}, {1} placeholders in order; if a message has more
                    // placeholders than parameters, string.Format throws a FormatException.
                    result = string.Format(result, parameters);
                }
            }
            // A missing key yields an empty string rather than an exception.
            return result;
        }

        /// <summary>
        /// Gets the message from MessageDictionary by number key.
        /// </summary>
        /// <param name="number">Integer number.</param>
        public static string GetMessage(int number)
        {
            // A bare null binds to the params array itself, so parameters is null and the format
            // step is skipped, leaving any braces in the message untouched.
            return GetMessage(number, null);
        }
        #endregion
    }
}
