/*
 * Loads localized strings from embedded XML resources, layering the requested language over
 * English so missing keys fall back to English. The constructor tries the full tag, then its
 * prefix, and records whichever loaded.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Belrario.Driver.AiSupport
{
    internal sealed class Strings
    {
        // The currently selected language.
        internal string Language { get; private set; }
        // Key-Value pair.
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal Strings(string language) {
            Language = language;
            // English loads first so later loads overwrite only the keys they define.
            Load("en");
            if (Load(language)) return;
            // For example, "de-CH" without a resource tries "de"; if that fails too, Language
            // becomes "en".
            var tag = language.Split(new[] { '-' })[0];
            if (Load(tag)) {
                Language = tag;
            }
            else {
                Language = "en";
            }
        }

        private bool Load(string language) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Belrario.Driver.AiSupport.Resources.Strings." + language + ".xml")) {
                if (stream == null) return false;
                var document = new XmlDocument { XmlResolver = null };
                document.Load(stream);
                foreach (XmlElement element in document.DocumentElement.ChildNodes) {
                    // A later entry with the same key overwrites the earlier value.
                    values[element.GetAttribute("key")] = element.InnerText;
                }
                return true;
            }
        }

        internal string this[string key] {
            get {
                // Throws KeyNotFoundException for a key absent from every loaded file.
                return values[key];
            }
        }
    
        internal string Format(string key, params object[] args) {
            return string.Format(CultureInfo.CurrentCulture, this[key], args);
        }
    }
}
