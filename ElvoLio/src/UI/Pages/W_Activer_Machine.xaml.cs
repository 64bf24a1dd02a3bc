using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Settings;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElvoLio.UI.Pages
{
    public partial class W_Activer_Machine : Window
    {
        /// <summary>
        /// Shared translator. Every label is read through it with a page key and an entry key, and
        /// many calls fall back to a French literal when the entry comes back null.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;

        /// <summary>
        /// Items source of cbBluetoothDevices, set once in the constructor. Both Bluetooth loaders
        /// add to it in place, skip addresses already present, and re-sort it with paired devices
        /// first.
        /// </summary>
        public ObservableCollection<DiscoveredBluetoothDevice> AppareilsBT { get; set; } = new ObservableCollection<DiscoveredBluetoothDevice>();
        /// <summary>
        /// Row shown in the Bluetooth combo box. Address holds the colon-separated upper-case form
        /// used both as duplicate key and as pairing input, and IsPaired decides whether linking
        /// must pair with Windows first.
        /// </summary>
        public class DiscoveredBluetoothDevice
        {
            public string Name { get; set; } = "";
            public string Address { get; set; } = "";
            public bool IsPaired { get; set; }
            public string DisplayName { get; set; } = "";
        }

        /// <summary>
        /// Log sink for failures in WMI queries, Bluetooth work and linking; every write goes
        /// through getReadLog with a level constant.
        /// </summary>
        private Gestion_Des_Logs logs = new Gestion_Des_Logs();
        private GenerationCodeUnique GCU = new GenerationCodeUnique();
        /// <summary>
        /// Hardware identifier of this PC, fixed at construction. It is the first part of every
        /// machine ID hashed in btLierMachine_Click and is sent with each licence validation
        /// request.
        /// </summary>
        private readonly string idPC = "";
        /// <summary>
        /// Current category key. Its values are the literal strings set in Category_Checked, and
        /// they must match DefinitionMachine.Categorie in the catalogue, the Categorie saved on
        /// installed machines and the key passed to the licence limit lookup.
        /// </summary>
        private string typeMachineSelectionne = "Imprimantes";
        /// <summary>
        /// Model or queue name the configuration view works on. btLierMachine_Click may replace it
        /// with the chosen Windows queue name before that name is hashed and saved.
        /// </summary>
        private string nomMachineSelectionnee = "";
        /// <summary>
        /// Manufacturer chip in effect. Either the translated 'all' text or the literal "Tous"
        /// means that no manufacturer filter applies.
        /// </summary>
        private string fabricantSelectionne = "Tous";
        /// <summary>
        /// Set only while BasculerFiltreVisuelSurTous checks the 'all' chip from code. The chip's
        /// Checked handler then records the choice but does not clear the search or start another
        /// refresh.
        /// </summary>
        private bool _basculeFiltreEnCours;
        /// <summary>
        /// One token source shared by every list refresh and Windows printer scan. Each entry point
        /// cancels the previous source and creates a fresh one, so only the latest request keeps
        /// filling the list.
        /// </summary>
        private CancellationTokenSource? _printerSearchCts;
        /// <summary>
        /// Queue selector and its caption. InitialiserSelecteurFilesWindows builds them on first
        /// use and reuses them for later models.
        /// </summary>
        private ComboBox? _cbFilesWindowsMatching;
        private TextBlock? _tbInfoFilesWindows;

        /// <summary>
        /// Keywords, matched case-insensitively against queue name or driver name, that mark a
        /// Windows queue as an engraving device. One keyword appears in both lists, so such a queue
        /// counts as engraving and plotter at once and is kept out of the printer category.
        /// </summary>
        private readonly string[] motsClesGravure = { "epilog", "trotec", "gravograph", "roland", "gcc", "laser", "engraver", "rayjet", "omtech" };
        /// <summary>
        /// Keywords that mark a Windows queue as a plotter when LoadWindowsPrintersAsync sorts
        /// queues into categories without a search term.
        /// </summary>
        private readonly string[] motsClesTraceurs = { "secabo", "roland", "graphtec", "saga", "mimaki", "summa", "cameo", "silhouette" };

        public W_Activer_Machine()
        {
            this.InitializeComponent();

            // Prefers the hardware ID already set by the licence window and computes one only when
            // that value is null or empty, so machine IDs stay tied to the ID the active licence
            // uses.
            idPC = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId) ? W_ActiverLicence.ActiveHardwareId : GCU.ObtenirSecureHardwareID();

            // Labels are filled before the window is shown. The machine list waits for Loaded,
            // when the category radios and the list box are ready.
            Traduction_De_La_Page();

            this.Loaded += Window_Loaded;
            // The binding is set once. Later loaders change the collection in place and never
            // replace it, so the combo box keeps following it.
            cbBluetoothDevices.ItemsSource = AppareilsBT;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancels any pending search delay or printer scan, so background work stops posting
            // cards into a closed window.
            _printerSearchCts?.Cancel();
            _printerSearchCts?.Dispose();
            _printerSearchCts = null;
            base.OnClosed(e);
        }

        // =====================================================================
        // TRADUCTION ET CHARGEMENT
        // =====================================================================

        private void Traduction_De_La_Page()
        {
            // Selects the page on the language manager before the GetFromPage calls. Named
            // controls that are null-checked or resolved through FindName are skipped when absent;
            // the others are assumed to exist.
            _lang.SetPage("ActiverMachine");

            this.Title = _lang.GetFromPage("ActiverMachine", "window_title");
            txt_SetupTitle.Text = _lang.GetFromPage("ActiverMachine", "setup_title");
            txt_TitrePage.Text = _lang.GetFromPage("ActiverMachine", "titre_page");
            txt_SousTitrePage.Text = _lang.GetFromPage("ActiverMachine", "sous_titre_page");

            txt_MenuImprimantes.Text = _lang.GetFromPage("ActiverMachine", "menu_imprimantes");
            txt_MenuJetEncre.Text = _lang.GetFromPage("ActiverMachine", "menu_jet_encre");
            txt_MenuGravure.Text = _lang.GetFromPage("ActiverMachine", "menu_gravure");
            if (txt_MenuBanderolage != null) txt_MenuBanderolage.Text = _lang.GetFromPage("ActiverMachine", "menu_banderolage");
            if (txt_EquipementIntrouvable != null) txt_EquipementIntrouvable.Text = _lang.GetFromPage("ActiverMachine", "equipement_introuvable");
            if (txt_MenuPrintCut != null) txt_MenuPrintCut.Text = _lang.GetFromPage("ActiverMachine", "menu_print_cut");
            if (txt_MenuLaser != null) txt_MenuLaser.Text = _lang.GetFromPage("ActiverMachine", "menu_laser");
            if (txt_MenuTraceur != null) txt_MenuTraceur.Text = _lang.GetFromPage("ActiverMachine", "menu_traceur");

            tbPlaceholderRecherche.Text = _lang.GetFromPage("ActiverMachine", "recherche_placeholder");
            txt_AucunEquipement.Text = _lang.GetFromPage("ActiverMachine", "aucun_equipement");
            txt_Etape1Protocole.Text = _lang.GetFromPage("ActiverMachine", "etape1_protocole");

            txtTitreParams.Text = _lang.GetFromPage("ActiverMachine", "etape2_params");
            txt_ParamDriverTitre.Text = _lang.GetFromPage("ActiverMachine", "param_driver_titre");
            txt_ParamDriverDesc.Text = _lang.GetFromPage("ActiverMachine", "param_driver_desc");

            txt_BoutonSauvegarderLier.Text = _lang.GetFromPage("ActiverMachine", "btn_sauvegarder_lier");
            txt_BoutonSkip.Text = _lang.GetFromPage("ActiverMachine", "btn_skip");

            txtEtatAssistantUSB.Text = _lang.GetFromPage("ActiverMachine", "usb_etape1");

            if (this.FindName("txt_TraceurUsbTitre") is TextBlock tTitre) tTitre.Text = _lang.GetFromPage("ActiverMachine", "traceur_usb_titre");
            if (this.FindName("txt_IdentifierTraceur") is TextBlock tIdentif) tIdentif.Text = _lang.GetFromPage("ActiverMachine", "identifier_traceur");
            if (txt_ParamUsbTitre != null) txt_ParamUsbTitre.Text = _lang.GetFromPage("ActiverMachine", "param_usb_titre");
            if (this.FindName("txt_IpMachineTitre") is TextBlock tIp) tIp.Text = _lang.GetFromPage("ActiverMachine", "ip_machine_titre");
            if (this.FindName("txt_AppareilBTTitre") is TextBlock tBT) tBT.Text = _lang.GetFromPage("ActiverMachine", "appareil_bt_titre");
            if (txtSearchBT != null) txtSearchBT.Text = _lang.GetFromPage("ActiverMachine", "recherche_btn");
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // First fill of the list, with no search text and the default category. Afterwards the
            // skip button text is set according to whether any machine is installed yet.
            await RafraichirListeMachines("");
            MettreAJourBoutonsNavigation();
        }

        // =====================================================================
        // EVENEMENTS TITRE / FERMETURE
        // =====================================================================

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless title bar move the window. DragMove is called only while the
            // left button is down, because WPF throws otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// The same button either returns to the hub or skips setup. Once at least one machine is
        /// installed, its text switches to the return wording. It is called after the first load
        /// and after each successful link.
        /// </summary>
        private void MettreAJourBoutonsNavigation()
        {
            if (AppConfig.Current.MachinesInstallees.Count > 0)
            {
                if (txt_BoutonSkip != null)
                {
                    txt_BoutonSkip.Text = _lang.GetFromPage("ActiverMachine", "btn_retourner_hub") ?? "Retourner au Hub";
                }
            }
            else
            {
                if (txt_BoutonSkip != null)
                {
                    txt_BoutonSkip.Text = _lang.GetFromPage("ActiverMachine", "btn_skip") ?? "Continuer sans ajouter d'équipement pour l'instant";
                }
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Hands control back to the main hub on close. An existing hub is restored from
            // minimised and activated; with no hub and no W_Principal window open, a new hub is
            // created and made MainWindow, so the application still has a main window once this
            // one is gone.
            var hub = Application.Current.Windows.OfType<W_Hub_Principal>().FirstOrDefault();
            int printWindowsCount = Application.Current.Windows.OfType<W_Principal>().Count();

            if (hub != null)
            {
                if (hub.WindowState == WindowState.Minimized)
                    hub.WindowState = WindowState.Normal;
                hub.Activate();
            }
            else if (printWindowsCount < 1)
            {
                var newHub = new W_Hub_Principal();
                Application.Current.MainWindow = newHub;
                newHub.Show();
            }

            base.OnClosing(e);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => this.Close();

        // =====================================================================
        // LOGIQUE D'AFFICHAGE ET RECHERCHE
        // =====================================================================

        private async void Category_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still being built. Those events are ignored until
            // the window has loaded, and Window_Loaded performs the first refresh.
            if (!this.IsLoaded) return;

            // The first checked radio in this order wins. If none is checked, the previous
            // category stays. The optional radios are null-checked.
            if (rbImprimantes.IsChecked == true) typeMachineSelectionne = "Imprimantes";
            else if (rbGravure.IsChecked == true) typeMachineSelectionne = "Gravure";
            else if (rbJetEncre.IsChecked == true) typeMachineSelectionne = "JetEncre";
            else if (rbTraceur != null && rbTraceur.IsChecked == true) typeMachineSelectionne = "Traceur";
            else if (rbPrintAndCut != null && rbPrintAndCut.IsChecked == true) typeMachineSelectionne = "PrintAndCut";
            else if (rbBanderolage != null && rbBanderolage.IsChecked == true) typeMachineSelectionne = "Banderolage";
            else if (rbLaser != null && rbLaser.IsChecked == true) typeMachineSelectionne = "Laser";

            // A category change always returns to the list view and empties the search box.
            // Clearing a non-empty box raises TextChanged, which starts its own delayed refresh;
            // the token replaced below cancels it.
            viewConfiguration.Visibility = Visibility.Collapsed;
            viewListeMachines.Visibility = Visibility.Visible;
            tbRecherche.Text = "";

            if (panelAssistantUSB != null)
            {
                // The USB detection assistant is shown only for the two categories that use a
                // cutting plotter.
                panelAssistantUSB.Visibility = (typeMachineSelectionne == "Traceur" || typeMachineSelectionne == "PrintAndCut") ? Visibility.Visible : Visibility.Collapsed;
            }

            // Rebuilding the chips resets the manufacturer to 'all' before the list loads, so the
            // new category is never filtered by the manufacturer chosen in the previous category.
            GenererFiltresFabricants();

            _printerSearchCts?.Cancel();
            _printerSearchCts = new CancellationTokenSource();
            await RafraichirListeMachines("", _printerSearchCts.Token);
        }

        private async void tbRecherche_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounces typing. Every keystroke cancels the previous token and waits 300 ms, so
            // only the last keystroke of a burst reaches RafraichirListeMachines. For example,
            // three letters typed 100 ms apart cancel the first two waits and refresh once, 300 ms
            // after the third. A cancelled wait throws TaskCanceledException, which is swallowed.
            _printerSearchCts?.Cancel();
            _printerSearchCts = new CancellationTokenSource();
            var token = _printerSearchCts.Token;

            try
            {
                await Task.Delay(300, token);
                await RafraichirListeMachines(tbRecherche.Text, token);
            }
            catch (TaskCanceledException) { }
        }

        private void GenererFiltresFabricants()
        {
            // Builds one chip per distinct catalogue manufacturer of the current category, sorted
            // alphabetically, after an 'all' chip that starts checked. Entries whose manufacturer
            // is "Système" never get a chip. When the category has no such entry, the whole bar is
            // hidden.
            if (spFiltresFabricants == null) return;
            spFiltresFabricants.Children.Clear();

            // The 'all' chip shows this translated text. BasculerFiltreVisuelSurTous later finds
            // the chip by comparing against the same lookup, so both places must read the same
            // entry.
            string texteTous = _lang.GetFromPage("ActiverMachine", "filtre_tous") ?? "Tous";
            fabricantSelectionne = texteTous;

            var fabricantsDuCatalogue = MachineFactory.CatalogueMachines
                .Where(m => m.Categorie == typeMachineSelectionne && m.Fabricant != "Système")
                .Select(m => m.Fabricant)
                .Distinct()
                .OrderBy(f => f)
                .ToList();

            if (fabricantsDuCatalogue.Count == 0)
            {
                spFiltresFabricants.Visibility = Visibility.Collapsed;
                return;
            }

            spFiltresFabricants.Visibility = Visibility.Visible;

            AjouterChipFabricant(texteTous, isChecked: true);

            foreach (var fab in fabricantsDuCatalogue)
            {
                AjouterChipFabricant(fab, isChecked: false);
            }
        }

        private void AjouterChipFabricant(string nomFabricant, bool isChecked)
        {
            // IsChecked is set in the initializer, before the Checked handler is attached. The
            // initial 'all' chip therefore does not trigger a refresh when it is created.
            var rb = new RadioButton
            {
                Content = nomFabricant,
                GroupName = "FiltresFabricants",
                IsChecked = isChecked,
                Style = (Style)FindResource("ChipRadioButtonStyle")
            };

            rb.Checked += async (s, e) =>
            {
                // The selection is stored even during a programmatic toggle. Only the side effects
                // below are skipped while the guard is set.
                fabricantSelectionne = nomFabricant;
                if (_basculeFiltreEnCours) return;
                if (!string.IsNullOrEmpty(tbRecherche.Text))
                {
                    // The handler is detached while the search is cleared. Otherwise the cleared
                    // text would start a delayed refresh on top of the one below.
                    tbRecherche.TextChanged -= tbRecherche_TextChanged;
                    tbRecherche.Text = "";
                    tbRecherche.TextChanged += tbRecherche_TextChanged;
                }

                // A chip click replaces any pending search or scan with a fresh refresh that uses
                // no search text.
                _printerSearchCts?.Cancel();
                _printerSearchCts = new CancellationTokenSource();
                await RafraichirListeMachines("", _printerSearchCts.Token);
            };

            spFiltresFabricants.Children.Add(rb);
        }

        private void BasculerFiltreVisuelSurTous()
        {
            // Moves the visible selection to the 'all' chip when a search is typed, because
            // LoadCatalogueMachines ignores the manufacturer filter while searching. Nothing
            // happens if that chip is missing or already checked. The guard is reset in finally,
            // so an exception in the Checked chain cannot leave the chips inert.
            string texteTous = _lang.GetFromPage("ActiverMachine", "filtre_tous") ?? "Tous";
            var radioTous = spFiltresFabricants.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Content?.ToString() == texteTous);
            if (radioTous != null && radioTous.IsChecked == false)
            {
                fabricantSelectionne = texteTous;
                _basculeFiltreEnCours = true;
                try { radioTous.IsChecked = true; }
                finally { _basculeFiltreEnCours = false; }
            }
        }

        private async void btnTrouverImprimanteWindows_Click(object sender, RoutedEventArgs e)
        {
            // Runs a full refresh with the current search text under a fresh token and shows the
            // progress bar meanwhile. Windows queues are scanned inside that refresh only when the
            // category has no catalogue entry.
            btnTrouverImprimanteWindows.Visibility = Visibility.Collapsed;
            prgRechercheWindows.Visibility = Visibility.Visible;
            tbAucuneMachine.Visibility = Visibility.Collapsed;

            _printerSearchCts?.Cancel();
            _printerSearchCts = new CancellationTokenSource();
            await RafraichirListeMachines(tbRecherche.Text, _printerSearchCts.Token);

            prgRechercheWindows.Visibility = Visibility.Collapsed;
        }

        private async Task RafraichirListeMachines(string recherche, CancellationToken token = default)
        {
            // Central list builder, used by load, category, chip, search and the search button. It
            // clears the cards and adds matching catalogue models. Windows print queues from WMI
            // are appended only for printers, engraving or plotters, and only when the category
            // has no non-system catalogue entry at all; the search text plays no part in that
            // test.
            lbMachines.Items.Clear();
            tbAucuneMachine.Visibility = Visibility.Collapsed;

            // The 'not found' panel and its button are shown by default. The button is hidden only
            // while a Windows scan runs in its place.
            if (panelNotFound != null) panelNotFound.Visibility = Visibility.Visible;
            if (btnNotFound != null) btnNotFound.Visibility = Visibility.Visible;
            if (prgRechercheWindows != null) prgRechercheWindows.Visibility = Visibility.Collapsed;

            LoadCatalogueMachines(recherche);

            bool hasWindowsPrinters = MachineFactory.CatalogueMachines.Any(m => m.Categorie == typeMachineSelectionne && m.Fabricant != "Système");
            if (!hasWindowsPrinters && (typeMachineSelectionne == "Imprimantes" || typeMachineSelectionne == "Gravure" || typeMachineSelectionne == "Traceur"))
            {
                if (btnNotFound != null) btnNotFound.Visibility = Visibility.Collapsed;
                if (prgRechercheWindows != null) prgRechercheWindows.Visibility = Visibility.Visible;
                await LoadWindowsPrintersAsync(recherche, token);
                if (prgRechercheWindows != null) prgRechercheWindows.Visibility = Visibility.Collapsed;
            }

            // A cancelled refresh leaves the list as it is. The newer refresh that cancelled it is
            // the one that decides on the empty-state message.
            if (token.IsCancellationRequested) return;

            // Every card added by AjouterCarteMachine is a ListBoxItem, which is hit-test visible
            // by default, so this counts the cards. When there are none, the 'no machine' text is
            // shown.
            if (lbMachines.Items.Cast<ListBoxItem>().Count(item => item.IsHitTestVisible) == 0)
            {
                tbAucuneMachine.Visibility = Visibility.Visible;
                lbMachines.Items.Clear();
            }
        }

        /// <summary>Charge les machines depuis MachineFactory.CatalogueMachines (filtrées par catégorie et recherche).</summary>
        private void LoadCatalogueMachines(string recherche)
        {
            // Starts from the catalogue entries of the current category, leaving out manufacturer
            // "Système".
            var machinesFiltrees = MachineFactory.CatalogueMachines
                .Where(m => m.Categorie == typeMachineSelectionne && m.Fabricant != "Système");

            // A non-empty search overrides the manufacturer chip. The chip display moves back to
            // 'all', and models are kept when the term is a case-insensitive substring of the
            // model name or of the manufacturer. For example, searching "cut" keeps a model named
            // "X Cutter" from any manufacturer.
            if (!string.IsNullOrEmpty(recherche))
            {
                BasculerFiltreVisuelSurTous();

                machinesFiltrees = machinesFiltrees.Where(m =>
                    m.NomModele.Contains(recherche, StringComparison.OrdinalIgnoreCase) ||
                    m.Fabricant.Contains(recherche, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Without a search, the manufacturer filter applies unless the selection is the
                // translated 'all' text or the literal "Tous". The literal covers a null
                // translation, for which GenererFiltresFabricants stored "Tous".
                if (fabricantSelectionne != _lang.GetFromPage("ActiverMachine", "filtre_tous") && fabricantSelectionne != "Tous")
                {
                    machinesFiltrees = machinesFiltrees.Where(m => m.Fabricant == fabricantSelectionne);
                }
            }

            // Cards are sorted by manufacturer, then by model. ToList runs the query once before
            // any card is added.
            foreach (var machine in machinesFiltrees.OrderBy(m => m.Fabricant).ThenBy(m => m.NomModele).ToList())
            {
                // Three engine types get the 'system driver' badge because they print through a
                // Windows driver; every other engine gets the native badge.
                bool isDriverWindows = (machine.Moteur == ModeleInterne.Spouleur_Windows || machine.Moteur == ModeleInterne.Roland_MPX || machine.Moteur == ModeleInterne.Roland_SRM20);
                AjouterCarteMachine(machine.NomModele, machine.Fabricant, machine.ProtocoleDefaut, isDriverWindows);
            }
        }

        private async void btnNotFound_Click(object sender, RoutedEventArgs e)
        {
            // For the three categories that can use a Windows driver, the button scans Windows
            // queues and appends them to the current list without clearing it first.
            if (typeMachineSelectionne == "Imprimantes" || typeMachineSelectionne == "Gravure" || typeMachineSelectionne == "Traceur")
            {
                btnNotFound.Visibility = Visibility.Collapsed;
                prgRechercheWindows.Visibility = Visibility.Visible;
                tbAucuneMachine.Visibility = Visibility.Collapsed;

                _printerSearchCts?.Cancel();
                _printerSearchCts = new CancellationTokenSource();
                await LoadWindowsPrintersAsync(tbRecherche.Text, _printerSearchCts.Token);

                prgRechercheWindows.Visibility = Visibility.Collapsed;

                // Same empty-state test as in RafraichirListeMachines, applied after the appended
                // scan.
                if (lbMachines.Items.Cast<ListBoxItem>().Count(item => item.IsHitTestVisible) == 0)
                {
                    tbAucuneMachine.Visibility = Visibility.Visible;
                    lbMachines.Items.Clear();
                }
            }
            else
            {
                // Other categories ask a yes/no question about a custom integration. Only the
                // reply "oui" opens the contact page with the shell's default handler, and a
                // failure to start it is ignored.
                string titre = _lang.GetFromPage("ActiverMachine", "demande_integration_titre") ?? "Intégration sur-mesure";
                string desc = _lang.GetFromPage("ActiverMachine", "demande_integration_desc") ?? "Ce type d'équipement industriel nécessite une intégration directe avec ElvoLio.\n\nSouhaitez-vous contacter notre équipe ?";

                W_MessageBox msgBox = new W_MessageBox(titre, desc, "question", true, true, "", this);
                msgBox.ShowDialog();

                if (msgBox.ReturnValue == "oui")
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/contact") { UseShellExecute = true }); }
                    catch { }
                }
            }
        }

        // =====================================================================
        // FONCTIONS PARTAGÉES (PnP / USB / Zone de travail)
        // =====================================================================

        private bool ContientMotExact(string source, string mot)
        {
            // Reports whether mot occurs in source, ignoring case, without being followed directly
            // by a letter or digit. Only the first occurrence is examined, and the character
            // before it is not checked. Examples: ("Model A10 USB", "A10") finds index 6, then a
            // space, so true; ("A100", "A10") has '0' after the match, so false; ("XA10", "A10")
            // is true. Empty input gives false.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(mot)) 
                return false;
            
            int index = source.IndexOf(mot, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                int nextIndex = index + mot.Length;
                if (nextIndex < source.Length)
                {
                    char nextChar = source[nextIndex];
                    if (char.IsLetterOrDigit(nextChar))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        private string ExtraireFabricant(string printerName, string driverName)
        {
            // Takes the first space-separated word of the driver name, or of the printer name when
            // the driver name is empty, and title-cases it. For example, driver "ACME Writer 5"
            // gives "Acme". A one-character word is only upper-cased. Empty names, or names made
            // only of spaces, give "Système Windows".
            string tmp = !string.IsNullOrEmpty(driverName) ? driverName : printerName;
            if (string.IsNullOrEmpty(tmp)) return "Système Windows";
            string[] mots = tmp.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (mots.Length > 0)
            {
                string premierMot = mots[0];
                if (premierMot.Length <= 1) return premierMot.ToUpperInvariant();
                return char.ToUpperInvariant(premierMot[0]) + premierMot.Substring(1).ToLowerInvariant();
            }
            return "Système Windows";
        }

        private async Task LoadWindowsPrintersAsync(string recherche, CancellationToken token)
        {
            try
            {
                // Reads Win32_Printer on a worker thread, filters the queues, then posts one card
                // per remaining queue to the UI thread. Cancellation is checked before the query
                // and before each card. An OperationCanceledException, including one from
                // Task.Run's token, ends quietly; any other exception is logged, and the cards
                // already added stay.
                await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, DriverName, PortName, PrinterStatus, WorkOffline FROM Win32_Printer"))
                    {
                        // The WMI results are turned into a list first, so the filter loop and the
                        // card loop both work on the same fixed set.
                        var results = searcher.Get().Cast<ManagementObject>().ToList();
                        var validPrinters = new List<ManagementObject>();

                        foreach (ManagementObject printer in results)
                        {
                            string pName = printer["Name"]?.ToString() ?? "";
                            string dName = printer["DriverName"]?.ToString() ?? "";

                            // Built-in virtual queues for PDF, OneNote, XPS and fax are never
                            // listed. This is a substring test, so any queue whose name merely
                            // contains one of these words is dropped as well.
                            if (pName.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) ||
                                pName.Contains("OneNote", StringComparison.OrdinalIgnoreCase) ||
                                pName.Contains("Microsoft XPS", StringComparison.OrdinalIgnoreCase) ||
                                pName.Contains("Fax", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // With a search term, the category keywords are ignored: any queue
                            // whose name or driver contains the term is kept, whatever the
                            // category.
                            if (!string.IsNullOrEmpty(recherche))
                            {
                                if (!pName.Contains(recherche, StringComparison.OrdinalIgnoreCase) && !dName.Contains(recherche, StringComparison.OrdinalIgnoreCase))
                                    continue;
                            }
                            else
                            {
                                // Without a search term, the keywords sort queues into categories.
                                // Engraving and plotter keep only their own keyword matches,
                                // printers keep only queues matching neither list, and any other
                                // category keeps everything.
                                bool estKitGravure = motsClesGravure.Any(kw => pName.Contains(kw, StringComparison.OrdinalIgnoreCase) || dName.Contains(kw, StringComparison.OrdinalIgnoreCase));
                                bool estKitTraceur = motsClesTraceurs.Any(kw => pName.Contains(kw, StringComparison.OrdinalIgnoreCase) || dName.Contains(kw, StringComparison.OrdinalIgnoreCase));

                                if (typeMachineSelectionne == "Gravure" && !estKitGravure)
                                    continue;

                                if (typeMachineSelectionne == "Traceur" && !estKitTraceur)
                                    continue;

                                if (typeMachineSelectionne == "Imprimantes" && (estKitGravure || estKitTraceur))
                                    continue;
                            }

                            validPrinters.Add(printer);
                        }

                        foreach (ManagementObject printer in validPrinters)
                        {
                            if (token.IsCancellationRequested) return;

                            string printerName = printer["Name"]?.ToString() ?? "";
                            string driverName = printer["DriverName"]?.ToString() ?? "";
                            string portName = printer["PortName"]?.ToString() ?? "";
                            string nomFabricant = ExtraireFabricant(printerName, driverName);

                            // Invoke is synchronous, so cards appear in the filtered order. The
                            // token is checked again on the UI thread because a newer refresh may
                            // have cleared the list in the meantime.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (token.IsCancellationRequested) return;
                                // The Windows queue name becomes the card's Tag, so selecting the
                                // card configures that queue. Such names usually have no catalogue
                                // entry, and GenererBoutonsProtocoles then falls back to the
                                // spooler.
                                AjouterCarteMachine(printerName, nomFabricant, "Port : " + portName, true);
                            });
                        }
                    }
                }, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logs.getReadLog(Gestion_Des_Logs.erreur, "[IMPRIMANTES] Erreur : " + ex.Message);
            }
        }

        private void AjouterCarteMachine(string nomMachine, string nomFabricant, string protocoleTexte, bool isWindowsDriver)
        {
            // Builds one card: an optional upper-cased manufacturer line, the model name in bold
            // trimmed with an ellipsis (full name in the tooltip), and a badge followed by the
            // protocol text. Adding any card also hides the empty-state message that an earlier
            // scan may have shown.
            if (tbAucuneMachine != null && tbAucuneMachine.Visibility == Visibility.Visible)
                tbAucuneMachine.Visibility = Visibility.Collapsed;

            ListBoxItem itemMachine = new ListBoxItem();
            // The model name kept in Tag is what lbMachines_SelectionChanged reads back to open
            // the configuration.
            itemMachine.Tag = nomMachine;

            StackPanel infosPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Width = 210 };

            if (!string.IsNullOrEmpty(nomFabricant))
            {
                TextBlock textBlockFab = new TextBlock
                {
                    Text = nomFabricant.ToUpperInvariant(),
                    FontFamily = new FontFamily("Afacad"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                // Colours are set as resource references, so a change of the theme resources also
                // restyles cards already shown.
                textBlockFab.SetResourceReference(TextBlock.ForegroundProperty, "Slate400");
                infosPanel.Children.Add(textBlockFab);
            }

            var nomMachineTextBlock = new TextBlock { Text = nomMachine, FontFamily = new FontFamily("Afacad"), FontSize = 18, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = nomMachine };
            nomMachineTextBlock.SetResourceReference(TextBlock.ForegroundProperty, "Couleur_Texte");
            infosPanel.Children.Add(nomMachineTextBlock);

            StackPanel protocoleBadgePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            Border badgeBorder = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 8, 0) };
            // Badge colours and label tell Windows-driver machines from native ones. Missing
            // translations fall back to short French labels.
            badgeBorder.SetResourceReference(Border.BackgroundProperty, isWindowsDriver ? "Indigo600" : "Stat_Purple_Text");

            TextBlock badgeText = new TextBlock
            {
                Text = isWindowsDriver ? (_lang.GetFromPage("ActiverMachine", "pilote_systeme") ?? "Pilote") : (_lang.GetFromPage("ActiverMachine", "dll_native") ?? "Natif"),
                FontFamily = new FontFamily("Afacad"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            badgeText.SetResourceReference(TextBlock.ForegroundProperty, isWindowsDriver ? "Slate300" : "Slate200");
            badgeBorder.Child = badgeText;

            TextBlock protocoleDetailText = new TextBlock { Text = protocoleTexte, FontFamily = new FontFamily("Afacad"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            protocoleDetailText.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiary");

            protocoleBadgePanel.Children.Add(badgeBorder);
            protocoleBadgePanel.Children.Add(protocoleDetailText);

            infosPanel.Children.Add(protocoleBadgePanel);
            itemMachine.Content = infosPanel;
            lbMachines.Items.Add(itemMachine);
        }

        // =====================================================================
        // ASSISTANT USB TRACEUR
        // =====================================================================

        private string _portDetecteAssistant = "";

        private async void btnLancerDetectionUSB_Click(object sender, RoutedEventArgs e)
        {
            // Guided USB plotter detection. It first tries a direct detection. If that fails and
            // the user agrees, it takes a snapshot of the PnP devices, asks for the machine to be
            // plugged in, and polls until direct detection succeeds or a new PnP ID appears. The
            // button stays disabled for the whole run and is re-enabled in finally.
            btnLancerDetectionUSB.IsEnabled = false;
            _portDetecteAssistant = "";

            try
            {
                txtEtatAssistantUSB.Text = _lang.GetFromPage("ActiverMachine", "usb_etape_recherche");
                txtEtatAssistantUSB.SetResourceReference(TextBlock.ForegroundProperty, "Emerald600");

                string? tempNom = null;
                string? tempPort = null;
                // Detection runs off the UI thread. Its out values land in captured locals, and
                // tempPort is copied into portDetecte, which stays null when nothing is found.
                bool detect = await Task.Run(() => DetecterUsbPrintPlotter(out tempNom, out tempPort));
                string? portDetecte = tempPort;

                if (!detect)
                {
                    string message = _lang.GetFromPage("ActiverMachine", "usb_etape1");
                    string reponse = await W_MessageBox.DemanderChoixAsync(_lang.GetFromPage("ActiverMachine", "assistant_usb_titre"), message, "question", "");
                    // Only an "oui" or "ok" reply continues; any other reply stops with a
                    // cancelled status.
                    if (reponse != "oui" && reponse != "ok")
                    {
                        txtEtatAssistantUSB.Text = _lang.GetFromPage("ActiverMachine", "usb_annule");
                        txtEtatAssistantUSB.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiary");
                        return;
                    }

                    txtEtatAssistantUSB.Text = _lang.GetFromPage("ActiverMachine", "usb_capture");
                    // Snapshot of PnP device IDs taken before the device is plugged in; the
                    // polling loop compares its own reads against these keys.
                    var portsAvant = await Task.Run(ObtenirPnpUsbDevices);

                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "assistant_usb_titre"), _lang.GetFromPage("ActiverMachine", "usb_etape2"), "info", this, false, false, "", 20);
                    txtEtatAssistantUSB.Text = _lang.GetFromPage("ActiverMachine", "usb_attente");

                    // Boucle jusqu'à détection d'un nouveau port (timeout ~15 s)
                    await Task.Run(async () =>
                    {
                        // Each round first tries the full detection, then looks for PnP IDs
                        // missing from the snapshot, and otherwise waits 500 ms. Thirty rounds
                        // give about 15 seconds plus the time the queries take.
                        for (int i = 0; i < 30; i++)
                        {
                            if (DetecterUsbPrintPlotter(out tempNom, out tempPort))
                            {
                                portDetecte = tempPort;
                                break;
                            }
                            var portsApres = ObtenirPnpUsbDevices().Keys.ToList();
                            var portsInedits = portsApres.Except(portsAvant.Keys).ToList();
                            if (portsInedits.Count > 0)
                            {
                                // Among the new IDs, one starting with USBPRINT is preferred,
                                // otherwise the first one. For a USBPRINT ID the port is the text
                                // after the last '&', so USBPRINT\DEV\7&1A2B&0&USB001 yields
                                // "USB001". Any other ID is kept whole.
                                string candidat = portsInedits.FirstOrDefault(p => p.StartsWith("USBPRINT", StringComparison.OrdinalIgnoreCase)) ?? portsInedits[0];
                                portDetecte = candidat.Contains("USBPRINT", StringComparison.OrdinalIgnoreCase)
                                    ? candidat.Split('&').Last()
                                    : candidat;
                                break;
                            }
                            await Task.Delay(500);
                        }
                    });
                }

                // When neither path found a port, the status shows the failure text in red.
                if (string.IsNullOrEmpty(portDetecte))
                {
                    txtEtatAssistantUSB.Text = _lang.GetFromPage("ActiverMachine", "usb_echec");
                    txtEtatAssistantUSB.SetResourceReference(TextBlock.ForegroundProperty, "Red600");
                    return;
                }

                // Succès : mémorisation du port détecté
                _portDetecteAssistant = portDetecte;
                // The detected port is kept in _portDetecteAssistant and inserted into the
                // translated success and ready texts, which take it as format argument {0}.
                string texteSucces = string.Format(_lang.GetFromPage("ActiverMachine", "usb_succes"), portDetecte);
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "usb_succes_titre"), texteSucces, "info", this, false, false, "", 20);
                txtEtatAssistantUSB.Text = string.Format(_lang.GetFromPage("ActiverMachine", "usb_pret"), portDetecte);
                txtEtatAssistantUSB.SetResourceReference(TextBlock.ForegroundProperty, "Slate300");
            }
            finally
            {
                btnLancerDetectionUSB.IsEnabled = true;
            }
        }

        /// <summary>
        /// Détection d'un plotter USB : ancrage sur un périphérique PnP VID 0483 PID 5750,
        /// puis recherche d'un port USBPRINT qui n'est pas déjà utilisé par une imprimante Windows.
        /// </summary>
        public static bool DetecterUsbPrintPlotter(out string? nom, out string? port)
        {
            // Both outputs start null, and the method returns true only when a port was chosen.
            // Any exception from the WMI queries makes it return false. On success nom can be
            // empty when neither pass found a usable caption.
            nom = null;
            port = null;
            try
            {
                bool vidPidDetecte = false;

                // Passe 1 : ancrage VID/PID + filtre sur la Caption
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID_0483&PID_5750%' AND Present = TRUE"))
                {
                    // Every present device with the anchored VID/PID sets the flag. The first one
                    // whose cleaned caption (quotes removed, trimmed) is non-empty and mentions
                    // none of "composite", "impression" or "printing" supplies the name.
                    foreach (ManagementObject device in searcher.Get())
                    {
                        vidPidDetecte = true;
                        string captionValue = device["Caption"]?.ToString()?.Replace("'", "").Replace("\"", "").Trim() ?? "";
                        string cap = captionValue.ToLowerInvariant();
                        if (!string.IsNullOrEmpty(captionValue) && !cap.Contains("composite") && !cap.Contains("impression") && !cap.Contains("printing"))
                        {
                            nom = captionValue;
                            break;
                        }
                    }
                }

                if (!vidPidDetecte) return false; // Ancrage absolu : seul le VID 0483 PID 5750 ouvre la porte

                // Passe 2 : port USBPRINT non porté par une imprimante Windows déjà installée
                var portsMappesParWindows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Ports of installed Windows printers count as taken. Queues whose driver name
                // contains the text or generic wording, or whose name contains one of the listed
                // model markers, are left out, so their ports stay available to this detection.
                using (var printerSearchOs = new ManagementObjectSearcher("SELECT Name, DriverName, PortName FROM Win32_Printer"))
                {
                    foreach (ManagementBaseObject printConfig in printerSearchOs.Get())
                    {
                        var pObj = (ManagementObject)printConfig;
                        string pName = pObj["Name"]?.ToString() ?? "";
                        string pDriver = pObj["DriverName"]?.ToString() ?? "";
                        string pPort = pObj["PortName"]?.ToString() ?? "";
                        bool estPrintInterne = pDriver.Contains("Text", StringComparison.OrdinalIgnoreCase)
                            || pDriver.Contains("Générique", StringComparison.OrdinalIgnoreCase)
                            || pName.Contains("Secabo", StringComparison.OrdinalIgnoreCase)
                            || pName.Contains("Saga", StringComparison.OrdinalIgnoreCase)
                            || pName.Contains("T60", StringComparison.OrdinalIgnoreCase)
                            || pName.Contains("C60", StringComparison.OrdinalIgnoreCase)
                            || pName.Contains("T120", StringComparison.OrdinalIgnoreCase);
                        if (!estPrintInterne && !string.IsNullOrEmpty(pPort))
                        {
                            portsMappesParWindows.Add(pPort);
                        }
                    }
                }

                // Last query: the first present USBPRINT device whose caption avoids the three
                // excluded markers and whose port, the segment after the last '&' of its PnP ID,
                // is not taken becomes the result. Its caption names the device when the first
                // pass found no name.
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USBPRINT%' AND Present = TRUE"))
                {
                    foreach (ManagementObject deviceUsb in searcher.Get())
                    {
                        string pnpId = deviceUsb["PNPDeviceID"]?.ToString()!;
                        string caption = deviceUsb["Caption"]?.ToString() ?? "";
                        if (string.IsNullOrEmpty(pnpId) || caption.Contains("Roland", StringComparison.OrdinalIgnoreCase) || caption.Contains("MPX", StringComparison.OrdinalIgnoreCase) || caption.Contains("SRM", StringComparison.OrdinalIgnoreCase))
                            continue;

                        string pnpPort = pnpId.Split('&').Last();
                        if (!portsMappesParWindows.Contains(pnpPort))
                        {
                            port = pnpPort;
                            if (string.IsNullOrEmpty(nom)) nom = caption;
                            break;
                        }
                    }
                }

                return !string.IsNullOrEmpty(port);
            }
            catch { return false; }
        }

        private Dictionary<string, string> ObtenirPnpUsbDevices()
        {
            // Maps each USB-related PnP device ID to its caption, for the snapshot comparison in
            // the assistant. Devices with an empty ID or caption are left out. A WMI failure
            // returns whatever was collected before it, possibly an empty map.
            var resultats = new Dictionary<string, string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USBPRINT%' OR PNPDeviceID LIKE 'USB%'"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        string pnpId = device["PNPDeviceID"]?.ToString()!;
                        string caption = device["Caption"]?.ToString()!;
                        if (!string.IsNullOrEmpty(pnpId) && !string.IsNullOrEmpty(caption))
                        {
                            resultats[pnpId] = caption;
                        }
                    }
                }
            }
            catch { }
            return resultats;
        }

        /// <summary>
        /// Crée (ou reconfigure) une imprimante Windows à pilote générique texte seul (FR/EN) sur le port donné.
        /// Élève les droits pour permettre de créer l'imprimante en arrière-plan.
        /// </summary>
        public static async Task<bool> CreerImprimanteGeneriquePlotterAsync(string nomImprimante, string port)
        {
            // Rejects blank input, a name over 128 characters, a port over 64 characters, or
            // control characters in either, and returns false before anything runs.
            if (string.IsNullOrWhiteSpace(nomImprimante) || string.IsNullOrWhiteSpace(port)) return false;
            if (nomImprimante.Length > 128 || port.Length > 64) return false;
            if (nomImprimante.Any(char.IsControl) || port.Any(char.IsControl)) return false;

            // Paramètres transférés en Base64 via l'encodage UTF8 pour éviter toute interprétation/injection par la console
            string nameB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(nomImprimante.Trim()));
            // Both values are trimmed before encoding, so the queue is created or updated under
            // the trimmed name and port.
            string portB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(port.Trim()));

            return await Task.Run(() =>
            {
                try
                {
                    // Script PowerShell encodé en Base64 : pilote générique FR puis EN en repli
                    string psScript = $@"
                    $ProgressPreference = 'SilentlyContinue'
                    $ErrorActionPreference = 'Stop'
                    $pName = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String('{nameB64}'))
                    $port  = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String('{portB64}'))
                    $drvFr = 'Générique / Texte seul'
                    $drvEn = 'Generic / Text Only'
                    $drv = $drvFr
                    try {{ Add-PrinterDriver -Name $drvFr -ErrorAction Stop }}
                    catch {{ $drv = $drvEn; try {{ Add-PrinterDriver -Name $drvEn -ErrorAction Stop }} catch {{ }} }}
                    $exists = Get-Printer -Name $pName -ErrorAction SilentlyContinue
                    if ($exists) {{ Set-Printer -Name $pName -PortName $port }}
                    else {{ Add-Printer -Name $pName -DriverName $drv -PortName $port }}";

                    // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, hence
                    // Encoding.Unicode here, while the embedded parameters use UTF-8. An existing
                    // queue with this name only gets its port changed; otherwise a new queue is
                    // added with whichever generic driver name was installed.
                    string encodedCmd = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(psScript));

                    // Élévation UAC (droits administrateur) nécessaire à la création d'une file d'impression
                    using (Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -NonInteractive -EncodedCommand {encodedCmd}",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true,
                        Verb = "runas"
                    }))
                    {
                        // The runas verb raises an elevation prompt and needs UseShellExecute.
                        // Refusing the prompt makes Process.Start throw, and the catch turns that
                        // into false. The wait is capped at 15 seconds.
                        process?.WaitForExit(15000);
                        // Laisse le spooleur Windows finaliser l'enregistrement de la file
                        System.Threading.Thread.Sleep(1500);
                        // The result is true only for exit code 0. Reading ExitCode of a process
                        // still running after the wait throws, which also ends in false.
                        return process?.ExitCode == 0;
                    }
                }
                catch { return false; }
            });
        }

        private void AssurerModeleDansCatalogue(string nomModele)
        {
            // Adds a plotter definition for a model name not yet in the in-memory catalogue
            // (compared without case), so that ObtenirDefinition can resolve it during linking.
            // The entry uses fixed values: USB protocol, HPGL raw code, cut-plotter engine, and
            // the same VID/PID that the USB detection anchors on. Nothing is saved to disk here.
            bool existe = MachineFactory.CatalogueMachines.Any(m => m.NomModele.Equals(nomModele, StringComparison.OrdinalIgnoreCase));
            if (!existe)
            {
                MachineFactory.CatalogueMachines.Add(new DefinitionMachine
                {
                    Categorie = "Traceur",
                    Fabricant = "Secabo",
                    NomModele = nomModele,
                    Moteur = ModeleInterne.Plotter_Decoupe,
                    ProtocoleDefaut = "USB",
                    SupporteCodeBrut = true,
                    CodeUsinage = TypeCodeUsinage.HPGL,
                    IconeUnicode = "\uE131",
                    GroupeSauvegarde = "Imprimante",
                    HardwareIdUsb = "VID_0483&PID_5750"
                });
            }
        }

        /// <summary>Interroge les formats papier de l'imprimante Windows pour obtenir sa zone d'impression maximale (mm).</summary>
        private (double largeurMm, double hauteurMm) ObtenirZoneTravailMaxImprimante(string printerName)
        {
            // Picks the paper size with the largest area and returns its width and height rounded
            // to 0.1 mm. An invalid printer name or an exception gives (0, 0). For example, 827 ×
            // 1169 hundredths of an inch gives 210.058 × 296.926 mm, returned as (210.1, 296.9).
            // On equal areas the first size listed is kept.
            try
            {
                var printerSettings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
                if (!printerSettings.IsValid) return (0, 0);

                double maxAreaSupported = 0;
                double bestWidthMm = 0;
                double bestHeightMm = 0;

                foreach (System.Drawing.Printing.PaperSize paper in printerSettings.PaperSizes)
                {
                    // Conversion de la mesure standard Microsoft (centièmes de pouces) en millimètres réels (1 pouce = 25.4 mm)
                    double wMm = (paper.Width / 100.0) * 25.4;
                    double hMm = (paper.Height / 100.0) * 25.4;
                    double area = wMm * hMm;

                    if (area > maxAreaSupported)
                    {
                        maxAreaSupported = area;
                        bestWidthMm = wMm;
                        bestHeightMm = hMm;
                    }
                }

                return (Math.Round(bestWidthMm, 1), Math.Round(bestHeightMm, 1));
            }
            catch (Exception ex)
            {
                logs.getReadLog(Gestion_Des_Logs.debug, "[ZONE TRAVAIL] Erreur lecture dimension pour " + printerName + " : " + ex.Message);
                return (0, 0);
            }
        }

        private List<WindowsPrinterQueueInfo> ObtenirFilesWindowsCorrespondantes(string nomCatalogue)
        {
            // Lists the Windows queues related to a model: the name is equal (ignoring case), or
            // the model appears as a word, per ContientMotExact, in the queue name or the driver
            // name. A WMI failure returns what was gathered up to that point.
            var filesTrouvees = new List<WindowsPrinterQueueInfo>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, DriverName, PortName, WorkOffline, PrinterStatus, ExtendedPrinterStatus FROM Win32_Printer"))
                {
                    foreach (ManagementObject printer in searcher.Get())
                    {
                        string pName = printer["Name"]?.ToString() ?? "";
                        string pDriver = printer["DriverName"]?.ToString() ?? "";
                        string pPort = printer["PortName"]?.ToString() ?? "";

                        if (pName.Equals(nomCatalogue, StringComparison.OrdinalIgnoreCase) || ContientMotExact(pName, nomCatalogue) || ContientMotExact(pDriver, nomCatalogue))
                        {
                            // A queue counts as online unless it is set to work offline or either
                            // status value is 7. Missing status values default to 3 and 0, which
                            // both count as online.
                            bool workOffline = ((bool?)printer["WorkOffline"]) ?? false;
                            int printerStatus = Convert.ToInt32(printer["PrinterStatus"] ?? 3);
                            int extStatus = Convert.ToInt32(printer["ExtendedPrinterStatus"] ?? 0);
                            bool isOnline = !workOffline && printerStatus != 7 && extStatus != 7;

                            // For a queue that looks online on a USB port, the final answer comes
                            // from ImprimanteManager's check that the device is physically
                            // present.
                            if (isOnline && pPort.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                            {
                                isOnline = ElvoLio.Controleur.Machines.ImprimanteManager.EstImprimanteUsbPhysiquementPresente(pName, pPort);
                            }
                            // A queue counts as already installed when a saved machine has the
                            // same name and either no stored port or the same port.
                            bool isAlreadyInstalled = AppConfig.Current.MachinesInstallees.Any(m => string.Equals(m.NomMachine, pName, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(m.Parametres.PortCom) || string.Equals(m.Parametres.PortCom, pPort, StringComparison.OrdinalIgnoreCase)));

                            filesTrouvees.Add(new WindowsPrinterQueueInfo
                            {
                                Name = pName,
                                DriverName = pDriver,
                                PortName = pPort,
                                IsOnline = isOnline,
                                IsAlreadyInstalled = isAlreadyInstalled
                            });
                        }
                    }
                }
            }
            catch { }

            // Queues not yet installed come first (false sorts before true), then online before
            // offline within each group. InitialiserSelecteurFilesWindows selects index 0, so the
            // default choice is the first unused online queue.
            return filesTrouvees.OrderBy(q => q.IsAlreadyInstalled).ThenByDescending(q => q.IsOnline).ToList();
        }

        /// <summary>
        /// Snapshot of one Windows queue for the selector; DisplayLabel is the text the combo box
        /// binds to.
        /// </summary>
        public class WindowsPrinterQueueInfo
        {
            public string Name { get; set; } = "";
            public string DriverName { get; set; } = "";
            public string PortName { get; set; } = "";
            public bool IsOnline { get; set; }
            public bool IsAlreadyInstalled { get; set; }

            public string TypeConnexion
            {
                get
                {
                    if (PortName.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                        return "USB";

                    if (PortName.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ||
                        PortName.StartsWith("WSD", StringComparison.OrdinalIgnoreCase) ||
                        Regex.IsMatch(PortName, @"\d+\.\d+\.\d+\.\d+"))
                        return "Ethernet / Réseau";

                    if (PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                        PortName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                        return "Série / Parallèle";

                    return "Port Windows";
                }
            }

            /// <summary>
            /// Joins name, connection type and port, the translated online or offline state, and a
            /// marker when the queue is already added.
            /// </summary>
            public string DisplayLabel => $"{Name}  —  [{TypeConnexion} : {PortName}]  {(IsOnline ? "[ " + _lang.GetFromPage("Info_Generique", "etat_3_f") + " ]" : "[ " + _lang.GetFromPage("Info_Generique", "etat_4_f") + " ]")}{(IsAlreadyInstalled ? " (Déjà ajoutée)" : "")}";
        }

        private void InitialiserSelecteurFilesWindows(string nomModele)
        {
            // Does nothing when the driver panel is absent.
            if (spParamsDriver == null) return;

            // The caption and combo box are created and added to the driver panel only once. Later
            // calls only refresh the items, so the panel never gains duplicate controls.
            if (_cbFilesWindowsMatching == null)
            {
                _tbInfoFilesWindows = new TextBlock
                {
                    FontFamily = new FontFamily("Afacad"),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(30, 12, 0, 6),
                    Text = "File d'impression Windows détectée (Port USB / Ethernet) :"
                };
                _tbInfoFilesWindows.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");

                _cbFilesWindowsMatching = new ComboBox
                {
                    Style = (Style)this.FindResource("DarkComboBoxStyle"),
                    Height = 38,
                    Margin = new Thickness(30, 0, 0, 5),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    DisplayMemberPath = "DisplayLabel"
                };

                spParamsDriver.Children.Add(_tbInfoFilesWindows);
                spParamsDriver.Children.Add(_cbFilesWindowsMatching);
            }

            // Queues are read again from WMI on every call. With matches, the first one is
            // pre-selected; without any, both controls are collapsed, and linking then looks for a
            // matching online queue by itself.
            var compatibles = ObtenirFilesWindowsCorrespondantes(nomModele);
            _cbFilesWindowsMatching.ItemsSource = compatibles;

            if (compatibles.Count > 0)
            {
                _tbInfoFilesWindows!.Visibility = Visibility.Visible;
                _cbFilesWindowsMatching.Visibility = Visibility.Visible;
                _cbFilesWindowsMatching.SelectedIndex = 0;
            }
            else
            {
                _tbInfoFilesWindows!.Visibility = Visibility.Collapsed;
                _cbFilesWindowsMatching.Visibility = Visibility.Collapsed;
            }
        }

        // =====================================================================
        // NAVIGATION ET CONFIGURATION MACHINE
        // =====================================================================

        private void lbMachines_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The card's Tag holds the name to configure. The selection is cleared at once so the
            // same card can be picked again after going back; that clearing raises
            // SelectionChanged with no item, which the pattern test ignores.
            if (lbMachines.SelectedItem is ListBoxItem item && item.Tag != null)
            {
                nomMachineSelectionnee = item.Tag.ToString() ?? "";
                AfficherConfigurationMachine(nomMachineSelectionnee);
                lbMachines.SelectedItem = null;
            }
        }

        private void btRetourConfig_Click(object sender, RoutedEventArgs e)
        {
            // Going back only swaps the views; the list, the search text and the filters stay as
            // they were.
            viewConfiguration.Visibility = Visibility.Collapsed;
            viewListeMachines.Visibility = Visibility.Visible;
        }

        private void AfficherConfigurationMachine(string nomMachine)
        {
            viewListeMachines.Visibility = Visibility.Collapsed;
            viewConfiguration.Visibility = Visibility.Visible;

            txtConfigNomMachine.Text = nomMachine;
            // Shows the translated category name. Traceur and Banderolage fall back to literals
            // when the translation is missing, and any other category shows its raw key.
            txtConfigTypeMachine.Text = typeMachineSelectionne == "Imprimantes" ? _lang.GetFromPage("ActiverMachine", "menu_imprimantes") :
                                        typeMachineSelectionne == "Gravure" ? _lang.GetFromPage("ActiverMachine", "menu_gravure") :
                                        typeMachineSelectionne == "Traceur" ? _lang.GetFromPage("ActiverMachine", "menu_traceur") ?? "Traceur" :
                                        typeMachineSelectionne == "JetEncre" ? _lang.GetFromPage("ActiverMachine", "menu_jet_encre") :
                                        typeMachineSelectionne == "Banderolage" ? _lang.GetFromPage("ActiverMachine", "menu_banderolage") ?? "Banderolage (TTO)" :
                                        typeMachineSelectionne;

            GenererBoutonsProtocoles(nomMachine);
        }


        private void GenererBoutonsProtocoles(string nomMachine)
        {
            // Rebuilds the protocol radio buttons for a model and shows the matching parameter
            // panel. The panel left visible is the one btLierMachine_Click reads to choose the
            // protocol.
            wpProtocoles.Children.Clear();
            CacherTousParams();

            string protocoleDefaut = "";
            bool isSpouleurWindows;

            var definition = MachineFactory.CatalogueMachines.FirstOrDefault(m => m.NomModele.Equals(nomMachine, StringComparison.OrdinalIgnoreCase));

            // A name with no catalogue entry, such as a Windows queue found through WMI, is
            // treated as a spooler device. A catalogue entry uses the spooler only when its
            // default protocol is exactly "SPOOLER".
            if (definition != null)
            {
                protocoleDefaut = definition.ProtocoleDefaut;
                isSpouleurWindows = definition.ProtocoleDefaut == "SPOOLER";
            }
            else
            {
                isSpouleurWindows = true;
            }

            // Each radio is created already checked, before its handler is attached, so the
            // handler does not run for the initial state. The panel is therefore shown explicitly
            // right after the button is created.
            if (isSpouleurWindows)
            {
                AjouterRadioProtocole(_lang.GetFromPage("ActiverMachine", "spouleur_windows") ?? "Spouleur Windows", "\uE8AD", true, () =>
                {
                    CacherTousParams();
                    spParamsDriver.Visibility = Visibility.Visible;
                    InitialiserSelecteurFilesWindows(nomMachine);
                });
                spParamsDriver.Visibility = Visibility.Visible;
                InitialiserSelecteurFilesWindows(nomMachine);
            }
            else if (protocoleDefaut.Contains("TCP"))
            {
                // A default protocol containing "TCP" offers the network option alone, with the
                // TCP port field hidden. This test comes before the USB one, so a value containing
                // both gets only TCP.
                AjouterRadioProtocole(_lang.GetFromPage("ActiverMachine", "reseau_tcp") ?? "Réseau (TCP/IP)", "\uF56E", true, () =>
                {
                    CacherTousParams();
                    if (spPortTCP != null) spPortTCP.Visibility = Visibility.Collapsed;
                    spParamsTCP.Visibility = Visibility.Visible;
                });
                if (spPortTCP != null) spPortTCP.Visibility = Visibility.Collapsed;
                spParamsTCP.Visibility = Visibility.Visible;
            }
            else if (protocoleDefaut.Contains("USB"))
            {
                // USB is offered and selected. Bluetooth is added unchecked when the default
                // protocol also contains "BT". A default protocol matching none of these branches
                // leaves no protocol button and no panel.
                AjouterRadioProtocole(_lang.GetFromPage("ActiverMachine", "cable_usb") ?? "Câble USB", "\uEFE6", true, () =>
                {
                    CacherTousParams();
                    spParamsUSB.Visibility = Visibility.Visible;
                });
                if (protocoleDefaut.Contains("BT"))
                {
                    AjouterRadioProtocole(_lang.GetFromPage("ActiverMachine", "bluetooth") ?? "Bluetooth", "\uE1A8", false, () =>
                    {
                        CacherTousParams();
                        spParamsBT.Visibility = Visibility.Visible;
                        // Not awaited: the lambda is synchronous, so the cache load keeps running
                        // while the Bluetooth panel is already shown.
                        ChargerAppareilsBluetoothEnCacheAsync();
                    });
                }
                spParamsUSB.Visibility = Visibility.Visible;
            }
        }


        private void AjouterRadioProtocole(string nom, string iconUnicode, bool isChecked, Action onChecked)
        {
            // All protocol choices share one group name, so checking one unchecks the others. The
            // icon glyph uses the symbol font resource.
            var rb = new RadioButton { GroupName = "Protocoles", IsChecked = isChecked, Style = (Style)this.FindResource("CategoryRadioButtonStyle"), Margin = new Thickness(0, 0, 15, 0), Cursor = System.Windows.Input.Cursors.Hand };
            var contentPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 0, 5, 0) };
            var icon = new TextBlock { FontSize = 18, Text = iconUnicode, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "Material_Symbols_Outlined");
            contentPanel.Children.Add(icon);
            contentPanel.Children.Add(new TextBlock { FontFamily = new FontFamily("Afacad"), FontSize = 15, FontWeight = FontWeights.Bold, Text = nom, VerticalAlignment = VerticalAlignment.Center });
            rb.Content = contentPanel;
            // Attached after IsChecked is set, so onChecked runs only for later changes.
            rb.Checked += (s, e) => onChecked();
            wpProtocoles.Children.Add(rb);
        }

        private void CacherTousParams()
        {
            // Collapses every parameter panel, and callers then show one. spParamsUSB and
            // spPortTCP are null-checked; the others are assumed present.
            spParamsDriver.Visibility = Visibility.Collapsed;
            if (spParamsUSB != null) spParamsUSB.Visibility = Visibility.Collapsed;
            spParamsTCP.Visibility = Visibility.Collapsed;
            spParamsBT.Visibility = Visibility.Collapsed;
            if (spPortTCP != null) spPortTCP.Visibility = Visibility.Collapsed;
        }

        // =====================================================================
        // VALIDATION ET LIAISON DE LA MACHINE
        // =====================================================================

        private async void btLierMachine_Click(object sender, RoutedEventArgs e)
        {
            // Validates the chosen connection, tests it, derives a machine ID, checks the licence
            // and saves or updates the installed machine. The finally block restores the button,
            // progress bar, cursor and button text for returns inside the try; the early returns
            // before the try reset the same state by hand.
            Button? btn = sender as Button;
            if (btn != null)
            {
                btn.IsEnabled = false;

            }
            prgRechercheBT.Visibility = Visibility.Visible;

            // On lance le curseur d'attente
            Mouse.OverrideCursor = Cursors.Wait;

            var paramConnexion = new ParametresConnexion();
            // With the spooler panel, a selected queue must be online and supplies the name and
            // port. With no selection, the first online matching queue is used; no matching queue,
            // or none online, stops with an error.
            if (spParamsDriver.Visibility == Visibility.Visible)
            {
                if (_cbFilesWindowsMatching?.SelectedItem is WindowsPrinterQueueInfo selectedQueue)
                {
                    if (!selectedQueue.IsOnline)
                    {
                        if (btn != null) btn.IsEnabled = true;
                        prgRechercheBT.Visibility = Visibility.Collapsed;
                        Mouse.OverrideCursor = null;
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "erreur_connexion_titre") ?? "Imprimante non connectée", $"L'imprimante '{selectedQueue.Name}' sur le port '{selectedQueue.PortName}' est actuellement hors ligne ou débranchée.\n\nVeuillez l'allumer et vérifier son câble USB ou réseau avant de l'ajouter.", "erreur", this, false, false, "", 20);
                        return;
                    }
                    // From here on the Windows queue name, not the catalogue name, is used for
                    // hashing, saving and reading printer settings.
                    nomMachineSelectionnee = selectedQueue.Name;
                    paramConnexion.PortCom = selectedQueue.PortName;
                }
                else
                {
                    var compatiblesDetect = ObtenirFilesWindowsCorrespondantes(nomMachineSelectionnee);
                    if (compatiblesDetect.Count == 0)
                    {
                        if (btn != null) btn.IsEnabled = true;
                        prgRechercheBT.Visibility = Visibility.Collapsed;
                        Mouse.OverrideCursor = null;
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "erreur_connexion_titre") ?? "Pilote introuvable", "Aucune imprimante '" + nomMachineSelectionnee + "' n'est installée dans Windows.\n\nVeuillez d'abord installer son pilote Windows (USB ou Ethernet).", "erreur", this, false, false, "", 20);
                        return;
                    }

                    var queueOnline = compatiblesDetect.FirstOrDefault(f => f.IsOnline);
                    if (queueOnline == null)
                    {
                        if (btn != null) btn.IsEnabled = true;
                        prgRechercheBT.Visibility = Visibility.Collapsed;
                        Mouse.OverrideCursor = null;
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "erreur_connexion_titre") ?? "Imprimante hors ligne", $"L'imprimante '{nomMachineSelectionnee}' est hors connexion ou débranchée dans Windows.", "erreur", this, false, false, "", 20);
                        return;
                    }

                    nomMachineSelectionnee = queueOnline.Name;
                    paramConnexion.PortCom = queueOnline.PortName;
                }
            }
            try
            {
                // The protocol comes from whichever parameter panel is visible, tested in the
                // order spooler, TCP, USB, Bluetooth. If none is visible, ProtocolePrincipal keeps
                // its default.
                if (spParamsDriver.Visibility == Visibility.Visible)
                { paramConnexion.ProtocolePrincipal = "SPOOLER"; }

                else if (spParamsTCP.Visibility == Visibility.Visible)
                {

                    if (string.IsNullOrWhiteSpace(tbIp1.Text) || string.IsNullOrWhiteSpace(tbIp2.Text) || string.IsNullOrWhiteSpace(tbIp3.Text) || string.IsNullOrWhiteSpace(tbIp4.Text))
                    {
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "attention"), _lang.GetFromPage("Message_Erreur_Ethernet", "err_ip_incomplete"), "attention", this, false, false, "", 20);
                        return;
                    }
                    if (spPortTCP != null && spPortTCP.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(tbPort.Text))
                    {
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "attention"), _lang.GetFromPage("Message_Erreur_Ethernet", "err_port_manquant"), "attention", this, false, false, "", 20);
                        return;
                    }
                    paramConnexion.ProtocolePrincipal = "TCP";
                    paramConnexion.AdresseIp = $"{tbIp1.Text.Trim()}.{tbIp2.Text.Trim()}.{tbIp3.Text.Trim()}.{tbIp4.Text.Trim()}";
                    // The TCP port is stored only when its field is visible and the text parses as
                    // an integer.
                    if (spPortTCP != null && spPortTCP.Visibility == Visibility.Visible && int.TryParse(tbPort.Text, out int p))
                        paramConnexion.PortTcp = p;
                }
                else if (spParamsUSB.Visibility == Visibility.Visible)
                {
                    paramConnexion.ProtocolePrincipal = "USB";
                }
                else if (spParamsBT.Visibility == Visibility.Visible)
                {

                    var selectedBT = cbBluetoothDevices.SelectedItem as DiscoveredBluetoothDevice;
                    if (selectedBT == null)
                    {
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("MessageBox", "titre_3") ?? "Attention", _lang.GetFromPage("ActiverMachine", "erreur_select_bt") ?? "Veuillez sélectionner un appareil Bluetooth.", "attention", this, false, false, "", 20);
                        return;
                    }

                    // An unpaired device is paired with Windows first. On success it is marked
                    // paired, so a second attempt does not pair again.
                    if (!selectedBT.IsPaired)
                    {
                        txt_BoutonSauvegarderLier.Text = _lang.GetFromPage("ActiverMachine", "appairage_en_cours") ?? "Appairage avec Windows en cours...";
                        bool pairingReussi = await AppairerAppareilBluetoothAsync(selectedBT.Address);
                        if (!pairingReussi)
                        {
                            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "erreur_couplage_titre") ?? "Erreur de couplage", _lang.GetFromPage("ActiverMachine", "erreur_couplage_desc") ?? "Impossible d'appairer cet appareil avec Windows.", "erreur", this, false, false, "", 20);
                            return;
                        }
                        selectedBT.IsPaired = true;
                        txt_BoutonSauvegarderLier.Text = _lang.GetFromPage("ActiverMachine", "test_connexion") ?? "Test de connexion...";
                    }

                    paramConnexion.ProtocolePrincipal = "BT";
                    paramConnexion.MacBluetooth = selectedBT.Address;
                }

                // For plotters with no catalogue definition or a USB default, the model is added
                // to the catalogue if needed, its hardware ID is searched among the present PnP
                // devices, and the port comes from DetecterUsbPrintPlotter.
                if (typeMachineSelectionne == "Traceur")
                {
                    var defMachine = Controleur.Machines.MachineFactory.ObtenirDefinition(nomMachineSelectionnee);
                    if (defMachine == null || defMachine.ProtocoleDefaut == "USB")
                    {
                        AssurerModeleDansCatalogue(nomMachineSelectionnee);
                        defMachine = Controleur.Machines.MachineFactory.ObtenirDefinition(nomMachineSelectionnee);

                        txt_BoutonSauvegarderLier.Text = _lang.GetFromPage("ActiverMachine", "usb_recherche_liaison");
                        string? hardwareIdDetecte = null;
                        string? portTrouve = null;
                        await Task.Run(() =>
                        {
                            // The definition's HardwareIdUsb is matched as a case-insensitive
                            // substring of each present device ID. The first hit ends the scan,
                            // and only then is the port detection run.
                            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity WHERE Present = TRUE"))
                            {
                                foreach (System.Management.ManagementObject mo in searcher.Get())
                                {
                                    string devId = mo["DeviceID"]?.ToString() ?? "";
                                    if (defMachine != null && !string.IsNullOrEmpty(defMachine.HardwareIdUsb) && devId.Contains(defMachine.HardwareIdUsb, StringComparison.OrdinalIgnoreCase))
                                    {
                                        hardwareIdDetecte = devId;
                                        break;
                                    }
                                }
                            }
                            if (hardwareIdDetecte != null)
                            {
                                string? temp;
                                DetecterUsbPrintPlotter(out temp, out portTrouve);
                            }
                        });

                        if (string.IsNullOrEmpty(hardwareIdDetecte))
                        {
                            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "traceur_introuvable_titre"), string.Format(_lang.GetFromPage("ActiverMachine", "traceur_introuvable_desc"), nomMachineSelectionnee), "erreur", this, false, false, "", 20);
                            return;
                        }

                        // The first 12 characters of the SHA-256 text of the device ID serve as a
                        // short hardware fingerprint for the duplicate check below.
                        string hashMateriel = GCU.ComputeSha256Hash(hardwareIdDetecte).Substring(0, 12);

                        // Refuses when another saved machine under a different name has the same
                        // fingerprint, or the same detected port, so one physical plotter is not
                        // linked under two names.
                        var machineExistanteEgale = AppConfig.Current.MachinesInstallees.FirstOrDefault(m => (m.NumeroSerieMateriel == hashMateriel || (!string.IsNullOrEmpty(portTrouve) && m.Parametres.PortCom == portTrouve)) && m.NomMachine != nomMachineSelectionnee);

                        if (machineExistanteEgale != null)
                        {
                            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "equipement_deja_lie_titre"), string.Format(_lang.GetFromPage("ActiverMachine", "equipement_deja_lie_desc"), machineExistanteEgale.NomMachine), "attention", this, false, false, "", 20);
                            return;
                        }

                        // When a port was found, a generic Windows queue named after the model is
                        // created or moved onto that port, and that port becomes the saved
                        // PortCom. Without a port this step is skipped.
                        if (!string.IsNullOrEmpty(portTrouve))
                        {
                            txt_BoutonSauvegarderLier.Text = _lang.GetFromPage("ActiverMachine", "usb_creation_pilote");
                            bool succesPilote = await CreerImprimanteGeneriquePlotterAsync(nomMachineSelectionnee, portTrouve);
                            if (!succesPilote)
                            {
                                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "erreur_titre") ?? "Erreur pilote", $"Impossible de créer ou configurer le pilote Windows pour '{nomMachineSelectionnee}' sur le port '{portTrouve}'. Vérifiez les droits administrateur.", "erreur", this, false, false, "", 20);
                                return;
                            }
                            paramConnexion.PortCom = portTrouve; // Injection dynamique du port détecté
                        }
                    }
                }

                // Spooler devices other than banner machines take their work area from the largest
                // paper size and their colour support from the printer settings. Millimetres
                // become pixels at 96 per inch: 210.1 mm gives 210.1 / 25.4 × 96 = 794.08, stored
                // as 794. Any error reading the settings counts as monochrome.
                if (spParamsDriver.Visibility == Visibility.Visible && typeMachineSelectionne != "Banderolage")
                {
                    var dims = ObtenirZoneTravailMaxImprimante(nomMachineSelectionnee);
                    try
                    {
                        var pSet = new System.Drawing.Printing.PrinterSettings { PrinterName = nomMachineSelectionnee };
                        paramConnexion.monoCouleur = !pSet.SupportsColor;
                    }
                    catch
                    {
                        paramConnexion.monoCouleur = true;
                    }
                    paramConnexion.ZoneTravailX_mm = dims.largeurMm;
                    paramConnexion.ZoneTravailY_mm = dims.hauteurMm;
                    paramConnexion.ZoneTravailX_px = Math.Round(dims.largeurMm / 25.4 * 96.0, 0);
                    paramConnexion.ZoneTravailY_px = Math.Round(dims.hauteurMm / 25.4 * 96.0, 0);
                }
                else
                {
                    // Other devices are monochrome and take pixel sizes from AppConfig according
                    // to their engine type; banner machines always use their own sizes. Pixels
                    // become millimetres at 300 per inch: 1200 px gives 1200 / 300 × 25.4 = 101.6
                    // mm. If either size is zero, the work area is left unset.
                    double x = 0, y = 0;
                    paramConnexion.monoCouleur = true;
                    var defMachine = MachineFactory.ObtenirDefinition(nomMachineSelectionnee);

                    if (defMachine != null)
                    {
                        switch (defMachine.Moteur)
                        {
                            case ModeleInterne.StampElec_1025:
                                x = AppConfig.Current.Machine_StampElec25.width;
                                y = AppConfig.Current.Machine_StampElec25.height;
                                break;

                            case ModeleInterne.StampElec_970:
                                x = AppConfig.Current.Machine_StampElec.width;
                                y = AppConfig.Current.Machine_StampElec.height;
                                break;

                            case ModeleInterne.Sojet_HD1:
                                x = AppConfig.Current.Machine_HD1.width;
                                y = AppConfig.Current.Machine_HD1.height;
                                break;

                            case ModeleInterne.Sojet_HD2:
                                x = AppConfig.Current.Machine_HD2.width;
                                y = AppConfig.Current.Machine_HD2.height;
                                break;
                        }
                    }

                    if (typeMachineSelectionne == "Banderolage")
                    {
                        x = AppConfig.Current.Machine_TTO.width;
                        y = AppConfig.Current.Machine_TTO.height;
                    }

                    if (x > 0 && y > 0)
                    {
                        paramConnexion.ZoneTravailX_px = x;
                        paramConnexion.ZoneTravailY_px = y;
                        paramConnexion.ZoneTravailX_mm = Math.Round((x / 300.0) * 25.4, 1);
                        paramConnexion.ZoneTravailY_mm = Math.Round((y / 300.0) * 25.4, 1);
                    }
                }
            
            // A connection test through the machine object built from these parameters must pass
            // before anything is saved.
            var machineTest = MachineFactory.CreerMachine(typeMachineSelectionne, nomMachineSelectionnee, paramConnexion);
                if (!await machineTest.TestConnectionAsync())
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "erreur_connexion_titre"), _lang.GetFromPage("ActiverMachine", "erreur_connexion_desc"), "erreur", this, false, false, "", 20);
                    return;
                }

                GenerationIdImprimante GIM = new GenerationIdImprimante();
                // The hardware identifier is the serial reported by the test when there is one.
                // Otherwise it is the IP for TCP, the MAC for Bluetooth, the port for USB, or
                // "name|port" for spooler queues. The printer's PnP device ID is used when the
                // port is empty or the protocol is none of these. For example, queue "Office" on
                // "USB001" gives "Office|USB001".
                string identifiantMat = !string.IsNullOrWhiteSpace(machineTest.NumeroSerieMateriel)
                    ? machineTest.NumeroSerieMateriel!
                    : (paramConnexion.ProtocolePrincipal == "TCP" ? (paramConnexion.AdresseIp ?? "") :
                       paramConnexion.ProtocolePrincipal == "BT" ? (paramConnexion.MacBluetooth ?? "") :
                       paramConnexion.ProtocolePrincipal == "USB" ? (string.IsNullOrWhiteSpace(paramConnexion.PortCom) ? GIM.GetPrinterPnPDeviceID(nomMachineSelectionnee) : paramConnexion.PortCom) :
                       paramConnexion.ProtocolePrincipal == "SPOOLER" ? (string.IsNullOrWhiteSpace(paramConnexion.PortCom) ? GIM.GetPrinterPnPDeviceID(nomMachineSelectionnee) : nomMachineSelectionnee + "|" + paramConnexion.PortCom) :
                       GIM.GetPrinterPnPDeviceID(nomMachineSelectionnee));

                if (string.IsNullOrWhiteSpace(identifiantMat))
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("ActiverMachine", "erreur_connexion_titre") ?? "Identification matérielle", "Impossible de récupérer un identifiant matériel unique (N° de série, PnPDeviceID ou Port) pour cet équipement. Vérifiez qu'il est bien installé dans Windows.", "erreur", this, false, false, "", 20);
                    return;
                }

                // The machine ID hashes the PC ID, the name and the identifier joined by '|'. The
                // same device linked from another PC or under another name therefore gets a
                // different ID.
                string machineID = GCU.ComputeSha256Hash($"{idPC}|{nomMachineSelectionnee}|{identifiantMat}");

                // An existing entry matches by that ID, or by the same non-empty serial together
                // with the same name (ignoring case). A match is updated instead of being added
                // again.
                var machineExistante = AppConfig.Current.MachinesInstallees.FirstOrDefault(m =>
                    m.IdUnique == machineID ||
                    (!string.IsNullOrEmpty(m.NumeroSerieMateriel) && m.NumeroSerieMateriel == machineTest.NumeroSerieMateriel && string.Equals(m.NomMachine, nomMachineSelectionnee, StringComparison.OrdinalIgnoreCase))
                );

                bool idDejaCertifie = false;

                // A machine already saved with this exact ID, whose ID is already among the
                // authorised IDs, is accepted without contacting the server.
                if (machineExistante != null && string.Equals(machineExistante.IdUnique, machineID, StringComparison.OrdinalIgnoreCase) && W_ActiverLicence.ImprimantesAutorisees.Contains(machineID))
                {
                    idDejaCertifie = true;
                    logs.getReadLog(Gestion_Des_Logs.debug, "[ADD MACHINE] Machine déjà certifiée par RSA avec le même IdUnique : " + nomMachineSelectionnee);
                }
                else
                {
                    // Counts the other authorised machines of the same category, leaving out the
                    // entry being updated. With a limit of 2 and two other authorised printers, 2
                    // >= 2 refuses the link; re-linking one of those two leaves it out of the
                    // count, gives 1, and proceeds.
                    int nbAutresMachinesOfCeType = AppConfig.Current.MachinesInstallees.Count(m =>
                    {
                        if (m.Categorie != typeMachineSelectionne)
                            return false;

                        if (m.IdUnique == machineExistante?.IdUnique)
                            return false;

                        return W_ActiverLicence.ImprimantesAutorisees.Contains(m.IdUnique);
                    });

                    int limiteCategorie = W_ActiverLicence.ObtenirLimiteCategorie(typeMachineSelectionne);

                    if (nbAutresMachinesOfCeType >= limiteCategorie)
                    {
                        W_MessageBox.AfficherMessageBox(
                            _lang.GetFromPage("MessageBox", "titre_3"),
                            string.Format(_lang.GetFromPage("ActiverMachine", "erreur_limite_licence"), limiteCategorie),
                            "attention", this, false, false, "", 20);
                        return;
                    }

                    logs.getReadLog(Gestion_Des_Logs.info, "[ADD MACHINE] Demande de certificat RSA au serveur pour : " + nomMachineSelectionnee);
                    // Otherwise the server is asked to validate the new ID for the active short
                    // key, PC, name and category, and its answer decides whether anything is
                    // saved. A false answer saves nothing, and only the finally block runs.
                    var def = new ValiderLicence("https://vendor.example/licence/requete/validation-nouvelle-imprimante/", "");
                    idDejaCertifie = await def.ValiderAsync(W_ActiverLicence.ShortKeyActive, idPC, machineID, nomMachineSelectionnee, typeMachineSelectionne);
                }

                if (idDejaCertifie)
                {
                    var finalParametres = machineTest.Parametres;
                    // Default settings are applied to the parameters of the tested machine object,
                    // and those parameters are what a new entry stores.
                    AppliquerReglagesParDefaut(finalParametres, typeMachineSelectionne, nomMachineSelectionnee);

                    if (machineExistante != null)
                    {
                        // Updating an existing entry keeps its other settings. Only the ID, the
                        // protocol and a non-empty MAC or port are overwritten; the entry is then
                        // marked initialised and saved.
                        machineExistante.IdUnique = machineID;

                        if (!string.IsNullOrEmpty(finalParametres.MacBluetooth))
                            machineExistante.Parametres.MacBluetooth = finalParametres.MacBluetooth;

                        if (!string.IsNullOrEmpty(finalParametres.PortCom))
                            machineExistante.Parametres.PortCom = finalParametres.PortCom;
                        machineExistante.Parametres.ProtocolePrincipal = finalParametres.ProtocolePrincipal;

                        machineExistante.Parametres.EstInitialise = true;
                        AppConfig.Save();

                        string texteMaj = _lang.GetFromPage("ActiverMachine", "mise_a_jour_machine");
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "succes"), string.Format(texteMaj, nomMachineSelectionnee), "info", this, false, false, "", 20);
                    }
                    else
                    {
                        // A new entry stores the test's serial, which can be empty when the
                        // identifier came from the port, IP or MAC.
                        AppConfig.Current.MachinesInstallees.Add(new MachineConfig
                        {
                            IdUnique = machineID,
                            NomMachine = nomMachineSelectionnee,
                            Categorie = typeMachineSelectionne,
                            NumeroSerieMateriel = machineTest.NumeroSerieMateriel,
                            Parametres = finalParametres
                        });
                        AppConfig.Save();

                        string texteLiaison = _lang.GetFromPage("ActiverMachine", "info_liaison_succes");
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "succes"), string.Format(texteLiaison, nomMachineSelectionnee), "info", this, false, false, "", 20);
                    }

                    // Reloading the machines and refreshing the queue selector show the new state,
                    // including the already-added marker on the linked queue.
                    if (Application.Current is App) { App.RechargerMachines(); }

                    if (spParamsDriver.Visibility == Visibility.Visible)
                    {
                        InitialiserSelecteurFilesWindows(txtConfigNomMachine.Text);
                    }
                
                    MettreAJourBoutonsNavigation();
                    
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and shown with its message; the finally block
                // still restores the UI.
                logs.getReadLog(Gestion_Des_Logs.erreur, "[ADD MACHINE] Erreur : " + ex.Message);
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "erreur_titre") ?? "Erreur inattendue", "Une erreur système a empêché l'ajout de la machine :\n" + ex.Message, "erreur", this, false, false, "", 20);
            }
            finally
            {
                if (btn != null)
                {
                    btn.IsEnabled = true;

                }
                prgRechercheBT.Visibility = Visibility.Collapsed;

                // On rétablit le curseur normal
                Mouse.OverrideCursor = null;

                // The button text is reset because the pairing, USB search and driver creation
                // steps overwrite it with progress messages.
                txt_BoutonSauvegarderLier.Text = _lang.GetFromPage("ActiverMachine", "btn_sauvegarder_lier") ?? "Sauvegarder et lier cet équipement";
            }
        }


        /// <summary>Injecte les réglages par défaut dans les paramètres de liaison selon le type et le nom de la machine.</summary>
        private void AppliquerReglagesParDefaut(ParametresConnexion parametres, string typeMachine, string nomMachine)
        {
            // Writes default entries into Reglages from substrings of the lower-cased type or
            // name. The first matching group wins, and a machine matching no group gets no
            // defaults. Null type or name counts as empty.
            string typeLower = (typeMachine ?? "").ToLowerInvariant();
            string nomLower = (nomMachine ?? "").ToLowerInvariant();

            // 1. PORTABLES STAMP
            if (typeLower.Contains("stamp") || nomLower.Contains("stamp"))
            {
                parametres.Reglages["optionMolette"] = "1";
                parametres.Reglages["orientation"] = "0";
                parametres.Reglages["intensite"] = "1";
                parametres.Reglages["sons_Desactive"] = "false";
                parametres.Reglages["sons_Cartouche"] = "true";
                parametres.Reglages["sons_Base"] = "true";
                parametres.Reglages["sons_Piles"] = "true";
                parametres.Reglages["son_FinDeCycle"] = "true";
                parametres.Reglages["sons_Erreur"] = "true";
            }
            // 2. CAMÉRAS
            else if (typeLower.Contains("caméra") || typeLower.Contains("camera") ||
                     nomLower.Contains("caméra") || nomLower.Contains("camera"))
            {
                // Camera matching accepts both the accented and the plain spelling, in the type or
                // in the name.
                parametres.Reglages["modeVisible"] = "false";
            }
            // 3. TRAÇABILITÉ
            else if (typeLower.Contains("traça") || nomLower.Contains("traca"))
            {
                // The traceability group tests the accented form against the type and the plain
                // form against the name. Its numeric entries start at -1 and its text entries
                // empty.
                parametres.Reglages["email"] = "";
                parametres.Reglages["mdp"] = "";
                parametres.Reglages["choixMenu"] = "";
                parametres.Reglages["allergene"] = "-1";
                parametres.Reglages["convive"] = "-1";
                parametres.Reglages["dateProd"] = "-1";
                parametres.Reglages["dlc"] = "-1";
                parametres.Reglages["plat"] = "-1";
                parametres.Reglages["quantite"] = "-1";
                parametres.Reglages["modeChauf"] = "-1";
                parametres.Reglages["tempsChauf"] = "-1";
            }
        }

        private async void btRechercherBT_Click(object sender, RoutedEventArgs e)
        {
            // Live Bluetooth search. It checks through the Windows Runtime API that the default
            // adapter's radio is on, then runs a discovery off the UI thread and adds matching
            // devices to AppareilsBT. The button, search text and progress bar are restored in
            // finally.
            btRechercherBT.IsEnabled = false;
            txtSearchBT.Text = _lang.GetFromPage("ActiverMachine", "recherche_en_cours") ?? "Recherche...";
            prgRechercheBT.Visibility = Visibility.Visible;
            tbStatusBT.Visibility = Visibility.Visible;
            tbStatusBT.Text = _lang.GetFromPage("ActiverMachine", "Recherche_radio_approfondie");

            try
            {
                // Any failure while reading the adapter or its radio counts as Bluetooth off,
                // which stops the search with a warning.
                bool isBluetoothOn = false;
                try
                {
                    var adapter = await Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync();
                    if (adapter != null)
                    {
                        var radio = await adapter.GetRadioAsync();
                        isBluetoothOn = radio != null && radio.State == Windows.Devices.Radios.RadioState.On;
                    }
                }
                catch { isBluetoothOn = false; }

                if (!isBluetoothOn)
                {
                    tbStatusBT.Text = _lang.GetFromPage("Message_Info_Stamp", "bt_off") ?? "Bluetooth désactivé.";
                    W_MessageBox.AfficherMessageBox("Attention", _lang.GetFromPage("ActiverMachine", "activer_le_Bluetooth"), "attention", this, false, false, "", 20);
                    return;
                }

                string txtNonApparie = _lang.GetFromPage("Bluetooth", "tx_1") ?? "Pas encore ajouté";


                await Task.Run(() =>
                {
                    using var client = new InTheHand.Net.Sockets.BluetoothClient();
                    // Uses the opposite set of flags from the cache loader, and devices found here
                    // are always shown as not yet added to Windows.
                    var devices = client.DiscoverDevices(255, false, false, true);

                    foreach (var device in devices)
                    {
                        // On cible les appareils StampElec / jetStamp
                        if (device.DeviceName.StartsWith("970") || device.DeviceName.Contains("jetStamp") || device.DeviceName.Contains("StampElec"))
                        {
                            // Only devices whose name starts with "970", or contains one of the
                            // two listed markers, are kept.
                            string rawAddress = device.DeviceAddress.ToString();
                            // The raw address text is cut into six two-character groups, joined
                            // with colons and upper-cased: "0a1b2c3d4e5f" becomes
                            // "0A:1B:2C:3D:4E:5F". This form is the duplicate key and later the
                            // pairing input.
                            string formattedAddress = string.Join(":", Enumerable.Range(0, 6).Select(i => rawAddress.Substring(i * 2, 2))).ToUpperInvariant();

                            Dispatcher.Invoke(() =>
                            {
                                // The collection is not cleared before the search, so devices
                                // loaded from the cache stay, and an address already present is
                                // not added again.
                                if (!AppareilsBT.Any(a => a.Address == formattedAddress))
                                {
                                    // On force IsPaired à false car on est en mode découverte standard (!)
                                    AppareilsBT.Add(new DiscoveredBluetoothDevice
                                    {
                                        Name = device.DeviceName,
                                        Address = formattedAddress,
                                        IsPaired = false,
                                        DisplayName = device.DeviceName + "  —  (" + txtNonApparie + ")"
                                    });
                                }
                            });
                        }
                    }
                });

                if (AppareilsBT.Count == 0)
                {
                    tbStatusBT.Text = _lang.GetFromPage("ActiverMachine", "aucun_stampelec") ?? "Aucun appareil trouvé.";
                }
                else
                {
                    // Paired devices move to the top. OrderByDescending is stable, so order within
                    // each group is kept. The collection is rebuilt in place so the bound combo
                    // box follows it.
                    var sorted = AppareilsBT.OrderByDescending(d => d.IsPaired).ToList();
                    AppareilsBT.Clear();
                    foreach (var d in sorted) { AppareilsBT.Add(d); }

                    string texteTrouve = _lang.GetFromPage("ActiverMachine", "bt_appareils_trouves") ?? "{0} appareil(s) trouvé(s) !";
                    tbStatusBT.Text = string.Format(texteTrouve, AppareilsBT.Count);

                    // The first device is selected only when nothing is selected yet.
                    if (cbBluetoothDevices.SelectedIndex == -1)
                        cbBluetoothDevices.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                tbStatusBT.Text = _lang.GetFromPage("Bluetooth", "err_recherche");
                logs.getReadLog(Gestion_Des_Logs.erreur, "[BT SEARCH] " + ex.Message);
            }
            finally
            {
                btRechercherBT.IsEnabled = true;
                txtSearchBT.Text = _lang.GetFromPage("ActiverMachine", "recherche_btn") ?? "Rechercher";
                prgRechercheBT.Visibility = Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Appaire un appareil Bluetooth avec Windows.
        /// Affiche une boîte de dialogue Windows (code PIN / consentement) si nécessaire.
        /// </summary>
        /// <param name="adresseMac">Adresse MAC au format AA:BB:CC:DD:EE:FF</param>
        /// <returns>True si l'appairage a réussi ou était déjà effectué. False en cas d'échec ou d'annulation.</returns>
        private async Task<bool> AppairerAppareilBluetoothAsync(string adresseMac)
        {
            try
            {
                // The MAC loses its colons and is parsed in base 16 into a 64-bit address, so
                // "00:11:22:33:44:55" becomes 0x001122334455. A malformed address throws and ends
                // in false.
                ulong macLong = Convert.ToUInt64(adresseMac.Replace(":", "").Trim(), 16);
                using var winDevice = await Windows.Devices.Bluetooth.BluetoothDevice.FromBluetoothAddressAsync(macLong);

                if (winDevice != null)
                {
                    // When no device is resolved from the address, the method returns false
                    // without attempting to pair.
                    var pairingResult = await winDevice.DeviceInformation.Pairing.PairAsync();

                    return (pairingResult.Status == Windows.Devices.Enumeration.DevicePairingResultStatus.Paired ||
                            pairingResult.Status == Windows.Devices.Enumeration.DevicePairingResultStatus.AlreadyPaired);
                }
                return false;
            }
            catch (Exception ex)
            {
                logs.getReadLog(Gestion_Des_Logs.erreur, "[PAIRING] Échec de l'appairage Windows : " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Rejects typed text that is not all digits, so the IP boxes only take numbers.
        /// </summary>
        private void IpTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) => e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        private void IpTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A period or keypad decimal is swallowed and moves focus to the next IP part, so an
            // address can be typed in one go. The fourth box has no next part.
            if (e.Key == Key.Decimal || e.Key == Key.OemPeriod)
            {
                e.Handled = true;
                if (sender is TextBox tb)
                {
                    if (tb.Name == "tbIp1") tbIp2.Focus();
                    else if (tb.Name == "tbIp2") tbIp3.Focus();
                    else if (tb.Name == "tbIp3") tbIp4.Focus();
                }
            }
        }

        private void IpTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // After a third character, focus jumps to the next part, as with the period key; the
            // fourth box keeps focus.
            if (sender is TextBox tb && tb.Text.Length == 3)
            {
                if (tb.Name == "tbIp1") tbIp2.Focus();
                else if (tb.Name == "tbIp2") tbIp3.Focus();
                else if (tb.Name == "tbIp3") tbIp4.Focus();
            }
        }

        private async Task ChargerAppareilsBluetoothEnCacheAsync()
        {
            // Lists remembered Bluetooth devices when the Bluetooth protocol is chosen. The list
            // is cleared, a discovery with the cache flags runs off the UI thread, and each
            // matching device keeps its authenticated state as IsPaired with a label to match.
            // Paired devices are sorted first and the first item is selected.
            tbStatusBT.Visibility = Visibility.Visible;
            tbStatusBT.Text = _lang.GetFromPage("ActiverMachine", "recherche_appareils") ?? "Chargement des appareils connus...";
            AppareilsBT.Clear();

            try
            {
                string txtNonApparie = _lang.GetFromPage("Bluetooth", "tx_1") ?? "Pas encore ajouté";
                string txtApparie = _lang.GetFromPage("Bluetooth", "tx_2") ?? "Déjà ajouté sur l'ordinateur";

                await Task.Run(() =>
                {
                    using var client = new InTheHand.Net.Sockets.BluetoothClient();
                    var devices = client.DiscoverDevices(255, true, true, false);

                    foreach (var device in devices)
                    {
                        if (device.DeviceName.StartsWith("970") || device.DeviceName.Contains("jetStamp") || device.DeviceName.Contains("StampElec"))
                        {
                            string rawAddress = device.DeviceAddress.ToString();
                            string formattedAddress = string.Join(":", Enumerable.Range(0, 6).Select(i => rawAddress.Substring(i * 2, 2))).ToUpperInvariant();
                            // Unlike the live search, the paired state here comes from the
                            // device's Authenticated flag.
                            bool isPaired = device.Authenticated;
                            string statusText = isPaired ? txtApparie : txtNonApparie;
                            string nomCompletAffiche = device.DeviceName + "  —  (" + statusText + ")";

                            Dispatcher.Invoke(() =>
                            {
                                if (!AppareilsBT.Any(a => a.Address == formattedAddress))
                                {
                                    AppareilsBT.Add(new DiscoveredBluetoothDevice
                                    {
                                        Name = device.DeviceName,
                                        Address = formattedAddress,
                                        IsPaired = isPaired,
                                        DisplayName = nomCompletAffiche
                                    });
                                }
                            });
                        }
                    }
                });

                if (AppareilsBT.Count > 0)
                {
                    var sorted = AppareilsBT.OrderByDescending(d => d.IsPaired).ToList();
                    AppareilsBT.Clear();
                    foreach (var d in sorted) { AppareilsBT.Add(d); }

                    cbBluetoothDevices.SelectedIndex = 0;
                    tbStatusBT.Text = string.Format(_lang.GetFromPage("ActiverMachine", "bt_appareils_trouves") ?? "{0} appareil(s) connu(s) trouvé(s).", AppareilsBT.Count);
                }
                else
                {
                    // With no known device, the status points the user to the live search. Errors
                    // are logged and shown as a fixed message.
                    tbStatusBT.Text = "Aucun appareil connu. Cliquez sur Rechercher.";
                }
            }
            catch (Exception ex)
            {
                logs.getReadLog(Gestion_Des_Logs.erreur, "[BT CACHE] " + ex.Message);
                tbStatusBT.Text = "Erreur lors de la lecture du cache Bluetooth.";
            }
        }
    }
}
