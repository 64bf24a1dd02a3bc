/*
 * Turns raw window messages, received by reference together with a handled flag, into editor
 * actions. Ctrl+wheel zooms, and a left click either extends the selection or is reported through
 * clicSouris. Key-down messages drive the shortcuts: text style, save, open, undo/redo, delete,
 * new file, select all, clipboard, send, escape, and Ctrl+arrow nudging of the focused grid.
 * Nudging speeds up the longer a key is held. A run of nudges becomes a single undo entry when its
 * arrow key is released or when another key or grid starts a new run. The run is tracked in the
 * private fields below, and EnregistrerMouvementUndo pushes the do/undo pair to Controle_Z_Y.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;

namespace ElvoLio.UI.Gestion
{
    internal class Gestion_Clavier
    {
        private C_Sauvegarde save = new C_Sauvegarde();
        private Ouvrir_Fichier ouvrir = new Ouvrir_Fichier();
        private Control_Utils utils = new Control_Utils();
        private Element_Texte texte = new Element_Texte();

        /// <summary>
        /// Callbacks set by the owner: clicSouris gets false on every message and true on a plain
        /// left click; the zoom callbacks get true on Ctrl+wheel.
        /// </summary>
        public Action<bool> clicSouris, zoomAvant, zoomArriere;

        /// <summary>
        /// Tracks the current nudge run: the key, when the run started, the grid's starting
        /// position and the grid itself; a null _movingGrid means no run is open.
        /// </summary>
        private Key? _currentArrowKey = null;
        private DateTime _arrowKeyPressStartTime;
        private double _initialMoveX;
        private double _initialMoveY;
        private Grid? _movingGrid = null;

        /// <summary>
        /// Builds one undo entry for a whole nudge run, comparing the grid's current position with
        /// the start position captured when the run began.
        /// </summary>
        private void EnregistrerMouvementUndo(Grid gridToMove, double startX, double startY)
        {
            // A Canvas coordinate that was never set reads as NaN, so the Margin is used instead,
            // matching how the start position was read.
            double finalX = double.IsNaN(Canvas.GetLeft(gridToMove)) ? gridToMove.Margin.Left : Canvas.GetLeft(gridToMove);
            double finalY = double.IsNaN(Canvas.GetTop(gridToMove)) ? gridToMove.Margin.Top : Canvas.GetTop(gridToMove);

            // Moves of 0.1 px or less on both axes count as no move, so a run that ends where it
            // began records nothing.
            if (Math.Abs(finalX - startX) > 0.1 || Math.Abs(finalY - startY) > 0.1)
            {
                List<FrameworkElement> elementsBouges = null;
                double dx = finalX - startX;
                double dy = finalY - startY;

                // For a grid named gridTempSelect, the children are captured now, excluding the
                // br_Contour border and thumbs, so replay can move them one by one.
                if (gridToMove.Name == "gridTempSelect")
                {
                    elementsBouges = gridToMove.Children.OfType<FrameworkElement>()
                        .Where(e => e.Name != "br_Contour" && !(e is System.Windows.Controls.Primitives.Thumb))
                        .ToList();

                    // The grid is already at its final position here, so applying the first
                    // delegate changes nothing visible; the second restores the start.
                    Controle_Z_Y.Instance.ExecuteAction(
                        () => {
                            // If the gridTempSelect has been detached from its parent by the time
                            // the entry replays, each captured child is shifted by the delta
                            // instead. For example, dx = 15 moves every child 15 px right on redo
                            // and back on undo; unset child positions count as 0.
                            if (gridToMove.Parent != null) 
                            {
                                Canvas.SetLeft(gridToMove, finalX);
                                Canvas.SetTop(gridToMove, finalY);
                            }
                            else 
                            {
                                foreach (var child in elementsBouges) 
                                {
                                    Canvas.SetLeft(child, (double.IsNaN(Canvas.GetLeft(child)) ? 0 : Canvas.GetLeft(child)) + dx);
                                    Canvas.SetTop(child, (double.IsNaN(Canvas.GetTop(child)) ? 0 : Canvas.GetTop(child)) + dy);
                                }
                            }
                        },
                        () => {
                            if (gridToMove.Parent != null) 
                            {
                                Canvas.SetLeft(gridToMove, startX);
                                Canvas.SetTop(gridToMove, startY);
                            }
                            else 
                            {
                                foreach (var child in elementsBouges) 
                                {
                                    Canvas.SetLeft(child, (double.IsNaN(Canvas.GetLeft(child)) ? 0 : Canvas.GetLeft(child)) - dx);
                                    Canvas.SetTop(child, (double.IsNaN(Canvas.GetTop(child)) ? 0 : Canvas.GetTop(child)) - dy);
                                }
                            }
                        },
                        "EnregistrerMouvementUndo"
                    );
                }
                else
                {
                    Controle_Z_Y.Instance.ExecuteAction(
                        () => {
                            Canvas.SetLeft(gridToMove, finalX);
                            Canvas.SetTop(gridToMove, finalY);
                        },
                        () => {
                            Canvas.SetLeft(gridToMove, startX);
                            Canvas.SetTop(gridToMove, startY);
                        },
                        "EnregistrerMouvementUndo"
                    );
                }
            }
        }

        public void OnGlobalKeyMessage(ref MSG msg, ref bool handled)
        {
            // Called before any filtering, so every message, including key presses, first reports
            // "not a click".
            clicSouris?.Invoke(false);

            // Gestion des touches dans les TextBox
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)
            {
                // On laisse les TextBoxs gérer leurs propres raccourcis.
                return;
            }

            if (msg.message == (int)WindowsMessages.WM_MOUSEWHEEL)
            {
                // The wheel delta is the high word of wParam; the cast to short keeps its sign,
                // giving positive values for forward and negative for backward rotation.
                int delta = (short)(msg.wParam.ToInt64() >> 16);

                // Without Ctrl the wheel message is left unhandled, so normal scrolling still
                // happens.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    if (delta > 0)
                    {
                        zoomAvant?.Invoke(true);
                    }
                    else
                    {
                        // A delta of zero also falls here and zooms out.
                        zoomArriere?.Invoke(true);
                    }

                    // Ici, on récupère directement la Grid Focus
                    var grid = utils.findGridFocus();

                    if (grid != null)
                        c_thumb_creation.UpdateThumbsScaleEnTempsReel(grid);

                    handled = true;
                }
                // Wheel messages never reach the keyboard handling below, whether or not Ctrl was
                // held.
                return;
            }

            switch (msg.message)
            {
                case (int)WindowsMessages.WM_LBUTTONDOWN:
                    bool ajoutSelection = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                    // While line creation is active, the click passes through untouched and
                    // clicSouris is not told it was a click.
                    if (System.Windows.Application.Current.MainWindow is W_Principal mw0 && mw0.creationTraitActive) break;
                    // Ctrl- or Shift-click adds to the selection and consumes the click, so the
                    // normal click handling never sees it.
                    if (ajoutSelection && System.Windows.Application.Current.MainWindow is W_Principal mw)
                    {
                        mw.TraiterShiftClic();
                        handled = true;
                        break;
                    }
                    clicSouris?.Invoke(true);
                    break;
            }

            // Any arrow release ends the run, with or without Ctrl, but only when it is the same
            // arrow that started it; releasing Ctrl first does not close the run.
            if (msg.message == (int)WindowsMessages.WM_KEYUP || msg.message == (int)WindowsMessages.WM_SYSKEYUP)
            {
                Key keyUp = KeyInterop.KeyFromVirtualKey((int)msg.wParam);
                if (keyUp == Key.Left || keyUp == Key.Right || keyUp == Key.Up || keyUp == Key.Down)
                {
                    if (_movingGrid != null && _currentArrowKey == keyUp)
                    {
                        EnregistrerMouvementUndo(_movingGrid, _initialMoveX, _initialMoveY);
                        _movingGrid = null;
                        _currentArrowKey = null;
                    }
                }
            }

            // System key-downs are included because Windows reports keys held with Alt that way.
            if (msg.message != (int)WindowsMessages.WM_KEYDOWN && msg.message != (int)WindowsMessages.WM_SYSKEYDOWN)
                return;

            Key key = KeyInterop.KeyFromVirtualKey((int)msg.wParam);
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

            Grid? objet = utils.findGridFocus();
            W_Principal mWindow = Application.Current.MainWindow as W_Principal;


            // Cases are tried in order and the first match wins, so Ctrl+Shift+S must stay above
            // Ctrl+S.
            switch (key)
            {
                // Gras
                case Key.B when ctrl:
                    if (objet != null)
                    {
                        texte.getGrasLeText(objet);
                    }
                    // The shortcut is consumed even when no grid has focus, so Ctrl+B never
                    // reaches another control.
                    handled = true;
                    break;

                // Italique
                case Key.I when ctrl:
                    if (objet != null)
                    {
                        texte.getItalicLeText(objet);
                    }
                    handled = true;
                    break;

                // Souligné
                case Key.U when ctrl:
                    if (objet != null)
                    {
                        texte.getUnderlineLeTexte(objet);
                    }
                    handled = true;
                    break;

                // Sauvegarder sous
                case Key.S when ctrl && shift:
                    save.sauvegardeSous();
                    handled = true;
                    break;

                // Sauvegarder
                case Key.S when ctrl:
                    // Saves to the path stored in configuration for the currently opened file.
                    save.sauvegardeClassic(AppConfig.Current.Ouvert.UrlFihcierOuvert);
                    handled = true;
                    break;

                // Ouvrir
                case Key.O when ctrl:
                    ouvrir.OuvrirFichierTprint(mWindow);
                    handled = true;
                    break;

                // Annuler (Undo)
                case Key.Z when ctrl:
                    if (Keyboard.FocusedElement is System.Windows.Controls.TextBox && Element_Grid.ElementEnEdition == null) return;
                    // While an element is being edited, the key is left unhandled so the edited
                    // element gets its own undo.
                    if (Element_Grid.ElementEnEdition != null) break;

                    handled = true;
                    Controle_Z_Y.Instance.Undo();

                    break;

                // Refaire (Redo)
                case Key.Y when ctrl:
                    if (Keyboard.FocusedElement is System.Windows.Controls.TextBox && Element_Grid.ElementEnEdition == null) return;
                    if (Element_Grid.ElementEnEdition != null) break;

                    handled = true;
                    Controle_Z_Y.Instance.Redo();
                    break;

                // Supprimer
                case Key.Delete:
                    if (Keyboard.FocusedElement is System.Windows.Controls.TextBox || Keyboard.FocusedElement is System.Windows.Controls.PasswordBox) return;
                    if (Element_Grid.ElementEnEdition != null) break;

                    // Deletion goes through the main window's button handler, called with null
                    // sender and arguments, so it must not rely on them.
                    if (objet != null && mWindow != null)
                    {
                        mWindow.bt_SupprimerElement_Click(null, null);
                    }
                    handled = true;
                    break;

                // Ajouter Fichier
                case Key.N when ctrl:

                    if (mWindow != null)
                        mWindow.bt_AddFichier_Click(null, null);

                    handled = true;

                    break;

                // Tout sélectionner
                case Key.A when ctrl:
                    if (Element_Grid.ElementEnEdition != null) break;

                    if (Keyboard.FocusedElement is System.Windows.Controls.TextBox zoneTexte)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            zoneTexte.SelectAll();
                            handled = true;
                        }
                        break;
                    }
                    if (mWindow == null) break;
                    // The selection frame and selection are cleared before selecting all, so
                    // nothing from the previous selection remains.
                    mWindow.clearLeCadreSelection();
                    mWindow.clearSelect();
                    mWindow.SelectionnerTout();
                    handled = true;
                    break;

                // Copier
                case Key.C when ctrl:
                    if (Element_Grid.ElementEnEdition != null) break;

                    if (objet != null)
                        C_Controle_C_V_X.Instance.CopierSelection(objet, false);

                    handled = true;
                    break;

                // Envoyer Pc
                case Key.P when ctrl:
                    if (mWindow == null) break;
                    mWindow.clearLeCadreSelection();
                    mWindow.clearSelect();
                    mWindow.bt_SendPC.Focus();
                    Keyboard.Focus(mWindow.bt_SendPC);
                    mWindow.bt_SendPC_Click(null, null);
                    handled = true;
                    break;

                // Couper
                case Key.X when ctrl:
                    if (Element_Grid.ElementEnEdition != null) break;

                    if (objet != null)
                        C_Controle_C_V_X.Instance.CopierSelection(objet, true);

                    handled = true;
                    break;

                // Coller
                case Key.V when ctrl:
                    if (Element_Grid.ElementEnEdition != null) break;

                    if (mWindow == null) break;
                    mWindow.clearLeCadreSelection();
                    mWindow.clearSelect();
                    // The clipboard content is pasted into the panel currently visible in the main
                    // window, after the current selection is cleared.
                    C_Controle_C_V_X.Instance.CollerSelection(mWindow, mWindow.pannelVisible);
                    handled = true;
                    break;

                // Déselectionner
                case Key.Escape:
                    // Escape first leaves line drawing mode; only when not drawing does it clear
                    // the selection, so getting out of both takes two presses.
                    if (Controleur_DessinTrait.Instance.EstEnModeDessin)
                    {
                        Controleur_DessinTrait.Instance.DesactiverModeDessin();
                    }
                    else if (mWindow != null)
                    {
                        mWindow.clearLeCadreSelection();
                        mWindow.clearSelect();
                    }
                    handled = true;
                    break;

                case Key.Left when ctrl:
                case Key.Right when ctrl:
                case Key.Up when ctrl:
                case Key.Down when ctrl:
                    if (Keyboard.FocusedElement is System.Windows.Controls.TextBox || Keyboard.FocusedElement is System.Windows.Controls.PasswordBox) return;
                    if (objet == null) break;

                    var assoc = AssociationBloquage.FindAssociationByBloquage(objet);
                    // Elements whose association is locked cannot be nudged; the key is left
                    // unhandled.
                    if (assoc != null && assoc.bloquer) break;


                    // A different arrow key or grid starts a new run. The previous run is recorded
                    // first, so holding Right then switching to Down gives two undo entries, the
                    // second starting where the first ended.
                    if (_currentArrowKey != key || _movingGrid != objet)
                    {
                        if (_movingGrid != null && _currentArrowKey != null)
                        {
                            EnregistrerMouvementUndo(_movingGrid, _initialMoveX, _initialMoveY);
                        }
                        _currentArrowKey = key;
                        _arrowKeyPressStartTime = DateTime.Now;
                        _movingGrid = objet;
                        _initialMoveX = double.IsNaN(Canvas.GetLeft(objet)) ? objet.Margin.Left : Canvas.GetLeft(objet);
                        _initialMoveY = double.IsNaN(Canvas.GetTop(objet)) ? objet.Margin.Top : Canvas.GetTop(objet);
                    }

                    // Keyboard auto-repeat sends repeated key-downs, and the time held is measured
                    // from the first key-down of the run.
                    var heldDuration = DateTime.Now - _arrowKeyPressStartTime;

                    // The step grows with hold time: 1 px up to 0.3 s, 5 px after 0.3 s, 10 px
                    // after 2 s and 20 px after 5 s. Holding for 3 s moves 10 px per repeat.
                    double moveAmount = 1;

                    if (heldDuration.TotalSeconds > 5)
                    {
                        moveAmount = 20;
                    }
                    else if (heldDuration.TotalSeconds > 2)
                    {
                        moveAmount = 10;
                    }
                    else if (heldDuration.TotalSeconds > 0.3)
                    {
                        moveAmount = 5;
                    }

                    // The position is re-read on each repeat, so the steps add up from wherever
                    // the grid is now.
                    double currentX = double.IsNaN(Canvas.GetLeft(objet)) ? objet.Margin.Left : Canvas.GetLeft(objet);
                    double currentY = double.IsNaN(Canvas.GetTop(objet)) ? objet.Margin.Top : Canvas.GetTop(objet);

                    if (key == Key.Left) currentX -= moveAmount;
                    if (key == Key.Right) currentX += moveAmount;
                    if (key == Key.Up) currentY -= moveAmount;
                    if (key == Key.Down) currentY += moveAmount;

                    Canvas.SetLeft(objet, currentX);
                    Canvas.SetTop(objet, currentY);

                    if (mWindow != null && mWindow.gridFocus == objet)
                    {
                        try
                        {
                            mWindow.isDraggingMove = true;
                            // Affichage au format de l'utilisateur
                            mWindow.tb_Position_X.Text = utils.convertirPxAuFormatUtilisateur(currentX).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                            mWindow.tb_Position_Y.Text = utils.convertirPxAuFormatUtilisateur(currentY).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                            mWindow.isDraggingMove = false;
                        }
                        catch { }
                    }
                    // Set even when the grid is not the main window's focus; the move itself has
                    // already been applied.
                    handled = true;
                    break;
            }
        }

        /// <summary>
        /// Redoes the last undone action in the shared history, without the edit-mode checks the
        /// Ctrl+Y shortcut makes.
        /// </summary>
        public void retourAvant()
        {
            Controle_Z_Y.Instance.Redo();
        }

        public void retourArriere()
        {
            Controle_Z_Y.Instance.Undo();
        }
    }
}
