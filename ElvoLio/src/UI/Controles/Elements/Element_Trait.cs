/*
 * Creates, duplicates and edits line elements, each a WPF Line inside a Grid on a canvas. Every
 * creation path names the line from a localized label plus id_Trait and registers the grid-line
 * pair in ElementTraitEnregistre.TousLesElements. The two insert paths also attach a context menu.
 * getInsererTraitAvecCoordonnees, called by the drawing controller, places and sizes the grid from
 * two points and updates usage counters. The editing methods find the line through FindSiblingLine
 * and pass a forward and a reverse lambda to Controle_Z_Y.Instance.ExecuteAction. Both lambdas
 * keep the line's Y at half the stroke thickness and the grid height equal to that thickness.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Main;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ElvoLio.UI.Controles.Elements
{
    public class Element_Trait
    {
        private static LanguageManager _lang => LanguageManager.Instance;
        private Control_Utils utils = new Control_Utils();
        /// <summary>
        /// Shared counter for line names; each creation path reads it and increments it on the same
        /// line.
        /// </summary>
        public int id_Trait = 1;
        private C_Controle_ContexteMenu context_Menu = new C_Controle_ContexteMenu();
        public static Element_Trait Instance { get; } = new Element_Trait();

        public void getInsererTrait(Canvas canvasParent)
        {
            Line ligne = new Line { Name = $"{_lang.GetFromPage("Element", "trait")}_{id_Trait}" }; id_Trait++;
            Grid grid = Element_Grid.Instance.CreerGridDansCanvas(canvasParent, null, ligne);
            grid.Children.Add(ligne);

            CustomizeLigneBase(ligne, grid);
            context_Menu.GetLeContextMenu(ligne, null, null, null);

            ElementTraitEnregistre.TousLesElements.Add(new ElementTraitEnregistre(grid, ligne, ligne.Name));
            grid.UpdateLayout();
            grid.Focus();
        }

        public void getInsererTraitAvecCoordonnees(Canvas canvasParent, System.Windows.Point start, System.Windows.Point end)
        {
            // Example: start (10,10) and end (40,50) give dx 30 and dy 40, so length 50 and angle
            // ≈ 53.13°. The grid is placed at (10,10), 50 wide, holding a horizontal line of that
            // length, and the angle in degrees is passed to Element_Texte.AppliquerRotation.
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double longueur = Math.Sqrt(dx * dx + dy * dy);
            double angle = Math.Atan2(dy, dx) * (180.0 / Math.PI);

            // Two clicks on the same point give length 0, raised to 5, and Atan2(0,0) is 0, so the
            // stub lies horizontal.
            if (longueur < 5) longueur = 5; // Securité taille mini

            Line ligne = new Line { Name = $"{LanguageManager.Instance.GetFromPage("Element", "trait")}_{id_Trait}" }; id_Trait++;
            Grid grid = Element_Grid.Instance.CreerGridDansCanvas(canvasParent, null, ligne);

            // Positionnement absolu exact du point de départ
            Canvas.SetLeft(grid, start.X);
            Canvas.SetTop(grid, start.Y);

            grid.Children.Add(ligne);
            CustomizeLigneBase(ligne, grid);

            // CustomizeLigneBase set the configured width; here the line and grid take the
            // measured length instead, keeping the configured thickness. Y sits at half that
            // thickness, so the stroke is centred in a grid exactly that tall.
            double thicknessAppliquee = ligne.StrokeThickness;
            ligne.X1 = 0;
            ligne.Y1 = thicknessAppliquee / 2;
            ligne.X2 = longueur;
            ligne.Y2 = thicknessAppliquee / 2;

            ligne.Margin = new System.Windows.Thickness(0);
            ligne.Stretch = Stretch.None;
            grid.Width = longueur;
            grid.Height = thicknessAppliquee;
            grid.Background = System.Windows.Media.Brushes.Transparent;

            Element_Texte.AppliquerRotation(grid, angle);
            context_Menu.GetLeContextMenu(ligne, null, null, null);

            ElementTraitEnregistre.TousLesElements.Add(new ElementTraitEnregistre(grid, ligne, ligne.Name));
            grid.Focus();

            // Only this path updates the usage counters; getInsererTrait and getDuplicationTrait
            // leave them alone. The connected user, when there is one, is saved right away, and
            // AppConfig.Save runs in either case.
            AppConfig.Current.Api.TotalTraits++;
            if (UtilisateurManager.UtilisateurConnecte != null)
            {
                UtilisateurManager.UtilisateurConnecte.TotalElementsCrees++;
                UtilisateurManager.SauvegarderUtilisateurs();
            }
            AppConfig.Save();
        }

        public void getDuplicationTrait(Canvas canvasParent, Grid grid_Parent_Cible, Line sourceLine, Grid sourceGrid)
        {
            Line ligne = new Line { Name = $"{_lang.GetFromPage("Element", "trait")}_{id_Trait}" }; id_Trait++;
            // The copy goes into a target grid supplied by the caller rather than a new one, and
            // no context menu is attached here.
            grid_Parent_Cible.Children.Add(ligne);
            DuplicateLigne(ligne, grid_Parent_Cible, sourceLine, sourceGrid);
            ElementTraitEnregistre.TousLesElements.Add(new ElementTraitEnregistre(grid_Parent_Cible, ligne, ligne.Name));
        }

        private void CustomizeLigneBase(Line ligne, Grid parentGrid)
        {
            // Applies the configured appearance. An empty colour string falls back to "#000000",
            // and a conversion that yields no Brush falls back to black. Height and width pass
            // through convertirAuFormatUtilisateur and fall back to 2 and 100 when not positive.
            parentGrid.Background = System.Windows.Media.Brushes.Transparent;

            System.Windows.Media.BrushConverter brushConverter = new System.Windows.Media.BrushConverter();
            Control_Utils utils = new Control_Utils();

            // Applique la couleur depuis les préférences d'apparence du trait
            string couleurStr = AppConfig.Current.Apparence.Trait.Couleur;
            if (string.IsNullOrEmpty(couleurStr))
            {
                couleurStr = "#000000";
            }
            ligne.Stroke = brushConverter.ConvertFromString(couleurStr) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;

            // Utiliser les valeurs de settings
            double hBrut = utils.convertirAuFormatUtilisateur(AppConfig.Current.Apparence.Trait.Hauteur);
            double wBrut = utils.convertirAuFormatUtilisateur(AppConfig.Current.Apparence.Trait.Largeur);
            double h = hBrut > 0 ? hBrut : 2;
            double w = wBrut > 0 ? wBrut : 100;

            // Example with h 2 and w 100: thickness 2, with the line running from x 1 to 99 at y 1
            // inside a 100 by 2 grid. With flat caps, the stroke covers exactly x 1 to 99.
            ligne.StrokeThickness = h;
            ligne.X1 = h / 2;
            ligne.X2 = w - (h / 2);
            ligne.Y1 = h / 2;
            ligne.Y2 = h / 2;

            ligne.StrokeStartLineCap = System.Windows.Media.PenLineCap.Flat;
            ligne.StrokeEndLineCap = System.Windows.Media.PenLineCap.Flat;
            ligne.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ligne.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ligne.Margin = new System.Windows.Thickness(0);
            ligne.Stretch = Stretch.None;

            parentGrid.Width = w;
            parentGrid.Height = h;
        }

        private void DuplicateLigne(Line targetLine, Grid targetGrid, Line sourceLine, Grid sourceGrid)
        {
            targetGrid.Background = sourceGrid.Background;
            targetLine.X1 = sourceLine.X1; targetLine.Y1 = sourceLine.Y1;
            targetLine.X2 = sourceLine.X2; targetLine.Y2 = sourceLine.Y2;
            targetLine.Stroke = sourceLine.Stroke;
            targetLine.StrokeThickness = sourceLine.StrokeThickness;
            targetLine.StrokeDashArray = sourceLine.StrokeDashArray;
            targetLine.StrokeStartLineCap = sourceLine.StrokeStartLineCap;
            targetLine.StrokeEndLineCap = sourceLine.StrokeEndLineCap;
            targetLine.VerticalAlignment = sourceLine.VerticalAlignment;
            targetLine.HorizontalAlignment = sourceLine.HorizontalAlignment;
            targetLine.Margin = sourceLine.Margin;
            targetLine.Stretch = sourceLine.Stretch;

            targetLine.RenderTransformOrigin = sourceLine.RenderTransformOrigin;
            // The transform is cloned, so later changes to the copy's transform leave the source's
            // transform untouched.
            if (sourceLine.RenderTransform != null)
                targetLine.RenderTransform = sourceLine.RenderTransform.CloneCurrentValue();
        }

        public static Line? FindSiblingLine(Grid grid)
        {
            // The first Line child wins; null when the grid holds none.
            foreach (var child in grid.Children) if (child is Line l) return l;
            return null;
        }

        public static void ModifierTaille(Grid gridFocus, double? targetWidthPx, double? targetHeightPx, bool garderProportions)
        {
            Line? ligne = FindSiblingLine(gridFocus);
            if (ligne == null) return;

            // Width is read from X2 and height from the stroke thickness. A null target keeps the
            // old value, and results are floored at 2 wide and 1 tall.
            double oldWidth = ligne.X2;
            double oldHeight = ligne.StrokeThickness;

            double newWidth = Math.Max(2, targetWidthPx ?? oldWidth);
            double newHeight = Math.Max(1, targetHeightPx ?? oldHeight);

            // Proportions apply only when exactly one target is given. Example: old size 100 by 2
            // with a width target of 200 gives ratio 2, so the height becomes 4.
            if (garderProportions)
            {
                if (targetWidthPx != null && targetHeightPx == null)
                {
                    double ratio = newWidth / oldWidth;
                    newHeight = Math.Max(1, oldHeight * ratio);
                }
                else if (targetHeightPx != null && targetWidthPx == null)
                {
                    double ratio = newHeight / oldHeight;
                    newWidth = Math.Max(2, oldWidth * ratio);
                }
            }

            // The first lambda applies the new size and the second restores the old one; both set
            // X1 to 0 and keep the stroke centred vertically in the grid.
            Controle_Z_Y.Instance.ExecuteAction(
                () =>
                {
                    ligne.X1 = 0; ligne.X2 = newWidth;
                    ligne.StrokeThickness = newHeight;
                    ligne.Y1 = newHeight / 2; ligne.Y2 = newHeight / 2;
                    gridFocus.Width = newWidth;
                    gridFocus.Height = newHeight;
                },
                () =>
                {
                    ligne.X1 = 0; ligne.X2 = oldWidth;
                    ligne.StrokeThickness = oldHeight;
                    ligne.Y1 = oldHeight / 2; ligne.Y2 = oldHeight / 2;
                    gridFocus.Width = oldWidth;
                    gridFocus.Height = oldHeight;
                },
                "ModifierTaille"
            );
        }

        public void getChangerCouleur(Grid gridParent, System.Windows.Media.Brush oldColor, System.Windows.Media.Brush newColor)
        {
            // Both brushes come from the caller, so the reverse lambda restores whatever was
            // passed as oldColor, not a value read from the line.
            Line? ligne = FindSiblingLine(gridParent);
            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (ligne != null) ligne.Stroke = newColor; },
                () => { if (ligne != null) ligne.Stroke = oldColor; },
                "getChangerCouleur"
            );
        }

        public void getChangerEpaisseur(Grid gridParent, double oldThickness, double newThickness)
        {
            Line? ligne = FindSiblingLine(gridParent);
            // Thickness changes also move Y1, Y2 and the grid height so the stroke stays centred
            // in a grid of matching height; width is untouched.
            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (ligne != null) { ligne.StrokeThickness = newThickness; ligne.Y1 = newThickness / 2; ligne.Y2 = newThickness / 2; gridParent.Height = newThickness; } },
                () => { if (ligne != null) { ligne.StrokeThickness = oldThickness; ligne.Y1 = oldThickness / 2; ligne.Y2 = oldThickness / 2; gridParent.Height = oldThickness; } },
                "getChangerEpaisseur"
            );
        }

        public void getMettreEnPointille(Grid gridParent, System.Windows.Media.DoubleCollection? oldDash, System.Windows.Media.DoubleCollection? newDash)
        {
            // The caller supplies both dash arrays, and either may be null.
            Line? ligne = FindSiblingLine(gridParent);
            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (ligne != null) ligne.StrokeDashArray = newDash; },
                () => { if (ligne != null) ligne.StrokeDashArray = oldDash; },
                "getMettreEnPointille"
            );
        }
    }
}
