/*
 * Checks each of five culture tags offered by the language choice. Its two-letter code must be in
 * App.LangTable. Four chosen resource keys must have their own text for that culture. Every
 * indexed placeholder in each neutral string must also appear in the culture's string, so
 * String.Format calls keep all their arguments.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace lanriNor.Tests
{
    /// <summary>
    /// The languages that the language dialog and the licence box offer.
    /// </summary>
    public class LanguageTests
    {
        [Fact]
        public void EachOfferedLanguageIsKeptAtStartAndHasItsOwnTexts()
        {
            ResourceManager rm = Properties.Resources.ResourceManager;
            // createIfNotExists is true and tryParents false, so this set holds only the neutral
            // strings that the loop below walks.
            ResourceSet neutral = rm.GetResourceSet(CultureInfo.InvariantCulture, true, false);
            foreach (string tag in new string[] { "th-TH", "zh-CN", "zh-HK", "ja-JP", "fr-FR" })
            {
                // App's constructor keeps a saved culture whose two-letter code is in LangTable.
                Assert.Contains(tag.Split('-')[0], App.LangTable);
                CultureInfo culture = new CultureInfo(tag);
                foreach (string key in new string[] { "TXT_CANCEL", "MSG_I_ACCPET_LICENSE", "TB_MY_COMPUTER", "TB_NUM_BOOK" })
                {
                    // A missing translation falls back to the neutral text, so equal strings mean
                    // the culture has no text of its own for that key.
                    Assert.NotEqual(neutral.GetString(key), rm.GetString(key, culture));
                }
                foreach (DictionaryEntry entry in neutral)
                {
                    // The pattern matches only plain indexes such as {0} or {12}; a placeholder
                    // with a format part, like {0:N}, is not matched.
                    foreach (Match m in Regex.Matches((string)entry.Value, @"\{\d+\}"))
                    {
                        // This is a substring check, so the placeholders may appear in a different
                        // order in the translation.
                        Assert.Contains(m.Value, rm.GetString((string)entry.Key, culture));
                    }
                }
            }
        }
    }
}
