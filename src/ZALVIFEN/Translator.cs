/*
 * Translate looks a key up through TryTranslate, which checks this table and then recurses into
 * the fallback translator until it gets a hit or the chain ends. A key missing everywhere is
 * logged once per translator and returned unchanged, so the UI shows the key.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ZALVIFEN
{
    // One language's table: key to text, falling back to the default language's table, then to the key itself.
    public class Translator
    {
        private readonly Dictionary<string, string> _entries;
        private readonly Translator _fallback;
        /// <summary>
        /// Remembers keys already warned about, so repeated lookups of a missing key log only the
        /// first time.
        /// </summary>
        private readonly HashSet<string> _reportedMissingKeys = new HashSet<string>();

        public SystemLanguage Language { get; }
        public CultureInfo CultureInfo { get; }

        public Translator(SystemLanguage language, CultureInfo cultureInfo, Dictionary<string, string> entries, Translator fallback)
        {
            Language = language;
            CultureInfo = cultureInfo;
            _entries = entries;
            _fallback = fallback;
        }

        public string Translate(string key, Object context = null)
        {
            // Null or empty keys return an empty string, with no lookup and no warning.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            if (TryTranslate(key, out string text))
            {
                return text;
            }

            if (_reportedMissingKeys.Add(key))
            {
                Debug.LogWarning($"[Translator] No {Language} text for key \"{key}\"", context);
            }

            return key;
        }

        private bool TryTranslate(string key, out string text)
        {
            if (_entries.TryGetValue(key, out text))
            {
                return true;
            }

            // Each fallback tries its own fallback in turn; the chain is expected to end in a
            // translator whose fallback is null.
            return _fallback != null && _fallback.TryTranslate(key, out text);
        }
    }
}
