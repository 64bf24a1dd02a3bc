/*
 * Builds an HPGL cutter program from the Grid children of a canvas, with the temporary selection
 * grid unwrapped as in the G-code generator. TraiterGrid gives each grid a force and speed, taken
 * from its AssociationCoupe entry or from the constructor defaults. It also gives it a group key
 * from AssociationGroupage and adds the grid's paths to a dictionary entry keyed by force, speed
 * and group key. Entries are written from the smallest recorded surface upward, each after its own
 * FS/VS command. Closed paths are unioned, the result is ordered by
 * GenerateurRML1.OptimiserTrajetsOutil, and TracerUnPathD writes it. If no path was drawn, an
 * empty string is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Clipper2Lib;
using ElvoLio.Controleur.Variables;

namespace ElvoLio.Controleur.GenerateursCNC
{
    public class GenerateurHPGL : ICncGenerateur
    {
        private int _force;
        private int _vitesse;
        private const double CANVAS_DPI = 300.0;

        public GenerateurHPGL(int force = 400, int vitesse = 70)
        {
            _force = force;
            _vitesse = vitesse;
        }

        /// <summary>
        /// A NaN Width or Height means it is not set explicitly, so the rendered size is used
        /// instead; the pixel area serves only to order the groups.
        /// </summary>
        private double ObtenirSurfaceGrid(Grid gridParent)
        {
            double w = double.IsNaN(gridParent.Width) ? gridParent.ActualWidth : gridParent.Width;
            double h = double.IsNaN(gridParent.Height) ? gridParent.ActualHeight : gridParent.Height;
            return w * h;
        }

        /// <summary>
        /// The height passed in is not used; the millimetre height is worked out from the canvas
        /// itself.
        /// </summary>
        public string GenererCodeUsinage(Canvas canvas, double hauteurCanvasMmIgnoree)
        {
            var hpgl = new StringBuilder();
            float unitesParMm = 40f; // 1 mm = 40 unités HPGL

            // If the canvas has no positive height set or rendered, 152.4 px is used, which is
            // about 12.9 mm at 300 per inch.
            double canvasH_Px = (!double.IsNaN(canvas.Height) && canvas.Height > 0)
                ? canvas.Height
                : (canvas.ActualHeight > 0 ? canvas.ActualHeight : 152.4);

            double canvasH_Mm = (canvasH_Px / CANVAS_DPI) * 25.4;

            // Conversion HPGL: X = gauche, Y = haut (canvas WPF) -> HPGL: X = X_mm, Y = canvasH_Mm - Y_mm
            (int unitsX, int unitsY) ConvertToHpgl(Point ptWpf)
            {
                double wpfX_Mm = (ptWpf.X / CANVAS_DPI) * 25.4;
                double wpfY_Mm = (ptWpf.Y / CANVAS_DPI) * 25.4;

                // Example: X 300 px is 25.4 mm, which gives 1016 units. Points that fall left of
                // or above the canvas would give negative units, and these are clamped to 0.
                int ux = Math.Max(0, (int)Math.Round(wpfX_Mm * unitesParMm));
                int uy = Math.Max(0, (int)Math.Round((canvasH_Mm - wpfY_Mm) * unitesParMm));

                return (ux, uy);
            }

            
            // Standard HPGL: initialize, pen up, absolute coordinates, select pen 1.
            hpgl.Append("IN;PU;PA;SP1;");

            // Extraire toutes les formes dans le Canvas
            var groupesDeCoupe = new Dictionary<(int Force, int Vitesse, string GroupKey), (PathsD Contours, PathsD Ouvertes, double Surface, bool EstGroupe)>();

            foreach (var enfant in canvas.Children)
            {
                if (enfant is Grid gridEnfant)
                {
                    if (gridEnfant.Name == "gridTempSelect")
                    {
                        foreach (var g in gridEnfant.Children.OfType<Grid>().Where(g => g.Name != "br_Contour" && g.Name != "SelectionBox"))
                        {
                            TraiterGrid(g, groupesDeCoupe);
                        }
                        continue;
                    }
                    TraiterGrid(gridEnfant, groupesDeCoupe);
                }
            }

            // Set only by TracerUnPathD when it lowers the pen.
            bool auMoinsUnTrait = false;

            foreach (var grp in groupesDeCoupe.OrderBy(g => g.Value.Surface)) // Ordre : de la plus petite surface à la plus grande
            {
                int forceActuelle = grp.Key.Force;
                int vitesseActuelle = grp.Key.Vitesse;
                var contoursFermes = grp.Value.Contours;
                var contoursOuverts = grp.Value.Ouvertes;

                // A group with no paths writes no FS/VS command.
                if ((contoursFermes == null || contoursFermes.Count == 0) && (contoursOuverts == null || contoursOuverts.Count == 0))
                    continue;

                // Changement de paramètres d'outil pour ce groupe
                hpgl.Append($"FS{forceActuelle};VS{vitesseActuelle};");

                // 1) Union intelligente (Fusion)
                if (contoursFermes.Count > 0)
                {
                    // Overlapping closed outlines in the same group become one outline, so shared
                    // inner edges are not cut.
                    contoursFermes = Clipper.Union(contoursFermes, FillRule.NonZero);
                }

                // Gives back the paths of this group as a sequence of entries, each with its
                // points and whether it is closed.
                var trajetsSortants = GenerateurRML1.OptimiserTrajetsOutil(
                    contour: true,
                    remplir: false,
                    fermes: contoursFermes,
                    ouverts: contoursOuverts,
                    remplissages: null
                );

                foreach (var traj in trajetsSortants)
                {
                    TracerUnPathD(traj.chemin, traj.estFerme);
                }
            }

            // Reached when every path had fewer than two points, so no header-only program is
            // returned.
            if (!auMoinsUnTrait)
                return string.Empty;

            // Lifts the pen, returns to the origin and puts the pen away with SP0.
            hpgl.Append("PU;PA0,0;SP0;\r\n");
            return hpgl.ToString();

            void TraiterGrid(Grid gridParent, Dictionary<(int Force, int Vitesse, string GroupKey), (PathsD Contours, PathsD Ouvertes, double Surface, bool EstGroupe)> groupesDeCoupeAction)
            {
                var association = ElvoLio.Controleur.Variables.AssociationCoupe.AssociationsCoupe.FirstOrDefault(b => b.GridParent == gridParent);
                int forceActuelle = association != null ? association.Force : _force;
                int vitesseActuelle = association != null ? association.Vitesse : _vitesse;

                double surfaceActuelle = ObtenirSurfaceGrid(gridParent);

                string gId = AssociationGroupage.GetGroupeId(gridParent);
                // A grid without a group id gets a key of its own from its hash code. Grids that
                // share a group id and the same force and speed share one entry; the same id with
                // other settings makes a separate entry.
                string groupKey = !string.IsNullOrEmpty(gId) ? "GRP_" + gId : $"SOLO_{gridParent.GetHashCode()}";
                bool estGroupe = groupKey.StartsWith("GRP_");

                var cleGroupe = (forceActuelle, vitesseActuelle, groupKey);

                if (!groupesDeCoupeAction.ContainsKey(cleGroupe))
                {
                    groupesDeCoupeAction[cleGroupe] = (new PathsD(), new PathsD(), surfaceActuelle, estGroupe);
                }
                else
                {
                    // An entry keeps the largest surface among its grids. The value tuple is
                    // replaced whole, but it keeps the same two path lists.
                    if (surfaceActuelle > groupesDeCoupeAction[cleGroupe].Surface)
                    {
                        groupesDeCoupeAction[cleGroupe] = (groupesDeCoupeAction[cleGroupe].Contours, groupesDeCoupeAction[cleGroupe].Ouvertes, surfaceActuelle, estGroupe);
                    }
                }

                var (contoursFermes, contoursOuverts, _, _) = groupesDeCoupeAction[cleGroupe];
                // The extraction adds to the lists held by the entry, so the dictionary sees the
                // new paths without being written again.
                ApercuUsinageManager.ExtraireGeometriesGrid(canvas, gridParent, contoursFermes, contoursOuverts);
            }

            void TracerUnPathD(PathD pathD, bool fermer)
            {
                if (pathD.Count < 2) return;

                hpgl.Append("PU;");
                var start = pathD[0];
                var (unitsX, unitsY) = ConvertToHpgl(new Point(start.x, start.y));
                hpgl.Append($"PA{unitsX},{unitsY};");

                hpgl.Append("PD;");
                auMoinsUnTrait = true;

                for (int i = 1; i < pathD.Count; i++)
                {
                    var pt = pathD[i];
                    var (ux, uy) = ConvertToHpgl(new Point(pt.x, pt.y));
                    hpgl.Append($"PA{ux},{uy};");
                }

                if (fermer)
                {
                    // Closed paths end on their last vertex, so this move cuts the edge back to
                    // the start before the pen is lifted.
                    hpgl.Append($"PA{unitsX},{unitsY};");
                }
                hpgl.Append("PU;");
            }
        }

    }
}
