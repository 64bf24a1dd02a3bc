/*
 * Keeps a static list of RFID tag records. Each record ties a WPF Image to the content to write,
 * the tag type, a hex password, an attempt count and a lock flag, and a record is found either by
 * its element or by the element's Name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.Controleur.Variables
{
    /// <summary>
    /// Gère les associations spécifiques aux éléments RFID.
    /// </summary>
    public static class AssociationManagerRfid
    {
        public static List<AssociationRfid> AssociationsRfid { get; private set; } = new List<AssociationRfid>();

        public class AssociationRfid
        {
            public Image Element { get; set; }
            public string Contenu { get; set; }
            public string TypePuce { get; set; }
            public string MotDePasseHex { get; set; } = "00000000";
            public int NbEssais { get; set; } = 1;
            public bool VerrouillerPuce { get; set; }

            /// <summary>
            /// Only the element and the content are required; the other settings take the parameter
            /// defaults when they are omitted.
            /// </summary>
            public AssociationRfid(Image element, string contenu, string typePuce = "EPC_ASCII", bool verrouiller = false, string mdp = "00000000", int essais = 1)
            {
                Element = element; Contenu = contenu; TypePuce = typePuce; VerrouillerPuce = verrouiller; MotDePasseHex = mdp; NbEssais = essais;
            }
        }

        /// <summary>
        /// Returns the first record whose Image is this same element instance, or null when none
        /// matches.
        /// </summary>
        public static AssociationRfid FindAssociationByRfid(FrameworkElement element) => AssociationsRfid.FirstOrDefault(a => a.Element == element);
        /// <summary>
        /// Matches on Element.Name, so when two Images share a name the first record in the list
        /// wins; a missing name gives null.
        /// </summary>
        public static AssociationRfid FindAssociationByRfid(string name) => AssociationsRfid.FirstOrDefault(a => a.Element.Name == name);
    }
}
