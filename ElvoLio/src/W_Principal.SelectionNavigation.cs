/*
 * Drives the main window's editing toolbar for the selected element grid held in gridFocus. Nearly
 * every handler returns early when gridFocus is null. Otherwise it reads a button, combo box or
 * text box, passes the change to an element helper (texte, ellipse_Class, rectangle_Class,
 * grid_Class, code_Class or an association manager), and then updates button highlights to match
 * the element's new state. Mirror and curvature changes go through
 * Controle_Z_Y.Instance.ExecuteAction with paired redo and undo lambdas, so they can be reverted.
 * Button state is shown by pointing Background at "Couleur_Bleu_Clair" when active and
 * "Couleur_Back_TextBox" when inactive.
 */
using ElvoLio.Controleur.Variables;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ElvoLio;

public partial class W_Principal : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Syncs the font combo box with a text box's font. It selects the best matching list item if
    /// one exists and otherwise only writes the family name as text. In both cases the combo is
    /// drawn in that family as a preview.
    /// </summary>
    private void getPoliceByText(TextBox text)
    {
        if (text == null || text.FontFamily == null) return;

        // Source can be a comma-separated fallback list such as "Segoe UI, Arial", which is why
        // the match below also accepts containment. ToString is used only when Source is null.
        string nomPolice = text.FontFamily.Source ?? text.FontFamily.ToString();

        // An item matches when the names are equal ignoring case, or when the family source
        // contains the item, which covers sources holding a fallback list or a path before the
        // family name. The longest match wins, so "Arial Black" is not taken for "Arial".
        var itemTrouve = cb_ChoixFont.Items.Cast<string>().Where(f =>
    f.Equals(nomPolice, StringComparison.OrdinalIgnoreCase) ||
    nomPolice.Contains(f)).OrderByDescending(f => f.Length).FirstOrDefault();

        if (itemTrouve != null)
        {
            cb_ChoixFont.SelectedItem = itemTrouve;
            cb_ChoixFont.Text = itemTrouve;
        }
        else
        {
            // With no list item matching, the raw family name is still shown, so the user sees the
            // font actually in use.
            cb_ChoixFont.Text = nomPolice;
        }

        cb_ChoixFont.FontFamily = text.FontFamily;
    }

    /// <summary>
    /// Applies the font chosen in the list to the focused element through texte.getFontDuText. It
    /// then refreshes the size display, since a different font can change the measured size of the
    /// text. Exceptions raised here are caught and ignored.
    /// </summary>
    private void cb_ChoixFont_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            string? policeChoisie = cb_ChoixFont.SelectedItem as string;
            // The "as string" cast yields null when nothing is selected, and then nothing is
            // applied.
            if (!string.IsNullOrEmpty(policeChoisie))
            {
                if (gridFocus == null) return;

                // The combo box previews the chosen font. A separate FontFamily instance is passed
                // to the element.
                cb_ChoixFont.FontFamily = new FontFamily(policeChoisie);
                texte.getFontDuText(gridFocus, new FontFamily(policeChoisie));
                ActualiserAffichageTailleGrid();
            }
        }
        catch
        {
        }
    }

    // --- Style Element ---
    private void bt_CouleurText_Click(object sender, RoutedEventArgs e)
    {
        // Opens the Windows Forms colour dialog with the custom colour editor already expanded.
        // The chosen colour is only applied if the dialog returns OK.
        var dialogue = new System.Windows.Forms.ColorDialog
        {
            AllowFullOpen = true,
            FullOpen = true,
            CustomColors = new int[] { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF }
        };

        if (dialogue.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            if (sender is Button btn)
            {
                var drawingColor = dialogue.Color;
                // WPF brushes need a System.Windows.Media.Color, so the System.Drawing.Color from
                // the dialog is copied one channel at a time, alpha included.
                var mediaColor = System.Windows.Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);

                var nouveauPinceau = new SolidColorBrush(mediaColor);

                if (gridFocus == null) return;

                // Each child of the focused grid is dispatched by type to the helper that owns
                // that kind of shape. The brush currently in use is passed along with the new one.
                // Children of any other type are left alone.
                foreach (UIElement enfant in gridFocus.Children)
                {
                    if (enfant is TextBox EleText)
                    {
                        var oldBrush = EleText.Foreground;
                        texte.getCouleurLeTexte(gridFocus, oldBrush, nouveauPinceau);
                    }
                    else if (enfant is Ellipse ellipse)
                    {
                        var oldBrush = ellipse.Stroke;
                        ellipse_Class.getCouleurLaBordure(ellipse, oldBrush, nouveauPinceau);
                    }
                    else if (enfant is Line line)
                    {
                        var oldBrush = line.Stroke;
                        // Lines go through the Element_Trait singleton with the whole grid, not
                        // with the Line itself.
                        Element_Trait.Instance.getChangerCouleur(gridFocus, oldBrush, nouveauPinceau);
                    }
                    else if (enfant is Rectangle rectangle)
                    {
                        var oldBrush = rectangle.Stroke;
                        rectangle_Class.getCouleurLaBordure(rectangle, oldBrush, nouveauPinceau);
                    }
                    else if (enfant is Image imgCode)
                    {
                        // Only images whose Name starts with "Code" count as generated codes. The
                        // colour is stored on their association as the brush's string form, and
                        // the image is then rebuilt from it.
                        if (imgCode.Name.StartsWith("Code"))
                        {
                            var assoc = AssociationManagerCode.FindAssociationByCode(imgCode);
                            // This is a return, not a continue. A code image without an
                            // association ends the whole loop, so children after it are not
                            // recoloured.
                            if (assoc == null) return;
                            assoc.CouleurCode = nouveauPinceau.ToString();
                            code_Class.MettreAJourCodeVisuel(imgCode);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same flow as the text colour handler, but it sets fills and backgrounds. There is no branch
    /// for Line, so lines keep their look here.
    /// </summary>
    private void bt_CouleurFond_Click(object sender, RoutedEventArgs e)
    {
        var dialogue = new System.Windows.Forms.ColorDialog
        {
            AllowFullOpen = true,
            FullOpen = true,
            CustomColors = new int[] { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF }
        };

        if (dialogue.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            if (sender is Button btn)
            {
                var drawingColor = dialogue.Color;
                var mediaColor = System.Windows.Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);

                var nouveauPinceau = new SolidColorBrush(mediaColor);

                if (gridFocus == null) return;

                foreach (UIElement enfant in gridFocus.Children)
                {
                    if (enfant is TextBox EleText)
                    {
                        // For text, the old value is the grid's own Background rather than the
                        // TextBox's, with Transparent standing in when it is null.
                        var oldBrush = gridFocus.Background ?? Brushes.Transparent;
                        new Element_Texte().getBackGroundLeTexte(gridFocus, oldBrush, nouveauPinceau);
                    }
                    else if (enfant is Ellipse ellipse)
                    {
                        var oldBrush = ellipse.Fill;
                        ellipse_Class.getCouleurFond(ellipse, oldBrush, nouveauPinceau);
                    }

                    else if (enfant is Rectangle rectangle)
                    {
                        var oldBrush = rectangle.Fill;
                        rectangle_Class.getCouleurFond(rectangle, oldBrush, nouveauPinceau);
                    }
                    else if (enfant is Image imgCode)
                    {
                        if (imgCode.Name.StartsWith("Code"))
                        {
                            var assoc = AssociationManagerCode.FindAssociationByCode(imgCode);
                            // As with the text colour, a code image without an association stops
                            // the loop for the remaining children.
                            if (assoc == null) return;
                            assoc.CouleurBackground = nouveauPinceau.ToString();
                            code_Class.MettreAJourCodeVisuel(imgCode);
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Horizontal mirroring negates ScaleX. The vertical handler below negates ScaleY.
    /// </summary>
    public void bt_MiroirHorizontal_Click(object sender, RoutedEventArgs e) =>
     AppliquerMiroirElements(horizontal: true);

    public void bt_MiroirVertical_Click(object sender, RoutedEventArgs e) =>
         AppliquerMiroirElements(horizontal: false);

    /// <summary>
    /// Does nothing when no grid is focused or when the current user lacks the
    /// "Princ_ModifElements" permission. Otherwise it records the flip as one undoable action.
    /// </summary>
    private void AppliquerMiroirElements(bool horizontal)
    {
        if (gridFocus == null) return;

        if (!Settings.UtilisateurManager.PeutFaire("Princ_ModifElements"))
            return;
        // Redo and undo are the same call because BasculerMiroir negates the scale each time, and
        // a second negation cancels the first.
        // On garde la grille : l'annulation retourne cet élément, pas celui sélectionné ensuite.
        Grid cible = gridFocus;
        Controle_Z_Y.Instance.ExecuteAction(
            redoAction: () =>
            {
                BasculerMiroir(cible, horizontal);
                // Button highlights are refreshed after every flip, so they follow the new sign of
                // the scale.
                ActualiserBoutonsMiroir();
            },
            undoAction: () =>
            {
                BasculerMiroir(cible, horizontal);
                ActualiserBoutonsMiroir();
            },
            nomAppelant: "AppliquerMiroirElements"
        );
    }

    /// <summary>
    /// Flips each content child of the grid in place. It skips the selection decorations: the
    /// "br_Contour" border, Thumb controls, the "SelectionBox" element and rectangles that are not
    /// hit-test visible.
    /// </summary>
    private void BasculerMiroir(Grid grid, bool horizontal)
    {
        foreach (UIElement child in grid.Children)
        {
            if (child is Border item && item.Name == "br_Contour") continue;
            if (child is System.Windows.Controls.Primitives.Thumb) continue;

            if (child is FrameworkElement fe && fe.Name == "SelectionBox") continue;
            if (child is Rectangle r && !r.IsHitTestVisible) continue;

            // Centring the origin makes the flip happen about the child's middle, so it stays
            // where it is. With origin (0,0), a ScaleX of -1 would mirror it to the left of its
            // position.
            child.RenderTransformOrigin = new Point(0.5, 0.5);

            // A non-group transform that already exists, such as a rotation, is cloned into a new
            // TransformGroup. That keeps it while the scale is added alongside it.
            TransformGroup tg = child.RenderTransform as TransformGroup;
            if (tg == null)
            {
                tg = new TransformGroup();
                if (child.RenderTransform != null && child.RenderTransform != Transform.Identity)
                    tg.Children.Add(child.RenderTransform.CloneCurrentValue());
                child.RenderTransform = tg;
            }

            ScaleTransform scaleT = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
            // Reusing the first ScaleTransform makes repeated flips toggle one scale (1 to -1 and
            // back to 1) instead of stacking new ones.
            if (scaleT == null) { scaleT = new ScaleTransform(1, 1); tg.Children.Add(scaleT); }
            // Multiplying by -1 keeps the magnitude. A ScaleX of 1.5 becomes -1.5, so any resize
            // done through the scale survives the flip.
            if (horizontal) scaleT.ScaleX *= -1;
            else scaleT.ScaleY *= -1;
        }
    }

    #region bt_Miroir
    /// <summary>
    /// Highlights the mirror buttons from the sign of the element's scale: a negative ScaleX lights
    /// the horizontal button, a negative ScaleY the vertical one. The scale is read from a
    /// TransformGroup or from a bare ScaleTransform. Without one, both buttons go inactive.
    /// </summary>
    private void etatBoutonMiroir(FrameworkElement element)
    {
        bool EstMirroirH = false;
        bool EstMirroirV = false;

        ScaleTransform scaleT = null;
        var tg = element.RenderTransform as TransformGroup;
        if (tg != null)
            scaleT = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
        else if (element.RenderTransform is ScaleTransform s)
            scaleT = s;

        if (scaleT != null)
        {
            EstMirroirH = scaleT.ScaleX < 0;
            EstMirroirV = scaleT.ScaleY < 0;
        }

        if (EstMirroirH)
            bt_MiroirHorizontal.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
        else
            bt_MiroirHorizontal.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");

        if (EstMirroirV)
            bt_MiroirVertical.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
        else
            bt_MiroirVertical.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
    }

    /// <summary>
    /// Judges the mirror state from the first content child only, using nearly the same skip rules
    /// as BasculerMiroir. It also skips children that are not FrameworkElements.
    /// </summary>
    private void ActualiserBoutonsMiroir()
    {
        if (gridFocus == null) return;

        foreach (UIElement child in gridFocus.Children)
        {
            if (!(child is FrameworkElement fe)) continue;
            if (child is System.Windows.Controls.Primitives.Thumb) continue;
            if (child is Border item && item.Name == "br_Contour") continue;
            if (child is Rectangle r && !r.IsHitTestVisible) continue;
            if (fe.Name == "SelectionBox") continue;

            etatBoutonMiroir(fe);
            // Only one child is inspected, so the buttons reflect that child even if the others
            // differ.
            break;
        }
    }

    #endregion bt_Miroir

    #region Element

    #region bt_Alignement

    // --- bt_alignement ---
    public void bt_Alignement_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Name selects the alignment. An unknown name applies nothing, but
        // the highlight is still refreshed below.
        string Name = ((Button)sender).Name;

        if (gridFocus == null) return;

        switch (Name)
        {
            case "bt_AlignementGauche":
                texte.getAlignementLeText(gridFocus, TextAlignment.Left);
                break;
            case "bt_AlignementDroit":
                texte.getAlignementLeText(gridFocus, TextAlignment.Right);
                break;
            case "bt_AlignementCenter":
                texte.getAlignementLeText(gridFocus, TextAlignment.Center);
                break;
            case "bt_AlignementJustifier":
                texte.getAlignementLeText(gridFocus, TextAlignment.Justify);
                break;
        }

        // The highlight is redrawn from each TextBox in the grid in turn. With several text boxes,
        // the last one decides which button stays lit.
        foreach (UIElement enfant in gridFocus.Children)
        {
            if (enfant is TextBox EleText)
            {
                etatBoutonAlignement(EleText);
            }
        }
    }

    /// <summary>
    /// Resets all four alignment buttons first, so exactly one ends up lit for the four known
    /// alignments, or none for any other value.
    /// </summary>
    private void etatBoutonAlignement(TextBox text)
    {
        bt_AlignementDroit.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
        bt_AlignementGauche.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
        bt_AlignementCenter.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
        bt_AlignementJustifier.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");

        switch (text.TextAlignment)
        {
            case TextAlignment.Left:
                bt_AlignementGauche.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
                break;
            case TextAlignment.Right:
                bt_AlignementDroit.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
                break;
            case TextAlignment.Center:
                bt_AlignementCenter.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
                break;
            case TextAlignment.Justify:
                bt_AlignementJustifier.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
                break;
        }
    }


    #endregion bt_Alignement


    /// <summary>
    /// Z-order moves are delegated entirely to grid_Class. These four handlers only guard against
    /// having no selection.
    /// </summary>
    public void bt_MonterHaut_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        grid_Class.MonterZIndex(gridFocus!);
    }

    public void bt_Descendre_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        grid_Class.DescendreZIndex(gridFocus!);
    }

    public void bt_MonterToutEnHaut_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        grid_Class.MonterToutHautZIndex(gridFocus!);
    }

    public void bt_DescendreEnBas_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        grid_Class.DescendreToutEnBasZIndex(gridFocus!);
    }
    #endregion Element
    /// <summary>
    /// Registers a lock on the focused grid and lights Bloquer. The unlock handler removes the lock
    /// and lights DeBloquer.
    /// </summary>
    private void bt_Bloquer_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        AssociationBloquage.getAddUnBloquage(gridFocus);
        etatBoutonBloquage(true);
    }

    private void bt_DeBloquer_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        AssociationBloquage.getSuppUnBloquage(gridFocus);
        etatBoutonBloquage(false);
    }

    #region etatBoutonBloquage
    /// <summary>
    /// The two lock buttons always show opposite states. True lights Bloquer, false lights
    /// DeBloquer.
    /// </summary>
    private void etatBoutonBloquage(bool actif)
    {
        if (!actif)
        {
            bt_Bloquer.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
            bt_DeBloquer.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
        }
        else
        {
            bt_Bloquer.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");
            bt_DeBloquer.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");
        }
    }
    #endregion etatBoutonBloquage

    /// <summary>
    /// Converts an anchor into a RenderTransformOrigin, where (0,0) is the top-left and (1,1) the
    /// bottom-right of the element. For example, BasDroite gives (1,1), so a rotation pivots on the
    /// bottom-right corner. Values not listed fall back to the top-left.
    /// </summary>
    public Point ObtenirRenderTransformOrigin(PointAncrage ancrage)
    {
        switch (ancrage)
        {
            case PointAncrage.HautGauche: return new Point(0, 0);
            case PointAncrage.HautCentre: return new Point(0.5, 0);
            case PointAncrage.HautDroite: return new Point(1, 0);
            case PointAncrage.MilieuGauche: return new Point(0, 0.5);
            case PointAncrage.Centre: return new Point(0.5, 0.5);
            case PointAncrage.MilieuDroite: return new Point(1, 0.5);
            case PointAncrage.BasGauche: return new Point(0, 1);
            case PointAncrage.BasCentre: return new Point(0.5, 1);
            case PointAncrage.BasDroite: return new Point(1, 1);
            default: return new Point(0, 0);
        }
    }

    /// <summary>
    /// Applies the typed rotation to the focused grid. Input is ignored while isDraggingMove is
    /// true, so text updates made during a drag do not re-apply a rotation. Non-numeric text is
    /// also ignored.
    /// </summary>
    private void tb_Rotation_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (Utils.IsNumeric(tb_Rotation.Text) && isDraggingMove == false)
        {
            // Commas become dots before the invariant-culture parse, so "12,5" is read as 12.5.
            double newRotation = double.Parse(tb_Rotation.Text.Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture);
            if (gridFocus != null)
            {
                PointAncrage ancrage = AssociationAncrage.GetOuCreer(gridFocus).Ancrage;
                // The origin is set from the element's anchor before rotating, so the element
                // turns about that anchor.
                gridFocus.RenderTransformOrigin = ObtenirRenderTransformOrigin(ancrage);
                Element_Texte.AppliquerRotation(gridFocus, newRotation);
            }
        }
    }
    /// <summary>
    /// Sets the curve size of curved text. The typed value goes through
    /// Utils.convertirAuFormatUtilisateur to give a magnitude, and the sign of the old curvature is
    /// kept. For example, an old value of -40 and a converted input of 60 give -60. An old value of
    /// zero or above gives +60.
    /// </summary>
    public void tb_DiametreCourbure_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (Utils.IsNumeric(tb_DiametreCourbure.Text) && isDraggingMove == false)
        {
            if (gridFocus == null) return;

            TextBox? tb = Element_Texte.FindSiblingTextBox(gridFocus);
            Path? path = Element_Texte.FindSiblingPath(gridFocus);

            // Curvature applies only when the grid holds both the text box and the path it
            // follows. Otherwise the input is ignored.
            if (tb != null && path != null)
            {
                double inputVal = double.Parse(tb_DiametreCourbure.Text.Replace(',', '.'),
                    System.Globalization.CultureInfo.InvariantCulture);
                double newCourbureAbsolue = Utils.convertirAuFormatUtilisateur(inputVal);

                AssociationTypographie typo = AssociationTypographie.GetOuCreer(gridFocus);
                double oldCourbure = typo.Courbure;

                double finalCourbure = newCourbureAbsolue;
                if (oldCourbure < 0)
                    finalCourbure = -newCourbureAbsolue;

                // typo, tb and path are captured now, so undo and redo act on this element even
                // after the selection moves elsewhere.
                Controle_Z_Y.Instance.ExecuteAction(
                    redoAction: () => { typo.Courbure = finalCourbure; Element_Texte.MettreAJourGeometrie(tb, path); ActualiserAffichageTailleGrid(); },
                    undoAction: () => { typo.Courbure = oldCourbure; Element_Texte.MettreAJourGeometrie(tb, path); ActualiserAffichageTailleGrid(); },
                    nomAppelant: "tb_DiametreCourbure_TextChanged"
                );
            }
        }
    }

    /// <summary>
    /// Flips the direction of the text curve by negating the curvature. For example, 25 becomes
    /// -25, and undo restores 25.
    /// </summary>
    public void bt_InverserCourbure_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        TextBox? tb = Element_Texte.FindSiblingTextBox(gridFocus);
        Path? path = Element_Texte.FindSiblingPath(gridFocus);
        if (tb != null && path != null)
        {
            AssociationTypographie typo = AssociationTypographie.GetOuCreer(gridFocus);
            double oldCourbure = typo.Courbure;
            // A zero curvature is skipped, because negating it changes nothing and would only add
            // an empty undo step.
            if (Math.Abs(oldCourbure) > 0)
            {
                double newCourbure = -oldCourbure;
                Controle_Z_Y.Instance.ExecuteAction(
                    redoAction: () => { typo.Courbure = newCourbure; Element_Texte.MettreAJourGeometrie(tb, path); ActualiserAffichageTailleGrid(); },
                    undoAction: () => { typo.Courbure = oldCourbure; Element_Texte.MettreAJourGeometrie(tb, path); ActualiserAffichageTailleGrid(); },
                    nomAppelant: "bt_InverserCourbure_Click"
                );
            }
        }
    }


    /// <summary>
    /// After the element is removed, the modification panel is closed, since nothing is left for it
    /// to edit.
    /// </summary>
    public void bt_SupprimerElement_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) return;
        grid_Class.getSupProprementElement(gridFocus);
        getCloseModification();
    }

    /// <summary>
    /// Both grouping buttons are made visible. The estGroupe flag decides which one is lit.
    /// </summary>
    private void etatBoutonGroupage(bool estGroupe)
    {
        bt_Grouper.Visibility = Visibility.Visible;
        bt_Degrouper.Visibility = Visibility.Visible;
        if (estGroupe) { bt_Grouper.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair"); bt_Degrouper.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox"); }
        else { bt_Grouper.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox"); bt_Degrouper.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair"); }
    }

    /// <summary>
    /// Grouping only works on the temporary multi-selection grid named "gridTempSelect", and only
    /// when it holds at least two child Grids.
    /// </summary>
    private void bt_Grouper_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus != null)
        {
            if (gridFocus.Name == "gridTempSelect")
            {
                List<Grid> elements = new List<Grid>();
                foreach (UIElement child in gridFocus.Children) { if (child is Grid g) elements.Add(g); }
                if (elements.Count > 1)
                {
                    AssociationGroupage.GrouperElements(elements, "");
                    etatBoutonGroupage(true);
                }
            }
        }
    }

    // Degrouper
    private void bt_Degrouper_Click(object sender, RoutedEventArgs e)
    {
        // On a multi-selection, the group of each child grid is dissolved. On a single element,
        // only the group of the focused grid is. The buttons are reset afterwards, even if nothing
        // was grouped.
        if (gridFocus != null)
        {
            if (gridFocus.Name == "gridTempSelect")
            {
                foreach (UIElement child in gridFocus.Children)
                {
                    if (child is Grid g)
                    {
                        string? grpId = AssociationGroupage.GetGroupeId(g);
                        if (grpId != null) AssociationGroupage.DegrouperElements(grpId);
                    }
                }
            }
            else
            {
                string? grpId = AssociationGroupage.GetGroupeId(gridFocus);
                if (grpId != null) AssociationGroupage.DegrouperElements(grpId);
            }
            etatBoutonGroupage(false);
        }
    }


    /// <summary>
    /// Replaces the image source of the focused element, then reopens the modification panel for it
    /// so the panel shows the new image.
    /// </summary>
    private void bt_Source_Click(object sender, RoutedEventArgs e)
    {
        if (gridFocus == null) { return; }

        if (gridFocus != null)
        {
            image_Class.ModifierSourceImage(gridFocus!);
            getOpenModification(gridFocus!);
        }
    }

    /// <summary>
    /// Rebuilds the dimension list for a technical format name, each entry storing a display label
    /// and a tag value. DataMatrix offers three automatic modes, 24 square sizes (tag "10x10",
    /// label "10 x 10") and six rectangles (tag "8x18", label "8 x 18 (Rect)"). QrCode lists
    /// error-correction levels, with level M stored as "Auto". Pdf417 offers Auto or Compact. Any
    /// other format gets a single Auto entry.
    /// </summary>
    private void RemplirDimensionsCode(string formatTechnique)
    {
        cb_DimensionCode.Items.Clear();

        switch (formatTechnique)
        {
            case "DataMatrix":
            case "Gs1_DataMatrix":
                AjouterDimension(cb_DimensionCode, "Automatique", "Auto");
                AjouterDimension(cb_DimensionCode, "Carré (Automatique)", "SquareAuto");
                AjouterDimension(cb_DimensionCode, "Rectangle (Automatique)", "RectAuto");
                int[] tailles = { 10, 12, 14, 16, 18, 20, 22, 24, 26, 32, 36, 40, 44, 48, 52, 64, 72, 80, 88, 96, 104, 120, 132, 144 };
                foreach (int t in tailles) { AjouterDimension(cb_DimensionCode, $"{t} x {t}", $"{t}x{t}"); }
                string[] tailles2 = { "8x18", "8x32", "12x26", "12x36", "16x36", "16x48" };
                foreach (string t in tailles2) { AjouterDimension(cb_DimensionCode, t.Replace("x", " x ") + " (Rect)", t); }
                break;
            case "QrCode":
                AjouterDimension(cb_DimensionCode, "Correction M - Moyen (15%)", "Auto");
                AjouterDimension(cb_DimensionCode, "Correction L - Faible (7%)", "L");
                AjouterDimension(cb_DimensionCode, "Correction Q - Élevé (25%)", "Q");
                AjouterDimension(cb_DimensionCode, "Correction H - Maximum (30%)", "H");
                break;
            case "Pdf417":
                AjouterDimension(cb_DimensionCode, "Automatique", "Auto");
                AjouterDimension(cb_DimensionCode, "Compact (Tronqué)", "Compact");
                break;
            default:
                AjouterDimension(cb_DimensionCode, "Taille Automatique", "Auto");
                break;
        }
    }

    /// <summary>
    /// On a format change, refills the dimension list, writes the format to the focused code's
    /// association, and regenerates the code. When bloquerModif is set, the first dimension is not
    /// selected, the stored Dimension is kept and proportions are not recalculated.
    /// </summary>
    private void cb_FormatCode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // cb_DimensionCode can still be null if this event fires while the window's XAML is
        // loading, before later named elements are assigned.
        if (cb_FormatCode.SelectedItem is ComboBoxItem selectedItemFormat && cb_DimensionCode != null)
        {
            // The Tag holds the technical format name. A missing tag becomes "", which falls into
            // the default single-Auto list.
            string FormatTechnique = selectedItemFormat.Tag?.ToString() ?? "";

            RemplirDimensionsCode(FormatTechnique);

            if (cb_DimensionCode.Items.Count > 0 && !bloquerModif)
            {
                cb_DimensionCode.SelectedIndex = 0;
            }

            if (gridFocus == null) return;

            Image? codeImage = Element_Code.FindSiblingCode(gridFocus);
            // Only images whose Name starts with "Code" are treated as codes. For any other grid,
            // only the dimension list is refreshed.
            if (codeImage == null || !codeImage.Name.StartsWith("Code")) return;

            AssociationManagerCode? assoc = AssociationManagerCode.FindAssociationByCode(codeImage);

            if (assoc != null)
            {
                assoc.CodeFormat = FormatTechnique;
                if (!bloquerModif) assoc.Dimension = "Auto";
                // Régénère image + texte en une seule passe (voir Element_Code.ModifierCode).
                Element_Code.ModifierCode(gridFocus, assoc, recalculerProportions: !bloquerModif);

                ActualiserAffichageTailleGrid();
            }
        }
    }
    /// <summary>
    /// Adds one dimension option: the label is shown to the user, and the tag is the value read
    /// back when the option is chosen.
    /// </summary>
    private void AjouterDimension(ComboBox cb, string affichage, string valeurTag)
    {
        cb.Items.Add(new ComboBoxItem { Content = affichage, Tag = valeurTag, Foreground = Brushes.White });
    }
}
