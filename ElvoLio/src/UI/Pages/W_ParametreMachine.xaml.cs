/*
 * A modal settings window for one installed machine. The constructor reads string values from
 * Parametres.Reglages, falling back to defaults, and shows only the panel that matches the
 * manager's type. Valider writes that panel's values back as strings, applies them to a
 * StampElecManager right away, saves the configuration and closes with true. Annuler closes with
 * false and leaves the dictionary untouched.
 */
using ElvoLio.Controleur.Machines;
using ElvoLio.Settings;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// Réglages propres à une machine installée, écrits dans Parametres.Reglages (lus par CStampElec
    /// et HD2Manager) puis enregistrés avec la configuration.
    /// </summary>
    public partial class W_ParametreMachine : Window
    {
        /// <summary>
        /// The manager held by this view model supplies both the panel choice and the settings
        /// dictionary that Parametres points to.
        /// </summary>
        private readonly MachineViewModel _machine;
        private ParametresConnexion Parametres => _machine.Manager.Parametres;

        public W_ParametreMachine(MachineViewModel machine)
        {
            InitializeComponent();
            _machine = machine;

            lb_Titre.Text = machine.Nom;
            tb_IconeMachine.Text = machine.Manager.IconeUnicode;

            // If the manager is neither type, both panels collapse and only the title and icon
            // remain. Valider then writes nothing to Reglages but still saves.
            bool estStampElec = machine.Manager is StampElecManager;
            bool estHD2 = machine.Manager is HD2Manager;

            sp_StampElec.Visibility = estStampElec ? Visibility.Visible : Visibility.Collapsed;
            sp_HD2.Visibility = estHD2 ? Visibility.Visible : Visibility.Collapsed;

            // Mêmes valeurs par défaut que CStampElec.FunctionStamp / ConfigurationSons quand la clé manque.
            SelectionnerTag(cb_OptionMolette, LireReglage("optionMolette", "1"));
            SelectionnerTag(cb_Orientation, LireReglage("orientation", "0"));
            SelectionnerTag(cb_Intensite, LireReglage("intensite", "1"));
            // A flag counts as on only for the exact string "true". A stored "True" or any other
            // text reads as off, even for the keys whose default is "true".
            chk_SonsDesactive.IsChecked = LireReglage("sons_Desactive", "false") == "true";
            chk_SonFinDeCycle.IsChecked = LireReglage("son_FinDeCycle", "true") == "true";
            chk_SonBase.IsChecked = LireReglage("sons_Base", "true") == "true";
            chk_SonPiles.IsChecked = LireReglage("sons_Piles", "true") == "true";
            chk_SonCartouche.IsChecked = LireReglage("sons_Cartouche", "true") == "true";
            chk_SonErreur.IsChecked = LireReglage("sons_Erreur", "true") == "true";

            tb_MessageDefaut.Text = LireReglage("msg_defaut", "");
            tb_ImageDynamique.Text = LireReglage("img_defaut", "");
        }

        /// <summary>
        /// A missing key is not added here. It is only written on Valider, so opening and
        /// cancelling leaves Reglages as it was.
        /// </summary>
        private string LireReglage(string cle, string defaut)
        {
            return Parametres.Reglages.TryGetValue(cle, out string valeur) ? valeur : defaut;
        }

        private static void SelectionnerTag(ComboBox combo, string tag)
        {
            // If no item's Tag matches, for example a stored "7" with no such option, the first
            // item is selected. The combo must therefore hold at least one item.
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag) ?? combo.Items[0];
        }

        private static string TagSelectionne(ComboBox combo)
        {
            // The constructor always sets a selection through SelectionnerTag, so SelectedItem is
            // set when Valider calls this.
            return (string)((ComboBoxItem)combo.SelectedItem).Tag;
        }

        private void bt_Valider_Click(object sender, RoutedEventArgs e)
        {
            if (_machine.Manager is StampElecManager stampElec)
            {
                Parametres.Reglages["optionMolette"] = TagSelectionne(cb_OptionMolette);
                Parametres.Reglages["orientation"] = TagSelectionne(cb_Orientation);
                Parametres.Reglages["intensite"] = TagSelectionne(cb_Intensite);
                // An indeterminate check box (IsChecked null) is saved as "false", the same as
                // unchecked.
                Parametres.Reglages["sons_Desactive"] = chk_SonsDesactive.IsChecked == true ? "true" : "false";
                Parametres.Reglages["son_FinDeCycle"] = chk_SonFinDeCycle.IsChecked == true ? "true" : "false";
                Parametres.Reglages["sons_Base"] = chk_SonBase.IsChecked == true ? "true" : "false";
                Parametres.Reglages["sons_Piles"] = chk_SonPiles.IsChecked == true ? "true" : "false";
                Parametres.Reglages["sons_Cartouche"] = chk_SonCartouche.IsChecked == true ? "true" : "false";
                Parametres.Reglages["sons_Erreur"] = chk_SonErreur.IsChecked == true ? "true" : "false";

                // Le tampon connecté reçoit tout de suite les nouveaux réglages.
                stampElec.AppliquerReglages();
            }

            if (_machine.Manager is HD2Manager)
            {
                // Only this type's keys are written. Text is trimmed, so "  abc " is stored as
                // "abc", and a blank box stores an empty string.
                Parametres.Reglages["msg_defaut"] = tb_MessageDefaut.Text.Trim();
                Parametres.Reglages["img_defaut"] = tb_ImageDynamique.Text.Trim();
            }

            // Parametres est l'objet de la MachineConfig enregistrée (App.RechargerMachines).
            AppConfig.Save();
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = true;
        }

        private void bt_Annuler_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The left-button test is required because DragMove works only while the left button
            // is down.
            if (e.ChangedButton == MouseButton.Left) this.DragMove();
        }
    }
}
