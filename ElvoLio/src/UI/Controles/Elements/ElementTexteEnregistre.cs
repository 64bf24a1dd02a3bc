/*
 * Keeps a static registry of text elements, each bundling the grid, text box, vector path and
 * caret rectangle of one element, and looks entries up by text box reference or by text box name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ElvoLio.UI.Controles.Elements
{
    public class ElementTexteEnregistre
    {
        // Liste globale : tous les éléments texte actifs sur le canvas
        public static List<ElementTexteEnregistre> TousLesElements { get; private set; } = new List<ElementTexteEnregistre>();

        public Grid GridParent { get; set; }
        public System.Windows.Controls.TextBox InputTexte { get; set; }
        public System.Windows.Shapes.Path PathVectoriel { get; set; }
        public System.Windows.Shapes.Rectangle Curseur { get; set; }
        public int IndexCurseur { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so reading caret positions yields zero
        /// entries until positions are computed.
        /// </summary>
        public System.Windows.Point[] PositionsCurseur { get; set; } = new System.Windows.Point[0];
        public double HauteurLigne { get; set; }
        public string NomElement { get; set; }

        // Tailles pures d’écriture Zebra mémorisées en pixels
        public double NativeWidth { get; set; }
        public double NativeHeight { get; set; }

        public ElementTexteEnregistre(Grid grid, System.Windows.Controls.TextBox input, System.Windows.Shapes.Path path, System.Windows.Shapes.Rectangle curseur, string nom)
        {
            GridParent = grid;
            InputTexte = input;
            PathVectoriel = path;
            Curseur = curseur;
            NomElement = nom;
            // The caret starts after the last character, so an input holding "abc" gives index 3.
            IndexCurseur = input.Text.Length;
        }

        public static ElementTexteEnregistre? TrouverDepuisTextBox(TextBox tb)
        {
            // Matches by reference and returns the first hit, or null when no registered element
            // owns the box. The constructor never adds itself to TousLesElements, so an instance
            // is found only once it has been added.
            return TousLesElements.FirstOrDefault(e => e.InputTexte == tb);
        }

        // Recherche sécurisée par nom (évite tout crash si un élément a été supprimé de la liste)
        public static ElementTexteEnregistre? TrouverDepuisTextBoxNom(string name)
        {
            return TousLesElements.FirstOrDefault(e => e.InputTexte.Name == name);
        }
    }
}
