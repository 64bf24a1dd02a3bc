/*
 * Implements the mouse handles around a selected canvas element: a rotation handle, eight resize
 * handles and a radius handle that sets either a rectangle's corner radius or a text's curvature.
 * Each gesture runs as DragStarted, then repeated DragDelta, then DragCompleted. The start handler
 * checks the "Princ_ModifElements" permission and stores the starting angle, size, position, mouse
 * point and child states in instance fields. Each delta frame recomputes the element from those
 * stored values and the mouse offset. The completion handler records a do/undo pair with
 * Controle_Z_Y and asks the main window to refresh the machining preview that the start handler
 * suspended. A multi-selection grid named "gridTempSelect" is resized as one box inside a
 * Controle_Z_Y transaction, and its child grids and their margins are scaled with it.
 */
using ElvoLio;
using ElvoLio.Controleur.GenerateursCNC;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Shapes = System.Windows.Shapes;
namespace ElvoLio
{
    /// <summary>
    /// One instance carries the state of a single gesture in its fields, so a new DragStarted
    /// overwrites whatever the previous gesture stored.
    /// </summary>
    class C_thumb_mouvement
    {
        /// <summary>
        /// Size of the dragged grid when Thumb_DragStarted ran. The corner and edge handlers
        /// measure every frame against these values and do nothing while they are zero or negative.
        /// </summary>
        double initialWidth, initialHeight;
        /// <summary>
        /// Starting Canvas.Left and Canvas.Top, or the margin when those are unset (NaN).
        /// UpdateElementSize and the group undo restore these values.
        /// </summary>
        double initialLeft, initialTop;
        Control_Utils utils = new Control_Utils();
        Gestion_Des_Logs logs = new Gestion_Des_Logs();
        // Stockage des tailles initiales des enfants (Largeur, Hauteur, Transform)
        private Dictionary<FrameworkElement, (double W, double H, Transform LayoutTx)>
            _initialChildStates = new();
        // Stockage des tailles/positions initiales des lignes (X1, Y1, X2, Y2, Stroke)
        private Dictionary<Shapes.Line, (double X1, double Y1, double X2, double Y2, double Stroke)>
            _initialLineStates = new();
        // Stockage des marges initiales des enfants (pour le repositionnement absolu)
        private Dictionary<FrameworkElement, Thickness>
            _initialChildMargins = new();
        // Stockage des positions absolues canvas initiales de chaque enfant grid (pour écraser les margin négatives)
        private Dictionary<FrameworkElement, Point>
            _initialAbsolutePositions = new();
        /// <summary>
        /// Canvas mouse point when the radius drag started. Only its Y coordinate is used later.
        /// </summary>
        Point _startMousePosRadius;
        /// <summary>
        /// Frame counter shared by every handler. The toolbar text boxes are rewritten only on
        /// every fourth increment, which keeps the per-frame work low.
        /// </summary>
        int frameCompteur = 0;
        /// <summary>
        /// Rotation angle in degrees at drag start. It is the base for each delta frame and the
        /// value that undo restores.
        /// </summary>
        double initialAngle;
        /// <summary>
        /// Rotation centre expressed in canvas coordinates.
        /// </summary>
        Point pivotGlobal;
        /// <summary>
        /// Direction, in radians, from the pivot to the mouse at drag start.
        /// </summary>
        double startAtan2;
        /// <summary>
        /// Canvas mouse point when a resize drag started. ObtenirDeltaSourisCanvas measures each
        /// frame's offset from it.
        /// </summary>
        Point _startMouseCanvas;
        /// <summary>
        /// Starting value for the radius handle: the text curvature when the grid holds a TextBox,
        /// otherwise the rectangle's RadiusX.
        /// </summary>
        double initialThumbValue;
        /// <summary>
        /// Set by each DragStarted handler. Every delta and completion handler returns at once when
        /// it is false, so a refused start turns the rest of the gesture into no-ops.
        /// </summary>
        bool dragAutorise;
        /// <summary>
        /// Null whenever the application's main window is not a W_Principal, which is why each use
        /// is null-checked.
        /// </summary>
        private W_Principal principal => Application.Current.MainWindow as W_Principal;
        /// <summary>
        /// Returns the first child of the thumb's parent grid that is a FrameworkElement but not a
        /// Thumb or Border. It returns null when the parent is not a Grid or no such child exists,
        /// even though the null-forgiving operator hides this.
        /// </summary>
        public FrameworkElement GetElementFromThumb(Thumb thumb)
        {
            if (thumb.Parent is Grid tempGrid)
            {
                foreach (object enfant in tempGrid.Children)
                {
                    if (enfant is FrameworkElement fe)
                    {
                        if (fe is Thumb || fe is Border) continue;
                        return fe;
                    }
                }
            }
            return null!;
        }
        /// <summary>
        /// Stores the starting angle and the rotation pivot in canvas space. The delta frames then
        /// turn the element by the angle the mouse sweeps around that pivot.
        /// </summary>
        public void RotateThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            // The permission is checked once per gesture. The delta and completion handlers rely
            // only on the stored flag.
            dragAutorise = UtilisateurManager.PeutFaire("Princ_ModifElements");
            if (!dragAutorise)
            {
                return;
            }
            if (!(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid)) return;
            Canvas parentCanvas = utils.FindParentCanvas(parentGrid);
            if (parentCanvas == null) return;
            initialAngle = 0;
            // Only a plain RotateTransform supplies a starting angle. With any other render
            // transform the rotation starts from 0.
            if (parentGrid.RenderTransform is RotateTransform rt)
            {
                initialAngle = rt.Angle;
            }
            // The pivot is the grid's RenderTransformOrigin scaled by its laid-out size. For
            // example, origin (0.5, 0.5) on a 200×100 grid gives (100, 50).
            Point localCenter = new Point(parentGrid.ActualWidth * parentGrid.RenderTransformOrigin.X, parentGrid.ActualHeight * parentGrid.RenderTransformOrigin.Y);
            // A rotation about this point leaves the point where it is, so mapping it to the
            // canvas gives the same position whatever the current angle is.
            pivotGlobal = parentGrid.TransformToAncestor(parentCanvas).Transform(localCenter);
            Point currentMousePos = Mouse.GetPosition(parentCanvas);
            // Atan2 of the vector from pivot to mouse gives the reference direction. Later frames
            // subtract it, so grabbing the handle does not make the element jump.
            startAtan2 = Math.Atan2(currentMousePos.Y - pivotGlobal.Y, currentMousePos.X - pivotGlobal.X);
            if (principal != null) principal.isDraggingMove = true;
            // The machining preview stays suspended until the completion handler calls
            // ActualiserApercuUsinage.
            ApercuUsinageManager.SuspendreApercu(parentCanvas);
        }
        /// <summary>
        /// Computes the new angle as the starting angle plus the angle swept by the mouse around
        /// the fixed pivot, normalises it to the range [0, 360), and snaps it to multiples of 45
        /// while Shift is held.
        /// </summary>
        public void RotateThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid)) return;
            Canvas parentCanvas = utils.FindParentCanvas(parentGrid);
            if (parentCanvas == null) return;
            Point currentMousePos = Mouse.GetPosition(parentCanvas);
            double currentAtan2 = Math.Atan2(currentMousePos.Y - pivotGlobal.Y, currentMousePos.X - pivotGlobal.X);
            // Converts the swept radians to degrees. Example: starting direction 0 rad, current
            // π/2, initialAngle 30 gives a delta of 90 and a new angle of 120.
            double deltaAngle = (currentAtan2 - startAtan2) * (180.0 / Math.PI);
            double newAngle = initialAngle + deltaAngle;
            // In C#, % keeps the sign of its left operand, so -30 stays -30 here and the next line
            // turns it into 330.
            newAngle = newAngle % 360;
            if (newAngle < 0) newAngle += 360;
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                // Rounds to the nearest multiple of 45. For 44, 44/45 ≈ 0.98 rounds to 1, giving
                // 45. For 350 the result is 8 × 45 = 360, which the next line folds back to 0.
                newAngle = Math.Round(newAngle / 45.0) * 45.0;
                if (newAngle == 360) newAngle = 0;
            }
            Element_Texte.AppliquerRotation(parentGrid, newAngle);
            // The rotation box shows one decimal place and is updated only when this grid is the
            // focused element.
            if (principal != null && principal.gridFocus == parentGrid)
            {
                principal.tb_Rotation.Text = Math.Round(newAngle, 1).ToString();
            }
        }
        /// <summary>
        /// Records the finished rotation as one undoable action whose do and undo both re-apply an
        /// angle and refresh the rotation box when this grid has focus.
        /// </summary>
        public void RotateThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid)) return;
            if (principal != null) principal.isDraggingMove = false;
            // The final angle is read back from the grid's RotateTransform. If the render
            // transform is of another type, it is taken as 0.
            double finalAngle = 0;
            if (parentGrid.RenderTransform is RotateTransform rt)
            {
                finalAngle = rt.Angle;
            }

            // Undo/Redo : sauvegarde de l'angle initial et de l'angle final
            double savedInitialAngle = initialAngle;
            Controle_Z_Y.Instance.ExecuteAction(
                // DO : applique l'angle final et synchronise l'UI
            () => {
                Element_Texte.AppliquerRotation(parentGrid, finalAngle);
                if (principal != null && principal.gridFocus == parentGrid) principal.tb_Rotation.Text = Math.Round(finalAngle, 1).ToString();
            },
                // UNDO : revient à l'angle initial et synchronise l'UI
            () => {
                Element_Texte.AppliquerRotation(parentGrid, savedInitialAngle);
                if (principal != null && principal.gridFocus == parentGrid) principal.tb_Rotation.Text = Math.Round(savedInitialAngle, 1).ToString();
            },
                "RotateThumb_DragCompleted");
            // Ends the preview suspension started in RotateThumb_DragStarted.
            principal?.ActualiserApercuUsinage(false);
        }
        /// <summary>
        /// Starting handler for all eight resize handles. It records the grid's size and position,
        /// the mouse point, and the state of each child so that delta frames can scale from fixed
        /// values and the completion handler can build undo data.
        /// </summary>
        public void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            dragAutorise = UtilisateurManager.PeutFaire("Princ_ModifElements");
            if (!dragAutorise)
            {
                return;
            }
            if (!(sender is Thumb thumb)) return;
            if (thumb.Parent is Grid grid)
            {
                // Removes any size cap so that dragging can grow the grid beyond a previously set
                // maximum. Child grids of a group get the same treatment below.
                grid.MaxWidth = double.PositiveInfinity;
                grid.MaxHeight = double.PositiveInfinity;
                initialWidth = grid.ActualWidth;
                initialHeight = grid.ActualHeight;
                // Canvas.GetLeft returns NaN when the attached property was never set. In that
                // case the grid is placed by its margin, so the margin supplies the starting
                // position.
                initialLeft = double.IsNaN(Canvas.GetLeft(grid)) ? grid.Margin.Left : Canvas.GetLeft(grid);
                initialTop = double.IsNaN(Canvas.GetTop(grid)) ? grid.Margin.Top : Canvas.GetTop(grid);

                // Reset dictionaries for new drag session
                _initialChildMargins.Clear();
                // Emptying the capture dictionaries stops states from an earlier drag, possibly of
                // other elements, from leaking into this drag's undo data.
                _initialChildStates.Clear();
                _initialLineStates.Clear();
                _initialAbsolutePositions.Clear();

                // Capturer la position absolue canvas du point de départ
                Canvas parentCanvasStart = utils.FindParentCanvas(grid);
                // When no ancestor canvas is found, _startMouseCanvas keeps the point from the
                // previous drag.
                if (parentCanvasStart != null)
                    _startMouseCanvas = Mouse.GetPosition(parentCanvasStart);

                // Suspendre l'aperçu GCode dès le départ (comme RotateThumb_DragStarted le fait)
                ApercuUsinageManager.SuspendreApercu(parentCanvasStart);
                // A multi-selection grid captures each child grid separately, because those
                // children are resized and moved inside the group.
                if (grid.Name == "gridTempSelect")
                {
                    // Group: capture child states + initial absolute positions.
                    foreach (var child in grid.Children)
                    {
                        if (child is Grid childGrid)
                        {
                            childGrid.MaxWidth = double.PositiveInfinity;
                            childGrid.MaxHeight = double.PositiveInfinity;

                            // Sauvegarder margin initiale
                            _initialChildMargins[childGrid] = childGrid.Margin;

                            // Sauvegarder position absolue canvas initiale (immune aux margin negatives stales)
                            if (parentCanvasStart != null)
                            {
                                // TransformToAncestor throws when the canvas is not an ancestor of
                                // the child. Such a child simply gets no absolute entry, and the
                                // detached-group undo skips it.
                                try
                                {
                                    var childToCanvas = childGrid.TransformToAncestor(parentCanvasStart);
                                    // The child's top-left corner in canvas coordinates. It is
                                    // used when the group is no longer in the visual tree and
                                    // children must be placed directly.
                                    _initialAbsolutePositions[childGrid] = childToCanvas.Transform(new Point(0, 0));
                                }
                                catch { }
                            }

                            // Records the direct children of each group member, not of the group
                            // itself.
                            CaptureChildStates(childGrid);
                        }
                    }
                }
                else
                {
                    CaptureChildStates(grid);
                }

                if (principal != null) principal.isDraggingMove = true;
            }
        }
        /// <summary>
        /// Returns the mouse offset since the drag started, rotated into the grid's own axes so
        /// that resize handles work along the element's edges. When no canvas is found it returns
        /// zero, which makes each handler compute the initial size.
        /// </summary>
        private Vector ObtenirDeltaSourisCanvas(Grid parentGrid)
        {
            Canvas parentCanvas = utils.FindParentCanvas(parentGrid);
            if (parentCanvas == null) return new Vector(0, 0);
            Point currentMouse = Mouse.GetPosition(parentCanvas);
            double deltaLocalX = currentMouse.X - _startMouseCanvas.X;
            double deltaLocalY = currentMouse.Y - _startMouseCanvas.Y;

            // 🛡 Sans Matrix : WPF met à jour RenderTransform lui-même.
            // GetPosition retourne déjà dans l'espace du parent de la grid.
            // On gère juste l'angle de rotation pour dé-rotation de la projection.
            if (parentGrid.RenderTransform is RotateTransform rt && rt.Angle != 0)
            {
                // Rotates by the opposite of the grid angle. Example: at 90°, a canvas offset of
                // (0, 10) becomes (10, 0) because cos = 0 and sin = -1, so moving down the screen
                // lengthens the grid's local X axis.
                double angle = -rt.Angle * Math.PI / 180.0;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                return new Vector(deltaLocalX * cos - deltaLocalY * sin,
                    deltaLocalX * sin + deltaLocalY * cos);
            }

            return new Vector(deltaLocalX, deltaLocalY);
        }
        // ─────────────────────────────────────────────────────────────────────────
        // HELPERS DE CAPTURE ET D'APPLICATION DIRECTE (Optimisation des frames de drag)
        // ─────────────────────────────────────────────────────────────────────────
        private void CaptureChildStates(Grid gridToCapture)
        {
            foreach (FrameworkElement child in gridToCapture.Children)
            {
                if (child is Thumb) continue;
                if (child is Border border && border.Name == "br_Contour") continue;
                if (child.Name == "SelectionBox") continue;
                // The LayoutTransform is cloned because the drag frames may change the current
                // transform. The saved copy must keep the starting value.
                _initialChildStates[child] = (
                    double.IsNaN(child.Width) ? child.ActualWidth : child.Width,
                    double.IsNaN(child.Height) ? child.ActualHeight : child.Height,
                    child.LayoutTransform?.Clone()
                );
                if (child is Shapes.Line line)
                {
                    _initialLineStates[line] = (
                        line.X1, line.Y1, line.X2, line.Y2, line.StrokeThickness);
                }
            }
        }
        /// <summary>
        /// This handler behaves exactly like Thumb_DragStarted.
        /// </summary>
        public void Thumb_DragStarted_Coter(object sender, DragStartedEventArgs e)
        {
            Thumb_DragStarted(sender, e);
        }
        /// <summary>
        /// Finishes a resize. A group records its own box and children's margins as one action,
        /// then runs UpdateElementSize for each child grid. A single element runs UpdateElementSize
        /// once and refreshes the size boxes. Errors are logged instead of rethrown, and the
        /// preview refresh always runs.
        /// </summary>
        public async void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb)) return;
            if (thumb.Parent is Grid parentGrid)
            {
                // A single text element returns to automatic size so that it wraps its rescaled
                // content.
                if (parentGrid.Name != "gridTempSelect" && parentGrid.Children.OfType<TextBox>().Any())
                {
                    parentGrid.Width = double.NaN;
                    parentGrid.Height = double.NaN;
                }
                try
                {
                    if (parentGrid.Name == "gridTempSelect")
                    {
                        // Opens a Controle_Z_Y transaction. The group action and the per-child
                        // UpdateElementSize actions below are recorded between this call and
                        // CommitTransaction.
                        Controle_Z_Y.Instance.BeginTransaction();

                        // ── 1. Capturer les états AVANT la normalisation ──
                        // currentMargins : margins actuelles des enfants (pour le DO)
                        // savedInitialMargins : margins d'origine (pour le UNDO)
                        // redoAbsolute/undoAbsolute : positions absolues canvas pour écraser les stale negatives
                        Dictionary<Grid, Thickness> currentMargins = new Dictionary<Grid, Thickness>();
                        Dictionary<Grid, Thickness> savedInitialMargins = new Dictionary<Grid, Thickness>();
                        Dictionary<Grid, Point> redoAbsolute = new Dictionary<Grid, Point>();
                        Dictionary<Grid, Point> undoAbsolute = new Dictionary<Grid, Point>();

                        Canvas parentCanvasComp = utils.FindParentCanvas(parentGrid);
                        foreach (object enfant in parentGrid.Children)
                        {
                            if (enfant is Grid childGrid)
                            {
                                // These are the margins after the drag frames scaled them in
                                // ScaleChildren. The do action puts them back.
                                currentMargins[childGrid] = childGrid.Margin;
                                // Only children captured at drag start have a saved margin. A
                                // child missing from this dictionary keeps its current margin on
                                // undo.
                                if (_initialChildMargins.ContainsKey(childGrid))
                                    savedInitialMargins[childGrid] = _initialChildMargins[childGrid];

                                // Capturer la position absolue cible du current DO (pour ecraser les stale negatives)
                                if (parentCanvasComp != null)
                                {
                                    try
                                    {
                                        // Records where each child sits on the canvas at the end
                                        // of the drag. It is used only by the branch for a group
                                        // that is no longer in the tree.
                                        var t = childGrid.TransformToAncestor(parentCanvasComp);
                                        redoAbsolute[childGrid] = t.Transform(new Point(0, 0));
                                    }
                                    catch { }
                                }

                                // Capturer la position absolue initiale pour le UNDO
                                if (_initialAbsolutePositions.ContainsKey(childGrid))
                                    undoAbsolute[childGrid] = _initialAbsolutePositions[childGrid];
                            }
                        }

                        // ── 2. Valeurs du groupe (PARENT) ──
                        double oldW = initialWidth;   // capturé en DragStarted
                        double oldH = initialHeight;
                        double oldL = initialLeft;
                        double oldT = initialTop;

                        // The size reached by the drag: the explicit size set in the delta frames,
                        // or the laid-out size when unset.
                        double newW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
                        double newH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
                        // The position written by AjusterPositionAvecRotation during the drag
                        // frames.
                        double newL = Canvas.GetLeft(parentGrid);
                        double newT = Canvas.GetTop(parentGrid);

                        // ── 3. Action atomique ──
                        Controle_Z_Y.Instance.ExecuteAction(
                            // DO : restaurer marges enfants + taille/position parent
                            () =>
                            {
                                // While the group is still in the visual tree, restoring its box
                                // and its children's margins is enough to reproduce the layout.
                                if (parentGrid.Parent != null)
                                {
                                    foreach (var kvp in currentMargins)
                                        kvp.Key.Margin = kvp.Value;
                                    parentGrid.Width = newW;
                                    parentGrid.Height = newH;
                                    Canvas.SetLeft(parentGrid, newL);
                                    Canvas.SetTop(parentGrid, newT);
                                    parentGrid.UpdateLayout();
                                }
                                else
                                {
                                    // Groupe détaché du Canvas : positions absolues appliquées directement aux enfants
                                    foreach (var kvp in redoAbsolute)
                                    {
                                        Canvas.SetLeft(kvp.Key, Math.Round(kvp.Value.X, 2));
                                        Canvas.SetTop(kvp.Key, Math.Round(kvp.Value.Y, 2));
                                        kvp.Key.Margin = new Thickness(0);
                                    }
                                }
                                if (principal != null && principal.gridFocus == parentGrid)
                                {
                                    // The four text boxes are written with isDraggingMove held
                                    // true, the same flag the drag frames run under, and it is
                                    // cleared afterwards.
                                    principal.isDraggingMove = true;
                                    // Converts pixels to the user's unit and prints at most two
                                    // decimals with a dot separator, for example 12.5 or 12.
                                    principal.tb_Taille_W.Text = utils.convertirPxAuFormatUtilisateur(newW).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.tb_Taille_H.Text = utils.convertirPxAuFormatUtilisateur(newH).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.tb_Position_X.Text = utils.convertirPxAuFormatUtilisateur(newL).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.tb_Position_Y.Text = utils.convertirPxAuFormatUtilisateur(newT).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.isDraggingMove = false;
                                }
                            },
                            // UNDO : restaurer marges / taille parent directement
                            () =>
                            {
                                // Undo mirrors the do action, using the values captured at drag
                                // start: initial margins, initial box, and initial absolute points
                                // for a detached group.
                                if (parentGrid.Parent != null)
                                {
                                    foreach (var kvp in savedInitialMargins)
                                        kvp.Key.Margin = kvp.Value;
                                    parentGrid.Width = oldW;
                                    parentGrid.Height = oldH;
                                    Canvas.SetLeft(parentGrid, oldL);
                                    Canvas.SetTop(parentGrid, oldT);
                                    parentGrid.UpdateLayout();
                                }
                                else
                                {
                                    foreach (var kvp in undoAbsolute)
                                    {
                                        Canvas.SetLeft(kvp.Key, Math.Round(kvp.Value.X, 2));
                                        Canvas.SetTop(kvp.Key, Math.Round(kvp.Value.Y, 2));
                                        kvp.Key.Margin = new Thickness(0);
                                    }
                                }
                                if (principal != null && principal.gridFocus == parentGrid)
                                {
                                    principal.isDraggingMove = true;
                                    principal.tb_Taille_W.Text = utils.convertirPxAuFormatUtilisateur(oldW).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.tb_Taille_H.Text = utils.convertirPxAuFormatUtilisateur(oldH).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.tb_Position_X.Text = utils.convertirPxAuFormatUtilisateur(oldL).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.tb_Position_Y.Text = utils.convertirPxAuFormatUtilisateur(oldT).ToString("0.##", CultureInfo.InvariantCulture);
                                    principal.isDraggingMove = false;
                                }
                            },
                            "Thumb_DragCompleted");

                        // Each child grid then records its own size and transform action inside
                        // the same transaction. These child actions are recorded after the group
                        // action.
                        foreach (object enfant in parentGrid.Children)
                        {
                            if (enfant is Grid childGrid)
                                UpdateElementSize(childGrid);
                        }
                        Controle_Z_Y.Instance.CommitTransaction("Thumb_DragCompleted");
                    }
                    else
                    {
                        // For a single element, only UpdateElementSize records the change. It also
                        // restores automatic size and position.
                        UpdateElementSize(parentGrid);
                        if (principal != null && principal.gridFocus == parentGrid)
                        {
                            // A layout pass is forced first so that ActualWidth and ActualHeight
                            // reflect the sizes just applied.
                            parentGrid.UpdateLayout();
                            principal.tb_Taille_W.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.ActualWidth).ToString("0.##", CultureInfo.InvariantCulture);
                            principal.tb_Taille_H.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.ActualHeight).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the exception message. The finally block below still runs.
                    logs.getReadLog("Erreur inconnue !", "Lors du changement de taille completer : " + ex.Message);
                }
                finally
                {
                    // Runs for both branches and after a logged error: it commits, clears the drag
                    // flag and ends the preview suspension started by Thumb_DragStarted.
                    Controle_Z_Y.Instance.CommitTransaction("Thumb_DragCompleted");
                    if (principal != null)
                    {
                        principal.isDraggingMove = false;
                        principal.ActualiserApercuUsinage(false);
                    }
                }
                await Task.WhenAll();
                await Task.Delay(50);
            }
        }
        /// <summary>
        /// Turns the sizes reached during a drag into one undoable action for a single grid. A text
        /// grid, one that holds a TextBox and its text path, moves the accumulated scale onto the
        /// TextBox. Any other grid records each child's current size and transform against the
        /// values captured at drag start.
        /// </summary>
        private void UpdateElementSize(Grid elementGrid)
        {
            // ─────────────────────────────────────────────────────────────
            // ETAPE 1 : Reset des géométries enfants à NaN (AVANT la transaction)
            // ─────────────────────────────────────────────────────────────
            Grid parentGrid = elementGrid.Parent as Grid;
            // Inside a multi-selection, the group action already handles position, so the do and
            // undo actions below leave Canvas.Left and Canvas.Top alone.
            bool isMultiSelect = (parentGrid != null && parentGrid.Name == "gridTempSelect");
            foreach (FrameworkElement child in elementGrid.Children)
            {
                if (child is Thumb) continue;
                if (child is Border border && border.Name == "br_Contour") continue;
                if (child.Name == "SelectionBox") continue;

                // Paths and rectangles go back to automatic size so they follow the grid. This
                // reset happens outside the action, so undo does not bring their explicit size
                // back.
                if (child is Shapes.Path || child is Shapes.Rectangle)
                {
                    child.Width = double.NaN;
                    child.Height = double.NaN;
                }
            }

            // ─────────────────────────────────────────────────────────────
            // ETAPE 2 : Capturer les états APRES le reset
            // ─────────────────────────────────────────────────────────────
            TextBox? tb = null;
            Shapes.Path? pTxt = null;
            foreach (FrameworkElement child in elementGrid.Children)
            {
                // If several TextBoxes or text paths exist, the last one found is used.
                if (child is TextBox tbCast) tb = tbCast;
                else if (EstPathTexte(child)) pTxt = (Shapes.Path)child;
            }

            if (tb != null && pTxt != null)
            {
                // A missing or non-scale LayoutTransform counts as unit scale.
                ScaleTransform tbSt = tb.LayoutTransform as ScaleTransform ?? new ScaleTransform(1, 1);
                ScaleTransform pSt = pTxt.LayoutTransform as ScaleTransform ?? new ScaleTransform(1, 1);
                TransformGroup? pTg = pTxt.RenderTransform as TransformGroup;
                // A mirrored path may carry the scale-plus-translate group built by the
                // Apply*Scale methods. It is replaced by a sign-only ScaleTransform about the
                // centre. Example: a group holding ScaleTransform(-1, 1) and TranslateTransform(W,
                // 0) becomes ScaleTransform(-1, 1) with origin (0.5, 0.5).
                if (pTg != null)
                {
                    ScaleTransform? st = pTg.Children.OfType<ScaleTransform>().FirstOrDefault();
                    if (st != null && (st.ScaleX < 0 || st.ScaleY < 0))
                    {
                        pTxt.RenderTransformOrigin = new Point(0.5, 0.5);
                        pTxt.RenderTransform = new ScaleTransform(Math.Sign(st.ScaleX), Math.Sign(st.ScaleY));
                    }
                }
                else
                {
                    ScaleTransform? st = pTxt.RenderTransform as ScaleTransform;
                    if (st != null)
                    {
                        if (st.ScaleX < 0 || st.ScaleY < 0)
                        {
                            pTxt.RenderTransformOrigin = new Point(0.5, 0.5);
                            pTxt.RenderTransform = new ScaleTransform(Math.Sign(st.ScaleX), Math.Sign(st.ScaleY));
                        }
                    }
                }
                // The TextBox scale is multiplied by the scale the path received during the drag,
                // so repeated resizes accumulate. Example: TextBox scale 2 and a drag to 1.5× give
                // 3.
                double finalScaleX = tbSt.ScaleX * pSt.ScaleX;
                double finalScaleY = tbSt.ScaleY * pSt.ScaleY;
                double saveOldX = tbSt.ScaleX;
                double saveOldY = tbSt.ScaleY;
                double currentLeft = double.IsNaN(Canvas.GetLeft(elementGrid)) ? elementGrid.Margin.Left : Canvas.GetLeft(elementGrid);
                double currentTop = double.IsNaN(Canvas.GetTop(elementGrid)) ? elementGrid.Margin.Top : Canvas.GetTop(elementGrid);
                double oldLeft = initialLeft;
                double oldTop = initialTop;
                // The path's own layout scale is cleared so that the scale is held only by the
                // TextBox. This reset is not undone.
                pTxt.LayoutTransform = Transform.Identity;
                Controle_Z_Y.Instance.ExecuteAction(
                    () =>
                    {
                        if (!isMultiSelect) { Canvas.SetLeft(elementGrid, currentLeft); Canvas.SetTop(elementGrid, currentTop); }
                        tb.LayoutTransform = new ScaleTransform(finalScaleX, finalScaleY);
                        // Regenerates the path geometry from the TextBox and its new scale, in
                        // both do and undo.
                        Element_Texte.MettreAJourGeometrie(tb, pTxt);
                        elementGrid.UpdateLayout();
                    },
                    () =>
                    {
                        if (!isMultiSelect) { Canvas.SetLeft(elementGrid, oldLeft); Canvas.SetTop(elementGrid, oldTop); }
                        tb.LayoutTransform = new ScaleTransform(saveOldX, saveOldY);
                        Element_Texte.MettreAJourGeometrie(tb, pTxt);
                        elementGrid.UpdateLayout();
                    },
                    "UpdateElementSize");
                return;
            }

            // Non-text case: the redo values are the sizes the drag left on each child, and the
            // undo values come from _initialChildStates and _initialLineStates.
            double _currentLeft = double.IsNaN(Canvas.GetLeft(elementGrid)) ? elementGrid.Margin.Left : Canvas.GetLeft(elementGrid);
            double _currentTop = double.IsNaN(Canvas.GetTop(elementGrid)) ? elementGrid.Margin.Top : Canvas.GetTop(elementGrid);
            double _oldLeft = initialLeft;
            double _oldTop = initialTop;
            Dictionary<FrameworkElement, (double W, double H, Transform LayoutTx)> stateRedo = new();
            Dictionary<Shapes.Line, (double X1, double Y1, double X2, double Y2, double Stroke)> lineRedo = new();
            Dictionary<FrameworkElement, (double W, double H, Transform LayoutTx)> stateUndo = new();
            Dictionary<Shapes.Line, (double X1, double Y1, double X2, double Y2, double Stroke)> lineUndo = new();
            foreach (FrameworkElement child in elementGrid.Children)
            {
                if (child is Thumb) continue;
                if (child is Border border && border.Name == "br_Contour") continue;
                if (child.Name == "SelectionBox") continue;
                stateRedo[child] = (
                    double.IsNaN(child.Width) ? child.ActualWidth : child.Width,
                    double.IsNaN(child.Height) ? child.ActualHeight : child.Height,
                    child.LayoutTransform?.Clone()
                );
                if (child is Shapes.Line line)
                {
                    lineRedo[line] = (line.X1, line.Y1, line.X2, line.Y2, line.StrokeThickness);
                }
                // A child added after the drag started has no captured state, so undo leaves it
                // unchanged.
                if (_initialChildStates.ContainsKey(child))
                {
                    stateUndo[child] = _initialChildStates[child];
                }
                if (child is Shapes.Line line2 && _initialLineStates.ContainsKey(line2))
                {
                    lineUndo[line2] = _initialLineStates[line2];
                }
            }
            Controle_Z_Y.Instance.ExecuteAction(
                () =>
                {
                    if (!isMultiSelect) { Canvas.SetLeft(elementGrid, _currentLeft); Canvas.SetTop(elementGrid, _currentTop); }
                    foreach (var kvp in stateRedo)
                    {
                        // Lines get their endpoints and stroke restored instead of a size, and
                        // their Width and Height are then set back to automatic.
                        if (!(kvp.Key is Shapes.Line))
                        {
                            kvp.Key.Width = kvp.Value.W;
                            kvp.Key.Height = kvp.Value.H;
                        }
                        kvp.Key.LayoutTransform = kvp.Value.LayoutTx;
                    }
                    foreach (var kvp in lineRedo)
                    {
                        kvp.Key.X1 = kvp.Value.X1;
                        kvp.Key.Y1 = kvp.Value.Y1;
                        kvp.Key.X2 = kvp.Value.X2;
                        kvp.Key.Y2 = kvp.Value.Y2;
                        kvp.Key.StrokeThickness = kvp.Value.Stroke;
                        kvp.Key.Width = double.NaN;
                        kvp.Key.Height = double.NaN;
                    }
                    // The grid itself returns to automatic size after both do and undo, so that it
                    // wraps the restored children.
                    elementGrid.Width = double.NaN;
                    elementGrid.Height = double.NaN;
                    elementGrid.UpdateLayout();
                },
                () =>
                {
                    if (!isMultiSelect) { Canvas.SetLeft(elementGrid, _oldLeft); Canvas.SetTop(elementGrid, _oldTop); }
                    foreach (var kvp in stateUndo)
                    {
                        if (!(kvp.Key is Shapes.Line))
                        {
                            kvp.Key.Width = kvp.Value.W;
                            kvp.Key.Height = kvp.Value.H;
                        }
                        kvp.Key.LayoutTransform = kvp.Value.LayoutTx;
                    }
                    foreach (var kvp in lineUndo)
                    {
                        kvp.Key.X1 = kvp.Value.X1;
                        kvp.Key.Y1 = kvp.Value.Y1;
                        kvp.Key.X2 = kvp.Value.X2;
                        kvp.Key.Y2 = kvp.Value.Y2;
                        kvp.Key.StrokeThickness = kvp.Value.Stroke;
                        kvp.Key.Width = double.NaN;
                        kvp.Key.Height = double.NaN;
                    }
                    elementGrid.Width = double.NaN;
                    elementGrid.Height = double.NaN;
                    elementGrid.UpdateLayout();
                },
                "UpdateElementSize");
        }
        /// <summary>
        /// Same fallback as elsewhere: use Canvas.Left when it is set, otherwise the left margin.
        /// </summary>
        private double GetCurrentLeft(Grid grid) => !double.IsNaN(Canvas.GetLeft(grid)) ? Canvas.GetLeft(grid) : grid.Margin.Left;
        private double GetCurrentTop(Grid grid) => !double.IsNaN(Canvas.GetTop(grid)) ? Canvas.GetTop(grid) : grid.Margin.Top;
        /// <summary>
        /// Moves the grid's canvas position when its left or top edge is the one being dragged, so
        /// the opposite edge stays in place. The local shift is rotated by the grid's angle. It
        /// must be called with the size change before the new size is assigned.
        /// </summary>
        private void AjusterPositionAvecRotation(Grid parentGrid, double deltaWidth, double deltaHeight, bool deplaceGauche, bool deplaceHaut)
        {
            double angle = 0;
            if (parentGrid.RenderTransform is RotateTransform rotateTransform)
            {
                angle = rotateTransform.Angle;
            }
            double rad = angle * (Math.PI / 180.0);
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double currentLeft = GetCurrentLeft(parentGrid);
            double currentTop = GetCurrentTop(parentGrid);

            // Décalage local de l'origine (côté gauche/haut déplacé), tourné dans l'espace du canvas
            double offsetLeft = deplaceGauche ? -deltaWidth : 0;
            double offsetTop = deplaceHaut ? -deltaHeight : 0;

            Canvas.SetLeft(parentGrid, currentLeft + offsetLeft * cos - offsetTop * sin);
            Canvas.SetTop(parentGrid, currentTop + offsetLeft * sin + offsetTop * cos);
        }
        /// <summary>
        /// Resizes proportionally from the top-left corner. Dragging the mouse up and left
        /// increases both targets. The larger of the width and height ratios is used for both axes.
        /// </summary>
        public void TopLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialWidth <= 0 || initialHeight <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
            double currentH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
            double targetW = initialWidth - localDelta.X;
            double targetH = initialHeight - localDelta.Y;
            // Example: initial size 200×100 and local offset (-20, 5) give targets 220 and 95,
            // ratios 1.1 and 0.95, so scale 1.1 and a final size of 220×110.
            double scale = Math.Max(targetW / initialWidth, targetH / initialHeight);
            // Any ratio at or below 0.02 is ignored, so the box cannot shrink below 2 % or flip
            // through zero.
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.02) return;
            double finalW = Math.Round(initialWidth * scale, 2);
            double finalH = Math.Round(initialHeight * scale, 2);
            // This frame's ratio relative to the current width. Children are multiplied by it
            // every frame, so the ratios compound to the total scale. Example: current 210 and
            // final 220 give about 1.048. Width alone is enough because the aspect ratio is kept.
            double scaleX = currentW > 0 ? finalW / currentW : 1;
            // The position is adjusted before the size is assigned, because the adjustment needs
            // the difference from the current size.
            AjusterPositionAvecRotation(parentGrid, finalW - currentW, finalH - currentH, true, true);
            parentGrid.Width = finalW;
            parentGrid.Height = finalH;
            ScaleChildren(parentGrid, scaleX, scale, scale, true, true);
        }
        /// <summary>
        /// Top-right corner: width grows with the mouse moving right and height with the mouse
        /// moving up, so only the top edge moves the position.
        /// </summary>
        public void TopRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialWidth <= 0 || initialHeight <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
            double currentH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
            double targetW = initialWidth + localDelta.X;
            double targetH = initialHeight - localDelta.Y;
            double scale = Math.Max(targetW / initialWidth, targetH / initialHeight);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.02) return;
            double finalW = Math.Round(initialWidth * scale, 2);
            double finalH = Math.Round(initialHeight * scale, 2);
            double scaleX = currentW > 0 ? finalW / currentW : 1;
            AjusterPositionAvecRotation(parentGrid, finalW - currentW, finalH - currentH, false, true);
            parentGrid.Width = finalW;
            parentGrid.Height = finalH;
            ScaleChildren(parentGrid, scaleX, scale, scale, true, true);
        }
        /// <summary>
        /// Bottom-left corner: width grows leftwards and height downwards, so only the left edge
        /// moves the position.
        /// </summary>
        public void BottomLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialWidth <= 0 || initialHeight <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
            double currentH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
            double targetW = initialWidth - localDelta.X;
            double targetH = initialHeight + localDelta.Y;
            double scale = Math.Max(targetW / initialWidth, targetH / initialHeight);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.02) return;
            double finalW = Math.Round(initialWidth * scale, 2);
            double finalH = Math.Round(initialHeight * scale, 2);
            double scaleX = currentW > 0 ? finalW / currentW : 1;
            AjusterPositionAvecRotation(parentGrid, finalW - currentW, finalH - currentH, true, false);
            parentGrid.Width = finalW;
            parentGrid.Height = finalH;
            ScaleChildren(parentGrid, scaleX, scale, scale, true, true);
        }
        /// <summary>
        /// Bottom-right corner: both edges that move are the far ones, so the canvas position stays
        /// unchanged apart from the rotation calculation, which gets zero offsets.
        /// </summary>
        public void BottomRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialWidth <= 0 || initialHeight <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
            double currentH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
            double targetW = initialWidth + localDelta.X;
            double targetH = initialHeight + localDelta.Y;
            double scale = Math.Max(targetW / initialWidth, targetH / initialHeight);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.02) return;
            double finalW = Math.Round(initialWidth * scale, 2);
            double finalH = Math.Round(initialHeight * scale, 2);
            double scaleX = currentW > 0 ? finalW / currentW : 1;
            AjusterPositionAvecRotation(parentGrid, finalW - currentW, finalH - currentH, false, false);
            parentGrid.Width = finalW;
            parentGrid.Height = finalH;
            ScaleChildren(parentGrid, scaleX, scale, scale, true, true);
        }
        /// <summary>
        /// Stretches height only from the top edge. The minimum is 1 px for grids with text or
        /// lines and 12 px otherwise.
        /// </summary>
        public void TopMiddleThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialHeight <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
            bool containsTextOrLines = parentGrid.Children.OfType<TextBox>().Any() || parentGrid.Children.OfType<Shapes.Line>().Any();
            double minH = containsTextOrLines ? 1 : 12;
            // Example: initial height 100 and local mouse Y of -30 give a target of 130. scaleY is
            // 130 divided by the current height, and absScaleY is 130/100 = 1.3.
            double targetH = Math.Max(minH, initialHeight - localDelta.Y);
            double deltaH = targetH - currentH;
            double scaleY = currentH > 0 ? targetH / currentH : 1;
            if (double.IsNaN(scaleY) || double.IsInfinity(scaleY) || scaleY <= 0) return;
            AjusterPositionAvecRotation(parentGrid, 0, deltaH, false, true);
            double absScaleY = targetH / initialHeight;
            parentGrid.Height = Math.Round(targetH, 2);
            // Height is scaled by this frame's ratio. The horizontal absolute scale stays 1.
            ScaleChildren(parentGrid, scaleY, 1.0, absScaleY, false, true);
        }
        /// <summary>
        /// Bottom edge: same as the top edge, but the mouse moves down to grow and the position
        /// does not shift.
        /// </summary>
        public void BottomMiddleThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialHeight <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
            bool containsTextOrLines = parentGrid.Children.OfType<TextBox>().Any() || parentGrid.Children.OfType<Shapes.Line>().Any();
            double minH = containsTextOrLines ? 1 : 12;
            double targetH = Math.Max(minH, initialHeight + localDelta.Y);
            double deltaH = targetH - currentH;
            double scaleY = currentH > 0 ? targetH / currentH : 1;
            if (double.IsNaN(scaleY) || double.IsInfinity(scaleY) || scaleY <= 0) return;
            AjusterPositionAvecRotation(parentGrid, 0, deltaH, false, false);
            double absScaleY = targetH / initialHeight;
            parentGrid.Height = Math.Round(targetH, 2);
            ScaleChildren(parentGrid, scaleY, 1.0, absScaleY, false, true);
        }
        /// <summary>
        /// Stretches width only from the left edge, with the same 1 px or 12 px minimum, and shifts
        /// the position by the width change.
        /// </summary>
        public void LeftMiddleThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialWidth <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
            bool containsTextOrLines = parentGrid.Children.OfType<TextBox>().Any() || parentGrid.Children.OfType<Shapes.Line>().Any();
            double minW = containsTextOrLines ? 1 : 12;
            double targetW = Math.Max(minW, initialWidth - localDelta.X);
            double deltaW = targetW - currentW;
            double scaleX = currentW > 0 ? targetW / currentW : 1;
            if (double.IsNaN(scaleX) || double.IsInfinity(scaleX) || scaleX <= 0) return;
            AjusterPositionAvecRotation(parentGrid, deltaW, 0, true, false);
            double absScaleX = targetW / initialWidth;
            parentGrid.Width = Math.Round(targetW, 2);
            ScaleChildren(parentGrid, scaleX, absScaleX, 1.0, true, false);
        }
        /// <summary>
        /// Right edge: width follows the mouse to the right, and the left position stays fixed.
        /// </summary>
        public void RightMiddleThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid) || initialWidth <= 0) return;
            Vector localDelta = ObtenirDeltaSourisCanvas(parentGrid);
            double currentW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
            bool containsTextOrLines = parentGrid.Children.OfType<TextBox>().Any() || parentGrid.Children.OfType<Shapes.Line>().Any();
            double minW = containsTextOrLines ? 1 : 12;
            double targetW = Math.Max(minW, initialWidth + localDelta.X);
            double deltaW = targetW - currentW;
            double scaleX = currentW > 0 ? targetW / currentW : 1;
            if (double.IsNaN(scaleX) || double.IsInfinity(scaleX) || scaleX <= 0) return;
            AjusterPositionAvecRotation(parentGrid, deltaW, 0, false, false);
            double absScaleX = targetW / initialWidth;
            parentGrid.Width = Math.Round(targetW, 2);
            ScaleChildren(parentGrid, scaleX, absScaleX, 1.0, true, false);
        }
        /// <summary>
        /// Applies one drag frame to every child of the resized grid. scale is the ratio for this
        /// frame, while absScaleX and absScaleY are the totals since drag start. The two flags
        /// choose uniform, horizontal or vertical scaling.
        /// </summary>
        private void ScaleChildren(Grid parentGrid, double scale, double absScaleX, double absScaleY,
            bool scaleX, bool scaleY)
        {
            frameCompteur++;
            // The size boxes show the grid's explicit Width and Height, which the handler has just
            // assigned.
            if (frameCompteur % 4 == 0 && principal != null)
            {
                principal.tb_Taille_W.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.Width).ToString("0.##", CultureInfo.InvariantCulture);
                principal.tb_Taille_H.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.Height).ToString("0.##", CultureInfo.InvariantCulture);
            }
            foreach (FrameworkElement child in parentGrid.Children)
            {
                if (child is Thumb) continue;
                if (child is Border border && border.Name == "br_Contour") continue;
                if (scaleX && scaleY)
                    ApplyUniformScale(child, scale, absScaleX, absScaleY);
                else if (scaleX && !scaleY)
                    ApplyHorizontalScale(child, scale, absScaleX);
                else if (!scaleX && scaleY)
                    ApplyVerticalScale(child, scale, absScaleY);

                // 🛡 Pour les GROUPES (Grid enfant), l'enfant garde sa largeur encodée
                // à la création, mais sa position relative à l'intérieur du parent
                // dépend des Margins. On snap les margins à l'échelle pour aligner
                // visuellement l'enfant sur le nouveau parent agrandi.
                if (parentGrid.Name == "gridTempSelect" && child is Grid childGroup)
                {
                    double newLeft = scaleX ? Math.Round(childGroup.Margin.Left * scale, 2) : childGroup.Margin.Left;
                    double newTop = scaleY ? Math.Round(childGroup.Margin.Top * scale, 2) : childGroup.Margin.Top;
                    childGroup.Margin = new Thickness(newLeft, newTop, -9999, -9999);
                }
            }
        }
        /// <summary>
        /// A text path is any Path not named "SelectionBox" whose parent grid also holds a TextBox.
        /// </summary>
        private static bool EstPathTexte(FrameworkElement child)
        {
            if (child is Shapes.Path p && p.Name != "SelectionBox" && p.Parent is Grid gp && gp.Children.OfType<TextBox>().Any()) return true;
            return false;
        }
        /// <summary>
        /// Scales one child for a proportional resize and recurses into nested grids. TextBoxes are
        /// left unchanged, and in text grids the "SelectionBox" and rectangles are skipped. Text
        /// paths get the total scale as a LayoutTransform. Lines are rebuilt to fill their grid.
        /// Other elements are multiplied by the frame ratio.
        /// </summary>
        private void ApplyUniformScale(FrameworkElement child, double frameScale, double absScaleX, double absScaleY)
        {
            bool isText = (child.Parent as Grid)?.Children.OfType<TextBox>().Any() ?? false;
            if (child is Grid childGrid)
            {
                // A nested grid with text or lines may shrink to 1 px, and any other grid stops at
                // 12 px. The grid's sub-children are then scaled by the same frame ratio.
                double childMinDim = (childGrid.Children.OfType<TextBox>().Any() || childGrid.Children.OfType<Shapes.Line>().Any()) ? 1 : 12;
                double minW = childMinDim;
                double minH = childMinDim;
                double currentW = double.IsNaN(childGrid.Width) ? childGrid.ActualWidth : childGrid.Width;
                double currentH = double.IsNaN(childGrid.Height) ? childGrid.ActualHeight : childGrid.Height;
                childGrid.Width = Math.Max(minW, Math.Round(currentW * frameScale, 2));
                childGrid.Height = Math.Max(minH, Math.Round(currentH * frameScale, 2));
                foreach (FrameworkElement subChild in childGrid.Children)
                {
                    if (subChild is Thumb || subChild is Border) continue;
                    ApplyUniformScale(subChild, frameScale, absScaleX, absScaleY);
                }
            }
            else if (child is TextBox) { }
            else if (!(isText && (child.Name == "SelectionBox" || child is Shapes.Rectangle)))
            {
                if (EstPathTexte(child))
                {
                    // Text paths use the total scale since drag start, not the frame ratio, so
                    // each frame replaces the previous transform instead of compounding it.
                    child.LayoutTransform = new ScaleTransform(absScaleX, absScaleY);
                    // Mirroring is read from the signs of either a plain ScaleTransform or the
                    // first ScaleTransform inside a TransformGroup.
                    double flipX = 1, flipY = 1;
                    ScaleTransform? scaleRendu = child.RenderTransform as ScaleTransform;
                    if (scaleRendu != null) { flipX = Math.Sign(scaleRendu.ScaleX); flipY = Math.Sign(scaleRendu.ScaleY); }
                    else
                    {
                        TransformGroup? tg = child.RenderTransform as TransformGroup;
                        if (tg != null)
                        {
                            ScaleTransform? st = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
                            if (st != null) { flipX = Math.Sign(st.ScaleX); flipY = Math.Sign(st.ScaleY); }
                        }
                    }
                    // A mirrored glyph is flipped about its top-left corner and then shifted back
                    // by the parent's size. Example: with flipX = -1 and a parent width of 150, x
                    // = 0 maps to 150 and x = 150 maps to 0.
                    if (flipX < 0 || flipY < 0)
                    {
                        child.RenderTransformOrigin = new Point(0, 0);
                        TransformGroup newTg = new TransformGroup();
                        newTg.Children.Add(new ScaleTransform(flipX, flipY));

                        // 🛡 L'inversion d'un glyphe : cache le motif dans un quadrant négatif.
                        // NON SIMPLIFIABLE : le translate doit déplacer le glyphe dans les bornes pour
                        // qu'il reste visible — l'absScaleX/Y bouge indépendamment du compositor resize.
                        // RenderTransformOrigin=(0,0) : pour flipX=-1 le glyphe s'étend de [0, -W]
                        // dans l'espace canvas. Translate = W*absScaleX pour le remettre à [0, W*absScaleX].
                        Grid? pGrid = child.Parent as Grid;
                        // The parent's explicit size is preferred. Without it, the path's laid-out
                        // size times the total scale is used.
                        double currentW = (pGrid != null && !double.IsNaN(pGrid.Width)) ? pGrid.Width : child.ActualWidth * absScaleX;
                        double currentH = (pGrid != null && !double.IsNaN(pGrid.Height)) ? pGrid.Height : child.ActualHeight * absScaleY;
                        double offsetX = flipX < 0 ? currentW : 0;
                        double offsetY = flipY < 0 ? currentH : 0;
                        newTg.Children.Add(new TranslateTransform(offsetX, offsetY));

                        child.RenderTransform = newTg;
                        // A mirrored text path keeps automatic size and skips the width and height
                        // scaling below. A non-mirrored one falls through to it.
                        return;
                    }
                }
                else if (child is Shapes.Line lineCorners)
                {
                    var parentGrid = child.Parent as Grid;
                    if (parentGrid != null)
                    {
                        double newW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
                        double newH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
                        double thickness = Math.Max(1, newH);
                        lineCorners.StrokeThickness = thickness;
                        lineCorners.X1 = 0;
                        lineCorners.X2 = Math.Max(2, newW);
                        lineCorners.Y1 = thickness / 2;
                        lineCorners.Y2 = thickness / 2;
                        return;
                    }
                }
                if (child is Shapes.Line) return;
                // Controls inside text grids may shrink to 1 px, and all others stop at 12 px.
                double minWctrl = isText ? 1 : 12;
                double minHctrl = isText ? 1 : 12;
                double currentControlW = double.IsNaN(child.Width) ? child.ActualWidth : child.Width;
                double currentControlH = double.IsNaN(child.Height) ? child.ActualHeight : child.Height;
                child.Width = Math.Max(minWctrl, Math.Round(currentControlW * frameScale, 2));
                child.Height = Math.Max(minHctrl, Math.Round(currentControlH * frameScale, 2));
            }
        }
        /// <summary>
        /// Horizontal counterpart of ApplyUniformScale. Only Width changes, text paths get a scale
        /// of (absScaleX, 1), and nested grids recurse with the same ratio.
        /// </summary>
        private void ApplyHorizontalScale(FrameworkElement child, double frameScaleX, double absScaleX)
        {
            bool isText = (child.Parent as Grid)?.Children.OfType<TextBox>().Any() ?? false;
            if (child is Grid childGrid)
            {
                double minW = (childGrid.Children.OfType<TextBox>().Any() || childGrid.Children.OfType<Shapes.Line>().Any()) ? 1 : 12;
                double currentW = double.IsNaN(childGrid.Width) ? childGrid.ActualWidth : childGrid.Width;
                childGrid.Width = Math.Max(minW, Math.Round(currentW * frameScaleX, 2));
                foreach (FrameworkElement subChild in childGrid.Children)
                {
                    if (subChild is Thumb || subChild is Border) continue;
                    ApplyHorizontalScale(subChild, frameScaleX, absScaleX);
                }
            }
            else if (child is TextBox) { }
            else if (!(isText && (child.Name == "SelectionBox" || child is Shapes.Rectangle)))
            {
                if (EstPathTexte(child))
                {
                    child.LayoutTransform = new ScaleTransform(absScaleX, 1.0);
                    double flipX = 1, flipY = 1;
                    ScaleTransform? scaleRendu = child.RenderTransform as ScaleTransform;
                    if (scaleRendu != null) { flipX = Math.Sign(scaleRendu.ScaleX); flipY = Math.Sign(scaleRendu.ScaleY); }
                    else
                    {
                        TransformGroup? tg = child.RenderTransform as TransformGroup;
                        if (tg != null)
                        {
                            ScaleTransform? st = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
                            if (st != null) { flipX = Math.Sign(st.ScaleX); flipY = Math.Sign(st.ScaleY); }
                        }
                    }
                    if (flipX < 0 || flipY < 0)
                    {
                        child.RenderTransformOrigin = new Point(0, 0);
                        TransformGroup newTg = new TransformGroup();
                        newTg.Children.Add(new ScaleTransform(flipX, flipY));
                        Grid? pGrid = child.Parent as Grid;
                        // Without an explicit parent size, only the width fallback is multiplied
                        // by the total scale, because height is not being scaled.
                        double currentW = (pGrid != null && !double.IsNaN(pGrid.Width)) ? pGrid.Width : child.ActualWidth * absScaleX;
                        double currentH = (pGrid != null && !double.IsNaN(pGrid.Height)) ? pGrid.Height : child.ActualHeight;
                        double offsetX = flipX < 0 ? currentW : 0;
                        double offsetY = flipY < 0 ? currentH : 0;
                        newTg.Children.Add(new TranslateTransform(offsetX, offsetY));
                        child.RenderTransform = newTg;
                        return;
                    }
                }
                else if (child is Shapes.Line lineCorners)
                {
                    var parentGrid = child.Parent as Grid;
                    if (parentGrid != null)
                    {
                        double newW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
                        double newH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
                        double thickness = Math.Max(1, newH);
                        lineCorners.StrokeThickness = thickness;
                        lineCorners.X1 = 0;
                        lineCorners.X2 = Math.Max(2, newW);
                        lineCorners.Y1 = thickness / 2;
                        lineCorners.Y2 = thickness / 2;
                        return;
                    }
                }
                if (child is Shapes.Line) return;
                double minWctrl = isText ? 1 : 12;
                double currentControlW = double.IsNaN(child.Width) ? child.ActualWidth : child.Width;
                child.Width = Math.Max(minWctrl, Math.Round(currentControlW * frameScaleX, 2));
            }
        }
        /// <summary>
        /// Vertical counterpart of ApplyUniformScale. Only Height changes, and text paths get a
        /// scale of (1, absScaleY).
        /// </summary>
        private void ApplyVerticalScale(FrameworkElement child, double frameScaleY, double absScaleY)
        {
            bool isText = (child.Parent as Grid)?.Children.OfType<TextBox>().Any() ?? false;
            if (child is Grid childGrid)
            {
                double minH = (childGrid.Children.OfType<TextBox>().Any() || childGrid.Children.OfType<Shapes.Line>().Any()) ? 1 : 12;
                double currentH = double.IsNaN(childGrid.Height) ? childGrid.ActualHeight : childGrid.Height;
                childGrid.Height = Math.Max(minH, Math.Round(currentH * frameScaleY, 2));
                foreach (FrameworkElement subChild in childGrid.Children)
                {
                    if (subChild is Thumb || subChild is Border) continue;
                    ApplyVerticalScale(subChild, frameScaleY, absScaleY);
                }
            }
            else if (child is TextBox) { }
            else if (!(isText && (child.Name == "SelectionBox" || child is Shapes.Rectangle)))
            {
                if (EstPathTexte(child))
                {
                    child.LayoutTransform = new ScaleTransform(1.0, absScaleY);
                    double flipX = 1, flipY = 1;
                    ScaleTransform? scaleRendu = child.RenderTransform as ScaleTransform;
                    if (scaleRendu != null) { flipX = Math.Sign(scaleRendu.ScaleX); flipY = Math.Sign(scaleRendu.ScaleY); }
                    else
                    {
                        TransformGroup? tg = child.RenderTransform as TransformGroup;
                        if (tg != null)
                        {
                            ScaleTransform? st = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
                            if (st != null) { flipX = Math.Sign(st.ScaleX); flipY = Math.Sign(st.ScaleY); }
                        }
                    }
                    if (flipX < 0 || flipY < 0)
                    {
                        child.RenderTransformOrigin = new Point(0, 0);
                        TransformGroup newTg = new TransformGroup();
                        newTg.Children.Add(new ScaleTransform(flipX, flipY));
                        Grid? pGrid = child.Parent as Grid;
                        double currentW = (pGrid != null && !double.IsNaN(pGrid.Width)) ? pGrid.Width : child.ActualWidth;
                        // Here the height fallback is the one multiplied by the total scale, while
                        // the width fallback uses the unscaled laid-out width.
                        double currentH = (pGrid != null && !double.IsNaN(pGrid.Height)) ? pGrid.Height : child.ActualHeight * absScaleY;
                        double offsetX = flipX < 0 ? currentW : 0;
                        double offsetY = flipY < 0 ? currentH : 0;
                        newTg.Children.Add(new TranslateTransform(offsetX, offsetY));
                        child.RenderTransform = newTg;
                        return;
                    }
                }
                else if (child is Shapes.Line lineCorners)
                {
                    var parentGrid = child.Parent as Grid;
                    if (parentGrid != null)
                    {
                        double newW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
                        double newH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;
                        double thickness = Math.Max(1, newH);
                        lineCorners.StrokeThickness = thickness;
                        lineCorners.X1 = 0;
                        lineCorners.X2 = Math.Max(2, newW);
                        lineCorners.Y1 = thickness / 2;
                        lineCorners.Y2 = thickness / 2;
                        return;
                    }
                }
                if (child is Shapes.Line) return;
                double minHctrl = isText ? 1 : 12;
                double currentControlH = double.IsNaN(child.Height) ? child.ActualHeight : child.Height;
                child.Height = Math.Max(minHctrl, Math.Round(currentControlH * frameScaleY, 2));
            }
        }
        /// <summary>
        /// Starts a radius drag. It records the canvas mouse point and the value to edit: the
        /// curvature of the grid's typography data when a TextBox is present, otherwise the RadiusX
        /// of the first rectangle whose name is non-null and does not contain "curseur". If neither
        /// exists, initialThumbValue keeps its previous value.
        /// </summary>
        public void RadiusThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            dragAutorise = UtilisateurManager.PeutFaire("Princ_ModifElements");
            if (!dragAutorise)
            {
                return;
            }
            if (!(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid)) return;
            Canvas parentCanvas = utils.FindParentCanvas(parentGrid);

            // Without a canvas, the start point from the previous radius drag remains.
            if (parentCanvas != null) _startMousePosRadius = Mouse.GetPosition(parentCanvas);
            TextBox? tb = parentGrid.Children.OfType<TextBox>().FirstOrDefault();
            Shapes.Rectangle? rect = (tb == null) ? parentGrid.Children.OfType<Shapes.Rectangle>().FirstOrDefault(r => r.Name != null && !r.Name.Contains("curseur")) : null;
            if (tb != null)
            {
                var typo = AssociationTypographie.GetOuCreer(parentGrid);
                initialThumbValue = typo.Courbure;
            }
            else if (rect != null)
            {
                initialThumbValue = rect.RadiusX;
            }
            if (principal != null) principal.isDraggingMove = true;
            ApercuUsinageManager.SuspendreApercu(parentCanvas);
        }
        /// <summary>
        /// Only vertical mouse movement counts. Text curvature moves 1.5 units per pixel and snaps
        /// to 0 within ±5. A rectangle's radius moves 1 unit per pixel and is clamped between 0 and
        /// half the smaller side.
        /// </summary>
        public void RadiusThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid)) return;
            Canvas parentCanvas = utils.FindParentCanvas(parentGrid);
            if (parentCanvas == null) return;
            Point currentMousePos = Mouse.GetPosition(parentCanvas);
            double deltaMouseY = currentMousePos.Y - _startMousePosRadius.Y;
            TextBox? tb = parentGrid.Children.OfType<TextBox>().FirstOrDefault();
            Shapes.Rectangle? rect = (tb == null) ? parentGrid.Children.OfType<Shapes.Rectangle>().FirstOrDefault(r => r.Name != null && !r.Name.Contains("curseur")) : null;
            if (tb != null)
            {
                // Example: from 0, moving 3 px gives 4.5, which snaps to 0. Moving 10 px gives 15.
                double newCourbureReelle = initialThumbValue + (deltaMouseY * 1.5);
                if (Math.Abs(newCourbureReelle) < 5) newCourbureReelle = 0;
                var typo = AssociationTypographie.GetOuCreer(parentGrid);
                typo.Courbure = newCourbureReelle;
                // Curvature takes effect only when a sibling path exists to regenerate. Otherwise
                // just the typography value changes.
                Shapes.Path? associatedPath = Element_Texte.FindSiblingPath(parentGrid);
                if (associatedPath != null)
                {
                    Element_Texte.MettreAJourGeometrie(tb, associatedPath);
                    parentGrid.UpdateLayout();
                    frameCompteur++;
                    if (frameCompteur % 4 == 0 && principal != null)
                    {
                        if (principal.tb_DiametreCourbure != null) principal.tb_DiametreCourbure.Text = utils.convertirPxAuFormatUtilisateur(Math.Abs(newCourbureReelle)).ToString("0.##", CultureInfo.InvariantCulture);
                        if (associatedPath.Data != null)
                        {
                            // The size boxes show the path's geometry bounds multiplied by the
                            // magnitude of the TextBox scale, so a mirrored scale still reports a
                            // positive size.
                            double sx = Math.Abs((tb.LayoutTransform as ScaleTransform)?.ScaleX ?? 1);
                            double sy = Math.Abs((tb.LayoutTransform as ScaleTransform)?.ScaleY ?? 1);
                            principal.tb_Taille_W.Text = utils.convertirPxAuFormatUtilisateur(associatedPath.Data.Bounds.Width * sx).ToString("0.##", CultureInfo.InvariantCulture);
                            principal.tb_Taille_H.Text = utils.convertirPxAuFormatUtilisateur(associatedPath.Data.Bounds.Height * sy).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            else if (rect != null)
            {
                // Example: in an 80×40 grid the radius is capped at 20. Dragging upward past the
                // starting radius stops at 0.
                double newRadius = Math.Max(0, initialThumbValue + deltaMouseY);
                double maxRadius = Math.Min(parentGrid.ActualWidth, parentGrid.ActualHeight) / 2;
                newRadius = Math.Min(newRadius, maxRadius);
                rect.RadiusX = newRadius; rect.RadiusY = newRadius;
                frameCompteur++;
                if (frameCompteur % 4 == 0 && principal != null && principal.gridFocus == parentGrid && principal.tb_Arrondi != null)
                    principal.tb_Arrondi.Text = utils.convertirPxAuFormatUtilisateur(newRadius).ToString("0.##", CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Records the radius gesture as one undoable action. Text restores the curvature and
        /// regenerates the path; a rectangle gets both corner radii set to one value.
        /// </summary>
        public void RadiusThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!dragAutorise || !(sender is Thumb thumb) || !(thumb.Parent is Grid parentGrid)) return;
            if (principal != null) principal.isDraggingMove = false;
            TextBox? txt = parentGrid.Children.OfType<TextBox>().FirstOrDefault();
            Shapes.Rectangle? rect = (txt == null) ? parentGrid.Children.OfType<Shapes.Rectangle>().FirstOrDefault(r => r.Name != null && !r.Name.Contains("curseur")) : null;

            // Sauvegarder la valeur initiale capturée au DragStarted (pour l'UNDO)
            double savedInitialValue = initialThumbValue;
            if (txt != null)
            {
                var typo = AssociationTypographie.GetOuCreer(parentGrid);
                double finalCourbure = typo.Courbure;
                Shapes.Path? path = Element_Texte.FindSiblingPath(parentGrid);
                Controle_Z_Y.Instance.ExecuteAction(
                    () =>
                    {
                        typo.Courbure = finalCourbure;
                        if (path != null) Element_Texte.MettreAJourGeometrie(txt, path);
                        if (principal != null)
                        {
                            if (principal.tb_DiametreCourbure != null) principal.tb_DiametreCourbure.Text = utils.convertirPxAuFormatUtilisateur(Math.Abs(finalCourbure)).ToString("0.##", CultureInfo.InvariantCulture);
                            // Forces layout after the geometry is regenerated so that ActualWidth
                            // and ActualHeight report the new text size.
                            parentGrid.UpdateLayout();
                            principal.tb_Taille_W.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.ActualWidth).ToString("0.##", CultureInfo.InvariantCulture);
                            principal.tb_Taille_H.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.ActualHeight).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                    },
                    () =>
                    {
                        typo.Courbure = savedInitialValue;
                        if (path != null) Element_Texte.MettreAJourGeometrie(txt, path);
                        if (principal != null)
                        {
                            if (principal.tb_DiametreCourbure != null) principal.tb_DiametreCourbure.Text = utils.convertirPxAuFormatUtilisateur(Math.Abs(savedInitialValue)).ToString("0.##", CultureInfo.InvariantCulture);
                            parentGrid.UpdateLayout();
                            principal.tb_Taille_W.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.ActualWidth).ToString("0.##", CultureInfo.InvariantCulture);
                            principal.tb_Taille_H.Text = utils.convertirPxAuFormatUtilisateur(parentGrid.ActualHeight).ToString("0.##", CultureInfo.InvariantCulture);
                        }
                    },
                    "RadiusThumb_DragCompleted");
            }
            else if (rect != null)
            {
                double finalRadius = rect.RadiusX;
                Controle_Z_Y.Instance.ExecuteAction(
                    () =>
                    {
                        rect.RadiusX = finalRadius; rect.RadiusY = finalRadius;
                        if (principal != null && principal.gridFocus == parentGrid && principal.tb_Arrondi != null)
                            principal.tb_Arrondi.Text = utils.convertirPxAuFormatUtilisateur(finalRadius).ToString("0.##", CultureInfo.InvariantCulture);
                    },
                    () =>
                    {
                        rect.RadiusX = savedInitialValue; rect.RadiusY = savedInitialValue;
                        if (principal != null && principal.gridFocus == parentGrid && principal.tb_Arrondi != null)
                            principal.tb_Arrondi.Text = utils.convertirPxAuFormatUtilisateur(savedInitialValue).ToString("0.##", CultureInfo.InvariantCulture);
                    },
                    "RadiusThumb_DragCompleted");
            }
            // Ends the preview suspension started in RadiusThumb_DragStarted.
            principal?.ActualiserApercuUsinage(false);
        }
    }
}
