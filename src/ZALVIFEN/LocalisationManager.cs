/*
 * Builds one Translator for each configured language, each backed by a dictionary parsed from its
 * text table. Every translator except the default language's is given the default translator as
 * its fallback. The start language comes from the saved preference, then the system language, then
 * the default. Whenever the language changes, every registered ILocalised object and every
 * OnLanguageChanged subscriber receives the current translator. CurrentTranslator and SetLanguage
 * run Initialise on first use, and Register does so through CurrentTranslator, so callers need not
 * order their calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ZALVIFEN
{
    // Loads the language tables shipped in StreamingAssets/Localisation ("KEY :: text" a line) and hands out the chosen one.
    public class LocalisationManager : MonoBehaviour
    {
        /// <summary>
        /// The PlayerPrefs entry holds the chosen language's display name, for example "Français".
        /// </summary>
        private const string LanguagePrefKey = "Settings_Language";
        /// <summary>
        /// The separator includes its spaces, so a line such as "KEY::text" has no separator and is
        /// skipped.
        /// </summary>
        private const string TableSeparator = " :: ";

        [Serializable]
        public class Localisation
        {
            [SerializeField] private SystemLanguage language;
            [SerializeField] private string languageName;
            [SerializeField] private string cultureCode;
            [SerializeField] private string filename;

            public SystemLanguage Language => language;
            public string LanguageName => languageName;
            public string CultureCode => cultureCode;
            public string Filename => filename;

            public Localisation(SystemLanguage language, string languageName, string cultureCode, string filename)
            {
                this.language = language;
                this.languageName = languageName;
                this.cultureCode = cultureCode;
                this.filename = filename;
            }
        }

        [Header("Languages")]
        [SerializeField]
        private List<Localisation> localisations = new List<Localisation>
        {
            new Localisation(SystemLanguage.English, "English", "en-US", "english"),
            new Localisation(SystemLanguage.French, "Français", "fr-FR", "french"),
        };

        [SerializeField]
        private SystemLanguage defaultLanguage = SystemLanguage.English;

        /// <summary>
        /// This list is index-aligned with localisations, and CurrentLanguageIndex indexes both.
        /// </summary>
        private readonly List<Translator> _translators = new List<Translator>();
        private readonly List<ILocalised> _localised = new List<ILocalised>();
        private bool _initialised;

        public event Action<Translator> OnLanguageChanged;

        public List<Localisation> Localisations => localisations;

        /// <summary>
        /// Stays at -1 until Initialise picks a language, and remains -1 when no languages are
        /// configured; CurrentTranslator then returns null.
        /// </summary>
        public int CurrentLanguageIndex { get; private set; } = -1;

        public Translator CurrentTranslator
        {
            get
            {
                if (!_initialised)
                {
                    Initialise();
                }

                return CurrentLanguageIndex >= 0 ? _translators[CurrentLanguageIndex] : null;
            }
        }

        /// <summary>
        /// Each call reloads every table from disk, rebuilds the translators, picks the start
        /// language again and notifies all listeners.
        /// </summary>
        public void Initialise()
        {
            _initialised = true;
            _translators.Clear();

            if (localisations.Count == 0)
            {
                Debug.LogError("[LocalisationManager] No languages configured");
                CurrentLanguageIndex = -1;
                return;
            }

            // FindIndex gives -1 when defaultLanguage is not listed, and Max turns that into 0.
            // For example, German as default with [English, French] makes English the default.
            int defaultIndex = Mathf.Max(0, localisations.FindIndex(l => l.Language == defaultLanguage));
            Translator defaultTranslator = LoadTranslator(localisations[defaultIndex], null);
            for (int i = 0; i < localisations.Count; i++)
            {
                // The default translator is reused at its own index rather than loaded twice. It
                // is the only translator built with no fallback.
                _translators.Add(i == defaultIndex ? defaultTranslator : LoadTranslator(localisations[i], defaultTranslator));
            }

            // The list is non-empty here, so ChooseStartLanguage returns a valid index.
            CurrentLanguageIndex = ChooseStartLanguage(defaultIndex);
            Debug.Log($"[LocalisationManager] Language: {localisations[CurrentLanguageIndex].LanguageName}");
            NotifyLanguageChanged();
        }

        /// <summary>
        /// Each object is added once; null and already-registered objects are ignored.
        /// </summary>
        public void Register(ILocalised localised)
        {
            if (localised == null || _localised.Contains(localised))
            {
                return;
            }

            _localised.Add(localised);

            // Reading CurrentTranslator can run Initialise, which already localises every
            // registered object, this one included. A first registration can therefore receive
            // Localise twice.
            Translator translator = CurrentTranslator;
            if (translator != null)
            {
                localised.Localise(translator);
            }
        }

        public void SetLanguage(SystemLanguage language, int index = -1)
        {
            if (!_initialised)
            {
                Initialise();
            }

            // An in-range index takes precedence over language. Otherwise the first entry matching
            // language is used.
            if (index < 0 || index >= localisations.Count)
            {
                index = localisations.FindIndex(l => l.Language == language);
            }

            if (index < 0)
            {
                Debug.LogWarning($"[LocalisationManager] Language {language} is not available");
                return;
            }

            // The preference is saved even when the language is already current, so re-selecting
            // it still persists the choice.
            PlayerPrefs.SetString(LanguagePrefKey, localisations[index].LanguageName);
            PlayerPrefs.Save();

            // Choosing the current language again sends no notification.
            if (index == CurrentLanguageIndex)
            {
                return;
            }

            CurrentLanguageIndex = index;
            NotifyLanguageChanged();
        }

        private int ChooseStartLanguage(int defaultIndex)
        {
            string preference = PlayerPrefs.GetString(LanguagePrefKey, string.Empty);
            if (!string.IsNullOrEmpty(preference))
            {
                // A saved value matches either the display name or the enum name, so "Français"
                // and "French" both select the French entry.
                int preferred = localisations.FindIndex(l => l.LanguageName == preference || l.Language.ToString() == preference);
                if (preferred >= 0)
                {
                    return preferred;
                }
            }

            // If there is no usable preference, the system language is used when listed; otherwise
            // the default index is used.
            SystemLanguage systemLanguage = Application.systemLanguage;
            int system = localisations.FindIndex(l => l.Language == systemLanguage);
            return system >= 0 ? system : defaultIndex;
        }

        private void NotifyLanguageChanged()
        {
            // This needs a valid CurrentLanguageIndex; both callers set it before calling.
            Translator translator = _translators[CurrentLanguageIndex];

            // This drops null entries and destroyed Unity objects, which Unity's overloaded ==
            // reports as null.
            _localised.RemoveAll(l => l == null || (l is UnityEngine.Object unityObject && unityObject == null));
            // A copy is iterated because a Localise callback that calls Register would otherwise
            // change the list during the foreach and throw.
            foreach (ILocalised localised in _localised.ToArray())
            {
                localised.Localise(translator);
            }

            OnLanguageChanged?.Invoke(translator);
        }

        private static Translator LoadTranslator(Localisation localisation, Translator fallback)
        {
            return new Translator(localisation.Language, GetCulture(localisation.CultureCode), LoadTable(localisation), fallback);
        }

        /// <summary>
        /// An empty or unknown culture code gives the invariant culture instead of an exception.
        /// </summary>
        private static CultureInfo GetCulture(string cultureCode)
        {
            if (string.IsNullOrEmpty(cultureCode))
            {
                return CultureInfo.InvariantCulture;
            }

            try
            {
                return CultureInfo.GetCultureInfo(cultureCode);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// A missing file gives an empty dictionary, so that language's translator has no entries
        /// of its own.
        /// </summary>
        private static Dictionary<string, string> LoadTable(Localisation localisation)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();

            string filename = localisation.Filename;
            if (string.IsNullOrEmpty(filename))
            {
                // Without a filename, the lower-cased enum name is used; for example,
                // SystemLanguage.German reads "german.txt".
                filename = localisation.Language.ToString().ToLowerInvariant();
            }

            // The extension check ignores case, so "english" and "english.TXT" both resolve
            // without doubling it.
            if (!filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                filename += ".txt";
            }

            string path = Path.Combine(Application.streamingAssetsPath, "Localisation", filename);
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[LocalisationManager] Language table not found: {path}");
                return entries;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                // Blank lines, and lines whose first non-space character is '#', are treated as
                // comments.
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                int separator = line.IndexOf(TableSeparator, StringComparison.Ordinal);
                // This skips lines with no separator, and lines where it sits at position 0, which
                // would give an empty key.
                if (separator <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, separator).Trim();
                // Only the first separator splits the line, so the text may itself contain " :: ".
                // Each two-character backslash-n sequence becomes a real line break.
                string text = line.Substring(separator + TableSeparator.Length).Trim().Replace("\\n", "\n");
                // A repeated key overwrites the earlier one, so the last line for a key wins.
                entries[key] = text;
            }

            return entries;
        }
    }
}
