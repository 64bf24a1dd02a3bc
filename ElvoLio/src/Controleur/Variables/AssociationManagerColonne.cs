/*
 * Keeps a shared list of tuples that tie a ComboBox to an int and four strings. It finds the tuple
 * for a ComboBox Name, or the eligible ComboBox with the highest number in its Name. Both walk the
 * list in order and return null when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.Controleur.Variables
{
    public static class AssociationManagerColonne
    {
        public static List<System.Tuple<System.Windows.Controls.ComboBox, int, string, string, string, string>> AssociationsListeEtColonne { get; private set; } = new List<System.Tuple<System.Windows.Controls.ComboBox, int, string, string, string, string>>();

        static AssociationManagerColonne()
        {
            AssociationsListeEtColonne = new List<Tuple<System.Windows.Controls.ComboBox, int, string, string, string, string>>();
        }

        public static Tuple<ComboBox, int, string, string, string, string> FindAssociationByComboBoxName(string ComboBoxName)
        {
            foreach (var association in AssociationsListeEtColonne)
            {
                if (association.Item1.Name == ComboBoxName)
                {
                    return association; // Renvoi de tout le bloc si le texte correspond
                }
            }
            return null; // Renvoi null si le texte n'est pas trouvé dans les listes textes
        }

        public static ComboBox FindComboBoxWithHighestName()
        {
            ComboBox highestComboBox = null;
            int highestValue = int.MinValue;

            foreach (var association in AssociationsListeEtColonne)
            {
                // Any entry whose fifth item contains "Oui", compared case-sensitively, is left
                // out of the search.
                if (!association.Item5.Contains("Oui"))
                { 
                    string comboBoxName = association.Item1.Name;
                    int value;

                    // For example, "Liste12" becomes "12" and parses to 12; a name that does not
                    // parse leaves value at 0, so it still competes as 0.
                    int.TryParse(comboBoxName.Replace("Liste", ""), out value);
                    // The strict comparison keeps the earlier ComboBox on a tie. Starting from
                    // int.MinValue lets the first eligible one be taken even when its value is 0.
                    if (value > highestValue)
                    {
                        highestValue = value;
                        highestComboBox = association.Item1;
                    }
                }
            }

            return highestComboBox; // Retourne la ComboBox avec la valeur la plus haute, ou null si rien trouvé
        }
    }
}
