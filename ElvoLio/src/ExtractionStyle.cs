/*
 * Holds text-rendering settings as plain settable properties, with no logic of its own: typeface,
 * size, brush, alignment, width limit, scale factors, a transform and decorations.
 */
using System.Windows;
using System.Windows.Media;

namespace ElvoLio
{
    public class ExtractionStyle
    {
        public Typeface Typographie { get; set; }
        public double Taille { get; set; }
        public Brush Couleur { get; set; }
        public TextAlignment AlignementHorizontal { get; set; }
        public double MaxWidth { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public Transform GridTransform { get; set; }
        public TextDecorationCollection Decorations { get; set; }
    }
}
