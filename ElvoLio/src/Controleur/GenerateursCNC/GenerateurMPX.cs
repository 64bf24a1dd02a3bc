/*
 * Converts the engraving grids on a WPF canvas into an RML-1 pen-plotter command string. Grids are
 * grouped by their engraving settings (contour, fill, spacing, speed), and each group accumulates
 * fill and contour geometry. Fill areas are merged, then filled with concentric inward offsets.
 * Canvas pixels at 300 DPI become 40 steps per mm, centred on an 80 mm bed with Y flipped. Groups
 * are emitted smallest grid area first, each preceded by its speed command.
 */
using Clipper2Lib;
using FillRule = Clipper2Lib.FillRule;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Variables;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElvoLio.Controleur.GenerateursCNC
{
    public class GenerateurMPX : ICncGenerateur
    {
        private const double CANVAS_DPI = 300.0;
        private const double PAS_PAR_MM_XY = 40.0;
        private const double BED_WIDTH_MM = 80.0;  // Largeur utilisable de la table
        private const double BED_HEIGHT_MM = 80.0; // Hauteur utilisable de la table

        /// <summary>
        /// A record compares by value, so as a dictionary key it puts grids with identical settings
        /// into one group.
        /// </summary>
        private record ConfigurationGravureMPX(bool Contour, bool Remplir, double EspacementMm, double VitesseXY);

        private double ObtenirSurfaceGrid(Grid gridParent)
        {
            // An unset WPF Width is NaN, so the laid-out ActualWidth is used instead; the result
            // is an area in canvas pixels used only to order groups.
            double w = double.IsNaN(gridParent.Width) ? gridParent.ActualWidth : gridParent.Width;
            double h = double.IsNaN(gridParent.Height) ? gridParent.ActualHeight : gridParent.Height;
            return w * h;
        }

        private void ObtenirDimensionsCadre(Canvas canvas, out double cadreW_Px, out double cadreH_Px, out double cadreW_Mm, out double cadreH_Mm)
        {
            // Without an explicit or laid-out size the frame falls back to 590.55 px, which the
            // formula below turns into (590.55 / 300) × 25.4 = 50 mm.
            cadreW_Px = !double.IsNaN(canvas.Width) && canvas.Width > 0 ? canvas.Width : (canvas.ActualWidth > 0 ? canvas.ActualWidth : 590.55);
            cadreH_Px = !double.IsNaN(canvas.Height) && canvas.Height > 0 ? canvas.Height : (canvas.ActualHeight > 0 ? canvas.ActualHeight : 590.55);
            
            cadreW_Mm = (cadreW_Px / CANVAS_DPI) * 25.4;
            cadreH_Mm = (cadreH_Px / CANVAS_DPI) * 25.4;
        }

        /// <summary>
        /// Example with a 50 mm frame: the offset is (80 − 50) / 2 = 15 mm. Pixel (0, 0) gives x =
        /// 15 mm → 600 steps, and y = 15 + (50 − 0) = 65 mm → 2600 steps, because canvas Y grows
        /// downward and plotter Y grows upward.
        /// </summary>
        private (int x, int y) ProjeterDansCadreMPX(double xPx, double yPx, double cadreW_Mm, double cadreH_Mm)
        {
            double xMm = (xPx / CANVAS_DPI) * 25.4;
            double yMm = (yPx / CANVAS_DPI) * 25.4;
            double yInverseMm = cadreH_Mm - yMm;
            double decalageXMm = (BED_WIDTH_MM - cadreW_Mm) / 2.0;
            double decalageYMm = (BED_HEIGHT_MM - cadreH_Mm) / 2.0;
            double finalXMm = decalageXMm + xMm;
            double finalYMm = decalageYMm + yInverseMm;
            int stepX = (int)Math.Round(finalXMm * PAS_PAR_MM_XY);
            int stepY = (int)Math.Round(finalYMm * PAS_PAR_MM_XY);
            return (stepX, stepY);
        }

        public string GenererCodeUsinage(Canvas canvas, double hauteurCanvasMmIgnoree)
        {
            Trace.WriteLine("[GenerateurMPX] Début de la génération RML-1");
            int lastX;
            int lastY;
            bool auMoinsUnTrait;
            ObtenirDimensionsCadre(canvas, out double cadreW_Px, out double cadreH_Px, out double cadreW_Mm, out double cadreH_Mm);

            StringBuilder rml = new StringBuilder();

            // Initialisation : Reset + PA(Absolu) + PU(Up)
            rml.Append(";^IN;PA;PU;");

            // SurfaceMax holds the largest grid area seen for a configuration and sets the group's
            // place in the output order.
            Dictionary<ConfigurationGravureMPX, (PathsD Remplir, PathsD Contour, double SurfaceMax)> groupesGravure = new Dictionary<ConfigurationGravureMPX, (PathsD, PathsD, double)>();

            void TraiterGridRML(Grid gridParent)
            {
                var assoc = AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == gridParent);

                // A grid with only sweep engraving enabled produces nothing here.
                if (assoc != null && assoc.GraverBalayage && !assoc.GraverContour && !assoc.RemplirGravure)
                    return;

                // Grids without an association default to contour plus fill at 0.08 mm spacing and
                // speed 15. Spacing and speed are rounded so nearly equal values fall into the
                // same group, and values below 0.01 or 0.1 fall back to the defaults.
                var config = new ConfigurationGravureMPX(
                    assoc != null ? assoc.GraverContour : true,
                    assoc != null ? assoc.RemplirGravure : true,
                    assoc != null && assoc.EspacementRemplissageMm >= 0.01 ? Math.Round(assoc.EspacementRemplissageMm, 3) : 0.08,
                    assoc != null && assoc.VitesseAvanceMmS >= 0.1 ? Math.Round(assoc.VitesseAvanceMmS, 1) : 15.0
                );

                if (!config.Contour && !config.Remplir) return;

                double surface = ObtenirSurfaceGrid(gridParent);

                // A new group starts with empty path lists; a later, larger grid only raises
                // SurfaceMax and keeps the lists already collected.
                if (!groupesGravure.ContainsKey(config))
                    groupesGravure[config] = (new PathsD(), new PathsD(), surface);
                else if (surface > groupesGravure[config].SurfaceMax)
                    groupesGravure[config] = (groupesGravure[config].Remplir, groupesGravure[config].Contour, surface);

                var groupe = groupesGravure[config];
                // The group's lists are passed in, and every grid with the same configuration
                // shares them.
                ApercuUsinageManager.ExtraireGeometriesGrid(canvas, gridParent, groupe.Remplir, groupe.Contour);
            }

            void EcrireCheminRML(PathD pathD, bool fermer)
            {
                // Paths with fewer than two points draw nothing and leave auMoinsUnTrait
                // unchanged.
                if (pathD.Count < 2) return;

                var (ptDeplX, ptDeplY) = ProjeterDansCadreMPX(pathD[0].x, pathD[0].y, cadreW_Mm, cadreH_Mm);

                // Approche : On lève le stylo, on va au dessus du point (PU), on descend (PD)
                rml.Append($"PU{ptDeplX},{ptDeplY};");
                rml.Append($"PD{ptDeplX},{ptDeplY};");

                lastX = ptDeplX;
                lastY = ptDeplY;
                auMoinsUnTrait = true;

                for (int i = 1; i < pathD.Count; i++)
                {
                    var (ptX, ptY) = ProjeterDansCadreMPX(pathD[i].x, pathD[i].y, cadreW_Mm, cadreH_Mm);
                    
                    // Trait linéaire : on descend le stylo (PD) vers le point suivant
                    rml.Append($"PD{ptX},{ptY};");
                    
                    lastX = ptX;
                    lastY = ptY;
                }

                // Closed paths end with an extra stroke back to the first point.
                if (fermer)
                {
                    rml.Append($"PD{ptDeplX},{ptDeplY};");
                    lastX = ptDeplX;
                    lastY = ptDeplY;
                }
                
                // Lever le stylo à la fin du chemin
                rml.Append($"PU{lastX},{lastY};");
            }

            foreach (UIElement enfant in canvas.Children)
            {
                if (enfant is Grid g)
                {
                    // The temporary selection grid is unwrapped so each selected grid is processed
                    // on its own. Its outline and selection-box children are skipped.
                    if (g.Name == "gridTempSelect")
                    {
                        foreach (Grid elem in g.Children.OfType<Grid>().Where(grid => grid.Name != "br_Contour" && grid.Name != "SelectionBox"))
                            TraiterGridRML(elem);
                    }
                    else
                    {
                        TraiterGridRML(g);
                    }
                }
            }

            // These captured locals are set before the first EcrireCheminRML call. auMoinsUnTrait
            // later decides whether anything is returned.
            auMoinsUnTrait = false;
            lastX = 0; lastY = 0;

            // Ascending SurfaceMax engraves groups from small grids before groups from large ones.
            foreach (var paire in groupesGravure.OrderBy(g => g.Value.SurfaceMax))
            {
                var config = paire.Key;
                var pathsContour = paire.Value.Contour;
                var pathsRemplir = paire.Value.Remplir;

                if (pathsContour.Count == 0 && pathsRemplir.Count == 0) continue;

                if (pathsRemplir.Count > 0)
                    pathsRemplir = Clipper.Union(pathsRemplir, FillRule.NonZero);

                var paths_Rayonne = new List<PathD>();
                if (config.Remplir && pathsRemplir.Count > 0)
                {
                    // Example: 0.08 mm becomes 0.08 / 25.4 × 300 ≈ 0.945 px per inward step.
                    double stepRemplissagePx = (config.EspacementMm / 25.4) * CANVAS_DPI;
                    PathsD current_paths = new PathsD(pathsRemplir);
                    while (current_paths.Count > 0)
                    {
                        // Each pass shrinks the previous rings by one spacing, so the rings nest
                        // concentrically. The loop ends once the offset consumes every shape.
                        current_paths = Clipper.InflatePaths(current_paths, -stepRemplissagePx, JoinType.Miter, EndType.Polygon, 2.0, 2, 0.0);
                        current_paths = Clipper.SimplifyPaths(current_paths, 0.25, true);
                        if (current_paths.Count == 0) break;
                        paths_Rayonne.AddRange(current_paths);
                    }
                }

                var cheminsOptimises = GenerateurRML1.OptimiserTrajetsOutil(config.Contour, config.Remplir, pathsRemplir, pathsContour, paths_Rayonne);
                // The invariant culture keeps a dot as the decimal separator whatever the system
                // locale, e.g. "V15.0;".
                string vxyMpx = config.VitesseXY.ToString("0.0", CultureInfo.InvariantCulture);
                
                rml.Append($"V{vxyMpx};");
                
                foreach (var (cheminTrajet, fermer) in cheminsOptimises)
                {
                    EcrireCheminRML(cheminTrajet, fermer);
                }
            }

            // If no path was drawn, an empty string is returned and the initialisation header is
            // dropped.
            if (!auMoinsUnTrait) return string.Empty;

            // The output ends with a bare pen-up and a CRLF line ending.
            rml.Append("PU;\r\n"); // Final : Remonter le stylo
            Trace.WriteLine($"[GenerateurMPX] Génération terminée. Longueur : {rml.Length}");
            return rml.ToString();
        }
    }
}
