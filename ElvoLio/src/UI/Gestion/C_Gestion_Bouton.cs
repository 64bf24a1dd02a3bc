/*
 * Zooms the main window's drawing area in or out by 0.1 steps on a shared ScaleTransform. Each
 * step saves the new scale to the app configuration and writes the percentage into a label. It
 * then scrolls the viewer so that the point which was at the centre of the viewport stays there.
 * Last, it refreshes the focused grid's thumbs, the rulers and the machining preview.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles.Main;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElvoLio.UI.Gestion
{
    internal class C_Gestion_Bouton
    {
        /// <summary>
        /// Holds the scale of the zoomed content; ScaleX is the current zoom, and both axes are
        /// always set to the same value.
        /// </summary>
        private ScaleTransform _scaleTransform;
        private TextBlock _TextBlock;
        Gestion_Des_Logs logs = new Gestion_Des_Logs();

        public C_Gestion_Bouton(ScaleTransform scaleTransform, TextBlock TextBlock)
        {
            _scaleTransform = scaleTransform;
            _TextBlock = TextBlock;
        }

        private void UpdateZoomDisplay()
        {
            // The cast truncates rather than rounds, so a scale of 0.9999 shows as 99 %.
            int zoomPercentage = (int)(_scaleTransform.ScaleX * 100);
            _TextBlock.Text = zoomPercentage + " %";
        }

        public void ZoomIn()
        {
            var mainWindow = Application.Current.Windows.OfType<W_Principal>().FirstOrDefault();
            if (mainWindow != null)
            {
                // Zooming in has no upper bound; the only check is that a main window exists.
                AppliquerZoom(mainWindow, _scaleTransform.ScaleX + 0.1);
            }
        }

        public void ZoomOut()
        {
            // The bound is tested before subtracting, so any scale just above 0.3 can still step
            // down to just above 0.2.
            if (_scaleTransform.ScaleX > 0.3)
            {
                var mainWindow = Application.Current.Windows.OfType<W_Principal>().FirstOrDefault();
                if (mainWindow != null)
                {
                    AppliquerZoom(mainWindow, _scaleTransform.ScaleX - 0.1);
                }
            }
        }

        private void AppliquerZoom(W_Principal mainWindow, double nouveauScale)
        {
            var sv = mainWindow.scrollViewer_grid;
            if (sv == null) return;

            // Read before the transform changes, because the re-centring ratio needs the previous
            // scale.
            double oldScale = _scaleTransform.ScaleX;
            
            // Point central actuel en pixels (relatif au contenu zoomé)
            double oldCenterX = sv.HorizontalOffset + sv.ViewportWidth / 2;
            double oldCenterY = sv.VerticalOffset + sv.ViewportHeight / 2;

            // Appliquer le zoom
            _scaleTransform.ScaleX = nouveauScale;
            _scaleTransform.ScaleY = nouveauScale;
            // The zoom is written to configuration and saved to disk on every single step, not
            // only when the window closes.
            AppConfig.Current.Interface.zoomSituation = nouveauScale;
            AppConfig.Save();
            UpdateZoomDisplay();

            // Forcer la mise à jour de la géométrie pour obtenir les nouvelles tailles max
            sv.UpdateLayout();
            
            // Worked example: from 1.0 to 1.1 the ratio is 1.1, so a centre at 500 px moves to 550
            // px; with an 800 px viewport the new offset is 550 - 400 = 150.
            double ratio = nouveauScale / oldScale;

            // Calcul du nouvel offset pour recentrer l'écran
            double newOffsetX = oldCenterX * ratio - sv.ViewportWidth / 2;
            double newOffsetY = oldCenterY * ratio - sv.ViewportHeight / 2;

            sv.ScrollToHorizontalOffset(newOffsetX);
            sv.ScrollToVerticalOffset(newOffsetY);
            
            // Mettre à jour les grilles (resize, etc.)
            if (mainWindow.gridFocus != null)
            {
                // Resize thumbs are rescaled so they keep their on-screen size at the new zoom.
                c_thumb_creation.UpdateThumbsScaleEnTempsReel(mainWindow.gridFocus);
            }
            mainWindow.ActualiserRegles();
            mainWindow.ActualiserApercuUsinage(false);
        }
    }
}
