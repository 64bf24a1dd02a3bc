/*
 * Handles the main window's cutting-parameter text boxes, font list loading, interface layout
 * restore and mouse work on the editing area. The text-box handlers parse and clamp a value, then
 * pass it to AppliquerModificationCoupe. That method writes the value into the AssociationCoupe of
 * the focused grid, or of each child of the temporary "gridTempSelect" grid, and registers the
 * change and its reverse with Controle_Z_Y. The mouse handlers share isDragModeActive,
 * isDraggingGrid, isSelecting, mouseStartPosition and startPoint: drag mode scrolls
 * scrollViewer_grid, and a left press in the editing zone draws rc_Selection, whose release calls
 * SelectElementsInRectangle. That method either focuses a single hit grid or moves several into a
 * new temporary grid that becomes gridFocus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Gestion;
using Rectangle = System.Windows.Shapes.Rectangle;
using SysPath = System.IO.Path;



namespace ElvoLio
{
    /// <summary>
    /// Logique d'interaction pour W_Principal.xaml
    /// </summary>
    /// 
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// TryLireDouble applies the focus and drag guards, accepts a comma as the decimal mark,
        /// drops the sign and keeps values in 0.1 to 100. For example "2,5" gives 2.5, "-3" gives
        /// 3, "250" gives 100, and "0.05" is rejected so nothing changes.
        /// </summary>
        public void tb_VitesseAvanceGravure_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryLireDouble(tb_VitesseAvanceGravure.Text, 0.1, 100.0, out double val))
                AppliquerModificationCoupe(g => g.VitesseAvanceMmS, (g, v) => g.VitesseAvanceMmS = v, val);
        }

        public void tb_RotationBrocheGravure_TextChanged(object sender, TextChangedEventArgs e)
        {

            // Leaves when nothing is focused, when an element is being dragged, or while
            // isUpdatingUI is set, so text changes made under those flags never reach the
            // selection.
            if (gridFocus == null || isDraggingMove || isUpdatingUI)
                return;
            // Only whole numbers parse, so "1500.5" or an empty box leaves the current value
            // untouched.
            if (int.TryParse(tb_RotationBrocheGravure.Text.Trim(), out int val))
            {
                // Out-of-range input is pulled to the nearest bound rather than rejected, for
                // example 50 becomes 100 and 40000 becomes 30000.
                val = Math.Clamp(val, 100, 30000);
                AppliquerModificationCoupe(g => g.VitesseRotationRpm, (g, v) => g.VitesseRotationRpm = v, val);
            }
        }

        /// <summary>
        /// Force coupe TextChanged.
        /// 
        /// </summary>
        public void tb_ForceCoupe_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same guards as the other handlers, so text set while the fields are being refilled
            // is ignored.
            if (gridFocus == null || isDraggingMove || isUpdatingUI)
                return;
            if (int.TryParse(tb_ForceCoupe.Text.Trim(), out int val))
            {
                // Kept between 1 and 1000, so 0 is stored as 1 and 5000 as 1000.
                val = Math.Clamp(val, 1, 1000);
                AppliquerModificationCoupe(g => g.Force, (g, v) => g.Force = v, val);
            }
        }

        /// <summary>
        /// Vitesse coupe TextChanged.
        /// 
        /// </summary>
        public void tb_VitesseCoupe_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (gridFocus == null || isDraggingMove || isUpdatingUI)
                return;
            if (int.TryParse(tb_VitesseCoupe.Text.Trim(), out int val))
            {
                // Same 1 to 1000 range as the force field, for example "-20" parses and is stored
                // as 1.
                val = Math.Clamp(val, 1, 1000);
                AppliquerModificationCoupe(g => g.Vitesse, (g, v) => g.Vitesse = v, val);
            }
        }

        /// <summary>
        /// Shared parser for the decimal fields. It returns false under the same guards as the
        /// integer handlers, and when it returns false resultat stays 0 and the caller applies
        /// nothing.
        /// </summary>
        private bool TryLireDouble(string texte, double min, double max, out double resultat)
        {
            resultat = 0;
            if (gridFocus == null || isDraggingMove || isUpdatingUI) return false;
            // Commas are turned into dots before parsing with the invariant culture, so "1,5" and
            // "1.5" both give 1.5 whatever the system culture.
            if (double.TryParse(texte.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            {
                // Au lieu de return false, on transforme le négatif en positif
                val = Math.Abs(val);

                // On vérifie juste si c'est trop petit après avoir pris la valeur absolue
                if (val < min) return false;

                // At this point val is already at least min, so the clamp only caps it at max.
                resultat = Math.Clamp(val, min, max);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies one cutting setting through a getter and setter pair, so the same code serves
        /// each field and value type. A multi-selection and a single focused grid take separate
        /// paths, and both go through Controle_Z_Y with an action and its reverse.
        /// </summary>
        private void AppliquerModificationCoupe<T>(Func<AssociationCoupe, T> getter, Action<AssociationCoupe, T> setter, T nouvelleValeur)
        {
            if (gridFocus == null)
                return;

            // The temporary multi-selection grid is recognised by its name alone, as set in
            // SelectElementsInRectangle.
            if (gridFocus.Name == "gridTempSelect")
            {
                // The selected elements are the temporary grid's child grids. The one named
                // borderCad_Select is left out so it never receives a setting.
                var enfants = gridFocus.Children.OfType<Grid>().Where(g => g.Name != "borderCad_Select").ToList();
                // Each child's own previous value is captured before anything is written, so the
                // reverse action can restore differing values. For example, forces of 10 and 40
                // both set to 25 go back to 10 and 40.
                var anciennesValeurs = enfants.ToDictionary(g => g, g => getter(AssociationCoupe.GetOuCreer(g)));

                void appliquerMulti(List<Grid> grilles)
                {
                    foreach (var g in grilles)
                        setter(AssociationCoupe.GetOuCreer(g), nouvelleValeur);
                }

                // Unlike the single-grid path, this path registers an action even when every child
                // already holds the new value.
                Controle_Z_Y.Instance.ExecuteAction(
                    () => appliquerMulti(enfants),
                    () =>
                    {
                        foreach (var g in enfants)
                            setter(AssociationCoupe.GetOuCreer(g), anciennesValeurs[g]);
                    },
                    "AppliquerModificationCoupe"
                );
                return;
            }

            var asso = AssociationCoupe.GetOuCreer(gridFocus);
            // The old value is read once and captured by the reverse delegate.
            T ancienneValeur = getter(asso);

            // Retyping the value already stored adds no entry to Controle_Z_Y.
            if (EqualityComparer<T>.Default.Equals(ancienneValeur, nouvelleValeur))
                return;

            Controle_Z_Y.Instance.ExecuteAction(
                () => setter(asso, nouvelleValeur),
                () => setter(asso, ancienneValeur),
                "AppliquerModificationCoupe"
            );
        }







        /// <summary>
        /// Queues the font list load at Background priority, so it runs after the dispatcher's
        /// higher-priority work. The result becomes the combo box's items.
        /// </summary>
        private void getChargerFont()
        {
            Application.Current.Dispatcher.InvokeAsync(new Action(() =>
            {
                List<string> listeFonts = Gestion_Font.GetAllFonts();
                cb_ChoixFont.ItemsSource = listeFonts;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void cb_ChoixFont_DropDownClosed(object sender, EventArgs e)
        {
            // Removes keyboard focus once the list closes, so the combo box does not keep it.
            Keyboard.ClearFocus();
        }
        private void mi_Parametre_Defaut_Click(object sender, RoutedEventArgs e)
        {
            getRemettreLUIA0();
        }

        /// <summary>
        /// Restores the default layout: zoom 1, margin 0 on the save panel and 20 on the dropdown
        /// list. It updates both the saved configuration and the live controls, then writes the
        /// configuration with AppConfig.Save.
        /// </summary>
        private void getRemettreLUIA0()
        {
            AppConfig.Current.Interface.zoomSituation = 1;
            AppConfig.Current.Interface.MarginPannelSave = new Thickness(0);

            AppConfig.Current.Interface.MarginListeDeroulante = new Thickness(20);
            scaleTransform.ScaleX = 1;
            scaleTransform.ScaleY = 1;
            grid_Save.Margin = new Thickness(0);
            br_Liste_Deroulante.Margin = new Thickness(20);
            tb_Zoom.Text = "100 %";
            AppConfig.Save();
        }

        /// <summary>
        /// Applies the saved layout to the live controls at startup and fits the window to the
        /// screen work area.
        /// </summary>
        private void getChargerLUI()
        {
            scaleTransform.ScaleX = AppConfig.Current.Interface.zoomSituation;
            scaleTransform.ScaleY = AppConfig.Current.Interface.zoomSituation;
            // The cast truncates, so a zoom of 1.25 shows "125 %" and 0.999 shows "99 %".
            tb_Zoom.Text = ((int)(scaleTransform.ScaleX * 100)).ToString() + " %";
            grid_Save.Margin = AppConfig.Current.Interface.MarginPannelSave;
            grid_Save.Margin = new Thickness(175);
            br_Liste_Deroulante.Margin = AppConfig.Current.Interface.MarginListeDeroulante;

           


            double screenHeight = SystemParameters.WorkArea.Height;
            double screenWidth = SystemParameters.WorkArea.Width;


            // Only acts when the minimum height does not fit the work area. For example, with a
            // 700 px work area and MinHeight 800, MinHeight becomes Math.Min(750, 680) = 680 and
            // Height becomes 680.
            if (MinHeight > screenHeight)
            {
                MinHeight = Math.Min(750, screenHeight - 20);
                Height = screenHeight - 20;
            }
        }

      
       

        /// <summary>
        /// Connects the gestionClavier zoom delegates to a C_Gestion_Bouton built on the shared
        /// scaleTransform and tb_Zoom. The bool argument is ignored by all three lambdas, and
        /// clicks do nothing.
        /// </summary>
        private void gestionDeLaSouri()
        {
            C_Gestion_Bouton _gestionZoom = new C_Gestion_Bouton(scaleTransform, tb_Zoom);
            gestionClavier.zoomAvant = (isMax) => _gestionZoom.ZoomIn();
            gestionClavier.zoomArriere = (isMax) => _gestionZoom.ZoomOut();
            gestionClavier.clicSouris = (isMax) => { };
        }

        private void gr_Principal_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource equals sender only when the press lands on the grid's own background,
            // not on a child. Only then are focus and global editing cleared.
            if (e.OriginalSource == sender) // Si clic sur la grille principale (pas sur un enfant)
            {
                Keyboard.ClearFocus();
                gr_Principal.Focus();
                Element_Grid.FermerEditionGlobale();
            }
        }
        #region Gestion des effets de couleurs sur les onglets pannels

        private void br_Prog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == sender) // Si clic sur la grille principale (pas sur un enfant)
            {
                Keyboard.ClearFocus();
                gr_Principal.Focus();
                Element_Grid.FermerEditionGlobale();
            }
            // Panel borders are recognised by "br_Prog" in their name, and the canvas they hold
            // becomes the active panel.
            if (sender is Border borderPannel && borderPannel.Name.Contains("br_Prog"))
            {
                if (borderPannel.Child is Canvas nouveauCanvas)
                {
                    ChangerPannelActif(nouveauCanvas);
                }
            }

        }

        /// <summary>
        /// Records the canvas name in pannelVisible, which SelectElementsInRectangle later resolves
        /// with FindName. It then resets the four panel borders to the disabled colour and
        /// highlights only the border that holds the new canvas.
        /// </summary>
        public void ChangerPannelActif(Canvas nouveauCanvas)
        {
            if (nouveauCanvas == null) return;
            pannelVisible = nouveauCanvas.Name;
            if (br_Prog1 != null) br_Prog1.SetResourceReference(Border.BackgroundProperty, "Couleur_Disabled");
            if (br_Prog2 != null) br_Prog2.SetResourceReference(Border.BackgroundProperty, "Couleur_Disabled");
            if (br_Prog3 != null) br_Prog3.SetResourceReference(Border.BackgroundProperty, "Couleur_Disabled");
            if (br_Prog4 != null) br_Prog4.SetResourceReference(Border.BackgroundProperty, "Couleur_Disabled");
            var bordurePage = nouveauCanvas.Parent as Border;
            if (bordurePage != null)
            {
                bordurePage.SetResourceReference(Border.BackgroundProperty, "Couleur_Fond_PapierApercu");
            }
        }
      

        #endregion Gestion des effets de couleurs sur les onglets pannels

        /// <summary>
        /// /Pour le défilement de la grille
        /// </summary>
        private void grid_Save_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // In drag mode a left press starts a scroll drag. The start point is taken in window
            // coordinates and the mouse is captured so moves outside grid_Save still arrive.
            if (isDragModeActive)
            {
                isDraggingGrid = true;
                mouseStartPosition = e.GetPosition(this);
                grid_Save.CaptureMouse();
            }
            else
            {
                isDragModeActive = false;
                grid_Save.Cursor = Cursors.Arrow;
                isDraggingGrid = false;
                grid_Save.ReleaseMouseCapture();
            }

        }

        private void grid_Save_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDraggingGrid)
            {

                // Ends the left-button scroll drag. Handled stops the release from going further
                // up the route.
                isDraggingGrid = false;
                grid_Save.ReleaseMouseCapture();
                grid_Save.Cursor = Cursors.Arrow;
                e.Handled = true;
                Keyboard.ClearFocus();
            }
        }

        private void grid_Save_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDraggingGrid && isDragModeActive)
            {
                // The middle button is accepted here too, because grid_Save_MouseDown starts the
                // same drag with it.
                if (e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed)
                {
                    Point mousePos = e.GetPosition(this);
                    double offsetX = mousePos.X - mouseStartPosition.X;
                    double offsetY = mousePos.Y - mouseStartPosition.Y;

                    // Offsets are subtracted so the content follows the cursor. A 30 px move to
                    // the right lowers the horizontal offset by 30.
                    scrollViewer_grid.ScrollToHorizontalOffset(scrollViewer_grid.HorizontalOffset - offsetX);
                    scrollViewer_grid.ScrollToVerticalOffset(scrollViewer_grid.VerticalOffset - offsetY);

                    // Resetting the start point makes each move apply only its own delta, not the
                    // total distance from the first press.
                    mouseStartPosition = mousePos;
                }
            }
        }

        private void grid_Save_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                // The middle button turns drag mode on only for the press. The previous state is
                // saved so the release can restore it, and the two mode buttons' colours swap to
                // show drag mode.
                _wasDragModeActiveBeforeMiddleClick = isDragModeActive;
                isDragModeActive = true;
                isDraggingGrid = true;
                mouseStartPosition = e.GetPosition(this);
                grid_Save.CaptureMouse();
                grid_Save.Cursor = Cursors.SizeAll;
                bt_MouseMode.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Principal");
                bt_DragMode.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Accent");
            }
        }

        private void grid_Save_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle && isDraggingGrid)
            {
                isDraggingGrid = false;
                grid_Save.ReleaseMouseCapture();
                // Restores the mode saved at the middle press. The cursor and button colours go
                // back only when drag mode was off before.
                isDragModeActive = _wasDragModeActiveBeforeMiddleClick;
                if (!isDragModeActive)
                {
                    grid_Save.Cursor = Cursors.Arrow;
                    bt_DragMode.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Principal");
                    bt_MouseMode.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Accent");
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up from element until container is reached, preferring the logical parent, then
        /// the visual parent for Visual or Visual3D, then Parent or TemplatedParent. It returns
        /// true when element is the container itself, and false when either argument is null or the
        /// root is reached.
        /// </summary>
        private bool IsClickInside(DependencyObject element, DependencyObject container)
        {
            if (element == null || container == null) return false;
            DependencyObject current = element;
            while (current != null)
            {
                if (current == container) return true;
                DependencyObject parent = LogicalTreeHelper.GetParent(current)
                    ?? ((current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D) ? System.Windows.Media.VisualTreeHelper.GetParent(current) : null);
                if (parent == null && current is FrameworkElement fe)
                    parent = fe.Parent ?? fe.TemplatedParent;
                current = parent;
            }
            return false;
        }


        /// <summary>
        /// Runs in the tunnelling preview phase, so the window sees the press before the element
        /// under the mouse does.
        /// </summary>
        private void W_Fenetre_Principal_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var clickedElement = e.OriginalSource as FrameworkElement;

            // Ignorer tout sauf le clic gauche
            if (e.ChangedButton != MouseButton.Left) return;

            // Nothing here runs in drag mode or while creationTraitActive is set.
            if (clickedElement != null && !isDragModeActive && !creationTraitActive)
            {
                // A press on a Thumb counts as inside the focused grid, so resize handles do not
                // clear the selection.
                var parentThumb = Utils.FindParent<Thumb>(clickedElement);
                bool isClickInPannel = IsClickInside(clickedElement, br_Modificaiton);
                bool isClickInGrid = false;
                if (gridFocus != null)
                {
                    isClickInGrid = IsClickInside(clickedElement, gridFocus) || parentThumb != null;
                }
                // A press outside both the focused element and the br_Modificaiton panel clears
                // the current selection.
                if (!isClickInGrid && !isClickInPannel && gridFocus != null)
                {
                    clearLeCadreSelection();
                    clearSelect();
                }
                // Le cadre de sélection ne part que de la zone d'édition : la capture de la souris
                // fermerait sinon les menus ouverts avant que leur élément ne reçoive le clic.
                if (parentThumb == null && !isClickInGrid && !isClickInPannel && IsClickInside(clickedElement, scrollViewer_grid))
                {
                    // A rubber band starts on any element that is not a Canvas, StackPanel, the
                    // window or a ScrollViewer. The grid_Save grids, gr_Principal and the br_Prog
                    // borders are also let through explicitly.
                    if ((!(clickedElement is Canvas) && !(clickedElement is StackPanel) && !(clickedElement is W_Principal) && !(clickedElement is ScrollViewer)) ||
                        (clickedElement is Grid gridClique && gridClique.Name != null && gridClique.Name.Contains("grid_Save")) ||
                        (clickedElement is Grid gr_PrincipalCheck && gr_PrincipalCheck.Name == "gr_Principal") ||
                        (clickedElement is Border borderCheck && borderCheck.Name.Contains("br_Prog")))
                    {
                        // On vérifie si l'utilisateur a le droit de cliquer dans le canvas pour lancer une sélection
                        if (!UtilisateurManager.PeutFaire("Princ_ModifElements") && !UtilisateurManager.PeutFaire("Princ_ModifPositions"))
                            return;

                        if (clickedElement is Border borderPannel && borderPannel.Name.Contains("br_Prog"))
                        {
                            if (borderPannel.Child is Canvas nouveauCanvas)
                            {
                                ChangerPannelActif(nouveauCanvas);
                            }
                        }
                        else if (clickedElement is Canvas canvasPannel)
                        {
                            if (canvasPannel.Parent is Border parentBorder && parentBorder.Name.Contains("br_Prog"))
                            {
                                ChangerPannelActif(canvasPannel);
                            }
                        }
                        clearLeCadreSelection();
                        clearSelect();
                        Element_Grid.FermerEditionGlobale();
                        // startPoint is taken in gr_Principal coordinates, the same space in which
                        // rc_Selection is placed by its margin.
                        startPoint = e.GetPosition(gr_Principal);


                        isSelecting = true;
                        rc_Selection.Visibility = Visibility.Visible;
                        rc_Selection.Margin = new Thickness(startPoint.X, startPoint.Y, 0, 0);
                        rc_Selection.Width = 0;
                        rc_Selection.Height = 0;
                        // The window captures the mouse so the move and release handlers still
                        // fire when the pointer leaves the editing area.
                        CaptureMouse();
                    }
                }
            }
        }

        /// <summary>
        /// Normalises the rectangle so it can be dragged in any direction. A start of (100,80) and
        /// a current point of (40,120) give left 40, top 80, width 60 and height 40.
        /// </summary>
        private void W_Fenetre_Principal_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (isSelecting)
            {
                Point currentPoint = e.GetPosition(gr_Principal);

                double left = Math.Min(currentPoint.X, startPoint.X);
                double top = Math.Min(currentPoint.Y, startPoint.Y);
                double width = Math.Abs(currentPoint.X - startPoint.X);
                double height = Math.Abs(currentPoint.Y - startPoint.Y);

                rc_Selection.Margin = new Thickness(left, top, 0, 0);
                rc_Selection.Width = width;
                rc_Selection.Height = height;
            }
        }
        private void W_Fenetre_Principal_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isSelecting)
            {
                isSelecting = false;
                ReleaseMouseCapture();
                rc_Selection.Visibility = Visibility.Collapsed;

                // Calcul du rectangle final
                Point endPoint = e.GetPosition(gr_Principal);
                double width = Math.Abs(endPoint.X - startPoint.X);
                double height = Math.Abs(endPoint.Y - startPoint.Y);

                // When both sides are under 5 px the gesture counts as a plain click and nothing
                // is selected. A 4 by 30 band still selects.
                if (width < 5 && height < 5) return;

                double left = Math.Min(startPoint.X, endPoint.X);
                double top = Math.Min(startPoint.Y, endPoint.Y);

                Rect selectionRect = new Rect(left, top, width, height);

                SelectElementsInRectangle(selectionRect);
            }
        }

        /// <summary>
        /// Turns a rectangle in gr_Principal coordinates into a selection on the active panel. It
        /// collects intersecting element grids and their group members, then either focuses a
        /// single grid or regroups several inside a new temporary grid.
        /// </summary>
        private void SelectElementsInRectangle(Rect selectionRect)
        {

            // Nothing happens when pannelVisible does not name a Canvas of the window.
            if (this.FindName(pannelVisible) is Canvas panel)
            {
                var enfants = panel.Children.OfType<FrameworkElement>()
                 .Where(e => e != rc_Selection && e.IsVisible)
                 .ToList();

                // ÉTAPE 1 : Identifier UNIQUEMENT les éléments visibles
                foreach (var child in enfants)
                {
                    try
                    {
                        var childBounds = VisualTreeHelper.GetDescendantBounds(child);

                        if (childBounds.IsEmpty)
                        {
                            childBounds = new Rect(0, 0, child.ActualWidth, child.ActualHeight);
                        }

                        // Both corners are mapped into gr_Principal so they share the selection
                        // rectangle's space. TransformToAncestor throws when gr_Principal is not
                        // an ancestor, and the empty catch then skips that child.
                        var transform = child.TransformToAncestor(gr_Principal);
                        Point topLeft = transform.Transform(new Point(0, 0));
                        Point bottomRight = transform.Transform(new Point(child.ActualWidth, child.ActualHeight));

                        Rect childRect = new Rect(topLeft, bottomRight);

                        if (selectionRect.IntersectsWith(childRect))
                        {
                            // Only element grids count; the named container grids are excluded,
                            // and an element already in the list is not added twice.
                            if (child is Grid && !child.Name.Contains("grid_Save") && !child.Name.Contains("gr_Principal"))
                            {
                                if (!elementsSelectionnes.Contains(child))
                                {
                                    elementsSelectionnes.Add(child);
                                }
                            }
                        }
                    }
                    catch { }
                }

                // ÉTAPE 2 : Ajouter les éléments des groupes
                var groupebuffer = new List<FrameworkElement>();
                // Group members are gathered in a separate buffer because adding to
                // elementsSelectionnes while enumerating it would throw.
                foreach (var elem in elementsSelectionnes)
                {
                    if (elem is Grid gridElement)
                    {

                        string groupeId = AssociationGroupage.GetGroupeId(gridElement);

                        // Si l'élément fait partie d'un groupe
                        if (!string.IsNullOrEmpty(groupeId))
                        {
                            // Récupérer tous les éléments du groupe
                            var elementsDuGroupe = AssociationGroupage.GetElementsDuGroupe(groupeId);
                            foreach (var elementGroupe in elementsDuGroupe)
                            {
                                // Ajouter tous les éléments du groupe s'ils ne sont pas déjà sélectionnés
                                if (!elementsSelectionnes.Contains(elementGroupe) && !groupebuffer.Contains(elementGroupe))
                                {
                                    groupebuffer.Add(elementGroupe);
                                }
                            }
                        }
                    }
                }

                // On ajoute les groupes APRES avoir fini l'itération sur elementsSelectionnes
                elementsSelectionnes.AddRange(groupebuffer);

                // ÉTAPE 3 : Vérification - Si aucun élément trouvé, on s'arrête
                if (elementsSelectionnes == null || elementsSelectionnes.Count == 0)
                    return;

                // A single hit gets the normal focus through DefinirFocus, without a temporary
                // grid, and the list is emptied.
                if (elementsSelectionnes.Count == 1)
                {
                    foreach (var elem in elementsSelectionnes)
                    {
                        if (elem is Grid gridElement)
                        {
                            DefinirFocus(gridElement);
                            break;
                        }
                    }
                    elementsSelectionnes.Clear();
                    return;
                }
                // ÉTAPE 3 : Calculer les bounds avec TransformBounds (visuel)
                var boundsListe = elementsSelectionnes
                    .Where(e => Utils.IsAncestor(panel, e))
                     .Select(e => e.TransformToAncestor(panel).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight)))
                    .ToList();

                // Bounds are taken in panel coordinates. Elements not under the panel are skipped,
                // and if none remain the method stops without a temporary grid.
                if (boundsListe.Count == 0)
                    return;

                // Union of all bounds. Boxes at (10,20) sized 50x30 and at (100,5) sized 40x40
                // give minX 10, minY 5, maxX 140 and maxY 50, so a 130 by 45 grid at (10,5).
                double minX = boundsListe.Min(b => b.Left);
                double minY = boundsListe.Min(b => b.Top);
                double maxX = boundsListe.Max(b => b.Right);
                double maxY = boundsListe.Max(b => b.Bottom);



                // Créer la grille de sélection TEMP
                gridSelectionTemp = new Grid
                {
                    Width = maxX - minX,
                    Height = maxY - minY,
                    Background = new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)),
                    Name = "gridTempSelect"
                };
                // The temporary grid gets the same grid event handlers as an element before it is
                // placed at the union's corner on the panel.
                Element_Grid.Instance.AttachGridEvents(gridSelectionTemp);
                Canvas.SetLeft(gridSelectionTemp, minX);
                Canvas.SetTop(gridSelectionTemp, minY);
                panel.Children.Add(gridSelectionTemp);


                // Déplacer les éléments
                startPositions.Clear();
                // Each selected element moves into the temporary grid. Its previous Canvas.Left
                // and Canvas.Top, or its margin when those are unset (NaN), are kept in
                // startPositions.
                foreach (var elem in elementsSelectionnes)
                {
                    if (Utils.IsAncestor(panel, elem))
                    {
                        var transform = elem.TransformToAncestor(panel);
                        Point positionVisuelle = transform.Transform(new Point(0, 0));

                        // Position relative to the union's corner. An element drawn at (100,5)
                        // with minX 10 and minY 5 gets margin (90,0).
                        double relativeX = positionVisuelle.X - minX;
                        double relativeY = positionVisuelle.Y - minY;

                        double originalLeft = double.IsNaN(Canvas.GetLeft(elem)) ? elem.Margin.Left : Canvas.GetLeft(elem);
                        double originalTop = double.IsNaN(Canvas.GetTop(elem)) ? elem.Margin.Top : Canvas.GetTop(elem);
                        startPositions[elem] = new Point(originalLeft, originalTop);


                        // Retirer du panel
                        if (elem.Parent is Panel parentPanel)
                        {
                            // A WPF element can only have one parent panel, so it must leave the
                            // old panel before it can be added to the temporary grid.
                            parentPanel.Children.Remove(elem);
                        }

                        // Ajouter à la grille
                        gridSelectionTemp.Children.Add(elem);

                        // IMPORTANT : Détacher les événements AVANT de changer les valeurs
                        if (elem is Grid gridElem)
                        {
                            Element_Grid.Instance.DetachGridEvents(gridElem);
                        }
                        // Nettoyer tous les attributs de positionnement
                        elem.HorizontalAlignment = HorizontalAlignment.Left;
                        elem.VerticalAlignment = VerticalAlignment.Top;

                        // Mettre en relatif
                        elem.Margin = new Thickness(Math.Round(relativeX, 2), Math.Round(relativeY, 2), -9999, -9999);
                        // Inside a Grid, Canvas.Left and Canvas.Top have no effect, so they are
                        // cleared and the margin alone holds the position.
                        elem.ClearValue(Canvas.LeftProperty);
                        elem.ClearValue(Canvas.TopProperty);
                    }
                }

                // Finaliser la sélection
                gridFocus = gridSelectionTemp;
                Element_Grid.Instance.getCreerLeCadre(gridSelectionTemp);
                gridSelectionTemp.Focus();
                getOpenModification(gridSelectionTemp);
            }
        }
    }
}
