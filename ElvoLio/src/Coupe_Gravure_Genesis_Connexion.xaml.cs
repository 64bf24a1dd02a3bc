/*
 * Pushes edits from the properties panel onto the element held in gridFocus. For codes, RFID tags
 * and date texts, each handler finds the sibling image or text box inside gridFocus and looks up
 * its association object through the matching manager. It then writes the edited value into that
 * object and, for some properties, calls a redraw routine. The engraving toggles for contour, fill
 * and sweep are kept exclusive: turning sweep on clears contour and fill, and turning contour or
 * fill on clears sweep. While clearing, isUpdatingUI is set so that any handler raised by the
 * cleared checkbox returns early; several handlers also stop when bloquerModif is set.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElvoLio.Settings;
using ElvoLio.Controleur.Indispensable;

namespace ElvoLio
{
    public partial class W_Principal : Window
    {
        // --- COMBOBOX CODES ---
        private void cb_DimensionCode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item's Tag carries the dimension value; an item without a Tag yields an
            // empty string, which is still written to the association.
            if (cb_DimensionCode.SelectedItem is ComboBoxItem selectedItem && cb_DimensionCode != null)
            {
                string dimension = selectedItem.Tag?.ToString() ?? "";

                if (gridFocus == null) return;

                var imgCode = UI.Controles.Elements.Element_Code.FindSiblingCode(gridFocus);
                // Only sibling images whose name starts with "Code" are treated as barcode
                // elements; anything else leaves the association untouched.
                if (imgCode == null || !imgCode.Name.StartsWith("Code")) return;

                var association = UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(imgCode);
                
                if (association != null)
                {
                    association.Dimension = dimension;
                    // On pousse la modif pour être sûr d'un re-rendu immédiat de l'image
                    UI.Controles.Elements.Element_Code.ModifierCode(gridFocus, association, !bloquerModif);
                    // After the dimension change has been pushed and the code redrawn, the
                    // displayed grid size is refreshed.
                    ActualiserAffichageTailleGrid();
                }
            }
        }
        
        /// <summary>
        /// Checks only length and digit content per format, with no check-digit validation. For
        /// example, "Ean13" accepts "590123412345" (12 digits) but rejects 11 digits or any letter,
        /// and "Pharmacode" accepts "3" but rejects "2" and "131071". Empty or whitespace content
        /// is always rejected, while unlisted formats are always accepted.
        /// </summary>
        private bool EstContenuCodeValidePourApercuDirect(string format, string contenu)
        {
            if (string.IsNullOrWhiteSpace(contenu)) return false;
            
            // On vérifie juste le nombre de caractères et s'il s'agit de chiffres
            return format switch
            {
                "Ean13" => (contenu.Length == 12 || contenu.Length == 13) && contenu.All(char.IsDigit),
                "Ean8" => (contenu.Length == 7 || contenu.Length == 8) && contenu.All(char.IsDigit),
                "UpcA" => (contenu.Length == 11 || contenu.Length == 12) && contenu.All(char.IsDigit),
                "UpcE" => contenu.Length >= 6 && contenu.Length <= 8 && contenu.All(char.IsDigit),
                "Itf14" => (contenu.Length == 13 || contenu.Length == 14) && contenu.All(char.IsDigit),
                "MSI" => contenu.All(char.IsDigit),
                "Pharmacode" => int.TryParse(contenu, out int val) && val >= 3 && val <= 131070,
                _ => true 
            };
        }
        /// <summary>
        /// One text box serves both codes and RFID tags. A "Code" sibling takes priority, so the
        /// RFID branch runs only when no code image matches.
        /// </summary>
        private void tb_Donnees_Code_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null) return;

            var imgCode = UI.Controles.Elements.Element_Code.FindSiblingCode(gridFocus);
            var imgRfid = UI.Controles.Elements.Element_Rfid.FindSiblingRfid(gridFocus);

            // --- CODES ---
            if (imgCode != null && imgCode.Name.StartsWith("Code"))
            {
                var association = UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(imgCode);
                // Writing only when the text differs avoids a redraw when the content is already
                // current.
                if (association != null && association.Contenu != tb_Donnees_Code.Text)
                {
                    association.Contenu = tb_Donnees_Code.Text;
                    // The third argument is passed as false here, whereas the dimension handler
                    // passes !bloquerModif.
                    UI.Controles.Elements.Element_Code.ModifierCode(gridFocus, association, false);
                }
            }
            // --- RFID ---
            else if (imgRfid != null && imgRfid.Name.StartsWith("Rfid"))
            {
                var association = Controleur.Variables.AssociationManagerRfid.FindAssociationByRfid(imgRfid);
                if (association != null && association.Contenu != tb_Donnees_Code.Text)
                {
                    // This branch stores the RFID content only and calls no RFID redraw, unlike
                    // tb_Donnees_Rfid_TextChanged.
                    association.Contenu = tb_Donnees_Code.Text;
                }
            }
        }
        
        private void ActualiserVisuelSecuriteRfid(bool estVerrouille)
        {
            if (bt_VerrouillerRfid == null || gr_MdpRfid == null) return;

            // SetResourceReference links the background to the named resource, so it follows later
            // changes to that resource instead of copying the current brush.
            bt_VerrouillerRfid.SetResourceReference(Control.BackgroundProperty,
                estVerrouille ? "Couleur_Bleu_Clair" : "Couleur_Back_TextBox");
            // The password fields are shown only while the lock is active.
            gr_MdpRfid.Visibility = estVerrouille ? Visibility.Visible : Visibility.Collapsed;
        }

        public void bt_VerrouillerRfid_Click(object sender, RoutedEventArgs e)
        {
            // Only the checkbox is toggled here, and the lock state is applied by the checkbox
            // handler. With a bool? property, !null stays null, so a null state does not change.
            cb_VerrouillerRfid.IsChecked = !cb_VerrouillerRfid.IsChecked;
        }

        public void cb_VerrouillerRfid_Checked(object sender, RoutedEventArgs e)
        {
            // With bloquerModif set, neither the button look nor the association is updated.
            if (gridFocus == null || bloquerModif) return;

            // An indeterminate checkbox counts as unlocked.
            bool estVerrouille = cb_VerrouillerRfid.IsChecked ?? false;
            ActualiserVisuelSecuriteRfid(estVerrouille);

            var imgRfid = UI.Controles.Elements.Element_Rfid.FindSiblingRfid(gridFocus);
            if (imgRfid != null)
            {
                var association = Controleur.Variables.AssociationManagerRfid.FindAssociationByRfid(imgRfid);
                if (association != null)
                {
                    association.VerrouillerPuce = estVerrouille;
                }
            }
        }
        
        public void tb_Mdp_Rfid_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null || bloquerModif) return;

            var imgRfid = UI.Controles.Elements.Element_Rfid.FindSiblingRfid(gridFocus);
            if (imgRfid != null)
            {
                var association = Controleur.Variables.AssociationManagerRfid.FindAssociationByRfid(imgRfid);
                if (association != null)
                {
                    // Uppercases the text and keeps only hex characters; for example, "ab-12"
                    // becomes "AB12".
                    string cleanHex = System.Text.RegularExpressions.Regex.Replace(tb_Mdp_Rfid.Text.ToUpper(), "[^0-9A-F]", "");
                    
                    // On complète à 8 caractères avec des zéros
                    association.MotDePasseHex = cleanHex.PadRight(8, '0');
                }
            }
        }

        public void tb_Essais_Rfid_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null || bloquerModif) return;

            var imgRfid = UI.Controles.Elements.Element_Rfid.FindSiblingRfid(gridFocus);
            // Text that does not parse as an integer is ignored, so the stored attempt count keeps
            // its previous value.
            if (imgRfid != null && int.TryParse(tb_Essais_Rfid.Text, out int essais))
            {
                var association = Controleur.Variables.AssociationManagerRfid.FindAssociationByRfid(imgRfid);
                if (association != null)
                {
                    // Out-of-range counts are clamped rather than rejected; for example, 0 is
                    // stored as 1 and 25 is stored as 10.
                    association.NbEssais = Math.Clamp(essais, 1, 10); // Sécurité logicielle
                }
            }
        }

        public void tb_Donnees_Rfid_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null || bloquerModif) return;

            var imgRfid = UI.Controles.Elements.Element_Rfid.FindSiblingRfid(gridFocus);
            if (imgRfid == null) return;

            var association = Controleur.Variables.AssociationManagerRfid.FindAssociationByRfid(imgRfid);
            // Comparing first avoids redrawing the RFID visual when nothing changed.
            if (association != null && association.Contenu != tb_Donnees_Rfid.Text)
            {
                association.Contenu = tb_Donnees_Rfid.Text;
                // On force le rafraîchissement visuel
                UI.Controles.Elements.Element_Rfid.MettreAJourVisuelRfid(imgRfid);
            }
        }
        public void cb_TypeMemoireRfid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridFocus == null || bloquerModif) return;

            var imgRfid = UI.Controles.Elements.Element_Rfid.FindSiblingRfid(gridFocus);
            if (imgRfid == null) return;

            // Items without a Tag are ignored, because the Tag is the chip-type value stored in
            // TypePuce.
            if (cb_TypeMemoireRfid.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                var association = Controleur.Variables.AssociationManagerRfid.FindAssociationByRfid(imgRfid);
                if (association != null)
                {
                    association.TypePuce = item.Tag.ToString();

                    // Rafraîchit le visuel avec le nouveau type de puce
                    UI.Controles.Elements.Element_Rfid.MettreAJourVisuelRfid(imgRfid);
                }
            }
        }

        private void cb_FormatDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridFocus == null) return;
            // SelectedIndex -1 occurs when the selection is cleared; in that case the format box
            // is left as is.
            if (cb_FormatDate.SelectedIndex != -1)
            {
                if (cb_FormatDate.SelectedItem is ComboBoxItem selectedItem)
                {
                    // Setting Text raises TextChanged on the format box, so the date association
                    // is updated by tb_FormatDateModif_TextChanged rather than here.
                    tb_FormatDateModif.Text = selectedItem.Tag.ToString();
                }
            }
        }

        private void tb_FormatDateModif_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null) return;
            
            // An empty format is ignored, leaving the previous format on the association.
            if (string.IsNullOrEmpty(tb_FormatDateModif.Text)) return;

            try
            {
                // A trial format of the current time is used as validation and the result is
                // discarded. A pattern that throws FormatException jumps to the catch block before
                // the association is touched.
                DateTime.Now.ToString(tb_FormatDateModif.Text);
                
                TextBox? tbCible = UI.Controles.Elements.Element_Texte.FindSiblingTextBox(gridFocus);
                if (tbCible == null) return;

                var association = UI.Controles.Elements.AssociationDate.FindAssociation(tbCible);
                if (association == null) return;

                association.DateFormat = tb_FormatDateModif.Text;
    
                UI.Controles.Elements.AssociationDate.mettreAJourDate(tbCible, false);
            }
            catch (FormatException)
            {
                // An invalid format is only traced, and the text keeps showing the last valid
                // format's output.
                Trace.WriteLine("Format invalide");
            }
        }

        private void cl_Date_Texte_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridFocus == null) return;
            // Each selected date overwrites DateSave in turn, so with several dates selected the
            // last one processed is the one kept.
            if (cl_Date_Texte.SelectedDates.Count > 0)
            {
                foreach (DateTime date in cl_Date_Texte.SelectedDates)
                {
                    TextBox? tbCible = UI.Controles.Elements.Element_Texte.FindSiblingTextBox(gridFocus);
                    if (tbCible == null) return;

                    var association = UI.Controles.Elements.AssociationDate.FindAssociation(tbCible);
                    if (association == null) return;
                    
                    // While automatic dating is on, a manual pick is refused with a warning and
                    // nothing is stored. This check sits inside the loop, after the target
                    // lookups.
                    if (cb_DateAutomatique.IsChecked == true)
                    {
                        UI.Pages.W_MessageBox.AfficherMessageBox(
                            _lang.GetFromPage("MessageBox", "titre_3"),
                            _lang.GetFromPage("Message_Info_Calendrier", "date_auto_actif"),
                            "attention"
                        );
                        return;
                    }
                    // Picking today stores the current time, keeping the time of day, while any
                    // other day is stored exactly as the calendar supplies it.
                    if (date.Date == DateTime.Now.Date)
                    {
                        association.DateSave = DateTime.Now;
                    }
                    else
                    {
                        association.DateSave = date;
                    }
                
                    UI.Controles.Elements.AssociationDate.mettreAJourDate(tbCible, false);
                }
            }
        }

        /// <summary>
        /// Syncs the button colour with the checkbox before checking gridFocus, so the button look
        /// updates even when no element is focused. The flag is then stored on the focused text's
        /// date association.
        /// </summary>
        private void getDateAutomatique()
        {
            bool isDateAuto = false;
            if (cb_DateAutomatique.IsChecked == true)
            {
                bt_DateAutomatique.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
                isDateAuto = true;
            }
            else
            {
                bt_DateAutomatique.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
            }
            
            if (gridFocus == null) return;
            TextBox? tbCible = UI.Controles.Elements.Element_Texte.FindSiblingTextBox(gridFocus);
            if (tbCible == null) return;

            var association = UI.Controles.Elements.AssociationDate.FindAssociation(tbCible);
            if (association == null) return;
    
            association.DateAjourAutomatique = isDateAuto;
            // Switching automatic dating on resets the stored date to now; switching it off keeps
            // the last stored date.
            if (isDateAuto) association.DateSave = DateTime.Now;
    
            UI.Controles.Elements.AssociationDate.mettreAJourDate(tbCible, false);
        }
        private void bt_DateAutomatique_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked in code does not raise the checkbox's Click event, so
            // getDateAutomatique is called explicitly below. A null state goes to true.
            if (cb_DateAutomatique.IsChecked == true)
            {
                cb_DateAutomatique.IsChecked = false;
            }
            else
            {
                cb_DateAutomatique.IsChecked = true;
            }
            getDateAutomatique();
        }

        private void cb_DateAutomatique_Click(object sender, RoutedEventArgs e)
        {
            // A direct click on the checkbox has already toggled it, so only the apply step is
            // needed.
            getDateAutomatique();
        }
        
        private void bt_Variable_Click(object sender, RoutedEventArgs e)
        {
            // Opening requires a focused element, the user permission "Princ_AjouterVariables" and
            // the "Variables" feature; if any one is missing, the click does nothing.
            if (gridFocus == null || !UtilisateurManager.PeutFaire("Princ_AjouterVariables") || !Control_Utils.FonctionnaliteAutorisee("Variables")) return;
            
            // The window is built from a factory lambda that captures the current gridFocus.
            UI.Gestion.Gestion_Fenetre.OuvrirOuActiver<UI.Pages.W_Variable>(() => new UI.Pages.W_Variable(gridFocus));
        }
        private void rb_Onglet_Modif_Click(object sender, RoutedEventArgs e)
        {
            if (sp_Contenu_Source == null || sp_Contenu_Coupe == null || sp_Contenu_Gravure == null) return;
        
            // Est-ce machine de coupe
            var defCoupe = ActiveMachine != null ? Controleur.Machines.MachineFactory.ObtenirDefinition(ActiveMachine.Nom) : null;
            // A machine counts as a cutter when its type contains "Traceur" in any case (for
            // example "traceur vinyle") or when its catalogue definition category is exactly
            // "Traceur".
            bool estMachineCoupe = ActiveMachine != null && 
                                   ((ActiveMachine.TypeMachine != null && ActiveMachine.TypeMachine.Contains("Traceur", StringComparison.OrdinalIgnoreCase)) || 
                                    (defCoupe?.Categorie == "Traceur"));
        
            // Est-ce machine de gravure ?
            var defGrav = ActiveMachine != null ? Controleur.Machines.MachineFactory.ObtenirDefinition(ActiveMachine.Nom) : null;
            // The engraving panel also shows in machineless mode when the configured machine is
            // "MPX", even if ActiveMachine is null.
            bool afficherOngletGravure = 
                (ActiveMachine != null && ((ActiveMachine.TypeMachine != null && ActiveMachine.TypeMachine.Contains("Gravure", StringComparison.OrdinalIgnoreCase))
                                           || (defGrav?.Categorie == "Gravure")))
                || (UI.Pages.W_ActiverLicence.EstModeSansMachine && Settings.AppConfig.Current.Ouvert.MachineSelect == "MPX");
            
            // On the properties tab, the cut and engrave panels are shown independently, so both
            // can appear at once. Any other tab shows only the source panel.
            if (rb_Onglet_Proprietes.IsChecked == true)
            {
                sp_Contenu_Source.Visibility = Visibility.Collapsed;
                sp_Contenu_Coupe.Visibility = estMachineCoupe ? Visibility.Visible : Visibility.Collapsed;
                sp_Contenu_Gravure.Visibility = afficherOngletGravure ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                sp_Contenu_Coupe.Visibility = Visibility.Collapsed;
                sp_Contenu_Gravure.Visibility = Visibility.Collapsed;
                sp_Contenu_Source.Visibility = Visibility.Visible;
            }
        }
        
        private void ActualiserVisuelBoutonContourGravure(bool estActif)
        {
            if (bt_ContourGravure == null) return;
            bt_ContourGravure.SetResourceReference(Control.BackgroundProperty,
                estActif ? "Couleur_Bleu_Clair" : "Couleur_Back_TextBox");
        }

        private void ActualiserVisuelBoutonRemplirGravure(bool estActif)
        {
            if (bt_RemplirGravure == null || gr_EspacementGravure == null) return;
            bt_RemplirGravure.SetResourceReference(Control.BackgroundProperty,
                estActif ? "Couleur_Bleu_Clair" : "Couleur_Back_TextBox");
            // The spacing setting only applies to filling, so it is disabled and dimmed to half
            // opacity while fill is off.
            gr_EspacementGravure.IsEnabled = estActif;
            gr_EspacementGravure.Opacity = estActif ? 1.0 : 0.5;
        }

        public void bt_ContourGravure_Click(object sender, RoutedEventArgs e)
        {
            cb_ContourGravure.IsChecked = !cb_ContourGravure.IsChecked;
        }

        public void cb_ContourGravure_Checked(object sender, RoutedEventArgs e)
        {
            // Events raised while dragging or during programmatic updates are ignored, so neither
            // the button look nor the settings change.
            if (gridFocus == null || isDraggingMove || isUpdatingUI) return;
            bool estActif = cb_ContourGravure.IsChecked ?? false;
            ActualiserVisuelBoutonContourGravure(estActif);
            // Contour and sweep cannot both be on. Turning contour on clears sweep in the
            // checkbox, on the button and on every selected element, while turning contour off
            // leaves sweep alone.
            if (estActif && (cb_BalayageGravure?.IsChecked ?? false))
            {
                isUpdatingUI = true;
                cb_BalayageGravure!.IsChecked = false;
                ActualiserVisuelBoutonBalayageGravure(false);
                ForcerProprieteCoupeSurSelection(g => g.GraverBalayage = false);
                isUpdatingUI = false;
            }
            // Passes a getter, a setter and the new value, so AppliquerModificationCoupe can read
            // and write this one property on the selected elements.
            AppliquerModificationCoupe(g => g.GraverContour, (g, v) => g.GraverContour = v, estActif);
        }

        public void bt_RemplirGravure_Click(object sender, RoutedEventArgs e)
        {
            cb_RemplirGravure.IsChecked = !cb_RemplirGravure.IsChecked;
        }

        public void cb_RemplirGravure_Checked(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null || isDraggingMove || isUpdatingUI) return;
            bool estActif = cb_RemplirGravure.IsChecked ?? false;
            ActualiserVisuelBoutonRemplirGravure(estActif);
            // Same exclusion as for contour: turning fill on clears sweep.
            if (estActif && (cb_BalayageGravure?.IsChecked ?? false))
            {
                isUpdatingUI = true;
                cb_BalayageGravure!.IsChecked = false;
                ActualiserVisuelBoutonBalayageGravure(false);
                ForcerProprieteCoupeSurSelection(g => g.GraverBalayage = false);
                isUpdatingUI = false;
            }
            AppliquerModificationCoupe(g => g.RemplirGravure, (g, v) => g.RemplirGravure = v, estActif);
        }

        private void ActualiserVisuelBoutonBalayageGravure(bool estActif)
        {
            if (bt_BalayageGravure == null) return;
            bt_BalayageGravure.SetResourceReference(Control.BackgroundProperty,
                estActif ? "Couleur_Bleu_Clair" : "Couleur_Back_TextBox");
            // Sweep disables the XY speed setting and restores it when sweep is turned off.
            if (gr_VitesseXY_Gravure != null)
            {
                gr_VitesseXY_Gravure.IsEnabled = !estActif;
                gr_VitesseXY_Gravure.Opacity = estActif ? 0.5 : 1.0;
            }
        }

        public void bt_BalayageGravure_Click(object sender, RoutedEventArgs e)
        {
            cb_BalayageGravure.IsChecked = !cb_BalayageGravure.IsChecked;
        }

        public void cb_BalayageGravure_Checked(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null || isDraggingMove || isUpdatingUI) return;
            bool estActif = cb_BalayageGravure.IsChecked ?? false;
            ActualiserVisuelBoutonBalayageGravure(estActif);
            // Sweep excludes both other modes. For example, with contour and fill both on, turning
            // sweep on leaves contour false, fill false and sweep true on every selected element.
            if (estActif)
            {
                isUpdatingUI = true;
                cb_ContourGravure!.IsChecked = false;
                ActualiserVisuelBoutonContourGravure(false);
                cb_RemplirGravure!.IsChecked = false;
                ActualiserVisuelBoutonRemplirGravure(false);
                ForcerProprieteCoupeSurSelection(g => { g.GraverContour = false; g.RemplirGravure = false; });
                isUpdatingUI = false;
            }
            AppliquerModificationCoupe(g => g.GraverBalayage, (g, v) => g.GraverBalayage = v, estActif);
        }

        /// <summary>Si la sélection est un groupe, applique l'action à chacun de ses enfants ; sinon à la sélection seule.</summary>
        private void ForcerProprieteCoupeSurSelection(Action<Controleur.Variables.AssociationCoupe> action)
        {
            if (gridFocus == null) return;
            // "gridTempSelect" is the temporary multi-selection container. Its child grids are
            // processed one by one, skipping the "br_Contour" and "SelectionBox" helpers, which
            // are not elements.
            if (gridFocus.Name == "gridTempSelect")
            {
                foreach (var child in gridFocus.Children.OfType<Grid>().Where(g => g.Name != "br_Contour" && g.Name != "SelectionBox"))
                    action(Controleur.Variables.AssociationCoupe.GetOuCreer(child));
            }
            else
            {
                action(Controleur.Variables.AssociationCoupe.GetOuCreer(gridFocus));
            }
        }

        public void tb_EspacementGravure_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only values that TryLireDouble accepts within 0.01 to 10 are applied; other text
            // leaves the spacing unchanged.
            if (TryLireDouble(tb_EspacementGravure.Text, 0.01, 10.0, out double v))
                AppliquerModificationCoupe(g => g.EspacementRemplissageMm, (g, val) => g.EspacementRemplissageMm = val, v);
        }

        public void tb_ProfondeurGravure_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Depth is applied only when TryLireDouble accepts it within 0.01 to 50.
            if (TryLireDouble(tb_ProfondeurGravure.Text, 0.01, 50.0, out double v))
                AppliquerModificationCoupe(g => g.ProfondeurGravureMm, (g, val) => g.ProfondeurGravureMm = val, v);
        }

        public void tb_PalierGravure_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The step-down value is applied only when TryLireDouble accepts it within 0.01 to 50.
            if (TryLireDouble(tb_PalierGravure.Text, 0.01, 50.0, out double v))
                AppliquerModificationCoupe(g => g.PalierDescenteMm, (g, val) => g.PalierDescenteMm = val, v);
        }

        public void tb_RemonteeGravure_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 0 est une valeur valide (pas de remontée entre paliers)
            if (TryLireDouble(tb_RemonteeGravure.Text, 0.0, 50.0, out double v))
                AppliquerModificationCoupe(g => g.HauteurRemonteeMm, (g, val) => g.HauteurRemonteeMm = val, v);
        }

        public void tb_VitesseDescenteGravure_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Plunge speed is applied only when TryLireDouble accepts it within 0.1 to 100; any
            // other text leaves the stored speed unchanged.
            if (TryLireDouble(tb_VitesseDescenteGravure.Text, 0.1, 100.0, out double v))
                AppliquerModificationCoupe(g => g.VitesseDescenteMmS, (g, val) => g.VitesseDescenteMmS = val, v);
        }
    }
}
