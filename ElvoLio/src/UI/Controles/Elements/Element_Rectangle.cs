/*
 * Creates, duplicates, loads and edits rectangles, each placed inside its own wrapper grid. New
 * rectangles take stroke, fill and size from the saved appearance settings, duplicates copy an
 * existing rectangle, and XML loading applies parsed string values. Size, border and colour edits
 * go through Controle_Z_Y as paired redo and undo lambdas that capture the old and new values, so
 * the change can be replayed either way. Insertion also raises usage counters and saves the
 * configuration.
 */
using ElvoLio.Controleur.Indispensable;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ElvoLio.UI.Controles.Elements
{
    internal class Element_Rectangle
    {
        private static LanguageManager _lang => LanguageManager.Instance;

        public static Element_Rectangle Instance { get; } = new Element_Rectangle();

        Controleur.Indispensable.Control_Utils utils = new Controleur.Indispensable.Control_Utils();
        Controleur.Indispensable.Gestion_Des_Logs logs = new Controleur.Indispensable.Gestion_Des_Logs();

        /// <summary>
        /// Shared by insertion and duplication on the same instance: the name uses the current
        /// value and the counter is then incremented, so the first rectangle gets suffix 1 and the
        /// next gets 2.
        /// </summary>
        public int id_Rectangle = 1;

        //************************ Creations des rectangles **********************************
        public void getInsererRectangle(Canvas canvasParent)
        {
            // Creation du rectangle et son "ihm wrapper ( grid )"
            Rectangle rectangle = new Rectangle { Name = $"{_lang.GetFromPage("Element", "rectangle")}_{id_Rectangle}" };
            id_Rectangle++;
            // The rectangle goes to the wrapper grid creation and is then added as its child, so
            // the grid already holds it when CustomizeRectangle sets its brushes and size.
            Grid grid_Parent = Element_Grid.Instance.CreerGridDansCanvas(canvasParent, null, rectangle);
            grid_Parent.Children.Add(rectangle);

            // On definit avec les regle sauvegardes
            CustomizeRectangle(rectangle, grid_Parent);

            // On "actualise"
            grid_Parent.UpdateLayout();
            // UpdateLayout forces a layout pass at once, so the grid's actual size reflects the
            // customised rectangle before it takes focus.
            grid_Parent.Focus();

            // Dans config
            ElvoLio.Settings.AppConfig.Current.Api.TotalRectangles++;

            // Dans UTILISATEUR (userName)
            if (Settings.UtilisateurManager.UtilisateurConnecte != null)
            {
                // The per-user count is kept and saved only when a user is logged in. The global
                // rectangle total is counted either way and saved with the configuration below.
                Settings.UtilisateurManager.UtilisateurConnecte.TotalElementsCrees++;
                Settings.UtilisateurManager.SauvegarderUtilisateurs();
            }

            // -----------------------------
            ElvoLio.Settings.AppConfig.Save();           // on sauvegarde
        }

        //--------------------- Dupliquer Rectangle -------------------------------
        public void getDupliquerRectangle(Grid grid_Parent, Rectangle sourceRect)
        {
            // Creation du rectangle et son "wrapper ( grid )"
            Rectangle rectangle = new Rectangle { Name = $"{_lang.GetFromPage("Element", "rectangle")}_{id_Rectangle}" };
            id_Rectangle++;
            // Unlike insertion, the copy goes into a grid the caller supplies. It leaves the
            // counters and configuration alone and takes its look from sourceRect, not from the
            // settings.
            grid_Parent.Children.Add(rectangle);

            // On applique ce qui a ete trouve dans le rectangle de reference a notre nouveau rectangle
            dupliquerRectangle(rectangle, sourceRect);
        }


        //--------------------- Methodes -------------------------------
        // Dupliquer
        private void dupliquerRectangle(Rectangle targetRect, Rectangle sourceRect)
        {
            targetRect.StrokeThickness = sourceRect.StrokeThickness;
            targetRect.Stroke = sourceRect.Stroke;
            targetRect.Fill = sourceRect.Fill;

            targetRect.Width = sourceRect.Width;
            targetRect.MinWidth = 1;

            targetRect.Height = sourceRect.Height;
            targetRect.MinHeight = 1;

            targetRect.RadiusX = sourceRect.RadiusX;
            targetRect.RadiusY = sourceRect.RadiusY;

            targetRect.RenderTransformOrigin = sourceRect.RenderTransformOrigin;
            if (sourceRect.RenderTransform != null)
            {
                // Cloning gives the copy its own transform, so rotating or scaling one rectangle
                // afterwards leaves the other unchanged. With no source transform, the copy keeps
                // its default.
                targetRect.RenderTransform = sourceRect.RenderTransform.CloneCurrentValue();
            }
        }

        // Customize
        private void CustomizeRectangle(Rectangle Rectangle, Grid parentGrid)
        {
            BrushConverter converter = new BrushConverter();
            ElvoLio.Controleur.Indispensable.Control_Utils utils = new ElvoLio.Controleur.Indispensable.Control_Utils();

            string color = ElvoLio.Settings.AppConfig.Current.Apparence.Rectangle.Couleur;
            string couleurfond = ElvoLio.Settings.AppConfig.Current.Apparence.Rectangle.CouleurFond;


            // --- valeurs
            // 1. Couleur stroke
            if (string.IsNullOrEmpty(color))
                color = "#000000";

            Rectangle.Stroke =
                            converter.ConvertFromString(color) as Brush
                            ?? Brushes.Black;



            // 2. Couleur de fond
            if (string.IsNullOrEmpty(couleurfond))
                couleurfond = "Transparent";

            Rectangle.Fill =
                            converter.ConvertFromString(couleurfond) as Brush
                            ?? Brushes.Transparent;


            // 3. Width et Height
            double ConfigWidth = utils.convertirAuFormatUtilisateur(ElvoLio.Settings.AppConfig.Current.Apparence.Rectangle.Largeur);
            double ConfigHeight = utils.convertirAuFormatUtilisateur(ElvoLio.Settings.AppConfig.Current.Apparence.Rectangle.Hauteur);

            // A configured size of zero or less after conversion falls back to 60. For example,
            // Largeur converting to 0 gives a width of 60, while one converting to 25 stays 25.
            Rectangle.Width = ConfigWidth > 0 ? ConfigWidth : 60;
            Rectangle.Height = ConfigHeight > 0 ? ConfigHeight : 60;

            Rectangle.MinWidth = 1;
            Rectangle.MinHeight = 1;
        }

        public void CustomizeRectangleFromXml(Rectangle rectangle, Grid gridParent, string width, string height, string strokeThickness, string fill, string stroke, string radius, int zIndex)
        {
            BrushConverter converter = new BrushConverter();

            // A comma decimal is read as a dot under the invariant culture, so "12,5" becomes
            // 12.5. "NaN", "Auto" or unparsable text leave the current width as it is.
            if (!string.IsNullOrEmpty(width) && width != "NaN" && width != "Auto" && double.TryParse(width.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double wVal))
                rectangle.Width = wVal;

            if (!string.IsNullOrEmpty(height) && height != "NaN" && height != "Auto" && double.TryParse(height.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double hVal))
                rectangle.Height = hVal;

            if (!string.IsNullOrEmpty(strokeThickness) && double.TryParse(strokeThickness.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double stVal))
                rectangle.StrokeThickness = stVal;

            // One radius feeds both RadiusX and RadiusY, so loaded rectangles get equal rounding
            // on both axes.
            if (!string.IsNullOrEmpty(radius) && double.TryParse(radius.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double rVal))
            {
                rectangle.RadiusX = rVal;
                rectangle.RadiusY = rVal;
            }

            // IsValid is checked first, so an unrecognised colour string keeps the current brush
            // instead of reaching the cast.
            if (!string.IsNullOrEmpty(fill) && converter.IsValid(fill))
                rectangle.Fill = (Brush)converter.ConvertFromString(fill);

            if (!string.IsNullOrEmpty(stroke) && converter.IsValid(stroke))
                rectangle.Stroke = (Brush)converter.ConvertFromString(stroke);

            // The z-order is set on the wrapper grid rather than the rectangle, so it orders the
            // whole wrapper among its parent's children.
            Panel.SetZIndex(gridParent, zIndex);
        }

        // Trouver le rectangle dans la grid
        public static Rectangle? FindSiblingRectangle(Grid grid)
        {
            foreach (UIElement child in grid.Children)
            {
                // Returns the first Rectangle child in collection order, or null when the grid
                // holds none.
                if (child is Rectangle rect) return rect;
            }
            return null;
        }

        // Modifier la taille
        public static void ModifierTaille(Grid grid, double? targetPixelW, double? targetPixelH, bool garderProportions)
        {
            var rect = FindSiblingRectangle(grid);
            if (rect == null) return;

            // Old and new sizes start from the rendered ActualWidth and ActualHeight, so an axis
            // with no target keeps its current rendered size.
            double oldX = rect.ActualWidth;
            double oldY = rect.ActualHeight;
            double newX = rect.ActualWidth;
            double newY = rect.ActualHeight;

            if (targetPixelH.HasValue)
            {
                newY = targetPixelH.Value;
                // Proportions are kept only when exactly one target is given. For example, an 80
                // by 40 rectangle with a height target of 20 gets ratio 0.5 and width 40. When
                // both targets are given, they are applied as they are.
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

            Controle_Z_Y.Instance.ExecuteAction(
                redoAction: () =>
                {
                    rect.Width = newX;
                    rect.Height = newY;
                    // Resetting the grid's Width and Height to NaN lets the wrapper size itself to
                    // the resized rectangle again, on both redo and undo.
                    grid.Width = double.NaN;
                    grid.Height = double.NaN;
                },
                undoAction: () =>
                {
                    rect.Width = oldX;
                    rect.Height = oldY;
                    grid.Width = double.NaN;
                    grid.Height = double.NaN;
                },
                nomAppelant: "ModifierTaille"
            );
        }

        // Modifier la bordure
        public static void ModifierBordure(Grid grid, Rectangle? e, double? targetBordurePx)
        {
            if (e == null || !targetBordurePx.HasValue) return;

            double oldBordure = e.StrokeThickness;
            double newBordure = targetBordurePx.Value;

            Controle_Z_Y.Instance.ExecuteAction(
                redoAction: () => { e.StrokeThickness = newBordure; grid.Width = double.NaN; grid.Height = double.NaN; },
                undoAction: () => { e.StrokeThickness = oldBordure; grid.Width = double.NaN; grid.Height = double.NaN; },
                nomAppelant: "ModifierBordure"
            );
        }

        //**************************** Couleur la bordure ********************************
        public void getCouleurLaBordure(Rectangle? e, Brush oldColor, Brush newColor)
        {
            // The null check sits inside each action, so a null rectangle still records a step
            // whose redo and undo do nothing. The caller supplies both brushes, and oldColor is
            // restored on undo.
            Controle_Z_Y.Instance.ExecuteAction(
                redoAction: () => { if (e != null) e.Stroke = newColor; },
                undoAction: () => { if (e != null) e.Stroke = oldColor; },
                nomAppelant: "getCouleurLaBordure"
            );
        }

        //**************************** Couleur du fond ********************************
        public void getCouleurFond(Rectangle? e, Brush oldColor, Brush newColor)
        {
            Controle_Z_Y.Instance.ExecuteAction(
                redoAction: () => { if (e != null) e.Fill = newColor; },
                undoAction: () => { if (e != null) e.Fill = oldColor; },
                nomAppelant: "getCouleurFond"
            );
        }
    }
}
