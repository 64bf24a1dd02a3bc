using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Gestion;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// Fenêtre d'accueil, ouverte après la licence (App.OuvertureDeLappAsync) ou par le logo de
    /// l'éditeur. Elle connecte un utilisateur, puis propose, chacune selon son droit Hub_*, la
    /// création et l'ouverture d'un document, les fichiers récents, les machines, les paramètres
    /// et la mise à jour.
    /// </summary>
    public partial class W_Hub_Principal : Window
    {
        private static LanguageManager _lang => LanguageManager.Instance;
        private readonly Control_Utils utils = new Control_Utils();

        /// <summary>
        /// Éditeur ouvert derrière le hub : son onglet est rangé en mémoire et il est caché tant
        /// que le hub est devant.
        /// </summary>
        private W_Principal editeurSuspendu;

        public W_Hub_Principal()
        {
            InitializeComponent();

            // Sur le chemin normal, App ne charge pas les utilisateurs. Le hub les charge et
            // connecte le dernier utilisateur, sinon le premier administrateur, comme App le fait
            // pour un fichier ouvert directement.
            if (UtilisateurManager.ListeUtilisateurs.Count == 0)
            {
                UtilisateurManager.ChargerUtilisateurs();
            }
            if (UtilisateurManager.UtilisateurConnecte == null)
            {
                UtilisateurManager.UtilisateurConnecte = UtilisateurManager.ListeUtilisateurs.FirstOrDefault(u => u.Nom == UtilisateurManager.DernierUtilisateurConnecte)
                    ?? UtilisateurManager.ListeUtilisateurs.FirstOrDefault(u => u.EstAdmin);
            }

            lb_Machines.ItemsSource = MachineService.MachinesConnectees;

            // Retirés dans ArreterEtLiberer, sinon les événements statiques garderaient le hub
            // fermé en vie.
            _lang.LanguageChanged += Traduction;
            UtilisateurManager.ListeUtilisateursChangee += ChargerUtilisateurs;
            Traduction();

            // Ouvert depuis le logo de l'éditeur : l'onglet courant est rangé en mémoire jusqu'au
            // retour vers l'éditeur.
            editeurSuspendu = Application.Current.Windows.OfType<W_Principal>().FirstOrDefault();
            if (editeurSuspendu != null)
            {
                editeurSuspendu.SuspendreTimerStatut();
                editeurSuspendu.Hide();
            }
        }

        private void Traduction()
        {
            this.Title = AppConfig.Current.Api.titre;
            tb_Titre.Text = AppConfig.Current.Api.titre;
            tb_Utilisateur.Text = _lang.GetFromPage("Main", "Utilisateur");
            bt_Connexion.Content = _lang.GetFromPage("Copies", "bt_Valider");

            bt_Nouveau.Content = _lang.GetFromPage("Menu", "Nouveau");
            bt_Ouvrir.Content = _lang.GetFromPage("Menu", "Ouvrir");
            bt_Parametre.Content = _lang.GetFromPage("Menu", "Parametre");
            bt_QuoiNeuf.Content = _lang.GetFromPage("MessageBox", "maj_nouveautes");

            tb_TitreRecents.Text = _lang.GetFromPage("Menu", "Recent");
            tb_AucunRecent.Text = _lang.GetFromPage("Hub", "aucun_Projet");
            tb_TitreMachines.Text = _lang.GetFromPage("Menu", "Machines");
            bt_AjouterMachine.Content = _lang.GetFromPage("ActiverMachine", "titre_page");
            bt_ModifierMachine.Content = _lang.GetFromPage("Menu", "Parametre");

            tb_MiseAJour.Text = _lang.GetFromPage("MessageBox", "titre_maj") + " : " + App.UpdateVersion;
            bt_MiseAJour.Content = _lang.GetFromPage("MessageBox", "bt_maj_ok");

            ChargerUtilisateurs();
            ChargerFichiersRecents();
        }

        /// <summary>
        /// Applique les droits Hub_* de l'utilisateur connecté : les actions non permises sont
        /// cachées.
        /// </summary>
        private void AppliquerDroits()
        {
            bt_Nouveau.Visibility         = UtilisateurManager.PeutFaire("Hub_FaireCreerMasque") ? Visibility.Visible : Visibility.Collapsed;
            bt_Ouvrir.Visibility          = UtilisateurManager.PeutFaire("Hub_FaireOuvrirMasque") ? Visibility.Visible : Visibility.Collapsed;
            bt_Parametre.Visibility       = UtilisateurManager.PeutFaire("Hub_FaireOuvrirParam") ? Visibility.Visible : Visibility.Collapsed;
            bt_QuoiNeuf.Visibility        = UtilisateurManager.PeutFaire("Hub_VoirQuoiNeuf") ? Visibility.Visible : Visibility.Collapsed;
            dp_Recents.Visibility         = UtilisateurManager.PeutFaire("Hub_VoirFichiersRecents") ? Visibility.Visible : Visibility.Collapsed;
            lb_Recents.IsEnabled          = UtilisateurManager.PeutFaire("Hub_FaireOuvrirMasque");
            bt_AjouterMachine.Visibility  = UtilisateurManager.PeutFaire("Hub_FaireAjouterMachine") ? Visibility.Visible : Visibility.Collapsed;
            bt_ModifierMachine.Visibility = UtilisateurManager.PeutFaire("Hub_FaireModifMachine") ? Visibility.Visible : Visibility.Collapsed;

            // Comme dans l'éditeur, le mode sans machine cache les machines, et le changement
            // d'utilisateur suit la licence.
            dp_Machines.Visibility = UtilisateurManager.PeutFaire("Hub_VoirMachines") && !W_ActiverLicence.EstModeSansMachine ? Visibility.Visible : Visibility.Collapsed;
            bool utilisateursAutorises = Control_Utils.FonctionnaliteAutorisee("Utilisateur");
            cb_Utilisateurs.IsEnabled = utilisateursAutorises;
            bt_Connexion.Visibility = utilisateursAutorises ? Visibility.Visible : Visibility.Collapsed;

            // La mise à jour trouvée par App au démarrage n'est annoncée que si l'utilisateur
            // garde les notifications de mise à jour.
            br_MiseAJour.Visibility = App.UpdateAvailable && AppConfig.Current.Proprieter.miseAJour && UtilisateurManager.PeutFaire("Hub_VoirMaj") ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChargerUtilisateurs()
        {
            // ChargerUtilisateurs peut remplacer la collection : elle est relue à chaque fois.
            cb_Utilisateurs.ItemsSource = UtilisateurManager.ListeUtilisateurs;
            cb_Utilisateurs.SelectedItem = UtilisateurManager.UtilisateurConnecte;
            AppliquerDroits();
        }

        private void ChargerFichiersRecents()
        {
            string[] fichiers = (AppConfig.Current.Ouvert.FichierRecent ?? "").Split(new[] { "&-&" }, StringSplitOptions.RemoveEmptyEntries);
            lb_Recents.ItemsSource = fichiers;
            tb_AucunRecent.Visibility = fichiers.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Connecte l'utilisateur choisi, avec la même vérification du mot de passe que le menu
        /// utilisateur de l'éditeur.
        /// </summary>
        private void bt_Connexion_Click(object sender, RoutedEventArgs e)
        {
            if (cb_Utilisateurs.SelectedItem is not UtilisateurModel utilisateurSelectionne) return;
            if (!Control_Utils.FonctionnaliteAutorisee("Utilisateur")) return;

            if (!string.IsNullOrEmpty(utilisateurSelectionne.MotDePasse))
            {
                string message = _lang.GetFormattedFromPage("Copies", "mdp_utilisateur", new object[] { utilisateurSelectionne.Nom });

                var demandeMdp = new W_MessageBox(_lang.GetFromPage("Copies", "titre_Motdepasse"), message, "password", true, true, "", this);
                demandeMdp.ShowDialog();

                if (string.IsNullOrEmpty(demandeMdp.ReturnValue) || demandeMdp.ReturnValue == "non" || demandeMdp.ReturnValue == "fermer") return;

                if (demandeMdp.ReturnValue != utils.Decrypt(utilisateurSelectionne.MotDePasse))
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err"), _lang.GetFromPage("Main", "erreur_mdp"), "erreur", this, false, false);
                    return;
                }
            }

            UtilisateurManager.UtilisateurConnecte = utilisateurSelectionne;
            UtilisateurManager.DernierUtilisateurConnecte = utilisateurSelectionne.Nom;
            // La sauvegarde notifie ListeUtilisateursChangee, qui réapplique les droits du hub.
            UtilisateurManager.SauvegarderUtilisateurs();
        }

        private void bt_Nouveau_Click(object sender, RoutedEventArgs e) => OuvrirEditeur(null);

        private void bt_Ouvrir_Click(object sender, RoutedEventArgs e) => OuvrirEditeur(string.Empty);

        private void lb_Recents_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lb_Recents.SelectedItem is not string cheminComplet) return;

            if (!File.Exists(cheminComplet))
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex"), _lang.GetFromPage("Message_Erreur_Main", "19"), "erreur", this);
                Ouvrir_Fichier.RemoveFichierRecent(cheminComplet);
                ChargerFichiersRecents();
                return;
            }
            OuvrirEditeur(cheminComplet);
        }

        /// <summary>
        /// Ouvre l'éditeur comme App : null crée un document, "" demande le fichier, un chemin
        /// l'ouvre. Un éditeur mis en attente est repris et reçoit la commande. Sinon le nouvel
        /// éditeur devient la fenêtre principale et s'affiche avant la fermeture du hub, pour
        /// qu'une fenêtre reste toujours ouverte.
        /// </summary>
        private async void OuvrirEditeur(string cheminFichier)
        {
            if (editeurSuspendu != null)
            {
                W_Principal editeur = editeurSuspendu;
                ReprendreEditeur();
                ArreterEtLiberer();
                Close();

                if (cheminFichier == null) await editeur.ExecuterNouveauFichier();
                else editeur.ExecuterOuvrirFichier(cheminFichier);
                return;
            }

            W_Principal nouveauPrincipal = new W_Principal(cheminFichier);
            Application.Current.MainWindow = nouveauPrincipal;
            nouveauPrincipal.Show();
            ArreterEtLiberer();
            Close();
        }

        /// <summary>
        /// Réaffiche l'éditeur mis en attente : son onglet revient de la mémoire, puis sa machine
        /// active est recalée sur la liste, qui a pu changer pendant que le hub était devant.
        /// </summary>
        private void ReprendreEditeur()
        {
            if (editeurSuspendu == null) return;

            W_Principal editeur = editeurSuspendu;
            editeurSuspendu = null;
            Application.Current.MainWindow = editeur;
            editeur.Show();
            editeur.ReprendreTimerStatut();
            editeur.SyncAvecHub(this);
        }

        private void bt_Parametre_Click(object sender, RoutedEventArgs e)
        {
            Gestion_Fenetre.OuvrirOuActiver<W_Parametre>();
        }

        private void bt_AjouterMachine_Click(object sender, RoutedEventArgs e)
        {
            // W_Activer_Machine recharge les machines après un ajout et ramène le hub à sa
            // fermeture ; la liste du hub suit MachinesConnectees.
            Gestion_Fenetre.OuvrirOuActiver<W_Activer_Machine>();
        }

        private void bt_ModifierMachine_Click(object sender, RoutedEventArgs e)
        {
            if (lb_Machines.SelectedItem is MachineViewModel machineVM)
                W_Principal.OuvrirParametresMachine(machineVM, this);
        }

        /// <summary>
        /// Montre les notes de version que ValiderLicence.VerifierMiseAJourAsync a enregistrées,
        /// avec le lien de la mise à jour trouvée par App au démarrage, puis l'installe si
        /// l'utilisateur l'accepte.
        /// </summary>
        private async void bt_MiseAJour_Click(object sender, RoutedEventArgs e)
        {
            // Les notes dans la langue de l'interface, sinon les premières reçues.
            PatchNotesData notes = null;
            try
            {
                string chemin = App.ObtenirCheminPatchNotes();
                if (File.Exists(chemin))
                {
                    var toutesLesNotes = JsonSerializer.Deserialize<Dictionary<string, PatchNotesData>>(File.ReadAllText(chemin));
                    if (toutesLesNotes != null && !toutesLesNotes.TryGetValue(AppConfig.Current.Interface.choixLangue ?? "", out notes))
                    {
                        notes = toutesLesNotes.Values.FirstOrDefault();
                    }
                }
            }
            catch { }

            string message = App.UpdateAvailable ? App.UpdateVersion : Control_Utils.version;
            string urlMaj = App.UpdateAvailable ? App.UpdateUrl : "";
            string reponse = await W_MessageBox.DemanderChoixMajAsync(_lang.GetFromPage("MessageBox", "titre_maj"), message, notes?.nouveautes, notes?.ameliorations, notes?.corrections, urlMaj);

            if (reponse == "oui" && !string.IsNullOrEmpty(urlMaj))
            {
                await InstallerMiseAJourAsync(urlMaj);
            }
        }

        /// <summary>
        /// Télécharge l'installateur dans le dossier temporaire (ElvoLio_Update_*.exe, effacé par
        /// App au démarrage suivant) et ne le lance qu'après Control_Utils.VerifierInstalleurMiseAJour :
        /// empreinte du manifeste signé (ValiderLicence.DernierSha256MiseAJour), Authenticode et
        /// éditeur. L'application se ferme pour laisser l'installateur la remplacer.
        /// </summary>
        private async Task InstallerMiseAJourAsync(string urlMaj)
        {
            string cheminSetup = Path.Combine(Path.GetTempPath(), "ElvoLio_Update_" + App.UpdateVersion + ".exe");
            bool verifie = false;
            try
            {
                using (var client = new HttpClient())
                {
                    await File.WriteAllBytesAsync(cheminSetup, await client.GetByteArrayAsync(urlMaj));
                }
                verifie = Control_Utils.VerifierInstalleurMiseAJour(cheminSetup, ValiderLicence.DernierSha256MiseAJour);
            }
            catch { }

            if (!verifie)
            {
                try { File.Delete(cheminSetup); } catch { }
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err"), _lang.GetFromPage("Erreur_Generique", "err_produite_retry"), "erreur", this);
                return;
            }

            string choix = await W_MessageBox.DemanderChoixAsync(_lang.GetFromPage("MessageBox", "titre_maj_prete"), App.UpdateVersion, "redemarrer");
            if (choix != "oui") return;

            Process.Start(new ProcessStartInfo { FileName = cheminSetup, UseShellExecute = true });
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Détache le hub des événements statiques. Appelé avant Close par App et par le hub
        /// lui-même ; il peut l'être plusieurs fois.
        /// </summary>
        public void ArreterEtLiberer()
        {
            _lang.LanguageChanged -= Traduction;
            UtilisateurManager.ListeUtilisateursChangee -= ChargerUtilisateurs;
            lb_Machines.ItemsSource = null;
        }

        protected override void OnClosed(EventArgs e)
        {
            ArreterEtLiberer();
            // Fermé sans choisir de document : l'éditeur mis en attente revient tel qu'il était.
            ReprendreEditeur();
            base.OnClosed(e);
        }
    }
}
