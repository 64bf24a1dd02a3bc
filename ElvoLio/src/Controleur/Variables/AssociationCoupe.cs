/*
 * Holds one set of cutting and engraving settings per WPF Grid and keeps every set in a shared
 * static list. GetOuCreer looks a set up by its Grid and creates and registers one on first use.
 * CopierDepuis copies the settings of one set onto another while each set stays tied to its own
 * Grid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.Controleur.Variables
{
    public class AssociationCoupe
    {
        public Grid? GridParent { get; set; }
        public int Ordre { get; set; } = 1;
        public int Force { get; set; } = 70;
        public int Vitesse { get; set; } = 400;
        public bool GraverContour { get; set; } = true;
        public bool GraverBalayage { get; set; } = false;
        public bool RemplirGravure { get; set; } = true;
        public double EspacementRemplissageMm { get; set; } = 0.08;
        public double ProfondeurGravureMm { get; set; } = 0.2;
        public double PalierDescenteMm { get; set; } = 0.2;
        public double HauteurRemonteeMm { get; set; } = 0.5;
        public double VitesseDescenteMmS { get; set; } = 5;
        public double VitesseAvanceMmS { get; set; } = 15;
        public int VitesseRotationRpm { get; set; } = 7000;

        /// <summary>
        /// Shared by the whole program; the constructor does not add to this list, GetOuCreer does.
        /// </summary>
        public static List<AssociationCoupe> AssociationsCoupe { get; private set; } = new List<AssociationCoupe>();
        public AssociationCoupe(Grid gridParent) => GridParent = gridParent;

        public static AssociationCoupe? GetOuCreer(Grid? gridParent)
        {
            // Grids are matched by reference, so repeated calls with the same Grid return the same
            // object instead of adding another entry.
            var assoc = AssociationsCoupe.FirstOrDefault(a => a.GridParent == gridParent);
            if (assoc == null) { assoc = new AssociationCoupe(gridParent); AssociationsCoupe.Add(assoc); }
            return assoc;
        }

        public void CopierDepuis(AssociationCoupe source)
        {
            // A null source leaves every current setting unchanged.
            if (source == null) return;
            // GridParent is not copied, so the target stays attached to its own Grid while it
            // takes all thirteen settings of the source.
            this.Ordre = source.Ordre; this.Force = source.Force; this.Vitesse = source.Vitesse;
            this.GraverContour = source.GraverContour; this.GraverBalayage = source.GraverBalayage; this.RemplirGravure = source.RemplirGravure;
            this.EspacementRemplissageMm = source.EspacementRemplissageMm; this.ProfondeurGravureMm = source.ProfondeurGravureMm;
            this.PalierDescenteMm = source.PalierDescenteMm; this.HauteurRemonteeMm = source.HauteurRemonteeMm;
            this.VitesseDescenteMmS = source.VitesseDescenteMmS; this.VitesseAvanceMmS = source.VitesseAvanceMmS; this.VitesseRotationRpm = source.VitesseRotationRpm;
        }
    }
}
