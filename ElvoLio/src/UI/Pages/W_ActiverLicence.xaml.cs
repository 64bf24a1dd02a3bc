using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// Fenêtre d'activation et porte de la licence : elle tient les droits en mémoire (remplis
    /// uniquement par <see cref="ValiderLicence.VerifierLicenceLocalement"/>), vérifie la licence
    /// enregistrée au démarrage et active une clé courte auprès du serveur.
    /// </summary>
    public partial class W_ActiverLicence : Window
    {
        /// <summary>
        /// Adresse du serveur qui échange une clé courte contre un certificat signé (fullKey).
        /// </summary>
        private const string UrlActivation = "https://licensing.example/licence/requete/validation-licence/";

        /// <summary>
        /// Instance partagée des traductions, lue aussi par ValiderLicence.
        /// </summary>
        public static LanguageManager _lang => LanguageManager.Instance;

        private Gestion_Des_Logs logs = new Gestion_Des_Logs();

        #region ÉTAT DE LA LICENCE EN MÉMOIRE
        /// <summary>
        /// Licence expirée, révoquée ou horloge falsifiée. Seul le succès de la vérification
        /// locale la remet à false.
        /// </summary>
        public static bool EstExpire { get; set; } = false;
        /// <summary>
        /// Identifiant du certificat accepté ; vide tant qu'aucun certificat n'a été validé.
        /// </summary>
        public static string LicenseId { get; set; } = "";
        public static string TypeDeLicence { get; set; } = "";
        public static string ShortKeyActive { get; set; } = "";
        public static string DateExpirationStr { get; set; } = "";
        public static string DateFinBailStr { get; set; } = "";
        public static int IdUtilisateurConnecte { get; set; }
        public static string NomPrenomClient { get; set; } = "";
        public static string NomPrenomClientInitials { get; set; } = "";

        /// <summary>
        /// Identifiant matériel de ce PC, calculé au démarrage. La purge des droits le conserve.
        /// </summary>
        public static string ActiveHardwareId { get; set; } = "";
        #endregion

        #region DROITS DE LA LICENCE
        /// <summary>
        /// Identifiants des machines autorisées, toutes catégories confondues. Jamais null : la
        /// liste est remplacée, jamais modifiée sur place, car les gestionnaires la lisent depuis
        /// d'autres threads.
        /// </summary>
        public static List<string> ImprimantesAutorisees { get; set; } = new List<string>();
        public static int MaxImprimantes { get; set; }
        public static int MaxJetEncre { get; set; }
        public static int MaxBanderolage { get; set; }
        public static int MaxGravure { get; set; }
        public static int MaxTraceur { get; set; }
        public static int MaxPrintAndCut { get; set; }
        public static int MaxLaser { get; set; }

        /// <summary>
        /// Mode sans machine connectée (licence accueil) : licence valide qui n'autorise aucune
        /// machine, la session sert uniquement à la conception.
        /// </summary>
        public static bool EstModeSansMachine => !EstExpire && !string.IsNullOrEmpty(LicenseId)
            && MaxImprimantes == 0 && MaxJetEncre == 0 && MaxBanderolage == 0 && MaxGravure == 0
            && MaxTraceur == 0 && MaxPrintAndCut == 0 && MaxLaser == 0;

        /// <summary>
        /// Nombre de machines autorisées pour une catégorie de <see cref="CategoriesMachine"/> ;
        /// 0 pour une catégorie inconnue.
        /// </summary>
        public static int ObtenirLimiteCategorie(string categorie)
        {
            return categorie switch
            {
                CategoriesMachine.Imprimantes => MaxImprimantes,
                CategoriesMachine.JetEncre => MaxJetEncre,
                CategoriesMachine.Gravure => MaxGravure,
                CategoriesMachine.Traceur => MaxTraceur,
                CategoriesMachine.PrintAndCut => MaxPrintAndCut,
                CategoriesMachine.Banderolage => MaxBanderolage,
                CategoriesMachine.Laser => MaxLaser,
                _ => 0
            };
        }

        /// <summary>
        /// Efface les droits en mémoire. EstExpire (posé par l'appelant avant la purge) et
        /// ActiveHardwareId ne sont pas touchés.
        /// </summary>
        public static void PurgerDroitsMemoire()
        {
            LicenseId = "";
            TypeDeLicence = "";
            ShortKeyActive = "";
            DateExpirationStr = "";
            DateFinBailStr = "";
            NomPrenomClient = "";
            NomPrenomClientInitials = "";
            IdUtilisateurConnecte = 0;
            MaxImprimantes = 0;
            MaxJetEncre = 0;
            MaxBanderolage = 0;
            MaxGravure = 0;
            MaxTraceur = 0;
            MaxPrintAndCut = 0;
            MaxLaser = 0;
            ImprimantesAutorisees = new List<string>();
        }
        #endregion

        public W_ActiverLicence()
        {
            InitializeComponent();
            Traduction_De_La_Page();

            // Fenêtre principale une fois affichée : propriétaire des messages et condition de
            // l'alerte d'horloge désynchronisée (ValiderLicence).
            Loaded += (s, e) => Application.Current.MainWindow = this;
        }

        private void Traduction_De_La_Page()
        {
            Title = _lang.GetFromPage("ActiverLicence", "titre_Page");
            txt_Titre.Text = _lang.GetFromPage("ActiverLicence", "titre");
            txt_SousTitre.Text = _lang.GetFromPage("ActiverLicence", "sous_titre");
            txt_LabelIdPc.Text = _lang.GetFromPage("ActiverLicence", "label_id_pc");
            txt_LabelCle.Text = _lang.GetFromPage("ActiverLicence", "label_cle");
            bt_CopierIdPc.Content = _lang.GetFromPage("ActiverLicence", "bt_copier");
            bt_Activer.Content = _lang.GetFromPage("ActiverLicence", "bt_activer");
            bt_Quitter.Content = _lang.GetFromPage("ActiverLicence", "bt_quitter");
        }

        private void AfficherMessage(string cle)
        {
            txt_Message.Text = string.IsNullOrEmpty(cle) ? "" : _lang.GetFromPage("ActiverLicence", cle);
        }

        #region VÉRIFICATIONS
        /// <summary>
        /// Vérifie hors ligne la licence enregistrée (local_policy.lconfig) : marque de révocation,
        /// déchiffrement lié au matériel, signature, identifiant matériel, horloge et dates.
        /// Vrai uniquement si un certificat a été accepté et n'est pas expiré.
        /// </summary>
        public bool VerifierLicenceAuDemarrage()
        {
            // Calculé en premier : les fichiers protégés sont chiffrés avec cet identifiant.
            ActiveHardwareId = new GenerationCodeUnique().ObtenirSecureHardwareID();
            tb_IdPc.Text = ActiveHardwareId;

            string chemin = ProtectionLicenceAES.ObtenirCheminCache();

            if (ProtectionLicenceAES.EstMarqueeRevoqueeOuHorlogeAbsente(ActiveHardwareId, File.Exists(chemin)))
            {
                logs.getReadLog(Gestion_Des_Logs.critique, "[LICENCE] Licence marquée révoquée sur ce poste.");
                EstExpire = true;
                PurgerDroitsMemoire();
                AfficherMessage("msg_revoquee");
                return false;
            }

            if (!File.Exists(chemin))
            {
                PurgerDroitsMemoire();
                AfficherMessage("msg_aucune_licence");
                return false;
            }

            // Null si le fichier vient d'un autre PC, est abîmé ou a été modifié.
            string fullKey = ProtectionLicenceAES.LireLicenceUltraSecurisee(ActiveHardwareId, chemin);
            if (string.IsNullOrEmpty(fullKey))
            {
                PurgerDroitsMemoire();
                AfficherMessage("err_certificat_rsa");
                return false;
            }

            bool ok = new ValiderLicence(UrlActivation).VerifierLicenceLocalement(fullKey, ActiveHardwareId);
            bool valide = ok && !EstExpire && !string.IsNullOrEmpty(LicenseId);

            AfficherMessage(valide ? "" : EstExpire ? "msg_expiree" : "err_certificat_rsa");
            return valide;
        }

        /// <summary>
        /// Contrôle en cours de session : licence chargée, horloge cohérente (disque relu au plus
        /// toutes les 60 s) et dates d'expiration et de bail non dépassées. Ne lève jamais.
        /// </summary>
        public static bool VerifierValiditeEnContinu()
        {
            try
            {
                if (EstExpire || string.IsNullOrEmpty(LicenseId))
                {
                    return false;
                }

                if (!ProtectionLicenceAES.VerifierIntegriteHorlogeEnCoursDeSession(ActiveHardwareId, out var refUtc))
                {
                    EstExpire = true;
                    PurgerDroitsMemoire();
                    return false;
                }

                // Même règle que la vérification du certificat : une date illisible vaut expiration.
                foreach (string date in new[] { DateExpirationStr, DateFinBailStr })
                {
                    if (string.IsNullOrEmpty(date) || date == "null") continue;

                    if (!ValiderLicence.TryParseIso8601AvecFuseau(date, out var dateUtc) || dateUtc < refUtc)
                    {
                        EstExpire = true;
                        PurgerDroitsMemoire();
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region ACTIVATION
        private void bt_CopierIdPc_Click(object sender, RoutedEventArgs e)
        {
            try { Clipboard.SetText(tb_IdPc.Text); } catch { }
        }

        private void bt_Quitter_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Envoie la clé courte au serveur ; le certificat reçu n'est enregistré qu'après toutes
        /// les vérifications locales. Le hub ne s'ouvre que si la licence est alors valide.
        /// </summary>
        private async void bt_Activer_Click(object sender, RoutedEventArgs e)
        {
            string cle = tb_Cle.Text.Trim();
            if (string.IsNullOrEmpty(cle))
            {
                AfficherMessage("msg_cle_vide");
                return;
            }

            bt_Activer.IsEnabled = false;
            prg_Activation.Visibility = Visibility.Visible;
            AfficherMessage("msg_en_cours");

            bool ok = await new ValiderLicence(UrlActivation).ValiderAsync(cle, ActiveHardwareId);

            prg_Activation.Visibility = Visibility.Collapsed;
            bt_Activer.IsEnabled = true;

            if (!ok || EstExpire || string.IsNullOrEmpty(LicenseId))
            {
                AfficherMessage(EstExpire ? "msg_expiree" : "msg_refus");
                return;
            }

            logs.getReadLog(Gestion_Des_Logs.info, "[LICENCE] Licence activée, ouverture du hub.");

            // Comme au démarrage (App) : machines autorisées d'abord, puis le hub, affiché avant
            // la fermeture de cette fenêtre pour que l'application ne s'arrête pas.
            App.RechargerMachines();
            MachineService.StartMasterTimer();

            W_Hub_Principal hub = new W_Hub_Principal();
            Application.Current.MainWindow = hub;
            hub.Show();
            Close();
        }
        #endregion
    }
}
