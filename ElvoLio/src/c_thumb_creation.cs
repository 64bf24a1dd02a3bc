/*
 * Builds the square resize handles, the round rotate handle and an optional radius handle that sit
 * over an element's Grid. It also keeps their cursors and on-screen size in step with the Grid's
 * rotation and the interface zoom. creationDesthumb is the entry point: it reads the Grid's
 * RotateTransform angle, gets handles from CreateThumb, CreateRotateThumb and CreateRadiusThumb,
 * and adds them to the Grid's children. Every handle is wired to one shared C_thumb_mouvement
 * instance and is scaled by the inverse of the zoom so it keeps the same apparent size.
 * ActualiserCurseursThumbs and UpdateThumbsScaleEnTempsReel later find those children again by
 * type and name prefix, so the prefixes given at creation must stay as they are.
 */
using ElvoLio.Controleur.Indispensable;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ElvoLio
{
    internal class c_thumb_creation
    {
        /// <summary>
        /// A single handler object shared by every handle this instance creates; drag events from
        /// every Grid it decorates are routed to its methods.
        /// </summary>
        C_thumb_mouvement thumb_Mouvement = new C_thumb_mouvement();
        /// <summary>
        /// Counter appended to each handle name so that names differ. It is never reset, so it
        /// keeps rising across calls: topLeftThumb1, then topRightThumb2, and so on. Name lookups
        /// elsewhere use StartsWith, so the suffix does not affect them.
        /// </summary>
        private int numThumb = 1;
        /// <summary>
        /// Supplies the localized tooltip text of the rotate handle.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;
        //I/ Propriétés
        #region //propriétés
        double offsetMargin = -5;
        #endregion

        /// <summary>
        /// Maps one of the four two-way resize cursors to the cursor whose axis best matches that
        /// axis turned by rotationAngle degrees. The axis angles are SizeWE 0, SizeNWSE 45, SizeNS
        /// 90 and SizeNESW 135. Any other cursor is returned unchanged. Example: SizeNWSE with a 30
        /// degree rotation gives 75, which snaps to 90 and yields SizeNS.
        /// </summary>
        public static Cursor GetRotatedCursor(Cursor baseCursor, double rotationAngle)
        {
            double cursorAngle;

            if (baseCursor == Cursors.SizeWE) cursorAngle = 0;
            else if (baseCursor == Cursors.SizeNWSE) cursorAngle = 45;
            else if (baseCursor == Cursors.SizeNS) cursorAngle = 90;
            else if (baseCursor == Cursors.SizeNESW) cursorAngle = 135;
            else return baseCursor; 

            // Resize axes repeat every 180 degrees, so the sum is folded into [0, 180). Adding 180
            // before the second modulo keeps negative angles positive: 0 + (-30) gives -30 % 180 =
            // -30, then 150 % 180 = 150, which maps to SizeNESW.
            double targetAngle = ((cursorAngle + rotationAngle) % 180 + 180) % 180;

            // Snaps to the nearest multiple of 45, and values of 157.5 or more become 180, which
            // is the same axis as 0. Exact midpoints use .NET's default to-even rounding, so 22.5
            // gives 0 and 67.5 gives 90.
            double snappedAngle = Math.Round(targetAngle / 45.0) * 45.0;

            if (snappedAngle == 0 || snappedAngle == 180) return Cursors.SizeWE;
            if (snappedAngle == 45) return Cursors.SizeNWSE;
            if (snappedAngle == 90) return Cursors.SizeNS;
            if (snappedAngle == 135) return Cursors.SizeNESW;

            // A NaN rotation reaches this line because every comparison above is false, so the
            // unrotated cursor is kept.
            return baseCursor;
        }
        /// <summary>
        /// Re-picks the cursor of each resize handle in the Grid, for use after its rotation
        /// changes. The base cursor is inferred from the handle's name prefix, so unnamed handles,
        /// unknown names and the rotate handle keep their current cursor.
        /// </summary>
        public void ActualiserCurseursThumbs(Grid parentGrid)
        {
            if (parentGrid == null) return;

            double currentRotationAngle = 0;
            // Only a RotateTransform set directly as the RenderTransform is read; any other
            // transform, including a TransformGroup, leaves the angle at 0.
            if (parentGrid.RenderTransform is RotateTransform rt)
            {
                currentRotationAngle = rt.Angle;
            }

            foreach (var child in parentGrid.Children)
            {
                // The rotate handle keeps its hand cursor, so it is excluded before the name
                // tests.
                if (child is Thumb thumb && !string.IsNullOrEmpty(thumb.Name) && !thumb.Name.StartsWith("rotateThumb"))
                {
                    Cursor base_Cursor = Cursors.Arrow;

                    if (thumb.Name.StartsWith("topLeftThumb") || thumb.Name.StartsWith("bottomRightThumb")) base_Cursor = Cursors.SizeNWSE;
                    else if (thumb.Name.StartsWith("topRightThumb") || thumb.Name.StartsWith("bottomLeftThumb")) base_Cursor = Cursors.SizeNESW;
                    else if (thumb.Name.StartsWith("topMiddleThumb") || thumb.Name.StartsWith("bottomMiddleThumb")) base_Cursor = Cursors.SizeNS;
                    else if (thumb.Name.StartsWith("leftMiddleThumb") || thumb.Name.StartsWith("rightMiddleThumb")) base_Cursor = Cursors.SizeWE;

                    if (base_Cursor != Cursors.Arrow)
                    {
                        thumb.Cursor = GetRotatedCursor(base_Cursor, currentRotationAngle);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 10 by 10 resize handle aligned to a corner or edge of the parent Grid, with the
        /// caller's cursor and the three drag handlers attached. The name passed in becomes the
        /// prefix that ActualiserCurseursThumbs matches later.
        /// </summary>
        public Thumb CreateThumb(string name, HorizontalAlignment hAlign, VerticalAlignment vAlign, Cursor cursor, DragDeltaEventHandler dragEvent, DragStartedEventHandler dragStart, DragCompletedEventHandler dragComplet)
        {
            double zoom = ElvoLio.Settings.AppConfig.Current.Interface.zoomSituation;
            // Scale is 1/zoom so the handle's apparent size stays constant; zoom 2 gives scale
            // 0.5. A zero or negative zoom falls back to scale 1, which avoids a division by zero.
            double handleScale = zoom > 0 ? (1.0 / zoom) : 1.0;

            // The -5 margin is half the 10-unit size, so a handle aligned to an edge straddles
            // that edge. Scaling about the centre (0.5, 0.5) keeps it straddling at any zoom.
            Thumb thumb = new Thumb
            {
                Name = name + numThumb.ToString(),
                Width = 10,
                Height = 10,
                HorizontalAlignment = hAlign,
                VerticalAlignment = vAlign,
                Cursor = cursor,
                Margin = new Thickness(offsetMargin),
                RenderTransform = new ScaleTransform(handleScale, handleScale),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            numThumb++;
            // Top and bottom edge handles become 14 wide, and left and right ones 14 tall, so they
            // are oblong along their edge. Contains is tested on the name before the counter is
            // appended.
            if (name.Contains("topMiddleThumb") || name.Contains("bottomMiddleThumb")) thumb.Width = 14;//10 + 4
            if (name.Contains("leftMiddleThumb") || name.Contains("rightMiddleThumb")) thumb.Height = 14;//10 + 4

            // The template is a single Border built in code. SetResourceReference makes the
            // brushes follow the current resource dictionaries, so a change of those resources
            // recolours the handle.
            var border_Style_factory = new FrameworkElementFactory(typeof(Border));
            border_Style_factory.SetResourceReference(Border.BorderBrushProperty, "Indigo600");
            border_Style_factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border_Style_factory.SetResourceReference(Border.BackgroundProperty, "Couleur_BackGround_White");
            border_Style_factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));

            ControlTemplate thumb_Style_template = new ControlTemplate(typeof(Thumb));
            thumb_Style_template.VisualTree = border_Style_factory;

            thumb.Template = thumb_Style_template;
            thumb.Focusable = true;

            thumb.DragStarted += dragStart;
            thumb.DragDelta += dragEvent;
            thumb.DragCompleted += dragComplet;

            return thumb;
        }

        /// <summary>
        /// Builds the 24 by 24 rotate handle, centred above the Grid's top edge, with a localized
        /// tooltip and a glyph drawn in the Material_Symbols_Outlined font resource.
        /// </summary>
        public Thumb CreateRotateThumb(string name, DragDeltaEventHandler dragEvent, DragStartedEventHandler dragStart, DragCompletedEventHandler dragComplet)
        {
            double zoom = ElvoLio.Settings.AppConfig.Current.Interface.zoomSituation;
            double handleScale = zoom > 0 ? (1.0 / zoom) : 1.0;
            // The top margin of -35 times the scale lifts the handle above the top edge, by 17.5
            // units at zoom 2. The equal -200 side margins keep it centred.
            // UpdateThumbsScaleEnTempsReel rebuilds this same margin, so both must change
            // together.
            Thumb thumb = new Thumb
            {
                Name = name + numThumb.ToString(),
                Width = 24,
                Height = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand,
                Margin = new Thickness(-200, -35 * handleScale, -200, -200),
                ToolTip = _lang.GetFromPage("Main", "pivoter_element"),
                RenderTransform = new ScaleTransform(handleScale, handleScale),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            numThumb++;

            var border_Style_factory = new FrameworkElementFactory(typeof(Border));
            border_Style_factory.SetResourceReference(Border.BackgroundProperty, "Couleur_BackGround_White");    
            border_Style_factory.SetResourceReference(Border.BorderBrushProperty, "Indigo600");
            border_Style_factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // A corner radius of 12 on a 24-unit square draws the border as a circle.
            border_Style_factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));

            var icon_Style_factory = new FrameworkElementFactory(typeof(TextBlock));
            icon_Style_factory.SetValue(TextBlock.TextProperty, "\ue418");
            icon_Style_factory.SetResourceReference(TextBlock.FontFamilyProperty, "Material_Symbols_Outlined");
            icon_Style_factory.SetValue(TextBlock.FontSizeProperty, 16.0);
            icon_Style_factory.SetResourceReference(TextBlock.ForegroundProperty, "Indigo600");
            icon_Style_factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            icon_Style_factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border_Style_factory.AppendChild(icon_Style_factory);

            ControlTemplate thumb_Style_template = new ControlTemplate(typeof(Thumb))
            {
                VisualTree = border_Style_factory
            };

            thumb.Template = thumb_Style_template;
            thumb.Focusable = true;

            thumb.DragStarted += dragStart;
            thumb.DragDelta += dragEvent;
            thumb.DragCompleted += dragComplet;

            return thumb;
        }

        /// <summary>
        /// Builds the 20 by 20 radius handle at the Grid's top-right corner, with a vertical-resize
        /// cursor and the given drag handlers.
        /// </summary>
        public Thumb CreateRadiusThumb(string name, double currentRadius, DragDeltaEventHandler dragEvent, DragStartedEventHandler dragStart, DragCompletedEventHandler dragComplet)
        {
            double zoom = ElvoLio.Settings.AppConfig.Current.Interface.zoomSituation;
            double handleScale = zoom > 0 ? (1.0 / zoom) : 1.0;
            // The -30 right margin places the handle outside the Grid's right edge.
            Thumb thumb = new Thumb
            {
                Name = name + numThumb.ToString(),
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.SizeNS,
                Margin = new Thickness(0, 0, -30, -9999),
                ToolTip = "Arrondir / Courber (Glissez vers le haut/bas)",
                RenderTransform = new ScaleTransform(handleScale, handleScale),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            numThumb++;

            var border_Style_factory = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border_Style_factory.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Couleur_BackGround_White");
            // Border and glyph use the Banner_Warning_Bg resource, which sets this handle apart
            // from the Indigo600 resize and rotate handles.
            border_Style_factory.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Banner_Warning_Bg");
            border_Style_factory.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            border_Style_factory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(10));

            var icon_Style_factory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            icon_Style_factory.SetValue(System.Windows.Controls.TextBlock.TextProperty, "\ue8d6");
            icon_Style_factory.SetResourceReference(System.Windows.Controls.TextBlock.FontFamilyProperty, "Material_Symbols_Outlined");
            icon_Style_factory.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 14.0);
            icon_Style_factory.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Banner_Warning_Bg");
            icon_Style_factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            icon_Style_factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border_Style_factory.AppendChild(icon_Style_factory);

            ControlTemplate thumb_Style_template = new ControlTemplate(typeof(Thumb))
            {
                VisualTree = border_Style_factory
            };

            thumb.Template = thumb_Style_template;
            thumb.Focusable = true;

            thumb.DragStarted += dragStart;
            thumb.DragDelta += dragEvent;
            thumb.DragCompleted += dragComplet;

            return thumb;
        }

        /// <summary>
        /// Adds the full set of handles to parentGrid, or nothing if the current user lacks the
        /// Princ_ModifElements permission. The starting cursors already account for the Grid's
        /// rotation. A second call without removing the first set adds a second set of handles.
        /// </summary>
        public void creationDesthumb(Grid parentGrid)
        {
            if (!ElvoLio.Settings.UtilisateurManager.PeutFaire("Princ_ModifElements")) return;
            double currentRotationAngle = 0;
            if (parentGrid.RenderTransform is RotateTransform rt) currentRotationAngle = rt.Angle;

            // Corner handles start drags with Thumb_DragStarted, the four edge handles below use
            // Thumb_DragStarted_Coter, and all eight share Thumb_DragCompleted.
            Thumb thumbTopLeft = CreateThumb("topLeftThumb", HorizontalAlignment.Left, VerticalAlignment.Top, GetRotatedCursor(Cursors.SizeNWSE, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.TopLeftThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb thumbTopRight = CreateThumb("topRightThumb", HorizontalAlignment.Right, VerticalAlignment.Top, GetRotatedCursor(Cursors.SizeNESW, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.TopRightThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb thumbBottomLeft = CreateThumb("bottomLeftThumb", HorizontalAlignment.Left, VerticalAlignment.Bottom, GetRotatedCursor(Cursors.SizeNESW, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.BottomLeftThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb thumbBottomRight = CreateThumb("bottomRightThumb", HorizontalAlignment.Right, VerticalAlignment.Bottom, GetRotatedCursor(Cursors.SizeNWSE, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.BottomRightThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb thumbTopMiddle = CreateThumb("topMiddleThumb", HorizontalAlignment.Center, VerticalAlignment.Top, GetRotatedCursor(Cursors.SizeNS, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.TopMiddleThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted_Coter), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb thumbBottomMiddle = CreateThumb("bottomMiddleThumb", HorizontalAlignment.Center, VerticalAlignment.Bottom, GetRotatedCursor(Cursors.SizeNS, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.BottomMiddleThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted_Coter), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb thumbLeftMiddle = CreateThumb("leftMiddleThumb", HorizontalAlignment.Left, VerticalAlignment.Center, GetRotatedCursor(Cursors.SizeWE, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.LeftMiddleThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted_Coter), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb thumbRightMiddle = CreateThumb("rightMiddleThumb", HorizontalAlignment.Right, VerticalAlignment.Center, GetRotatedCursor(Cursors.SizeWE, currentRotationAngle),
                new DragDeltaEventHandler(thumb_Mouvement.RightMiddleThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.Thumb_DragStarted_Coter), new DragCompletedEventHandler(thumb_Mouvement.Thumb_DragCompleted));

            Thumb rotateThumb = CreateRotateThumb("rotateThumb",
                new DragDeltaEventHandler(thumb_Mouvement.RotateThumb_DragDelta), new DragStartedEventHandler(thumb_Mouvement.RotateThumb_DragStarted), new DragCompletedEventHandler(thumb_Mouvement.RotateThumb_DragCompleted));

            // A radius handle is offered only for a Grid holding a TextBox or, failing that, a
            // named Rectangle whose name lacks curseur. The Rectangle is searched for only when no
            // TextBox is found, so a TextBox takes priority.
            var textBox = parentGrid.Children.OfType<System.Windows.Controls.TextBox>().FirstOrDefault();
            var cadre = textBox == null ? parentGrid.Children.OfType<System.Windows.Shapes.Rectangle>().FirstOrDefault(r => r.Name != null && !r.Name.Contains("curseur")) : null;

            if (textBox != null)
            {
                // For a TextBox the fixed value 40 is passed as the radius; for a Rectangle its
                // RadiusX is passed instead.
                Thumb radiusThumb = CreateRadiusThumb("radiusThumb", 40,
                    new DragDeltaEventHandler(thumb_Mouvement.RadiusThumb_DragDelta),
                    new DragStartedEventHandler(thumb_Mouvement.RadiusThumb_DragStarted),
                    new DragCompletedEventHandler(thumb_Mouvement.RadiusThumb_DragCompleted));
                // The radius handle is added before the others, so it draws beneath them wherever
                // they overlap.
                parentGrid.Children.Add(radiusThumb);
            }
            else if (cadre != null)
            {
                Thumb radiusThumb = CreateRadiusThumb("radiusThumb", cadre.RadiusX,
                    new DragDeltaEventHandler(thumb_Mouvement.RadiusThumb_DragDelta),
                    new DragStartedEventHandler(thumb_Mouvement.RadiusThumb_DragStarted),
                    new DragCompletedEventHandler(thumb_Mouvement.RadiusThumb_DragCompleted));
                parentGrid.Children.Add(radiusThumb);
            }
            parentGrid.Children.Add(thumbTopLeft);
            parentGrid.Children.Add(thumbTopRight);
            parentGrid.Children.Add(thumbBottomLeft);
            parentGrid.Children.Add(thumbBottomRight);

            parentGrid.Children.Add(thumbTopMiddle);
            parentGrid.Children.Add(thumbBottomMiddle);
            parentGrid.Children.Add(thumbLeftMiddle);
            parentGrid.Children.Add(thumbRightMiddle);

            // The rotate handle is added last, so it draws above all the other handles.
            parentGrid.Children.Add(rotateThumb);
        }

        /// <summary>
        /// Re-applies the 1/zoom scale to every Thumb in the Grid, and rescales the br_Contour
        /// Border's thickness and margin to match. It is static, so it acts on whatever Thumb
        /// children it finds, whichever instance created them.
        /// </summary>
        public static void UpdateThumbsScaleEnTempsReel(Grid parentGrid)
        {
            if (parentGrid == null) return;
            double zoom = ElvoLio.Settings.AppConfig.Current.Interface.zoomSituation;
            double handleScale = zoom > 0 ? (1.0 / zoom) : 1.0;

            foreach (var child in parentGrid.Children)
            {
                if (child is Thumb t)
                {
                    // A new ScaleTransform replaces the old one instead of having its values
                    // edited.
                    t.RenderTransform = new ScaleTransform(handleScale, handleScale);
                    t.RenderTransformOrigin = new Point(0.5, 0.5);

                    // Only the rotate handle's margin depends on scale, and it must stay equal to
                    // the formula in CreateRotateThumb.
                    if (t.Name != null && t.Name.StartsWith("rotateThumb"))
                        t.Margin = new Thickness(-200, -35 * handleScale, -200, -200);
                }
                else if (child is Border b && b.Name == "br_Contour")
                {
                    // The outline keeps an apparent 1-unit thickness and 2-unit outset; at zoom
                    // 0.5 it becomes 2 thick with a margin of -4.
                    b.BorderThickness = new Thickness(1 * handleScale);
                    b.Margin = new Thickness(-2 * handleScale);
                }
            }
        }
    }
}
