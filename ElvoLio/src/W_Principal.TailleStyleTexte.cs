/*
 * Handles the main window's property panel fields that act on the focused element grid
 * `gridFocus`: size, text width limit, border, corner radius, bold, italic, underline and spacing.
 * Each handler parses what the user typed, converts it from user units to pixels with
 * `Utils.convertirAuFormatUtilisateur`, and hands the pixel value to the per-type `Element_*`
 * classes. Resizing goes through `AppliquerTailleAElement`, which picks the element class from the
 * grid's child types. A multi-selection grid named "gridTempSelect" is scaled against sizes cached
 * in `Tag`, and its changes are recorded as do/undo lambdas inside a `Controle_Z_Y` transaction.
 * The handlers share `gridFocus`, `isDraggingMove` and `isUpdatingSize`.
 * `ActualiserAffichageTailleGrid` rewrites the size boxes with their handlers detached, so
 * refreshing the display never triggers a resize.
 */
using ElvoLio.Controleur.Variables;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace ElvoLio
{
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shows the focused grid's current size, in user units, in the width and height boxes. The
        /// style buttons and spacing handlers call it after a change, since those changes can alter
        /// the grid's measured size.
        /// </summary>
        private void ActualiserAffichageTailleGrid()
        {
            if (gridFocus == null) 
                return;

            // Forces a layout pass first, so that `ActualWidth` and `ActualHeight` reflect any
            // change just made rather than the previous layout.
            gridFocus.UpdateLayout();
            // The flag and the detached handlers together keep the two text assignments below from
            // being read back as user input. Without them, writing the boxes would resize the grid
            // again.
            this.isUpdatingSize = true;

            this.tb_Taille_W.TextChanged -= this.tb_Taille_W_TextChanged;
            this.tb_Taille_H.TextChanged -= this.tb_Taille_H_TextChanged;

            // Grilles en Auto : si Height/Width est NaN, on prend l'ActualSize
            double actualW = double.IsNaN(gridFocus.Width) ? gridFocus.ActualWidth : gridFocus.Width;
            // An auto-sized grid has `Width` or `Height` as NaN, so its rendered size is used
            // instead. A fixed size is taken as set, even if layout renders it differently.
            double actualH = double.IsNaN(gridFocus.Height) ? gridFocus.ActualHeight : gridFocus.Height;

            // Formats with at most two decimals and the invariant culture, so the separator is
            // always '.', matching what the handlers parse. For example, 3.14159 becomes "3.14"
            // and 2.5 stays "2.5".
            tb_Taille_W.Text = this.Utils.convertirPxAuFormatUtilisateur(actualW).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            tb_Taille_H.Text = this.Utils.convertirPxAuFormatUtilisateur(actualH).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            // The handlers are re-attached before the flag is cleared, so a later user edit is
            // handled normally.
            this.tb_Taille_W.TextChanged += this.tb_Taille_W_TextChanged;
            this.tb_Taille_H.TextChanged += this.tb_Taille_H_TextChanged;
            this.isUpdatingSize = false;
        }

        /// <summary>
        /// Resizes one element grid by dispatching on the kinds of children it holds. Each matching
        /// child calls `ModifierTaille` with the whole grid `cible`, not with the child. A grid
        /// with two matching children therefore gets two calls. A null `targetW` or `targetH` means
        /// that dimension is not set directly, and `isProportionnel` is passed on for the element
        /// class to apply.
        /// </summary>
        private void AppliquerTailleAElement(Grid cible, double? targetW, double? targetH, bool isProportionnel)
        {
            // Checks run in order: TextBox, Ellipse, Rectangle, Image, Line. Children of any other
            // type (for example a Path or a Thumb) trigger nothing.
            foreach (var item in cible.Children)
            {
                if (item is TextBox)
                {
                    // A text grid is resized by the text class, whatever other children the grid
                    // holds.
                    Element_Texte.ModifierTaille(cible, targetW, targetH, isProportionnel);
                }
                else if (item is Ellipse)
                {
                    Element_Ellipse.ModifierTaille(cible, targetW, targetH, isProportionnel);
                }
                else if (item is Rectangle)
                {
                    Element_Rectangle.ModifierTaille(cible, targetW, targetH, isProportionnel);
                }
                else if (item is Image subImg)
                {
                    // On différencie un QR Code d'une image classique via son nom
                    if (subImg.Name.StartsWith("Code"))
                        Element_Code.ModifierTaille(cible, targetW, targetH, isProportionnel);
                    else if (subImg.Name.StartsWith("Rfid"))
                        Element_Rfid.ModifierTaille(cible, targetW, targetH, isProportionnel);
                    else
                        Element_Image.ModifierTaille(cible, targetW, targetH, isProportionnel);
                }
                else if (item is Line)
                {
                    // A Line child is resized by the trait element class.
                    Element_Trait.ModifierTaille(cible, targetW, targetH, isProportionnel);
                }
            }
        }

        /// <summary>
        /// Applies a height typed in the height box, either to a single element grid or, for a
        /// multi-selection group, to every grouped child in proportion. When the lock-size checkbox
        /// is on, the width box is then refreshed to the resulting width.
        /// </summary>
        public void tb_Taille_H_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignored while an element is being dragged, when nothing is focused, and while
            // `ActualiserAffichageTailleGrid` is writing the boxes.
            if (isDraggingMove || gridFocus == null) return;
            if (isUpdatingSize) return;
            // An empty box or a lone "-" is an entry still being typed, so it is skipped rather
            // than parsed.
            if (string.IsNullOrWhiteSpace(tb_Taille_H.Text) || tb_Taille_H.Text == "-") return;

            if (Utils.IsNumeric(tb_Taille_H.Text))
            {
                // A comma is accepted as a decimal separator by turning it into '.' before an
                // invariant-culture parse. For example, "2,5" is parsed as 2.5.
                double nouvelleHauteurUI = double.Parse(tb_Taille_H.Text.Replace(',', '.'), CultureInfo.InvariantCulture);

                // ANTI-CRASH : Bloque les valeurs ridiculement petites qui ruinent les calculs mathématiques
                if (nouvelleHauteurUI < 0.05) return;

                // Every change made by this edit is grouped into one transaction. The commit sits
                // in `finally`, so it also runs if resizing throws or returns early.
                Controle_Z_Y.Instance.BeginTransaction();
                try
                {
                    // `convertirAuFormatUtilisateur` turns the user-unit value into pixels.
                    // `ActualiserAffichageTailleGrid` uses `convertirPxAuFormatUtilisateur` for
                    // the opposite direction.
                    double targetPx = this.Utils.convertirAuFormatUtilisateur(nouvelleHauteurUI);
                    bool isProportionnel = cb_BloquerTaille.IsChecked == true;

                    // A multi-selection group is not resized through an element class. Each child
                    // grid is scaled by the ratio of the new height to the group's initial height.
                    if (gridFocus.Name == "gridTempSelect")
                    {
                        // The reference sizes are captured only on the first resize of the group,
                        // while `Tag` is still null. Later edits scale from these same references
                        // instead of from the current size, so repeated edits do not compound. A
                        // child grid added after this capture has no `double[]` `Tag` and is left
                        // unscaled.
                        if (gridFocus.Tag == null)
                        {
                            // Layout is updated first so the captured actual sizes are current.
                            gridFocus.UpdateLayout();
                            // ANTI-CRASH : Si l'ActualWidth ou la Taille est 0 (Auto), on la force à 1
                            gridFocus.Tag = new double[] { gridFocus.ActualWidth > 0 ? gridFocus.ActualWidth : 1, gridFocus.ActualHeight > 0 ? gridFocus.ActualHeight : 1 };

                            foreach (var child in gridFocus.Children)
                            {
                                if (child is Grid g)
                                {
                                    double childW = double.IsNaN(g.Width) ? g.ActualWidth : g.Width;
                                    double childH = double.IsNaN(g.Height) ? g.ActualHeight : g.Height;
                                    // Each child's reference is stored as [width, height, margin
                                    // left, margin top]. The scaling loop reads these by index.
                                    g.Tag = new double[] { childW, childH, g.Margin.Left, g.Margin.Top };
                                }
                            }
                        }

                        double[] initialGridSize = (double[])gridFocus.Tag;
                        // Worked example: initial group height 200 and target 300 give a `scaleY`
                        // of 1.5. A child with an initial height of 50 and a top margin of 40
                        // becomes 75 high with a top margin of 60.
                        double scaleY = targetPx / initialGridSize[1];

                        // The group's current size is captured before any change, so the undo
                        // lambda can restore it.
                        double oldGridW = double.IsNaN(gridFocus.Width) ? gridFocus.ActualWidth : gridFocus.Width;
                        double oldGridH = double.IsNaN(gridFocus.Height) ? gridFocus.ActualHeight : gridFocus.Height;
                        var oldMargins = new Dictionary<Grid, Thickness>();
                        var newMargins = new Dictionary<Grid, Thickness>();

                        foreach (var child in gridFocus.Children)
                        {
                            // Only child grids carrying the cached reference array are scaled.
                            // Other children of the group are skipped.
                            if (child is Grid g && g.Tag is double[] childInit)
                            {
                                oldMargins[g] = g.Margin;
                                double newH = childInit[1] * scaleY;
                                // The child's own size is changed here, directly. Only its margin,
                                // and the group's size, go into the do/undo lambdas below.
                                AppliquerTailleAElement(g, null, newH, isProportionnel);
                                double newTop = childInit[3] * scaleY;
                                // When unlocked, only the vertical position scales and the left
                                // margin stays as it is. When locked, the left margin scales by
                                // the same factor as the height.
                                double newLeft = isProportionnel ? (childInit[2] * scaleY) : g.Margin.Left;
                                // The right and bottom margins are both set to -9999 on every
                                // scaled child.
                                newMargins[g] = new Thickness(newLeft, newTop, -9999, -9999);
                            }
                        }

                        double newGridH = targetPx;
                        // With the lock on, the group width follows the same ratio. For example,
                        // an initial width of 400 at scale 1.5 becomes 600. With the lock off, the
                        // width stays unchanged.
                        double newGridW = isProportionnel ? (initialGridSize[0] * scaleY) : oldGridW;

                        // Both the apply and the revert lambdas capture the group grid as it is
                        // now, so undo or redo always act on this group.
                        var groupe = gridFocus;
                        // The first lambda applies the new margins and group size, the second
                        // restores the captured ones. Both are recorded under this handler's name.
                        Controle_Z_Y.Instance.ExecuteAction(() =>
                        {
                            foreach (var kv in newMargins) kv.Key.Margin = kv.Value;
                            groupe.Height = newGridH;
                            groupe.Width = newGridW;
                        }, () =>
                        {
                            foreach (var kv in oldMargins) kv.Key.Margin = kv.Value;
                            groupe.Height = oldGridH;
                            groupe.Width = oldGridW;
                        }, "tb_Taille_H_TextChanged");
                    }
                    else
                    {
                        // For a single element, only the height is given. Whether the width
                        // follows is left to the element class through `isProportionnel`.
                        AppliquerTailleAElement(gridFocus, null, targetPx, isProportionnel);
                    }

                    // With the lock on, the width has changed as well, so the width box is
                    // rewritten. Its handler is detached meanwhile so that rewriting does not
                    // start a width resize in turn.
                    if (isProportionnel)
                    {
                        gridFocus.UpdateLayout();
                        this.tb_Taille_W.TextChanged -= this.tb_Taille_W_TextChanged;
                        double actualW = double.IsNaN(gridFocus.Width) ? gridFocus.ActualWidth : gridFocus.Width;
                        tb_Taille_W.Text = this.Utils.convertirPxAuFormatUtilisateur(actualW).ToString("0.##", CultureInfo.InvariantCulture);
                        this.tb_Taille_W.TextChanged += this.tb_Taille_W_TextChanged;
                    }
                }
                finally
                {
                    Controle_Z_Y.Instance.CommitTransaction("tb_Taille_H_TextChanged");
                }
            }
        }

        /// <summary>
        /// Mirror of the height handler for the width box. It scales the group's children by
        /// `scaleX`, and with the lock on it refreshes the height box.
        /// </summary>
        public void tb_Taille_W_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isDraggingMove || gridFocus == null) return;
            if (isUpdatingSize) return;
            // Same guards as for height: no drag, a focused grid, no refresh in progress, and not
            // an empty or partial "-" entry.
            if (string.IsNullOrWhiteSpace(tb_Taille_W.Text) || tb_Taille_W.Text == "-") return;

            if (Utils.IsNumeric(tb_Taille_W.Text))
            {
                double nouvelleLargeurUI = double.Parse(tb_Taille_W.Text.Replace(',', '.'), CultureInfo.InvariantCulture);

                // ANTI-CRASH : Bloque les valeurs ridiculement petites qui ruinent les calculs mathématiques
                if (nouvelleLargeurUI < 0.05) return;

                Controle_Z_Y.Instance.BeginTransaction();
                try
                {
                    double targetPx = this.Utils.convertirAuFormatUtilisateur(nouvelleLargeurUI);
                    bool isProportionnel = cb_BloquerTaille.IsChecked == true;

                    // A group caches its initial sizes in `Tag` on the first resize. A zero actual
                    // size is stored as 1, so the division below never divides by zero.
                    if (gridFocus.Name == "gridTempSelect")
                    {
                        if (gridFocus.Tag == null)
                        {
                            gridFocus.UpdateLayout();
                            gridFocus.Tag = new double[] { gridFocus.ActualWidth > 0 ? gridFocus.ActualWidth : 1, gridFocus.ActualHeight > 0 ? gridFocus.ActualHeight : 1 };

                            foreach (var child in gridFocus.Children)
                            {
                                if (child is Grid g)
                                {
                                    double childW = double.IsNaN(g.Width) ? g.ActualWidth : g.Width;
                                    double childH = double.IsNaN(g.Height) ? g.ActualHeight : g.Height;
                                    g.Tag = new double[] { childW, childH, g.Margin.Left, g.Margin.Top };
                                }
                            }
                        }

                        double[] initialGridSize = (double[])gridFocus.Tag;
                        // Example: initial group width 400 and target 200 give a `scaleX` of 0.5.
                        // A child that was 100 wide at left 80 becomes 50 wide at left 40.
                        double scaleX = targetPx / initialGridSize[0];

                        double oldGridW = double.IsNaN(gridFocus.Width) ? gridFocus.ActualWidth : gridFocus.Width;
                        double oldGridH = double.IsNaN(gridFocus.Height) ? gridFocus.ActualHeight : gridFocus.Height;
                        var oldMargins = new Dictionary<Grid, Thickness>();
                        var newMargins = new Dictionary<Grid, Thickness>();

                        foreach (var child in gridFocus.Children)
                        {
                            if (child is Grid g && g.Tag is double[] childInit)
                            {
                                oldMargins[g] = g.Margin;
                                double newW = childInit[0] * scaleX;
                                AppliquerTailleAElement(g, newW, null, isProportionnel);
                                double newLeft = childInit[2] * scaleX;
                                // With the lock off, only the horizontal position scales and the
                                // top margin stays as it is.
                                double newTop = isProportionnel ? (childInit[3] * scaleX) : g.Margin.Top;
                                newMargins[g] = new Thickness(newLeft, newTop, -9999, -9999);
                            }
                        }

                        double newGridW = targetPx;
                        // The group height scales with the width only when the lock is on.
                        // Otherwise it keeps its current value.
                        double newGridH = isProportionnel ? (initialGridSize[1] * scaleX) : oldGridH;

                        var groupe = gridFocus;
                        Controle_Z_Y.Instance.ExecuteAction(() =>
                        {
                            foreach (var kv in newMargins) kv.Key.Margin = kv.Value;
                            groupe.Width = newGridW;
                            groupe.Height = newGridH;
                        }, () =>
                        {
                            foreach (var kv in oldMargins) kv.Key.Margin = kv.Value;
                            groupe.Width = oldGridW;
                            groupe.Height = oldGridH;
                        }, "tb_Taille_W_TextChanged");
                    }
                    else
                    {
                        // A single element receives only the width. The height is left to the
                        // element class according to the lock.
                        AppliquerTailleAElement(gridFocus, targetPx, null, isProportionnel);
                    }

                    if (isProportionnel)
                    {
                        gridFocus.UpdateLayout();
                        this.tb_Taille_H.TextChanged -= this.tb_Taille_H_TextChanged;
                        double actualH = double.IsNaN(gridFocus.Height) ? gridFocus.ActualHeight : gridFocus.Height;
                        tb_Taille_H.Text = this.Utils.convertirPxAuFormatUtilisateur(actualH).ToString("0.##", CultureInfo.InvariantCulture);
                        this.tb_Taille_H.TextChanged += this.tb_Taille_H_TextChanged;
                    }
                }
                finally
                {
                    Controle_Z_Y.Instance.CommitTransaction("tb_Taille_W_TextChanged");
                }
            }
        }
        /// <summary>
        /// Toggles the width-limit checkbox, then applies the resulting state. A null `IsChecked`
        /// stays null after negation and is handled as limited by `getEtatLimiterTaille`.
        /// </summary>
        private void bt_LimiteTaille_Click(object sender, RoutedEventArgs e)
        {
            cb_LimiterTaille.IsChecked = !cb_LimiterTaille.IsChecked;
            getEtatLimiterTaille();
        }

        /// <summary>
        /// Applies the width-limit checkbox's state.
        /// </summary>
        private void cb_LimiterTaille_Checked(object sender, RoutedEventArgs e)
        {
            getEtatLimiterTaille();
        }

        /// <summary>
        /// Switches the focused text element between free width and a fixed maximum width. The
        /// button's background color shows the current mode.
        /// </summary>
        private void getEtatLimiterTaille()
        {
            if (gridFocus == null) return;

            // These lookups return the grid's text box and its associated path. The geometry is
            // rebuilt only when both are found.
            TextBox txt = Element_Texte.FindSiblingTextBox(gridFocus);
            Path path = Element_Texte.FindSiblingPath(gridFocus);

            // Only an explicit false counts as unlimited. Both true and null take the limited
            // branch.
            if (cb_LimiterTaille.IsChecked == false)
            {
                bt_LimiteTaille.SetResourceReference(Control.BackgroundProperty, "Couleur_Back_TextBox");

                var assoc = AssociationLimiteTexte.FindAssociation(gridFocus);
                // The limit flag is cleared even when no text box or path is found in the grid.
                if (assoc != null) assoc.EstLimite = false;

                if (txt != null && path != null)
                {
                    Element_Texte.MettreAJourGeometrie(txt, path);

                    // Width and height are reset to NaN so the grid sizes itself to its content
                    // after the geometry is rebuilt.
                    gridFocus.Height = double.NaN;
                    gridFocus.Width = double.NaN;
                }
            }
            else
            {
                bt_LimiteTaille.SetResourceReference(Control.BackgroundProperty, "Couleur_Bleu_Clair");

                if (txt != null && path != null)
                {
                    // The limit is set to fixed before the geometry update, so the update already
                    // uses limited mode.
                    AssociationLimiteTexte.SetLimite(gridFocus, true); // PASSE EN MODE FIXE
                    Element_Texte.MettreAJourGeometrie(txt, path);

                    gridFocus.Height = double.NaN;
                    gridFocus.Width = double.NaN;
                }
            }
        }

        /// <summary>
        /// Sets the maximum width, in user units, of the focused text element. The old pixel value
        /// is passed along with the new one to `SetLimiteMaxUtilisateur`.
        /// </summary>
        public void tb_LimiteMax_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null || isDraggingMove) return;

            // `NumberStyles.Any` with the invariant culture accepts signs and other number forms.
            // Unlike the size boxes, text that does not parse is simply ignored.
            if (double.TryParse(tb_LimiteMax.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double newMaxUtilisateur))
            {
                // The current limit is read before the change, so the old and new values both
                // reach the setter.
                double oldMaxPx = AssociationLimiteTexte.GetLargeurMax(gridFocus);
                // L'utilisateur saisit en CM ou PX, on le convertit de suite en PX pour le moteur graphique
                double newMaxPx = (newMaxUtilisateur <= 0) ? 0 : this.Utils.convertirAuFormatUtilisateur(newMaxUtilisateur);

                Element_Texte.Instance.SetLimiteMaxUtilisateur(gridFocus, oldMaxPx, newMaxPx);
            }
        }

        /// <summary>
        /// Sets the border thickness of every Ellipse and Rectangle child of the focused grid. Zero
        /// is accepted and negative values are ignored.
        /// </summary>
        private void tb_Taille_Bordure_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isDraggingMove || gridFocus == null) return;
            if (string.IsNullOrWhiteSpace(tb_Taille_Bordure.Text) || tb_Taille_Bordure.Text == "-") return;
            if (Utils.IsNumeric(tb_Taille_Bordure.Text))
            {
                double nouvTailleBordure = double.Parse(tb_Taille_Bordure.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                if (nouvTailleBordure < 0) return;

                double targetPx = this.Utils.convertirAuFormatUtilisateur(nouvTailleBordure);

                // Each shape is passed to its element class together with its grid. Other children
                // are skipped.
                foreach (var item in gridFocus.Children)
                {
                    if (item is Ellipse ell)
                        Element_Ellipse.ModifierBordure(gridFocus, ell, targetPx);
                    else if (item is Rectangle rect)
                        Element_Rectangle.ModifierBordure(gridFocus, rect, targetPx);
                }
            }
        }

        /// <summary>
        /// Sets the corner radius of the focused grid's rectangles and moves the radius handle to
        /// match. Each rectangle's change is recorded as its own do/undo action.
        /// </summary>
        public void tb_Arrondi_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isDraggingMove || gridFocus == null) return;
            if (string.IsNullOrWhiteSpace(tb_Arrondi.Text) || tb_Arrondi.Text == "-") return;

            if (Utils.IsNumeric(tb_Arrondi.Text))
            {
                double nouvelArrondi = double.Parse(tb_Arrondi.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                if (nouvelArrondi < 0) return;

                double targetPx = this.Utils.convertirAuFormatUtilisateur(nouvelArrondi);

                foreach (var item in gridFocus.Children)
                {
                    // Rectangles with no name, or whose name contains "curseur", are left out.
                    // Every other rectangle child gets the radius.
                    if (item is Rectangle rectangle && rectangle.Name != null && !rectangle.Name.Contains("curseur"))
                    {
                        double oldRadius = rectangle.RadiusX;
                        // The radius is clamped to half the grid's smaller actual side. For
                        // example, on an 80×40 grid a request of 30 px becomes min(30, 20) = 20.
                        double actuelMinSize = Math.Min(gridFocus.ActualWidth, gridFocus.ActualHeight) / 2;
                        double newRadius = Math.Min(targetPx, actuelMinSize);

                        // `RadiusX` and `RadiusY` are always set together, so the corners stay
                        // circular. Undo restores the previous `RadiusX` to both.
                        Controle_Z_Y.Instance.ExecuteAction(() =>
                        {
                            rectangle.RadiusX = newRadius;
                            rectangle.RadiusY = newRadius;
                        }, () =>
                        {
                            rectangle.RadiusX = oldRadius;
                            rectangle.RadiusY = oldRadius;
                        }, "tb_Arrondi_TextChanged");

                        // The handle is the first Thumb whose name starts with "radiusThumb". Its
                        // top margin is the new radius minus 6. This margin is set directly and is
                        // not part of the undo action.
                        var thumb = gridFocus.Children.OfType<Thumb>().FirstOrDefault(t => t.Name != null && t.Name.StartsWith("radiusThumb"));
                        if (thumb != null) thumb.Margin = new Thickness(0, newRadius - 6, -25, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the bold button as active (light-blue resource) when the text box is bold, and as
        /// neutral otherwise.
        /// </summary>
        private void etatBoutonGras(TextBox text)
        {
            if (text.FontWeight != FontWeights.Bold)
            {
                this.bt_Gras.SetResourceReference(BackgroundProperty, "Couleur_Back_TextBox");
                return;
            }
            else
            {
                this.bt_Gras.SetResourceReference(BackgroundProperty, "Couleur_Bleu_Clair");
                return;
            }
        }

        /// <summary>
        /// Applies the bold change to the focused grid through `texte`. The button state is then
        /// read back from the text boxes, so it reflects the actual result.
        /// </summary>
        private void bt_Gras_Click(object sender, RoutedEventArgs e)
        {
            Button? current_button = sender as Button;

            if (this.gridFocus == null)
                return;

            this.texte.getGrasLeText(this.gridFocus);

            // With several text boxes, the button ends up showing the state of the last one.
            foreach (var item in this.gridFocus.Children)
            {
                if (item is TextBox textbox)
                    etatBoutonGras(textbox);
            }

            // The size boxes are refreshed because the style change can change the measured size
            // of the text grid.
            ActualiserAffichageTailleGrid();
        }

        /// <summary>
        /// Shows the italic button as active when the text box's font style is italic.
        /// </summary>
        private void etatBoutonItalic(TextBox text)
        {
            if (text.FontStyle != FontStyles.Italic)
            {
                this.bt_Italic.SetResourceReference(BackgroundProperty, "Couleur_Back_TextBox");
                return;
            }
            else
            {
                this.bt_Italic.SetResourceReference(BackgroundProperty, "Couleur_Bleu_Clair");
                return;
            }
        }

        /// <summary>
        /// Applies the italic change through `texte`, syncs the button from each text box, then
        /// refreshes the displayed size.
        /// </summary>
        private void bt_Italic_Click(object sender, RoutedEventArgs e)
        {
            Button? current_button = sender as Button;

            if (this.gridFocus == null)
                return;

            this.texte.getItalicLeText(this.gridFocus);

            foreach (var item in this.gridFocus.Children)
            {
                if (item is TextBox textbox)
                    etatBoutonItalic(textbox);
            }

            ActualiserAffichageTailleGrid();
        }

        /// <summary>
        /// Shows the underline button as active when the text box's decorations compare equal to
        /// `TextDecorations.Underline`.
        /// </summary>
        private void etatBoutonUnderline(TextBox text)
        {
            if (text.TextDecorations != TextDecorations.Underline)
            {
                this.bt_UnderLine.SetResourceReference(BackgroundProperty, "Couleur_Back_TextBox");
                return;
            }
            else
            {
                this.bt_UnderLine.SetResourceReference(BackgroundProperty, "Couleur_Bleu_Clair");
                return;
            }
        }

        /// <summary>
        /// Applies the underline change through `texte`, syncs the button from each text box, then
        /// refreshes the displayed size.
        /// </summary>
        private void bt_Underline_Click(object sender, RoutedEventArgs e)
        {
            Button? current_button = sender as Button;

            if (this.gridFocus == null)
                return;

            this.texte.getUnderlineLeTexte(this.gridFocus);

            foreach (var item in this.gridFocus.Children)
            {
                if (item is TextBox textbox)
                    etatBoutonUnderline(textbox);
            }

            ActualiserAffichageTailleGrid();
        }
        
        /// <summary>
        /// Sets the line spacing of the focused text. The value typed in user units is converted to
        /// pixels, with 0 kept as 0 without conversion. The typography association is created if
        /// missing, and its current value is passed as the old spacing.
        /// </summary>
        public void tb_Espacement_Ligne_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null || isDraggingMove) return;

            double newLSUtilisateur;
            if (double.TryParse(tb_Espacement_Ligne.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out newLSUtilisateur))
            {
                var assoc = AssociationTypographie.GetOuCreer(gridFocus);
                // No lower bound is applied here, so a negative value that parses is converted and
                // passed on as is.
                double newLSPx = (newLSUtilisateur == 0) ? 0 : this.Utils.convertirAuFormatUtilisateur(newLSUtilisateur);

                Element_Texte.Instance.SetEspacementLigne(gridFocus, assoc.EspacementLigne, newLSPx);
                // Line spacing changes the text's height, so the size boxes are refreshed.
                ActualiserAffichageTailleGrid();
            }
        }

        /// <summary>
        /// Sets the character spacing of the focused text. Parsing, the zero case and the old/new
        /// pair work exactly as for line spacing.
        /// </summary>
        public void tb_Espacement_Caractere_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null || isDraggingMove) return;

            double newCSUtilisateur;
            if (double.TryParse(tb_Espacement_Caractere.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out newCSUtilisateur))
            {
                var assoc = AssociationTypographie.GetOuCreer(gridFocus);
                double newCSPx = (newCSUtilisateur == 0) ? 0 : this.Utils.convertirAuFormatUtilisateur(newCSUtilisateur);

                Element_Texte.Instance.SetEspacementCaractere(gridFocus, assoc.EspacementCaractere, newCSPx);
                // Character spacing changes the text's width, so the size boxes are refreshed.
                ActualiserAffichageTailleGrid();
            }
        }
    }
}
