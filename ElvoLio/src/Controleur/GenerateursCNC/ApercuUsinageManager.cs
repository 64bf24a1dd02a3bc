/*
 * Builds a machining preview on a WPF canvas for the "Traceur" and "Gravure" machine categories.
 * It reads the shapes, vector drawings and bitmaps inside each top-level Grid, or inside each
 * sub-grid of "gridTempSelect", and turns them into Clipper2 paths in canvas coordinates. It
 * merges those paths per settings bucket and draws them into one non-interactive Path named
 * "ol_ApercuUsinage". DemanderRafraichissement debounces requests through a static DispatcherTimer
 * and static fields holding the last canvas and category, then calls MettreAJourApercu. While the
 * preview shows, the grids' own children are dimmed; SuspendreApercu, or any other category, hides
 * or removes the preview and restores full opacity.
 */
using Clipper2Lib;
using FillRule = Clipper2Lib.FillRule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;

namespace ElvoLio.Controleur.GenerateursCNC
{
    public static class ApercuUsinageManager
    {
        /// <summary>
        /// Created on the first refresh request and reused afterwards, so the Tick handler is
        /// attached only once.
        /// </summary>
        private static DispatcherTimer? _debounceTimer;
        /// <summary>
        /// Only the latest canvas and category are kept, so a burst of requests ends in one rebuild
        /// with the last values.
        /// </summary>
        private static Canvas? _canvasEnAttente;
        private static string _categorieEnAttente = "";

        /// <summary>
        /// Hides the preview path instead of removing it, so a later MettreAJourApercu finds it
        /// again and only makes it visible.
        /// </summary>
        public static void SuspendreApercu(Canvas canvas)
        {
            if (canvas == null) return;

            // Stopping the timer first keeps a pending debounced refresh from making the preview
            // visible again right after.
            _debounceTimer?.Stop();

            var existingPath = canvas.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault(p => p.Name == "ol_ApercuUsinage");
            if (existingPath != null)
            {
                existingPath.Visibility = Visibility.Collapsed;
            }

            // A target of 1.0 skips the sweep-engraving adjustment in RestaurerOpaciteElements, so
            // every dimmed child goes back to full opacity.
            RestaurerOpaciteElements(canvas, 1.0);
        }

        /// <summary>
        /// Each call restarts the 35 ms countdown, so the preview is rebuilt only once calls stop
        /// coming for that long; calls at 0, 20 and 40 ms lead to a single rebuild near 75 ms,
        /// using the arguments of the call at 40 ms.
        /// </summary>
        public static void DemanderRafraichissement(Canvas canvas, string categorieMachine)
        {
            if (canvas == null) return;
            _canvasEnAttente = canvas;
            _categorieEnAttente = categorieMachine;

            if (_debounceTimer == null)
            {
                _debounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(35)
                };
                _debounceTimer.Tick += (s, e) =>
                {
                    // Stopping inside Tick makes each countdown fire at most once.
                    _debounceTimer.Stop();
                    if (_canvasEnAttente != null)
                    {
                        MettreAJourApercu(_canvasEnAttente, _categorieEnAttente);
                    }
                };
            }

            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        /// <summary>
        /// Rebuilds the whole preview at once. Only the exact, case-sensitive strings "Traceur" and
        /// "Gravure" enable it; any other value, null included, removes the path and restores
        /// opacity.
        /// </summary>
        public static void MettreAJourApercu(Canvas canvas, string categorieMachine)
        {
            if (canvas == null) return;

            bool isTraceur = categorieMachine == "Traceur";
            bool isGravure = categorieMachine == "Gravure";

            // The preview is found by Name among the canvas's direct children; only the first
            // match is reused.
            var existingPath = canvas.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault(p => p.Name == "ol_ApercuUsinage");

            if (!isTraceur && !isGravure)
            {
                if (existingPath != null)
                {
                    canvas.Children.Remove(existingPath);
                }
                RestaurerOpaciteElements(canvas, 1.0);
                return;
            }

            if (existingPath == null)
            {
                existingPath = new System.Windows.Shapes.Path
                {
                    Name = "ol_ApercuUsinage",
                    IsHitTestVisible = false,
                    Focusable = false,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                // A very high ZIndex keeps the preview above the other canvas children, and with
                // hit testing and focus off it never takes mouse input meant for the shapes below.
                Panel.SetZIndex(existingPath, 99990);
                canvas.Children.Add(existingPath);
            }
            existingPath.Visibility = Visibility.Visible;

            // Thickness is divided by the zoom to keep a steady on-screen width: zoom 2 gives 0.5,
            // while zoom 4 gives 0.25, raised to the 0.4 floor. A zoom at or below 0.05 falls back
            // to 1.0, which also rules out dividing by zero.
            double zoom = AppConfig.Current?.Interface?.zoomSituation ?? 1.0;
            if (zoom <= 0.05) zoom = 1.0;
            existingPath.StrokeThickness = Math.Max(0.4, 1.0 / zoom);

            existingPath.Stroke = isTraceur ? new SolidColorBrush(Color.FromRgb(2, 132, 199)) : new SolidColorBrush(Color.FromRgb(15, 23, 42));

            // Dims the design to 0.12 so the preview stands out; grids set to sweep engraving may
            // be raised above this.
            RestaurerOpaciteElements(canvas, 0.12);

            // Every figure of the chosen mode goes into one StreamGeometry, and the using block
            // closes the context before Freeze is called.
            var geom = new StreamGeometry();
            using (var ctx = geom.Open())
            {
                if (isTraceur)
                {
                    ConstruireApercuTraceur(canvas, ctx);
                }
                else if (isGravure)
                {
                    ConstruireApercuGravure(canvas, ctx);
                }
            }

            // The frozen geometry is read-only, so each refresh assigns a new geometry instead of
            // editing the previous one.
            geom.Freeze();
            existingPath.Data = geom;
        }

        /// <summary>
        /// Sets the opacity of the children of each design grid. Below 1.0, a grid with
        /// GraverBalayage stays at 1.0 when it has neither contour nor fill, and gets 0.45 when it
        /// has either. Grids with no association, or without GraverBalayage, get the plain target.
        /// </summary>
        private static void RestaurerOpaciteElements(Canvas canvas, double targetOpacity)
        {
            void AppliquerSurGrid(Grid gridParent)
            {
                // The association is matched by grid reference; the first match wins.
                var assoc = AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == gridParent);
                double effectiveTarget = targetOpacity;
                if (targetOpacity < 1.0 && assoc != null)
                {
                    bool estAffiche = assoc.GraverContour || assoc.RemplirGravure;
                    if (assoc.GraverBalayage && !estAffiche)
                    {
                        effectiveTarget = 1.0;
                    }
                    else if (assoc.GraverBalayage && estAffiche)
                    {
                        effectiveTarget = 0.45;
                    }
                }

                foreach (UIElement child in gridParent.Children)
                {
                    // Thumb controls, the br_Contour border, SelectionBox and rectangles that are
                    // not hit-testable keep their opacity.
                    if (child is Thumb) continue;
                    if (child is Border b && b.Name == "br_Contour") continue;
                    if (child is FrameworkElement fe && fe.Name == "SelectionBox") continue;
                    if (child is Rectangle r && !r.IsHitTestVisible) continue;
                    child.Opacity = effectiveTarget;
                }
            }

            foreach (UIElement element in canvas.Children)
            {
                if (element is not Grid g) continue;

                // The sub-grids of gridTempSelect are treated like top-level grids, and the
                // wrapper's own non-Grid children are left as they are.
                if (g.Name == "gridTempSelect")
                {
                    foreach (Grid subGrid in g.Children.OfType<Grid>())
                    {
                        AppliquerSurGrid(subGrid);
                    }
                    continue;
                }

                AppliquerSurGrid(g);
            }
        }

        /// <summary>
        /// Engraving preview. Grids are bucketed by contour flag, fill flag, rounded spacing and
        /// merge key; a grid with no association defaults to contour and fill at 0.08 mm. Grids set
        /// to sweep engraving alone are left out, which matches RestaurerOpaciteElements keeping
        /// them at full opacity.
        /// </summary>
        private static void ConstruireApercuGravure(Canvas canvas, StreamGeometryContext ctx)
        {
            // Each value holds closed paths, open paths, the largest grid area seen in the bucket,
            // and whether the key is a group key.
            var groupes = new Dictionary<(bool, bool, double, string), (PathsD, PathsD, double, bool)>();

            ParcourirGridsCanvas(canvas, (gridParent) =>
            {
                var assoc = AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == gridParent);
				if (assoc != null && assoc.GraverBalayage && !assoc.GraverContour && !assoc.RemplirGravure)
				{
					return;
				}

                bool contours = assoc != null ? assoc.GraverContour : true;
                bool remplir = assoc != null ? assoc.RemplirGravure : true;
                // Rounding to 3 decimals lets near-equal spacings share a bucket; a value under
                // 0.01 falls back to 0.08.
                double espacement = assoc != null && assoc.EspacementRemplissageMm >= 0.01 ? Math.Round(assoc.EspacementRemplissageMm, 3) : 0.08;

                // Reached when an association turns off both contour and fill without sweep.
                if (!contours && !remplir) return;

                string cle = ObtenirCleFusion(gridParent);
                // GRP_ keys come from a shared group id, so several grids can fall into one
                // bucket, while SOLO_ keys differ per grid instance.
                bool estGroupe = cle.StartsWith("GRP_");

                var cleGroupe = (contours, remplir, espacement, cle);
                double currentSurface = ObtenirSurfaceGrid(gridParent);
                // The stored area is the largest among the bucket's grids and only sets the
                // drawing order below.
                if (!groupes.ContainsKey(cleGroupe))
                {
                    groupes[cleGroupe] = (new PathsD(), new PathsD(), currentSurface, estGroupe);
                }
                else if (currentSurface > groupes[cleGroupe].Item3)
                {
                    groupes[cleGroupe] = (groupes[cleGroupe].Item1, groupes[cleGroupe].Item2, currentSurface, estGroupe);
                }

                // The tuple holds references to the same PathsD lists, so appending here fills the
                // bucket's lists.
                ExtraireGeometriesGrid(canvas, gridParent, groupes[cleGroupe].Item1, groupes[cleGroupe].Item2);
            });

            // Buckets are drawn from the smallest to the largest grid area.
            foreach (var group in groupes.OrderBy(g => g.Value.Item3))
            {
                var (contours, remplir, espacement, _) = group.Key;
                bool isGroupe = group.Value.Item4;

                var cheminsFermes = group.Value.Item1;
                var cheminsOuverts = group.Value.Item2;

                // Grouped grids are united with EvenOdd, so where two shapes of a group overlap
                // the shared area becomes a hole; solo grids use NonZero, where any overlap merges
                // into one area.
                var cheminsUnis = cheminsFermes.Count > 0 ? Clipper.Union(cheminsFermes, isGroupe ? FillRule.EvenOdd : FillRule.NonZero) : cheminsFermes;

                if (contours) DessinerPathsDansContext(ctx, cheminsUnis, true);
                // Open figures are not united or offset, so they show only as contour lines and
                // never take part in the fill.
                if (contours) DessinerPathsDansContext(ctx, cheminsOuverts, false);

                if (remplir && cheminsUnis.Count > 0)
                {
                    // Spacing in mm is divided by 25.4 and multiplied by 300, with a 0.4 floor:
                    // the default 0.08 gives about 0.945 canvas units, and 0.01 gives 0.118,
                    // raised to 0.4.
                    double pas = Math.Max(0.4, espacement / 25.4 * 300.0);
                    var courant = new PathsD(cheminsUnis);
                    // Each pass shrinks the previous rings by one step and draws them. It stops
                    // when nothing is left or after 400 passes, which bounds the work for a large
                    // shape with a small step.
                    int iterationsRestantes = 400;
                    while (courant.Count > 0 && iterationsRestantes-- > 0)
                    {
                        // The negative delta shrinks the polygons, with round joins, miter limit
                        // 2, 2 decimals of precision and Clipper's default arc tolerance.
                        var suivant = Clipper.InflatePaths(courant, -pas, JoinType.Round, EndType.Polygon, 2.0, 2, 0.0);
                        // Simplifying at 0.25 drops near-collinear vertices added by the round
                        // offsets, keeping each ring small before the next pass.
                        suivant = Clipper.SimplifyPaths(suivant, 0.25, true);
                        if (suivant.Count == 0) break;
                        DessinerPathsDansContext(ctx, suivant, true);
                        courant = suivant;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the declared size when it is set, otherwise the laid-out size, so an auto-sized
        /// grid that has not been measured gives 0.
        /// </summary>
        private static double ObtenirSurfaceGrid(Grid gridParent)
        {
			double w = double.IsNaN(gridParent.Width) ? gridParent.ActualWidth : gridParent.Width;
			double h = double.IsNaN(gridParent.Height) ? gridParent.ActualHeight : gridParent.Height;
			return w * h;
        }

        /// <summary>
        /// Grids in one group share the key "GRP_" plus the group id; an ungrouped grid gets a SOLO
        /// key from its hash code and forms its own bucket.
        /// </summary>
        private static string ObtenirCleFusion(Grid g)
        {
            string groupeId = AssociationGroupage.GetGroupeId(g);
			return string.IsNullOrEmpty(groupeId) ? $"SOLO_{g.GetHashCode()}" : "GRP_" + groupeId;
        }

        /// <summary>
        /// Plotter preview. Grids are grouped by force, speed and merge key, with defaults of 400
        /// and 70 when there is no association. Only outlines are drawn, with no fill.
        /// </summary>
        private static void ConstruireApercuTraceur(Canvas canvas, StreamGeometryContext ctx)
        {
            var groupes = new Dictionary<(int, int, string), (PathsD, PathsD, double, bool)>();

            ParcourirGridsCanvas(canvas, (gridParent) =>
            {
                var assoc = AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == gridParent);
                string cle = ObtenirCleFusion(gridParent);
                bool estGroupe = cle.StartsWith("GRP_");

                // A grid joins the union of another only when force, speed and merge key are all
                // equal.
                var cleGroupe = (assoc?.Force ?? 400, assoc?.Vitesse ?? 70, cle);
                double currentSurface = ObtenirSurfaceGrid(gridParent);
                if (!groupes.ContainsKey(cleGroupe))
                {
                    groupes[cleGroupe] = (new PathsD(), new PathsD(), currentSurface, estGroupe);
                }
                else if (currentSurface > groupes[cleGroupe].Item3)
                {
                    groupes[cleGroupe] = (groupes[cleGroupe].Item1, groupes[cleGroupe].Item2, currentSurface, estGroupe);
                }
                ExtraireGeometriesGrid(canvas, gridParent, groupes[cleGroupe].Item1, groupes[cleGroupe].Item2);
            });

            foreach (var group in groupes.OrderBy(g => g.Value.Item3))
            {
                bool isGroupe = group.Value.Item4;
                var cheminsUnis = group.Value.Item1.Count > 0 ? Clipper.Union(group.Value.Item1, isGroupe ? FillRule.EvenOdd : FillRule.NonZero) : group.Value.Item1;
                // Unlike engraving, open paths are always drawn here.
                DessinerPathsDansContext(ctx, cheminsUnis, true);
                DessinerPathsDansContext(ctx, group.Value.Item2, false);
            }
        }

        /// <summary>
        /// Calls the action on each top-level Grid, and on the Grid children of gridTempSelect
        /// instead of the wrapper itself; sub-grids named br_Contour or SelectionBox are left out.
        /// </summary>
        private static void ParcourirGridsCanvas(Canvas canvas, Action<Grid> action)
        {
            foreach (UIElement element in canvas.Children)
            {
                if (element is not Grid g) continue;

                if (g.Name == "gridTempSelect")
                {
                    foreach (Grid subGrid in g.Children.OfType<Grid>().Where(x => x.Name != "br_Contour" && x.Name != "SelectionBox"))
                    {
                        action(subGrid);
                    }
                    continue;
                }

                action(g);
            }
        }

        /// <summary>
        /// Adds the geometry of the grid's direct children to the two lists in canvas coordinates,
        /// so the grid must lie inside that canvas's visual tree for TransformToAncestor. Shapes
        /// give their rendered geometry flattened into line segments. The preview path,
        /// SelectionBox and non-hit-testable rectangles are skipped.
        /// </summary>
        public static void ExtraireGeometriesGrid(Canvas canvas, Grid gridParent, PathsD cheminsFermes, PathsD cheminsOuverts)
        {
            foreach (var shape in gridParent.Children.OfType<Shape>().Where(s => s.Name != "SelectionBox" && s.Name != "ol_ApercuUsinage"))
            {
                if (shape is Rectangle r && !r.IsHitTestVisible) continue;
                if (shape.RenderedGeometry == null) continue;
                var transform = shape.TransformToAncestor(canvas);
                ExtraireFiguresClipper(shape.RenderedGeometry.GetFlattenedPathGeometry(), transform, cheminsFermes, cheminsOuverts);
            }

            foreach (var img in gridParent.Children.OfType<Image>())
            {
                var transform = img.TransformToAncestor(canvas);
                // ActualWidth is 0 before layout, and in that case the declared Width, which may
                // be NaN, is used instead.
                double width = img.ActualWidth > 0 ? img.ActualWidth : img.Width;
                double height = img.ActualHeight > 0 ? img.ActualHeight : img.Height;

                if (img.Source is DrawingImage di && di.Drawing != null)
                {
                    double scaleX = 1.0;
                    double scaleY = 1.0;
                    // Scales the drawing to the displayed size: a DrawingImage 100 wide shown at
                    // 50 gives scaleX 0.5. Without usable sizes both factors stay at 1.
                    if (di.Width > 0 && di.Height > 0 && !double.IsNaN(width) && !double.IsNaN(height))
                    {
                        scaleX = width / di.Width;
                        scaleY = height / di.Height;
                    }
                    // The image shows the drawing starting at its bounds, so that origin is moved to
                    // the top-left corner of the image.
                    GeneralTransform transformDessin = transform;
                    Rect bornes = di.Drawing.Bounds;
                    if (!bornes.IsEmpty)
                    {
                        var groupeTransform = new GeneralTransformGroup();
                        // The offset is scaled too, because the scale factors are applied to the
                        // points before this transform group.
                        groupeTransform.Children.Add(new TranslateTransform(-bornes.X * scaleX, -bornes.Y * scaleY));
                        groupeTransform.Children.Add(transform);
                        transformDessin = groupeTransform;
                    }
                    ExtraireDrawingRecursive(di.Drawing, transformDessin, cheminsFermes, cheminsOuverts, scaleX, scaleY);
                }
                else if (img.Source is BitmapSource source)
                {
                    // Bitmaps only yield closed outlines traced from their pixels.
                    ExtrairePathsDepuisBitmap(source, width, height, transform, cheminsFermes);
                }
            }
        }

        /// <summary>
        /// Null, nearly transparent (alpha under 10) and near-white solid brushes (every channel
        /// above 245) count as invisible; any brush that is not a SolidColorBrush counts as
        /// visible.
        /// </summary>
        private static bool EstBrosseBlancheOuTransparente(Brush? b)
        {
            if (b == null) return true;
            if (b is SolidColorBrush scb)
            {
                if (scb.Color.A < 10) return true;
                if (scb.Color.R > 245 && scb.Color.G > 245 && scb.Color.B > 245) return true;
            }
            return false;
        }

        private static void ExtraireDrawingRecursive(Drawing drawing, GeneralTransform transform, PathsD cheminsFermes, PathsD cheminsOuverts, double scaleX, double scaleY)
        {
            // A group's own Transform is applied only to its direct GeometryDrawing children, by
            // cloning their geometry. Nested groups and other drawings recurse with the unchanged
            // transform, and the group's Transform is not passed down to them.
            if (drawing is DrawingGroup dg)
            {
                var groupTransform = dg.Transform;
                foreach (var child in dg.Children)
                {
                    if (groupTransform != null && groupTransform != Transform.Identity)
                    {
                        if (child is GeometryDrawing gdChild && gdChild.Geometry != null)
                        {
                            var geomClone = gdChild.Geometry.Clone();
                            // Setting Transform on the clone replaces any transform the geometry
                            // had, and leaves the original geometry unchanged.
                            geomClone.Transform = groupTransform;
                            // Same visibility rule as a lone GeometryDrawing: kept if either the
                            // fill or the pen can be seen.
                            if (EstBrosseBlancheOuTransparente(gdChild.Brush) && (gdChild.Pen == null || EstBrosseBlancheOuTransparente(gdChild.Pen.Brush))) continue;
                            ExtraireFiguresClipper(geomClone.GetFlattenedPathGeometry(), transform, cheminsFermes, cheminsOuverts, scaleX, scaleY);
                            continue;
                        }
                    }
                    ExtraireDrawingRecursive(child, transform, cheminsFermes, cheminsOuverts, scaleX, scaleY);
                }
            }
            else if (drawing is GeometryDrawing gd && gd.Geometry != null)
            {
                bool fillVisible = !EstBrosseBlancheOuTransparente(gd.Brush);
                bool strokeVisible = gd.Pen != null && !EstBrosseBlancheOuTransparente(gd.Pen.Brush);
                if (!fillVisible && !strokeVisible) return;
                ExtraireFiguresClipper(gd.Geometry.GetFlattenedPathGeometry(), transform, cheminsFermes, cheminsOuverts, scaleX, scaleY);
            }
        }

        /// <summary>
        /// Traces the ink of a bitmap. Each row is scanned for runs of pixels with alpha above 64
        /// and any channel under 245. Each run becomes a one-pixel-high rectangle, and all the
        /// rectangles are united into outlines.
        /// </summary>
        private static void ExtrairePathsDepuisBitmap(BitmapSource? source, double targetW, double targetH, GeneralTransform transform, PathsD cheminsFermes)
        {
            if (source == null) return;

            // The longer side is capped at 250 pixels: a 1000×500 image gets scale 0.25 and is
            // scanned as 250×125, so the scan never exceeds 62,500 pixels.
            const int maxDim = 250;
            double scale = 1.0;
            if (source.PixelWidth > maxDim || source.PixelHeight > maxDim)
            {
                scale = maxDim / (double)Math.Max(source.PixelWidth, source.PixelHeight);
            }

            BitmapSource workSource = source;
            if (scale < 1.0)
            {
                workSource = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }

            // Converting to Bgra32 sets the byte order read below: blue, green, red, alpha, 4
            // bytes per pixel, with a stride of width × 4.
            FormatConvertedBitmap fcb = new(workSource, PixelFormats.Bgra32, null, 0);
            int w = fcb.PixelWidth;
            int h = fcb.PixelHeight;
            if (w <= 0 || h <= 0) return;

            int stride = w * 4;
            byte[] pixels = new byte[h * stride];
            fcb.CopyPixels(pixels, stride, 0);

            // The target size is in canvas units; when the displayed size is unknown, the source's
            // own Width and Height are used.
            double pw = !double.IsNaN(targetW) && targetW > 0 ? targetW : source.Width;
            double ph = !double.IsNaN(targetH) && targetH > 0 ? targetH : source.Height;

            // Size of one scanned pixel in canvas units: a 125-pixel-wide bitmap shown 50 wide
            // gives 0.4.
            double pixelW = pw / w;
            double pixelH = ph / h;

            PathsD flatPaths = new();

            for (int y = 0; y < h; y++)
            {
                int rowOffset = y * stride;
                int x = 0;
                while (x < w)
                {
                    int pixIdx = rowOffset + x * 4;
                    byte b = pixels[pixIdx + 0];
                    byte g = pixels[pixIdx + 1];
                    byte r = pixels[pixIdx + 2];
                    byte a = pixels[pixIdx + 3];

                    bool isInk = a > 64 && (r < 245 || g < 245 || b < 245);
                    if (isInk)
                    {
                        int startX = x;
                        // Extends the run up to the first pixel that is too transparent or
                        // near-white; x ends just past the run.
                        while (x < w)
                        {
                            int checkOffset = rowOffset + x * 4;
                            byte a2 = pixels[checkOffset + 3];
                            byte b2 = pixels[checkOffset + 0];
                            byte g2 = pixels[checkOffset + 1];
                            byte r2 = pixels[checkOffset + 2];
                            if (a2 <= 64 || (r2 >= 245 && g2 >= 245 && b2 >= 245)) break;
                            x++;
                        }

                        double x1 = startX * pixelW;
                        // The extra 0.02 makes rectangles of adjacent pixels and rows overlap
                        // instead of only touching, so the union fuses them into one outline.
                        double x2 = x * pixelW + 0.02;
                        double y1 = y * pixelH;
                        double y2 = (y + 1) * pixelH + 0.02;

                        PathD rect = new(4)
                        {
                            new PointD(x1, y1),
                            new PointD(x2, y1),
                            new PointD(x2, y2),
                            new PointD(x1, y2)
                        };
                        flatPaths.Add(rect);
                    }
                    else
                    {
                        x++;
                    }
                }
            }

            if (flatPaths.Count == 0) return;

            var unionPaths = Clipper.Union(flatPaths, FillRule.NonZero);
            // A tolerance of 45% of the smaller pixel size removes most of the staircase vertices
            // left by pixel edges.
            var mergedPaths = Clipper.SimplifyPaths(unionPaths, Math.Min(pixelW, pixelH) * 0.45, true);

            foreach (var chemin in mergedPaths)
            {
                PathD transformedChemin = new(chemin.Count);
                foreach (var point in chemin)
                {
                    // Points are mapped to canvas coordinates only after merging, which takes
                    // place in the image's local space.
                    var transformedPoint = transform.Transform(new Point(point.x, point.y));
                    transformedChemin.Add(new PointD(transformedPoint.X, transformedPoint.Y));
                }
                cheminsFermes.Add(transformedChemin);
            }
        }

        /// <summary>
        /// Extrait les cheminsFermes et cheminsOuverts d'une PathGeometry aplatie,
        /// en appliquant les facteurs d'echelle scaleX et scaleY avant la transformation.
        /// </summary>
        public static void ExtraireFiguresClipper(PathGeometry flatGeom, GeneralTransform transform, PathsD cheminsFermes, PathsD cheminsOuverts, double scaleX = 1.0, double scaleY = 1.0)
        {
            foreach (var figure in flatGeom.Figures)
            {
                PathD cheminCourant = new();
                var pointDepart = transform.Transform(new Point(figure.StartPoint.X * scaleX, figure.StartPoint.Y * scaleY));
                cheminCourant.Add(new PointD(pointDepart.X, pointDepart.Y));

                // Only polyline and line segments are read, as a flattened geometry holds; any
                // other segment type is skipped.
                foreach (var segment in figure.Segments)
                {
                    if (segment is PolyLineSegment poly)
                    {
                        foreach (var pt in poly.Points)
                        {
                            var target = transform.Transform(new Point(pt.X * scaleX, pt.Y * scaleY));
                            cheminCourant.Add(new PointD(target.X, target.Y));
                        }
                    }
                    else if (segment is LineSegment line)
                    {
                        var target = transform.Transform(new Point(line.Point.X * scaleX, line.Point.Y * scaleY));
                        cheminCourant.Add(new PointD(target.X, target.Y));
                    }
                }

                // An open figure goes to cheminsOuverts, which is drawn without closing and never
                // filled.
                if (figure.IsClosed)
                {
                    cheminsFermes.Add(cheminCourant);
                }
                else
                {
                    cheminsOuverts.Add(cheminCourant);
                }
            }
        }

        /// <summary>
        /// Each path of at least 2 points becomes one unfilled figure, closed or not as asked,
        /// drawn with a single PolyLineTo of stroked segments with smooth joins; shorter paths are
        /// skipped.
        /// </summary>
        private static void DessinerPathsDansContext(StreamGeometryContext ctx, PathsD paths, bool isClosed)
        {
            foreach (var p in paths)
            {
                if (p.Count < 2) continue;
                ctx.BeginFigure(new Point(p[0].x, p[0].y), false, isClosed);
                var pts = new List<Point>(p.Count - 1);
                for (int i = 1; i < p.Count; i++)
                {
                    pts.Add(new Point(p[i].x, p[i].y));
                }
                ctx.PolyLineTo(pts, true, true);
            }
        }
    }
}
