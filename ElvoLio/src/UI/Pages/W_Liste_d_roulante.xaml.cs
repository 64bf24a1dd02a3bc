/*
 * Builds and manages a window that shows one card per configured list, where each card edits that
 * list's title, source column, option toggles and, when enabled, its own values. The configuration
 * service supplies and stores all list data, and the Excel service supplies the column headers
 * offered in each card's combo box. Every control on a card gets a name ending in the card's
 * position counter (nbListe), and the event handlers rebuild the list name "Liste" + suffix from
 * those names, so that naming pattern links the UI to the stored configuration. Deleting a card,
 * reordering by drag and drop, and toggling the manual or fill options all clear the panel, reset
 * nbListe to zero and rebuild every card from the configuration. User rights from
 * UtilisateurManager decide which buttons are shown and which controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;

namespace ElvoLio.UI.Pages
{
    public partial class W_ListeParametre : Window
    {
        /// <summary>
        /// Reads the shared language manager instance on every access; the window keeps no copy of
        /// its own.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;
        private Color colorGris = (Color)ColorConverter.ConvertFromString("#E0E0E0");
        private Color colorBleu = (Color)ColorConverter.ConvertFromString("#0078D4");
        /// <summary>
        /// Helper that moves the window when the custom title bar is dragged.
        /// </summary>
        Gestion.Gestion_Fenetre gf = new Gestion.Gestion_Fenetre();
        /// <summary>
        /// Time of the last left-button press on a card; Border_MouseMove compares against it to
        /// require a 600 ms hold before a drag starts.
        /// </summary>
        private DateTime debutAppui = DateTime.Now;
        /// <summary>
        /// Count of cards built since the last rebuild; it is incremented before each card is
        /// created, so the first card gets suffix 1, and every rebuild must reset it to zero first.
        /// </summary>
        private int nbListe;
        /// <summary>
        /// Card currently being dragged, used only so that DragEnter does not highlight the card
        /// under its own drag.
        /// </summary>
        private Border? draggedBorder;

        private ListesConfigService _configService;
        private ExcelDataService _excelService;

        public W_ListeParametre()
        {
            // The event is subscribed before the first translation so that later language changes
            // relabel the open window; OnClosed removes the subscription again.
            InitializeComponent();
            _lang.LanguageChanged += Traduction_du_Main;
            Traduction_du_Main();

            _configService = new ListesConfigService();
            _excelService = new ExcelDataService();

            // A configuration service that failed while loading reports it here, but the window
            // still opens and the Loaded handler tries again to read the lists.
            if (_configService.PossedeErreur)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), _lang.GetFromPage("Message_Erreur_Liste", "9") + "\n\n" + _configService.DernierMessageErreur, "erreur", this);
            }

            // When the "Listes" feature is not allowed, the window closes straight away from its
            // constructor.
            if(!Controleur.Indispensable.Control_Utils.FonctionnaliteAutorisee("Listes"))
            {
                this.Close();
            }
        }

        /// <summary>
        /// Copies the localized title, button captions and tooltips into the XAML controls; it runs
        /// once at startup and again on each LanguageChanged event.
        /// </summary>
        private void Traduction_du_Main()
        {
            this.Title = _lang.GetFromPage("Liste", "titre_Page");
            bt_ajouter.ToolTip = _lang.GetFromPage("Liste", "boutton_1_info");
            bt_import.ToolTip = _lang.GetFromPage("Liste", "boutton_2_info");
            bt_export.ToolTip = _lang.GetFromPage("Liste", "boutton_3_info");
            txt_BtnAjouterListe.Text = _lang.GetFromPage("Liste", "boutton_1");
            txt_BtnImporterListe.Text = _lang.GetFromPage("Liste", "boutton_2");
            txt_BtnExporterListe.Text = _lang.GetFromPage("Liste", "boutton_3");
        }

        /// <summary>
        /// Rights are applied before the cards are built; each card checks its own rights again as
        /// it is created.
        /// </summary>
        private void w_Liste_Loaded(object sender, RoutedEventArgs e)
        {
            AppliquerDroitsListe();
            gestionDuFichierConfig();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The language manager is a shared singleton, so without this unsubscription its event
            // would keep a reference to the closed window and keep calling Traduction_du_Main on
            // it.
            _lang.LanguageChanged -= Traduction_du_Main;
            base.OnClosed(e);
        }

        /// <summary>
        /// Hides, rather than disables, the add, import and export buttons; import and export share
        /// the single "List_ExportImport" right.
        /// </summary>
        private void AppliquerDroitsListe()
        {
            bt_ajouter.Visibility = UtilisateurManager.PeutFaire("List_Ajouter") ? Visibility.Visible : Visibility.Collapsed;
            bt_import.Visibility = UtilisateurManager.PeutFaire("List_ExportImport") ? Visibility.Visible : Visibility.Collapsed;
            bt_export.Visibility = UtilisateurManager.PeutFaire("List_ExportImport") ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds one card per stored list, in the order the service returns them. If the service
        /// reports an error after reading, a message is shown and no card is built. Callers that
        /// rebuild must clear wrap_ajoutListe and set nbListe to zero first, or the names would
        /// continue from the old count and duplicate cards would appear.
        /// </summary>
        public void gestionDuFichierConfig()
        {
            var listes = _configService.ObtenirToutesLesListes();

            if (_configService.PossedeErreur)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex"), $"{_lang.GetFromPage("Message_Erreur_Liste", "4_1")} {_configService.DernierMessageErreur} {_lang.GetFromPage("Message_Erreur_Liste", "4_2")}", "erreur", this);
                return;
            }

            foreach (var config in listes)
            {
                nbListe++;
                GenererBlocUiListe(config);
            }
        }
        
        /// <summary>
        /// Creates one card (Border &gt; Canvas) for a list and adds it to the panel. Controls sit
        /// at fixed offsets through their margins: title at the top, delete button at the top
        /// right, column picker at 50, toggles from 100 to 220 in 30 px steps, and the value list
        /// at 260 when the fill option is on. Handlers capture config.Name for title and value
        /// edits, while toggles, the combo box and the delete button rebuild the list name from
        /// their own control names.
        /// </summary>
        private void GenererBlocUiListe(ListeConfig config)
        {
            // Rights are read once per card; a change of rights appears only after the cards are
            // rebuilt.
            bool peutModifier = UtilisateurManager.PeutFaire("List_Modifier");
            bool peutSupprimer = UtilisateurManager.PeutFaire("List_Supprimer");
            Border boderListe = new Border();
            // Every name carries the nbListe suffix; the handlers strip their known prefixes from
            // these names to find the list they belong to.
            boderListe.Name = $"ListeBoder{nbListe}";
            creationDuBorder(boderListe);
            wrap_ajoutListe.Children.Add(boderListe);
            // Drag and drop is wired on the whole card, so any card can be both a drag source and
            // a drop target.
            boderListe.MouseMove += Border_MouseMove;
            boderListe.Drop += Border_Drop;
            boderListe.AllowDrop = true;
            boderListe.DragEnter += Border_DragEnter;
            boderListe.DragLeave += Border_DragLeave;
            boderListe.PreviewMouseLeftButtonDown += Border_PreviewMouseLeftButtonDown;

            Canvas canvas = new Canvas();
            canvas.Name = $"Canvas{nbListe}";
            boderListe.Child = canvas;

            Label label = new Label();
            label.Name = $"ListeLabel{nbListe}";
            creationDuLabel(label, config.Titre);
            canvas.Children.Add(label);

            // Hidden text box that takes the label's place while the title is being edited; the
            // shared z-index of 999 keeps it above the other canvas children, like the label.
            TextBox editTitleBox = new TextBox();
            editTitleBox.Name = $"EditTitle{nbListe}";
            editTitleBox.Visibility = Visibility.Collapsed;
            editTitleBox.Margin = new Thickness(15, 5, 0, 0);
            editTitleBox.Width = 150;
            editTitleBox.Padding = new Thickness(2);
            editTitleBox.FontSize = 15;
            editTitleBox.VerticalAlignment = VerticalAlignment.Top;
            editTitleBox.HorizontalAlignment = HorizontalAlignment.Left;
            editTitleBox.SetResourceReference(FrameworkElement.StyleProperty, "TextBox_Modif");
            editTitleBox.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
            editTitleBox.SetResourceReference(Control.BorderBrushProperty, "Couleur_Border_Textbox");
            editTitleBox.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Principal");
            System.Windows.Controls.Panel.SetZIndex(editTitleBox, 999);
            canvas.Children.Add(editTitleBox);

            // A double-click on the title switches to edit mode only with the "List_Modifier"
            // right. Focus and select-all are posted at Input priority so they run after the
            // visibility change has been processed, which lets the newly shown box take the focus.
            label.MouseDoubleClick += (s, e) => { 
                if (!peutModifier) return;
                label.Visibility = Visibility.Collapsed;
                editTitleBox.Text = label.Content.ToString();
                editTitleBox.Visibility = Visibility.Visible;
                Dispatcher.BeginInvoke(new Action(() => {
                    editTitleBox.Focus();
                    editTitleBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            };

            // Leaves edit mode and saves only a non-blank title, in both the label and the
            // configuration; a blank or whitespace entry keeps the old title and is not stored.
            RoutedEventHandler saveTitle = (s, e) => {
                editTitleBox.Visibility = Visibility.Collapsed;
                label.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(editTitleBox.Text))
                {
                    label.Content = editTitleBox.Text;
                    _configService.MettreAJourAttribut(config.Name, "Titre", editTitleBox.Text);
                }
            };

            editTitleBox.LostFocus += saveTitle;
            // Enter saves through the same handler as losing focus; Escape only restores the label
            // and does not call MettreAJourAttribut.
            editTitleBox.KeyDown += (s, e) => {
                if (e.Key == Key.Enter) saveTitle(s, e);
                else if (e.Key == Key.Escape) {
                    editTitleBox.Visibility = Visibility.Collapsed;
                    label.Visibility = Visibility.Visible;
                }
            };

            Button bouttonSup = new Button();
            bouttonSup.Name = $"BouttonSup{nbListe}";
            creationDuBoutton(bouttonSup);
            // Highest z-index on the card so the delete button stays clickable above the title and
            // edit box (999).
            System.Windows.Controls.Panel.SetZIndex(bouttonSup, 1000);

            Border borderBtnFermer = new Border();
            // The wrapper is named "BorderBouttonSup" + suffix; the manual-mode code relies on
            // that prefix to keep the delete button enabled.
            borderBtnFermer.Name = "Border" + bouttonSup.Name;
            CreationDuBorderButtonFermer(borderBtnFermer);
            borderBtnFermer.Child = bouttonSup;
            canvas.Children.Add(borderBtnFermer);
            // Without the delete right the whole wrapper, and so the delete button, is hidden.
            borderBtnFermer.Visibility = peutSupprimer ? Visibility.Visible : Visibility.Collapsed;

            ComboBox comboBox = new ComboBox();
            comboBox.Name = $"ComboBox{nbListe}";
            creationComboBox(comboBox);
            comboBox.IsEnabled = peutModifier;
            // "NaN" marks a column that was never chosen. The stored number is a combo box index
            // that counts the disabled placeholder at index 0, so "1" selects the first header.
            // The SelectionChanged handler is already attached by creationComboBox, so this
            // assignment also writes the same index back through MettreAJourAttribut.
            if (config.Colonne != "NaN" && int.TryParse(config.Colonne, out int colInt))
            {
                comboBox.SelectedIndex = colInt;
            }

            Border borderCombobox = new Border();
            borderCombobox.Name = $"BorderComboBox{nbListe}";
            CreationDuBorderComboBox(borderCombobox);
            borderCombobox.Child = comboBox;
            canvas.Children.Add(borderCombobox);

            // The five toggles below follow one pattern: only the stored value "Oui" shows them as
            // checked, their name prefix tells chekBox_Click which attribute to store, and they
            // are disabled without the modify right.
            CheckBox checkBoxDoublon = new CheckBox();
            checkBoxDoublon.Name = $"checkBoxDoublon{nbListe}";
            checkBoxDoublon.Content =_lang.GetFromPage("Liste", "cb_Liste_1");
            checkBoxDoublon.Margin = new Thickness(20, 100, 10, 0);
            creationCheckBox(checkBoxDoublon);
            checkBoxDoublon.IsChecked = (config.Doublon == "Oui");
            checkBoxDoublon.IsEnabled = peutModifier;
            canvas.Children.Add(checkBoxDoublon);

            CheckBox chexBoxLike = new CheckBox();
            chexBoxLike.Name = $"chexBoxLike{nbListe}";
            chexBoxLike.Content =_lang.GetFromPage("Liste", "cb_Liste_5");
            chexBoxLike.Margin = new Thickness(20, 130, 10, 0);
            creationCheckBox(chexBoxLike);
            chexBoxLike.IsChecked = (config.Like == "Oui");
            chexBoxLike.IsEnabled = peutModifier;
            canvas.Children.Add(chexBoxLike);

            CheckBox checkBoxTrier = new CheckBox();
            checkBoxTrier.Name = $"checkBoxOrder{nbListe}";
            checkBoxTrier.Content =_lang.GetFromPage("Liste", "cb_Liste_2");
            checkBoxTrier.Margin = new Thickness(20, 160, 10, 0);
            creationCheckBox(checkBoxTrier);
            checkBoxTrier.IsChecked = (config.Trier == "Oui");
            checkBoxTrier.IsEnabled = peutModifier;
            canvas.Children.Add(checkBoxTrier);

            CheckBox chexBoxRemplit = new CheckBox();
            chexBoxRemplit.Name = $"chexBoxRemplit{nbListe}";
            chexBoxRemplit.Content =_lang.GetFromPage("Liste", "cb_Liste_3");
            chexBoxRemplit.Margin = new Thickness(20, 190, 10, 0);
            creationCheckBox(chexBoxRemplit);
            chexBoxRemplit.IsChecked = (config.Remplit == "Oui");
            chexBoxRemplit.IsEnabled = peutModifier;
            canvas.Children.Add(chexBoxRemplit);

            CheckBox chexBoxManuel = new CheckBox();
            chexBoxManuel.Name = $"chexBoxManuel{nbListe}";
            chexBoxManuel.Content =_lang.GetFromPage("Liste", "cb_Liste_4");
            chexBoxManuel.Margin = new Thickness(20, 220, 10, 0);
            creationCheckBox(chexBoxManuel);
            chexBoxManuel.IsChecked = (config.Manuel == "Oui");
            chexBoxManuel.IsEnabled = peutModifier;
            canvas.Children.Add(chexBoxManuel);

            // With the fill option the card grows from 280 to 440 px to fit a 150 px list box at
            // offset 260. The column combo box is then swapped for an entry row of the same size
            // and position, holding a text box with add and remove buttons, and the stored items
            // are loaded into the list box.
            if (config.Remplit == "Oui")
            {
                boderListe.Height = 440;
                ListBox listBox = new ListBox();
                listBox.Name = $"listBox{nbListe}";
                listBox.Height = 150;
                listBox.Width = 230;
                listBox.Margin = new Thickness(20, 260, 20, 10);
                listBox.SetResourceReference(Control.BackgroundProperty, "Couleur_BackGround_White");
                listBox.SetResourceReference(Control.BorderBrushProperty, "Couleur_Brush_Border");
                listBox.SetResourceReference(Control.ForegroundProperty, "TextMainDark");
                listBox.IsEnabled = peutModifier;
                canvas.Children.Add(listBox);
                // Lets the Delete key remove the selected value; see ListBox_PreviewKeyDown.
                listBox.PreviewKeyDown += ListBox_PreviewKeyDown;

                Grid pnlButtonsListBox = new Grid();
                // The grid copies the combo box wrapper's size and margin so it takes exactly the
                // same place (230 × 32 at 20, 50).
                pnlButtonsListBox.Width = borderCombobox.Width;
                pnlButtonsListBox.Height = borderCombobox.Height;
                pnlButtonsListBox.Margin = borderCombobox.Margin;

                // A star column for the text box and two auto columns, so the buttons keep their
                // own width and the text box takes the rest.
                pnlButtonsListBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pnlButtonsListBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                pnlButtonsListBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBox editTextValeur = new TextBox();
                editTextValeur.Name = comboBox.Name; 
                editTextValeur.SetResourceReference(FrameworkElement.StyleProperty, "TextBox_Modif");
                editTextValeur.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
                editTextValeur.SetResourceReference(Control.BorderBrushProperty, "Couleur_Border_Textbox");
                editTextValeur.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Noir");
                editTextValeur.FontSize = 15;
                editTextValeur.SetResourceReference(Control.FontFamilyProperty, "Fredoka");
                editTextValeur.Padding = new Thickness(2);
                editTextValeur.IsEnabled = peutModifier;
                Grid.SetColumn(editTextValeur, 0);

                Button boutonAdd = new Button();
                boutonAdd.Content = "\uE147";
                boutonAdd.SetResourceReference(Control.FontFamilyProperty, "Material_Symbols_Outlined");
                boutonAdd.FontSize = 18;
                boutonAdd.Margin = new Thickness(5, 0, 0, 0);
                boutonAdd.Padding = new Thickness(5, 0, 5, 0);
                boutonAdd.SetResourceReference(FrameworkElement.StyleProperty, "ButtonStyleHover");
                boutonAdd.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
                boutonAdd.SetResourceReference(Control.BorderBrushProperty, "Couleur_Border_Textbox");
                boutonAdd.SetResourceReference(Control.ForegroundProperty, "Couleur_Icon_Liste");
                boutonAdd.Visibility = peutModifier ? Visibility.Visible : Visibility.Collapsed;
                Grid.SetColumn(boutonAdd, 1);

                Button boutonRm = new Button();
                boutonRm.Content = "\uE872";
                boutonRm.SetResourceReference(Control.FontFamilyProperty, "Material_Symbols_Outlined");
                boutonRm.FontSize = 18;
                boutonRm.Margin = new Thickness(5, 0, 0, 0);
                boutonRm.Padding = new Thickness(5, 0, 5, 0);
                boutonRm.SetResourceReference(FrameworkElement.StyleProperty, "ButtonStyleHover");
                boutonRm.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
                boutonRm.SetResourceReference(Control.BorderBrushProperty, "Couleur_Border_Textbox");
                boutonRm.SetResourceReference(Control.ForegroundProperty, "Couleur_Icon_Liste");
                boutonRm.Visibility = peutModifier ? Visibility.Visible : Visibility.Collapsed;
                Grid.SetColumn(boutonRm, 2);

                // Both buttons act on config.Name as captured when the card was built, not on a
                // name taken from the controls.
                boutonAdd.Click += (s, e) => AjouterValeurListe(editTextValeur, listBox, config.Name);
                boutonRm.Click += (s, e) => SupprimerValeurListe(listBox, config.Name);

                // Enter adds the typed value; marking the key as handled stops the text box from
                // processing the Enter any further.
                editTextValeur.PreviewKeyDown += (s, e) => { 
                    if (e.Key == Key.Enter) {
                        AjouterValeurListe(editTextValeur, listBox, config.Name);
                        e.Handled = true; 
                    }
                };

                pnlButtonsListBox.Children.Add(editTextValeur);
                pnlButtonsListBox.Children.Add(boutonAdd);
                pnlButtonsListBox.Children.Add(boutonRm);

                // The combo box was still created and configured above; only its wrapper leaves
                // the canvas, so the card shows no column picker in fill mode.
                canvas.Children.Remove(borderCombobox);
                canvas.Children.Add(pnlButtonsListBox);

                foreach (var item in config.Items)
                {
                    listBox.Items.Add(item);
                }
            }
            
            // In manual mode every control on the card is disabled except the manual toggle itself
            // and the delete button wrapper, which includes the title label and the value list
            // built just above.
            if (config.Manuel == "Oui")
            {
                foreach(UIElement child in canvas.Children)
                {
                    bool isBtnFermer = child is Border cb && cb.Name != null && cb.Name.StartsWith("BorderBouttonSup");
                    if (child != chexBoxManuel && !isBtnFermer)
                    {
                        child.IsEnabled = false; 
                    }
                }
            }
        }

        /// <summary>
        /// Blank or whitespace input is ignored. Otherwise the value is stored first and then shown
        /// in the list box, and the text box is cleared for the next entry; the method itself does
        /// not check for duplicates.
        /// </summary>
        private void AjouterValeurListe(TextBox textBox, ListBox listBox, string nameList)
        {
            if (!string.IsNullOrWhiteSpace(textBox.Text))
            {
                _configService.AjouterItemAListe(nameList, textBox.Text);
                listBox.Items.Add(textBox.Text);
                textBox.Text = "";
            }
        }

        /// <summary>
        /// Does nothing without a selection. Otherwise the selected value is removed from the
        /// configuration by its text, then from the list box.
        /// </summary>
        private void SupprimerValeurListe(ListBox listBox, string nameList)
        {
            if (listBox.SelectedItem != null)
            {
                _configService.SupprimerItemDeListe(nameList, listBox.SelectedItem.ToString() ?? "");
                listBox.Items.Remove(listBox.SelectedItem);
            }
        }

        /// <summary>
        /// Default card look: 270 × 280 px with rounded corners and a soft drop shadow;
        /// GenererBlocUiListe raises the height to 440 for lists in fill mode.
        /// </summary>
        public void creationDuBorder(Border border)
        {
            border.SetResourceReference(Border.BackgroundProperty, "Couleur_BackGround_White");
            border.SetResourceReference(Border.BorderBrushProperty, "Couleur_Brush_Border");
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(8);
            border.Margin = new Thickness(10, 10, 20, 20);
            border.Width = 270;
            border.Height = 280;
            border.VerticalAlignment = VerticalAlignment.Top;
            System.Windows.Controls.Panel.SetZIndex(border, 1);
            border.Effect = new System.Windows.Media.Effects.DropShadowEffect{ ShadowDepth = 2, Direction = 270, Color = Colors.Black, Opacity = 0.1, BlurRadius = 8 };
        }
        public void CreationDuBorderComboBox(Border border)
        {
            border.SetResourceReference(Border.BackgroundProperty, "Couleur_Transparent");
            border.CornerRadius = new CornerRadius(5);
            border.Margin = new Thickness(20, 50, 20, 0);
            border.Width = 230;
            border.Height = 32;
        }
        /// <summary>
        /// The left margin of 235 on a 270 px card, with a 28 px width, puts the delete button's
        /// right edge at 263 px, just inside the card's right side.
        /// </summary>
        public void CreationDuBorderButtonFermer(Border border)
        {
            border.SetResourceReference(Border.BackgroundProperty, "Couleur_Transparent");
            border.CornerRadius = new CornerRadius(4);
            border.Margin = new Thickness(235, 5, 0, 0);
            border.Width = 28;
            border.Height = 28;
        }
        /// <summary>
        /// A blank title falls back to a localized caption followed by the current nbListe, so an
        /// untitled third card shows that caption with " 3"; this fallback is only displayed and is
        /// not saved.
        /// </summary>
        public void creationDuLabel(Label label, string titre)
        {
            label.Content = !string.IsNullOrWhiteSpace(titre) ? titre : $"{_lang.GetFromPage("Modification", "liste_CSV_Variable")} {nbListe}";
            label.FontSize = 18;
            label.FontWeight = FontWeights.SemiBold;
            label.SetResourceReference(Control.ForegroundProperty, "TextMainDark");
            label.SetResourceReference(Control.BackgroundProperty, "Couleur_Transparent");
            label.SetResourceReference(Control.FontFamilyProperty, "Afacad");
            label.Margin = new Thickness(15, 5, 0, 0);
            label.Cursor = Cursors.IBeam;
            System.Windows.Controls.Panel.SetZIndex(label, 999);
        }
        /// <summary>
        /// Every delete button is wired to bouttonSup_Click, which finds its list from the button's
        /// name.
        /// </summary>
        public void creationDuBoutton(Button button)
        {
            button.Content = "\uE872";
            button.FontSize = 18;
            button.SetResourceReference(Control.FontFamilyProperty, "Material_Symbols_Outlined");
            button.SetResourceReference(FrameworkElement.StyleProperty, "ButtonStyleHover");
            button.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
            button.SetResourceReference(Control.BorderBrushProperty, "Couleur_Border_Textbox");
            button.SetResourceReference(Control.ForegroundProperty, "Red600");
            button.Cursor = Cursors.Hand;
            button.Click += new RoutedEventHandler(this.bouttonSup_Click);
        }
        /// <summary>
        /// All five toggles share chekBox_Click, which tells them apart by their name prefix.
        /// </summary>
        public void creationCheckBox(CheckBox checkBox)
        {
            checkBox.SetResourceReference(FrameworkElement.StyleProperty, "SwitchButtonStyle");
            checkBox.SetResourceReference(Control.ForegroundProperty, "TextMainDark");
            checkBox.SetResourceReference(Control.FontFamilyProperty, "Afacad");
            checkBox.FontSize = 13;
            checkBox.HorizontalAlignment = HorizontalAlignment.Left;
            checkBox.VerticalAlignment = VerticalAlignment.Top;
            checkBox.Click += new RoutedEventHandler(this.chekBox_Click);
        }
        /// <summary>
        /// Sets up an editable column picker. Its item template is parsed from a XAML string at run
        /// time so the item text uses the dynamic resource Couleur_Texte_White. A disabled
        /// placeholder is added as item 0, so headers begin at index 1, and the SelectionChanged
        /// handler is attached only after all items are loaded.
        /// </summary>
        public void creationComboBox(ComboBox comboBox)
        {
            comboBox.HorizontalAlignment = HorizontalAlignment.Center;
            comboBox.VerticalAlignment = VerticalAlignment.Center;
            comboBox.Width = 230;
            comboBox.Padding = new Thickness(5);
            comboBox.SetResourceReference(FrameworkElement.StyleProperty, "ComboBoxStyle");
            comboBox.SetResourceReference(Control.ForegroundProperty, "Couleur_Icon_Liste");
            comboBox.SetResourceReference(Control.BackgroundProperty, "Couleur_BackGround_White");
            comboBox.SetResourceReference(Control.BorderBrushProperty, "Couleur_Border_Textbox");
            comboBox.IsEditable = true;
            comboBox.StaysOpenOnEdit = true;
            comboBox.FontSize = 15;
            comboBox.Focusable = true;
            System.Windows.Controls.Panel.SetZIndex(comboBox, 99);

            string xamlDataTemplate = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
    <TextBlock Text=""{Binding}"" Foreground=""{DynamicResource Couleur_Texte_White}"" />
</DataTemplate>";
            comboBox.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(xamlDataTemplate);

            ComboBoxItem placeholderItem = new ComboBoxItem 
            { 
                Content =  _lang.GetFromPage("Liste", "choix_colonne"), 
                IsEnabled = false 
            };
            comboBox.Items.Add(placeholderItem);
            chargerComboBox(comboBox);
            comboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.comboBox_SelectionChanged);
        }

        /// <summary>
        /// Appends the Excel headers after the placeholder. It runs once per card, so while the
        /// Excel service is in an error state the message appears once for each card built, and
        /// that card gets no headers.
        /// </summary>
        public void chargerComboBox(ComboBox combobox)
        {
            if (_excelService.PossedeErreur)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex"), _excelService.DernierMessageErreur ?? "Erreur inattendue", "erreur", this);
                return;
            }

            var entetes = _excelService.ObtenirListeEntetes();
            foreach (string a in entetes)
            {
                combobox.Items.Add(a);
            }
        }

        /// <summary>
        /// Checks the right again, since the button could be reached while hidden, and refuses a
        /// ninth card: the limit counts Border children of the panel.
        /// </summary>
        private void bt_ajouter_Click(object sender, RoutedEventArgs e)
        {
            if (!UtilisateurManager.PeutFaire("List_Ajouter")) return;

            if (CompterCartesDansWrapPanel() >= 8)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "attention"), _lang.GetFromPage("Message_Erreur_Liste", "3"), "attention", this);
                return;
            }
            // The counter goes up before the service call so the new list is created with the next
            // suffix; with three cards shown, nbListe goes from 3 to 4 and the service gets 4.
            nbListe++;

            var nouvelleConfig = _configService.AjouterNouvelleListe(nbListe);
            if (_configService.PossedeErreur)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), _configService.DernierMessageErreur, "erreur", this);
                return;
            }

            // The card is built only when the service returns a configuration, and it is appended
            // at the end of the panel without a rebuild.
            if (nouvelleConfig != null)
            {
                GenererBlocUiListe(nouvelleConfig);
            }
        }

        /// <summary>
        /// Deletes the list behind a card's delete button, first from the configuration and then
        /// from the panel.
        /// </summary>
        private void bouttonSup_Click(object sender, RoutedEventArgs e)
        {
            if (!UtilisateurManager.PeutFaire("List_Supprimer")) return;

            if (sender is Button button && button.Name != null)
            {
                // The list name comes from the button name, for example "BouttonSup4" gives
                // "Liste4".
                string listName = "Liste" + button.Name.Replace("BouttonSup", "");

                _configService.SupprimerListe(listName);

                // If the service reports an error, the card stays on screen and nothing is
                // reordered.
                if (_configService.PossedeErreur)
                {
                     W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), _configService.DernierMessageErreur, "erreur", this);
                     return;
                }

                // The button sits in a wrapper Border inside the card's Canvas inside the card
                // Border; this chain finds the card to remove. The reorder step then stores the
                // order of the remaining cards and rebuilds them, so after deleting the second of
                // three cards the survivors "Liste1" and "Liste3" come back as suffixes 1 and 2.
                if (button.Parent is Border borderBouton && borderBouton.Parent is Canvas canvas && canvas.Parent is Border borderMain)
                {
                    wrap_ajoutListe.Children.Remove(borderMain);
                    ReordonnerConfigDepuisUI();
                }
            }
        }

        /// <summary>
        /// Stores one toggle of a card and, for the manual and fill toggles, rebuilds every card.
        /// </summary>
        private void chekBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.Name != null)
            {
                // Removes whichever of the five prefixes is present to leave the suffix, so
                // "chexBoxLike3" gives "3" and the list name "Liste3".
                string nameIndex = checkBox.Name.Replace("checkBoxDoublon", "").Replace("checkBoxOrder", "").Replace("chexBoxRemplit", "").Replace("chexBoxManuel", "").Replace("chexBoxLike", "");
                string listName = "Liste" + nameIndex;

                // Checked is stored as "Oui" and unchecked as "NaN", the same values
                // GenererBlocUiListe reads back.
                string valeurBool = (checkBox.IsChecked == true) ? "Oui" : "NaN";
                string attributName = "";

                if (checkBox.Name.StartsWith("checkBoxDoublon")) attributName = "Doublon";
                else if (checkBox.Name.StartsWith("checkBoxOrder")) attributName = "Trier";
                else if (checkBox.Name.StartsWith("chexBoxRemplit")) attributName = "Remplit";
                else if (checkBox.Name.StartsWith("chexBoxManuel")) attributName = "Manuel";
                else if (checkBox.Name.StartsWith("chexBoxLike")) attributName = "Like";

                if (!string.IsNullOrEmpty(attributName))
                {
                    _configService.MettreAJourAttribut(listName, attributName, valeurBool);
                }

                if (checkBox.Parent is Canvas canvasEnfant && canvasEnfant.Parent is Border borderMain)
                {
                    if (checkBox.Name.StartsWith("chexBoxManuel"))
                    {
                        // Turning manual mode on disables every control except this toggle, the
                        // delete button and the title controls. Any other checked toggle is
                        // unchecked, and because setting IsChecked from code raises no Click
                        // event, its attribute is written as "NaN" here directly.
                        if (checkBox.IsChecked == true)
                        {
                            foreach (UIElement child in canvasEnfant.Children)
                            {
                                bool isBoutonFermer = child is Border cb && cb.Name != null && cb.Name.StartsWith("BorderBouttonSup");
                                bool isTitle = child is Label || (child is TextBox txt && txt.Name.StartsWith("EditTitle"));
                                if (child != checkBox && !isBoutonFermer && !isTitle)
                                {
                                    child.IsEnabled = false;

                                    if (child is CheckBox autreCheckBox && autreCheckBox.IsChecked == true)
                                    {
                                        autreCheckBox.IsChecked = false;
                                        string otherAttributName = "";

                                        if (autreCheckBox.Name.StartsWith("checkBoxDoublon")) otherAttributName = "Doublon";
                                        else if (autreCheckBox.Name.StartsWith("checkBoxOrder")) otherAttributName = "Trier";
                                        else if (autreCheckBox.Name.StartsWith("chexBoxRemplit")) otherAttributName = "Remplit";
                                        else if (autreCheckBox.Name.StartsWith("chexBoxLike")) otherAttributName = "Like";

                                        if (!string.IsNullOrEmpty(otherAttributName))
                                        {
                                            _configService.MettreAJourAttribut(listName, otherAttributName, "NaN");
                                        }

                                        // Clearing the fill option shrinks the card back to its
                                        // default height.
                                        if (otherAttributName == "Remplit")
                                        {
                                            borderMain.Height = 280;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (var o in canvasEnfant.Children) ((UIElement)o).IsEnabled = true;
                        }

                        // The panel is rebuilt from the configuration after a manual toggle in
                        // either direction, so the disabled or enabled state that is finally shown
                        // comes from GenererBlocUiListe and not from the loops above.
                        wrap_ajoutListe.Children.Clear();
                        nbListe = 0;
                        gestionDuFichierConfig();
                    }

                    // The height set here is replaced at once by the rebuild below; the rebuilt
                    // card's height comes from GenererBlocUiListe: 440 with the fill option and
                    // 280 without.
                    if (checkBox.Name.StartsWith("chexBoxRemplit"))
                    {
                        if (checkBox.IsChecked == true)
                        {
                            borderMain.Height = 440;
                        }
                        else
                        {
                            borderMain.Height = 280;
                        }
                        wrap_ajoutListe.Children.Clear();
                        nbListe = 0;
                        gestionDuFichierConfig();
                    }
                }
            }
        }

        /// <summary>
        /// Stores the selected combo box index, which counts the placeholder, so choosing the first
        /// header stores "1". Text typed in the editable box that matches no item leaves the index
        /// at -1 and nothing is stored.
        /// </summary>
        private void comboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedIndex != -1 && comboBox.Name != null)
            {
                // "ComboBox2" gives "Liste2".
                string listName = "Liste" + comboBox.Name.Replace("ComboBox", "");
                
                _configService.MettreAJourAttribut(listName, "Colonne", comboBox.SelectedIndex.ToString());
            }
        }

        /// <summary>
        /// The preview event reaches this handler before the ListBox reacts to the key. Delete
        /// removes the selected value, with the list name taken from the parent canvas name, so
        /// "Canvas2" gives "Liste2".
        /// </summary>
        private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                if (sender is ListBox listBox && listBox.SelectedItem != null)
                {
                    if (listBox.Parent is Canvas canvas && canvas.Name != null)
                    {
                        string listName = "Liste" + canvas.Name.Replace("Canvas", "");
                        SupprimerValeurListe(listBox, listName);
                    }
                }
            }
        }

        /// <summary>
        /// Counts only Border children of the panel, which are the cards; it returns 0 when the
        /// panel does not exist.
        /// </summary>
        public int CompterCartesDansWrapPanel()
        {
            if (wrap_ajoutListe == null) return 0;
            return wrap_ajoutListe.Children.OfType<Border>().Count();
        }

        /// <summary>
        /// The preview event records the press time even when a child control on the card handles
        /// the click itself.
        /// </summary>
        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) 
        {
            debutAppui = DateTime.Now;
        }

        /// <summary>
        /// A drag starts only with the modify right, the left button held, and at least 600 ms
        /// since the last press: a move 400 ms after pressing does nothing, while one at 700 ms
        /// starts the drag. DoDragDrop blocks until the drop ends, so the card is dimmed to 0.5
        /// only during the drag. The card itself is the drag data.
        /// </summary>
        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            if (!UtilisateurManager.PeutFaire("List_Modifier")) return;
            if (debutAppui.AddMilliseconds(600) < DateTime.Now && e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender is Border border)
                {
                    draggedBorder = border;
                    border.Opacity = 0.5;
                    DragDrop.DoDragDrop(border, border, DragDropEffects.Move);
                    border.Opacity = 1;
                }
            }
        }

        /// <summary>
        /// Highlights a possible drop target with a thicker border, but not the card that is being
        /// dragged.
        /// </summary>
        private void Border_DragEnter(object sender, DragEventArgs e)
        {
            if (sender is Border targetBorder && targetBorder != draggedBorder)
            {
                targetBorder.SetResourceReference(Border.BorderBrushProperty, "Indigo600");
                targetBorder.BorderThickness = new Thickness(2);
            }
        }

        /// <summary>
        /// Restores the normal one-pixel border when the drag leaves a card.
        /// </summary>
        private void Border_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Border targetBorder)
            {
                targetBorder.SetResourceReference(Border.BorderBrushProperty, "Couleur_Brush_Border");
                targetBorder.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Moves the dropped card to the target's place: it is removed, then inserted at the index
        /// the target had before the removal. With [A, B, C], dropping A on C gives [B, C, A], and
        /// dropping C on A gives [C, A, B]. Dropping a card on itself changes nothing.
        /// </summary>
        private void Border_Drop(object sender, DragEventArgs e)
        {
            if (sender is Border targetBorder)
            {
                Border? droppedData = e.Data.GetData(typeof(Border)) as Border;
                if (droppedData != null && targetBorder != droppedData)
                {
                    int targetIndex = wrap_ajoutListe.Children.IndexOf(targetBorder);
                    int droppedIndex = wrap_ajoutListe.Children.IndexOf(droppedData);

                    wrap_ajoutListe.Children.Remove(droppedData);
                    wrap_ajoutListe.Children.Insert(targetIndex, droppedData);
                    
                    ReordonnerConfigDepuisUI();
                }

                // Resets the highlight that DragEnter put on the target.
                if (sender is Border target)
                {
                    target.SetResourceReference(Border.BorderBrushProperty, "Couleur_Brush_Border");
                    target.BorderThickness = new Thickness(1);
                }
            }
        }
        /// <summary>
        /// Stores the on-screen order as the new list order and then rebuilds all cards, so
        /// suffixes run from 1 again in the new order. Each list name comes from the first Label on
        /// a card ("ListeLabel3" gives "Liste3"), and every panel child is cast to Border, as each
        /// card built here is.
        /// </summary>
        private void ReordonnerConfigDepuisUI()
        {
            var listeOrdreNoms = new List<string>();

            foreach (Border b in wrap_ajoutListe.Children)
            {
                if (b.Child is Canvas c)
                {
                    var lab = c.Children.OfType<Label>().FirstOrDefault();
                    if (lab != null && lab.Name != null)
                    {
                        string idx = lab.Name.Replace("ListeLabel", "");
                        listeOrdreNoms.Add("Liste" + idx);
                    }
                }
            }

            _configService.ReordonnerListes(listeOrdreNoms);
            wrap_ajoutListe.Children.Clear();
            nbListe = 0;
            gestionDuFichierConfig();
        }

        /// <summary>
        /// Export is refused without the right; the dialog opens on the desktop, and the result is
        /// reported in a message that includes the service's error text on failure.
        /// </summary>
        private void bt_export_Click(object sender, RoutedEventArgs e)
        {
            if (!UtilisateurManager.PeutFaire("List_ExportImport")) return;

            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = _lang.GetFromPage("Liste", "import_config_filtre"), 
                InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            
            if (saveFileDialog.ShowDialog() == true)
            {
                if (_configService.ExporterConfig(saveFileDialog.FileName))
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "info"), _lang.GetFromPage("Message_Info_Liste", "1"), "info", this);
                }
                else
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), _lang.GetFromPage("Message_Erreur_Liste", "10") + " " + _configService.DernierMessageErreur, "erreur", this);
                }
            }
        }
        
        /// <summary>
        /// After a successful import a new window is opened and this one is closed, so new services
        /// load the imported configuration and every card is rebuilt from it; on failure this
        /// window stays as it was.
        /// </summary>
        private void bt_import_Click(object sender, RoutedEventArgs e)
        {
            if (!UtilisateurManager.PeutFaire("List_ExportImport")) return;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = _lang.GetFromPage("Liste", "import_config_filtre"), 
                InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            
            if (openFileDialog.ShowDialog() == true)
            {
                if (_configService.ImporterConfig(openFileDialog.FileName))
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "succes"), _lang.GetFromPage("Message_Info_Liste", "2"), "info", this);
                    var nouvelleFenetre = new W_ListeParametre();
                    nouvelleFenetre.Show();
                    this.Close();
                }
                else
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue"), _lang.GetFromPage("Message_Erreur_Liste", "13") + " " + _configService.DernierMessageErreur, "erreur", this);
                }
            }
        }
        /// <summary>
        /// Moves the window when its custom title bar is dragged, using the window that hosts this
        /// page.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            gf.Bouger_TitleBar(sender, e, System.Windows.Window.GetWindow(this));
        }
    }
}
