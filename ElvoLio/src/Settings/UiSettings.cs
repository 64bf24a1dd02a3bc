/*
 * Holds interface state: a zoom factor starting at 1.0, two margins (MarginPannelSave starts as
 * all zero), language and theme strings starting empty, and two mode flags.
 */
using System.Windows;

namespace ElvoLio.Settings
{
    public class UiSettings
    {
        public double zoomSituation { get; set; } = 1.0;
        public Thickness MarginPannelSave { get; set; }
        public Thickness MarginListeDeroulante { get; set; } = new Thickness(20);
        public string choixLangue { get; set; } = "";
        public bool modeKiosque { get; set; } = false;
        public bool modeTablette { get; set; } = false;


        public string ThemeActuel { get; set; } = "";
    }
}
