using System.Collections.Generic;

namespace ElvoLio.Controleur.Variables
{
    /// <summary>
    /// Static registry placing each list entry text at a zero-based row and column for a ComboBox
    /// identified by name.
    /// </summary>
    public static class AssociationManagerListe
    {
        // Association reliant un texte à un numéro de ligne et une colonne spécifique, associé à une ComboBox
        public static List<LigneAssoc> AssociationsColonnePosition { get; private set; } = new List<LigneAssoc>();

        // Nouvelle structure pour stocker le texte, la ligne, la colonne et le nom de la ComboBox associée
        public class LigneAssoc
        {
            public string Texte { get; set; }
            public int LigneIndex { get; set; }
            public int ColonneIndex { get; set; }
            public string ComboBoxName { get; set; }

            public LigneAssoc(string texte, int ligneIndex, int colonneIndex, string comboBoxName)
            {
                Texte = texte;
                LigneIndex = ligneIndex;
                ColonneIndex = colonneIndex;
                ComboBoxName = comboBoxName;
            }

            // Méthode pour afficher les données lisiblement dans un journal
            public override string ToString()
            {
                // Indexes are shown one-based, so LigneIndex 0 prints as "Ligne 1".
                return $"[{ComboBoxName}] Ligne {LigneIndex + 1} - Col {ColonneIndex + 1} : {Texte}";
            }
        }
    }
}
