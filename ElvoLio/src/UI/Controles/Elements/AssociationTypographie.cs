/*
 * Keeps one typography record per Grid, holding character spacing, line spacing and curvature, in
 * a static list shared across the application. GetOuCreer is the lookup-or-create entry point, so
 * a grid gets at most one record as long as records are added only through it.
 */
using ElvoLio.UI.Controles.Elements;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.UI.Controles.Elements
{
    public class AssociationTypographie
    {
        public Grid? GridParent { get; set; }

        public double EspacementCaractere { get; set; }

        public double EspacementLigne { get; set; }

        public double Courbure { get; set; }

        // Statique global pour accéder partout à ces objets associés
        public static List<AssociationTypographie> AssociationsTypo { get; private set; } = new List<AssociationTypographie>();

        public AssociationTypographie(Grid gridParent)
        {
            GridParent = gridParent;
            EspacementCaractere = 0;
            EspacementLigne = 0;
            Courbure = 0;
        }

        public static AssociationTypographie GetOuCreer(Grid gridParent)
        {
            // Lookup is by reference; a new record starts with all three values at zero and is
            // registered before it is returned.
            var assoc = AssociationsTypo.FirstOrDefault(a => a.GridParent == gridParent);
            if (assoc == null)
            {
                assoc = new AssociationTypographie(gridParent);
                AssociationsTypo.Add(assoc);
            }
            return assoc;
        }
    }
}
