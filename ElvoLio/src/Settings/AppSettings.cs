/*
 * Defines the settings tree that the application stores as one JSON document, and the static entry
 * point that loads and saves it. AppSettings is the root, and every section is created by its
 * property initializer, so a freshly constructed tree has no null sections and holds the defaults
 * shown. AppConfig.Current holds the shared instance: Initialize replaces it with the result of
 * SettingsManager.Load, and Save passes it to SettingsManager.Save. SettingsManager serializes
 * with System.Text.Json and passes the text to ProtectionLicenceAES along with a hardware
 * identifier. It falls back to a default AppSettings when the file is missing, when decryption
 * yields nothing, or when reading throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ElvoLio.Settings
{
    /// <summary>
    /// Holds display values next to usage totals. The counters start at zero, and no code in these
    /// classes changes them.
    /// </summary>
    public class ApiSettings
    {
        public string siteWeb { get; set; } = "https://editeur.example/";
        public string titre { get; set; } = "ElvoLio";
        public bool saveTypeWindows { get; set; } = false;

        public TimeSpan tempUtilisation { get; set; }
        public int nombreImpressions { get; set; }
        public TimeSpan tempsTotalImpression { get; set; } = TimeSpan.Zero;

        public int TotalTextes { get; set; }
        public int TotalDates { get; set; }
        public int TotalRectangles { get; set; }
        public int TotalEllipses { get; set; }
        public int TotalCodes { get; set; }
        public int TotalImages { get; set; }
        public int TotalTraits { get; set; }

        /// <summary>
        /// Starts empty, so a new instance can be looked up or added to without a null check. With
        /// default serializer options, loading assigns the stored dictionary through the setter.
        /// </summary>
        public Dictionary<string, StatsMachine> statistiquesParMachine { get; set; } = new Dictionary<string, StatsMachine>();
    }

    public class SessionProductionSaved
    {
        public string CheminFichierXprint { get; set; } = "";
        public string UrlExcel { get; set; } = "";
        /// <summary>
        /// System.Text.Json writes the integer keys as JSON property names in text form and parses
        /// them back to int on load.
        /// </summary>
        public Dictionary<int, string> FiltresSelectionnes { get; set; } = new Dictionary<int, string>();
        public string RechercheSerieGauche { get; set; } = "";
    }

    public class ProductionSettings
    {
        /// <summary>
        /// Each entry records a file path, a spreadsheet path, filters keyed by integer and a
        /// search string. DernierFichierActif is a separate string, and nothing here ties it to an
        /// entry in this list.
        /// </summary>
        public List<SessionProductionSaved> SessionsOuvertes { get; set; } = new List<SessionProductionSaved>();
        public string DernierFichierActif { get; set; } = "";
    }

    public class AlerteSettings
    {
        public bool dateWeekend { get; set; } = true;
    }

    public class FichierSettings
    {
        public string urlEXCEL { get; set; } = "";
        public string urlFichierConfig { get; set; } = "";
        /// <summary>
        /// Defaults to a semicolon. Because the field is a string, a separator of several
        /// characters is not rejected here.
        /// </summary>
        public string seprateurCSV { get; set; } = ";";
        public string urlFichierParDefaut { get; set; } = "";
        public string urlFichierSave { get; set; } = "";
        public string urlFichierMasque { get; set; } = "";
        public string motDePasseFichier { get; set; } = "";
    }

    /// <summary>
    /// The geometry and printer values are strings, not numbers, so they must be parsed before
    /// numeric use. Each one defaults to an empty string.
    /// </summary>
    public class FichierOuvertSettings
    {
        public string FichierRecent { get; set; } = "";
        public string MachineSelect { get; set; } = "";
        public string UrlFihcierOuvert { get; set; } = "";
        public string TitrePage { get; set; } = "";
        public string ReturnForme { get; set; } = "";
        public string ReturnAngle { get; set; } = "";

        // Paramètres de géométrie
        public string ReturnWidth { get; set; } = "";
        public string ReturnHeight { get; set; } = "";
        public string ReturnEspacementG { get; set; } = "";
        public string ReturnEspacementD { get; set; } = "";
        public string ReturnEspacementH { get; set; } = "";
        public string ReturnRotation { get; set; } = "";
        public string ReturnImprimante { get; set; } = "";
        public string ReturnImprimanteNom { get; set; } = "";
        public string ReturnNbEtiquette { get; set; } = "";
        public string ReturnInterEtiquette { get; set; } = "";
        public string MachineSelectID { get; set; } = "";
        /// <summary>
        /// This field is an int here, while the HD1 and HD2 sections store retard as a double.
        /// </summary>
        public int retard { get; set; }
    }

    /// <summary>
    /// Every sound flag except sons_Desactive starts true, and the default size is 768 by 152.
    /// </summary>
    public class MachineStampElecSettings
    {
        public int optionMolette { get; set; } = 1;
        public int intensite { get; set; } = 1;
        public int orientation { get; set; }
        public bool sons_Desactive { get; set; }
        public bool sons_Cartouche { get; set; } = true;
        public bool sons_Base { get; set; } = true;
        public bool sons_Piles { get; set; } = true;
        public bool son_FinDeCycle { get; set; } = true;
        public bool sons_Erreur { get; set; } = true;

        public double width { get; set; } = 768;
        public double height { get; set; } = 152;
        /// <summary>
        /// Defaults to 4 here, while every other section with a pannelActif field starts at 1.
        /// </summary>
        public double pannelActif { get; set; } = 4;
    }

    /// <summary>
    /// Has the same fields as MachineStampElecSettings plus impressionCouleurInverser, and differs
    /// in its size defaults (1004 by 308) and pannelActif.
    /// </summary>
    public class MachineStampElec25Settings
    {
        public int optionMolette { get; set; } = 1;
        public int intensite { get; set; } = 1;
        public int orientation { get; set; }
        public bool sons_Desactive { get; set; }
        public bool impressionCouleurInverser { get; set; }
        public bool sons_Cartouche { get; set; } = true;
        public bool sons_Base { get; set; } = true;
        public bool sons_Piles { get; set; } = true;
        public bool son_FinDeCycle { get; set; } = true;
        public bool sons_Erreur { get; set; } = true;

        public double width { get; set; } = 1004;
        public double height { get; set; } = 308;
        public double pannelActif { get; set; } = 1;
    }

    public class MachineHD1Settings
    {
        public double retard { get; set; }
        public bool impressionCouleurInverser { get; set; }
        public double width { get; set; } = 1400;
        public double height { get; set; } = 147;
        public double pannelActif { get; set; } = 1;
    }

    /// <summary>
    /// Matches MachineHD1Settings field for field, plus two string fields, msg_defaut and
    /// img_defaut, that default to empty.
    /// </summary>
    public class MachineHD2Settings
    {
        public double retard { get; set; }
        public bool impressionCouleurInverser { get; set; }
        public double width { get; set; } = 1400;
        public double height { get; set; } = 147;
        public double pannelActif { get; set; } = 1;
        public string msg_defaut { get; set; } = "";
        public string img_defaut { get; set; } = "";
    }

    public class MachineImprimanteSettings
    {
        public string forme { get; set; } = "Rectangle";
        /// <summary>
        /// Defaults to Arrondi, while the engraving, Srm20 and plotter sections default to
        /// Rectangulaire. These values are free strings, with no enum limiting them.
        /// </summary>
        public string angle { get; set; } = "Arrondi";
        public double width { get; set; } = 708.66;
        public double height { get; set; } = 236.22;
        public double espacementG { get; set; }
        public double espacementD { get; set; }
        public double espacementH { get; set; }
        public double interEtiquette { get; set; }
        /// <summary>
        /// Rotation is a string whose default is "0", unlike the numeric geometry fields beside it.
        /// </summary>
        public string rotation { get; set; } = "0";
        public double pannelActif { get; set; } = 1;
        public int nbEtiquette { get; set; } = 1;
        /// <summary>
        /// With its defaults, this section describes a single label, and etiquettesIdentiques
        /// starts true.
        /// </summary>
        public bool etiquettesIdentiques { get; set; } = true;
    }

    public class MachineEngravingSettings
    {
        public string forme { get; set; } = "Rectangle";
        public string angle { get; set; } = "Rectangulaire";
        public double width { get; set; } = 591;
        public double height { get; set; } = 591;
        public double pannelActif { get; set; } = 1;
        /// <summary>
        /// This is the only section where impressionCouleurInverser starts true. Every other
        /// section that has the field leaves it false.
        /// </summary>
        public bool impressionCouleurInverser { get; set; } = true;
    }

    public class MachineSrm20Settings
    {
        public string forme { get; set; } = "Rectangle";
        public string angle { get; set; } = "Rectangulaire";
        public double width { get; set; } = 2400;
        public double height { get; set; } = 1800;
        public double pannelActif { get; set; } = 1;
    }

    public class MachinePlotterSettings
    {
        public string forme { get; set; } = "Rectangle";
        public string angle { get; set; } = "Rectangulaire";
        public double width { get; set; } = 1417;
        public double height { get; set; } = 1417;
        public double pannelActif { get; set; } = 1;
    }

    public class MachineTTOSettings
    {
        public bool impressionCouleurInverser { get; set; }
        public double width { get; set; } = 1063;
        public double height { get; set; } = 626;
        public double pannelActif { get; set; } = 1;
    }

    public class MachineCameraSettings
    {
        public string ipCamera { get; set; } = "";
        /// <summary>
        /// The port is kept as a string, unlike PortTcp in ParametresConnexion, so loading does not
        /// range-check it.
        /// </summary>
        public string portCamera { get; set; } = "";
        public bool modeVisible { get; set; }
    }

    public class MachineTracaPaloxSettings
    {
        public string email { get; set; } = "";
        public string mdp { get; set; } = "";
        public string choixMenu { get; set; } = "";
    }

    public class MachineTracaBacSettings
    {
        public string email { get; set; } = "";
        public string mdp { get; set; } = "";
        public string choixMenu { get; set; } = "";
        /// <summary>
        /// All eight integer fields start at -1 rather than the int default of 0, so a stored 0 can
        /// be told apart from a value never assigned.
        /// </summary>
        public int allergene { get; set; } = -1;
        public int convive { get; set; } = -1;
        public int dateProd { get; set; } = -1;
        public int dlc { get; set; } = -1;
        public int plat { get; set; } = -1;
        public int quantite { get; set; } = -1;
        public int modeChauf { get; set; } = -1;
        public int tempsChauf { get; set; } = -1;
    }

    /// <summary>
    /// The defaults here are shared by every appearance element unless a section overrides them.
    /// </summary>
    public class ElementApparence
    {
        public double Taille { get; set; } = 10;
        public double Largeur { get; set; } = 10;
        public double Hauteur { get; set; } = 10;
        public string Police { get; set; } = "Arial";
        public string Couleur { get; set; } = "#000";
        public string CouleurFond { get; set; } = "Transparent";
        public string FormatCode { get; set; } = "QrCode";
    }

    public class ApparenceSettings
    {
        public ElementApparence Texte { get; set; } = new ElementApparence();
        public ElementApparence Code { get; set; } = new ElementApparence();
        public ElementApparence Rectangle { get; set; } = new ElementApparence();
        public ElementApparence Cercle { get; set; } = new ElementApparence();
        /// <summary>
        /// Each element gets its own instance, so editing one does not affect the others. Trait is
        /// the only one that overrides a default: it sets Hauteur to 1 and keeps the rest.
        /// </summary>
        public ElementApparence Trait { get; set; } = new ElementApparence { Hauteur = 1 };
    }

    // =========================================================================
    // MODULE DE CONNEXION MULTI-PROTOCOLE
    // =========================================================================
    public class ParametresConnexion
    {
        // État de recherche du matériel
        public bool EstInitialise { get; set; } = false;

        // Champs dynamiques selon le protocole de connexion choisi
        public string ProtocolePrincipal { get; set; } = "";
        /// <summary>
        /// The TCP and serial fields carry defaults whatever ProtocolePrincipal holds, so a value
        /// here does not by itself show which protocol is in use.
        /// </summary>
        public string AdresseIp { get; set; } = "";
        public int PortTcp { get; set; } = 9100;
        public string PortCom { get; set; } = "";
        public int BaudRate { get; set; } = 115200;

        // ZONE DE TRAVAIL D'UNE BUSE
        public double ZoneTravailX_mm { get; set; } = 0.0;
        /// <summary>
        /// The millimetre and pixel sizes sit side by side with no conversion between them in this
        /// class, so changing one pair leaves the other unchanged.
        /// </summary>
        public double ZoneTravailY_mm { get; set; } = 0.0;
        public double ZoneTravailX_px { get; set; } = 0.0;
        public double ZoneTravailY_px { get; set; } = 0.0;

        public bool monoCouleur { get; set; } = true;

        // Champs dédiés spécifiquement aux machines Bluetooth (MAC 12 hex)
        public string MacBluetooth { get; set; } = "";

        // Clés/Valeurs pour stocker les réglages additionnels (molette, intensité, orientation, rotation)
        public Dictionary<string, string> Reglages { get; set; } = new Dictionary<string, string>();
    }

    // =========================================================================
    // DESCRIPTION  : Classe de définition native d'une machine installée.
    // =========================================================================
    public class MachineConfig
    {
        public string IdUnique { get; set; } = "";
        public string NomMachine { get; set; } = "";
        public string Categorie { get; set; } = "";

        // SERIAL NUMBER MATERIEL : Empreinte matérielle stricte
        public string NumeroSerieMateriel { get; set; } = "";

        // Objet embarqué contenant tous les paramètres de réseau et protocoles spécifiques
        public ParametresConnexion Parametres { get; set; } = new ParametresConnexion();
    }

    // =========================================================================
    // LA CLASSE RACINE
    // =========================================================================
    public class AppSettings
    {
        public UiSettings Interface { get; set; } = new UiSettings();
        public ProprieterSettings Proprieter { get; set; } = new ProprieterSettings();
        public ProprieterListeSettings Liste { get; set; } = new ProprieterListeSettings();
        public ApparenceSettings Apparence { get; set; } = new ApparenceSettings();
        public ApiSettings Api { get; set; } = new ApiSettings();
        public AlerteSettings Alerte { get; set; } = new AlerteSettings();
        public FichierSettings Fichier { get; set; } = new FichierSettings();
        public FichierOuvertSettings Ouvert { get; set; } = new FichierOuvertSettings();
        public ProductionSettings Production { get; set; } = new ProductionSettings();

        // Liste dynamique des machines ajoutées par l'utilisateur
        public List<MachineConfig> MachinesInstallees { get; set; } = new List<MachineConfig>();

        // Paramètres spécifiques de chaque type de machine
        public MachineStampElecSettings Machine_StampElec { get; set; } = new MachineStampElecSettings();
        /// <summary>
        /// Each machine type has exactly one section here, however many MachinesInstallees entries
        /// there are.
        /// </summary>
        public MachineStampElec25Settings Machine_StampElec25 { get; set; } = new MachineStampElec25Settings();
        public MachineHD1Settings Machine_HD1 { get; set; } = new MachineHD1Settings();
        public MachineHD2Settings Machine_HD2 { get; set; } = new MachineHD2Settings();
        public MachineTTOSettings Machine_TTO { get; set; } = new MachineTTOSettings();
        public MachineCameraSettings Machine_Camera { get; set; } = new MachineCameraSettings();
        public MachineTracaPaloxSettings Machine_TracaPalox { get; set; } = new MachineTracaPaloxSettings();
        public MachineTracaBacSettings Machine_TracaBac { get; set; } = new MachineTracaBacSettings();
        
        public MachineImprimanteSettings Machine_Imprimante { get; set; } = new MachineImprimanteSettings();
        public MachineEngravingSettings Machine_Engraving { get; set; } = new MachineEngravingSettings();
        public MachineSrm20Settings Machine_Srm20 { get; set; } = new MachineSrm20Settings();
        public MachinePlotterSettings Machine_Plotter { get; set; } = new MachinePlotterSettings();
    }

    // =========================================================================
    // STATIC ACCESS
    // =========================================================================
    public static class AppConfig
    {
        /// <summary>
        /// Starts as a default tree, so reading Current before Initialize gives defaults rather
        /// than null. Initialize swaps the reference, so code still holding the old object keeps a
        /// copy that Save no longer writes.
        /// </summary>
        public static AppSettings Current { get; set; } = new AppSettings();

        public static void Initialize()
        {
            Current = SettingsManager.Load();
        }

        public static void Save()
        {
            // Writes whatever Current points to when called. SettingsManager.Save catches every
            // exception, so a failed write shows only in the trace output.
            SettingsManager.Save(Current);
        }
    }

    // =========================================================================
    // SETTINGS MANAGER
    // =========================================================================
    public static class SettingsManager
    {
        // RÉCUPÉRATION DE L'IDENTIFIANT MATÉRIEL SÉCURISÉ DU PC
        private static string ObtenirIdPcSecure()
        {
            // Save and Load both pass this value to ProtectionLicenceAES, so a file is always read
            // back with the identifier the reading computer produces. A new GenerationCodeUnique
            // is created on each call.
            return new ElvoLio.UI.Pages.GenerationCodeUnique().ObtenirSecureHardwareID();
        }

        private static string ObtenirCheminFichier()
        {
            // The folder comes from AssurerCreationDossierCoreSystem and the file name is fixed,
            // so every save and load uses the same path.
            return Path.Combine(ElvoLio.UI.Pages.ProtectionLicenceAES.AssurerCreationDossierCoreSystem(), "app_policy.lconfig");
        }

        /// <summary>
        /// Serializes with default System.Text.Json options, so property names are written exactly
        /// as declared and must be read back with the same case-sensitive options. Any exception,
        /// whether from the path, the identifier, serialization or the encrypted write, is caught
        /// and only traced, so callers cannot tell that a save failed.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            try
            {
                string chemin = ObtenirCheminFichier();
                string json = JsonSerializer.Serialize(settings);
                string guid = ObtenirIdPcSecure();
                
                // Sauvegarde chiffrée dans le fichier .lconfig
                ElvoLio.UI.Pages.ProtectionLicenceAES.SauvegarderLicenceUltraSecurisee(json, guid, chemin);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SETTINGS] Erreur sauvegarde chiffrée : {ex.Message}");
            }
        }

        /// <summary>
        /// There are three outcomes. A missing file yields defaults that are written at once, so
        /// the file exists next time. An empty decryption result or any exception copies the file
        /// to a .bak and returns defaults without saving them. Otherwise the decrypted JSON is
        /// deserialized.
        /// </summary>
        public static AppSettings Load()
        {
            string chemin = ObtenirCheminFichier();
            // File.Exists also returns false when the path cannot be accessed, which leads into
            // the default-and-save branch.
            if (!File.Exists(chemin))
            {
                AppSettings d = new AppSettings();
                // If this save fails, Save swallows the exception, so the defaults are still
                // returned.
                Save(d);
                return d;
            }

            try
            {
                string guid = ObtenirIdPcSecure();
                string json = ElvoLio.UI.Pages.ProtectionLicenceAES.LireLicenceUltraSecurisee(guid, chemin);
                
                if (string.IsNullOrEmpty(json))
                {
                    // Si l'identifiant ne correspond pas ou structure altérée : copie en sécurité .bak, RAZ simple
                    File.Copy(chemin, chemin + ".bak", true);
                    return new AppSettings();
                }

                // Deserialize returns null for the JSON literal null, hence the fallback. A
                // section absent from the stored JSON keeps its initializer default, and unknown
                // properties are ignored under default options.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SETTINGS] Erreur lecture chiffrée : {ex.Message}");
                // The second copy is wrapped on its own because the exception may have come from
                // file access. A failure here is ignored, and defaults are still returned.
                try { File.Copy(chemin, chemin + ".bak", true); } catch { }
                return new AppSettings();
            }
        }
    }
}
