/*
 * Opens label files, switches between open documents shown as tabs, and closes them. A saved file
 * is either bare XML or an archive holding that XML plus images and a config file. OuvrirFichier
 * extracts the XML, checks any password, then has OuvrirFichierXmlAsync pick one MachineLayout and
 * rebuild each Panel on its canvas through the CreerElement* factories. Those factories also
 * refill the static association registries that the rest of the program reads. Before another
 * document becomes active, RangerOngletActuel moves the live canvas children, registries, counters
 * and config into a CacheOngletRAM keyed by document Id. ChargerOngletDepuisMemoire later puts
 * them back, or rebuilds the tab from its stored XML when no snapshot exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Variables = ElvoLio.Controleur.Variables;
using static ElvoLio.Controleur.Variables.AssociationManager;
using static ElvoLio.UI.Controles.Elements.Element_Texte;

namespace ElvoLio.UI.Controles.Main
{
    /// <summary>
    /// Has no instance state apart from the helper fields further down. Everything shared between
    /// tabs lives in the static dictionaries below and in the static registries of Variables and
    /// Elements. This is why a tab switch has to empty those registries and refill them in a fixed
    /// order.
    /// </summary>
    class Ouvrir_Fichier
    {
        /// <summary>
        /// Shortcut to the localisation singleton; every user-facing title and message in this
        /// class goes through GetFromPage or GetFormattedFromPage, with a French literal as
        /// fallback in a few places.
        /// </summary>
        private static Controleur.Indispensable.LanguageManager _lang => Controleur.Indispensable.LanguageManager.Instance;
        /// <summary>
        /// Flag for the document being handled right now. AnciensFichiersDocuments keeps one such
        /// value per document Id, and RangerOngletActuel and ChargerOngletDepuisMemoire copy it
        /// back and forth on tab switches. GenererXmlMemoire reads it to write version "0.7"
        /// instead of the current version.
        /// </summary>
        public static bool FichierActuelEstAncien { get; set; } = false;
        /// <summary>
        /// Stored password per document Id, kept as read from the file. Entered passwords are
        /// compared against utils.Decrypt of this value. An empty string means the document is not
        /// protected.
        /// </summary>
        public static Dictionary<string, string> MotsDePasseDocuments = new Dictionary<string, string>();
        /// <summary>
        /// Per-document answer to the old-version question. It is filled by OuvrirFichierXmlAsync,
        /// so reopening the same tab later reuses the answer instead of asking again.
        /// </summary>
        public static Dictionary<string, bool> AnciensFichiersDocuments = new Dictionary<string, bool>();

        public static Dictionary<string, string> listFichhierOuvert { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Snapshot of each parked tab, keyed by document Id. RangerOngletActuel writes an entry
        /// and replaces any earlier one. ChargerOngletDepuisMemoire prefers it over the stored XML,
        /// and FermerOnglet removes it.
        /// </summary>
        public static Dictionary<string, CacheOngletRAM> CacheVisuelOnglets = new Dictionary<string, CacheOngletRAM>();

        /// <summary>
        /// Holds everything one document owns while another tab is active: the live UI elements,
        /// canvas and machine settings, config and Excel paths, id counters and copies of every
        /// association registry. Restoring re-adds the same element instances, so the associations
        /// captured alongside them still point at the controls on screen.
        /// </summary>
        public class CacheOngletRAM
        {
            /// <summary>
            /// Children moved out of cv_Prog1 to cv_Prog4. They are the original objects, not
            /// clones, which is why the canvases are cleared right after copying: a WPF element can
            /// only belong to one panel at a time.
            /// </summary>
            public List<UIElement> Prog1 = new List<UIElement>();
            public List<UIElement> Prog2 = new List<UIElement>();
            public List<UIElement> Prog3 = new List<UIElement>();
            public List<UIElement> Prog4 = new List<UIElement>();

            /// <summary>
            /// Canvas size and label spacing of the printer settings at the moment of parking. A
            /// width or height of 0 tells ChargerOngletDepuisMemoire to leave the machine settings
            /// and canvas size untouched.
            /// </summary>
            public double CanvasWidth, CanvasHeight, EspacementG, EspacementD, EspacementH, InterEtiquette;
            public int Retard;
            public bool FichierEstAncienBackup;
            public string CheminSauvegardeBackup = "";
            public string MachineUID = "";
            public string MachineType = "";
            /// <summary>
            /// These defaults match the fallbacks RangerOngletActuel uses when a printer setting is
            /// null, so an empty snapshot restores the same shape values.
            /// </summary>
            public string Forme = "Rectangle", Angle = "Arrondi", Rotation = "0";
            public int NbEtiquette = 1;

            public string MotDePasseBackup = "";
            public string ConfigPathBackup = "";
            public string UrlExcelBackup = "";

            /// <summary>
            /// Contents of the drop-down list panel. ChargerOngletDepuisMemoire also uses its count
            /// to decide whether the list border is shown.
            /// </summary>
            public List<UIElement> ListesUI = new List<UIElement>();
            public List<W_Principal.CsvRow> DataOrigine = new List<W_Principal.CsvRow>();
            /// <summary>
            /// Copy of AssociationManagerColonne.AssociationsListeEtColonne. The tuple layout is
            /// taken over unchanged from that registry.
            /// </summary>
            public List<Tuple<ComboBox, int, string, string, string, string>> AssoListes = new List<Tuple<ComboBox, int, string, string, string, string>>();
            public List<Variables.AssociationManagerListe.LigneAssoc> LignesAssoc = new List<Variables.AssociationManagerListe.LigneAssoc>();
            public List<Variables.AssociationCoupe> CoupesIndividuelles = new List<Variables.AssociationCoupe>();

            /// <summary>
            /// Next-id counters for each element factory. Restoring them keeps new element names
            /// from colliding with those already on the restored canvases.
            /// </summary>
            public int IdTexte = 1, IdTexteDate = 1, IdRect = 1, IdEllipse = 1, IdCode = 1, IdImage = 1, IdTrait = 1;

            public List<Variables.AssociationBloquage.Bloquage> Bloquages = new List<Variables.AssociationBloquage.Bloquage>();
            public List<Variables.AssociationLimiteTexte.LimiteTexte> Limites = new List<Variables.AssociationLimiteTexte.LimiteTexte>();
            public List<Elements.AssociationDate> Dates = new List<Elements.AssociationDate>();
            public List<Variables.AssociationManager.AssociationCSVColonne> CsvColonnes = new List<Variables.AssociationManager.AssociationCSVColonne>();
            public List<Variables.AssociationManager.AssociationsDateVariable> DateVariables = new List<Variables.AssociationManager.AssociationsDateVariable>();
            public List<Variables.AssociationManager.AssociationListeDirecte> ListeDirectes = new List<Variables.AssociationManager.AssociationListeDirecte>();
            public List<Variables.AssociationManager.AssociationsSerie> Series = new List<Variables.AssociationManager.AssociationsSerie>();
            public List<Variables.AssociationManager.AssociationScan> Scans = new List<Variables.AssociationManager.AssociationScan>();
            public List<Variables.AssociationManager.AssociationFixe> Fixes = new List<Variables.AssociationManager.AssociationFixe>();
            public List<Variables.AssociationManager.AssociationElement> Elements = new List<Variables.AssociationManager.AssociationElement>();
            public List<Elements.AssociationManagerCode> Codes = new List<Elements.AssociationManagerCode>();
            public List<Variables.AssociationManagerRfid.AssociationRfid> Rfids = new List<Variables.AssociationManagerRfid.AssociationRfid>();
            public List<Variables.AssociationManager.AssociationNumero> Numeros = new List<Variables.AssociationManager.AssociationNumero>();
            public List<Variables.AssociationManager.AssociationRS232> RS232s = new List<Variables.AssociationManager.AssociationRS232>();
            public List<Variables.AssociationManager.AssociationEthernet> Ethernets = new List<Variables.AssociationManager.AssociationEthernet>();
            public List<Variables.AssociationManager.MultiVariable> MultiVars = new List<Variables.AssociationManager.MultiVariable>();
            public List<Variables.AssociationManager.sauvegarderDerniereValeur> SaveDerniereVar = new List<Variables.AssociationManager.sauvegarderDerniereValeur>();
            public List<Variables.AssociationManager.saveDerniereValeurElement> SaveDerniereElem = new List<Variables.AssociationManager.saveDerniereValeurElement>();
            public List<Elements.ElementTexteEnregistre> Textes = new List<Elements.ElementTexteEnregistre>();

            public List<Variables.AssociationGroupage.Groupement> Groupes = new List<Variables.AssociationGroupage.Groupement>();
            public List<Variables.AssociationManager.ouvertureTampon> Tampons = new List<Variables.AssociationManager.ouvertureTampon>();
            /// <summary>
            /// Group name to anchor string. This is a new dictionary, not a reference, so clearing
            /// AncragesDeGroupes after parking leaves the backup intact.
            /// </summary>
            public Dictionary<string, string> AncragesDeGroupesBackup = new Dictionary<string, string>();
            /// <summary>
            /// Pairs each grid with its anchor point. Only grids that had a non-null parent at
            /// parking time are kept.
            /// </summary>
            public List<Tuple<Grid, Elements.PointAncrage>> AncragesIndividuels = new List<Tuple<Grid, Elements.PointAncrage>>();
            /// <summary>
            /// Copy of the window's per-category layout XML. Copying it matters because
            /// GenererXmlMemoire and the open path clear the window's own dictionary.
            /// </summary>
            public Dictionary<string, string> LayoutsEnMemoire = new Dictionary<string, string>();
        }

        /// <summary>
        /// Parks the active tab. It autosaves, fills a CacheOngletRAM and writes the regenerated
        /// XML to the temp path. It then detaches canvas children, copies and clears every
        /// registry, moves config.config aside and closes the serial and network connections.
        /// Callers must run it while the old document is still DocumentActif, because the snapshot
        /// is stored under that document's Id.
        /// </summary>
        public static void RangerOngletActuel(W_Principal mainWindow)
        {
            // With no active document there is no Id to store a snapshot under, so nothing is
            // parked or cleared.
            Gestion.DocumentState? docActif = Gestion.DocumentManager.DocumentActif;
            if (docActif == null) return;

            // The autosave runs before anything is detached, while the canvases still show the
            // document.
            new C_Sauvegarde().sauvegardeAutomatique();
            var cache = new CacheOngletRAM();

            // The saved path is kept so ChargerOngletDepuisMemoire can put it back into
            // document.CheminDefinitif and into the open-file setting.
            cache.CheminSauvegardeBackup = docActif.CheminDefinitif ?? "";

            // Resolution order: the password already recorded for this document, else the password
            // in the app config, else empty. Writing the result back into MotsDePasseDocuments
            // means the document always has an entry after parking, which BasculerVersDocument
            // checks when the tab is selected again.
            string mdpActuel = "";
            if (MotsDePasseDocuments.ContainsKey(docActif.Id)) mdpActuel = MotsDePasseDocuments[docActif.Id];
            else if (!string.IsNullOrEmpty(Settings.AppConfig.Current.Fichier.motDePasseFichier)) mdpActuel = Settings.AppConfig.Current.Fichier.motDePasseFichier;

            cache.MotDePasseBackup = mdpActuel;
            // The per-document old-file flag wins. The global flag is used only for a document
            // that never went through OuvrirFichierXmlAsync's version check.
            MotsDePasseDocuments[docActif.Id] = mdpActuel; if (AnciensFichiersDocuments.ContainsKey(docActif.Id)) cache.FichierEstAncienBackup = AnciensFichiersDocuments[docActif.Id];
            else cache.FichierEstAncienBackup = FichierActuelEstAncien;

            // An explicitly set Width is preferred. When it is NaN (unset) or not positive, the
            // laid-out ActualWidth is used instead. Example: Width unset and the canvas rendered
            // 400 wide gives CanvasWidth 400. Height follows the same rule.
            if (mainWindow.cv_Prog1 != null)
            {
                double w = !double.IsNaN(mainWindow.cv_Prog1.Width) && mainWindow.cv_Prog1.Width > 0 ? mainWindow.cv_Prog1.Width : mainWindow.cv_Prog1.ActualWidth;
                double h = !double.IsNaN(mainWindow.cv_Prog1.Height) && mainWindow.cv_Prog1.Height > 0 ? mainWindow.cv_Prog1.Height : mainWindow.cv_Prog1.ActualHeight;
                cache.CanvasWidth = w; cache.CanvasHeight = h;
            }
            cache.MachineUID = mainWindow.ActiveMachine?.IdUnique ?? "";
            cache.MachineType = Settings.AppConfig.Current.Ouvert.MachineSelect ?? "";
            cache.Retard = Settings.AppConfig.Current.Ouvert.retard;

            // The shape and spacing values come only from the printer settings. Other machines
            // restore just the width, height and delay from the snapshot.
            var set = Settings.AppConfig.Current.Machine_Imprimante;
            if (set != null)
            {
                cache.Forme = set.forme ?? "Rectangle"; cache.Angle = set.angle ?? "Arrondi"; cache.Rotation = set.rotation ?? "0";
                cache.EspacementG = set.espacementG; cache.EspacementD = set.espacementD; cache.EspacementH = set.espacementH;
                cache.NbEtiquette = set.nbEtiquette; cache.InterEtiquette = set.interEtiquette;
            }

            // The XML must be generated before the children are cleared below, because
            // GenererXmlMemoire serialises whatever is on the canvases right now.
            docActif.MemoryXML = GenererXmlMemoire(mainWindow);

            // A copy on disk at the document's temp path; a failed write is ignored so parking
            // still completes.
            try { System.IO.File.WriteAllText(docActif.CheminTemporaire, docActif.MemoryXML); }
            catch { }

            // The list is copied before Clear. Clearing detaches the elements so they can be added
            // back to the same canvas later without a parent conflict.
            if (mainWindow.cv_Prog1 != null) { cache.Prog1 = mainWindow.cv_Prog1.Children.Cast<UIElement>().ToList(); mainWindow.cv_Prog1.Children.Clear(); }
            if (mainWindow.cv_Prog2 != null) { cache.Prog2 = mainWindow.cv_Prog2.Children.Cast<UIElement>().ToList(); mainWindow.cv_Prog2.Children.Clear(); }
            if (mainWindow.cv_Prog3 != null) { cache.Prog3 = mainWindow.cv_Prog3.Children.Cast<UIElement>().ToList(); mainWindow.cv_Prog3.Children.Clear(); }
            if (mainWindow.cv_Prog4 != null) { cache.Prog4 = mainWindow.cv_Prog4.Children.Cast<UIElement>().ToList(); mainWindow.cv_Prog4.Children.Clear(); }

            cache.UrlExcelBackup = Settings.AppConfig.Current.Fichier.urlEXCEL;
            // The list controls get the same move-then-clear treatment as the canvas children.
            if (mainWindow.st_Parent_Liste != null) { cache.ListesUI = mainWindow.st_Parent_Liste.Children.Cast<UIElement>().ToList(); mainWindow.st_Parent_Liste.Children.Clear(); }

            // ToList makes a separate list, so the mainWindow.dataOrigine.Clear() at the end does
            // not empty the snapshot.
            cache.DataOrigine = mainWindow.dataOrigine.ToList();
            // AddRange copies the entries. The live registries can then be cleared while the
            // snapshot keeps its own references to the same objects.
            cache.AssoListes.AddRange(Variables.AssociationManagerColonne.AssociationsListeEtColonne);
            cache.LignesAssoc.AddRange(Variables.AssociationManagerListe.AssociationsColonnePosition);

            // The current document's config.config is copied to a temp file named after the
            // document Id, then deleted. The next document therefore starts without it. Example:
            // Id "a1" is saved as ElvoLio_Config_a1.config in the temp folder. Copy overwrites an
            // older backup of the same document.
            string configPathActuel = System.IO.Path.Combine(Controleur.Indispensable.Control_Utils.configDir ?? "", "config.config");
            if (System.IO.File.Exists(configPathActuel))
            {
                string tempConfigBackup = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"ElvoLio_Config_{docActif.Id}.config");
                System.IO.File.Copy(configPathActuel, tempConfigBackup, true);
                cache.ConfigPathBackup = tempConfigBackup;

                try { System.IO.File.Delete(configPathActuel); }
                catch { }
            }

            // The counters are saved as they are now, not recomputed. The line-element singleton
            // may be null, in which case the snapshot keeps its default of 1.
            cache.IdTexte = Elements.Element_Texte.Instance.id_Texte; cache.IdTexteDate = Elements.Element_Texte.Instance.id_Texte_Date;
            cache.IdRect = Elements.Element_Rectangle.Instance.id_Rectangle; cache.IdEllipse = Elements.Element_Ellipse.Instance.id_Ellipse;
            cache.IdCode = Elements.Element_Code.Instance.id_Code; cache.IdImage = Elements.Element_Image.Instance.id_Image;
            if (Elements.Element_Trait.Instance != null) cache.IdTrait = Elements.Element_Trait.Instance.id_Trait;

            // Each registry is copied into the snapshot here and emptied further down. The two
            // blocks must list the same registries, or a registry would either leak into the next
            // tab or be lost.
            cache.Bloquages.AddRange(Variables.AssociationBloquage.AssociationsBloquageElem);
            cache.Limites.AddRange(Variables.AssociationLimiteTexte.AssociationsLimite);
            cache.Dates.AddRange(Elements.AssociationDate.AssociationsByDate);
            cache.CsvColonnes.AddRange(AssociationByCSVColonne);
            cache.DateVariables.AddRange(AssociationsByDateVariable);
            cache.ListeDirectes.AddRange(AssociationByListeDirecte);
            cache.Series.AddRange(AssociationsBySerie);
            cache.Scans.AddRange(AssociationsByScan);
            cache.Fixes.AddRange(AssociationByFixe);
            cache.Elements.AddRange(AssociationElements);
            cache.Codes.AddRange(Elements.AssociationManagerCode.AssociationsCode);
            cache.Rfids.AddRange(Variables.AssociationManagerRfid.AssociationsRfid);
            cache.Numeros.AddRange(AssociationsByNumero);
            cache.RS232s.AddRange(AssociationsByRS232);
            cache.Ethernets.AddRange(AssociationsByEthernet);
            cache.MultiVars.AddRange(MultiVariables);
            cache.SaveDerniereVar.AddRange(saveDerniereValeurDuneVariable);
            cache.SaveDerniereElem.AddRange(saveDerniereValeurDunElement);
            cache.Textes.AddRange(Elements.ElementTexteEnregistre.TousLesElements);
            cache.Groupes.AddRange(Variables.AssociationGroupage.AssociationsGroupes);
            cache.Tampons.AddRange(ouvertureTampons);
            // New dictionary instance, so the clear of AncragesDeGroupes below does not affect it.
            cache.AncragesDeGroupesBackup = new Dictionary<string, string>(Variables.AssociationGroupage.AncragesDeGroupes);

            // Only anchors bound to a grid are kept. They come back through GetOuCreer, which
            // looks up the grid again on restore.
            foreach (var ancrage in Elements.AssociationAncrage.AssociationsAncrage)
                if (ancrage.GridParent != null) cache.AncragesIndividuels.Add(new Tuple<Grid, Elements.PointAncrage>(ancrage.GridParent, ancrage.Ancrage));

            // 🎯 SAUVEGARDE RAM : Empêche la perte des découpes individuelles
            foreach (var coupe in Variables.AssociationCoupe.AssociationsCoupe)
            {
                // Cut settings are kept only when bound to a grid, and Contains skips an object
                // that is already in the list.
                if (coupe.GridParent != null && !cache.CoupesIndividuelles.Contains(coupe)) cache.CoupesIndividuelles.Add(coupe);
            }

            // Must happen after GenererXmlMemoire, which rebuilt LayoutsEnMemoire to hold only the
            // current category.
            cache.LayoutsEnMemoire = new Dictionary<string, string>(mainWindow.LayoutsEnMemoire);

            // The indexer replaces any earlier snapshot for the same document.
            CacheVisuelOnglets[docActif.Id] = cache;

            // Ports are closed while parked and reopened by ChargerOngletDepuisMemoire after the
            // registries are refilled.
            Variables.GestionRS232.Instance.CloseAllSerialPorts();
            Variables.GestionEthernet.Instance.CloseAllEthernetClients();

            // Empties the global registries so the next document loaded starts from nothing.
            // AssociationManager's own lists are emptied through getClearLesClass.
            Variables.AssociationBloquage.AssociationsBloquageElem.Clear();
            Variables.AssociationLimiteTexte.AssociationsLimite.Clear();
            Elements.AssociationDate.AssociationsByDate.Clear();
            Variables.AssociationManager.getClearLesClass();
            Elements.AssociationManagerCode.AssociationsCode.Clear();
            Variables.AssociationManagerRfid.AssociationsRfid.Clear();
            Elements.ElementTexteEnregistre.TousLesElements.Clear();
            Variables.AssociationGroupage.AssociationsGroupes.Clear();
            Variables.AssociationManager.ouvertureTampons.Clear();
            Variables.AssociationManagerColonne.AssociationsListeEtColonne.Clear();
            Variables.AssociationManagerListe.AssociationsColonnePosition.Clear();
            Variables.AssociationGroupage.AncragesDeGroupes.Clear();
            Elements.AssociationAncrage.AssociationsAncrage.Clear();
            Variables.AssociationCoupe.AssociationsCoupe.Clear();
            // The window-level data and layouts are cleared last, after both have been copied into
            // the snapshot above.
            mainWindow.dataOrigine.Clear();
            mainWindow.LayoutsEnMemoire.Clear();
        }

        /// <summary>
        /// Serialises the active canvases into one Sauvegarde XML string. The root carries version,
        /// Excel path, password and last machine UID, followed by one MachineLayout per entry in
        /// LayoutsEnMemoire. As a side effect it rebuilds mainWindow.LayoutsEnMemoire to hold only
        /// the current machine's category.
        /// </summary>
        public static string GenererXmlMemoire(W_Principal mainWindow)
        {
            C_Sauvegarde sauver = new C_Sauvegarde();

            // The printer category and a single panel are the defaults when neither the active
            // machine nor the selected machine string says otherwise.
            string nomSauvegarde = "Imprimante"; bool isMultiple = false;

            // --- LE BOULIER INTELLIGENT ---
            if (mainWindow.ActiveMachine != null)
            {
                // With a live machine, the category comes from MachineFactory. Exactly two
                // internal models are treated as multi-panel, which saves all four canvases
                // instead of only the first.
                nomSauvegarde = Controleur.Machines.MachineFactory.ObtenirGroupeSauvegarde(mainWindow.ActiveMachine.Nom);
                var modele = Controleur.Machines.MachineFactory.IdentifierModele(mainWindow.ActiveMachine.Nom);
                isMultiple = (modele == Controleur.Machines.ModeleInterne.StampElec_970 || modele == Controleur.Machines.ModeleInterne.StampElec_1025);
            }
            else
            {
                // Without an active machine, the selected-machine string is mapped to a category
                // by equality or substring. A string containing "Gravure" shares the engraving
                // category, and only the stamp family sets isMultiple. Any other value keeps the
                // printer defaults.
                string machineAct = Settings.AppConfig.Current.Ouvert.MachineSelect ?? "";
                if (machineAct == "HD1") nomSauvegarde = "HD1";
                else if (machineAct == "PHD") nomSauvegarde = "PHD";
                else if (machineAct == "MPX" || machineAct.Contains("Gravure")) nomSauvegarde = "MPX";
                else if (machineAct.Contains("Stamp") || machineAct == "StampElec")
                {
                    nomSauvegarde = "StampElec_970"; isMultiple = true;
                }
            }

            // On recrée le dossier mémoire en partant de zéro.
            // Cela empêche les vieux panels (comme le traceur coupé via RemiseAZero) de ressusciter silencieusement en XML.
            mainWindow.LayoutsEnMemoire.Clear();

            // Nothing is stored when the first canvas is missing, and then the result has no
            // MachineLayout at all. Because the dictionary was just cleared, the output holds at
            // most one MachineLayout.
            if (mainWindow.cv_Prog1 != null)
            {
                var panels = new List<XElement>();
                // Multi-panel machines save up to four Panel elements in canvas order; every other
                // machine saves only cv_Prog1.
                if (isMultiple)
                {
                    if (mainWindow.cv_Prog1 != null) panels.Add(sauver.GenererXmlPanel(mainWindow.cv_Prog1));
                    if (mainWindow.cv_Prog2 != null) panels.Add(sauver.GenererXmlPanel(mainWindow.cv_Prog2));
                    if (mainWindow.cv_Prog3 != null) panels.Add(sauver.GenererXmlPanel(mainWindow.cv_Prog3));
                    if (mainWindow.cv_Prog4 != null) panels.Add(sauver.GenererXmlPanel(mainWindow.cv_Prog4));
                }
                else
                    panels.Add(sauver.GenererXmlPanel(mainWindow.cv_Prog1));

                // The panels are concatenated with no enclosing element. That is why every reader
                // of LayoutsEnMemoire wraps the value in a temporary Root element before parsing.
                mainWindow.LayoutsEnMemoire[nomSauvegarde] = string.Join("", panels.Select(p => p.ToString()));
            }

            // Same password lookup as RangerOngletActuel: the per-document entry first, else the
            // app config value, else empty.
            string mdpActuel = "";
            var docActif = Gestion.DocumentManager.DocumentActif;
            if (docActif != null && MotsDePasseDocuments.ContainsKey(docActif.Id))
                mdpActuel = MotsDePasseDocuments[docActif.Id];
            else
                mdpActuel = Settings.AppConfig.Current.Fichier.motDePasseFichier ?? "";

            // The per-document old-file answer overrides the global flag. An old file is written
            // as "0.7", so the version question in OuvrirFichierXmlAsync can come up again on the
            // next open.
            bool isAncien = (docActif != null && AnciensFichiersDocuments.ContainsKey(docActif.Id)) ? AnciensFichiersDocuments[docActif.Id] : FichierActuelEstAncien;
            // Version written into the file: "0.7" for a document kept in old format, otherwise
            // versionSave, or "1.0" when that is null.
            string v = !isAncien ? (Controleur.Indispensable.Control_Utils.versionSave ?? "1.0") : "0.7";

            // Root attributes read back elsewhere in this class: Password and Excel by
            // OuvrirFichier, LastMachineUID by the machine-selection methods, version by
            // OuvrirFichierXmlAsync.
            XElement projetXml = new XElement("Sauvegarde",
                new XAttribute("version", v),
                new XAttribute("editeur", "CalleLin"),
                new XAttribute("Excel", Settings.AppConfig.Current.Fichier.urlEXCEL ?? ""),
                new XAttribute("Password", mdpActuel),
                new XAttribute("LastMachineUID", mainWindow.ActiveMachine?.IdUnique ?? ""));

            // Empty layout strings are skipped. Each other string is parsed inside a Root wrapper
            // and its Panel children moved under a MachineLayout tagged with the category key.
            foreach (var item in mainWindow.LayoutsEnMemoire)
            {
                if (!string.IsNullOrEmpty(item.Value))
                {
                    try
                    {
                        // A layout that fails to parse is reported on the console and left out, so
                        // the rest of the file is still produced.
                        XElement layoutPart = XElement.Parse("<Root>" + item.Value + "</Root>");
                        projetXml.Add(new XElement("MachineLayout",
                            new XAttribute("Categorie", item.Key),
                            layoutPart.Elements()));
                    }
                    catch (Exception ex) { Console.WriteLine("Erreur de parsing de la RAM : " + ex.Message); }
                }
            }
            return projetXml.ToString();
        }

        /// <summary>
        /// Resets each element id counter to one above the highest trailing number found among the
        /// element names on all four canvases. It runs after loading, so names created afterwards
        /// do not collide with loaded ones.
        /// </summary>
        public static void RecalculerCompteursID(W_Principal mainWindow)
        {
            // All maxima start at 0, so a type with no matching element gets its counter reset to
            // 1.
            int maxTexte = 0, maxTexteDate = 0, maxRect = 0, maxEllipse = 0, maxCode = 0, maxImage = 0, maxTrait = 0;

            // Only names with an underscore and a numeric last segment count. Example:
            // "Rectangle_4" splits into "Rectangle" and "4", raising maxRect to 4. "Rectangle4"
            // has no underscore and is ignored. The tests are case-sensitive substring checks,
            // tried in order, so a name containing "Text" counts as text even if it also contains
            // "Code".
            void CheckName(string name)
            {
                if (string.IsNullOrEmpty(name)) return;
                string[] parts = name.Split('_');
                if (parts.Length > 1 && int.TryParse(parts.Last(), out int id))
                {
                    // Les textes dont le nom contient date, Date, Calendrier ou titre_9 ont leur propre compteur (id_Texte_Date), ce qui évite d'écraser les champs calendrier à l'ouverture
                    if ((name.Contains("texte") || name.Contains("Text")))
                    {
                        if (name.Contains("date") || name.Contains("Date") || name.Contains("Calendrier") || name.Contains("titre_9")) maxTexteDate = Math.Max(maxTexteDate, id);
                        else maxTexte = Math.Max(maxTexte, id);
                    }
                    else if (name.Contains("rectangle") || name.Contains("Rectangle")) maxRect = Math.Max(maxRect, id);
                    else if (name.Contains("cercle") || name.Contains("Ellipse") || name.Contains("Ovale")) maxEllipse = Math.Max(maxEllipse, id);
                    else if (name.Contains("Code"))
                    {
                        maxCode = Math.Max(maxCode, id);
                    }
                    else if (name.Contains("image") || name.Contains("Image")) maxImage = Math.Max(maxImage, id);
                    else if (name.Contains("trait") || name.Contains("Trait") || name.StartsWith("T_")) maxTrait = Math.Max(maxTrait, id);
                }
            }

            // FindChildren goes through each canvas's descendants, so named children inside the
            // element grids are checked along with the grids themselves.
            var utilsR = new Controleur.Indispensable.Control_Utils();
            Canvas?[] allCanvases = { mainWindow.cv_Prog1, mainWindow.cv_Prog2, mainWindow.cv_Prog3, mainWindow.cv_Prog4 };
            foreach (var canvas in allCanvases)
            {
                if (canvas != null)
                {
                    foreach (var child in utilsR.FindChildren<FrameworkElement>(canvas)) CheckName(child.Name);
                }
            }

            // The counters are overwritten, not raised with Math.Max. After an empty load they
            // fall back to 1 even if the factories had bumped them higher during loading.
            Elements.Element_Texte.Instance.id_Texte = maxTexte + 1;
            Elements.Element_Texte.Instance.id_Texte_Date = maxTexteDate + 1;
            Elements.Element_Rectangle.Instance.id_Rectangle = maxRect + 1;
            Elements.Element_Ellipse.Instance.id_Ellipse = maxEllipse + 1;
            Elements.Element_Code.Instance.id_Code = maxCode + 1;
            Elements.Element_Image.Instance.id_Image = maxImage + 1;
            if (Elements.Element_Trait.Instance != null) Elements.Element_Trait.Instance.id_Trait = maxTrait + 1;
        }

        /// <summary>
        /// Applies a file's machine and canvas size without loading its elements. It selects the
        /// connected machine whose UID matches LastMachineUID, reads the size of the first panel,
        /// applies it to all four canvases and writes it into the settings of the machine named by
        /// the panel. Any exception stops the method silently, leaving whatever was already
        /// applied.
        /// </summary>
        public static void RestaurerContexteFichier(W_Principal mainWindow, string xmlContent)
        {
            // An empty string has no root to read, so the method returns before parsing.
            if (string.IsNullOrEmpty(xmlContent)) return;
            try
            {
                // The root and panel are found with Descendants, so they are located whether they
                // sit at top level or inside MachineLayout wrappers.
                XDocument xdoc = XDocument.Parse(xmlContent);
                var rootSauvegarde = xdoc.Descendants("Sauvegarde").FirstOrDefault();
                string lastMachineUID = rootSauvegarde?.Attribute("LastMachineUID")?.Value ?? "";

                // 🎯 1. ON BASCULE SUR LA MACHINE EXACTE (L'imprimante réelle connectée par l'utilisateur)
                if (!string.IsNullOrEmpty(lastMachineUID) && mainWindow.MachinesConnectees != null)
                {
                    // A saved UID with no matching connected machine leaves the active machine as
                    // it is.
                    var machineTrouvee = mainWindow.MachinesConnectees.FirstOrDefault(m => m.IdUnique == lastMachineUID);
                    if (machineTrouvee != null)
                    {
                        // On ne déclenche le changement que si on est sur une autre machine
                        if (mainWindow.ActiveMachine?.IdUnique != lastMachineUID)
                        {
                            // IsChangingMachineOrFile is raised only for the assignment and
                            // lowered right after it.
                            mainWindow.IsChangingMachineOrFile = true;
                            mainWindow.ActiveMachine = machineTrouvee;
                            mainWindow.IsChangingMachineOrFile = false;
                        }
                    }
                }

                // 🎯 2. RESTAURATION 1 : LA TAILLE
                var panel = xdoc.Descendants("Panel").FirstOrDefault(p => p.Attribute("Name")?.Value == "cv_Prog1" || p.Attribute("Name")?.Value == "pa_Prog1");
                // The first panel named cv_Prog1, or the older name pa_Prog1, decides the size.
                // Without such a panel nothing is resized or saved.
                if (panel != null)
                {
                    var utils = new Controleur.Indispensable.Control_Utils();
                    string widthStr = panel.Attribute("Width")?.Value;
                    // Height is read from the attribute spelled "Heigth" first, then from
                    // "Height", so files written with either name are accepted.
                    string heightStr = panel.Attribute("Heigth")?.Value ?? panel.Attribute("Height")?.Value;

                    // Both values are in file units. Commas become dots and parsing uses the
                    // invariant culture, so "85,5" reads as 85.5. Blank or "NaN" leaves 0, which
                    // blocks every later write of that dimension.
                    double origWPx = 0, origHPx = 0;
                    if (!string.IsNullOrWhiteSpace(widthStr) && widthStr != "NaN")
                        double.TryParse(widthStr.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out origWPx);
                    if (!string.IsNullOrWhiteSpace(heightStr) && heightStr != "NaN")
                        double.TryParse(heightStr.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out origHPx);

                    // 🎯 Conversion propre via la fonction globale
                    double origW = origWPx > 0 ? utils.convertirAuFormatUtilisateur(origWPx) : 0;
                    // Only positive sizes go through convertirAuFormatUtilisateur; a 0 stays 0 and
                    // is skipped by every later check.
                    double origH = origHPx > 0 ? utils.convertirAuFormatUtilisateur(origHPx) : 0;

                    // Application visuelle
                    if (origW > 0) { if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.Width = origW; if (mainWindow.cv_Prog2 != null) mainWindow.cv_Prog2.Width = origW; if (mainWindow.cv_Prog3 != null) mainWindow.cv_Prog3.Width = origW; if (mainWindow.cv_Prog4 != null) mainWindow.cv_Prog4.Width = origW; }
                    // The same converted size goes to all four canvases, so multi-panel layouts
                    // keep matching dimensions.
                    if (origH > 0) { if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.Height = origH; if (mainWindow.cv_Prog2 != null) mainWindow.cv_Prog2.Height = origH; if (mainWindow.cv_Prog3 != null) mainWindow.cv_Prog3.Height = origH; if (mainWindow.cv_Prog4 != null) mainWindow.cv_Prog4.Height = origH; }

                    // Sauvegarde dans la config selon la machine du fichier
                    string machineNom = panel.Attribute("Machine")?.Value ?? "Imprimante";
                    // The Machine attribute picks the settings block to update. Printer and
                    // spooler panels also restore shape, corner and rotation; the other machine
                    // blocks receive only width and height. An unknown name updates no block but
                    // still saves the config and reapplies the mask.
                    if (machineNom == "Imprimante" || machineNom == "Spouleur Windows")
                    {
                        var settings = Settings.AppConfig.Current.Machine_Imprimante;
                        if (origW > 0) settings.width = origW;
                        if (origH > 0) settings.height = origH;
                        settings.forme = panel.Attribute("Forme")?.Value ?? "Rectangle";
                        settings.angle = panel.Attribute("Angle")?.Value ?? "Arrondi";
                        settings.rotation = panel.Attribute("Rotation")?.Value ?? "0";
                    }
                    else if (machineNom == "HD1") { if (origW > 0) Settings.AppConfig.Current.Machine_HD1.width = origW; if (origH > 0) Settings.AppConfig.Current.Machine_HD1.height = origH; }
                    else if (machineNom == "PHD") { if (origW > 0) Settings.AppConfig.Current.Machine_HD2.width = origW; if (origH > 0) Settings.AppConfig.Current.Machine_HD2.height = origH; }
                    else if (machineNom == "MPX") { if (origW > 0) Settings.AppConfig.Current.Machine_Engraving.width = origW; if (origH > 0) Settings.AppConfig.Current.Machine_Engraving.height = origH; }
                    else if (machineNom == "SRM20") { if (origW > 0) Settings.AppConfig.Current.Machine_Srm20.width = origW; if (origH > 0) Settings.AppConfig.Current.Machine_Srm20.height = origH; }
                    else if (machineNom == "Traceur") { if (origW > 0) Settings.AppConfig.Current.Machine_Plotter.width = origW; if (origH > 0) Settings.AppConfig.Current.Machine_Plotter.height = origH; }
                    // Saves the config, then reapplies the canvas mask so the view matches the
                    // sizes just set.
                    Settings.AppConfig.Save();
                    mainWindow.AppliquerMasqueCanvas(null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills one canvas from one Panel element for production use. The factories get a null
        /// window, and all children are made non-interactive at the end. The registries it clears
        /// are shared with the editor, so calling it replaces the editor's associations too.
        /// </summary>
        public void ChargerCanvasPourProduction(XElement panelElement, Canvas targetCanvas)
        {
            // 1. Sécurité et nettoyage
            if (panelElement == null || targetCanvas == null) return;

            // The canvas is emptied first so repeated calls do not stack elements.
            targetCanvas.Children.Clear();

            // On vide les anciens associateurs de variables en RAM pour ne pas avoir de doublons
            Variables.AssociationManager.getClearLesClass();
            Elements.AssociationManagerCode.AssociationsCode.Clear();
            Variables.AssociationManagerRfid.AssociationsRfid.Clear();
            Elements.ElementTexteEnregistre.TousLesElements.Clear();
            Elements.AssociationAncrage.AssociationsAncrage.Clear();
            Elements.AssociationTypographie.AssociationsTypo.Clear();

            // 🎯 2. LA DISTRIBUTION DES ÉLÉMENTS (Le cœur du chargement)
            foreach (XElement item in panelElement.Elements())
            {
                // Dispatch is a substring test on the Type element, so order matters: a type
                // containing both "TextBlock" and "Image" is built as text.
                string type = item.Element("Type")?.Value ?? "";

                // On extrait les coordonnées communes
                ExtraireCoordonneesCommunes(item, out double left, out double top, out double rotation, out int zIndex);

                // On oriente vers la bonne fabrique visuelle
                if (type.Contains("RichTextBox") || type.Contains("TextBlock"))
                    CreerElementTexte(item, targetCanvas, left, top, rotation, zIndex, null);

                else if (type.Contains("Rectangle"))
                    CreerElementRectangle(item, targetCanvas, left, top, rotation, zIndex, null);

                else if (type.Contains("Ellipse"))
                    CreerElementEllipse(item, targetCanvas, left, top, rotation, zIndex, null);

                else if (type.Contains("Code"))
                    CreerElementCode(item, targetCanvas, left, top, rotation, zIndex, null);

                else if (type.Contains("Image"))
                    CreerElementImage(item, targetCanvas, left, top, rotation, zIndex, null);

                else if (type.Contains("Line"))
                    CreerElementTrait(item, targetCanvas, left, top, rotation, zIndex, null);
            }

            // 3. Reconstruction des tampons esclaves produits
            ReconstruireTamponsEsclaves();

            // 4. On repose les associations de dates dynamiques (Calendriers en temps réel)
            foreach (var dateVar in Variables.AssociationManager.AssociationsByDateVariable)
            {
                // Only date variables not yet linked to a text are handled. The link is looked up
                // in the Panel XML by element name, first in the MultipleVariable entry whose id
                // matches idMultiVariable, then in the element-level TextDateAssocier.
                if (dateVar.TextDateLien == null)
                {
                    // Linking happens after all elements exist, so a date text defined later in
                    // the panel than its variable can still be found by name.
                    var parentElementXml = panelElement.Elements().FirstOrDefault(x => x.Element("Name")?.Value == dateVar.Element?.Name);
                    string textDateAssocier = parentElementXml?.Element("MultipleVariable")?
                                              .Elements().FirstOrDefault(v => v.Attribute("id")?.Value == dateVar.idMultiVariable.ToString())?
                                              .Attribute("TextDateAssocier")?.Value;

                    if (textDateAssocier == null)
                        textDateAssocier = parentElementXml?.Element("TextDateAssocier")?.Value;

                    // "NaN" is the placeholder for "no linked text" in these files and is skipped
                    // like an empty value.
                    if (!string.IsNullOrEmpty(textDateAssocier) && textDateAssocier != "NaN")
                    {
                        var target = Elements.ElementTexteEnregistre.TrouverDepuisTextBoxNom(textDateAssocier);
                        if (target != null)
                        {
                            dateVar.TextDateLien = target.InputTexte;
                        }
                    }
                }
            }

            // 5. Verrouillage visuel bloquant les manipulations clics
            foreach (UIElement child in targetCanvas.Children)
            {
                // Turning off hit testing and focus makes the canvas display-only; the elements
                // keep their associations and can still be updated by code.
                child.IsHitTestVisible = false;
                child.Focusable = false;
            }
        }

        /// <summary>
        /// Makes the given document the one on screen. It first empties the canvases and every
        /// registry, then restores in this order: a RAM snapshot if one exists, else the stored
        /// XML, else an empty canvas. The view is then laid out and centred. The caller must
        /// already have set DocumentActif and parked the previous tab.
        /// </summary>
        public static async Task ChargerOngletDepuisMemoire(W_Principal mainWindow, Gestion.DocumentState document)
        {
            if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.Children.Clear();
            if (mainWindow.cv_Prog2 != null) mainWindow.cv_Prog2.Children.Clear();
            if (mainWindow.cv_Prog3 != null) mainWindow.cv_Prog3.Children.Clear();
            if (mainWindow.cv_Prog4 != null) mainWindow.cv_Prog4.Children.Clear();

            // This is the same registry list RangerOngletActuel clears. The two are repeated so
            // that a path reaching here without parking, such as a failed open, still starts
            // clean.
            Variables.AssociationBloquage.AssociationsBloquageElem.Clear();
            Variables.AssociationLimiteTexte.AssociationsLimite.Clear();
            Elements.AssociationDate.AssociationsByDate.Clear();
            Variables.AssociationManager.getClearLesClass();
            Elements.AssociationManagerCode.AssociationsCode.Clear();
            Variables.AssociationManagerRfid.AssociationsRfid.Clear();
            Elements.ElementTexteEnregistre.TousLesElements.Clear();
            Variables.AssociationGroupage.AssociationsGroupes.Clear();
            Variables.AssociationManager.ouvertureTampons.Clear();
            Variables.AssociationManagerColonne.AssociationsListeEtColonne.Clear();
            Variables.AssociationManagerListe.AssociationsColonnePosition.Clear();
            Variables.AssociationGroupage.AncragesDeGroupes.Clear();
            Elements.AssociationAncrage.AssociationsAncrage.Clear();
            Variables.AssociationCoupe.AssociationsCoupe.Clear();
            mainWindow.dataOrigine.Clear();


            // Snapshot path: state is put back in a fixed order — path and password, machine,
            // settings and sizes, mask, elements, config file, lists, counters, registries, and
            // ports last.
            if (CacheVisuelOnglets.ContainsKey(document.Id))
            {
                var cache = CacheVisuelOnglets[document.Id];
                // The saved path goes back both into the document and into the open-file setting,
                // so later saves target the right file.
                document.CheminDefinitif = cache.CheminSauvegardeBackup;
                Settings.AppConfig.Current.Ouvert.UrlFihcierOuvert = cache.CheminSauvegardeBackup;
                // 🎯 Remise des mots de passe dans le tiroir
                Settings.AppConfig.Current.Fichier.motDePasseFichier = cache.MotDePasseBackup ?? "";
                MotsDePasseDocuments[document.Id] = cache.MotDePasseBackup ?? "";
                // The global old-file flag takes this document's value, so GenererXmlMemoire
                // writes the right version while this tab is active.
                FichierActuelEstAncien = cache.FichierEstAncienBackup;
                AnciensFichiersDocuments[document.Id] = cache.FichierEstAncienBackup;
                // The snapshot's machine is reselected only if it is still connected and differs
                // from the current one; otherwise the current machine stays.
                if (!string.IsNullOrEmpty(cache.MachineUID) && mainWindow.MachinesConnectees != null)
                {
                    var machine = mainWindow.MachinesConnectees.FirstOrDefault(m => m.IdUnique == cache.MachineUID);
                    if (machine != null && mainWindow.ActiveMachine?.IdUnique != cache.MachineUID)
                    {
                        mainWindow.IsChangingMachineOrFile = true; mainWindow.ActiveMachine = machine; mainWindow.IsChangingMachineOrFile = false;
                    }
                }

                // These two settings are restored whether or not the canvas size is known.
                Settings.AppConfig.Current.Ouvert.MachineSelect = cache.MachineType;
                Settings.AppConfig.Current.Ouvert.retard = cache.Retard;

                // The settings block is chosen by the identified model or by the legacy
                // selected-machine string. Anything unmatched falls to the printer block, which
                // also restores shape and label spacing. Nothing is written when either dimension
                // is 0.
                var targetModel = Controleur.Machines.MachineFactory.IdentifierModele(cache.MachineType);
                if (cache.CanvasWidth > 0 && cache.CanvasHeight > 0)
                {
                    if (targetModel == Controleur.Machines.ModeleInterne.Sojet_HD1 || cache.MachineType == "HD1")
                    {
                        Settings.AppConfig.Current.Machine_HD1.width = cache.CanvasWidth;
                        Settings.AppConfig.Current.Machine_HD1.height = cache.CanvasHeight;
                        Settings.AppConfig.Current.Machine_HD1.retard = cache.Retard;
                    }
                    else if (targetModel == Controleur.Machines.ModeleInterne.Sojet_HD2 || cache.MachineType == "PHD")
                    {
                        Settings.AppConfig.Current.Machine_HD2.width = cache.CanvasWidth;
                        Settings.AppConfig.Current.Machine_HD2.height = cache.CanvasHeight;
                        Settings.AppConfig.Current.Machine_HD2.retard = cache.Retard;
                    }
                    else if (targetModel == Controleur.Machines.ModeleInterne.Roland_MPX || cache.MachineType == "MPX")
                    {
                        Settings.AppConfig.Current.Machine_Engraving.width = cache.CanvasWidth;
                        Settings.AppConfig.Current.Machine_Engraving.height = cache.CanvasHeight;
                    }
                    else if (targetModel == Controleur.Machines.ModeleInterne.Roland_SRM20 || cache.MachineType == "SRM20")
                    {
                        Settings.AppConfig.Current.Machine_Srm20.width = cache.CanvasWidth;
                        Settings.AppConfig.Current.Machine_Srm20.height = cache.CanvasHeight;
                    }
                    else if (targetModel == Controleur.Machines.ModeleInterne.Plotter_Decoupe || cache.MachineType == "Traceur")
                    {
                        Settings.AppConfig.Current.Machine_Plotter.width = cache.CanvasWidth;
                        Settings.AppConfig.Current.Machine_Plotter.height = cache.CanvasHeight;
                    }
                    else
                    {
                        var imprSet = Settings.AppConfig.Current.Machine_Imprimante;
                        imprSet.width = cache.CanvasWidth; imprSet.height = cache.CanvasHeight; imprSet.forme = cache.Forme;
                        imprSet.angle = cache.Angle; imprSet.rotation = cache.Rotation; imprSet.espacementG = cache.EspacementG;
                        imprSet.espacementD = cache.EspacementD; imprSet.espacementH = cache.EspacementH;
                        imprSet.nbEtiquette = cache.NbEtiquette; imprSet.interEtiquette = cache.InterEtiquette;
                    }
                }

                // The config is saved after the settings writes and before the canvas and
                // config-file steps below.
                Settings.AppConfig.Save();

                Settings.AppConfig.Save();

                // Width and height are checked separately here, so a snapshot with only a width
                // still resizes the canvases horizontally.
                if (cache.CanvasWidth > 0)
                {
                    if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.Width = cache.CanvasWidth;
                    if (mainWindow.cv_Prog2 != null) mainWindow.cv_Prog2.Width = cache.CanvasWidth;
                    if (mainWindow.cv_Prog3 != null) mainWindow.cv_Prog3.Width = cache.CanvasWidth;
                    if (mainWindow.cv_Prog4 != null) mainWindow.cv_Prog4.Width = cache.CanvasWidth;
                }
                if (cache.CanvasHeight > 0)
                {
                    if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.Height = cache.CanvasHeight;
                    if (mainWindow.cv_Prog2 != null) mainWindow.cv_Prog2.Height = cache.CanvasHeight;
                    if (mainWindow.cv_Prog3 != null) mainWindow.cv_Prog3.Height = cache.CanvasHeight;
                    if (mainWindow.cv_Prog4 != null) mainWindow.cv_Prog4.Height = cache.CanvasHeight;
                }

                // The mask is applied to the resized canvases before their original children are
                // added back.
                mainWindow.AppliquerMasqueCanvas(null);
                // The cached element instances are re-added as they are, so they keep their
                // handlers, names and transforms without rebuilding.
                if (mainWindow.cv_Prog1 != null && cache.Prog1 != null) foreach (var e in cache.Prog1) mainWindow.cv_Prog1.Children.Add(e);
                if (mainWindow.cv_Prog2 != null && cache.Prog2 != null) foreach (var e in cache.Prog2) mainWindow.cv_Prog2.Children.Add(e);
                if (mainWindow.cv_Prog3 != null && cache.Prog3 != null) foreach (var e in cache.Prog3) mainWindow.cv_Prog3.Children.Add(e);
                if (mainWindow.cv_Prog4 != null && cache.Prog4 != null) foreach (var e in cache.Prog4) mainWindow.cv_Prog4.Children.Add(e);

                // 🎯 1. On supprime toujours le 'config.config' actuel pour laisser la place au fichier backup (Lecture seule)
                string configPathActuel = System.IO.Path.Combine(Controleur.Indispensable.Control_Utils.configDir ?? "", "config.config");
                // A failed delete is ignored. The Copy below then overwrites the file anyway.
                if (System.IO.File.Exists(configPathActuel))
                {
                    try { System.IO.File.Delete(configPathActuel); } catch { }
                }

                // 🎯 2. On restaure le fichier config.config propre
                if (!string.IsNullOrEmpty(cache.ConfigPathBackup) && System.IO.File.Exists(cache.ConfigPathBackup))
                {
                    // Restores this document's config from the temp backup made when it was
                    // parked. Without a backup, the document simply has no config.config.
                    System.IO.File.Copy(cache.ConfigPathBackup, configPathActuel, true);
                }
                Settings.AppConfig.Current.Fichier.urlEXCEL = cache.UrlExcelBackup ?? "";
                Settings.AppConfig.Save();
                if (mainWindow.st_Parent_Liste != null) mainWindow.st_Parent_Liste.Children.Clear();
                if (mainWindow.st_Parent_Liste != null) foreach (var e in cache.ListesUI) mainWindow.st_Parent_Liste.Children.Add(e);
                // ToList gives the window its own list, so clearing it on the next park leaves
                // this snapshot's list intact.
                mainWindow.dataOrigine = cache.DataOrigine.ToList();
                Variables.AssociationManagerColonne.AssociationsListeEtColonne.AddRange(cache.AssoListes);
                Variables.AssociationManagerListe.AssociationsColonnePosition.AddRange(cache.LignesAssoc);

                // The drop-down border is enabled and shown only when the snapshot held at least
                // one list control.
                if (cache.ListesUI.Count > 0) { mainWindow.br_Liste_Deroulante.IsEnabled = true; mainWindow.br_Liste_Deroulante.Visibility = Visibility.Visible; }
                else { mainWindow.br_Liste_Deroulante.IsEnabled = false; mainWindow.br_Liste_Deroulante.Visibility = Visibility.Collapsed; }

                // Counters come straight from the snapshot instead of being recomputed from names,
                // because these are the same elements that were parked.
                Elements.Element_Texte.Instance.id_Texte = cache.IdTexte; Elements.Element_Texte.Instance.id_Texte_Date = cache.IdTexteDate;
                Elements.Element_Rectangle.Instance.id_Rectangle = cache.IdRect; Elements.Element_Ellipse.Instance.id_Ellipse = cache.IdEllipse;
                Elements.Element_Code.Instance.id_Code = cache.IdCode; Elements.Element_Image.Instance.id_Image = cache.IdImage;
                if (Elements.Element_Trait.Instance != null) Elements.Element_Trait.Instance.id_Trait = cache.IdTrait;

                // The registries were emptied at the top of the method, so AddRange puts back
                // exactly the snapshot's entries with no duplicates.
                Variables.AssociationBloquage.AssociationsBloquageElem.AddRange(cache.Bloquages);
                Variables.AssociationLimiteTexte.AssociationsLimite.AddRange(cache.Limites);
                Elements.AssociationDate.AssociationsByDate.AddRange(cache.Dates);
                AssociationByCSVColonne.AddRange(cache.CsvColonnes);
                AssociationsByDateVariable.AddRange(cache.DateVariables);
                AssociationByListeDirecte.AddRange(cache.ListeDirectes);
                AssociationsBySerie.AddRange(cache.Series);
                AssociationsByScan.AddRange(cache.Scans);
                AssociationByFixe.AddRange(cache.Fixes);
                AssociationElements.AddRange(cache.Elements);
                Elements.AssociationManagerCode.AssociationsCode.AddRange(cache.Codes);
                Variables.AssociationManagerRfid.AssociationsRfid.AddRange(cache.Rfids);
                AssociationsByNumero.AddRange(cache.Numeros);
                AssociationsByRS232.AddRange(cache.RS232s);
                AssociationsByEthernet.AddRange(cache.Ethernets);
                MultiVariables.AddRange(cache.MultiVars);
                saveDerniereValeurDuneVariable.AddRange(cache.SaveDerniereVar);
                saveDerniereValeurDunElement.AddRange(cache.SaveDerniereElem);
                Elements.ElementTexteEnregistre.TousLesElements.AddRange(cache.Textes);

                Variables.AssociationGroupage.AssociationsGroupes.AddRange(cache.Groupes);
                Variables.AssociationManager.ouvertureTampons.AddRange(cache.Tampons);

                // Group anchors are written key by key, so a key already present takes the
                // snapshot's value.
                foreach (var kvp in cache.AncragesDeGroupesBackup) Variables.AssociationGroupage.AncragesDeGroupes[kvp.Key] = kvp.Value;
                // Individual anchors go through GetOuCreer, which returns the association for the
                // grid and creates it when it is missing.
                foreach (var t in cache.AncragesIndividuels) Elements.AssociationAncrage.GetOuCreer(t.Item1).Ancrage = t.Item2;

                // Restauration des découpes individuelles
                Variables.AssociationCoupe.AssociationsCoupe.AddRange(cache.CoupesIndividuelles);

                // Only the snapshot's categories remain, the same set that GenererXmlMemoire left
                // when the tab was parked.
                mainWindow.LayoutsEnMemoire.Clear();
                foreach (var layout in cache.LayoutsEnMemoire) mainWindow.LayoutsEnMemoire[layout.Key] = layout.Value;

                // The ports are reopened last, once the RS232 and Ethernet associations they rely
                // on are back in place.
                Variables.GestionRS232.Instance.InitializeSerialPorts();
                Variables.GestionEthernet.Instance.InitializeEthernetClients();
            }
            else if (!string.IsNullOrEmpty(document.MemoryXML))
            {
                // No snapshot but stored XML: the document is rebuilt as a tab switch, which skips
                // the old-version question and takes the last answer from
                // AnciensFichiersDocuments.
                Ouvrir_Fichier ouverture = new Ouvrir_Fichier();
                await ouverture.OuvrirFichierXmlAsync(document.MemoryXML, mainWindow, false, true);
            }
            else
            {
                // A document with neither snapshot nor XML shows empty canvases.
                Nouveau_Fichier nouveau = new Nouveau_Fichier();
                nouveau.ViderLesCanvas(mainWindow);
            }

            // UpdateLayout runs first so the centring uses the new canvas sizes.
            mainWindow.UpdateLayout();
            mainWindow.CentrerVueSurCanvas();
        }

        /// <summary>
        /// Switches to another open document when its tab is clicked or a file already open is
        /// requested. A protected document needs its password first. Then editing is closed, the
        /// current tab parked, the target made active in the document manager and in the undo
        /// history, and finally loaded.
        /// </summary>
        public static async Task BasculerVersDocument(W_Principal mainWindow, Gestion.DocumentState document)
        {
            if (document == null || mainWindow == null) return;
            var docActif = Gestion.DocumentManager.DocumentActif;
            // Selecting the tab already active does nothing.
            if (docActif != null && docActif.Id == document.Id) return;

            // Only a password already recorded for the target document triggers the prompt. Values
            // containing "NaN" count as no password.
            string mdpSecret = "";
            if (MotsDePasseDocuments.ContainsKey(document.Id))
                mdpSecret = MotsDePasseDocuments[document.Id];

            if (!string.IsNullOrEmpty(mdpSecret) && !mdpSecret.Contains("NaN"))
            {
                string nomDoc = document.NomAffichage;
                string titreMdp = (_lang.GetFromPage("Copies", "titre_Motdepasse") ?? "Mot de passe") + " — " + nomDoc;

                string messageMdp = (_lang.GetFormattedFromPage("Copies", "mdp_fichier", nomDoc)) ?? "Veuillez saisir le mot de passe :";

                ElvoLio.UI.Pages.W_MessageBox testMdp = new ElvoLio.UI.Pages.W_MessageBox(titreMdp,
                    messageMdp,
                    "password", true, true, "", mainWindow);

                testMdp.ShowDialog();
                // An empty answer or the "non" / "fermer" results from closing or cancelling the
                // dialog leave the current document active.
                if (string.IsNullOrEmpty(testMdp.ReturnValue) || testMdp.ReturnValue == "non" || testMdp.ReturnValue == "fermer") return;

                var utils = new Controleur.Indispensable.Control_Utils();
                // The stored value is decrypted and compared exactly with what was typed. On a
                // mismatch an error box is shown and no switch happens.
                if (testMdp.ReturnValue != utils.Decrypt(mdpSecret))
                {
                    ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err") ?? "Erreur", _lang.GetFromPage("Message_Erreur_Copies", "erreur_mdp") ?? "Mot de passe incorrect.", "erreur", mainWindow, false, false, "", 20);
                    return;
                }
            }

            // 🎯 SÉCURITÉ ULTIME : On vérifie la page des Elements avant d'être catapulté ! 
            System.Windows.Input.Keyboard.ClearFocus();
            // Focus is moved to the main grid and global element editing is closed before parking,
            // so any pending edit is ended before the canvas is serialised.
            mainWindow.gr_Principal.Focus();
            Elements.Element_Grid.FermerEditionGlobale();

            // Awaiting an empty Background-priority dispatcher call lets queued higher-priority
            // work, such as focus changes, run before the snapshot.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            // The switch happens only when another document is active. With no active document,
            // this method changes nothing.
            if (docActif != null && docActif.Id != document.Id)
            {
                // Order matters: parking must happen while the old document is still
                // DocumentActif, and the undo history must point at the new Id before loading.
                RangerOngletActuel(mainWindow);
                Gestion.DocumentManager.DocumentActif = document;
                Controle_Z_Y.Instance.ChangerDocumentActif(document.Id);
                Settings.AppConfig.Current.Ouvert.UrlFihcierOuvert = document.CheminDefinitif;
                await ChargerOngletDepuisMemoire(mainWindow, document);
                ActualiserCouleursOnglets(mainWindow);
                mainWindow.Title = Settings.AppConfig.Current.Api.titre + " - " + document.NomAffichage;
            }
        }

        /// <summary>
        /// Lets the user pick a file and opens it. A user with an existing default folder gets the
        /// program's own file-picker box rooted there. Everyone else gets the standard open dialog.
        /// OuvrirFichier is async void, so true only means the open was started: only exceptions
        /// thrown before its first await reach these catch blocks.
        /// </summary>
        public bool OuvrirFichierTprint(W_Principal instance)
        {
            if (instance == null) return false;

            // The default folder is taken from the logged-in user, if any; a missing or deleted
            // folder falls back to the standard dialog.
            string? dossierDefaut = Settings.UtilisateurManager.UtilisateurConnecte?.DossierParDefaut;
            if (!string.IsNullOrEmpty(dossierDefaut) && Directory.Exists(dossierDefaut))
            {
                var ouvrirFichier_W = new ElvoLio.UI.Pages.W_MessageBox(_lang.GetFromPage("Info_Generique", "ouvrir_Fichiers"), _lang.GetFromPage("Info_Generique", "ouvrir_Fichiers_desc"), "fichiers", true, true, dossierDefaut, instance);
                ouvrirFichier_W.ShowDialog();
                // ReturnValue holds the chosen path, or "non" / "fermer" when the box was
                // dismissed, which open nothing and return false.
                if (!string.IsNullOrEmpty(ouvrirFichier_W.ReturnValue) && ouvrirFichier_W.ReturnValue != "non" && ouvrirFichier_W.ReturnValue != "fermer")
                {
                    try { OuvrirFichier(ouvrirFichier_W.ReturnValue, instance); return true; }
                    catch (Exception ex) { ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), "", "critique", instance, true, false, _lang.GetFromPage("Message_Erreur_Main", "33") + ex.Message, 20); return false; }
                }
                return false;
            }
            else
            {
                // The filter lists both the .tprint and .xprint extensions, plus an all-files
                // option.
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = _lang.GetFromPage("Info_Generique", "ouvrir_Fichiers") + " " + Controleur.Indispensable.Control_Utils.logiciel + " (*.tprint, *.xprint)|*.tprint;*.xprint|Tous les fichiers (*.*)|*.*",
                    Title = _lang.GetFromPage("Info_Generique", "ouvrir_Fichiers") + " " + Controleur.Indispensable.Control_Utils.logiciel
                };

                // The dialog starts in the last save folder when that folder still exists.
                string? rListe = Settings.AppConfig.Current.Fichier.urlFichierSave;
                if (!string.IsNullOrEmpty(rListe) && Directory.Exists(rListe)) openFileDialog.InitialDirectory = rListe;

                if (openFileDialog.ShowDialog() == true)
                {
                    try { OuvrirFichier(openFileDialog.FileName ?? "", instance); return true; }
                    catch (Exception ex) { ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), "", "critique", instance, true, false, _lang.GetFromPage("Message_Erreur_Main", "33") + ex.Message, 20); return false; }
                }
                return false;
            }
        }

        /// <summary>
        /// Per-instance helpers. Several static members create a new instance when they need these.
        /// </summary>
        Controleur.Indispensable.Gestion_Des_Logs Logs = new Controleur.Indispensable.Gestion_Des_Logs();
        Controleur.Indispensable.Control_Utils utils = new Controleur.Indispensable.Control_Utils();
        C_Sauvegarde save = new C_Sauvegarde();
        Nouveau_Fichier nouveau = new Nouveau_Fichier();
        /// <summary>
        /// Machine category of the panel loaded on cv_Prog1. Set in ChargerPanneau and read by
        /// ForcerChangementMachineActive to choose a matching connected machine.
        /// </summary>
        private string MachinePourOuverture = "";

        /// <summary>
        /// Startup entry point. A file given on the command line is opened first. Otherwise a
        /// printer or spooler selection starts a blank document and shows the label mask dialog.
        /// Failing that, the configured default file is opened, and with none a blank document is
        /// started.
        /// </summary>
        public async void OuvertureDeLapp()
        {
            W_Principal? mainWindow = Application.Current.MainWindow as W_Principal;
            if (mainWindow == null) return;

            // args[0] is the program itself, so args[1] is the file the program was launched with.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1) OuvrirFichier(args[1], mainWindow!);
            else if ((Settings.AppConfig.Current.Ouvert.MachineSelect ?? "").Contains("Imprimante") || (Settings.AppConfig.Current.Ouvert.MachineSelect ?? "").Contains("Spouleur Windows")) { await nouveau.RemiseAZero(mainWindow, false); OuvrirMasqueSelonMachine(mainWindow); }
            else if (!string.IsNullOrEmpty(Settings.AppConfig.Current.Fichier.urlFichierParDefaut)) OuvrirFichier(Settings.AppConfig.Current.Fichier.urlFichierParDefaut, mainWindow!);
            else await nouveau.RemiseAZero(mainWindow, false);
        }

        /// <summary>
        /// Opens a file from disk as a new tab. A path already open is switched to instead of
        /// opened twice, and the count of open documents is capped. The current tab is parked
        /// before reading, so a failed read or refused password must restore it. When it succeeds,
        /// a new document is created, registered and loaded, and its undo history is cleared.
        /// </summary>
        public async void OuvrirFichier(string fileName, W_Principal mainWindow)
        {
            if (mainWindow == null || string.IsNullOrEmpty(fileName)) return;

            // The path comparison ignores case, so the same file reached with different
            // capitalisation is switched to instead of opened twice.
            var docExistant = Gestion.DocumentManager.DocumentsOuverts.Values
                .FirstOrDefault(d => string.Equals(d.CheminDefinitif, fileName, StringComparison.OrdinalIgnoreCase));

            if (docExistant != null)
            {
                ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "info"), $"{_lang.GetFromPage("Message_Erreur_Main", "17_1")} '{Path.GetFileName(fileName)}' {_lang.GetFromPage("Message_Erreur_Main", "17_2")}", "attention", mainWindow, true, false, "", 20);
                await BasculerVersDocument(mainWindow, docExistant);
                return;
            }

            // At 6 open documents a new file is refused with an info box, before anything is
            // parked.
            if (Gestion.DocumentManager.DocumentsOuverts.Count >= 6) { ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "info"), _lang.GetFromPage("Message_Erreur_Main", "16"), "attention", mainWindow, true, false, "", 20); return; }

            // The lock is raised here, after the checks that can return early without changing
            // anything.
            mainWindow.IsChangingMachineOrFile = true; // 🔒 Verrou pas plus haut que nécessaire

            mainWindow.NettoyerSelectionPourCollage(); // Remet les éléments sélectionnés dans leur canvas avant de ranger l'onglet
            var docPrecedent = Gestion.DocumentManager.DocumentActif;
            // The previous document is remembered so the two failure branches below can reload it
            // from the snapshot just made.
            RangerOngletActuel(mainWindow);

            // An empty result means the file was missing, had no root .tprint entry, or failed to
            // extract. The previous tab is restored before the error is shown.
            string xmlContent = await ExtraireXmlDepuisZipAsync(fileName);
            if (string.IsNullOrEmpty(xmlContent)) { mainWindow.IsChangingMachineOrFile = false; if (docPrecedent != null) await ChargerOngletDepuisMemoire(mainWindow, docPrecedent); ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "", _lang.GetFromPage("Message_Erreur_Main", "19") ?? "", "erreur", mainWindow, true, false, "", 20); return; }

            XDocument xdoc = XDocument.Parse(xmlContent);
            string mdpSecret = "";
            // With several Sauvegarde elements the last one wins. The Excel path keeps its current
            // value when the attribute is absent.
            foreach (var s in xdoc.Descendants("Sauvegarde"))
            {
                mdpSecret = s.Attribute("Password")?.Value ?? "";
                Settings.AppConfig.Current.Fichier.urlEXCEL = s.Attribute("Excel")?.Value ?? Settings.AppConfig.Current.Fichier.urlEXCEL;
            }

            // 🎯 ON RESET 
            Settings.AppConfig.Current.Fichier.motDePasseFichier = "";

            bool peutOuvrir = true;
            // A non-empty password without "NaN" blocks opening until the typed value matches the
            // decrypted one. A cancelled prompt is treated the same as a wrong answer.
            if (!string.IsNullOrEmpty(mdpSecret) && !mdpSecret.Contains("NaN"))
            {
                Settings.AppConfig.Current.Fichier.motDePasseFichier = mdpSecret;
                peutOuvrir = false;

                ElvoLio.UI.Pages.W_MessageBox testMdp = new ElvoLio.UI.Pages.W_MessageBox((_lang.GetFromPage("Copies", "titre_Motdepasse") ?? "Mot de passe") + " — " + Path.GetFileName(fileName),
                    _lang.GetFormattedFromPage("Copies", "mdp_fichier", Path.GetFileName(fileName)) ?? "Veuillez saisir le mot de passe :", "password", true, true, "", mainWindow);
                testMdp.ShowDialog();
                if (!string.IsNullOrEmpty(testMdp.ReturnValue) && testMdp.ReturnValue != "non" && testMdp.ReturnValue != "fermer")
                {
                    if (testMdp.ReturnValue == utils.Decrypt(mdpSecret)) peutOuvrir = true;
                    else ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err") ?? "Erreur", _lang.GetFromPage("Message_Erreur_Copies", "erreur_mdp") ?? "Mot de passe incorrect.", "erreur", mainWindow, false, false, "", 20);
                }
            }

            // Refusal releases the lock and reloads the previous tab, so the window shows what it
            // showed before.
            if (!peutOuvrir) { mainWindow.IsChangingMachineOrFile = false; if (docPrecedent != null) await ChargerOngletDepuisMemoire(mainWindow, docPrecedent); return; }
            addFichierRecent(fileName);

            if (mainWindow.LayoutsEnMemoire != null) mainWindow.LayoutsEnMemoire.Clear(); // 🎯 Nettoyage pour éviter les clonages

            string nomAffichage = Path.GetFileNameWithoutExtension(fileName);
            // The document is created and made active before loading, so OuvrirFichierXmlAsync can
            // record the version answer under its Id.
            var doc = Gestion.DocumentManager.OuvrirDocumentExistant(fileName, nomAffichage);
            Gestion.DocumentManager.DocumentActif = doc;
            Controle_Z_Y.Instance.ChangerDocumentActif(doc.Id);

            // The stored password is recorded for this document, so switching back to the tab
            // later asks for it again.
            MotsDePasseDocuments[doc.Id] = mdpSecret ?? "";
            Settings.AppConfig.Current.Fichier.motDePasseFichier = mdpSecret ?? ""; // 🎯 On charge le mdp actif en mémoire

            AjouterFichierAuxOnglets(mainWindow, doc);
            // The raw XML is kept on the document, so ChargerOngletDepuisMemoire can rebuild it if
            // no snapshot exists.
            doc.MemoryXML = xmlContent;

            // The two false flags make this a real disk open, so the old-version question can be
            // asked.
            await OuvrirFichierXmlAsync(xmlContent, mainWindow, false);

            // Undo history is cleared and the document marked clean, since loading itself is not
            // an edit.
            Controle_Z_Y.Instance.ViderHistorique();
            doc.IsDirty = false;

            mainWindow.Title = Settings.AppConfig.Current.Api.titre + " - " + nomAffichage;
            Settings.AppConfig.Current.Ouvert.UrlFihcierOuvert = fileName;
        }

        /// <summary>
        /// Selects the connected machine whose UID matches the file's LastMachineUID. Unlike
        /// RestaurerContexteFichier, it reassigns the machine even when that machine is already
        /// active.
        /// </summary>
        private void SelectionnerMachineDerniereUtilisee(XDocument xdoc, W_Principal mainWindow)
        {
            var rootSauvegarde = xdoc.Descendants("Sauvegarde").FirstOrDefault();
            if (rootSauvegarde == null) return;

            string lastMachineUID = rootSauvegarde.Attribute("LastMachineUID")?.Value ?? "";

            // An empty UID, no connected machines or no match leaves the current machine
            // unchanged.
            if (!string.IsNullOrEmpty(lastMachineUID) && mainWindow.MachinesConnectees != null)
            {
                var machineTrouvee = mainWindow.MachinesConnectees.FirstOrDefault(m => m.IdUnique == lastMachineUID);
                if (machineTrouvee != null)
                {
                    mainWindow.IsChangingMachineOrFile = true;
                    mainWindow.ActiveMachine = machineTrouvee;
                    mainWindow.IsChangingMachineOrFile = false;
                }
            }
        }

        /// <summary>
        /// Returns the display name of the active document, or "Nouveau Fichier" when no document
        /// is active.
        /// </summary>
        public static string ObtenirNomFichierActif()
        {
            if (Gestion.DocumentManager.DocumentActif != null)
            {
                return Gestion.DocumentManager.DocumentActif.NomAffichage;
            }
            return "Nouveau Fichier";
        }

        /// <summary>
        /// Updates a document and its tab after it has been saved under a new path. Path, name and
        /// clean state change, and the tab found by its Tag gets the new tooltip and label. The Id
        /// stays the same, so the caches keyed by it remain valid.
        /// </summary>
        public static void MettreAJourOnglet(W_Principal mainWindow, string oldId, string newPath, string newName)
        {
            if (Gestion.DocumentManager.DocumentsOuverts.TryGetValue(oldId, out Gestion.DocumentState? doc))
            {
                doc.CheminDefinitif = newPath;
                doc.NomAffichage = newName;
                doc.IsDirty = false;

                // Tabs are matched by the document Id stored in their Tag by CreerOngletUI.
                Border? onglet = mainWindow.wp_OuvertureFichier.Children.OfType<Border>().FirstOrDefault(b => b.Tag?.ToString() == oldId);
                if (onglet != null)
                {
                    onglet.ToolTip = newPath;
                    // The label is the first TextBlock in the tab's grid, the layout CreerOngletUI
                    // builds.
                    if (onglet.Child is Grid grid)
                    {
                        TextBlock? txt = grid.Children.OfType<TextBlock>().FirstOrDefault();
                        if (txt != null) txt.Text = newName;
                    }
                }
            }
        }

        /// <summary>
        /// Appends the tab for the document and recolours all tabs, so the new one is highlighted
        /// if it is the active document.
        /// </summary>
        public void AjouterFichierAuxOnglets(W_Principal mainWindow, Gestion.DocumentState document)
        {
            var border = CreerOngletUI(mainWindow, document);
            mainWindow.wp_OuvertureFichier.Children.Add(border);
            ActualiserCouleursOnglets(mainWindow);
        }

        /// <summary>
        /// Builds one tab: a bordered box tagged with the document Id, with a trimmed name column
        /// and a narrow close button. A click on the border switches to the document. The label
        /// follows the document's dirty state through OnDirtyChanged.
        /// </summary>
        private Border CreerOngletUI(W_Principal mainWindow, Gestion.DocumentState document)
        {
            // The tooltip shows the full path, or the display name for a document never saved.
            var border = new Border { Width = 120, Height = 32, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 10, 0), Tag = document.Id, ToolTip = document.CheminDefinitif ?? document.NomAffichage };
            border.SetResourceReference(Border.BorderBrushProperty, "Couleur_Brush_Border");

            // Column 0 takes the remaining space for the name; column 1 is fixed at 20 for the
            // close button.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

            var txt = new TextBlock { Text = document.NomAffichage + (document.IsDirty ? " *" : ""), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            txt.SetResourceReference(TextBlock.FontFamilyProperty, "Fredoka");
            txt.SetResourceReference(TextBlock.ForegroundProperty, "Couleur_Texte_Principal");
            Grid.SetColumn(txt, 0);

            // The handler captures the TextBlock, so the label shows " *" whenever the document
            // becomes dirty and drops it once clean.
            document.OnDirtyChanged += (s, isDirty) => txt.Text = document.NomAffichage + (isDirty ? " *" : "");

            var btnClose = new Button { Content = "X", FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(0), Focusable = false };
            btnClose.SetResourceReference(Button.FontFamilyProperty, "Fredoka");
            btnClose.SetResourceReference(Button.ForegroundProperty, "Couleur_Texte_Danger");
            btnClose.SetResourceReference(Button.StyleProperty, "ButtonStyleHover");
            btnClose.SetResourceReference(Button.BorderBrushProperty, "Couleur_Transparent");
            btnClose.SetResourceReference(Button.BackgroundProperty, "Couleur_Transparent");
            Grid.SetColumn(btnClose, 1);

            // Marking the click handled stops it from bubbling further up after the tab has been
            // closed.
            btnClose.Click += (s, e) => { e.Handled = true; FermerOnglet(mainWindow, document.Id); };

            // The click goes to BasculerVersDocument, which returns at once when this tab is
            // already active.
            border.MouseLeftButtonDown += async (s, e) => { await BasculerVersDocument(mainWindow, document); };

            grid.Children.Add(txt); grid.Children.Add(btnClose);
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Closes a tab. A dirty document is first brought on screen if needed, autosaved and
        /// offered a save. Cancelling keeps it open. Then its tab, snapshot, undo history and
        /// password entries are removed. Closing the active document activates the last remaining
        /// one, or empties the canvases when none is left.
        /// </summary>
        public static async void FermerOnglet(W_Principal mainWindow, string idDocument)
        {
            if (Gestion.DocumentManager.DocumentsOuverts.TryGetValue(idDocument, out Gestion.DocumentState? documentAFermer))
            {
                // Clean documents skip the dialog and go straight to removal.
                if (documentAFermer.IsDirty)
                {
                    // A dirty document in the background is made active and loaded first, so the
                    // user sees it and any save works on its content.
                    if (Gestion.DocumentManager.DocumentActif?.Id != idDocument)
                    {
                        RangerOngletActuel(mainWindow);
                        Gestion.DocumentManager.DocumentActif = documentAFermer;
                        Controle_Z_Y.Instance.ChangerDocumentActif(documentAFermer.Id);
                        Settings.AppConfig.Current.Ouvert.UrlFihcierOuvert = documentAFermer.CheminDefinitif;
                        await ChargerOngletDepuisMemoire(mainWindow, documentAFermer);
                        ActualiserCouleursOnglets(mainWindow);
                    }

                    new C_Sauvegarde().sauvegardeAutomatique();
                    string message = _lang.GetFormattedFromPage("Message_Info_Main", "24", documentAFermer.NomAffichage);
                    // If the document is no longer dirty once autosave has run, the question is
                    // skipped and the result is "non", which closes it without saving.
                    string choix = documentAFermer.IsDirty ? await ElvoLio.UI.Pages.W_MessageBox.DemanderChoixAsync(_lang.GetFromPage("Info_Generique", "Fermeture"), message, "attention", "") : "non";

                    // "fermer" (dialog dismissed) aborts the close. "oui" saves. Any other value
                    // closes without saving.
                    if (choix == "fermer") return;
                    else if (choix == "oui")
                    {
                        C_Sauvegarde sauver = new C_Sauvegarde();
                        // A document never saved has no path. It gets fresh XML from the canvases,
                        // when it is the active document, and goes through save-as; a saved
                        // document is written back to its own path.
                        if (string.IsNullOrEmpty(documentAFermer.CheminDefinitif))
                        {
                            if (Gestion.DocumentManager.DocumentActif?.Id == idDocument) documentAFermer.MemoryXML = GenererXmlMemoire(mainWindow);
                            sauver.sauvegardeSous();
                        }
                        else sauver.sauvegardeClassic(documentAFermer.CheminDefinitif, false);
                    }
                }

                // Removal runs for clean documents and for both "oui" and "non".
                var border = mainWindow.wp_OuvertureFichier.Children.OfType<Border>().FirstOrDefault(b => b.Tag?.ToString() == idDocument);
                if (border != null) mainWindow.wp_OuvertureFichier.Children.Remove(border);

                // Each per-document entry is dropped so nothing of the closed document can be
                // restored later.
                if (CacheVisuelOnglets.ContainsKey(idDocument)) CacheVisuelOnglets.Remove(idDocument);
                Controle_Z_Y.Instance.SupprimerHistoriqueDocument(idDocument);
                if (MotsDePasseDocuments.ContainsKey(idDocument)) MotsDePasseDocuments.Remove(idDocument);
                if (AnciensFichiersDocuments.ContainsKey(idDocument)) AnciensFichiersDocuments.Remove(idDocument);

                // Only closing the active document needs a new document on screen; closing a
                // background one just unregisters it.
                if (Gestion.DocumentManager.DocumentActif?.Id == idDocument)
                {
                    Gestion.DocumentManager.FermerDocument(idDocument);

                    if (Gestion.DocumentManager.DocumentsOuverts.Count > 0)
                    {
                        // The next active document is whichever the manager's Values lists last.
                        // It is loaded from its snapshot or XML through
                        // ChargerOngletDepuisMemoire.
                        var dernierDoc = Gestion.DocumentManager.DocumentsOuverts.Values.Last();
                        Gestion.DocumentManager.DocumentActif = dernierDoc;
                        Controle_Z_Y.Instance.ChangerDocumentActif(dernierDoc.Id);
                        Settings.AppConfig.Current.Ouvert.UrlFihcierOuvert = dernierDoc.CheminDefinitif;
                        await ChargerOngletDepuisMemoire(mainWindow, dernierDoc);
                        ActualiserCouleursOnglets(mainWindow);
                        mainWindow.Title = Settings.AppConfig.Current.Api.titre + " - " + dernierDoc.NomAffichage;
                    }
                    else
                    {
                        // With no documents left, the canvases are emptied and the title loses its
                        // document suffix.
                        Gestion.DocumentManager.DocumentActif = null; Settings.AppConfig.Current.Ouvert.UrlFihcierOuvert = "";
                        Nouveau_Fichier nouveau = new Nouveau_Fichier(); nouveau.ViderLesCanvas(mainWindow);
                        mainWindow.Title = Settings.AppConfig.Current.Api.titre;
                    }
                }
                else Gestion.DocumentManager.FermerDocument(idDocument);
            }
        }

        /// <summary>
        /// Recolours every tab by comparing its Tag with the active document Id. With no active
        /// document the Id is "", so every tab gets the inactive colour.
        /// </summary>
        private static void ActualiserCouleursOnglets(W_Principal mainWindow)
        {
            string idActif = Gestion.DocumentManager.DocumentActif?.Id ?? "";
            foreach (Border b in mainWindow.wp_OuvertureFichier.Children.OfType<Border>())
            {
                if (b.Tag?.ToString() == idActif) b.SetResourceReference(Border.BackgroundProperty, "Couleur_Bleu_Hover_Background");
                else b.SetResourceReference(Border.BackgroundProperty, "Couleur_Disabled");
            }
        }

        /// <summary>
        /// Rebuilds the canvases from a Sauvegarde XML string. It handles the old-version question,
        /// clears the interface and registries, picks the panels to load and builds them. The
        /// finally block schedules the follow-up work whether loading failed or not.
        /// isBasculeMachine loads every Panel and keeps LayoutsEnMemoire. isBasculeOnglet marks a
        /// tab rebuild and only skips the version question.
        /// </summary>
        public async Task OuvrirFichierXmlAsync(string xmlContent, W_Principal mainWindow, bool isBasculeMachine = false, bool isBasculeOnglet = false)
        {
            if (string.IsNullOrEmpty(xmlContent)) return;

            // Undo recording is suspended while elements are created; it is resumed in the delayed
            // block in finally.
            Controle_Z_Y.Instance.Suspendre = true;
            try
            {
                mainWindow.IsChangingMachineOrFile = true;
                XDocument xdoc = XDocument.Parse(xmlContent);

                // The version comes from the first Sauvegarde element and defaults to 1.0.
                // ParseDoubleSafe accepts a comma, so "0,7" reads as 0.7.
                string v = xdoc.Descendants("Sauvegarde").FirstOrDefault()?.Attribute("version")?.Value ?? "1.0";
                double vDoub = ParseDoubleSafe(v, 1.0);

                var docActif = Gestion.DocumentManager.DocumentActif;

                // 🎯 MÉMOIRE VERSION : Ne pose la question que si c'est un vrai fichier du disque disque dur
                if (!isBasculeMachine && !isBasculeOnglet)
                {
                    // A document that already has an answer reuses it. Otherwise only version 0.7
                    // or below triggers the question; newer files are marked not old.
                    if (docActif != null && AnciensFichiersDocuments.ContainsKey(docActif.Id))
                    {
                        FichierActuelEstAncien = AnciensFichiersDocuments[docActif.Id];
                    }
                    else if (vDoub <= 0.7)
                    {
                        // Answering "oui" converts the file, so it is not treated as old. Any
                        // other answer, including closing the box, keeps it in old format. The
                        // answer is stored per document so the question is asked once.
                        ElvoLio.UI.Pages.W_MessageBox miseAJour = new ElvoLio.UI.Pages.W_MessageBox("Mise à jour du fichier", "Il s'agit d'un vieux fichier (version " + v + "). Voulez-vous l'adapter à la nouvelle version ?", "question", true, true, "", mainWindow);
                        miseAJour.ShowDialog();
                        FichierActuelEstAncien = miseAJour.ReturnValue != "oui";
                        if (docActif != null) AnciensFichiersDocuments[docActif.Id] = FichierActuelEstAncien;
                    }
                    else
                    {
                        FichierActuelEstAncien = false;
                        if (docActif != null) AnciensFichiersDocuments[docActif.Id] = false;
                    }
                }

                // Everything is cleared before choosing a layout. ExtraireEtCiblerMachine then
                // fills LayoutsEnMemoire from the file again.
                NettoyerInterfaceEtDonnees(mainWindow, isBasculeMachine);
                string targetPanelXml = ExtraireEtCiblerMachine(xdoc, mainWindow, isBasculeMachine);
                var panelsACharger = DeterminerPanneauxACharger(xdoc, targetPanelXml, isBasculeMachine);

                // Panels load in the order returned, and each one targets the canvas named in its
                // Name attribute.
                foreach (var panel in panelsACharger) ChargerPanneau(panel, mainWindow);

                if (mainWindow.cv_Prog1 != null)
                {
                    mainWindow.cv_Prog1.IsEnabled = true;
                    mainWindow.UpdateLayout();
                }

                // The lock is released before the slave links are rebuilt, and is also released in
                // the catch so a failed load does not leave it set.
                mainWindow.IsChangingMachineOrFile = false;
                // Runs after every panel is built, so a linked element can find a parent that sits
                // on another panel.
                ReconstruireTamponsEsclaves();
            }
            catch (Exception ex)
            {
                mainWindow.IsChangingMachineOrFile = false;
                ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), "", "critique", mainWindow, true, false, _lang.GetFromPage("Message_Erreur_Main", "34") + "\n" + ex.ToString(), 20);
            }
            finally
            {
                // The follow-up runs on a thread-pool task and marshals back to the UI thread with
                // Invoke. It waits 150 ms first, letting queued layout and undo work from loading
                // settle before the history is cleared.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(150);
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        Controle_Z_Y.Instance.ViderHistorique();
                        Controle_Z_Y.Instance.Suspendre = false;
                        // Counters are recomputed from names on the loaded canvases, overriding
                        // the values the factories set while loading.
                        ElvoLio.UI.Controles.Main.Ouvrir_Fichier.RecalculerCompteursID(mainWindow);
                        mainWindow.SynchroniserListesDeroulantes();
                        Variables.GestionRS232.Instance.InitializeSerialPorts();
                        Variables.GestionEthernet.Instance.InitializeEthernetClients();
                        mainWindow.CentrerVueSurCanvas();
                    });
                });
            }
        }

        /// <summary>
        /// Clears the drop-down lists, closes ports, empties all registries and clears the four
        /// canvases. During a machine switch LayoutsEnMemoire is kept, because it still holds the
        /// layouts the machines are switched between.
        /// </summary>
        private void NettoyerInterfaceEtDonnees(W_Principal mainWindow, bool isBasculeMachine)
        {
            mainWindow.getClearLesListeDeroulante();
            if (!isBasculeMachine) mainWindow.LayoutsEnMemoire.Clear();

            // Ports are closed before the RS232 and Ethernet associations that describe them are
            // cleared.
            Variables.GestionRS232.Instance.CloseAllSerialPorts();
            Variables.GestionEthernet.Instance.CloseAllEthernetClients();

            Variables.AssociationManager.getClearLesClass();
            Variables.AssociationBloquage.AssociationsBloquageElem.Clear();
            Variables.AssociationLimiteTexte.AssociationsLimite.Clear();
            Elements.AssociationDate.AssociationsByDate.Clear();
            Variables.AssociationManager.getClearLesClass();
            Elements.AssociationManagerCode.AssociationsCode.Clear();
            Variables.AssociationManagerRfid.AssociationsRfid.Clear();
            Elements.ElementTexteEnregistre.TousLesElements.Clear();
            Variables.AssociationGroupage.AssociationsGroupes.Clear();
            Variables.AssociationManager.ouvertureTampons.Clear();
            Elements.AssociationAncrage.AssociationsAncrage.Clear();
            Variables.AssociationCoupe.AssociationsCoupe.Clear(); // Vide aussi les découpes individuelles

            // The canvases are cleared last, after their associations are gone.
            if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.Children.Clear();
            if (mainWindow.cv_Prog2 != null) mainWindow.cv_Prog2.Children.Clear();
            if (mainWindow.cv_Prog3 != null) mainWindow.cv_Prog3.Children.Clear();
            if (mainWindow.cv_Prog4 != null) mainWindow.cv_Prog4.Children.Clear();
        }

        /// <summary>
        /// Loads every MachineLayout of the file into LayoutsEnMemoire and returns the layout XML
        /// to load. The choice goes to the exact machine from LastMachineUID, else any connected
        /// machine whose save group has a layout, else the first layout stored. A machine switch
        /// returns "" at once so that all panels load.
        /// </summary>
        private string ExtraireEtCiblerMachine(XDocument xdoc, W_Principal mainWindow, bool isBasculeMachine)
        {
            string targetPanelXml = "";
            if (isBasculeMachine) return targetPanelXml;

            var rootSauvegarde = xdoc.Descendants("Sauvegarde").FirstOrDefault();
            string lastMachineUID = rootSauvegarde?.Attribute("LastMachineUID")?.Value ?? "";

            // A layout without a Categorie attribute is stored as the printer category. Two
            // layouts with the same category leave the later one.
            foreach (var layout in xdoc.Descendants("MachineLayout"))
            {
                string cat = layout.Attribute("Categorie")?.Value ?? "Imprimante";
                mainWindow.LayoutsEnMemoire[cat] = string.Join("", layout.Elements().Select(e => e.ToString()));
            }

            string categorieCible = "";
            // Without any connected machine the choice falls straight to the first stored layout.
            if (mainWindow.MachinesConnectees != null && mainWindow.MachinesConnectees.Any())
            {
                // 1. La machine physique EXACTE connectée
                var machineExacte = mainWindow.MachinesConnectees.FirstOrDefault(m => !string.IsNullOrEmpty(lastMachineUID) && m.IdUnique == lastMachineUID);
                // Si elle a été physiquement déconnectée, on prend n'importe quelle machine du bon format visuel
                var machineCible = machineExacte ?? mainWindow.MachinesConnectees.FirstOrDefault(m => mainWindow.LayoutsEnMemoire.ContainsKey(Controleur.Machines.MachineFactory.ObtenirGroupeSauvegarde(m.Nom)));

                // Example: the file has layouts for the printer group and one other group. If only
                // a machine of the other group is connected and the saved UID matches nothing,
                // that machine is picked and its group's layout is returned.
                if (machineCible != null)
                {
                    string targetModel = Controleur.Machines.MachineFactory.ObtenirGroupeSauvegarde(machineCible.Nom);
                    // If the exact machine's group has no layout in the file, no machine is set
                    // here and the first stored layout is used instead.
                    if (mainWindow.LayoutsEnMemoire.ContainsKey(targetModel))
                    {
                        // The lock raised here stays set; OuvrirFichierXmlAsync lowers it after
                        // every panel has loaded.
                        mainWindow.IsChangingMachineOrFile = true;
                        mainWindow.ActiveMachine = machineCible; // Verrouille l'encre sur l'imprimante réelle
                        categorieCible = targetModel;
                    }
                }
            }

            // The first key follows the order in which the MachineLayout elements were read.
            if (string.IsNullOrEmpty(categorieCible) && mainWindow.LayoutsEnMemoire.Count > 0)
                categorieCible = mainWindow.LayoutsEnMemoire.Keys.FirstOrDefault() ?? "";

            if (!string.IsNullOrEmpty(categorieCible) && mainWindow.LayoutsEnMemoire.ContainsKey(categorieCible))
                targetPanelXml = mainWindow.LayoutsEnMemoire[categorieCible];

            return targetPanelXml;
        }

        /// <summary>
        /// Decides which Panel elements to build. A machine switch loads every Panel in the
        /// document. Otherwise the chosen layout is used; if it fails to parse, the first
        /// MachineLayout; then Panel elements directly under the root for files without layouts;
        /// else nothing.
        /// </summary>
        private IEnumerable<XElement> DeterminerPanneauxACharger(XDocument xdoc, string targetPanelXml, bool isBasculeMachine)
        {
            if (isBasculeMachine) return xdoc.Descendants("Panel");
            if (!string.IsNullOrEmpty(targetPanelXml))
            {
                // A parse failure is swallowed, so the method falls through to the next source.
                try { return XElement.Parse("<Root>" + targetPanelXml + "</Root>").Elements("Panel").ToList(); } catch { }
            }
            var targetLayout = xdoc.Descendants("MachineLayout").FirstOrDefault();
            if (targetLayout != null) return targetLayout.Elements("Panel").ToList();
            // Root! assumes the document has a root element, which XDocument.Parse provides for
            // any string it accepts.
            var panelsAPlat = xdoc.Root!.Elements("Panel").ToList();
            return panelsAPlat.Any() ? panelsAPlat : new List<XElement>();
        }

        /// <summary>
        /// Builds one Panel onto the canvas it names. The first canvas, and panels of the
        /// multi-panel machine value, also update the selected machine, its size and label
        /// settings, and the active machine. The elements are then built, and date variables still
        /// unlinked are matched with texts in this panel.
        /// </summary>
        private void ChargerPanneau(XElement element, W_Principal mainWindow)
        {
            string panelName = element.Attribute("Name")?.Value ?? "";
            // Older files named panels pa_ProgN. Renaming lets FindName find the current canvases.
            panelName = panelName.Replace("pa_Prog", "cv_Prog"); // Rétrocompatibilité

            // A name that matches no Canvas in the window skips the whole panel.
            Canvas? canvas = mainWindow.FindName(panelName) as Canvas;
            if (canvas == null || string.IsNullOrEmpty(panelName)) return;

            canvas.Children.Clear();

            // "Heigth" is checked before "Height", so files written with either name are read.
            // Missing or non-numeric values give 0, which means keep the current size.
            double origW = ParseDoubleSafe(element.Attribute("Width")?.Value, 0);
            double origH = ParseDoubleSafe(element.Attribute("Heigth")?.Value ?? element.Attribute("Height")?.Value, 0);

            // w and h are in the user's unit through convertirAuFormatUtilisateur; origW and origH
            // stay raw and are what gets stored in ReturnWidth and ReturnHeight.
            double w = origW > 0 ? utils.convertirAuFormatUtilisateur(origW) : 0;
            double h = origH > 0 ? utils.convertirAuFormatUtilisateur(origH) : 0;

            // Attributes are read as the panel stores them, together with the category of its
            // enclosing MachineLayout.
            string machineUsed = element.Attribute("Machine")?.Value ?? "Imprimante";
            string parentCategorie = element.Parent?.Attribute("Categorie")?.Value ?? "";
            string imprimanteAttribut = element.Attribute("Imprimante")?.Value ?? "";

            // Un panel StampElec rangé en catégorie Imprimante, ou dont l'imprimante relève du groupe Imprimante, s'ouvre comme Imprimante
            if (machineUsed == "StampElec" && (parentCategorie == "Imprimante" || (!string.IsNullOrEmpty(imprimanteAttribut) && ElvoLio.Controleur.Machines.MachineFactory.ObtenirGroupeSauvegarde(imprimanteAttribut) == "Imprimante")))
                machineUsed = "Imprimante";

            // The raw file values are recorded even for panels that do not change the machine
            // settings.
            Settings.FichierOuvertSettings settingsFichier = Settings.AppConfig.Current.Ouvert;
            if (origW > 0) settingsFichier.ReturnWidth = origW.ToString(); // 🎯 Enregistreur en données BRUTES.
            if (origH > 0) settingsFichier.ReturnHeight = origH.ToString(); // 🎯 Enregistreur en données BRUTES.

            // Only panels on a canvas whose name contains "1", or panels of the multi-panel
            // machine value, change machine settings. A second printer panel on cv_Prog2 is only
            // sized below if it passes this test, so it keeps its current size.
            if (canvas.Name.Contains("1") || machineUsed == "StampElec")
            {
                this.MachinePourOuverture = machineUsed;
                Settings.AppConfig.Current.Ouvert.MachineSelect = machineUsed;

                // The delay is read as a number and truncated, so "12.7" sets 12, and it goes into
                // both the machine block and the open-file settings. The two engraving-type blocks
                // and the cutter block restore shape and corner, with "Rectangulaire" as the
                // corner default instead of the printer's "Arrondi".
                if (machineUsed == "HD1") { var s = Settings.AppConfig.Current.Machine_HD1; if (w > 0) s.width = w; if (h > 0) s.height = h; s.retard = settingsFichier.retard = (int)ParseDoubleSafe(element.Attribute("Retard")?.Value, 0); }
                else if (machineUsed == "PHD" || machineUsed == "HD2") { var s = Settings.AppConfig.Current.Machine_HD2; if (w > 0) s.width = w; if (h > 0) s.height = h; s.retard = settingsFichier.retard = (int)ParseDoubleSafe(element.Attribute("Retard")?.Value, 0); }
                else if (machineUsed == "MPX") { var s = Settings.AppConfig.Current.Machine_Engraving; if (w > 0) s.width = w; if (h > 0) s.height = h; s.forme = element.Attribute("Forme")?.Value ?? "Rectangle"; s.angle = element.Attribute("Angle")?.Value ?? "Rectangulaire"; }
                else if (machineUsed == "SRM20") { var s = Settings.AppConfig.Current.Machine_Srm20; if (w > 0) s.width = w; if (h > 0) s.height = h; s.forme = element.Attribute("Forme")?.Value ?? "Rectangle"; s.angle = element.Attribute("Angle")?.Value ?? "Rectangulaire"; }
                else if (machineUsed == "Traceur") { var s = Settings.AppConfig.Current.Machine_Plotter; if (w > 0) s.width = w; if (h > 0) s.height = h; s.forme = element.Attribute("Forme")?.Value ?? "Rectangle"; s.angle = element.Attribute("Angle")?.Value ?? "Rectangulaire"; }
                else if (machineUsed != "StampElec" && machineUsed != "Banderolage")
                {
                    // Printer panels, the final case, also restore spacing, converted to the user
                    // unit, and the label count, which defaults to 1 and is truncated to an
                    // integer.
                    var s = Settings.AppConfig.Current.Machine_Imprimante;
                    if (w > 0) s.width = w; if (h > 0) s.height = h;
                    s.forme = element.Attribute("Forme")?.Value ?? "Rectangle"; s.angle = element.Attribute("Angle")?.Value ?? "Arrondi"; s.rotation = element.Attribute("Rotation")?.Value ?? "0";
                    s.espacementG = utils.convertirAuFormatUtilisateur(ParseDoubleSafe(element.Attribute("EspacementG")?.Value, 0));
                    s.espacementD = utils.convertirAuFormatUtilisateur(ParseDoubleSafe(element.Attribute("EspacementD")?.Value, 0));
                    s.espacementH = utils.convertirAuFormatUtilisateur(ParseDoubleSafe(element.Attribute("EspacementH")?.Value, 0));
                    s.interEtiquette = utils.convertirAuFormatUtilisateur(ParseDoubleSafe(element.Attribute("EspacementInterEtiquette")?.Value, 0));
                    s.nbEtiquette = (int)ParseDoubleSafe(element.Attribute("NombreEtiquette")?.Value, 1);
                }

                // Settings are saved before the machine switch and mask below, which read them.
                Settings.AppConfig.Save();
                // Only the first canvas reselects the machine and reapplies the mask, so that
                // happens once per load.
                if (canvas.Name.Contains("1"))
                {
                    ForcerChangementMachineActive(mainWindow);
                    mainWindow.AppliquerMasqueCanvas(null);
                }
                // Multi-panel and "Banderolage" panels keep the current canvas size; other panels
                // take the converted size when it is positive.
                if (machineUsed != "StampElec" && machineUsed != "Banderolage") { if (w > 0) canvas.Width = w; if (h > 0) canvas.Height = h; }
            }

            // Same Type dispatch as in production loading, with the window passed along and an
            // RFID branch. A type containing "Code" is built as a code before the Rfid and Image
            // checks.
            foreach (var item in element.Elements())
            {
                string type = item.Element("Type")?.Value ?? "";
                ExtraireCoordonneesCommunes(item, out double left, out double top, out double rotation, out int zIndex);

                // Every factory receives the window, which enables the date-link lookup by
                // registry inside TraiterMultipleVariableDepuisXml.
                if (type.Contains("RichTextBox") || type.Contains("TextBlock")) CreerElementTexte(item, canvas, left, top, rotation, zIndex, mainWindow);
                else if (type.Contains("Rectangle")) CreerElementRectangle(item, canvas, left, top, rotation, zIndex, mainWindow);
                else if (type.Contains("Ellipse")) CreerElementEllipse(item, canvas, left, top, rotation, zIndex, mainWindow);
                else if (type.Contains("Code")) CreerElementCode(item, canvas, left, top, rotation, zIndex, mainWindow);
                else if (type.Contains("Rfid")) CreerElementRfid(item, canvas, left, top, rotation, zIndex, mainWindow);
                else if (type.Contains("Image")) CreerElementImage(item, canvas, left, top, rotation, zIndex, mainWindow);
                else if (type.Contains("Line")) CreerElementTrait(item, canvas, left, top, rotation, zIndex, mainWindow);
            }

            // Les textes liés à une date peuvent être chargés après l'élément qui porte la variable
            foreach (var dateVar in AssociationsByDateVariable.Where(dv => dv.TextDateLien == null))
            {
                // The lookup covers every unlinked date variable, including ones left from earlier
                // panels, but it searches only this panel's XML for the linked name.
                var parentElementXml = element.Elements().FirstOrDefault(x => x.Element("Name")?.Value == dateVar.Element?.Name);
                string? textDateAssocier = parentElementXml?.Element("MultipleVariable")?.Elements()
                    .FirstOrDefault(v => v.Attribute("id")?.Value == dateVar.idMultiVariable.ToString())?.Attribute("TextDateAssocier")?.Value
                    ?? parentElementXml?.Element("TextDateAssocier")?.Value;
                // The link is stored only when a target name exists; a name that matches no text
                // sets the link to null, which leaves it unlinked.
                if (!string.IsNullOrEmpty(textDateAssocier) && textDateAssocier != "NaN")
                    dateVar.TextDateLien = Elements.ElementTexteEnregistre.TrouverDepuisTextBoxNom(textDateAssocier)?.InputTexte;
            }
        }

        /// <summary>
        /// When no machine with a UID is active, picks the first connected machine whose identified
        /// model fits MachinePourOuverture. An existing active machine is never replaced here.
        /// </summary>
        private void ForcerChangementMachineActive(W_Principal mainWindow)
        {
            // An active machine without an IdUnique is treated the same as having none.
            if (mainWindow.ActiveMachine == null || string.IsNullOrEmpty(mainWindow.ActiveMachine.IdUnique))
            {
                // Machines without a Manager are skipped. The printer category matches any
                // ImprimanteManager instead of a single model, and the engraving category accepts
                // two models.
                var machineTrouvee = mainWindow.MachinesConnectees?.FirstOrDefault(m =>
                {
                    if (m.Manager == null) return false;
                    var modele = Controleur.Machines.MachineFactory.IdentifierModele(m.Manager.NomMachine);
                    if (modele == Controleur.Machines.ModeleInterne.Sojet_HD1 && MachinePourOuverture == "HD1") return true;
                    if (modele == Controleur.Machines.ModeleInterne.Sojet_HD2 && MachinePourOuverture == "PHD") return true;
                    if ((modele == Controleur.Machines.ModeleInterne.Roland_MPX || modele == Controleur.Machines.ModeleInterne.Spouleur_Windows_Usinage) && MachinePourOuverture == "MPX") return true;
                    if (modele == Controleur.Machines.ModeleInterne.Roland_SRM20 && MachinePourOuverture == "SRM20") return true;
                    if (modele == Controleur.Machines.ModeleInterne.Plotter_Decoupe && MachinePourOuverture == "Traceur") return true;
                    if (modele == Controleur.Machines.ModeleInterne.StampElec_970 && MachinePourOuverture == "StampElec") return true;
                    if (modele == Controleur.Machines.ModeleInterne.StampElec_1025 && MachinePourOuverture == "StampElec") return true;
                    if (modele == Controleur.Machines.ModeleInterne.TTO && MachinePourOuverture == "Banderolage") return true;
                    if (m.Manager is Controleur.Machines.ImprimanteManager && MachinePourOuverture == "Imprimante") return true;
                    return false;
                });

                // With no match the window keeps no active machine.
                if (machineTrouvee != null)
                {
                    mainWindow.IsChangingMachineOrFile = true;
                    mainWindow.ActiveMachine = machineTrouvee;
                    mainWindow.IsChangingMachineOrFile = false;
                }
            }
        }

        /// <summary>
        /// Shows the label mask dialog for the active machine's model, defaulting to the spooler
        /// model when no machine or manager is set. Stamp models and TTO skip the dialog and only
        /// reapply the mask.
        /// </summary>
        private void OuvrirMasqueSelonMachine(W_Principal mainWindow)
        {
            var modele = Controleur.Machines.ModeleInterne.Spouleur_Windows;
            if (mainWindow.ActiveMachine != null && mainWindow.ActiveMachine.Manager != null)
                modele = Controleur.Machines.MachineFactory.IdentifierModele(mainWindow.ActiveMachine.Manager.NomMachine);

            if (modele == Controleur.Machines.ModeleInterne.StampElec_970 || modele == Controleur.Machines.ModeleInterne.StampElec_1025 || modele == Controleur.Machines.ModeleInterne.TTO) { mainWindow.AppliquerMasqueCanvas(null); return; }
            // The dialog is modal, so the mask is reapplied only after the user closes it.
            UI.Pages.W_Masque_Etiquette w_Masque_Etiquette = new UI.Pages.W_Masque_Etiquette(modele, false, false);
            w_Masque_Etiquette.ShowDialog();
            mainWindow.AppliquerMasqueCanvas(null);
        }

        /// <summary>
        /// Reads the position, rotation and z-order shared by all element types, with 0 for
        /// anything missing or unreadable.
        /// </summary>
        private void ExtraireCoordonneesCommunes(XElement item, out double left, out double top, out double rotation, out int zIndex)
        {
            left = 0; top = 0; rotation = 0; zIndex = 0;
            string? itemCanvasLeft = item.Element("CanvasLeft")?.Value, itemCanvasTop = item.Element("CanvasTop")?.Value, itemMargin = item.Element("Margin")?.Value;
            left = ParseDoubleSafe(itemCanvasLeft, 0);
            top = ParseDoubleSafe(itemCanvasTop, 0);
            rotation = ParseDoubleSafe(item.Element("Rotation")?.Value, 0);
            int.TryParse(item.Element("ZPannel")?.Value, out zIndex);

            // Older files store the position in Margin. That value is used only when both
            // CanvasLeft and CanvasTop are absent. Example: Margin "12,30,0,0" gives left 12 and
            // top 30.
            if (string.IsNullOrEmpty(itemCanvasLeft) && string.IsNullOrEmpty(itemCanvasTop) && !string.IsNullOrEmpty(itemMargin))
            {
                // The margin is split on commas first, so each part arrives at ParseDoubleSafe as
                // a plain number.
                string[] m = itemMargin.Split(',');
                if (m.Length >= 2) { left = ParseDoubleSafe(m[0], 0); top = ParseDoubleSafe(m[1], 0); }
            }
        }

        /// <summary>
        /// Applies horizontal and vertical mirroring from the item's flags by setting a -1 scale
        /// inside the element's TransformGroup. Nothing changes unless at least one flag is exactly
        /// the string "true".
        /// </summary>
        private void RestaurerMiroir(UIElement element, XElement item)
        {
            bool mH = item.Element("MiroirHorizontal")?.Value == "true";
            bool mV = item.Element("MiroirVertical")?.Value == "true";

            if (mH || mV)
            {
                // A centred origin makes the flip happen in place, without moving the element away
                // from its position.
                element.RenderTransformOrigin = new Point(0.5, 0.5);

                TransformGroup tGroup;
                if (element.RenderTransform is TransformGroup tg)
                {
                    tGroup = tg;
                }
                else
                {
                    tGroup = new TransformGroup();
                    // An existing single transform is cloned into the new group, so it keeps
                    // applying alongside the mirror scale.
                    if (element.RenderTransform != null && element.RenderTransform != Transform.Identity)
                    {
                        tGroup.Children.Add(element.RenderTransform.CloneCurrentValue());
                    }

                    element.RenderTransform = tGroup;
                }

                // An existing ScaleTransform in the group is reused, so repeated calls do not
                // stack scales that would cancel each other out.
                ScaleTransform? scaleT = tGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
                if (scaleT == null)
                {
                    scaleT = new ScaleTransform(1, 1);
                    tGroup.Children.Add(scaleT);
                }

                // Only the axes flagged are set to -1; the other axis keeps its current scale.
                if (mH) scaleT.ScaleX = -1;
                if (mV) scaleT.ScaleY = -1;
            }
        }

        /// <summary>
        /// Common finishing step for every factory: position on the canvas, lock, group and group
        /// anchor, individual anchor, rotation, then the cut and engraving parameters read from the
        /// item. Rotation must follow the anchor because it pivots on it.
        /// </summary>
        private void PositionnerBloquerEtGrouperGrille(Grid? grid, double left, double top, double rotation, string? bloquage, string? groupement, string? ancrageStr, XElement? item = null)
        {
            // The position applies to the grid wrapping the element, not to the inner control.
            Canvas.SetLeft(grid, left);
            Canvas.SetTop(grid, top);

            // The lock is matched case-insensitively, so "True" locks as well.
            if (!string.IsNullOrEmpty(bloquage) && bloquage.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                Variables.AssociationBloquage.getAddUnBloquage(grid);
            }

            // Each element joins its group one at a time, and the anchor string for the group is
            // overwritten by each member, so the last member loaded decides it.
            if (!string.IsNullOrEmpty(groupement))
            {
                Variables.AssociationGroupage.GrouperElements(new List<Grid> { grid }, groupement);
                Variables.AssociationGroupage.AncragesDeGroupes[groupement] = ancrageStr!; // 🎯 On utilise la string passée en paramètre
            }

            // A value that is not an enum name leaves the grid without an anchor association.
            if (Enum.TryParse(ancrageStr, out Elements.PointAncrage ancrageEnum))
            {
                Elements.AssociationAncrage.GetOuCreer(grid!).Ancrage = ancrageEnum;
            }
            Elements.Element_Texte.AppliquerRotation(grid, rotation); // Pivot pris sur l'ancrage restauré

            // Lecture de la découpe ISOLÉE sur <Panel> (avec TryParse pour éviter le crash sur les vieux fichiers)
            if (item != null)
            {
                // GetOuCreer runs for every item, so each loaded grid gets a cut association even
                // when the item has no cut fields.
                var assocCoupe = Variables.AssociationCoupe.GetOuCreer(grid!);

                // Fields missing or unreadable keep whatever value the association already had.
                if (int.TryParse(item.Element("ForceCoupe")?.Value, out int fc)) assocCoupe.Force = fc;
                if (int.TryParse(item.Element("VitesseCoupe")?.Value, out int vc)) assocCoupe.Vitesse = vc;

                if (bool.TryParse(item.Element("GraverContour")?.Value, out bool gc)) assocCoupe.GraverContour = gc;
                if (bool.TryParse(item.Element("RemplirGravure")?.Value, out bool rg)) assocCoupe.RemplirGravure = rg;
                if (bool.TryParse(item.Element("GraverBalayage")?.Value, out bool gb)) assocCoupe.GraverBalayage = gb;

                // Si injection manuelle XML des états exclusifs : on verrouille
                if (assocCoupe.GraverBalayage)
                {
                    // Scan engraving excludes contour and fill, so when it is on the other two are
                    // cleared regardless of what the file says.
                    assocCoupe.GraverContour = false;
                    assocCoupe.RemplirGravure = false;
                }

                // Each physical value needs a minimum to be accepted: 0.01 for spacing, depth and
                // step, 0 for retract height, 0.1 for both speeds. Example: "0,005" parses as
                // 0.005 and is ignored.
                if (double.TryParse(item.Element("EspacementGravure")?.Value?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double es) && es >= 0.01)
                    assocCoupe.EspacementRemplissageMm = es;

                if (double.TryParse(item.Element("ProfondeurGravure")?.Value?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pr) && pr >= 0.01)
                    assocCoupe.ProfondeurGravureMm = pr;

                if (double.TryParse(item.Element("PalierGravure")?.Value?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pal) && pal >= 0.01)
                    assocCoupe.PalierDescenteMm = pal;

                if (double.TryParse(item.Element("RemonteeGravure")?.Value?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double rem) && rem >= 0)
                    assocCoupe.HauteurRemonteeMm = rem;

                if (double.TryParse(item.Element("VitesseDescenteGravure")?.Value?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double vd) && vd >= 0.1)
                    assocCoupe.VitesseDescenteMmS = vd;

                if (double.TryParse(item.Element("VitesseAvanceGravure")?.Value?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double va) && va >= 0.1)
                    assocCoupe.VitesseAvanceMmS = va;

                // Spindle speed below 100 is ignored.
                if (int.TryParse(item.Element("RotationBrocheGravure")?.Value, out int rb) && rb >= 100)
                    assocCoupe.VitesseRotationRpm = rb;
            }
        }

        /// <summary>
        /// Builds a text element: a Path for its outline and curvature plus the TextBox itself, in
        /// a grid on the canvas. Date texts get a date association and advance the date counter.
        /// Styling, mirroring, placement and variables follow, and the geometry is computed last.
        /// </summary>
        private void CreerElementTexte(XElement item, Canvas canvas, double left, double top, double rotation, int zIndex, W_Principal? mainWindow)
        {
            // Line breaks are stored in the file as "&%20%&" and turned back into CRLF here. A
            // missing size-limit element counts as "false".
            string? name = item.Element("Name")?.Value ?? "", itemtexteDateAssocier = item.Element("TextDateAssocier")?.Value ?? "",
                    text = item.Element("Contenu")?.Value?.Replace("&%20%&", "\r\n") ?? "", itemDateFormat = item.Element("Date")?.Value ?? "",
                    bloquage = item.Element("Bloquage")?.Value ?? "", groupement = item.Element("Groupement")?.Value ?? "",
                    limite = item.Element("LimtiteTaille")?.Value ?? "false";

            // Date mode needs a non-empty Date value that does not start with "NaN".
            bool dateBool = itemDateFormat != "" && !itemDateFormat.StartsWith("NaN");
            // The number is what remains after removing the fixed and localised prefixes. "Text3"
            // gives 3, but "Text_3" leaves "_3", which fails to parse and gives 0.
            int.TryParse(name.Replace("TextDate", "").Replace("Text", "").Replace(_lang.GetFromPage("Element", "texte_date"), "").Replace(_lang.GetFromPage("Element", "texte"), ""), out int num);

            System.Windows.Shapes.Path sPath = new System.Windows.Shapes.Path { Name = name + "_Path" };
            TextBox encapsuler_textbox = new TextBox { Name = name, Text = text };
            if (item.Element("Souligne")?.Value == "true") encapsuler_textbox.TextDecorations = TextDecorations.Underline;

            // Curvature accepts a comma, and falls to 0 if unreadable. It goes both to the
            // typography association and to CustomizeTextFromXml.
            string courText = item.Element("Courbure")?.Value?.Replace(',', '.') ?? "0";
            double.TryParse(courText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double courbureInitiale);

            // 🎯 RESTAURATION CONTOUR FIXÉ
            string strokeHex = item.Element("StrokeText")?.Value ?? "#00FFFFFF";
            string strokeThkStr = item.Element("StrokeThicknessText")?.Value ?? "0";

            // A transparent outline colour or "NaN" leaves the Path without a Stroke brush.
            if (!string.IsNullOrEmpty(strokeHex) && strokeHex != "#00FFFFFF" && strokeHex != "NaN")
            {
                sPath.Stroke = (SolidColorBrush)new BrushConverter().ConvertFromString(strokeHex)!;
            }

            // The thickness is applied even without a stroke colour; "0" is the default.
            if (double.TryParse(strokeThkStr.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double thkT))
            {
                sPath.StrokeThickness = thkT;
            }

            // The grid is created inside the canvas by Element_Grid. Adding the Path before the
            // TextBox draws the outline beneath the text.
            Grid grid = Elements.Element_Grid.Instance.CreerGridDansCanvas(canvas!)!;
            grid.Children.Add(sPath);
            grid.Children.Add(encapsuler_textbox);

            Elements.AssociationTypographie.GetOuCreer(grid).Courbure = courbureInitiale;

            // Any value containing "true" turns on the size limit for this grid.
            if (limite.Contains("true")) Variables.AssociationLimiteTexte.SetLimite(grid, true);

            if (dateBool)
            {
                // A date text takes its format, automatic flag and stored value. Automatic mode,
                // or a value that fails invariant parsing, uses the current time.
                string format = item.Element("FormatDate")?.Value ?? "dd/MM/yyyy";
                bool auto = (item.Element("DateAutomatique")?.Value?.ToLower() ?? "false") == "true";
                if (!DateTime.TryParse(item.Element("DateTime")?.Value ?? "", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dtVal)) dtVal = DateTime.Now;
                if (auto) dtVal = DateTime.Now;

                // mettreAJourDate runs right after registration, so the box shows the formatted
                // date instead of the stored text.
                Elements.AssociationDate.AssociationsByDate.Add(new Elements.AssociationDate(encapsuler_textbox, format, auto, dtVal));
                Elements.AssociationDate.mettreAJourDate(encapsuler_textbox, true);
                // Each loaded text pushes its counter to at least one above its own number.
                // Example: counter 1 and a text numbered 3 give 4; a later text numbered 2 gives
                // 5.
                Elements.Element_Texte.Instance.id_Texte_Date = Math.Max(num, Elements.Element_Texte.Instance.id_Texte_Date) + 1;
            }
            else Elements.Element_Texte.Instance.id_Texte = Math.Max(num, Elements.Element_Texte.Instance.id_Texte) + 1;

            // Styling values go through as raw strings; missing scales default to "1".
            Elements.Element_Texte.Instance.CustomizeTextFromXml(sPath, encapsuler_textbox, grid,
                item.Element("Background")?.Value ?? "", item.Element("BorderBrush")?.Value ?? "",
                item.Element("Foreground")?.Value ?? "", item.Element("FontSize")?.Value ?? "",
                item.Element("Width")?.Value ?? "", item.Element("Height")?.Value ?? "",
                item.Element("Weight")?.Value ?? "", item.Element("FontStyle")?.Value ?? "",
                item.Element("TextAlignment")?.Value ?? "", item.Element("FontFamilly")?.Value ?? "",
                item.Element("MaxWidth")?.Value ?? "", item.Element("CaractereEspacements")?.Value ?? "",
                item.Element("LigneEspacement")?.Value ?? "", zIndex,
                item.Element("WidthScale")?.Value ?? "1", item.Element("Heightscale")?.Value ?? "1", courbureInitiale);

            // Both the outline path and the text box are mirrored, so they stay aligned.
            RestaurerMiroir(sPath, item);
            RestaurerMiroir(encapsuler_textbox, item);
            PositionnerBloquerEtGrouperGrille(grid, left, top, rotation, bloquage, groupement, item.Element("Ancrage")?.Value ?? "HautGauche", item);
            TraiterMultipleVariableDepuisXml(item, encapsuler_textbox, mainWindow);
            Elements.Element_Texte.MettreAJourGeometrie(encapsuler_textbox, sPath);
        }

        /// <summary>
        /// Builds a rectangle in its own grid. Sizes, thickness and radius accept commas. Fill
        /// defaults to transparent and stroke to black.
        /// </summary>
        private void CreerElementRectangle(XElement item, Canvas canvas, double left, double top, double rotation, int zIndex, W_Principal? mainWindow)
        {
            string name = item.Element("Name")?.Value ?? "", bloquage = item.Element("Bloquage")?.Value ?? "", groupement = item.Element("Groupement")?.Value ?? "";
            // The counter follows the same rule as texts: the larger of the name's number and the
            // current counter, plus one.
            int.TryParse(name.Replace("Rectangle", "").Replace(_lang.GetFromPage("Element", "rectangle"), ""), out int num);
            Elements.Element_Rectangle.Instance.id_Rectangle = Math.Max(num, Elements.Element_Rectangle.Instance.id_Rectangle) + 1;
            System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle { Name = name };
            Grid grid = Elements.Element_Grid.Instance.CreerGridDansCanvas(canvas!, null, rect)!; grid.Children.Add(rect);

            Elements.Element_Rectangle.Instance.CustomizeRectangleFromXml(rect, grid, (item.Element("Width")?.Value ?? "").Replace(",", "."), (item.Element("Height")?.Value ?? "").Replace(",", "."), (item.Element("StrokeThickness")?.Value ?? "").Replace(",", "."), item.Element("Fill")?.Value ?? "#00FFFFFF", item.Element("Stroke")?.Value ?? "#000", (item.Element("Radius")?.Value ?? "0").Replace(",", "."), zIndex);
            RestaurerMiroir(rect, item);
            PositionnerBloquerEtGrouperGrille(grid, left, top, rotation, bloquage, groupement, item.Element("Ancrage")?.Value ?? "HautGauche", item);
        }

        /// <summary>
        /// Builds an ellipse the same way as a rectangle, without a radius; names may carry either
        /// of two fixed prefixes or the localised one.
        /// </summary>
        private void CreerElementEllipse(XElement item, Canvas canvas, double left, double top, double rotation, int zIndex, W_Principal? mainWindow)
        {
            string name = item.Element("Name")?.Value ?? "", bloquage = item.Element("Bloquage")?.Value ?? "", groupement = item.Element("Groupement")?.Value ?? "";
            int.TryParse(name.Replace("Ovale", "").Replace("Ellipse", "").Replace(_lang.GetFromPage("Element", "cercle"), ""), out int num);
            Elements.Element_Ellipse.Instance.id_Ellipse = Math.Max(num, Elements.Element_Ellipse.Instance.id_Ellipse) + 1;
            System.Windows.Shapes.Ellipse ellipse = new System.Windows.Shapes.Ellipse { Name = name };
            Grid grid = Elements.Element_Grid.Instance.CreerGridDansCanvas(canvas!, null, ellipse)!; grid.Children.Add(ellipse);

            Elements.Element_Ellipse.Instance.CustomizeEllipseFromXml(ellipse, grid, (item.Element("Width")?.Value ?? "").Replace(",", "."), (item.Element("Height")?.Value ?? "").Replace(",", "."), (item.Element("StrokeThickness")?.Value ?? "").Replace(",", "."), item.Element("Fill")?.Value ?? "#00FFFFFF", item.Element("Stroke")?.Value ?? "#000", zIndex);
            RestaurerMiroir(ellipse, item);
            PositionnerBloquerEtGrouperGrille(grid, left, top, rotation, bloquage, groupement, item.Element("Ancrage")?.Value ?? "HautGauche", item);
        }

        /// <summary>
        /// Builds a barcode as an Image whose Tag holds the content. Its settings are registered in
        /// AssociationManagerCode, then variables are attached and the bitmap is rendered last so
        /// it reflects them.
        /// </summary>
        private void CreerElementCode(XElement item, Canvas canvas, double left, double top, double rotation, int zIndex, W_Principal? mainWindow)
        {
            string nomElement = item.Element("Name")?.Value ?? "";
            string contenuCode = item.Element("Contenu")?.Value ?? "";
            string format = item.Element("Format")?.Value ?? "DataMatrix";

            // Maps upper-case format names to the names used by the code association. Matching
            // ignores case, and unknown names pass through unchanged. Example: "qr_code" becomes
            // "QrCode", while "Code128" stays as it is.
            var codesMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        { "CODE_128", "Code128" }, { "CODE_39", "Code39" }, { "CODE_93", "Code93" }, { "MSI_PLESSEY", "MSI" },
        { "GS1_128", "Gs1_128" }, { "RSS_14", "Rss14" }, { "RSS_EXPANDED", "RssExpanded" }, { "PHARMA_CODE", "Pharmacode" },
        { "EAN_13", "Ean13" }, { "EAN_8", "Ean8" }, { "UPC_A", "UpcA" }, { "UPC_E", "UpcE" }, { "CODABAR", "Codabar" },
        { "ITF", "Itf14" }, { "ITF_14", "Itf14" }, { "DATA_MATRIX", "DataMatrix" }, { "GS1_DATA_MATRIX", "Gs1_DataMatrix" },
        { "QR_CODE", "QrCode" }, { "AZTEC", "Aztec" }, { "PDF_417", "Pdf417" }, { "MAXICODE", "MaxiCode" }
    };

            if (codesMap.TryGetValue(format, out string? v)) format = v;

            // Only the fixed prefixes are removed here; a localised name leaves a non-number and
            // gives 0.
            int.TryParse(nomElement.Replace("Code_", "").Replace("Code", ""), out int num);
            Elements.Element_Code.Instance.id_Code = Math.Max(num, Elements.Element_Code.Instance.id_Code) + 1;

            System.Windows.Controls.Image image = new System.Windows.Controls.Image { Name = nomElement, Tag = "Code : " + contenuCode };
            Grid grid = Elements.Element_Grid.Instance.CreerGridDansCanvas(canvas!, null, image)!;
            grid.Children.Add(image);

            bool.TryParse(item.Element("Inverser")?.Value ?? "false", out bool inv);
            int.TryParse(item.Element("ComboItem")?.Value ?? "0", out int combo);

            // An association already registered under the same name is replaced, so reloading an
            // element does not duplicate it.
            var existant = Elements.AssociationManagerCode.AssociationsCode.FirstOrDefault(a => a.Image.Name == nomElement);
            if (existant != null) Elements.AssociationManagerCode.AssociationsCode.Remove(existant);

            // Defaults: automatic dimension, no inversion, combo index 0, black code on a
            // transparent background.
            Elements.AssociationManagerCode.AssociationsCode.Add(new Elements.AssociationManagerCode(image, format, contenuCode, item.Element("Dimension")?.Value ?? "Auto", inv, combo, item.Element("CouleurCode")?.Value ?? "#000000", item.Element("CouleurBackground")?.Value ?? "#00FFFFFF"));

            string wS = item.Element("Width")?.Value ?? "100", hS = item.Element("Height")?.Value ?? "100";
            Elements.Element_Code.Instance.CustomizeCodeFromXml(image, grid, wS, hS, zIndex);

            // The scale element names here are "WidthScale" and "HeightScale". A scale of exactly
            // 1 on both axes adds no LayoutTransform.
            string wL = item.Element("WidthScale")?.Value ?? "1", hL = item.Element("HeightScale")?.Value ?? "1";
            double wLv = ParseDoubleSafe(wL, 1), hLv = ParseDoubleSafe(hL, 1);

            if (wLv != 1 || hLv != 1)
                image.LayoutTransform = new ScaleTransform(wLv, hLv);

            // Mirroring and placement come before the variables, and rendering comes after them.
            RestaurerMiroir(image, item);
            PositionnerBloquerEtGrouperGrille(grid, left, top, rotation, item.Element("Bloquage")?.Value ?? "", item.Element("Groupement")?.Value ?? "", item.Element("Ancrage")?.Value ?? "HautGauche", item);
            TraiterMultipleVariableDepuisXml(item, image, mainWindow);

            // SYNCHRONISATION : On demande de calculer l'image correspondant aux nouvelles valeurs
            Elements.Element_Code.Instance.MettreAJourCodeVisuel(image);
        }

        /// <summary>
        /// Builds an image element. The file is looked up by name in the temp extraction folder.
        /// When found, it is copied into the program's image folder, where an existing file of that
        /// name is kept, and that path is used. A null source skips the element; an exception shows
        /// an error naming the file.
        /// </summary>
        private void CreerElementImage(XElement item, Canvas canvas, double left, double top, double rotation, int zIndex, W_Principal? mainWindow)
        {
            string name = item.Element("Name")?.Value ?? "", source = item.Element("Source")?.Value ?? "", tag = item.Element("Tag")?.Value ?? "";
            int.TryParse(name.Replace("Image_", "").Replace("Image", "").Replace(_lang.GetFromPage("Element", "image"), ""), out int num);

            // Example: Tag "D:\logos\logo.png" is looked up as logo.png in the temp folder and
            // becomes imageDir\logo.png. Without a Tag, the Source value is used for the lookup.
            string dossierTemp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElvoLio_Save_Temp");
            string sourceRecherche = string.IsNullOrEmpty(tag) ? source : tag;
            string rf = System.IO.Path.Combine(dossierTemp, System.IO.Path.GetFileName(sourceRecherche));
            if (File.Exists(rf))
            {
                string iD = Controleur.Indispensable.Control_Utils.imageDir ?? ""; if (!Directory.Exists(iD)) Directory.CreateDirectory(iD);
                // The image folder is created when missing. An existing file with the same name is
                // not overwritten, so that file is the one displayed.
                string fD = System.IO.Path.Combine(iD, System.IO.Path.GetFileName(rf)); if (!File.Exists(fD)) File.Copy(rf, fD, true);
                source = fD;
            }

            try
            {
                var img = Elements.Element_Image.Instance.GenererSource(source);
                if (img != null)
                {
                    // The counter only advances when the image source was produced.
                    Elements.Element_Image.Instance.id_Image = Math.Max(num, Elements.Element_Image.Instance.id_Image) + 1;

                    // The Tag keeps the original reference from the file, or the resolved path
                    // when there was none, so the element can be saved again.
                    System.Windows.Controls.Image iElem = new System.Windows.Controls.Image { Name = name, Source = img, Tag = string.IsNullOrEmpty(tag) ? source : tag };
                    Grid g = Elements.Element_Grid.Instance.CreerGridDansCanvas(canvas!, null, iElem)!; g.Children.Add(iElem);

                    Elements.Element_Image.Instance.CustomizeImageFromXml(iElem, g, item.Element("Width")?.Value ?? "", item.Element("Height")?.Value ?? "", item.Element("WidthScale")?.Value ?? "1", item.Element("HeightScale")?.Value ?? "1", zIndex);
                    RestaurerMiroir(iElem, item);
                    PositionnerBloquerEtGrouperGrille(g, left, top, rotation, item.Element("Bloquage")?.Value ?? "", item.Element("Groupement")?.Value ?? "", item.Element("Ancrage")?.Value ?? "HautGauche", item);
                }
            }
            catch (Exception) { ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), "", "erreur", mainWindow, true, false, _lang.GetFromPage("Message_Erreur_Main", "20") + "\n" + System.IO.Path.GetFileName(source), 20); }
        }

        /// <summary>
        /// Builds an RFID element. It shows a shared logo resource, registers the tag settings
        /// (replacing any entry with the same name), applies size, mirror, placement and variables,
        /// then refreshes the RFID button.
        /// </summary>
        private void CreerElementRfid(XElement item, Canvas canvas, double left, double top, double rotation, int zIndex, W_Principal? mainWindow)
        {
            string nomElement = item.Element("Name")?.Value ?? "";
            string contenuRfid = item.Element("Contenu")?.Value ?? "";
            string bloquage = item.Element("Bloquage")?.Value ?? "";
            string groupement = item.Element("Groupement")?.Value ?? "";

            int.TryParse(nomElement.Replace("Rfid_", "").Replace("Rfid", ""), out int num);
            Elements.Element_Rfid.Instance.id_Rfid = Math.Max(num, Elements.Element_Rfid.Instance.id_Rfid) + 1;

            System.Windows.Controls.Image image = new System.Windows.Controls.Image { Name = nomElement, Stretch = System.Windows.Media.Stretch.Uniform };
            // The logo is a resource looked up from the main window; each RFID element shows it in
            // place of content.
            image.Source = (DrawingImage)Application.Current.MainWindow.FindResource("ElvolioRfidLogo");

            Grid grid = Elements.Element_Grid.Instance.CreerGridDansCanvas(canvas!, null, image)!;
            grid.Children.Add(image);

            var existant = Variables.AssociationManagerRfid.AssociationsRfid.FirstOrDefault(a => a.Element.Name == nomElement);
            if (existant != null) Variables.AssociationManagerRfid.AssociationsRfid.Remove(existant);

            // Defaults: chip type "EPC_ASCII", not locked, a default hex password, and 1 attempt
            // when the count is unreadable.
            Variables.AssociationManagerRfid.AssociationsRfid.Add(new Variables.AssociationManagerRfid.AssociationRfid(image, contenuRfid, item.Element("TypePuce")?.Value ?? "EPC_ASCII", item.Element("VerrouillerPuce")?.Value == "true", item.Element("MotDePasseHex")?.Value ?? "00000000", int.TryParse(item.Element("NbEssais")?.Value, out int essais) ? essais : 1));

            Elements.Element_Rfid.Instance.CustomizeRfidFromXml(image, grid, item.Element("Width")?.Value ?? "100", item.Element("Height")?.Value ?? "40", zIndex);

            RestaurerMiroir(image, item);
            PositionnerBloquerEtGrouperGrille(grid, left, top, rotation, bloquage, groupement, item.Element("Ancrage")?.Value ?? "HautGauche", item);
            TraiterMultipleVariableDepuisXml(item, image, mainWindow);

            mainWindow.ActualiserVisibiliteBoutonRfid();
        }

        // Fabrique unitaire du Trait
        private void CreerElementTrait(XElement item, Canvas canvas, double left, double top, double rotation, int zIndex, W_Principal? mainWindow)
        {
            // Builds a line element. Its grid is sized from the line's end X and its thickness,
            // with a minimum height, and filled with a transparent background so the whole box is
            // clickable. The line is also registered in ElementTraitEnregistre.
            string name = item.Element("Name")?.Value ?? "";
            // The localised prefix is removed together with its underscore, then the fixed prefix.
            int.TryParse(name.Replace(_lang.GetFromPage("Element", "trait") + "_", "").Replace("Trait", ""), out int num);
            Elements.Element_Trait.Instance.id_Trait = Math.Max(num, Elements.Element_Trait.Instance.id_Trait) + 1;

            System.Windows.Shapes.Line line = new System.Windows.Shapes.Line { Name = name };
            Grid grid = Elements.Element_Grid.Instance.CreerGridDansCanvas(canvas!, null, line)!;
            grid.Children.Add(line);

            // The stroke is set only when a colour is given; otherwise the line keeps the default
            // Line stroke.
            if (!string.IsNullOrEmpty(item.Element("Stroke")?.Value)) line.Stroke = (SolidColorBrush)new BrushConverter().ConvertFromString(item.Element("Stroke")!.Value)!;
            double.TryParse(item.Element("StrokeThickness")?.Value?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double thk);
            // A missing, unreadable or non-positive thickness draws at 2.
            line.StrokeThickness = thk > 0 ? thk : 2;

            // End points accept commas and default to 0 when unreadable.
            double.TryParse(item.Element("X1")?.Value?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double x1);
            double.TryParse(item.Element("Y1")?.Value?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double y1);
            double.TryParse(item.Element("X2")?.Value?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double x2);
            double.TryParse(item.Element("Y2")?.Value?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double y2);

            line.X1 = x1; line.Y1 = y1; line.X2 = x2; line.Y2 = y2;
            line.StrokeStartLineCap = PenLineCap.Flat; line.StrokeEndLineCap = PenLineCap.Flat; line.Stretch = Stretch.None;
            line.Margin = new Thickness(0);

            // The dash pattern is a comma-separated list of invariant numbers. Example: "4,2"
            // gives 4 on, 2 off.
            string? dash = item.Element("StrokeDashArray")?.Value;
            if (!string.IsNullOrEmpty(dash))
            {
                var dashArray = dash.Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                line.StrokeDashArray = new DoubleCollection(dashArray);
            }

            // On force la bounding box du Grid aux dimensions métier pour que les poignées soient alignées
            grid.Width = x2;
            // The grid height takes the parsed thickness, not the drawn one. Without a
            // StrokeThickness element it is 0 and MinHeight 12 sets the height.
            grid.Height = thk;
            grid.MinHeight = 12;
            grid.Background = Brushes.Transparent; // CRUCIAL : permet d'attraper la souris sur tout le rectangle

            // The z-index is set on the grid directly; the other factories pass zIndex to their
            // Customize method instead.
            Panel.SetZIndex(grid, zIndex);
            RestaurerMiroir(line, item);
            PositionnerBloquerEtGrouperGrille(grid, left, top, rotation, item.Element("Bloquage")?.Value ?? "", item.Element("Groupement")?.Value ?? "", item.Element("Ancrage")?.Value ?? "HautGauche", item);

            // Enregistrement du trait
            Elements.ElementTraitEnregistre.TousLesElements.Add(new Elements.ElementTraitEnregistre(grid, line, name));
        }

        // 🎯 RECONSTRUCTION TAMPONS ESCLAVES
        private void ReconstruireTamponsEsclaves()
        {
            // The "Lien" case of TraiterMultipleVariableDepuisXml queues its links during loading
            // because the parent may not exist yet. This method resolves them once every element
            // has been built.
            var tampons = Variables.AssociationManager.ouvertureTampons;
            if (tampons == null || !tampons.Any()) return;

            // A parent is looked up first as a registered text, then as a code. Only one of the
            // two is used, with the text box preferred.
            foreach (var t in tampons)
            {
                var parent = Elements.ElementTexteEnregistre.TrouverDepuisTextBoxNom(t.ElementParentName);
                var parentCode = Elements.AssociationManagerCode.FindAssociationByCode(t.ElementParentName);

                // On charge l'objet visuel (Physique natif)
                FrameworkElement? visuelParent = (FrameworkElement?)parent?.InputTexte ?? parentCode?.Image;

                // A link whose parent cannot be found is dropped, since the list is cleared below
                // either way.
                if (visuelParent != null)
                {
                    // VITAL : On passe t.IdVariable directement !
                    Variables.AssociationManager.AssociationElements.Add(
                        new Variables.AssociationManager.AssociationElement(t.ElementEsclave, t.IdVariable, visuelParent)
                    );
                }
            }

            // On efface la liste temporaire
            Variables.AssociationManager.ouvertureTampons.Clear();
        }

        // Dossier centralisé : Gère toutes les multi-variables (Liste++, Date, Série, RS232, etc.)
        private void TraiterMultipleVariableDepuisXml(XElement item, FrameworkElement elem, W_Principal? mainWindow)
        {
            // Attaches variable sources to an element from its XML. Current files list them under
            // MultipleVariable, one child per variable with a type, an id and a slot. Older files
            // describe one variable in element fields, chosen by the Colonne value. Each variable
            // is added to its type-specific registry and to MultiVariables.
            var multiVarsXml = item.Element("MultipleVariable");

            // An empty MultipleVariable block falls through to the old single-variable format.
            if (multiVarsXml != null && multiVarsXml.HasElements)
            {
                foreach (var sVar in multiVarsXml.Elements())
                {
                    // Missing attributes are read as "NaN", the placeholder used across these
                    // files.
                    string type = sVar.Attribute("type")?.Value ?? "NaN";
                    string vIdStr = sVar.Attribute("id")?.Value ?? "NaN";
                    string emplacementStr = sVar.Attribute("Emplacement")?.Value ?? vIdStr;

                    // An entry whose id is not an integer is skipped completely.
                    if (int.TryParse(vIdStr, out int vIdValeur))
                    {
                        int emplacement;
                        // Without a readable slot, the slot equals the variable id.
                        if (!int.TryParse(emplacementStr, out emplacement))
                        {
                            emplacement = vIdValeur; // Fallback de sécurité
                        }

                        string colonne = sVar.Attribute("Colonne")?.Value ?? "NaN";
                        string textDateAssocier = sVar.Attribute("TextDateAssocier")?.Value ?? "NaN";
                        string departNum = sVar.Attribute("DepartNum")?.Value ?? "NaN";
                        string valeurNum = sVar.Attribute("ValeurNum")?.Value ?? "NaN";
                        string incrementationNum = sVar.Attribute("IncrementationNum")?.Value ?? "NaN";

                        // An unknown type adds nothing, not even a MultiVariables entry.
                        switch (type)
                        {
                            // Colonne is the column index; unreadable gives column 0.
                            case "Liste CSV":
                                int.TryParse(colonne, out int col);
                                // 🎯 On passe vIdValeur (Lecteur) au constructeur
                                AssociationByCSVColonne.Add(new Variables.AssociationManager.AssociationCSVColonne(elem, col, null, vIdValeur));
                                // 🎯 On ajoute la trace complète pour le manager
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Liste CSV", emplacement));
                                break;

                            // Direct lists keep the raw Colonne string instead of a number.
                            case "Liste directe":
                                // On passe vIdValeur (Lecteur)
                                AssociationByListeDirecte.Add(new Variables.AssociationManager.AssociationListeDirecte(elem, colonne, null, vIdValeur));
                                // 🎯 On ajoute la trace complète pour le manager
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Liste directe", emplacement));
                                break;

                            // A numeric Colonne is the date id, and a readable DateAutomatique
                            // sets the flag. When either is missing it becomes null, not a
                            // default.
                            case "Date":
                                // A null date id and a null flag reach the constructor as they
                                // are.
                                int? idDate = int.TryParse(colonne, out var d) ? d : (int?)null;
                                bool? dateAuto = bool.TryParse(sVar.Attribute("DateAutomatique")?.Value, out var da) ? da : (bool?)null;

                                System.Windows.FrameworkElement? linkedDateText = null;
                                // With a window, the linked text is looked up in the text
                                // registry. Without one (production loading), it is searched by
                                // name in the element's own canvas, first through FindName and
                                // then through a walk of its children.
                                if (!string.IsNullOrEmpty(textDateAssocier) && textDateAssocier != "NaN")
                                {
                                    if (mainWindow != null) linkedDateText = Elements.ElementTexteEnregistre.TrouverDepuisTextBoxNom(textDateAssocier)?.InputTexte;
                                    else
                                    {
                                        var utilsDate = new ElvoLio.Controleur.Indispensable.Control_Utils();
                                        var cvDate = utilsDate.FindParentCanvas(elem);
                                        if (cvDate != null)
                                        {
                                            linkedDateText = cvDate.FindName(textDateAssocier) as FrameworkElement;
                                            if (linkedDateText == null) linkedDateText = utilsDate.FindChildren<FrameworkElement>(cvDate).FirstOrDefault(x => x.Name == textDateAssocier);
                                        }
                                    }
                                }

                                // The "NaN" placeholder is replaced by the dd/MM/yyyy format, and
                                // the list and day-count values fall back to null.
                                string format = sVar.Attribute("FormatDate")?.Value ?? "dd/MM/yyyy";
                                if (format == "NaN") format = "dd/MM/yyyy";

                                string? lstVar = sVar.Attribute("ListeDateVariable")?.Value;
                                if (lstVar == "NaN" || string.IsNullOrWhiteSpace(lstVar)) lstVar = null;

                                string? nbJourXml = sVar.Attribute("NbJour")?.Value;
                                if (nbJourXml == "NaN" || string.IsNullOrWhiteSpace(nbJourXml)) nbJourXml = null;

                                // 🎯 On passe vIdValeur (Lecteur de colonne) pour la date
                                AssociationsByDateVariable.Add(new AssociationsDateVariable(elem, idDate, dateAuto,
                                         lstVar, nbJourXml, linkedDateText, sVar.Attribute("ChoixDate")?.Value ?? "NaN", vIdValeur, 0, format));
                                // 🎯 On ajoute la trace complète
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Date", emplacement));
                                break;

                            // The fixed text comes from the Fixe attribute and is kept as is,
                            // including "NaN" when it is missing.
                            case "Fixe":
                                // 🎯 On passe vIdValeur (Lecteur) POUR L'ÉTIQUETTE DU COFFRE
                                AssociationByFixe.Add(new Variables.AssociationManager.AssociationFixe(elem, sVar.Attribute("Fixe")?.Value ?? "NaN", vIdValeur));
                                // 🎯 On ajoute la trace complète
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Fixe", emplacement));
                                break;

                            // Links are only queued here and resolved by
                            // ReconstruireTamponsEsclaves after the panel is built.
                            case "Lien":
                                ouvertureTampons.Add(new Variables.AssociationManager.ouvertureTampon(elem, vIdValeur, sVar.Attribute("Lien")?.Value ?? "NaN"));
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Lien", emplacement));
                                break;

                            // Only the part of Colonne before the first '&' is the column.
                            // Example: "3&LigneDep=5" gives column 3.
                            case "Série":
                                int.TryParse(colonne.Split('&')[0], out int colInt);
                                int.TryParse(departNum, out int depInt);
                                int.TryParse(incrementationNum, out int incInt);
                                int.TryParse(valeurNum, out int valInt);
                                AssociationsBySerie.Add(new AssociationsSerie(elem, colInt, valInt, incInt, vIdValeur, depInt));
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Série", emplacement));
                                break;

                            // A "NaN" ValeurNum is passed as an empty string; the speed defaults
                            // to 0 when unreadable.
                            case "RS232":
                                int.TryParse(sVar.Attribute("VitesseSerie")?.Value, out int vit);
                                // On passe vIdValeur (Lecteur)
                                AssociationsByRS232.Add(new Variables.AssociationManager.AssociationRS232(elem, sVar.Attribute("PortCOM")?.Value ?? "NaN", vit, sVar.Attribute("Flux")?.Value ?? "NaN", sVar.Attribute("Parity")?.Value ?? "NaN", sVar.Attribute("StopBit")?.Value ?? "NaN", sVar.Attribute("DataBit")?.Value ?? "NaN", valeurNum != "NaN" ? valeurNum : "", vIdValeur));
                                // 🎯 On ajoute la trace complète
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "RS232", emplacement));
                                break;

                            case "Ethernet":
                                int.TryParse(sVar.Attribute("PortEthernet")?.Value, out int port);
                                string ip = sVar.Attribute("AdresseIP")?.Value ?? "127.0.0.1";
                                string nomConn = valeurNum != "NaN" && !string.IsNullOrEmpty(valeurNum) ? valeurNum : "Ethernet";
                                AssociationsByEthernet.Add(new Variables.AssociationManager.AssociationEthernet(elem, ip, port, nomConn, vIdValeur));
                                // 🎯 On ajoute la trace complète
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Ethernet", emplacement));
                                break;

                            // Numbering values default to 0 when unreadable; the constant 1 is
                            // passed to the constructor unchanged.
                            case "Numéro":
                                int.TryParse(departNum, out int depNum);
                                int.TryParse(valeurNum, out int valNum);
                                int.TryParse(incrementationNum, out int incrNum);

                                // On change colonne par limiteNum
                                int.TryParse(sVar.Attribute("LimiteNum")?.Value, out int limiteNum);
                                // The repetition count is read from the attribute spelled
                                // "RepititonNum", the name these files use.
                                int.TryParse(sVar.Attribute("RepititonNum")?.Value, out int repetitionNum);
                                int.TryParse(sVar.Attribute("ZeroNum")?.Value, out int zeroNum);

                                AssociationsByNumero.Add(new Variables.AssociationManager.AssociationNumero(elem, depNum, valNum, limiteNum, incrNum, repetitionNum, zeroNum, 1, vIdValeur));
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Numéro", emplacement));
                                break;

                            // Scan variables carry no settings; the flag true and an empty value
                            // go to the constructor.
                            case "Scan":
                                AssociationsByScan.Add(new Variables.AssociationManager.AssociationScan(elem, true, "", vIdValeur));
                                MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, vIdValeur, "Scan", emplacement));
                                break;
                        }
                    }
                }
            }
            else
            {
                // ========================================================================
                // ANCIEN SYSTÈME : sans bloc <MultipleVariable>, une seule variable décrite par <Colonne>
                // ========================================================================
                string colonne = item.Element("Colonne")?.Value ?? "NaN";
                // Old format: a single variable with id 1 in slot 1, and "NaN" means none. The
                // Colonne value picks the type by these tests, in order: "Scan=" prefix, serial
                // number, RS232, "Liste" prefix, "&LigneDep=", a plain integer for a CSV column,
                // and anything else is a date.
                if (colonne != "NaN")
                {
                    // These fixed values give old files the same shape as one MultipleVariable
                    // entry.
                    int id = 1;
                    int emplacementOld = 1;
                    string departNum = item.Element("DepartNum")?.Value ?? "NaN";
                    string valeurNum = item.Element("ValeurNum")?.Value ?? "NaN";
                    string limiteNum = item.Element("LimiteNum")?.Value ?? "NaN";
                    string incrementationNum = item.Element("IncrementationNum")?.Value ?? "NaN";
                    string repetitionNum = item.Element("RepititonNum")?.Value ?? "NaN";
                    string zeroNum = item.Element("ZeroNum")?.Value ?? "NaN";
                    string textDateAssocier = item.Element("TextDateAssocier")?.Value ?? "NaN";

                    // Any value starting with "Scan=" becomes a scan variable; the rest of the
                    // string is not used.
                    if (colonne.StartsWith("Scan="))
                    {
                        AssociationsByScan.Add(new Variables.AssociationManager.AssociationScan(elem, true, "", id));
                        MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, id, "Scan", emplacementOld));
                    }
                    else if (colonne == "NumeroSerie" || colonne.Contains("NumeroSerie"))
                    {
                        // Old numbering settings come from element fields, with 0 for unreadable
                        // ones.
                        int.TryParse(departNum, out int vDepart);
                        int.TryParse(valeurNum, out int vValeur);
                        int.TryParse(incrementationNum, out int vIncr);
                        int.TryParse(limiteNum, out int vLimite);
                        int.TryParse(repetitionNum, out int vRepet);
                        int.TryParse(zeroNum, out int vZero);

                        AssociationsByNumero.Add(new Variables.AssociationManager.AssociationNumero(elem, vDepart, vValeur, vLimite, vIncr, vRepet, vZero, 1, id));
                        MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, id, "Numéro", emplacementOld));
                    }
                    else if (colonne == "RS232" || colonne.Contains("RS232"))
                    {
                        int.TryParse(item.Element("VitesseSerie")?.Value, out int vit);
                        AssociationsByRS232.Add(new Variables.AssociationManager.AssociationRS232(elem, item.Element("PortCOM")?.Value ?? "NaN", vit, item.Element("Flux")?.Value ?? "NaN", item.Element("Parity")?.Value ?? "NaN", item.Element("StopBit")?.Value ?? "NaN", item.Element("DataBit")?.Value ?? "NaN", valeurNum, id));
                        MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, id, "RS232", emplacementOld));
                    }
                    else if (colonne.StartsWith("Liste"))
                    {
                        // The whole Colonne string, prefix included, is stored as the list
                        // reference.
                        AssociationByListeDirecte.Add(new Variables.AssociationManager.AssociationListeDirecte(elem, colonne, null, id));
                        MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, id, "Liste directe", emplacementOld));
                    }
                    else if (colonne.Contains("&LigneDep="))
                    {
                        // Example: "2&LigneDep=5" gives column 2 and value 0; the start line comes
                        // from DepartNum, not from the text after "=".
                        int.TryParse(colonne.Split('&')[0], out int col);
                        int.TryParse(departNum, out int depart);
                        int.TryParse(incrementationNum, out int incr);
                        AssociationsBySerie.Add(new Variables.AssociationManager.AssociationsSerie(elem, col, 0, incr, id, depart));
                        MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, id, "Série", emplacementOld));
                    }
                    else if (int.TryParse(colonne, out int colInt))
                    {
                        // Example: "4" is CSV column 4. "4a" fails the parse and falls to the date
                        // branch.
                        AssociationByCSVColonne.Add(new Variables.AssociationManager.AssociationCSVColonne(elem, colInt, null, id));
                        MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, id, "Liste CSV", emplacementOld));
                    }
                    else
                    {
                        // Old dates always use the dd/MM/yyyy format and no date id or automatic
                        // flag; the linked text is found through the registry only.
                        string? lstVar = item.Element("ListeDateVariable")?.Value;
                        if (lstVar == "NaN" || string.IsNullOrWhiteSpace(lstVar)) lstVar = null;
                        string? nbJourXml = item.Element("NbJour")?.Value;
                        if (nbJourXml == "NaN" || string.IsNullOrWhiteSpace(nbJourXml)) nbJourXml = null;

                        // Note : L'ancien système des dates utilise id au lieu de idValeur.
                        // Cela ne crasher pas le tampon, car le tampon lit l'ID global de la caisse-forte.
                        AssociationsByDateVariable.Add(new Variables.AssociationManager.AssociationsDateVariable(elem, null, null,
                                 lstVar, nbJourXml, textDateAssocier != "NaN" ? Elements.ElementTexteEnregistre.TrouverDepuisTextBoxNom(textDateAssocier)?.InputTexte : null, item.Element("ChoixDate")?.Value ?? "NaN", id, 0, "dd/MM/yyyy"));
                        MultiVariables.Add(new Variables.AssociationManager.MultiVariable(elem, id, "Date", emplacementOld));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the file's XML, or "" on any failure. A file whose text starts with '&lt;' is
        /// returned as is. Otherwise it is opened as a zip archive: the current config is deleted,
        /// the first .tprint at the archive root is extracted under the file's own base name and
        /// read, and the images and config are unpacked.
        /// </summary>
        private async Task<string> ExtraireXmlDepuisZipAsync(string zipFilePath)
        {
            // The file work runs on the thread pool, so large archives do not block the UI thread
            // while they are read.
            return await Task.Run(() =>
            {
                try
                {
                    // A missing file gives "", which OuvrirFichier reports as a read error.
                    if (!File.Exists(zipFilePath)) return "";
                    string contenuBrut = File.ReadAllText(zipFilePath);
                    // Leading whitespace is ignored, so an XML file starting with a blank line is
                    // still taken as plain XML.
                    if (contenuBrut.TrimStart().StartsWith("<")) return contenuBrut; // Ancien .tprint : le XML seul, sans archive

                    // The old config is removed before extraction, so an archive without a config
                    // leaves none behind; a locked file is left in place.
                    string configPath = System.IO.Path.Combine(ElvoLio.Controleur.Indispensable.Control_Utils.configDir ?? "", "config.config");
                    if (File.Exists(configPath))
                    {
                        try { File.Delete(configPath); }
                        catch { /* L'autre instance gère déjà la lecture */ }
                    }
                    // All documents share one temp folder, so files with the same name from
                    // different archives overwrite each other.
                    string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElvoLio_Save_Temp");
                    Directory.CreateDirectory(tempDir);

                    // 🎯 On récupère le nom original attendu par le logiciel
                    string originalXmlName = System.IO.Path.GetFileNameWithoutExtension(zipFilePath) + ".tprint";

                    // Example: "Client.xprint" containing "Label.tprint" at its root extracts to
                    // Client.tprint in the temp folder. Entries inside subfolders are not
                    // considered.
                    using (ZipArchive archive = ZipFile.OpenRead(zipFilePath)) // Ouverture de l'archive en lecture seule
                    {
                        // Entries whose path contains '/' are excluded, so a .tprint under
                        // Ressources/ cannot be taken as the main file.
                        var tprintEntries = archive.Entries.Where(e => e.FullName.EndsWith(".tprint", StringComparison.OrdinalIgnoreCase) && !e.FullName.Contains("/")).ToList();
                        if (tprintEntries.Count == 0) return "";

                        // With several root .tprint entries, the first in archive order is used.
                        var xmlEntry = tprintEntries.First();
                        string tempXmlPath = System.IO.Path.Combine(tempDir, xmlEntry.Name);

                        if (!xmlEntry.Name.Equals(originalXmlName, StringComparison.OrdinalIgnoreCase))
                        {
                            tempXmlPath = System.IO.Path.Combine(tempDir, originalXmlName);
                        }

                        // The extraction overwrites an earlier copy, then the XML is read back
                        // from disk.
                        xmlEntry.ExtractToFile(tempXmlPath, true);
                        string xmlContent = File.ReadAllText(tempXmlPath);
                        // Resources are unpacked while the archive is still open, before the using
                        // block disposes it.
                        ExtraireFichiersRessources(archive, tempDir);

                        return xmlContent;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a corrupt archive, is logged and returns "" instead of
                    // throwing.
                    Logs.getReadLog("Erreur", "❌ Erreur lors de l'extraction du ZIP : " + ex.Message);
                    return "";
                }
            });
        }

        /// <summary>
        /// Unpacks images under Ressources/ into the temp folder, flattening any subfolders, and
        /// writes any .config under Configs/ to config.config. A failed image write is logged and
        /// skipped; with several configs, the last one written wins.
        /// </summary>
        private void ExtraireFichiersRessources(ZipArchive archive, string tempDir)
        {
            foreach (var entry in archive.Entries)
            {
                // Only the file name is kept, so "Ressources/a/logo.png" lands as logo.png
                // directly in the temp folder.
                string destinationPath = System.IO.Path.Combine(tempDir, System.IO.Path.GetFileName(entry.FullName));
                string extension = System.IO.Path.GetExtension(entry.FullName).ToLowerInvariant();
                bool isImage = extension == ".png" || extension == ".jpg"
                          || extension == ".jpeg" || extension == ".webp" || extension == ".bmp"
                          || extension == ".gif" || extension == ".pdf"
                          || extension == ".svg";

                // The extension test ignores case; the folder prefix is case-sensitive.
                if (entry.FullName.StartsWith("Ressources/") && isImage)
                {
                    try
                    {
                        entry.ExtractToFile(destinationPath, true);
                    }
                    catch (IOException ioEx)
                    {
                        Logs.getReadLog("Erreur", $"❌ Le fichier {destinationPath} est déjà utilisé : {ioEx.Message}");
                    }
                }
                else if (entry.FullName.StartsWith("Configs/") && entry.FullName.EndsWith(".config"))
                {
                    try
                    {
                        string configDir = ElvoLio.Controleur.Indispensable.Control_Utils.configDir ?? "";
                        if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
                        // The config always lands under the same name, replacing the one currently
                        // in the config folder.
                        string configPath = System.IO.Path.Combine(configDir, "config.config");
                        entry.ExtractToFile(configPath, true);
                    }
                    catch (Exception exConfig)
                    {
                        Logs.getReadLog("Erreur", "❌ Erreur import config : " + exConfig.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the visual tree below parent depth-first and calls addAction on every descendant
        /// of type T, including matches nested inside other matches.
        /// </summary>
        private void FindAndAddEventHandlers<T>(DependencyObject parent, Action<T>? addAction) where T : DependencyObject
        {
            if (parent == null) return;

            // The child count is read again at each step, so the walk uses the tree as it is at
            // that moment.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T targetControl && addAction != null) { addAction(targetControl); }
                FindAndAddEventHandlers(child, addAction);
            }
        }

        /// <summary>
        /// Moves a path to the front of the recent-files list, keeps at most 8 entries, stores them
        /// joined by "&amp;-&amp;", rebuilds the Recent menu and saves the config.
        /// </summary>
        public static void addFichierRecent(string fichier)
        {
            if (string.IsNullOrEmpty(fichier)) return;

            // Paths are stored in one string with this separator; empty parts are dropped when
            // splitting.
            string RecentMenuItemSeparator = "&-&";
            List<string> recentFiles = (ElvoLio.Settings.AppConfig.Current.Ouvert.FichierRecent ?? "")
                                        .Split(new[] { RecentMenuItemSeparator }, StringSplitOptions.RemoveEmptyEntries)
                                        .ToList();

            // Matching is exact and case-sensitive, so the same path spelled with different case
            // counts as a different entry.
            if (recentFiles.Contains(fichier)) recentFiles.Remove(fichier);

            recentFiles.Insert(0, fichier);

            // Example: with 8 entries, opening a new file puts it first and drops the oldest.
            if (recentFiles.Count > 8)
                recentFiles = recentFiles.Take(8).ToList();

            ElvoLio.Settings.AppConfig.Current.Ouvert.FichierRecent = string.Join(RecentMenuItemSeparator, recentFiles);

            var mainWindow = Application.Current.MainWindow as ElvoLio.W_Principal;
            if (mainWindow != null && mainWindow.mi_Fichier_Recent != null)
            {
                // The menu is rebuilt from scratch in list order. Each item captures its own path
                // and opens it through a new instance.
                mainWindow.mi_Fichier_Recent.Items.Clear();
                foreach (string path in recentFiles)
                {
                    var instOuverture = new Ouvrir_Fichier();
                    C_Controle_ContexteMenu.AddMenuItem(mainWindow.mi_Fichier_Recent, path, "", "", () => instOuverture.OuvrirFichier(path, mainWindow));
                }
            }

            // Saving here keeps the list across restarts.
            ElvoLio.Settings.AppConfig.Save();
        }

        /// <summary>
        /// Removes a path from the recent-files list if present. It then saves and rebuilds the
        /// menu so that each item checks its file still exists before opening it.
        /// </summary>
        public static void RemoveFichierRecent(string fichier)
        {
            if (string.IsNullOrEmpty(fichier)) return;

            string RecentMenuItemSeparator = "&-&";
            List<string> recentFiles = (ElvoLio.Settings.AppConfig.Current.Ouvert.FichierRecent ?? "")
                                        .Split(new[] { RecentMenuItemSeparator }, StringSplitOptions.RemoveEmptyEntries)
                                        .ToList();
            // An unknown path changes nothing, so the menu is not rebuilt.
            if (recentFiles.Contains(fichier))
            {
                recentFiles.Remove(fichier);
                ElvoLio.Settings.AppConfig.Current.Ouvert.FichierRecent = string.Join(RecentMenuItemSeparator, recentFiles);
                ElvoLio.Settings.AppConfig.Save();

                var mainWindow = Application.Current.MainWindow as ElvoLio.W_Principal;
                if (mainWindow != null && mainWindow.mi_Fichier_Recent != null)
                {
                    mainWindow.mi_Fichier_Recent.Items.Clear();
                    foreach (string path in recentFiles)
                    {
                        var instOuverture = new Ouvrir_Fichier();
                        C_Controle_ContexteMenu.AddMenuItem(mainWindow.mi_Fichier_Recent, path, "", "", () =>
                        {
                            // A missing file shows a read error and is removed from the list by a
                            // recursive call, which rebuilds the menu again.
                            if (!File.Exists(path)) { ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "", _lang.GetFromPage("Message_Erreur_Main", "19") ?? "", "erreur", mainWindow, true, false, "", 20); RemoveFichierRecent(path); return; }
                            instOuverture.OuvrirFichier(path, mainWindow);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Parses a number whether it uses a dot or a comma as the decimal mark. Blank input, "NaN"
        /// or unreadable text returns the fallback.
        /// </summary>
        private double ParseDoubleSafe(string? val, double fallback = 0)
        {
            // "NaN" is the placeholder for "no value" in saved files, so it returns the fallback
            // instead of double.NaN.
            if (string.IsNullOrWhiteSpace(val) || val.Equals("NaN")) return fallback;
            val = val.Replace(',', '.');
            // Example: "12,5" becomes "12.5" and parses as 12.5. "1.234,5" becomes "1.234.5",
            // which fails and returns the fallback.
            return double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : fallback;
        }
    }
}
