/*
 * Wraps one IMachineManager as a bindable list item: the constructor seeds name, icon and a
 * disconnected state, and RafraichirStatutAsync later turns each MachineStatut from the manager
 * into status text, colours, icons, battery and spooler details. MachineService's two-second timer
 * calls RafraichirStatutAsync for every item in MachinesConnectees, right after
 * Manager.ConnecterAsync, and ExecuterActionTTO calls it again after a TTO button command.
 * Settable properties raise PropertyChanged from their own setters. Computed properties such as
 * PanneauCommandeVisibility, HDPauseVisibility, EncreVisibility, SpouleurVisibility and
 * Description are raised by hand from whichever setter or refresh step changes their inputs. Type
 * tests on Manager decide which panels are shown.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;


namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Modèle de vue pour l'affichage des imprimantes dans la liste du Ribbon (Item="Imprimante" / Master-Detail)
    /// </summary>
    public class MachineViewModel : INotifyPropertyChanged
    {
        /// <summary>Gère la récupération des textes traduits</summary>
        private readonly LanguageManager _lang = new LanguageManager();

        /// <summary>Accesseur public pour les commandes de UC</summary>
        public IMachineManager Manager { get; }

        /// <summary>
        /// Each backing field below is written only through its property, so every change raises
        /// PropertyChanged under the property's name.
        /// </summary>
        private string _nom;
        private string _description;
        private string _iconeCode;
        
        private string _statutTexte;
        private string _statutCouleurHex;
        private string _statutIcone;
        
        /// <summary>
        /// Copied from the status only while the machine is connected, so after a disconnect it
        /// keeps the last connected reading.
        /// </summary>
        private double _niveauEncre;
        private bool _enCours;
        private string _messageErreur;
        
        // Champs pour le Panneau Inférieur Droit
        private string _batteryTexte;
        private string _batteryIcone;
        private string _batteryCouleur;
        private bool _hasErreur;
        private bool _isStampElec;
        /// <summary>
        /// Read through EstConnecteBoolean, whose setter also notifies PanneauCommandeVisibility.
        /// </summary>
        private bool _estConnecteBoolean;
        
        // Bascules d'affichage strictes par machine
        private Visibility _batteryVisibility = Visibility.Collapsed;
        private string _infoSpouleurTexte;
        /// <summary>
        /// This label shows until the first refresh. That refresh replaces it with the TTO
        /// manager's recommended state when connected, or with the translated disconnected text
        /// otherwise.
        /// </summary>
        private string _texteBoutonTTO = "CONNEXION";

        /// <summary>
        /// Identifiant unique de la machine (ex: "USB_021118046")
        /// </summary>
        public string IdUnique { get; set; }

        /// <summary>
        /// Builds the item from an already created manager. The catalogue definition's icon takes
        /// precedence over the manager's own when ObtenirDefinition finds one with a non-empty
        /// IconeUnicode. For example, "MPX-95" matches exactly and takes the catalogue icon, while
        /// an unknown name keeps manager.IconeUnicode.
        /// </summary>
        public MachineViewModel(IMachineManager manager)
        {
            Manager = manager;
            Nom = manager.NomMachine;

            IconeCode = manager.IconeUnicode;
            IdUnique = manager.IdUnique;

            var def = MachineFactory.ObtenirDefinition(manager.NomMachine);
            IconeCode = def != null && !string.IsNullOrEmpty(def.IconeUnicode) ? def.IconeUnicode : manager.IconeUnicode;

            // Every item starts red and disconnected until RafraichirStatutAsync has received a
            // real status.
            StatutTexte = "Déconnecté";
            StatutCouleurHex = "#EF4444"; // Rouge init
            StatutIcone = "\uE4FA"; // Erreur
            BatteryCouleur = "Transparent";

            // The command ignores its parameter and awaits ExecuterActionTTO, which performs the
            // action and then refreshes the item.
            ActionBoutonTTOCommand = new RelayCommand(async _ => await ExecuterActionTTO(), null);
        }

        /// <summary>
        /// Indique si cette machine est une machine HD
        /// </summary>
        public bool IsHDMachine => Manager is HD1Manager || Manager is HD2Manager;

        /// <summary>
        /// Visibilité du panneau de commandes HD
        /// </summary>
        public Visibility HDCommandesVisibility => IsHDMachine ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// PanneauCommandeVisibility has no setter and no field, so this setter must raise it for
        /// the command panel to follow the connection state.
        /// </summary>
        public bool EstConnecteBoolean
        {
            get => _estConnecteBoolean;
            set
            {
                _estConnecteBoolean = value;
                OnPropertyChanged(nameof(EstConnecteBoolean));
                OnPropertyChanged(nameof(PanneauCommandeVisibility));
            }
        }

        public Visibility PanneauCommandeVisibility => EstConnecteBoolean ? Visibility.Visible : Visibility.Collapsed;

        public string Nom
        {
            get => _nom;
            set { _nom = value; OnPropertyChanged(nameof(Nom)); }
        }

        public string TypeMachine => Manager.TypeMachine;

        /// <summary>
        /// A hardware serial number takes priority; otherwise the text combines the type and the
        /// address or port. Because the value is computed, the refresh raises Description
        /// explicitly.
        /// </summary>
        public string Description
        {
            get 
            {
                if (!string.IsNullOrEmpty(Manager.NumeroSerieMateriel))
                    return "S/N : " + Manager.NumeroSerieMateriel;
                return $"{Manager.TypeMachine} • {Manager.AdresseOuPort}";
            }
        }

        public ICommand ActionBoutonTTOCommand { get; }

        public string IconeCode
        {
            get => _iconeCode;
            set { _iconeCode = value; OnPropertyChanged(nameof(IconeCode)); }
        }

        public string StatutTexte
        {
            get => _statutTexte;
            set { _statutTexte = value; OnPropertyChanged(nameof(StatutTexte)); }
        }

        public string StatutCouleurHex
        {
            get => _statutCouleurHex;
            set { _statutCouleurHex = value; OnPropertyChanged(nameof(StatutCouleurHex)); }
        }

        public string StatutIcone
        {
            get => _statutIcone;
            set { _statutIcone = value; OnPropertyChanged(nameof(StatutIcone)); }
        }

        public double NiveauEncre
        {
            get => _niveauEncre;
            set { _niveauEncre = value; OnPropertyChanged(nameof(NiveauEncre)); }
        }

        /// <summary>
        /// HDPauseVisibility depends on this flag, so it is notified here. The pause button
        /// therefore appears only for HD managers that are currently printing.
        /// </summary>
        public bool EnCours
        {
            get => _enCours;
            set 
            { 
                _enCours = value; 
                OnPropertyChanged(nameof(EnCours)); 
                OnPropertyChanged(nameof(HDPauseVisibility));
            }
        }

        /// <summary>
        /// Visibilité du bouton PAUSE HD : caché si En Pause, visible si En Impression (symétrie avec INSÉRER STOP et START)
        /// </summary>
        public Visibility HDPauseVisibility => (IsHDMachine && EnCours) ? Visibility.Visible : Visibility.Collapsed;

        public string MessageErreur
        {
            get => _messageErreur;
            set { _messageErreur = value; OnPropertyChanged(nameof(MessageErreur)); }
        }

        public bool HasErreur
        {
            get => _hasErreur;
            set { _hasErreur = value; OnPropertyChanged(nameof(HasErreur)); }
        }

        public string BatteryTexte
        {
            get => _batteryTexte;
            set { _batteryTexte = value; OnPropertyChanged(nameof(BatteryTexte)); }
        }

        public string BatteryIcone
        {
            get => _batteryIcone;
            set { _batteryIcone = value; OnPropertyChanged(nameof(BatteryIcone)); }
        }

        public string BatteryCouleur
        {
            get => _batteryCouleur;
            set { _batteryCouleur = value; OnPropertyChanged(nameof(BatteryCouleur)); }
        }

        public bool IsStampElec
        {
            get => _isStampElec;
            set { _isStampElec = value; OnPropertyChanged(nameof(IsStampElec)); }
        }

        public bool IsTTO => Manager is TTOSeleniumManager;
        public Visibility TTOVisibility => IsTTO ? Visibility.Visible : Visibility.Collapsed;

        public Visibility BatteryVisibility
        {
            get => _batteryVisibility;
            set { _batteryVisibility = value; OnPropertyChanged(nameof(BatteryVisibility)); }
        }

        /// <summary>
        /// These four manager types use the spooler panel instead of the ink gauge. AfficherEncre
        /// additionally hides the ink gauge for StampElec machines.
        /// </summary>
        public bool IsImprimanteWindows => Manager is ImprimanteManager || Manager is MpxManager || Manager is Srm20Manager || Manager is PlotterManager;
        public Visibility EncreVisibility => IsImprimanteWindows ? Visibility.Collapsed : Visibility.Visible;
        public Visibility SpouleurVisibility => IsImprimanteWindows ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Evaluated on each read and never notified, so bindings only see a new tooltip when they
        /// read it again.
        /// </summary>
        public string TooltipTexte
        {
            get
            {
                if (HasErreur)
                {
                    return MessageErreur;
                }

                return Description;
            }
        }

        public bool AfficherEncre => !IsStampElec && !IsImprimanteWindows;
        public bool AfficherSpouleur => IsImprimanteWindows;

        public string InfoSpouleurTexte
        {
            get => _infoSpouleurTexte;
            set { _infoSpouleurTexte = value; OnPropertyChanged(nameof(InfoSpouleurTexte)); }
        }

        public string TexteBoutonTTO
        {
            get => _texteBoutonTTO;
            set { _texteBoutonTTO = value; OnPropertyChanged(nameof(TexteBoutonTTO)); }
        }

        /// <summary>
        /// Fetches one status from the manager and copies it into the display properties in a fixed
        /// order: the connection flag, then the print state, ink and battery, then the error or
        /// ready override, and finally the battery visibility.
        /// </summary>
        public async System.Threading.Tasks.Task RafraichirStatutAsync()
        {
            MachineStatut statut = await Manager.ObtenirStatutActuelAsync();
            // Recomputed on every refresh because AfficherEncre and the battery visibility at the
            // end of this method depend on it.
            IsStampElec = Manager is StampElecManager;
            
            EstConnecteBoolean = statut.EstConnecte;
            // These visibilities depend only on the manager type and have no setter, so they are
            // raised here on each refresh.
            OnPropertyChanged(nameof(EncreVisibility));
            OnPropertyChanged(nameof(SpouleurVisibility));

            if (statut.EstConnecte)
            {
                OnPropertyChanged(nameof(Description));
                // Statut Global
                if (statut.EstEnImpression)
                {
                    StatutTexte = _lang.GetFromPage("Hub", "status_online") ?? "";
                    StatutCouleurHex = "#10B981"; // Vert
                    StatutIcone = "\uE86C"; // Validé
                    EnCours = true;
                }
                else
                {
                    StatutTexte = _lang.GetFromPage("Hub", "status_idle") ?? "";
                    StatutCouleurHex = "#3B82F6"; // Bleu
                    StatutIcone = "\uE86C"; // Validé
                    EnCours = false;
                }

                NiveauEncre = statut.NiveauEncre;

                // Affichage de l'état de la batterie
                switch (statut.BatteryState)
                {
                    // Cases are tested in order: 100, 0 and 1 first, then "< 100" catches every
                    // other value below 100, including negatives. For example, 50 or -1 gives the
                    // alert text in red, and only values above 100 reach default and clear the
                    // fields. Afterwards the panel is made visible only for StampElec with a state
                    // above 0, so a state of 0 sets its text but stays hidden.
                    case 100:
                        BatteryTexte = _lang.GetFromPage("Menu", "batterie_1") ?? "Pleine";
                        BatteryIcone = "\uE1A4"; // BatteryFull
                        BatteryCouleur = "#22C55E"; // Vert pur
                        break;
                    case 0:
                        BatteryTexte = _lang.GetFromPage("Menu", "batterie_2") ?? "Faible";
                        BatteryIcone = "\uE19C"; // BatteryFaible
                        BatteryCouleur = "#EF4444"; // Rouge danger
                        break;
                    case 1:
                        BatteryTexte = _lang.GetFromPage("Menu", "batterie_3") ?? "En charge";
                        BatteryIcone = "\uE1A3"; // Charging
                        BatteryCouleur = "#F59E0B"; // Jaune/Orange
                        break;
                    case < 100:
                        BatteryTexte = _lang.GetFromPage("Menu", "batterie_4") ?? "Erreur";
                        BatteryIcone = "\uE852"; // Alerte
                        BatteryCouleur = "#EF4444"; // Rouge danger
                        break;
                    default:
                        BatteryTexte = "";
                        BatteryIcone = "";
                        BatteryCouleur = "Transparent";
                        break;
                }

                // Vérification s'il y a un message d'erreur (comme PLUS D'ENCRE, MANQUANT, etc.)
                if (!string.IsNullOrEmpty(statut.MessageErreur))
                {
                    // Affiche l'erreur réelle renvoyée par la machine (ex: PLUS D'ENCRE - REMPLACEZ LA CARTOUCHE)
                    MessageErreur = statut.MessageErreur;
                    // Overrides the text and colour chosen by the print-state block above. The
                    // icon and EnCours set there are kept.
                    HasErreur = true;
                    StatutTexte = _lang.GetFromPage("Info_Generique", "erreur_titre") ?? "Erreur";
                    StatutCouleurHex = "#EF4444"; // Rouge pur pour HasErreur
                }
                else if (statut.EstConnecte)
                {
                    // On vide les anciens messages d'erreurs s'il n'y en a plus (comme le "Papier coincé")
                    // pour que le label MessageErreurNav n'affiche plus l'erreur.
                    MessageErreur = "";
                    // Without an error, the text and colour become the ready state even while
                    // printing, replacing the printing values set above. StatutIcone and EnCours
                    // still reflect the print state.
                    HasErreur = false;
                    StatutTexte = _lang.GetFromPage("Message_Statut_Imp", "3") ?? "Prête";
                    StatutCouleurHex = "#3B82F6"; // Bleu pastel / info

                    
                    // Mise à jour des informations du spouleur
                    if (IsImprimanteWindows && Manager is ImprimanteManager impManager)
                    {
                        // The text is built as the count, the translated label, a line break, then
                        // the printer state. For example, 2 waiting jobs give "2 document(s) en
                        // attente" followed by the state on the next line.
                        string texteDocs = _lang.GetFromPage("Message_Info_Imp", "10") ?? "document(s) en attente";
                        InfoSpouleurTexte = $"{impManager.DocumentsEnAttente} {texteDocs}\n{impManager.EtatImprimanteTexte}";
                    }

                    // Mise à jour du bouton TTO
                    if (IsTTO && Manager is TTOSeleniumManager ttoManager)
                    {
                        TexteBoutonTTO = ttoManager.EtatBoutonRecommande; // Retourne déjà la traduction locale
                    }
                }

                // Visibilité stricte : validé seulement pour StampElec_970 / 1025
                BatteryVisibility = (IsStampElec && statut.BatteryState > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Disconnected branch: resets status, print flag and battery display. Ink level
                // and spooler text are left as they were.
                StatutTexte = _lang.GetFromPage("Erreur_Generique", "err") ?? "Déconnecté";
                StatutCouleurHex = "#EF4444";
                StatutIcone = "\uE4FA";
                EnCours = false;
                MessageErreur = statut.MessageErreur;
                // When disconnected, the error flag follows the presence of a message rather than
                // being forced on.
                HasErreur = !string.IsNullOrEmpty(MessageErreur);
                BatteryTexte = ""; BatteryIcone = ""; BatteryCouleur = "Transparent"; BatteryVisibility = Visibility.Collapsed;
                
                // Raised in this branch as well, because the manager's serial number or address
                // may have changed with the connection.
                OnPropertyChanged(nameof(Description));
                TexteBoutonTTO = _lang.GetFromPage("Message_Info_TTO", "3");
            }
        }

        private async System.Threading.Tasks.Task ExecuterActionTTO()
        {
            if (IsTTO && Manager is TTOSeleniumManager ttoManager)
            {
                // The current label itself is passed as the command, and the refresh that follows
                // replaces the label with the one matching the new state.
                await ttoManager.ExecuterCommandeBoutonAsync(TexteBoutonTTO);
                await RafraichirStatutAsync();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every call in this class passes the name explicitly, so the CallerMemberName default is
        /// used only by callers that omit it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
