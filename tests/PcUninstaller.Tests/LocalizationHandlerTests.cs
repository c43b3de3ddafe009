/*
 * Checks that every listed label has a text in the embedded language data, and covers lookup for
 * unknown labels, empty data and formatting.
 */
using System.IO;
using Common;
using Xunit;

namespace PcUninstaller.Tests
{
    public class LocalizationHandlerTests
    {
        /// <summary>
        /// Each of these must have a non-empty text in the shipped data for every language tried
        /// below.
        /// </summary>
        private static readonly string[] Labels =
        {
            "l_Uninstall", "l_UninstallMessage", "l_UninstalledSuccess", "lbl_ok",
            "AdminRestart", "l_UninstallCancelMessage", "l_Restart_required_1"
        };

        [Fact]
        public void ShippedLanguageDataHasATextForEveryLabel()
        {
            string xml;
            using (var stream = typeof(InitializeUninstall).Assembly.GetManifestResourceStream("PcUninstaller.Language.Language2.xml"))
            {
                xml = new StreamReader(stream).ReadToEnd();
            }

            // An id the data has no Language element for falls back to the en texts, so "zz" still
            // yields texts.
            foreach (var language in new[] { "en", "zz" })
            {
                var handler = new LocalizationHandler(language, xml);
                foreach (var label in Labels)
                {
                    // GetText returns an empty string for an unknown label, so a non-empty result
                    // shows the label is present.
                    Assert.NotEqual(string.Empty, handler.GetText(label, null));
                }
            }
        }

        [Fact]
        public void LookupRules()
        {
            // Empty XML makes the constructor return before parsing, leaving no texts at all.
            Assert.Equal(string.Empty, new LocalizationHandler("en", string.Empty).GetText("lbl_ok", null));

            const string xml = "<Languages>"
                + "<Language Id=\"en\" Name=\"English\"><Text Label=\"greet\">Hello {0}</Text></Language>"
                + "<Language Id=\"da\" Name=\"Dansk\"><Text Label=\"greet\">Hej {0}</Text></Language>"
                + "</Languages>";
            var english = new LocalizationHandler("en", xml);
            Assert.Equal(string.Empty, english.GetText("missing", null));
            Assert.Equal("Hello world", english.GetText("greet", new[] { "world" }));
            // A null variables array skips string.Format, so the {0} placeholder stays in the
            // text.
            Assert.Equal("Hej {0}", new LocalizationHandler("da", xml).GetText("greet", null));
        }
    }
}
