/*
 * Builds the main window's visual tree in code rather than from XAML. InitializeComponent runs
 * once: it gives every internal FrameworkElement field its field name and registers it in a fresh
 * NameScope, then sets Content to the grid from ComposerRacine. ComposerRacine first fills control
 * contents and the modification panel, then lays out three rows: title bar, documents and machine,
 * and editing area. Helpers such as Remplir, Placer and Ligne only add children or set grid
 * columns. Many regions show state through bindings whose source is the window itself, mostly
 * paths through ActiveMachine.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.UI.UserControle;

namespace ElvoLio
{
    /// <summary>
    /// Vue de la fenêtre principale : place dans la fenêtre les contrôles déclarés dans
    /// Principal.xaml.cs, leur donne leur nom et les enregistre, puis attache leurs événements.
    /// </summary>
    public partial class W_Principal : Window, IComponentConnector
    {
        /// <summary>
        /// Barre de titre : le clic sur une zone vide déplace la fenêtre (TitleBar_MouseDown).
        /// </summary>
        internal Grid gr_BarreTitre = new Grid { Background = Brushes.Transparent };
        /// <summary>
        /// Logo de la barre de titre, ramène au hub.
        /// </summary>
        internal Button bt_Logo = new Button { Content = Control_Utils.logiciel };
        /// <summary>
        /// Grille 3×3 des boutons d'ancrage, remplie dans l'ordre de PointAncrage.
        /// </summary>
        internal UniformGrid ug_Ancrage = new UniformGrid { Rows = 3, Columns = 3, HorizontalAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// Liste des machines : la sélection choisit la machine active.
        /// </summary>
        internal ListBox lb_Machines = new ListBox();

        /// <summary>
        /// Guards against a second run. Adding an element that already has a parent throws, so
        /// rebuilding the tree would fail.
        /// </summary>
        private bool _contentLoaded;

        /// <summary>
        /// Construit la fenêtre une seule fois : chaque contrôle déclaré reçoit le nom de son champ
        /// et est enregistré, pour que FindName("cv_Prog1") et les tests sur Name fonctionnent.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;

            NameScope.SetNameScope(this, new NameScope());
            foreach (FieldInfo champ in typeof(W_Principal).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Seuls les champs internal sont des contrôles de la vue ; W_Fenetre_Principal est
                // encore null ici.
                if (champ.IsAssembly && champ.GetValue(this) is FrameworkElement element)
                {
                    element.Name = champ.Name;
                    RegisterName(champ.Name, element);
                }
            }

            AllowDrop = true;
            Title = Control_Utils.logiciel;
            MinWidth = 1000;
            MinHeight = 750;
            Content = ComposerRacine();

            InitialiserControles();
        }

        /// <summary>
        /// Seul le chargeur BAML appelle cette méthode ; la vue est construite dans le code.
        /// </summary>
        void IComponentConnector.Connect(int connectionId, object target) { }

        /// <summary>
        /// Assemble les trois bandes de la fenêtre : titre et menu, documents et machine, édition.
        /// </summary>
        private Grid ComposerRacine()
        {
            // Contents and the modification panel are built before the layout below.
            // br_Modificaiton, filled by ComposerPanneauModification, is added to the editing area
            // further down.
            ComposerContenus();
            ComposerPanneauModification();

            // Barre de titre : logo | menu | vide | boutons de fenêtre (nécessaires une fois la
            // fenêtre sans bordure, voir Gestion_Fenetre.getMaximized)
            for (int i = 0; i < 4; i++)
                gr_BarreTitre.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            // Each Separator is a new instance because a WPF element can have only one parent. The
            // array order is the order shown in the File menu.
            foreach (Control item in new Control[] { mi_Nouveau, mi_Ouvrir, mi_Fichier_Recent, new Separator(), mi_Enregistrer, mi_Enregistrer_sous,
                new Separator(), mi_Clavier, mi_Parametre_Defaut, mi_Sep_Imp, mi_Imprimer, mi_Quitter })
                mi_Fichier.Items.Add(item);
            // The five top-level menus go into menu_Fichier in display order, and menu_Fichier
            // sits in column 1 of the title bar.
            foreach (MenuItem item in new[] { mi_Fichier, mi_Utilisateur, mi_Machine, mi_Parametre, mi_menu_Aide })
                menu_Fichier.Items.Add(item);
            menu_Fichier.VerticalAlignment = VerticalAlignment.Center;
            // Column 2 is the only star column. It takes all spare width, pushing UC_Menu to the
            // right edge and leaving an empty area. The transparent background of gr_BarreTitre
            // still receives clicks there.
            Placer(gr_BarreTitre, bt_Logo, 0);
            Placer(gr_BarreTitre, menu_Fichier, 1);
            Placer(gr_BarreTitre, new UC_Menu(), 3);

            // Documents ouverts | machine active | commandes machine
            for (int i = 0; i < 3; i++)
                sp_GestionPC.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            // The DockPanel's last child fills what remains by default, so wp_OuvertureFichier
            // takes the width left beside bt_AddFichier.
            Placer(sp_GestionPC, Remplir(new DockPanel(), bt_AddFichier, wp_OuvertureFichier), 0);
            // Column 0 is the star column, so the open-documents area shrinks when the window
            // narrows, while machine information and commands keep their natural width.
            Placer(sp_GestionPC, gr_Info_Machine, 1);
            Placer(sp_GestionPC, br_CommandeMachine, 2);
            // Child order sets the left-to-right order of the machine command buttons.
            br_CommandeMachine.Child = Remplir(new StackPanel { Orientation = Orientation.Horizontal }, bt_Reload, br_PausePC, bt_LireRfidPC, bt_SendPC);
            // gr_Info_Machine is already placed in column 1. Children added to it afterwards still
            // appear there.
            ComposerInfoMachine();

            // Barre d'outils à gauche
            var outils = Remplir(new StackPanel(), bt_MouseMode, bt_DragMode, bt_addTextPC, bt_addDatePC, bt_addTraitPC, bt_addOvalePC,
                bt_addRectanglePC, bt_addImagePC, bt_addCodePC, bt_addRfidPC, br_sep_synchro, bt_SyncroPC, bt_GestionListePC, br_Reset,
                br_InfoMasque, bt_ZoomMoinsPC, tb_Zoom, bt_ZoomPlusPC);
            // The toolbar lists the borders br_Reset and br_InfoMasque, so the buttons become each
            // border's single child rather than toolbar children.
            br_Reset.Child = bt_Reset;
            br_InfoMasque.Child = bt_InfoMasque;
            // br_sep_synchro becomes a one-unit line between the drawing tools and the
            // synchronisation tools.
            Separateur(br_sep_synchro);
            tb_Zoom.HorizontalAlignment = HorizontalAlignment.Center;

            // Zone d'édition : pages, règles et sélection dans gr_Principal, mis à l'échelle par le
            // zoom et défilé par scrollViewer_grid
            gr_Principal.Background = Brushes.Transparent;
            // A LayoutTransform, unlike a RenderTransform, takes part in layout. The zoomed size
            // is therefore what scrollViewer_grid measures, and its scroll bars follow the zoom.
            gr_Principal.LayoutTransform = scaleTransform;
            // The 175-unit margin keeps the pages that far in from every edge of gr_Principal,
            // which adds that much scrollable space around them.
            grid_Save.Margin = new Thickness(175);
            // The selection rectangle starts collapsed and never takes hits, so mouse events
            // during a selection drag reach the elements beneath it.
            rc_Selection.Visibility = Visibility.Collapsed;
            rc_Selection.IsHitTestVisible = false;
            rc_Selection.StrokeThickness = 1;
            // Resource references rather than fixed brushes let the colours follow a change of the
            // named resources.
            rc_Selection.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Couleur_Bleu");
            rc_Selection.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Couleur_Bleu_Clair");
            rc_Selection.Opacity = 0.4;
            // The background grid canvas also ignores hits, so clicks on it reach the layers it
            // sits under or beside.
            cv_BackgroundGrid.IsHitTestVisible = false;
            // calques and zIndex are parallel arrays of five entries. Background 0, pages 1,
            // selection 50 and both rulers 100 put the rulers above everything; the two rulers at
            // 100 fall back to insertion order.
            FrameworkElement[] calques = { cv_BackgroundGrid, grid_Save, rc_Selection, cv_RegleHaut, cv_RegleGauche };
            int[] zIndex = { 0, 1, 50, 100, 100 };
            for (int i = 0; i < calques.Length; i++)
            {
                // All layers share one cell and align top-left, so they start from the same corner
                // instead of being centred or stretched.
                calques[i].HorizontalAlignment = HorizontalAlignment.Left;
                calques[i].VerticalAlignment = VerticalAlignment.Top;
                Panel.SetZIndex(calques[i], zIndex[i]);
                gr_Principal.Children.Add(calques[i]);
            }
            // The four pages go into grid_Save, which is already a child of gr_Principal at this
            // point.
            ComposerPages();
            scrollViewer_grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            scrollViewer_grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Automatic scroll bars appear only when the zoomed gr_Principal is larger than the
            // viewport.
            scrollViewer_grid.Content = gr_Principal;

            // Calques au-dessus de la zone d'édition
            grid_DragAndDrop.Visibility = Visibility.Hidden;
            // The drop overlay starts Hidden and ignores hits, so it never takes the drag events
            // meant for the window underneath.
            grid_DragAndDrop.IsHitTestVisible = false;
            grid_DragAndDrop.SetResourceReference(Panel.BackgroundProperty, "Couleur_BackGround_White");
            // This line only sets the extension list shown to the user; it does not filter dropped
            // files.
            txt_DragAndDrop_desc.Text = ".xprint, .png, .jpg, .jpeg, .bmp, .webp, .svg, .pdf";
            grid_DragAndDrop.Children.Add(Remplir(new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                txt_DragAndDrop, txt_DragAndDrop_desc));

            // La liste déroulante se place par sa marge (BorderOutil_MouseMove)
            br_Liste_Deroulante.HorizontalAlignment = HorizontalAlignment.Left;
            // With top-left alignment, the margin set by BorderOutil_MouseMove works as an x,y
            // offset from the top-left corner of the editing area.
            br_Liste_Deroulante.VerticalAlignment = VerticalAlignment.Top;
            br_Liste_Deroulante.Visibility = Visibility.Collapsed;
            br_Liste_Deroulante.Child = Remplir(new StackPanel(), tb_Synchro_fichier_csv, st_Parent_Liste);
            Cadre(br_Liste_Deroulante);

            // All five children share one grid cell and overlap, and later children draw on top.
            // The scroll area is at the bottom, then the drop overlay, the dropdown list and the
            // modification panel, with the machine list above them all.
            var zoneEdition = Remplir(new Grid(), scrollViewer_grid, grid_DragAndDrop, br_Liste_Deroulante, br_Modificaiton, ComposerListeMachines());
            // Column 0 fits the toolbar. A default ColumnDefinition is one star, so column 1 gives
            // the editing area all remaining width.
            gr_Fenetre_Edition.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gr_Fenetre_Edition.ColumnDefinitions.Add(new ColumnDefinition());
            Placer(gr_Fenetre_Edition, outils, 0);
            Placer(gr_Fenetre_Edition, zoneEdition, 1);

            // Rows 0 and 1 fit their content, and row 2 takes the rest. gr_BarreTitre gets no
            // SetRow, so it stays in row 0.
            var racine = new Grid();
            for (int i = 0; i < 3; i++)
                racine.RowDefinitions.Add(new RowDefinition { Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(sp_GestionPC, 1);
            Grid.SetRow(gr_Fenetre_Edition, 2);
            return Remplir(racine, gr_BarreTitre, sp_GestionPC, gr_Fenetre_Edition);
        }

        /// <summary>
        /// Les quatre pages : grid_Save → Grid → { ombre, br_ProgN → cv_ProgN }. Seuls des panneaux
        /// et des bordures séparent grid_Save des canvas, que FindChildren parcourt pour
        /// l'impression et la sauvegarde.
        /// </summary>
        private void ComposerPages()
        {
            // The three arrays are parallel: index i of each belongs to page i+1, for example
            // br_ombre_pg2, br_Prog2 and cv_Prog2 at index 1.
            Border[] ombres = { br_ombre_pg1, br_ombre_pg2, br_ombre_pg3, br_ombre_pg4 };
            Border[] bordures = { br_Prog1, br_Prog2, br_Prog3, br_Prog4 };
            Canvas[] canvas = { cv_Prog1, cv_Prog2, cv_Prog3, cv_Prog4 };
            for (int i = 0; i < 4; i++)
            {
                // Les pages 2 à 4 n'apparaissent que selon le nombre d'étiquettes (AppliquerMasqueCanvas)
                var page = new Grid { Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed };
                // Each canvas starts with its page's visibility, so only cv_Prog1 is visible at
                // first.
                canvas[i].Visibility = page.Visibility;
                // IsEnabled is inherited down the tree. Disabling a border disables its canvas and
                // that canvas's elements, so only page 1 starts editable.
                bordures[i].IsEnabled = i == 0;
                // The margin 4,4,-4,-4 keeps the shadow the same size but moves it 4 units right
                // and down, in the same cell as the border.
                ombres[i].Margin = new Thickness(4, 4, -4, -4);
                ombres[i].Opacity = 0.5;
                ombres[i].SetResourceReference(Border.BackgroundProperty, "Couleur_Brush_Border");
                bordures[i].BorderThickness = new Thickness(1);
                bordures[i].SetResourceReference(Border.BorderBrushProperty, "Couleur_Brush_Border");
                bordures[i].Child = canvas[i];
                // Remplir adds the shadow before the border, so the border draws over it and only
                // the offset edge of the shadow shows.
                grid_Save.Children.Add(Remplir(page, ombres[i], bordures[i]));
            }
        }

        /// <summary>
        /// Machine active (liste ouverte par BtnSelectMachine), type et état de la machine.
        /// </summary>
        private void ComposerInfoMachine()
        {
            // Source = this binds to the window itself without relying on DataContext, a pattern
            // used by every binding in this method.
            BtnSelectMachine.SetBinding(ContentControl.ContentProperty, new Binding(nameof(TexteMachineActive)) { Source = this });
            var icone = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            var statut = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            var message = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            icone.SetResourceReference(TextBlock.FontFamilyProperty, "Segoe_Fluent_Icons");
            // When ActiveMachine is null, these text bindings cannot resolve their path and the
            // text takes the property's default, which is empty.
            icone.SetBinding(TextBlock.TextProperty, new Binding("ActiveMachine.StatutIcone") { Source = this });
            statut.SetBinding(TextBlock.TextProperty, new Binding("ActiveMachine.StatutTexte") { Source = this });
            message.SetBinding(TextBlock.TextProperty, new Binding("ActiveMachine.MessageErreur") { Source = this });
            // All three status texts share the colour from StatutCouleurHex. A hex string is
            // turned into a brush by WPF's default type conversion.
            foreach (TextBlock tb in new[] { icone, statut, message })
                tb.SetBinding(TextBlock.ForegroundProperty, new Binding("ActiveMachine.StatutCouleurHex") { Source = this });
            foreach (TextBlock tb in new[] { txt_TypeMachineActuelle, tb_InfoMachine })
                tb.VerticalAlignment = VerticalAlignment.Center;

            // Encre (ni tampon ni file Windows), batterie des tampons, file Windows et bouton TTO
            var encre = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            // The format "{0:0} %" rounds to a whole number, so a level of 42.6 shows as "43 %".
            encre.SetBinding(TextBlock.TextProperty, new Binding("ActiveMachine.NiveauEncre") { Source = this, StringFormat = "{0:0} %" });
            // AfficherEncre is a bool converted to Visibility. FallbackValue Collapsed hides the
            // ink level while the ActiveMachine path cannot be resolved.
            encre.SetBinding(VisibilityProperty, new Binding("ActiveMachine.AfficherEncre") { Source = this, Converter = new BooleanToVisibilityConverter(), FallbackValue = Visibility.Collapsed });
            var batterieIcone = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            var batterieTexte = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            batterieIcone.SetResourceReference(TextBlock.FontFamilyProperty, "Segoe_Fluent_Icons");
            batterieIcone.SetBinding(TextBlock.TextProperty, new Binding("ActiveMachine.BatteryIcone") { Source = this });
            batterieTexte.SetBinding(TextBlock.TextProperty, new Binding("ActiveMachine.BatteryTexte") { Source = this });
            foreach (TextBlock tb in new[] { batterieIcone, batterieTexte })
                tb.SetBinding(TextBlock.ForegroundProperty, new Binding("ActiveMachine.BatteryCouleur") { Source = this });
            var batterie = Remplir(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) }, batterieIcone, batterieTexte);
            // BatteryVisibility is used directly as a Visibility with no converter, unlike the
            // bool AfficherEncre above.
            batterie.SetBinding(VisibilityProperty, new Binding("ActiveMachine.BatteryVisibility") { Source = this, FallbackValue = Visibility.Collapsed });
            var spouleur = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            spouleur.SetBinding(TextBlock.TextProperty, new Binding("ActiveMachine.InfoSpouleurTexte") { Source = this });
            spouleur.SetBinding(VisibilityProperty, new Binding("ActiveMachine.AfficherSpouleur") { Source = this, Converter = new BooleanToVisibilityConverter(), FallbackValue = Visibility.Collapsed });
            var boutonTTO = new Button { Margin = new Thickness(8, 0, 0, 0) };
            boutonTTO.SetBinding(ContentControl.ContentProperty, new Binding("ActiveMachine.TexteBoutonTTO") { Source = this });
            // Binding Command also ties the button's enabled state to that command's CanExecute.
            boutonTTO.SetBinding(ButtonBase.CommandProperty, new Binding("ActiveMachine.ActionBoutonTTOCommand") { Source = this });
            boutonTTO.SetBinding(VisibilityProperty, new Binding("ActiveMachine.TTOVisibility") { Source = this, FallbackValue = Visibility.Collapsed });
            // Commandes montrées tant que la machine active répond
            br_CommandeMachine.SetBinding(VisibilityProperty, new Binding("ActiveMachine.PanneauCommandeVisibility") { Source = this });
            // Child order sets the left-to-right order of the status line.
            gr_Info_Machine.Children.Add(Remplir(new StackPanel { Orientation = Orientation.Horizontal },
                BtnSelectMachine, txt_TypeMachineActuelle, tb_InfoMachine, icone, statut, message, encre, batterie, spouleur, boutonTTO));
        }

        /// <summary>
        /// Liste des machines, visible tant que BtnSelectMachine est enfoncé. La sélection est liée
        /// à ActiveMachine ; le bouton de chaque ligne ouvre les paramètres de sa machine.
        /// </summary>
        private Border ComposerListeMachines()
        {
            // Rows come from MachinesConnectees. Each row's DataContext is its item, so the
            // template bindings below, which have no Source, resolve against that item.
            lb_Machines.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MachinesConnectees)) { Source = this });
            // TwoWay means selecting a row writes ActiveMachine, and setting ActiveMachine in code
            // moves the selection.
            lb_Machines.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ActiveMachine)) { Source = this, Mode = BindingMode.TwoWay });

            // The row template is built with FrameworkElementFactory. Every factory below produces
            // a new set of elements for each list item.
            var ligne = new FrameworkElementFactory(typeof(DockPanel));
            ligne.SetBinding(FrameworkElement.ToolTipProperty, new Binding("TooltipTexte"));
            var parametres = new FrameworkElementFactory(typeof(Button));
            // DockPanel docks children in the order they are added. The right-docked button is
            // added first so it keeps the right edge; the icon docks left by default, name and
            // description stack at the top, and the last child, the state row, fills the rest.
            parametres.SetValue(DockPanel.DockProperty, Dock.Right);
            parametres.SetValue(ContentControl.ContentProperty, "\uE713");
            parametres.SetResourceReference(Control.FontFamilyProperty, "Segoe_Fluent_Icons");
            // The handler is registered on the factory, so each generated button in every row
            // raises BtnParametresMachine_Click.
            parametres.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(BtnParametresMachine_Click));
            ligne.AppendChild(parametres);
            // Local helper that creates a TextBlock factory bound to the given path, with an
            // optional StringFormat and a 6-unit right margin.
            FrameworkElementFactory Texte(string chemin, string format = null)
            {
                var texte = new FrameworkElementFactory(typeof(TextBlock));
                texte.SetBinding(TextBlock.TextProperty, new Binding(chemin) { StringFormat = format });
                texte.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
                return texte;
            }
            var icone = Texte("IconeCode");
            icone.SetResourceReference(TextBlock.FontFamilyProperty, "Segoe_Fluent_Icons");
            // The value is written 20.0 because FontSize is a double property, and the factory
            // expects a value of that type.
            icone.SetValue(TextBlock.FontSizeProperty, 20.0);
            icone.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ligne.AppendChild(icone);
            var nom = Texte("Nom");
            nom.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            nom.SetValue(DockPanel.DockProperty, Dock.Top);
            ligne.AppendChild(nom);
            var description = Texte("Description");
            description.SetValue(DockPanel.DockProperty, Dock.Top);
            ligne.AppendChild(description);
            // État | encre | file Windows | marque d'erreur
            var etatLigne = new FrameworkElementFactory(typeof(StackPanel));
            etatLigne.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var etat = Texte("StatutTexte");
            etat.SetBinding(TextBlock.ForegroundProperty, new Binding("StatutCouleurHex"));
            etatLigne.AppendChild(etat);
            var encre = Texte("NiveauEncre", "{0:0} %");
            // Inside the rows, visibility comes from EncreVisibility and SpouleurVisibility, which
            // are Visibility values, not the bools used in the header.
            encre.SetBinding(VisibilityProperty, new Binding("EncreVisibility"));
            etatLigne.AppendChild(encre);
            var spouleur = Texte("InfoSpouleurTexte");
            spouleur.SetBinding(VisibilityProperty, new Binding("SpouleurVisibility"));
            etatLigne.AppendChild(spouleur);
            var erreur = new FrameworkElementFactory(typeof(TextBlock));
            erreur.SetValue(TextBlock.TextProperty, "\uE783");
            erreur.SetBinding(TextBlock.ForegroundProperty, new Binding("StatutCouleurHex"));
            erreur.SetResourceReference(TextBlock.FontFamilyProperty, "Segoe_Fluent_Icons");
            // The error mark shows only when HasErreur is true, in the same colour as the state
            // text.
            erreur.SetBinding(VisibilityProperty, new Binding("HasErreur") { Converter = new BooleanToVisibilityConverter() });
            etatLigne.AppendChild(erreur);
            ligne.AppendChild(etatLigne);
            // Setting VisualTree turns the factory tree into the template applied to every row.
            lb_Machines.ItemTemplate = new DataTemplate { VisualTree = ligne };

            // The list is 320 wide and at most 400 high, and sits at the top right of the editing
            // area above the other layers.
            var liste = new Border { Child = lb_Machines, Width = 320, MaxHeight = 400, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            // BooleanToVisibilityConverter gives Collapsed for false and for null, so the list
            // shows only while BtnSelectMachine is checked.
            liste.SetBinding(VisibilityProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = BtnSelectMachine, Converter = new BooleanToVisibilityConverter() });
            return liste;
        }

        /// <summary>
        /// Contenus : icônes des boutons, textes fixes et éléments des listes dont les gestionnaires
        /// lisent le Tag.
        /// </summary>
        private void ComposerContenus()
        {
            // Each tuple pairs a control with a character from the icon font. cb_BloquerTaille is
            // a check box, so it is also a ContentControl.
            var glyphes = new (ContentControl bouton, string glyphe)[]
            {
                (bt_MouseMode, "\uE7C9"), (bt_DragMode, "\uE7C2"), (bt_addTextPC, "\uE8D2"), (bt_addDatePC, "\uE787"),
                (bt_addTraitPC, "\uE738"), (bt_addOvalePC, "\uEA3A"), (bt_addRectanglePC, "\uE739"), (bt_addImagePC, "\uE8B9"),
                (bt_addCodePC, "\uED14"), (bt_addRfidPC, "\uE701"), (bt_SyncroPC, "\uE895"), (bt_GestionListePC, "\uE8FD"),
                (bt_Reset, "\uE72C"), (bt_InfoMasque, "\uE7C3"), (bt_ZoomMoinsPC, "\uE71F"), (bt_ZoomPlusPC, "\uE8A3"),
                (bt_AddFichier, "\uE710"), (bt_SupprimerElement, "\uE74D"), (bt_MiroirHorizontal, "\uE8AB"), (bt_MiroirVertical, "\uE8CB"),
                (bt_Gras, "\uE8DD"), (bt_Italic, "\uE8DB"), (bt_UnderLine, "\uE8DC"), (bt_CouleurText, "\uE8D3"), (bt_CouleurFond, "\uE790"),
                (bt_InverserCourbure, "\uE7AD"), (bt_AlignementGauche, "\uE8E4"), (bt_AlignementCenter, "\uE8E3"), (bt_AlignementDroit, "\uE8E2"),
                (bt_AlignementJustifier, "\uE700"), (bt_PositionGauche, "\uE72B"), (bt_PositionDroit, "\uE72A"), (bt_PositionTop, "\uE74A"),
                (bt_PositionBottom, "\uE74B"), (bt_PositionCentreHorison, "\uE740"), (bt_PositionCentreVerticalement, "\uE73F"),
                (bt_MonterHaut, "\uE70E"), (bt_MonterToutEnHaut, "\uE74A"), (bt_Descendre, "\uE70D"), (bt_DescendreEnBas, "\uE74B"),
                (bt_Bloquer, "\uE72E"), (bt_DeBloquer, "\uE785"), (bt_Grouper, "\uE8B3"), (bt_Degrouper, "\uE8E6"), (cb_BloquerTaille, "\uE72E"),
            };
            // The font family is set by resource reference, so the characters render in the
            // "Segoe_Fluent_Icons" resource font, not the default font.
            foreach (var (bouton, glyphe) in glyphes)
            {
                bouton.Content = glyphe;
                bouton.SetResourceReference(Control.FontFamilyProperty, "Segoe_Fluent_Icons");
            }
            // tb_Calendrier is a TextBlock, not a ContentControl, so it gets its icon and font
            // apart from the loop.
            tb_Calendrier.Text = "\uE787";
            tb_Calendrier.SetResourceReference(TextBlock.FontFamilyProperty, "Segoe_Fluent_Icons");

            // Boutons dont le contenu est un texte ou une case déclarés
            bt_Reload.Content = bt_Reload_Texte;
            // Each button hosts a declared TextBlock or CheckBox as its Content, so that element
            // stays reachable through its own field.
            br_PausePC.Content = bt_Arreter_Info_Texte;
            bt_LireRfidPC.Content = bt_LireRfid_Texte;
            bt_SendPC.Content = bt_Imprimer_Texte;
            bt_Variable.Content = txt_Variable;
            bt_LireRfid_Texte.Text = "Lire la puce";
            bt_LimiteTaille.Content = cb_LimiterTaille;
            bt_DateAutomatique.Content = cb_DateAutomatique;
            bt_VerrouillerRfid.Content = cb_VerrouillerRfid;
            // Only these two texts are set here; the other hosted elements keep whatever text they
            // get elsewhere.
            cb_VerrouillerRfid.Content = "Verrouiller la puce";
            bt_BalayageGravure.Content = cb_BalayageGravure;
            bt_ContourGravure.Content = cb_ContourGravure;
            bt_RemplirGravure.Content = cb_RemplirGravure;
            // Le bouton coche sa case : un clic sur la case elle-même la cocherait deux fois
            // (son Click remonte jusqu'au bouton), elle ne reçoit donc ni clic ni focus
            foreach (CheckBox caseBouton in new[] { cb_LimiterTaille, cb_DateAutomatique, cb_VerrouillerRfid, cb_BalayageGravure, cb_ContourGravure, cb_RemplirGravure })
            {
                caseBouton.IsHitTestVisible = false;
                caseBouton.Focusable = false;
            }

            // Formats de code par catégorie : l'en-tête n'est pas sélectionnable, le Tag de chaque
            // format est le nom lu par Element_Code
            var categories = new (ComboBoxItem entete, string formats)[]
            {
                (cbi_indus, "Code128:Code 128|Code39:Code 39|Code93:Code 93|MSI:MSI Plessey|Codabar:Codabar"),
                (cbi_indus_gs1, "Gs1_128:GS1-128|Itf14:ITF-14|Rss14:GS1 DataBar|RssExpanded:GS1 DataBar Expanded"),
                (cbi_pharma, "Pharmacode:Pharmacode"),
                (cbi_prod, "Ean13:EAN-13|Ean8:EAN-8|UpcA:UPC-A|UpcE:UPC-E"),
                (cbi_2d, "QrCode:QR Code|DataMatrix:Data Matrix|Aztec:Aztec|Pdf417:PDF417|MaxiCode:MaxiCode"),
                (cbi_2d_gs1, "Gs1_DataMatrix:GS1 DataMatrix"),
            };
            // For each category, a disabled bold header is added first, then its formats. A
            // disabled ComboBoxItem cannot be selected, so only formats can be chosen.
            foreach (var (entete, formats) in categories)
            {
                entete.IsEnabled = false;
                entete.FontWeight = FontWeights.Bold;
                cb_FormatCode.Items.Add(entete);
                foreach (string format in formats.Split('|'))
                    cb_FormatCode.Items.Add(new ComboBoxItem { Tag = format.Split(':')[0], Content = format.Split(':')[1] });
            }

            // Formats de date : les mêmes modèles que la fenêtre des variables (W_Variable) ; la
            // traduction remplace le texte des éléments qu'elle nomme
            ComboBoxItem[] itemsDate = { cb_item_1, cb_item_2, cb_item_3, cb_item_4, cb_item_5, cb_item_6, cb_item_7, cb_item_8,
                cb_item_9, cb_item_10, cb_item_11, cb_item_12, cb_item_13, cb_item_14, cb_item_15, cb_item_16, cb_item_17, cb_item_18,
                cb_item_19, cb_item_20, cb_item_21, cb_item_22, cb_item_23, cb_item_24, cb_item_25, cb_item_26, cb_item_27, cb_item_28,
                cb_item_29, cb_item_30, cb_item_31, cb_item_32 };
            // The loop runs over itemsDate.Length, so both arrays need the same 32 entries; a
            // shorter modelesDate would throw.
            string[] modelesDate = { "dd/MM/yyyy", "dd/MM/yy", "dd-MM-yyyy", "dd-MM-yy", "dd.MM.yyyy", "dd.MM.yy", "MM/dd/yyyy", "MM/dd/yy",
                "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "ddMMyyyy", "ddMMyy", "yyMMdd", "dd MMMM yyyy", "d MMMM yyyy",
                "dd MMM yyyy", "dddd dd MMMM yyyy", "ddd dd/MM/yyyy", "MMMM yyyy", "MMM yyyy", "MM/yyyy", "MM/yy",
                "yyyy", "yy", "MMMM", "MM", "dd", "dddd", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "HH:mm" };
            for (int i = 0; i < itemsDate.Length; i++)
            {
                // Tag and Content both hold the pattern, so cb_item_1 both shows and carries
                // "dd/MM/yyyy".
                itemsDate[i].Tag = modelesDate[i];
                itemsDate[i].Content = modelesDate[i];
                cb_FormatDate.Items.Add(itemsDate[i]);
            }

            // Types de mémoire RFID lus par Element_Rfid
            foreach (string type in "EPC_HEX:EPC (HEX 96 bits)|EPC_HEX_128:EPC (HEX 128 bits)|EPC_ASCII:EPC (ASCII)|USER_ASCII:USER (ASCII)".Split('|'))
                cb_TypeMemoireRfid.Items.Add(new ComboBoxItem { Tag = type.Split(':')[0], Content = type.Split(':')[1] });
        }

        /// <summary>
        /// Panneau de modification, à droite de la zone d'édition. Il démarre hors champ
        /// (TranslateTransform 300) mais mis en page, pour que getOpenModification trouve les
        /// boutons d'ancrage dans l'arbre visuel dès la première sélection.
        /// </summary>
        private void ComposerPanneauModification()
        {
            // The panel is 280 wide and shifted 300 right. The shift is larger than the width, so
            // the whole panel lies beyond its right-aligned slot.
            br_Modificaiton.Width = 280;
            br_Modificaiton.HorizontalAlignment = HorizontalAlignment.Right;
            // Hidden, unlike Collapsed, still measures and arranges the panel, which keeps its
            // descendants in the visual tree.
            br_Modificaiton.Visibility = Visibility.Hidden;
            br_Modificaiton.RenderTransform = new TranslateTransform(300, 0);
            Cadre(br_Modificaiton);

            var entete = new DockPanel();
            // The delete button docks right. tb_Titre_Modif, added last, fills the remaining
            // width.
            DockPanel.SetDock(bt_SupprimerElement, Dock.Right);
            Remplir(entete, bt_SupprimerElement, tb_Titre_Modif);
            // The Source tab starts checked, and the tab strip stays collapsed until code
            // elsewhere shows it.
            rb_Onglet_Source.IsChecked = true;
            br_Onglets_Traceur.Visibility = Visibility.Collapsed;
            br_Onglets_Traceur.Child = Remplir(new StackPanel { Orientation = Orientation.Horizontal }, rb_Onglet_Source, rb_Onglet_Proprietes);

            // Gravure et coupe (onglet Propriétés des machines qui les gèrent)
            sp_Contenu_Gravure.Visibility = Visibility.Collapsed;
            // Only the scan check box goes inside wp_BalayageGravure; the contour and fill buttons
            // are direct children of sp_Contenu_Gravure.
            wp_BalayageGravure.Children.Add(bt_BalayageGravure);
            Remplir(sp_Contenu_Gravure, tb_Titre_Gravure, wp_BalayageGravure, bt_ContourGravure, bt_RemplirGravure,
                Ligne(gr_EspacementGravure, tb_Label_EspacementGravure, tb_EspacementGravure),
                Remplir(sp_Section_Z_Gravure, tb_Titre_Z_Gravure, tb_Label_ProfondeurGravure, tb_ProfondeurGravure, tb_Label_PalierGravure,
                    tb_PalierGravure, tb_Label_RemonteeGravure, tb_RemonteeGravure),
                tb_Titre_Vitesses_Gravure, Ligne(gr_VitesseZ_Gravure, tb_Label_VitesseDescenteGravure, tb_VitesseDescenteGravure),
                Ligne(gr_VitesseXY_Gravure, tb_Label_VitesseAvanceGravure, tb_VitesseAvanceGravure),
                Ligne(gr_RotationBroche_Gravure, tb_Label_RotationBrocheGravure, tb_RotationBrocheGravure));
            // The cutting section also starts collapsed, like the engraving section.
            sp_Contenu_Coupe.Visibility = Visibility.Collapsed;
            Remplir(sp_Contenu_Coupe, tb_Titre_Coupe, tb_Label_ForceCoupe, tb_ForceCoupe, tb_Label_VitesseCoupe, tb_VitesseCoupe);

            // Source : chaque section est suivie de son séparateur, que getOpenModification montre
            // ou cache avec elle
            sp_Position.Child = ug_Ancrage;
            sp_Orientation.Child = Remplir(new StackPanel(), tb_Orientation, tb_Rotation);
            gr_MdpRfid.Children.Add(tb_Mdp_Rfid);
            gr_Source.Children.Add(bt_Source);
            // All nine separators get the same one-unit line style through Separateur.
            foreach (Border separateur in new[] { br_Sep_Taille, br_Sep_Miroir, br_Sep_Format, br_Sep_Source, br_Sep_Rfid, br_Sep_MiseEnPage,
                br_Sep_Verouiller, br_Sep_Grouper, br_Sep_Donner })
                Separateur(separateur);
            // Children appear top to bottom in this order. Each section is followed by its
            // separator, and nested Remplir and Rangee calls build the sub-panels in place.
            Remplir(sp_Contenu_Source,
                tb_Position, Rangee(tb_Position_X, tb_Position_Y), sp_Position,
                Remplir(sp_Taille, tb_Taille, Rangee(tb_Taille_W, tb_Taille_H, cb_BloquerTaille)),
                Remplir(wp_Limite_Taille, bt_LimiteTaille, tb_TitreMax, tb_LimiteMax),
                Remplir(wp_Bordure, tb_titre_Bordure, tb_Taille_Bordure),
                Ligne(wp_Arrondi, tb_TitreArrondi, tb_Arrondi), br_Sep_Taille,
                Remplir(gr_Miroir, tb_Miroir, Rangee(bt_MiroirHorizontal, bt_MiroirVertical)), br_Sep_Miroir,
                sp_Orientation,
                Remplir(gr_Format_Texte, tb_Format, Remplir(wp_Type_Code, cb_FormatCode), Remplir(wp_Format_Code, cb_DimensionCode),
                    Remplir(wp_Police, cb_ChoixFont), Remplir(wp_Bouton_Format, bt_Gras, bt_Italic, bt_UnderLine, bt_CouleurText, bt_CouleurFond),
                    Remplir(wp_Espacements, tb_Espacement_Caractere, tb_Espacement_Ligne),
                    Remplir(wp_Courbure, tb_TitreCourbe, tb_DiametreCourbure, bt_InverserCourbure)), br_Sep_Format,
                gr_Source, br_Sep_Source,
                Remplir(gr_Rfid, cb_TypeMemoireRfid, tb_Donnees_Rfid, tb_Essais_Rfid, bt_VerrouillerRfid, gr_MdpRfid), br_Sep_Rfid,
                Remplir(gr_MiseEnPage, tb_mise_Page,
                    Remplir(sp_Justification, bt_AlignementGauche, bt_AlignementCenter, bt_AlignementDroit, bt_AlignementJustifier),
                    Rangee(bt_PositionGauche, bt_PositionCentreHorison, bt_PositionDroit, bt_PositionTop, bt_PositionCentreVerticalement, bt_PositionBottom),
                    Rangee(bt_MonterToutEnHaut, bt_MonterHaut, bt_Descendre, bt_DescendreEnBas)), br_Sep_MiseEnPage,
                Remplir(gr_Verrouiller_Grouper, tb_Verrouiller, Rangee(bt_Bloquer, bt_DeBloquer),
                    Remplir(gr_Grouper, br_Sep_Grouper, tb_Grouper_Titre, Rangee(bt_Grouper, bt_Degrouper))), br_Sep_Verouiller,
                Remplir(gr_Donner, tb_Donnee, tb_Donnees_Code),
                Remplir(gr_Date, Rangee(tb_Calendrier, tb_FormatDate), cb_FormatDate, tb_FormatDateModif, bt_DateAutomatique, cl_Date_Texte),
                br_Sep_Donner,
                Remplir(gr_Variable, tb_Variable, bt_Variable));
            // Set after Remplir, this only changes how the four alignment buttons already in
            // sp_Justification are stacked.
            sp_Justification.Orientation = Orientation.Horizontal;

            // A vertical ScrollViewer holds the whole panel so long sections can scroll. The order
            // is header, tabs, engraving, cutting, then source.
            br_Modificaiton.Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = Remplir(new StackPanel { Margin = new Thickness(10) }, entete, br_Onglets_Traceur, sp_Contenu_Gravure, sp_Contenu_Coupe, sp_Contenu_Source)
            };
        }

        /// <summary>
        /// Ajoute les enfants au panneau et le rend.
        /// </summary>
        private static T Remplir<T>(T panneau, params UIElement[] enfants) where T : Panel
        {
            // The panel is returned so calls can nest. A child that already has a parent makes Add
            // throw.
            foreach (UIElement enfant in enfants)
                panneau.Children.Add(enfant);
            return panneau;
        }

        /// <summary>
        /// Rangée horizontale de contrôles.
        /// </summary>
        private static StackPanel Rangee(params UIElement[] enfants)
        {
            return Remplir(new StackPanel { Orientation = Orientation.Horizontal }, enfants);
        }

        /// <summary>
        /// Libellé à gauche, saisie à droite.
        /// </summary>
        private static Grid Ligne(Grid grille, TextBlock libelle, TextBox saisie)
        {
            // A default ColumnDefinition is one star, so the label takes all width not used by the
            // input, which is fixed at 70.
            grille.ColumnDefinitions.Add(new ColumnDefinition());
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saisie.Width = 70;
            Placer(grille, libelle, 0);
            Placer(grille, saisie, 1);
            return grille;
        }

        /// <summary>
        /// Place l'élément dans la colonne de la grille.
        /// </summary>
        private static void Placer(Grid grille, UIElement element, int colonne)
        {
            // Grid.Column is an attached property, so it can be set before the element joins the
            // grid.
            Grid.SetColumn(element, colonne);
            grille.Children.Add(element);
        }

        /// <summary>
        /// Trait de séparation entre deux sections.
        /// </summary>
        private static void Separateur(Border trait)
        {
            // A one-unit-high filled border with 8 units above and below acts as a horizontal
            // line.
            trait.Height = 1;
            trait.Margin = new Thickness(0, 8, 0, 8);
            trait.SetResourceReference(Border.BackgroundProperty, "Couleur_Brush_Border");
        }

        /// <summary>
        /// Fond et bordure d'un panneau posé au-dessus de la zone d'édition.
        /// </summary>
        private static void Cadre(Border panneau)
        {
            // Background and border come from resources, so these overlay panels follow the same
            // named colours as the rest of the window.
            panneau.BorderThickness = new Thickness(1);
            panneau.Padding = new Thickness(6);
            panneau.SetResourceReference(Border.BackgroundProperty, "Couleur_BackGround_White");
            panneau.SetResourceReference(Border.BorderBrushProperty, "Couleur_Brush_Border");
        }
    }
}
