/*
 * Holds the bindable view models for a stepper and machine cards, plus the label template model
 * and TemplateManager, which stores the template list as encrypted JSON in a .lconfig file. Every
 * read and write goes through ObtenirCheminFichierActif, which uses the configured path when one
 * is set and otherwise a fixed file under Control_Utils.MasqueDir. On first use, Load creates that
 * file from older files found by TenterMigrationAnciensFichiers, or else from the built-in
 * defaults. When the shared-password decryption throws, Load tries a machine-bound legacy read
 * before falling back to defaults. DeplacerOuLierFichierMasque points the configuration at a new
 * location, copying or creating the file there when it is absent.
 */
using ElvoLio.Controleur;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Media;

    namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// Display data for one stepper entry: its id, title and icon glyph, plus the brushes and font
    /// weight used to draw it.
    /// </summary>
    public class StepperItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public SolidColorBrush BackgroundBrush { get; set; }
        public SolidColorBrush BorderBrush { get; set; }
        public SolidColorBrush IconBrush { get; set; }
        public SolidColorBrush TextBrush { get; set; }
        public System.Windows.FontWeight FontWeight { get; set; }
    };

    /// <summary>
    /// Carte d'une machine du catalogue dans l'étape "Équipement" de W_Masque_Etiquette.
    /// TagId devient le Tag du bouton et revient comme nom de machine au clic.
    /// </summary>
    public class CarteMachineVirtuelle
    {
        public string TagId { get; set; } = "";
        public string Titre { get; set; } = "";
        public string Description { get; set; } = "";
        public string Fabricant { get; set; } = "";
        public string Icone { get; set; } = "";
        /// <summary>
        /// Typed as Brush rather than SolidColorBrush, so any brush kind can be assigned to these
        /// two.
        /// </summary>
        public Brush BackgroundBrush { get; set; }
        public Brush IconBrush { get; set; }
    }

    /// <summary>
    /// Modèle de masque d'étiquette enregistré par TemplateManager dans masques.lconfig : les noms
    /// des propriétés sont le format du fichier. Les valeurs sont le texte saisi dans l'assistant,
    /// dans l'unité de l'utilisateur.
    /// </summary>
    public class LabelTemplate
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Icon { get; set; } = "";
        /// <summary>"Rectangle", "Rond" ou "Continue".</summary>
        public string Forme { get; set; } = "";
        /// <summary>"Arrondi" ou "Rectangulaire".</summary>
        public string Angle { get; set; } = "";
        /// <summary>
        /// Kept as the typed text, such as "50" or "1.5"; nothing in this class parses or checks
        /// these values.
        /// </summary>
        public string Width { get; set; } = "";
        public string Height { get; set; } = "";
        /// <summary>"0" ou "90".</summary>
        public string Rotation { get; set; } = "";
        public string MargeTop { get; set; } = "";
        public string MargeLeft { get; set; } = "";
        public string MargeRight { get; set; } = "";
        /// <summary>
        /// In the defaults, single templates use MultiCount "1" with MultiGap "0", and the
        /// two-across pharmacy template uses "2" and "2".
        /// </summary>
        public string MultiCount { get; set; } = "";
        public string MultiGap { get; set; } = "";
        /// <summary>
        /// Vrai par défaut, pour que les fichiers enregistrés avant cette option se lisent comme
        /// des étiquettes identiques.
        /// </summary>
        public bool MultiIdentique { get; set; } = true;
    }

    /// <summary>
    /// Keeps no state of its own: the file path is recomputed from AppConfig.Current on every call,
    /// so changing urlFichierMasque redirects the very next Save or Load.
    /// </summary>
    public static class TemplateManager
    {
        private const string DefaultFileName = "masques.lconfig";
        /// <summary>
        /// Save and Load use this one password rather than the hardware ID used by the legacy
        /// format.
        /// </summary>
        private const string SharedEncryptionKey = "CHANGE_ME_SHARED_TEMPLATES_KEY";

        public static string ObtenirCheminParDefaut()
        {
            // A failure to create the folder is swallowed and the path is still returned; a later
            // write there then fails inside Save's catch.
            if (!Directory.Exists(Control_Utils.MasqueDir))
            {
                try { Directory.CreateDirectory(Control_Utils.MasqueDir); } catch { }
            }
            return Path.Combine(Control_Utils.MasqueDir, DefaultFileName);
        }

        public static string ObtenirCheminFichierActif()
        {
            // The null-conditional chain sends a missing configuration or Fichier section to the
            // default path.
            string? cheminPersonnalise = AppConfig.Current?.Fichier?.urlFichierMasque;

            if (!string.IsNullOrWhiteSpace(cheminPersonnalise))
            {
                // Ajout de l'extension ou nom de fichier si c'est juste un dossier
                if (Directory.Exists(cheminPersonnalise) || !Path.HasExtension(cheminPersonnalise))
                {
                    cheminPersonnalise = Path.Combine(cheminPersonnalise, DefaultFileName);
                }
                else if (!cheminPersonnalise.EndsWith(".lconfig", StringComparison.OrdinalIgnoreCase))
                {
                    cheminPersonnalise = Path.ChangeExtension(cheminPersonnalise, ".lconfig");
                }

                // Vérifier si le dossier parent existe, sinon créer
                string dossier = Path.GetDirectoryName(cheminPersonnalise);
                // Errors are ignored here, as in ObtenirCheminParDefaut.
                if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
                {
                    try { Directory.CreateDirectory(dossier); } catch { }
                }

                return cheminPersonnalise;
            }

            return ObtenirCheminParDefaut();
        }

        public static string DeplacerOuLierFichierMasque(string nouveauCheminChoisi)
        {
            // Load runs before the path changes, so the templates come from the old location, or
            // from migration or defaults, and Load may write a file there itself.
            string ancienChemin = ObtenirCheminFichierActif();
            var templates = Load(); // Charge les templates de l'ancien emplacement (sécurisé)

            // Assurer l'extension propre
            if (Directory.Exists(nouveauCheminChoisi) || !Path.HasExtension(nouveauCheminChoisi))
            {
                nouveauCheminChoisi = Path.Combine(nouveauCheminChoisi, DefaultFileName);
            }
            else if (!nouveauCheminChoisi.EndsWith(".lconfig", StringComparison.OrdinalIgnoreCase))
            {
                nouveauCheminChoisi = Path.ChangeExtension(nouveauCheminChoisi, ".lconfig");
            }

            string dossier = Path.GetDirectoryName(nouveauCheminChoisi);
            if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
            {
                Directory.CreateDirectory(dossier);
            }

            // Écrire les masques dans le nouveau répertoire
            if (!File.Exists(nouveauCheminChoisi))
            {
                if (File.Exists(ancienChemin))
                {
                    File.Copy(ancienChemin, nouveauCheminChoisi, true);
                }
                else
                {
                    // Si l'ancien n'existait pas non plus, on crée un fichier par défaut chiffré dans le nouveau chemin
                    AppConfig.Current.Fichier.urlFichierMasque = nouveauCheminChoisi; // On force le temporaire pour utiliser ObtenirCheminFichierActif()
                    Save(templates);
                }
            }

            // Enregistrer la nouvelle localisation
            AppConfig.Current.Fichier.urlFichierMasque = nouveauCheminChoisi;
            AppConfig.Save();
            
            return nouveauCheminChoisi;
        }

        /// <summary>
        /// Serializes the whole list, encrypts it with the shared password and replaces the file
        /// contents. Any error is only traced, so callers cannot tell whether the write succeeded.
        /// </summary>
        public static void Save(List<LabelTemplate> templates)
        {
            try
            {
                string filePath = ObtenirCheminFichierActif();
                string json = JsonSerializer.Serialize(templates);
                string chiffre = Control_Utils.ChiffrerAvecMotDePasse(json, SharedEncryptionKey);

                if (File.Exists(filePath))
                {
                    // Clears attributes such as read-only so that WriteAllText can overwrite the
                    // file.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                }
                File.WriteAllText(filePath, chiffre);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[TEMPLATES] Erreur sauvegarde .lconfig : " + ex.Message);
            }
        }

        /// <summary>
        /// Never returns null: each branch yields a loaded, migrated or default list.
        /// </summary>
        public static List<LabelTemplate> Load()
        {
            string filePath = ObtenirCheminFichierActif();
            
            // 1. Le fichier de masque lconfig actif n'existe pas encore
            if (!File.Exists(filePath))
            {
                // First use of this path: migrated or default data is saved at once, so the next
                // Load finds a file.
                var migrated = TenterMigrationAnciensFichiers();
                if (migrated != null)
                {
                    Save(migrated); // Crée le fichier .lconfig à partir des données migrées
                    return migrated;
                }

                // Sinon, initialiser aux valeurs par défaut
                var defaults = GetDefaultTemplates();
                Save(defaults);
                return defaults;
            }

            // 2. Le fichier existe, tenter de déchiffrer
            try
            {
                string chiffre = File.ReadAllText(filePath);
                string json = Control_Utils.DechiffrerAvecMotDePasse(chiffre, SharedEncryptionKey);
                
                // An empty decryption result skips the legacy attempt and ends in the defaults at
                // the bottom, without rewriting the file.
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonSerializer.Deserialize<List<LabelTemplate>>(json) ?? GetDefaultTemplates();
                }
            }
            catch
            {
                // 3. Échec du déchiffrement : tenter l'ancien format lié à la machine
                try
                {
                    // Reached when reading, decrypting or parsing throws; the file is then tried
                    // as the older format keyed to this machine's hardware ID, and on success it
                    // is rewritten with the shared password so later loads take the normal path.
                    string machineId = new GenerationCodeUnique().ObtenirSecureHardwareID();
                    string jsonLegacy = ProtectionLicenceAES.LireLicenceUltraSecurisee(machineId, filePath);
                    
                    if (!string.IsNullOrEmpty(jsonLegacy))
                    {
                        var legacyTemplates = JsonSerializer.Deserialize<List<LabelTemplate>>(jsonLegacy) ?? GetDefaultTemplates();
                        // Re-sauvegarder au format compatible
                        Save(legacyTemplates);
                        return legacyTemplates;
                    }
                }
                catch { }
            }

            // Defaults returned here are not saved, so the unreadable file stays on disk until the
            // next Save replaces it.
            return GetDefaultTemplates();
        }

        /// <summary>
        /// Checks two older locations in order and returns the first non-empty list, deleting that
        /// source file once it has been read. Returns null when neither yields templates, including
        /// when any step throws.
        /// </summary>
        private static List<LabelTemplate>? TenterMigrationAnciensFichiers()
        {
            try
            {
                // Ancien système en AES sécurisé
                string oldAesPath = Path.Combine(ProtectionLicenceAES.AssurerCreationDossierCoreSystem(), "lbl_templates.db");
                if (File.Exists(oldAesPath))
                {
                    string machineId = new GenerationCodeUnique().ObtenirSecureHardwareID();
                    string jsonLd = ProtectionLicenceAES.LireLicenceUltraSecurisee(machineId, oldAesPath);
                    if (!string.IsNullOrEmpty(jsonLd))
                    {
                        var list = JsonSerializer.Deserialize<List<LabelTemplate>>(jsonLd);
                        // An empty list counts as nothing found: the old file stays and the plain
                        // JSON location is tried next.
                        if (list != null && list.Count > 0)
                        {
                            try { File.Delete(oldAesPath); } catch { }
                            return list;
                        }
                    }
                }

                // Ancien format JSON clair
                string oldJsonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElvoLio", "templates_etiquettes.json");
                if (File.Exists(oldJsonPath))
                {
                    string json = File.ReadAllText(oldJsonPath);
                    var list = JsonSerializer.Deserialize<List<LabelTemplate>>(json);
                    if (list != null && list.Count > 0)
                    {
                        try { File.Delete(oldJsonPath); } catch { }
                        return list;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a new list on each call, so callers can change it without altering later
        /// defaults. Sizes match each description, such as Width 50 and Height 30 for 50x30mm, and
        /// MultiIdentique keeps its default of true.
        /// </summary>
        private static List<LabelTemplate> GetDefaultTemplates()
        {
            return new List<LabelTemplate>
            {
                new LabelTemplate { Name = "Code Barre Standard", Description = "50x30mm - Idéal EAN13", Icon = "\uE4F9", Forme = "Rectangle", Angle = "Arrondi", Width = "50", Height = "30", Rotation = "0", MargeTop = "2", MargeLeft = "1.5", MargeRight = "1.5", MultiCount = "1", MultiGap = "0" },
                new LabelTemplate { Name = "Expédition Colis A6", Description = "105x148mm - Colis transport", Icon = "\uE558", Forme = "Rectangle", Angle = "Rectangulaire", Width = "105", Height = "148", Rotation = "0", MargeTop = "3", MargeLeft = "2", MargeRight = "2", MultiCount = "1", MultiGap = "0" },
                new LabelTemplate { Name = "Macaron Promotion", Description = "Diamètre 40mm circulaire", Icon = "\uE8D1", Forme = "Rond", Angle = "Arrondi", Width = "40", Height = "40", Rotation = "0", MargeTop = "2", MargeLeft = "2", MargeRight = "2", MultiCount = "1", MultiGap = "0" },
                new LabelTemplate { Name = "Bandeau Câble", Description = "Rouleau continu 12mm", Icon = "\uE318", Forme = "Continue", Angle = "Rectangulaire", Width = "100", Height = "12", Rotation = "90", MargeTop = "0", MargeLeft = "0", MargeRight = "0", MultiCount = "1", MultiGap = "0" },
                new LabelTemplate { Name = "Double Pharmacie", Description = "2 de front 40x25mm", Icon = "\uE1D5", Forme = "Rectangle", Angle = "Arrondi", Width = "40", Height = "25", Rotation = "0", MargeTop = "2", MargeLeft = "1.5", MargeRight = "1.5", MultiCount = "2", MultiGap = "2" }
            };
        }
    }
}
