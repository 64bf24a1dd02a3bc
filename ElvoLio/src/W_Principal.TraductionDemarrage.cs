/*
 * Sets up and runs the main editing window. The constructor wires the global keyboard hook, the
 * machines, the mouse handling, the first canvas, the recent files and the user menu. The Loaded
 * handler then loads fonts, applies translated text and either creates a document, opens one, or
 * stops in standby. Traduction_du_Main fills labels, tooltips, menu headers and combo items from
 * the language service, and reruns on every LanguageChanged until OnClosed removes that
 * subscription and the keyboard hook. SuspendreTimerStatut and ReprendreTimerStatut work as a
 * pair: one stops the status timer and stores the active tab's canvas, the other restarts the
 * timer and reloads the stored canvas into an empty one.
 */
using Microsoft.Win32;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Settings;
using ElvoLio.UI.Gestion;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using DataGrid = System.Windows.Controls.DataGrid;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ElvoLio
{
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs once from the Loaded handler and again on each LanguageChanged, so every assignment
        /// here must be safe to repeat. Lookups followed by ?? show the French default when the
        /// service returns null for a missing key. Lookups without ?? pass null straight to the
        /// property.
        /// </summary>
        private void Traduction_du_Main()
        {
            _lang.SetPage("Main");

            // --- 1. HEADER & STATUT ---
            bt_Imprimer_Texte.Text = _lang.GetFromPage("Menu", "bt_Imprimer");
            bt_SendPC.ToolTip = _lang.GetFromPage("Menu", "bt_Imprimer_info");
            // Fetched with FindName and a cast, not a generated field. The null check skips the
            // step when the layout has no such TextBlock.
            var tb_InfoMachine = this.FindName("tb_InfoMachine") as TextBlock;
            if (tb_InfoMachine != null) tb_InfoMachine.Text = _lang.GetFromPage("Menu", "bt_info") ?? "Information :";

            // --- 2. BARRE LATÉRALE GAUCHE (GESTION & AFFICHAGE) ---
            bt_AddFichier.ToolTip = _lang.GetFromPage("Main", "bt_AddFichier");
            // The left-bar tooltips all come from the "Main" page. The two zoom keys differ in
            // case ("bt_ZoomMoins", "bt_zoomPlus"), so each must match the language file exactly.
            bt_MouseMode.ToolTip = _lang.GetFromPage("Main", "bt_MouseMode");
            bt_DragMode.ToolTip = _lang.GetFromPage("Main", "bt_DragMode");
            bt_ZoomMoinsPC.ToolTip = _lang.GetFromPage("Main", "bt_ZoomMoins");
            bt_ZoomPlusPC.ToolTip = _lang.GetFromPage("Main", "bt_zoomPlus");
            bt_SyncroPC.ToolTip = _lang.GetFromPage("Main", "bt_Synchro");
            tb_Synchro_fichier_csv.Text = _lang.GetFromPage("Main", "bt_Synchro");
            bt_GestionListePC.ToolTip = _lang.GetFromPage("Main", "bt_Liste");

            // --- 3. BARRE LATÉRALE GAUCHE (AJOUT D'ÉLÉMENTS) ---
            bt_addTextPC.ToolTip = _lang.GetFromPage("Main", "bt_Add_Texte");
            bt_addDatePC.ToolTip = _lang.GetFromPage("Main", "bt_Add_Calendrier");
            bt_addOvalePC.ToolTip = _lang.GetFromPage("Main", "bt_Add_Cercle");
            bt_addRectanglePC.ToolTip = _lang.GetFromPage("Main", "bt_Add_Rectangle");
            bt_addImagePC.ToolTip = _lang.GetFromPage("Main", "bt_Add_Image");
            bt_addCodePC.ToolTip = _lang.GetFromPage("Main", "bt_Add_Code");
            bt_addTraitPC.ToolTip = _lang.GetFromPage("Main", "bt_Add_Trait") ?? "Ajouter un trait";

            // --- 4. BARRE LATÉRALE GAUCHE (VERROUILLAGE & APPLICATION GLOBALE) ---
            bt_Bloquer.ToolTip = _lang.GetFromPage("Main", "bt_Bloquer");
            bt_DeBloquer.ToolTip = _lang.GetFromPage("Main", "bt_Debloquer");
            bt_InfoMasque.ToolTip = _lang.GetFromPage("Main", "bt_Etiquette");
            bt_Reload_Texte.Text = _lang.GetFromPage("Main", "bt_Reload_Texte");
            bt_Reload.ToolTip = _lang.GetFromPage("Main", "bt_Reload_Texte_ToolTip");
            bt_Reset.ToolTip = _lang.GetFromPage("Main", "bt_Reset_Texte_ToolTip");

            // --- 5. CENTRE : CANVAS VIDE & BOUTON STOP ---
            txt_DragAndDrop.Text = _lang.GetFromPage("Main", "txt_DragAndDrop");
            // The fallback keeps the stop button readable when the language file lacks this key.
            bt_Arreter_Info_Texte.Text = _lang.GetFromPage("Main", "bt_Arreter_Impression") ?? "Arrêter l'impression";

            // --- 6. MENU SUPÉRIEUR (NORSATIA MENU) ---
            mi_Fichier.Header = _lang.GetFromPage("Menu", "Fichier");
            mi_Nouveau.Header = _lang.GetFromPage("Menu", "Nouveau");
            mi_Ouvrir.Header = _lang.GetFromPage("Menu", "Ouvrir");
            mi_Fichier_Recent.Header = _lang.GetFromPage("Menu", "Recent");
            mi_Enregistrer.Header = _lang.GetFromPage("Menu", "Enregistrer");
            // Only this menu entry has a fallback. The other menu headers take whatever the lookup
            // returns.
            mi_Enregistrer_sous.Header = _lang.GetFromPage("Menu", "Enregistrer_sous") ?? "Enregistrer sous"; // Fallback

            mi_Clavier.Header = _lang.GetFromPage("Menu", "Clavier");
            mi_Parametre_Defaut.Header = _lang.GetFromPage("Menu", "Defaut");
            mi_Imprimer.Header = _lang.GetFromPage("Menu", "Imprimer");
            mi_Quitter.Header = _lang.GetFromPage("Menu", "Quitter");
            // The ?. yields null when no user is connected, and string concatenation treats null
            // as empty. With no user, the header becomes the translated word followed by " : ".
            mi_Utilisateur.Header = _lang.GetFromPage("Main", "Utilisateur") + " : " + UtilisateurManager.UtilisateurConnecte?.Nom;
            mi_Machine.Header = _lang.GetFromPage("Menu", "Machines");
            mi_Parametre.Header = _lang.GetFromPage("Menu", "Parametre");
            mi_menu_Aide.Header = _lang.GetFromPage("Menu", "Aide");
            // --- 7. PANNEAU DE PROPRIÉTÉS DROIT (Labels et Tooltips des contrôles standards) ---
            tb_Position.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_5");
            tb_Taille.Text = _lang.GetFromPage("Modification", "taille_Texte");
            // Same FindName-and-null-check pattern as the info TextBlock, so a layout without a
            // border title is tolerated.
            var tb_titre_Bordure = this.FindName("tb_titre_Bordure") as TextBlock;
            if (tb_titre_Bordure != null) tb_titre_Bordure.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_16");
            cb_LimiterTaille.Content = _lang.GetFromPage("Modification", "limite_taille_Dimension");

            tb_Orientation.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_7");
            tb_Format.Text = _lang.GetFromPage("Modification", "Menu_titre_2");
            tb_mise_Page.Text = _lang.GetFromPage("Modification", "mise_Page");
            tb_Verrouiller.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_17");

            tb_Donnee.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_18");
            tb_Variable.Text = _lang.GetFromPage("Modification", "Menu_titre_4");

            bt_MiroirHorizontal.ToolTip = _lang.GetFromPage("Modification", "miroir_horizontal");
            bt_MiroirVertical.ToolTip = _lang.GetFromPage("Modification", "miroir_vertical");
            tb_Miroir.Text = _lang.GetFromPage("Modification", "miroir");

            // Falls back to the upper-case title when the key is absent.
            tb_Grouper_Titre.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_19") ?? "GROUPER";

            txt_Variable.Text = _lang.GetFromPage("Modification", "titre_Variable");
            bt_Variable.ToolTip = _lang.GetFromPage("Modification", "info_Variable");
            tb_Calendrier.ToolTip = _lang.GetFromPage("Modification", "Menu_titre_1");

            bt_CouleurText.ToolTip = _lang.GetFromPage("Modification", "texte_Couleur");
            bt_CouleurFond.ToolTip = _lang.GetFromPage("Modification", "fond_Couleur");
            bt_SupprimerElement.ToolTip = _lang.GetFromPage("Modification", "sup_Element");
            tb_FormatDate.ToolTip = _lang.GetFromPage("Calendrier", "titre");

            // --- A. ALIGNEMENT TEXTE ---
            bt_AlignementGauche.ToolTip = _lang.GetFromPage("Modification", "gauche");
            bt_AlignementDroit.ToolTip = _lang.GetFromPage("Modification", "droite");
            bt_AlignementCenter.ToolTip = _lang.GetFromPage("Modification", "centre");
            bt_AlignementJustifier.ToolTip = _lang.GetFromPage("Modification", "justifier");

            // --- B. POSITION (Mapping latéral) ---
            bt_PositionGauche.ToolTip = _lang.GetFromPage("Clic_Droit", "alignement_1");
            bt_PositionDroit.ToolTip = _lang.GetFromPage("Clic_Droit", "alignement_2");
            bt_PositionCentreHorison.ToolTip = _lang.GetFromPage("Clic_Droit", "alignement_6");
            bt_PositionBottom.ToolTip = _lang.GetFromPage("Clic_Droit", "alignement_4");
            bt_PositionTop.ToolTip = _lang.GetFromPage("Clic_Droit", "alignement_3");
            bt_PositionCentreVerticalement.ToolTip = _lang.GetFromPage("Clic_Droit", "alignement_5");

            // --- C. SUPERPOSITION (Mapping latéral) ---
            bt_MonterHaut.ToolTip = _lang.GetFromPage("Clic_Droit", "super_1");
            // The stacking-order buttons reuse right-click keys super_1 to super_4, in the order
            // up one, to top, down one, to bottom.
            bt_MonterToutEnHaut.ToolTip = _lang.GetFromPage("Clic_Droit", "super_2");
            bt_Descendre.ToolTip = _lang.GetFromPage("Clic_Droit", "super_3");
            bt_DescendreEnBas.ToolTip = _lang.GetFromPage("Clic_Droit", "super_4");

            // --- 8. ONGLETS DU BAS (SOURCE & PROPRIÉTÉS) ---
            rb_Onglet_Source.Content = _lang.GetFromPage("Modification", "onglet_source") ?? "Source";
            // The two tab radio buttons fall back to "Source" and "Propriétés" so the tabs never
            // show empty content.
            rb_Onglet_Proprietes.Content = _lang.GetFromPage("Modification", "onglet_proprietes") ?? "Propriétés";

            // --- 6. PANNEAU : CONFIG COUPE AVANCÉE (Cadre pneumatique) ---
            tb_Titre_Coupe.Text = _lang.GetFromPage("Modification", "titre_coupe") ?? "PARAMÈTRES DE COUPE";
            // The labels of the cutting, engraving, Z-axis and speed panels all carry French
            // fallbacks that include their units (g, cm/s, mm, mm/s, tr/min). Each unit text is
            // part of the label string only.
            tb_Label_ForceCoupe.Text = _lang.GetFromPage("Modification", "force_coupe") ?? "Force (g)";
            tb_Label_VitesseCoupe.Text = _lang.GetFromPage("Modification", "vitesse_coupe") ?? "Vitesse (cm/s)";

            // --- 7. PANNEAU : GRAVURE (Cadre remplissage) ---
            tb_Titre_Gravure.Text = _lang.GetFromPage("Modification", "titre_gravure") ?? "MODE DE GRAVURE";
            cb_ContourGravure.Content = _lang.GetFromPage("Modification", "contour_gravure") ?? "Tracer le contour";
            cb_RemplirGravure.Content = _lang.GetFromPage("Modification", "remplir_gravure") ?? "Activer le remplissage";
            tb_Label_EspacementGravure.Text = _lang.GetFromPage("Modification", "espacement_gravure") ?? "Espacement (mm)";

            // --- 8. PANNEAU : HAUTEURS & AXE Z (Cadre Z) ---
            tb_Titre_Z_Gravure.Text = _lang.GetFromPage("Modification", "titre_z_gravure") ?? "HAUTEURS & PASSES (AXE Z)";
            tb_Label_ProfondeurGravure.Text = _lang.GetFromPage("Modification", "profondeur_gravure") ?? "Descente totale (mm)";
            tb_Label_PalierGravure.Text = _lang.GetFromPage("Modification", "palier_gravure") ?? "Palier de descente (mm)";
            tb_Label_RemonteeGravure.Text = _lang.GetFromPage("Modification", "remontee_gravure") ?? "Hauteur remontée (mm)";

            // --- 9. PANNEAU : VITESSES (Cadre Vitesses) ---
            tb_Titre_Vitesses_Gravure.Text = _lang.GetFromPage("Modification", "titre_vitesses_gravure") ?? "VITESSES BROCHE & AXES";
            tb_Label_VitesseDescenteGravure.Text = _lang.GetFromPage("Modification", "vitesse_z_gravure") ?? "Vitesse Z (mm/s)";
            tb_Label_VitesseAvanceGravure.Text = _lang.GetFromPage("Modification", "vitesse_xy_gravure") ?? "Vitesse XY (mm/s)";
            tb_Label_RotationBrocheGravure.Text = _lang.GetFromPage("Modification", "rotation_broche_gravure") ?? "Rotation (tr/min)";

            // The item names skip numbers (1, 11–13, 16, 17, 20, 21, 23–30), while the keys run
            // format_txt_1 to format_txt_16 in order. The n-th listed item therefore gets key n;
            // for example, cb_item_16 takes format_txt_5.
            cb_item_1.Content = _lang.GetFromPage("Calendrier", "format_txt_1");
            cb_item_11.Content = _lang.GetFromPage("Calendrier", "format_txt_2");
            cb_item_12.Content = _lang.GetFromPage("Calendrier", "format_txt_3");
            cb_item_13.Content = _lang.GetFromPage("Calendrier", "format_txt_4");
            cb_item_16.Content = _lang.GetFromPage("Calendrier", "format_txt_5");
            cb_item_17.Content = _lang.GetFromPage("Calendrier", "format_txt_6");
            cb_item_20.Content = _lang.GetFromPage("Calendrier", "format_txt_7");
            cb_item_21.Content = _lang.GetFromPage("Calendrier", "format_txt_8");
            cb_item_23.Content = _lang.GetFromPage("Calendrier", "format_txt_9");
            cb_item_24.Content = _lang.GetFromPage("Calendrier", "format_txt_10");
            cb_item_25.Content = _lang.GetFromPage("Calendrier", "format_txt_11");
            cb_item_26.Content = _lang.GetFromPage("Calendrier", "format_txt_12");
            cb_item_27.Content = _lang.GetFromPage("Calendrier", "format_txt_13");
            cb_item_28.Content = _lang.GetFromPage("Calendrier", "format_txt_14");
            cb_item_29.Content = _lang.GetFromPage("Calendrier", "format_txt_15");
            cb_item_30.Content = _lang.GetFromPage("Calendrier", "format_txt_16");
            // This content is replaced at the "tx_date_auto" assignment further down, so the later
            // key is the one displayed.
            cb_DateAutomatique.Content = _lang.GetFromPage("Calendrier", "titre_cb");

            bt_Gras.ToolTip = _lang.GetFromPage("Modification", "mod_gras");
            bt_Italic.ToolTip = _lang.GetFromPage("Modification", "mod_italic");
            bt_UnderLine.ToolTip = _lang.GetFromPage("Modification", "mod_souligner");
            bt_Source.ToolTip = _lang.GetFromPage("Modification", "mod_source");
            tb_Espacement_Caractere.ToolTip = _lang.GetFromPage("Modification", "mod_esp_char");
            tb_Espacement_Ligne.ToolTip = _lang.GetFromPage("Modification", "mod_esp_ligne");
            bt_InverserCourbure.ToolTip = _lang.GetFromPage("Modification", "mod_courbe");
            bt_Grouper.ToolTip = _lang.GetFromPage("Modification", "mod_grouper");
            bt_Degrouper.ToolTip = _lang.GetFromPage("Modification", "mod_degrouper");
            // These two tooltips were also set in the left-bar section. This later "Modification"
            // lookup is the one that remains on the buttons.
            bt_Bloquer.ToolTip = _lang.GetFromPage("Modification", "mod_bloquer");
            bt_DeBloquer.ToolTip = _lang.GetFromPage("Modification", "mod_debloquer");
            tb_LimiteMax.ToolTip = _lang.GetFromPage("Modification", "mod_max_taille");
            cb_BloquerTaille.ToolTip = _lang.GetFromPage("Modification", "mod_lock_prop");
            bt_LimiteTaille.ToolTip = _lang.GetFromPage("Modification", "mod_limiter_masque");
            tb_TitreArrondi.Text = _lang.GetFromPage("Modification", "tx_arrondi");
            tb_TitreCourbe.Text = _lang.GetFromPage("Modification", "tx_courbe");
            tb_TitreMax.Text = _lang.GetFromPage("Modification", "tx_max");
            tb_FormatDate.Text = _lang.GetFromPage("Modification", "tx_format_date");
            cb_DateAutomatique.Content = _lang.GetFromPage("Modification", "tx_date_auto");
            cbi_indus.Content = _lang.GetFromPage("Modification", "cb_cat_1d_indus");
            cbi_indus_gs1.Content = _lang.GetFromPage("Modification", "cb_cat_1d_gs1");
            cbi_pharma.Content = _lang.GetFromPage("Modification", "cb_cat_1d_pharma");
            cbi_prod.Content = _lang.GetFromPage("Modification", "cb_cat_1d_prod");
            cbi_2d.Content = _lang.GetFromPage("Modification", "cb_cat_2d");
            cbi_2d_gs1.Content = _lang.GetFromPage("Modification", "cb_cat_2d_gs1");
            // Both fields are checked for null before assignment, so a null field is skipped
            // instead of throwing.
            if (cb_BalayageGravure != null) cb_BalayageGravure.Content = _lang.GetFromPage("Modification", "mod_balayage");
            if (bt_Source != null) bt_Source.Content = _lang.GetFromPage("Modification", "mod_source_btn");
            var txt_TypeMachineActuelle = this.FindName("txt_TypeMachineActuelle") as TextBlock;
            // The binding resolves against the window, which is its own DataContext.
            // TargetNullValue shows the translated "select machine" text when TypeMachine itself
            // is null. Creating a new Binding on each language change replaces the earlier one, so
            // that placeholder follows the current language.
            if (txt_TypeMachineActuelle != null) txt_TypeMachineActuelle.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("ActiveMachine.TypeMachine") { TargetNullValue = _lang.GetFromPage("Main", "select_machine") });
        }
        public List<CsvRow> dataOrigine = new List<CsvRow>();

        /// <summary>
        /// Field initialisers run before the constructor body, so all these helper objects already
        /// exist when the constructor and the Loaded handler use them. Each window gets its own
        /// instances.
        /// </summary>
        private Gestion_Fenetre gestionFenetre = new Gestion_Fenetre();
        private Gestion_Clavier gestionClavier = new Gestion_Clavier();
        private Gestion_Font gFont = new Gestion_Font();
        private Control_Utils Utils = new Control_Utils();
        private Gestion_Des_Logs logs = new Gestion_Des_Logs();

        private C_Sauvegarde save = new C_Sauvegarde();
        private Ouvrir_Fichier ouvrir = new Ouvrir_Fichier();
        private Nouveau_Fichier nouveau = new Nouveau_Fichier();
        private Element_Texte texte = new Element_Texte();
        private Element_Grid grid_Class = new Element_Grid();
        private Element_Rectangle rectangle_Class = new Element_Rectangle();
        private Element_Image image_Class = new Element_Image();
        private Element_Ellipse ellipse_Class = new Element_Ellipse();
        private Element_Code code_Class = new Element_Code();
        private C_Controle_ContexteMenu context_Menu = new C_Controle_ContexteMenu();

        /// <summary>
        /// Only the suspend and resume methods below start or stop it. A DispatcherTimer raises
        /// Tick on the dispatcher thread it belongs to, so its handlers can touch controls
        /// directly.
        /// </summary>
        private DispatcherTimer _timerStatutPrincipal = new DispatcherTimer();

        // Mémoire en RAM pour les sauvegardes/restaurations d'onglets de la fenêtre Principale
        public Dictionary<string, string> LayoutsEnMemoire = new Dictionary<string, string>();
        public Dictionary<string, List<UIElement>> CacheVisuelOnglets = new Dictionary<string, List<UIElement>>();

        // Couleurs
        Color CouleurNoir = Control_Utils.CouleurNoir;
        Color CouleurBleuClair = Control_Utils.CouleurBleuClair;
        Color Couleur_Back_TextBox = Control_Utils.Couleur_Back_TextBox;
        Color Couleur_Gris = Control_Utils.CouleurDisabled;

        public List<FrameworkElement> elementsSelectionnes = new List<FrameworkElement>();
        /// <summary>
        /// Starts with the name of the same canvas that the constructor makes active through
        /// ChangerPannelActif.
        /// </summary>
        public string pannelVisible = "cv_Prog1";
        private c_thumb_remove remove_thumb = new c_thumb_remove();
        /// <summary>
        /// Keyed by element, so each element holds at most one stored point. Storing it again for
        /// the same element replaces the earlier point.
        /// </summary>
        public Dictionary<FrameworkElement, Point> startPositions = new Dictionary<FrameworkElement, Point>();

        /// <summary>
        /// An ObservableCollection raises collection-change notifications, so bound lists update as
        /// machines are added or removed.
        /// </summary>
        private ObservableCollection<MachineViewModel> _machinesConnectees = new ObservableCollection<MachineViewModel>();

        /// <summary>
        /// The optional path defaults to null. The Loaded handler reads it as: null creates a new
        /// document, an empty string takes the Tprint opening path, "STANDBY" does nothing, and any
        /// other value is opened as a file.
        /// </summary>
        public W_Principal(string cheminFichier = null)
        {
            // InitializeComponent must come first, because every later step uses named controls
            // such as cv_Prog1 and mi_Utilisateur.
            InitializeComponent();
            // Making the window its own DataContext lets bindings such as
            // ActiveMachine.TypeMachine resolve against its properties.
            this.DataContext = this;

            fichierAouvrir = cheminFichier;
            // ThreadPreprocessMessage sees each message of the UI thread before it is dispatched,
            // so keys are caught whichever control has focus. The handler is removed in OnClosed.
            ComponentDispatcher.ThreadPreprocessMessage += gestionClavier.OnGlobalKeyMessage;
            InitialiserMachinesDuHub();
            gestionDeLaSouri();
            ChangerPannelActif(cv_Prog1);
            ChargerFichiersRecentsMenu();
            // Set here and again by Traduction_du_Main on load, using the same key and the same
            // null-to-empty behaviour for the user name.
            mi_Utilisateur.Header = _lang.GetFromPage("Main", "Utilisateur") + " : " + UtilisateurManager.UtilisateurConnecte?.Nom;
            ChargerMenuUtilisateurs();
            // The user menu is rebuilt whenever the user list changes, not only at construction.
            UtilisateurManager.ListeUtilisateursChangee += ChargerMenuUtilisateurs;
            AppliquerDroitsPrincipal();
        }
        public void SuspendreTimerStatut()
        {
            // The timer is stopped before the tab is stored, so no tick runs against a canvas that
            // is being stored.
            if (_timerStatutPrincipal != null) _timerStatutPrincipal.Stop();

            // --- SAUVEGARDE DE L'ONGLET AVANT DE QUITTER ---
            if (DocumentManager.DocumentActif != null && cv_Prog1 != null && cv_Prog1.Children.Count > 0)
            {
                // Called only when a document is active and the canvas has children. An empty
                // canvas skips the call.
                ElvoLio.UI.Controles.Main.Ouvrir_Fichier.RangerOngletActuel(this);
            }
        }

        /// <summary>
        /// Being async void, it returns to its caller at the first await, and any exception from
        /// the reload cannot be caught by that caller. The timer restarts before the reload, not
        /// after it.
        /// </summary>
        public async void ReprendreTimerStatut()
        {
            if (_timerStatutPrincipal != null) _timerStatutPrincipal.Start();

            // --- RESTAURATION DE L'ONGLET EN MÉMOIRE ---
            if (DocumentManager.DocumentActif != null && cv_Prog1 != null && cv_Prog1.Children.Count == 0)
            {
                // The reload needs two conditions: the canvas is empty and the cache on
                // Ouvrir_Fichier holds an entry for the active document's Id. If either fails, the
                // current canvas stays as it is.
                if (ElvoLio.UI.Controles.Main.Ouvrir_Fichier.CacheVisuelOnglets.ContainsKey(DocumentManager.DocumentActif.Id))
                {
                    await ElvoLio.UI.Controles.Main.Ouvrir_Fichier.ChargerOngletDepuisMemoire(this, DocumentManager.DocumentActif);
                }
            }
        }

        /// <summary>
        /// Keeps the same machine selected by name when it is still in the list. Otherwise it picks
        /// the first machine. Example: active "M2" with list [M1, M2] gives M2; list [M1] gives M1;
        /// an empty list gives null.
        /// </summary>
        public void SyncAvecHub(W_Hub_Principal hub)
        {
            string nomActuel = ActiveMachine?.Manager?.NomMachine;
            if (!string.IsNullOrEmpty(nomActuel))
            {
                ActiveMachine = MachinesConnectees.FirstOrDefault(vm => vm.Manager.NomMachine == nomActuel) ?? MachinesConnectees.FirstOrDefault();
            }
            else
            {
                ActiveMachine = MachinesConnectees.FirstOrDefault();
            }
        }
        protected override void OnClosed(EventArgs e)
        {
            // The keyboard hook and the language subscription must be removed here. Otherwise they
            // keep a reference to this window, and the window would keep handling keys and
            // retranslating after it has closed.
            ComponentDispatcher.ThreadPreprocessMessage -= gestionClavier.OnGlobalKeyMessage;
            _lang.LanguageChanged -= Traduction_du_Main;
            base.OnClosed(e);
        }
        /// <summary>
        /// The order matters. Fonts and the interface load before translation, and the language
        /// subscription is added before the first Traduction_du_Main call. Context menus are
        /// attached before a document is created or opened.
        /// </summary>
        private async void W_Fenetre_Principal_Loaded(object sender, RoutedEventArgs e)
        {
            gestionFenetre.getMaximized(this);
            getChargerFont();
            getChargerLUI();
            _lang.LanguageChanged += Traduction_du_Main;
            Traduction_du_Main();
            logs.getReadLog("Informations", $"L'application {Control_Utils.logiciel} a démarré avec succès !");
            // Only cv_Prog1 receives the window as the fourth argument; the other three canvases
            // and the main grid receive null.
            context_Menu.GetLeContextMenu(cv_Prog1, null, null, this);
            context_Menu.GetLeContextMenu(cv_Prog2, null, null, null);
            context_Menu.GetLeContextMenu(cv_Prog3, null, null, null);
            context_Menu.GetLeContextMenu(cv_Prog4, null, null, null);
            context_Menu.GetLeContextMenu(gr_Principal, null, null, null);

            // Returning here also skips CentrerVueSurCanvas, so standby leaves the view uncentred.
            if (fichierAouvrir == "STANDBY")
                return;

            // Only the new-document path is awaited. The two open calls return straight away, so
            // centring runs as soon as they come back.
            if (fichierAouvrir == null)
                await nouveau.CreerNouveauFichier(this);
            else if (fichierAouvrir == string.Empty)
                ouvrir.OuvrirFichierTprint(this);
            else
                ouvrir.OuvrirFichier(fichierAouvrir, this);

            // Centre la vue sur le format du document
            CentrerVueSurCanvas();
        }
    }
}
