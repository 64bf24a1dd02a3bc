/*
 * Drives a startup window whose title and labels come from the language manager. After that, a 400
 * ms dispatcher timer appends one to three dots to the subtitle, and when the grid loads an image
 * floats up and down endlessly. The tick handler rebuilds the subtitle from the translated base
 * text, so the translation must run before the timer starts.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ElvoLio.Controleur.Indispensable;

namespace ElvoLio
{
    public partial class W_Initialisation : Window
    {
        private DispatcherTimer _timer;
        private int _dotCount;

        private static LanguageManager _lang => LanguageManager.Instance;

        /// <summary>
        /// Dot-free subtitle; each tick rebuilds the label from it, so dots never pile up.
        /// </summary>
        private string _baseText = "";

        //traduit les textes de la fenêtre
        private void Traduction_du_Main()
        {
            Title = _lang.GetFromPage("Initialisation", "titre_Page");
            lb_Titre.Content = _lang.GetFromPage("Initialisation", "titre");
            lb_sous_titre.Content = _lang.GetFromPage("Initialisation", "sous_titre");
            _baseText = _lang.GetFromPage("Initialisation", "sous_titre");
        }

        public W_Initialisation()
        {
            InitializeComponent();
            Traduction_du_Main();

            // Les points du sous-titre défilent tant que l'écran de démarrage est ouvert.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _timer.Tick += Timer_Tick3petitPoint;
            _timer.Start();
            // Stops the timer when the window closes, so ticks no longer write to its label.
            Closed += (s, e) => _timer.Stop();
        }

        //animation de flottement verticale de l'image
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            DoubleAnimation animation = new DoubleAnimation
            {
                From = -10,
                To = 10,
                Duration = TimeSpan.FromSeconds(1.2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // Moves the image between -10 and +10 on the Y axis, reversing each 1.2 s with sine
            // easing, with no end.
            imageTransform.BeginAnimation(TranslateTransform.YProperty, animation);
        }

        //ajoute de un à trois points à la fin du sous-titre
        private void Timer_Tick3petitPoint(object sender, EventArgs e)
        {
            _dotCount++;
            // Counter cycles 1, 2, 3, then back to 1 on the fourth tick.
            if (_dotCount > 3)
            {
                _dotCount = 1;
            }
            lb_sous_titre.Content = _baseText + new string('.', _dotCount);
        }
    }
}
