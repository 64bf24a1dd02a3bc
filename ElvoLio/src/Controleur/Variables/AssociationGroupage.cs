/*
 * Records which WPF Grid belongs to which group, as a list of Grid-to-id pairs, plus an anchor
 * name per group kept in a dictionary under the same id. GrouperElements creates or reuses an id,
 * gives it a default anchor, and points each Grid at it. It never adds a second pair for a Grid
 * already listed. DegrouperElements drops both the pairs and the anchor for an id. Lookups compare
 * Grids by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.Controleur.Variables
{
    public static class AssociationGroupage
    {
        public class Groupement
        {
            public Grid Element { get; set; }
            public string IdGroupe { get; set; }

            public Groupement(Grid element, string idGroupe)
            {
                Element = element;
                IdGroupe = idGroupe;
            }
        }

        public static List<Groupement> AssociationsGroupes { get; private set; } = new List<Groupement>();

        public static Dictionary<string, string> AncragesDeGroupes { get; private set; } = new Dictionary<string, string>();

        // =========================================================================
        // RECHERCHES
        // =========================================================================
        public static string GetGroupeId(Grid gridElement)
        {
            if (gridElement == null) return null;
            // Returns null both for a null Grid and for a Grid that is in no group.
            var assoc = AssociationsGroupes.FirstOrDefault(a => a.Element == gridElement);
            return assoc?.IdGroupe;
        }

        public static List<Grid> GetElementsDuGroupe(string idGroupe)
        {
            // A null idGroupe matches only pairs whose id is null, and pairs holding a null Grid
            // are left out.
            return AssociationsGroupes
                .Where(a => a.IdGroupe == idGroupe && a.Element != null)
                .Select(a => a.Element)
                .ToList();
        }

        // =========================================================================
        // ACTIONS
        // =========================================================================
        public static string GrouperElements(List<Grid> elements, string idForcé = "")
        {
            // An empty string, not null, tells the caller that nothing was grouped.
            if (elements == null || elements.Count == 0) return "";

            // A GUID in "N" format is 32 hex digits with no dashes, so a generated id is "Groupe_"
            // followed by the first 8 of them, 15 characters in all.
            string nouveauIdGroupe = string.IsNullOrEmpty(idForcé)
                ? "Groupe_" + Guid.NewGuid().ToString("N").Substring(0, 8)
                : idForcé;

            // 🚨 Initialiser l'ancrage par défaut (HautGauche) pour ce groupe s'il n'existe pas encore
            if (!AncragesDeGroupes.ContainsKey(nouveauIdGroupe))
            {
                // Set only when missing, so grouping again under an existing id keeps the anchor
                // already chosen for it; this also runs when every element is null.
                AncragesDeGroupes[nouveauIdGroupe] = "HautGauche";
            }

            foreach (var element in elements)
            {
                if (element == null) continue;

                // A Grid that is already grouped is moved to the new id rather than listed twice.
                var assocExistante = AssociationsGroupes.FirstOrDefault(a => a.Element == element);
                if (assocExistante != null)
                {
                    assocExistante.IdGroupe = nouveauIdGroupe;
                }
                else
                {
                    AssociationsGroupes.Add(new Groupement(element, nouveauIdGroupe));
                }
            }

            return nouveauIdGroupe;
        }

        public static void DegrouperElements(string idGroupe)
        {
            if (string.IsNullOrEmpty(idGroupe)) return;

            AssociationsGroupes.RemoveAll(a => a.IdGroupe == idGroupe);
            AncragesDeGroupes.Remove(idGroupe);
        }
    }
}
