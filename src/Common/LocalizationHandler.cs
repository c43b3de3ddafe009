using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Common
{
    /// <summary>
    /// Holds the window texts of one language, read from the Language2.xml data. A language that
    /// the data lacks falls back to English.
    /// </summary>
    public class LocalizationHandler
    {
        private const string FallbackLanguage = "en";
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        public LocalizationHandler(string language, string languagesXml)
        {
            if (string.IsNullOrEmpty(languagesXml))
            {
                return;
            }

            var languages = XDocument.Parse(languagesXml).Root.Elements("Language").ToList();
            var selected = languages.FirstOrDefault(l => (string)l.Attribute("Id") == language)
                ?? languages.FirstOrDefault(l => (string)l.Attribute("Id") == FallbackLanguage);
            if (selected == null)
            {
                return;
            }

            foreach (var text in selected.Elements("Text"))
            {
                texts[(string)text.Attribute("Label")] = text.Value;
            }
        }

        /// <summary>
        /// An unknown label, or no language data, gives an empty string.
        /// </summary>
        public string GetText(string label, string[] variables)
        {
            string text;
            if (!texts.TryGetValue(label, out text))
            {
                return string.Empty;
            }
            return variables == null ? text : string.Format(text, variables);
        }
    }
}
