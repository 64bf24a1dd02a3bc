/*
 * Serves the main window's modification tab. It builds suggestion lists for the association
 * dropdowns and clears or resynchronises those dropdowns. It also pushes typed text from
 * direct-list text boxes into their associations and adds days to a formatted date, with an
 * optional weekend warning. The last methods collapse every section of the modification panel and
 * detach or reattach the panel's change handlers. Desactiver and Reactiver are meant to bracket
 * code that fills the controls, so that filling them does not fire the handlers as if the user had
 * edited a value.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace ElvoLio
{
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps non-blank texts of the given column that contain the search anywhere, ignoring
        /// case, then removes exact duplicates. The duplicate check is case-sensitive, so "Abc" and
        /// "abc" both stay. Sorting on the TryParse result puts non-numeric texts (false) before
        /// numeric ones (true). Numbers then sort by value, and non-numeric texts sort
        /// alphabetically. Example: "B", "10", "abc", "2" becomes "abc", "B", "2", "10". At most 50
        /// results are returned; an empty search matches every non-blank text of the column.
        /// </summary>
        public List<string> RechercheDansLigneAssoc(int colonneIndex, string recherche, IEnumerable<AssociationManagerListe.LigneAssoc> ligneAssocs)
        {
            return ligneAssocs
                .Where(l => l.ColonneIndex == colonneIndex
                         && !string.IsNullOrWhiteSpace(l.Texte)
                         && l.Texte.IndexOf(recherche, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(l => l.Texte)
                .Distinct()
                .OrderBy(v => double.TryParse(v, out _))
                .ThenBy(v => double.TryParse(v, out var d) ? d : double.MaxValue)
                .ThenBy(v => v, StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToList();
        }
        /// <summary>
        /// Same filtering, ordering and 50-item cap as RechercheDansLigneAssoc, but only texts that
        /// begin with the search match, still ignoring case. An empty search matches every
        /// non-blank text.
        /// </summary>
        public List<string> RechercheDansLigneAssocStart(int colonneIndex, string recherche, IEnumerable<AssociationManagerListe.LigneAssoc> ligneAssocs)
        {
            return ligneAssocs
                .Where(l => l.ColonneIndex == colonneIndex
                         && !string.IsNullOrWhiteSpace(l.Texte)
                         && l.Texte.StartsWith(recherche, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Texte)
                .Distinct()
                .OrderBy(v => double.TryParse(v, out _))
                .ThenBy(v => double.TryParse(v, out var d) ? d : double.MaxValue)
                .ThenBy(v => v, StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToList();
        }
        /// <summary>
        /// Nettoyer toutes les associations / état.
        /// </summary>
        public void getClearLesListeDeroulante()
        {
            // Empties the three association collections, dropping what the dropdowns were built
            // from, including the remaining choices.
            AssociationManagerListe.AssociationsColonnePosition.Clear();
            AssociationManagerColonne.AssociationsListeEtColonne.Clear();
            AssociationChoixRestantListe.AssociationsChoixRestantListe.Clear();

            // Disables and collapses the dropdown border so the user cannot interact with
            // dropdowns that no longer have data behind them.
            br_Liste_Deroulante.IsEnabled = false;
            br_Liste_Deroulante.Visibility = Visibility.Collapsed;

            // The null-conditional operator lets this run even when st_Parent_Liste is not
            // available.
            st_Parent_Liste?.Children.Clear();
        }

        /// <summary>
        ///  Bouton Actualiser
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void bt_syncro_Click(object sender, RoutedEventArgs e)
        {
        
            // Clearing comes first so the synchronisation starts from empty collections and an
            // empty panel rather than adding to the previous ones.
            getClearLesListeDeroulante();
            SynchroniserListesDeroulantes();

        }

        /// <summary>
        /// For every direct-list association whose name matches this text box, stores the typed
        /// text as the displayed value and refreshes the linked variable. Each update is awaited in
        /// turn. Because the handler is async void, an exception from the update is not returned to
        /// any caller.
        /// </summary>
        private async void TextBoxListeDirecte_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (textBox.Text != null)
            {
                foreach (AssociationManager.AssociationListeDirecte assoc in AssociationManager.AssociationByListeDirecte)
                {
                    // Removing the space maps an association name such as "Liste 3" to a control
                    // name such as "Liste3", since XAML names cannot contain spaces.
                    if (assoc.ListeDirecte.Replace("Liste ", "Liste") == textBox.Name)
                    {
                        assoc.ValeurAfficher = textBox.Text;

                        await AssociationManager.getMettreAJourVariable(assoc.Element);
                    }
                }
            }
        }
        private void ComboBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Parses the date strictly with the given format and the invariant culture, then adds
        /// nbJour days; a negative count moves backwards. If parsing fails, no warning is shown and
        /// the empty string is returned. The result is written back in the same format, so the
        /// output layout matches the input.
        /// </summary>
        public async Task<string> AjouterJoursALaDate(string date, int nbJour, string format)
        {
            string dateAjout = "";

            if (DateTime.TryParseExact(date, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
            {
                DateTime newDate = dt.AddDays(nbJour);
                // ToString(format) with no provider uses the current culture, while parsing used
                // the invariant culture.
                dateAjout = newDate.ToString(format);

                // The weekend check only runs when the dateWeekend alert setting is on. For
                // example, a Friday plus one day lands on a Saturday and raises the warning.
                if (AppConfig.Current.Alerte.dateWeekend)
                {
                    if (newDate.DayOfWeek == DayOfWeek.Saturday || newDate.DayOfWeek == DayOfWeek.Sunday)
                    {
                        // The message is only informative: the weekend date is still returned.
                        // Missing translations fall back to empty strings.
                        W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Info_Generique", "attention") ?? "",
                                                        _lang.GetFromPage("Message_Info_Main", "17") ?? "", "attention");
                    }
                }
            }

            return dateAjout;
        }
        /// <summary>
        /// Permet de reset l'affichage sur les panels
        /// </summary>
        private void ReinitialiserPanneauModification()
        {
            br_Sep_Format.Visibility = Visibility.Collapsed;
            gr_Format_Texte.Visibility = Visibility.Collapsed;
            wp_Police.Visibility = Visibility.Collapsed;
            wp_Limite_Taille.Visibility = Visibility.Collapsed;
            wp_Bordure.Visibility = Visibility.Collapsed;
            wp_Arrondi.Visibility = Visibility.Collapsed;
            wp_Type_Code.Visibility = Visibility.Collapsed;
            wp_Format_Code.Visibility = Visibility.Collapsed;
            wp_Bouton_Format.Visibility = Visibility.Collapsed;
            wp_Espacements.Visibility = Visibility.Collapsed;

            gr_Source.Visibility = Visibility.Collapsed;
            br_Sep_Source.Visibility = Visibility.Collapsed;

            gr_MiseEnPage.Visibility = Visibility.Collapsed;
            br_Sep_MiseEnPage.Visibility = Visibility.Collapsed;
            sp_Justification.Visibility = Visibility.Collapsed;

            gr_Miroir.Visibility = Visibility.Collapsed;
            br_Sep_Miroir.Visibility = Visibility.Collapsed;

            gr_Verrouiller_Grouper.Visibility = Visibility.Collapsed;
            br_Sep_Verouiller.Visibility = Visibility.Collapsed;

            gr_Donner.Visibility = Visibility.Collapsed;
            br_Sep_Donner.Visibility = Visibility.Collapsed;

            gr_Variable.Visibility = Visibility.Collapsed;
            gr_Date.Visibility = Visibility.Collapsed;

            sp_Taille.Visibility = Visibility.Collapsed;
            bt_Gras.Visibility = Visibility.Collapsed;
            bt_Italic.Visibility = Visibility.Collapsed;
            bt_UnderLine.Visibility = Visibility.Collapsed;
            br_Sep_Grouper.Visibility = Visibility.Collapsed;
            gr_Grouper.Visibility = Visibility.Collapsed;

            wp_Courbure.Visibility = Visibility.Collapsed;
   
            gr_Rfid.Visibility = Visibility.Collapsed;
            br_Sep_Rfid.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Arrête la détections d'un changement de valeur 
        /// </summary>
        private void DesactiverEvenementsModif()
        {
            // Unsubscribes every edit handler of the panel. Removing a handler that is not
            // attached does nothing, so calling this twice is harmless. The list must mirror
            // ReactiverEvenementsModif exactly. A control present in only one of the two methods
            // either loses its handler for good or gains an extra subscription on every cycle.
            tb_Taille_H.TextChanged -= tb_Taille_H_TextChanged;
            tb_Taille_W.TextChanged -= tb_Taille_W_TextChanged;

            cb_LimiterTaille.Checked -= cb_LimiterTaille_Checked;
            tb_LimiteMax.TextChanged -= tb_LimiteMax_TextChanged;
            tb_ForceCoupe.TextChanged -= tb_ForceCoupe_TextChanged;
            tb_VitesseCoupe.TextChanged -= tb_VitesseCoupe_TextChanged;

            tb_Donnees_Rfid.TextChanged -= tb_Donnees_Rfid_TextChanged;
            cb_TypeMemoireRfid.SelectionChanged -= cb_TypeMemoireRfid_SelectionChanged;
            tb_Essais_Rfid.TextChanged -= tb_Essais_Rfid_TextChanged;
            cb_VerrouillerRfid.Checked -= cb_VerrouillerRfid_Checked;
            // Checked and Unchecked go to the same handler, so that handler serves both states of
            // the box.
            cb_VerrouillerRfid.Unchecked -= cb_VerrouillerRfid_Checked;
            tb_Mdp_Rfid.TextChanged -= tb_Mdp_Rfid_TextChanged;

            cb_ContourGravure.Checked -= cb_ContourGravure_Checked;
            cb_ContourGravure.Unchecked -= cb_ContourGravure_Checked;
            cb_RemplirGravure.Checked -= cb_RemplirGravure_Checked;
            cb_RemplirGravure.Unchecked -= cb_RemplirGravure_Checked;
            cb_BalayageGravure.Checked -= cb_BalayageGravure_Checked;
            cb_BalayageGravure.Unchecked -= cb_BalayageGravure_Checked;

            tb_EspacementGravure.TextChanged -= tb_EspacementGravure_TextChanged;
            tb_ProfondeurGravure.TextChanged -= tb_ProfondeurGravure_TextChanged;
            tb_PalierGravure.TextChanged -= tb_PalierGravure_TextChanged;
            tb_RemonteeGravure.TextChanged -= tb_RemonteeGravure_TextChanged;
            tb_VitesseDescenteGravure.TextChanged -= tb_VitesseDescenteGravure_TextChanged;
            tb_VitesseAvanceGravure.TextChanged -= tb_VitesseAvanceGravure_TextChanged;
            tb_RotationBrocheGravure.TextChanged -= tb_RotationBrocheGravure_TextChanged;

            tb_Position_X.TextChanged -= tb_Position_X_TextChanged;
            tb_Position_Y.TextChanged -= tb_Position_Y_TextChanged;

            tb_Rotation.TextChanged -= tb_Rotation_TextChanged;
            cb_ChoixFont.SelectionChanged -= cb_ChoixFont_SelectionChanged;

            tb_Espacement_Ligne.TextChanged -= tb_Espacement_Ligne_TextChanged;
            tb_Espacement_Caractere.TextChanged -= tb_Espacement_Caractere_TextChanged;
            tb_DiametreCourbure.TextChanged -= tb_DiametreCourbure_TextChanged;

            tb_Taille_Bordure.TextChanged -= tb_Taille_Bordure_TextChanged;
            tb_Arrondi.TextChanged -= tb_Arrondi_TextChanged;

            tb_Donnees_Code.TextChanged -= tb_Donnees_Code_TextChanged;
            cb_FormatCode.SelectionChanged -= cb_FormatCode_SelectionChanged;

            tb_FormatDateModif.TextChanged -= tb_FormatDateModif_TextChanged;

        }

        /// <summary>
        /// Permet l'écoute changement de valeur
        /// </summary>
        private void ReactiverEvenementsModif()
        {
            // Subscribes the edit handlers again. += does not check for duplicates, so calling
            // this twice without DesactiverEvenementsModif in between makes each handler run twice
            // per change.
            tb_Taille_H.TextChanged += tb_Taille_H_TextChanged;
            tb_Taille_W.TextChanged += tb_Taille_W_TextChanged;

            cb_LimiterTaille.Checked += cb_LimiterTaille_Checked;
            tb_LimiteMax.TextChanged += tb_LimiteMax_TextChanged;
            tb_ForceCoupe.TextChanged += tb_ForceCoupe_TextChanged;
            tb_VitesseCoupe.TextChanged += tb_VitesseCoupe_TextChanged;


            tb_Donnees_Rfid.TextChanged += tb_Donnees_Rfid_TextChanged;
            cb_TypeMemoireRfid.SelectionChanged += cb_TypeMemoireRfid_SelectionChanged;
            tb_Essais_Rfid.TextChanged += tb_Essais_Rfid_TextChanged;
            cb_VerrouillerRfid.Checked += cb_VerrouillerRfid_Checked;
            // As in the detach list, both check-box transitions are wired to one handler.
            cb_VerrouillerRfid.Unchecked += cb_VerrouillerRfid_Checked;
            tb_Mdp_Rfid.TextChanged += tb_Mdp_Rfid_TextChanged;

            cb_ContourGravure.Checked += cb_ContourGravure_Checked;
            cb_ContourGravure.Unchecked += cb_ContourGravure_Checked;
            cb_RemplirGravure.Checked += cb_RemplirGravure_Checked;
            cb_RemplirGravure.Unchecked += cb_RemplirGravure_Checked;
            cb_BalayageGravure.Checked += cb_BalayageGravure_Checked;
            cb_BalayageGravure.Unchecked += cb_BalayageGravure_Checked;

            tb_EspacementGravure.TextChanged += tb_EspacementGravure_TextChanged;
            tb_ProfondeurGravure.TextChanged += tb_ProfondeurGravure_TextChanged;
            tb_PalierGravure.TextChanged += tb_PalierGravure_TextChanged;
            tb_RemonteeGravure.TextChanged += tb_RemonteeGravure_TextChanged;
            tb_VitesseDescenteGravure.TextChanged += tb_VitesseDescenteGravure_TextChanged;
            tb_VitesseAvanceGravure.TextChanged += tb_VitesseAvanceGravure_TextChanged;
            tb_RotationBrocheGravure.TextChanged += tb_RotationBrocheGravure_TextChanged;

            tb_Position_X.TextChanged += tb_Position_X_TextChanged;
            tb_Position_Y.TextChanged += tb_Position_Y_TextChanged;


            tb_Rotation.TextChanged += tb_Rotation_TextChanged;
            cb_ChoixFont.SelectionChanged += cb_ChoixFont_SelectionChanged;

            tb_Espacement_Ligne.TextChanged += tb_Espacement_Ligne_TextChanged;
            tb_Espacement_Caractere.TextChanged += tb_Espacement_Caractere_TextChanged;
            tb_DiametreCourbure.TextChanged += tb_DiametreCourbure_TextChanged;

            tb_Taille_Bordure.TextChanged += tb_Taille_Bordure_TextChanged;
            tb_Arrondi.TextChanged += tb_Arrondi_TextChanged;

            tb_Donnees_Code.TextChanged += tb_Donnees_Code_TextChanged;
            cb_FormatCode.SelectionChanged += cb_FormatCode_SelectionChanged;

            // Last entry of the pair; it must match the final removal in DesactiverEvenementsModif
            // so the date format box is handled the same way in both methods.
            tb_FormatDateModif.TextChanged += tb_FormatDateModif_TextChanged;

        }
        
    }
}
