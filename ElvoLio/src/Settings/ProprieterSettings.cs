/*
 * Groups general preferences with defaults: a measurement unit string, a user string, and two
 * flags for updates and automatic saving.
 */
using System.Windows;

namespace ElvoLio.Settings
{
    public class ProprieterSettings
    {
        public string uniterDeMesure { get; set; } = "mm";
        public string utilisateur { get; set; } = "administrateur";
        public bool miseAJour { get; set; } = true;
        public bool sauvegardeAutomatique { get; set; } = false;
    }
}
