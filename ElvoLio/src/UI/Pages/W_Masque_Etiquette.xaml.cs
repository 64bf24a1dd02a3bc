/*
 * Drives a multi-step WPF wizard that defines a label "mask": the label's size, shape, corners,
 * rotation, margins, count and target printer, for whichever machine is currently selected. The
 * machine model picks one of three wizard flavours (`Complet`, `Usinage`, `Industriel`), and that
 * flavour decides which numbered step pages exist, where the wizard starts and ends, and which
 * `AppConfig` section gets read and written. Control runs through `currentStep`: navigation
 * handlers change it, and `UpdateUI` then shows the matching page, updates the buttons and
 * stepper, and redraws the preview. Values are loaded from `AppConfig` into the text boxes and
 * radio buttons when the wizard opens, and are written back only when Terminer is pressed. Saved
 * label templates are a separate store that can be searched and applied to fill every field at
 * once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using ElvoLio.Settings;
using ElvoLio.Controleur.Machines;
using ElvoLio.Controleur.Indispensable;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Printing;

namespace ElvoLio.UI.Pages
{
    public partial class W_Masque_Etiquette : Window
    {
        // Start Wpf Code
        public ObservableCollection<StepperItem> StepperItems { get; set; }
        /// <summary>
        /// Static, so one language manager is shared by every instance of the window; each window
        /// subscribes to its `LanguageChanged` event in `SetupApp` and must unsubscribe in
        /// `OnClosed`, or the static event would keep the closed window reachable.
        /// </summary>
        private static LanguageManager _lang = new LanguageManager();
        /// <summary>
        /// Set while code fills controls itself (loading the config, applying a template) so that
        /// `RadioButton_AutoNext_Checked` does not treat those changes as user clicks and move the
        /// wizard forward.
        /// </summary>
        bool _isProgrammaticChange = false;
        /// <summary>
        /// True once a saved template has been applied; in the `Complet` wizard this removes the
        /// printer step from the stepper and makes step 7 the last step.
        /// </summary>
        bool _isTemplateLoaded = false;
        /// <summary>
        /// When true and not editing, the wizard begins at step 0 (machine choice) and the back
        /// button can return to it from each flavour's first step.
        /// </summary>
        bool _forceChoixMachine = false;
        private int currentStep = 1; // Start at 1: choose Nouveau (currentStep=2), or Template (currentStep=99)
        /// <summary>
        /// Only the two `Industriel` models use it: it replaces the height text box as the label
        /// height in the preview and in the saved config, and the two preset-size buttons set it.
        /// </summary>
        private double valeurSelectHauteurHD2 = 12.5; // En cm pour l'affichage, et mm pour la conversion en base de donnée
        /// <summary>
        /// Full, unfiltered list of machine cards for step 0; `FiltrerMachinesVirtuelles` always
        /// filters from this list, so a filter never loses cards.
        /// </summary>
        private List<CarteMachineVirtuelle> _toutesLesCartesVirtuelles = new List<CarteMachineVirtuelle>();
        /// <summary>
        /// Localised text of the "all manufacturers" chip; it is refreshed from the language file
        /// before each comparison, because chips are matched by their displayed content.
        /// </summary>
        private string _texteTous = "Tous";

        /// <summary>
        /// Manufacturer chosen in the chip row; it only takes effect while the search box is empty.
        /// </summary>
        private string _fabricantFiltreVirtuel = "Tous";

        private System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            // Turns a colour string such as "#FF0000" into a new solid brush through WPF's
            // `ColorConverter`; a string it cannot parse makes the converter throw.
            return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        bool isEditing = false;
        /// <summary>
        /// Concrete machine model; it decides the wizard flavour and which config section is loaded
        /// and saved.
        /// </summary>
        ModeleInterne _modeleMachine;
        /// <summary>
        /// Wizard flavour derived from `_modeleMachine` by `DefinirComportementMachine`; most
        /// branches in the class test it before they test the model.
        /// </summary>
        TypeWizardMasque _typeWizard;
        /// <summary>
        /// Every saved template, as loaded by `TemplateManager`; the search filters from it, and a
        /// newly saved template is appended to it before the whole list is written back.
        /// </summary>
        private List<LabelTemplate> _allTemplates;

        /// <summary>
        /// `editer` opens the wizard on the current config, and `forceChoixMachine` asks for the
        /// machine-choice step even while editing. Without editing, the machine step is always
        /// forced, so a new mask always starts by choosing equipment.
        /// </summary>
        public W_Masque_Etiquette(ModeleInterne modele, bool editer = false, bool forceChoixMachine = false)
        {
            InitializeComponent();
            // Avant ChargerMasqueDepuisConfig, qui y sélectionne l'imprimante enregistrée
            getRemplirImprimante();

            _modeleMachine = modele;
            isEditing = editer;
            // Example: `editer=false` gives true whatever the third argument is; `editer=true,
            // forceChoixMachine=false` gives false, so the constructor goes straight to the
            // machine's own steps.
            _forceChoixMachine = !isEditing || forceChoixMachine; // Forcé si non-édition ou explicitement demandé

            if (_forceChoixMachine)
            {
                // In this branch the wizard flavour is still unset; it is only decided when a
                // machine card is clicked in `BtnChoixMachineVirtuelle_Click`, which then loads
                // the config.
                currentStep = 0; // On commence par la page de sélection de machine
                GenererChoixMachinesVirtuelles();
                SetupApp();
                UpdateUI();
            }
            else
            {
                // Must run before `SetupApp`, because the translations and the stepper that
                // `SetupApp` builds both depend on `_typeWizard`.
                DefinirComportementMachine();
                SetupApp();

                // Classic config for HD2 size
                if (_modeleMachine == ModeleInterne.Sojet_HD2)
                    st_HauteurFenetre.Visibility = Visibility.Visible;
                else
                    st_HauteurFenetre.Visibility = Visibility.Collapsed;

                // Masquer étiquette continue pour Usinage (plus d'étape 1, index 2 = forme)
                rb_FormeCont.Visibility = _typeWizard == TypeWizardMasque.Usinage ? Visibility.Collapsed : Visibility.Visible;

                // Niveau et saut d'étape de démarrage de l'Assistant
                if (_typeWizard == TypeWizardMasque.Industriel)
                {
                    currentStep = 4; // Industriel start at Taille/Retard
                }
                else if (_typeWizard == TypeWizardMasque.Usinage)
                {
                    currentStep = 2; // Usinage skips Etape 1 (Nouveau), shows forme page directly
                }
                else
                {
                    currentStep = isEditing ? 2 : 1; // Traditionnel skips Template if editing
                }

                // Runs after the window is built and the start step is chosen; it sets controls
                // under `_isProgrammaticChange`, so the auto-advance radio buttons do not jump the
                // wizard past its start step.
                ChargerMasqueDepuisConfig();
                UpdateUI();
            }
        }

        /// <summary>
        /// Maps the model to a wizard flavour: the four milling, engraving or cutting models get
        /// `Usinage`, the two inkjet models get `Industriel`, and any other model, including
        /// unknown ones, gets the full `Complet` wizard.
        /// </summary>
        private void DefinirComportementMachine()
        {
            switch (_modeleMachine)
            {
                case ModeleInterne.Spouleur_Windows_Usinage:
                case ModeleInterne.Roland_MPX:
                case ModeleInterne.Roland_SRM20:
                case ModeleInterne.Plotter_Decoupe:
                    _typeWizard = TypeWizardMasque.Usinage;
                    break;
                case ModeleInterne.Sojet_HD1:
                case ModeleInterne.Sojet_HD2:
                    _typeWizard = TypeWizardMasque.Industriel;
                    break;
                default:
                    _typeWizard = TypeWizardMasque.Complet;
                    break;
            }
        }

        /// <summary>
        /// Handles a click on a machine card from step 0. The card's `Tag` holds the machine name,
        /// which is identified as a model, saved as the selected machine, and used to rebuild the
        /// wizard for that model's flavour.
        /// </summary>
        private void BtnChoixMachineVirtuelle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                string nomMachine = btn.Tag.ToString();
                _modeleMachine = MachineFactory.IdentifierModele(nomMachine);

                // The choice is saved at once, before any other step, so it stays selected even if
                // the wizard is closed without Terminer.
                AppConfig.Current.Ouvert.MachineSelect = nomMachine;
                AppConfig.Save();

                DefinirComportementMachine();

                // These three models have no mask steps here, so choosing one closes the window
                // straight after saving the selection.
                if (_modeleMachine == ModeleInterne.StampElec_970 ||
                    _modeleMachine == ModeleInterne.StampElec_1025 ||
                    _modeleMachine == ModeleInterne.TTO)
                {
                    this.Close();
                    return;
                }

                // Mise à jour des visibilités de fenêtre
                st_HauteurFenetre.Visibility = _modeleMachine == ModeleInterne.Sojet_HD2 ? Visibility.Visible : Visibility.Collapsed;
                rb_FormeCont.Visibility = _typeWizard == TypeWizardMasque.Usinage ? Visibility.Collapsed : Visibility.Visible;

                // `Usinage` has no continuous shape and its radio button was just hidden, so a
                // continuous choice carried over from earlier is switched to rectangle.
                if (_typeWizard == TypeWizardMasque.Usinage && rb_FormeCont.IsChecked == true)
                {
                    rb_FormeRect.IsChecked = true;
                }

                if (_typeWizard == TypeWizardMasque.Industriel) { currentStep = 4; } // Saut étape 1-2-3 pour Jet d'encre
                else if (_typeWizard == TypeWizardMasque.Usinage) { currentStep = 2; } // Saut Etape 1 (Nouveau) pour Usinage
                else currentStep = 1;

                // Order matters: the texts depend on the new flavour, the config load fills the
                // fields for the new model, and the stepper is rebuilt with `currentStep` already
                // past 0, so it now lists the model's own steps.
                Traduction_du_Main();
                ChargerMasqueDepuisConfig();
                InitStepper();
                UpdateUI();
            }
        }

        /// <summary>
        /// Builds the step-0 machine cards. In no-machine mode every catalogue entry becomes a
        /// card; otherwise only installed machines whose `IdUnique` appears in the licence's
        /// authorised list do. It then rebuilds the manufacturer chips and applies the current
        /// filter.
        /// </summary>
        private void GenererChoixMachinesVirtuelles()
        {
            _toutesLesCartesVirtuelles.Clear();


            // The catalogue definition is passed with its own `NomModele` as display name, so the
            // card's tag is the catalogue model name.
            if (W_ActiverLicence.EstModeSansMachine)
            {
                foreach (var m in MachineFactory.CatalogueMachines)
                {
                    // Pour simplifier ici, on prend toutes les machines "Système" ou celles avec abonnement
                    AjouterCarteVirtuelle(m, m.NomModele);
                }
            }
            else
            {
                var machinesInstallees = AppConfig.Current?.MachinesInstallees;
                if (machinesInstallees != null)
                {
                    foreach (var machine in machinesInstallees)
                    {
                        // Vérifie si la licence autorise cette machine (par ID MAC)
                        if (W_ActiverLicence.ImprimantesAutorisees.Contains(machine.IdUnique))
                        {
                            // On cherche la définition de la machine dans le catalogue
                            var definition = MachineFactory.ObtenirDefinition(machine.NomMachine);
                            string fabSys = _lang.GetFromPage("Masque", "fab_systeme");

                            // An installed machine with no catalogue entry, or one whose entry has
                            // the generic "Système" manufacturer, gets a definition built on the
                            // spot: its category comes from the installed entry (or "Imprimantes"
                            // when that is null) and its manufacturer is guessed from the machine
                            // name.
                            if (definition == null || definition.Fabricant == "Système")
                            {
                                // Extraire le fabricant du nom de l'imprimante
                                string fabricantExtrait = ExtraireFabricantImprimante(machine.NomMachine);

                                definition = new DefinitionMachine
                                {
                                    Categorie = machine.Categorie ?? "Imprimantes",
                                    NomModele = machine.NomMachine,
                                    Fabricant = fabricantExtrait,
                                    IconeUnicode = "\uE8AD" 
                                };
                            }
                            
                            // The installed machine's name, not the catalogue model name, becomes
                            // the card tag, so clicking the card saves that exact name as the
                            // selected machine.
                            AjouterCarteVirtuelle(definition, machine.NomMachine);
                        }
                    }
                }
            }

            GenererFiltresFabricantsVirtuels();
            FiltrerMachinesVirtuelles();
        }

        // Extrait le fabricant depuis le nom de l'imprimante
        private string ExtraireFabricantImprimante(string nomImprimante)
        {
            // A null, empty or blank name cannot contain a manufacturer, so the localised "system"
            // label is returned, with "Système" when no translation exists.
            if (string.IsNullOrWhiteSpace(nomImprimante))
                return _lang.GetFromPage("Masque", "fab_systeme") ?? "Système";
            
            // Liste des fabricants connus à rechercher dans le nom de l'imprimante
            var fabricantsConnus = new[] 
            { 
                "Zebra", "TSC", "Brother", "Epson", "Sato", "Godex", "Honeywell", 
                "Dymo", "Cab", "Citizen", "Bixolon", "Toshiba", "Intermec", 
                "Datamax", "Primera", "HP", "Canon", "Lexmark", "Ricoh", 
                "Konica", "Kyocera", "Xerox", "Samsung"
            };
            
            // Chercher si le nom contient un fabricant (insensible à la casse)
            foreach (var fabricant in fabricantsConnus)
            {
                // The first array entry found anywhere in the name wins, whatever its case. For
                // example, a name containing two known manufacturers returns whichever comes
                // earlier in the array, and a short entry also matches when it appears inside a
                // longer word.
                if (nomImprimante.Contains(fabricant, StringComparison.OrdinalIgnoreCase))
                {
                    return fabricant;
                }
            }
            
            // No known manufacturer was found in the name, so the result is the same fallback as
            // for an empty name.
            return _lang.GetFromPage("Masque", "fab_systeme") ?? "Système";
        }

        /// <summary>
        /// Creates one card from a definition. A "Système" manufacturer is shown with its localised
        /// label, and the category chooses the background and icon brushes; categories not listed
        /// keep the slate pair.
        /// </summary>
        private void AjouterCarteVirtuelle(DefinitionMachine def, string nomAffichage)
        {
            Brush bgBrush = (Brush)FindResource("Slate100");
            Brush iconBrush = (Brush)FindResource("Slate600");

            string fabSys = _lang.GetFromPage("Masque", "fab_systeme") ?? "Système";

            // The replaced value is also stored as the card's `Fabricant`, so the chips and the
            // sort see the localised label instead of the raw "Système".
            string fab = def.Fabricant == "Système" ? fabSys : def.Fabricant;

            // L'élément visuel "Titre" sera le nom personnalisé et le détail sera le nom technique ou autre
            string titreVisuel = nomAffichage;
            string descVisuel = fab; // Ou un sous-titre personnalisé si besoin, par défaut le fabricant

            // Printers and banding machines share the indigo pair, inkjet machines get emerald,
            // and engraving machines and plotters get amber.
            if (def.Categorie == "Imprimantes")
            {
                titreVisuel = nomAffichage;
                descVisuel = fab;
                bgBrush = (Brush)FindResource("Indigo50");
                iconBrush = (Brush)FindResource("Indigo600");
            }
            else if (def.Categorie == "JetEncre")
            {
                bgBrush = (Brush)FindResource("Emerald50");
                iconBrush = (Brush)FindResource("Emerald600");
            }
            else if (def.Categorie == "Gravure" || def.Categorie == "Traceur")
            {
                bgBrush = (Brush)FindResource("Amber50");
                iconBrush = (Brush)FindResource("Amber600");
            }
            else if (def.Categorie == "Banderolage")
            {
                bgBrush = (Brush)FindResource("Indigo50");
                iconBrush = (Brush)FindResource("Indigo600");
            }

            // `TagId` is the name that `BtnChoixMachineVirtuelle_Click` later reads back from the
            // button's `Tag`.
            _toutesLesCartesVirtuelles.Add(new CarteMachineVirtuelle
            {
                TagId = nomAffichage,
                Titre = titreVisuel,
                Description = descVisuel,
                Fabricant = fab,
                Icone = def.IconeUnicode,
                BackgroundBrush = bgBrush,
                IconBrush = iconBrush
            });
        }

        /// <summary>
        /// Recreates the chip row: the "all" chip comes first and starts checked, followed by one
        /// chip per distinct card manufacturer in alphabetical order; two cards with the same
        /// manufacturer share one chip.
        /// </summary>
        private void GenererFiltresFabricantsVirtuels()
        {
            spFiltresFabricantsVirtuels.Children.Clear();
            _texteTous = _lang.GetFromPage("Masque", "filtre_tous") ?? "Tous";

            var fabricants = _toutesLesCartesVirtuelles.Select(c => c.Fabricant).Distinct().OrderBy(f => f).ToList();

            // The localised "all" text must be set before this call, because the chip's `Checked`
            // handler and `FiltrerMachinesVirtuelles` compare chip content against `_texteTous`.
            AjouterChipFabricantVirtuel(_texteTous, true);

            foreach (var fab in fabricants)
            {
                AjouterChipFabricantVirtuel(fab, false);
            }
        }

        /// <summary>
        /// Adds one manufacturer chip. All chips share one `GroupName`, so checking one unchecks
        /// the others.
        /// </summary>
        private void AjouterChipFabricantVirtuel(string nomFabricant, bool isChecked)
        {
            // `IsChecked` is set in the initializer before the `Checked` handler is attached, so
            // creating the pre-checked "all" chip does not run the filter.
            var rb = new RadioButton
            {
                Content = nomFabricant,
                GroupName = "FiltresFabricantsVirtuels",
                IsChecked = isChecked,
                Style = (Style)FindResource("LightChipRadioButtonStyle")
            };

            // Choosing a specific manufacturer clears the search box, because a non-empty search
            // overrides the manufacturer filter in `FiltrerMachinesVirtuelles`.
            rb.Checked += (s, e) =>
            {
                _fabricantFiltreVirtuel = nomFabricant;

                if (nomFabricant != _texteTous && !string.IsNullOrEmpty(txt_RechercheMachine.Text))
                {
                    // The `TextChanged` handler is detached while the text is cleared; otherwise
                    // clearing would run the filter once more before this handler runs it itself.
                    txt_RechercheMachine.TextChanged -= txt_RechercheMachine_TextChanged;
                    txt_RechercheMachine.Text = "";
                    txt_RechercheMachine.TextChanged += txt_RechercheMachine_TextChanged;
                }

                FiltrerMachinesVirtuelles();
            };

            spFiltresFabricantsVirtuels.Children.Add(rb);
        }

        private void txt_RechercheMachine_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder text is shown only while the search box is empty.
            if (placeholder_RechercheMachine != null)
                placeholder_RechercheMachine.Visibility = string.IsNullOrEmpty(txt_RechercheMachine.Text) ? Visibility.Visible : Visibility.Collapsed;

            FiltrerMachinesVirtuelles();
        }

        /// <summary>
        /// Applies either the search or the manufacturer filter to the full card list and rebinds
        /// the result. A non-empty search takes priority and also forces the "all" chip back on,
        /// since the search covers every manufacturer.
        /// </summary>
        private void FiltrerMachinesVirtuelles()
        {
            var machinesFiltrees = _toutesLesCartesVirtuelles.AsEnumerable();
            string recherche = txt_RechercheMachine.Text;
            _texteTous = _lang.GetFromPage("Masque", "filtre_tous") ?? "Tous";

            if (!string.IsNullOrEmpty(recherche))
            {
                // Checking the "all" chip here fires its `Checked` handler, which calls this
                // method again. In that nested call the chip is already checked, so the recursion
                // stops after one level.
                var tousRb = spFiltresFabricantsVirtuels.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Content.ToString() == _texteTous);
                if (tousRb != null && tousRb.IsChecked == false)
                {
                    _fabricantFiltreVirtuel = _texteTous;
                    tousRb.IsChecked = true;
                }
                // A match on title, description or manufacturer is enough, ignoring case; for
                // example "ab" matches a card whose description contains "Lab".
                machinesFiltrees = machinesFiltrees.Where(m => m.Titre.Contains(recherche, StringComparison.OrdinalIgnoreCase) ||
                                                               m.Description.Contains(recherche, StringComparison.OrdinalIgnoreCase) ||
                                                               m.Fabricant.Contains(recherche, StringComparison.OrdinalIgnoreCase));
            }
            else if (_fabricantFiltreVirtuel != _texteTous)
            {
                // An exact, case-sensitive match on the card's manufacturer, which is the same
                // string that was used to create the chip.
                machinesFiltrees = machinesFiltrees.Where(m => m.Fabricant == _fabricantFiltreVirtuel);
            }

            // Cards whose manufacturer is exactly "Système" are sorted first, then by manufacturer
            // and title. `ToList` takes a snapshot, so the bound list does not re-run the query.
            icChoixMachine.ItemsSource = machinesFiltrees.OrderBy(m => m.Fabricant == "Système" ? 0 : 1).ThenBy(m => m.Fabricant).ThenBy(m => m.Titre).ToList();
        }

        /// <summary>
        /// Shared start-up for both constructor paths: it subscribes to language changes, sets the
        /// texts, builds the stepper and the template list, and shows the current page.
        /// </summary>
        private void SetupApp()
        {
            // Paired with the unsubscription in `OnClosed`; each window subscribes here once, from
            // its constructor.
            _lang.LanguageChanged += Traduction_du_Main;
            Traduction_du_Main();
            InitStepper();
            InitTemplates();

            UpdateUI();
        }

        protected override void OnClosed(EventArgs e)
        {
            _lang.LanguageChanged -= Traduction_du_Main;
            base.OnClosed(e);
        }

        // --- CONFIGURATION MANAGER ---
        private void ChargerMasqueDepuisConfig()
        {
            // Creates the global config if nothing has loaded it yet, because every branch below
            // reads from it.
            if (AppConfig.Current == null) AppConfig.Initialize();

            var convertisseur = new Control_Utils();
            // Everything between here and the reset at the end of the method sets controls in
            // code; the flag stops those radio-button changes from auto-advancing the wizard.
            _isProgrammaticChange = true;

            // Branches by flavour and then by model. Each branch fills the shared text boxes and
            // radio buttons with pixel values from the config, passed through
            // `convertirPxAuFormatUtilisateur`, or with fixed defaults when a new mask is being
            // created.
            if (_typeWizard == TypeWizardMasque.Complet)
            {
                var m = AppConfig.Current.Machine_Imprimante;
                if (!isEditing)
                {
                    // New mask: fixed default size, zero margins, one label per row, identical
                    // labels, and a rectangular shape with rounded corners at 0°.
                    tb_Largeur.Text = convertisseur.convertirPxAuFormatUtilisateur(708.66).ToString("0.##");
                    tb_Hauteur.Text = convertisseur.convertirPxAuFormatUtilisateur(236.22).ToString("0.##");
                    tb_EscpacementGauche.Text = "0"; tb_EspacementDroit.Text = "0"; tb_EscpacementHaut.Text = "0"; tb_EspacementInterEtiquette.Text = "0"; tb_nbEtiquette.Text = "1";
                    cb_EtiquettesIdentiques.IsChecked = true;
                    rb_FormeRect.IsChecked = true; rb_AngleArrondi.IsChecked = true; rb_Rot0.IsChecked = true;
                }
                else
                {
                    tb_Largeur.Text = convertisseur.convertirPxAuFormatUtilisateur(m.width).ToString("0.##");
                    tb_Hauteur.Text = convertisseur.convertirPxAuFormatUtilisateur(m.height).ToString("0.##");
                    tb_EscpacementGauche.Text = convertisseur.convertirPxAuFormatUtilisateur(AppConfig.Current.Machine_Imprimante.espacementG).ToString("0.##");
                    tb_EspacementDroit.Text = convertisseur.convertirPxAuFormatUtilisateur(AppConfig.Current.Machine_Imprimante.espacementD).ToString("0.##");
                    tb_EscpacementHaut.Text = convertisseur.convertirPxAuFormatUtilisateur(AppConfig.Current.Machine_Imprimante.espacementH).ToString("0.##");
                    tb_EspacementInterEtiquette.Text = convertisseur.convertirPxAuFormatUtilisateur(AppConfig.Current.Machine_Imprimante.interEtiquette).ToString("0.##");

                    cb_EtiquettesIdentiques.IsChecked = m.etiquettesIdentiques;
                    tb_nbEtiquette.Text = m.nbEtiquette.ToString();

                    if (m.forme == "Continue") rb_FormeCont.IsChecked = true;
                    else if (m.forme == "Rond") rb_FormeRond.IsChecked = true;
                    else rb_FormeRect.IsChecked = true;

                    if (m.angle == "Arrondi") rb_AngleArrondi.IsChecked = true;
                    else rb_AngleDroit.IsChecked = true;

                    if (m.rotation == "90") rb_Rot90.IsChecked = true;
                    else rb_Rot0.IsChecked = true;
                }

                // Works only because the constructor fills `lb_Imprimante` before this method is
                // called; the saved machine name is selected in that list.
                string sauvegardeImpr = AppConfig.Current.Ouvert.MachineSelect;
                if (!string.IsNullOrEmpty(sauvegardeImpr))
                {
                    lb_Imprimante.SelectedItem = sauvegardeImpr;
                }
            }
            else if (_modeleMachine == ModeleInterne.Sojet_HD1)
            {
                // This model always has one fixed height: it is written back into the config on
                // every load, and the preview height follows from it.
                AppConfig.Current.Machine_HD1.height = 147.64;
                valeurSelectHauteurHD2 = convertisseur.convertirPxAuFormatUtilisateur(147.64);

                // For this model, the height text box holds the delay (`retard`), not a height; a
                // new mask starts with a delay of 0 and a default width of 1400 px before
                // conversion.
                double largeur = (!isEditing || AppConfig.Current.Machine_HD1.width <= 0) ? 1400 : AppConfig.Current.Machine_HD1.width;
                tb_Largeur.Text = convertisseur.convertirPxAuFormatUtilisateur(largeur).ToString("0.##");
                // Utilisation du retard sauvegardé pour l'initialiser
                tb_Hauteur.Text = (!isEditing ? 0 : AppConfig.Current.Ouvert.retard).ToString();
            }
            else if (_modeleMachine == ModeleInterne.Sojet_HD2)
            {
                // Only the two preset heights are accepted. Any other stored value, or a new mask,
                // falls back to the smaller preset, so the two size buttons always match the
                // loaded value.
                double hauteur = (!isEditing || (AppConfig.Current.Machine_HD2.height != 147.64 && AppConfig.Current.Machine_HD2.height != 295.28)) ? 147.64 : AppConfig.Current.Machine_HD2.height;
                valeurSelectHauteurHD2 = convertisseur.convertirPxAuFormatUtilisateur(hauteur);

                double largeur = (!isEditing || AppConfig.Current.Machine_HD2.width <= 0) ? 1400 : AppConfig.Current.Machine_HD2.width;
                tb_Largeur.Text = convertisseur.convertirPxAuFormatUtilisateur(largeur).ToString("0.##");
                // The `Industriel` models reuse the height box for the integer delay, which
                // `SauvegarderMasqueDansConfig` parses back with `int.TryParse`.
                tb_Hauteur.Text = (!isEditing ? 0 : AppConfig.Current.Ouvert.retard).ToString();
            }
            else if (_typeWizard == TypeWizardMasque.Usinage)
            {
                // For Usinage wizard, load the specific machine settings into the shared UI controls
                if (_modeleMachine == ModeleInterne.Roland_SRM20)
                {
                    // Each milling or cutting model has its own config section and its own default
                    // size. For a new mask the shape is rectangle and the corners are square; when
                    // editing, anything other than "Rond" or "Arrondi" also gives those values.
                    var srm = AppConfig.Current.Machine_Srm20;
                    double defL = !isEditing ? 2400 : srm.width;
                    double defH = !isEditing ? 1800 : srm.height;
                    tb_Largeur.Text = convertisseur.convertirPxAuFormatUtilisateur(defL).ToString("0.##");
                    tb_Hauteur.Text = convertisseur.convertirPxAuFormatUtilisateur(defH).ToString("0.##");
                    rb_FormeRond.IsChecked = isEditing && srm.forme == "Rond"; rb_FormeRect.IsChecked = !isEditing || srm.forme != "Rond";
                    rb_AngleArrondi.IsChecked = isEditing && srm.angle == "Arrondi"; rb_AngleDroit.IsChecked = !isEditing || srm.angle != "Arrondi";
                }
                else if (_modeleMachine == ModeleInterne.Plotter_Decoupe)
                {
                    var plotter = AppConfig.Current.Machine_Plotter;
                    double defL = !isEditing ? 1417.32 : plotter.width;
                    double defH = !isEditing ? 1417.32 : plotter.height;
                    tb_Largeur.Text = convertisseur.convertirPxAuFormatUtilisateur(defL).ToString("0.##");
                    tb_Hauteur.Text = convertisseur.convertirPxAuFormatUtilisateur(defH).ToString("0.##");
                    rb_FormeRond.IsChecked = isEditing && plotter.forme == "Rond"; rb_FormeRect.IsChecked = !isEditing || plotter.forme != "Rond";
                    rb_AngleArrondi.IsChecked = isEditing && plotter.angle == "Arrondi"; rb_AngleDroit.IsChecked = !isEditing || plotter.angle != "Arrondi";
                }
                else
                {
                    // Covers the remaining `Usinage` models, the engraving model and the
                    // Windows-spooler model, which share the `Machine_Engraving` section.
                    var mpx = AppConfig.Current.Machine_Engraving;
                    double defL = !isEditing ? 590.55 : mpx.width;
                    double defH = !isEditing ? 590.55 : mpx.height;
                    tb_Largeur.Text = convertisseur.convertirPxAuFormatUtilisateur(defL).ToString("0.##");
                    tb_Hauteur.Text = convertisseur.convertirPxAuFormatUtilisateur(defH).ToString("0.##");
                    rb_FormeRond.IsChecked = isEditing && mpx.forme == "Rond"; rb_FormeRect.IsChecked = !isEditing || mpx.forme != "Rond";
                    rb_AngleArrondi.IsChecked = isEditing && mpx.angle == "Arrondi"; rb_AngleDroit.IsChecked = !isEditing || mpx.angle != "Arrondi";
                }
            }
            // Control reaches here from every branch, including when no branch matches, so the
            // auto-advance guard is always lifted again.
            _isProgrammaticChange = false;
        }

        /// <summary>
        /// Reverse of `ChargerMasqueDepuisConfig`: it converts the texts through
        /// `convertirAuFormatUtilisateur`, the same conversion the preview uses, and writes them
        /// into the config section of the current flavour or model. Only `bt_Terminer_Click` calls
        /// it.
        /// </summary>
        private void SauvegarderMasqueDansConfig()
        {
            if (AppConfig.Current == null) AppConfig.Initialize();
            var convertisseur = new Control_Utils();

            if (_typeWizard == TypeWizardMasque.Complet)
            {
                var m = AppConfig.Current.Machine_Imprimante;

                // Text that cannot be parsed becomes 0 through `ExtraireDouble`, so an empty width
                // is saved as the converted value of 0.
                m.width = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_Largeur.Text));
                m.height = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_Hauteur.Text));

                m.espacementG = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_EscpacementGauche.Text));
                m.espacementD = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_EspacementDroit.Text));
                m.espacementH = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_EscpacementHaut.Text));
                m.interEtiquette = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_EspacementInterEtiquette.Text));

                // A label count that does not parse leaves the stored count unchanged instead of
                // resetting it.
                if (int.TryParse(tb_nbEtiquette.Text, out int nb)) m.nbEtiquette = nb;

                m.forme = rb_FormeCont.IsChecked == true ? "Continue" : (rb_FormeRond.IsChecked == true ? "Rond" : "Rectangle");
                m.angle = rb_AngleArrondi.IsChecked == true ? "Arrondi" : "Rectangulaire";
                m.rotation = rb_Rot90.IsChecked == true ? "90" : "0";
                // An indeterminate checkbox is saved as true.
                m.etiquettesIdentiques = cb_EtiquettesIdentiques.IsChecked ?? true;

                // Sauvegarde de l'imprimante sélectionnée
                var selectedImpr = lb_Imprimante.SelectedItem;
                if (selectedImpr != null)
                {
                    AppConfig.Current.Ouvert.MachineSelect = selectedImpr.ToString();
                }
            }
            else if (_modeleMachine == ModeleInterne.Sojet_HD2)
            {
                // The width comes from the text box, but the height comes from
                // `valeurSelectHauteurHD2`, because the height box holds the delay in this
                // flavour.
                AppConfig.Current.Machine_HD2.width = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_Largeur.Text));
                AppConfig.Current.Machine_HD2.height = convertisseur.convertirAuFormatUtilisateur(valeurSelectHauteurHD2);

                // Sauvegarde de cohérence
                if (int.TryParse(tb_Hauteur.Text, out int retard))
                {
                    // The delay is written both to the open-document settings and to the machine
                    // section; when the text is not an integer, neither is changed.
                    AppConfig.Current.Ouvert.retard = retard;
                    AppConfig.Current.Machine_HD2.retard = retard;
                }
            }
            else if (_modeleMachine == ModeleInterne.Sojet_HD1)
            {
                AppConfig.Current.Machine_HD1.width = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_Largeur.Text));
                AppConfig.Current.Machine_HD1.height = convertisseur.convertirAuFormatUtilisateur(valeurSelectHauteurHD2);

                if (int.TryParse(tb_Hauteur.Text, out int retard))
                {
                    AppConfig.Current.Ouvert.retard = retard;
                    AppConfig.Current.Machine_HD1.retard = retard;
                }
            }
            else if (_typeWizard == TypeWizardMasque.Usinage)
            {
                // All `Usinage` models share one rule: round or rectangle (no continuous shape),
                // and rounded or square corners.
                double savedW = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_Largeur.Text));
                double savedH = convertisseur.convertirAuFormatUtilisateur(ExtraireDouble(tb_Hauteur.Text));
                string forme = rb_FormeRond.IsChecked == true ? "Rond" : "Rectangle";
                string angle = rb_AngleArrondi.IsChecked == true ? "Arrondi" : "Rectangulaire";

                if (_modeleMachine == ModeleInterne.Roland_SRM20)
                {
                    AppConfig.Current.Machine_Srm20.width = savedW; AppConfig.Current.Machine_Srm20.height = savedH;
                    AppConfig.Current.Machine_Srm20.forme = forme; AppConfig.Current.Machine_Srm20.angle = angle;
                }
                else if (_modeleMachine == ModeleInterne.Plotter_Decoupe)
                {
                    AppConfig.Current.Machine_Plotter.width = savedW; AppConfig.Current.Machine_Plotter.height = savedH;
                    AppConfig.Current.Machine_Plotter.forme = forme; AppConfig.Current.Machine_Plotter.angle = angle;
                }
                else
                {
                    AppConfig.Current.Machine_Engraving.width = savedW; AppConfig.Current.Machine_Engraving.height = savedH;
                    AppConfig.Current.Machine_Engraving.forme = forme; AppConfig.Current.Machine_Engraving.angle = angle;
                }
            }

            // A single save covers every branch, so all fields of the mask are written to disk
            // together.
            AppConfig.Save(); // Persiste le JSON après l'avoir manipulé
        }
        // Fin des fonction pour le WPF

        private void Traduction_du_Main()
        {
            // Top Bar
            this.Title = _lang.GetFromPage("Masque", "titre_Page");
            // Sets every static text from the "Masque" page of the language file; it runs again on
            // each language change, so texts that depend on the flavour are re-chosen each time.
            lb_Titre.Text = _lang.GetFromPage("Masque", "titre_Page");
            lb_TitreEtapeSidebar.Text = _lang.GetFromPage("Masque", "etape_1_titre");

            // Page 1
            lb_information.Text = _lang.GetFromPage("Masque", "etape_1_titre");
            lb_information2.Text = _lang.GetFromPage("Masque", "etape_1_desc");
            boutton_etape1_1.Text = _lang.GetFromPage("Masque", "boutton_etape1_1");
            boutton_etape1_1_desc.Text = _lang.GetFromPage("Masque", "boutton_etape1_1_desc");
            boutton_etape1_2.Text = _lang.GetFromPage("Masque", "boutton_etape1_2");
            boutton_etape1_2_desc.Text = _lang.GetFromPage("Masque", "boutton_etape1_2_desc");
            boutton_etape1_3.Text = _lang.GetFromPage("Masque", "boutton_etape1_3");
            boutton_etape1_3_desc.Text = _lang.GetFromPage("Masque", "boutton_etape1_3_desc");

            // The measuring unit falls back to "mm" when the config or its properties are missing;
            // in the `Industriel` flavour, the height box holds the unitless delay, so its unit
            // label is blank.
            string unite = AppConfig.Current?.Proprieter?.uniterDeMesure ?? "mm";
            if (lb_UniteLargeur != null) lb_UniteLargeur.Text = unite;
            if (lb_UniteHauteur != null) lb_UniteHauteur.Text = (_typeWizard == TypeWizardMasque.Industriel) ? "" : unite;

            var convertisseur = new Control_Utils();
            // The two preset buttons show the preset heights converted into the user's unit, for
            // example "12.5 mm" if the conversion of the smaller preset gives 12.5 with unit mm.
            if (bt_taille12 != null) bt_taille12.Content = $"{convertisseur.convertirPxAuFormatUtilisateur(147.64)} {unite}";
            if (bt_taille25 != null) bt_taille25.Content = $"{convertisseur.convertirPxAuFormatUtilisateur(295.28)} {unite}";

            // Étape 0 : Choix de la machine
            if (placeholder_RechercheMachine != null)
                placeholder_RechercheMachine.Text = _lang.GetFromPage("Masque", "tx_rechercher_machine") ?? "Rechercher un équipement...";

            // Étape Sauvegarde : Nom de modèle par défaut traduit
            if (tb_NomNouveauModele != null && (tb_NomNouveauModele.Text == "Mon modèle personnalisé" || string.IsNullOrEmpty(tb_NomNouveauModele.Text)))
                tb_NomNouveauModele.Text = _lang.GetFromPage("Masque", "tx_nom_modele_defaut") ?? "Mon modèle personnalisé";

            // Page Modèles
            lb_TitreModeles.Text = _lang.GetFromPage("Masque", "boutton_etape1_3");
            lb_DescModeles.Text = _lang.GetFromPage("Masque", "boutton_etape1_3_desc");
            if (placeholder_Search != null)
                placeholder_Search.Text = _lang.GetFromPage("Masque", "tx_rechercher") ?? "Rechercher un modèle...";

            // Page 2
            lb_TitreForme.Text = _lang.GetFromPage("Masque", "etape_2_titre");
            lb_DescForme.Text = _lang.GetFromPage("Masque", "etape_2_desc");
            boutton_etape2_1.Text = _lang.GetFromPage("Masque", "boutton_etape2_1");
            boutton_etape2_2.Text = _lang.GetFromPage("Masque", "boutton_etape2_2");
            boutton_etape2_3.Text = _lang.GetFromPage("Masque", "boutton_etape2_3");

            // Page 3
            lb_TitreAngles.Text = _lang.GetFromPage("Masque", "etape_3_titre");
            lb_DescAngles.Text = _lang.GetFromPage("Masque", "etape_3_desc");
            boutton_etape3_1.Text = _lang.GetFromPage("Masque", "boutton_etape3_1");
            boutton_etape3_2.Text = _lang.GetFromPage("Masque", "boutton_etape3_2");

            // Page 4
            lb_Dimension.Text = _lang.GetFromPage("Masque", "etape_4_titre");
            lb_DescDimension.Text = _lang.GetFromPage("Masque", "etape_4_desc");
            lb_Largeur.Text = _lang.GetFromPage("Masque", "tx_largeur");

            // In the `Industriel` flavour, step 4 is the only step and holds size and delay, so
            // its title, height label and hint are replaced.
            if (_typeWizard == TypeWizardMasque.Industriel)
            {
                lb_Dimension.Text = _lang.GetFromPage("Masque", "etape_1_hd1_titre") ?? "Taille et retard";
                lb_Hauteur.Text = _lang.GetFromPage("Masque", "retard") ?? "Retard";
                lb_info_dim.Text = _lang.GetFromPage("Masque", "etape_1_hd1_desc") ?? "Personnalisez votre masque";
            }
            else
            {
                lb_Hauteur.Text = _lang.GetFromPage("Masque", "tx_hauteur");
                lb_info_dim.Text = _lang.GetFromPage("Masque", "tx_info_2");
            }
            lb_HauteurFenetre.Text = _lang.GetFromPage("Masque", "tx_hauteurFenetre");

            // Page 5
            lb_Rotation.Text = _lang.GetFromPage("Masque", "tx_rotation");
            lb_DescRotation.Text = _lang.GetFromPage("Masque", "etape_5_desc");
            boutton_etape5_1.Text = _lang.GetFromPage("Masque", "boutton_etape5_1");
            boutton_etape5_1_desc.Text = _lang.GetFromPage("Masque", "boutton_etape5_1_desc");
            boutton_etape5_2.Text = _lang.GetFromPage("Masque", "boutton_etape5_2");
            boutton_etape5_2_desc.Text = _lang.GetFromPage("Masque", "boutton_etape5_2_desc");

            // Page 6
            lb_Espacement.Text = _lang.GetFromPage("Masque", "tx_Espacement");
            lb_DescEspacement.Text = _lang.GetFromPage("Masque", "etape_6_desc");
            lb_gauche.Text = _lang.GetFromPage("Masque", "tx_gauche");
            lb_Droite.Text = _lang.GetFromPage("Masque", "tx_droite");
            lb_Haut.Text = _lang.GetFromPage("Masque", "tx_haut");

            // Page 7
            lb_NbEtiquette.Text = _lang.GetFromPage("Masque", "lb_NbEtiquette");
            lb_DescNbEtiquette.Text = _lang.GetFromPage("Masque", "etape_7_desc");
            lb_NombreEtiquette.Text = _lang.GetFromPage("Masque", "lb_NombreEtiquette");
            lb_EspacementInterEtiquette.Text = _lang.GetFromPage("Masque", "lb_EspacementInterEtiquette");

            // Page 8
            lb_Imp.Text = _lang.GetFromPage("Masque", "tx_Imprimante");
            lb_DescImp.Text = _lang.GetFromPage("Masque", "etape_8_desc");

            // These save-section elements may be null, so each is checked, and a French fallback
            // is used when the translation is missing.
            if (lb_SaveTitle != null) lb_SaveTitle.Text = _lang.GetFromPage("Masque", "tx_save_title") ?? "Sauvegarder pour plus tard (Optionnel)";
            if (lb_SaveLabel != null) lb_SaveLabel.Text = _lang.GetFromPage("Masque", "tx_save_label") ?? "Nom de votre modèle :";
            if (lb_SaveBtnText != null) lb_SaveBtnText.Text = _lang.GetFromPage("Masque", "tx_save_btn") ?? "Sauvegarder mon masque";

            // Aperçu & Retours
            lb_Apercu.Text = _lang.GetFromPage("Masque", "tx_apercu");
            lb_Prec.Text = _lang.GetFromPage("Masque", "boutton_prec");
            lb_Suivant.Text = _lang.GetFromPage("Masque", "boutton_suivant");
            lb_Terminer.Text = _lang.GetFromPage("Masque", "boutton_terminer");
            if (lb_Passer != null) lb_Passer.Text = _lang.GetFromPage("Masque", "boutton_passer") ?? "Passer";

            // Page 0 : Sélection Machine & Sauvegarde
            if (lb_TitrePage0 != null) lb_TitrePage0.Text = _lang.GetFromPage("Masque", "titre_page0");
            if (lb_DescPage0 != null) lb_DescPage0.Text = _lang.GetFromPage("Masque", "desc_page0");
            tb_titre_choix_identique.Text = _lang.GetFromPage("Masque", "titre_choix_identique");
            tb_desc_choix_identique.Text = _lang.GetFromPage("Masque", "desc_choix_identique");
        }

        /// <summary>
        /// Rebuilds the stepper for the current flavour and position. Each item's `Id` equals the
        /// `currentStep` value of its page, which `UpdateStepperVisuals` and the stepper click
        /// handler depend on.
        /// </summary>
        private void InitStepper()
        {


            // A new collection is bound on each call, so rebuilding drops any highlight state;
            // `UpdateUI` restores it through `UpdateStepperVisuals`.
            StepperItems = new ObservableCollection<StepperItem>();

            // Ajout de l'étape 0 (Choix machine) si nécessaire
            if (W_ActiverLicence.EstModeSansMachine || _forceChoixMachine)
            {
                // The machine step is listed only for a new mask, so editing never shows it even
                // when the machine choice is forced.
                if (!isEditing)
                {
                    StepperItems.Add(new StepperItem { Id = 0, Title = _lang.GetFromPage("Masque", "etape_0_titre") ?? "Équipement", Icon = "\uE30A" });
                }
            }

            // On ne montre les autres étapes que si on est pas sur le tout premier choix de la machine
            if (currentStep > 0 || (!W_ActiverLicence.EstModeSansMachine && !_forceChoixMachine))
            {
                // While the wizard is still on step 0 in forced or no-machine mode, only the
                // equipment item is shown, because the flavour and so the remaining steps are not
                // known yet.
                if (_typeWizard == TypeWizardMasque.Complet)
                {
                    StepperItems.Add(new StepperItem { Id = 1, Title = _lang.GetFromPage("Masque", "etape_1_titre"), Icon = "\uE038" }); // Modèle
                    StepperItems.Add(new StepperItem { Id = 2, Title = _lang.GetFromPage("Masque", "etape_2_titre"), Icon = "\uE574" }); // Shapes
                    StepperItems.Add(new StepperItem { Id = 3, Title = _lang.GetFromPage("Masque", "etape_3_titre"), Icon = "\uE920" }); // Settings
                    StepperItems.Add(new StepperItem { Id = 4, Title = _lang.GetFromPage("Masque", "etape_4_titre"), Icon = "\uE85B" }); // Scale
                    StepperItems.Add(new StepperItem { Id = 5, Title = _lang.GetFromPage("Masque", "etape_5_titre"), Icon = "\uEAAB" }); // Rotation
                    StepperItems.Add(new StepperItem { Id = 6, Title = _lang.GetFromPage("Masque", "etape_6_titre"), Icon = "\uE256" }); // Margins
                    StepperItems.Add(new StepperItem { Id = 7, Title = _lang.GetFromPage("Masque", "etape_7_titre"), Icon = "\uE228" }); // Qte
                    // The printer step is left out once a template is applied, matching `finalStep
                    // = 7` in `UpdateUI`.
                    if (!_isTemplateLoaded) StepperItems.Add(new StepperItem { Id = 8, Title = _lang.GetFromPage("Masque", "etape_8_titre"), Icon = "\uE8AD" }); // Printer
                }
                else if (_typeWizard == TypeWizardMasque.Usinage)
                {
                    StepperItems.Add(new StepperItem { Id = 2, Title = _lang.GetFromPage("Masque", "etape_2_mpx_titre") ?? "Forme", Icon = "\uE574" });
                    StepperItems.Add(new StepperItem { Id = 3, Title = _lang.GetFromPage("Masque", "etape_3_mpx_titre") ?? "Angles", Icon = "\uE920" });
                    StepperItems.Add(new StepperItem { Id = 4, Title = _lang.GetFromPage("Masque", "etape_4_mpx_titre") ?? "Dimensions", Icon = "\uE85B" });
                }
                else if (_typeWizard == TypeWizardMasque.Industriel)
                {
                    StepperItems.Add(new StepperItem { Id = 4, Title = _lang.GetFromPage("Masque", "etape_1_hd1_titre") ?? "Taille et Retard", Icon = "\uE85B" });
                }
            }

            // Only assigning a new `ItemsSource` updates the stepper here; the `Items.Refresh` in
            // `UpdateStepperVisuals` handles later changes to item properties.
            icStepper.ItemsSource = StepperItems;
        }
        /// <summary>
        /// Gives each step's own icon back after it stops being "done"; `UpdateStepperVisuals`
        /// swaps in a check mark for completed steps, so the original must be restored when the
        /// user goes back.
        /// </summary>
        private string GetIconForStep(int id)
        {
            switch (id)
            {
                case 1: return "\uE038"; // Template
                case 2: return "\uE574"; // Shape
                case 3: return "\uE920"; // Corner
                case 4: return "\uE85B"; // Size
                case 5: return "\uEAAB"; // Rotate
                case 6: return "\uE256"; // Margins
                case 7: return "\uE228"; // Qty
                case 8: return "\uE8AD"; // Printer
                default: return "";
            }
        }

        /// <summary>
        /// Loads the saved templates once per `SetupApp` call and shows them all.
        /// </summary>
        private void InitTemplates()
        {
            _allTemplates = TemplateManager.Load();
            lb_Templates.ItemsSource = _allTemplates;
        }

        private void txt_SearchTemplate_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The filter ignores case by lower-casing both sides; an empty filter matches every
            // template, because every string contains "".
            string filter = (txt_SearchTemplate.Text ?? "").ToLower();
            if (placeholder_Search != null)
                placeholder_Search.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Visible : Visibility.Collapsed;

            // Filtering always starts from `_allTemplates`, so removing characters brings earlier
            // matches back.
            var filtered = _allTemplates.Where(t => t.Name.ToLower().Contains(filter) || t.Description.ToLower().Contains(filter)).ToList();
            lb_Templates.ItemsSource = filtered;
        }

        private void lb_Templates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Applies the chosen template's stored strings directly to the fields, without any
            // unit conversion, then jumps to the end of the wizard.
            if (lb_Templates.SelectedItem is LabelTemplate t)
            {
                // Guards the radio-button changes below from triggering auto-advance.
                _isProgrammaticChange = true;
                tb_Largeur.Text = t.Width;
                tb_Hauteur.Text = t.Height;
                tb_EscpacementHaut.Text = t.MargeTop;
                tb_EscpacementGauche.Text = t.MargeLeft;
                tb_EspacementDroit.Text = t.MargeRight;
                tb_nbEtiquette.Text = t.MultiCount;
                tb_EspacementInterEtiquette.Text = t.MultiGap;
                cb_EtiquettesIdentiques.IsChecked = t.MultiIdentique;

                if (t.Forme == "Continue") rb_FormeCont.IsChecked = true;
                else if (t.Forme == "Rond") rb_FormeRond.IsChecked = true;
                else rb_FormeRect.IsChecked = true;

                if (t.Angle == "Arrondi") rb_AngleArrondi.IsChecked = true;
                else rb_AngleDroit.IsChecked = true;

                if (t.Rotation == "90") rb_Rot90.IsChecked = true;
                else rb_Rot0.IsChecked = true;

                // The flag must be set before `InitStepper`, so the rebuilt stepper leaves out the
                // printer step.
                _isTemplateLoaded = true;
                InitStepper();
                // With a template, the `Complet` wizard lands on quantity (7), its new last step;
                // the other flavours land on step 4, which is already their last step.
                currentStep = _typeWizard == TypeWizardMasque.Complet ? 7 : 4;

                UpdateUI();
                _isProgrammaticChange = false;
            }
        }

        /// <summary>
        /// Central redraw after any step change: it hides every page, shows the one for
        /// `currentStep` (99 is the template list), then works out first and last steps to set the
        /// navigation buttons, and refreshes the stepper and preview.
        /// </summary>
        private void UpdateUI()
        {
            // 1. Masquer toutes les pages de l'assistant.
            if (Page_0 != null) Page_0.Visibility = Visibility.Collapsed;
            if (Page_1 != null) Page_1.Visibility = Visibility.Collapsed;
            if (Page_Modeles != null) Page_Modeles.Visibility = Visibility.Collapsed;
            if (Page_2 != null) Page_2.Visibility = Visibility.Collapsed;
            if (Page_3 != null) Page_3.Visibility = Visibility.Collapsed;
            if (Page_4 != null) Page_4.Visibility = Visibility.Collapsed;
            if (Page_5 != null) Page_5.Visibility = Visibility.Collapsed;
            if (Page_6 != null) Page_6.Visibility = Visibility.Collapsed;
            if (Page_7 != null) Page_7.Visibility = Visibility.Collapsed;
            if (Page_8 != null) Page_8.Visibility = Visibility.Collapsed;

            // Masquer l'aperçu au début, il sera affiché seulement pour les étapes visuelles.
            if (PreviewPanel != null) PreviewPanel.Visibility = Visibility.Collapsed;

            // The preview panel is shown only for steps 4 to 8, where it reflects dimensions; step
            // 1 renders it even though the panel stays hidden.
            switch (currentStep)
            {
                case 0:
                    if (Page_0 != null) Page_0.Visibility = Visibility.Visible;
                    break;
                case 1:
                    if (Page_1 != null) Page_1.Visibility = Visibility.Visible;
                    UpdatePreviewRender(); // Met à jour l'aperçu après la première page
                    break;
                case 99:
                    if (Page_Modeles != null) Page_Modeles.Visibility = Visibility.Visible;
                    break;
                case 2:
                    if (Page_2 != null) Page_2.Visibility = Visibility.Visible;
                    break;
                case 3:
                    if (Page_3 != null) Page_3.Visibility = Visibility.Visible;
                    break;
                case 4:
                    if (Page_4 != null) Page_4.Visibility = Visibility.Visible;
                    if (PreviewPanel != null) PreviewPanel.Visibility = Visibility.Visible; // <-- APERÇU
                    break;
                case 5:
                    if (Page_5 != null) Page_5.Visibility = Visibility.Visible;
                    if (PreviewPanel != null) PreviewPanel.Visibility = Visibility.Visible; // <-- APERÇU
                    break;
                case 6:
                    if (Page_6 != null) Page_6.Visibility = Visibility.Visible;
                    if (PreviewPanel != null) PreviewPanel.Visibility = Visibility.Visible; // <-- APERÇU
                    UpdatePreviewRender();
                    break;
                case 7:
                    if (Page_7 != null) Page_7.Visibility = Visibility.Visible;
                    if (PreviewPanel != null) PreviewPanel.Visibility = Visibility.Visible; // <-- APERÇU
                    break;
                case 8:
                    if (Page_8 != null) Page_8.Visibility = Visibility.Visible;
                    if (PreviewPanel != null) PreviewPanel.Visibility = Visibility.Visible; // <-- APERÇU
                    break;
            }

            // 2. Mapping des étapes
            int finalStep = (_typeWizard == TypeWizardMasque.Industriel || _typeWizard == TypeWizardMasque.Usinage) ? 4 : 8;
            // The last step, where Terminer replaces Next: 4 for the `Industriel` and `Usinage`
            // flavours, 8 for `Complet`, or 7 once a template has removed the printer step.
            if (_isTemplateLoaded && _typeWizard == TypeWizardMasque.Complet)
            {
                finalStep = 7;
            }

            // `startStep` is the lowest step that still shows Back. For example, `Industriel`
            // starts at 4, so its only page never shows Back unless step 0 exists.
            int startStep = 1;
            if (_typeWizard == TypeWizardMasque.Industriel)
            {
                startStep = 4;
            }
            else if (isEditing)
            {
                startStep = _typeWizard == TypeWizardMasque.Complet || _typeWizard == TypeWizardMasque.Usinage ? 1 : 2;
            }

            if (W_ActiverLicence.EstModeSansMachine || _forceChoixMachine)
            {
                // With a machine-choice page available on a new mask, Back is offered down to step
                // 0.
                if (!isEditing) startStep = 0;
            }

            // 3. Boutons
            if (currentStep == 99)
            {
                // The template list has no Next button, because choosing a template moves on by
                // itself; Back to the mode page is hidden when editing.
                bt_Suivant.Visibility = Visibility.Collapsed;
                bt_Passer.Visibility = Visibility.Collapsed;
                bt_Terminer.Visibility = Visibility.Collapsed;
                bt_Retour.Visibility = isEditing ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (currentStep == 0)
            {
                bt_Suivant.Visibility = Visibility.Collapsed;
                bt_Passer.Visibility = Visibility.Collapsed;
                bt_Terminer.Visibility = Visibility.Collapsed;
                bt_Retour.Visibility = Visibility.Collapsed; // Pas de retour depuis la 1ère étape (0)
            }
            else
            {
                // Terminer is re-enabled on arrival at the last step; on step 8,
                // `lb_Imprimante_SelectionChanged` then disables it again whenever no printer is
                // selected.
                if (currentStep == finalStep)
                {
                    bt_Suivant.Visibility = Visibility.Collapsed;
                    bt_Passer.Visibility = Visibility.Collapsed;
                    bt_Terminer.Visibility = Visibility.Visible;
                    bt_Terminer.IsEnabled = true;
                }
                else
                {
                    bt_Terminer.Visibility = Visibility.Collapsed;
                    bt_Suivant.Visibility = Visibility.Visible;
                    // The skip button exists only for the optional `Complet` steps 4 to 7.
                    bt_Passer.Visibility = _typeWizard == TypeWizardMasque.Complet && currentStep >= 4 && currentStep <= 7 ? Visibility.Visible : Visibility.Collapsed;
                }
                // Example: a new `Complet` mask without step 0 has `startStep` 1, so Back appears
                // from step 2 onward.
                bt_Retour.Visibility = currentStep > startStep ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateStepperVisuals();
            // Step 99 is excluded because the template page has no preview; steps 4 and above
            // redraw the preview on every update.
            if (currentStep >= 4 && currentStep != 99) UpdatePreviewRender();
        }

        /// <summary>
        /// Colours each stepper item by comparing its `Id` with the current step: done, current or
        /// future.
        /// </summary>
        private void UpdateStepperVisuals()
        {
            var brushDone = (SolidColorBrush)FindResource("Indigo600");
            var brushFutBg = (SolidColorBrush)FindResource("Couleur_BackGround_White");
            var brushFutBordure = (SolidColorBrush)FindResource("Slate300");
            var brushFutIcone = (SolidColorBrush)FindResource("Slate400");
            var brushTextDone = (SolidColorBrush)FindResource("Slate500");

            // The template list counts as step 1 for highlighting, because it is reached from the
            // mode choice.
            int visualStep = currentStep == 99 ? 1 : currentStep;

            foreach (var item in StepperItems)
            {
                // Completed steps switch to a check-mark icon; the other two states restore the
                // step's icon through `GetIconForStep`.
                if (item.Id < visualStep)
                {
                    // Completed
                    item.BackgroundBrush = brushDone;
                    item.BorderBrush = brushDone;
                    item.IconBrush = (SolidColorBrush)FindResource("Couleur_Texte_White");
                    item.TextBrush = brushTextDone;
                    item.FontWeight = FontWeights.Normal;
                    item.Icon = "\uE876"; // Check mark
                }
                else if (item.Id == visualStep)
                {
                    // Current
                    item.BackgroundBrush = brushFutBg;
                    item.BorderBrush = brushDone;
                    item.IconBrush = brushDone;
                    item.TextBrush = brushDone;
                    item.FontWeight = FontWeights.Bold;
                    item.Icon = GetIconForStep(item.Id); // Retore original icon
                }
                else
                {
                    // Future
                    item.BackgroundBrush = brushFutBg;
                    item.BorderBrush = brushFutBordure;
                    item.IconBrush = brushFutIcone;
                    item.TextBrush = brushTextDone;
                    item.FontWeight = FontWeights.Normal;
                    item.Icon = GetIconForStep(item.Id); // Retore original icon
                }
            }
            // Force UI refresh
            icStepper.Items.Refresh();
        }

        // --- EVENTS ---

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window draws its own title bar, so the left button drag is handed to `DragMove`
            // to move the window.
            if (e.ChangedButton == MouseButton.Left) this.DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();

        /// <summary>
        /// Shared handler for the radio buttons that choose shape, corners or rotation. It always
        /// refreshes the preview, and for a real user click it also moves to the next step.
        /// </summary>
        private async void RadioButton_AutoNext_Checked(object sender, RoutedEventArgs e)
        {
            UpdatePreviewFromUI(sender, e);

            // Nothing advances while the window is still loading or while code is setting the
            // radio buttons, because both raise `Checked` as well.
            if (!this.IsLoaded || _isProgrammaticChange) return;

            // The short pause lets the user see the new selection before the page changes. After
            // the await, the code continues on the UI thread, so calling the click handler
            // directly is allowed.
            await System.Threading.Tasks.Task.Delay(300);
            bt_Suivant_Click(null, null);
        }

        private void StepperItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Jumps to a step by clicking its stepper item, limited to the steps that exist in the
            // current flavour.
            if (sender is FrameworkElement element && element.DataContext is StepperItem item)
            {
                int targetStepId = item.Id;

                // On s'assure de ne cliquer que sur des étapes suivant ce que l'item
                if (_typeWizard == TypeWizardMasque.Industriel && targetStepId != 4) return; // seulement Size(4) pour Industriel
                if (_typeWizard == TypeWizardMasque.Usinage && (targetStepId < 2 || targetStepId > 4)) return; // Forme(2) Angles(3) Dimensions(4) pour Usinage

                // When editing, the first step opens the template list instead of the
                // new/template/open choice.
                if (isEditing && targetStepId == 1) targetStepId = 99;

                if (targetStepId == 3 && rb_FormeRect.IsChecked == true && _typeWizard == TypeWizardMasque.Complet)
                    return; // Prevent clicking Angle if rect continuous

                // The target is taken as it is, with no checks on the steps in between, so the
                // user can jump forward past steps not yet visited.
                currentStep = targetStepId; UpdateUI();
            }
        }

        private void bt_Retour_Click(object sender, RoutedEventArgs e)
        {
            // Moves back one step, with exceptions that mirror the jumps made by
            // `bt_Suivant_Click` and by the start positions.
            if (currentStep == 99)
            {
                // Si on édite, on ne revient pas sur le choix
                if (!isEditing) currentStep = 1;
            }
            else
            {
                // Back from each flavour's first real step (1, 2 or 4) returns to machine choice
                // when that page exists. `InitStepper` then runs with `currentStep` 0, so the
                // stepper shrinks back to the equipment item.
                if ((W_ActiverLicence.EstModeSansMachine || _forceChoixMachine) && !isEditing && ((currentStep == 1 && _typeWizard == TypeWizardMasque.Complet) || (currentStep == 2 && _typeWizard == TypeWizardMasque.Usinage) || (currentStep == 4 && _typeWizard == TypeWizardMasque.Industriel)))
                {
                    currentStep = 0;
                    InitStepper(); // Retirer Step 1 de la liste !
                }
                else if (currentStep == 4 && rb_FormeRect.IsChecked != true && _typeWizard == TypeWizardMasque.Complet)
                {
                    // Mirrors Next, which skips the corner page (3) for round and continuous
                    // shapes, so Back skips it too.
                    currentStep = 2;
                }
                else if (isEditing && currentStep == 2 && (_typeWizard == TypeWizardMasque.Complet || _typeWizard == TypeWizardMasque.Usinage))
                {
                    // When editing, the mode page (1) is not used, so Back from the shape page
                    // goes to the template list.
                    currentStep = 99; // En mode Édition : retour depuis étape 2 ramène aux modèles
                }
                else
                {
                    currentStep--;
                }
            }
            UpdateUI();
        }

        private void bt_Suivant_Click(object sender, RoutedEventArgs e)
        {
            // On the mode page, the checked radio button decides where to go; if none is checked,
            // nothing happens and the page stays.
            if (currentStep == 1)
            {
                // Starting from scratch clears any applied template, so the printer step is listed
                // again and the last step is back to 8.
                if (rb_ModeNew.IsChecked == true)
                {
                    _isTemplateLoaded = false;
                    InitStepper();
                    currentStep = 2;
                }
                else if (rb_ModeTemplate.IsChecked == true)
                {
                    currentStep = 99;
                }
                else if (rb_ModeOpen.IsChecked == true)
                {
                    // Fichier ouvert : fermer la fenêtre (la machine a chargé la config)
                    this.Close();
                    return;
                }
                else return;
            }
            else
            {
                // Corners apply only to rectangles, so round and continuous shapes jump from shape
                // (2) straight to dimensions (4); for example, Round at step 2 leads to step 4.
                if (currentStep == 2 && rb_FormeRect.IsChecked != true)
                {
                    currentStep = 4; // Sauter l'angle
                }
                else
                {
                    currentStep++;
                }
            }
            UpdateUI();
        }

        private void bt_Terminer_Click(object sender, RoutedEventArgs e)
        {
            // The only path that writes the mask to the config; closing the window in any other
            // way discards the values entered.
            SauvegarderMasqueDansConfig();
            this.Close();
        }

        /// <summary>
        /// A mode choice on page 1 advances at once, but only while Next is visible, which keeps it
        /// from firing during start-up or on pages where Next is hidden.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e) { if (bt_Suivant != null && bt_Suivant.Visibility == Visibility.Visible) bt_Suivant_Click(null, null); }

        /// <summary>
        /// `PreviewLabelsContainer` is used here only to check that the visual tree exists; it can
        /// be null while the XAML is still building and radio buttons raise events.
        /// </summary>
        private void UpdatePreviewFromUI(object sender, RoutedEventArgs e) { if (PreviewLabelsContainer != null) UpdatePreviewRender(); }

        // Remplit la liste des imprimantes enregistrées et présentes sur le poste
        private void getRemplirImprimante()
        {
            // Lists only the local print queues whose names also appear among the installed
            // machines of category "Imprimantes", in alphabetical order. Any exception is ignored
            // and leaves the list as it was.
            try
            {
                PrintServer printServer = new LocalPrintServer();
                var printQueues = printServer.GetPrintQueues();
                List<string> listImpr = new List<string>();

                if (AppConfig.Current == null) AppConfig.Initialize();

                // If the config is still unloaded here, it is initialised first, because the
                // constructor calls this before anything else reads the config.
                List<string> registeredPrinters = AppConfig.Current.MachinesInstallees
                    .Where(m => m.Categorie == "Imprimantes")
                    .Select(m => m.NomMachine)
                    .ToList();

                foreach (System.Printing.PrintQueue printQueue in printQueues)
                {
                    // Matching is by exact, case-sensitive queue name.
                    if (registeredPrinters.Contains(printQueue.Name))
                    {
                        listImpr.Add(printQueue.Name);
                    }
                }

                listImpr.Sort();
                lb_Imprimante.ItemsSource = listImpr;

                // La sélection de "MachineSelect" est faite dans ChargerMasqueDepuisConfig.
            }
            catch (Exception) { }
        }

        private void lb_Imprimante_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // On the printer step, Terminer stays disabled until a printer is selected; on other
            // steps the selection does not affect it.
            if (bt_Terminer != null && currentStep == 8) bt_Terminer.IsEnabled = lb_Imprimante.SelectedItem != null;
        }

        private void Window_Closed(object sender, EventArgs e) { }
        /// <summary>
        /// Each preset button stores the converted preset height and redraws the preview; the value
        /// reaches the config only through Terminer.
        /// </summary>
        private void bt_taille12_Click(object sender, RoutedEventArgs e) { valeurSelectHauteurHD2 = new Control_Utils().convertirPxAuFormatUtilisateur(147.64); UpdatePreviewFromUI(null, null); }
        private void bt_taille25_Click(object sender, RoutedEventArgs e) { valeurSelectHauteurHD2 = new Control_Utils().convertirPxAuFormatUtilisateur(295.28); UpdatePreviewFromUI(null, null); }

        // Mathematics & Rendering

        private double ExtraireDouble(string valeur)
        {
            // Parses text entered in either decimal style. For example, "12,5" becomes "12.5" and
            // then 12.5; blank text or text that cannot be parsed gives 0, because `TryParse` sets
            // its output to 0 when it fails.
            if (string.IsNullOrWhiteSpace(valeur)) return 0;
            valeur = valeur.Replace(",", ".");
            // The invariant culture makes "." the only decimal separator, which is why commas are
            // replaced first; `NumberStyles.Any` also lets group separators through.
            double.TryParse(valeur, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double resultat);
            return resultat;
        }

        /// <summary>
        /// Rebuilds the preview as a `Grid`: one row for the top margin, one for the label and one
        /// for a bottom strip. The columns are left margin, then labels alternating with gaps, then
        /// right margin. Margins are drawn in red, and the grid is finally rotated and scaled to
        /// fit the preview frame.
        /// </summary>
        private void UpdatePreviewRender()
        {
            if (PreviewPaper == null) return;

            double w = ExtraireDouble(tb_Largeur.Text);
            double h = ExtraireDouble(tb_Hauteur.Text);
            // A size of zero or below is drawn as 1, so the grid never gets a zero-size label and
            // the scale division later cannot divide by zero.
            if (w <= 0) w = 1; if (h <= 0) h = 1;

            // In the `Industriel` flavour, the height box holds the delay, so the label height
            // comes from the selected preset instead.
            if (_typeWizard == TypeWizardMasque.Industriel) h = valeurSelectHauteurHD2;

            double mTop = 0, mLeft = 0, mRight = 0, margeInter = 0;
            int qty = 1;
            // Margins, gap and count apply only to the `Complet` flavour; the other flavours draw
            // a single label with no margins.
            if (_typeWizard == TypeWizardMasque.Complet)
            {
                mTop = ExtraireDouble(tb_EscpacementHaut.Text);
                mLeft = ExtraireDouble(tb_EscpacementGauche.Text);
                mRight = ExtraireDouble(tb_EspacementDroit.Text);
                margeInter = ExtraireDouble(tb_EspacementInterEtiquette.Text);
                int.TryParse(tb_nbEtiquette.Text, out qty);
            }
            // A count that does not parse sets `qty` to 0 through `TryParse`, and zero or negative
            // counts are raised to 1 here.
            if (qty < 1) qty = 1;

            // Rotation and the continuous shape are honoured only in the `Complet` flavour, while
            // round shape and rounded corners apply to every flavour.
            bool isRot90 = _typeWizard == TypeWizardMasque.Complet && rb_Rot90.IsChecked == true;
            bool isCont = _typeWizard == TypeWizardMasque.Complet && rb_FormeCont.IsChecked == true;
            bool isRond = rb_FormeRond.IsChecked == true;
            bool isArrondi = rb_AngleArrondi.IsChecked == true;

            string unite = AppConfig.Current?.Proprieter?.uniterDeMesure ?? "mm";
            if (txt_PreviewInfo != null)
                txt_PreviewInfo.Text = $"{w}x{h} {unite} | {(isRot90 ? "90°" : "0°")}";

            var convertisseur = new Control_Utils();
            double pxW = convertisseur.convertirAuFormatUtilisateur(w);
            double pxH = convertisseur.convertirAuFormatUtilisateur(h);
            double pxTop = convertisseur.convertirAuFormatUtilisateur(mTop);
            double pxLeft = convertisseur.convertirAuFormatUtilisateur(mLeft);
            double pxRight = convertisseur.convertirAuFormatUtilisateur(mRight);
            double pxInter = convertisseur.convertirAuFormatUtilisateur(margeInter);

            // Everything is rebuilt from scratch on each call, so earlier rows, columns and
            // children never pile up.
            PreviewPaper.Children.Clear();
            PreviewPaper.RowDefinitions.Clear();
            PreviewPaper.ColumnDefinitions.Clear();
            PreviewPaper.Margin = new Thickness(0);

            // A continuous label has no top margin and no bottom strip; both rows collapse to 0 so
            // that the label touches the top and bottom edges.
            PreviewPaper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isCont ? 0 : pxTop) });
            PreviewPaper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(pxH) });
            PreviewPaper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isCont ? 0 : 10) });

            // Column layout for `qty` = 3: left margin in 0, labels in 1, 3 and 5, gaps in 2 and
            // 4, right margin in 6; `col` ends at 6, which becomes `colRightStart`.
            PreviewPaper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pxLeft) });
            int col = 1;
            for (int i = 0; i < qty; i++)
            {
                PreviewPaper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pxW) }); col++;
                if (i < qty - 1) { PreviewPaper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pxInter) }); col++; }
            }
            // Saved before the right-margin column is added, so it is that column's index.
            int colRightStart = col;
            PreviewPaper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pxRight) });

            // Margin areas are drawn as red-tinted boxes so that unprinted space stands out from
            // the labels.
            var bgVide = (SolidColorBrush)FindResource("Red50");
            var bVide = (SolidColorBrush)FindResource("Machine_Error_Text");
            var brd = new Thickness(1);

            // The side margins span all three rows, so they run the whole height of the preview.
            if (pxLeft > 0)
            {
                var bg = new Border { Background = bgVide, BorderBrush = bVide, BorderThickness = brd }; Grid.SetRow(bg, 0); Grid.SetRowSpan(bg, 3); Grid.SetColumn(bg, 0); PreviewPaper.Children.Add(bg);
            }

            if (pxRight > 0)
            {
                var bg = new Border { Background = bgVide, BorderBrush = bVide, BorderThickness = brd }; Grid.SetRow(bg, 0); Grid.SetRowSpan(bg, 3); Grid.SetColumn(bg, colRightStart); PreviewPaper.Children.Add(bg);
            }

            // The top margin spans every column from left margin to right margin; it is left out
            // for continuous labels.
            if (!isCont && pxTop > 0)
            {
                var bg = new Border { Background = bgVide, BorderBrush = bVide, BorderThickness = brd }; Grid.SetRow(bg, 0); Grid.SetColumn(bg, 0); Grid.SetColumnSpan(bg, colRightStart + 1); PreviewPaper.Children.Add(bg);
            }

            if (pxInter > 0)
            {
                // Gaps sit in the even columns between labels: 2, 4, and so on up to 2·(qty−1).
                int currentCol = 2;
                for (int i = 0; i < qty - 1; i++)
                {
                    var bg = new Border { Background = bgVide, BorderBrush = bVide, BorderThickness = brd };
                    Grid.SetRow(bg, 0); Grid.SetRowSpan(bg, 3); Grid.SetColumn(bg, currentCol); PreviewPaper.Children.Add(bg);
                    currentCol += 2;
                }
            }

            // Labels fill the odd columns: 1, 3, 5, and so on.
            int activeCol = 1;
            for (int i = 0; i < qty; i++)
            {
                var b = new Border { BorderThickness = new Thickness(2) };
                b.SetResourceReference(Border.BackgroundProperty, "Couleur_BackGround_White_FIXE"); // version "FIXE" == persiste meme si la page est >masquée>affichée à nouveau
                b.SetResourceReference(Border.BorderBrushProperty, "ActiveBorderBrush");

                // Round gives a radius of half the shorter side, so a square label becomes a
                // circle.
                if (isRond) b.CornerRadius = new CornerRadius(Math.Min(pxW, pxH) / 2);
                else if (isArrondi)
                {
                    // Rounded corners use 15% of the shorter side, with a minimum of 12. For
                    // example, 200×100 gives 15, while 60×40 gives 6, raised to 12.
                    double r = Math.Min(pxW, pxH) * 0.15;
                    b.CornerRadius = new CornerRadius(Math.Max(r, 12));
                }
                // A continuous label shows only its top and bottom borders and extends 10 beyond
                // its cell at each end, so it looks like a strip that keeps going.
                if (isCont) { b.BorderThickness = new Thickness(0, 2, 0, 2); b.Margin = new Thickness(0, -10, 0, -10); }

                // Text size is 15% of the shorter side, with a minimum of 10; for example, 200×100
                // gives 15.
                double fontSize = Math.Min(pxW, pxH) * 0.15;
                if (fontSize < 10) fontSize = 10;
                var txt = new TextBlock { Text = "ELVOLIO", FontSize = fontSize, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                txt.SetResourceReference(TextBlock.ForegroundProperty, "Slate400");
                // The text is turned −90° while the whole paper is later turned +90°, so the
                // sample text ends up horizontal on screen.
                if (isRot90) txt.LayoutTransform = new RotateTransform(-90);

                b.Child = txt;
                Grid.SetRow(b, 1); Grid.SetColumn(b, activeCol);
                PreviewPaper.Children.Add(b);
                activeCol += 2;
            }


            // ---- CALCUL DE CENTRAGE ET ZOOM ----
            double largeurCadreApercu = 280;
            double hauteurCadreApercu = 380;
            // Unscaled paper size before rotation. For example, with `pxW` 200, `pxH` 100, one
            // label and no margins, it is 200 wide and 100 + 0 + 10 = 110 high.
            double unscaledPaperWidth = (pxW * qty) + (pxInter * (qty - 1)) + pxLeft + pxRight;
            double unscaledPaperHeight = pxH + (isCont ? 0 : pxTop) + 10; // +10 pour la ligne grise du bas

            // A 90° rotation swaps the visible width and height, so the fit is computed on the
            // swapped sizes.
            double visW = isRot90 ? unscaledPaperHeight : unscaledPaperWidth;
            double visH = isRot90 ? unscaledPaperWidth : unscaledPaperHeight;

            double scaleW = largeurCadreApercu / visW;
            double scaleH = hauteurCadreApercu / visH;

            // The whole paper fits inside the 280×380 frame, and the scale is capped at 1.5 so
            // that small labels are not blown up. For the 200×110 example: 280/200 = 1.4 and
            // 380/110 ≈ 3.45, so the scale is 1.4.
            double finalScale = Math.Min(Math.Min(scaleW, scaleH), 1.5);

            var transformGroup = new TransformGroup();
            // The rotation comes before the scale in the group. As a `LayoutTransform`, the
            // rotated and scaled size takes part in layout, so the panel can centre the result.
            transformGroup.Children.Add(new RotateTransform(isRot90 ? 90 : 0));
            transformGroup.Children.Add(new ScaleTransform(finalScale, finalScale));

            PreviewPaper.LayoutTransform = transformGroup;
            // Clears any render transform, so only the layout transform above affects the preview.
            PreviewPaper.RenderTransform = System.Windows.Media.Transform.Identity;
        }

        private void bt_SauvegarderModele_Click(object sender, RoutedEventArgs e)
        {
            // Stores the current fields as a new named template; nothing is saved when the name is
            // blank.
            if (string.IsNullOrWhiteSpace(tb_NomNouveauModele.Text)) return;

            string w = tb_Largeur.Text;
            // In the `Industriel` flavour, the height stored is the selected preset value,
            // formatted with the current culture, not the delay held in the height box.
            string h = _typeWizard == TypeWizardMasque.Industriel ? valeurSelectHauteurHD2.ToString() : tb_Hauteur.Text;
            string rot = rb_Rot90.IsChecked == true ? "90" : "0";
            string forme = rb_FormeCont.IsChecked == true ? "Continue" : (rb_FormeRond.IsChecked == true ? "Rond" : "Rectangle");

            // The template list icon follows the shape: rectangle by default, replaced for round
            // or continuous labels.
            string icon = "\uE55B"; // Rectangle default
            if (forme == "Rond") icon = "\uE8D1"; // Circle
            if (forme == "Continue") icon = "\uE318"; // Ruler

            string cree_le = _lang.GetFromPage("Masque", "tx_cree_le");

            // Field values are stored as the raw text entered, in the user's unit and without
            // conversion, which is how `lb_Templates_SelectionChanged` writes them back.
            var newTemplate = new LabelTemplate
            {
                Name = tb_NomNouveauModele.Text,
                Description = $"{w}x{h}mm - {cree_le} {DateTime.Now:dd/MM/yyyy}",
                Icon = icon,
                Forme = forme,
                Angle = rb_AngleArrondi.IsChecked == true ? "Arrondi" : "Rectangulaire",
                Width = w,
                Height = h,
                Rotation = rot,
                MargeTop = tb_EscpacementHaut.Text,
                MargeLeft = tb_EscpacementGauche.Text,
                MargeRight = tb_EspacementDroit.Text,
                MultiCount = tb_nbEtiquette.Text,
                MultiGap = tb_EspacementInterEtiquette.Text,
                MultiIdentique = cb_EtiquettesIdentiques.IsChecked ?? true
            };

            // The new template is appended and the whole list is saved through `TemplateManager`;
            // it joins the list used by the search box, so it shows up the next time the filter
            // runs.
            _allTemplates.Add(newTemplate);
            TemplateManager.Save(_allTemplates);

            // The save button and the name box are disabled afterwards, so the same window cannot
            // append the same template a second time.
            if (bt_SauvegarderModele != null) bt_SauvegarderModele.IsEnabled = false;
            if (tb_NomNouveauModele != null) tb_NomNouveauModele.IsEnabled = false;
            if (lb_SaveBtnText != null) lb_SaveBtnText.Text = _lang.GetFromPage("Masque", "tx_save_btn_ok");

            // MSG: Succès du Masque
            string msgsucces = _lang.GetFromPage("Masque", "succes_sauvegarde");
            // Translated strings store line breaks as a literal backslash followed by "n"; these
            // are turned into real newlines before the message is shown.
            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "succes"), msgsucces.Replace("\\n", "\n"), "succes", this);
        }
    }
}
