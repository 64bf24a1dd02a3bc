/*
 * Manages a custom maximized state for windows. Instead of the system's maximize, the window stays
 * Normal, becomes borderless and non-resizable, and is sized to the screen's working area. Its Tag
 * is set to "max", and OnMaximizeChanged reports the change. Restoring brings back the border and
 * a fixed 1200 x 800 size. Dragging the title bar of a "max" window first restores it under the
 * cursor, and a system maximize is turned into the custom form. OuvrirOuActiver keeps one window
 * per type, bringing it forward if it exists or creating it otherwise.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles.Main;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElvoLio.UI.Gestion
{
    public class Gestion_Fenetre
    {
        /// <summary>
        /// Receives true when the custom maximized state is entered and false when it is left; some
        /// paths raise it more than once for the same change.
        /// </summary>
        public Action<bool>? OnMaximizeChanged;

        public void Bouger_TitleBar(object sender, MouseButtonEventArgs e, Window winD)
        {
            var window = Window.GetWindow(winD);
            if (window == null) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (window.Tag?.ToString() == "max")
                {
                    // Taken before restoring, so the cursor keeps its vertical offset inside the
                    // title bar after the size change.
                    var clickPoint = e.GetPosition(window);
                    getRestaurer(window);
                    // The WinForms cursor position is in device pixels; TransformFromDevice
                    // converts it to WPF units, e.g. 900 px at 150 % scaling becomes 600.
                    var cursor = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
                    var source = PresentationSource.FromVisual(window);
                    if (source?.CompositionTarget != null)
                        cursor = source.CompositionTarget.TransformFromDevice.Transform(cursor);
                    // The restored window is centred horizontally on the cursor, since the old
                    // horizontal click point no longer fits the smaller width.
                    window.Left = cursor.X - window.Width / 2;
                    window.Top = cursor.Y - clickPoint.Y;
                }
                // Only reached with the left button down; DragMove throws when it is not pressed.
                window.DragMove();
            }
        }

        public void getMaximized(Window win)
        {
            // The working area of the monitor holding the window excludes the taskbar, so the
            // maximized window does not cover it.
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(win).Handle);
            var source = PresentationSource.FromVisual(win);
            double dpiScaleX = 1.0, dpiScaleY = 1.0;
            if (source?.CompositionTarget != null)
            {
                // M11 and M22 scale device pixels to WPF units; at 125 % scaling the factor is
                // 0.8, so a 1920 px working area becomes 1536 units.
                dpiScaleX = source.CompositionTarget.TransformFromDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformFromDevice.M22;
            }

            win.WindowStyle = WindowStyle.None;
            win.ResizeMode = ResizeMode.NoResize;
            // Kept Normal so the position and size set below take effect, rather than the system
            // maximize.
            win.WindowState = WindowState.Normal;
            win.Left = screen.WorkingArea.Left * dpiScaleX;
            win.Top = screen.WorkingArea.Top * dpiScaleY;
            win.Width = screen.WorkingArea.Width * dpiScaleX;
            win.Height = screen.WorkingArea.Height * dpiScaleY;
            win.Tag = "max";
            OnMaximizeChanged?.Invoke(true);
        }

        public void getRestaurer(Window win)
        {
            win.WindowStyle = WindowStyle.SingleBorderWindow;
            win.ResizeMode = ResizeMode.CanResize;
            win.WindowState = WindowState.Normal;
            // Restoring always uses this fixed size and does not return to the size or position
            // the window had before maximizing.
            win.Width = 1200;
            win.Height = 800;
            win.Tag = null;
            OnMaximizeChanged?.Invoke(false);
        }

        /// <summary>
        /// Converts a system maximize, such as double-clicking the caption, into the custom form,
        /// and undoes the custom form when a Normal state arrives while Tag is "max".
        /// </summary>
        public void Win_StateChanged(object sender, EventArgs e)
        {
            Window? window = sender as Window;
            if (window == null) return;

            bool isMaximized = false;
            if (window.WindowState == WindowState.Maximized)
            {
                getMaximized(window);
                isMaximized = true;
            }
            else if (window.WindowState == WindowState.Normal)
            {
                if (window.Tag?.ToString() == "max")
                {
                    getRestaurer(window);
                    isMaximized = false;
                }
                else
                {
                    OnMaximizeChanged?.Invoke(false);
                }
            }
            
            // On s'assure que l'état est synchronisé
            if (window.Tag?.ToString() == "max" || !isMaximized)
            {
                OnMaximizeChanged?.Invoke(window.Tag?.ToString() == "max");
            }
        }

        /// <summary>
        /// Finds the first open window of type T. If one exists it is restored if minimized and
        /// brought forward; otherwise a new one is made by createur and shown.
        /// </summary>
        public static T? OuvrirOuActiver<T>(Func<T>? createur = null) where T : Window
        {
            T? existing = Application.Current.Windows.OfType<T>().FirstOrDefault();
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;

                existing.Activate();
                // Switching Topmost on and back to its saved value brings the window above others
                // without changing its Topmost setting.
                bool top = existing.Topmost;
                existing.Topmost = true;
                existing.Topmost = top;
                existing.Focus();

                return existing;
            }

            // Without createur, T needs a public parameterless constructor, or Activator throws.
            T newWin = createur != null ? createur() : Activator.CreateInstance<T>();
            newWin.Show();
            return newWin;
        }
    }
}
