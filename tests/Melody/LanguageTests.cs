/*
 * Checks that every LanguageType has compiled message and UI dictionaries in QMelody.Ui, and that
 * these contain every MessageType and UiResourceType key. CompiledPages loads every entry of the
 * assembly's "QMelody.Ui.g.resources" into memory. Page turns a pack URI from ResourceService into
 * the key of that compiled .baml, and Holds searches its bytes for a key's text.
 */
namespace Q_Midi.Tests.Melody
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Resources;
    using System.Text;
    using QMelody.Ui.Enum;
    using QMelody.Ui.Service;
    using QMelody.Ui.Utils;
    using Xunit;

    /// <summary>
    /// Job 84: the language dictionaries that ResourceService.SetLanguageResource loads.
    /// </summary>
    public class LanguageTests
    {
        /// <summary>
        /// The compiled XAML pages of QMelody.Ui, by their lower-case component path (.baml).
        /// </summary>
        private static Dictionary<string, byte[]> CompiledPages()
        {
            // Each entry stream is copied into a byte array, so the pages stay usable after the
            // reader is disposed at the end of the method.
            var pages = new Dictionary<string, byte[]>();
            var assembly = typeof(ResourceService).Assembly;
            using var reader = new ResourceReader(assembly.GetManifestResourceStream("QMelody.Ui.g.resources"));
            foreach (DictionaryEntry entry in reader)
            {
                using var copy = new MemoryStream();
                ((Stream)entry.Value).CopyTo(copy);
                pages.Add((string)entry.Key, copy.ToArray());
            }
            return pages;
        }

        private static byte[] Page(Dictionary<string, byte[]> pages, string packUri)
        {
            // The URI must contain ";component/". For a URI ending ";component/Res/A.xaml", the
            // key below becomes "res/a.baml".
            string component = packUri.Substring(packUri.IndexOf(";component/", StringComparison.Ordinal) + ";component/".Length);
            string key = Path.ChangeExtension(component, ".baml").ToLowerInvariant();
            // A dictionary that is named but not compiled into the assembly fails here with its
            // key, before any key search.
            Assert.True(pages.ContainsKey(key), key + " is not compiled into QMelody.Ui");
            return pages[key];
        }

        /// <summary>
        /// Whether a compiled page holds a key (BAML keeps the keys as text).
        /// </summary>
        private static bool Holds(byte[] page, string key)
        {
            // Code page 28591 maps every byte to exactly one character. Any key whose characters
            // are stored one byte each therefore appears as a substring, and Contains matches
            // case-sensitively.
            return Encoding.GetEncoding(28591).GetString(page).Contains(key);
        }

        [Fact]
        public void EachLanguageHasItsDictionariesWithEveryMessageAndInterfaceKey()
        {
            var pages = CompiledPages();
            var service = new ResourceService();

            foreach (LanguageType language in System.Enum.GetValues(typeof(LanguageType)))
            {
                byte[] messages = Page(pages, service.GetLanguageSourceString(language));
                foreach (MessageType key in System.Enum.GetValues(typeof(MessageType)))
                {
                    // Message keys are searched by their enum names.
                    Assert.True(Holds(messages, key.ToString()), language + " has no " + key);
                }
                byte[] ui = Page(pages, service.GetUiSourceString(language));
                foreach (UiResourceType key in System.Enum.GetValues(typeof(UiResourceType)))
                {
                    // UI keys are searched by the text EnumHelp.GetString gives, which need not be
                    // the enum name.
                    Assert.True(Holds(ui, EnumHelp.GetString(key)), language + " has no " + key);
                }
            }
            // The loop alone would pass if two languages shared one dictionary, so these pairs
            // must resolve to different sources.
            Assert.NotEqual(service.GetLanguageSourceString(LanguageType.English), service.GetLanguageSourceString(LanguageType.TraditionalChinese));
            Assert.NotEqual(service.GetUiSourceString(LanguageType.SimplifiedChinese), service.GetUiSourceString(LanguageType.TraditionalChinese));
        }
    }
}
