/*
 * Loads translated interface strings from a zipped language file into per-page dictionaries and
 * serves them by key, with bracketed fallbacks when a key is missing. Load fills the page map,
 * then raises the indexer change notification and LanguageChanged. The indexers, Get and
 * GetFromPage read that map, and Get starts from the page chosen by SetPage. Load_Liste reads the
 * separate list of available languages. A shared instance is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace ElvoLio.Controleur.Indispensable
{
    public class LanguageManager : INotifyPropertyChanged
    {
        private static LanguageManager _instance;
        public event Action LanguageChanged;
        /// <summary>
        /// Created lazily on first read; the constructor is public, so other instances with their
        /// own page maps can also exist.
        /// </summary>
        public static LanguageManager Instance => _instance ?? (_instance = new LanguageManager());
        private Gestion_Des_Logs logs = new Gestion_Des_Logs();
        /// <summary>
        /// Page key to (translation key to text), replaced wholesale by each Load call.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _pages = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Page consulted first by Get and by the one-key indexer; SetPage changes it.
        /// </summary>
        private string _currentPage = "Main";
        /// <summary>
        /// The constructor loads the preferred language at once. A missing config falls back to
        /// fr, and a failed load leaves every lookup on its bracket fallback.
        /// </summary>
        public LanguageManager()
        {
            // INITIALISATION AU DÉMARRAGE
            // On charge la préférence, ou 'fr' par défaut si la config n'est pas prête
            string langPref = ElvoLio.Settings.AppConfig.Current?.Interface?.choixLangue ?? "fr";
            Load(langPref);
        }

        public class LangueItem
        {
            public string Raccourci { get; set; }
            public string Nom { get; set; }
        }
        /// <summary>
        /// Searches the current page, then any page; a key found nowhere, such as "Ok", yields
        /// "[Ok]".
        /// </summary>
        public string this[string key] => Get(key);
        /// <summary>
        /// Searches only the given page, then that page's "default" entry.
        /// </summary>
        public string this[string pageKey, string key] => GetFromPage(pageKey, key);
        public void Load(string languageCode)
        {
            try
            {
                // Cleared first so pages from the previous language never mix with the new one.
                _pages.Clear();

                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                           "Langues",
                                           languageCode + ".lang");

                if (!File.Exists(path))
                    throw new FileNotFoundException("Fichier de langue introuvable : " + path);

                // The .lang file is read as a zip archive.
                using (var zip = ZipFile.OpenRead(path))
                {
                    // Only XML entries whose path has no folder separator count, so XML files in
                    // subfolders of the archive are ignored; exactly one must remain.
                    var xmlEntries = zip.Entries
                        .Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                                    && !e.FullName.Contains("/")) // zip_langue à la racine uniquement
                        .ToList();

                    // Both throws below are caught by this method's own catch, which logs a
                    // second, generic message.
                    if (xmlEntries.Count == 0)
                    {
                        logs.getReadLog("Erreur", "❌ Aucun fichier trouvé dans le fichier lang.");
                        throw new FileNotFoundException("Fichier de langue introuvable : " + path);
                    }

                    if (xmlEntries.Count > 1)
                    {
                        logs.getReadLog("Erreur", "❌ Plusieurs fichiers langue trouvés dans le fichier lang. Un seul est autorisé.");
                        throw new FileNotFoundException("❌ Plusieurs fichiers .xml langue trouvés dans le fichier lang.");
                    }

                    using (var stream = xmlEntries[0].Open())
                    {
                        var doc = XDocument.Load(stream);

                        foreach (var page in doc.Descendants("Page"))
                        {
                            // A Page without a key attribute is stored as "Default"; a later page
                            // with the same key replaces the earlier one.
                            string pageName = page.Attribute("key")?.Value ?? "Default";
                            var translations = new Dictionary<string, string>();

                            foreach (var tr in page.Descendants("Translation"))
                            {
                                // A Translation without a key is stored under the empty string.
                                string key = tr.Attribute("key")?.Value ?? "";
                                string value = tr.Value;

                                // Within one page the first occurrence of a key wins; later
                                // duplicates are ignored.
                                if (!translations.ContainsKey(key))
                                    translations[key] = value;
                            }

                            _pages[pageName] = translations;
                        }
                    }
                }

                // "Item[]" tells WPF bindings that every indexer value changed, so bound texts
                // refresh for the new language.
                OnPropertyChanged("Item[]");
                LanguageChanged?.Invoke();
            }
            catch
            {
                // Any failure ends here: the notifications above are not raised, so bound texts
                // are not told to refresh.
                logs.getReadLog("Erreur", "❌ Erreur lors de la récupération du fichier langue");
            }
        }
        /// <summary>
        /// Formats a page translation with string.Format, e.g. "Copie {0} sur {1}" with 2 and 5
        /// gives "Copie 2 sur 5".
        /// </summary>
        public string GetFormattedFromPage(string pageKey, string key, params object[] args)
        {
            string rawString = GetFromPage(pageKey, key);
            // Catches the "[Translation missing]" fallback, but also skips formatting for a real
            // translation that begins with "[".
            if (rawString.StartsWith("[")) return rawString; // Si la traduction manque, on renvoie la clé

            try
            {
                // A placeholder with no matching argument, such as {2} with only two args, throws
                // FormatException and lands in the catch.
                return string.Format(rawString, args);
            }
            catch
            {
                return rawString; // En cas d'erreur de formatage, on renvoie la chaîne brute
            }
        }
        /// <summary>
        /// Reads Langues/liste_langue.xml, turning each langue element into a LangueItem with its
        /// raccourci attribute as Raccourci and its text as Nom.
        /// </summary>
        public List<LangueItem> Load_Liste()
        {
            var liste = new List<LangueItem>();
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                           "Langues",
                                           "liste_langue.xml");

                if (!File.Exists(path))
                    throw new FileNotFoundException("Fichier de langue introuvable : " + path);

                var doc = XDocument.Load(path);

                // On cherche les balises <langue>
                foreach (var langue in doc.Descendants("langue"))
                {
                    // A missing attribute gives an empty Raccourci rather than skipping the entry.
                    string code = langue.Attribute("raccourci")?.Value ?? "";
                    string nom = langue.Value ?? "";

                    liste.Add(new LangueItem
                    {
                        Raccourci = code,
                        Nom = nom
                    });
                }
            }
            catch (Exception ex)
            {
                logs.getReadLog("Erreur", "❌ Erreur lors de la récupération du fichier langue : " + ex.Message);
            }
            // On any error, the items added before it are returned, possibly none.
            return liste;
        }
        public void SetPage(string pageKey)
        {
            // An unknown page, including any page requested while nothing is loaded, resets the
            // current page to "Main".
            if (_pages.ContainsKey(pageKey))
                _currentPage = pageKey;
            else
                _currentPage = "Main";
        }
        /// <summary>
        /// Unlike Get, never searches other pages.
        /// </summary>
        public string GetFromPage(string pageKey, string key)
        {
            // 1. Recherche Spécifique
            if (_pages.ContainsKey(pageKey) && _pages[pageKey].ContainsKey(key))
                return NormalizeText(_pages[pageKey][key]);

            // 2. Fallback sur Default (BasePage)
            if (_pages.ContainsKey(pageKey) && _pages[pageKey].ContainsKey("default"))
                return NormalizeText(_pages[pageKey]["default"]);

            // Same text for every missing key, unlike Get, which echoes the key.
            return "[Translation missing]";
        }
        public string Get(string key)
        {
            // 1. On cherche dans la page actuelle
            if (_pages.ContainsKey(_currentPage) && _pages[_currentPage].ContainsKey(key))
                return NormalizeText(_pages[_currentPage][key]);

            // 2. Fallback global : cherche dans toutes les pages
            foreach (var page in _pages.Values)
            {
                // Pages are visited in dictionary order, so when several pages define the key,
                // whichever comes first wins.
                if (page.ContainsKey(key))
                    return NormalizeText(page[key]);
            }

            return "[" + key + "]";
        }
        private string NormalizeText(string input)
        {
            // Null and empty pass through unchanged.
            if (string.IsNullOrEmpty(input)) return input;
            // Turns the two-character sequence backslash-n stored in the XML into a real line
            // break, so "A\nB" becomes two lines.
            return input.Replace("\\n", Environment.NewLine);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
