using ElvoLio.UI.Controles.Elements;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElvoLio.UI.Controles
{
    /// <summary>
    /// Process-wide clipboard for layout grids; it holds references to the originals, not copies,
    /// until paste duplicates them.
    /// </summary>
    internal class C_Controle_C_V_X
    {
        public static C_Controle_C_V_X Instance { get; } = new C_Controle_C_V_X();
        /// <summary>
        /// Maps each copied grid to its offset from the paste point; a grid can appear only once
        /// because Add throws on a duplicate key.
        /// </summary>
        private Dictionary<Grid, Point> elementsCopies = new Dictionary<Grid, Point>();
        private bool modeCouper;

        // ==========================================
        // 1. COPIER/ COUPER
        // ==========================================
        // gridFocus = le Grid du slot actif (ex: gridPrincipal) ou le gridTempSelect
        // couperMode = true pour couper/ false pour copier
        public void CopierSelection(Grid gridFocus, bool couperMode)
        {
            // Every copy or cut replaces the previous clipboard, even when gridFocus is null,
            // which leaves it empty.
            elementsCopies.Clear();
            modeCouper = couperMode;
            if (gridFocus == null) return;

            //Vérifie si c'est une multi sélection ou une sélection classique
            //Si utilisation de l'outil de multi sélection
            if (gridFocus.Name == "gridTempSelect")
            {
                foreach (var child in gridFocus.Children)
                {
                    if (child is UIElement uiChild)
                    {
                        // The contour grid of the multi-selection is skipped; each other child
                        // keeps its margin as its offset inside the group.
                        if (uiChild is Grid childGrid && childGrid.Name != "br_Contour")
                        {
                            double relativeX = childGrid.Margin.Left;
                            double relativeY = childGrid.Margin.Top;
                            elementsCopies.Add(childGrid, new Point(relativeX, relativeY));
                        }
                    }
                }
            }
            else //Si pas utilisation de l'outil de multi sélection
            {
                //On prend le gridFocus comme étant le seul élément.
                double relativeX = 0;
                double relativeY = 0;
                // A single selection is pasted with its top-left corner exactly at the mouse.
                elementsCopies.Add(gridFocus, new Point(relativeX, relativeY));
            }
        }

        // ==========================================
        // 4. COLLER L'ENSEMBLE AU DOUBLE-CLIC
        // ==========================================
        public void CollerSelection(W_Principal main, string activeCanvasName)
        {
            // Nothing to paste, or no active canvas, leaves the canvas untouched.
            if (elementsCopies.Count == 0 || activeCanvasName == null) return;

            Canvas cible = main.FindName(activeCanvasName) as Canvas;
            if (cible == null) return;

            List<Grid> newElements = new List<Grid>();
            // The mouse position is read once, so every element of the group is placed relative to
            // the same point.
            Point posSouris = Mouse.GetPosition(cible);

            foreach (var kvp in elementsCopies)
            {
                Grid original = kvp.Key;
                Point decalage = kvp.Value;

                Grid tampon = Element_Grid.Instance.DupliquerGrid(cible, original);

                if (tampon != null)
                {
                    // La toute première position de la copie est 
                    // la position de la souris + son décalage originel
                    Canvas.SetLeft(tampon, posSouris.X + decalage.X);
                    // Example: mouse at (200, 150) and offset (30, 10) puts the copy at Left
                    // 200+30, Top 150+10, that is (230, 160).
                    Canvas.SetTop(tampon, posSouris.Y + decalage.Y);

                    // On prépare la sélection.
                    newElements.Add(tampon);
                }
                // In cut mode the original is removed through the undo history, so Ctrl+Z puts it
                // back in its former parent.
                if (modeCouper && original != null)
                {
                    Grid elementASupprimer = original;
                    Panel parentOriginal = elementASupprimer.Parent as Panel;
                    // An original no longer in a Panel is left alone and its removal is not
                    // recorded.
                    if (parentOriginal != null)
                    {

                        Controle_Z_Y.Instance.ExecuteAction(
                        redoAction: () =>
                        {
                            parentOriginal.Children.Remove(elementASupprimer);
                        },
                        undoAction: () =>
                        {
                            parentOriginal.Children.Add(elementASupprimer);
                        },
                        nomAppelant: "CollerSelection"
                        );
                    }
                }
            }

            // A cut can be pasted only once; after it the clipboard is emptied and returns to copy
            // mode.
            if (modeCouper)
            {
                elementsCopies.Clear();
                modeCouper = false;
            }
            // Layout is forced before selecting so the pasted grids have their size and position
            // when the selection is built.
            cible.UpdateLayout();

            // Affichage de la nouvelle sélection
            if (newElements.Count > 1)
            {
                // Several pasted elements are grouped back into a multi-selection; a single one
                // just gets focus.
                main.AjouterElementsSelectionnes(newElements);
                main.RecreerMultiSelectionPourCollage(cible); // On regroupe le tout
            }
            else if (newElements.Count == 1)
            {
                main.DefinirFocus(newElements[0]); // Sélection simple pour 1 élément
            }
        }
    }
}
