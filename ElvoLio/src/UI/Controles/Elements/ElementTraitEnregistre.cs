/*
 * Records each line created by Element_Trait together with its Grid container and name, in a
 * static registry searched by Line reference.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace ElvoLio.UI.Controles.Elements
{
    public class ElementTraitEnregistre
    {
        public Grid GridParent { get; set; }
        public Line LigneVectorielle { get; set; }
        public string NomElement { get; set; }

        public ElementTraitEnregistre(Grid grid, Line ligne, string nom)
        {
            GridParent = grid;
            LigneVectorielle = ligne;
            NomElement = nom;
        }

        /// <summary>
        /// Returns the first record holding this exact Line, or null when none does.
        /// </summary>
        public static ElementTraitEnregistre TrouverDepuisLine(Line ligne)
        {
            return TousLesElements.FirstOrDefault(e => e.LigneVectorielle == ligne);
        }

        public static List<ElementTraitEnregistre> TousLesElements { get; private set; } = new List<ElementTraitEnregistre>();
    }
}
