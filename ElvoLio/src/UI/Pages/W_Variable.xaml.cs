/*
 * Edits the variable slots of one element on the canvas: a text box, a code image or an RFID
 * element, found as a sibling inside the grid passed to the constructor. Each slot is a
 * MultiVariable that holds a slot number and a variable id, and each editor page writes one
 * association of its kind into AssociationManager's collections under that id. Writes go through
 * updateMultiVariable, which first drops whatever the id held before. Event handlers are detached
 * while controls are filled in code, and _isUpdating keeps list changes made in code from
 * reloading a page. On close, empty slots are dropped, the rest are renumbered, and one undo step
 * is recorded.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using static ElvoLio.Controleur.Variables.AssociationManager;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Gestion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using System.IO.Ports;
using System.Management;

namespace ElvoLio.UI.Pages
{
    public partial class W_Variable : Window
    {
        /// <summary>
        /// The property reads LanguageManager.Instance on each access, so every lookup goes to the
        /// current instance rather than one captured when the window opened.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;
        /// <summary>
        /// Fills every visible label, tooltip and combo item caption from the language tables. The
        /// constructor calls it once and subscribes it to LanguageChanged, so it runs again
        /// whenever the language is switched while the window is open.
        /// </summary>
        private void Traduction_du_Main()
        {
            this.Title = _lang.GetFromPage("Modification", "titre_Page");
            lb_Titre.Text = _lang.GetFromPage("Modification", "titre_Page");
            dp_Date.Tag = _lang.GetFromPage("Calendrier", "selectionner_date");

            titre_Menu.Text = _lang.GetFromPage("Modification", "titre_Menu");

            text_Variable.Text = _lang.GetFromPage("Modification", "Menu_titre_4");
            text_CSV.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_8");
            text_Date.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_9");
            text_Fixe.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_10");
            text_Lien.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_11");
            text_Serie.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_12");
            text_Numero.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_13");
            text_RS232.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_14");
            text_Scan.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_15");

            titre_Variable.Text = _lang.GetFromPage("Modification", "titre_Variable");
            cb_variable.Content = _lang.GetFromPage("Modification", "cb_Variable");
            info_Variable.Text = _lang.GetFromPage("Modification", "info_Variable");

            tb_Multi_Variable.Text = _lang.GetFromPage("Modification", "tx_tableau_Variable");
            bt_PlusVariable.ToolTip = _lang.GetFromPage("Modification", "bt_add_info_Variable");
            bt_MoinVariable.ToolTip = _lang.GetFromPage("Modification", "bt_del_info_Variable");

            tb_titre_CSV.Text = _lang.GetFromPage("Modification", "titre_CSV_Variable");
            tb_Fichier_CSV.Text = _lang.GetFromPage("Modification", "fichier_CSV_Variable");
            tb_liste_Manuelle.Text = _lang.GetFromPage("Modification", "manuel_CSV_Variable");


            // Only a few lookups here have a literal fallback with ??. If this key is missing the
            // tab reads "Ethernet", while the other entries receive whatever the lookup returns.
            text_Ethernet.Text = _lang.GetFromPage("Modification", "Sousmenu_titre_20") ?? "Ethernet";

            tb_Date.Text = _lang.GetFromPage("Modification", "titre_Date_Variable");
            cb_dateTexte.Content = _lang.GetFromPage("Modification", "info_texte_Date_Variable");
            cb_dateJour.Content = _lang.GetFromPage("Modification", "info_auto_Variable");
            tb_date_fixe.Text = _lang.GetFromPage("Modification", "info_manu_Variable");
            cb_dateAjouterListe.Content = _lang.GetFromPage("Modification", "info_datefusion_liste_cb_Variable");
            cb_dateAjouterCsv.Content = _lang.GetFromPage("Modification", "info_datefusion_auto_cb_Variable");
            tb_fusion_fixe.Text = _lang.GetFromPage("Modification", "info_datefusion_manuel_Variable");


            tb_serie.Text = _lang.GetFromPage("Modification", "titre_Serie_Variable");
            tb_serie_csv.Text = _lang.GetFromPage("Modification", "colonne_Serie_Variable");
            tb_serie_dep.Text = _lang.GetFromPage("Modification", "definir_Serie_Variable");
            tb_serie_incre.Text = _lang.GetFromPage("Modification", "Incrementation_Serie_Variable");

            tb_lien.Text = _lang.GetFromPage("Modification", "titre_Lien_Variable");
            tb_lien_choix.Text = _lang.GetFromPage("Modification", "choix_Lien_Variable");

            tb_fixe.Text = _lang.GetFromPage("Modification", "titre_Fixe_Variable");
            tb_texte_fixe.Text = _lang.GetFromPage("Modification", "choix_Fixe_Variable");

            tb_numero.Text = _lang.GetFromPage("Modification", "titre_Num_Variable");
            tb_numero_dep.Text = _lang.GetFromPage("Modification", "dep_Num_Variable");
            tb_numero_courrante.Text = _lang.GetFromPage("Modification", "cou_Num_Variable");
            tb_numero_limite.Text = _lang.GetFromPage("Modification", "lim_Num_Variable");
            tb_numero_incrementation.Text = _lang.GetFromPage("Modification", "inc_Num_Variable");
            tb_numero_repetition.Text = _lang.GetFromPage("Modification", "rep_Num_Variable");
            tb_numero_zero.Text = _lang.GetFromPage("Modification", "zero_Num_Variable");

            tb_rs232.Text = _lang.GetFromPage("Modification", "titre_RS232_Variable");
            tb_rs232_com.Text = _lang.GetFromPage("Modification", "com_RS232_Variable");
            tb_rs232_bit_donnees.Text = _lang.GetFromPage("Modification", "bit_RS232_Variable");
            tb_rs232_flux.Text = _lang.GetFromPage("Modification", "flux_RS232_Variable");
            tb_rs232_bauds.Text = _lang.GetFromPage("Modification", "debit_RS232_Variable");
            tb_rs232_arret.Text = _lang.GetFromPage("Modification", "arret_RS232_Variable");
            tb_rs232_parite.Text = _lang.GetFromPage("Modification", "parite_RS232_Variable");
            // Only the captions of these combo items are translated. Their Tags, which
            // getRs232Choix parses into Parity, StopBits and Handshake values, are not changed by
            // this method.
            iteam_1_parite.Content = _lang.GetFromPage("Modification", "aucun0_RS232_Variable");
            item_1_arret.Content = _lang.GetFromPage("Modification", "aucun_RS232_Variable");
            item_1_flux.Content = _lang.GetFromPage("Modification", "aucun_RS232_Variable");
            item_2_flux.Content = _lang.GetFromPage("Modification", "xon_RS232_Variable");
            item_3_flux.Content = _lang.GetFromPage("Modification", "rts_RS232_Variable");
            item_4_flux.Content = _lang.GetFromPage("Modification", "logi_RS232_Variable");

            tb_ethernet_titre.Text = _lang.GetFromPage("Modification", "titre_Ethernet_Variable");
            tb_eth_ip.Text = _lang.GetFromPage("Modification", "ip_Ethernet_Variable");
            tb_eth_port.Text = _lang.GetFromPage("Modification", "port_Ethernet_Variable");
            bt_ValiderEthernet.Content = _lang.GetFromPage("Modification", "bt_valider_Ethernet");

            tb_scan.Text = _lang.GetFromPage("Modification", "titre_Scan_Variable");
            cb_Scan.Content = _lang.GetFromPage("Modification", "cb_Scan_Variable");
        }
        /// <summary>
        /// Records which sibling kind the constructor found: "Text" for a text box, "Image" for a
        /// code, "Rfid" for an RFID element.
        /// </summary>
        string typeEnfant = "Text";
        Gestion_Des_Logs logs = new();
        private Dictionary<string, SerialPort> serialPorts = new Dictionary<string, SerialPort>();

        /// <summary>
        /// The element being edited. It starts as an empty FrameworkElement and is replaced by the
        /// sibling found in the constructor. Every AssociationManager call in this window is keyed
        /// by it, and so are the exclusions in chargerLesComboBox.
        /// </summary>
        FrameworkElement frameworkElement = new();
        /// <summary>
        /// Holds the grid passed to the constructor, replacing the empty one created here.
        /// updateValeur hands it to Element_Code.ModifierCode when a code's content is regenerated.
        /// </summary>
        Grid grid = new();
        Gestion_Fenetre gf = new ();
        Control_Utils utils = new();
        /// <summary>
        /// The last integer accepted in tb_incrementation. It starts at 1 and is written back into
        /// the box when non-numeric text is typed.
        /// </summary>
        private int derniereIncrementationValide = 1;
        /// <summary>
        /// While true, list_Variable_SelectionChanged returns at once and PreviewMouseMove starts
        /// no drag. It is set around list rewrites in updateMultiVariable and
        /// ReorganiserVariablesEnBase and for the whole duration of a drag.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// The list index of the slot that updateMultiVariable rewrites. Selection,
        /// bt_PlusVariable_Click and removal set it. At -1, or past the end of the list,
        /// updateMultiVariable only hands out a fresh id.
        /// </summary>
        private int lastVariableListSelect = 0;
        /// <summary>
        /// Variables of the element as they were before this window changed anything.
        /// Modification_Closed restores it or uses it as the undo target.
        /// </summary>
        private AssociationManager.SnapshotVariables _snapshotInitial;
        /// <summary>
        /// Press position relative to the window, because GetPosition(null) is used.
        /// PreviewMouseMove measures against it to decide whether a drag has started.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// The last integer accepted in tb_LigneDep. It starts at 1 and is restored when
        /// non-numeric text is typed.
        /// </summary>
        private int derniereLigneDepValide = 1;

        /// <summary>
        /// gridParent is the container of the element to edit. The three Find methods look inside
        /// it for a text box, a code or an RFID element.
        /// </summary>
        public W_Variable(Grid gridParent)
        {
            InitializeComponent();
            this.grid = gridParent;
            // The subscription is removed in OnClosed. Without that, the language manager would
            // keep a reference to this closed window and keep calling Traduction_du_Main on it.
            _lang.LanguageChanged += Traduction_du_Main;
            Traduction_du_Main();

            // All three lookups always run. The if chain below only decides which result is used.
            var textBox = Element_Texte.FindSiblingTextBox(gridParent);
            var code = Element_Code.FindSiblingCode(gridParent);
            var rfid = Element_Rfid.FindSiblingRfid(gridParent);
            // The order matters when several siblings exist: a text box wins over a code, and a
            // code wins over an RFID element.
            if (textBox != null)
            {
                typeEnfant = "Text";
                frameworkElement = textBox;
            }
            else if (code != null)
            {
                typeEnfant = "Image";
                frameworkElement = code;
            }
            else if (rfid != null)
            {
                typeEnfant = "Rfid";
                frameworkElement = rfid;
            }
            else
            {
                // Close is requested from the constructor, but execution continues to the snapshot
                // below with frameworkElement still the empty placeholder.
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex"),
                _lang.GetFromPage("Message_Erreur_Modification", "5"), "erreur", null);
                this.Close();
            }

            // The window is closed when the "Variables" feature is not allowed. Construction still
            // finishes afterwards.
            if (!Control_Utils.FonctionnaliteAutorisee("Variables"))
            {
                this.Close();
            }

            // Taken before any edit in this window. It is the state that undo returns to in
            // Modification_Closed.
            _snapshotInitial = AssociationManager.PrendreSnapshotVariables(frameworkElement);

        }

        /// <summary>
        /// Unsubscribing here pairs with the subscription made in the constructor.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _lang.LanguageChanged -= Traduction_du_Main;

            base.OnClosed(e);
        }

        /// <summary>
        /// Runs after the constructor. It fills the combos, then lists the element's saved slots
        /// and opens slot 1. Any exception stops the remaining steps and is shown in a plain system
        /// message box.
        /// </summary>
        private void Modification_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The page tabs stay disabled until activerVariable enables them. With no saved
                // variables, no editor page can be opened until the user checks cb_variable.
                tw_CSV.IsEnabled = false;
                tw_Date.IsEnabled = false;
                tw_Fixe.IsEnabled = false;
                tw_Lien.IsEnabled = false;
                tw_Serie.IsEnabled = false;
                tw_Numero.IsEnabled = false;

                tw_RS232.IsEnabled = false;
                tw_Scan.IsEnabled = false;

                // Handlers stay detached while the combo boxes are filled and the slot-1 page is
                // loaded. They are reattached at the end of the try block.
                getActiverOuDesactiverCB(false);

                // This runs with handlers detached because its RefreshPorts call selects the first
                // port. With the RS232 handlers attached, that selection could start a port test
                // through getRs232Choix.
                chargerLesComboBox();

                // The results are MultiVariable slots carrying Emplacement and TypeVariable, not
                // the associations of each kind.
                var variables = AssociationManager.FindAllAssociationsByElementName(frameworkElement);

                // The list is cleared first so that it holds only the entries built from the
                // stored slots below.
                list_Variable.Items.Clear(); 

                if (variables.Count() > 0)
                {
                    st_ListeVariable.Visibility = Visibility.Visible;
                    cb_variable.IsChecked = true;
                    // swipe = true with id 0 only shows the menus. No MultiVariable is created and
                    // no list entry is added, because the saved variables are listed just below.
                    activerVariable("", 0, true); 

                    foreach (var uneVariable in variables)
                    {
                        // Entries built here use the translated prefix, while
                        // bt_MoinVariable_Click and ReorganiserVariablesEnBase use the literal
                        // "Variable". Both forms parse the same way, because only the second
                        // space-separated token is read as the slot number.
                        string displayText = $"{_lang.GetFromPage("Modification", "Menu_titre_5")} {uneVariable.Emplacement} - {uneVariable.TypeVariable}";
                        list_Variable.Items.Add(displayText);

                        // Slot 1 is opened by default. The selection is applied again through the
                        // Dispatcher because it is only reliably shown after the ListBox has
                        // generated its containers.
                        if (uneVariable.Emplacement == 1)
                        {
                            // The index is captured in a local so the deferred lambda targets this
                            // entry, even though the loop goes on adding items afterwards.
                            int index = list_Variable.Items.Count - 1;
                            list_Variable.SelectedIndex = index;
                            // ouvrirLaBonnePage detaches and then reattaches the handlers itself.
                            // From this point the handlers are live again, and the remaining
                            // iterations only add list entries.
                            ouvrirLaBonnePage(uneVariable);

                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                list_Variable.SelectedIndex = index;
                                list_Variable.ScrollIntoView(list_Variable.Items[index]);
                            }));
                        }
                    }
                }
                else
                {
                    st_ListeVariable.Visibility = Visibility.Collapsed;
                    cb_variable.IsChecked = false;
                    tw_CSV.Visibility = Visibility.Collapsed;
                    tw_Date.Visibility = Visibility.Collapsed;
                    tw_Fixe.Visibility = Visibility.Collapsed;
                    tw_Lien.Visibility = Visibility.Collapsed;
                    tw_Serie.Visibility = Visibility.Collapsed;
                    tw_Numero.Visibility = Visibility.Collapsed;
                    tw_RS232.Visibility = Visibility.Collapsed;
                    tw_Ethernet.Visibility = Visibility.Collapsed;
                    tw_Scan.Visibility = Visibility.Collapsed;
                }

                // getActiverOuDesactiverCB removes every handler before adding it. Calling it with
                // true after ouvrirLaBonnePage has already reattached them therefore does not
                // subscribe anything twice.
                getActiverOuDesactiverCB(true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erreur : " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the CSV header combos, the two list combos, the text-date combo and the link
        /// combo, then the serial port list. The column indexes saved by the CSV, series and date
        /// pages are positions in these header lists.
        /// </summary>
        private void chargerLesComboBox()
        {
            // PossedeErreur is checked before any headers are read. On error the three header
            // combos stay empty and the service's last message is shown.
            ExcelDataService excelDataService = new ExcelDataService();

            if (excelDataService.PossedeErreur)
            {
                W_MessageBox.AfficherMessageBox(
                    _lang.GetFromPage("Erreur_Generique", "err_ex"),
                    excelDataService.DernierMessageErreur,
                    "erreur",
                    this
                );
            }
            else
            {
                var entetes = excelDataService.ObtenirListeEntetes();

                // The three combos receive the headers in the same order. A column index saved
                // from any one of them therefore names the same header in the other two.
                foreach (var entete in entetes)
                {
                    cb_choixvariable.Items.Add(entete);
                    cb_choixvariableSerie.Items.Add(entete);
                    cb_choixvariableJour.Items.Add(entete);
                }
            }

            ListesConfigService configService = new ListesConfigService();
            // Only lists with Remplit or Manuel equal to "Oui" are offered.
            var listes = configService.ObtenirToutesLesListes()
                .Where(l => l.Remplit == "Oui" || l.Manuel == "Oui");

            // Only the two list combos are cleared before filling. The header combos,
            // cb_choixTexteDate and cb_Lien are appended to as they are.
            cb_directListeVariable.Items.Clear();
            cb_choixvariableListe.Items.Clear();

            foreach (var uneListe in listes)
            {
                // The entry shows "Name - Titre", while Tag keeps only Name. The Tag is what gets
                // saved and what ouvrirLaBonnePage matches against.
                string affichage = uneListe.Name + " - " + uneListe.Titre;

                var item = new ComboBoxItem()
                {
                    Content = affichage,
                    Tag = uneListe.Name
                };
                // SetResourceReference binds the foreground to the "Couleur_Texte" resource
                // dynamically, so the item follows a later change of that resource.
                item.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte");
                cb_directListeVariable.Items.Add(item);

                // A WPF element can have only one logical parent, so each combo gets its own
                // ComboBoxItem built from the same text and tag.
                var item2 = new ComboBoxItem()
                {
                    Content = affichage,
                    Tag = uneListe.Name
                };
                item2.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte");
                cb_choixvariableListe.Items.Add(item2);
            }

            // These are the text elements that display a date. They are offered as a base date on
            // the Date page through cb_choixTexteDate.
            var formatsDate = AssociationDate.AssociationsByDate;
            if (formatsDate != null)
            {
                foreach (var format in formatsDate)
                {
                    // This prefix is a literal and is not translated.
                    string typeDate = "Text date";
                    // "WEEK_NUMBER" is not a format string. It is replaced by the week of the
                    // year, computed with the current culture's week rule and first day.
                    string valeurAffichee = format.DateSave.ToString(format.DateFormat);

                    if (format.DateFormat == "WEEK_NUMBER")
                    {
                        var culture = System.Globalization.CultureInfo.CurrentCulture;
                        var rule = culture.DateTimeFormat.CalendarWeekRule;
                        var firstDay = culture.DateTimeFormat.FirstDayOfWeek;
                        int semaine = culture.Calendar.GetWeekOfYear(format.DateSave, rule, firstDay);
                        valeurAffichee = semaine.ToString();
                    }

                    // The Tag is the text element's name with underscores turned into spaces. An
                    // element named Texte_1 gets the tag "Texte 1", which getMettreAJourDate turns
                    // back into Texte_1.
                    var item = new ComboBoxItem()
                    {
                        Content = typeDate + " - " + valeurAffichee,
                        Tag = format.Texte.Name.Replace("_", " ")
                    };
                    item.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte");
                    cb_choixTexteDate.Items.Add(item);
                }
            }


            // Text elements and codes feed the same link combo. Each Tag holds an element name,
            // which cb_Lien_SelectionChanged looks up first as a text element and then as a code.
            List<ElementTexteEnregistre> lesTextBox = ElementTexteEnregistre.TousLesElements;
            List<AssociationManagerCode> lesCodes = AssociationManagerCode.AssociationsCode;

            foreach (var textBox in lesTextBox)
            {
                // The element being edited is excluded, so it cannot link to itself.
                if (textBox.NomElement != frameworkElement.Name)
                {
                    // Each entry shows the element name with spaces and its current text, for
                    // example "Texte 2 - Hello" for Texte_2.
                    string affichageTexte = textBox.NomElement.Replace("_", " ") + " - " + textBox.InputTexte.Text;

                    ComboBoxItem Item = new ComboBoxItem()
                    {
                        Content = affichageTexte,
                        Tag = textBox.NomElement
                    };
                    Item.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte");

                    cb_Lien.Items.Add(Item);
                }
            }

            foreach (var code in lesCodes)
            {
                // Codes get the same self-exclusion, so a code being edited is not offered as its
                // own link.
                if (code.Image.Name != frameworkElement.Name)
                {
                    string affichageTexte = code.Image.Name.Replace("_", " ") + " - " + code.Contenu;

                    ComboBoxItem Item = new ComboBoxItem()
                    {
                        Content = affichageTexte,
                        Tag = code.Image.Name
                    };
                    Item.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte");

                    cb_Lien.Items.Add(Item);
                }
            }
            
            // The port list is built last and selects its first entry. As noted in
            // Modification_Loaded, that selection stays silent only because the handlers are
            // detached.
            RefreshPorts();
        }

        /// <summary>
        /// Drags the window by its custom title bar through the shared Gestion_Fenetre helper.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            gf.Bouger_TitleBar(
                sender,
                e,
                Window.GetWindow(this)
            );
        }

        private void tw_Variable_Selected(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Rebinds the list entry at lastVariableListSelect to a new type. If a MultiVariable
        /// already holds that slot, its IdVariable is reused. Every association carrying that id is
        /// removed before the MultiVariable is added again with typeVariable, so one slot always
        /// maps to exactly one association.
        /// </summary>
        private async Task<int> updateMultiVariable(string typeVariable)
        {
            // When the selected entry cannot be parsed, or the index is out of range, this fresh
            // id is returned anyway. The caller then adds an association that no MultiVariable
            // references.
            int newId = AssociationManager.GetNextIdVariable();

            // With lastVariableListSelect at -1, as set after a removal, this block is skipped and
            // only the fresh id is returned.
            if (lastVariableListSelect >= 0 && lastVariableListSelect < list_Variable.Items.Count)
            {
                string item = list_Variable.Items[lastVariableListSelect]?.ToString();
                // Replacing the list item below raises list_Variable_SelectionChanged. The flag
                // makes that handler return, so it does not reset the page while a value is being
                // saved.
                _isUpdating = true;

                if (!string.IsNullOrEmpty(item))
                {
                    // The slot number is read from the display text. The second space-separated
                    // token must be the number: "Variable 2 - Date" gives parts[1] = "2". Any
                    // entry format where the first word contains a space makes the parse fail, and
                    // then nothing is updated.
                    var parts = item.Split(' ');
                    // itemWithout[1] is the text after the first '-'. For "Variable 2 - Date" it
                    // is " Date", which is replaced by " " + typeVariable to give "Variable 2 -
                    // Fixe".
                    var itemWithout = item.Split('-');

                    if (parts.Length > 1 && int.TryParse(parts[1], out int emplacement) && emplacement > 0)
                    {
                        // Looks up the slot by element and slot number, not by list index.
                        MultiVariable existingVariable = AssociationManager.FindAssociationByMultiVariable(frameworkElement, emplacement);

                        if (existingVariable != null)
                        {
                            newId = existingVariable.IdVariable;
                            // The slot is removed and added again rather than edited, so its
                            // TypeVariable takes the new type while keeping its id and slot
                            // number.
                            AssociationManager.MultiVariables.Remove(existingVariable);
                        }

                        // This is why saving again on one page replaces the earlier value instead
                        // of adding a second one. Each keystroke in tb_Fixe removes the fixed text
                        // previously stored for this id before the caller adds the new text.
                        AssociationManager.getRemoveLesVariableWithId(frameworkElement, newId);

                        AssociationManager.MultiVariables.Add(new MultiVariable(frameworkElement, newId, typeVariable, emplacement));
                        string nouveauElement = item.Replace(itemWithout[1], " " + typeVariable);
                        list_Variable.Items[lastVariableListSelect] = nouveauElement;

                        // The placeholder is rebuilt from slot types. The new MultiVariable is
                        // already in the collection, so it shows the new type even though the
                        // caller adds the association only after this method returns.
                        updateValeur();

                        // The replaced entry is selected again. _isUpdating is still true, so the
                        // selection handler does not reload the page.
                        list_Variable.SelectedIndex = lastVariableListSelect;
                    }
                }

                // The flag is cleared only after the list rewrite and the reselection are done.
                _isUpdating = false;
            }

            // The caller stores its new association under this id. For an existing slot it is the
            // same id every time, which keeps the slot and its association linked.
            return newId;
        }

        /// <summary>
        /// Rebuilds the element's placeholder text, one word per variable, in the order returned
        /// for the element. Both list types show as "Liste". Types not listed in the switch add
        /// nothing.
        /// </summary>
        private void updateValeur()
        {
            // The words come from slot types, so an unconfigured slot whose type is still the
            // placeholder text adds no word.
            var variables = AssociationManager.FindAllAssociationsByElementName(frameworkElement);

            // Example: slots typed Date and then Fixe produce "Date Fixe ", with the trailing
            // space kept.
            string valeur = "";

            foreach (var variable in variables)
            {
                switch (variable.TypeVariable)
                {
                    case "Liste CSV":
                    case "Liste directe":
                        valeur += "Liste ";
                        break;
                    case "Série":
                        valeur += "Série ";
                        break;
                    case "Scan":
                        // Unlike the other words, the scan word is translated, with a French
                        // literal used when the key is missing.
                        string nameScan = _lang.GetFromPage("Modification", "new_Scan_Variable") ?? "Attente d'un scan";
                        valeur += nameScan + " ";
                        break;
                    case "Numéro":
                        valeur += "Numéro ";
                        break;
                    case "RS232":
                        valeur += "RS232 ";
                        break;
                    case "Date":
                        valeur += "Date ";
                        break;
                    case "Fixe":
                        valeur += "Fixe ";
                        break;
                    case "Lien":
                        valeur += "Lien ";
                        break;
                    case "Ethernet":
                        valeur += "Ethernet ";
                        break;
                }
            }

            // A text box gets the words as its Text directly. Elements that are neither a TextBox
            // nor an Image are left untouched.
            if (frameworkElement is TextBox tbBox)
            {
                tbBox.Text = valeur;
            }
            else if (frameworkElement is System.Windows.Controls.Image imgCode)
            {
                // Both lookups run on the same image. A code association takes precedence, and the
                // RFID one is used only when there is none.
                var assocImg = AssociationManagerCode.FindAssociationByCode(imgCode);
                var assocRfid = AssociationManagerRfid.FindAssociationByRfid(imgCode);
                
                if (assocImg != null)
                {
                    // The code is regenerated only when its content really changes.
                    if (assocImg.Contenu != valeur)
                    {
                        assocImg.Contenu = valeur;
                        Element_Code.ModifierCode(grid, assocImg, false);
                    }
                }
                else if (assocRfid != null && assocRfid.Contenu != valeur)
                {
                    // For RFID only the stored content changes. No redraw is requested here,
                    // unlike the code branch.
                    assocRfid.Contenu = valeur;

                }
            }
        }

        /// <summary>
        /// Selects the page that matches the slot type and fills it from the stored association,
        /// with handlers detached so that filling saves nothing.
        /// </summary>
        private void ouvrirLaBonnePage(MultiVariable uneVariable)
        {
            // Handlers are detached for the whole method, so filling the controls below writes no
            // association.
            getActiverOuDesactiverCB(false);

            // The general page is selected first, then the matching case selects its own tab. The
            // default case leaves the general page selected.
            tw_Variable.IsSelected = true;

            switch (uneVariable.TypeVariable)
            {
                case "Liste CSV":
                case "Liste directe":
                    tw_CSV.IsSelected = true;
                    // A list slot is looked up first as a CSV column and then as a direct list,
                    // because both types open the same page.
                    var assocCsv = AssociationManager.FindAssociationByElementCSV(frameworkElement, uneVariable.IdVariable);

                    if (assocCsv != null)
                    {
                        // The column index is used directly as the combo index. This holds because
                        // the three CSV combos are filled in header order in chargerLesComboBox.
                        cb_choixvariable.SelectedIndex = assocCsv.ColonneCSV;
                    }
                    else
                    {
                        var assocListe = AssociationManager.FindAssociationByElementNameDirecte(frameworkElement, uneVariable.IdVariable);

                        if (assocListe == null)
                        {
                            // Leaving the switch here still reaches the handler reattachment at
                            // the end of the method.
                            break;
                        }

                        foreach (ComboBoxItem item in cb_directListeVariable.Items)
                        {
                            // Lists are matched by Contains on the tag, so the first tag
                            // containing the saved name is picked.
                            if (item.Tag != null && item.Tag.ToString().Contains(assocListe.ListeDirecte))
                            {
                                cb_directListeVariable.SelectedIndex = cb_directListeVariable.Items.IndexOf(item);
                                break;
                            }
                        }
                    }
                    break;
                case "Série":
                    tw_Serie.IsSelected = true;
                    // A missing association leaves the page with whatever values the editors
                    // already hold.
                    var associationSerie = AssociationManager.FindAssociationByElementNameSerie(frameworkElement, uneVariable.IdVariable);
                    
                    if (associationSerie == null)
                    {
                        break;
                    }

                    // ValeurCourante, not the starting row, fills the start box.
                    // getAjoutSeriesVariable saves the starting row into both, so the two match
                    // until the series is advanced elsewhere.
                    cb_choixvariableSerie.SelectedIndex = associationSerie.Colonne;
                    tb_LigneDep.Text = associationSerie.ValeurCourante.ToString();
                    tb_incrementation.Text = associationSerie.Incrementation.ToString();
                    // Setting IsChecked in code does not raise Click, so getVariable does not run
                    // and no new slot is added.
                    cb_variable.IsChecked = true;
                    break;
                case "Fixe":
                    tw_Fixe.IsSelected = true;
                    var assocFixe = AssociationManager.FindAssociationByElementNameFixe(frameworkElement, uneVariable.IdVariable);
                    
                    if (assocFixe == null)
                    {
                        break;
                    }

                    // This assignment saves nothing, because tb_Fixe_TextChanged is detached at
                    // this point.
                    tb_Fixe.Text = assocFixe.Text;

                    break;
                case "Scan":
                    tw_Scan.IsSelected = true;
                    var assocScan = AssociationManager.FindAssociationByElementNameScan(frameworkElement, uneVariable.IdVariable);
                    
                    if (assocScan != null)
                    {
                        cb_variable.IsChecked = true;
                        // As with cb_variable, setting IsChecked here does not raise Click, so
                        // getScan is not run again.
                        cb_Scan.IsChecked = true;
                    }
                    else
                    {
                        cb_Scan.IsChecked = false;
                    }

                    break;
                case "Numéro":
                    tw_Numero.IsSelected = true;
                    var associationNumero = AssociationManager.FindAssociationByElementNameNumero(frameworkElement, uneVariable.IdVariable);
                    
                    if (associationNumero == null)
                    {
                        break;
                    }

                    // Stored numbers are turned back into text. The TextChanged handlers are
                    // detached, so tb_Num_TextChanged does not save them again.
                    tb_Depart_Num.Text = associationNumero.Depart.ToString();
                    tb_valeur_Num.Text = associationNumero.ValeurActuelle.ToString();
                    tb_limit_Num.Text = associationNumero.Limite.ToString();
                    // The increment is written to the series field as well as the numbering field.
                    tb_incrementation.Text = associationNumero.Increment.ToString();
                    tb_increment_Num.Text = associationNumero.Increment.ToString();
                    tb_repetition_Num.Text = associationNumero.Repetition.ToString();
                    tb_zero_Num.Text = associationNumero.NombreDeZero.ToString();
                    cb_variable.IsChecked = true;

                    break;
                case "RS232":
                    tw_RS232.IsSelected = true;
                    var assocRS = AssociationManager.FindAssociationByElementNameRS232(frameworkElement, uneVariable.IdVariable);

                    if (assocRS == null)
                    {
                        break;
                    }

                    // Values are turned into strings because they are compared against the combo
                    // items' Tag strings.
                    string vitesseSerial = assocRS.VitesseSerial.ToString();
                    string portCOM = assocRS.PortCOM.ToString();
                    string valeurFlux = assocRS.ValeurFlux.ToString();
                    string valeurDataBit = assocRS.ValeurDataBit.ToString();
                    string valeurStopBit = assocRS.ValeurStopBit.ToString();
                    string valeurParity = assocRS.ValeurParity.ToString();

                    // The ports are listed again before matching, so a port attached since the
                    // window opened can be found. RefreshPorts selects the first port, and that
                    // one stays selected when the saved port is absent.
                    RefreshPorts();
                    cb_variable.IsChecked = true;

                    // Every RS232 combo is matched by exact Tag equality. Any combo without a
                    // match keeps its current selection.
                    foreach (ComboBoxItem item in cb_ChoiPortCom.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == portCOM)
                        {
                            cb_ChoiPortCom.SelectedItem = item;
                            break;
                        }
                    }

                    foreach (ComboBoxItem item in cb_ChoixVitesse.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == vitesseSerial)
                        {
                            cb_ChoixVitesse.SelectedItem = item;
                            break;
                        }
                    }

                    foreach (ComboBoxItem item in cb_ChoixFlux.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == valeurFlux)
                        {
                            cb_ChoixFlux.SelectedItem = item;
                            break;
                        }
                    }

                    foreach (ComboBoxItem item in cb_ChoixDataBit.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == valeurDataBit)
                        {
                            cb_ChoixDataBit.SelectedItem = item;
                            break;
                        }
                    }
                    foreach (ComboBoxItem item in cb_ChoixStopBit.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == valeurStopBit)
                        {
                            cb_ChoixStopBit.SelectedItem = item;
                            break;
                        }
                    }

                    foreach (ComboBoxItem item in cb_ChoixParity.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == valeurParity)
                        {
                            cb_ChoixParity.SelectedItem = item;
                            break;
                        }
                    }
                    break;
                case "Ethernet":
                    // An Ethernet slot fills the four address boxes and the port box. Nothing is
                    // saved here, since bt_ValiderEthernet_Click is the only handler that writes
                    // this kind.
                    tw_Ethernet.IsSelected = true;
                    var assocEth = AssociationManager.FindAssociationByElementNameEthernet(frameworkElement, uneVariable.IdVariable);
                    if (assocEth == null) break;
                    // The address is split into four boxes only when it has exactly four
                    // dot-separated parts. Otherwise the boxes keep their current text.
                    if (!string.IsNullOrEmpty(assocEth.AdresseIP) && assocEth.AdresseIP.Contains("."))
                    {
                        string[] ipParts = assocEth.AdresseIP.Split('.');
                        if (ipParts.Length == 4)
                        {
                            tbEthIp1.Text = ipParts[0];
                            tbEthIp2.Text = ipParts[1];
                            tbEthIp3.Text = ipParts[2];
                            tbEthIp4.Text = ipParts[3];
                        }
                    }
                    else
                    {
                        // Default shown when no dotted address is stored.
                        tbEthIp1.Text = "192";
                        tbEthIp2.Text = "168";
                        tbEthIp3.Text = "1";
                        tbEthIp4.Text = "100";
                    }

                    // Port is written as stored, with no range check at load time.
                    tb_Eth_Port.Text = assocEth.Port.ToString();
                    cb_variable.IsChecked = true;

                    break;
                case "Date":
                    // The Date page has three independent parts: the format, the base date source
                    // and the offset source.
                    tw_Date.IsSelected = true;
                    var assocDateVariable = AssociationManager.FindAssociationByElementNameDateVariable(frameworkElement, uneVariable.IdVariable);

                    if (assocDateVariable == null)
                    {
                        // A missing date association leaves the switch, and handlers are reattached.
                        break;
                    }

                    // The custom box always gets the stored format. The preset combo is only
                    // selected when one preset's Tag equals that format exactly.
                    if (!string.IsNullOrEmpty(assocDateVariable.FormatDate))
                    {
                        tb_FormatDateModif.Text = assocDateVariable.FormatDate;
                        // The position is counted by hand because the loop uses foreach over the
                        // items.
                        int indexF = 0;
                        foreach (ComboBoxItem itemF in cb_FormatDate.Items)
                        {
                            if (itemF.Tag != null && itemF.Tag.ToString() == assocDateVariable.FormatDate)
                            {
                                cb_FormatDate.SelectedIndex = indexF;
                                break;
                            }
                            indexF++;
                        }
                    }

                    // Only one date source is loaded: text link first, then automatic date, then
                    // the fixed date.
                    if (assocDateVariable.TextDateLien != null)
                    {
                        // The box is checked before getEtatCBDateTexte runs, because that method
                        // reads the box to show the text-date panel. It also clears
                        // cb_choixTexteDate, which is why the matching entry is only selected
                        // afterwards.
                        cb_dateTexte.IsChecked = true;
                        // Underscores become spaces so the name compares with the tags built in
                        // chargerLesComboBox.
                        string valTxBox = assocDateVariable.TextDateLien.Name.Replace("_", " ");

                        getEtatCBDateTexte();
                        int index = 0;

                        foreach (ComboBoxItem uneListe in cb_choixTexteDate.Items)
                        {
                            if (uneListe.Tag != null && uneListe.Tag.ToString().Contains(valTxBox))
                            {
                                cb_choixTexteDate.SelectedIndex = index;
                                break;
                            }
                            index++;
                        }
                    }
                    else if (assocDateVariable.DateAutomatique.HasValue && assocDateVariable.DateAutomatique.Value)
                    {
                        // getEtatCBDateAuto hides the other base-date panels to match the checked
                        // box.
                        cb_dateJour.IsChecked = true;
                        getEtatCBDateAuto();
                    }
                    else if (assocDateVariable.ChoixDate != null)
                    {
                        // The stored date is text that was taken from dp_Date.Text, and TryParse
                        // reads it with the current culture.
                        if (DateTime.TryParse(assocDateVariable.ChoixDate, out DateTime dateSauvegardee))
                        {
                            dp_Date.SelectedDate = dateSauvegardee;
                        }
                        else
                        {
                            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex"),
                                _lang.GetFromPage("Erreur_Generique", "err_chargement_date"), "erreur");
                        }
                    }

                    // Only one offset source is loaded: CSV column, then list, then a day count.
                    if (assocDateVariable.Colonne != null)
                    {
                        // getEtatDateCSV clears both offset combos, so the column is set only
                        // after it has run.
                        cb_dateAjouterCsv.IsChecked = true;
                        getEtatDateCSV();
                        // The nullable column is cast to an index, which relies on the header
                        // order noted in chargerLesComboBox.
                        cb_choixvariableJour.SelectedIndex = (int)assocDateVariable.Colonne;
                    }
                    else if (assocDateVariable.Liste != null)
                    {
                        cb_dateAjouterListe.IsChecked = true;
                        getEtatDateListe();
                        int i = 0;

                        foreach (ComboBoxItem uneListe in cb_choixvariableListe.Items)
                        {
                            if (uneListe.Tag != null && uneListe.Tag.ToString().Contains(assocDateVariable.Liste))
                            {
                                cb_choixvariableListe.SelectedIndex = i;
                                break;
                            }
                            i++;
                        }
                    }
                    else if (assocDateVariable.NombreJours != null)
                    {
                        // When the text parses as an integer, getEtatDateFixe calls
                        // getMettreAJourDate directly. This step then writes the date association
                        // again from the controls just filled, even though the handlers are
                        // detached.
                        tb_AjoutDate.Text = assocDateVariable.NombreJours;
                        getEtatDateFixe();
                    }

                    break;
                case "Lien":
                    tw_Lien.IsSelected = true;
                    var assocLien = AssociationManager.FindAssociationByElementNameLien(frameworkElement, uneVariable.IdVariable);

                    // The linked element is found by its name, using Contains on each Tag.
                    if (assocLien != null && assocLien.ElementParent != null)
                    {
                        string elementName = assocLien.ElementParent.Name;
                        int i = 0;

                        foreach (var item in cb_Lien.Items)
                        {
                            if (item is ComboBoxItem comboBoxItem)
                            {
                                string tag = comboBoxItem.Tag?.ToString();

                                if (comboBoxItem.Tag != null && tag != null && tag.Contains(elementName))
                                {
                                    cb_Lien.SelectedIndex = i;
                                    break;
                                }
                            }
                            i++;
                        }
                    }
                    break;
                // A slot whose type is still the placeholder, or any type not listed, opens the
                // general variable page.
                default:
                    tw_Variable.IsSelected = true;
                    break;
            }

            // The handlers are reattached on every path, including the early breaks inside the
            // switch.
            getActiverOuDesactiverCB(true);
        }

        /// <summary>
        /// Hides and disables every editor block. The block selection handlers call it before
        /// showing their own block, so exactly one block is visible.
        /// </summary>
        private void fermerBlocVariable()
        {
            br_Csv.IsEnabled = false;
            br_Csv.Visibility = Visibility.Collapsed;
            br_Date.IsEnabled = false;
            br_Date.Visibility = Visibility.Collapsed;
            br_Fixe.IsEnabled = false;
            br_Fixe.Visibility = Visibility.Collapsed;
            br_Serie.IsEnabled = false;
            br_Serie.Visibility = Visibility.Collapsed;
            br_Scan.IsEnabled = false;
            br_Scan.Visibility = Visibility.Collapsed;

            br_Numero.IsEnabled = false;
            br_Numero.Visibility = Visibility.Collapsed;

            br_RS232.IsEnabled = false;
            br_RS232.Visibility = Visibility.Collapsed;
            br_Lien.IsEnabled = false;
            br_Lien.Visibility = Visibility.Collapsed;
            br_Ethernet.IsEnabled = false;
            br_Ethernet.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Each page selection handler follows the same pattern: close every block, then enable and
        /// show only its own block.
        /// </summary>
        private void tw_CSV_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Csv.IsEnabled = true;
            br_Csv.Visibility = Visibility.Visible;
        }

        private void tw_Date_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Date.IsEnabled = true;
            br_Date.Visibility = Visibility.Visible;
        }

        private void tw_Fixe_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Fixe.IsEnabled = true;
            br_Fixe.Visibility = Visibility.Visible;
        }

        private void tw_Lien_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Lien.IsEnabled = true;
            br_Lien.Visibility = Visibility.Visible;
        }

        private void tw_Serie_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Serie.IsEnabled = true;
            br_Serie.Visibility = Visibility.Visible;
        }

        private void tw_Numero_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Numero.IsEnabled = true;
            br_Numero.Visibility = Visibility.Visible;
        }

        private void tw_RS232_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_RS232.IsEnabled = true;
            br_RS232.Visibility = Visibility.Visible;
        }

        private void tw_Ethernet_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Ethernet.IsEnabled = true;
            br_Ethernet.Visibility = Visibility.Visible;
        }

        private void tw_Scan_Selected(object sender, RoutedEventArgs e)
        {
            fermerBlocVariable();

            br_Scan.IsEnabled = true;
            br_Scan.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows and enables every page tab and the slot list. With id -1 it creates a slot
        /// numbered by GetNextEmplacementForElement with a fresh variable id and type infoText.
        /// When swipe is false it also lists "Variable i - infoText" and selects that entry.
        /// </summary>
        public void activerVariable(string infoText, int id, bool swipe)
        {
            tw_CSV.Visibility = Visibility.Visible;
            tw_Date.Visibility = Visibility.Visible;
            tw_Fixe.Visibility = Visibility.Visible;
            tw_Lien.Visibility = Visibility.Visible;
            tw_Serie.Visibility = Visibility.Visible;
            tw_Numero.Visibility = Visibility.Visible;
            tw_RS232.Visibility = Visibility.Visible;
            tw_Scan.Visibility = Visibility.Visible;
            tw_Ethernet.Visibility = Visibility.Visible;

            tw_CSV.IsEnabled = true;
            tw_Date.IsEnabled = true;
            tw_Fixe.IsEnabled = true;
            tw_Lien.IsEnabled = true;
            tw_Serie.IsEnabled = true;
            tw_Numero.IsEnabled = true;
            tw_RS232.IsEnabled = true;
            tw_Scan.IsEnabled = true;
            tw_Ethernet.IsEnabled = true;

            st_ListeVariable.Visibility = Visibility.Visible;

            // id -1 means "create a new slot": the next free slot and the next variable id are
            // taken and a placeholder MultiVariable is registered. Any other id is used only as
            // the displayed number.
            int i = id;
            if (i == -1)
            {
                i = AssociationManager.GetNextEmplacementForElement(frameworkElement, AssociationManager.MultiVariables);
                int idDif = AssociationManager.GetNextIdVariable();
                AssociationManager.MultiVariables.Add(new MultiVariable(frameworkElement, idDif, infoText, i));
            }

            if (!swipe)
            {
                // With swipe false and an id other than -1, an entry is listed without a
                // MultiVariable being added.
                list_Variable.Items.Add($"Variable {i} - {infoText}");
                list_Variable.SelectedIndex = list_Variable.Items.Count - 1;
            }
        }

        /// <summary>
        /// Unchecking removes every variable and association of the element at once. Checking adds
        /// a placeholder slot.
        /// </summary>
        private void getVariable()
        {
            if (cb_variable.IsChecked.GetValueOrDefault())
            {
                // The new slot's type is the translated placeholder text, and Modification_Closed
                // removes slots that still carry it.
                activerVariable(_lang.GetFromPage("Message_Info_Modification", "1"), -1, false);
            }
            else
            {
                fermerBlocVariable();
                
                tw_CSV.Visibility = Visibility.Collapsed;
                tw_Date.Visibility = Visibility.Collapsed;
                tw_Fixe.Visibility = Visibility.Collapsed;
                tw_Lien.Visibility = Visibility.Collapsed;
                tw_Serie.Visibility = Visibility.Collapsed;
                tw_Numero.Visibility = Visibility.Collapsed;
                tw_RS232.Visibility = Visibility.Collapsed;
                tw_Scan.Visibility = Visibility.Collapsed;
                st_ListeVariable.Visibility = Visibility.Collapsed;

                // The list is emptied together with the stored data below, so no entry points to a
                // removed slot.
                list_Variable.Items.Clear();

                if (frameworkElement != null)
                {
                    cb_choixvariable.Visibility = Visibility.Collapsed;
                    cb_choixvariable.IsEnabled = false;

                    cb_directListeVariable.Visibility = Visibility.Collapsed;
                    cb_directListeVariable.IsEnabled = false;

                    if (frameworkElement != null)
                    {
                        // Associations are removed before the slots, while the slots still tie the
                        // element to its ids.
                        AssociationManager.getRemoveLesVariable(frameworkElement);
                        AssociationManager.RemoveAllMultiVariablesByName(frameworkElement);
                    }
                }
            }
        }

        /// <summary>
        /// Click is raised after the CheckBox has toggled, so getVariable sees the new state.
        /// </summary>
        private void cb_variable_Click(object sender, RoutedEventArgs e)
        {
            getVariable();
        }
        /// <summary>
        /// The button toggles the box in code, which raises no Click, then runs the same
        /// getVariable path as a direct click.
        /// </summary>
        private void bt_Variable_Click(object sender, RoutedEventArgs e)
        {
            if (cb_variable.IsChecked.GetValueOrDefault())
            {
                cb_variable.IsChecked = false;
            }
            else
            {
                cb_variable.IsChecked = true;
            }

            getVariable();
        }

        /// <summary>
        /// With false, every save handler is detached. With true, every one is detached and then
        /// attached again. Removing a handler that is not subscribed does nothing, so repeated
        /// calls never leave duplicates. All six RS232 combos share
        /// cb_ChoiPortCom_SelectionChanged.
        /// </summary>
        private void getActiverOuDesactiverCB(bool activer)
        {
            cb_Scan.Click -= cb_Scan_Click;
            cb_Lien.SelectionChanged -= cb_Lien_SelectionChanged;

            cb_ChoiPortCom.SelectionChanged -= cb_ChoiPortCom_SelectionChanged;
            cb_ChoixVitesse.SelectionChanged -= cb_ChoiPortCom_SelectionChanged;
            cb_ChoixParity.SelectionChanged -= cb_ChoiPortCom_SelectionChanged;
            cb_ChoixStopBit.SelectionChanged -= cb_ChoiPortCom_SelectionChanged;
            cb_ChoixDataBit.SelectionChanged -= cb_ChoiPortCom_SelectionChanged;
            cb_ChoixFlux.SelectionChanged -= cb_ChoiPortCom_SelectionChanged;

            tb_Fixe.TextChanged -= tb_Fixe_TextChanged;
            cb_FormatDate.SelectionChanged -= cb_FormatDate_SelectionChanged;
            tb_FormatDateModif.TextChanged -= tb_FormatDateModif_TextChanged;

            tb_Depart_Num.TextChanged -= tb_Num_TextChanged;
            tb_valeur_Num.TextChanged -= tb_Num_TextChanged;
            tb_limit_Num.TextChanged -= tb_Num_TextChanged;
            tb_increment_Num.TextChanged -= tb_Num_TextChanged;
            tb_repetition_Num.TextChanged -= tb_Num_TextChanged;
            tb_zero_Num.TextChanged -= tb_Num_TextChanged;

            cb_choixvariableSerie.SelectionChanged -= cb_choixvariableSerie_SelectionChanged;
            tb_LigneDep.TextChanged -= tb_LigneDep_TextChanged;
            tb_incrementation.TextChanged -= tb_incrementation_TextChanged;

            cb_choixvariable.SelectionChanged -= cb_choixvariable_SelectionChanged;
            cb_directListeVariable.SelectionChanged -= cb_directListeVariable_SelectionChanged;
            cb_dateTexte.Click -= cb_dateTexte_Click;
            cb_choixTexteDate.SelectionChanged -= cb_choixTexteDate_SelectionChanged;
            cb_dateJour.Click -= cb_dateJour_Click;
            dp_Date.SelectedDateChanged -= dp_Date_SelectedDateChanged;
            cb_dateAjouterListe.Click -= cb_dateAjouterListe_Click;
            cb_choixvariableListe.SelectionChanged -= cb_choixvariableListe_SelectionChanged;
            cb_choixvariableJour.SelectionChanged -= cb_choixvariableJour_SelectionChanged;
            tb_AjoutDate.TextChanged -= tb_AjoutDate_TextChanged;

            // Only the attach half depends on the flag. The detach half above always runs.
            if (activer)
            {
                cb_choixvariable.SelectionChanged += cb_choixvariable_SelectionChanged;
                cb_directListeVariable.SelectionChanged += cb_directListeVariable_SelectionChanged;
                cb_Lien.SelectionChanged += cb_Lien_SelectionChanged;

                cb_dateTexte.Click += cb_dateTexte_Click;
                cb_choixTexteDate.SelectionChanged += cb_choixTexteDate_SelectionChanged;
                cb_dateJour.Click += cb_dateJour_Click;
                dp_Date.SelectedDateChanged += dp_Date_SelectedDateChanged;
                cb_dateAjouterListe.Click += cb_dateAjouterListe_Click;
                cb_choixvariableListe.SelectionChanged += cb_choixvariableListe_SelectionChanged;
                cb_choixvariableJour.SelectionChanged += cb_choixvariableJour_SelectionChanged;
                tb_AjoutDate.TextChanged += tb_AjoutDate_TextChanged;
                tb_Fixe.TextChanged += tb_Fixe_TextChanged;

                cb_choixvariableSerie.SelectionChanged += cb_choixvariableSerie_SelectionChanged;
                tb_LigneDep.TextChanged += tb_LigneDep_TextChanged;
                tb_incrementation.TextChanged += tb_incrementation_TextChanged;

                tb_Depart_Num.TextChanged += tb_Num_TextChanged;
                tb_valeur_Num.TextChanged += tb_Num_TextChanged;
                tb_limit_Num.TextChanged += tb_Num_TextChanged;
                tb_increment_Num.TextChanged += tb_Num_TextChanged;
                tb_repetition_Num.TextChanged += tb_Num_TextChanged;
                tb_zero_Num.TextChanged += tb_Num_TextChanged;

                cb_ChoiPortCom.SelectionChanged += cb_ChoiPortCom_SelectionChanged;
                cb_ChoixVitesse.SelectionChanged += cb_ChoiPortCom_SelectionChanged;
                cb_ChoixParity.SelectionChanged += cb_ChoiPortCom_SelectionChanged;
                cb_ChoixStopBit.SelectionChanged += cb_ChoiPortCom_SelectionChanged;
                cb_ChoixDataBit.SelectionChanged += cb_ChoiPortCom_SelectionChanged;
                cb_ChoixFlux.SelectionChanged += cb_ChoiPortCom_SelectionChanged;

                cb_Scan.Click += cb_Scan_Click;
                cb_FormatDate.SelectionChanged += cb_FormatDate_SelectionChanged;
                tb_FormatDateModif.TextChanged += tb_FormatDateModif_TextChanged;
            }
        }

        /// <summary>
        /// Adds a placeholder slot. lastVariableListSelect becomes emplacement - 1, which assumes slots
        /// are numbered 1..n in list order, so slot 3 is list index 2.
        /// </summary>
        private void bt_PlusVariable_Click(object sender, RoutedEventArgs e)
        {
            int emplacement = AssociationManager.GetNextEmplacementForElement(frameworkElement, AssociationManager.MultiVariables);
            int newId = AssociationManager.GetNextIdVariable();

            // The entry uses the translated prefix and the placeholder type, in the "prefix N -
            // type" form that every parser here expects.
            list_Variable.Items.Add($"{_lang.GetFromPage("Modification", "Menu_titre_5")} {emplacement} - {_lang.GetFromPage("Message_Info_Modification", "1")}");
            lastVariableListSelect = emplacement - 1;
            // The slot is stored with the placeholder type. Until a page saves a value it adds no
            // word in updateValeur, and it is dropped on close.
            AssociationManager.MultiVariables.Add(new MultiVariable(frameworkElement, newId, _lang.GetFromPage("Message_Info_Modification", "1"), emplacement));

            list_Variable.SelectedIndex = list_Variable.Items.Count - 1;
        }

        /// <summary>
        /// Removes every selected slot and its associations, then renumbers the remaining slots
        /// from 1 and rebuilds the list. For example, removing slot 2 of 3 turns the old slot 3
        /// into slot 2.
        /// </summary>
        private void bt_MoinVariable_Click(object sender, RoutedEventArgs e)
        {
            // Removal needs at least one selected entry. Otherwise the list and the slots are left
            // exactly as they are.
            if (list_Variable.SelectedIndex >= 0 && list_Variable.SelectedItems.Count > 0)
            {
                // The selected items are copied to a list first, so the loop does not enumerate
                // the live selection while slots are being removed.
                foreach (var uneVariable in list_Variable.SelectedItems.Cast<object>().ToList())
                {
                    string item = uneVariable.ToString();

                    if (item != null)
                    {
                        // The slot number is read from the second token of the entry text, the
                        // same way as in updateMultiVariable.
                        var parts = item.Split(' ');

                        if (parts.Length > 1 && int.TryParse(parts[1], out int emplacement) && emplacement > 0)
                        {
                            MultiVariable existingVariable = AssociationManager.FindAssociationByMultiVariable(frameworkElement, emplacement);

                            if (existingVariable != null)
                            {
                                // The associations go first, through the slot's id, and then the
                                // slot itself.
                                AssociationManager.getRemoveLesVariableWithId(frameworkElement, existingVariable.IdVariable);
                                AssociationManager.MultiVariables.Remove(existingVariable);
                            }
                        }
                    }
                }

                // Ordering by Emplacement keeps the list order equal to slot order.
                // updateMultiVariable and the drag handlers rely on that.
                var itemsList = AssociationManager.MultiVariables
                    .Where(v => v.Element == frameworkElement)
                    .OrderBy(v => v.Emplacement)
                    .ToList();

                list_Variable.Items.Clear();

                int nouveauNumero = 1;
                foreach (var uneVariable in itemsList)
                {
                    // Writing Emplacement changes the stored MultiVariable objects themselves, so
                    // later lookups by slot number use the new numbers.
                    uneVariable.Emplacement = nouveauNumero;
                    list_Variable.Items.Add($"Variable {nouveauNumero} - {uneVariable.TypeVariable}");
                    nouveauNumero++;
                }

                // -1 keeps updateMultiVariable from rewriting any entry until the user selects a
                // slot again.
                lastVariableListSelect = -1;
                // The editors are reset with handlers detached, so they stop showing values from a
                // removed slot.
                removeValeurVariable();
                // The element's placeholder text is rebuilt from the slots that remain.
                updateValeur();
            }
        }

        /// <summary>
        /// Ignored while _isUpdating is set, so that programmatic changes to the list and drag
        /// operations do not reload the page.
        /// </summary>
        private void list_Variable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating) return;

            if (sender is System.Windows.Controls.ListBox listBox)
            {
                if (listBox?.SelectedIndex >= 0)
                {
                    // The index is stored before the page loads, so any save made from the page
                    // rewrites this entry.
                    lastVariableListSelect = listBox.SelectedIndex;

                    // When several entries are selected, each one is loaded in turn, and the page
                    // of the last one in SelectedItems stays shown.
                    foreach (var uneVariable in list_Variable.SelectedItems.Cast<object>().ToList())
                    {
                        string item = uneVariable.ToString();
                        if (item != null)
                        {
                            var parts = item.Split(' ');

                            if (parts.Length > 1 && int.TryParse(parts[1], out int emplacement) && emplacement > 0)
                            {
                                MultiVariable existingVariable = AssociationManager.FindAssociationByMultiVariable(frameworkElement, emplacement);

                                if (existingVariable != null)
                                {
                                    // The editors are cleared before the selected slot's values
                                    // are loaded, so values from the previous slot do not remain
                                    // in the other pages.
                                    removeValeurVariable();

                                    ouvrirLaBonnePage(existingVariable);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void list_Variable_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the press position is recorded. Selection proceeds normally.
            _dragStartPoint = e.GetPosition(null);
        }

        /// <summary>
        /// A drag starts only once the pointer has moved past the system drag threshold from the
        /// press point. A plain click still selects.
        /// </summary>
        private void list_Variable_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && !_isUpdating)
            {
                Point currentPosition = e.GetPosition(null);
                Vector diff = _dragStartPoint - currentPosition;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // The hit element is often a TextBlock inside the item, hence the search up
                    // the visual tree for the ListBoxItem.
                    var listBox = sender as System.Windows.Controls.ListBox;
                    var listBoxItem = FindAncestor<System.Windows.Controls.ListBoxItem>((DependencyObject)e.OriginalSource);

                    if (listBoxItem != null)
                    {
                        // Set for the whole blocking DoDragDrop call, so selection changes made by
                        // DragOver do not reload pages and further mouse moves do not start a
                        // second drag.
                        _isUpdating = true;
                        // The dragged data is the entry's display text. Drop finds both positions
                        // by that text.
                        string itemText = listBox.ItemContainerGenerator.ItemFromContainer(listBoxItem).ToString();
                        var dragData = new DataObject("VariableFormat", itemText);
                        DragDrop.DoDragDrop(listBoxItem, dragData, DragDropEffects.Move);
                        _isUpdating = false;
                    }
                }
            }
        }

        /// <summary>
        /// DragOver selects the item under the pointer as feedback. Any data without
        /// "VariableFormat" is refused.
        /// </summary>
        private void list_Variable_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("VariableFormat"))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            // Selecting under the pointer happens while _isUpdating is set by the drag source, so
            // these selections load no page.
            var targetItem = FindAncestor<System.Windows.Controls.ListBoxItem>((DependencyObject)e.OriginalSource);
            if (targetItem != null)
            {
                targetItem.IsSelected = true;
            }
        }

        private void list_Variable_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent("VariableFormat"))
            {
                // The dragged text is read back with the same custom format name used when the
                // drag started.
                string itemWasDragged = e.Data.GetData("VariableFormat") as string;
                var targetItem = FindAncestor<System.Windows.Controls.ListBoxItem>((DependencyObject)e.OriginalSource);

                if (targetItem != null && itemWasDragged != null)
                {
                    // The target entry's text is taken from its container, the same way as for the
                    // dragged entry.
                    string itemDroppedOn = list_Variable.ItemContainerGenerator.ItemFromContainer(targetItem).ToString();

                    // Items are found by their text. Entries stay unique because each one contains
                    // its slot number.
                    int oldIndex = list_Variable.Items.IndexOf(itemWasDragged);
                    int newIndex = list_Variable.Items.IndexOf(itemDroppedOn);

                    // Dropping an entry on itself, or on text no longer in the list, changes
                    // nothing.
                    if (oldIndex != newIndex && oldIndex >= 0 && newIndex >= 0)
                    {
                        ReorganiserVariablesEnBase(oldIndex, newIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Moves one slot from oldIndex to newIndex, then renumbers every slot 1..n in the new
        /// order. Example: moving index 0 to 2 among A, B, C gives B=1, C=2, A=3. The element's
        /// displayed value is then rebuilt.
        /// </summary>
        private void ReorganiserVariablesEnBase(int oldIndex, int newIndex)
        {
            // The list is rebuilt below. The flag keeps those changes from reloading pages.
            _isUpdating = true;

            // Slots are ordered by slot number, which matches list order because every rebuild
            // numbers entries 1..n.
            var itemsList = AssociationManager.MultiVariables
                .Where(v => v.Element == frameworkElement)
                .OrderBy(v => v.Emplacement)
                .ToList();

            // Indices come from the ListBox. This guards against the list holding more entries
            // than stored slots.
            if (oldIndex >= itemsList.Count || newIndex >= itemsList.Count)
                return;

            // Removing and then inserting moves a single slot. Moving index 2 to 0 among A, B, C
            // gives C, A, B.
            var variableToMove = itemsList[oldIndex];

            itemsList.RemoveAt(oldIndex);
            itemsList.Insert(newIndex, variableToMove);

            // The rebuilt entries use the literal "Variable" prefix, which parses the same way as
            // the translated one.
            list_Variable.Items.Clear();
            int nouveauNumero = 1;
            foreach (var variable in itemsList)
            {
                variable.Emplacement = nouveauNumero;
                list_Variable.Items.Add($"Variable {nouveauNumero} - {variable.TypeVariable}");
                nouveauNumero++;
            }

            // The placeholder words follow the new order, because updateValeur reads the
            // renumbered slots.
            updateValeur();

            _isUpdating = false;
            // The flag is cleared before the selection is set, so this selection loads the moved
            // slot's page.
            list_Variable.SelectedIndex = newIndex;
        }

        /// <summary>
        /// Walks up the visual tree from the hit element, for example a TextBlock inside the item,
        /// until it reaches a T. Returns null at the root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T result) return result;
                // VisualTreeHelper.GetParent walks the visual tree, which is where the ListBoxItem
                // template's children live.
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// Resets every editor to its default with handlers detached. Without that, each reset
        /// would save an association for the current slot.
        /// </summary>
        private void removeValeurVariable()
        {
            fermerBlocVariable();
            getActiverOuDesactiverCB(false);

            // The date boxes are unchecked first, so the state methods below collapse the panels
            // tied to them.
            cb_dateTexte.IsChecked = false;
            cb_dateAjouterListe.IsChecked = false;
            cb_dateJour.IsChecked = false;
            getEtatCBDateAuto();
            getEtatCBDateTexte();
            getEtatDateListe();
            getEtatDateFixe();
            getEtatDateCSV();

            // Every choice combo is set to -1. With handlers detached, no SelectionChanged handler
            // saves anything.
            cb_choixvariable.SelectedIndex = -1;
            cb_directListeVariable.SelectedIndex = -1;
            cb_Lien.SelectedIndex = -1;
            // The DatePicker text is first set to null and then emptied, so that it is cleared
            // even when it already held "".
            dp_Date.Text = null;
            dp_Date.Text = "";

            cb_choixTexteDate.SelectedIndex = -1;
            cb_choixvariableListe.SelectedIndex = -1;
            cb_choixvariableJour.SelectedIndex = -1;
            // "0" is the neutral day offset, and the series and numbering boxes also return to 0.
            tb_AjoutDate.Text = "0";
            tb_Fixe.Text = null;
            tb_Fixe.Text = "";

            cb_choixvariableSerie.SelectedIndex = -1;
            tb_LigneDep.Text = "0";
            tb_incrementation.Text = "0";

            tb_Depart_Num.Text = "0";
            tb_valeur_Num.Text = "0";
            tb_limit_Num.Text = "0";
            // The increment and repetition defaults are 1, not 0.
            tb_increment_Num.Text = "1";
            tb_repetition_Num.Text = "1";
            tb_zero_Num.Text = "0";

            // No port is preselected. The other serial settings go back to fixed positions in
            // their combos.
            cb_ChoiPortCom.SelectedIndex = -1;
            // Index 4 is 9600 baud and data-bit index 3 is 8, matching the XAML defaults.
            cb_ChoixVitesse.SelectedIndex = 4;
            cb_ChoixParity.SelectedIndex = 0;
            cb_ChoixStopBit.SelectedIndex = 0;
            cb_ChoixDataBit.SelectedIndex = 3;
            cb_ChoixFlux.SelectedIndex = 0;

            cb_Scan.IsChecked = false;

            getActiverOuDesactiverCB(true);
            // Clearing focus keeps a text box from holding focus on values that belong to no slot.
            System.Windows.Input.Keyboard.ClearFocus();
        }

        /// <summary>
        /// Choosing a CSV column clears the direct-list choice, and the reverse. The two list kinds
        /// are exclusive for a slot.
        /// </summary>
        private async void cb_choixvariable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The -1 check matters because each of the two list handlers clears the other combo.
            // That clearing raises this handler with -1, and it returns without saving.
            if (cb_choixvariable.SelectedIndex != -1)
            {
                int newId = await updateMultiVariable("Liste CSV");
                // The combo index is stored as the CSV column, so column 0 is the first header.
                AssociationManager.AssociationByCSVColonne.Add(new AssociationCSVColonne(frameworkElement, cb_choixvariable.SelectedIndex, null, newId));
                cb_directListeVariable.SelectedIndex = -1;
            }
        }
        private async void cb_directListeVariable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cb_directListeVariable.SelectedIndex != -1)
            {
                // The item's Tag holds the list Name, which is saved as the direct list.
                ComboBoxItem selectedItem = cb_directListeVariable.SelectedItem as ComboBoxItem;

                if (selectedItem != null && selectedItem.Tag != null)
                {
                    int newId = await updateMultiVariable("Liste directe");
                    AssociationManager.AssociationByListeDirecte.Add(new AssociationListeDirecte(frameworkElement, selectedItem.Tag.ToString(), null, newId));
                    cb_choixvariable.SelectedIndex = -1;
                }
            }
        }

        /// <summary>
        /// Saves the date slot from the current controls. The base date is taken in this order:
        /// today's date if automatic, else a linked text date, else the picked date. Without any of
        /// these, nothing is saved.
        /// </summary>
        private async void getMettreAJourDate()
        {
            // All sources start unset. Only the branches chosen below fill them, and the rest go
            // to the constructor as null.
            int? colonneCSV = null;
            string listeDirecte = null;
            string nbJour = null;
            string choixDate = null;
            // Not automatic is stored as false, not null.
            bool? dateAutomatique = false;
            FrameworkElement textLien = null;

            if (cb_dateJour.IsChecked.GetValueOrDefault())
            {
                dateAutomatique = true;
            }
            else if (cb_dateTexte.IsChecked.GetValueOrDefault())
            {
                // No linked text chosen yet means nothing is saved.
                if (cb_choixTexteDate.SelectedIndex <= -1)
                    return;

                // The Tag must be a non-empty string. Otherwise the save goes ahead with no text
                // link.
                if (cb_choixTexteDate.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag?.ToString() is string labelTag && !string.IsNullOrEmpty(labelTag))
                {
                    // The combo tag stores the name with spaces. It is turned back into the
                    // element name here, for example "Texte 1" becomes "Texte_1".
                    var assoc = AssociationDate.FindAssociationByElementName(labelTag.Replace(" ", "_"));
                    if (assoc != null)
                        textLien = assoc.Texte;
                }
            }
            else if (!string.IsNullOrEmpty(dp_Date.Text))
            {
                // The picker's text is saved as displayed, in the current culture, and parsed back
                // with DateTime.TryParse on load.
                choixDate = dp_Date.Text;
            }
            else
            {
                return;
            }

            // The offset is taken in this order: list, then CSV column, then a typed day count,
            // and "0" when empty. An unselected list or column cancels the save.
            if (cb_dateAjouterListe.IsChecked.GetValueOrDefault())
            {
                if (cb_choixvariableListe.SelectedIndex <= -1)
                    return;

                string nomDuNode = "";
                if (cb_choixvariableListe.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag != null)
                    nomDuNode = selectedItem.Tag.ToString();
                else return;

                listeDirecte = nomDuNode;
            }
            else if (cb_dateAjouterCsv.IsChecked.GetValueOrDefault())
            {
                if (cb_choixvariableJour.SelectedIndex <= -1)
                    return;

                // The index is saved as the CSV column that holds the day offset.
                colonneCSV = cb_choixvariableJour.SelectedIndex;
            }
            else if (!string.IsNullOrEmpty(tb_AjoutDate.Text) && tb_AjoutDate.Text != "")
            {
                nbJour = tb_AjoutDate.Text;
            }
            else
            {
                nbJour = "0";
            }

            // The text box may not exist yet when handlers fire during initialization. The default
            // format is used then.
            string formatChoisi = tb_FormatDateModif != null ? tb_FormatDateModif.Text : "dd/MM/yyyy";

            // The id is obtained after every early return has been passed, so a cancelled save
            // leaves the slot as it was.
            int newId = await updateMultiVariable("Date");
            AssociationManager.AssociationsByDateVariable.Add(new AssociationsDateVariable(frameworkElement, colonneCSV, dateAutomatique, listeDirecte, nbJour, textLien, choixDate, newId, 0, formatChoisi));
        }

        /// <summary>
        /// Switches between the text-date panel and the other two base-date panels. Both the
        /// text-date choice and the picked date are always cleared, so switching source discards
        /// the previous choice.
        /// </summary>
        private void getEtatCBDateTexte()
        {
            if (cb_dateTexte.IsChecked.GetValueOrDefault())
            {
                st_dateTexte.Visibility = Visibility.Visible;
                st_DateAuto.Visibility = Visibility.Collapsed;
                st_DateFixe.Visibility = Visibility.Collapsed;
            }
            else
            {
                st_dateTexte.Visibility = Visibility.Collapsed;
                st_DateAuto.Visibility = Visibility.Visible;
                st_DateFixe.Visibility = Visibility.Visible;
            }

            cb_choixTexteDate.SelectedIndex = -1;
            // With handlers attached and a date picked, clearing it raises
            // dp_Date_SelectedDateChanged, which saves with the checkbox state as it now stands.
            dp_Date.SelectedDate = null;
        }

        /// <summary>
        /// Checking the automatic date hides the text-date and fixed-date panels. Unchecking shows
        /// all three again. The earlier choices are cleared as in getEtatCBDateTexte.
        /// </summary>
        private void getEtatCBDateAuto()
        {
            if (cb_dateJour.IsChecked.GetValueOrDefault())
            {
                st_dateTexte_Principal.Visibility = Visibility.Collapsed;
                st_DateAuto.Visibility = Visibility.Visible;
                st_DateFixe.Visibility = Visibility.Collapsed;
            }
            else
            {
                st_dateTexte_Principal.Visibility = Visibility.Visible;
                st_DateAuto.Visibility = Visibility.Visible;
                st_DateFixe.Visibility = Visibility.Visible;
            }

            cb_choixTexteDate.SelectedIndex = -1;
            dp_Date.SelectedDate = null;
        }
        /// <summary>
        /// Accepts a signed integer offset such as "-3" or "+7" and then clears the list and CSV
        /// choices. A lone sign or empty text is left alone so that typing can continue. Other text
        /// is reset to "0".
        /// </summary>
        private void getEtatDateFixe()
        {
            string text = tb_AjoutDate.Text.Trim();

            if (string.IsNullOrEmpty(text) || text == "-" || text == "+")
            {
                return;
            }

            // InvariantCulture with AllowLeadingSign only: thousands separators and decimals are
            // rejected.
            bool success = int.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out int _);

            if (success)
            {
                // A valid typed offset excludes the list and CSV offsets, so they are cleared
                // before saving.
                cb_choixvariableListe.SelectedIndex = -1;
                cb_choixvariableJour.SelectedIndex = -1;

                st_ChoixColonne.Visibility = Visibility.Collapsed;
                st_ChoixListe.Visibility = Visibility.Collapsed;

                cb_dateAjouterListe.IsChecked = false;
                cb_dateAjouterCsv.IsChecked = false;

                // Saving happens only on valid integer text, so a half-typed "-" saves nothing.
                getMettreAJourDate();
            }
            else
            {
                // Writing "0" raises TextChanged again when handlers are attached. That call
                // parses "0" and saves an offset of 0, so typing "abc" ends with offset 0 stored.
                tb_AjoutDate.Text = "0";
                tb_AjoutDate.CaretIndex = tb_AjoutDate.Text.Length;
            }
        }

        /// <summary>
        /// Only the panels change here. Nothing is saved until a text date is chosen in
        /// cb_choixTexteDate.
        /// </summary>
        private void cb_dateTexte_Click(object sender, RoutedEventArgs e)
        {
            getEtatCBDateTexte();
        }

        /// <summary>
        /// Every selection change saves, including the change to -1. For -1, getMettreAJourDate
        /// returns early when the text-date box is checked.
        /// </summary>
        private void cb_choixTexteDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            getMettreAJourDate();
        }

        /// <summary>
        /// The state change runs before the save. It clears the picked date and the text date, so
        /// after unchecking nothing is saved until another source is chosen.
        /// </summary>
        private void cb_dateJour_Click(object sender, RoutedEventArgs e)
        {
            getEtatCBDateAuto();
            getMettreAJourDate();
        }

        private void tb_AjoutDate_TextChanged(object sender, TextChangedEventArgs e)
        {
            getEtatDateFixe();
        }

        private void dp_Date_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // When a text date was selected, clearing it raises
            // cb_choixTexteDate_SelectionChanged, which also saves. Both writes use the slot's id,
            // so the second replaces the first.
            cb_choixTexteDate.SelectedIndex = -1;
            getMettreAJourDate();
        }

        private void getEtatDateListe()
        {
            if (cb_dateAjouterListe.IsChecked.GetValueOrDefault())
            {
                cb_dateAjouterCsv.IsChecked = false;
                // Emptying the day-offset box raises tb_AjoutDate_TextChanged, which returns early
                // on empty text and saves nothing.
                tb_AjoutDate.Text = "";

                st_ChoixColonne.Visibility = Visibility.Collapsed;
                st_ChoixListe.Visibility = Visibility.Visible;

                cb_choixvariableListe.SelectedIndex = -1;
                cb_choixvariableJour.SelectedIndex = -1;
            }
            else
            {
                st_ChoixListe.Visibility = Visibility.Collapsed;

                cb_choixvariableListe.SelectedIndex = -1;
                cb_choixvariableJour.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Mirrors getEtatDateListe: the CSV column and the list are exclusive offset sources, and
        /// a typed day count is cleared when either is chosen.
        /// </summary>
        private void getEtatDateCSV()
        {
            if (cb_dateAjouterCsv.IsChecked.GetValueOrDefault())
            {
                cb_dateAjouterListe.IsChecked = false;
                tb_AjoutDate.Text = "";

                st_ChoixColonne.Visibility = Visibility.Visible;
                st_ChoixListe.Visibility = Visibility.Collapsed;

                cb_choixvariableListe.SelectedIndex = -1;
                cb_choixvariableJour.SelectedIndex = -1;
            }
            else
            {
                st_ChoixColonne.Visibility = Visibility.Collapsed;

                cb_choixvariableListe.SelectedIndex = -1;
                cb_choixvariableJour.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// The state method updates the panels before the save, so an unselected list makes
        /// getMettreAJourDate return without saving.
        /// </summary>
        private void cb_dateAjouterListe_Click(object sender, RoutedEventArgs e)
        {
            getEtatDateListe();
            getMettreAJourDate();
        }

        /// <summary>
        /// Same order as the list case, with the CSV column as the offset source.
        /// </summary>
        private void cb_dateAjouterCsv_Click(object sender, RoutedEventArgs e)
        {
            getEtatDateCSV();
            getMettreAJourDate();
        }

        private void cb_choixvariableListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            getMettreAJourDate();
        }

        private void cb_choixvariableJour_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            getMettreAJourDate();
        }

        private void bt_DateTexte_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Picking a preset writes its pattern into the editable box. That box's TextChanged
        /// handler is what saves the format.
        /// </summary>
        private void cb_FormatDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cb_FormatDate.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag != null)
            {
                if (tb_FormatDateModif != null)
                {
                    // Setting the box text raises tb_FormatDateModif_TextChanged when handlers are
                    // attached, and that handler performs the save.
                    tb_FormatDateModif.Text = selectedItem.Tag.ToString();
                }
            }
        }

        /// <summary>
        /// Each keystroke in the format box saves the whole date slot with the current text as the
        /// format.
        /// </summary>
        private void tb_FormatDateModif_TextChanged(object sender, TextChangedEventArgs e)
        {
            getMettreAJourDate();
        }

        /// <summary>
        /// Empty text saves nothing, so clearing the box keeps the last fixed text.
        /// </summary>
        private async void tb_Fixe_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cast works because this handler is attached only to tb_Fixe.
            var textB = (System.Windows.Controls.TextBox)sender;

            if (textB != null && textB.Text != "")
            {
                // Every non-empty edit replaces the slot's fixed text through updateMultiVariable.
                // Typing "abc" stores "a", then "ab", then "abc".
                int newId = await updateMultiVariable("Fixe");
                AssociationManager.AssociationByFixe.Add(new AssociationFixe(frameworkElement, textB.Text, newId));
            }
        }

        /// <summary>
        /// Unchecking removes only the first scan association found for the element, whatever its
        /// id.
        /// </summary>
        private async void getScan()
        {
            if (cb_Scan.IsChecked.GetValueOrDefault())
            {
                // Checking stores an active scan association under the slot's id.
                int newId = await updateMultiVariable("Scan");
                AssociationManager.AssociationsByScan.Add(new AssociationScan(frameworkElement, true, "", newId));
            }
            else
            {
                // This lookup takes no id, unlike the one in ouvrirLaBonnePage.
                var assocScan = AssociationManager.FindAssociationByElementNameScan(frameworkElement);
                if (assocScan != null)
                {
                    AssociationManager.AssociationsByScan.Remove(assocScan);
                }
            }
        }

        private void cb_Scan_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            getScan();
        }

        private void bt_ActiverScan_Click(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Choosing a column saves the series at once with the current start and increment.
        /// </summary>
        private void cb_choixvariableSerie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            getAjoutSeriesVariable();
        }

        /// <summary>
        /// Keeps the last valid integer. Non-numeric input restores it, and a leading zero is
        /// stripped: "05" becomes "5". Setting Text re-enters this handler with the stripped value.
        /// </summary>
        private void tb_LigneDep_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = tb_LigneDep.Text;

            // Empty text is accepted without saving, so the box can be cleared while typing.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (int.TryParse(text, out int testInt))
            {
                derniereLigneDepValide = testInt;

                if (text.Length > 1 && !text.StartsWith("0,") && text.StartsWith("0"))
                {
                    text = text.Substring(1);
                    tb_LigneDep.Text = text;
                    tb_LigneDep.CaretIndex = tb_LigneDep.Text.Length;
                }

                // The series is saved with the accepted value each time a valid integer is
                // entered.
                getAjoutSeriesVariable();
            }
            else
            {
                tb_LigneDep.Text = derniereLigneDepValide.ToString();
                tb_LigneDep.CaretIndex = tb_LigneDep.Text.Length;
            }
        }

        /// <summary>
        /// Applies the same rules as tb_LigneDep_TextChanged, with derniereIncrementationValide as
        /// the fallback. Typing "x" after "3" puts "3" back.
        /// </summary>
        private void tb_incrementation_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = tb_incrementation.Text;

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (int.TryParse(text, out int testInt))
            {
                derniereIncrementationValide = testInt;

                if (text.Length > 1 && !text.StartsWith("0,") && text.StartsWith("0"))
                {
                    text = text.Substring(1);
                    tb_incrementation.Text = text;
                    tb_incrementation.CaretIndex = tb_incrementation.Text.Length;
                }

                getAjoutSeriesVariable();
            }
            else
            {
                tb_incrementation.Text = derniereIncrementationValide.ToString();
                tb_incrementation.CaretIndex = tb_incrementation.Text.Length;
            }
        }

        /// <summary>
        /// Unparsable fields count as 0. The starting row is also passed as the current value, so a
        /// saved series restarts from the start row.
        /// </summary>
        public async void getAjoutSeriesVariable()
        {
            // Nothing is saved until a column is chosen, so typed start and increment values wait
            // for cb_choixvariableSerie.
            if (cb_choixvariableSerie.SelectedIndex != -1)
            {
                // Both fields are parsed before the await, so the saved values are the texts
                // present when the event fired.
                int.TryParse(tb_LigneDep.Text, out int ligneDep);
                int.TryParse(tb_incrementation.Text, out int incrementation);
                int newId = await updateMultiVariable("Série");

                // The selected column index is stored, and the starting row is passed both as
                // start and as current value.
                AssociationManager.AssociationsBySerie.Add(new AssociationsSerie(frameworkElement, cb_choixvariableSerie.SelectedIndex, ligneDep, incrementation, newId, ligneDep));

                // Awaited after the association is added, so the refresh sees the new series.
                await AssociationManager.getMettreAJourVariable(frameworkElement);
            }
        }

        /// <summary>
        /// Dots and commas are stripped before parsing: "1.000" becomes "1000". Assigning Text
        /// re-raises this handler. The edited box supplies its parsed value and the other fields
        /// are read as they are.
        /// </summary>
        private async void tb_Num_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Shared by the six numbering boxes. textB.Name decides which argument the parsed
            // value replaces.
            var textB = (System.Windows.Controls.TextBox)sender;

            if (textB != null && textB.Text != "")
            {
                textB.Text = textB.Text.Replace(".", "").Replace(",", "");

                // A sign is accepted, so "-5" saves -5. Text such as "12a" fails and empties the
                // box.
                if (int.TryParse(textB.Text, out int valeur))
                {
                    // The id is obtained before the other fields are read. This keeps the slot
                    // bound to "Numéro" even when a field is unparsable and saved as 0.
                    int newId = await updateMultiVariable("Numéro");

                    int.TryParse(tb_Depart_Num.Text, out int depart);
                    int.TryParse(tb_valeur_Num.Text, out int valeur_courrante);
                    int.TryParse(tb_limit_Num.Text, out int limit);
                    int.TryParse(tb_increment_Num.Text, out int increment);
                    int.TryParse(tb_repetition_Num.Text, out int repetition);
                    int.TryParse(tb_zero_Num.Text, out int nbrZero);

                    // Only the argument matching the edited box comes from valeur. The others come
                    // from the fields parsed just above.
                    switch (textB.Name)
                    {
                        case "tb_Depart_Num":
                            AssociationManager.AssociationsByNumero.Add(new AssociationNumero(frameworkElement, valeur, valeur_courrante, limit, increment, repetition, nbrZero, 1, newId));
                            break;
                        case "tb_valeur_Num":
                            AssociationManager.AssociationsByNumero.Add(new AssociationNumero(frameworkElement, depart, valeur, limit, increment, repetition, nbrZero, 1, newId));
                            break;
                        case "tb_limit_Num":
                            AssociationManager.AssociationsByNumero.Add(new AssociationNumero(frameworkElement, depart, valeur_courrante, valeur, increment, repetition, nbrZero, 1, newId));
                            break;
                        case "tb_increment_Num":
                            AssociationManager.AssociationsByNumero.Add(new AssociationNumero(frameworkElement, depart, valeur_courrante, limit, valeur, repetition, nbrZero, 1, newId));
                            break;
                        case "tb_repetition_Num":
                            AssociationManager.AssociationsByNumero.Add(new AssociationNumero(frameworkElement, depart, valeur_courrante, limit, increment, valeur, nbrZero, 1, newId));
                            break;
                        case "tb_zero_Num":
                            AssociationManager.AssociationsByNumero.Add(new AssociationNumero(frameworkElement, depart, valeur_courrante, limit, increment, repetition, valeur, 1, newId));
                            break;
                    }
                }
                else
                {
                    // Emptying the box raises TextChanged again, and that call returns at the
                    // empty-text check.
                    textB.Text = "";
                }
            }
        }

        /// <summary>
        /// The tag holds the linked element's name. It is looked up as a text element first and
        /// then as a code.
        /// </summary>
        private async void cb_Lien_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // -1, reached when the combo is reset, saves nothing.
            if (cb_Lien.SelectedIndex > -1)
            {
                string nameParent = cb_Lien.SelectedItem.ToString();

                if (cb_Lien.SelectedItem is ComboBoxItem selectedItem)
                {
                    // The Tag, not the displayed text, is the element name used for lookup.
                    nameParent = selectedItem.Tag.ToString();
                }
                else return;

                if (nameParent != null)
                {
                    int newId = await updateMultiVariable("Lien");

                    // Both lookups run. The text element wins when one exists under that name.
                    ElementTexteEnregistre texteParent = ElementTexteEnregistre.TrouverDepuisTextBoxNom(nameParent);
                    AssociationManagerCode codeParent = AssociationManagerCode.FindAssociationByCode(nameParent);

                    if (texteParent != null)
                    {
                        // For a text element, the link stores its input text box as the parent.
                        AssociationManager.AssociationElements.Add(new AssociationManager.AssociationElement(frameworkElement, newId, texteParent.InputTexte));
                    }
                    else if (codeParent != null)
                    {
                        // For a code, the link stores its Image as the parent.
                        AssociationManager.AssociationElements.Add(new AssociationManager.AssociationElement(frameworkElement, newId, codeParent.Image));
                    }
                }
            }
        }

        /// <summary>
        /// A change in any of the six serial combos reruns the whole validation and test open.
        /// </summary>
        private void cb_ChoiPortCom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            getRs232Choix();
        }

        private void tb_Serial_232_TextChanged(object sender, TextChangedEventArgs e)
        {
            getRs232Choix();
        }

        private void tb_CaracDep_232_TextChanged(object sender, TextChangedEventArgs e)
        {
            getRs232Choix();
        }

        /// <summary>
        /// Runs only when all six combos have an item with a tag. The "no port" entry has a null
        /// tag, so it never triggers a test.
        /// </summary>
        private async void getRs232Choix()
        {
            if (cb_ChoiPortCom.SelectedIndex > -1 && cb_ChoixParity.SelectedIndex > -1 && cb_ChoixFlux.SelectedIndex > -1 && cb_ChoixStopBit.SelectedIndex > -1 && cb_ChoixDataBit.SelectedIndex > -1 && cb_ChoixVitesse.SelectedIndex > -1)
            {
                if (cb_ChoiPortCom.SelectedItem is ComboBoxItem selectedPortItem && selectedPortItem.Tag != null &&
                    cb_ChoixParity.SelectedItem is ComboBoxItem selectedParityItem && selectedParityItem.Tag != null &&
                    cb_ChoixFlux.SelectedItem is ComboBoxItem selectedFlowItem && selectedFlowItem.Tag != null &&
                    cb_ChoixStopBit.SelectedItem is ComboBoxItem selectedStopBitItem && selectedStopBitItem.Tag != null &&
                    cb_ChoixDataBit.SelectedItem is ComboBoxItem selectedDataItem && selectedDataItem.Tag != null &&
                    cb_ChoixVitesse.SelectedItem is ComboBoxItem selectedSpeedItem && selectedSpeedItem.Tag != null)
                {
                    // Tags carry the machine values: the port name, the baud number, and enum
                    // names or numbers for the rest.
                    string portCom = selectedPortItem.Tag.ToString();
                    string vitesse = selectedSpeedItem.Tag.ToString();
                    string valeurFlux = selectedFlowItem.Tag.ToString();
                    string valeurParity = selectedParityItem.Tag.ToString();
                    string valeurStopBit = selectedStopBitItem.Tag.ToString();
                    string valeurDataBit = selectedDataItem.Tag.ToString();

                    string msgTitre = _lang.GetFromPage("Erreur_Generique", "err_rs232");

                    // The baud Tag must be an integer, for example "9600".
                    if (!int.TryParse(vitesse, out int vitesseSerial))
                    {
                        W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_vitesse"), "erreur", this);
                        return;
                    }
                    if (!int.TryParse(valeurDataBit, out int dataBits))
                    {
                        W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_databits"), "erreur", this);
                        return;
                    }
                    // Enum.TryParse ignores case and also accepts numeric text, so "none" gives
                    // Parity.None and "1" gives StopBits.One.
                    if (!Enum.TryParse(valeurParity, true, out Parity parity))
                    {
                        W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_parite"), "erreur", this);
                        return;
                    }
                    if (!Enum.TryParse(valeurStopBit, true, out StopBits stopBits))
                    {
                        W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_stopbit"), "erreur", this);
                        return;
                    }
                    if (!Enum.TryParse(valeurFlux, true, out Handshake handshake))
                    {
                        W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_flux"), "erreur", this);
                        return;
                    }

                    // Every port held by the application is closed first, so the test open below
                    // is not refused because the port is already in use.
                    GestionRS232.Instance.CloseAllSerialPorts();

                    // A fresh port object is configured for each test and disposed on every exit
                    // path below.
                    SerialPort newSerialPort = new SerialPort();
                    // Each property is set separately so that the message names the setting the
                    // driver rejected.
                    try { newSerialPort.PortName = portCom; } catch (Exception) { W_MessageBox.AfficherMessageBox(msgTitre, string.Format(_lang.GetFromPage("Message_Erreur_RS232", "err_prop_portname"), portCom), "erreur", this); newSerialPort.Dispose(); return; }
                    try { newSerialPort.BaudRate = vitesseSerial; } catch (Exception) { W_MessageBox.AfficherMessageBox(msgTitre, string.Format(_lang.GetFromPage("Message_Erreur_RS232", "err_prop_bauds"), vitesseSerial), "erreur", this); newSerialPort.Dispose(); return; }
                    try { newSerialPort.Parity = parity; } catch (Exception) { W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_prop_parite"), "erreur", this); newSerialPort.Dispose(); return; }
                    try { newSerialPort.DataBits = dataBits; } catch (Exception) { W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_prop_databits"), "erreur", this); newSerialPort.Dispose(); return; }
                    try { newSerialPort.StopBits = stopBits; } catch (Exception) { W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_prop_stopbits"), "erreur", this); newSerialPort.Dispose(); return; }
                    try { newSerialPort.Handshake = handshake; } catch (Exception) { W_MessageBox.AfficherMessageBox(msgTitre, _lang.GetFromPage("Message_Erreur_RS232", "err_prop_flux"), "erreur", this); newSerialPort.Dispose(); return; }

                    // The port is opened only as a test. The association is recorded after a
                    // successful open, and the port is closed again.
                    try
                    {
                        // The association is added only after Open succeeds, so a rejected
                        // configuration changes nothing in the slot.
                        newSerialPort.Open();

                        int newId = await updateMultiVariable("RS232");
                        AssociationManager.AssociationsByRS232.Add(new AssociationRS232(frameworkElement, portCom, vitesseSerial, valeurFlux, valeurParity, valeurStopBit, valeurDataBit, "", newId));

                        string msgSucces = string.Format(_lang.GetFromPage("Info_Generique", "info_succes"), portCom);
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "info"), msgSucces, "info", this);

                        // The test port is closed and disposed once the association is saved.
                        newSerialPort.Close();
                        newSerialPort.Dispose();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        newSerialPort.Dispose();
                        string msg = string.Format(_lang.GetFromPage("Message_Erreur_RS232", "err_open_refuse"), portCom);
                        W_MessageBox.AfficherMessageBox(msgTitre, msg, "erreur", this);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        newSerialPort.Dispose();
                        string msg = string.Format(_lang.GetFromPage("Message_Erreur_RS232", "err_open_incompatible"), portCom);
                        W_MessageBox.AfficherMessageBox(msgTitre, msg, "erreur", this);
                    }
                    catch (IOException)
                    {
                        newSerialPort.Dispose();
                        string msg = string.Format(_lang.GetFromPage("Message_Erreur_RS232", "err_open_introuvable"), portCom);
                        W_MessageBox.AfficherMessageBox(msgTitre, msg, "erreur", this);
                    }
                    catch (Exception ex)
                    {
                        newSerialPort.Dispose();
                        string msg = string.Format(_lang.GetFromPage("Message_Erreur_RS232", "err_open_inconnue"), portCom, ex.Message);
                        W_MessageBox.AfficherMessageBox(msgTitre, msg, "erreur", this);
                    }
                }
            }
        }

        /// <summary>
        /// Each entry's tag is its first token, for example "COM3" from "COM3 - USB Serial (COM3)".
        /// The first port is selected.
        /// </summary>
        private void RefreshPorts()
        {
            // The list is rebuilt from scratch, so a port that has disappeared is no longer
            // offered.
            cb_ChoiPortCom.Items.Clear();

            List<string> ports = GetSerialPortDescriptions();

            if (ports.Count > 0)
            {
                foreach (string port in ports)
                {
                    // The first space-separated token is the COM name produced by
                    // GetSerialPortDescriptions.
                    string portName = port.Split(' ').First();
                    var item = new ComboBoxItem()
                    {
                        Content = port,
                        Tag = portName
                    };
                    item.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte");
                    cb_ChoiPortCom.Items.Add(item);
                }
                // With handlers attached this selection raises SelectionChanged. ouvrirLaBonnePage
                // and Modification_Loaded call this with them detached.
                cb_ChoiPortCom.SelectedIndex = 0;
            }
            else
            {
                // The literal placeholder is not translated. Its null Tag makes getRs232Choix skip
                // the test.
                var itemAucun = new ComboBoxItem()
                {
                    Content = "Aucun port COM détecté",
                    Tag = null
                };
                cb_ChoiPortCom.Items.Add(itemAucun);
            }
        }

        private List<string> GetSerialPortDescriptions()
        {
            List<string> portsList = new List<string>();

            try
            {
                // The WMI query asks for Plug and Play devices whose caption contains "(COM",
                // which is how Windows shows serial ports.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        string name = obj["Caption"].ToString();
                        if (name != null)
                        {
                            // The port name is taken from the caption's last parenthesis: "Device
                            // (COM3)" gives "COM3".
                            string com = name.Split('(').Last().TrimEnd(')');

                            // Captions whose last parenthesis does not start with "COM" are
                            // skipped.
                            if (com.StartsWith("COM"))
                            {
                                // Each entry becomes "COM3 - Device (COM3)": the port name, then
                                // the full caption.
                                portsList.Add($"{com} - {name}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On a query error the message is shown, and the ports gathered so far are still
                // returned, sorted.
                MessageBox.Show(_lang.GetFromPage("Message_Erreur_Modification", "4") + " " + ex.Message);
            }

            // Ports are sorted by number, so COM10 comes after COM9. Names without a number sort
            // last.
            return portsList
                .OrderBy(p => int.TryParse(p.Split(' ')[0].Replace("COM", ""), out int n) ? n : int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Tests a TCP connection with a 1500 ms limit. The association is saved even after a
        /// timeout or error, which are only reported as warnings.
        /// </summary>
        private async void bt_ValiderEthernet_Click(object sender, RoutedEventArgs e)
        {
            string ip = $"{tbEthIp1.Text.Trim()}.{tbEthIp2.Text.Trim()}.{tbEthIp3.Text.Trim()}.{tbEthIp4.Text.Trim()}";
            string portText = tb_Eth_Port.Text.Trim();

            string errTitre = _lang.GetFromPage("Erreur_Generique", "err_ethernet") ?? "Erreur Ethernet";
            string msgTitreAtt = _lang.GetFromPage("MessageBox", "titre_3") ?? "Attention";
            string msgTitreInfo = _lang.GetFromPage("Info_Generique", "info") ?? "Information";

            // The port must be 1..65535. Octets are only checked as non-empty, and the digits-only
            // input filter keeps them numeric.
            if (string.IsNullOrEmpty(tbEthIp1.Text) || string.IsNullOrEmpty(tbEthIp2.Text) ||
                string.IsNullOrEmpty(tbEthIp3.Text) || string.IsNullOrEmpty(tbEthIp4.Text) ||
                !int.TryParse(portText, out int port) || port <= 0 || port > 65535)
            {
                W_MessageBox.AfficherMessageBox(errTitre, _lang.GetFromPage("Message_Erreur_Ethernet", "err_ip_port"), "erreur", this);
                return;
            }

            try
            {
                using (TcpClient testClient = new TcpClient())
                {
                    // The connection attempt races a 1500 ms delay, so the window does not wait
                    // for the system connect timeout.
                    var connectTask = testClient.ConnectAsync(ip, port);

                    var timeoutTask = Task.Delay(1500);
                    var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                    // On timeout only a warning is shown. The client is disposed when the using
                    // block ends.
                    if (completedTask != connectTask)
                    {
                        string msgAtt = _lang.GetFormattedFromPage("Message_Erreur_Ethernet", "warn_timeout", ip, port);
                        W_MessageBox.AfficherMessageBox(msgTitreAtt, msgAtt, "attention", this);
                    }
                    else
                    {
                        // Awaiting the finished task raises a failed connection here, so it is
                        // reported by the catch below.
                        await connectTask;
                        testClient.Close();

                        string msgInfo = _lang.GetFormattedFromPage("Message_Erreur_Ethernet", "info_succes", ip, port);
                        W_MessageBox.AfficherMessageBox(msgTitreInfo, msgInfo, "info", this);
                    }
                }
            }
            catch (Exception msgErr)
            {
                string msgAtt = _lang.GetFormattedFromPage("Message_Erreur_Ethernet", "warn_echec", ip, port, msgErr.Message);
                W_MessageBox.AfficherMessageBox(msgTitreAtt, msgAtt, "attention", this);
            }

            // Clients are closed before the association changes and recreated afterwards, so the
            // new address is picked up.
            GestionEthernet.Instance.CloseAllEthernetClients();

            // The slot is saved as "Ethernet" whether or not the test connected.
            int newId = await updateMultiVariable("Ethernet");
            AssociationManager.AssociationsByEthernet.Add(new AssociationEthernet(frameworkElement, ip, port, "Ethernet", newId));

            // Clients are recreated only after the new association is in place.
            GestionEthernet.Instance.InitializeEthernetClients();
        }

        private void IpTextBoxEth_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Typed text must be digits. Pasted text does not raise this event.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void IpTextBoxEth_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Typing a period moves to the next octet instead of inserting it.
            if (e.Key == Key.OemPeriod || e.Key == Key.Decimal)
            {
                e.Handled = true;
                System.Windows.Controls.TextBox currentTextBox = sender as System.Windows.Controls.TextBox;

                // In the fourth box the period is swallowed and focus stays.
                if (currentTextBox.Name == "tbEthIp1") { tbEthIp2.Focus(); }
                else if (currentTextBox.Name == "tbEthIp2") { tbEthIp3.Focus(); }
                else if (currentTextBox.Name == "tbEthIp3") { tbEthIp4.Focus(); }
            }
        }

        /// <summary>
        /// Shared by the first three address boxes. It moves focus once three characters are typed,
        /// for example after "192".
        /// </summary>
        private void IpTextBoxEth_TextChanged(object sender, TextChangedEventArgs e)
        {
            System.Windows.Controls.TextBox currentTextBox = sender as System.Windows.Controls.TextBox;

            // A full three-digit octet moves focus to the next box. The fourth box has no
            // TextChanged handler.
            if (currentTextBox != null && currentTextBox.Text.Length == 3)
            {
                if (currentTextBox.Name == "tbEthIp1") { tbEthIp2.Focus(); }
                else if (currentTextBox.Name == "tbEthIp2") { tbEthIp3.Focus(); }
                else if (currentTextBox.Name == "tbEthIp3") { tbEthIp4.Focus(); }
            }
        }

        /// <summary>
        /// On close, slots still carrying the placeholder type, or no type, are dropped with their
        /// associations. The remaining slots are renumbered 1..n. The result is then registered as
        /// a single undo step.
        /// </summary>
        private async void Modification_Closed(object sender, EventArgs e)
        {
            // A slot counts as empty when its type equals the translated placeholder text. This
            // matches only if the language did not change while the window was open.
            var multiVariablesAEffacer = AssociationManager.MultiVariables
                .Where(v => v.Element == frameworkElement && (string.IsNullOrEmpty(v.TypeVariable) || v.TypeVariable == _lang.GetFromPage("Message_Info_Modification", "1")))
                .ToList();

            // Each empty slot loses its associations first, then the slot itself.
            foreach (var mv in multiVariablesAEffacer)
            {
                AssociationManager.getRemoveLesVariableWithId(frameworkElement, mv.IdVariable);
                AssociationManager.MultiVariables.Remove(mv);
            }

            var multiVariables = AssociationManager.MultiVariables
                .Where(v => v.Element == frameworkElement)
                .OrderBy(v => v.Emplacement).ToList();

            // The remaining slots are numbered 1..n in their current order, so a gap left by a
            // removed slot disappears.
            for (int i = 0; i < multiVariables.Count; i++)
            {
                multiVariables[i].Emplacement = i + 1;
            }

            // When the element had no variables before and has none now, the initial state is
            // restored and no undo step is recorded. This avoids an undo entry that changes
            // nothing.
            if (multiVariables.Count == 0)
            {
                // When slots existed before and none remain, the code goes on and records an undo
                // step that brings them back.
                if (_snapshotInitial.Multi.Count == 0)
                {
                    await AssociationManager.RestaurerSnapshotVariables(frameworkElement, _snapshotInitial);
                    return;
                }
            }

            // This snapshot is taken after the cleanup and renumbering above, so redo reproduces
            // the tidied state.
            var snapshotFinal = AssociationManager.PrendreSnapshotVariables(frameworkElement);

            // A local copy is captured so the undo and redo delegates keep targeting this element
            // after the window is gone.
            var elementCible = frameworkElement;

            // The first delegate reapplies the final snapshot and the second restores the one
            // taken in the constructor. The returned tasks are discarded, so the restores are not
            // awaited.
            Controle_Z_Y.Instance.ExecuteAction(
                () => { _ = AssociationManager.RestaurerSnapshotVariables(elementCible, snapshotFinal); },
                () => { _ = AssociationManager.RestaurerSnapshotVariables(elementCible, _snapshotInitial); },
                "Modifications des Variables"
            );
        }
    }
}
