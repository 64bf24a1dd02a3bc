/*
 * Turns the grids drawn on a WPF canvas into one RML-1 engraving program string.
 * GenererCodeUsinage gathers each grid's geometry into groups keyed by engraving settings and
 * unions the closed shapes. It adds inward offset rings for filling, orders all paths with
 * OptimiserTrajetsOutil, then writes the whole route once per depth from CalculerPaliersDescente.
 * Canvas pixels at 300 DPI become 0.01 mm steps with Y flipped. The local functions share the
 * StringBuilder, the spindle-started flag and the last written position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Clipper2Lib;
using FillRule = Clipper2Lib.FillRule;
using ElvoLio.Controleur.GenerateursCNC;
using ElvoLio.Controleur.Variables;

namespace ElvoLio.Controleur.GenerateursCNC
{
    public class GenerateurRML1 : ICncGenerateur
    {
        private string _nomMachine;
        /// <summary>
        /// Canvas units are read as 300 per inch, so one pixel is 25.4/300 ≈ 0.0847 mm, or about
        /// 8.47 steps.
        /// </summary>
        private const double CANVAS_DPI = 300.0;
        private const double PAS_PAR_MM = 100.0; // 100 pas = 1mm
        /// <summary>
        /// Used as the second !PZ value in the header and trailer: 20 mm × 100 = 2000 steps.
        /// </summary>
        private readonly double HAUTEUR_FIN_MM = 20.0; // +20mm après Z0
        /// <summary>
        /// Record equality makes this a dictionary key, so grids with identical rounded settings
        /// share one group and one set of depth passes.
        /// </summary>
        private record ConfigurationGravureRML(bool Contour, bool Remplir, double EspacementMm, double ProfondeurMm, double PalierMm, double RemonteeMm, double VitesseZ, double VitesseXY, int RotationRpm);

        public GenerateurRML1(string nomMachine)
        {
            _nomMachine = nomMachine;
        }

        /// <summary>
        /// Uses the explicit size when set, otherwise the rendered size; the product only sorts the
        /// groups.
        /// </summary>
        private double ObtenirSurfaceGrid(Grid gridParent) { double w = double.IsNaN(gridParent.Width) ? gridParent.ActualWidth : gridParent.Width; double h = double.IsNaN(gridParent.Height) ? gridParent.ActualHeight : gridParent.Height; return w * h; }

        public string GenererCodeUsinage(Canvas canvas, double hauteurCanvasMmIgnoree)
{
    bool moteurDemarre;
    int lastX, lastY;
    StringBuilder rml = new StringBuilder();
    double canvasW = (double.IsNaN(canvas.Width) || canvas.Width <= 0) && canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
    // Falls back to 152 when neither height is usable; this value is the reference for flipping Y.
    double canvasH = (!double.IsNaN(canvas.Height) && canvas.Height > 0) ? canvas.Height : (canvas.ActualHeight > 0 ? canvas.ActualHeight : 152.0);

    int paramRemonteePas = (int)Math.Round(HAUTEUR_FIN_MM * PAS_PAR_MM);
    rml.Append($";^IN;!MC0;!PZ0,{paramRemonteePas};PA;PU;PU0,0;");

    var groupesGravure = new Dictionary<ConfigurationGravureRML, (PathsD fermes, PathsD ouverts, double surface)>();

    void TraiterGridRML(Grid gridParent)
    {
        // Takes the first association bound to this grid; with none, every setting below takes its
        // default.
        var associationCoupe = AssociationCoupe.AssociationsCoupe.FirstOrDefault(assoc => assoc.GridParent == gridParent);
        // Each value under its threshold falls back to a default, and rounding merges near-equal
        // settings: a spacing of 0.0804 rounds to 0.08 and lands in the same group as the default.
        var config = new ConfigurationGravureRML(
                Contour: associationCoupe?.GraverContour ?? true,
                Remplir: associationCoupe?.RemplirGravure ?? true,
                EspacementMm: (associationCoupe != null && associationCoupe.EspacementRemplissageMm >= 0.01) ? Math.Round(associationCoupe.EspacementRemplissageMm, 3) : 0.08,
                ProfondeurMm: (associationCoupe != null && associationCoupe.ProfondeurGravureMm >= 0.01) ? Math.Round(Math.Abs(associationCoupe.ProfondeurGravureMm), 3) : 0.20,
                PalierMm: (associationCoupe != null && associationCoupe.PalierDescenteMm >= 0.01) ? Math.Round(Math.Abs(associationCoupe.PalierDescenteMm), 3) : 0.20,
                RemonteeMm: (associationCoupe != null && associationCoupe.HauteurRemonteeMm >= 0.0) ? Math.Round(Math.Abs(associationCoupe.HauteurRemonteeMm), 3) : 0.50,
                VitesseZ: (associationCoupe != null && associationCoupe.VitesseDescenteMmS >= 0.1) ? Math.Round(associationCoupe.VitesseDescenteMmS, 1) : 5.0,
                VitesseXY: (associationCoupe != null && associationCoupe.VitesseAvanceMmS >= 0.1) ? Math.Round(associationCoupe.VitesseAvanceMmS, 1) : 15.0,
                RotationRpm: (associationCoupe != null && associationCoupe.VitesseRotationRpm >= 100) ? associationCoupe.VitesseRotationRpm : 7000
            );

        // A grid with both contour and fill off adds nothing.
        if (!config.Contour && !config.Remplir) return;
        double surface = ObtenirSurfaceGrid(gridParent);
        // A group keeps the largest grid area among its members, and groups are later cut from the
        // smallest area to the largest.
        if (!groupesGravure.ContainsKey(config))
            groupesGravure[config] = (new PathsD(), new PathsD(), surface);
        else if (surface > groupesGravure[config].surface)
            groupesGravure[config] = (groupesGravure[config].fermes, groupesGravure[config].ouverts, surface);

        var (groupeFermesG, groupeOuvertsG, _) = groupesGravure[config];
        // The tuple holds the group's own list objects, so the extraction adds its paths straight
        // into the group.
        ApercuUsinageManager.ExtraireGeometriesGrid(canvas, gridParent, groupeFermesG, groupeOuvertsG);
    }

    void EcrireCheminRML(PathD pathD, bool fermer)
    {
        // A single point gives no move, so nothing is written.
        if (pathD.Count < 2) return;
        // Example: x = 300 px is one inch, so 25.4 mm × 100 gives 2540 steps.
        int sx = (int)Math.Round((pathD[0].x / CANVAS_DPI) * 25.4 * PAS_PAR_MM);
        // Canvas Y grows downward, so it is measured from the bottom edge to match the machine
        // axis.
        int sy = (int)Math.Round(((canvasH - pathD[0].y) / CANVAS_DPI) * 25.4 * PAS_PAR_MM);

        rml.Append($"PU{sx},{sy};");
        // The spindle start is written once, just before the first plunge.
        if (!moteurDemarre) { rml.Append("!MC1;"); moteurDemarre = true; }
        rml.Append($"PD{sx},{sy};");

        lastX = sx; lastY = sy;
        for (int k = 1; k < pathD.Count; k++)
        {
            int cx = (int)Math.Round((pathD[k].x / CANVAS_DPI) * 25.4 * PAS_PAR_MM);
            int cy = (int)Math.Round(((canvasH - pathD[k].y) / CANVAS_DPI) * 25.4 * PAS_PAR_MM);
            rml.Append($"PD{cx},{cy};");
            lastX = cx; lastY = cy;
        }
        // Closed paths are finished by cutting back to their first point.
        if (fermer) { rml.Append($"PD{sx},{sy};"); lastX = sx; lastY = sy; }
        rml.Append($"PU{lastX},{lastY};");
    }

    // Only Grid children count; the temporary selection container is opened and its sub-grids are
    // handled, skipping the two selection frame grids.
    foreach (var child in canvas.Children)
    {
        if (!(child is Grid mainGrid)) continue;
        if (mainGrid.Name == "gridTempSelect")
        {
            foreach (var sub in mainGrid.Children.OfType<Grid>().Where(g => g.Name != "br_Contour" && g.Name != "SelectionBox"))
                TraiterGridRML(sub);
        }
        else TraiterGridRML(mainGrid);
    }

    // Set after collection and before the first EcrireCheminRML call, which reads and updates
    // both.
    moteurDemarre = false;
    lastX = 0; lastY = 0;

    // Groupes traités par surface croissante
    foreach (var kvp in groupesGravure.OrderBy(g => g.Value.surface))
    {
        var config = kvp.Key;
        var gFermes = kvp.Value.fermes;
        var gOuverts = kvp.Value.ouverts;

        if (gFermes.Count == 0 && gOuverts.Count == 0) continue;
        // Merging overlapping closed shapes keeps the fill from cutting shared areas twice.
        if (gFermes.Count > 0) gFermes = Clipper.Union(gFermes, FillRule.NonZero);

        var paths = new List<PathD>();
        if (config.Remplir && gFermes.Count > 0)
        {
            // Example: 0.08 mm spacing is 0.08 / 25.4 × 300 ≈ 0.945 px.
            double decalagePx = (config.EspacementMm / 25.4) * CANVAS_DPI;
            var currentToFill = new PathsD(gFermes);
            while (currentToFill.Count > 0)
            {
                // Each pass shrinks the previous rings by one spacing, so the first ring already
                // sits one spacing inside the outline; the loop ends when the shape vanishes.
                currentToFill = Clipper.InflatePaths(currentToFill, -decalagePx, JoinType.Miter, EndType.Polygon, 2.0, 2);
                currentToFill = Clipper.SimplifyPaths(currentToFill, 0.25);
                if (currentToFill.Count == 0) break;
                paths.AddRange(currentToFill);
            }
        }

        // Contour paths, fill rings and open lines are ordered together into one route for this
        // group.
        var toolpath = OptimiserTrajetsOutil(config.Contour, config.Remplir, gFermes, gOuverts, paths);

        // Application des paliers de descente (de 0 à la profondeur P par paliers de P2)
        var paliers = CalculerPaliersDescente(config.ProfondeurMm, config.PalierMm);
        string strVitesseXY = config.VitesseXY.ToString("0.0", CultureInfo.InvariantCulture);
        string strVitesseZ = config.VitesseZ.ToString("0.0", CultureInfo.InvariantCulture);
        // Example: 0.5 mm lift becomes 50 steps.
        int hauteurRemonteePas = (int)Math.Round(config.RemonteeMm * PAS_PAR_MM);

        // Feed, Z speed and rotation are set per group, before its depth passes.
        rml.Append($"V{strVitesseXY};!VZ{strVitesseZ};!RC{config.RotationRpm};");
        foreach (var palierMm in paliers)
        {
            // Depth is written as a negative step count: 0.2 mm gives -20.
            int niveauZPas = -(int)Math.Round(palierMm * PAS_PAR_MM);
            // The full route is repeated at each depth level, with the group's lift height.
            rml.Append($"!PZ{niveauZPas},{hauteurRemonteePas};PU;");
            foreach (var (chemin, estFerme) in toolpath)
            {
                EcrireCheminRML(chemin, estFerme);
            }
        }
    }

    // If no path was ever written, an empty string is returned instead of a header-only program.
    if (!moteurDemarre) return string.Empty;
    // Stops the spindle, restores the Z setting and returns to the origin.
    rml.Append($"!MC0;!PZ0,{paramRemonteePas};PU{lastX},{lastY};PU0,0;\r\n");
    return rml.ToString();
}

/// <summary>
/// Example: depth 0.5 with step 0.2 gives 0.2, 0.4, 0.5. A step of about zero or at least the depth
/// gives one pass at full depth.
/// </summary>
public static List<double> CalculerPaliersDescente(double profondeurCibleMm, double palierMm)
{
    var paliers = new List<double>();
    // Depth is never below 0.01 mm, so at least one real pass exists.
    double profondeurAbs = Math.Max(0.01, Math.Abs(profondeurCibleMm));
    double palierAbs = Math.Abs(palierMm);

    if (palierAbs <= 0.001 || palierAbs >= profondeurAbs)
    {
        paliers.Add(profondeurAbs);
        return paliers;
    }

    double courant = 0.0;
    // The tolerance stops a near-duplicate last level: depth 0.6 with step 0.2 stops at 0.4
    // because 0.4 + 0.2 is not under 0.5999, then adds 0.6.
    while (courant + palierAbs < profondeurAbs - 0.0001)
    {
        courant = Math.Round(courant + palierAbs, 4);
        paliers.Add(courant);
    }
    paliers.Add(Math.Round(profondeurAbs, 4));
    return paliers;
}

/// <summary>
/// Greedy nearest-neighbour ordering from the origin: each step takes the path whose entry point is
/// closest to the previous end. Open paths may be entered from either end; closed ones only at
/// their first point. Cost grows with the square of the path count.
/// </summary>
public static List<(PathD chemin, bool estFerme)> OptimiserTrajetsOutil(bool contour, bool remplir, PathsD fermes, PathsD ouverts, List<PathD> remplissages)
{
    var segments = new List<(PathD chemin, bool estFerme)>();
    if (contour)
    {
        foreach (var p in fermes) segments.Add((p, true));
        foreach (var p in ouverts) segments.Add((p, false));
    }
    if (remplir && remplissages != null)
    {
        foreach (var p in remplissages) segments.Add((p, true));
    }

    var optimises = new List<(PathD chemin, bool estFerme)>();
    PointD pPrec = new PointD(0, 0);

    while (segments.Count > 0)
    {
        int idxBest = 0;
        double distBest = double.MaxValue;
        bool inverserBest = false;

        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            // Empty paths never win on distance, so they come out only after all others.
            if (s.chemin.Count == 0) continue;

            double dxStart = s.chemin[0].x - pPrec.x;
            double dyStart = s.chemin[0].y - pPrec.y;
            // Squared distance is enough for comparison and avoids a square root.
            double dStart = dxStart * dxStart + dyStart * dyStart;
            if (dStart < distBest) { distBest = dStart; idxBest = i; inverserBest = false; }

            if (!s.estFerme)
            {
                int lastIdx = s.chemin.Count - 1;
                double dxEnd = s.chemin[lastIdx].x - pPrec.x;
                double dyEnd = s.chemin[lastIdx].y - pPrec.y;
                double dEnd = dxEnd * dxEnd + dyEnd * dyEnd;
                if (dEnd < distBest) { distBest = dEnd; idxBest = i; inverserBest = true; }
            }
        }

        var selected = segments[idxBest];
        segments.RemoveAt(idxBest);

        if (inverserBest && !selected.estFerme)
        {
            // A copy is reversed so the caller's path keeps its order.
            var inv = new PathD(selected.chemin);
            inv.Reverse();
            selected = (inv, selected.estFerme);
        }

        optimises.Add(selected);
        // The next search starts from the end of the chosen path.
        if (selected.chemin.Count > 0) pPrec = selected.chemin[^1];
    }
    return optimises;
}
    }
}
