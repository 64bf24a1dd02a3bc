/*
 * Stores, for each WPF Grid, whether its text is limited and an optional custom maximum width, in
 * a list of records found by Grid reference. The setters create a record on first use and
 * otherwise update only the field they are given. The getters fall back to false and 0 for a Grid
 * with no record, so any Grid can be read without being set first. No method here removes a
 * record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.Controleur.Variables
{
    public static class AssociationLimiteTexte
    {
        public class LimiteTexte
        {
            // 🚨 On stocke le Grid qui contient le wrapa et les limites diag, pour pouvoir le retrouver
            public Grid Element { get; set; }
            public bool EstLimite { get; set; }

            // Largeur maximale personnalisée (si > 0, s'impose à la répétition)
            public double LargeurMaxPersonnalisee { get; set; }

            public LimiteTexte(Grid element, bool limite, double largeurMax = 0)
            {
                Element = element;
                EstLimite = limite;
                LargeurMaxPersonnalisee = largeurMax;
            }
        }

        public static List<LimiteTexte> AssociationsLimite { get; private set; } = new List<LimiteTexte>();

        public static LimiteTexte FindAssociation(Grid gridElement)
        {
            // Records whose Grid is null are skipped, so a null argument finds nothing.
            return AssociationsLimite.FirstOrDefault(a => a.Element != null && a.Element == gridElement);
        }

        public static void SetLimite(Grid grid, bool estLimite)
        {
            if (grid == null) return;
            var assoc = FindAssociation(grid);
            if (assoc != null)
            {
                assoc.EstLimite = estLimite;
            }
            else
            {
                // A record created here starts with a custom width of 0.
                AssociationsLimite.Add(new LimiteTexte(grid, estLimite));
            }
        }

        // Permet de fixer la largeur manuellement depuis le Grid
        public static void SetLargeurMax(Grid grid, double largeurMax)
        {
            if (grid == null) return;
            var assoc = FindAssociation(grid);
            if (assoc != null)
            {
                assoc.LargeurMaxPersonnalisee = largeurMax;
            }
            else
            {
                // A record created here starts unlimited, so setting a width alone does not turn
                // the limit on; a later SetLimite call keeps this width.
                AssociationsLimite.Add(new LimiteTexte(grid, false, largeurMax));
            }
        }

        public static bool GetLimite(Grid grid)
        {
            if (grid == null) return false;
            var assoc = FindAssociation(grid);
            return assoc?.EstLimite ?? false;
        }

        public static double GetLargeurMax(Grid grid)
        {
            if (grid == null) return 0;
            var assoc = FindAssociation(grid);
            return assoc?.LargeurMaxPersonnalisee ?? 0;
        }
    }
}
