/*
 * Fills the element-editing side panel from the state of one canvas Grid. getOpenModification
 * records the grid as the focused element and calls DesactiverEvenementsModif before any panel
 * field is written, and ReactiverEvenementsModif after the last one. Between those calls it reads
 * the anchor, position, rotation, cut and engraving settings from association stores keyed by the
 * grid. It then shows or hides sections according to the active machine's kind. A multi-selection
 * grid named "gridTempSelect" gets a group-oriented layout and cached size tags. Any other grid is
 * walked child by child and sent to local helpers for text, shapes, images, codes, RFID and lines.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clipper2Lib;
using Microsoft.Win32;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Pages;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ElvoLio;

/// <summary>
/// Logique d'interaction pour W_Principal.xaml
/// </summary>
public partial class W_Principal : Window, INotifyPropertyChanged
{
        /// <summary>
        /// Ouvre le panneau de modification d'un grid en affichant les propriétés adaptées au type d'élément.
        /// </summary>
        /// <param name="grid">Le grid à modifier.</param>
        public void getOpenModification(Grid? grid)
        {
            // A null grid returns before gridFocus or any panel field is touched, so the previous
            // focus and panel content stay as they were.
            if (grid is null)
                return;
            // The focus is stored first, so everything after this line works on the new grid.
            gridFocus = grid;

            // Placed before the first write to a panel control and paired with
            // ReactiverEvenementsModif as the method's last call. All field assignments below
            // therefore happen between the two calls.
            DesactiverEvenementsModif();
            AnimerOuverturePanneau();
            // The lock button state depends only on whether a Bloquage association exists for this
            // grid: found means true, null means false.
            AssociationBloquage.Bloquage? trouve = AssociationBloquage.FindAssociationByBloquage(grid);
            etatBoutonBloquage(trouve is not null);

            // Canvas.GetLeft and Canvas.GetTop return NaN when the attached property was never
            // set. Such an element is treated as sitting at 0 on that axis.
            double left = double.IsNaN(Canvas.GetLeft(grid)) ? 0 : Canvas.GetLeft(grid);
            double top = double.IsNaN(Canvas.GetTop(grid)) ? 0 : Canvas.GetTop(grid);

            // Binding ancrages
            var assoc = AssociationAncrage.GetOuCreer(grid);
            // The anchor is compared as a string: its ToString() text must equal a radio button's
            // Tag text exactly.
            PointAncrage ancrage = assoc.Ancrage;
            string ancrageString = ancrage.ToString();

            // Only radio buttons in the "Ancrage" group are considered. The first one whose Tag
            // matches is checked and the loop stops. If none matches, no radio button is changed
            // here.
            foreach (RadioButton rb in Utils.FindChildren<RadioButton>(this.br_Modificaiton))
            {
                if (rb.GroupName == "Ancrage")
                {
                    if (rb.Tag?.ToString() == ancrageString)
                    {
                        rb.IsChecked = true;
                        break;
                    }
                }
            }

            // Affichage de la position
            Point pos = ObtenirCoordonneesAncrage(grid, left, top);
            // The anchor-relative point is converted from pixels to the user's unit and formatted
            // "0.##" with the invariant culture. A value of 12.345 shows as "12.35" and 10 shows
            // as "10", always with a dot as separator.
            tb_Position_X.Text = Utils.convertirPxAuFormatUtilisateur(pos.X).ToString("0.##", CultureInfo.InvariantCulture);
            tb_Position_Y.Text = Utils.convertirPxAuFormatUtilisateur(pos.Y).ToString("0.##", CultureInfo.InvariantCulture);
            // The rotation is read through Element_Texte.LireAngle for every element kind, not
            // only text.
            tb_Rotation.Text = Element_Texte.LireAngle(grid).ToString();

            // Called after the anchor, position and rotation fields are filled and before the
            // section logic. Most branches below only set sections to Visible, so whatever this
            // call leaves hidden stays hidden unless the element kind turns it on.
            ReinitialiserPanneauModification();
            // The plotter test first looks for "Traceur" anywhere in TypeMachine, ignoring case,
            // so "traceur vinyle" matches. Failing that, it requires the factory definition's
            // Categorie to equal "Traceur" exactly.
            bool isTraceur = ActiveMachine != null && ActiveMachine.TypeMachine != null && ActiveMachine.TypeMachine.Contains("Traceur", StringComparison.OrdinalIgnoreCase);
            if (!isTraceur && ActiveMachine != null)
            {
                isTraceur = MachineFactory.ObtenirDefinition(ActiveMachine.Nom)?.Categorie == "Traceur";
            }

            // The engraving test uses the same two steps with "Gravure".
            bool isGravure = ActiveMachine != null && ActiveMachine.TypeMachine != null && ActiveMachine.TypeMachine.Contains("Gravure", StringComparison.OrdinalIgnoreCase);
            if (!isGravure && ActiveMachine != null)
            {
                isGravure = MachineFactory.ObtenirDefinition(ActiveMachine.Nom)?.Categorie == "Gravure";
            }

            // In machine-less mode, engraving is also assumed when MachineSelect equals "MPX"
            // exactly. This fallback does not affect isTraceur.
            if (!isGravure && W_ActiverLicence.EstModeSansMachine)
                isGravure = AppConfig.Current.Ouvert.MachineSelect == "MPX";

            // The tab bar appears for plotters and engravers. On the properties tab, the cut
            // section shows only for a plotter and the engraving section only for an engraver;
            // both show if both tests are true. On the other tab, only the source content shows.
            if (isTraceur || isGravure)
            {
                br_Onglets_Traceur.Visibility = Visibility.Visible;
                bool estOngletProprietes = rb_Onglet_Proprietes.IsChecked ?? false;
                sp_Contenu_Source.Visibility = estOngletProprietes ? Visibility.Collapsed : Visibility.Visible;
                sp_Contenu_Coupe.Visibility = estOngletProprietes && isTraceur ? Visibility.Visible : Visibility.Collapsed;
                if (sp_Contenu_Gravure != null)
                    sp_Contenu_Gravure.Visibility = estOngletProprietes && isGravure ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Without a plotter or engraver, the Source tab is forced on and the cut content
                // is hidden. sp_Contenu_Gravure is not changed in this branch.
                br_Onglets_Traceur.Visibility = Visibility.Collapsed;
                rb_Onglet_Source.IsChecked = true;
                sp_Contenu_Coupe.Visibility = Visibility.Collapsed;
                sp_Contenu_Source.Visibility = Visibility.Visible;
            }

            // For a multi-selection, cut and engraving values are taken from the first child Grid
            // not named "br_Contour" or "SelectionBox". This falls back to the selection grid
            // itself when there is no such child, so the panel shows one element's settings for
            // the whole selection.
            var association = AssociationCoupe.GetOuCreer(grid.Name == "gridTempSelect" ? (grid.Children.OfType<Grid>().FirstOrDefault(g => g.Name != "br_Contour" && g.Name != "SelectionBox") ?? grid) : grid);
            tb_ForceCoupe.Text = association.Force.ToString(CultureInfo.InvariantCulture);
            tb_VitesseCoupe.Text = association.Vitesse.ToString(CultureInfo.InvariantCulture);

            // MPX is detected from an MpxManager manager or "MPX" in the machine name, ignoring
            // case. In machine-less mode, any MachineSelect containing "MPX" also counts; a null
            // MachineSelect is treated as empty and does not match.
            bool isMpx = (ActiveMachine != null && (ActiveMachine.Manager is MpxManager || ActiveMachine.Nom.Contains("MPX", StringComparison.OrdinalIgnoreCase))) ||
                         (W_ActiverLicence.EstModeSansMachine && (AppConfig.Current.Ouvert.MachineSelect ?? "").Contains("MPX", StringComparison.OrdinalIgnoreCase));
            // MPX machines get the scan option and lose the Z-depth section, the Z speed row and
            // the spindle rotation row. Every other machine gets the opposite.
            if (wp_BalayageGravure != null)
                wp_BalayageGravure.Visibility = isMpx ? Visibility.Visible : Visibility.Collapsed;

            if (sp_Section_Z_Gravure != null)
                sp_Section_Z_Gravure.Visibility = isMpx ? Visibility.Collapsed : Visibility.Visible;
            if (gr_VitesseZ_Gravure != null)
                gr_VitesseZ_Gravure.Visibility = isMpx ? Visibility.Collapsed : Visibility.Visible;
            if (gr_RotationBroche_Gravure != null)
                gr_RotationBroche_Gravure.Visibility = isMpx ? Visibility.Collapsed : Visibility.Visible;

            // The title comes from the "Modification" language page, with a built-in text when the
            // key is missing. On MPX, the XY speed label is uppercased.
            if (tb_Titre_Vitesses_Gravure != null)
                tb_Titre_Vitesses_Gravure.Text = isMpx ? (_lang.GetFromPage("Modification", "vitesse_xy_gravure")?.ToUpper() ?? "VITESSE DE GRAVURE (XY)") : (_lang.GetFromPage("Modification", "titre_vitesses_gravure") ?? "VITESSES BROCHE & AXES");

            if (gr_VitesseXY_Gravure != null)
            {
                // The XY speed row is disabled and drawn at half opacity only when the machine is
                // MPX and scan engraving is on for this element.
                gr_VitesseXY_Gravure.IsEnabled = !isMpx || !association.GraverBalayage;
                gr_VitesseXY_Gravure.Opacity = isMpx && association.GraverBalayage ? 0.5 : 1.0;
            }
            // Each checkbox is set from the association and then its matching visual refresh is
            // called with the same value, keeping the box and its look in step.
            cb_ContourGravure.IsChecked = association.GraverContour;
            ActualiserVisuelBoutonContourGravure(association.GraverContour);
            cb_RemplirGravure.IsChecked = association.RemplirGravure;
            ActualiserVisuelBoutonRemplirGravure(association.RemplirGravure);
            if (cb_BalayageGravure != null)
            {
                cb_BalayageGravure.IsChecked = association.GraverBalayage;
                ActualiserVisuelBoutonBalayageGravure(association.GraverBalayage);
            }
            // Distances in millimetres use "0.###": 0.12345 shows as "0.123" and 0.5 as "0.5".
            // Speeds use "0.##", and the rpm value uses the invariant default format.
            tb_EspacementGravure.Text = association.EspacementRemplissageMm.ToString("0.###", CultureInfo.InvariantCulture);
            tb_ProfondeurGravure.Text = association.ProfondeurGravureMm.ToString("0.###", CultureInfo.InvariantCulture);
            tb_PalierGravure.Text = association.PalierDescenteMm.ToString("0.###", CultureInfo.InvariantCulture);
            tb_RemonteeGravure.Text = association.HauteurRemonteeMm.ToString("0.###", CultureInfo.InvariantCulture);
            tb_VitesseDescenteGravure.Text = association.VitesseDescenteMmS.ToString("0.##", CultureInfo.InvariantCulture);
            tb_VitesseAvanceGravure.Text = association.VitesseAvanceMmS.ToString("0.##", CultureInfo.InvariantCulture);
            tb_RotationBrocheGravure.Text = association.VitesseRotationRpm.ToString(CultureInfo.InvariantCulture);

            if (grid.Name == "gridTempSelect")
            {
                // The multi-selection grid has no name-based title, so a fixed label is shown
                // along with the size, layout, lock and group sections.
                tb_Titre_Modif.Text = "Multi-sélection";
                sp_Taille.Visibility = Visibility.Visible;
                gr_MiseEnPage.Visibility = Visibility.Visible;
                br_Sep_MiseEnPage.Visibility = Visibility.Visible;
                gr_Verrouiller_Grouper.Visibility = Visibility.Visible;
                br_Sep_Verouiller.Visibility = Visibility.Visible;
                gr_Grouper.Visibility = Visibility.Visible;
                br_Sep_Grouper.Visibility = Visibility.Visible;
                // The group button is on as soon as one direct child Grid carries a group id; the
                // search stops at the first such child.
                bool aGroupe = false;
                foreach (var item in grid.Children)
                {
                    if (item is Grid g && AssociationGroupage.GetGroupeId(g) != null)
                    {
                        aGroupe = true;
                        break;
                    }
                }
                etatBoutonGroupage(aGroupe);

                // Initialisation des Tags pour le redimensionnement
                if (grid.Tag == null)
                {
                    // Tags are built only when the selection grid has none, so later openings
                    // reuse the first snapshot. UpdateLayout runs first so ActualWidth and
                    // ActualHeight reflect the current layout. A zero size is stored as 1, so the
                    // snapshot never holds 0 for the selection.
                    grid.UpdateLayout();
                    grid.Tag = new double[] { grid.ActualWidth > 0 ? grid.ActualWidth : 1, grid.ActualHeight > 0 ? grid.ActualHeight : 1 };
                    foreach (var child in grid.Children)
                    {
                        if (child is Grid childGrid)
                        {
                            double cw = double.IsNaN(childGrid.Width) ? childGrid.ActualWidth : childGrid.Width;
                            double ch = double.IsNaN(childGrid.Height) ? childGrid.ActualHeight : childGrid.Height;
                            // Each child Grid stores [width, height, margin left, margin top]. An
                            // explicit Width or Height wins over the measured one, so a child 80
                            // wide with Margin.Left 20 stores 80 and 20.
                            childGrid.Tag = new double[] { cw, ch, childGrid.Margin.Left, childGrid.Margin.Top };
                        }
                    }
                }

                // The displayed size prefers an explicit Width or Height and falls back to the
                // measured size when it is NaN (auto).
                double tw = double.IsNaN(grid.Width) ? grid.ActualWidth : grid.Width;
                double th = double.IsNaN(grid.Height) ? grid.ActualHeight : grid.Height;
                tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(tw).ToString("0.##", CultureInfo.InvariantCulture);
                tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(th).ToString("0.##", CultureInfo.InvariantCulture);
            }
            else
            {
                // Si l'élément est maintenant groupé (le prop groupeId existe)
                if (AssociationGroupage.GetGroupeId(grid) != null)
                {
                    // A grouped single element gets the lock/group row and the group section, with
                    // the group button shown as on.
                    gr_Verrouiller_Grouper.Visibility = Visibility.Visible;
                    gr_Grouper.Visibility = Visibility.Visible;
                    br_Sep_Grouper.Visibility = Visibility.Visible;
                    etatBoutonGroupage(true);
                }

                // Size and mirror sections are shown for every single element, whatever its
                // children are.
                sp_Taille.Visibility = Visibility.Visible;
                gr_Miroir.Visibility = Visibility.Visible;
                br_Sep_Miroir.Visibility = Visibility.Visible;
                // Every remaining child is processed in order. Each named child overwrites the
                // title, so the last named child decides it; "Texte_1" shows as "Texte 1".
                foreach (var enfant in grid.Children)
                {
                    // A Rectangle is skipped only when the same grid also holds a TextBox. In a
                    // grid without text, a Rectangle reaches the shape handler.
                    if (enfant is Rectangle && grid.Children.OfType<TextBox>().Any()) // ignorer le rectangle du contours
                        continue;
                    if (enfant is Thumb)
                        continue;
                    if (enfant is Border borderContour && borderContour.Name == "br_Contour")
                        continue;
                    if (enfant is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                    {
                        tb_Titre_Modif.Text = fe.Name.Replace("_", " ");
                    }
                    // Called for each child that passed the three skip tests above, before the
                    // type-specific handler runs.
                    etatBoutonMiroir((FrameworkElement)enfant);


                    // These local functions are declared inside the loop and capture grid, so
                    // their association lookups use the outer grid rather than the child.
                    void ModifTexte(TextBox tb)
                    {
                        br_Sep_Format.Visibility = Visibility.Visible;
                        gr_Format_Texte.Visibility = Visibility.Visible;

                        gr_MiseEnPage.Visibility = Visibility.Visible;
                        br_Sep_MiseEnPage.Visibility = Visibility.Visible;

                        wp_Limite_Taille.Visibility = Visibility.Visible;

                        wp_Police.Visibility = Visibility.Visible;
                        wp_Bouton_Format.Visibility = Visibility.Visible;
                        bt_Gras.Visibility = Visibility.Visible;
                        bt_Italic.Visibility = Visibility.Visible;
                        bt_UnderLine.Visibility = Visibility.Visible;
                        wp_Espacements.Visibility = Visibility.Visible;

                        gr_Verrouiller_Grouper.Visibility = Visibility.Visible;
                        br_Sep_Verouiller.Visibility = Visibility.Visible;
                        sp_Justification.Visibility = Visibility.Visible;
                        // The variable section needs both the user permission and the enabled
                        // feature. When either is missing, the separator above it is collapsed
                        // instead.
                        bool permissionVariable = UtilisateurManager.PeutFaire("Princ_AjouterVariables");
                        bool fonctionnaliteVariable = Control_Utils.FonctionnaliteAutorisee("Variables");
                        if (permissionVariable && fonctionnaliteVariable)
                        {
                            gr_Variable.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            br_Sep_Verouiller.Visibility = Visibility.Collapsed;
                        }

                        etatBoutonGras(tb);
                        etatBoutonItalic(tb);
                        etatBoutonUnderline(tb);
                        getPoliceByText(tb);
                        etatBoutonAlignement(tb);
                        wp_Courbure.Visibility = Visibility.Visible;
                        // Curvature is shown as an absolute value, so a negative and a positive
                        // curvature of the same size display the same diameter.
                        var assoc = AssociationTypographie.GetOuCreer(grid!);
                        tb_DiametreCourbure.Text = Utils.convertirPxAuFormatUtilisateur(Math.Abs(assoc.Courbure)).ToString("0.##", CultureInfo.InvariantCulture);

                        tb_Espacement_Ligne.Text = Utils.convertirPxAuFormatUtilisateur(assoc.EspacementLigne).ToString("0.##", CultureInfo.InvariantCulture);

                        double cs = assoc.EspacementCaractere;
                        // A zero character spacing is written as 0 without going through the unit
                        // conversion.
                        tb_Espacement_Caractere.Text = (cs == 0 ? 0 : Utils.convertirPxAuFormatUtilisateur(cs)).ToString("0.##", CultureInfo.InvariantCulture);

                        double limiteMax = AssociationLimiteTexte.GetLargeurMax(grid);
                        // A width limit of 0 or below displays as "0". Only positive limits are
                        // converted to the user's unit.
                        tb_LimiteMax.Text = limiteMax > 0 ? Utils.convertirPxAuFormatUtilisateur(limiteMax).ToString("0.##", CultureInfo.InvariantCulture) : "0";

                        double w = double.IsNaN(grid.Width) ? grid.ActualWidth : grid.Width;
                        double h = double.IsNaN(grid.Height) ? grid.ActualHeight : grid.Height;
                        tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(w).ToString("0.##", CultureInfo.InvariantCulture);
                        tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(h).ToString("0.##", CultureInfo.InvariantCulture);
                        cb_LimiterTaille.IsChecked = AssociationLimiteTexte.GetLimite(grid);
                        getEtatLimiterTaille();
                        AssociationDate? associationDate = AssociationDate.FindAssociation(tb);
                        // A date text hides the variable section and its separator and shows the
                        // date section instead, overriding the variable choice made just above.
                        if (associationDate != null)
                        {
                            br_Sep_Donner.Visibility = Visibility.Collapsed;
                            gr_Date.Visibility = Visibility.Visible;
                            gr_Variable.Visibility = Visibility.Collapsed;
                            // The calendar handler is detached while SelectedDate is set, so
                            // loading the saved date does not run
                            // cl_Date_Texte_SelectedDatesChanged. It is attached again right
                            // after.
                            cl_Date_Texte.SelectedDatesChanged -= cl_Date_Texte_SelectedDatesChanged;
                            cl_Date_Texte.SelectedDate = associationDate.DateSave;
                            cl_Date_Texte.SelectedDatesChanged += cl_Date_Texte_SelectedDatesChanged;

                            tb_FormatDateModif.Text = associationDate.DateFormat;

                            // The format list is matched on each item's Tag text. If no Tag
                            // matches, the selection is left as it was, while the text box still
                            // shows the saved format.
                            foreach (ComboBoxItem item in cb_FormatDate.Items)
                            {
                                if (item.Tag is not null && item.Tag.ToString() == associationDate.DateFormat)
                                {
                                    cb_FormatDate.SelectedItem = item;
                                    item.IsSelected = true;
                                    break;
                                }
                            }

                            cb_DateAutomatique.IsChecked = associationDate.DateAjourAutomatique;
                            getDateAutomatique();
                        }
                    }

                    //Code Barre + QR Code
                    void ModifImage(Image img)
                    {
                        // Any image whose name contains "Code" takes this branch. It is tested
                        // before the "Rfid" prefix, so a name holding both is handled as a code.
                        if (img.Name.Contains("Code"))
                        {
                            wp_Type_Code.Visibility = Visibility.Visible;
                            br_Sep_Format.Visibility = Visibility.Visible;
                            gr_Format_Texte.Visibility = Visibility.Visible;
                            gr_Verrouiller_Grouper.Visibility = Visibility.Visible;
                            br_Sep_Verouiller.Visibility = Visibility.Visible;

                            wp_Format_Code.Visibility = Visibility.Visible;
                            wp_Bouton_Format.Visibility = Visibility.Visible;
                            gr_Donner.Visibility = Visibility.Visible;
                            br_Sep_Donner.Visibility = Visibility.Visible;

                            gr_MiseEnPage.Visibility = Visibility.Visible;
                            br_Sep_MiseEnPage.Visibility = Visibility.Visible;

                            bool permissionVariable = UtilisateurManager.PeutFaire("Princ_AjouterVariables");
                            bool fonctionnaliteVariable = Control_Utils.FonctionnaliteAutorisee("Variables");
                            if (permissionVariable && fonctionnaliteVariable)
                            {
                                gr_Variable.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                br_Sep_Donner.Visibility = Visibility.Collapsed;
                            }

                            var assoc = AssociationManagerCode.FindAssociationByCode(img);
                            if (assoc is not null)
                            {
                                tb_Donnees_Code.Text = assoc.Contenu;

                                // On araête les events pendant l'init
                                cb_DimensionCode.SelectionChanged -= cb_DimensionCode_SelectionChanged;
                                // bloquerModif is raised and the dimension handler detached while
                                // the two combo boxes are set.
                                bloquerModif = true;

                                foreach (ComboBoxItem item in cb_FormatCode.Items)
                                {
                                    if (item.Tag is not null && item.Tag.ToString() == assoc.CodeFormat)
                                    {
                                        cb_FormatCode.SelectedItem = item;
                                        // On force le remplissage pour que les items existent
                                        RemplirDimensionsCode(assoc.CodeFormat);
                                        break;
                                    }
                                }

                                // On sélectionne la dimension
                                foreach (ComboBoxItem item in cb_DimensionCode.Items)
                                {
                                    if (item.Tag is not null && item.Tag.ToString() == assoc.Dimension)
                                    {
                                        cb_DimensionCode.SelectedItem = item;
                                        item.IsSelected = true;
                                        break;
                                    }
                                }

                                // On réactive les events
                                bloquerModif = false;
                                // The handler and flag are restored only inside this block. When
                                // there is no code association, neither was changed.
                                cb_DimensionCode.SelectionChanged += cb_DimensionCode_SelectionChanged;
                            }
                            // Identique pour le QR Code qui est un carré
                            double w = double.IsNaN(img.Width) ? img.ActualWidth : img.Width;
                            double h = double.IsNaN(img.Height) ? img.ActualHeight : img.Height;
                            tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(w).ToString("0.##", CultureInfo.InvariantCulture);
                            tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(h).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                        else if (img.Name.StartsWith("Rfid"))
                        {

                            // Unlike the code branch, the RFID branch does not collapse its
                            // separator when variables are not allowed; it only leaves the
                            // variable section hidden.
                            gr_Rfid.Visibility = Visibility.Visible;
                            br_Sep_Rfid.Visibility = Visibility.Visible;
                            gr_MiseEnPage.Visibility = Visibility.Visible;
                            br_Sep_MiseEnPage.Visibility = Visibility.Visible;
                            gr_Verrouiller_Grouper.Visibility = Visibility.Visible;
                            br_Sep_Verouiller.Visibility = Visibility.Visible;
                            if (UtilisateurManager.PeutFaire("Princ_AjouterVariables") && Control_Utils.FonctionnaliteAutorisee("Variables"))
                            {
                                gr_Variable.Visibility = Visibility.Visible;
                            }

                            var assoc = AssociationManagerRfid.FindAssociationByRfid(img);
                            if (assoc is not null)
                            {
                                // bloquerModif stays raised for the whole RFID fill, including the
                                // lock visual and the memory-type selection.
                                bloquerModif = true;
                                tb_Donnees_Rfid.Text = assoc.Contenu;
                                tb_Essais_Rfid.Text = assoc.NbEssais.ToString();
                                cb_VerrouillerRfid.IsChecked = assoc.VerrouillerPuce;
                                tb_Mdp_Rfid.Text = assoc.MotDePasseHex;
                                ActualiserVisuelSecuriteRfid(assoc.VerrouillerPuce);

                                foreach (ComboBoxItem item in cb_TypeMemoireRfid.Items)
                                {
                                    if (item.Tag is not null && item.Tag.ToString() == assoc.TypePuce)
                                    {
                                        cb_TypeMemoireRfid.SelectedItem = item;
                                        item.IsSelected = true;
                                        break;
                                    }
                                }
                                bloquerModif = false;
                            }
                            // Pour le RFID, l'image est carrée
                            double w = double.IsNaN(img.Width) ? img.ActualWidth : img.Width;
                            double h = double.IsNaN(img.Height) ? img.ActualHeight : img.Height;
                            tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(w).ToString("0.##", CultureInfo.InvariantCulture);
                            tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(h).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                        else // Donc c'est une image
                        {
                            // For a plain image, the source button shows whatever object is stored
                            // in the image's Tag.
                            br_Sep_Source.Visibility = Visibility.Visible;
                            gr_Source.Visibility = Visibility.Visible;

                            gr_MiseEnPage.Visibility = Visibility.Visible;
                            br_Sep_MiseEnPage.Visibility = Visibility.Visible;
                            gr_Verrouiller_Grouper.Visibility = Visibility.Visible;
                            bt_Source.Content = img.Tag;
                            double w = double.IsNaN(img.Width) ? img.ActualWidth : img.Width;
                            double h = double.IsNaN(img.Height) ? img.ActualHeight : img.Height;
                            tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(w).ToString("0.##", CultureInfo.InvariantCulture);
                            tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(h).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                    }

                    //Ligne
                    void ModifLigne(Line line)
                    {
                        br_Sep_Format.Visibility = Visibility.Visible;
                        gr_Format_Texte.Visibility = Visibility.Visible;

                        gr_MiseEnPage.Visibility = Visibility.Visible;
                        br_Sep_MiseEnPage.Visibility = Visibility.Visible;

                        wp_Bouton_Format.Visibility = Visibility.Visible;
                        gr_Verrouiller_Grouper.Visibility = Visibility.Visible;

                        // For a line, the width field shows X2 and the height field shows the
                        // stroke thickness. A line with X2 = 200 and thickness 3 fills those two
                        // values before conversion.
                        tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(line.X2).ToString("0.##", CultureInfo.InvariantCulture);
                        tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(line.StrokeThickness).ToString("0.##", CultureInfo.InvariantCulture);
                    }

                    void ModifShape(Shape shape)
                    {
                        wp_Bordure.Visibility = Visibility.Visible;
                        wp_Bouton_Format.Visibility = Visibility.Visible;
                        gr_Format_Texte.Visibility = Visibility.Visible;
                        br_Sep_Format.Visibility = Visibility.Visible;

                        gr_MiseEnPage.Visibility = Visibility.Visible;
                        br_Sep_MiseEnPage.Visibility = Visibility.Visible;
                        gr_Verrouiller_Grouper.Visibility = Visibility.Visible;

                        var w = double.IsNaN(shape.Width) ? shape.ActualWidth : shape.Width;
                        var h = double.IsNaN(shape.Height) ? shape.ActualHeight : shape.Height;
                        // ModifShape is only called from the Ellipse-or-Rectangle case, so the
                        // stroke thickness comes from one of those two types.
                        var strokeT = shape is Ellipse ell ? ell.StrokeThickness : ((Rectangle)shape).StrokeThickness;

                        tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(w).ToString("0.##", CultureInfo.InvariantCulture);
                        tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(h).ToString("0.##", CultureInfo.InvariantCulture);
                        tb_Taille_Bordure.Text = Utils.convertirPxAuFormatUtilisateur(strokeT).ToString("0.##", CultureInfo.InvariantCulture);
                        // Corner rounding is offered only for a rectangle with a non-null name
                        // that does not contain "curseur". Its RadiusX is shown as the radius.
                        if (shape is Rectangle rect && rect.Name is not null && !rect.Name.Contains("curseur"))
                        {
                            wp_Arrondi.Visibility = Visibility.Visible;
                            tb_Arrondi.Text = Utils.convertirPxAuFormatUtilisateur(rect.RadiusX).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                    }

                    // Children of any other type only update the title and mirror state above and
                    // get no type-specific section.
                    switch (enfant)
                    {
                        case TextBox tb:
                            ModifTexte(tb);
                            break;
                        case Ellipse or Rectangle:
                            ModifShape((Shape)enfant);
                            break;
                        case Image img:
                            ModifImage(img);
                            break;
                        case Line line:
                            ModifLigne(line);
                            break;
                    }
                }
            }

            // The grid's layout is brought up to date before ReactiverEvenementsModif, so any
            // layout pass triggered by the fill happens first.
            grid.UpdateLayout();
            ReactiverEvenementsModif();
        }
}
