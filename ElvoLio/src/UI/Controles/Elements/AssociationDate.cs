/*
 * Links a text element to a date format and a saved date, keeps every link in one static list, and
 * writes the formatted date into the element's text. A class-wide timer starts the first time the
 * class is used and ticks once a second. On each tick it takes every automatic link bound to a
 * TextBox, resets its saved date to now and calls mettreAJourDate without alerts. A link must be
 * in AssociationsByDate before mettreAJourDate can act on its TextBox, since lookup is by element
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using System.Globalization;

namespace ElvoLio.UI.Controles.Elements
{
    public class AssociationDate
    {
        public FrameworkElement? Texte { get; set; }

        // Formats possibles
        public string? DateFormat { get; set; }
        public bool DateAjourAutomatique { get; set; }
        public DateTime DateSave { get; set; }

        // Statique global pour accéder partout à ces objets associés
        public static List<AssociationDate> AssociationsByDate { get; private set; } = new List<AssociationDate>();

        private static System.Windows.Threading.DispatcherTimer _liveClockTimer;

        // Accès rapide au gestionnaire de langue
        private static LanguageManager _lang => LanguageManager.Instance;

        // Horloge qui rafraîchit chaque seconde les dates automatiques
        static AssociationDate()
        {
            _liveClockTimer = new System.Windows.Threading.DispatcherTimer();
            _liveClockTimer.Interval = TimeSpan.FromSeconds(1);
            _liveClockTimer.Tick += (s, e) =>
            {
                // While the main window reports a drag-move or a selection in progress, the whole
                // tick is skipped and no date advances until a later tick.
                if (Application.Current.MainWindow is W_Principal main)
                {
                    if (main.isDraggingMove || main.isSelecting)
                    {
                        return;
                    }
                }

                // On boucle sur toutes les associations pour rafraîchir l'heure en direct
                foreach (var assoc in AssociationsByDate)
                {
                    // Only automatic links bound to a TextBox are refreshed; links on other
                    // element types keep their saved date.
                    if (assoc.DateAjourAutomatique && assoc.Texte is TextBox txt)
                    {
                        assoc.DateSave = DateTime.Now;
                        mettreAJourDate(txt, true); // silentAlert = true
                    }
                }
            };
            _liveClockTimer.Start();
        }

        public AssociationDate(FrameworkElement texte, string dateFormat, bool dateAjourAutomatique, DateTime dateSave)
        {
            Texte = texte;
            DateFormat = dateFormat;
            DateAjourAutomatique = dateAjourAutomatique;
            DateSave = dateSave;
        }

        public static AssociationDate? FindAssociation(FrameworkElement texteDate)
        {
            // Matches by reference; when one element has several links the first registered wins,
            // and an unregistered element gives null.
            return AssociationsByDate.FirstOrDefault(a => a.Texte != null && a.Texte == texteDate);
        }

        public static AssociationDate? FindAssociationByElementName(string texteDate)
        {
            return AssociationsByDate.FirstOrDefault(a => a.Texte != null && a.Texte.Name == texteDate);
        }

        public static void mettreAJourDate(TextBox text, bool silentAlert = false)
        {
            var raccourci = AssociationDate.FindAssociation(text);
            // An unregistered TextBox is left unchanged.
            if (raccourci == null) return;

            var Time = raccourci.DateSave;

            // Note: The weekend alert triggers ONLY on initial creation to prevent MessageBox looping every second
            if (!silentAlert)
            {
                if (AppConfig.Current.Alerte.dateWeekend)
                {
                    if (Time.DayOfWeek == DayOfWeek.Saturday || Time.DayOfWeek == DayOfWeek.Sunday)
                    {
                        UI.Pages.W_MessageBox.AfficherMessageBox(
                            _lang.GetFromPage("MessageBox", "titre_3"),
                            _lang.GetFromPage("Message_Info_Main", "17"), "attention");
                    }
                }
            }

            string texteActuel = "";

            // The three keywords yield numbers; any other value is passed to DateTime.ToString as
            // a format string.
            switch (raccourci.DateFormat)
            {
                case "WEEK_NUMBER":
                    // ISO 8601 week, padded to two digits: week 5 gives "05".
                    int numeroSemaine = ISOWeek.GetWeekOfYear(Time);
                    texteActuel = $"{numeroSemaine:00}";
                    break;

                case "DAY_YEARS":
                    // Day of the year, padded to three digits: day 45 gives "045".
                    int DayOfYear = Time.DayOfYear;
                    texteActuel = $"{DayOfYear:000}";
                    break;

                case "DAY_WEEK":
                    // DayOfWeek numbers Sunday 0 through Saturday 6; moving Sunday to 7 gives
                    // Monday 1 through Sunday 7.
                    int dayOfWeek = (int)Time.DayOfWeek;
                    if (dayOfWeek == 0) dayOfWeek = 7; // Sunday = 7
                    texteActuel = $"{dayOfWeek}";
                    break;

                default:
                    texteActuel = $"{Time.ToString(raccourci.DateFormat)}";
                    break;
            }

            // Comparing first means the once-a-second refresh leaves the TextBox alone while the
            // rendered value stays the same, such as a week number.
            if (text.Text != texteActuel)
                text.Text = texteActuel;
        }
    }
}
