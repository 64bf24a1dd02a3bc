/*
 * Hides or shows the main window's buttons, menus and panels from the user's rights and the
 * enabled features, and redraws the top ruler, left ruler and background grid when the grid
 * resizes or scrolls. The ruler drawing converts the chosen unit (mm, inch or px) to pixels at 300
 * DPI and picks a graduation step near 100 screen pixels. Sizes and thicknesses are multiplied by
 * the inverse of the zoom so they stay constant on screen. It reads scaleTransform,
 * scrollViewer_grid, cv_Prog1 and cv_Prog4, and also resizes gr_Principal so the programs plus a
 * margin fit.
 */
using Microsoft.Win32;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;
using System;
using System.ComponentModel;
using System.IO;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ElvoLio
{
    /// <summary>
    /// Logique d'interaction pour W_Principal.xaml
    /// </summary>
    public partial class W_Principal : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Applique le controle d'acces des boutons et menus de la fenetre principale,
        /// options cachees automatiquement si le membre de l'equipe n'a pas le droit.
        /// </summary>
        private void AppliquerDroitsPrincipal()
        {
            // Each control is visible only when PeutFaire grants the named right. Create and New
            // share one right, Open and Recent share another, and Save and Save As share a third.
            bt_AddFichier.Visibility      = UtilisateurManager.PeutFaire("Hub_FaireCreerMasque") ? Visibility.Visible : Visibility.Collapsed;
            mi_Nouveau.Visibility         = UtilisateurManager.PeutFaire("Hub_FaireCreerMasque") ? Visibility.Visible : Visibility.Collapsed;
            mi_Ouvrir.Visibility          = UtilisateurManager.PeutFaire("Hub_FaireOuvrirMasque") ? Visibility.Visible : Visibility.Collapsed;
            mi_Fichier_Recent.Visibility  = UtilisateurManager.PeutFaire("Hub_FaireOuvrirMasque") ? Visibility.Visible : Visibility.Collapsed;
            mi_Enregistrer.Visibility     = UtilisateurManager.PeutFaire("Princ_EnregistrerFichier") ? Visibility.Visible : Visibility.Collapsed;
            mi_Enregistrer_sous.Visibility = UtilisateurManager.PeutFaire("Princ_EnregistrerFichier") ? Visibility.Visible : Visibility.Collapsed;
            mi_Parametre_Defaut.Visibility = UtilisateurManager.PeutFaire("Princ_ParamDefaut") ? Visibility.Visible : Visibility.Collapsed;
            mi_Parametre.Visibility       = UtilisateurManager.PeutFaire("Hub_FaireOuvrirParam") ? Visibility.Visible : Visibility.Collapsed;
            mi_Machine.Visibility         = UtilisateurManager.PeutFaire("Hub_VoirMachines") ? Visibility.Visible : Visibility.Collapsed;
            mi_menu_Aide.Visibility       = UtilisateurManager.PeutFaire("Princ_AccesAide") ? Visibility.Visible : Visibility.Collapsed;

            bt_addTextPC.Visibility       = UtilisateurManager.PeutFaire("Princ_CreerTexte") ? Visibility.Visible : Visibility.Collapsed;
            bt_addDatePC.Visibility       = UtilisateurManager.PeutFaire("Princ_CreerDate") ? Visibility.Visible : Visibility.Collapsed;
            bt_addOvalePC.Visibility      = UtilisateurManager.PeutFaire("Princ_CreerCercle") ? Visibility.Visible : Visibility.Collapsed;
            bt_addRectanglePC.Visibility  = UtilisateurManager.PeutFaire("Princ_CreerCarre") ? Visibility.Visible : Visibility.Collapsed;
            bt_addImagePC.Visibility      = UtilisateurManager.PeutFaire("Princ_CreerImage") ? Visibility.Visible : Visibility.Collapsed;
            bt_addTraitPC.Visibility      = UtilisateurManager.PeutFaire("Princ_CreerTrait") ? Visibility.Visible : Visibility.Collapsed;
            bt_addCodePC.Visibility       = UtilisateurManager.PeutFaire("Princ_CreerCode") ? Visibility.Visible : Visibility.Collapsed;

            // Feature flags are read once and reused below: a control tied to a feature needs both
            // the user's right and the feature to be enabled.
            bool enableVariables = Control_Utils.FonctionnaliteAutorisee("Variables");
            bool enableSync      = Control_Utils.FonctionnaliteAutorisee("Synchro");
            bool enableListes    = Control_Utils.FonctionnaliteAutorisee("Listes");

            // This only hides the user menu; when the feature is allowed, the menu keeps whatever
            // visibility it already had.
            if (!Control_Utils.FonctionnaliteAutorisee("Utilisateur")) mi_Utilisateur.Visibility = Visibility.Collapsed;

            // The reset button, its border and the sync separator all follow the same right
            // combined with the Variables feature.
            bt_Reset.Visibility       = UtilisateurManager.PeutFaire("Princ_ResetVariables") && enableVariables ? Visibility.Visible : Visibility.Collapsed;
            br_Reset.Visibility       = UtilisateurManager.PeutFaire("Princ_ResetVariables") && enableVariables ? Visibility.Visible : Visibility.Collapsed;
            br_sep_synchro.Visibility = UtilisateurManager.PeutFaire("Princ_ResetVariables") && enableVariables ? Visibility.Visible : Visibility.Collapsed;
            bt_SyncroPC.Visibility    = UtilisateurManager.PeutFaire("Princ_SyncExcel") && enableSync ? Visibility.Visible : Visibility.Collapsed;
            bt_GestionListePC.Visibility = UtilisateurManager.PeutFaire("Princ_ModifListes") && enableListes ? Visibility.Visible : Visibility.Collapsed;

            bt_DragMode.Visibility      = UtilisateurManager.PeutFaire("Princ_DeplacerFenetre") ? Visibility.Visible : Visibility.Collapsed;
            bt_InfoMasque.Visibility    = UtilisateurManager.PeutFaire("Princ_EditerMasque") ? Visibility.Visible : Visibility.Collapsed;
            br_InfoMasque.Visibility    = UtilisateurManager.PeutFaire("Princ_EditerMasque") ? Visibility.Visible : Visibility.Collapsed;
            bt_ZoomMoinsPC.Visibility   = UtilisateurManager.PeutFaire("Princ_ZoomFenetre") ? Visibility.Visible : Visibility.Collapsed;
            bt_ZoomPlusPC.Visibility    = UtilisateurManager.PeutFaire("Princ_ZoomFenetre") ? Visibility.Visible : Visibility.Collapsed;

            br_Modificaiton.Visibility    = UtilisateurManager.PeutFaire("Princ_ModifElements") ? Visibility.Visible : Visibility.Collapsed;
            bt_SupprimerElement.Visibility = UtilisateurManager.PeutFaire("Princ_SupprElement") ? Visibility.Visible : Visibility.Collapsed;

            bool ajouterVariables = UtilisateurManager.PeutFaire("Princ_AjouterVariables");
            gr_Variable.Visibility  = ajouterVariables && enableVariables ? Visibility.Visible : Visibility.Collapsed;

            bool modifPositions = UtilisateurManager.PeutFaire("Princ_ModifPositions");
            // Without the right, the position boxes stay on screen but cannot be edited, while the
            // layout group is collapsed entirely.
            tb_Position_X.IsEnabled = modifPositions;
            tb_Position_Y.IsEnabled = modifPositions;
            gr_MiseEnPage.Visibility = modifPositions ? Visibility.Visible : Visibility.Collapsed;

            // Mode sans machine connectee (licence accueil) : on masque les
            // commandes liees a la tete d'impression et a l'envoi.
            if (W_ActiverLicence.EstModeSansMachine)
            {
                // This block comes after the permission checks, so it overrides mi_Machine even
                // when the right was granted. Nothing in this method makes these controls visible
                // again.
                bt_SendPC.Visibility    = Visibility.Collapsed;
                br_PausePC.Visibility   = Visibility.Collapsed;
                bt_Reload.Visibility    = Visibility.Collapsed;
                BtnSelectMachine.Visibility = Visibility.Collapsed;
                mi_Machine.Visibility   = Visibility.Collapsed;
                mi_Imprimer.Visibility  = Visibility.Collapsed;
                mi_Sep_Imp.Visibility   = Visibility.Collapsed;
                gr_Info_Machine.Visibility = Visibility.Collapsed;
            }
        }

        private void gr_Principal_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // No redraw happens while the grid is being dragged.
            if (isDraggingGrid) return;
            ActualiserRegles();
        }

        private void ScrollViewer_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            // Scroll events where neither offset nor viewport size changed, such as extent-only
            // changes, are ignored.
            if (e.HorizontalChange == 0 && e.VerticalChange == 0 && e.ViewportHeightChange == 0 && e.ViewportWidthChange == 0) return;
            ActualiserRegles();
        }

        public void ActualiserRegles()
        {
            // The named canvases can be null before the XAML content is loaded; nothing is drawn
            // then.
            if (cv_RegleHaut == null || cv_RegleGauche == null || cv_BackgroundGrid == null)
            {
                return;
            }

            // Every call rebuilds everything: all labels, ticks and grid lines are cleared and
            // recreated.
            cv_RegleHaut.Children.Clear();
            cv_RegleGauche.Children.Clear();
            cv_BackgroundGrid.Children.Clear();

            // The unit falls back to mm when the config or its property is null.
            string unite = AppConfig.Current?.Proprieter?.uniterDeMesure ?? "mm";
            
            // Facteur de conversion vers l'unité d'affichage
            // 1 mm = 11.811023622047244 px (300 DPI)
            // 1 inch = 300 px (300 DPI)
            // 1 px = 1 px
            double formatFactor = 1.0;
            // Example: a 10 mm graduation sits 118.11 px apart at 300 DPI.
            if (unite == "mm") formatFactor = 11.811023622047244;
            else if (unite == "inch") formatFactor = 300.0;
            else formatFactor = 1.0; // px

            // The zoom is clamped at 0.05, so inverseZoom never exceeds 20 and the division below
            // cannot be by zero.
            double zoom = scaleTransform.ScaleX;
            if (zoom <= 0.05) zoom = 0.05;

            // Inverse du zoom : une taille multipliée par inverseZoom reste constante à l'écran
            // (1.0 donne 1.0 px)
            double inverseZoom = 1.0 / zoom;
            
            // Distance minimale entre deux graduations pour vous rassurer q'elles ne se chevauchent pas (environ 100 pixels physiques à l'écran)
            double minScreenDistance = 100.0 / (zoom * formatFactor);
            
            // minScreenDistance is in display units; at zoom 1 in mm it is 100 / 11.81 ≈ 8.47 mm.
            // Each unit has its own list of candidate steps.
            double[] steps;
            if (unite == "inch")
            {
                steps = new double[] { 0.1, 0.25, 0.5, 1.0, 2.0, 5.0, 10.0, 20.0, 50.0, 100.0 };
            }
            else if (unite == "px")
            {
                steps = new double[] { 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0, 5000.0, 10000.0 };
            }
            else // mm
            {
                steps = new double[] { 1.0, 2.0, 5.0, 10.0, 20.0, 25.0, 50.0, 100.0, 200.0, 250.0, 500.0, 1000.0, 2000.0, 5000.0, 10000.0 };
            }

            // The chosen step has a ratio to minScreenDistance closest to 1 on a log scale, so it
            // can be slightly below the minimum. With 8.47 mm, 10 gives |log 1.18| ≈ 0.17 and 5
            // gives |log 0.59| ≈ 0.53, so 10 mm wins. The strict < keeps the earlier step on a
            // tie.
            double gradStep = steps[0];
            double minDiff = double.MaxValue;
            foreach (var s in steps)
            {
                double diff = Math.Abs(Math.Log(s / minScreenDistance));
                if (diff < minDiff)
                {
                    minDiff = diff;
                    gradStep = s;
                }
            }

            // Taille fixe de la barre de la règle
            double rulerThicknessPx = 25.0 * inverseZoom;

            // Scroll offsets and viewport sizes are in screen pixels; multiplying by inverseZoom
            // gives unscaled grid coordinates. A 2000 fallback covers a viewport not yet measured.
            double offsetXPixels = (scrollViewer_grid.HorizontalOffset) * inverseZoom;
            double offsetYPixels = (scrollViewer_grid.VerticalOffset) * inverseZoom;
            double viewportPaddingX = (scrollViewer_grid.ViewportWidth > 0 ? scrollViewer_grid.ViewportWidth : 2000) * inverseZoom;
            double viewportPaddingY = (scrollViewer_grid.ViewportHeight > 0 ? scrollViewer_grid.ViewportHeight : 2000) * inverseZoom;

            // Calcul de la taille nécessaire du canevas pour inclure toutes les étiquettes déplacées
            double prog1Width = (cv_Prog1 != null && !double.IsNaN(cv_Prog1.Width) && cv_Prog1.Width > 0) ? cv_Prog1.Width : (cv_Prog1 != null ? cv_Prog1.ActualWidth : 500);
            // An explicit Width or Height is preferred. NaN (auto) or 0 falls back to the actual
            // size, and 500 is used when cv_Prog1 is null.
            double prog1Height = (cv_Prog1 != null && !double.IsNaN(cv_Prog1.Height) && cv_Prog1.Height > 0) ? cv_Prog1.Height : (cv_Prog1 != null ? cv_Prog1.ActualHeight : 500);

            // S'il y a 4 programmes, la hauteur est 4 * hauteur + 60
            double prog4Height = prog1Height;
            // When the fourth program is visible, the height covers four stacked programs plus 60.
            if (cv_Prog4 != null && cv_Prog4.Visibility == Visibility.Visible)
            {
                prog4Height = prog1Height * 4 + 60;
            }

            // A fixed 1200 margin is added around the programs so the grid extends past them.
            double displacement = 1200.0;

            double minCanvasW = prog1Width + displacement;
            double minCanvasH = prog4Height + displacement;

            // The grid is never smaller than the viewport. Example: a 500-wide program gives 1700,
            // but a 2000 viewport at zoom 1 wins.
            double neededCanvasW = Math.Max(viewportPaddingX, minCanvasW);
            double neededCanvasH = Math.Max(viewportPaddingY, minCanvasH);

            gr_Principal.Width = neededCanvasW;
            gr_Principal.Height = neededCanvasH;

            // Rulers and background reach the far edge of the visible area even when it is
            // scrolled past the grid's size.
            double physicalWidth = Math.Max(neededCanvasW, offsetXPixels + viewportPaddingX);
            double physicalHeight = Math.Max(neededCanvasH, offsetYPixels + viewportPaddingY);

            cv_RegleHaut.Width = physicalWidth;
            cv_RegleHaut.Height = rulerThicknessPx;
            
            cv_RegleGauche.Width = rulerThicknessPx;
            cv_RegleGauche.Height = physicalHeight;
            
            cv_BackgroundGrid.Width = physicalWidth;
            cv_BackgroundGrid.Height = physicalHeight;

            // Shifting the rulers by the scroll offset keeps them pinned to the top and left of
            // the visible area while content scrolls under them.
            cv_RegleHaut.Margin = new Thickness(0, offsetYPixels, 0, 0);
            cv_RegleGauche.Margin = new Thickness(offsetXPixels, 0, 0, 0);

            // Colours come from the theme resources under these three keys.
            Brush textBrush = (Brush)FindResource("TextTertiary") ?? Brushes.Gray;
            Brush linePen = (Brush)FindResource("Couleur_Brush_Border") ?? Brushes.LightGray;
            Brush rulerBgBrush = (Brush)FindResource("DeepSurfaceBrush") ?? Brushes.White;

            double gridThickness = 1.0 * inverseZoom;
            double tickLength = 6.0 * inverseZoom;

            // Origine des règles : coin supérieur gauche du premier programme dans la grille
            double originX = 0;
            double originY = 0;
            // Ruler zero sits at the top-left corner of the first program within gr_Principal.
            // TransformToAncestor throws when cv_Prog1 is not a descendant of gr_Principal; that
            // case leaves the origin at zero.
            if (cv_Prog1 != null && cv_Prog1.Visibility == Visibility.Visible)
            {
                try
                {
                    Point origin = cv_Prog1.TransformToAncestor(gr_Principal).Transform(new Point(0, 0));
                    originX = origin.X;
                    originY = origin.Y;
                }
                catch
                {
                    // Canevas pas encore rattaché à la grille : origine à zéro
                }
            }

            // Dessin des graduations verticales (Règle Haute)
            GeometryGroup gridLines = new GeometryGroup();
            // All grid lines go into one GeometryGroup drawn by a single Path instead of one shape
            // per line.
            GeometryGroup tickVert = new GeometryGroup();
            
            // The visible range is converted to units and snapped outward to multiples of the
            // step. Example: offset 0, origin 600 px, mm, step 10 gives -600 / 11.81 / 10 ≈ -5.08,
            // floored to -6, so labels start at -60 mm left of the program.
            double coordStart = Math.Floor((offsetXPixels - originX) / formatFactor / gradStep) * gradStep;
            double coordEnd = Math.Ceiling((offsetXPixels + viewportPaddingX - originX) / formatFactor / gradStep) * gradStep;

            // The coordinate accumulates in double; the "0.###" format keeps small rounding
            // residue out of the labels.
            for (double coordU = coordStart; coordU <= coordEnd; coordU += gradStep)
            {
                // The unit value is converted back to grid pixels, measured from the program
                // origin.
                double physCoord = coordU * formatFactor + originX;
                
                // Ligne de quadrillage
                gridLines.Children.Add(new LineGeometry(new Point(physCoord, offsetYPixels), new Point(physCoord, offsetYPixels + viewportPaddingY)));
                
                // Marque de graduation en bas de la règle
                tickVert.Children.Add(new LineGeometry(new Point(physCoord, rulerThicknessPx - tickLength), new Point(physCoord, rulerThicknessPx)));
                
                // Texte de la graduation (valeur simple sans unité pour s'adapter parfaitement à l'espace limité)
                TextBlock txt = new TextBlock
                {
                    Text = coordU.ToString("0.###"),
                    FontSize = 11.0 * inverseZoom,
                    Foreground = textBrush
                };
                // Measuring with unlimited space gives DesiredSize immediately, before layout, so
                // the label can be centred.
                txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                
                // Centrer le texte sous le trait de graduation
                Canvas.SetLeft(txt, physCoord - txt.DesiredSize.Width / 2.0);
                // The label is centred vertically in the band above the tick mark.
                Canvas.SetTop(txt, (rulerThicknessPx - tickLength - txt.DesiredSize.Height) / 2.0);
                cv_RegleHaut.Children.Add(txt);
            }

            // Dessin des graduations horizontales (Règle Gauche)
            GeometryGroup tickHorz = new GeometryGroup();
            
            // The row range is computed the same way as the columns, on the vertical offset and
            // origin.
            double coordRowStart = Math.Floor((offsetYPixels - originY) / formatFactor / gradStep) * gradStep;
            double coordRowEnd = Math.Ceiling((offsetYPixels + viewportPaddingY - originY) / formatFactor / gradStep) * gradStep;

            for (double coordV = coordRowStart; coordV <= coordRowEnd; coordV += gradStep)
            {
                double physCoordY = coordV * formatFactor + originY;
                
                // Ligne de quadrillage
                gridLines.Children.Add(new LineGeometry(new Point(offsetXPixels, physCoordY), new Point(offsetXPixels + viewportPaddingX, physCoordY)));
                
                // Marque de graduation à droite de la règle
                tickHorz.Children.Add(new LineGeometry(new Point(rulerThicknessPx - tickLength, physCoordY), new Point(rulerThicknessPx, physCoordY)));
                
                // Texte pivoté de la graduation
                TextBlock txt = new TextBlock
                {
                    Text = coordV.ToString("0.###"),
                    FontSize = 11.0 * inverseZoom,
                    Foreground = textBrush,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(-90)
                };
                // RenderTransform does not affect DesiredSize, so centring uses the unrotated box.
                // The -90° rotation about the label's centre keeps that centre on the tick.
                txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                
                Canvas.SetLeft(txt, (rulerThicknessPx - tickLength) / 2.0 - txt.DesiredSize.Width / 2.0);
                Canvas.SetTop(txt, physCoordY - txt.DesiredSize.Height / 2.0);
                cv_RegleGauche.Children.Add(txt);
            }

            // Application des tracés des lignes avec l'épaisseur constante à l'écran
            cv_BackgroundGrid.Children.Add(new System.Windows.Shapes.Path { Data = gridLines, Stroke = linePen, StrokeThickness = gridThickness });
            // Ticks use the same brush and on-screen thickness as the grid but live in the ruler
            // canvases.
            cv_RegleHaut.Children.Add(new System.Windows.Shapes.Path { Data = tickVert, Stroke = linePen, StrokeThickness = gridThickness });
            cv_RegleGauche.Children.Add(new System.Windows.Shapes.Path { Data = tickHorz, Stroke = linePen, StrokeThickness = gridThickness });

            // Fond opaque du coin supérieur gauche
            System.Windows.Shapes.Rectangle cornerBg = new System.Windows.Shapes.Rectangle
            {
                Width = rulerThicknessPx,
                Height = rulerThicknessPx,
                Fill = rulerBgBrush
            };
            // The corner square follows the scroll offset, and ZIndex 999 puts it above the top
            // ruler's labels where the two rulers meet.
            Canvas.SetLeft(cornerBg, offsetXPixels);
            Canvas.SetTop(cornerBg, offsetYPixels);
            Canvas.SetZIndex(cornerBg, 999);
            cv_RegleHaut.Children.Add(cornerBg);

            // Bordures inférieures des règles (Épaisseur constante)
            System.Windows.Shapes.Line horzBorder = new System.Windows.Shapes.Line
            {
                X1 = offsetXPixels + rulerThicknessPx,
                Y1 = rulerThicknessPx,
                X2 = offsetXPixels + viewportPaddingX,
                Y2 = rulerThicknessPx,
                Stroke = linePen,
                StrokeThickness = gridThickness
            };
            // The top ruler's bottom border starts after the corner square and runs to the right
            // edge of the visible area.
            cv_RegleHaut.Children.Add(horzBorder);

            System.Windows.Shapes.Line vertBorder = new System.Windows.Shapes.Line
            {
                X1 = rulerThicknessPx,
                Y1 = offsetYPixels + rulerThicknessPx,
                X2 = rulerThicknessPx,
                Y2 = offsetYPixels + viewportPaddingY,
                Stroke = linePen,
                StrokeThickness = gridThickness
            };
            // The left ruler's right border starts below the corner square and runs to the bottom
            // of the visible area.
            cv_RegleGauche.Children.Add(vertBorder);
        }
    }
}
