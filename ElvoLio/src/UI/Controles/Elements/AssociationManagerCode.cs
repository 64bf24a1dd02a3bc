/*
 * Pairs a WPF Image that shows a generated code with that code's settings: format, content, size,
 * inversion, a combo selection index and two colour strings. Entries live in one static list
 * shared by the whole application. Both lookups scan that list in insertion order, return the
 * first match, and return null when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElvoLio.UI.Controles.Elements
{
    public class AssociationManagerCode
    {
        public System.Windows.Controls.Image? Image { get; set; }
        public string CodeFormat { get; set; }
        public string Contenu { get; set; }
        public string Dimension { get; set; }
        public bool Inverser { get; set; }
        public int ComboIndex { get; set; }
        public string CouleurCode { get; set; }
        public string CouleurBackground { get; set; }

        /// <summary>
        /// Only reassignment of the list is private. Any caller can still add or remove entries
        /// through the list itself.
        /// </summary>
        public static List<AssociationManagerCode> AssociationsCode { get; private set; } = new List<AssociationManagerCode>();

        public AssociationManagerCode(
            System.Windows.Controls.Image image,
            string codeFormat,
            string contenu,
            string dimension,
            bool inverser,
            int comboIndex,
            string couleurCode,
            string couleurBackground)
        {
            Image = image;
            CodeFormat = codeFormat;
            Contenu = contenu;
            Dimension = dimension;
            Inverser = inverser;
            ComboIndex = comboIndex;
            CouleurCode = couleurCode;
            CouleurBackground = couleurBackground;
        }

        public static AssociationManagerCode FindAssociationByCode(System.Windows.Controls.Image code)
        {
            // Compares by reference to the Image control, so another Image with the same Name does
            // not match. Entries whose Image is null are skipped.
            return AssociationsCode.FirstOrDefault(a => a.Image != null && a.Image == code);
        }

        public static AssociationManagerCode FindAssociationByCode(string codeName)
        {
            // Matches on the control's Name. If several entries' images share a name, the earliest
            // added wins.
            return AssociationsCode.FirstOrDefault(a => a.Image != null && a.Image.Name == codeName);
        }
    }
}
