/*
 * Provides a window title bar as a user control: its buttons minimize, maximize or restore, and
 * close the window that hosts it, and a mouse-down on the bar drags that window through a
 * Gestion_Fenetre instance. The maximize button's content is set from the window state when the
 * control loads and again through the helper's OnMaximizeChanged callback.
 */
using ElvoLio.UI.Gestion;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElvoLio.UI.UserControle
{
    public partial class UC_Menu : UserControl
    {
        Gestion.Gestion_Fenetre gf = new Gestion.Gestion_Fenetre();

        public static readonly DependencyProperty TitrePageProperty =
            DependencyProperty.Register("TitrePage", typeof(string), typeof(UC_Menu), new PropertyMetadata("ElvoLio"));
        public static readonly DependencyProperty AfficherBoutonsCompletsProperty =
            DependencyProperty.Register("AfficherBoutonsComplets", typeof(bool), typeof(UC_Menu), new PropertyMetadata(true));

        public UC_Menu()
        {
            InitializeComponent();

            // The helper reports maximize changes through this callback; one glyph is shown while
            // maximized and the other otherwise.
            gf.OnMaximizeChanged = (isMax) =>
            {
                bt_Maximize.Content = isMax ? "\xE923" : "\xE922";
            };
        }
        #region BOUTON FENETRE

        private void UC_Controle_Fenetre_Loaded(object sender, RoutedEventArgs e)
        {
            Window win = GetWindowParent();
            if (win != null)
            {
                win.StateChanged += gf.Win_StateChanged;
                // A window whose Tag is "max" counts as maximized even when its WindowState says
                // otherwise, which matches the check in Maximize_Click.
                bool estMax = (win.WindowState == WindowState.Maximized) || win.Tag?.ToString() == "max";
                bt_Maximize.Content = estMax ? "\xE923" : "\xE922";
            }
        }

        public bool AfficherBoutonsComplets
        {
            get { return (bool)GetValue(AfficherBoutonsCompletsProperty); }
            set { SetValue(AfficherBoutonsCompletsProperty, value); }
        }
        public string TitrePage
        {
            get { return (string)GetValue(TitrePageProperty); }
            set { SetValue(TitrePageProperty, value); }
        }
        private Window GetWindowParent()
        {
            return Window.GetWindow(this);
        }

        public void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {


            gf.Bouger_TitleBar(sender, e, Window.GetWindow(this));
            
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            Window win = GetWindowParent();
            if (win != null)
            {
                win.WindowState = WindowState.Minimized;
            }
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            Window win = GetWindowParent();
            if (win == null) return;

            // The Tag, not WindowState, decides whether this click restores or maximizes.
            if (win.Tag?.ToString() == "max")
                gf.getRestaurer(win);
            else
                gf.getMaximized(win);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if the control is not hosted in a window.
            GetWindowParent()?.Close();
        }
        #endregion
    }
}
