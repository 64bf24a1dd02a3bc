/*
 * Runs an interactive mode for drawing chains of straight lines on a canvas. ActiverModeDessin
 * lays a transparent, click-absorbing overlay over the canvas. The first left click fixes a start
 * point and shows a dashed preview line, and each further left click hands the segment to
 * Element_Trait and makes its end the next start. A right click, or a click anywhere outside the
 * overlay, ends the mode through DesactiverModeDessin. Holding Shift snaps the start to a 10-unit
 * grid and the end to 45° steps with lengths rounded to 10. All state lives in the single Instance
 * and is cleared on deactivation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ElvoLio.UI.Controles.Elements
{
    public class Controleur_DessinTrait
    {
        public static Controleur_DessinTrait Instance { get; } = new Controleur_DessinTrait();

        /// <summary>
        /// The mode counts as active exactly while a target canvas is held.
        /// </summary>
        public bool EstEnModeDessin => _canvas != null;

        private Canvas? _canvas = null;
        /// <summary>
        /// True from the first left click until deactivation, while the preview line exists.
        /// </summary>
        private bool _isDrawing = false;
        private Point _startPoint;
        private Line? _previewLine = null;
        private Rectangle? _overlay = null;
        /// <summary>
        /// Read once, when Instance is built; if the main window is not a W_Principal at that
        /// moment, every main-window hook and flag below is skipped from then on.
        /// </summary>
        private W_Principal? main = System.Windows.Application.Current.MainWindow as W_Principal;

        private Controleur_DessinTrait() { }

        public void ActiverModeDessin(Canvas canvasCible)
        {
            // Si on spamme le bouton, on coupe d'abord le mode précédent s'il existe
            if (_canvas != null) DesactiverModeDessin();

            _canvas = canvasCible;
            // A null target leaves the mode off, since any previous session was already closed
            // above.
            if (_canvas == null) return;


            // Sécurité lifecycle : on s'abonne ici on se désabonne dans Desactiver
            if (main != null)
            {
                main.creationTraitActive = true;
                // Removing before adding keeps a single subscription even when activation runs
                // repeatedly.
                main.PreviewMouseDown -= Main_PreviewMouseDown;
                main.PreviewMouseDown += Main_PreviewMouseDown;
            }

            // Overlay invisible mais absorbant les clics
            _overlay = new Rectangle
            {
                Fill = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Cross
            };
            // Binding to ActualWidth and ActualHeight keeps the overlay covering the whole canvas
            // as the canvas resizes.
            _overlay.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = _canvas });
            _overlay.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = _canvas });

            // Z-Index très haut pour capter les clics au-dessus des éléments existants
            Canvas.SetZIndex(_overlay, 99999);
            _canvas.Children.Add(_overlay);

            _overlay.PreviewMouseLeftButtonDown += Overlay_MouseLeftButtonDown;
            _overlay.PreviewMouseMove += Overlay_MouseMove;
            _overlay.PreviewMouseRightButtonDown += Overlay_MouseRightButtonDown;
        }

        public void DesactiverModeDessin()
        {
            // When the mode is already off, each canvas step finds null and does nothing; the
            // main-window reset still runs.
            if (main != null)
            {
                main.PreviewMouseDown -= Main_PreviewMouseDown;
                main.creationTraitActive = false;
                // Remettre l'outil pointeur immédiatement
                main.ActiverBoutonOutil(main.bt_MouseMode);
            }
           

            if (_canvas != null)
            {
                if (_overlay != null)
                {
                    _overlay.PreviewMouseLeftButtonDown -= Overlay_MouseLeftButtonDown;
                    _overlay.PreviewMouseMove -= Overlay_MouseMove;
                    _overlay.PreviewMouseRightButtonDown -= Overlay_MouseRightButtonDown;
                    _canvas.Children.Remove(_overlay);
                    _overlay = null;
                }
                
                if (_previewLine != null)
                {
                    _canvas.Children.Remove(_previewLine);
                    _previewLine = null;
                }
            }

            _isDrawing = false;
            _canvas = null;
        }

        // Coupe le dessin uniquement SI l'utilisateur clique ailleurs (autre composant)
        private void Main_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Preview events tunnel down from the window, so this handler also sees clicks aimed
            // at the overlay. Those clicks, and clicks on the preview line, are let through. Any
            // other source ends the mode, and because the click is not marked handled it still
            // goes on to its target.
            if (_overlay != null && e.OriginalSource != _overlay && e.OriginalSource != _previewLine)
            {
                DesactiverModeDessin();
            }
        }

        private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ignored if the mode ended between events.
            if (_canvas == null || _overlay == null) return;

            Point pt = e.GetPosition(_canvas);

            // The first click opens a segment whose dashed preview starts as a single point; every
            // later click commits one segment.
            if (!_isDrawing)
            {
                _isDrawing = true;
                _startPoint = pt;

                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // Aimantation du point de départ sur une grille de 10
                    _startPoint = AppliquerMagnetisme(_startPoint);
                }

                _previewLine = new Line
                {
                    X1 = _startPoint.X,
                    Y1 = _startPoint.Y,
                    X2 = _startPoint.X,
                    Y2 = _startPoint.Y,
                    Stroke = Brushes.Blue,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 4, 4 },
                    IsHitTestVisible = false // IMPORTANT : la ligne ne doit pas bloquer les clics
                };

                // One level above the overlay so it draws on top; with hit testing off, clicks
                // still land on the overlay beneath.
                Canvas.SetZIndex(_previewLine, 100000);
                _canvas.Children.Add(_previewLine);
            }
            else
            {
                Point finalPt = pt;
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // Verrouillage d'angle (Maj) + Magnetisme 
                    finalPt = AppliquerMagnetismeEtOrthogonal(finalPt, _startPoint);
                }

                // The preview only guides the user; Element_Trait builds a separate, registered
                // line for the committed segment.
                Element_Trait.Instance.getInsererTraitAvecCoordonnees(_canvas, _startPoint, finalPt);

                // Chaine de lignes (Point suivant = Fin du précédent)
                _startPoint = finalPt;

                // The preview collapses onto the new start and stretches again on the next mouse
                // move.
                if (_previewLine != null)
                {
                    _previewLine.X1 = _startPoint.X;
                    _previewLine.Y1 = _startPoint.Y;
                    _previewLine.X2 = _startPoint.X;
                    _previewLine.Y2 = _startPoint.Y;
                }
            }

            e.Handled = true; // Empêche la propagation aux éléments sous-jacents
        }

        private void Overlay_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Fin du mode au clic droit
            DesactiverModeDessin();
            e.Handled = true;
        }

        private void Overlay_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves before the first click, or after the mode has ended, do nothing.
            if (_isDrawing && _previewLine != null && _canvas != null)
            {
                Point pt = e.GetPosition(_canvas);

                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // Angle par pas de 45° + Magnetisme visuel
                    pt = AppliquerMagnetismeEtOrthogonal(pt, _startPoint);
                }

                _previewLine.X2 = pt.X;
                _previewLine.Y2 = pt.Y;
            }
        }

        /// <summary>
        /// Snaps the point to the nearest multiple of 45° around start and rounds its distance to a
        /// multiple of 10. Example: start (0,0) and current (27,24) give dist ≈ 36.1 and angle ≈
        /// 41.6°, which round to 40 and 45°, so the result is about (28.28, 28.28). WPF's Y axis
        /// points down, so 90° lies below the start and -90° above it.
        /// </summary>
        private Point AppliquerMagnetismeEtOrthogonal(Point current, Point start)
        {
            double dx = current.X - start.X;
            double dy = current.Y - start.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            // On prend la stricte injonction axiale sur des angles de 45°
            double angleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;

            double snapStep = 45.0;
            double snappedAngleDeg = Math.Round(angleDeg / snapStep) * snapStep;

            // La longueur est arrondie par pas de 10
            double snappedDist = Math.Round(dist / 10.0) * 10.0;

            // Distances up to 5 round to 0 (Math.Round sends 0.5 to 0). Above 1 they keep their
            // raw length, so 4 stays 4, while a distance of 1 or less leaves the point on start.
            if (dist > 1.0 && snappedDist == 0) snappedDist = dist; // Fallback no grid limit

            // Axis-aligned results are set directly, avoiding the tiny offsets Cos and Sin give at
            // 90° and 180°.
            if (snappedAngleDeg == 0 || snappedAngleDeg == 360 || snappedAngleDeg == -360)
            {
                current.X = start.X + snappedDist;
                current.Y = start.Y;
            }
            else if (snappedAngleDeg == 180 || snappedAngleDeg == -180)
            {
                current.X = start.X - snappedDist;
                current.Y = start.Y;
            }
            else if (snappedAngleDeg == 90)
            {
                current.X = start.X;
                current.Y = start.Y + snappedDist;
            }
            else if (snappedAngleDeg == -90)
            {
                current.X = start.X;
                current.Y = start.Y - snappedDist;
            }
            else
            {
                double angleRad = snappedAngleDeg * (Math.PI / 180.0);
                current.X = start.X + snappedDist * Math.Cos(angleRad);
                current.Y = start.Y + snappedDist * Math.Sin(angleRad);
            }

            return current;
        }

        /// <summary>
        /// Rounds each coordinate to the nearest multiple of 10; Math.Round's default midpoint rule
        /// sends 15 to 20 and 25 also to 20.
        /// </summary>
        private Point AppliquerMagnetisme(Point pt)
        {
            double gridSize = 10.0;
            return new Point(
                Math.Round(pt.X / gridSize) * gridSize,
                Math.Round(pt.Y / gridSize) * gridSize
            );
        }
    }
}
