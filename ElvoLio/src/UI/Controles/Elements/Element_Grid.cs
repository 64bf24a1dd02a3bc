/*
 * Creates, copies, selects, moves, aligns, restacks and deletes the WPF Grid containers that hold
 * design elements on Canvas pages, and runs an in-place text editor inside them. Structural
 * changes (adding a grid, finishing a move, deleting, committing an edit) go to
 * Controle_Z_Y.Instance.ExecuteAction as a pair of do and undo delegates. A drag is spread over
 * three handlers: Grid_MouseDown records the start position and captures the mouse, Grid_MouseMove
 * repositions the grid and may move it into another program canvas, and Grid_MouseUp records a
 * single undo step. Text editing keeps its state in static fields shared by every grid:
 * ElementEnEdition, the caret blink timer, the selection anchor and two local undo and redo
 * stacks. A double click opens an edit, keystrokes arrive through Grid_PreviewKeyDown and
 * Grid_TextInput, and FermerEditionGlobale closes it and pushes one global undo entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ElvoLio.Controleur.Variables;
using ElvoLio.Controleur.Machines;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.UI.Controles.Main;
using ElvoLio.Settings;

namespace ElvoLio.UI.Controles.Elements
{
    /// <summary>
    /// Holds both per-instance drag state and static text-editing state, so handlers attached by
    /// one instance share the editing fields with every other instance.
    /// </summary>
    internal class Element_Grid
    {
        /// <summary>
        /// Helper used here to find parent canvases, test where the focus went, convert pixels to
        /// user units and read the z-index range of a canvas.
        /// </summary>
        ElvoLio.Controleur.Indispensable.Control_Utils utils = new ElvoLio.Controleur.Indispensable.Control_Utils();

        /// <summary>
        /// Suffix for new grid names, per instance of this class: it starts at 1 and goes up after
        /// each created or duplicated grid, giving gridGroup_1, gridGroup_2, and so on.
        /// </summary>
        private int id_Grid = 1;
        /// <summary>
        /// Helpers that add the resize and rotate thumbs around a selected grid and remove them
        /// while its text is being edited.
        /// </summary>
        c_thumb_creation thumb = new c_thumb_creation();
        c_thumb_remove remove_thumb = new c_thumb_remove();

        /// <summary>
        /// Builds the context menu that CreerGridDansCanvas attaches to each new grid.
        /// </summary>
        ElvoLio.UI.Controles.Main.C_Controle_ContexteMenu context_Menu = new ElvoLio.UI.Controles.Main.C_Controle_ContexteMenu();

        /// <summary>
        /// Read again on every access, so it is null whenever the application's main window is not
        /// a W_Principal; callers check for that before they use it.
        /// </summary>
        private W_Principal fenetrePrincipale => Application.Current.MainWindow as W_Principal;

        /// <summary>
        /// Shared instance created when the class is first used; other classes reach the creation
        /// and duplication methods through it.
        /// </summary>
        public static Element_Grid Instance { get; } = new Element_Grid();

        /// <summary>
        /// Builds an empty grid at the canvas origin, wires its events and context menu, and only
        /// then hands the add to the undo manager. url and enfantGrid are passed unchanged to the
        /// context menu builder. The machining preview of the first W_Principal window is refreshed
        /// afterwards.
        /// </summary>
        public Grid CreerGridDansCanvas(Canvas canvas, string url = null, FrameworkElement enfantGrid = null) // Canvas est le parent
        {
            var newGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                ClipToBounds = false,
                Focusable = true,
                Name = "gridGroup_" + id_Grid
            };

            // Setting Left and Top explicitly means later reads of Canvas.GetLeft and GetTop
            // return 0 rather than NaN.
            Canvas.SetLeft(newGrid, 0);
            Canvas.SetTop(newGrid, 0);
            // The counter goes up after the name is built, so the next grid gets a different
            // suffix.
            id_Grid++;

            // Handlers are attached before the grid joins the visual tree, so they are in place
            // for its first focus or click.
            AttachGridEvents(newGrid);

            // Ouvre le menu contextuel
            context_Menu.GetLeContextMenu(newGrid, url, enfantGrid);


            // Ajout de la nouvelle grille au Canvas.
            Panel.SetZIndex(newGrid, 1);
            // The add and its inverse are registered together, so undoing this step removes
            // exactly this grid from this canvas.
            Controle_Z_Y.Instance.ExecuteAction(
                () => canvas.Children.Add(newGrid),
                () => canvas.Children.Remove(newGrid),
                "CreerGridDansCanvas"
            );

            // Looks through the open windows instead of MainWindow; if no W_Principal is open, the
            // null-conditional call skips the refresh.
            var fenetre = Application.Current.Windows.OfType<W_Principal>().FirstOrDefault();
            fenetre?.ActualiserApercuUsinage();

            return newGrid;
        }

        /// <summary>
        /// Copies the source grid's layout and transform, places the copy at the mouse pointer, and
        /// hands each child to the builder for its type. Associations and cut limits are then
        /// copied, and the add is registered for undo. If a TextBox child has no sibling Path, null
        /// is returned and the half-built grid is never added to the canvas.
        /// </summary>
        public Grid DupliquerGrid(Canvas canvas, Grid Grid_Source) // Canvas est le parent
        {
            var newGrid = new Grid
            {
                HorizontalAlignment = Grid_Source.HorizontalAlignment,
                VerticalAlignment = Grid_Source.VerticalAlignment,
                ClipToBounds = false,
                Focusable = true,
                RenderTransformOrigin = Grid_Source.RenderTransformOrigin,
                RenderTransform = Grid_Source.RenderTransform?.CloneCurrentValue(),
                Name = "gridGroup_" + id_Grid
            };
            id_Grid++;

            // The pointer position relative to the canvas becomes the top-left corner of the copy.
            Point mousePosition = Mouse.GetPosition(canvas);

            System.Windows.Controls.Canvas.SetLeft(newGrid, mousePosition.X);
            System.Windows.Controls.Canvas.SetTop(newGrid, mousePosition.Y);


            // Children that are not FrameworkElements are skipped, and so are children that match
            // no case below, such as the selection frame Border or the thumbs.
            foreach (var child in Grid_Source.Children.OfType<FrameworkElement>())
            {
                switch (child)
                {
                    case System.Windows.Controls.TextBox textElement:
                        // A text element is copied together with its vector Path; without that
                        // sibling the copy cannot be built.
                        var pathSource = Element_Texte.FindSiblingPath(Grid_Source);
                        if (pathSource == null)
                        {
                            return null;
                        }
                        // Tells the text copier whether the source TextBox belongs to a date
                        // association.
                        bool dansAssociationDate = AssociationDate.FindAssociation(textElement) != null;

                        Element_Texte.Instance.getDuplicationTexte(canvas, newGrid, textElement, pathSource, Grid_Source, dansAssociationDate);
                        break;

                    case Ellipse ellipseSource:
                        Element_Ellipse.Instance.getDupliquerEllipse(newGrid, ellipseSource);
                        break;

                    // A rectangle is copied only when the source grid holds no TextBox; when text
                    // is present this case copies nothing.
                    case Rectangle rectangleSource:
                        //  doit être le dernier ellement de l'élement si il n'a pas de TectBlock
                        if (!Grid_Source.Children.OfType<System.Windows.Controls.TextBox>().Any()) // On vérifie qu'il n'y a pas de texte
                        {
                            Element_Rectangle.Instance.getDupliquerRectangle(newGrid, rectangleSource);
                        }
                        break;

                    case Image imageSource:
                        // Image children are routed by Name: a name containing "Code" is checked
                        // first, then "Rfid", and anything else is copied as a plain image.
                        if (imageSource.Name.Contains("Code"))
                        {
                            Element_Code.Instance.getDupliquerCode(newGrid, imageSource);
                        }
                        else if (imageSource is { Name: var name } && name.Contains("Rfid"))
                        {
                            Element_Rfid.Instance.getDupliquerRfid(newGrid, imageSource);
                        }
                        else
                        {
                            Element_Image.Instance.getDupliquerImage(newGrid, imageSource);
                        }
                        break;

                    // Lines go to the line copier, which also receives the canvas and the source
                    // grid.
                    case Line ligneSource:
                        Element_Trait.Instance.getDuplicationTrait(canvas, newGrid, ligneSource, Grid_Source);
                        break;
                }
            }

            // Copier les variables d'association de la grid source
            ElvoLio.Controleur.Variables.AssociationManager.GetAjouterAssociationGridDepuisExistant(newGrid, Grid_Source);

            // Copier la config limites de coupe
            var limiteSource = AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == Grid_Source);
            if (limiteSource != null)
            {
                var limiteDest = AssociationCoupe.GetOuCreer(newGrid);
                limiteDest.CopierDepuis(limiteSource);
            }

            // Events are attached after the children exist and before the grid is shown.
            AttachGridEvents(newGrid);

            // As in CreerGridDansCanvas, undoing this step removes the copy from the canvas.
            Controle_Z_Y.Instance.ExecuteAction(
                () => canvas.Children.Add(newGrid),
                () => canvas.Children.Remove(newGrid),
                "DupliquerGrid"
            );
            return newGrid;
        }

        /// <summary>
        /// Adds a thin selection frame unless one named br_Contour is already there, then asks for
        /// the handles. The handles are requested on every call, even when the frame already
        /// exists.
        /// </summary>
        public void getCreerLeCadre(Grid grid)
        {
            if (!grid.Children.OfType<Border>().Any(b => b.Name == "br_Contour"))
            {
                // Cadre fin, fixe en pixels écran — on supprime le zoom situation (qui grossissait le cadre)
                double zoomSituation = AppConfig.Current.Interface.zoomSituation;
                // Dividing by the interface zoom keeps the line the same size on screen. For
                // zoomSituation 2 the factor is 0.5, giving a margin of -1 and a thickness of 0.5
                // that show as 2 and 1 screen pixels. A zoom of 0 or less uses a factor of 1.
                double facteurRetour = zoomSituation > 0 ? 1.0 / zoomSituation : 1.0;

                Border br_Contour = new Border
                {
                    Name = "br_Contour",
                    Margin = new Thickness(-2 * facteurRetour),
                    BorderThickness = new Thickness(1 * facteurRetour),
                    ClipToBounds = false
                };
                // A resource reference keeps the brush in step if the Indigo600 resource is
                // replaced later, for example by a theme change.
                br_Contour.SetResourceReference(Border.BorderBrushProperty, "Indigo600");
                // The frame is added as a normal child of the grid; DupliquerGrid skips it because
                // Border matches none of its cases.
                grid.Children.Add(br_Contour);
            }

            // Appel pour la création du thumb
            thumb.creationDesthumb(grid);
        }

        /// <summary>
        /// Subscribes this instance's handlers. Calling it twice on the same grid makes each
        /// handler run twice per event.
        /// </summary>
        public void AttachGridEvents(Grid grid)
        {
            grid.LostFocus += Grid_LostFocus;
            grid.GotFocus += Grid_GotFocus;
            grid.MouseEnter += Grid_MouseEnter;
            grid.MouseLeftButtonDown += Grid_MouseLeftButtonDown;
            grid.MouseDown += Grid_MouseDown;
            grid.MouseUp += Grid_MouseUp;
            grid.MouseMove += Grid_MouseMove;
            grid.MouseRightButtonDown += Grid_MouseRightButtonDown;
            grid.PreviewKeyDown += Grid_PreviewKeyDown;
            grid.TextInput += Grid_TextInput;
        }

        /// <summary>
        /// Unsubscribes the same handler set. Delegate equality includes the target object, so this
        /// must be called on the instance that attached them.
        /// </summary>
        public void DetachGridEvents(Grid grid)
        {
            grid.LostFocus -= Grid_LostFocus;
            grid.GotFocus -= Grid_GotFocus;
            grid.MouseLeftButtonDown -= Grid_MouseLeftButtonDown;
            grid.MouseDown -= Grid_MouseDown;
            grid.MouseUp -= Grid_MouseUp;
            grid.MouseMove -= Grid_MouseMove;
            grid.MouseEnter -= Grid_MouseEnter;
            grid.MouseRightButtonDown -= Grid_MouseRightButtonDown;
            grid.PreviewKeyDown -= Grid_PreviewKeyDown;
            grid.TextInput -= Grid_TextInput;
        }

        /// <summary>
        /// Index in the edited text where a Shift selection starts; -1 means no anchor. For
        /// example, anchor 2 and caret 6 select the range 2 to 6.
        /// </summary>
        public static int AncreSelection = -1;
        /// <summary>
        /// Text of the element when its edit began; FermerEditionGlobale compares it with the final
        /// text to decide whether to push a global undo step.
        /// </summary>
        public static string TexteAvantEdition = null;
        /// <summary>
        /// Local undo history for the open edit. The bottom entry is the text as it was when the
        /// edit began, and the top entry is the current text. Each entry also holds the caret
        /// before and after the change.
        /// </summary>
        public static Stack<(string Texte, int CurseurAvant, int CurseurApres)> UndoTexteLocal = new Stack<(string, int, int)>();
        /// <summary>
        /// States undone with Ctrl+Z, replayed by Ctrl+Y; any new keystroke clears this stack.
        /// </summary>
        public static Stack<(string Texte, int CurseurAvant, int CurseurApres)> RedoTexteLocal = new Stack<(string, int, int)>();

        /// <summary>
        /// Set by a double click so that moving the mouse with the button still down does not
        /// replace the select-all with a drag selection; a later single click clears it.
        /// </summary>
        private bool _bloquerDragSelection = false;

        /// <summary>
        /// Drag state: Grid_MouseDown fills these fields, Grid_MouseMove updates the end position,
        /// and Grid_MouseUp turns start and end into an undo step.
        /// </summary>
        private Canvas canvasDepart;
        private Point mouseOffset;
        private FrameworkElement draggedElement;
        /// <summary>
        /// Per-instance flag that a move is in progress; the main window keeps a flag of the same
        /// name for code outside this class.
        /// </summary>
        public bool isDraggingMove;
        private double leftDepart;
        private double topDepart;
        private double leftFin;
        private double topFin;

        /// <summary>
        /// The one text element being edited across all grids, or null. Every key and text handler
        /// returns at once unless its grid is this element's GridParent.
        /// </summary>
        public static ElementTexteEnregistre ElementEnEdition = null;
        /// <summary>
        /// Blink timer for the caret of the element being edited; keystrokes restart it so the
        /// caret stays visible while typing.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer _caretTimer;
        private static bool _caretVisible = false;

        /// <summary>
        /// Every 500 ms the caret of the edited element is toggled between Visible and Collapsed;
        /// when nothing is being edited the tick does nothing.
        /// </summary>
        static Element_Grid()
        {
            _caretTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _caretTimer.Tick += (s, e) =>
            {
                if (ElementEnEdition != null && ElementEnEdition.Curseur != null)
                {
                    _caretVisible = !_caretVisible;
                    ElementEnEdition.Curseur.Visibility = _caretVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            };
        }

        /// <summary>
        /// Ends the current edit. A text change becomes one global undo step, then the caret is
        /// hidden, the selection cleared, the path redrawn and all editing state reset. If there is
        /// no edited element or it has no caret, nothing is reset.
        /// </summary>
        public static void FermerEditionGlobale()
        {
            if (ElementEnEdition != null && ElementEnEdition.Curseur != null)
            {
                ElementEnEdition.GridParent.Cursor = Cursors.SizeAll;

                string textApres = ElementEnEdition.InputTexte.Text;
                // With no recorded starting text the two strings are equal, so no undo step is
                // pushed.
                string textAvant = TexteAvantEdition ?? textApres;

                // Maintenir une référence locale au contrôle avant de le nettoyer
                var tb = ElementEnEdition.InputTexte;
                // The lambdas capture these locals because ElementEnEdition is set to null below
                // and would no longer point at this element when undo or redo runs.
                var path = ElementEnEdition.PathVectoriel;

                // Noter cette action unique dans le Ctrl+Z!
                if (textApres != textAvant)
                {
                    Controle_Z_Y.Instance.ExecuteAction(
                        () => { tb.Text = textApres; Element_Texte.MettreAJourGeometrie(tb, path); },
                        () => { tb.Text = textAvant; Element_Texte.MettreAJourGeometrie(tb, path); },
                        "FermerEditionGlobale"
                    );
                }

                ElementEnEdition.Curseur.Visibility = Visibility.Collapsed;
                // Collapses the TextBox selection so the redraw below shows no highlighted range.
                ElementEnEdition.InputTexte.Select(0, 0);
                Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);
                _caretTimer.Stop();
                ElementEnEdition = null;
                AncreSelection = -1;
                TexteAvantEdition = null;
                // The local history only applies to this edit; after this the global undo entry is
                // the only record of the change.
                UndoTexteLocal.Clear();
                RedoTexteLocal.Clear();
            }
        }

        /// <summary>
        /// Commits the edit when focus leaves the grid being edited. The machining preview is
        /// refreshed on every lost focus, even when focus stays inside the grid.
        /// </summary>
        private void Grid_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is Grid grid && utils.IsFocusOutsideGrid(grid))
            {
                // Valider la frappe locale avant de quitter le Grid
                if (ElementEnEdition != null && ElementEnEdition.GridParent == grid)
                {
                    FermerEditionGlobale();
                }
            }

            var fenetre = Application.Current.Windows.OfType<W_Principal>().FirstOrDefault();
            fenetre?.ActualiserApercuUsinage();
        }

        /// <summary>
        /// Shows a text cursor over the grid being edited and a move cursor over any other grid; in
        /// pan and zoom mode the cursor is left as it is.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // En mode Pan/Zoom les éléments ne se manipulent pas : on ne touche pas au curseur
            if (fenetrePrincipale != null && fenetrePrincipale.isDragModeActive)
                return;

            if (sender is Grid grid)
            {
                if (ElementEnEdition != null && ElementEnEdition.GridParent == grid)
                {
                    grid.Cursor = Cursors.IBeam;
                }
                else
                {
                    grid.Cursor = Cursors.SizeAll;
                }
            }
        }

        /// <summary>
        /// Selects a grid when focus lands inside it, provided the user has the Princ_ModifElements
        /// right. The selection is skipped in pan mode or when the grid is already the focused one,
        /// so the frame and panel are not rebuilt.
        /// </summary>
        private void Grid_GotFocus(object sender, RoutedEventArgs e)
        {
            // En mode Pan/Zoom les éléments ne font pas l'objet d'une manipulation :
            // pas de cadre de sélection ni d'ouverture du panneau de propriétés.
            if (fenetrePrincipale != null && fenetrePrincipale.isDragModeActive)
                return;

            if (!UtilisateurManager.PeutFaire("Princ_ModifElements"))
                return;

            if (sender is Grid grid)
            {
                if (!utils.IsFocusOutsideGrid(grid))
                {
                    var mainWindow = Application.Current.MainWindow as W_Principal;
                    if (mainWindow == null || grid == mainWindow.gridFocus) return;

                    // Clears any paste selection before the frame of the new selection is drawn.
                    mainWindow.NettoyerSelectionPourCollage();

                    // Appel pour la création du cadre des grid
                    getCreerLeCadre(grid);

                    // Ouvre le panneau Modifications
                    mainWindow.getOpenModification(grid);
                }
            }
        }

        /// <summary>
        /// A right click selects the grid as a left click does, so the context menu acts on it. It
        /// does nothing while any text element is being edited.
        /// </summary>
        private void Grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // En mode Pan/Zoom, le clic droit ne doit pas toucher les éléments
            if (fenetrePrincipale != null && fenetrePrincipale.isDragModeActive)
                return;

            if (!UtilisateurManager.PeutFaire("Princ_ModifElements"))
                return;

            if (sender is Grid grid)
            {
                var mainWindow = Application.Current.MainWindow as W_Principal;
                if (mainWindow != null && grid != mainWindow.gridFocus && ElementEnEdition == null)
                {
                    // Both logical and keyboard focus are set so that key events reach this grid.
                    grid.Focus();
                    Keyboard.Focus(grid);

                    mainWindow.NettoyerSelectionPourCollage();

                    // Appel pour la création du cadre des grid
                    getCreerLeCadre(grid);

                    // Ouvre le panneau Modifications
                    mainWindow.getOpenModification(grid);
                }
            }
        }

        /// <summary>
        /// Handles a left press in four stages: selecting a whole group, closing an edit on another
        /// grid, selecting this grid, and then text editing. A double click opens an edit and
        /// selects all the text; a single click inside the open edit moves the caret, and Shift
        /// extends the selection.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // La gestion du drag et du curseur se fait dans Grid_MouseDown
            if (fenetrePrincipale != null && fenetrePrincipale.isDragModeActive)
                return;

            if (!UtilisateurManager.PeutFaire("Princ_ModifElements"))
                return;

            if (sender is Grid grid)
            {
                // Si le Grid appartient à un groupe (fusion), sélectionner tous les membres
                // Grouped grids are selected as a multi-selection, and the event is marked handled
                // so the click does not also start a single-grid selection.
                string groupeId = AssociationGroupage.GetGroupeId(grid);
                if (groupeId != null)
                {
                    // A group is selected as a whole only when the grid sits directly in a Canvas;
                    // otherwise the click goes on to single selection.
                    var dansCanvas = grid.Parent as Canvas;
                    var mainWindow = Application.Current.MainWindow as W_Principal;
                    if (dansCanvas != null && mainWindow != null)
                    {
                        var membresGroup = AssociationGroupage.GetElementsDuGroupe(groupeId);
                        mainWindow.NettoyerSelectionPourCollage();
                        mainWindow.AjouterElementsSelectionnes(membresGroup);
                        mainWindow.RecreerMultiSelectionPourCollage(dansCanvas);
                        e.Handled = true;
                        return;
                    }
                }

                // Any edit open on another grid is committed before this grid is selected.
                if (ElementEnEdition != null && ElementEnEdition.GridParent != grid)
                {
                    FermerEditionGlobale();
                }

                var mainWin = Application.Current.MainWindow as W_Principal;
                // After the commit above, ElementEnEdition is null unless this grid is the one
                // being edited, and in that case selection is left alone.
                if (mainWin != null && grid != mainWin.gridFocus && ElementEnEdition == null)
                {
                    grid.Focus();
                    Keyboard.Focus(grid);

                    mainWin.NettoyerSelectionPourCollage();

                    // Appel pour la création du cadre des grid
                    getCreerLeCadre(grid);

                    // Ouvre le panneau Modifications
                    mainWin.getOpenModification(grid);
                }

                // Text editing needs a sibling TextBox that is not tied to a date association;
                // otherwise the click ends here, after the selection.
                var sibling = Element_Texte.FindSiblingTextBox(grid);
                if (sibling == null || AssociationDate.FindAssociation(sibling) != null) return;

                var elem = ElementTexteEnregistre.TrouverDepuisTextBox(sibling);
                // A triple click also has a ClickCount of at least 2 and acts like a double click.
                if (e.ClickCount >= 2)
                {
                    e.Handled = true;
                    _bloquerDragSelection = true;
                    if (elem != null)
                    {
                        grid.Cursor = Cursors.IBeam;

                        // A new edit starts only for a different element; a further double click
                        // inside the open edit just selects all again.
                        if (ElementEnEdition != elem)
                        {
                            // Prendre uniquement l'état du cibleTexte mémorisé visuel sur le canevas avant l'édition locale
                            TexteAvantEdition = elem.InputTexte.Text;

                            UndoTexteLocal.Clear();
                            RedoTexteLocal.Clear();
                            // This first entry is the floor of the local history, and Ctrl+Z never
                            // pops it because it needs more than one entry.
                            UndoTexteLocal.Push((TexteAvantEdition, elem.IndexCurseur, elem.IndexCurseur));

                            ElementEnEdition = elem;
                            grid.Focus();
                            Keyboard.Focus(grid);
                            _caretTimer.Start();
                            _caretVisible = true;
                            elem.Curseur.Visibility = Visibility.Visible;

                            // The resize and rotate handles are removed while the text is edited.
                            remove_thumb.RemoveAllThumbs(grid);
                        }

                        string currentText = elem.InputTexte.Text;
                        // Anchor at 0 and caret at the end select everything; for "ABC" the caret
                        // goes to 3 and the range 0 to 3 is selected.
                        AncreSelection = 0;
                        elem.IndexCurseur = currentText.Length;
                        elem.InputTexte.SelectAll();
                        Element_Texte.MettreAJourGeometrie(elem.InputTexte, elem.PathVectoriel);
                    }
                }
                else if (ElementEnEdition != null && ElementEnEdition.GridParent == grid)
                {
                    e.Handled = true;
                    _bloquerDragSelection = false;
                    grid.Focus();
                    Keyboard.Focus(grid);
                    bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    UpdateCaretPosition(grid, e.GetPosition(grid), elem, isShift);
                }
            }
        }

        /// <summary>
        /// Turns a point in grid coordinates into the nearest caret slot of the element. The path's
        /// render transform and its geometry transform are undone first, so the point is in the
        /// same space as PositionsCurseur. Without Shift the caret and anchor both move; with Shift
        /// the range between the anchor and the new caret is selected.
        /// </summary>
        private void UpdateCaretPosition(Grid grid, Point clickPos, ElementTexteEnregistre elem, bool isShiftSelect = false)
        {
            if (elem == null || elem.PositionsCurseur.Length == 0) return;

            // Prendre en compte la transformation du chemin lui-même s'il en possède une (PathTransform)
            System.Windows.Shapes.Path pathElement = Element_Texte.FindSiblingPath(grid);
            if (pathElement != null)
            {
                // Inverser la transformation du chemin (RenderTransform) si présente
                if (pathElement.RenderTransform != null && pathElement.RenderTransform != System.Windows.Media.Transform.Identity)
                {
                    // The origin is computed from the declared size, or the actual size when none
                    // is set; a size of 0 falls back to the geometry bounds.
                    double w = double.IsNaN(grid.Width) ? grid.ActualWidth : grid.Width;
                    double h = double.IsNaN(grid.Height) ? grid.ActualHeight : grid.Height;
                    if (w == 0) w = pathElement.Data?.Bounds.Width ?? 0;
                    if (h == 0) h = pathElement.Data?.Bounds.Height ?? 0;

                    // RenderTransformOrigin is relative, so a 200 by 50 grid with origin (0.5,
                    // 0.5) turns about the point (100, 25).
                    Point originPoint = new Point(w * pathElement.RenderTransformOrigin.X, h * pathElement.RenderTransformOrigin.Y);

                    // WPF applies a render transform about its origin: move the origin to 0, apply
                    // the transform, move back. Inverting that chain maps the screen click back
                    // into the untransformed path space.
                    var transformGroup = new System.Windows.Media.TransformGroup();
                    transformGroup.Children.Add(new System.Windows.Media.TranslateTransform(-originPoint.X, -originPoint.Y));
                    transformGroup.Children.Add(pathElement.RenderTransform);
                    transformGroup.Children.Add(new System.Windows.Media.TranslateTransform(originPoint.X, originPoint.Y));

                    var generalTransform = transformGroup.Inverse;
                    // Inverse is null when the transform cannot be inverted, for example a scale
                    // of 0, and the click point is then left unchanged.
                    if (generalTransform != null) clickPos = generalTransform.Transform(clickPos);
                }

                // Inverser la transformation de la géométrie du chemin (Data.Transform).
                if (pathElement.Data != null && pathElement.Data.Transform != null)
                {
                    // The geometry's own transform is undone after the render transform, in the
                    // reverse order of how they were applied.
                    var pathInvTransform = pathElement.Data.Transform.Inverse;
                    if (pathInvTransform != null) clickPos = pathInvTransform.Transform(clickPos);
                }
            }

            double bestDistance = double.MaxValue;
            int bestIndex = 0;
            for (int i = 0; i < elem.PositionsCurseur.Length; i++)
            {
                Point p = elem.PositionsCurseur[i];
                // On introduit le facteur vertical pour bien isoler les lignes lors des calculs.
                double d = Math.Abs(p.Y + elem.HauteurLigne / 2 - clickPos.Y) * 1000 + Math.Abs(p.X - clickPos.X);
                // A strict comparison keeps the first slot on ties, so the lowest index wins.
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestIndex = i;
                }
            }

            if (isShiftSelect)
            {
                // The anchor is kept if it already exists; otherwise the caret before this click
                // becomes the anchor.
                if (AncreSelection == -1) AncreSelection = elem.IndexCurseur;
                elem.IndexCurseur = bestIndex;

                // Start and length work in either direction: anchor 6 with caret 2 gives Select(2,
                // 4), as does anchor 2 with caret 6.
                int start = Math.Min(AncreSelection, elem.IndexCurseur);
                int len = Math.Abs(AncreSelection - elem.IndexCurseur);
                elem.InputTexte.Select(start, len);
            }
            else
            {
                // A plain click resets the anchor to the new caret so that a following Shift click
                // extends from here.
                AncreSelection = bestIndex;
                elem.IndexCurseur = bestIndex;
                elem.InputTexte.Select(bestIndex, 0);
            }

            Element_Texte.MettreAJourGeometrie(elem.InputTexte, elem.PathVectoriel);
        }

        /// <summary>
        /// Starts a move for a press on the grid body. A press on a thumb, a press on the grid
        /// being edited, pan mode or a missing Princ_ModifPositions right leaves it alone. The
        /// mouse is captured so move and release events keep reaching this grid outside its bounds.
        /// MouseDown is raised for any mouse button.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (fenetrePrincipale != null && fenetrePrincipale.isDragModeActive) return;
            if (!UtilisateurManager.PeutFaire("Princ_ModifPositions"))
                return;

            // Ne pas démarrer un drag si on a cliqué sur un Thumb (poignée de redimensionnement/rotation)
            if (e.OriginalSource is Thumb) return;

            // Pas de déplacement pendant l'édition du texte de cette grid
            if (ElementEnEdition != null && ElementEnEdition.GridParent == sender)
            {
                return;
            }

            draggedElement = sender as FrameworkElement;
            if (draggedElement != null)
            {
                if (fenetrePrincipale == null) return;

                draggedElement.Cursor = Cursors.Hand;
                draggedElement.CaptureMouse();

                if (sender is Grid dragGrid)
                {
                    Canvas canvasParent = utils.FindParentCanvas(dragGrid);
                    Point mousePosition = e.GetPosition(canvasParent);

                    if (canvasParent != null)
                    {
                        // The starting canvas is kept so that Grid_MouseUp can tell when the grid
                        // ended on a different one.
                        canvasDepart = canvasParent;
                    }


                    leftDepart = Canvas.GetLeft(dragGrid);
                    topDepart = Canvas.GetTop(dragGrid);
                    // A grid with no Left or Top set counts as being at 0.
                    if (double.IsNaN(leftDepart)) leftDepart = 0;
                    if (double.IsNaN(topDepart)) topDepart = 0;
                    leftFin = leftDepart;
                    topFin = topDepart;
                    // The pointer's offset inside the grid keeps the grid from jumping to the
                    // pointer. A grid at (100, 40) grabbed at (130, 55) gives an offset of (30,
                    // 15).
                    mouseOffset = new Point(mousePosition.X - leftDepart, mousePosition.Y - topDepart);

                    // The machining preview of this canvas is suspended during the drag;
                    // Grid_MouseUp calls ActualiserApercuUsinage(true) when the drag ends.
                    Controleur.GenerateursCNC.ApercuUsinageManager.SuspendreApercu(canvasParent);

                    fenetrePrincipale.isDraggingMove = true;
                    isDraggingMove = true;
                }
            }
        }

        /// <summary>
        /// While editing, a pressed button extends the text selection. Otherwise it moves the
        /// dragged grid, may move it into another program canvas found under the pointer, shows its
        /// anchor coordinates and redraws text outlines that follow it.
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (fenetrePrincipale != null && fenetrePrincipale.isDragModeActive) return;

            // The direct cast holds because AttachGridEvents is only ever called with Grids.
            var grid = (Grid)sender;

            // Sélection par drag en édition
            if (ElementEnEdition != null && ElementEnEdition.GridParent == grid && e.LeftButton == MouseButtonState.Pressed)
            {
                // Right after a double click the select-all is kept, so the selection drag waits
                // for the next single click.
                if (_bloquerDragSelection) return;

                Point pos = e.GetPosition(grid);
                UpdateCaretPosition(grid, pos, ElementEnEdition, true);
                return;
            }

            // Un élément verrouillé via AssociationBloquage ne peut plus être déplacé.
            if (AssociationBloquage.FindAssociationByBloquage(grid) != null) return;
            if (isDraggingMove && draggedElement != null)
            {
                if (fenetrePrincipale == null) return;

                // Dragging into another canvas is allowed only when the active machine is
                // identified as the StampElec_970 model.
                bool estStampElec970 = false;
                if (fenetrePrincipale.ActiveMachine != null && MachineFactory.IdentifierModele(fenetrePrincipale.ActiveMachine.Nom) == ModeleInterne.StampElec_970)
                {
                    estStampElec970 = true;
                }

                var oldCanvasParent = utils.FindParentCanvas(draggedElement);

                // Drag & drop entre Canvases (Uniquement pour les Trufeux)
                if (oldCanvasParent != null)
                {
                    // When the source canvas sits in a Grid inside a StackPanel, that Grid gets
                    // z-index 999 and its siblings 0, so the dragged element draws above the other
                    // panels; the reset is skipped when it is already at 999.
                    var oldGridParent = utils.FindParent<Grid>(oldCanvasParent);
                    if (oldGridParent != null && oldGridParent.Parent is StackPanel oldPanel)
                    {
                        if (Panel.GetZIndex(oldGridParent) != 999)
                        {
                            foreach (UIElement child in oldPanel.Children)
                            {
                                Panel.SetZIndex(child, 0);
                            }
                            Panel.SetZIndex(oldGridParent, 999);
                        }
                    }
                }

                // The hit test runs in gr_Principal coordinates so it can find program canvases
                // anywhere in the window.
                Point posInRootCanvas = e.GetPosition(fenetrePrincipale.gr_Principal);

                Canvas canvasCible = null;
                VisualTreeHelper.HitTest(fenetrePrincipale.gr_Principal,
                    (DependencyObject target) =>
                    {
                        // Ignorer l'élément qu'on est en train de tirer
                        if (target == draggedElement) return HitTestFilterBehavior.ContinueSkipSelfAndChildren;

                        // Ignorer les éléments cachés ou désactivés (ex: canvas hors-page)
                        if (target is UIElement uiElem)
                        {
                            // Hidden or disabled elements and their subtrees are not considered as
                            // drop targets.
                            if (!uiElem.IsVisible || !uiElem.IsEnabled) return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
                        }

                        return HitTestFilterBehavior.Continue;
                    },
                    (HitTestResult result) =>
                    {
                        // Remonter l'arbre visuel depuis l'élément touché pour trouver un canvas de programme
                        DependencyObject current = result.VisualHit;
                        // Results arrive from the topmost visual down. From each hit the code
                        // walks up the tree, and the first visible, enabled cv_Prog canvas, or the
                        // canvas inside a visible br_Prog border, ends the test.
                        while (current != null)
                        {
                            // Cas 1 : c'est directement un Canvas de programme natif
                            if (current is Canvas canvasElem
                                && canvasElem.Name?.StartsWith("cv_Prog") == true
                                && canvasElem.IsVisible
                                && canvasElem.IsEnabled)
                            {
                                canvasCible = canvasElem;
                                return HitTestResultBehavior.Stop;
                            }

                            // Cas 2 : Border stylisé contenant un Canvas de programme (emplacement vide coloré)
                            if (current is Border borderElem
                                && borderElem.Name?.StartsWith("br_Prog") == true
                                && borderElem.IsVisible)
                            {
                                if (borderElem.Child is Canvas canvasDansBorder
                                    && canvasDansBorder.IsVisible
                                    && canvasDansBorder.IsEnabled)
                                {
                                    canvasCible = canvasDansBorder;
                                    return HitTestResultBehavior.Stop;
                                }
                            }

                            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                        }

                        return HitTestResultBehavior.Continue;
                    },
                    new PointHitTestParameters(posInRootCanvas)
                );

                // The grid moves into another canvas only when a target was found, it differs from
                // the current parent, and the machine is a StampElec_970.
                if (canvasCible != null && oldCanvasParent != null && canvasCible != oldCanvasParent && estStampElec970)
                {
                    fenetrePrincipale.ChangerPannelActif(canvasCible);
                    // The grid's top-left corner is read in gr_Principal coordinates before it
                    // leaves its canvas and is mapped into the target canvas afterwards, so it
                    // does not jump on screen.
                    var startPosInRoot = draggedElement.TransformToAncestor(fenetrePrincipale.gr_Principal).Transform(new Point(0, 0));
                    oldCanvasParent.Children.Remove(draggedElement);
                    canvasCible.Children.Add(draggedElement);
                    // Removing the grid from its canvas drops the mouse capture, so layout is
                    // updated and the capture taken again to keep the drag going.
                    draggedElement.UpdateLayout();
                    draggedElement.CaptureMouse();

                    var newPosInNewCanvas = fenetrePrincipale.gr_Principal.TransformToDescendant(canvasCible).Transform(startPosInRoot);
                    Canvas.SetLeft(draggedElement, newPosInNewCanvas.X);
                    Canvas.SetTop(draggedElement, newPosInNewCanvas.Y);

                    Point movePos = e.GetPosition(canvasCible);
                    // The offset is measured again against the new canvas, because the old one no
                    // longer applies there.
                    mouseOffset = new Point(movePos.X - newPosInNewCanvas.X, movePos.Y - newPosInNewCanvas.Y);
                }

                // Déplacement classique dans le Canvas courant
                Canvas currentCanvasParent = utils.FindParentCanvas(draggedElement);
                if (currentCanvasParent != null)
                {
                    Point mousePosition = e.GetPosition(currentCanvasParent);
                    // The new corner is pointer minus offset: with an offset of (30, 15) and the
                    // pointer at (200, 90), the grid goes to (170, 75).
                    double newLeft = mousePosition.X - mouseOffset.X;
                    double newTop = mousePosition.Y - mouseOffset.Y;

                    // These values become the end position written to the undo step in
                    // Grid_MouseUp.
                    topFin = newTop;
                    leftFin = newLeft;

                    Canvas.SetLeft(draggedElement, newLeft);
                    Canvas.SetTop(draggedElement, newTop);

                    // Afficher les coordonnées du point d'ancrage sélectionné (haut-gauche par défaut)
                    if (fenetrePrincipale != null)
                    {
                        Point anchor = fenetrePrincipale.ObtenirCoordonneesAncrage((Grid)draggedElement, newLeft, newTop);
                        // Coordinates are shown in user units with at most two decimals and a dot
                        // separator, so 12.345 shows as "12.35" and 12 as "12".
                        fenetrePrincipale.tb_Position_X.Text = utils.convertirPxAuFormatUtilisateur(anchor.X).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        fenetrePrincipale.tb_Position_Y.Text = utils.convertirPxAuFormatUtilisateur(anchor.Y).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // Faire suivre les éléments limités en caractères de la multi-sélection en temps réel (bords verts)
                    if (fenetrePrincipale != null && fenetrePrincipale.elementsSelectionnes.Count > 0 && fenetrePrincipale.gridSelectionTemp != null)
                    {
                        foreach (var el in fenetrePrincipale.elementsSelectionnes)
                        {
                            if (el is Grid childGrid && AssociationLimiteTexte.FindAssociation(childGrid) != null)
                            {
                                var tb = Element_Texte.FindSiblingTextBox(childGrid);
                                var pathObj = Element_Texte.FindSiblingPath(childGrid);
                                if (tb != null && pathObj != null)
                                {
                                    Element_Texte.MettreAJourGeometrie(tb, pathObj);
                                }
                            }
                        }
                    }

                    // Faire suivre l'élément individuel si limité en caractères (redessine les bords verts)
                    if (AssociationLimiteTexte.FindAssociation(grid) != null)
                    {
                        if (draggedElement is Grid draggedGrid2)
                        {
                            var tb2 = Element_Texte.FindSiblingTextBox(draggedGrid2);
                            var pathObj2 = Element_Texte.FindSiblingPath(draggedGrid2);
                            if (tb2 != null && pathObj2 != null)
                            {
                                Element_Texte.MettreAJourGeometrie(tb2, pathObj2);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends a move: releases the capture, clears the drag flags, resumes the preview and resets
        /// the cursor. If the position or the canvas changed, one undo step is recorded that moves
        /// the grid between start and end, including a change of canvas.
        /// </summary>
        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isDraggingMove && draggedElement != null)
            {
                isDraggingMove = false;
                draggedElement.ReleaseMouseCapture();
                draggedElement = null;

                if (fenetrePrincipale == null) return;

                // Le drag est terminé
                fenetrePrincipale.isDraggingMove = false;

                // Relance l'aperçu d'usinage après le drag
                fenetrePrincipale.ActualiserApercuUsinage(true);

                if (sender is Grid grid)
                {
                    grid.Cursor = Cursors.Arrow; // Afin de gérer le cas ou l'on switch de panel
                    grid.CacheMode = null; // On nettoie le cache de l'élément afin de pas ralentir le déplacement

                    var newCanvasParent = utils.FindParentCanvas(grid); // Nouveau parent potentiel d'où sera élémiment actuel
                    // The field values are copied into locals because the undo lambdas capture
                    // them and the fields are overwritten by the next drag.
                    var startLeft = leftDepart;
                    var startTop = topDepart;
                    var endLeft = leftFin;
                    var endTop = topFin;
                    var startCanvas = canvasDepart;
                    var endCanvas = newCanvasParent;

                    // A click without movement leaves no undo entry.
                    if (startLeft != endLeft || startTop != endTop || startCanvas != endCanvas)
                    {
                        var dx = endLeft - startLeft;
                        var dy = endTop - startTop;

                        // Cas particulier du Multi-élément (une seule step du Ctrl+Z pour tout annuler en un seul appel !)
                        if (grid.Name == "gridTempSelect")
                        {
                            var elementsBouges = grid.Children.OfType<FrameworkElement>()
                                .Where(el => el.Name != "br_Contour" && !(el is Thumb)).ToList();

                            Controle_Z_Y.Instance.ExecuteAction(
                                () =>
                                {
                                    if (grid.Parent != null)
                                    {
                                        if (grid.Parent is Canvas originCanvas && originCanvas != endCanvas && endCanvas != null)
                                        {
                                            originCanvas.Children.Remove(grid);
                                            endCanvas.Children.Add(grid);
                                        }
                                        Canvas.SetLeft(grid, endLeft);
                                        Canvas.SetTop(grid, endTop);
                                    }
                                    else
                                    {
                                        foreach (FrameworkElement el in elementsBouges)
                                        {
                                            // A child with no Left or Top counts as 0; for example
                                            // dx 20 takes a child at Left 30 to 50 on redo and
                                            // back to 30 on undo.
                                            Canvas.SetLeft(el, (double.IsNaN(Canvas.GetLeft(el)) ? 0 : Canvas.GetLeft(el)) + dx);
                                            Canvas.SetTop(el, (double.IsNaN(Canvas.GetTop(el)) ? 0 : Canvas.GetTop(el)) + dy);
                                        }
                                    }
                                },
                                () =>
                                {
                                    if (grid.Parent != null)
                                    {
                                        if (grid.Parent is Canvas originCanvas && originCanvas != startCanvas && startCanvas != null)
                                        {
                                            originCanvas.Children.Remove(grid);
                                            startCanvas.Children.Add(grid);
                                        }
                                        Canvas.SetLeft(grid, startLeft);
                                        Canvas.SetTop(grid, startTop);
                                    }
                                    else
                                    {
                                        foreach (FrameworkElement el in elementsBouges)
                                        {
                                            Canvas.SetLeft(el, (double.IsNaN(Canvas.GetLeft(el)) ? 0 : Canvas.GetLeft(el)) - dx);
                                            Canvas.SetTop(el, (double.IsNaN(Canvas.GetTop(el)) ? 0 : Canvas.GetTop(el)) - dy);
                                        }
                                    }
                                },
                                "Grid_MouseUp"
                            );
                        }
                        else
                        {
                            // Déplacement du Canvas classique (le grid) qui traîne les enfants avec lui
                            Controle_Z_Y.Instance.ExecuteAction(
                                () =>
                                {
                                    // Redo moves the grid back into the end canvas if it is
                                    // elsewhere, then sets the end position; undo does the same
                                    // with the start canvas and position.
                                    if (grid.Parent is Canvas originCanvas && originCanvas != endCanvas && endCanvas != null)
                                    {
                                        originCanvas.Children.Remove(grid);
                                        endCanvas.Children.Add(grid);
                                    }
                                    Canvas.SetLeft(grid, endLeft);
                                    Canvas.SetTop(grid, endTop);
                                },
                                () =>
                                {
                                    if (grid.Parent is Canvas originCanvas && originCanvas != startCanvas && startCanvas != null)
                                    {
                                        originCanvas.Children.Remove(grid);
                                        startCanvas.Children.Add(grid);
                                    }
                                    Canvas.SetLeft(grid, startLeft);
                                    Canvas.SetTop(grid, startTop);
                                },
                                "Grid_MouseUp"
                            );
                        }

                        // Toujours relancer l'aperçu d'usinage une seule fois à la fin du drag
                        fenetrePrincipale.ActualiserApercuUsinage();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the grid's bounds in canvas coordinates, transforms included; for a rotated grid
        /// this is the axis-aligned box around the rotated shape. TransformToAncestor throws if the
        /// grid is not inside this canvas.
        /// </summary>
        private Rect ObtenirBoiteVisuelle(Canvas canvas, Grid grid)
        {
            return grid.TransformToAncestor(canvas).TransformBounds(new Rect(0, 0, grid.ActualWidth, grid.ActualHeight));
        }

        /// <summary>
        /// Moves the grid so that its visual box starts at x 0. A grid at Left 50 whose rotated box
        /// starts at 45 goes to Left 5.
        /// </summary>
        public void getAlignerAGauche(Canvas canvas, Grid grid)
        {
            Rect visual = ObtenirBoiteVisuelle(canvas, grid);
            double left = double.IsNaN(Canvas.GetLeft(grid)) ? 0 : Canvas.GetLeft(grid);
            Canvas.SetLeft(grid, left - visual.Left);
        }

        /// <summary>
        /// Aligns the right edge of the visual box with the canvas width: canvas width 500, box
        /// right 430 and Left 300 give Left 370.
        /// </summary>
        public void getAlignerADroite(Canvas canvas, Grid grid)
        {
            Rect visual = ObtenirBoiteVisuelle(canvas, grid);
            double left = double.IsNaN(Canvas.GetLeft(grid)) ? 0 : Canvas.GetLeft(grid);
            double shift = canvas.ActualWidth - visual.Right;
            Canvas.SetLeft(grid, left + shift);
        }

        /// <summary>
        /// Centres the box horizontally: on a 500 wide canvas a box from 100 to 200 has centre 150
        /// and moves right by 100.
        /// </summary>
        public void getAlignerAuCentreHorisontalement(Canvas canvas, Grid grid)
        {
            Rect visual = ObtenirBoiteVisuelle(canvas, grid);
            double left = double.IsNaN(Canvas.GetLeft(grid)) ? 0 : Canvas.GetLeft(grid);
            double center = visual.Left + visual.Width / 2;
            double shift = canvas.ActualWidth / 2 - center;
            Canvas.SetLeft(grid, left + shift);
        }

        /// <summary>
        /// Vertical counterpart of left alignment: the top of the visual box goes to y 0.
        /// </summary>
        public void getAlignerAuTop(Canvas canvas, Grid grid)
        {
            Rect visual = ObtenirBoiteVisuelle(canvas, grid);
            double top = double.IsNaN(Canvas.GetTop(grid)) ? 0 : Canvas.GetTop(grid);
            Canvas.SetTop(grid, top - visual.Top);
        }

        /// <summary>
        /// Aligns the bottom of the box with the canvas height.
        /// </summary>
        public void getAlignerEnBas(Canvas canvas, Grid grid)
        {
            Rect visual = ObtenirBoiteVisuelle(canvas, grid);
            double top = double.IsNaN(Canvas.GetTop(grid)) ? 0 : Canvas.GetTop(grid);
            double shift = canvas.ActualHeight - visual.Bottom;
            Canvas.SetTop(grid, top + shift);
        }

        /// <summary>
        /// Centres the box vertically around half the canvas height.
        /// </summary>
        public void getAlignerAuCentreVerticalement(Canvas canvas, Grid grid)
        {
            Rect visual = ObtenirBoiteVisuelle(canvas, grid);
            double top = double.IsNaN(Canvas.GetTop(grid)) ? 0 : Canvas.GetTop(grid);
            double center = visual.Top + visual.Height / 2;
            double shift = canvas.ActualHeight / 2 - center;
            Canvas.SetTop(grid, top + shift);
        }

        /// <summary>
        /// Raises the z-index by one with no upper bound; the element passes only siblings whose
        /// index it now exceeds.
        /// </summary>
        public void MonterZIndex(FrameworkElement element)
        {
            // Récupérer le Z-Index actuel et l'incrémenter
            int currentZIndex = Panel.GetZIndex(element);

            // Appliquer le nouveau Z-Index à l'élément
            Panel.SetZIndex(element, currentZIndex + 1);
        }

        /// <summary>
        /// Lowers the z-index by one; the value can go negative.
        /// </summary>
        public void DescendreZIndex(FrameworkElement element)
        {
            // Récupérer le Z-Index actuel et le décrémenter
            int currentZIndex = Panel.GetZIndex(element);

            // Appliquer le nouveau Z-Index à l'élément
            Panel.SetZIndex(element, currentZIndex - 1);
        }

        /// <summary>
        /// Gives the element the highest z-index found among its canvas's children. When another
        /// child already has that value, the two are ordered by their position in Children.
        /// </summary>
        public void MonterToutHautZIndex(FrameworkElement element)
        {
            if (element == null) return;

            var canvas = utils.FindParentCanvas(element);
            if (canvas == null) return;

            // Trouver le z-index le plus élevé parmi les enfants
            int maxZ = utils.GetRetournerLaHauteurLaPlusHaute(canvas);

            // Appliquer à l'élément sélectionné
            Panel.SetZIndex(element, maxZ);
        }

        /// <summary>
        /// Gives the element the lowest z-index found among its canvas's children, with the same
        /// tie rule.
        /// </summary>
        public void DescendreToutEnBasZIndex(FrameworkElement element)
        {
            if (element == null) return;

            var canvas = utils.FindParentCanvas(element);
            if (canvas == null) return;

            // Trouver le z-index le plus bas parmi les enfants
            int minZ = utils.getRetournerLaHauteurLaPlusBasse(canvas);

            // Appliquer à l'élément sélectionné
            Panel.SetZIndex(element, minZ);
        }

        /// <summary>
        /// Deletes the grid and its associations as one undo step. For a multi-selection, the
        /// selection and start positions are copied first so undo can restore them.
        /// </summary>
        public void getSupProprementElement(Grid grid)
        {
            if (grid == null) return;

            // Vérifier si un element texte appartient à cette grid
            var elementTexte = ElementTexteEnregistre.TousLesElements.FirstOrDefault(e => e.GridParent == grid);

            // Détecter si c'est un groupe de multi-sélection
            var mainWindow = Application.Current.MainWindow as W_Principal;
            // The temporary multi-selection grid is recognized by its name.
            bool isMultiSelection = (grid.Name == "gridTempSelect") && mainWindow != null;
            List<FrameworkElement> elementsSauvegardes = new List<FrameworkElement>();
            Dictionary<FrameworkElement, Point> startPositionsSauvegardes = new Dictionary<FrameworkElement, Point>();

            if (isMultiSelection && mainWindow != null)
            {
                // Copies are taken because redo clears the live selection collections and undo
                // must rebuild them.
                elementsSauvegardes = mainWindow.elementsSelectionnes.ToList();
                startPositionsSauvegardes = mainWindow.startPositions.ToDictionary(entry => entry.Key, entry => entry.Value);
            }

            // The association lists a deletion takes from. Redo notes what it removed from each,
            // and undo puts those same objects back.
            System.Collections.IList[] ListesAssociations() => new System.Collections.IList[]
            {
                AssociationBloquage.AssociationsBloquageElem, AssociationLimiteTexte.AssociationsLimite, AssociationCoupe.AssociationsCoupe,
                AssociationDate.AssociationsByDate, AssociationManagerCode.AssociationsCode, AssociationManagerRfid.AssociationsRfid,
                AssociationManager.AssociationByCSVColonne, AssociationManager.AssociationsByDateVariable, AssociationManager.AssociationByListeDirecte,
                AssociationManager.AssociationsBySerie, AssociationManager.AssociationsByScan, AssociationManager.AssociationsByNumero,
                AssociationManager.AssociationsByRS232, AssociationManager.AssociationByFixe, AssociationManager.AssociationElements,
                AssociationManager.AssociationsByEthernet
            };
            // Filled by each redo and read by the next undo; each entry names a list by its index
            // in the array and the object removed from it.
            var associationsRetirees = new List<(int Liste, object Association)>();

            // With no parent canvas nothing is deleted and no undo step is recorded.
            var parent = utils.FindParentCanvas(grid);
            if (parent != null)
            {
                Controle_Z_Y.Instance.ExecuteAction(
                    () => // REDO : Supprimer l'élément de l'UI et de la mémoire
                    {
                        parent.Children.Remove(grid);
                        if (elementTexte != null) ElementTexteEnregistre.TousLesElements.Remove(elementTexte);

                        var listes = ListesAssociations();
                        // Each list is snapshotted before the clear and compared with its contents
                        // afterwards. If a list held a, b and c and the clear removed b, the pair
                        // (i, b) is recorded. Except compares by default equality and returns
                        // distinct items.
                        var avant = listes.Select(liste => liste.Cast<object>().ToList()).ToList();
                        foreach (var child in grid.Children)
                        {
                            AssociationManager.getClearLesVariableUnElement(child as FrameworkElement, grid);
                        }
                        // Recomputed on every redo, so redo after undo records the removals again.
                        associationsRetirees = avant.SelectMany((liste, i) => liste.Except(listes[i].Cast<object>()).Select(association => (i, association))).ToList();

                        if (mainWindow != null)
                        {
                            if (isMultiSelection)
                            {
                                mainWindow.elementsSelectionnes.Clear();
                                mainWindow.gridSelectionTemp = null;
                            }

                            // A deleted focused grid loses the focus and closes the modification
                            // panel.
                            if (mainWindow.gridFocus == grid)
                            {
                                mainWindow.gridFocus = null;
                                mainWindow.getCloseModification();
                            }
                        }
                    },
                    () => // UNDO : Recréer l'élément sur le canvas et le restaurer en mémoire
                    {
                        if (mainWindow != null)
                        {
                            mainWindow.NettoyerSelectionPourCollage();
                        }

                        // Undo appends the grid to the same canvas; ordering by z-index is kept,
                        // but among equal z-indexes it now comes last.
                        parent.Children.Add(grid);
                        var listes = ListesAssociations();
                        // Restored associations are appended to the end of their lists, not put
                        // back at their old places.
                        foreach (var (liste, association) in associationsRetirees) listes[liste].Add(association);
                        if (elementTexte != null && !ElementTexteEnregistre.TousLesElements.Contains(elementTexte))
                        {
                            ElementTexteEnregistre.TousLesElements.Add(elementTexte);
                        }

                        if (mainWindow != null)
                        {
                            if (isMultiSelection)
                            {
                                mainWindow.elementsSelectionnes = elementsSauvegardes.ToList();
                                mainWindow.startPositions = startPositionsSauvegardes.ToDictionary(entry => entry.Key, entry => entry.Value);
                                mainWindow.gridSelectionTemp = grid;
                            }

                            // After undo the restored grid is focused and its panel is opened
                            // again.
                            mainWindow.gridFocus = grid;
                            mainWindow.getOpenModification(grid);
                        }
                    },
                    "getSupProprementElement"
                );
            }
        }

        /// <summary>
        /// Pushes the current text onto the local history unless it matches the top entry, and
        /// clears redo when it pushes. Typing "a" into "" after the base entry ("", 0, 0) pushes
        /// ("a", 0, 1).
        /// </summary>
        private void EnregistrerFrappeLocale(int curseurAvant)
        {
            if (ElementEnEdition != null)
            {
                string textApres = ElementEnEdition.InputTexte.Text;
                int curseurApres = ElementEnEdition.IndexCurseur;
                if (UndoTexteLocal.Count == 0 || UndoTexteLocal.Peek().Texte != textApres)
                {
                    UndoTexteLocal.Push((textApres, curseurAvant, curseurApres));
                    RedoTexteLocal.Clear();
                }
            }
        }

        /// <summary>
        /// Handles caret moves, deletions, Enter, Space and Ctrl shortcuts for the grid being
        /// edited. Keys it does not handle are left unhandled so printable characters arrive
        /// through Grid_TextInput.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ElementEnEdition == null || ElementEnEdition.GridParent != sender) return;

            string text = ElementEnEdition.InputTexte.Text;
            int curseurAvant = ElementEnEdition.IndexCurseur;
            // When a selection exists its start is stored as the "caret before" of the local undo
            // entry, so undo puts the caret where the replaced text began.
            int selectionEnCours = ElementEnEdition.InputTexte.SelectionLength > 0 ? ElementEnEdition.InputTexte.SelectionStart : curseurAvant;
            bool modificationEffectuee = true;
            string texteAvant = text;

            // Touches système non gérées dans TextInput : à laisser passer telles quelles
            // (réinitialisation de l'ancre sinon, pour appliquer Shift correctement au prochain mouvement)
            bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // Shift sets the anchor once, at the caret before the key; releasing Shift clears it,
            // so the next Shift move starts a new range.
            if (isShift && AncreSelection == -1)
            {
                AncreSelection = curseurAvant;
            }
            else if (!isShift)
            {
                AncreSelection = -1;
            }

            // Ctrl keys not listed here fall through to the key handling below, so Ctrl+Left moves
            // one character like Left.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (e.Key == Key.A) // Ctrl + A (Sélectionner tout)
                {
                    AncreSelection = 0;
                    ElementEnEdition.IndexCurseur = text.Length;
                    ElementEnEdition.InputTexte.SelectAll();
                    Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);

                    _caretVisible = true;
                    ElementEnEdition.Curseur.Opacity = 1;
                    ElementEnEdition.Curseur.Visibility = Visibility.Visible;
                    _caretTimer.Stop(); _caretTimer.Start();
                    e.Handled = true; return;
                }
                else if (e.Key == Key.C) // Ctrl + C (Copier)
                {
                    ElementEnEdition.InputTexte.Copy();
                    e.Handled = true; return;
                }
                else if (e.Key == Key.X) // Ctrl + X (Couper)
                {
                    // After a cut the caret is placed at the start of what remains of the
                    // selection, and the change is recorded locally.
                    ElementEnEdition.InputTexte.Cut();
                    ElementEnEdition.IndexCurseur = ElementEnEdition.InputTexte.SelectionStart;
                    AncreSelection = -1;
                    Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);
                    EnregistrerFrappeLocale(selectionEnCours);

                    _caretVisible = true;
                    ElementEnEdition.Curseur.Opacity = 1;
                    ElementEnEdition.Curseur.Visibility = Visibility.Visible;
                    _caretTimer.Stop(); _caretTimer.Start();
                    e.Handled = true; return;
                }
                else if (e.Key == Key.V) // Ctrl + V (Coller)
                {
                    // The pasted text goes through the TextBox, and the caret is then taken from
                    // its selection start.
                    ElementEnEdition.InputTexte.Paste();
                    ElementEnEdition.IndexCurseur = ElementEnEdition.InputTexte.SelectionStart;
                    AncreSelection = -1;
                    Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);
                    EnregistrerFrappeLocale(selectionEnCours);

                    _caretVisible = true;
                    ElementEnEdition.Curseur.Opacity = 1;
                    ElementEnEdition.Curseur.Visibility = Visibility.Visible;
                    _caretTimer.Stop(); _caretTimer.Start();
                    e.Handled = true; return;
                }
                else if (e.Key == Key.Z) // Ctrl + Z (Annuler local)
                {
                    // More than one entry is needed so the base entry stays. With [("", 0, 0),
                    // ("a", 0, 1)], Ctrl+Z shows "" with the caret at 0 and moves ("a", 0, 1) onto
                    // redo.
                    if (UndoTexteLocal.Count > 1)
                    {
                        var etatActuel = UndoTexteLocal.Pop();
                        RedoTexteLocal.Push(etatActuel);
                        var etatAvant = UndoTexteLocal.Peek();
                        ElementEnEdition.InputTexte.Text = etatAvant.Texte;
                        ElementEnEdition.IndexCurseur = etatActuel.CurseurAvant;
                        AncreSelection = -1;
                        Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);
                        _caretVisible = true;
                        ElementEnEdition.Curseur.Opacity = 1;
                        ElementEnEdition.Curseur.Visibility = Visibility.Visible;
                        _caretTimer.Stop(); _caretTimer.Start();
                    }
                    e.Handled = true; return;
                }
                else if (e.Key == Key.Y) // Ctrl + Y (Refaire local)
                {
                    if (RedoTexteLocal.Count > 0)
                    {
                        // Redo puts the state back on the undo stack and places the caret at that
                        // state's caret-after position.
                        var etatFutur = RedoTexteLocal.Pop();
                        UndoTexteLocal.Push(etatFutur);
                        ElementEnEdition.InputTexte.Text = etatFutur.Texte;
                        ElementEnEdition.IndexCurseur = etatFutur.CurseurApres;
                        AncreSelection = -1;
                        Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);
                        _caretVisible = true;
                        ElementEnEdition.Curseur.Opacity = 1;
                        ElementEnEdition.Curseur.Visibility = Visibility.Visible;
                        _caretTimer.Stop(); _caretTimer.Start();
                    }
                    e.Handled = true; return;
                }
            }

            if (e.Key == Key.Left) // Flèche Gauche
            {
                // Left and Right move one slot and stop at 0 and at the text length.
                if (curseurAvant > 0) ElementEnEdition.IndexCurseur--;
            }
            else if (e.Key == Key.Right)
            {
                if (curseurAvant < text.Length) ElementEnEdition.IndexCurseur++;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Home || e.Key == Key.End)
            {
                if (e.Key == Key.Home) ElementEnEdition.IndexCurseur = 0;
                else if (e.Key == Key.End) ElementEnEdition.IndexCurseur = text.Length;
                else
                {
                    Point currentPos = ElementEnEdition.PositionsCurseur[curseurAvant];
                    // Up and Down aim one line height above or below the current slot.
                    double targetLineY = e.Key == Key.Up ? currentPos.Y - ElementEnEdition.HauteurLigne : currentPos.Y + ElementEnEdition.HauteurLigne;

                    double bestDist = double.MaxValue;
                    int bestIndex = curseurAvant;

                    for (int i = 0; i < ElementEnEdition.PositionsCurseur.Length; i++)
                    {
                        Point p = ElementEnEdition.PositionsCurseur[i];
                        // Only slots within half a line of the target count; the one nearest in X
                        // wins. With HauteurLigne 20 and the caret at Y 20, Down looks at slots
                        // with Y between 30 and 50. If there are none, the caret stays.
                        if (Math.Abs(p.Y - targetLineY) < ElementEnEdition.HauteurLigne / 2)
                        {
                            double dist = Math.Abs(p.X - currentPos.X);
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                bestIndex = i;
                            }
                        }
                    }
                    ElementEnEdition.IndexCurseur = bestIndex;
                }
            }
            else if (e.Key == Key.Back)
            {
                // With a selection, Backspace removes the selected range; otherwise it removes the
                // character before the caret and moves the caret back, and at index 0 it does
                // nothing.
                if (ElementEnEdition.InputTexte.SelectionLength > 0)
                {
                    int idx = ElementEnEdition.InputTexte.SelectionStart;
                    ElementEnEdition.InputTexte.Text = text.Remove(idx, ElementEnEdition.InputTexte.SelectionLength);
                    ElementEnEdition.IndexCurseur = idx;
                }
                else if (curseurAvant > 0)
                {
                    ElementEnEdition.IndexCurseur--;
                    ElementEnEdition.InputTexte.Text = text.Remove(curseurAvant - 1, 1);
                }
                AncreSelection = -1;
            }
            else if (e.Key == Key.Delete)
            {
                // Delete removes the selection, or the character after the caret, which stays
                // where it is; at the end of the text nothing changes.
                if (ElementEnEdition.InputTexte.SelectionLength > 0)
                {
                    int idx = ElementEnEdition.InputTexte.SelectionStart;
                    ElementEnEdition.InputTexte.Text = text.Remove(idx, ElementEnEdition.InputTexte.SelectionLength);
                    ElementEnEdition.IndexCurseur = idx;
                }
                else if (curseurAvant < text.Length)
                {
                    ElementEnEdition.InputTexte.Text = text.Remove(curseurAvant, 1);
                }
                AncreSelection = -1;
            }
            else if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                // Enter replaces any selection with "\n": "ab" with the caret at 1 becomes "a\nb"
                // with the caret at 2.
                int pos = ElementEnEdition.InputTexte.SelectionLength > 0 ? ElementEnEdition.InputTexte.SelectionStart : curseurAvant;
                if (ElementEnEdition.InputTexte.SelectionLength > 0) text = text.Remove(pos, ElementEnEdition.InputTexte.SelectionLength);
                ElementEnEdition.InputTexte.Text = text.Insert(pos, "\n");
                ElementEnEdition.IndexCurseur = pos + 1;
                AncreSelection = -1;
            }
            else if (e.Key == Key.Space)
            {
                // Space follows the same replace-and-insert path as Enter.
                int pos = ElementEnEdition.InputTexte.SelectionLength > 0 ? ElementEnEdition.InputTexte.SelectionStart : curseurAvant;
                if (ElementEnEdition.InputTexte.SelectionLength > 0) text = text.Remove(pos, ElementEnEdition.InputTexte.SelectionLength);
                ElementEnEdition.InputTexte.Text = text.Insert(pos, " ");
                ElementEnEdition.IndexCurseur = pos + 1;
                AncreSelection = -1;
            }
            else
            {
                // Any other key is left unhandled and passes on to normal input handling.
                modificationEffectuee = false;
            }

            if (modificationEffectuee)
            {
                e.Handled = true;

                // After an editing key the anchor is -1, so the selection collapses to the caret;
                // a Shift arrow key keeps the anchor and selects up to the new caret.
                if (isShift && AncreSelection != -1)
                {
                    int start = Math.Min(AncreSelection, ElementEnEdition.IndexCurseur);
                    int len = Math.Abs(AncreSelection - ElementEnEdition.IndexCurseur);
                    ElementEnEdition.InputTexte.Select(start, len);
                }
                else
                {
                    ElementEnEdition.InputTexte.Select(ElementEnEdition.IndexCurseur, 0);
                }

                Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);
                // Caret moves change no text and add no local undo entry.
                if (ElementEnEdition.InputTexte.Text != texteAvant)
                {
                    EnregistrerFrappeLocale(selectionEnCours);
                }

                // The caret is forced on and the timer restarted, so it does not blink off
                // straight after a keystroke.
                _caretVisible = true;
                ElementEnEdition.Curseur.Opacity = 1;
                ElementEnEdition.Curseur.Visibility = Visibility.Visible;
                _caretTimer.Stop(); _caretTimer.Start();
            }
        }

        /// <summary>
        /// Inserts typed text at the caret or over the selection of the grid being edited. Control
        /// characters are ignored because their first character is below a space.
        /// </summary>
        private void Grid_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (ElementEnEdition == null || ElementEnEdition.GridParent != sender) return;

            if (e.Text.Length > 0 && e.Text[0] >= ' ')
            {
                int curseurAvant = ElementEnEdition.InputTexte.SelectionLength > 0 ? ElementEnEdition.InputTexte.SelectionStart : ElementEnEdition.IndexCurseur;

                if (ElementEnEdition.InputTexte.SelectionLength > 0)
                {
                    int idx = ElementEnEdition.InputTexte.SelectionStart;
                    // Setting SelectedText replaces the selection; the caret then goes after the
                    // inserted text.
                    ElementEnEdition.InputTexte.SelectedText = e.Text;
                    ElementEnEdition.IndexCurseur = idx + e.Text.Length;
                    AncreSelection = -1;
                }
                else
                {
                    // The TextBox selection is collapsed to the caret first, so SelectedText
                    // inserts there: "ac" with the caret at 1 and "b" typed gives "abc" with the
                    // caret at 2.
                    ElementEnEdition.InputTexte.Select(ElementEnEdition.IndexCurseur, 0);
                    ElementEnEdition.InputTexte.SelectedText = e.Text;
                    ElementEnEdition.IndexCurseur += e.Text.Length;
                }

                ElementEnEdition.InputTexte.Select(ElementEnEdition.IndexCurseur, 0);
                Element_Texte.MettreAJourGeometrie(ElementEnEdition.InputTexte, ElementEnEdition.PathVectoriel);
                // Every insertion that changes the text adds one local undo entry, with the caret
                // before and after it.
                EnregistrerFrappeLocale(curseurAvant);

                _caretVisible = true;
                ElementEnEdition.Curseur.Visibility = Visibility.Visible;
                _caretTimer.Stop(); _caretTimer.Start();
                e.Handled = true;
            }
        }
    }
}
