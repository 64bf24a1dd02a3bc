/*
 * Runs the main window's print button: one click either starts a print run or, while a run is
 * going, asks the active machine to stop. A run collects the visible canvases named cv_Prog…,
 * checks the variable rights, and asks for a quantity and any scan values. It then shows a loading
 * box and hands the canvases to a flow chosen by the type of the active manager. After the flow it
 * advances variables by the count actually printed, refreshes the screen, records timing
 * statistics and restores the button. The button text doubles as the run state, and the shared
 * _arretDemande flag carries a stop request from a later click into the running flow's loop.
 */
using ElvoLio.Controleur.GenerateursCNC;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.UI.Gestion;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElvoLio
{
    /// <summary>
    /// Logique d'interaction pour W_Fenetre_Principal.xaml
    /// </summary>
    /// 
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        #region variable

        /// <summary>
        /// Set by a stop click or by a failed plotter send, cleared at the start of each run, and
        /// read by the plotter flow between canvases.
        /// </summary>
        private bool _arretDemande = false;

        public string valeurPourLaCamera = "";
        public Grid gridFocus = new Grid();

        //modif double clique de la propriété "Activer le déplacement avec les objets"
        public bool isDraggingMove = false;
        public bool bloquerModif = false;
        public bool isUpdatingUI = false; // permet de savoir si une action est toujours en etat d'execution

        //drag and drop
        private bool _wasDragModeActiveBeforeMiddleClick = false;
        private bool _isShuttingDownValide = false;
        private bool isDragging = false;
        private System.Windows.Point clickPosition;
        private bool isUpdatingSize = false;
        private bool isDraggingGrid = false;
        private System.Windows.Point mouseStartPosition;
        private Thickness originalMargin;
        public bool isDragModeActive = false;
        public bool creationTraitActive = false;
        private IMachineManager? _machineActiveManager;
        private MachineViewModel? _activeMachine;
        //variable de retour de la fenetre modal
        public string? ReturnForme, ReturnAngle, ReturnWidth, ReturnHeight, ReturnRotation, ReturnEspacementG, ReturnEspacementD, ReturnEspacementH, ReturnImprimante, ReturnImprimanteNom, ReturnNbEtiquette, ReturnInterEtiquette;

        //selection
        System.Windows.Point startPoint;
        public bool isSelecting = false;
        public Grid gridSelectionTemp;

        string? fichierAouvrir;
        #endregion

        /// <summary>
        /// Window dragging is handled by gestionFenetre, given the window that holds this element.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            gestionFenetre.Bouger_TitleBar(sender, e, Window.GetWindow(this));
        }

        /// <summary>
        /// An async void handler, so a second click can run while the first is still awaiting the
        /// machine; the text checks below decide whether that click stops the run or is ignored.
        /// </summary>
        public async void bt_SendPC_Click(object sender, RoutedEventArgs e)
        {
            // =========================================================================================
            // 1. SYSTÈME ANTI-DOUBLE CLIC (Le code cède directement si l'impression est en cours)
            // =========================================================================================
            if (bt_Imprimer_Texte.Text == _lang.GetFromPage("Main", "bt_Arret_En_Cours")) return;
            // A run is in progress: flag the stop, show the "stopping" label and ask the manager
            // to stop. The button is not reset here, because the first click resets it when its
            // flow returns.
            if (bt_Imprimer_Texte.Text == _lang.GetFromPage("Main", "bt_Arreter_Texte"))
            {
                _arretDemande = true;
                bt_Imprimer_Texte.Text = _lang.GetFromPage("Main", "bt_Arret_En_Cours");
                if (ActiveMachine?.Manager != null) await ActiveMachine.Manager.ArreterImpressionAsync();
                return;
            }
            // Cleared before any early return so a stop left over from an earlier run cannot
            // cancel this one.
            _arretDemande = false;

            // From here on the button shows the stop state, so every early exit below must call
            // ReinitialiserBoutonImprimer or it stays red.
            bt_Imprimer_Texte.Text = _lang.GetFromPage("Main", "bt_Arreter_Texte");
            bt_SendPC.SetResourceReference(Control.BackgroundProperty, "Red600");

            if (ActiveMachine?.Manager == null)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Message_Info_Main", "20"), _lang.GetFromPage("Message_Info_Main", "21"), "attention", this);
                ReinitialiserBoutonImprimer(); return;
            }

            // =========================================================================================
            // 2. COLLECTE ET VÉRIFICATIONS (AVANT TOUT)
            // =========================================================================================
            var listeCanvasAImprimer = (from c in Utils.FindChildren<Canvas>(grid_Save)
                                        where c.Name.StartsWith("cv_Prog") && c.Visibility == Visibility.Visible
                                        orderby c.Name
                                        select c).ToList();

            // Nothing visible to print, so the button is restored and nothing is sent.
            if (listeCanvasAImprimer.Count == 0) { ReinitialiserBoutonImprimer(); return; }

            // Vérification des droits globaux
            bool droitVariables = Control_Utils.FonctionnaliteAutorisee("Variables");
            // True if at least one selected canvas holds dynamic content.
            bool contientVariablesGlobal = listeCanvasAImprimer.Any(c => VerifierSiCanvasEstDynamique(c));

            // A StampElec run with variables sends only cv_Prog1, e.g. cv_Prog1 and cv_Prog2
            // visible leaves only cv_Prog1 in the list.
            if (ActiveMachine.Manager is StampElecManager && contientVariablesGlobal && droitVariables)
            {
                listeCanvasAImprimer = listeCanvasAImprimer.Where(c => c.Name == "cv_Prog1").ToList();
            }

            // Stays 1 unless a printer dialog or the StampElec rule below changes it.
            int quantiteVoulue = 1;
            if (ActiveMachine.Manager is ImprimanteManager)
            {
                var wQty = new W_MessageBox(_lang.GetFromPage("Message_Statut_Imp", "6"), _lang.GetFromPage("Copies", "nb_Copie"), "copies", true, true, "", this);
                wQty.ShowDialog();
                // A non-numeric, zero or negative answer cancels, e.g. "3" prints 3 copies while
                // "0" or "abc" ends the run.
                if (!int.TryParse(wQty.ReturnValue, out quantiteVoulue) || quantiteVoulue <= 0) { ReinitialiserBoutonImprimer(); return; }
            }
            else if (ActiveMachine.Manager is StampElecManager)
            {
                // The figure is only the quantity handed to the flow; for StampElec the count
                // actually printed is read back afterwards.
                quantiteVoulue = (contientVariablesGlobal && droitVariables) ? 999 : 1;
            }

            // Alerte bloquante si l'utilisateur n'a pas le droit, AVANT le chargement de l'UI
            if (contientVariablesGlobal && !droitVariables)
            {
                W_MessageBox wLight = new W_MessageBox(_lang.GetFromPage("Info_Generique", "Attention"), _lang.GetFromPage("Info_Generique", "imp_light"), "attention", true, true, "", this);
                wLight.ShowDialog();
                // Only the answer "annuler" stops here; any other return value lets the run
                // continue.
                if (wLight.ReturnValue == "annuler") { ReinitialiserBoutonImprimer(); return; }
            }

            // --- Demandes Dynamiques DES POPUPS (Toujours AVANT le chargement) ---
            if (droitVariables && Controleur.Variables.AssociationManager.AssociationsByScan != null)
            {
                // Keeps only the scan associations whose element sits on a canvas being printed.
                var assocScanLocales = Controleur.Variables.AssociationManager.AssociationsByScan
                    .Where(s => s.Element != null && listeCanvasAImprimer.Contains(Utils.FindParentCanvas(s.Element)))
                    .ToList();

                foreach (var assoc in assocScanLocales)
                {
                    // One prompt per association; an empty answer keeps the association's previous
                    // value and skips its update.
                    var w = new W_MessageBox(_lang.GetFromPage("Copies", "scan_titre"), _lang.GetFromPage("Copies", "desc_Scan"), "scan", true, true, "", this);
                    w.ShowDialog();
                    if (!string.IsNullOrEmpty(w.ReturnValue))
                    {
                        assoc.Valeur = w.ReturnValue;
                        await Controleur.Variables.AssociationManager.getMettreAJourVariable(assoc.Element);
                    }
                }
            }

            // =========================================================================================
            // 3. CHARGEMENT DE L'INTERFACE ET ENVOI A LA MACHINE
            // =========================================================================================
            string titreChargement = _lang.GetFromPage("Message_Info_Main", "22");
            // The loading box stays open while the flows update its progress; the short delay lets
            // it render before the work starts.
            W_MessageBox.AfficherMessageBox(titreChargement, _lang.GetFromPage("Message_Info_Main", "23"), "chargement", this, resterActif: true);
            await Task.Delay(100); // Laisse le temps à la fenêtre de peindre

            // The timer starts after all prompts, so the statistics exclude the time spent
            // answering dialogs.
            NettoyerDossierImpression();
            Stopwatch timerImpression = Stopwatch.StartNew();
            bool contientDesVariables = false;

            // EXÉCUTION DU FLUX
            switch (ActiveMachine.Manager)
            {
                case PlotterManager plotter:
                    await ExecuterFluxPlotterAsync(plotter, listeCanvasAImprimer, titreChargement);
                    break;

                case Srm20Manager srm20:
                    await ExecuterFluxSrm20Async(srm20, listeCanvasAImprimer, titreChargement);
                    break;

                case MpxManager mpx:
                    contientDesVariables = await ExecuterFluxMpxHybrideAsync(mpx, listeCanvasAImprimer, quantiteVoulue, droitVariables, titreChargement);
                    break;

                default:
                    contientDesVariables = await ExecuterFluxBitmapStandardAsync(ActiveMachine.Manager, listeCanvasAImprimer, quantiteVoulue, droitVariables, titreChargement);
                    break;
            }

            // =========================================================================================
            // 4. DÉTECTION DU VRAI NOMBRE D'ÉTIQUETTES (AFTER)
            // =========================================================================================
            int quantiteReelleImprimee = quantiteVoulue;
            // The machine's own label count replaces the requested one, e.g. a request of 999 with
            // 12 labels reported advances variables by 12.
            if (ActiveMachine.Manager is StampElecManager stmp && contientDesVariables)
            {
                quantiteReelleImprimee = stmp.LabelsImprimes;
            }

            // =========================================================================================
            // 5. SYNCHRONISATION DES VARIABLES
            // =========================================================================================
            if (contientDesVariables && quantiteReelleImprimee > 0)
            {
                IncrementerVariablesApresImpression(listeCanvasAImprimer, quantiteReelleImprimee);
            }

            // Runs on every completed flow, whether or not variables were found.
            await RafraichirVariablesEcranAsync(listeCanvasAImprimer, droitVariables);

            // =========================================================================================
            // 6. STATISTIQUES
            // =========================================================================================
            timerImpression.Stop();
            EnregistrerStatistiquesImpression(timerImpression.Elapsed);

            // Also clears the "stopping" label left by a stop click during this run.
            ReinitialiserBoutonImprimer();
        }
        //fonctions pour le bouton Imprimer et ses methodes associees ============================================================================================

        // Remet le bouton Imprimer dans son etat d'origine
        private void ReinitialiserBoutonImprimer()
        {
            bt_Imprimer_Texte.Text = _lang.GetFromPage("Menu", "bt_Imprimer");
            bt_SendPC.SetResourceReference(Control.BackgroundProperty, "BlueAccentBrush");
        }

        // Flux d'impression Plotter : coupe vectorielle HPGL
        private async Task ExecuterFluxPlotterAsync(PlotterManager plotter, List<Canvas> listeCanvas, string titreChargement)
        {
            // One generator instance is reused for every canvas of the run.
            GenerateurHPGL generateurCNC = new GenerateurHPGL(400, 70);
            foreach (var currentCanvas in listeCanvas)
            {
                // Checked only between canvases, so a stop never interrupts a send already under
                // way.
                if (_arretDemande) break;

                ApercuUsinageManager.SuspendreApercu(currentCanvas);
                // Forces layout so ActualHeight is current before it is converted to millimetres.
                currentCanvas.UpdateLayout();
                double hauteurCanvasMm = Control_Utils.convertirPxEnMm(currentCanvas.ActualHeight);

                // The progress shown is a fixed value for each canvas, not a fraction of the list.
                await W_MessageBox.MettreAJourChargement(titreChargement, 50);

                string codeHPGL = generateurCNC.GenererCodeUsinage(currentCanvas, hauteurCanvasMm);

                ActualiserApercuUsinage(true);

                // A canvas that yields no code is skipped without any send or message.
                if (!string.IsNullOrEmpty(codeHPGL))
                {
                    bool succes = await plotter.DemarrerImpressionRawAsync(codeHPGL);
                    if (!succes)
                    {
                        // Raising the flag blocks the completion message; returning also leaves
                        // any remaining canvases unsent.
                        _arretDemande = true;
                        await W_MessageBox.MettreAJourChargement(titreChargement, -1);
                        W_MessageBox.AfficherMessageBox("Erreur Découpe", "Impossible d'envoyer le code HPGL au traceur. Vérifiez son câble USB.", "erreur", this);
                        return;
                    }
                }
            }

            // The 100% progress and the success log are written only when no stop or failure
            // happened.
            if (!_arretDemande)
            {
                await W_MessageBox.MettreAJourChargement(titreChargement, 100);
                logs.getReadLog(Gestion_Des_Logs.info, "Découpe Plotter terminée avec succès.");
            }
        }
    }
}
