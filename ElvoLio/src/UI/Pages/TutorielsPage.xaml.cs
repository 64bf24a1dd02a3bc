/*
 * Holds one tutorial entry as settable properties: text fields, two local file paths and two WPF
 * brushes, with no logic of its own.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElvoLio.UI.Pages
{
    public class Tutoriel
    {
        public string Titre { get; set; }
        public string Description { get; set; }
        public string Categorie { get; set; }
        public string Duree { get; set; }
        /// <summary>
        /// Both paths are stored as given; nothing here checks them or loads the files.
        /// </summary>
        public string CheminFichierLocal { get; set; }
        public string CheminMiniatureLocal { get; set; }
        public Brush CouleurFond { get; set; }
        public Brush CouleurTexte { get; set; }
    }
}
