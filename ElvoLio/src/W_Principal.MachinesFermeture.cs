/*
 * Handles the main window's shutdown, the switch between machines and the file and user menus. On
 * closing, the active tab's XML is copied into memory, and each dirty document is then shown,
 * auto-saved or offered for saving, before cleanup stops the status timer and closes the serial
 * and Ethernet links. The ActiveMachine setter snapshots the canvases of the machine being left
 * into LayoutsEnMemoire, keyed by save group. It then reloads the layout stored for the new
 * machine, or carries the old shapes over to it. IsChangingMachineOrFile makes the setter skip all
 * layout work, and CentrerVueSurCanvas is posted to the dispatcher so it measures the canvases
 * only after layout.
 */
using Clipper2Lib;
using ExcelDataReader;
using InTheHand.Net.Sockets;
using Microsoft.Win32;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Gestion;
using ElvoLio.UI.Pages;
using PdfiumViewer;
using System;
using System.Buffers.Text;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Xml.Linq;
using Window = System.Windows.Window;

namespace ElvoLio
{
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        #region Machine Service & Properties

        #region Sauvegarde et Fermeture
        /// <summary>
        /// Closing handler with three exits: forced close, close already confirmed, or a prompt
        /// pass over dirty documents. Because the handler is async void, WPF reads e.Cancel as soon
        /// as the first await is reached, so the close must be cancelled before any prompt. It is
        /// then relaunched through Application.Shutdown. On that second call, _isShuttingDownValide
        /// lets the event through.
        /// </summary>
        private async void W_Fenetre_Principal_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When the close comes from a cancellation, nothing is checked or saved; only the
            // cleanup runs before the window goes.
            if (this.EstFermetureAnnulation)
            {
                NettoyerAvantFermeture();
                return;
            }

            // Si on a déjà validé la fermeture, on ne fait plus rien (laisse passer l'event)
            if (_isShuttingDownValide) return;

            // 1. On sauvegarde l'onglet actif de l'UI vers la mémoire avant de vérifier les onglets
            if (DocumentManager.DocumentActif != null)
            {
                // The active tab's edits live only on the canvases, so its memory copy must be
                // refreshed before IsDirty is read for every open document.
                DocumentManager.DocumentActif.MemoryXML = Ouvrir_Fichier.GenererXmlMemoire(this);
            }

            // 2. Collecter tous les documents modifiés
            var docsModifies = DocumentManager.DocumentsOuverts.Values.Where(d => d.IsDirty).ToList();

            // With no dirty document, e.Cancel stays false and the window closes in this same
            // call.
            if (docsModifies.Any())
            {
                // On bloque temporairement la fermeture pour gérer les prompts
                e.Cancel = true;

                // Documents are handled one after another. Any return inside this loop leaves
                // e.Cancel true, so the window stays open, and documents saved earlier in the loop
                // stay saved.
                foreach (var doc in docsModifies)
                {
                    // 3. Basculer visuellement sur l'onglet en question pour récupérer aussi le canvas physique actuel (grid_Save)
                    if (DocumentManager.DocumentActif?.Id != doc.Id)
                    {
                        // The tab on screen is stored first; replacing DocumentActif before this
                        // would drop its unsaved canvas state. The undo/redo target, the open-file
                        // path and the displayed canvas then follow the document being saved.
                        Ouvrir_Fichier.RangerOngletActuel(this);
                        DocumentManager.DocumentActif = doc;
                        Controle_Z_Y.Instance.ChangerDocumentActif(doc.Id);
                        AppConfig.Current.Ouvert.UrlFihcierOuvert = doc.CheminDefinitif;
                        // Awaited so the document is fully back on the canvases before any save
                        // call below reads them.
                        await Ouvrir_Fichier.ChargerOngletDepuisMemoire(this, doc);
                    }

                    // 4. Vérifier l'option de sauvegarde automatique
                    if (AppConfig.Current.Proprieter.sauvegardeAutomatique && !string.IsNullOrEmpty(doc.CheminDefinitif))
                    {
                        // Auto-save applies only to documents that already have a path; a
                        // never-saved document always falls through to the prompt.
                        save.sauvegardeClassic(doc.CheminDefinitif, true);
                        doc.IsDirty = false;
                    }
                    else
                    {
                        // The document's display name is inserted into the localized question so
                        // the user knows which tab is being asked about.
                        string message = _lang.GetFormattedFromPage("Message_Info_Main", "24", new object[]{doc.NomAffichage });
                        string resultat = await W_MessageBox.DemanderChoixAsync(_lang.GetFromPage("Info_Generique", "Fermeture"), message, "attention", "");

                        // "fermer" abandons the whole shutdown. An answer other than "oui" or
                        // "fermer" skips this document unsaved and moves on to the next one.
                        if (resultat == "fermer") return;
                        if (resultat == "oui")
                        {
                            if (string.IsNullOrEmpty(doc.CheminDefinitif))
                            {
                                // A document with no path goes through save-as. If it is still
                                // dirty afterwards, the save did not complete and the shutdown is
                                // abandoned.
                                save.sauvegardeSous();
                                if (doc.IsDirty == true) return;
                            }
                            else
                            {
                                save.sauvegardeClassic(doc.CheminDefinitif, true);
                                doc.IsDirty = false;
                            }
                        }
                    }
                }

                // Every document has been handled, so cleanup runs and the flag is raised before
                // Shutdown re-enters Closing, which then returns at once.
                NettoyerAvantFermeture();
                _isShuttingDownValide = true;
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                // Aucun document à problème, on poursuit proprement
                NettoyerAvantFermeture();
                // Raised so that any later Closing call for this window passes straight through.
                _isShuttingDownValide = true;
                // On ne relance pas Shutdown() car la cible de cette fermeture a lancé la boucle normale d'ouverture
            }
        }

        /// <summary>
        /// Cleanup shared by every exit of the Closing handler. The timer field is nulled after
        /// Stop, so a second call does not touch the timer again.
        /// </summary>
        private void NettoyerAvantFermeture()
        {
            // Guarded because the timer may never have been created or may already have been
            // stopped.
            if (_timerStatutPrincipal != null)
            {
                _timerStatutPrincipal.Stop();
                _timerStatutPrincipal = null;
            }

            // Serial ports are closed first, then Ethernet clients, then the log entry is written
            // to confirm the stop.
            GestionRS232.Instance.CloseAllSerialPorts();
            GestionEthernet.Instance.CloseAllEthernetClients();
            logs.getReadLog("Informations", "ℹ️ ElvoLio s'est bien arrêté !");
        }
        #endregion

        #region Scroll Propre au Centre (Logique finale avec mesures réelles)
        /// <summary>
        /// Resizes gr_Principal so the canvases can scroll, then sets the offsets that put the
        /// machine's visual bounds in the middle of the viewport. It returns early if any of the
        /// four elements is missing.
        /// </summary>
        public void CentrerVueSurCanvas()
        {
            if (scrollViewer_grid == null || grid_Save == null || cv_Prog1 == null || gr_Principal == null)
                return;

            // Posted at Loaded priority so ActualWidth, ViewportWidth and the transforms are read
            // after the pending layout pass.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                try
                {
                    // An explicit positive Width wins; an unset (NaN) or zero Width falls back to
                    // the measured ActualWidth. A canvas with no size at all stops the centering.
                    double logicalCanvasWidth = (double.IsNaN(cv_Prog1.Width) || cv_Prog1.Width <= 0) ? cv_Prog1.ActualWidth : cv_Prog1.Width;
                    double logicalCanvasHeight = (double.IsNaN(cv_Prog1.Height) || cv_Prog1.Height <= 0) ? cv_Prog1.ActualHeight : cv_Prog1.Height;

                    if (logicalCanvasWidth <= 0 || logicalCanvasHeight <= 0) return;

                    double totalLogicalHeight = logicalCanvasHeight;
                    // With the fourth canvas visible, the height covers four stacked canvases plus
                    // 60 units. For 300-high canvases that is 4 × 300 + 60 = 1260.
                    if (cv_Prog4 != null && cv_Prog4.Visibility == Visibility.Visible)
                        totalLogicalHeight = logicalCanvasHeight * 4 + 60;
                    
                    double totalLogicalWidth = logicalCanvasWidth;

                    // A zero or negative zoom is treated as 1 so the divisions below never divide
                    // by zero.
                    double scaleX = scaleTransform.ScaleX > 0 ? scaleTransform.ScaleX : 1.0;
                    double scaleY = scaleTransform.ScaleY > 0 ? scaleTransform.ScaleY : 1.0;

                    // 1. On dimensionne l'espace tampon pour permettre de faire défiler
                    double viewportLogicalWidth = (scrollViewer_grid.ViewportWidth > 0 ? scrollViewer_grid.ViewportWidth : 1200) / scaleX;
                    // Before the scroll viewer is measured, a 1200×800 viewport is assumed. It is
                    // divided by the zoom to get logical units, e.g. 1200 / 2 = 600.
                    double viewportLogicalHeight = (scrollViewer_grid.ViewportHeight > 0 ? scrollViewer_grid.ViewportHeight : 800) / scaleY;

                    double paddingLogical = 1200;

                    // The grid is never smaller than the viewport and leaves 1200 extra units
                    // around the content. Example: content 500 wide, viewport 600 logical, gives a
                    // grid width of max(600, 1700) = 1700.
                    gr_Principal.Width = Math.Max(viewportLogicalWidth, totalLogicalWidth + paddingLogical);
                    gr_Principal.Height = Math.Max(viewportLogicalHeight, totalLogicalHeight + paddingLogical);

                    // Forces a layout so TransformToAncestor below sees the new grid size rather
                    // than the previous one.
                    gr_Principal.UpdateLayout();
                    scrollViewer_grid.UpdateLayout();

                    // Bounds are taken in gr_Principal coordinates; when the fourth canvas is
                    // shown they are widened to include it through Union.
                    Rect machineVisualBounds = cv_Prog1.TransformToAncestor(gr_Principal)
                        .TransformBounds(new Rect(0, 0, logicalCanvasWidth, logicalCanvasHeight));

                    if (cv_Prog4 != null && cv_Prog4.Visibility == Visibility.Visible)
                    {
                        Rect prog4Bounds = cv_Prog4.TransformToAncestor(gr_Principal)
                            .TransformBounds(new Rect(0, 0, cv_Prog4.Width, cv_Prog4.Height));

                        machineVisualBounds.Union(prog4Bounds);
                    }

                    // Logical centre times zoom gives the scroll position in pixels. Example:
                    // centre 850 at zoom 2 is 1700, and with a 1000-pixel viewport the offset is
                    // 1700 − 500 = 1200.
                    double targetCenterX = (machineVisualBounds.Left + machineVisualBounds.Width / 2.0) * scaleX;
                    double targetCenterY = (machineVisualBounds.Top + machineVisualBounds.Height / 2.0) * scaleY;

                    // Clamped at zero, since a content centre closer to the origin than half the
                    // viewport would give a negative offset.
                    double toX = Math.Max(0, targetCenterX - (scrollViewer_grid.ViewportWidth / 2.0));
                    double toY = Math.Max(0, targetCenterY - (scrollViewer_grid.ViewportHeight / 2.0));
                    scrollViewer_grid.ScrollToHorizontalOffset(toX);
                    scrollViewer_grid.ScrollToVerticalOffset(toY);

                    // Rulers are refreshed only after the offsets change, so they match the new
                    // scroll position.
                    ActualiserRegles();
                }
                catch (Exception ex)
                {
                    // A failure only logs the message; the view keeps its previous scroll
                    // position.
                    logs.getReadLog("Erreur Scroll", "Impossible de centrer la vue : " + ex.Message);
                }
            }));
        }
        #endregion

        private void LbMachines_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a machine in the list unchecks the machine selector toggle; clearing the
            // selection (no added item) leaves it as is.
            if (e.AddedItems.Count > 0 && BtnSelectMachine != null)
            {
                BtnSelectMachine.IsChecked = false;
            }
        }

        // Retourne la liste des instances machines connectées pour l'UI (qui itère via les dossiers)
        public ObservableCollection<MachineViewModel> MachinesConnectees
        {
            // Passes the service's collection straight through, so the UI sees its additions and
            // removals.
            get { return MachineService.MachinesConnectees; }
        }

        /// <summary>
        /// While true, the ActiveMachine setter only swaps the machine and applies its
        /// configuration, without saving or loading any layout.
        /// </summary>
        public bool IsChangingMachineOrFile { get; set; } = false;

        public string TexteMachineActive
        {
            get
            {
                // Falls back to a built-in message when the localized text lookup returns null.
                if (_activeMachine == null)
                    return _lang.GetFromPage("Main", "aucune_machine_ajouter") ?? "Aucune machine n'est ajoutée dans votre espace";

                return _activeMachine.Nom;
            }
        }

        public string GetCategorieMachine(MachineViewModel machine)
        {
            // A missing machine or manager counts as "Imprimante"; otherwise the save group comes
            // from the machine name.
            if (machine == null || machine.Manager == null)
                return "Imprimante";

            // Utiliser la centralisation de la définition pour déterminer la catégorie
            return MachineFactory.ObtenirGroupeSauvegarde(machine.Nom);
        }

        /// <summary>
        /// Retourne true si la machine nécessite les 4 canvas (ex: StampElec 970)
        /// </summary>
        private bool Necessite4Canvas(MachineViewModel machine)
        {
            // Only the StampElec_970 model uses four canvases; a null machine or any other model
            // uses one.
            if (machine == null) return false;
            var modele = MachineFactory.IdentifierModele(machine.Nom);
            return modele == ModeleInterne.StampElec_970;
        }

        // Propriété exposée à l'UI
        public MachineViewModel ActiveMachine
        {
            get => _activeMachine;
            set
            {
                if (_activeMachine != value)
                {
                    // Short path used during file or machine loading: no snapshot, no transfer and
                    // no reload, only notifications and configuration.
                    if (IsChangingMachineOrFile)
                    {
                        _activeMachine = value;
                        MachineService.IdMachineActive = value?.IdUnique;
                        OnPropertyChanged(nameof(ActiveMachine));
                        OnPropertyChanged(nameof(TexteMachineActive));
                        if (value != null) ChargerConfigurationMachineActive(value);
                        return;
                    }

                    // Si on quitte une machine on mémorise son format de fichier
                    string lastXmlString = "";
                    // The outgoing machine's canvases are serialised as concatenated Panel
                    // elements. Four-canvas machines store one Panel per canvas that exists;
                    // others store cv_Prog1 alone.
                    if (_activeMachine != null && !string.IsNullOrEmpty(_activeMachine.IdUnique) && cv_Prog1 != null)
                    {
                        string cleMemoire = MachineFactory.ObtenirGroupeSauvegarde(_activeMachine.Nom);
                        C_Sauvegarde savHelper = new C_Sauvegarde();

                        if (Necessite4Canvas(_activeMachine))
                        {
                            if (cv_Prog1 != null) lastXmlString += savHelper.GenererXmlPanel(cv_Prog1).ToString();
                            if (cv_Prog2 != null) lastXmlString += savHelper.GenererXmlPanel(cv_Prog2).ToString();
                            if (cv_Prog3 != null) lastXmlString += savHelper.GenererXmlPanel(cv_Prog3).ToString();
                            if (cv_Prog4 != null) lastXmlString += savHelper.GenererXmlPanel(cv_Prog4).ToString();
                        }
                        else
                        {
                            lastXmlString = savHelper.GenererXmlPanel(cv_Prog1).ToString();
                        }

                        // Stored under the save group rather than the machine id, so machines in
                        // the same group share one remembered layout.
                        LayoutsEnMemoire[cleMemoire] = lastXmlString;
                    }

                    _activeMachine = value;
                    MachineService.IdMachineActive = value?.IdUnique;

                    // Charger la conf de la machine sélectionnée
                    if (_activeMachine != null)
                    {
                        // A missing entry, or an entry with no "<element", marks the incoming
                        // machine as new. Only a new machine receives the outgoing layout.
                        string cleMemoire = MachineFactory.ObtenirGroupeSauvegarde(_activeMachine.Nom);
                        bool isNewMachineInMemory = false;
                        string layoutMemoire = "";
                        // Une machine sans layout mémorisé, ou avec un layout sans élément, est considérée comme nouvelle
                        if (LayoutsEnMemoire.ContainsKey(cleMemoire))
                        {
                            layoutMemoire = LayoutsEnMemoire[cleMemoire];
                            if (!layoutMemoire.Contains("<element"))
                            {
                                isNewMachineInMemory = true;
                            }
                        }
                        else
                        {
                            isNewMachineInMemory = true;
                        }

                        // Transfer needs a snapshot, so it never happens when no machine was
                        // active before.
                        if (isNewMachineInMemory && !string.IsNullOrEmpty(lastXmlString))
                        {
                            try
                            {
                                // The snapshot is a sequence of Panel elements with no single
                                // root, so it is wrapped in Root to be parsed.
                                XElement tempXdoc = XElement.Parse("<Root>" + lastXmlString + "</Root>");
                                XElement newXdoc = new XElement("Root");

                                if (Necessite4Canvas(_activeMachine))
                                {
                                    // A four-canvas target keeps every panel as it was.
                                    newXdoc = XElement.Parse("<Root>" + lastXmlString + "</Root>");
                                }
                                else
                                {
                                    // A one-canvas target keeps a copy of panel 1, or an empty
                                    // panel 1 if none exists. Shapes from every other panel are
                                    // appended to it, so four panels collapse into one.
                                    var prog1 = tempXdoc.Elements("Panel").FirstOrDefault(p => p.Attribute("id")?.Value == "1");
                                    if (prog1 == null) prog1 = new XElement("Panel", new XAttribute("id", "1"), new XAttribute("Name", "cv_Prog1"));
                                    else prog1 = new XElement(prog1);

                                    var others = tempXdoc.Elements("Panel").Where(p => p.Attribute("id")?.Value != "1");
                                    foreach (var panel in others)
                                    {
                                        var shapes = panel.Descendants("element").ToList();
                                        foreach (var shape in shapes)
                                        {
                                            prog1.Add(new XElement(shape));
                                        }
                                    }

                                    newXdoc.Add(prog1);
                                }


                                // Nettoyer les tags des machines spéciales lors du transfert de layout
                                var modele = MachineFactory.IdentifierModele(_activeMachine.Nom);
                                // Panels moving to StampElec or TTO models get their Machine tag.
                                // Their size attributes, both "Heigth" and "Height", are removed,
                                // so the size stored in the layout does not travel to the new
                                // machine.
                                bool isSpecialMachine = modele == ModeleInterne.StampElec_970 || modele == ModeleInterne.StampElec_1025 || modele == ModeleInterne.TTO;

                                foreach (var panel in newXdoc.Elements("Panel"))
                                {
                                    if (isSpecialMachine)
                                    {
                                        switch (modele)
                                        {
                                            case ModeleInterne.StampElec_970:
                                                panel.SetAttributeValue("Machine", "StampElec"); break;
                                            case ModeleInterne.StampElec_1025:
                                                panel.SetAttributeValue("Machine", "StampElec"); break;
                                            case ModeleInterne.TTO:
                                                panel.SetAttributeValue("Machine", "Banderolage"); break;
                                        }
                                        panel.Attribute("Width")?.Remove();
                                        panel.Attribute("Heigth")?.Remove();
                                        panel.Attribute("Height")?.Remove();
                                    }
                                }
                                // The panels are joined back into the same rootless format and
                                // stored as the incoming machine's layout.
                                layoutMemoire = string.Join("", newXdoc.Elements().Select(e => e.ToString()));
                                LayoutsEnMemoire[cleMemoire] = layoutMemoire;
                            }
                            catch (Exception err)
                            {
                                // After a parse failure, layoutMemoire keeps whatever it held
                                // before the transfer, which may be empty or have no elements.
                                logs.getReadLog("Erreur Swipe", "Impossible de transférer les données : " + err.Message);
                            }
                        }


                        // A layout with at least one Panel is reloaded through the file opener,
                        // wrapped in a Sauvegarde root carrying the current save version.
                        if (!string.IsNullOrEmpty(layoutMemoire) && layoutMemoire.Contains("<Panel"))
                        {
                            // The flag is raised around the load so that any ActiveMachine
                            // assignment made while loading takes the short path.
                            IsChangingMachineOrFile = true;
                            ChargerConfigurationMachineActive(_activeMachine);
                            string fullXml = $"<Sauvegarde version=\"{Control_Utils.versionSave}\">{layoutMemoire}</Sauvegarde>";
                            Ouvrir_Fichier ouvrirHelper = new Ouvrir_Fichier();
                            ouvrirHelper.OuvrirFichierXmlAsync(fullXml, this, true, false);
                            IsChangingMachineOrFile = false;
                        }
                        else
                        {
                            // With nothing to load, the canvases as they stand are stored as the
                            // entry for this save group. The mask is then applied and the view
                            // recentred.
                            C_Sauvegarde savHelper = new C_Sauvegarde();
                            if (Necessite4Canvas(_activeMachine))
                            {
                                var pClear = new StringBuilder();
                                if (cv_Prog1 != null) pClear.Append(savHelper.GenererXmlPanel(cv_Prog1));
                                if (cv_Prog2 != null) pClear.Append(savHelper.GenererXmlPanel(cv_Prog2));
                                if (cv_Prog3 != null) pClear.Append(savHelper.GenererXmlPanel(cv_Prog3));
                                if (cv_Prog4 != null) pClear.Append(savHelper.GenererXmlPanel(cv_Prog4));
                                LayoutsEnMemoire[cleMemoire] = pClear.ToString();
                            }
                            else
                            {
                                LayoutsEnMemoire[cleMemoire] = savHelper.GenererXmlPanel(cv_Prog1).ToString();
                            }

                            ChargerConfigurationMachineActive(_activeMachine);
                            AppliquerMasqueCanvas(null);

                            CentrerVueSurCanvas();
                        }
                    }

                    // Both notifications are raised after the layout work, so bindings see the
                    // finished state.
                    OnPropertyChanged(nameof(ActiveMachine));
                    OnPropertyChanged(nameof(TexteMachineActive));
                }
            }
        }

        // Utilisé pour l'initialisation des machines au chargement
        private void InitialiserMachinesDuHub()
        {
            // On synchronise ActiveMachine depuis la machine active du service (si restaurée)
            ActualiserListeMachines();
        }

        /// <summary>
        /// Reloads the machine instances from disk, then notifies so the bound list reads the
        /// collection again.
        /// </summary>
        public void ActualiserListeMachines()
        {
            App.RechargerMachines(); // Recharge les instances sur le disque
            OnPropertyChanged(nameof(MachinesConnectees));
        }

        /// <summary>
        /// Returns the stored manager field as is; it is not read from ActiveMachine here.
        /// </summary>
        private IMachineManager ObtenirMachineSelectionnee()
        {
            // Retourne le manager attaché à ActiveMachine. Non obligatoire de car on gère tout via ActiveMachine.
            return _machineActiveManager;
        }

        /// <summary>
        /// Configuring a machine currently means applying its canvas mask and nothing more.
        /// </summary>
        private void ChargerConfigurationMachineActive(MachineViewModel machine)
        {
            AppliquerMasqueCanvas(machine);
        }

        /// <summary>
        /// Canvases cv_Prog1 to cv_Prog4 found under grid_Save are handled by number. Those up to
        /// nbCanvas are shown, enabled and resized; the rest are collapsed and disabled but keep
        /// their old size. Example: nbCanvas 1 shows only cv_Prog1, and a canvas that cannot be
        /// found is skipped.
        /// </summary>
        private void AppliquerDimensionsAuCanvas(double width, double height, bool inverserCouleurs, double nbCanvas)
        {
            var canvases = Utils.FindChildren<Canvas>(grid_Save)
                                    .Where(c => c.Name.Contains("cv_Prog"))
                                    .ToList();

            for (int i = 1; i <= 4; i++)
            {
                var expectedName = $"cv_Prog{i}";
                var canvas = canvases.FirstOrDefault(c => c.Name == expectedName);

                if (canvas != null)
                {
                    if (i <= nbCanvas)
                    {
                        canvas.Visibility = Visibility.Visible;
                        canvas.IsEnabled = true;
                        canvas.Width = width;
                        canvas.Height = height;
                    }
                    else
                    {
                        // Désactive et masque les canvas supplémentaires
                        canvas.Visibility = Visibility.Collapsed;
                        canvas.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Each branch assigns through the ActiveMachine setter, so the layout snapshot and reload
        /// run here as they do for a manual selection.
        /// </summary>
        public void RestaurerSelectionMachine(string lastActiveId)
        {
            if (MachinesConnectees == null || !MachinesConnectees.Any())
            {
                ActiveMachine = null;
                return;
            }

            if (!string.IsNullOrEmpty(lastActiveId))
            {
                // The saved id is matched against IdUnique. An empty id, or one that no longer
                // matches any machine, falls through to the first machine in the list.
                var machine = MachinesConnectees.FirstOrDefault(m => m.IdUnique == lastActiveId);
                if (machine != null)
                {
                    ActiveMachine = machine;
                    return;
                }
            }

            // Si c'est une première ouverture ou la machine restaurée est absente, on prend la première machine disponible
            ActiveMachine = MachinesConnectees.FirstOrDefault();
        }

        #endregion

        #region Properties & Notification
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region Menu Fichier

        /// <summary>
        /// Rebuilds the recent-files submenu from the configuration string. Entries are split on
        /// "&amp;-&amp;" with empty parts dropped, so "a.tprint&amp;-&amp;&amp;-&amp;b.tprint"
        /// gives two items.
        /// </summary>
        private void ChargerFichiersRecentsMenu()
        {
            if (mi_Fichier_Recent == null) return;

            mi_Fichier_Recent.Items.Clear();

            var texteRecent = AppConfig.Current.Ouvert.FichierRecent ?? "";
            string separateur = "&-&";

            // On découpe la chaîne sauvegardée
            string[] fichiers = texteRecent.Split(new[] { separateur }, StringSplitOptions.RemoveEmptyEntries);

            // With no entry, a single disabled placeholder item is shown.
            if (fichiers.Length == 0)
            {
                // Cas ou l'utilisateur n'a de fichier recent
                MenuItem mi = new MenuItem();
                mi.Header = _lang.GetFromPage("Hub", "aucun_Projet") ?? "Aucun projet récent";
                mi.IsEnabled = false;
                mi.FontFamily = (FontFamily)FindResource("Fredoka");
                mi_Fichier_Recent.Items.Add(mi);
                return;
            }

            // On parcourt fichier parmi les elements récents
            foreach (var cheminComplet in fichiers)
            {
                MenuItem mi = new MenuItem();

                mi.Header = cheminComplet;
                mi.ToolTip = cheminComplet;

                mi.FontFamily = (FontFamily)FindResource("Fredoka");
                mi.Foreground = (SolidColorBrush)FindResource("Couleur_Texte");


                mi.Icon = new TextBlock
                {
                    Text = "\uE8A5",
                    FontFamily = (FontFamily)FindResource("Segoe_Fluent_Icons"),
                    Foreground = (SolidColorBrush)FindResource("Couleur_Texte"),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Each handler captures its own path, since a foreach variable is fresh on every
                // pass. A file that no longer exists shows an error and is removed from the recent
                // list instead of being opened.
                mi.Click += (s, e) =>
                {
                    if (!File.Exists(cheminComplet))
                    {
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "", _lang.GetFromPage("Message_Erreur_Main", "19") ?? "", "erreur", this);
                        Ouvrir_Fichier.RemoveFichierRecent(cheminComplet);
                        return;
                    }
                    ouvrir.OuvrirFichier(cheminComplet, this);
                };

                mi_Fichier_Recent.Items.Add(mi);
            }
        }
        #endregion


        #region Aperçu Usinage en Temps Réel (Fantôme)

        /// <summary>
        /// Picks the preview category, then refreshes the machining preview on cv_Prog1. It does
        /// nothing if that canvas does not exist.
        /// </summary>
        public void ActualiserApercuUsinage(bool immediat = false)
        {
            if (cv_Prog1 == null) return;

            string catMachine = "Imprimante";
            if (ActiveMachine != null)
            {
                 var def = MachineFactory.ObtenirDefinition(ActiveMachine.Nom);
                 // Traceur is tested before Gravure, and each is matched either on the
                 // definition's category or, case-insensitively, on the machine type. Anything
                 // else stays "Imprimante".
                 if (def?.Categorie == "Traceur" || ActiveMachine.TypeMachine?.Contains("Traceur", StringComparison.OrdinalIgnoreCase) == true)
                 {
                     catMachine = "Traceur";
                 }
                 else if (def?.Categorie == "Gravure" || ActiveMachine.TypeMachine?.Contains("Gravure", StringComparison.OrdinalIgnoreCase) == true)
                 {
                     catMachine = "Gravure";
                 }
            }
            else if (W_ActiverLicence.EstModeSansMachine && AppConfig.Current.Ouvert.MachineSelect == "MPX")
            {
                 catMachine = "Gravure";
            }

            // An immediate request forces a layout pass and updates the preview at once; otherwise
            // it only asks the manager for a refresh.
            if (immediat)
            {
                cv_Prog1.UpdateLayout();
                ElvoLio.Controleur.GenerateursCNC.ApercuUsinageManager.MettreAJourApercu(cv_Prog1, catMachine);
            }
            else
            {
                ElvoLio.Controleur.GenerateursCNC.ApercuUsinageManager.DemanderRafraichissement(cv_Prog1, catMachine);
            }
        }


        // Méthode nécessaires pour nouveau fichier
        public async Task<bool> ExecuterNouveauFichier()
        {
            // Returns the result of the new-file creation as it is.
            return await nouveau.CreerNouveauFichier(this);
        }

        // Accepte un chemin de fichier optionnel
        public bool ExecuterOuvrirFichier(string cheminFichier = "")
        {
            // An empty path opens through the chooser and returns its result. A given path is
            // opened directly and always returns true, whatever the outcome.
            if (cheminFichier == string.Empty)
            {
                return ouvrir.OuvrirFichierTprint(this);
            }
            else
            {
                ouvrir.OuvrirFichier(cheminFichier, this);
                return true;
            }
        }

        #endregion
        #region Gestion Utilisateur
        /// <summary>
        /// Rebuilds the user menu from the user list, keeping each user in Tag. The connected user
        /// is shown in bold, matched by name.
        /// </summary>
        private void ChargerMenuUtilisateurs()
        {
            mi_Utilisateur.Items.Clear();

            foreach (var u in UtilisateurManager.ListeUtilisateurs)
            {
                var item = new MenuItem
                {
                    Header = u.Nom,
                    Tag = u
                };

                // On met en gras si c'est l'utilisateur connectéactuel
                if (UtilisateurManager.UtilisateurConnecte != null &&
                    UtilisateurManager.UtilisateurConnecte.Nom == u.Nom)
                {
                    item.FontWeight = FontWeights.Bold;
                }

                item.Click += MenuUtilisateur_Click;
                mi_Utilisateur.Items.Add(item);
            }
        }

        private void MenuUtilisateur_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.Tag is UtilisateurModel utilisateurSelectionne)
            {
                // Stops here when the user feature is not allowed; the permission check shows its
                // own message.
                if (!Control_Utils.FonctionnaliteAutorisee("Utilisateur"))
                {
                    return; // La boîte de dialogue d'erreur est déjà gérée.
                }
                // Gestion du mot de passe à l'ouverture pour un utilisateur
                if (!string.IsNullOrEmpty(utilisateurSelectionne.MotDePasse))
                {
                    // Only users with a stored password are asked for one. The stored value is
                    // decrypted and compared exactly with what was typed.
                    string message = _lang.GetFormattedFromPage("Copies", "mdp_utilisateur", new object[] { utilisateurSelectionne.Nom });

                    var demandeMdp = new W_MessageBox(_lang.GetFromPage("Copies", "titre_Motdepasse"), message, "password", true, true, "", this);
                    demandeMdp.ShowDialog();

                    // A closed dialog (null) or "non" cancels the switch with no error message.
                    if (demandeMdp.ReturnValue == null || demandeMdp.ReturnValue == "non") return;

                    var ctrl = new Control_Utils();
                    string decrypted = ctrl.Decrypt(utilisateurSelectionne.MotDePasse);
                    if (demandeMdp.ReturnValue != decrypted)
                    {
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err"), _lang.GetFromPage("Main", "erreur_mdp"), "erreur", this, false, false);
                        return;
                    }
                }

                // The user becomes the connected user and the last-connected name is saved. The
                // menu is then rebuilt so the bold mark moves, and the main window's rights are
                // applied again.
                UtilisateurManager.UtilisateurConnecte = utilisateurSelectionne;
                mi_Utilisateur.Header = _lang.GetFromPage("Main", "Utilisateur") + " : " + utilisateurSelectionne.Nom;
                UtilisateurManager.DernierUtilisateurConnecte = utilisateurSelectionne.Nom;
                UtilisateurManager.SauvegarderUtilisateurs();

                mi_Utilisateur.Header = _lang.GetFromPage("Main", "Utilisateur") + " : " + utilisateurSelectionne.Nom;

                ChargerMenuUtilisateurs();
                AppliquerDroitsPrincipal();
            }
        }
        #endregion

    }
}
