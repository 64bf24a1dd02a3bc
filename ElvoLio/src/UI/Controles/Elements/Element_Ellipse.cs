/*
 * Creates, duplicates, restores from XML and edits WPF ellipses, each held inside a Grid.
 * Insertion names the ellipse from a localized label plus a running counter, wraps it in a Grid
 * from Element_Grid, and applies default colours and size from the appearance settings. It then
 * bumps the usage counters and saves the configuration. Size, border and colour edits go through
 * Controle_Z_Y.Instance.ExecuteAction as a do lambda plus an undo lambda. The old values are
 * captured before the change so it can be reversed. Callers share the single Instance, so the name
 * counter keeps rising across every canvas.
 */
using System;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;

namespace ElvoLio.UI.Controles.Elements
{
    internal class Element_Ellipse
    {
        private Control_Utils utils = new Control_Utils();
        private Gestion_Des_Logs logs = new Gestion_Des_Logs();

        public static Element_Ellipse Instance { get; } = new Element_Ellipse();

        private static LanguageManager _lang => LanguageManager.Instance;

        /// <summary>
        /// Next number for ellipse names, starting at 1 and incremented after each insertion or
        /// duplication. With a label "X", the first name is "X_1" and the next "X_2".
        /// </summary>
        public int id_Ellipse = 1;

        #region Insertion_Ellipse
        public void getInsererEllipse(Canvas canvasParent)
        {
            var ellipse = new Ellipse { Name = $"{_lang.GetFromPage("Element", "cercle")}_{id_Ellipse}" };
            id_Ellipse++;

            // The new ellipse is handed to Element_Grid before it becomes the grid's child on the
            // next line.
            var grid = Element_Grid.Instance.CreerGridDansCanvas(canvasParent, null, ellipse);

            grid.Children.Add(ellipse);
            CustomizeEllipse(ellipse, grid);

            // UpdateLayout forces a layout pass, so the grid has real sizes before it takes focus.
            grid.UpdateLayout();
            grid.Focus();

            // The global ellipse total always increments. The per-user total is only updated and
            // saved when someone is logged in. AppConfig.Save runs either way.
            AppConfig.Current.Api.TotalEllipses++;
            if (UtilisateurManager.UtilisateurConnecte != null)
            {
                UtilisateurManager.UtilisateurConnecte.TotalElementsCrees++;
                UtilisateurManager.SauvegarderUtilisateurs();
            }
            AppConfig.Save();
        }
        #endregion

        #region Dupliquer_Ellipse
        /// <summary>
        /// Uses the same counter as insertion. The copy goes into the given grid rather than a new
        /// one, and takes its look from the source.
        /// </summary>
        public void getDupliquerEllipse(Grid grid_Parent, Ellipse sourceEllipse)
        {
            var ellipse = new Ellipse { Name = $"{_lang.GetFromPage("Element", "cercle")}_{id_Ellipse}" };
            id_Ellipse++;

            grid_Parent.Children.Add(ellipse);
            dupliquerEllipse(ellipse, sourceEllipse);
        }
        #endregion

        private void CustomizeEllipse(Ellipse ellipse, Grid parentGrid)
        {
            var bc = new BrushConverter();
            Control_Utils u = new Control_Utils();

            // BORDURE : Utilise Settings
            string borderColor = AppConfig.Current.Apparence.Cercle.Couleur;
            // An empty or null setting falls back to black. The ?? also covers a conversion that
            // yields no Brush.
            if (string.IsNullOrEmpty(borderColor)) borderColor = "#000000";
            ellipse.Stroke = (bc.ConvertFromString(borderColor) as Brush) ?? Brushes.Black;

            // FOND : Utilise Settings
            string fillColor = AppConfig.Current.Apparence.Cercle.CouleurFond;
            if (string.IsNullOrEmpty(fillColor)) fillColor = "Transparent";
            ellipse.Fill = (bc.ConvertFromString(fillColor) as Brush) ?? Brushes.Transparent;

            // TAILLE
            double width = u.convertirAuFormatUtilisateur(AppConfig.Current.Apparence.Cercle.Largeur);
            double height = u.convertirAuFormatUtilisateur(AppConfig.Current.Apparence.Cercle.Hauteur);

            // Settings are converted to the user's unit first. A zero or negative result falls
            // back to 60 in both dimensions.
            ellipse.Width = width > 0 ? width : 60;
            ellipse.Height = height > 0 ? height : 60;
            ellipse.MinWidth = 1;
            ellipse.MinHeight = 1;
        }

        #region Dupliquer_BD
        private void dupliquerEllipse(Ellipse targetEllipse, Ellipse sourceEllipse)
        {
            targetEllipse.StrokeThickness = sourceEllipse.StrokeThickness;
            targetEllipse.Stroke = sourceEllipse.Stroke;
            targetEllipse.Fill = sourceEllipse.Fill;
            targetEllipse.Width = sourceEllipse.Width;
            targetEllipse.MinWidth = 1;
            targetEllipse.Height = sourceEllipse.Height;
            targetEllipse.MinHeight = 1;
            targetEllipse.RenderTransformOrigin = sourceEllipse.RenderTransformOrigin;
            if (sourceEllipse.RenderTransform != null)
            {
                // CloneCurrentValue gives the copy its own transform, so rotating or scaling it
                // leaves the source alone. Stroke and Fill above are the same brush objects as the
                // source's.
                targetEllipse.RenderTransform = sourceEllipse.RenderTransform.CloneCurrentValue();
            }
        }
        #endregion

        #region Import
        public void CustomizeEllipseFromXml(Ellipse ellipse, Grid gridParent, string width, string height, string strokeThickness, string fill, string stroke, int zIndex)
        {
            var bc = new BrushConverter();

            // Commas are read as decimal points, whatever the current culture.
            width = width.Replace(",", ".").Trim();
            height = height.Replace(",", ".").Trim();

            // "NaN", "Auto", empty or unparsable values leave the current Width untouched. For
            // example, "12,5" becomes "12.5" and then 12.5.
            if (!string.IsNullOrEmpty(width) && width != "NaN" && width != "Auto" && double.TryParse(width, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double w))
                ellipse.Width = w;

            if (!string.IsNullOrEmpty(height) && height != "NaN" && height != "Auto" && double.TryParse(height, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double h))
                ellipse.Height = h;

            // Stroke thickness gets the same comma-to-point handling, but it is not trimmed first.
            if (!string.IsNullOrEmpty(strokeThickness) && double.TryParse(strokeThickness.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double st))
                ellipse.StrokeThickness = st;

            // IsValid screens the string before the cast, so an unknown colour keeps the existing
            // brush instead of throwing.
            if (!string.IsNullOrEmpty(fill) && bc.IsValid(fill))
                ellipse.Fill = (Brush)bc.ConvertFromString(fill);

            if (!string.IsNullOrEmpty(stroke) && bc.IsValid(stroke))
                ellipse.Stroke = (Brush)bc.ConvertFromString(stroke);

            // The z-order is set on the enclosing grid, not on the ellipse itself.
            Panel.SetZIndex(gridParent, zIndex);
        }
        #endregion

        #region Modification Taille
        /// <summary>
        /// Returns the first Ellipse child in Children order, or null if the grid holds none.
        /// </summary>
        public static Ellipse FindSiblingEllipse(Grid grid)
        {
            foreach (var child in grid.Children)
            {
                if (child is Ellipse e)
                    return e;
            }
            return null;
        }

        public static void ModifierTaille(Grid grid, double? targetPixelW, double? targetPixelH, bool garderProportions)
        {
            Ellipse e = FindSiblingEllipse(grid);
            if (e == null) return;

            // ActualWidth and ActualHeight are the rendered sizes. Undo restores exactly these
            // values as explicit sizes.
            double oldX = e.ActualWidth;
            double oldY = e.ActualHeight;

            double newX = e.ActualWidth;
            double newY = e.ActualHeight;

            // When only one target is given and proportions are kept, the other side scales by the
            // same ratio. For example, 60x40 with a target height of 80 gives a ratio of 2, so the
            // width becomes 120. When both targets are given, both are used as they are.
            if (targetPixelH.HasValue)
            {
                newY = targetPixelH.Value;
                if (garderProportions && !targetPixelW.HasValue)
                {
                    double ratio = newY / oldY;
                    newX = oldX * ratio;
                }
            }
            if (targetPixelW.HasValue)
            {
                newX = targetPixelW.Value;
                if (garderProportions && !targetPixelH.HasValue)
                {
                    double ratio = newX / oldX;
                    newY = oldY * ratio;
                }
            }

            // In both directions the grid's Width and Height go back to NaN (auto), so the grid
            // follows the ellipse's new size.
            Controle_Z_Y.Instance.ExecuteAction(
                () => {
                    e.Width = newX;
                    e.Height = newY;
                    grid.Width = double.NaN;
                    grid.Height = double.NaN;
                },
                () => {
                    e.Width = oldX;
                    e.Height = oldY;
                    grid.Width = double.NaN;
                    grid.Height = double.NaN;
                },
                "ModifierTaille"
             );
        }
        #endregion

        #region Modification Bordure
        /// <summary>
        /// A null ellipse or a missing value returns before anything reaches the undo history.
        /// </summary>
        public static void ModifierBordure(Grid grid, Ellipse e, double? targetBordurePx)
        {
            if (e == null || !targetBordurePx.HasValue) return;

            // The current thickness is captured before the change so the undo lambda can restore
            // it.
            double oldBordure = e.StrokeThickness;
            double newBordure = targetBordurePx.Value;

            Controle_Z_Y.Instance.ExecuteAction(
                () => {
                    e.StrokeThickness = newBordure;
                    grid.Width = double.NaN;
                    grid.Height = double.NaN;
                },
                () => {
                    e.StrokeThickness = oldBordure;
                    grid.Width = double.NaN;
                    grid.Height = double.NaN;
                },
                "ModifierBordure"
             );
        }
        #endregion

        #region Couleur
        /// <summary>
        /// The caller supplies both brushes. The null check runs each time the action or its undo
        /// executes.
        /// </summary>
        public void getCouleurLaBordure(Ellipse e, Brush oldColor, Brush newColor)
        {
            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (e != null) e.Stroke = newColor; },
                () => { if (e != null) e.Stroke = oldColor; },
                "getCouleurLaBordure"
            );
        }

        /// <summary>
        /// Same do/undo pattern as the border colour, applied to Fill.
        /// </summary>
        public void getCouleurFond(Ellipse e, Brush oldColor, Brush newColor)
        {
            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (e != null) e.Fill = newColor; },
                () => { if (e != null) e.Fill = oldColor; },
                "getCouleurFond"
            );
        }
        #endregion
    }
}
