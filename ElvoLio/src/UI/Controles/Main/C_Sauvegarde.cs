/*
 * Saves the active document as a zip archive. sauvegardeClassic finds the cv_Prog canvases under
 * the main window's grid_Save and builds the XML in EnregistrerXmlDansFichier, which uses
 * GenererXmlPanel and the CreateElementFrom methods. It also captures a PNG thumbnail of cv_Prog1,
 * collects the image files the canvases use, and packs everything with the config file at the
 * target path. sauvegardeSous asks for a path first, while sauvegardeAutomatique and
 * SaveAvantEvent decide whether and where to save; each of them ends in sauvegardeClassic. Undo
 * recording on Controle_Z_Y is paused for the save and released later through the dispatcher. The
 * static flag Ouvrir_Fichier.FichierActuelEstAncien chooses between the 0.7 element layout and the
 * newer one, so the format question must be settled before any element is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Xml.Linq;
using Clipper2Lib;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Gestion;
using ElvoLio.UI.Pages;
using Path = System.IO.Path;
using System.Windows.Input;
using Microsoft.Win32;
using ElvoLio.Controleur.Variables; 

namespace ElvoLio.UI.Controles.Main 
{
    /// <summary>
    /// Holds only a log helper and a utility instance, so every call reads the active document, the
    /// main window and the configuration afresh rather than keeping document state between calls.
    /// </summary>
    internal class C_Sauvegarde
    {
        /// <summary>
        /// Shell notification, called after the file association is written so that Windows
        /// refreshes the icons and open command it shows for .xprint files.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        private Gestion_Des_Logs Logs = new Gestion_Des_Logs();
        private Control_Utils utils = new Control_Utils();
        /// <summary>
        /// Read through the singleton on each access, so a language change made elsewhere shows up
        /// in the next dialog or message box this class opens.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;

        // ================================================================
        // 🔥 LOGIQUE DE SAUVEGARDE
        // ================================================================

        public void sauvegardeAutomatique()
        {
            // The autosave setting must be on. Like the window close, only a modified document
            // that already has its file is saved, silently, onto that file.
            DocumentState docActif = DocumentManager.DocumentActif;
            // Passing true only skips the success box; if the save throws, sauvegardeClassic still
            // shows its error box, so an autosave failure is never fully silent.
            if (!AppConfig.Current.Proprieter.sauvegardeAutomatique || docActif == null || !docActif.IsDirty || string.IsNullOrEmpty(docActif.CheminDefinitif)) return;
            sauvegardeClassic(docActif.CheminDefinitif, true);
        }

        /// <summary>
        /// Asks the user for a target path, closes any other tab already open on that file, renames
        /// the active document and its tab, then writes through sauvegardeClassic. Cancelling the
        /// dialog or having no main window or no active document changes nothing.
        /// </summary>
        public void sauvegardeSous()
        {
            try
            {
                // Tabs, title and canvases all live on W_Principal, so without it there is nothing
                // to rename or save.
                W_Principal mainWindow = System.Windows.Application.Current.MainWindow as W_Principal;
                if (mainWindow == null) return;

                DocumentState docActif = DocumentManager.DocumentActif;
                if (docActif == null) return; 

                // Removes a trailing " - Nouveau N" suffix from the default file name, ignoring
                // case and the spaces around the dash; for example "Plan - Nouveau 3" becomes
                // "Plan". A null display name starts from "Nouveau programme" instead.
                string nomParDefaut = Regex.Replace(docActif.NomAffichage ?? "Nouveau programme", @"\s*-\s*Nouveau\s*\d+$", "", RegexOptions.IgnoreCase);

                // The first filter entry restricts the dialog to .xprint files; the second lets
                // the user pick any file.
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = $"{_lang.GetFromPage("Menu", "Fichier")} {Control_Utils.logiciel} (*.xprint)|*.xprint|{_lang.GetFromPage("Info_Generique", "tous_Fichiers")} (*.*)|*.*",
                    Title = _lang.GetFromPage("Info_Generique", "Enregistrer_Fichier") + " " + Control_Utils.logiciel,
                    FileName = nomParDefaut
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // The file name without its extension becomes the new display name, so
                    // choosing Plan.xprint names the tab and window "Plan".
                    string newPath = saveFileDialog.FileName;
                    string nomNettoye = System.IO.Path.GetFileNameWithoutExtension(newPath);

                    // Compares without case because two spellings of the same Windows path point
                    // to one file; only another tab with exactly this path is found.
                    DocumentState docExistant = DocumentManager.DocumentsOuverts.Values
                        .FirstOrDefault(d => string.Equals(d.CheminDefinitif, newPath, StringComparison.OrdinalIgnoreCase));

                    if (docExistant != null && docExistant.Id != docActif.Id)
                    {
                        // Its file is about to be replaced, so its changes are not asked about:
                        // the tab then closes at once, without switching the active document.
                        docExistant.IsDirty = false;
                        Ouvrir_Fichier.FermerOnglet(mainWindow, docExistant.Id);
                    }

                    // Set before sauvegardeClassic runs so its check for a document without a path
                    // passes instead of sending control back to this dialog.
                    docActif.CheminDefinitif = newPath;
                    docActif.NomAffichage = nomNettoye;

                    // Stored in the configuration as the currently open file; AppConfig.Save at
                    // the end writes it to disk.
                    AppConfig.Current.Ouvert.UrlFihcierOuvert = newPath;

                    // The tab for a document is the Border whose Tag equals the document Id; its
                    // Grid's first TextBlock is the visible label.
                    var border = mainWindow.wp_OuvertureFichier.Children.OfType<Border>()
                        .FirstOrDefault(b => b.Tag?.ToString() == docActif.Id);

                    if (border != null)
                    {
                        if (border.Child is Grid grid)
                        {
                            var textBlock = grid.Children.OfType<TextBlock>().FirstOrDefault();
                            if (textBlock != null) textBlock.Text = nomNettoye;
                        }
                    }

                    // sauvegardeClassic catches its own errors, so the recent-files list, the
                    // title and the configuration are updated even when the archive could not be
                    // written.
                    sauvegardeClassic(newPath);
                    Ouvrir_Fichier.addFichierRecent(newPath);

                    // Window title is the application title, a dash, then the file name without
                    // extension.
                    mainWindow.Title = AppConfig.Current.Api.titre + " - " + nomNettoye;
                    AppConfig.Save();
                }
            }
            catch (Exception ex)
            {
                // Only logged; unlike a failed write, a failure here shows no message box.
                Logs.getReadLog("Erreur de sélection", "Impossible d'ouvrir la fenêtre de sauvegarde : " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the active document to urlSauvegarde as a zip archive. A document with no path
        /// yet, or a target whose text contains Control_Utils.saveDir, is sent to sauvegardeSous so
        /// the user picks a real file. On success the document gets this path and is marked clean,
        /// and with silencieux false a confirmation box appears.
        /// </summary>
        public void sauvegardeClassic(string urlSauvegarde, bool silencieux = false)
        {
            DocumentState docActif = DocumentManager.DocumentActif;

            // Si ce n'est pas un fichier officiel qu'on sauvegarde
            if (string.IsNullOrEmpty(docActif?.CheminDefinitif ?? "") || urlSauvegarde.Contains(Control_Utils.saveDir))
            {
                sauvegardeSous();
                return;
            }

            // Set before the try so the finally below always clears it, including after the early
            // returns inside the try.
            Controle_Z_Y.Instance.Suspendre = true;

            try
            {
                W_Principal mainWindow = System.Windows.Application.Current.MainWindow as W_Principal;
                if (mainWindow?.grid_Save == null) return;
                if (docActif == null) return;

                // Every Canvas below grid_Save whose name contains cv_Prog is collected, at any
                // depth, and the same list feeds the XML, the thumbnail and the image scan.
                List<Canvas> targetCanvases = utils.FindChildren<Canvas>(mainWindow.grid_Save)
                                      .Where(c => c.Name.Contains("cv_Prog")).ToList();

                // 1. Création du dossier temporaire pour assembler le futur fichier
                string tempDir = Path.Combine(Path.GetTempPath(), "ElvoLio_Save_" + Guid.NewGuid().ToString());
                // A GUID in the folder name gives each save its own working folder under the
                // user's temp path, so leftover files from another save cannot be mixed in.
                Directory.CreateDirectory(tempDir);
                
                // Fixed names inside the temp folder; CreateZipArchive renames the XML entry after
                // the target file when packing it.
                string xmlTempPath = Path.Combine(tempDir, "document.tprint");
                string miniatureTempPath = Path.Combine(tempDir, "miniature.png");

                // 2. On génère le XML (On vide la mémoire des layouts avant)
                mainWindow.LayoutsEnMemoire.Clear(); 
                // LayoutsEnMemoire was emptied just before, so in the new format the file holds
                // only the layout of the current machine category, rebuilt inside this call.
                EnregistrerXmlDansFichier(xmlTempPath, targetCanvases, mainWindow);

                // 3. On prend la capture d'écran (Miniature)
                Canvas firstCanvas = targetCanvases.FirstOrDefault(c => c.Name == "cv_Prog1");
                // Only cv_Prog1 is photographed; without it no PNG exists and CreateZipArchive
                // leaves the miniature entry out.
                if (firstCanvas != null)
                {
                    CaptureMiniature(firstCanvas, miniatureTempPath);
                }

                // 4. RÉCUPÉRATION DES IMAGES (Ressources/)
                List<string> cheminsImages = ObtenirCheminsImagesUtilisees(targetCanvases);

                // 5. Création de l'archive finale en passant la liste des images
                CreateZipArchive(urlSauvegarde, xmlTempPath, miniatureTempPath, cheminsImages);

                // 6. Nettoyage du temporaire
                Directory.Delete(tempDir, true);
                // saveTypeWindows is set by AssocierExtensionWindows when it finishes without
                // error, so the registry is written on the first successful save and skipped after
                // that.
                if (!AppConfig.Current.Api.saveTypeWindows)
                {
                    AssocierExtensionWindows();
                }
                // Path and clean state change only after the archive is in place; any exception
                // above leaves the document dirty and its path unchanged.
                docActif.CheminDefinitif = urlSauvegarde;
                docActif.IsDirty = false;

                // Refreshes the tab label, which sauvegardeSous may just have changed through
                // NomAffichage.
                var border = mainWindow.wp_OuvertureFichier.Children.OfType<Border>()
                        .FirstOrDefault(b => b.Tag?.ToString() == docActif.Id);

                if (border != null)
                {
                    if (border.Child is Grid grid)
                    {
                        var textBlock = grid.Children.OfType<TextBlock>().FirstOrDefault();
                        if (textBlock != null) textBlock.Text = docActif.NomAffichage;
                    }
                }

                // The success is logged even for silent autosaves; only the message box depends on
                // silencieux.
                Logs.getReadLog("Sauvegarde", "Sauvegarde réussie vers : " + urlSauvegarde);

                if (!silencieux)
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Message_Info_Main", "11") ?? "", 
                                                    _lang.GetFromPage("Message_Info_Main", "7") ?? "", 
                                                    "info", null, false, false, "", 20);
                }
            }
            catch (Exception ex)
            {
                // Errors from the XML, thumbnail-free zip or temp folder steps land here, and the
                // error box is shown whether or not the save was silent.
                Logs.getReadLog("Erreur de sauvegarde", "Une erreur est survenue lors de la sauvegarde : " + ex.Message);
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Message_Info_Main", "11") ?? "", 
                                                _lang.GetFromPage("Message_Erreur_Main", "38") ?? "",
                                                "erreur", null, false, false, "", 20);
            }
            finally
            {
                // Queued at Background priority, so dispatcher work of higher priority already
                // pending after the save runs while undo recording is still paused.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Controle_Z_Y.Instance.Suspendre = false;
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Asks a yes/no question before an action. On "oui" it saves to the open file recorded in
        /// the configuration when urlFichierSave is set, otherwise through the save-as dialog; any
        /// other answer saves nothing.
        /// </summary>
        public void SaveAvantEvent()
        {
            W_MessageBox question = new W_MessageBox(_lang.GetFromPage("Message_Info_Main", "11") ?? "", 
                                                         _lang.GetFromPage("Message_Info_Main", "12") ?? "", 
                                                         "info", true, true, "");
            
            // Attached before ShowDialog, which blocks until the box closes, so the save runs
            // before SaveAvantEvent returns to its caller.
            question.Closed += (sender, e) =>
            {
                if (question.ReturnValue == "oui")
                {
                    if (!string.IsNullOrEmpty(AppConfig.Current.Fichier.urlFichierSave))
                    {
                        sauvegardeClassic(AppConfig.Current.Ouvert.UrlFihcierOuvert);
                    }
                    else
                    {
                        sauvegardeSous();
                    }
                }
            };
            question.ShowDialog();
        }

        // ------------------------------------------------------------
        // GÉNÉRATION XML
        // ------------------------------------------------------------
        private void EnregistrerXmlDansFichier(string cheminFichier, List<Canvas> targetCanvases, W_Principal mainWindow)
        {
            // Written into the Password attribute; when no file password is configured the literal
            // text NaN is stored instead.
            string key = string.IsNullOrEmpty(AppConfig.Current.Fichier.motDePasseFichier) ? "NaN" : AppConfig.Current.Fichier.motDePasseFichier;
            // Empty when no machine is active, so LastMachineUID is then an empty attribute.
            string currentMachineUID = mainWindow.ActiveMachine?.IdUnique ?? "";

            // Only a file opened in the 0.7 format triggers the question; answering "non"
            // converts, any other answer keeps 0.7 for this save.
            bool versionAncienne = Ouvrir_Fichier.FichierActuelEstAncien;

            if (versionAncienne)
            {
                W_MessageBox question = new W_MessageBox("Format de sauvegarde", "Ce fichier utilise l'ancienne version (0.7). Souhaitez-vous le sauvegarder dans l'ancienne version ou le convertir à la nouvelle version ?", "question", true, true, "", mainWindow);
                question.ShowDialog(); 
                if (question.ReturnValue == "non") 
                {
                    versionAncienne = false; 
                    // The shared flag is also read by every CreateElementFrom method, so turning
                    // it off here makes all elements of this save, and later saves of the file,
                    // use the new layout.
                    Ouvrir_Fichier.FichierActuelEstAncien = false; 
                }
            }

            // New files get Control_Utils.versionSave, or "1.0" when that is null.
            string activeVersion = versionAncienne ? "0.7" : (Control_Utils.versionSave ?? "1.0");

            // The root carries the file-level settings as attributes: format version, Excel path,
            // password and the UID of the last machine; panels or machine layouts follow as
            // children.
            var root = new XElement("Sauvegarde",
                new XAttribute("version", activeVersion),   
                new XAttribute("editeur", "CalleLin"),
                new XAttribute("Excel", AppConfig.Current.Fichier.urlEXCEL ?? ""),
                new XAttribute("Password", key),
                new XAttribute("LastMachineUID", currentMachineUID)
            );

            // Category used when no machine is active; otherwise MachineFactory maps the machine
            // name to the group under which its layout is stored.
            string categorie = "Imprimante";
            bool isStampElec = false; // Initialisation

            if (mainWindow.ActiveMachine != null)
            {                
                // Calcul de la catégorie pour les futurs savedata
                categorie = MachineFactory.ObtenirGroupeSauvegarde(mainWindow.ActiveMachine.Nom);

                // Identification du modèle réel
                ModeleInterne mi = MachineFactory.IdentifierModele(mainWindow.ActiveMachine.Nom);
                // Only the two StampElec models save every canvas; any other machine saves only
                // cv_Prog1.
                isStampElec = (mi == ModeleInterne.StampElec_970 || mi == ModeleInterne.StampElec_1025);
            }

            var categoryElement = new XElement("MachineLayout", new XAttribute("Categorie", categorie));

            // The 0.7 format has no machine layouts: it holds cv_Prog1 as panel pa_Prog1 followed
            // by three empty placeholder panels with ids 2 to 4, whatever the machine.
            if (versionAncienne)
            {
                var cv1 = targetCanvases.FirstOrDefault(c => c.Name == "cv_Prog1");
                if (cv1 != null)
                {
                    XElement panel1 = GenererXmlPanel(cv1);
                    // GenererXmlPanel names the panel after the canvas, so the name is changed to
                    // the pa_Prog form that the 0.7 layout uses.
                    panel1.Attribute("Name")?.SetValue("pa_Prog1");
                    root.Add(panel1);
                }
                root.Add(new XElement("Panel", new XAttribute("id", "2"), new XAttribute("Name", "pa_Prog2")));
                root.Add(new XElement("Panel", new XAttribute("id", "3"), new XAttribute("Name", "pa_Prog3")));
                root.Add(new XElement("Panel", new XAttribute("id", "4"), new XAttribute("Name", "pa_Prog4")));
            }
            else
            {
                if (isStampElec)
                {
                    // Sorted as strings, so panels keep a stable order between saves; for example
                    // cv_Prog10 would come before cv_Prog2.
                    foreach (var c in targetCanvases.OrderBy(c => c.Name)) 
                        categoryElement.Add(GenererXmlPanel(c));
                }
                else
                {
                    var printCanvas = targetCanvases.FirstOrDefault(c => c.Name == "cv_Prog1");
                    if (printCanvas != null)
                        categoryElement.Add(GenererXmlPanel(printCanvas));
                }

                // Mise à jour dictionnaire
                mainWindow.LayoutsEnMemoire[categoryElement.Attribute("Categorie").Value] =
                    string.Join("", categoryElement.Elements().Select(e => e.ToString()));

                // Réinsertion globale
                foreach (var layoutKv in mainWindow.LayoutsEnMemoire)
                {
                    // Each category's panels are kept as concatenated XML text without a single
                    // root, so the category element built above reaches the file only through this
                    // dictionary; an empty entry is skipped.
                    if (!string.IsNullOrEmpty(layoutKv.Value))
                    {
                        try
                        {
                            // Wrapping the fragment in a Root element makes it parseable; its
                            // child panels then move under a new MachineLayout tagged with the
                            // category. A fragment that fails to parse is logged and left out
                            // while the rest of the file is still written.
                            XElement layoutEls = XElement.Parse("<Root>" + layoutKv.Value + "</Root>");
                            root.Add(new XElement("MachineLayout",
                                new XAttribute("Categorie", layoutKv.Key),
                                layoutEls.Elements()
                            ));
                        }
                        catch (Exception ex) 
                        { 
                            Logs.getReadLog("Erreur XML", $"Impossible d'ajouter le layout {layoutKv.Key} : {ex.Message}");
                        }
                    }
                }
            }
            // Written to the temp XML file, which CreateZipArchive then packs into the archive.
            XDocument doc = new XDocument(root);
            doc.Save(cheminFichier);
        }

        /// <summary>
        /// Builds one Panel element for a canvas. The machine model picks which settings block
        /// gives the panel size, shape and corner style. Sizes and margins are converted from
        /// pixels to the user's unit, and ProcessCanvasChildren then appends the canvas's elements.
        /// </summary>
        public XElement GenererXmlPanel(Canvas canvas)
        {
            W_Principal mainWindow = System.Windows.Application.Current.MainWindow as W_Principal;

            // 1. Récupération de l'UID et du Nom réel
            string uidToSave = "";
            string nomReelToSave = ""; // Le nom long demandé

            // Machine UID and full name come from the active machine when there is one; the
            // configuration fills them in further down when they stay empty.
            if (mainWindow?.ActiveMachine != null)
            {
                uidToSave = mainWindow.ActiveMachine.IdUnique ?? ""; 
                nomReelToSave = mainWindow.ActiveMachine.Nom ?? "";
            }

            // Defaults kept by branches that do not set them: only the printer branch sets
            // rotation, margins, label spacing and count, so other machines save 0 margins and one
            // label.
            string formToUse = "Rectangle";
            string angleToUse = "Rectangulaire";
            string rotationToUse = "0";
            double espacementG = 0, espacementD = 0, espacementH = 0, interEtiquette = 0;
            int nbEtiquette = 1;
            int retardMachine = 0;
            double width = 0, height = 0;
            string machineGenerique = "Imprimante";

            // Détection du type machine via ModeleInterne
            ModeleInterne modSauvegarde;
            // Without an active machine the model is identified from the machine name last
            // selected in the configuration.
            if (mainWindow?.ActiveMachine != null)
            {
                modSauvegarde = MachineFactory.IdentifierModele(mainWindow.ActiveMachine.Nom);
            }
            else
            {
                modSauvegarde = MachineFactory.IdentifierModele(AppConfig.Current.Ouvert.MachineSelect ?? "");
            }

            // Calcul du modèle pour StampElec
            bool isStampElec = (modSauvegarde == ModeleInterne.StampElec_970 || modSauvegarde == ModeleInterne.StampElec_1025);

            // Each model reads its own settings block; the ! operator only silences nullability
            // warnings and does not check that the block exists at run time.
            if (modSauvegarde == ModeleInterne.Sojet_HD1)
            {
                machineGenerique = "HD1";
                width = AppConfig.Current.Machine_HD1!.width;
                height = AppConfig.Current.Machine_HD1!.height;
                // Only the HD1 and HD2 branches set a delay; every other machine saves Retard as
                // 0.
                retardMachine = (int)AppConfig.Current.Machine_HD1!.retard;
            }
            else if (modSauvegarde == ModeleInterne.Sojet_HD2)
            {
                machineGenerique = "PHD";
                width = AppConfig.Current.Machine_HD2!.width;
                height = AppConfig.Current.Machine_HD2!.height;
                retardMachine = (int)AppConfig.Current.Machine_HD2!.retard;
            }
            else if (modSauvegarde == ModeleInterne.Roland_SRM20)
            {
                machineGenerique = "SRM20";
                width = AppConfig.Current.Machine_Srm20!.width;
                height = AppConfig.Current.Machine_Srm20!.height;
                formToUse = AppConfig.Current.Machine_Srm20!.forme ?? "Rectangle";
                angleToUse = AppConfig.Current.Machine_Srm20!.angle ?? "Rectangulaire";
            }
            else if (modSauvegarde == ModeleInterne.Plotter_Decoupe)
            {
                machineGenerique = "Traceur";
                width = AppConfig.Current.Machine_Plotter!.width;
                height = AppConfig.Current.Machine_Plotter!.height;
                formToUse = AppConfig.Current.Machine_Plotter!.forme ?? "Rectangle";
                angleToUse = AppConfig.Current.Machine_Plotter!.angle ?? "Rectangulaire";
            }
            else if (modSauvegarde == ModeleInterne.Roland_MPX || modSauvegarde == ModeleInterne.Spouleur_Windows_Usinage)
            {
                machineGenerique = "MPX";
                width = AppConfig.Current.Machine_Engraving!.width;
                height = AppConfig.Current.Machine_Engraving!.height;
                formToUse = AppConfig.Current.Machine_Engraving!.forme ?? "Rectangle";
                angleToUse = AppConfig.Current.Machine_Engraving!.angle ?? "Rectangulaire";
            }
            else if (isStampElec)
            {
                machineGenerique = "StampElec";
                // An explicit positive Width wins; otherwise the rendered ActualWidth is used,
                // which also covers a Width left at NaN.
                width = !double.IsNaN(canvas.Width) && canvas.Width > 0 ? canvas.Width : canvas.ActualWidth;
                height = !double.IsNaN(canvas.Height) && canvas.Height > 0 ? canvas.Height : canvas.ActualHeight;
                formToUse = "Rectangle";
                angleToUse = "Arrondi";
            }
            else // Imprimante (ou NORSATIA_Tracker par défaut)
            {
                // Every model not matched above lands here and takes the printer settings,
                // including the label layout values.
                machineGenerique = "Imprimante";
                MachineImprimanteSettings settings = AppConfig.Current.Machine_Imprimante;
                width = settings.width;
                height = settings.height;
                formToUse = settings.forme ?? "Rectangle";
                angleToUse = settings.angle ?? "Arrondi";
                rotationToUse = settings.rotation ?? "0";
                espacementG = settings.espacementG;
                espacementD = settings.espacementD;
                espacementH = settings.espacementH;
                interEtiquette = settings.interEtiquette;
                nbEtiquette = settings.nbEtiquette;
            }

            // A configured size of zero or less falls back to the canvas size; for example a
            // plotter width of 0 with a canvas Width of 400 saves 400 pixels before conversion.
            if (width <= 0) width = !double.IsNaN(canvas.Width) && canvas.Width > 0 ? canvas.Width : canvas.ActualWidth;
            if (height <= 0) height = !double.IsNaN(canvas.Height) && canvas.Height > 0 ? canvas.Height : canvas.ActualHeight;

            // When no active machine supplied a UID, the selected machine ID and printer name
            // stored in the configuration are used instead.
            if (string.IsNullOrEmpty(uidToSave) && !string.IsNullOrEmpty(AppConfig.Current.Ouvert.MachineSelectID))
            {
                uidToSave = AppConfig.Current.Ouvert.MachineSelectID;
                nomReelToSave = AppConfig.Current.Ouvert.ReturnImprimanteNom ?? "";
            }

            // The id is the first run of digits in the canvas name, so cv_Prog3 gives 3; a name
            // without digits, or no name, keeps 1.
            int id = 1;
            if (!string.IsNullOrEmpty(canvas.Name))
            {
                var match = Regex.Match(canvas.Name, @"\d+");
                if (match.Success) int.TryParse(match.Value, out id);
            }

            // Converted values are written with at most two decimals and a dot separator; for
            // example 12.5 stays "12.5", 3.456 becomes "3.46" and 10 becomes "10".
            string widthStr = utils.convertirPxAuFormatUtilisateur(width).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string heighStr = utils.convertirPxAuFormatUtilisateur(height).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string eG = utils.convertirPxAuFormatUtilisateur(espacementG).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string eD = utils.convertirPxAuFormatUtilisateur(espacementD).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string eH = utils.convertirPxAuFormatUtilisateur(espacementH).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string eInter = utils.convertirPxAuFormatUtilisateur(interEtiquette).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            // Attribute names, spelled exactly as here, make up the panel format; renaming one
            // changes what the file contains.
            var xe = new XElement("Panel",
                new XAttribute("id", id),
                new XAttribute("Name", canvas.Name ?? $"cv_Prog{id}"),
                new XAttribute("EspacementG", eG),
                new XAttribute("EspacementD", eD),
                new XAttribute("EspacementH", eH),
                new XAttribute("Angle", angleToUse),
                new XAttribute("Forme", formToUse),
                new XAttribute("Width", widthStr),
                new XAttribute("Heigth", heighStr),
                new XAttribute("Rotation", rotationToUse),
                new XAttribute("MachineUID", uidToSave),
                // Famille de machine déduite plus haut (HD1, PHD, SRM20, Traceur, MPX, StampElec ou Imprimante)
                new XAttribute("Machine", machineGenerique),
                new XAttribute("Imprimante", nomReelToSave),
                new XAttribute("NombreEtiquette", nbEtiquette.ToString()),
                new XAttribute("EspacementInterEtiquette", eInter),
                new XAttribute("Retard", retardMachine.ToString())
            );

            // Elements are appended after the attributes, so each panel's children are its saved
            // shapes, texts, images and codes.
            ProcessCanvasChildren(canvas, xe);
            return xe;
        }

        /// <summary>
        /// Writes the canvas's elements grouped by kind rather than in canvas order: plain images,
        /// Rfid images, text boxes, ellipses, named rectangles, then named lines. Rectangles and
        /// lines without a name are left out of the file.
        /// </summary>
        private void ProcessCanvasChildren(Canvas canvas, XElement panelElement)
        {
            var children = utils.FindChildren<FrameworkElement>(canvas);

            foreach (Image img in children.OfType<Image>().Where(i => !i.Name.StartsWith("Rfid")))
                panelElement.Add(CreateElementFromImage(img));

            foreach (Image rfid in children.OfType<Image>().Where(i => i.Name.StartsWith("Rfid")))
                panelElement.Add(CreateElementFromRfid(rfid));

            foreach (TextBox txt in children.OfType<TextBox>())
                panelElement.Add(CreateElementFromTextBlock(txt));

            foreach (Ellipse ell in children.OfType<Ellipse>())
                panelElement.Add(CreateElementFromEllipse(ell));

            foreach (Rectangle rect in children.OfType<Rectangle>().Where(r => !string.IsNullOrEmpty(r.Name)))
                panelElement.Add(CreateElementFromRectangle(rect));

            foreach (Line line in children.OfType<Line>().Where(l => !string.IsNullOrEmpty(l.Name)))
                panelElement.Add(CreateElementFromLine(line));
        }

        // ------------------------------------------------------------
        // PROPRIÉTÉS COMMUNES
        // ------------------------------------------------------------
        private struct ProprietesElement
        {
            /// <summary>
            /// Every value is kept as a preformatted string so the CreateElementFrom methods can
            /// write it unchanged into their nodes.
            /// </summary>
            public string Left, Top, Rotation, ZIndex, Bloquage, WidthScale, HeightScale;
            public bool LimiteTaille;
            public string Groupement;
            public string MiroirHorizontal;
            public string MiroirVertical;
            public string Ancrage;
            public string ForceCoupe, VitesseCoupe;
            public string GraverContour, RemplirGravure, GraverBalayage;
            public string EspacementGravure, ProfondeurGravure, PalierGravure, RemonteeGravure, VitesseDescenteGravure, VitesseAvanceGravure, RotationBrocheGravure;
        }

        /// <summary>
        /// Reads position, rotation, lock, text limit, grouping, anchor and cut or engrave settings
        /// from the Grid that wraps the element, then scale and mirroring from the element itself.
        /// Without a parent Grid the defaults below are kept, so the element is saved at 0,0.
        /// </summary>
        private ProprietesElement ExtraireProprietesCommunes(FrameworkElement element)
        {
            // ZIndex starts from the element itself and is replaced by the wrapping Grid's value
            // when there is one, since the Grid is what sits on the canvas.
            var props = new ProprietesElement
            {
                Left = "0", Top = "0", Rotation = "0", Bloquage = "false",
                WidthScale = "1", HeightScale = "1", ZIndex = Panel.GetZIndex(element).ToString(),
                Groupement = "", Ancrage = "HautGauche",
                ForceCoupe = "70", VitesseCoupe = "400",
                GraverContour = "true", RemplirGravure = "true", GraverBalayage = "false",
                EspacementGravure = "0.08", ProfondeurGravure = "0.2",
                PalierGravure = "0.2", RemonteeGravure = "0.5",
                VitesseDescenteGravure = "5", VitesseAvanceGravure = "15",
                RotationBrocheGravure = "7000"
            };

            Grid parentGrid = utils.FindParentGrid(element);

            if (parentGrid != null)
            {
                props.ZIndex = Panel.GetZIndex(parentGrid).ToString();
                double canvasLeft = Canvas.GetLeft(parentGrid);
                double canvasTop = Canvas.GetTop(parentGrid);

                // A Grid held inside the temporary selection grid has no Canvas.Left or Top of its
                // own, so its offset is measured against the canvas to save a multi-selection at
                // its place on screen.
                if (double.IsNaN(canvasLeft) || double.IsNaN(canvasTop))
                {
                    if (parentGrid.Parent is Grid gT && gT.Name == "gridTempSelect")
                    {
                        Canvas parentCanvas = utils.FindParentCanvas(parentGrid);
                        if (parentCanvas != null)
                        {
                            // Transforming the point 0,0 gives the Grid's top-left corner in
                            // canvas coordinates, including the selection's own offset; a grid at
                            // 30,20 inside a selection at 100,50 yields 130,70.
                            var pos = parentGrid.TransformToAncestor(parentCanvas).Transform(new Point(0,0));
                            canvasLeft = pos.X; canvasTop = pos.Y;
                        }
                    }
                }

                // Rounded to two decimals, formatted in the invariant culture, then the dot is
                // turned into a comma. Example: 12.345 becomes "12,35" (with the rounding to even,
                // 12.345 gives 12.34 in double arithmetic, depending on representation).
                props.Left = double.IsNaN(canvasLeft) ? "0" : Math.Round(canvasLeft, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",");
                props.Top = double.IsNaN(canvasTop) ? "0" : Math.Round(canvasTop, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",");

                RotateTransform rotateT = parentGrid.RenderTransform as RotateTransform;
                // Only a RotateTransform set directly as the Grid's RenderTransform is read; a
                // rotation inside a TransformGroup leaves Rotation at "0". Decimals use a comma,
                // so 12.5 degrees is "12,5".
                if (rotateT != null) props.Rotation = Math.Round(rotateT.Angle, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",");

                // Any lock association found for the Grid marks the element as locked.
                if (AssociationBloquage.FindAssociationByBloquage(parentGrid) != null) props.Bloquage = "true";

                var assocLimite = AssociationLimiteTexte.FindAssociation(parentGrid);
                if (assocLimite != null) props.LimiteTaille = assocLimite.EstLimite;

                // A grouped element takes the anchor stored for its group when one exists;
                // otherwise, and for ungrouped elements, the anchor comes from the Grid's own
                // AssociationAncrage.
                string gId = AssociationGroupage.GetGroupeId(parentGrid);
                if (!string.IsNullOrEmpty(gId))
                {
                    props.Groupement = gId;
                    if (AssociationGroupage.AncragesDeGroupes.ContainsKey(gId))
                        props.Ancrage = AssociationGroupage.AncragesDeGroupes[gId];
                    else
                        props.Ancrage = AssociationAncrage.GetOuCreer(parentGrid).Ancrage.ToString();
                }
                else
                {
                    props.Ancrage = AssociationAncrage.GetOuCreer(parentGrid).Ancrage.ToString();
                }

                // Cut force and speed use the invariant culture; engraving distances keep up to
                // three decimals and speeds up to two, all with a dot, so a depth of 0.12345
                // becomes "0.123".
                ElvoLio.Controleur.Variables.AssociationCoupe coupe = ElvoLio.Controleur.Variables.AssociationCoupe.GetOuCreer(parentGrid);
                props.ForceCoupe = coupe.Force.ToString(System.Globalization.CultureInfo.InvariantCulture);
                props.VitesseCoupe = coupe.Vitesse.ToString(System.Globalization.CultureInfo.InvariantCulture);

                props.GraverContour = coupe.GraverContour ? "true" : "false";
                props.RemplirGravure = coupe.RemplirGravure ? "true" : "false";
                props.GraverBalayage = coupe.GraverBalayage ? "true" : "false";
                props.EspacementGravure = coupe.EspacementRemplissageMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                props.ProfondeurGravure = coupe.ProfondeurGravureMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                props.PalierGravure = coupe.PalierDescenteMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                props.RemonteeGravure = coupe.HauteurRemonteeMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                props.VitesseDescenteGravure = coupe.VitesseDescenteMmS.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                props.VitesseAvanceGravure = coupe.VitesseAvanceMmS.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                props.RotationBrocheGravure = coupe.VitesseRotationRpm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Scale comes from the element's LayoutTransform and uses a comma, so 1.5 is saved as
            // "1,5"; without a ScaleTransform both stay "1".
            if (element.LayoutTransform is ScaleTransform scaleTL)
            {
                props.WidthScale = Math.Round(scaleTL.ScaleX, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",");
                props.HeightScale = Math.Round(scaleTL.ScaleY, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",");
            }

            // MIROIR UNIVERSEL (RenderTransform directement sur la forme)
            props.MiroirHorizontal = "false";
            props.MiroirVertical = "false";
            
            // The first ScaleTransform in the element's RenderTransform, alone or inside a group,
            // decides mirroring: a negative ScaleX such as -1 means a horizontal flip and a
            // negative ScaleY a vertical one.
            ScaleTransform st = null;
            if (element.RenderTransform is TransformGroup tg) 
                st = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
            else if (element.RenderTransform is ScaleTransform stSimple)
                st = stSimple;

            if (st != null)
            {
                if (st.ScaleX < 0) props.MiroirHorizontal = "true";
                if (st.ScaleY < 0) props.MiroirVertical = "true";
            }

            return props;
        }

        // ------------------------------------------------------------
        // ÉLÉMENTS SPÉCIFIQUES
        // ------------------------------------------------------------
        private XElement CreateElementFromRectangle(Rectangle rectangle)
        {
            // The 0.7 layout writes position as a Margin string and numbers in the current
            // culture; the new layout adds rotation, corner radius, grouping, mirroring, anchor
            // and the cut and engrave nodes.
            var props = ExtraireProprietesCommunes(rectangle);
            string elementName = rectangle.Name ?? "";
            var xe = new XElement("element",
                new XAttribute("id", elementName),
                new XElement("Type", "Rectangle"),
                new XElement("Name", elementName));

            if (Ouvrir_Fichier.FichierActuelEstAncien)
            {
                // Positions are stored with a comma, so they are turned back to dots before being
                // joined with commas; Left "12,5" and Top "7" give "12.5,7,0,0".
                xe.Add(new XElement("Margin", $"{props.Left.Replace(",", ".")},{props.Top.Replace(",", ".")},0,0"));
                // Current culture here, so on a French system 12.5 is written "12,5", unlike the
                // invariant numbers of the new layout.
                xe.Add(new XElement("Width", Math.Round(rectangle.Width, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                xe.Add(new XElement("Fill", rectangle.Fill?.ToString() ?? ""));
                xe.Add(new XElement("Stroke", rectangle.Stroke?.ToString() ?? ""));
                xe.Add(new XElement("Height", Math.Round(rectangle.Height, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                xe.Add(new XElement("StrokeThickness", rectangle.StrokeThickness.ToString(System.Globalization.CultureInfo.CurrentCulture)));
                xe.Add(new XElement("Bloquage", props.Bloquage));
                xe.Add(new XElement("ZPannel", props.ZIndex));
            }
            else
            {
                xe.Add(new XElement("CanvasLeft", props.Left));
                xe.Add(new XElement("CanvasTop", props.Top));
                xe.Add(new XElement("Rotation", props.Rotation));
                xe.Add(new XElement("Width", Math.Round(rectangle.Width, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                xe.Add(new XElement("Fill", rectangle.Fill?.ToString() ?? ""));
                xe.Add(new XElement("Stroke", rectangle.Stroke?.ToString() ?? ""));
                xe.Add(new XElement("Height", Math.Round(rectangle.Height, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                xe.Add(new XElement("StrokeThickness", rectangle.StrokeThickness.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // Only RadiusX is saved, so a rectangle with different horizontal and vertical
                // corner radii comes back with one value.
                xe.Add(new XElement("Radius", rectangle.RadiusX.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                
                xe.Add(new XElement("Bloquage", props.Bloquage));
                xe.Add(new XElement("Groupement", props.Groupement));
                xe.Add(new XElement("ZPannel", props.ZIndex));
                xe.Add(new XElement("MiroirHorizontal", props.MiroirHorizontal));
                xe.Add(new XElement("MiroirVertical", props.MiroirVertical));
                xe.Add(new XElement("Ancrage", props.Ancrage));
                
                AjouterNoeudsCoupeEtGravure(xe, props);
            }

            return xe;
        }

        private XElement CreateElementFromEllipse(Ellipse ellipse)
        {
            // Same node set as the rectangle, with Fill and Stroke written first and no corner
            // radius.
            var props = ExtraireProprietesCommunes(ellipse);
            string elementName = ellipse.Name ?? "";
            var xe = new XElement("element",
                new XAttribute("id", elementName),
                new XElement("Type", "Ellipse"),
                new XElement("Name", elementName));

            if (Ouvrir_Fichier.FichierActuelEstAncien)
            {
                xe.Add(new XElement("Fill", ellipse.Fill?.ToString() ?? ""));
                xe.Add(new XElement("Stroke", ellipse.Stroke?.ToString() ?? ""));
                xe.Add(new XElement("Margin", $"{props.Left.Replace(",", ".")},{props.Top.Replace(",", ".")},0,0"));
                xe.Add(new XElement("Width", Math.Round(ellipse.Width, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                xe.Add(new XElement("Height", Math.Round(ellipse.Height, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                xe.Add(new XElement("StrokeThickness", ellipse.StrokeThickness.ToString(System.Globalization.CultureInfo.CurrentCulture)));
                xe.Add(new XElement("Bloquage", props.Bloquage));
                xe.Add(new XElement("ZPannel", props.ZIndex));
            }
            else
            {
                xe.Add(new XElement("Fill", ellipse.Fill?.ToString() ?? ""));
                xe.Add(new XElement("Stroke", ellipse.Stroke?.ToString() ?? ""));
                xe.Add(new XElement("CanvasLeft", props.Left));
                xe.Add(new XElement("CanvasTop", props.Top));
                xe.Add(new XElement("Rotation", props.Rotation));
                xe.Add(new XElement("Width", Math.Round(ellipse.Width, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                xe.Add(new XElement("Height", Math.Round(ellipse.Height, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                xe.Add(new XElement("StrokeThickness", ellipse.StrokeThickness.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                
                xe.Add(new XElement("Bloquage", props.Bloquage));
                xe.Add(new XElement("Groupement", props.Groupement));
                xe.Add(new XElement("ZPannel", props.ZIndex));
                xe.Add(new XElement("MiroirHorizontal", props.MiroirHorizontal));
                xe.Add(new XElement("MiroirVertical", props.MiroirVertical));
                xe.Add(new XElement("Ancrage", props.Ancrage));
                
                AjouterNoeudsCoupeEtGravure(xe, props);
            }

            return xe;
        }

        private XElement CreateElementFromImage(Image image)
        {
            // An image whose name starts with "Code" and has a code association is saved as a Code
            // element; without an association it falls through and is saved as a plain image.
            var props = ExtraireProprietesCommunes(image);
            string elementName = image.Name ?? "";

            if (elementName.StartsWith("Code"))
            {
                var assocCode = AssociationManagerCode.FindAssociationByCode(elementName);
                if (assocCode != null) 
                {
                    // An empty stored format is saved as DataMatrix.
                    string formatActuel = string.IsNullOrEmpty(assocCode.CodeFormat) ? "DataMatrix" : assocCode.CodeFormat;
                    string contenu = assocCode.Contenu ?? "";

                    var xe = new XElement("element",
                        new XAttribute("id", elementName),
                        new XElement("Type", "Code"),
                        new XElement("Name", elementName));

                    if (Ouvrir_Fichier.FichierActuelEstAncien)
                    {
                        xe.Add(new XElement("Margin", $"{props.Left.Replace(",", ".")},{props.Top.Replace(",", ".")},0,0"));
                        xe.Add(new XElement("Width", Math.Round(image.Width, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                        xe.Add(new XElement("Height", Math.Round(image.Height, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                    }
                    else
                    {
                        xe.Add(new XElement("CanvasLeft", props.Left));
                        xe.Add(new XElement("CanvasTop", props.Top));
                        xe.Add(new XElement("Rotation", props.Rotation));
                        xe.Add(new XElement("Width", Math.Round(image.Width, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                        xe.Add(new XElement("WidthScale", props.WidthScale));
                        xe.Add(new XElement("Height", Math.Round(image.Height, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                        xe.Add(new XElement("HeightScale", props.HeightScale));
                        xe.Add(new XElement("Groupement", props.Groupement));
                    }
                    
                    xe.Add(new XElement("Format", formatActuel));
                    xe.Add(new XElement("Inverser", assocCode.Inverser.ToString()));
                    xe.Add(new XElement("ComboItem", assocCode.ComboIndex.ToString()));
                    xe.Add(new XElement("Contenu", contenu));
                    xe.Add(new XElement("Bloquage", props.Bloquage));
                    
                    // A missing dimension is written as "Auto"; missing colours default to opaque
                    // black for the code and transparent for its background.
                    xe.Add(new XElement("Dimension", assocCode.Dimension?.ToString() ?? "Auto"));
                    xe.Add(new XElement("CouleurCode", assocCode.CouleurCode ?? "#000000"));
                    xe.Add(new XElement("CouleurBackground", assocCode.CouleurBackground ?? "#00FFFFFF"));
                    xe.Add(new XElement("ZPannel", props.ZIndex));
                    xe.Add(new XElement("MiroirHorizontal", props.MiroirHorizontal));
                    xe.Add(new XElement("MiroirVertical", props.MiroirVertical));
                    xe.Add(new XElement("Ancrage", props.Ancrage));
                    
                    AjouterNoeudsCoupeEtGravure(xe, props);

                    // 0.7 files get the first variable as flat nodes; newer files get every
                    // variable under one MultipleVariable element.
                    if (Ouvrir_Fichier.FichierActuelEstAncien)
                        xe.Add(GenererVariablesAncienFormat(image));
                    else
                        xe.Add(GenerateMultipleVariableElement(image));
                    
                    return xe;
                }
            }

            // Image standard
            var finalXe = new XElement("element",
                new XAttribute("id", elementName),
                new XElement("Type", "Image"),
                new XElement("Name", elementName));

            // The 0.7 layout keeps only Margin, width and height here, while the new one adds
            // rotation, scale and grouping; the nodes after this block are shared by both.
            if (Ouvrir_Fichier.FichierActuelEstAncien)
            {
                finalXe.Add(new XElement("Margin", $"{props.Left.Replace(",", ".")},{props.Top.Replace(",", ".")},0,0"));
                finalXe.Add(new XElement("Width", Math.Round(image.Width, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                finalXe.Add(new XElement("Height", Math.Round(image.Height, 2).ToString(System.Globalization.CultureInfo.CurrentCulture)));
            }
            else
            {
                finalXe.Add(new XElement("CanvasLeft", props.Left));
                finalXe.Add(new XElement("CanvasTop", props.Top));
                finalXe.Add(new XElement("Rotation", props.Rotation));
                finalXe.Add(new XElement("Width", Math.Round(image.Width, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                finalXe.Add(new XElement("WidthScale", props.WidthScale));
                finalXe.Add(new XElement("Height", Math.Round(image.Height, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                finalXe.Add(new XElement("HeightScale", props.HeightScale));
                finalXe.Add(new XElement("Groupement", props.Groupement));
            }

            // Tag is also the first place ObtenirCheminsImagesUtilisees looks for the file to pack
            // into Ressources/.
            finalXe.Add(new XElement("Source", image.Source?.ToString() ?? ""));
            finalXe.Add(new XElement("Tag", image.Tag?.ToString() ?? ""));
            finalXe.Add(new XElement("Bloquage", props.Bloquage));
            finalXe.Add(new XElement("ZPannel", props.ZIndex));
            finalXe.Add(new XElement("MiroirHorizontal", props.MiroirHorizontal));
            finalXe.Add(new XElement("MiroirVertical", props.MiroirVertical));
            finalXe.Add(new XElement("Ancrage", props.Ancrage));
            AjouterNoeudsCoupeEtGravure(finalXe, props);

            return finalXe;
        }
        
        private XElement CreateElementFromRfid(Image rfid)
        {
            // Rfid elements are written in the new layout whatever the format flag, and always
            // with MultipleVariable variables. Without an association the content is empty, the
            // chip type EPC_HEX, locking off and a single try.
            var props = ExtraireProprietesCommunes(rfid);
            string elementName = rfid.Name ?? "";
            var assoc = AssociationManagerRfid.FindAssociationByRfid(elementName);
            string valeur = assoc?.Contenu ?? "";
            string typePuce = assoc?.TypePuce ?? "EPC_HEX"; 

            var xe = new XElement("element",
                new XAttribute("id", elementName),
                new XElement("Type", "Rfid"), 
                new XElement("Name", elementName),
                new XElement("CanvasLeft", props.Left),
                new XElement("CanvasTop", props.Top),
                new XElement("Rotation", props.Rotation),
                new XElement("Width", Math.Round(rfid.Width, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("WidthScale", props.WidthScale),
                new XElement("Height", Math.Round(rfid.Height, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("HeightScale", props.HeightScale),
                new XElement("Groupement", props.Groupement),
                new XElement("Contenu", valeur),
                new XElement("TypePuce", typePuce), 
                new XElement("VerrouillerPuce", assoc?.VerrouillerPuce ?? false),
                new XElement("MotDePasseHex", assoc?.MotDePasseHex ?? "00000000"),
                new XElement("NbEssais", assoc?.NbEssais ?? 1),
                new XElement("Bloquage", props.Bloquage),
                new XElement("ZPannel", props.ZIndex),
                new XElement("MiroirHorizontal", props.MiroirHorizontal),
                new XElement("MiroirVertical", props.MiroirVertical),
                new XElement("Ancrage", props.Ancrage)
            );

            xe.Add(GenerateMultipleVariableElement(rfid));
            return xe;
        }
        
        private XElement CreateElementFromTextBlock(TextBox textBoxElement)
        {
            var props = ExtraireProprietesCommunes(textBoxElement);
            // Height prefers the rendered ActualHeight, then a positive set Height, and otherwise
            // "10"; an ActualHeight of 18.456 is saved as "18,46".
            string elementName = textBoxElement.Name ?? "";
            
            // --- CALCUL DE LA HAUTEUR CORRIGÉ ---
            string elementHeight = textBoxElement.ActualHeight > 0 
                ? Math.Round(textBoxElement.ActualHeight, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",") 
                : (textBoxElement.Height > 0 ? Math.Round(textBoxElement.Height, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",") : "10");

            // NaN marks the fields of a text with no date association; with one, DateSave is
            // written in the invariant culture.
            string dateVal = "NaN", formatVal = "NaN", autoVal = "NaN", dateTimeVal = "NaN";
            var assocDate = AssociationDate.FindAssociationByElementName(elementName);
            if (assocDate != null)
            {
                dateVal = "true";
                formatVal = assocDate.DateFormat ?? "NaN";
                autoVal = assocDate.DateAjourAutomatique.ToString();
                dateTimeVal = assocDate.DateSave.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            string espCar = "NaN", espLigne = "NaN";
            System.Windows.Shapes.Path cheminTexte = null; // Path frère du texte, cherché dans la grille parente
            double courbureVal = 0;

            // Without a parent Grid, character and line spacing stay NaN, curvature 0, and the
            // outline is saved as transparent with thickness 0.
            Grid gridParent = utils.FindParentGrid(textBoxElement);
            if (gridParent != null)
            {
                var typo = AssociationTypographie.GetOuCreer(gridParent);
                espCar = typo.EspacementCaractere.ToString(System.Globalization.CultureInfo.InvariantCulture);
                espLigne = typo.EspacementLigne.ToString(System.Globalization.CultureInfo.InvariantCulture);
                
                // Recherche directe du Path sœur devenu transparent
                cheminTexte = Element_Texte.FindSiblingPath(gridParent);
                courbureVal = AssociationTypographie.GetOuCreer(gridParent).Courbure;
            }

            string strokeText = cheminTexte?.Stroke?.ToString() ?? "#00FFFFFF";
            string strokeThick = cheminTexte != null ? cheminTexte.StrokeThickness.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";

            var xe = new XElement("element",
                new XAttribute("id", elementName),
                new XElement("Type", "TextBlock"),
                new XElement("Name", elementName));

            // The 0.7 layout stores position as a Margin string; both layouts keep rotation.
            if (Ouvrir_Fichier.FichierActuelEstAncien)
            {
                xe.Add(new XElement("Margin", $"{props.Left.Replace(",", ".")},{props.Top.Replace(",", ".")},0,0"));
                xe.Add(new XElement("Rotation", props.Rotation));
            }
            else
            {
                xe.Add(new XElement("CanvasLeft", props.Left));
                xe.Add(new XElement("CanvasTop", props.Top));
                xe.Add(new XElement("Rotation", props.Rotation));
            }

            xe.Add(new XElement("BorderBrush", "#00FFFFFF"));
            xe.Add(new XElement("Background", textBoxElement.Background?.ToString() ?? "#00FFFFFF"));
            xe.Add(new XElement("Foreground", textBoxElement.Foreground?.ToString() ?? "#FF000000"));
            xe.Add(new XElement("FontSize", textBoxElement.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Width and Height use a comma decimal while FontSize uses a dot, so each node keeps
            // its own separator.
            xe.Add(new XElement("Width", Math.Round(textBoxElement.Width, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")));
            xe.Add(new XElement("WidthScale", props.WidthScale));
            xe.Add(new XElement("Height", elementHeight));
            xe.Add(new XElement("Heightscale", props.HeightScale));
            // Weight, style and alignment are saved by their names, such as Bold or Italic.
            xe.Add(new XElement("Weight", textBoxElement.FontWeight.ToString()));            
            xe.Add(new XElement("FontStyle", textBoxElement.FontStyle.ToString()));
            xe.Add(new XElement("TextAlignment", textBoxElement.TextAlignment.ToString()));
            xe.Add(new XElement("Souligne", textBoxElement.TextDecorations == TextDecorations.Underline));
            xe.Add(new XElement("FontFamilly", textBoxElement.FontFamily?.ToString() ?? "Arial"));
            // The custom maximum width lives on the parent Grid's limit; 0 means none.
            xe.Add(new XElement("MaxWidth", AssociationLimiteTexte.GetLargeurMax(gridParent).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")));
            xe.Add(new XElement("CaractereEspacements", espCar));
            xe.Add(new XElement("LigneEspacement", espLigne));
            xe.Add(new XElement("Courbure", courbureVal));
            xe.Add(new XElement("StrokeText", strokeText));
            xe.Add(new XElement("StrokeThicknessText", strokeThick));
            // Each CRLF line break is replaced with the marker &%20%&, so the whole text sits in
            // one node value; a bare LF is left as it is.
            xe.Add(new XElement("Contenu", (textBoxElement.Text ?? "").Replace("\r\n", "&%20%&")));
            xe.Add(new XElement("Bloquage", props.Bloquage));
            xe.Add(new XElement("LimtiteTaille", props.LimiteTaille));
            xe.Add(new XElement("Groupement", props.Groupement));
            xe.Add(new XElement("MiroirHorizontal", props.MiroirHorizontal));
            xe.Add(new XElement("MiroirVertical", props.MiroirVertical));
            xe.Add(new XElement("Ancrage", props.Ancrage));
            AjouterNoeudsCoupeEtGravure(xe, props);
            // Date nodes and ZPannel come after the cut and engrave nodes and before the
            // variables.
            xe.Add(new XElement("Date", dateVal), new XElement("FormatDate", formatVal), new XElement("DateAutomatique", autoVal), new XElement("DateTime", dateTimeVal), new XElement("ZPannel", props.ZIndex));

            if (Ouvrir_Fichier.FichierActuelEstAncien)
                xe.Add(GenererVariablesAncienFormat(textBoxElement));
            else
                xe.Add(GenerateMultipleVariableElement(textBoxElement));

            return xe;
        }

        private XElement CreateElementFromLine(Line ligne)
        {
            // Width is the line's X2 end and Height its stroke thickness, both rounded to two
            // decimals; the four coordinates keep full precision, so an X2 of 120.456 gives Width
            // "120,46" and X2 "120,456".
            var props = ExtraireProprietesCommunes(ligne);
            string elementName = ligne.Name ?? "";
            // The dash pattern becomes a comma list of invariant-culture numbers, as the reader parses it.
            string strokeDashArrayValue = ligne.StrokeDashArray != null ? string.Join(",", ligne.StrokeDashArray.Select(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture))) : "";

            var xe = new XElement("element",
                new XAttribute("id", elementName),
                new XElement("Type", "Line"),
                new XElement("Name", elementName),
                new XElement("CanvasLeft", props.Left),
                new XElement("CanvasTop", props.Top),
                new XElement("Rotation", props.Rotation),
                new XElement("Width", Math.Round(ligne.X2, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")),
                new XElement("Height", Math.Round(ligne.StrokeThickness, 2).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")),
                new XElement("Stroke", ligne.Stroke?.ToString() ?? ""),
                new XElement("StrokeThickness", ligne.StrokeThickness.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("StrokeDashArray", strokeDashArrayValue),
                new XElement("X1", ligne.X1.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")),
                new XElement("Y1", ligne.Y1.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")),
                new XElement("X2", ligne.X2.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")),
                new XElement("Y2", ligne.Y2.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",")),
                new XElement("Bloquage", props.Bloquage),
                new XElement("Groupement", props.Groupement),
                new XElement("MiroirHorizontal", props.MiroirHorizontal),
                new XElement("MiroirVertical", props.MiroirVertical),
                new XElement("Ancrage", props.Ancrage),
                new XElement("ZPannel", props.ZIndex)
            );
            AjouterNoeudsCoupeEtGravure(xe, props);

            return xe;
        }

        /// <summary>
        /// Builds one Variable element per association of the element, ordered by IdVariable. Each
        /// type fills only its own fields and every other attribute stays NaN, so all Variable
        /// elements carry the same attribute set; a type not listed below is saved with NaN in all
        /// fields.
        /// </summary>
        private XElement GenerateMultipleVariableElement(FrameworkElement elem)
        {
            XElement multipleVariableElement = new XElement("MultipleVariable");

            var associations = AssociationManager.FindAssociationsByMultiVariable(elem);

            var sortedAssociations = associations.OrderBy(v => v.IdVariable).ToList();

            foreach (var v in sortedAssociations)
            {
                string colonne = "NaN", listeDateVariable = "NaN", choixDate = "NaN", nbJour = "NaN", autoJour = "NaN", formatDate = "NaN";
                string departnum = "NaN", valeurnum = "NaN", limitenum = "NaN", incrementationnum = "NaN", repetitionnum = "NaN", zeronum = "NaN";
                string portcom = "NaN", vitesseserie = "NaN", paritynum = "NaN", databitnum = "NaN", stopbitnum = "NaN", fluxnum = "NaN";
                string textdate = "NaN", fixe = "NaN", lien = "NaN";
                string adresseEthernet = "NaN", portEthernetVariable = "NaN";
                // Emplacement is written as stored on the association.
                int emplacementV = v.Emplacement;
                int idVariable = v.IdVariable;

                switch (v.TypeVariable)
                {
                    case "Liste CSV":
                        var assocCSV = AssociationManager.FindAssociationByElementCSV(elem, idVariable);
                        if (assocCSV != null)
                        {
                            colonne = assocCSV.ColonneCSV.ToString(); // Sauvegardé dans "Colonne" standard
                        }
                        break;
                    case "Liste directe":
                        var assocLD = AssociationManager.FindAssociationByElementNameDirecte(elem, idVariable);
                        if (assocLD != null) colonne = assocLD.ListeDirecte?.ToString() ?? "NaN";
                        break;
                    case "Série":
                        var assocSerie = AssociationManager.FindAssociationByElementNameSerie(elem, idVariable);
                        if (assocSerie != null)
                        {
                            incrementationnum = assocSerie.Incrementation.ToString();                            
                            // The column, start value and increment are packed into one string;
                            // column A with start 2 and increment 1 gives
                            // "A&LigneDep=2&Incrementation=1".
                            colonne = $"{assocSerie.Colonne}&LigneDep={assocSerie.ValeurDeDepartEnregistrer}&Incrementation={assocSerie.Incrementation}";

                            departnum = assocSerie.ValeurDeDepartEnregistrer.ToString();
                            valeurnum = assocSerie.ValeurCourante.ToString();
                        }
                        break;
                    case "Fixe":
                        var assocFixe = AssociationManager.FindAssociationByElementNameFixe(elem, idVariable);
                        if (assocFixe != null)
                        {
                            // The new layout writes the word Fixe in Colonne and keeps the text in
                            // its own Fixe attribute.
                            colonne = "Fixe";
                            fixe = assocFixe.Text ?? "NaN";
                        }
                        break;
                    case "Lien":
                        var assocLien = AssociationManager.FindAssociationByElementNameLien(elem, idVariable);
                        if (assocLien != null)
                        {
                            colonne = "Lien";
                            // The link is saved by the name of the parent element, so that element
                            // must keep its name for the link to be found again.
                            lien = assocLien.ElementParent?.Name ?? "NaN";
                        }
                        break;
                    case "Scan":
                        var assocScan = AssociationManager.FindAssociationByElementNameScan(elem, idVariable);
                        // Stored as "Scan=" followed by the string form of Actif.
                        if (assocScan != null) colonne = $"Scan={assocScan.Actif}";
                        break;
                    case "Numéro":
                        var assocNum = AssociationManager.FindAssociationByElementNameNumero(elem, idVariable);
                        if (assocNum != null)
                        {
                            colonne = "NumeroSerie";
                            departnum = assocNum.Depart.ToString();
                            valeurnum = assocNum.ValeurActuelle.ToString();
                            limitenum = assocNum.Limite.ToString();
                            incrementationnum = assocNum.Increment.ToString();
                            repetitionnum = assocNum.Repetition.ToString();
                            zeronum = assocNum.NombreDeZero.ToString();
                        }
                        break;
                    case "RS232":
                        var assocRS232 = AssociationManager.FindAssociationByElementNameRS232(elem, idVariable);
                        if (assocRS232 != null)
                        {
                            colonne = "RS232";
                            portcom = assocRS232.PortCOM ?? "NaN";
                            vitesseserie = assocRS232.VitesseSerial.ToString();
                            paritynum = assocRS232.ValeurParity.ToString();
                            databitnum = assocRS232.ValeurDataBit.ToString();
                            stopbitnum = assocRS232.ValeurStopBit.ToString();
                            fluxnum = assocRS232.ValeurFlux.ToString();
                        }
                        break;
                    // The displayed value is kept in ValeurNum. Without an association the address
                    // is written empty rather than NaN, while the port stays NaN.
                    case "Ethernet":
                        var assocEth = AssociationManager.FindAssociationByElementNameEthernet(elem, idVariable);
                        if (assocEth != null)
                        {
                            colonne = "Ethernet";
                            adresseEthernet = assocEth.AdresseIP ?? "NaN";
                            portEthernetVariable = assocEth.Port.ToString();

                            // Sauvegarde de la valeur affichée dans la valeur courante
                            valeurnum = assocEth.ValeurAfficher ?? "";
                        }
                        else
                        {
                            adresseEthernet = "";
                        }
                        break;
                    case "Date":
                        var assocDateVar = AssociationManager.FindAssociationByElementNameDateVariable(elem, idVariable);
                        if (assocDateVar != null)
                        {
                            autoJour = assocDateVar.DateAutomatique?.ToString() ?? "NaN";
                            colonne = assocDateVar.Colonne?.ToString() ?? "NaN";
                            listeDateVariable = assocDateVar.Liste ?? "NaN";
                            textdate = assocDateVar.TextDateLien?.Name ?? "NaN";
                            choixDate = assocDateVar.ChoixDate ?? "NaN";
                            nbJour = assocDateVar.NombreJours ?? "NaN";
                            // A missing date format is saved as dd/MM/yyyy.
                            formatDate = assocDateVar.FormatDate ?? "dd/MM/yyyy";
                        }
                        break;
                }
                // Attribute names are part of the format and are written as spelled, RepititonNum
                // included.
                multipleVariableElement.Add(new XElement("Variable",
                new XAttribute("id", v.IdVariable.ToString()),
                new XAttribute("type", v.TypeVariable ?? "NaN"),
                new XAttribute("Emplacement", emplacementV.ToString()),
                new XAttribute("Colonne", colonne),
                new XAttribute("ListeDateVariable", listeDateVariable),
                new XAttribute("ChoixDate", choixDate),
                new XAttribute("NbJour", nbJour),
                new XAttribute("DateAutomatique", autoJour),
                new XAttribute("FormatDate", formatDate),
                new XAttribute("DepartNum", departnum),
                new XAttribute("ValeurNum", valeurnum),
                new XAttribute("LimiteNum", limitenum),
                new XAttribute("IncrementationNum", incrementationnum),
                new XAttribute("RepititonNum", repetitionnum),
                new XAttribute("ZeroNum", zeronum),
                new XAttribute("PortCOM", portcom),
                new XAttribute("VitesseSerie", vitesseserie),
                new XAttribute("Parity", paritynum),
                new XAttribute("DataBit", databitnum),
                new XAttribute("StopBit", stopbitnum),
                new XAttribute("Flux", fluxnum),
                new XAttribute("TextDateAssocier", textdate),
                new XAttribute("Fixe", fixe),
                new XAttribute("Lien", lien),
                new XAttribute("AdresseIP", adresseEthernet),
                new XAttribute("PortEthernet", portEthernetVariable)
            )); }
            return multipleVariableElement;
        }
        /// <summary>
        /// Appends the twelve cut and engrave nodes in a fixed order; when the element has no
        /// parent Grid they carry the defaults set in ExtraireProprietesCommunes.
        /// </summary>
        private void AjouterNoeudsCoupeEtGravure(XElement element, ProprietesElement props)
        {
            element.Add(new XElement("ForceCoupe", props.ForceCoupe));
            element.Add(new XElement("VitesseCoupe", props.VitesseCoupe));
            element.Add(new XElement("GraverContour", props.GraverContour));
            element.Add(new XElement("RemplirGravure", props.RemplirGravure));
            element.Add(new XElement("GraverBalayage", props.GraverBalayage));
            element.Add(new XElement("EspacementGravure", props.EspacementGravure));
            element.Add(new XElement("ProfondeurGravure", props.ProfondeurGravure));
            element.Add(new XElement("PalierGravure", props.PalierGravure));
            element.Add(new XElement("RemonteeGravure", props.RemonteeGravure));
            element.Add(new XElement("VitesseDescenteGravure", props.VitesseDescenteGravure));
            element.Add(new XElement("VitesseAvanceGravure", props.VitesseAvanceGravure));
            element.Add(new XElement("RotationBrocheGravure", props.RotationBrocheGravure));
        }
        /// <summary>
        /// 0.7 files hold one variable per element, so only the association with the lowest
        /// IdVariable is written, as flat nodes. A type without a case here, or an element without
        /// associations, gets NaN in every node.
        /// </summary>
        private IEnumerable<XElement> GenererVariablesAncienFormat(FrameworkElement elem)
        {
            var associations = AssociationManager.FindAssociationsByMultiVariable(elem);
            var assocPrincipale = associations.OrderBy(v => v.IdVariable).FirstOrDefault();

            string colonne = "NaN", nbJour = "NaN", choixDate = "NaN", listeDateVariable = "NaN", textdate = "NaN";
            string departnum = "NaN", valeurnum = "NaN", limitenum = "NaN", incrementationnum = "NaN", repetitionnum = "NaN", zeronum = "NaN";
            string portcom = "NaN", vitesseserie = "NaN", paritynum = "NaN", databitnum = "NaN", stopbitnum = "NaN", fluxnum = "NaN";

            if (assocPrincipale != null)
            {
                int idVariable = assocPrincipale.IdVariable;
                switch (assocPrincipale.TypeVariable)
                {
                    case "Liste CSV":
                        var assocCSV = AssociationManager.FindAssociationByElementCSV(elem, idVariable);
                        if (assocCSV != null)
                        {
                            colonne = assocCSV.ColonneCSV.ToString();
                        }
                        break;
                    case "Liste directe":
                        var assocLD = AssociationManager.FindAssociationByElementNameDirecte(elem, idVariable);
                        if (assocLD != null) colonne = assocLD.ListeDirecte?.ToString() ?? "NaN";
                        break;
                    case "Série":
                        var assocSerie = AssociationManager.FindAssociationByElementNameSerie(elem, idVariable);
                        if (assocSerie != null)
                        {                            
                            colonne = $"{assocSerie.Colonne}&LigneDep={assocSerie.ValeurDeDepartEnregistrer}&Incrementation={assocSerie.Incrementation}";                            
                            departnum = assocSerie.ValeurDeDepartEnregistrer.ToString();
                            valeurnum = assocSerie.ValeurCourante.ToString();
                        }
                        break;
                    case "Fixe":
                        var assocFixe = AssociationManager.FindAssociationByElementNameFixe(elem, idVariable);
                        // Unlike the new layout, the fixed text itself goes into Colonne.
                        if (assocFixe != null) colonne = assocFixe.Text ?? "NaN";
                        break;
                    case "Lien":
                        var assocLien = AssociationManager.FindAssociationByElementNameLien(elem, idVariable);
                        if (assocLien != null) colonne = assocLien.ElementParent?.Name ?? "NaN";
                        break;
                    case "Scan":
                        var assocScan = AssociationManager.FindAssociationByElementNameScan(elem, idVariable);
                        if (assocScan != null) colonne = $"Scan={assocScan.Actif}";
                        break;
                    case "Numéro":
                        var assocNum = AssociationManager.FindAssociationByElementNameNumero(elem, idVariable);
                        if (assocNum != null)
                        {
                            colonne = "NumeroSerie";
                            departnum = assocNum.Depart.ToString();
                            valeurnum = assocNum.ValeurActuelle.ToString();
                            limitenum = assocNum.Limite.ToString();
                            incrementationnum = assocNum.Increment.ToString();
                            repetitionnum = assocNum.Repetition.ToString();
                            zeronum = assocNum.NombreDeZero.ToString();
                        }
                        break;
                    case "RS232":
                        var assocRS232 = AssociationManager.FindAssociationByElementNameRS232(elem, idVariable);
                        if (assocRS232 != null)
                        {
                            colonne = "RS232";
                            portcom = assocRS232.PortCOM ?? "NaN";
                            vitesseserie = assocRS232.VitesseSerial.ToString();
                            paritynum = assocRS232.ValeurParity.ToString();
                            databitnum = assocRS232.ValeurDataBit.ToString();
                            stopbitnum = assocRS232.ValeurStopBit.ToString();
                            fluxnum = assocRS232.ValeurFlux.ToString();
                        }
                        break;
                    case "Date":
                        var assocDateVar = AssociationManager.FindAssociationByElementNameDateVariable(elem, idVariable);
                        if (assocDateVar != null)
                        {
                            colonne = assocDateVar.Colonne?.ToString() ?? "NaN";
                            listeDateVariable = assocDateVar.Liste ?? "NaN";
                            textdate = assocDateVar.TextDateLien?.Name ?? "NaN";
                            choixDate = assocDateVar.ChoixDate ?? "NaN";
                            nbJour = assocDateVar.NombreJours ?? "NaN";
                            string formatDate = assocDateVar.FormatDate;
                        }
                        break;
                }
            }
            // Node order of the 0.7 variable block; these nodes are added directly to the element.
            var elementsXML = new List<XElement>
            {
                new XElement("Colonne", colonne),
                new XElement("ListeDateVariable", listeDateVariable),
                new XElement("ChoixDate", choixDate),
                new XElement("NbJour", nbJour),
                new XElement("DepartNum", departnum),
                new XElement("ValeurNum", valeurnum),
                new XElement("LimiteNum", limitenum),
                new XElement("IncrementationNum", incrementationnum),
                new XElement("RepititonNum", repetitionnum),
                new XElement("ZeroNum", zeronum),
                new XElement("PortCOM", portcom),
                new XElement("VitesseSerie", vitesseserie),
                new XElement("Parity", paritynum),
                new XElement("DataBit", databitnum),
                new XElement("StopBit", stopbitnum),
                new XElement("Flux", fluxnum),
                new XElement("TextDateAssocier", textdate)
            };

            return elementsXML;
        }
        // ------------------------------------------------------------
        // SCREENSHOT / MINIATURE
        // ------------------------------------------------------------
        private void CaptureMiniature(Canvas canvas, string destPath)
        {
            // Renders the canvas on a white background into a PNG. Code images that currently show
            // the error picture are hidden during the render and shown again afterwards. A failure
            // is only logged, and the save goes on without a thumbnail.
            try
            {
                var codeErrors = utils.FindChildren<Image>(canvas)
                                      .Where(img => img.Name.StartsWith("Code") && img.Source != null && Element_Code.EstUneImageErreur(img.Source))
                                      .ToList();

                foreach (var img in codeErrors)
                {
                    img.Visibility = Visibility.Hidden;
                }

                // Forces a layout pass so the hidden images and current sizes are in effect before
                // the size is read and the canvas rendered.
                canvas.UpdateLayout();

                // ActualWidth is used when positive, else Width, truncated to whole pixels, so
                // 300.7 gives 300; a size of zero skips the PNG.
                int width = (int)(canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width);
                int height = (int)(canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height);

                if (width > 0 && height > 0)
                {
                    // At 96 DPI one bitmap pixel matches one WPF device-independent unit, so the
                    // thumbnail has the canvas's on-screen size.
                    RenderTargetBitmap rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

                    DrawingVisual dv = new DrawingVisual();
                    using (DrawingContext dc = dv.RenderOpen())
                    {
                        // The white rectangle is rendered first and the canvas over it into the
                        // same bitmap, so transparent areas of the canvas come out white in the
                        // PNG.
                        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                    }
                    rtb.Render(dv);

                    rtb.Render(canvas);

                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(rtb));

                    using (Stream stm = File.Create(destPath))
                    {
                        encoder.Save(stm);
                    }
                }

                foreach (var img in codeErrors)
                {
                    img.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Logs.getReadLog("Erreur Screenshot", $"Impossible de créer la miniature : {ex.Message}");
            }
        }

        // ------------------------------------------------------------
        // CRÉATION DU ZIP NATIF
        // ------------------------------------------------------------
        private void CreateZipArchive(string finalZipPath, string xmlPath, string miniaturePath, List<string> imagePaths)
        {
            // The archive is written beside the old one, which it replaces only once complete, so
            // a failure midway leaves the previous save intact.
            string archiveTemporaire = finalZipPath + ".tmp";
            // FileMode.Create overwrites a .tmp file left over from an earlier failed save.
            using (FileStream fs = new FileStream(archiveTemporaire, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // 1. ÉCRITURE DU FICHIER XML PRINCIPAL
                    string nomInterne = Path.GetFileNameWithoutExtension(finalZipPath) + ".tprint";
                    // The XML entry takes the target file's name, so Plan.xprint contains
                    // Plan.tprint.
                    archive.CreateEntryFromFile(xmlPath, nomInterne);

                    // 2. ÉCRITURE DE LA MINIATURE
                    if (File.Exists(miniaturePath))
                    {
                        archive.CreateEntryFromFile(miniaturePath, "miniature.png");
                    }

                    // 3. ÉCRITURE DES CONFIGURATIONS
                    string configPath = Path.Combine(Control_Utils.configDir ?? "", "config.config");
                    if (File.Exists(configPath))
                    {
                        archive.CreateEntryFromFile(configPath, "Configs/" + Path.GetFileName(configPath));
                    }

                    // 4. ÉCRITURE DES RESSOURCES (IMAGES)
                    archive.CreateEntry("Ressources/"); // Crée le dossier virtuel à l'intérieur du ZIP
                    if (imagePaths != null)
                    {
                        foreach (string imgPath in imagePaths)
                        {
                            if (!string.IsNullOrEmpty(imgPath) && File.Exists(imgPath))
                            {
                                // Files are stored flat under Ressources/ by file name alone;
                                // their source folders are not kept.
                                string nomFichier = Path.GetFileName(imgPath);
                                string cheminInterneZip = "Ressources/" + nomFichier;
                                archive.CreateEntryFromFile(imgPath, cheminInterneZip);
                            }
                        }
                    }
                }
            }

            // Supprime l'ancienne archive si elle existe
            if (File.Exists(finalZipPath))
            {
                // File.Move without the overwrite option throws if the target exists, so the old
                // archive is deleted first.
                File.Delete(finalZipPath);
            }
            File.Move(archiveTemporaire, finalZipPath);
        }
        
        // ------------------------------------------------------------
        // RECONSTRUCTION DE LA LISTE DES IMAGES UTILISÉES
        // ------------------------------------------------------------
        private List<string> ObtenirCheminsImagesUtilisees(List<Canvas> canvases)
        {
            // Gathers the distinct files behind the images of all canvases, checking that each
            // exists; paths are compared exactly, case included.
            List<string> cheminsUtilises = new List<string>();

            // On scanne tous les enfants Image de tous les Canvases de façon récursive
            var images = canvases.SelectMany(c => utils.FindChildren<Image>(c));

            foreach (Image img in images)
            {
                string fullPath = "";

                // 1. On essaie de récupérer le chemin source de l'image depuis le Tag
                string tagPath = img.Tag?.ToString() ?? "";
                // Tag wins when it names an existing file; otherwise an absolute URI gives its
                // local path and a relative one its original text, which File.Exists resolves
                // against the current directory.
                if (!string.IsNullOrEmpty(tagPath) && File.Exists(tagPath))
                {
                    fullPath = tagPath;
                }
                else if (img.Source is BitmapImage bmpSource && bmpSource.UriSource != null)
                {
                    // 2. Sinon on lit directement depuis l'UriSource de l'image
                    fullPath = bmpSource.UriSource.IsAbsoluteUri ? bmpSource.UriSource.LocalPath : bmpSource.UriSource.OriginalString;
                }

                // 3. Si l'image existe bien sur le PC, on l'ajoute à la liste unique
                if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath) && !cheminsUtilises.Contains(fullPath))
                {
                    cheminsUtilises.Add(fullPath);
                }
            }

            return cheminsUtilises;
        }
        // Enregistre dans la base de registre l'association des fichiers .xprint avec le logiciel
        private void AssocierExtensionWindows()
        {
            // Registers .xprint for the current user under Software\Classes: the extension points
            // to the xprintfile type, whose DefaultIcon is icon.ico beside the executable and
            // whose open command passes the file as %1. Errors are only logged.
            try
            {
                // The icon is looked for in the executable's folder, or in the application base
                // directory when that folder cannot be found.
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                string iconPath = Path.Combine(Path.GetDirectoryName(exePath) ?? AppDomain.CurrentDomain.BaseDirectory, "icon.ico");

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
                {
                    if (key != null)
                    {
                        using (RegistryKey ext = key.CreateSubKey(".xprint")) { ext?.SetValue("", "xprintfile"); }
                        
                        using (RegistryKey type = key.CreateSubKey("xprintfile"))
                        {
                            type?.SetValue("", "Document XPrint");

                            using (RegistryKey icon = type?.CreateSubKey("DefaultIcon")) { icon?.SetValue("", $"\"{iconPath}\",0"); }
                            // Quoting both the executable path and %1 keeps paths that contain
                            // spaces in one argument each.
                            using (RegistryKey cmd = type?.CreateSubKey(@"Shell\Open\Command")) { cmd?.SetValue("", $"\"{exePath}\" \"%1\""); }
                        }
                    }
                }

                // The flag is set whenever no exception occurred, including when Software\Classes
                // could not be opened, so sauvegardeClassic does not run the registration again.
                AppConfig.Current.Api.saveTypeWindows = true;

                AppConfig.Save();

                // On notifie Windows de vider son cache d'icônes pour le 1er coup
                const uint SHCNE_ASSOCCHANGED = 0x08000000;
                // Tells the shell that file associations changed, with no item paths, so the new
                // icon and open command show up without signing out.
                SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                // The flag is not set on this path, so the next successful save tries the
                // registration again.
                Logs.getReadLog("Erreur Registre", "Impossible d'associer l'extension .xprint : " + ex.Message);
            }
        }
    }
}
