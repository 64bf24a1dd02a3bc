/*
 * Turns the shapes drawn on a WPF canvas into a G-code laser program. Each Grid child of the
 * canvas goes to ApercuUsinageManager.ExtraireGeometriesGrid, which fills one list of closed paths
 * and one list of open paths. The temporary selection grid is unwrapped, and its contour and
 * selection-box grids are skipped. Closed paths are merged by a union, then all closed paths and
 * after them all open paths are written by the local TracerUnPathD, which converts every point
 * with ConvertirEnMm.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Clipper2Lib;

namespace ElvoLio.Controleur.GenerateursCNC
{
    public class GenerateurGCodeVectoriel : ICncGenerateur
    {
        /// <summary>
        /// Canvas coordinates are taken as pixels at 300 per inch; this is the only scale used to
        /// reach millimetres.
        /// </summary>
        private const double CANVAS_DPI = 300.0;

        public string GenererCodeUsinage(Canvas canvas, double hauteurCanvasMm)
        {
            var gcode = new StringBuilder();
            gcode.AppendLine("G90 ; Mode absolu");
            gcode.AppendLine("G21 ; Unités en mm");
            gcode.AppendLine("F1000 ; Vitesse de déplacement");

            var contoursFermes = new PathsD();
            var contoursOuverts = new PathsD();

            // Extraire et aplatir toutes les formes dans le Canvas (recursivement)
            foreach (var enfant in canvas.Children)
            {
                if (enfant is Grid gridEnfant)
                {
                    if (gridEnfant.Name == "gridTempSelect")
                    {
                        foreach (var g in gridEnfant.Children.OfType<Grid>().Where(g => g.Name != "br_Contour" && g.Name != "SelectionBox"))
                        {
                            ApercuUsinageManager.ExtraireGeometriesGrid(canvas, g, contoursFermes, contoursOuverts);
                        }
                        continue;
                    }
                    ApercuUsinageManager.ExtraireGeometriesGrid(canvas, gridEnfant, contoursFermes, contoursOuverts);
                }
            }

            // 1) Union intelligente
            if (contoursFermes.Count > 0)
            {
                // The NonZero union turns overlapping closed outlines into single outlines, so the
                // overlap's inner edges are not traced.
                contoursFermes = Clipper.Union(contoursFermes, FillRule.NonZero);
            }

            // 2) Formes Fermées : Tracé direct
            foreach (var forme in contoursFermes)
            {
                TracerUnPathD(forme, true);
            }

            // 3) Formes Ouvertes
            foreach (var trajetOuvert in contoursOuverts)
            {
                TracerUnPathD(trajetOuvert, false);
            }

            // Fin du programme
            gcode.AppendLine("M5 ; Eteindre laser");
            gcode.AppendLine("G0 X0 Y0 ; Retour origine");

            return gcode.ToString();

            void TracerUnPathD(PathD pathD, bool fermer)
            {
                // A path with fewer than two points gives no motion, so it is skipped before any
                // M5/G0/M4 is written.
                if (pathD.Count < 2) return;

                var start = ConvertirEnMm(new Point(pathD[0].x, pathD[0].y), hauteurCanvasMm);
                gcode.AppendLine("M5"); // Eteindre la broche/moteur
                // Invariant formatting keeps a dot as the decimal separator whatever the machine
                // culture; F3 gives three decimals, for example 25.400.
                gcode.AppendLine(FormattableString.Invariant($"G0 X{start.X:F3} Y{start.Y:F3}")); // Se déplacer à vide (rapide G0)
                gcode.AppendLine("M4 S1000"); // Allumer le laser/moteur broche

                for (int i = 1; i < pathD.Count; i++)
                {
                    var pt = ConvertirEnMm(new Point(pathD[i].x, pathD[i].y), hauteurCanvasMm);
                    gcode.AppendLine(FormattableString.Invariant($"G1 X{pt.X:F3} Y{pt.Y:F3}")); // Trancher (G1)
                }

                // The loop stops on the last vertex, so for a closed shape this extra G1 draws the
                // edge back to the first point.
                if (fermer)
                {
                    // Revenir au point de départ pour fermer la forme exacte
                    gcode.AppendLine(FormattableString.Invariant($"G1 X{start.X:F3} Y{start.Y:F3}"));
                }
            }
        }

        /// <summary>
        /// Example: a point at X 300 px, Y 0 px with a 100 mm canvas height gives X 25.4 mm, Y 100
        /// mm, because the canvas Y axis points down and the G-code Y axis points up.
        /// </summary>
        private Point ConvertirEnMm(Point pixelWPF, double hauteurCanvasMm)
        {
            double wpfX_Mm = (pixelWPF.X / CANVAS_DPI) * 25.4;
            double wpfY_Mm = (pixelWPF.Y / CANVAS_DPI) * 25.4;

            // GCode : X = gauche, Y = bas (on inverse le Y du canvas wpf)
            return new Point(wpfX_Mm, hauteurCanvasMm - wpfY_Mm);
        }
    }
}
