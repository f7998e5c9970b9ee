/*
 * Loads a language-specific message table from XAML resource files and turns numeric message codes
 * into text or Message objects. The static constructor selects English, so a table is loaded
 * before any lookup. ChangeLanguage builds a new ResourceDictionary, replaces any message
 * dictionary already merged into the application's resources, and records the language; lookups
 * read the dictionary held in the static field. AddMessage folds duplicate messages in a list
 * together, and detail lines for one code are generated from other codes.
 */
using Q_Midi.ViewModel;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Q_Midi.Service
{
    public static class MessageService
    {
        #region Declaration
        private static LanguageType _language;
        private static CultureInfo _currentCulture;
        private static ResourceDictionary _messageDictionary;
        private static string _messageSrcFileNameEn;
        private static string _messageSrcFileNameTw;
        private static string _messageSrcFileNameCn;
        #endregion

        #region Constructor & Initial
        static MessageService()
        {
            _language = LanguageType.English;
            _currentCulture = new CultureInfo("en-US");
            _messageDictionary = new ResourceDictionary();
            _messageSrcFileNameEn = "Message_en-US.xaml";
            _messageSrcFileNameTw = "Message_zh-TW.xaml";
            _messageSrcFileNameCn = "Message_zh-CN.xaml";
            // Runs once, before the first member access; with no Application yet, only the private
            // dictionary is loaded.
            ChangeLanguage(_language);
        }

        public static void ChangeLanguage(LanguageType type)
        {
            System.Uri translationUri = null;
            switch (type)
            {
                case LanguageType.English:
                    _currentCulture = new CultureInfo("en-US");
                    translationUri = new System.Uri("../Language/" + _messageSrcFileNameEn, System.UriKind.RelativeOrAbsolute);
                    break;
                case LanguageType.SimplifiedChinese:
                    _currentCulture = new CultureInfo("zh-CN");
                    translationUri = new System.Uri("../Language/" + _messageSrcFileNameCn, System.UriKind.RelativeOrAbsolute);
                    break;
                case LanguageType.TraditionalChinese:
                    _currentCulture = new CultureInfo("zh-TW");
                    translationUri = new System.Uri("../Language/" + _messageSrcFileNameTw, System.UriKind.RelativeOrAbsolute);
                    break;
                // Any unrecognised language value falls back to English.
                default:
                    _currentCulture = new CultureInfo("en-US");
                    translationUri = new System.Uri("../Language/" + _messageSrcFileNameEn, System.UriKind.RelativeOrAbsolute);
                    break;
            }

            if (translationUri != null)
            {
                // Setting Source loads the XAML file into the dictionary here.
                _messageDictionary = new ResourceDictionary() { Source = translationUri };
            }

            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.MergedDictionaries != null)
            {
                List<int> tmpIndexList = new List<int>();
                // Collects the index of every merged dictionary whose Source names any of the
                // three message files, so the previous language is removed whatever it was; the
                // function files used by UiService do not match.
                foreach (ResourceDictionary resDict in Application.Current.Resources.MergedDictionaries)
                {
                    if (resDict.Source.OriginalString.Contains(_messageSrcFileNameEn) ||
                        resDict.Source.OriginalString.Contains(_messageSrcFileNameTw) ||
                        resDict.Source.OriginalString.Contains(_messageSrcFileNameCn))
                    {
                        tmpIndexList.Add(Application.Current.Resources.MergedDictionaries.IndexOf(resDict));
                    }
                }
                // Removing from the highest index down keeps the remaining indices valid; e.g.
                // hits at 1 and 3 are removed as 3, then 1. Collecting first avoids changing the
                // collection while it is enumerated.
                tmpIndexList.Reverse();
                foreach (int i in tmpIndexList)
                {
                    Application.Current.Resources.MergedDictionaries.RemoveAt(i);
                }
                // Appended last, so WPF resource lookup finds these keys before same-named keys in
                // earlier merged dictionaries.
                Application.Current.Resources.MergedDictionaries.Add(_messageDictionary);
            }

            _language = type;
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Keys are the decimal text of the number, e.g. 60 becomes "60"; a missing key yields an
        /// empty string, and parameters fill the {0}, {1} placeholders via string.Format.
        /// </summary>
        public static string GetMessage(int number, params string[] parameters)
        {
            string result = string.Empty;
            string key = number.ToString();
            if (_messageDictionary != null && _messageDictionary.Contains(key))
            {
                result = _messageDictionary[key].ToString();
                if (parameters != null && parameters.Length > 0)
                {
                    result = string.Format(result, parameters);
                }
            }

            return result;
        }

        public static string GetMessage(int number)
        {
            return GetMessage(number, null);
        }

        /// <summary>
        /// Unlike the string overload, a missing key returns null here; otherwise the formatted
        /// text, raw parameters and type are stored before detail lines are attached.
        /// </summary>
        public static Message GetMessage(int number, MessageType type, params string[] parameters)
        {
            Message result = null;
            string key = number.ToString();
            if (_messageDictionary != null && _messageDictionary.Contains(key))
            {
                string description = _messageDictionary[key].ToString();
                if (parameters != null && parameters.Length > 0)
                {
                    description = string.Format(description, parameters);
                }

                result = new Message();
                result.Number = number;
                result.Type = type;
                result.Description = description;
                result.Parameters = parameters;
                GetDetailMessages(result);
            }

            return result;
        }

        public static Message GetMessage(int number, MessageType type)
        {
            return GetMessage(number, type, null);
        }

        /// <summary>
        /// A null list or message is ignored. Messages match by exact Description; only the first
        /// match absorbs the new one's detail lines, skipping any whose text equals an existing
        /// line ignoring case, and the new message itself is not added. e.g. existing "1. a" plus
        /// incoming "1. A" and "2. b" leave "1. a" and "2. b".
        /// </summary>
        public static void AddMessage(List<Message> msgs, Message msg)
        {
            if (msgs == null || msg == null)
            {
                return;
            }

            bool isExistedMsg = false;
            foreach (Message existedMsg in msgs)
            {
                if (existedMsg.Description == msg.Description)
                {
                    isExistedMsg = true;
                    foreach (DetailMessage detailMsg in msg.DetailMessages)
                    {
                        bool isExistedDetailMsg = false;
                        foreach (DetailMessage existedDetailMsg in existedMsg.DetailMessages)
                        {
                            if (detailMsg.DetailDescription.ToLower() == existedDetailMsg.DetailDescription.ToLower())
                            {
                                isExistedDetailMsg = true;
                                break;
                            }
                        }

                        if (!isExistedDetailMsg)
                        {
                            existedMsg.DetailMessages.Add(detailMsg);
                        }
                    }

                    break;
                }
            }

            if (!isExistedMsg)
            {
                msgs.Add(msg);
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Only number 60 gets details: it is marked expanded and given seven lines from messages
        /// 93 to 99, numbered from the running count, so 93 becomes "1. " plus its text and 99
        /// becomes "7. "; a missing message leaves just the prefix.
        /// </summary>
        private static void GetDetailMessages(Message message)
        {
            if (message.Number == 60)
            {
                message.IsExpand = true;
                message.DetailMessages = new List<DetailMessage>();
                for (int i = 93; i <= 99; i++)
                {
                    string prefix = (message.DetailMessages.Count + 1).ToString() + ". ";
                    DetailMessage item = new DetailMessage()
                    {
                        DetailDescription = prefix + GetMessage(i)
                    };

                    message.DetailMessages.Add(item);
                }
            }
        }
        #endregion
    }
}
