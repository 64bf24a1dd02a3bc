/*
 * Keeps one shared list of (string, int, int) tuples and filters it two ways: by the third item
 * and by the first. Neither filter changes the list. Each builds a fresh list of matches in
 * insertion order, so a search with no match returns an empty list, not null. No method here adds
 * entries; they are changed through the list object that the property exposes.
 */
using System;
using System.Collections.Generic;

namespace ElvoLio.Controleur.Variables
{
    public static class AssociationChoixRestantListe
    {
        public static List<Tuple<string, int, int>> AssociationsChoixRestantListe { get; private set; } = new List<Tuple<string, int, int>>();

        static AssociationChoixRestantListe()
        {
            AssociationsChoixRestantListe = new List<Tuple<string, int, int>>();
        }

        public static List<Tuple<string, int, int>> FindAssociationsByColonne(int ChoixColone)
        {
            List<Tuple<string, int, int>> resultat = new List<Tuple<string, int, int>>();

            foreach (var association in AssociationsChoixRestantListe)
            {
                // Only Item3 is compared, so Item2 plays no part and entries that differ only in
                // Item2 are all returned.
                if (association.Item3 == ChoixColone)
                {
                    resultat.Add(association);
                }
            }
            return resultat;
        }

        /// <summary>
        /// Compares against Item1, the name, using ordinal string equality.
        /// </summary>
        public static List<Tuple<string, int, int>> FindAssociationsByName(string nom)
        {
            List<Tuple<string, int, int>> resultat = new List<Tuple<string, int, int>>();

            foreach (var association in AssociationsChoixRestantListe)
            {
                // A null nom matches only entries whose Item1 is also null.
                if (association.Item1 == nom)
                {
                    resultat.Add(association);
                }
            }
            return resultat;
        }
    }
}
