/*
 * Handles the main window's editing interactions on the visible canvas: toggling elements into a
 * multi-selection, selecting all, clearing the selection frame, file drops, dragging tool panels,
 * zoom and tool-mode buttons. A multi-selection is a temporary Grid named "gridTempSelect", placed
 * on the active canvas at the bounding box of the selected elements. The elements are moved into
 * it and positioned by margins relative to its corner, and gridFocus points at it. clearSelect
 * reverses this: it reads each child's on-canvas position, moves the child back to the canvas with
 * Canvas.Left/Top, and adds the temp grid's rotation to the child's own. The methods share
 * gridFocus, gridSelectionTemp, elementsSelectionnes, startPositions and the canvas named by
 * pannelVisible, so rebuilding a selection must run NettoyerSelectionPourCollage, then fill
 * elementsSelectionnes, then call RecreerMultiSelectionPourCollage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Gestion;
using ElvoLio.UI.Pages;
using SharpVectors.Converters;

namespace ElvoLio;

public partial class W_Principal
{
    private void mi_Enregistrer_sous_Click(object sender, RoutedEventArgs e)
    {
        save.sauvegardeSous();
    }

    private void mi_Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        save.sauvegardeClassic(AppConfig.Current.Ouvert.UrlFihcierOuvert, false);
    }

    private void mi_Ouvrir_Click(object sender, RoutedEventArgs e)
    {
        ouvrir.OuvrirFichierTprint(this);
    }

    private void menu_Aide_Click(object sender, RoutedEventArgs e)
    {
        // The executable is looked up under the Programmes folder of the application base
        // directory; Process.Start is only reached when File.Exists found it, otherwise a
        // localized error box is shown over this window.
        string anyDeskPath = AppDomain.CurrentDomain.BaseDirectory + @"\Programmes\AnyDesk.exe";
        if (System.IO.File.Exists(anyDeskPath))
        {
            Process.Start(anyDeskPath);
        }
        else
        {
            W_MessageBox.AfficherMessageBox(
                _lang.GetFromPage("Erreur_Generique", "err_ex"),
                _lang.GetFromPage("Message_Erreur_Main", "31"),
                "erreur",
                this
            );
        }
    }

    /// <summary>
    /// Toggles the element under the mouse pointer in or out of the selection, or toggles its whole
    /// group when it has one.
    /// </summary>
    public void TraiterShiftClic()
    {
        // A user needs at least one of the two modification rights; with neither, the click never
        // changes the selection.
        if (!UtilisateurManager.PeutFaire("Princ_ModifElements") && !UtilisateurManager.PeutFaire("Princ_ModifPositions"))
        {
            return;
        }

        // Utiliser Mouse.DirectlyOver pour avoir l'élément focusé directement sous la souris
        FrameworkElement clickedElement = Mouse.DirectlyOver as FrameworkElement;

        // Nothing happens while the canvas drag mode or line creation is active, so a click in
        // those modes never alters the selection.
        if (clickedElement != null && !isDragModeActive && !creationTraitActive)
        {
            // Vérifier si l'élément est un thumb (contrôle de redimensionnement)
            var thumb = Utils.FindParent<Thumb>(clickedElement);
            // Clicks on a resize thumb or anywhere inside the br_Modificaiton panel are excluded,
            // so handling those controls does not toggle the element behind them.
            bool clickInsideBr_Modification = IsClickInside(clickedElement, br_Modificaiton);
            if (thumb == null && !clickInsideBr_Modification)
            {
                // pannelVisible holds the name of the canvas currently shown; if FindName does not
                // resolve it to a Canvas, the click is ignored.
                Canvas activeCanvas = this.FindName(pannelVisible) as Canvas;
                if (activeCanvas != null)
                {
                    Grid parentGrid = TrouverGridElement(clickedElement, activeCanvas);
                    if (parentGrid != null)
                    {
                        AjouterElementAMultiSelection(parentGrid);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks up the visual tree from element and returns the first Grid that is a direct child of
    /// activeCanvas or a direct child of the temp selection grid, or null once the root is passed.
    /// Grids named gridTempSelect or gr_Principal, or whose name contains grid_Save, are stepped
    /// over. Example: clicking a TextBlock inside a nested Grid inside an element Grid on the
    /// canvas skips the nested Grid, whose parent is neither, and returns the element Grid.
    /// </summary>
    private Grid TrouverGridElement(
        DependencyObject element,
        Canvas activeCanvas
    )
    {
        while (element != null)
        {
            var grid = element as Grid;
            if (
                grid != null
                && grid.Name != "gridTempSelect"
                && grid.Name != "gr_Principal"
                && !grid.Name.Contains("grid_Save")
            )
            {
                // Vérifier si le grid est directement dans le canvas actif
                if (grid.Parent == activeCanvas)
                    return grid;

                // Vérifier si le grid est dans gridTempSelect (multiselection)
                if ((grid.Parent as Grid)?.Name == "gridTempSelect")
                    return grid;
            }
            // The walk follows visual parents, while the two checks above compare the logical
            // Parent property.
            element = VisualTreeHelper.GetParent(element);
        }
        return null;
    }

    /// <summary>
    /// Builds the new selection from the current focus, toggles the clicked element or its group in
    /// that list, then dismantles the current selection and rebuilds it from the list.
    /// </summary>
    private void AjouterElementAMultiSelection(Grid elementClique)
    {
        if (
            elementClique == null
            || elementClique.Name == "gridTempSelect"
        )
            return;

        Canvas activeCanvas = this.FindName(pannelVisible) as Canvas;
        if (activeCanvas != null)
        {
            // Récupérer la liste des éléments existants
            List<Grid> elementsExistants = new List<Grid>();

            // Ajouter le focus actuel s'il existe
            if (gridFocus != null)
            {
                // When the focus is the temp grid, its members are copied out of
                // elementsSelectionnes here, before NettoyerSelectionPourCollage empties that
                // list.
                if (gridFocus.Name == "gridTempSelect")
                {
                    elementsExistants.AddRange(
                        elementsSelectionnes.OfType<Grid>()
                    );
                }
                else
                {
                    elementsExistants.Add(gridFocus);
                }
            }

            // Vérifier si l'élément cliqué appartient à un groupe
            string groupId = AssociationGroupage.GetGroupeId(elementClique);
            // Grouped elements are toggled together, so a click on any member affects every member
            // returned for that group id.
            List<Grid> elementsAAjouter;

            if (!string.IsNullOrEmpty(groupId))
            {
                // Sélectionner tous les éléments du groupe
                elementsAAjouter = AssociationGroupage.GetElementsDuGroupe(groupId);
            }
            else
            {
                // Sélectionner uniquement l'élément cliqué
                elementsAAjouter = new List<Grid> { elementClique };
            }

            // Toggle : ajouter ou retirer la sélection
            foreach (var elementToggle in elementsAAjouter)
            {
                // Each item is flipped individually by reference. Example: selection {A, C} where
                // C and D form a group; clicking D removes C and adds D, giving {A, D}. Selection
                // {A, B} and clicking ungrouped B gives {A}.
                if (!elementsExistants.Contains(elementToggle))
                {
                    elementsExistants.Add(elementToggle);
                }
                else
                {
                    elementsExistants.Remove(elementToggle);
                }
            }

            // Nettoyer la sélection : remettre à plat liste + grille temp + enfants thumbs
            // pour recréer une grille temp propre
            NettoyerSelectionPourCollage();
            // Forces a layout pass so elements just moved back to the canvas have current
            // positions and sizes before RecreerMultiSelectionPourCollage measures them.
            activeCanvas.UpdateLayout();

            // Si il ne reste qu'un élément, utiliser DefinirFocus normal
            if (elementsExistants.Count == 1)
            {
                // A single remaining element gets the ordinary single focus, with no temp grid.
                DefinirFocus(elementsExistants[0]);
                return;
            }

            // With zero elements left, for example after deselecting the only selected one, the
            // selection stays empty after the cleanup above.
            if (elementsExistants.Count > 1)
            {
                // Ajouter les éléments sélectionnés
                AjouterElementsSelectionnes(elementsExistants);

                // Recréer la multi-sélection avec la grille temporaire
                RecreerMultiSelectionPourCollage(activeCanvas);
            }
        }
    }

    /// <summary>
    /// Removes the frame from the focused grid. This is async void: if RemoveAllThumbs does not
    /// complete synchronously, the contour removal and getCloseModification run later, after the
    /// caller has moved on, so callers such as NettoyerSelectionPourCollage cannot count on them
    /// being finished.
    /// </summary>
    public async void clearLeCadreSelection()
    {
        if (gridFocus != null)
        {
            Element_Grid.FermerEditionGlobale();
            var targetGrid = gridFocus;
            // gridFocus is cleared before the await, so any code running during it already sees no
            // focus and a repeated call does nothing.
            gridFocus = null;
            await remove_thumb.RemoveAllThumbs(targetGrid);
            // Keyboard focus goes back to the window itself, leaving any text box in the element.
            FocusManager.SetFocusedElement(this.W_Fenetre_Principal, this.W_Fenetre_Principal);
            Keyboard.ClearFocus();
            this.Focus();

            // Matching borders are collected first and removed in a second loop, because removing
            // from Children while enumerating it would break the enumeration.
            List<Border> bordersToRemove = new List<Border>();
            // Parcourir les enfants de 'targetGrid' pour trouver le Border contour
            foreach (var child in targetGrid.Children)
            {
                if (
                    child is Border border
                    && border.Name == "br_Contour"
                )
                {
                    bordersToRemove.Add(border);
                }
            }
            // Retirer les Borders
            foreach (var border in bordersToRemove)
            {
                targetGrid.Children.Remove(border);
            }

            getCloseModification();
        }
    }

    /// <summary>
    /// Nettoie les grilles temporaires fantômes dans un Canvas
    /// (Utile pour nettoyer les artefacts visuels après un collage)
    /// </summary>
    private void NettoyerFantomes(Canvas panel, Grid grilleAIgnorer)
    {
        // Chercher tous les Grid "gridTempSelect" dans votre Canvas
        var fantomes = panel
            .Children.OfType<Grid>()
            .Where(g => g.Name == "gridTempSelect" && g != grilleAIgnorer)
            .ToList();

        // Each ghost temp grid is dissolved like clearSelect does for the current one, except that
        // contour borders, thumbs and the SelectionBox are left inside and discarded with the
        // grid.
        foreach (var grilleTemp in fantomes)
        {
            // Extraire les enfants de cette grille
            var enfants = grilleTemp.Children.OfType<FrameworkElement>().ToList();

            // Sauvegarder temporairement toutes les positions visuelles (dessinées)
            var positionsVisuelles = new Dictionary<FrameworkElement, Point>();
            // Every position is read while all children still sit in the temp grid, before any
            // reparenting makes their layout stale.
            foreach (var enfant in enfants)
            {
                // On ignore les bordures (selection) ou les thumbs (redimensionnement)
                if (
                    enfant.Name != "br_Contour"
                    && !(enfant is Thumb)
                    && enfant.Name != "SelectionBox"
                )
                {
                    // The transformed origin is the child's top-left corner in canvas coordinates,
                    // including the temp grid's offset and rotation.
                    var transform = enfant.TransformToAncestor(panel);
                    positionsVisuelles[enfant] = transform.Transform(new Point(0, 0));
                }
            }

            // Faire sortir les éléments un par un pour les remettre dans le canvas
            foreach (var enfant in enfants)
            {
                if (
                    enfant.Name != "br_Contour"
                    && !(enfant is Thumb)
                    && enfant.Name != "SelectionBox"
                )
                {
                    Point posVisuelle = positionsVisuelles[enfant];

                    // A WPF element can have only one parent, so it must leave the temp grid
                    // before being added to the canvas.
                    grilleTemp.Children.Remove(enfant);
                    panel.Children.Add(enfant);

                    // Assignation des positions absolues identiques à l'exécution de 'clearSelect()'
                    enfant.Margin = new Thickness(0);
                    Canvas.SetLeft(enfant, Math.Round(posVisuelle.X, 2));
                    Canvas.SetTop(enfant, Math.Round(posVisuelle.Y, 2));
                    enfant.ClearValue(FrameworkElement.HorizontalAlignmentProperty);
                    enfant.ClearValue(FrameworkElement.VerticalAlignmentProperty);

                    // Réinitialisation compléte de la rotation et propriété transform
                    if (enfant is Grid grid)
                    {
                        // Child grids had their events detached when moved into a temp grid, and
                        // get them attached again now that they are standalone canvas elements.
                        Element_Grid.Instance.DetachGridEvents(grid);
                        Element_Grid.Instance.AttachGridEvents(grid);

                        // The temp grid's angle is added to the child's own angle so the child
                        // keeps its visible rotation; a temp grid at 30 degrees holding a child at
                        // 15 leaves the child at 45.
                        double angleTemp = Element_Texte.LireAngle(grilleTemp);
                        double angleFinal = Element_Texte.LireAngle(grid);
                        Element_Texte.AppliquerRotation(grid, angleFinal + angleTemp);
                    }
                }
            }

            panel.Children.Remove(grilleTemp);
        }
    }

    /// <summary>
    /// Dissolves the current multi-selection back into the active canvas, after first dissolving
    /// any other temp grids left on it. When gridSelectionTemp is null, elementsSelectionnes and
    /// startPositions are left untouched.
    /// </summary>
    public void clearSelect()
    {
        Canvas activeCanvas = this.FindName(pannelVisible) as Canvas;
        if (activeCanvas != null)
        {
            NettoyerFantomes(activeCanvas, gridSelectionTemp);

            if (gridSelectionTemp != null)
            {
                var copiesenfants = new List<FrameworkElement>(elementsSelectionnes);
                double angleTemp = Element_Texte.LireAngle(gridSelectionTemp);

                // Sauvegarder temporairement toutes les positions visuelles
                Grid grilleCourante = gridSelectionTemp;
                Dictionary<FrameworkElement, Point> positionsVisuelles =
                    new Dictionary<FrameworkElement, Point>();
                // TransformToAncestor requires each selected element to still be inside the active
                // canvas at this point.
                foreach (FrameworkElement enfant in copiesenfants)
                {
                    var transform = enfant.TransformToAncestor(activeCanvas);
                    positionsVisuelles[enfant] = transform.Transform(new Point(0, 0));
                }

                foreach (FrameworkElement enfant in copiesenfants)
                {
                    Point posVisuelle = positionsVisuelles[enfant];
                    double visualX = Math.Round(posVisuelle.X, 2);
                    double visualY = Math.Round(posVisuelle.Y, 2);

                    // Sauvegarder l'angle local avant de quitter le TempSelect
                    double angleFinal = 0;
                    // The local angle is read while the element is still inside the temp grid,
                    // before it is moved.
                    if (enfant is Grid gridEnfant)
                        angleFinal = Element_Texte.LireAngle(gridEnfant);

                    // Retirer l'élément sécurisé
                    if (enfant.Parent is Panel parentPanel)
                        parentPanel.Children.Remove(enfant);

                    // Ajouter directement au Canvas !
                    activeCanvas.Children.Add(enfant);

                    // Placer aux coordonnées absolues du Canvas
                    enfant.Margin = new Thickness(0);
                    Canvas.SetLeft(enfant, visualX);
                    Canvas.SetTop(enfant, visualY);
                    enfant.ClearValue(FrameworkElement.HorizontalAlignmentProperty);
                    enfant.ClearValue(FrameworkElement.VerticalAlignmentProperty);

                    // Réinitialiser les propriétés
                    if (enfant is Grid grid)
                    {
                        Element_Grid.Instance.DetachGridEvents(grid);
                        Element_Grid.Instance.AttachGridEvents(grid);

                        // Appliquer l'angle Final !
                        Element_Texte.AppliquerRotation(grid, angleFinal + angleTemp);
                    }
                }

                // Supprimer la grille temporaire du Canvas principal
                if (grilleCourante?.Parent == activeCanvas)
                {
                    activeCanvas.Children.Remove(grilleCourante);
                }

                // Resetting these three together leaves no temp grid, no members and no recorded
                // start positions.
                gridSelectionTemp = null;
                elementsSelectionnes.Clear();
                startPositions.Clear();
            }
        }
    }

    /// <summary>
    /// Nettoie la sélection en cours : retire le cadre de sélection
    /// et remet tous les éléments sélectionnés dans le canvas.
    /// </summary>
    public void NettoyerSelectionPourCollage()
    {
        // The frame is cleared first so gridFocus no longer points at the temp grid, then the
        // elements are returned to the canvas.
        clearLeCadreSelection();
        clearSelect();
    }

    /// <summary>
    /// Makes one grid the single focus: builds its frame, gives it keyboard focus and opens the
    /// modification panel. nouveauFocus must not be null, since Focus is called on it.
    /// </summary>
    public void DefinirFocus(Grid nouveauFocus)
    {
        gridFocus = nouveauFocus;
        Element_Grid.Instance.getCreerLeCadre(gridFocus);
        gridFocus.Focus();
        getOpenModification(gridFocus);
    }

    public void AjouterElementsSelectionnes(List<Grid> elements)
    {
        // Appends without removing duplicates, so callers empty the selection first.
        elementsSelectionnes.AddRange(elements);
    }

    public void SelectionnerTout()
    {
        // Same permission rule as the selection click: at least one of the two modification rights
        // is needed.
        if (!UtilisateurManager.PeutFaire("Princ_ModifElements") && !UtilisateurManager.PeutFaire("Princ_ModifPositions"))
        {
            return;
        }

        Canvas activeCanvas = FindName(pannelVisible) as Canvas;
        if (activeCanvas != null)
        {
            // d'abord nettoyer la selection
            NettoyerSelectionPourCollage();

            // Récupérer TOUS les éléments Grid du canvas (sauf gridTempSelect)
            var tousLesElements = activeCanvas.Children
                .OfType<Grid>()
                .Where(g => g.Name != "gridTempSelect")
                .ToList();

            // Si aucun élément, ne rien faire
            if (tousLesElements.Count == 0)
            {
                // With no elements, the selection simply stays empty; with exactly one, a plain
                // focus is used instead of a temp grid.
                return;
            }

            // Si un seul élément, utiliser DefinirFocus normal
            if (tousLesElements.Count == 1)
            {
                DefinirFocus(tousLesElements[0]);
                return;
            }

            AjouterElementsSelectionnes(tousLesElements);
            RecreerMultiSelectionPourCollage(activeCanvas);
        }
    }

    /// <summary>
    /// Recrée la multi-sélection en redéplaçant les éléments dans la grille temporaire
    /// (Utilisé pour coller et restaurer)
    /// </summary>
    public void RecreerMultiSelectionPourCollage(Canvas panel)
    {
        // Calculer les bounds des éléments
        var rects = elementsSelectionnes
            .Where(e => Utils.IsAncestor(panel, e))
            .Select(e => e.TransformToAncestor(panel)
                          .TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight)))
            .ToList();

        // With nothing measurable, no temp grid is created and elementsSelectionnes is left as it
        // is.
        if (rects.Count == 0)
            return;

        double minX = rects.Min(b => b.Left);
        double minY = rects.Min(b => b.Top);
        double maxX = rects.Max(b => b.Right);
        double maxY = rects.Max(b => b.Bottom);

        gridSelectionTemp = new Grid
        {
            Width = maxX - minX,
            Height = maxY - minY,
            Background = new SolidColorBrush(
                Color.FromArgb(40, 0, 120, 215)
            ),
            Name = "gridTempSelect"
        };

        // Sauvegarder les positions visuelles absolues AVANT de déplacer les elements
        Dictionary<FrameworkElement, Point> positionsVisuelles =
            new Dictionary<FrameworkElement, Point>();
        // Positions are captured before any element is moved, since moving changes what
        // TransformToAncestor reports.
        foreach (var element in elementsSelectionnes)
        {
            var transform = element.TransformToAncestor(panel);
            positionsVisuelles[element] = transform.Transform(new Point(0, 0));
        }

        // Attacher les événements de la grille temporaire
        Element_Grid.Instance.AttachGridEvents(gridSelectionTemp);

        Canvas.SetLeft(gridSelectionTemp, minX);
        Canvas.SetTop(gridSelectionTemp, minY);
        panel.Children.Add(gridSelectionTemp);

        startPositions.Clear();
        foreach (var element in elementsSelectionnes)
        {
            Point posVisuelle = positionsVisuelles[element];
            double relX = posVisuelle.X - minX;
            double relY = posVisuelle.Y - minY;

            // startPositions stores each element's position before the move: Canvas.Left/Top when
            // set, otherwise its Margin, because an unset Canvas.Left reads as NaN.
            double baseLeftInheritance = double.IsNaN(Canvas.GetLeft(element)) ? element.Margin.Left : Canvas.GetLeft(element);
            double baseTopInheritance = double.IsNaN(Canvas.GetTop(element)) ? element.Margin.Top : Canvas.GetTop(element);
            startPositions[element] = new Point(baseLeftInheritance, baseTopInheritance);

            // Removing the element from its current parent panel is required before adding it to
            // the temp grid.
            if (element.Parent is Panel parentPanel)
                parentPanel.Children.Remove(element);

            gridSelectionTemp.Children.Add(element);

            // Désactiver les événements de l'élément déplacé
            if (element is Grid gridElement)
            {
                // Member grids lose their own event handlers while inside the temp grid, so input
                // is handled by the temp grid, whose events were attached above.
                Element_Grid.Instance.DetachGridEvents(gridElement);
            }

            element.HorizontalAlignment = HorizontalAlignment.Left;
            element.VerticalAlignment = VerticalAlignment.Top;
            // The left and top margins place the element relative to the temp grid's corner. The
            // large negative right and bottom margins give it more layout space than the grid's
            // own size, so it is not squeezed to fit.
            element.Margin = new Thickness(
                Math.Round(relX, 2),
                Math.Round(relY, 2),
                -9999,
                -9999
            );
            // Canvas.Left/Top no longer apply inside a Grid; clearing them leaves the Margin as
            // the only position.
            element.ClearValue(Canvas.LeftProperty);
            element.ClearValue(Canvas.TopProperty);
        }

        // The temp grid becomes the focus, which is what AjouterElementAMultiSelection recognises
        // by its name.
        gridFocus = gridSelectionTemp;
        Element_Grid.Instance.getCreerLeCadre(gridSelectionTemp);

        // Réattribuer l'Ancrage du groupe
        if (EstUnSeulGroupe(gridSelectionTemp))
        {
            // When EstUnSeulGroupe returns true, the group id of the first child Grid other than
            // the contour and SelectionBox is used to look up a stored anchor name. That name is
            // parsed into PointAncrage and set on the temp grid, and Enum.Parse throws on a name
            // outside that enum.
            string firstGroupId = AssociationGroupage.GetGroupeId(
                gridSelectionTemp.Children.OfType<Grid>()
                    .First(g => g.Name != "br_Contour" && g.Name != "SelectionBox")
            );
            if (firstGroupId != null && AssociationGroupage.AncragesDeGroupes.ContainsKey(firstGroupId))
            {
                string anc = AssociationGroupage.AncragesDeGroupes[firstGroupId];
                AssociationAncrage.GetOuCreer(gridSelectionTemp).Ancrage = Enum.Parse<PointAncrage>(anc);
            }
        }

        gridSelectionTemp.Focus();
        getOpenModification(gridSelectionTemp);
    }

    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // The overlay is shown for any file drag, but only the first file's extension is checked,
        // case-insensitively, to choose Copy or None. Drags without files leave Effects unchanged.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            this.grid_DragAndDrop.Visibility = Visibility.Visible;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length > 0)
            {
                if (
                    Path.GetExtension(files[0]).Equals(".xprint", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(files[0]).Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(files[0]).Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(files[0]).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(files[0]).Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(files[0]).Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(files[0]).Equals(".svg", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(files[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                )
                {
                    e.Effects = DragDropEffects.Copy;
                    return;
                }
            }
            e.Effects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Only the first dropped file is used: an .xprint file is opened as a document, a supported
    /// image, SVG or PDF becomes a visual element on the active canvas, and anything else shows a
    /// localized error. The overlay is hidden after a file drop in every case.
    /// </summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length > 0 && Path.GetExtension(files[0]).Equals(".xprint", StringComparison.OrdinalIgnoreCase))
            {
                ouvrir.OuvrirFichier(files[0], this);
            }
            else if (
                Path.GetExtension(files[0]).Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(files[0]).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(files[0]).Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(files[0]).Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(files[0]).Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(files[0]).Equals(".svg", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(files[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            )
            {
                Canvas activeCanvas = this.FindName(pannelVisible) as Canvas;
                if (activeCanvas != null)
                {
                    Element_Image.Instance.AjouterElementVisuel(files[0], activeCanvas);
                }
            }
            else
            {
                W_MessageBox.AfficherMessageBox(
                    _lang.GetFromPage("Erreur_Generique", "err_ex"),
                    _lang.GetFromPage("Message_Erreur_Main", "21"),
                    "erreur",
                    this);
            }
            this.grid_DragAndDrop.Visibility = Visibility.Hidden;
        }
    }

    private void W_Fenetre_Principal_DragLeave(object sender, DragEventArgs e)
    {
        Trace.WriteLine("DragLeave event triggered");
        // Leaving the window hides the drop overlay shown by DragEnter.
        this.grid_DragAndDrop.Visibility = Visibility.Hidden;
    }

    private void BorderOutil_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Starts dragging a tool panel: the press point is stored in window coordinates, and the
        // mouse is captured so moves outside the border still reach it.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            isDragging = true;
            clickPosition = e.GetPosition(this);
            (sender as Border).CaptureMouse();
            Mouse.OverrideCursor = Cursors.SizeAll; // Cursor dragging
        }
    }

    private void BorderOutil_MouseMove(object sender, MouseEventArgs e)
    {
        if (isDragging && e.LeftButton == MouseButtonState.Pressed)
        {
            Point currentPoint = e.GetPosition(this);
            // Each move applies the delta since the previous event, then stores the current point
            // so the next delta is incremental.
            double deltaX = currentPoint.X - clickPosition.X;
            double deltaY = currentPoint.Y - clickPosition.Y;

            FrameworkElement border = sender as Border;
            var currentMargin = border.Margin;

            // Appliquer la nouvelle marge en s'assurant que la fenetre ne dépasse pas de 0
            currentMargin.Left = Math.Max(0, currentMargin.Left + deltaX);
            currentMargin.Top = Math.Max(0, currentMargin.Top + deltaY);

            border.Margin = currentMargin;
            // Only the br_Liste_Deroulante margin is written to the configuration, although
            // AppConfig.Save runs on every move event for any dragged border.
            if (border.Name == "br_Liste_Deroulante")
            {
                AppConfig.Current.Interface.MarginListeDeroulante = currentMargin;
            }
            AppConfig.Save();

            clickPosition = currentPoint;
        }
    }

    private void BorderOutil_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (isDragging)
        {
            // Ends the drag by releasing the capture taken in MouseDown and restoring the default
            // cursor.
            isDragging = false;
            (sender as Border).ReleaseMouseCapture();
            Mouse.OverrideCursor = null; // Retour curseur par défaut
        }
    }

    private void bt_ZoomMoinsPC_Click(object sender, RoutedEventArgs e)
    {
        // Each click builds a new C_Gestion_Bouton around the shared scaleTransform and the
        // tb_Zoom text box.
        C_Gestion_Bouton bouton = new C_Gestion_Bouton(scaleTransform, tb_Zoom);
        bouton.ZoomOut();
    }

    private void bt_ZoomPlusPC_Click(object sender, RoutedEventArgs e)
    {
        C_Gestion_Bouton bouton = new C_Gestion_Bouton(scaleTransform, tb_Zoom);
        bouton.ZoomIn();
    }

    public void ActiverBoutonOutil(Button boutonActif)
    {
        // All three tool buttons are reset to the primary text color, then only the active one
        // gets the accent color; passing null leaves all three neutral. SetResourceReference keeps
        // the colors linked to the resources, so they follow later theme changes.
        bt_MouseMode.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Principal");
        bt_DragMode.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Principal");
        bt_addTraitPC.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Principal");

        if (boutonActif != null)
        {
            boutonActif.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte_Accent");
        }
    }

    private void bt_DragMode_Click(object sender, RoutedEventArgs e)
    {
        // Line-drawing mode is turned off first so only one tool is active at a time.
        if (Controleur_DessinTrait.Instance.EstEnModeDessin)
            Controleur_DessinTrait.Instance.DesactiverModeDessin();
        grid_Save.Cursor = Cursors.SizeAll;
        // This flag also makes TraiterShiftClic ignore selection clicks while drag mode is on.
        isDragModeActive = true;
        ActiverBoutonOutil(bt_DragMode);
    }

    private void bt_MouseMode_Click(object sender, RoutedEventArgs e)
    {
        if (Controleur_DessinTrait.Instance.EstEnModeDessin)
            Controleur_DessinTrait.Instance.DesactiverModeDessin();
        // Leaving drag mode resets the cursor, stops any canvas drag in progress and releases
        // grid_Save's mouse capture.
        if (isDragModeActive)
        {
            grid_Save.Cursor = Cursors.Arrow;
            isDraggingGrid = false;

            grid_Save.ReleaseMouseCapture();
            isDragModeActive = false;
        }
        ActiverBoutonOutil(bt_MouseMode);
    }

    private void bt_addTextPC_Click(object sender, RoutedEventArgs e)
    {
        // Each insert button resolves the visible canvas by name and does nothing when it is not a
        // Canvas.
        Canvas activePanel = this.FindName(pannelVisible) as Canvas;
        if (activePanel != null)
        {
            Element_Texte.Instance.getInsererTexte(activePanel, false);
        }
    }

    private void bt_addOvalePC_Click(object sender, RoutedEventArgs e)
    {
        Canvas activePanel = this.FindName(pannelVisible) as Canvas;
        if (activePanel != null)
        {
            Element_Ellipse.Instance.getInsererEllipse(activePanel);
        }
    }

    private void bt_addRectanglePC_Click(object sender, RoutedEventArgs e)
    {
        Canvas activePanel = this.FindName(pannelVisible) as Canvas;
        if (activePanel != null)
        {
            Element_Rectangle.Instance.getInsererRectangle(activePanel);
        }
    }

    private void bt_addImagePC_Click(object sender, RoutedEventArgs e)
    {
        Canvas activePanel = this.FindName(pannelVisible) as Canvas;
        if (activePanel != null)
        {
            Element_Image.Instance.getInsererImage(activePanel);
        }
    }
}
