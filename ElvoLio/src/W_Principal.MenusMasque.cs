/*
 * Handles the main editor window's toolbar and menu clicks. Insert buttons add text, code, RFID or
 * line elements to whichever design canvas `pannelVisible` names, and other buttons reset
 * incremental variables, open secondary windows or send stop and restart commands to
 * `ActiveMachine`. `AppliquerMasqueCanvas` works out the internal machine model, saves the chosen
 * printer to `AppConfig`, reads that model's label size and shape, then sizes and styles up to
 * four design panels. The RFID helpers write a read or encode result to the printer manager's
 * fields and the machine's status bar, then show a dialog. The handlers share window state:
 * `ActiveMachine`, `pannelVisible`, `gridFocus`, `_arretDemande` and the grid drag flags.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Path = System.IO.Path;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Gestion;
using ElvoLio.UI.Pages;
using ZXing;

namespace ElvoLio
{
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        //les varaibles

        public bool EstFermetureAnnulation
        {
            get;
            set;
        }

        /// <summary>
        /// Goes back to `LanguageManager.Instance` on every access rather than keeping a copy, so
        /// all handlers below read the same shared language instance.
        /// </summary>
        private static LanguageManager _lang
        {
            get { return LanguageManager.Instance; }
        }

        //importation des fichier depuis PC    
        #region Fichier
        private void bt_addDatePC_Click(object sender, RoutedEventArgs e)
        {
            // `pannelVisible` holds the name of the canvas being edited; if `FindName` finds
            // nothing or the element is not a Canvas, the click does nothing.
            if (this.FindName(pannelVisible) is Canvas currentPanel)
            {
                Element_Texte.Instance.getInsererTexte(currentPanel, true);
            }
        }

        /// <summary>
        /// Uses the same visible-canvas lookup as the other insert buttons and passes the literal
        /// "CODE" as the second argument.
        /// </summary>
        private void bt_addCodePC_Click(object sender, RoutedEventArgs e)
        {
            if (this.FindName(pannelVisible) is Canvas currentPanel)
            {
                Element_Code.Instance.getInsererCode(currentPanel, "CODE");
            }
        }


        private void bt_addRfidPC_Click(object sender, RoutedEventArgs e)
        {
            if (this.FindName(pannelVisible) is Canvas currentPanel)
            {
                // The RFID button's visibility depends on whether an image whose name starts with
                // "Rfid" sits on `cv_Prog1`, so it is recomputed right after inserting.
                Element_Rfid.Instance.getInsererRfid(currentPanel);
                ActualiserVisibiliteBoutonRfid();
            }
        }

        private void bt_addTraitPC_Click(object sender, RoutedEventArgs e)
        {
            // Works as a toggle: a second click while drawing mode is on turns it off, and a click
            // while it is off turns it on for the visible canvas.
            if (this.FindName(pannelVisible) is Canvas currentPanel)
            {
                // Logique de bascule (Toggle)
                if (Controleur_DessinTrait.Instance.EstEnModeDessin)
                {
                    Controleur_DessinTrait.Instance.DesactiverModeDessin();
                }
                else
                {
                    // On désactive le drag du cadre s'il est en cours pour éviter les conflits
                    if (isDragModeActive)
                    {
                        // Ends an active frame drag by resetting the cursor, clearing the drag
                        // flag and releasing mouse capture, so the grid and the line tool never
                        // both handle mouse input.
                        grid_Save.Cursor = Cursors.Arrow;
                        isDraggingGrid = false;
                        grid_Save.ReleaseMouseCapture();
                        isDragModeActive = false;
                    }

                    Controleur_DessinTrait.Instance.ActiverModeDessin(currentPanel);

                    // The tool button is highlighted only when drawing mode turns on; the off
                    // branch above leaves the button state alone.
                    ActiverBoutonOutil(bt_addTraitPC);
                }
            }
        }

        #endregion

        #region Menu système générique

        /// <summary>
        /// This async void handler awaits the database reset first, so the association content read
        /// below already holds the reset values.
        /// </summary>
        private async void bt_Reset_Click(object sender, RoutedEventArgs e)
        {
            // Vider les variables incrémentales dans la base de données
            await AssociationManager.ReinitialiserVariablesIncrementalesAsync();

            // Rafraîchir toutes les variables associées au canvas actuel
            if (gridFocus != null)
            {
                // Only the barcode next to the focused element is refreshed; if there is no focus,
                // no sibling code or no association, nothing more happens.
                Image codeBarre = Element_Code.FindSiblingCode(gridFocus);
                if (codeBarre != null)
                {
                    AssociationManagerCode association = AssociationManagerCode.FindAssociationByCode(codeBarre);
                    if (association != null)
                    {
                        // Modification events are switched off around this programmatic text
                        // assignment so it does not trigger the edit handlers, then switched back
                        // on.
                        DesactiverEvenementsModif();
                        tb_Donnees_Code.Text = association.Contenu;
                        ReactiverEvenementsModif();
                    }
                }
            }
        }

        //bouton gestion liste
        private void bt_GestionListePC_Click(object sender, RoutedEventArgs e)
        {
            // If the "Listes" feature is not allowed, the handler returns without opening
            // anything.
            if (!Control_Utils.FonctionnaliteAutorisee("Listes"))
                return;

            Gestion_Fenetre.OuvrirOuActiver<W_ListeParametre>();
        }

        //effacer la liste déroulante et synchronise
        private void bt_SyncroPC_Click(object sender, RoutedEventArgs e)
        {
            // The drop-down lists are cleared before synchronising, so they are rebuilt from the
            // synchronisation rather than added to.
            getClearLesListeDeroulante();
            SynchroniserListesDeroulantes();
        }

        //ouvre la fenetre parametre
        private void mi_Parametre_Click(object sender, RoutedEventArgs e)
        {
            Gestion_Fenetre.OuvrirOuActiver<W_Parametre>();

        }

        //ouvre la fenetre HUB ElvoLio
        private void mi_Logo_Elnolin_Click(object sender, RoutedEventArgs e)
        {
            Gestion_Fenetre.OuvrirOuActiver<W_Hub_Principal>();
        }
        //creer la page de machine
        private void mi_Machine_Click(object sender, RoutedEventArgs e)
        {
            Gestion_Fenetre.OuvrirOuActiver<W_Activer_Machine>();

        }

        public async void bt_AddFichier_Click(object sender, RoutedEventArgs e)
        {
            // Passes this window to `nouveau.CreerNouveauFichier` and awaits it inside an async
            // void event handler.
            await nouveau.CreerNouveauFichier(this);
        }

        private void bt_InfoMasque_Click(object sender, RoutedEventArgs e)//interieur machine
        {
            // Falls back to the Windows spooler model when there is no active machine or it has no
            // manager; otherwise the model comes from the manager's machine name.
            ModeleInterne modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.Spouleur_Windows;
            if (ActiveMachine != null && ActiveMachine.Manager != null)
            {
                modeleActif = MachineFactory.IdentifierModele(ActiveMachine.Manager.NomMachine);
            }

            // ✅ Sécurité : Masque strictement verrouillé pour l'étiqueteuse TTO
            if (modeleActif == ModeleInterne.StampElec_970 || modeleActif == ModeleInterne.StampElec_1025 || modeleActif == ModeleInterne.TTO)
            {
                // The StampElec and TTO models use fixed default label sizes in
                // `AppliquerMasqueCanvas`, so the mask dialog never opens for them.
                return;
            }

            W_Masque_Etiquette windowMasque = new W_Masque_Etiquette(modeleActif, true);
            // `ShowDialog` blocks until the mask window closes; the canvas is then reapplied so it
            // reflects whatever `AppConfig` holds by then.
            windowMasque.ShowDialog();
            AppliquerMasqueCanvas(ActiveMachine);
           
        }

      

        /// <summary>
        /// Applique les dimensions de l'étiquette (Masque interne) sur le Canvas de design. (interieur machine)
        /// </summary>
        public void AppliquerMasqueCanvas(MachineViewModel machine = null)
        {
            // With no argument, the current `ActiveMachine` is used; it can still be null, which
            // the rest of the method handles.
            machine = machine ?? ActiveMachine;
            if (AppConfig.Current == null) AppConfig.Initialize();
            // The lowercased machine name, or an empty string without a machine, is saved to
            // config and also used to identify the model.
            string nomAppareil = machine?.Nom?.ToLower() ?? "";

            // The printer type (defaulting to "Imprimantes") and the name are saved to disk
            // straight away, before any size is worked out, even when no machine is active.
            AppConfig.Current.Ouvert.ReturnImprimante = machine?.TypeMachine ?? "Imprimantes";
            AppConfig.Current.Ouvert.ReturnImprimanteNom = nomAppareil;
            AppConfig.Save();

            double _largeurActive = 0; 
            double _hauteurActive = 0; 
            // One label by default, so only the first panel shows unless a case below raises this
            // count.
            double _nbEtiActif = 1;
            // Nothing below changes these offsets, so the main panel's margin works out to left 0
            // and top 20.
            double margeX = 0;
            double margeY = 0;

            string _formeActive = "Rectangle";  // "Rectangle", "Rond", "Continue"
            string _angleActive = "Rectangulaire";  // "Rectangulaire", "Arrondi"

            // Cacher les contrôles de réglage par défaut pour les machines non gérées
            br_InfoMasque.Visibility = Visibility.Collapsed;
            bt_InfoMasque.Visibility = Visibility.Collapsed;

            ModeleInterne modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.Spouleur_Windows;
            string machineSelect = AppConfig.Current.Ouvert.MachineSelect ?? "";

            // In no-machine mode, or without a manager, the model comes from the saved
            // `MachineSelect` code: for example "PHD" maps to `Sojet_HD2`, and any unlisted code
            // goes through `IdentifierModele`.
            if (W_ActiverLicence.EstModeSansMachine || machine == null || machine.Manager == null)
            {
                if (machineSelect == "HD1") modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.Sojet_HD1;
                else if (machineSelect == "HD2" || machineSelect == "PHD") modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.Sojet_HD2;
                else if (machineSelect == "MPX") modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.Roland_MPX;
                else if (machineSelect == "SRM20") modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.Roland_SRM20;
                else if (machineSelect == "Traceur") modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.Plotter_Decoupe;
                else if (machineSelect == "Stamp") modeleActif = ElvoLio.Controleur.Machines.ModeleInterne.StampElec_970;
                else modeleActif = MachineFactory.IdentifierModele(machineSelect);
            }
            else if (machine != null && machine.Manager != null)
            {
                modeleActif = MachineFactory.IdentifierModele(nomAppareil);
            }

            switch (modeleActif)
            {

                // Both engraving models read the same settings; a width or height of 0 or less
                // falls back to the default, e.g. width 0 becomes `defaults.width`.
                case ModeleInterne.Spouleur_Windows_Usinage:
                case ModeleInterne.Roland_MPX:
                {

                    var s = AppConfig.Current.Machine_Engraving;
                    var defaults = new MachineEngravingSettings();

                    _largeurActive = s.width > 0 ? s.width : defaults.width;
                    _hauteurActive = s.height > 0 ? s.height : defaults.height;
                    bool _couleurInvActive = defaults.impressionCouleurInverser;
                    _nbEtiActif = defaults.pannelActif;
                    // Shape and corner strings are copied as stored; if null, they match neither
                    // "Rond" nor "Continue" nor "Arrondi", which gives a square-cornered
                    // rectangle.
                    _formeActive = s.forme;
                    _angleActive = s.angle;

                    br_InfoMasque.Visibility = Visibility.Visible;
                    bt_InfoMasque.Visibility = Visibility.Visible;

                    break;
                }

                // Same fallback pattern as engraving: configured size when positive, default size
                // otherwise.
                case ModeleInterne.Roland_SRM20:
                    {

                        var s = AppConfig.Current.Machine_Srm20;
                        var defaults = new MachineSrm20Settings();

                        _largeurActive = s.width > 0 ? s.width : defaults.width;
                        _hauteurActive = s.height > 0 ? s.height : defaults.height;
                        _nbEtiActif = defaults.pannelActif;
                        _formeActive = s.forme;
                        _angleActive = s.angle;

                        br_InfoMasque.Visibility = Visibility.Visible;
                        bt_InfoMasque.Visibility = Visibility.Visible;

                        break;
                    }

                // Plotter labels follow the same pattern: stored size when above zero, default
                // otherwise, and shape and corners copied from config.
                case ModeleInterne.Plotter_Decoupe:
                    {
                        var s = AppConfig.Current.Machine_Plotter;
                        var defaults = new MachinePlotterSettings();

                        _largeurActive = s.width > 0 ? s.width : defaults.width;
                        _hauteurActive = s.height > 0 ? s.height : defaults.height;
                        _nbEtiActif = defaults.pannelActif;
                        _formeActive = s.forme;
                        _angleActive = s.angle;

                        br_InfoMasque.Visibility = Visibility.Visible;
                        bt_InfoMasque.Visibility = Visibility.Visible;

                        break;
                    }

                // Size comes only from defaults, and shape and corners keep their initial values,
                // so this model always gets a square-cornered rectangle.
                case ModeleInterne.StampElec_1025:
                {

                    var defaults = new MachineStampElec25Settings();
                    
                    _largeurActive = defaults.width;
                    _hauteurActive = defaults.height;
                    bool _couleurInvActive = defaults.impressionCouleurInverser;
                    _nbEtiActif = defaults.pannelActif;

                    break;
                }

                // Same as the 1025 model: a fixed default size and the initial rectangle with
                // square corners.
                case ModeleInterne.StampElec_970:
                {

                    var defaults = new MachineStampElecSettings();
                    
                    _largeurActive = defaults.width;
                    _hauteurActive = defaults.height;
                    _nbEtiActif = defaults.pannelActif;

                    break;
                }

                case ModeleInterne.Sojet_HD1:
                {

                    var s = AppConfig.Current.Machine_HD1;
                    var defaults = new MachineHD1Settings();

                    // HD1 reads width and height with no fallback, so a stored 0 gives a
                    // zero-sized canvas.
                    _largeurActive = s.width;
                    _hauteurActive = s.height;
                    bool _couleurInvActive = defaults.impressionCouleurInverser;
                    _nbEtiActif = defaults.pannelActif;
                    
                    br_InfoMasque.Visibility = Visibility.Visible;
                    bt_InfoMasque.Visibility = Visibility.Visible;

                    break;
                }

                case ModeleInterne.Sojet_HD2:
                {

                    var s = AppConfig.Current.Machine_HD2;
                    var defaults = new MachineHD2Settings();

                    // HD2 also uses the stored size directly, without falling back to defaults.
                    _largeurActive = s.width;
                    _hauteurActive = s.height;
                    bool _couleurInvActive = defaults.impressionCouleurInverser;
                    _nbEtiActif = defaults.pannelActif;
                    
                    br_InfoMasque.Visibility = Visibility.Visible;
                    bt_InfoMasque.Visibility = Visibility.Visible;

                    break;
                }

                // ✅ Sécurité : Masque strictement verrouillé pour l'étiqueteuse TTO
                case ModeleInterne.TTO:
                {
                    // TTO uses only defaults and keeps the mask controls hidden, matching the
                    // early return in `bt_InfoMasque_Click`.
                    var defaults = new MachineTTOSettings();
                    _largeurActive = defaults.width; 
                    _hauteurActive = defaults.height; 
                    _nbEtiActif = defaults.pannelActif;
                    break;
                }

                case ModeleInterne.Spouleur_Windows:
                default:
                {
                    var s = AppConfig.Current.Machine_Imprimante;

                    _largeurActive = s.width;
                    _hauteurActive =  s.height; 
                    // A null shape becomes "Rectangle" and a null corner becomes "Arrondi", so an
                    // unset printer config draws a rectangle with 5-unit rounded corners.
                    _formeActive = s.forme ?? "Rectangle";
                    _angleActive = s.angle ?? "Arrondi";
                    bool _rotationActive = s.rotation == "90";

                    // Identical labels give one panel; otherwise the panel count is `nbEtiquette`
                    // if positive, else 1. For example, 3 non-identical labels shows panels 1 to
                    // 3.
                    _nbEtiActif = s.etiquettesIdentiques ? 1 : (s.nbEtiquette > 0 ? s.nbEtiquette : 1);
                    br_InfoMasque.Visibility = Visibility.Visible;
                    bt_InfoMasque.Visibility = Visibility.Visible;

                    break;
                }
            }
            #region Masquage des boutons de reglages d'etiquettes (SECURITE)
            // The permission check runs after the switch, so it overrides any case that made the
            // mask controls visible.
            if (!UtilisateurManager.PeutFaire("Princ_EditerMasque"))
            {
                bt_InfoMasque.Visibility = Visibility.Collapsed;
                br_InfoMasque.Visibility = Visibility.Collapsed;
            }
            #endregion


            // 1. PANEL PRINCIPAL
            if (cv_Prog1 != null && br_Prog1 != null) 
            {
                cv_Prog1.Width = _largeurActive; 
                cv_Prog1.Height = _hauteurActive;

                // The border's parent grid is made visible and placed 20 units down, plus the
                // offsets above.
                Grid gr = br_Prog1.Parent as Grid;
                             if (gr != null)
                 {
                    gr.Visibility = Visibility.Visible;
                    gr.Margin = new Thickness(margeX, 20 + margeY, 0, 0);
                }

                // For example, a 60 × 40 label gets a corner radius of 20; the shadow border
                // copies the same radius.
                if (_formeActive == "Rond")
                {
                    // Arrondi parfait : rayon égal à la moitié du plus petit côté
                    br_Prog1.CornerRadius = new CornerRadius(Math.Min(_largeurActive, _hauteurActive) / 2);
                    if (br_ombre_pg1 != null)
                    {
                        br_ombre_pg1.CornerRadius = br_Prog1.CornerRadius;
                    }
                    br_Prog1.BorderThickness = new Thickness(1);
                }
                else if (_formeActive == "Continue")
                {
                    // Les angles ne sont jamais arrondis, et les bords haut/bas sont masqués pour l'effet "continu"
                    br_Prog1.CornerRadius = new CornerRadius(0);
                    if (br_ombre_pg1 != null)
                    {
                        br_ombre_pg1.CornerRadius = new CornerRadius(0);
                    }
                    // `Thickness(0,1,0,1)` draws only the top and bottom edges, with no left or
                    // right border and square corners.
                    br_Prog1.BorderThickness = new Thickness(0, 1, 0, 1);
                }
                else
                {
                    // Forme Rectangulaire (ou autre valeur par défaut)
                    br_Prog1.BorderThickness = new Thickness(1);
                    // Only "Arrondi" gives a 5-unit radius; "Rectangulaire", null or any other
                    // value gives square corners.
                    br_Prog1.CornerRadius = (_angleActive == "Arrondi") ? new CornerRadius(5) : new CornerRadius(0);
                    if (br_ombre_pg1 != null)
                    {
                        br_ombre_pg1.CornerRadius = br_Prog1.CornerRadius;
                    }
                }
            }

            // 2. PANNELS D'IMPRESSIONS MULTIPLES (Panels 2 à 4)
            Border[] borders = { br_Prog1, br_Prog2, br_Prog3, br_Prog4 };
            // Index 0 is panel 1, which is already styled above, so the loop only handles indexes
            // 1 to 3.
            Canvas[] progs = { cv_Prog1, cv_Prog2, cv_Prog3, cv_Prog4 };

            for (int i = 1; i < 4; i++) 
            {
                if (borders[i] != null && progs[i] != null)
                {
                    // Panels with an index below the label count are shown: with 3 labels, indexes
                    // 1 and 2 are shown and index 3 is hidden.
                    if (i < _nbEtiActif) 
                    {
                        Grid gr = borders[i].Parent as Grid;
                        if (gr != null)
                        {
                            gr.Visibility = Visibility.Visible;
                        }
                        borders[i].IsEnabled = true; 
                            
                        progs[i].Width = _largeurActive;
                        progs[i].Height = _hauteurActive;
                        progs[i].Visibility = Visibility.Visible;

                        // Extra panels copy panel 1's corners, border thickness and layout
                        // transform, so every label looks alike.
                        borders[i].CornerRadius = br_Prog1.CornerRadius;
                        borders[i].BorderThickness = br_Prog1.BorderThickness;
                        borders[i].LayoutTransform = br_Prog1.LayoutTransform;
                    }
                    else
                    {
                        // Panels beyond the label count are hidden and disabled, along with their
                        // parent grid.
                        Grid gr = borders[i].Parent as Grid;
                        if (gr != null)
                        {
                            gr.Visibility = Visibility.Collapsed;
                        }
                        progs[i].Visibility = Visibility.Collapsed;
                        borders[i].IsEnabled = false; 
                    }
                }
            }

            // Runs only after every panel's size is final, so both calls see the new dimensions.
            ActualiserRegles();
            ActualiserApercuUsinage();
        }
      
        //parametre machines
        private void BtnParametresMachine_Click(object sender, RoutedEventArgs e)
        {
            // Marks the routed click as handled so handlers further up the element tree do not
            // also run.
            e.Handled = true;

            // The button takes its machine from its DataContext; any other context is ignored.
            if (sender is Button btn && btn.DataContext is MachineViewModel machineVM)
                OuvrirParametresMachine(machineVM, this);
        }

        /// <summary>
        /// Paramètres d'une machine, depuis l'éditeur ou le hub.
        /// </summary>
        internal static void OuvrirParametresMachine(MachineViewModel machineVM, Window owner)
        {
            // The definition is looked up by the machine's display name and can be null.
            var def = MachineFactory.ObtenirDefinition(machineVM.Nom);

            // Windows printer properties open when there is no definition but the manager is an
            // `ImprimanteManager`, or when the definition is a spooler model without raw code
            // support; every other case opens the app's own settings dialog.
            if ((def == null && machineVM.Manager is ImprimanteManager) || (def != null && def.Moteur == ModeleInterne.Spouleur_Windows && !def.SupporteCodeBrut))
            {
                try
                {
                    // `printui.dll`'s `PrintUIEntry /e` opens the printer's printing preferences;
                    // quotes are removed from the name so they cannot break the quoted `/n`
                    // argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "rundll32.exe",
                        Arguments = $"printui.dll,PrintUIEntry /e /n \"{machineVM.Nom?.Replace("\"", "")}\"",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    // A launch failure is reported in a message box owned by the calling window,
                    // with the exception text.
                    W_MessageBox.AfficherMessageBox(new LanguageManager().GetFromPage("MessageBox", "titre_4") ?? "Erreur", $"Impossible d'ouvrir les propriétés d'impression Windows.\n{ex.Message}", "erreur", owner);
                }
            }
            else
            {
                // Ouvre la fenêtre modale
                W_ParametreMachine fenetreParam = new W_ParametreMachine(machineVM);
                // `GetWindow` on a Window returns that window itself, so the dialog is centred
                // over the caller.
                fenetreParam.Owner = Window.GetWindow(owner); // Centre la fenêtre par rapport à l'app
                fenetreParam.ShowDialog(); // Bloque l'utilisateur tant qu'il n'a pas cliqué sur OK/Annuler
            }
        }

        //arreter impression
        private async void br_PausePC_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a machine that has a manager.
            if (ActiveMachine == null || ActiveMachine.Manager == null) return;
            
            // The stop flag is raised before the machine call, so it is already set while the
            // request is in progress.
            _arretDemande = true;
            
     
      
            
            // UI temp (instantanée)
            bt_Imprimer_Texte.Text = _lang.GetFromPage("Menu", "bt_Imprimer") ?? "Imprimer";
            bt_SendPC.SetResourceReference(Control.BackgroundProperty, "BlueAccentBrush");
            
            // The awaited boolean decides between the success dialog and the error dialog.
            bool success = await ActiveMachine.Manager.ArreterImpressionAsync();
            
            if (success)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "succes") ?? "Succès", _lang.GetFromPage("Message_Info_HD1", "6") ?? "Impression arrêtée avec succès !", "succes", this);
            }
            else
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "Erreur", _lang.GetFromPage("Message_Erreur_HD1", "default") ?? "Impossible d'arrêter l'impression sur la machine.", "erreur", this);
            }
        }

        /// <summary>
        /// Envoi la commande de redémarrage physique de la machine à distance
        /// </summary>
        private async void bt_Reload_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveMachine == null || ActiveMachine.Manager == null) return;
            
            string titre = _lang.GetFromPage("Main", "bt_Reload_Texte") ?? "Redémarrer";
            string message = _lang.GetFromPage("Message_Info_HD1", "14") ?? "Voulez-vous vraiment redémarrer cette machine à distance ?";
            string result = await W_MessageBox.DemanderChoixAsync(titre, message, "attention");
            // Both "oui" and "ok" count as confirmation; any other answer cancels.
            if (result == "oui" || result == "ok") // Compatibilité
            {
                // Raises the same stop flag as the pause button before the restart is sent.
                _arretDemande = true;
                string msgRed = _lang.GetFromPage("Message_Info_HD1", "15") ?? "Redémarrage de la machine en cours...";
                W_MessageBox.AfficherMessageBox(titre, msgRed, "info", this);
                await ActiveMachine.Manager.RedemarrerMachineAsync();
                
                // These status fields are set after the await no matter what the restart call did:
                // disconnected, not running, amber colour, ink level 0 and a new icon code.
                ActiveMachine.EstConnecteBoolean = false;
                ActiveMachine.EnCours = false;
                ActiveMachine.StatutTexte = _lang.GetFromPage("Message_Info_HD1", "16") ?? "Redémarrage...";
                ActiveMachine.StatutCouleurHex = "#F59E0B";
                ActiveMachine.NiveauEncre = 0;
                ActiveMachine.StatutIcone = "\uE8BA";
            }
        }
        
   
        /// <summary>
        /// Permet de controler et de modifier si besoin la variable visibility du bouton gestion RFID contextuelle
        /// </summary>
        public void ActualiserVisibiliteBoutonRfid()
        {
            // Returns early if the RFID read button does not exist.
            if (bt_LireRfidPC == null)
                return;

            // True only when the manager is an `ImprimanteManager` flagged as RFID; a missing
            // machine or another manager type gives false.
            bool estImprimanteRfid = (ActiveMachine?.Manager as ImprimanteManager)?.EstImprimanteRfid == true;

            // Only `cv_Prog1` is scanned, looking for images whose name starts with "Rfid".
            bool possedeRfidSurCanvas = cv_Prog1 != null &&
                Utils.FindChildren<Image>(cv_Prog1).Any(i => i.Name.StartsWith("Rfid"));

            bt_LireRfidPC.Visibility = (estImprimanteRfid || possedeRfidSurCanvas)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        public void AfficherRetourRfidBarreInfo(bool succes, string message)
        {
            // Without an active machine, neither the manager fields nor the status bar change.
            if (ActiveMachine == null)
                return;

            // Only an `ImprimanteManager` gets the last RFID message and error flag; the status
            // text and colour are set for any manager (green on success, red otherwise).
            if (ActiveMachine.Manager is ImprimanteManager impRfidInfos)
            {
                impRfidInfos.DernierMessageRfid = message;
                impRfidInfos.ErreurRfidActive = !succes;
            }

            ActiveMachine.MessageErreur = message;
            ActiveMachine.StatutCouleurHex = succes ? "#10B981" : "#EF4444";
        }

        /// <summary>
        /// Encodage RFID refusé sur une étiquette : barre d'info en rouge et fenêtre d'erreur avec la valeur,
        /// le TID de la dernière étiquette réussie et la réponse de l'imprimante.
        /// </summary>
        public void AfficherDetailsErreurRfid(int index, string valeurEncodee, string dernierTidOk, string reponse)
        {
            // `index` is zero-based and shown plus one, so index 0 reads "Étiquette n°1"; an empty
            // TID is shown as "-".
            string details = $"Étiquette n°{index + 1}\nValeur : {valeurEncodee}\nDernier TID valide : {(string.IsNullOrEmpty(dernierTidOk) ? "-" : dernierTidOk)}\nRéponse de l'imprimante : {reponse}";
            AfficherRetourRfidBarreInfo(false, $"Échec encodage RFID (étiquette n°{index + 1}) : {reponse}");
            W_MessageBox.AfficherMessageBox("RFID", details, "erreur", this);
        }

        /// <summary>
        /// Encodage RFID réussi sur une étiquette : barre d'info en vert et fenêtre de confirmation avec la valeur et le TID lu.
        /// </summary>
        public void AfficherReussiteRfid(int index, string valeurEncodee, string tid)
        {
            string message = $"Étiquette n°{index + 1}\nValeur : {valeurEncodee}\nTID : {tid}";
            // Updates the status bar first, then opens a success dialog with the value and TID.
            AfficherRetourRfidBarreInfo(true, $"Encodage RFID OK (étiquette n°{index + 1}) — {tid}");
            W_MessageBox.AfficherMessageBox("RFID", message, "succes", this);
        }

        /// <summary>
        /// Bouton 'Lire la puce' analyse du contenu binaire stocké dans la puce RFID sous l'antenne.
        /// </summary>
        private async void bt_LireRfidPC_Click(object sender, RoutedEventArgs e)
        {
            var manager = ActiveMachine?.Manager;
            // A null manager or any non-`ImprimanteManager` manager gets the incompatibility error
            // without a read being tried.
            if (manager is not ImprimanteManager impManager)
            {
                W_MessageBox.AfficherMessageBox("RFID", "Cette imprimante n'est pas compatible avec la RFID ZPL.", "erreur", this);
                return;
            }

            // The "in progress" message uses the success colour until the read returns.
            AfficherRetourRfidBarreInfo(true, "Interrogation de la puce RFID sous l'antenne...");

            // Passes 4000 to `LirePuceRfidDirecteAsync` and gets back a success flag and the
            // content text.
            var (succes, contenu) = await impManager.LirePuceRfidDirecteAsync(4000);

            // A read that reports success but returns blank content is treated as a failure.
            if (succes && !string.IsNullOrWhiteSpace(contenu))
            {
                AfficherRetourRfidBarreInfo(true, $"Lecture RFID OK — {contenu}");
            }
            else
            {
                // The "[NON_COMPATIBLE_RFID]" marker is removed from the text shown; when the
                // marker is present a dialog also opens, while other failures only update the
                // status bar.
                string cleanMsg = contenu.Replace("[NON_COMPATIBLE_RFID]", "").Trim();
                AfficherRetourRfidBarreInfo(false, $"Échec lecture RFID : {cleanMsg}");

                if (contenu.Contains("[NON_COMPATIBLE_RFID]"))
                {
                    W_MessageBox.AfficherMessageBox("Imprimante non compatible RFID",
                        $"Cette imprimante ({impManager.NomMachine}) n'est pas compatible avec la RFID ZPL.\n\n{cleanMsg}",
                        "erreur", this);
                }
            }
        }
        #endregion
    }
}
