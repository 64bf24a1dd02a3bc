/*
 * Holds default dimensions, a top margin and font sizes for a list and its items, each as a
 * settable property starting at the value shown.
 */
using System.Windows;

namespace ElvoLio.Settings
{
    public class ProprieterListeSettings
    {
        public double widthListe { get; set; } = 460.0;
        public double heightListe { get; set; } = 40.0;
        public Thickness marginListe { get; set; } = new Thickness(0, 10, 0, 0);

        public double fontSizeListe { get; set; } = 20.0;
        public Thickness marginItemListe { get; set; } = new Thickness(2, 2, 2, 2);
        public double fontSizeItemListe { get; set; } = 20.0;
    }
}
