/*
 * A settings window that copies the values of AppConfig.Current into its controls when it opens
 * and writes them back only when Enregistrer is pressed, so Annuler simply closes and drops those
 * edits. Some actions do not wait for Enregistrer: the template folder button moves the template
 * at once through TemplateManager, and every user add, edit or delete is saved right away through
 * UtilisateurManager. The user tab keeps no form model of its own. Selecting a user copies that
 * user's rights into the shared UtilisateurManager.CategoriesDroitsDisponibles objects, the check
 * boxes edit those objects, and LireDroits reads them back into a new dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// Fenêtre des paramètres, ouverte par le hub et par le menu de l'éditeur. Elle écrit les
    /// réglages que le programme lit (langue, thème, unité, sauvegarde automatique, alertes,
    /// dossiers) et administre les utilisateurs, chaque partie selon son droit Param_*.
    /// </summary>
    public partial class W_Parametre : Window
    {
        /// <summary>
        /// Read on every access, so it always reaches the current LanguageManager instance.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;
        /// <summary>
        /// Used only to encrypt passwords typed for new or edited users.
        /// </summary>
        private readonly Control_Utils utils = new Control_Utils();

        public W_Parametre()
        {
            InitializeComponent();

            // Retiré dans OnClosed, comme dans les autres fenêtres.
            _lang.LanguageChanged += Traduction;
            // Traduction must come before AppliquerDroits, which then picks the first visible tab.
            // ChargerParametres adds items to cb_Theme, so it runs only once, here.
            Traduction();
            ChargerParametres();
            AppliquerDroits();
        }

        protected override void OnClosed(EventArgs e)
        {
            _lang.LanguageChanged -= Traduction;
            base.OnClosed(e);
        }

        /// <summary>
        /// Changes labels only, so a language switch while the window is open keeps the values
        /// already edited in the controls.
        /// </summary>
        private void Traduction()
        {
            this.Title = _lang.GetFromPage("Menu", "Parametre");
            bt_Annuler.Content = _lang.GetFromPage("Copies", "bt_Annuler");
            bt_Enregistrer.Content = _lang.GetFromPage("Menu", "Enregistrer");

            ti_General.Header = _lang.GetFromPage("Parametre", "titre_General");
            ti_Langues.Header = _lang.GetFromPage("Parametre", "titre_Langues");
            ti_Utilisateurs.Header = _lang.GetFromPage("Parametre", "titre_Utilisateurs");
            ti_Informations.Header = _lang.GetFromPage("Parametre", "titre_Informations");

            lb_Theme.Text = _lang.GetFromPage("Parametre", "lb_Theme");
            lb_Unite.Text = _lang.GetFromPage("Parametre", "lb_Unite");
            ch_SauvegardeAuto.Content = _lang.GetFromPage("Parametre", "ch_SauvegardeAuto");
            ch_NotifMaj.Content = _lang.GetFromPage("Parametre", "ch_NotifMaj");
            ch_DateWeekend.Content = _lang.GetFromPage("Parametre", "drt_NotifDateWeekend");
            lb_DossierSave.Text = _lang.GetFromPage("Parametre", "lb_DossierSave");
            lb_Excel.Text = _lang.GetFromPage("Parametre", "lb_Excel");
            lb_DossierMasque.Text = _lang.GetFromPage("Parametre", "lb_DossierMasque");

            lb_NomUtilisateur.Text = _lang.GetFromPage("Parametre", "lb_NomUtilisateur");
            lb_MotDePasse.Text = _lang.GetFromPage("Copies", "titre_Motdepasse");
            lb_DossierUtilisateur.Text = _lang.GetFromPage("Parametre", "lb_DossierUtilisateur");
            bt_AjouterUtilisateur.Content = _lang.GetFromPage("Parametre", "bt_AjouterUtilisateur");
            bt_SupprimerUtilisateur.Content = _lang.GetFromPage("Parametre", "bt_SupprimerUtilisateur");
            bt_ModifierUtilisateur.Content = _lang.GetFromPage("Parametre", "bt_ModifierUtilisateur");
        }

        private void ChargerParametres()
        {
            AppSettings config = AppConfig.Current;

            // "Défaut" garde les couleurs de Style.xaml ; les autres thèmes sont les fichiers que
            // ThemeManager lit dans le dossier Themes.
            cb_Theme.Items.Add("Défaut");
            // The Themes folder is looked up next to the executable. If it is missing, "Défaut" is
            // the only choice.
            string dossierThemes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes");
            if (Directory.Exists(dossierThemes))
            {
                foreach (string fichier in Directory.GetFiles(dossierThemes, "*.json"))
                {
                    // Only the file name with its extension is stored, for example "X.json". That
                    // is the form compared with ThemeActuel when loading and saving.
                    cb_Theme.Items.Add(Path.GetFileName(fichier));
                }
            }
            // If ThemeActuel names a file that is no longer in the folder, nothing is selected. On
            // save, SelectedItem is then null and the stored theme stays unchanged.
            cb_Theme.SelectedItem = string.IsNullOrEmpty(config.Interface.ThemeActuel) ? "Défaut" : config.Interface.ThemeActuel;

            // If no item matches the stored unit, SelectedValue stays null and Enregistrer falls
            // back to the old unit.
            cb_Unite.SelectedValue = config.Proprieter.uniterDeMesure;
            ch_SauvegardeAuto.IsChecked = config.Proprieter.sauvegardeAutomatique;
            ch_NotifMaj.IsChecked = config.Proprieter.miseAJour;
            ch_DateWeekend.IsChecked = config.Alerte.dateWeekend;
            tb_DossierSave.Text = config.Fichier.urlFichierSave;
            tb_Excel.Text = config.Fichier.urlEXCEL;
            // Shows the full path of the active template file, not a folder.
            // bt_DossierMasque_Click opens the dialog at its directory.
            tb_DossierMasque.Text = TemplateManager.ObtenirCheminFichierActif();

            cb_Langue.ItemsSource = _lang.Load_Liste();
            cb_Langue.SelectedValue = config.Interface.choixLangue;

            // Bound to the list object that UtilisateurManager holds at this moment. Edits made by
            // bt_ModifierUtilisateur_Click are redrawn with Items.Refresh.
            lb_Utilisateurs.ItemsSource = UtilisateurManager.ListeUtilisateurs;

            // Built once, as four lines: product and version, client, licence type and expiry
            // date.
            tb_Informations.Text = $"{Control_Utils.logiciel} {Control_Utils.version}\n{W_ActiverLicence.NomPrenomClient}\n{W_ActiverLicence.TypeDeLicence}\n{W_ActiverLicence.DateExpirationStr}";
        }

        /// <summary>
        /// Les onglets suivent les droits Param_Voir*, leurs actions les droits Param_Faire*. Les
        /// utilisateurs demandent aussi la fonctionnalité "Utilisateur" de la licence.
        /// </summary>
        private void AppliquerDroits()
        {
            ti_General.Visibility      = UtilisateurManager.PeutFaire("Param_VoirGeneral") ? Visibility.Visible : Visibility.Collapsed;
            ti_Langues.Visibility      = UtilisateurManager.PeutFaire("Param_VoirLangues") ? Visibility.Visible : Visibility.Collapsed;
            // The tab needs both the user's right and the licence feature, so a licence without
            // "Utilisateur" hides it even from an administrator.
            ti_Utilisateurs.Visibility = UtilisateurManager.PeutFaire("Param_VoirUtilisateurs") && Control_Utils.FonctionnaliteAutorisee("Utilisateur") ? Visibility.Visible : Visibility.Collapsed;
            ti_Informations.Visibility = UtilisateurManager.PeutFaire("Param_VoirInformations") ? Visibility.Visible : Visibility.Collapsed;

            ch_SauvegardeAuto.IsEnabled = UtilisateurManager.PeutFaire("Param_FaireActiverSaveAuto");
            ch_NotifMaj.IsEnabled       = UtilisateurManager.PeutFaire("Param_FaireActiverNotifMaj");
            bt_DossierSave.IsEnabled    = UtilisateurManager.PeutFaire("Param_FaireModifSave");
            // The template folder shares the Param_FaireModifSave right with the save folder.
            bt_DossierMasque.IsEnabled  = UtilisateurManager.PeutFaire("Param_FaireModifSave");
            bt_Excel.IsEnabled          = UtilisateurManager.PeutFaire("Param_FaireModifExcel");
            cb_Langue.IsEnabled         = UtilisateurManager.PeutFaire("Param_FaireChangerLangue");

            bt_AjouterUtilisateur.IsEnabled   = UtilisateurManager.PeutFaire("Param_FaireAjouterUtilisateur");
            bt_ModifierUtilisateur.IsEnabled  = UtilisateurManager.PeutFaire("Param_FaireModifUtilisateur");
            bt_SupprimerUtilisateur.IsEnabled = UtilisateurManager.PeutFaire("Param_FaireSupprUtilisateur");

            // Le premier onglet permis est affiché, un onglet caché ne doit pas rester ouvert.
            tc_Parametres.SelectedItem = tc_Parametres.Items.OfType<TabItem>().FirstOrDefault(t => t.Visibility == Visibility.Visible);
        }

        private void bt_Enregistrer_Click(object sender, RoutedEventArgs e)
        {
            AppSettings config = AppConfig.Current;

            // Keeps the previous unit when the combo has no selection.
            config.Proprieter.uniterDeMesure = cb_Unite.SelectedValue as string ?? config.Proprieter.uniterDeMesure;
            // IsChecked is nullable, and == true turns an indeterminate or null state into false.
            config.Proprieter.sauvegardeAutomatique = ch_SauvegardeAuto.IsChecked == true;
            config.Proprieter.miseAJour = ch_NotifMaj.IsChecked == true;
            config.Alerte.dateWeekend = ch_DateWeekend.IsChecked == true;
            config.Fichier.urlFichierSave = tb_DossierSave.Text;
            config.Fichier.urlEXCEL = tb_Excel.Text;

            // The theme is applied only when it differs from the stored one, which avoids
            // reloading the same resources.
            if (cb_Theme.SelectedItem is string theme && theme != config.Interface.ThemeActuel)
            {
                config.Interface.ThemeActuel = theme;
                ThemeManager.AppliquerTheme(theme);
            }

            // An empty or unchanged language is skipped. Otherwise the language is loaded first,
            // and the right definitions are rebuilt after it so that they take the new texts.
            if (cb_Langue.SelectedValue is string langue && !string.IsNullOrEmpty(langue) && langue != config.Interface.choixLangue)
            {
                config.Interface.choixLangue = langue;
                // LanguageChanged fait retraduire les fenêtres ouvertes ; les noms des droits sont
                // reconstruits dans la nouvelle langue.
                _lang.Load(langue);
                UtilisateurManager.InitialiserDefinitionsDroits();
            }

            // Saves only after every field, the theme and the language are set. Close then runs
            // OnClosed, which removes the LanguageChanged handler.
            AppConfig.Save();
            Close();
        }

        /// <summary>
        /// Discards the edits still held in the controls. A template folder move or user changes
        /// already saved stay in effect.
        /// </summary>
        private void bt_Annuler_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Demande un dossier ; renvoie null si l'utilisateur annule.
        /// </summary>
        private static string ChoisirDossier(string dossierInitial)
        {
            var dialogue = new Microsoft.Win32.OpenFolderDialog();
            // InitialDirectory is set only for a folder that exists. Otherwise the dialog opens at
            // its own default.
            if (Directory.Exists(dossierInitial)) dialogue.InitialDirectory = dossierInitial;
            // ShowDialog returns a nullable bool. Cancel or closing the dialog gives null, and the
            // callers then keep their current text with ??.
            return dialogue.ShowDialog() == true ? dialogue.FolderName : null;
        }

        private void bt_DossierSave_Click(object sender, RoutedEventArgs e)
        {
            tb_DossierSave.Text = ChoisirDossier(tb_DossierSave.Text) ?? tb_DossierSave.Text;
        }

        private void bt_Excel_Click(object sender, RoutedEventArgs e)
        {
            // Un dossier : ExcelDataService et CsvVariableProvider le lisent tous les deux.
            tb_Excel.Text = ChoisirDossier(tb_Excel.Text) ?? tb_Excel.Text;
        }

        private void bt_DossierMasque_Click(object sender, RoutedEventArgs e)
        {
            // TemplateManager copie les masques vers le nouveau dossier et enregistre l'emplacement.
            string dossier = ChoisirDossier(Path.GetDirectoryName(tb_DossierMasque.Text));
            // Applied at once, not on Enregistrer. The text box shows the path that
            // TemplateManager returns.
            if (dossier != null) tb_DossierMasque.Text = TemplateManager.DeplacerOuLierFichierMasque(dossier);
        }

        private void bt_DossierUtilisateur_Click(object sender, RoutedEventArgs e)
        {
            // Dossier proposé par Ouvrir_Fichier à cet utilisateur.
            tb_DossierUtilisateur.Text = ChoisirDossier(tb_DossierUtilisateur.Text) ?? tb_DossierUtilisateur.Text;
        }

        // =====================================================================
        // UTILISATEURS
        // =====================================================================

        private void lb_Utilisateurs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selection, for example after a delete, the form keeps its previous values.
            if (lb_Utilisateurs.SelectedItem is not UtilisateurModel utilisateur) return;

            tb_NomUtilisateur.Text = utilisateur.Nom;
            // The stored password is never shown. Leaving the box empty keeps the old password
            // when editing.
            pb_MotDePasse.Clear();
            tb_DossierUtilisateur.Text = utilisateur.DossierParDefaut;

            foreach (var categorie in UtilisateurManager.CategoriesDroitsDisponibles)
            {
                foreach (var droit in categorie.Droits)
                {
                    // A missing key or a null Droits leaves the box unchecked. For example, Droits
                    // {"Hub_VoirMaj": true} checks only that right and unchecks all the others.
                    droit.EstAutorise = utilisateur.Droits != null && utilisateur.Droits.TryGetValue(droit.Cle, out bool autorise) && autorise;
                }
            }
            // DroitUIModel ne notifie pas ses changements : la liste est reliée pour relire les cases.
            ic_Droits.ItemsSource = null;
            // Resetting to null first forces the items control to rebuild its check boxes from the
            // new values.
            ic_Droits.ItemsSource = UtilisateurManager.CategoriesDroitsDisponibles;
        }

        /// <summary>
        /// Les droits cochés, sous les clés que lit UtilisateurManager.PeutFaire.
        /// </summary>
        private Dictionary<string, bool> LireDroits()
        {
            // Every right gets an entry, false included, so the saved user holds an explicit value
            // for each key shown in the grid.
            var droits = new Dictionary<string, bool>();
            foreach (var categorie in UtilisateurManager.CategoriesDroitsDisponibles)
            {
                foreach (var droit in categorie.Droits)
                {
                    // The indexer overwrites, so a key repeated across categories keeps the value
                    // of its last occurrence.
                    droits[droit.Cle] = droit.EstAutorise;
                }
            }
            return droits;
        }

        private void bt_AjouterUtilisateur_Click(object sender, RoutedEventArgs e)
        {
            // A blank name makes the button do nothing, with no message.
            if (string.IsNullOrWhiteSpace(tb_NomUtilisateur.Text)) return;

            // Le mot de passe est chiffré comme celui de l'administrateur par défaut, et relu par
            // Control_Utils.Decrypt à la connexion.
            var nouvelUtilisateur = new UtilisateurModel
            {
                Nom = tb_NomUtilisateur.Text.Trim(),
                MotDePasse = string.IsNullOrEmpty(pb_MotDePasse.Password) ? "" : utils.Encrypt(pb_MotDePasse.Password),
                DossierParDefaut = tb_DossierUtilisateur.Text,
                Droits = LireDroits()
            };
            UtilisateurManager.AjouterUtilisateur(nouvelUtilisateur);
            // Selecting the new user raises SelectionChanged, which reloads the form from the
            // stored user and clears the password box.
            lb_Utilisateurs.SelectedItem = nouvelUtilisateur;
        }

        private void bt_ModifierUtilisateur_Click(object sender, RoutedEventArgs e)
        {
            if (lb_Utilisateurs.SelectedItem is not UtilisateurModel utilisateur) return;

            if (!string.IsNullOrWhiteSpace(tb_NomUtilisateur.Text))
            {
                // The hub finds the last user by name, so a rename moves
                // DernierUtilisateurConnecte along with it. Without this, that user would no
                // longer be selected again automatically.
                if (UtilisateurManager.DernierUtilisateurConnecte == utilisateur.Nom) UtilisateurManager.DernierUtilisateurConnecte = tb_NomUtilisateur.Text.Trim();
                utilisateur.Nom = tb_NomUtilisateur.Text.Trim();
            }
            // Un mot de passe vide laisse l'ancien en place.
            if (!string.IsNullOrEmpty(pb_MotDePasse.Password)) utilisateur.MotDePasse = utils.Encrypt(pb_MotDePasse.Password);
            utilisateur.DossierParDefaut = tb_DossierUtilisateur.Text;
            // Replaces the whole rights dictionary with the current state of the check boxes.
            utilisateur.Droits = LireDroits();

            // Written immediately, whatever Enregistrer or Annuler does later. The hub relies on
            // the ListeUtilisateursChangee notification raised by this save to reapply its rights.
            UtilisateurManager.SauvegarderUtilisateurs();
            // Redraws the list so a renamed user shows the new name.
            lb_Utilisateurs.Items.Refresh();
        }

        private void bt_SupprimerUtilisateur_Click(object sender, RoutedEventArgs e)
        {
            // SupprimerUtilisateur garde toujours l'administrateur et l'opérateur par défaut.
            UtilisateurManager.SupprimerUtilisateur(lb_Utilisateurs.SelectedItem as UtilisateurModel);
        }
    }
}
