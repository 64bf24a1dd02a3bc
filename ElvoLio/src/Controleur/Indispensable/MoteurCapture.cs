/*
 * Saves a PNG snapshot of a canvas to the print folder about one second after the last capture
 * request. PlanifierCapture records the canvas and restarts a shared timer; when it fires,
 * ExecuterCapture hides visible contour borders, renders the canvas at its current size, restores
 * the borders and writes the encoded image on a background task. Only one canvas is remembered, so
 * requests for different canvases within the same second capture only the last one.
 */
using ElvoLio.UI.Controles.Elements;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ElvoLio.Controleur.Indispensable
{
    public static class MoteurCapture
    {
        private static DispatcherTimer _timerCapture;
        private static Canvas _canvasASauvegarder;
        private static string _dossierTemp;

        /// <summary>
        /// Runs once before first use: ensures the folder exists and wires the one-second timer.
        /// </summary>
        static MoteurCapture()
        {
            _dossierTemp = Control_Utils.printDir;
            if (!Directory.Exists(_dossierTemp))
                Directory.CreateDirectory(_dossierTemp);

            _timerCapture = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timerCapture.Tick += ExecuterCapture;
        }

        public static void PlanifierCapture(Canvas canvas)
        {
            if (canvas == null) return;
            _canvasASauvegarder = canvas;
            _timerCapture.Stop();
            // Stopping then starting restarts the countdown, so a burst of calls yields a single
            // capture one second after the last.
            _timerCapture.Start();
        }

        private static async void ExecuterCapture(object sender, EventArgs e)
        {
            // Stopped at once so each scheduling yields one capture, not one per second.
            _timerCapture.Stop();
            if (_canvasASauvegarder == null) return;

            Canvas canvas = _canvasASauvegarder;
            // Named after the canvas, so each capture of the same canvas overwrites the previous
            // file.
            string nomFichier = System.IO.Path.Combine(_dossierTemp,($"Prog_{canvas.Name}_Cache.png"));


            int width = (int)canvas.ActualWidth;
            int height = (int)canvas.ActualHeight;

            // A canvas not yet laid out or collapsed has zero size, and nothing is saved.
            if (width <= 0 || height <= 0) return;

            // Cacher le quadrillage
            List<Border> frames = new List<Border>();
            foreach (var child in canvas.Children)
            {
                if (child is Grid gridPage)
                {
                    // On cherche la bordure qui a le nom "br_Contour"
                    var targetFrame = gridPage.Children
                                              .OfType<Border>()
                                              .FirstOrDefault(b => b.Name == "br_Contour");

                    // Si elle est affichée, on la cache
                    if (targetFrame != null && targetFrame.Visibility == Visibility.Visible)
                    {
                        targetFrame.Visibility = Visibility.Hidden;
                        // Only borders this method hid are recorded, so borders already hidden
                        // stay hidden after the restore.
                        frames.Add(targetFrame);
                    }
                }
            }

            if (frames.Count > 0)
                canvas.UpdateLayout();

            // Rendu de l'image
            RenderTargetBitmap rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            // At 96 DPI the bitmap has one pixel per WPF unit; Render copies the pixels now on the
            // UI thread, which is why the borders can be restored right after.
            rtb.Render(canvas);

            // Restaurer le quadrillage
            foreach (var frame in frames)
                frame.Visibility = Visibility.Visible;

            // Sauvegarde des pixels
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));

            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                byte[] donneesImage = stream.ToArray();

                // Only the file write leaves the UI thread; write errors are traced and otherwise
                // ignored.
                await Task.Run(async () =>
                {
                    try
                    {
                        using (FileStream fileStream = new FileStream(nomFichier, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
                        {
                            await fileStream.WriteAsync(donneesImage, 0, donneesImage.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("Erreur capture: " + ex.Message);
                    }
                });
            }
        }
    }
}
