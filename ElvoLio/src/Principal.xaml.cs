/*
 * Builds the main editing window's controls and connects them to their handlers. Every control is
 * an internal field created by its own initializer, so all of them exist once the window object is
 * constructed. InitialiserControles then subscribes each control event to a named method, and
 * those methods share these fields as their state. Subscriptions bind to whatever object a field
 * holds at the moment of the call, so the method must run once, after the fields hold their final
 * instances. Several controls share one handler, which then has to tell the sender apart.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ElvoLio
{
    /// <summary>
    /// Logique d'interaction pour W_Principal.xaml
    /// </summary>
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until InitialiserControles assigns this to it; from then on it is the same object
        /// as this, and the window's own events are subscribed through it.
        /// </summary>
        internal W_Principal W_Fenetre_Principal;

        /// <summary>
        /// Menu commands. mi_Nouveau reuses bt_AddFichier's click handler and mi_Imprimer reuses
        /// bt_SendPC's, so a change to either handler also changes the matching menu entry.
        /// </summary>
        internal Menu menu_Fichier = new Menu();
        internal MenuItem mi_Fichier = new MenuItem();
        internal MenuItem mi_Nouveau = new MenuItem();
        internal MenuItem mi_Ouvrir = new MenuItem();
        internal MenuItem mi_Fichier_Recent = new MenuItem();
        internal MenuItem mi_Enregistrer = new MenuItem();
        internal MenuItem mi_Enregistrer_sous = new MenuItem();
        internal MenuItem mi_Clavier = new MenuItem();
        internal MenuItem mi_Parametre_Defaut = new MenuItem();
        internal Separator mi_Sep_Imp = new Separator();
        internal MenuItem mi_Imprimer = new MenuItem();
        internal MenuItem mi_Quitter = new MenuItem();
        internal MenuItem mi_Utilisateur = new MenuItem();
        internal MenuItem mi_Machine = new MenuItem();
        internal MenuItem mi_Parametre = new MenuItem();
        internal MenuItem mi_menu_Aide = new MenuItem();

        /// <summary>
        /// Toolbar buttons. Each add button gets its own click handler, while bt_MouseMode and
        /// bt_DragMode get separate handlers for the two pointer modes.
        /// </summary>
        internal Button bt_addTextPC = new Button();
        internal Button bt_addDatePC = new Button();
        internal Button bt_addTraitPC = new Button();
        internal Button bt_addOvalePC = new Button();
        internal Button bt_addRectanglePC = new Button();
        internal Button bt_addImagePC = new Button();
        internal Button bt_addCodePC = new Button();
        internal Button bt_addRfidPC = new Button();
        internal Button bt_Reset = new Button();
        internal Border br_Reset = new Border();
        internal Button bt_SyncroPC = new Button();
        internal Button bt_GestionListePC = new Button();
        internal Border br_sep_synchro = new Border();
        internal Button bt_MouseMode = new Button();
        internal Button bt_DragMode = new Button();
        internal Border br_InfoMasque = new Border();
        internal Button bt_InfoMasque = new Button();

        internal Grid grid_DragAndDrop = new Grid();
        internal TextBlock txt_DragAndDrop = new TextBlock();
        internal TextBlock txt_DragAndDrop_desc = new TextBlock();
        internal Grid gr_Fenetre_Edition = new Grid();
        internal Grid sp_GestionPC = new Grid();
        internal WrapPanel wp_OuvertureFichier = new WrapPanel();
        /// <summary>
        /// bt_AddFichier shares its click handler with the mi_Nouveau menu entry, so both routes
        /// run the same code.
        /// </summary>
        internal Button bt_AddFichier = new Button();
        internal Border br_CommandeMachine = new Border();
        internal Button bt_Reload = new Button();
        internal TextBlock bt_Reload_Texte = new TextBlock();
        /// <summary>
        /// Declared as a Button, so it takes a Click handler like the other machine command buttons
        /// beside it.
        /// </summary>
        internal Button br_PausePC = new Button();
        internal TextBlock bt_Arreter_Info_Texte = new TextBlock();
        internal Button bt_LireRfidPC = new Button();
        internal TextBlock bt_LireRfid_Texte = new TextBlock();
        internal Button bt_SendPC = new Button();
        internal TextBlock bt_Imprimer_Texte = new TextBlock();
        internal Button bt_ZoomMoinsPC = new Button();
        internal TextBlock tb_Zoom = new TextBlock();
        internal Button bt_ZoomPlusPC = new Button();

        internal Border br_Liste_Deroulante = new Border();
        internal TextBlock tb_Synchro_fichier_csv = new TextBlock();
        internal StackPanel st_Parent_Liste = new StackPanel();
        internal Border br_Modificaiton = new Border();
        internal TextBlock tb_Titre_Modif = new TextBlock();
        internal Button bt_SupprimerElement = new Button();
        internal Border br_Onglets_Traceur = new Border();
        /// <summary>
        /// Both tab radio buttons route Click to one handler, which must use the sender to know
        /// which tab was picked. Click is raised for user clicks even on the tab that is already
        /// checked, but it is not raised when IsChecked is set from code.
        /// </summary>
        internal RadioButton rb_Onglet_Source = new RadioButton();
        internal RadioButton rb_Onglet_Proprietes = new RadioButton();

        internal StackPanel sp_Contenu_Gravure = new StackPanel();
        internal TextBlock tb_Titre_Gravure = new TextBlock();
        internal WrapPanel wp_BalayageGravure = new WrapPanel();
        /// <summary>
        /// Each engraving option pairs a button with a check box. The check box's Checked and
        /// Unchecked both go to one handler, so that handler has to read IsChecked to learn the new
        /// state. In WPF both events also fire when IsChecked is set from code, not only on clicks.
        /// </summary>
        internal Button bt_BalayageGravure = new Button();
        internal CheckBox cb_BalayageGravure = new CheckBox();
        internal Button bt_ContourGravure = new Button();
        internal CheckBox cb_ContourGravure = new CheckBox();
        internal Button bt_RemplirGravure = new Button();
        internal CheckBox cb_RemplirGravure = new CheckBox();
        internal Grid gr_EspacementGravure = new Grid();
        internal TextBlock tb_Label_EspacementGravure = new TextBlock();
        /// <summary>
        /// The engraving value boxes raise TextChanged on every keystroke and on every assignment
        /// to Text from code. Their handlers therefore see partial input, such as an empty string
        /// or "2." halfway through typing "2.5", and they run when the panel is filled
        /// programmatically.
        /// </summary>
        internal TextBox tb_EspacementGravure = new TextBox();
        internal StackPanel sp_Section_Z_Gravure = new StackPanel();
        internal TextBlock tb_Titre_Z_Gravure = new TextBlock();
        internal TextBlock tb_Label_ProfondeurGravure = new TextBlock();
        internal TextBox tb_ProfondeurGravure = new TextBox();
        internal TextBlock tb_Label_PalierGravure = new TextBlock();
        internal TextBox tb_PalierGravure = new TextBox();
        internal TextBlock tb_Label_RemonteeGravure = new TextBlock();
        internal TextBox tb_RemonteeGravure = new TextBox();
        internal TextBlock tb_Titre_Vitesses_Gravure = new TextBlock();
        internal Grid gr_VitesseZ_Gravure = new Grid();
        internal TextBlock tb_Label_VitesseDescenteGravure = new TextBlock();
        internal TextBox tb_VitesseDescenteGravure = new TextBox();
        internal Grid gr_VitesseXY_Gravure = new Grid();
        internal TextBlock tb_Label_VitesseAvanceGravure = new TextBlock();
        internal TextBox tb_VitesseAvanceGravure = new TextBox();
        internal Grid gr_RotationBroche_Gravure = new Grid();
        internal TextBlock tb_Label_RotationBrocheGravure = new TextBlock();
        internal TextBox tb_RotationBrocheGravure = new TextBox();

        internal StackPanel sp_Contenu_Coupe = new StackPanel();
        internal TextBlock tb_Titre_Coupe = new TextBlock();
        internal TextBlock tb_Label_ForceCoupe = new TextBlock();
        /// <summary>
        /// Cutting values follow the same TextChanged pattern as the engraving boxes: one handler
        /// per box, raised for typed and programmatic edits alike.
        /// </summary>
        internal TextBox tb_ForceCoupe = new TextBox();
        internal TextBlock tb_Label_VitesseCoupe = new TextBlock();
        internal TextBox tb_VitesseCoupe = new TextBox();

        internal StackPanel sp_Contenu_Source = new StackPanel();
        internal TextBlock tb_Position = new TextBlock();
        /// <summary>
        /// X and Y each have a TextChanged handler, so typing 12 into X raises it twice, once with
        /// "1" and once with "12".
        /// </summary>
        internal TextBox tb_Position_X = new TextBox();
        internal TextBox tb_Position_Y = new TextBox();
        internal Border sp_Position = new Border();
        internal StackPanel sp_Taille = new StackPanel();
        internal TextBlock tb_Taille = new TextBlock();
        internal TextBox tb_Taille_W = new TextBox();
        internal TextBox tb_Taille_H = new TextBox();
        internal CheckBox cb_BloquerTaille = new CheckBox();
        internal WrapPanel wp_Limite_Taille = new WrapPanel();
        internal Button bt_LimiteTaille = new Button();
        /// <summary>
        /// cb_LimiterTaille routes Checked and Unchecked to one handler, and tb_LimiteMax reports
        /// every text change to its own handler.
        /// </summary>
        internal CheckBox cb_LimiterTaille = new CheckBox();
        internal TextBlock tb_TitreMax = new TextBlock();
        internal TextBox tb_LimiteMax = new TextBox();
        internal StackPanel wp_Bordure = new StackPanel();
        internal TextBlock tb_titre_Bordure = new TextBlock();
        internal TextBox tb_Taille_Bordure = new TextBox();
        internal Grid wp_Arrondi = new Grid();
        internal TextBlock tb_TitreArrondi = new TextBlock();
        internal TextBox tb_Arrondi = new TextBox();
        internal Border br_Sep_Taille = new Border();
        internal StackPanel gr_Miroir = new StackPanel();
        internal TextBlock tb_Miroir = new TextBlock();
        internal Button bt_MiroirHorizontal = new Button();
        internal Button bt_MiroirVertical = new Button();
        internal Border br_Sep_Miroir = new Border();
        internal TextBlock tb_Orientation = new TextBlock();
        internal TextBox tb_Rotation = new TextBox();
        internal Border sp_Orientation = new Border();

        internal StackPanel gr_Format_Texte = new StackPanel();
        internal TextBlock tb_Format = new TextBlock();
        internal WrapPanel wp_Type_Code = new WrapPanel();
        /// <summary>
        /// Barcode family choices. SelectionChanged on this combo also fires when SelectedItem or
        /// SelectedIndex is set from code, and again when the selection is cleared, so its handler
        /// can receive an empty selection.
        /// </summary>
        internal ComboBox cb_FormatCode = new ComboBox();
        internal ComboBoxItem cbi_indus = new ComboBoxItem();
        internal ComboBoxItem cbi_indus_gs1 = new ComboBoxItem();
        internal ComboBoxItem cbi_pharma = new ComboBoxItem();
        internal ComboBoxItem cbi_prod = new ComboBoxItem();
        internal ComboBoxItem cbi_2d = new ComboBoxItem();
        internal ComboBoxItem cbi_2d_gs1 = new ComboBoxItem();
        internal WrapPanel wp_Format_Code = new WrapPanel();
        internal ComboBox cb_DimensionCode = new ComboBox();
        internal WrapPanel wp_Police = new WrapPanel();
        /// <summary>
        /// The font combo has two subscriptions. One pick from the open list raises
        /// SelectionChanged and then, as the list closes, DropDownClosed, so both handlers can run
        /// for a single choice.
        /// </summary>
        internal ComboBox cb_ChoixFont = new ComboBox();
        internal WrapPanel wp_Bouton_Format = new WrapPanel();
        internal Button bt_Gras = new Button();
        internal Button bt_Italic = new Button();
        internal Button bt_UnderLine = new Button();
        internal Button bt_CouleurText = new Button();
        internal Button bt_CouleurFond = new Button();
        internal WrapPanel wp_Espacements = new WrapPanel();
        internal TextBox tb_Espacement_Caractere = new TextBox();
        internal TextBox tb_Espacement_Ligne = new TextBox();
        internal WrapPanel wp_Courbure = new WrapPanel();
        internal TextBlock tb_TitreCourbe = new TextBlock();
        internal TextBox tb_DiametreCourbure = new TextBox();
        internal Button bt_InverserCourbure = new Button();
        internal Border br_Sep_Format = new Border();

        internal StackPanel gr_Source = new StackPanel();
        internal Button bt_Source = new Button();
        internal Border br_Sep_Source = new Border();

        internal StackPanel gr_MiseEnPage = new StackPanel();
        internal TextBlock tb_mise_Page = new TextBlock();
        internal StackPanel sp_Justification = new StackPanel();
        internal Button bt_AlignementGauche = new Button();
        internal Button bt_AlignementDroit = new Button();
        internal Button bt_AlignementCenter = new Button();
        internal Button bt_AlignementJustifier = new Button();
        internal Button bt_PositionGauche = new Button();
        internal Button bt_PositionDroit = new Button();
        internal Button bt_PositionCentreHorison = new Button();
        internal Button bt_PositionBottom = new Button();
        internal Button bt_PositionTop = new Button();
        internal Button bt_PositionCentreVerticalement = new Button();
        internal Button bt_MonterHaut = new Button();
        internal Button bt_MonterToutEnHaut = new Button();
        internal Button bt_Descendre = new Button();
        internal Button bt_DescendreEnBas = new Button();
        internal Border br_Sep_MiseEnPage = new Border();

        internal StackPanel gr_Verrouiller_Grouper = new StackPanel();
        internal TextBlock tb_Verrouiller = new TextBlock();
        internal Button bt_Bloquer = new Button();
        internal Button bt_DeBloquer = new Button();
        internal StackPanel gr_Grouper = new StackPanel();
        internal Border br_Sep_Grouper = new Border();
        internal TextBlock tb_Grouper_Titre = new TextBlock();
        internal Button bt_Grouper = new Button();
        internal Button bt_Degrouper = new Button();
        internal Border br_Sep_Verouiller = new Border();

        internal StackPanel gr_Donner = new StackPanel();
        internal TextBlock tb_Donnee = new TextBlock();
        internal TextBox tb_Donnees_Code = new TextBox();

        internal StackPanel gr_Date = new StackPanel();
        internal TextBlock tb_Calendrier = new TextBlock();
        internal TextBlock tb_FormatDate = new TextBlock();
        /// <summary>
        /// Date format combo with thirty-two item fields, each a separate instance created by its
        /// initializer. Format changes arrive through the combo's SelectionChanged and through
        /// tb_FormatDateModif's TextChanged, so either input can trigger a format update.
        /// </summary>
        internal ComboBox cb_FormatDate = new ComboBox();
        internal ComboBoxItem cb_item_1 = new ComboBoxItem();
        internal ComboBoxItem cb_item_2 = new ComboBoxItem();
        internal ComboBoxItem cb_item_3 = new ComboBoxItem();
        internal ComboBoxItem cb_item_4 = new ComboBoxItem();
        internal ComboBoxItem cb_item_5 = new ComboBoxItem();
        internal ComboBoxItem cb_item_6 = new ComboBoxItem();
        internal ComboBoxItem cb_item_7 = new ComboBoxItem();
        internal ComboBoxItem cb_item_8 = new ComboBoxItem();
        internal ComboBoxItem cb_item_9 = new ComboBoxItem();
        internal ComboBoxItem cb_item_10 = new ComboBoxItem();
        internal ComboBoxItem cb_item_11 = new ComboBoxItem();
        internal ComboBoxItem cb_item_12 = new ComboBoxItem();
        internal ComboBoxItem cb_item_13 = new ComboBoxItem();
        internal ComboBoxItem cb_item_14 = new ComboBoxItem();
        internal ComboBoxItem cb_item_15 = new ComboBoxItem();
        internal ComboBoxItem cb_item_16 = new ComboBoxItem();
        internal ComboBoxItem cb_item_17 = new ComboBoxItem();
        internal ComboBoxItem cb_item_18 = new ComboBoxItem();
        internal ComboBoxItem cb_item_19 = new ComboBoxItem();
        internal ComboBoxItem cb_item_20 = new ComboBoxItem();
        internal ComboBoxItem cb_item_21 = new ComboBoxItem();
        internal ComboBoxItem cb_item_22 = new ComboBoxItem();
        internal ComboBoxItem cb_item_23 = new ComboBoxItem();
        internal ComboBoxItem cb_item_24 = new ComboBoxItem();
        internal ComboBoxItem cb_item_25 = new ComboBoxItem();
        internal ComboBoxItem cb_item_26 = new ComboBoxItem();
        internal ComboBoxItem cb_item_27 = new ComboBoxItem();
        internal ComboBoxItem cb_item_28 = new ComboBoxItem();
        internal ComboBoxItem cb_item_29 = new ComboBoxItem();
        internal ComboBoxItem cb_item_30 = new ComboBoxItem();
        internal ComboBoxItem cb_item_31 = new ComboBoxItem();
        internal ComboBoxItem cb_item_32 = new ComboBoxItem();
        internal TextBox tb_FormatDateModif = new TextBox();
        internal Button bt_DateAutomatique = new Button();
        /// <summary>
        /// This check box subscribes only to Click. Setting IsChecked from code therefore does not
        /// run the handler, unlike the check boxes that use Checked and Unchecked.
        /// </summary>
        internal CheckBox cb_DateAutomatique = new CheckBox();
        /// <summary>
        /// SelectedDatesChanged is raised for each change of the selected dates, including a
        /// selection that becomes empty, so its handler may see no added date.
        /// </summary>
        internal Calendar cl_Date_Texte = new Calendar();
        internal Border br_Sep_Donner = new Border();

        internal StackPanel gr_Rfid = new StackPanel();
        /// <summary>
        /// RFID inputs. The memory-type combo reports SelectionChanged, the three text boxes report
        /// TextChanged, and the lock check box routes both Checked and Unchecked to one handler.
        /// </summary>
        internal ComboBox cb_TypeMemoireRfid = new ComboBox();
        internal TextBox tb_Donnees_Rfid = new TextBox();
        internal TextBox tb_Essais_Rfid = new TextBox();
        internal Button bt_VerrouillerRfid = new Button();
        internal CheckBox cb_VerrouillerRfid = new CheckBox();
        internal Grid gr_MdpRfid = new Grid();
        internal TextBox tb_Mdp_Rfid = new TextBox();
        internal Border br_Sep_Rfid = new Border();

        internal StackPanel gr_Variable = new StackPanel();
        internal TextBlock tb_Variable = new TextBlock();
        internal Button bt_Variable = new Button();
        internal TextBlock txt_Variable = new TextBlock();

        /// <summary>
        /// ScrollChanged on this viewer fires for offset changes and also for changes in extent or
        /// viewport size, so resizing content raises it even when the user has not scrolled.
        /// </summary>
        internal ScrollViewer scrollViewer_grid = new ScrollViewer();
        internal Grid gr_Principal = new Grid();
        /// <summary>
        /// A ScaleTransform multiplies coordinates by ScaleX and ScaleY, both 1 by default, so its
        /// target is unscaled until those values change.
        /// </summary>
        internal ScaleTransform scaleTransform = new ScaleTransform();
        internal Canvas cv_BackgroundGrid = new Canvas();
        internal Canvas cv_RegleHaut = new Canvas();
        internal Canvas cv_RegleGauche = new Canvas();
        internal Rectangle rc_Selection = new Rectangle();
        internal StackPanel grid_Save = new StackPanel();
        internal Border br_ombre_pg1 = new Border();
        /// <summary>
        /// The four program borders, br_Prog1 to br_Prog4, share one MouseLeftButtonDown handler,
        /// which has to use the sender to tell which of them was pressed.
        /// </summary>
        internal Border br_Prog1 = new Border();
        internal Canvas cv_Prog1 = new Canvas();
        internal Border br_ombre_pg2 = new Border();
        internal Border br_Prog2 = new Border();
        internal Canvas cv_Prog2 = new Canvas();
        internal Border br_ombre_pg3 = new Border();
        internal Border br_Prog3 = new Border();
        internal Canvas cv_Prog3 = new Canvas();
        internal Border br_ombre_pg4 = new Border();
        internal Border br_Prog4 = new Border();
        internal Canvas cv_Prog4 = new Canvas();

        internal Grid gr_Info_Machine = new Grid();
        /// <summary>
        /// A ToggleButton holds a checked state between clicks, unlike the plain Buttons above.
        /// </summary>
        internal ToggleButton BtnSelectMachine = new ToggleButton();
        internal TextBlock txt_TypeMachineActuelle = new TextBlock();
        internal TextBlock tb_InfoMachine = new TextBlock();

        /// <summary>
        /// Subscribes handlers to events and builds the anchor radio buttons. Each += adds a new
        /// subscription, so a second call would make every handler run twice per event, and the
        /// loop below would add nine more anchor buttons. A field reassigned after this call keeps
        /// its handlers on the old instance, not the new one.
        /// </summary>
        private void InitialiserControles()
        {
            // Fenêtre
            W_Fenetre_Principal = this;
            // Loaded runs once layout and rendering setup are done. Closing runs before the window
            // closes and can cancel the close.
            W_Fenetre_Principal.Loaded += W_Fenetre_Principal_Loaded;
            W_Fenetre_Principal.Closing += W_Fenetre_Principal_Closing;
            // Preview events tunnel from the window down to the element under the pointer, so
            // these handlers see every press, move and left-button release before any child
            // control does.
            W_Fenetre_Principal.PreviewMouseDown += W_Fenetre_Principal_PreviewMouseDown;
            W_Fenetre_Principal.PreviewMouseMove += W_Fenetre_Principal_PreviewMouseMove;
            W_Fenetre_Principal.PreviewMouseLeftButtonUp += W_Fenetre_Principal_PreviewMouseLeftButtonUp;
            // WPF raises DragEnter, Drop and DragLeave only on elements whose AllowDrop is true.
            // DragLeave also fires when the pointer moves onto a child element.
            W_Fenetre_Principal.DragEnter += Window_DragEnter;
            W_Fenetre_Principal.Drop += Window_Drop;
            W_Fenetre_Principal.DragLeave += W_Fenetre_Principal_DragLeave;

            // Barre de titre et menu
            gr_BarreTitre.MouseDown += TitleBar_MouseDown;
            // The logo button opens through a handler named after a menu item.
            bt_Logo.Click += mi_Logo_Elnolin_Click;

            // File menu commands. mi_Nouveau uses the same handler as the bt_AddFichier toolbar
            // button.
            mi_Nouveau.Click += bt_AddFichier_Click;
            mi_Ouvrir.Click += mi_Ouvrir_Click;
            mi_Enregistrer.Click += mi_Enregistrer_Click;
            mi_Enregistrer_sous.Click += mi_Enregistrer_sous_Click;
            mi_Parametre_Defaut.Click += mi_Parametre_Defaut_Click;
            mi_Machine.Click += mi_Machine_Click;
            mi_Parametre.Click += mi_Parametre_Click;
            mi_menu_Aide.Click += menu_Aide_Click;
            // « Imprimer » partage le gestionnaire du bouton d'impression ; « Quitter » ferme la fenêtre,
            // dont le Closing demande d'enregistrer les documents modifiés.
            mi_Imprimer.Click += bt_SendPC_Click;
            // The lambda is not stored anywhere, so it cannot later be removed with -=.
            mi_Quitter.Click += (s, e) => Close();

            // Barre d'outils
            bt_addTextPC.Click += bt_addTextPC_Click;
            bt_addDatePC.Click += bt_addDatePC_Click;
            bt_addTraitPC.Click += bt_addTraitPC_Click;
            bt_addOvalePC.Click += bt_addOvalePC_Click;
            bt_addRectanglePC.Click += bt_addRectanglePC_Click;
            bt_addImagePC.Click += bt_addImagePC_Click;
            bt_addCodePC.Click += bt_addCodePC_Click;
            bt_addRfidPC.Click += bt_addRfidPC_Click;
            // bt_Reset and bt_SyncroPC each get their own handler, as does bt_GestionListePC for
            // list management.
            bt_Reset.Click += bt_Reset_Click;
            bt_SyncroPC.Click += bt_SyncroPC_Click;
            bt_GestionListePC.Click += bt_GestionListePC_Click;
            bt_MouseMode.Click += bt_MouseMode_Click;
            bt_DragMode.Click += bt_DragMode_Click;
            bt_InfoMasque.Click += bt_InfoMasque_Click;

            // Commandes machine
            bt_AddFichier.Click += bt_AddFichier_Click;
            // Machine command buttons each get a dedicated click handler, including the two zoom
            // buttons.
            bt_Reload.Click += bt_Reload_Click;
            br_PausePC.Click += br_PausePC_Click;
            bt_LireRfidPC.Click += bt_LireRfidPC_Click;
            bt_SendPC.Click += bt_SendPC_Click;
            bt_ZoomMoinsPC.Click += bt_ZoomMoinsPC_Click;
            bt_ZoomPlusPC.Click += bt_ZoomPlusPC_Click;

            // Liste déroulante et modification
            br_Liste_Deroulante.MouseDown += BorderOutil_MouseDown;
            br_Liste_Deroulante.MouseMove += BorderOutil_MouseMove;
            br_Liste_Deroulante.MouseUp += BorderOutil_MouseUp;
            bt_SupprimerElement.Click += bt_SupprimerElement_Click;
            // Both tabs share rb_Onglet_Modif_Click, which receives the clicked radio button as
            // its sender.
            rb_Onglet_Source.Click += rb_Onglet_Modif_Click;
            rb_Onglet_Proprietes.Click += rb_Onglet_Modif_Click;

            // Gravure
            bt_BalayageGravure.Click += bt_BalayageGravure_Click;
            // Checked and Unchecked both go to one method, which must read IsChecked to know the
            // direction of the change.
            cb_BalayageGravure.Checked += cb_BalayageGravure_Checked;
            cb_BalayageGravure.Unchecked += cb_BalayageGravure_Checked;
            bt_ContourGravure.Click += bt_ContourGravure_Click;
            cb_ContourGravure.Checked += cb_ContourGravure_Checked;
            cb_ContourGravure.Unchecked += cb_ContourGravure_Checked;
            bt_RemplirGravure.Click += bt_RemplirGravure_Click;
            cb_RemplirGravure.Checked += cb_RemplirGravure_Checked;
            cb_RemplirGravure.Unchecked += cb_RemplirGravure_Checked;
            // Each engraving text box gets its own TextChanged handler, so one edit touches only
            // one setting.
            tb_EspacementGravure.TextChanged += tb_EspacementGravure_TextChanged;
            tb_ProfondeurGravure.TextChanged += tb_ProfondeurGravure_TextChanged;
            tb_PalierGravure.TextChanged += tb_PalierGravure_TextChanged;
            tb_RemonteeGravure.TextChanged += tb_RemonteeGravure_TextChanged;
            tb_VitesseDescenteGravure.TextChanged += tb_VitesseDescenteGravure_TextChanged;
            tb_VitesseAvanceGravure.TextChanged += tb_VitesseAvanceGravure_TextChanged;
            tb_RotationBrocheGravure.TextChanged += tb_RotationBrocheGravure_TextChanged;

            // Coupe
            tb_ForceCoupe.TextChanged += tb_ForceCoupe_TextChanged;
            tb_VitesseCoupe.TextChanged += tb_VitesseCoupe_TextChanged;

            // Position et ancrage
            for (int i = 0; i < 9; i++)
            {
                // Builds nine anchor buttons in one group, so checking one unchecks the others.
                // The Tag holds the ToString of i cast to PointAncrage: i = 0 gives the name of
                // the member whose value is 0. For a value with no named member, ToString gives
                // the digits instead, for example "8".
                var rb_Ancrage = new RadioButton { GroupName = "Ancrage", Tag = ((UI.Controles.Elements.PointAncrage)i).ToString() };
                rb_Ancrage.Click += bt_ChangerAncrage_Click;
                // Children are added in order 0 to 8, so each button's position in ug_Ancrage
                // equals the enum value stored in its Tag.
                ug_Ancrage.Children.Add(rb_Ancrage);
            }
            tb_Position_X.TextChanged += tb_Position_X_TextChanged;
            tb_Position_Y.TextChanged += tb_Position_Y_TextChanged;

            // Taille
            bt_LimiteTaille.Click += bt_LimiteTaille_Click;
            // The size-limit check box routes both states to one handler. The limit box and the
            // border and rounding boxes report each text change separately.
            cb_LimiterTaille.Checked += cb_LimiterTaille_Checked;
            cb_LimiterTaille.Unchecked += cb_LimiterTaille_Checked;
            tb_LimiteMax.TextChanged += tb_LimiteMax_TextChanged;
            tb_Taille_Bordure.TextChanged += tb_Taille_Bordure_TextChanged;
            tb_Arrondi.TextChanged += tb_Arrondi_TextChanged;

            // Miroir et orientation
            bt_MiroirHorizontal.Click += bt_MiroirHorizontal_Click;
            bt_MiroirVertical.Click += bt_MiroirVertical_Click;
            tb_Rotation.TextChanged += tb_Rotation_TextChanged;

            // Format
            cb_FormatCode.SelectionChanged += cb_FormatCode_SelectionChanged;
            cb_DimensionCode.SelectionChanged += cb_DimensionCode_SelectionChanged;
            // Two subscriptions on the font combo mean one user pick can reach both handlers.
            cb_ChoixFont.DropDownClosed += cb_ChoixFont_DropDownClosed;
            cb_ChoixFont.SelectionChanged += cb_ChoixFont_SelectionChanged;
            bt_Gras.Click += bt_Gras_Click;
            bt_Italic.Click += bt_Italic_Click;
            bt_UnderLine.Click += bt_Underline_Click;
            bt_CouleurText.Click += bt_CouleurText_Click;
            bt_CouleurFond.Click += bt_CouleurFond_Click;
            tb_Espacement_Caractere.TextChanged += tb_Espacement_Caractere_TextChanged;
            tb_Espacement_Ligne.TextChanged += tb_Espacement_Ligne_TextChanged;
            tb_DiametreCourbure.TextChanged += tb_DiametreCourbure_TextChanged;
            bt_InverserCourbure.Click += bt_InverserCourbure_Click;

            // Source
            bt_Source.Click += bt_Source_Click;

            // Mise en page
            bt_AlignementGauche.Click += bt_Alignement_Click;
            // All four alignment buttons share bt_Alignement_Click, so the handler must use the
            // sender to pick the alignment.
            bt_AlignementDroit.Click += bt_Alignement_Click;
            bt_AlignementCenter.Click += bt_Alignement_Click;
            bt_AlignementJustifier.Click += bt_Alignement_Click;
            // The six position buttons and the four stacking-order buttons each have their own
            // handler.
            bt_PositionGauche.Click += bt_PositionGauche_Click;
            bt_PositionDroit.Click += bt_PositionDroit_Click;
            bt_PositionCentreHorison.Click += bt_PositionCentreHorison_Click;
            bt_PositionBottom.Click += bt_PositionBottom_Click;
            bt_PositionTop.Click += bt_PositionTop_Click;
            bt_PositionCentreVerticalement.Click += bt_PositionCentreVerticalement_Click;
            bt_MonterHaut.Click += bt_MonterHaut_Click;
            bt_MonterToutEnHaut.Click += bt_MonterToutEnHaut_Click;
            bt_Descendre.Click += bt_Descendre_Click;
            bt_DescendreEnBas.Click += bt_DescendreEnBas_Click;

            // Verrouiller et grouper
            bt_Bloquer.Click += bt_Bloquer_Click;
            bt_DeBloquer.Click += bt_DeBloquer_Click;
            bt_Grouper.Click += bt_Grouper_Click;
            bt_Degrouper.Click += bt_Degrouper_Click;

            // Données
            tb_Donnees_Code.TextChanged += tb_Donnees_Code_TextChanged;

            // Date
            cb_FormatDate.SelectionChanged += cb_FormatDate_SelectionChanged;
            // The format can come from the combo or from the free text box, and each has its own
            // handler.
            tb_FormatDateModif.TextChanged += tb_FormatDateModif_TextChanged;
            bt_DateAutomatique.Click += bt_DateAutomatique_Click;
            // Click, not Checked, so only user interaction runs this handler.
            cb_DateAutomatique.Click += cb_DateAutomatique_Click;
            cl_Date_Texte.SelectedDatesChanged += cl_Date_Texte_SelectedDatesChanged;

            // RFID
            cb_TypeMemoireRfid.SelectionChanged += cb_TypeMemoireRfid_SelectionChanged;
            tb_Donnees_Rfid.TextChanged += tb_Donnees_Rfid_TextChanged;
            tb_Essais_Rfid.TextChanged += tb_Essais_Rfid_TextChanged;
            bt_VerrouillerRfid.Click += bt_VerrouillerRfid_Click;
            // The RFID lock check box routes both transitions to one handler, as the engraving
            // check boxes do.
            cb_VerrouillerRfid.Checked += cb_VerrouillerRfid_Checked;
            cb_VerrouillerRfid.Unchecked += cb_VerrouillerRfid_Checked;
            tb_Mdp_Rfid.TextChanged += tb_Mdp_Rfid_TextChanged;

            // Variable
            bt_Variable.Click += bt_Variable_Click;

            // Zone d'édition
            scrollViewer_grid.ScrollChanged += ScrollViewer_ScrollChanged;
            // gr_Principal reports left presses and size changes. SizeChanged fires after layout
            // whenever the grid's actual width or height changes, including the first layout pass.
            gr_Principal.MouseLeftButtonDown += gr_Principal_MouseLeftButtonDown;
            gr_Principal.SizeChanged += gr_Principal_SizeChanged;
            // A left press on grid_Save raises both MouseLeftButtonDown and MouseDown, so both
            // handlers can run for one press. MouseDown and MouseUp also run for the other mouse
            // buttons.
            grid_Save.MouseLeftButtonDown += grid_Save_MouseLeftButtonDown;
            grid_Save.MouseLeftButtonUp += grid_Save_MouseLeftButtonUp;
            grid_Save.MouseMove += grid_Save_MouseMove;
            grid_Save.MouseDown += grid_Save_MouseDown;
            grid_Save.MouseUp += grid_Save_MouseUp;
            // The four program borders share a single press handler.
            br_Prog1.MouseLeftButtonDown += br_Prog_MouseLeftButtonDown;
            br_Prog2.MouseLeftButtonDown += br_Prog_MouseLeftButtonDown;
            br_Prog3.MouseLeftButtonDown += br_Prog_MouseLeftButtonDown;
            br_Prog4.MouseLeftButtonDown += br_Prog_MouseLeftButtonDown;

            // Machines
            // SelectionChanged also fires when the selection is cleared or set from code, so
            // SelectedItem can be null inside the handler.
            lb_Machines.SelectionChanged += LbMachines_SelectionChanged;
        }
    }
}
