/*
 * Drives the main window's edit panel and the position and alignment controls for the element held
 * in gridFocus. The panel slides in and out through a TranslateTransform on its X offset. Typed
 * X/Y values are read as the coordinates of the element's anchor point and turned into a Canvas
 * top-left by CalculerTopLeftDepuisAncrage, which undoes ObtenirCoordonneesAncrage. Alignment
 * buttons send a multi-selection that is not one group to AlignerMultiSelection, which moves each
 * group as a block and records the change with Controle_Z_Y for undo. Other selections go to
 * grid_Class. The isDraggingMove and isUpdatingUI flags stop the TextChanged handlers from
 * re-applying a position while code writes the text boxes.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using Canvas = System.Windows.Controls.Canvas;
using RadioButton = System.Windows.Controls.RadioButton;
using Path = System.Windows.Shapes.Path;

namespace ElvoLio
{
    /// <summary>
    /// Fenêtre Principale du programme
    /// </summary>
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        // --- Contrôle des panneaux ---

        private void AnimerOuverturePanneau()
        {
            // The panel is made visible before the slide starts so the motion can be seen.
            this.br_Modificaiton.Visibility = Visibility.Visible;

            // A RenderTransform that is not a TranslateTransform gives null here and is replaced
            // with a new TranslateTransform.
            var transform = this.br_Modificaiton.RenderTransform as System.Windows.Media.TranslateTransform;
            if (transform == null)
            {
                // On a first opening the panel starts 300 px to the right, the same offset the
                // close animation moves it to, so it slides in from off screen.
                transform = new System.Windows.Media.TranslateTransform(300, 0);
                this.br_Modificaiton.RenderTransform = transform;
            }

            // With no From value the animation starts at the current X. If a close animation is
            // still running, the panel turns back from where it is instead of jumping.
            var animation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // BeginAnimation replaces any animation already running on X, so open and close cannot
            // run on the property at the same time.
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Ferme le panneau de modification
        /// </summary>
        public void getCloseModification()
        {
            // Closing happens only while the panel is shown. The async close runs synchronously up
            // to its Task.Delay, so gridFocus is already null when the delayed check runs, unless
            // a new selection set it in between.
            if (this.br_Modificaiton.Visibility == Visibility.Visible)
            {
                FermerPanneauModification();
                this.gridFocus = null;
            }
        }

        /// <summary>
        /// Permet d'animer la fermeture du panneau modification
        /// </summary>
        public async void FermerPanneauModification()
        {
            // The 25 ms pause gives a new selection time to set gridFocus. If one arrives, the
            // panel stays open rather than sliding out and back in.
            await Task.Delay(25);
            if (this.gridFocus != null) return; // Nouvelle sélection, on annule la fermeture

            // Utilise un TranslateTransform pour une animation fluide et prédictible
            var transform = this.br_Modificaiton.RenderTransform as System.Windows.Media.TranslateTransform;
            // With no TranslateTransform the panel was never opened through
            // AnimerOuverturePanneau, so there is no offset to animate.
            if (transform == null) return;

            var animation = new DoubleAnimation
            {
                To = 300, // Déplacer vers la droite (hors champ)
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // After the slide, the panel is collapsed only if X ended near the off-screen value of
            // 300. This keeps the panel shown when X is not there when the animation completes.
            animation.Completed += (s, e) =>
            {
                if (transform.X >= 290)
                    this.br_Modificaiton.Visibility = Visibility.Collapsed;
            };

            // Starting from the current X, the panel moves 300 px right over 250 ms with an
            // ease-in curve.
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Saisie dans l'input X
        /// </summary>
        public void tb_Position_X_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both boxes must hold numbers because the handler always applies X and Y together. A
            // half-typed value such as "-" in either box stops the update.
            if (!Utils.IsNumeric(this.tb_Position_X.Text)) return;
            if (!Utils.IsNumeric(this.tb_Position_Y.Text)) return;
            // These flags are set while code writes the boxes, for example during a drag or after
            // an anchor change. Returning here stops that text from being applied back to the
            // element.
            if (this.isDraggingMove || this.isUpdatingUI) return;
            // With no focused element the text is ignored. Elements found by AssociationBloquage
            // are then skipped, so they cannot be moved by typing.
            if (this.gridFocus == null) return;

            // Protection bloquage
            if (AssociationBloquage.FindAssociationByBloquage(this.gridFocus) != null) return;

            // A comma is replaced by a dot before parsing with the invariant culture, so "12,5"
            // and "12.5" both read as 12.5. Each value then passes through
            // Utils.convertirAuFormatUtilisateur before it is used as a Canvas coordinate.
            double x = Utils.convertirAuFormatUtilisateur(double.Parse(this.tb_Position_X.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));
            double y = Utils.convertirAuFormatUtilisateur(double.Parse(this.tb_Position_Y.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));

            // The typed point is the anchor, not the corner. With a Centre anchor, a width of 100
            // and a height of 40, typing (200, 100) gives Left 150 and Top 80.
            Point newTopLeft = CalculerTopLeftDepuisAncrage(this.gridFocus, x, y);
            Canvas.SetLeft(this.gridFocus, newTopLeft.X);
            Canvas.SetTop(this.gridFocus, newTopLeft.Y);

            // Synchronisation TextBox liée (si verrouillé)
            if (AssociationLimiteTexte.FindAssociation(this.gridFocus) != null)
            {
                // For elements in AssociationLimiteTexte, the linked TextBox and Path are looked
                // up after the move so their geometry follows the new position.
                TextBox siblingTb = Element_Texte.FindSiblingTextBox(this.gridFocus);
                Path siblingPath = Element_Texte.FindSiblingPath(this.gridFocus);

                if (siblingTb != null && siblingPath != null)
                {
                    // The geometry is rebuilt only when both siblings are found. If either is
                    // missing, the element moves alone.
                    Element_Texte.MettreAJourGeometrie(siblingTb, siblingPath);
                }
            }
        }

        /// <summary>
        /// Saisie dans l'input Y
        /// </summary>
        public void tb_Position_Y_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This mirrors the X handler: both boxes are read, so editing either one re-applies
            // the full anchor position.
            if (!Utils.IsNumeric(this.tb_Position_Y.Text)) return;
            if (!Utils.IsNumeric(this.tb_Position_X.Text)) return;
            // The same re-entry guard as the X handler applies, so text written by code does not
            // move the element again.
            if (this.isDraggingMove || this.isUpdatingUI) return;
            if (this.gridFocus == null) return;

            // Protection bloquage
            if (AssociationBloquage.FindAssociationByBloquage(this.gridFocus) != null) return;

            // Values are parsed and converted the same way as in the X handler.
            double x = Utils.convertirAuFormatUtilisateur(double.Parse(this.tb_Position_X.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));
            double y = Utils.convertirAuFormatUtilisateur(double.Parse(this.tb_Position_Y.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));

            // Compensation ancrage
            Point newTopLeft = CalculerTopLeftDepuisAncrage(this.gridFocus, x, y);
            // Left and Top are both set because the anchor conversion can change either
            // coordinate, whichever box was edited.
            Canvas.SetLeft(this.gridFocus, newTopLeft.X);
            Canvas.SetTop(this.gridFocus, newTopLeft.Y);

            // Synchronisation TextBox liée (si verrouillé)
            if (AssociationLimiteTexte.FindAssociation(this.gridFocus) != null)
            {
                // The locked-text sibling TextBox and Path are refreshed so they stay attached to
                // the moved element.
                TextBox siblingTb = Element_Texte.FindSiblingTextBox(this.gridFocus);
                Path siblingPath = Element_Texte.FindSiblingPath(this.gridFocus);

                if (siblingTb != null && siblingPath != null)
                {
                    // Geometry is updated only when both the TextBox and the Path exist.
                    Element_Texte.MettreAJourGeometrie(siblingTb, siblingPath);
                }
            }
        }

        // -------------------------------
        // PANNEAUX MULTISÉLECTION ET MONO-GRILLE
        private bool EstUnSeulGroupe(Grid gridTemp)
        {
            // Returns true only when every child Grid except br_Contour and SelectionBox has the
            // same non-empty group id. Children that are not Grids are ignored.
            string premierGroupeId = null;
            foreach (UIElement child in gridTemp.Children)
            {
                if (child is Grid g && g.Name != "br_Contour" && g.Name != "SelectionBox")
                {
                    string gid = AssociationGroupage.GetGroupeId(g);
                    // A single ungrouped element is enough to make the selection mixed.
                    if (string.IsNullOrEmpty(gid)) return false; // Un élément n'a pas de groupe
                    
                    if (premierGroupeId == null) 
                    {
                        premierGroupeId = gid;
                    }
                    else if (premierGroupeId != gid)
                    {
                        // A second, different group id also makes the selection mixed.
                        return false;
                    }
                }
            }
            // A selection with no qualifying child Grid returns false, because no group id was
            // ever recorded.
            return premierGroupeId != null;
        }

        /// <summary>
        /// Aligns every group or lone element of a selection grid against that grid's own bounds.
        /// The child margins are then shifted so the selection grid tightly wraps the result, and
        /// the whole change is run as one undoable action.
        /// </summary>
        private void AlignerMultiSelection(Grid gridTemp, string typeAlignement)
        {
            // The original margins are kept for the undo lambda. The new margins are first
            // computed per group, then normalised.
            var oldMargins = new Dictionary<UIElement, Thickness>();
            var newMargins = new Dictionary<UIElement, Thickness>();

            // The alignment frame is the selection grid's current rendered size, not the parent
            // canvas.
            double containerWidth = gridTemp.ActualWidth;
            double containerHeight = gridTemp.ActualHeight;

            // Groupage logique
            var groupes = new Dictionary<string, List<Grid>>();
            // Each ungrouped element gets its own key, such as temp_0 or temp_1, so it is aligned
            // on its own instead of with the other ungrouped elements.
            int compteurTemp = 0;

            foreach (UIElement child in gridTemp.Children)
            {
                if (child is Grid g && g.Name != "br_Contour" && g.Name != "SelectionBox")
                {
                    oldMargins[g] = g.Margin;
                    
                    string groupId = AssociationGroupage.GetGroupeId(g);
                    if (string.IsNullOrEmpty(groupId))
                    {
                        groupId = "temp_" + compteurTemp++;
                    }

                    if (!groupes.ContainsKey(groupId))
                    {
                        groupes[groupId] = new List<Grid>();
                    }
                    groupes[groupId].Add(g);
                }
            }

            // Calcul des nouvelles coordonnées par groupe
            foreach (var kvp in groupes)
            {
                // All members of one group share a single delta, which keeps their layout relative
                // to each other.
                var groupe = kvp.Value;

                // Trouver le bounding box visuel du groupe 
                double groupVisualLeft = double.MaxValue, groupVisualTop = double.MaxValue;
                double groupVisualRight = double.MinValue, groupVisualBottom = double.MinValue;

                foreach (var g in groupe)
                {
                    // An explicit Width or Height is used when one is set. Otherwise the rendered
                    // ActualWidth or ActualHeight is used.
                    double w = double.IsNaN(g.Width) ? g.ActualWidth : g.Width;
                    double h = double.IsNaN(g.Height) ? g.ActualHeight : g.Height;
                    // TransformToAncestor includes render transforms, so a rotated or scaled child
                    // adds its visual box to the group bounds, not its layout box.
                    var rect = g.TransformToAncestor(gridTemp).TransformBounds(new Rect(0, 0, w, h));

                    if (rect.Left < groupVisualLeft) groupVisualLeft = rect.Left;
                    if (rect.Top < groupVisualTop) groupVisualTop = rect.Top;
                    if (rect.Right > groupVisualRight) groupVisualRight = rect.Right;
                    if (rect.Bottom > groupVisualBottom) groupVisualBottom = rect.Bottom;
                }

                // Taille visuelle du bounding box du groupe
                double gW = groupVisualRight - groupVisualLeft;
                double gH = groupVisualBottom - groupVisualTop;

                // Delta global à appliquer au groupe entier
                double deltaX = 0, deltaY = 0;
                // An alignment string not listed here leaves both deltas at zero, so the margins
                // stay as they are.
                switch (typeAlignement)
                {
                    case "Gauche":
                        deltaX = 0 - groupVisualLeft;
                        break;
                    case "Droite":
                        // With a container width of 400, a group left of 50 and a group width of
                        // 100, deltaX = 300 - 50 = 250, so the group's right edge lands at 400.
                        deltaX = (containerWidth - gW) - groupVisualLeft;
                        break;
                    case "CentreH":
                        // With the same numbers, deltaX = 150 - 50 = 100, which puts the group's
                        // left edge at 150 and centres it.
                        deltaX = (containerWidth - gW) / 2.0 - groupVisualLeft;
                        break;
                    case "Haut":
                        deltaY = 0 - groupVisualTop;
                        break;
                    case "Bas":
                        // Bottom alignment moves the group's bottom edge onto the container's
                        // bottom edge.
                        deltaY = (containerHeight - gH) - groupVisualTop;
                        break;
                    case "CentreV":
                        deltaY = (containerHeight - gH) / 2.0 - groupVisualTop;
                        break;
                }

                // Appliquer le même delta à tous les éléments du groupe
                foreach (var g in groupe)
                {
                    newMargins[g] = new Thickness(
                        g.Margin.Left + deltaX,
                        g.Margin.Top + deltaY,
                        -9999, -9999
                    );
                }
            }

            // Calcul du nouveau bounding-box global des nouveaux margins
            double overallVisualLeft = double.MaxValue, overallVisualTop = double.MaxValue;
            double overallVisualRight = double.MinValue, overallVisualBottom = double.MinValue;

            // The bounds of the moved layout are predicted by adding each margin change to the
            // element's current visual rectangle, because the new margins have not been applied
            // yet.
            foreach (var kvp in newMargins)
            {
                var g = (Grid)kvp.Key;
                double w = double.IsNaN(g.Width) ? g.ActualWidth : g.Width;
                double h = double.IsNaN(g.Height) ? g.ActualHeight : g.Height;
                
                var rect = g.TransformToAncestor(gridTemp).TransformBounds(new Rect(0, 0, w, h));
                var offsetX = kvp.Value.Left - g.Margin.Left;
                var offsetY = kvp.Value.Top - g.Margin.Top;
                var moveRect = new Rect(rect.Left + offsetX, rect.Top + offsetY, rect.Width, rect.Height);

                if (moveRect.Left < overallVisualLeft) overallVisualLeft = moveRect.Left;
                if (moveRect.Top < overallVisualTop) overallVisualTop = moveRect.Top;
                if (moveRect.Right > overallVisualRight) overallVisualRight = moveRect.Right;
                if (moveRect.Bottom > overallVisualBottom) overallVisualBottom = moveRect.Bottom;
            }

            // Normaliser le global shift
            var adjustedNewMargins = new Dictionary<UIElement, Thickness>();
            // The overall top-left is subtracted so the leftmost and topmost moved element sits at
            // 0 inside the selection grid. For example, with overallVisualLeft at 20, every margin
            // loses 20.
            foreach (var kvp in newMargins)
            {
                adjustedNewMargins[kvp.Key] = new Thickness(
                    kvp.Value.Left - overallVisualLeft,
                    kvp.Value.Top - overallVisualTop,
                    -9999, -9999
                );
            }

            // Enregistrer les anciennes et nouvelles valeurs de position
            double oldGridLeft = double.IsNaN(Canvas.GetLeft(gridTemp)) ? 0 : Canvas.GetLeft(gridTemp);
            // A Canvas position that is not set reads as NaN and is treated as 0.
            double oldGridTop = double.IsNaN(Canvas.GetTop(gridTemp)) ? 0 : Canvas.GetTop(gridTemp);
            double oldGridW = containerWidth;
            double oldGridH = containerHeight;

            // The grid moves by the same offset that was taken off the margins, so the children
            // keep their aligned positions on the canvas.
            double newGridLeft = oldGridLeft + overallVisualLeft;
            double newGridTop = oldGridTop + overallVisualTop;
            
            // On s'assure que la grille englobante conserve un minimum
            double newGridW = Math.Max(5.0, overallVisualRight - overallVisualLeft);
            // Each dimension is kept at 5 px or more, so a selection with no visible extent does
            // not collapse to zero.
            double newGridH = Math.Max(5.0, overallVisualBottom - overallVisualTop);

            // Exécution unifiée du changement avec le gestionnaire ctrl+z
            Controle_Z_Y.Instance.ExecuteAction(
                // Action : application des nouvelles positions
                () =>
                {
                    // The redo action applies only values captured beforehand, so running it again
                    // gives the same result.
                    foreach (var kvp in adjustedNewMargins)
                        ((FrameworkElement)kvp.Key).Margin = kvp.Value;

                    Canvas.SetLeft(gridTemp, newGridLeft);
                    Canvas.SetTop(gridTemp, newGridTop);
                    gridTemp.Width = newGridW;
                    gridTemp.Height = newGridH;

                    // isDraggingMove is true while the size and position boxes are written, so the
                    // position TextChanged handlers return early and do not move the grid again.
                    if (System.Windows.Application.Current.MainWindow is W_Principal main)
                    {
                        main.isDraggingMove = true;
                        main.tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(newGridW).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(newGridH).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.tb_Position_X.Text = Utils.convertirPxAuFormatUtilisateur(newGridLeft).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.tb_Position_Y.Text = Utils.convertirPxAuFormatUtilisateur(newGridTop).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.isDraggingMove = false;
                    }
                },
                // Annulation : restauration des anciennes positions
                () =>
                {
                    // The undo action restores the saved margins and the grid's old Left, Top and
                    // size, then refreshes the boxes under the same guard.
                    foreach (var kvp in oldMargins)
                        ((FrameworkElement)kvp.Key).Margin = kvp.Value;

                    Canvas.SetLeft(gridTemp, oldGridLeft);
                    Canvas.SetTop(gridTemp, oldGridTop);
                    gridTemp.Width = oldGridW;
                    gridTemp.Height = oldGridH;

                    if (System.Windows.Application.Current.MainWindow is W_Principal main)
                    {
                        main.isDraggingMove = true;
                        main.tb_Taille_W.Text = Utils.convertirPxAuFormatUtilisateur(oldGridW).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.tb_Taille_H.Text = Utils.convertirPxAuFormatUtilisateur(oldGridH).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.tb_Position_X.Text = Utils.convertirPxAuFormatUtilisateur(oldGridLeft).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.tb_Position_Y.Text = Utils.convertirPxAuFormatUtilisateur(oldGridTop).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        main.isDraggingMove = false;
                    }
                },
                "AlignerMultiSelection"
            );
        }

        /// <summary>
        /// Bouton aligner élément à gauche
        /// </summary>
        public void bt_PositionGauche_Click(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null) return;
            // A multi-selection made of more than one group, or holding ungrouped elements, is
            // aligned inside its selection grid. A single group or a single element is aligned by
            // grid_Class against its parent canvas.
            if (gridFocus.Name == "gridTempSelect" && !EstUnSeulGroupe(gridFocus))
            {
                AlignerMultiSelection(gridFocus, "Gauche");
                return;
            }
            Canvas support = Utils.FindParentCanvas(gridFocus);
            // Nothing happens when no parent Canvas is found.
            if (support != null) grid_Class.getAlignerAGauche(support, gridFocus);
        }

        /// <summary>
        /// Bouton aligner élément à droite
        /// </summary>
        public void bt_PositionDroit_Click(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null) return;
            if (gridFocus.Name == "gridTempSelect" && !EstUnSeulGroupe(gridFocus))
            {
                // "Droite" moves each group's right edge to the selection grid's right edge.
                AlignerMultiSelection(gridFocus, "Droite");
                return;
            }
            Canvas support = Utils.FindParentCanvas(gridFocus);
            if (support != null) grid_Class.getAlignerADroite(support, gridFocus);
        }

        /// <summary>
        /// Bouton aligner élément en bas
        /// </summary>
        public void bt_PositionBottom_Click(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null) return;
            if (gridFocus.Name == "gridTempSelect" && !EstUnSeulGroupe(gridFocus))
            {
                // "Bas" moves each group's bottom edge to the selection grid's bottom edge.
                AlignerMultiSelection(gridFocus, "Bas");
                return;
            }
            Canvas support = Utils.FindParentCanvas(gridFocus);
            if (support != null) grid_Class.getAlignerEnBas(support, gridFocus);
        }

        /// <summary>
        /// Bouton aligner élément en haut
        /// </summary>
        public void bt_PositionTop_Click(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null) return;
            if (gridFocus.Name == "gridTempSelect" && !EstUnSeulGroupe(gridFocus))
            {
                // "Haut" moves each group's top edge to a y of 0 inside the selection grid.
                AlignerMultiSelection(gridFocus, "Haut");
                return;
            }
            Canvas support = Utils.FindParentCanvas(gridFocus);
            if (support != null) grid_Class.getAlignerAuTop(support, gridFocus);
        }

        /// <summary>
        /// Bouton aligner élément au centre horizontal
        /// </summary>
        public void bt_PositionCentreHorison_Click(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null) return;
            if (gridFocus.Name == "gridTempSelect" && !EstUnSeulGroupe(gridFocus))
            {
                // "CentreH" centres each group horizontally inside the selection grid.
                AlignerMultiSelection(gridFocus, "CentreH");
                return;
            }
            Canvas support = Utils.FindParentCanvas(gridFocus);
            if (support != null) grid_Class.getAlignerAuCentreHorisontalement(support, gridFocus);
        }

        /// <summary>
        /// Bouton aligner élément au centre vertical
        /// </summary>
        public void bt_PositionCentreVerticalement_Click(object sender, RoutedEventArgs e)
        {
            if (gridFocus == null) return;
            if (gridFocus.Name == "gridTempSelect" && !EstUnSeulGroupe(gridFocus))
            {
                // "CentreV" centres each group vertically inside the selection grid.
                AlignerMultiSelection(gridFocus, "CentreV");
                return;
            }
            Canvas support = Utils.FindParentCanvas(gridFocus);
            if (support != null) grid_Class.getAlignerAuCentreVerticalement(support, gridFocus);
        }

        // -------------------------------
        // ANCRAGES ET POSITIONS
        // -------------------------------

        public Point ObtenirCoordonneesAncrage(Grid grid, double left, double top)
        {
            // Converts a top-left position to the coordinates of the anchor point set for the
            // grid. For example, a BasDroite anchor, a size of 100 by 40, and a top-left of (10,
            // 20) give (110, 60).
            double width = double.IsNaN(grid.Width) ? grid.ActualWidth : grid.Width;
            double height = double.IsNaN(grid.Height) ? grid.ActualHeight : grid.Height;

            // Récupération du mode
            PointAncrage mode = AssociationAncrage.GetOuCreer(grid).Ancrage;

            double x = left;
            double y = top;

            // Centre anchors add half the width and right anchors add the full width. Left
            // anchors, and any mode not listed, keep x as it is.
            switch (mode)
            {
                case PointAncrage.HautCentre:
                case PointAncrage.Centre:
                case PointAncrage.BasCentre:
                    x += width / 2;
                    break;
                case PointAncrage.HautDroite:
                case PointAncrage.MilieuDroite:
                case PointAncrage.BasDroite:
                    x += width;
                    break;
            }

            // Vertical
            if (mode == PointAncrage.MilieuGauche || mode == PointAncrage.Centre || mode == PointAncrage.MilieuDroite)
            {
                // Middle anchors add half the height, bottom anchors add the full height, and top
                // anchors leave y unchanged.
                y += height / 2;
            }
            else if (mode == PointAncrage.BasGauche || mode == PointAncrage.BasCentre || mode == PointAncrage.BasDroite)
            {
                y += height;
            }
            return new Point(x, y);
        }

        public Point CalculerTopLeftDepuisAncrage(Grid grid, double xSaisi, double ySaisi)
        {
            // Subtracts the same offsets that ObtenirCoordonneesAncrage adds, so the two methods
            // undo each other as long as the grid's size does not change in between.
            double width = double.IsNaN(grid.Width) ? grid.ActualWidth : grid.Width;
            double height = double.IsNaN(grid.Height) ? grid.ActualHeight : grid.Height;

            PointAncrage mode = AssociationAncrage.GetOuCreer(grid).Ancrage;

            double left = xSaisi;
            double top = ySaisi;

            // With a Centre anchor, a width of 100 and a typed x of 200, left becomes 150.
            switch (mode)
            {
                case PointAncrage.HautCentre:
                case PointAncrage.Centre:
                case PointAncrage.BasCentre:
                    left -= width / 2;
                    break;
                case PointAncrage.HautDroite:
                case PointAncrage.MilieuDroite:
                case PointAncrage.BasDroite:
                    left -= width;
                    break;
            }

            // Vertical
            if (mode == PointAncrage.MilieuGauche || mode == PointAncrage.Centre || mode == PointAncrage.MilieuDroite)
            {
                top -= height / 2;
            }
            else if (mode == PointAncrage.BasGauche || mode == PointAncrage.BasCentre || mode == PointAncrage.BasDroite)
            {
                top -= height;
            }

            return new Point(left, top);
        }

        public void bt_ChangerAncrage_Click(object sender, RoutedEventArgs e)
        {
            // With no focused element, or during a mouse drag, the anchor radio buttons have no
            // effect.
            if (gridFocus == null) return;

            // On verrouille si on est en train de bouger la souris pour éviter les conflits
            if (isDraggingMove) return;

            if (sender is RadioButton radio && radio.Tag != null)
            {
                string tag = radio.Tag.ToString();
                PointAncrage oldAncrage = AssociationAncrage.GetOuCreer(gridFocus).Ancrage;
                // Enum.Parse needs the radio button's Tag to be the exact name of a PointAncrage
                // value, and throws otherwise.
                PointAncrage newAncrage = (PointAncrage)Enum.Parse(typeof(PointAncrage), tag);

                // Si l'ancrage change, on calcule la position visuelle actuelle (TopLeft fictif)
                if (oldAncrage != newAncrage)
                {
                    // When the anchor changes, the element is moved so that its rendered corner
                    // stays where it was on screen.
                    Canvas parentCanvas = Utils.FindParentCanvas(gridFocus);
                    if (parentCanvas != null)
                    {
                        // Position visuelle actuelle relative au canvas (ignorer l'origine causée par le RenderTransformOrigin existant)
                        System.Windows.Point anciennePosGlobale = gridFocus.TransformToAncestor(parentCanvas).Transform(new System.Windows.Point(0, 0));

                        // On applique le nouvel ancrage
                        AssociationAncrage.GetOuCreer(gridFocus).Ancrage = newAncrage;

                        // On change le RenderTransformOrigin visuel
                        gridFocus.RenderTransformOrigin = ObtenirRenderTransformOrigin(newAncrage);
                        // UpdateLayout applies the new RenderTransformOrigin right away, so the
                        // next TransformToAncestor call measures the updated position.
                        gridFocus.UpdateLayout();

                        // Le point réel du TopLeft (Canvas coordinate) qui correspond à l'ancien point visuel
                        System.Windows.Point newPosGlobale = gridFocus.TransformToAncestor(parentCanvas).Transform(new System.Windows.Point(0, 0));

                        // On met à jour la position sur le Canvas pour garder visuellement la position
                        double oldLeft = double.IsNaN(Canvas.GetLeft(gridFocus)) ? 0 : Canvas.GetLeft(gridFocus);
                        double oldTop = double.IsNaN(Canvas.GetTop(gridFocus)) ? 0 : Canvas.GetTop(gridFocus);

                        // Canvas Left and Top are shifted back by how far the rendered corner
                        // moved. If the corner moved by (+15, -5), Left drops by 15 and Top rises
                        // by 5. When the element has no render transform, the origin has no effect
                        // and the shift is zero.
                        Canvas.SetLeft(gridFocus, oldLeft - (newPosGlobale.X - anciennePosGlobale.X));
                        Canvas.SetTop(gridFocus, oldTop - (newPosGlobale.Y - anciennePosGlobale.Y));
                    }
                    else
                    {
                        // Fallback si pas de parent
                        AssociationAncrage.GetOuCreer(gridFocus).Ancrage = newAncrage;
                        // Without a parent canvas there is no frame for keeping the position, so
                        // only the anchor and the origin are changed.
                        gridFocus.RenderTransformOrigin = ObtenirRenderTransformOrigin(newAncrage);
                    }

                    // Si multisélection ancrages partagés
                    if (gridFocus.Name == "gridTempSelect" && EstUnSeulGroupe(gridFocus))
                    {
                        // EstUnSeulGroupe has already confirmed that at least one qualifying child
                        // Grid exists, so First finds one. The tag is stored against that group in
                        // AncragesDeGroupes.
                        var groupeIdTemp = AssociationGroupage.GetGroupeId(gridFocus.Children.OfType<Grid>().First(g => g.Name != "br_Contour" && g.Name != "SelectionBox"));
                        if (groupeIdTemp != null)
                        {
                            AssociationGroupage.AncragesDeGroupes[groupeIdTemp] = tag;
                        }
                    }
                }

                // isUpdatingUI stops the TextChanged handlers from re-applying this text. The
                // boxes are refreshed even when the anchor did not change.
                isUpdatingUI = true;
                double gX = double.IsNaN(Canvas.GetLeft(gridFocus)) ? 0 : Canvas.GetLeft(gridFocus);
                double gY = double.IsNaN(Canvas.GetTop(gridFocus)) ? 0 : Canvas.GetTop(gridFocus);
                // The position shown in the boxes is the anchor point, computed from the current
                // Canvas top-left.
                var coordsTemp = ObtenirCoordonneesAncrage(gridFocus, gX, gY);
                tb_Position_X.Text = Utils.convertirPxAuFormatUtilisateur(coordsTemp.X).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                tb_Position_Y.Text = Utils.convertirPxAuFormatUtilisateur(coordsTemp.Y).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                isUpdatingUI = false;
            }
        }
    }
}
