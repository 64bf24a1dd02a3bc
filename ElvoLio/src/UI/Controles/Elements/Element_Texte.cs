/*
 * Creates, restores, duplicates and edits text elements on a canvas. Each element is a Grid
 * holding a hidden TextBox that keeps the text and font settings, a Path that draws the text as
 * geometry, a selection Path and a selection rectangle. New, duplicated and reloaded elements all
 * configure the TextBox, register the element in ElementTexteEnregistre.TousLesElements and call
 * MettreAJourGeometrie. That method rebuilds glyph, decoration, selection and caret geometry,
 * either along a circle or as wrapped, aligned lines, then resizes the grid around it while
 * keeping its anchor point still. Typing reaches the same rebuild through TextBox_TextChanged, and
 * font, alignment, spacing, width limit and size changes go through Controle_Z_Y with paired apply
 * and revert actions. Per-grid state lives in AssociationTypographie, AssociationLimiteTexte and
 * AssociationAncrage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Main;

namespace ElvoLio.UI.Controles.Elements
{
    /// <summary>
    /// The static Instance gives one shared set of name counters to code that uses it, while the
    /// static members such as MettreAJourGeometrie, ModifierTaille and the rotation helpers work on
    /// any grid without an instance.
    /// </summary>
    class Element_Texte
    {
        /// <summary>
        /// Shortcut to the LanguageManager singleton; duplication uses it to build localized
        /// element names.
        /// </summary>
        static LanguageManager _lang => LanguageManager.Instance;

        Control_Utils utils = new();
        Gestion_Des_Logs logs = new();
        /// <summary>
        /// Next number for names of the form Texte_{n}; it is taken for every new or duplicated
        /// text, date texts included, because a date text is renamed only after this number has
        /// been used.
        /// </summary>
        public int id_Texte = 1;
        /// <summary>
        /// Next number for date text names; it is incremented only when a date text is actually
        /// named, so a new date text advances both this counter and id_Texte.
        /// </summary>
        public int id_Texte_Date = 1;
        /// <summary>
        /// Elements created through other instances made with new have their own counters, so
        /// numbering is only sequential within one instance.
        /// </summary>
        public static Element_Texte Instance { get; } = new Element_Texte();

        /// <summary>
        /// Builds the context menu that getInsererTexte attaches to each new TextBox.
        /// </summary>
        C_Controle_ContexteMenu context_Menu = new();
        #region methode getInserer Texte
        /// <summary>
        /// Creates a new text element in canvasParent with the configured default look, registers
        /// it and draws it; when TexteDate is true the text is the current date and is tracked by
        /// AssociationDate. It also bumps the usage counters in AppConfig and, when someone is
        /// logged in, the user's element count, then saves both.
        /// </summary>
        public void getInsererTexte(Canvas canvasParent, bool TexteDate = false)
        {
            // The Path shows the text as geometry, the TextBox only stores text and font settings,
            // and the black rectangle starts collapsed and ignores hit testing.
            Path textePath = new Path();
            TextBox texte = new();
            Rectangle rectangleSelection = new() { Fill = Brushes.Black, Visibility = Visibility.Collapsed, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            // Both elements get the same name; CustomizeTextBox overwrites it for date texts.
            textePath.Name = $"Texte_{id_Texte}";
            texte.Name = $"Texte_{id_Texte}";
            id_Texte++;

            // The grid is created inside the canvas first, so the children below have a parent to
            // go into.
            Grid grid_Parent = Element_Grid.Instance.CreerGridDansCanvas(canvasParent, null, texte);
            
            // Children go in the order Path, TextBox, rectangle; MettreAJourGeometrie later
            // inserts the SelectionBox path at index 0, beneath all of them.
            grid_Parent.Children.Add(textePath);
            grid_Parent.Children.Add(texte);
            grid_Parent.Children.Add(rectangleSelection);

            // Defaults are applied before registration and before the first geometry pass, which
            // reads the font, the scale and the text.
            CustomizeTextBox(texte, textePath, grid_Parent, TexteDate);

            context_Menu.GetLeContextMenu(texte, null, null, null);

            // Registration comes before MettreAJourGeometrie so that pass finds the record and can
            // store NativeWidth, NativeHeight and caret positions on it.
            ElementTexteEnregistre.TousLesElements.Add(new ElementTexteEnregistre(grid_Parent, texte, textePath, rectangleSelection, texte.Name));

            MettreAJourGeometrie(texte, textePath);

            // Forces a layout pass so the new grid has actual sizes before it takes focus.
            grid_Parent.UpdateLayout();
            grid_Parent.Focus();

            if (TexteDate)
            {
                AppConfig.Current.Api.TotalDates++;
            }
            else
            {
                AppConfig.Current.Api.TotalTextes++;
            }

            // User statistics are saved only when a user is logged in; AppConfig is saved in both
            // cases.
            if (UtilisateurManager.UtilisateurConnecte != null)
            {
                UtilisateurManager.UtilisateurConnecte.TotalElementsCrees++;
                UtilisateurManager.SauvegarderUtilisateurs();
            }
            AppConfig.Save();
        }
        #endregion

        #region methode getDupliquerTexte
        /// <summary>
        /// Adds a copy of sourceText into grid_Parent, a grid supplied by the caller rather than
        /// one made here. The copy takes the source's visible properties, gets a localized name and
        /// a new number, is drawn and registered, and is finally linked to the source through
        /// AssociationManager.
        /// </summary>
        public void getDuplicationTexte(Canvas canvasParent, Grid grid_Parent, TextBox sourceText, Path sourcePath, Grid sourceGrid, bool TexteDate = false)
        {
            Path textePath = new Path();
            TextBox texte = new();
            Rectangle rectangleSelection = new() { Fill = Brushes.Black, Visibility = Visibility.Collapsed, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };


            // Unlike getInsererTexte, the name prefix comes from the language resources.
            textePath.Name = $"{_lang.GetFromPage("Element", "texte")}_{id_Texte}";
            texte.Name = $"{_lang.GetFromPage("Element", "texte")}_{id_Texte}";
            id_Texte++;
            
            grid_Parent.Children.Add(textePath);
            grid_Parent.Children.Add(texte);
            grid_Parent.Children.Add(rectangleSelection);

            // Copies everything from the source; for date sources this also renames the copy and
            // registers a new AssociationDate for it.
            DuplicateTextBox(texte, textePath, grid_Parent, sourceText, sourcePath, sourceGrid, TexteDate);
            
            // This first pass runs before the record is added below, so it finds no record to
            // store native size or caret data on; a later MettreAJourGeometrie call fills those
            // in.
            MettreAJourGeometrie(texte, textePath);

            ElementTexteEnregistre.TousLesElements.Add(new ElementTexteEnregistre(grid_Parent, texte, textePath, rectangleSelection, texte.Name));
            
            // Runs last, once the copy is drawn and registered.
            Controleur.Variables.AssociationManager.GetAjouterAssociationDepuisExistant(texte, sourceText);
        }
        #endregion

        #region methode CustomizeTextBox
        /// <summary>
        /// Gives the TextBox and Path the configured default colors and font, a fixed font size of
        /// 100, and a ScaleTransform that makes capitals match the configured height. For date
        /// texts it also renames both elements and replaces the text with the current date.
        /// </summary>
        private void CustomizeTextBox(TextBox text, Path textPath, Grid parentGrid, bool texteDate = false)
        {
            BrushConverter brushConverter = new BrushConverter();
            Control_Utils controlUtils = new Control_Utils();

            text.BorderBrush = Brushes.Transparent;
            text.BorderThickness = new Thickness(0);
            
            // An empty setting falls back to black; the same brush fills the Path, which is what
            // actually shows the text.
            string couleurText = AppConfig.Current.Apparence.Texte.Couleur;
            if (string.IsNullOrEmpty(couleurText)) couleurText = "#000000";
            Brush colorText = brushConverter.ConvertFromString(couleurText) as Brush ?? Brushes.Black;
            
            text.Foreground = colorText;
            textPath.Fill = colorText;

            // The background also goes on the grid, because the TextBox itself stays collapsed and
            // never shows its own.
            string couleurFond = AppConfig.Current.Apparence.Texte.CouleurFond;
            if (string.IsNullOrEmpty(couleurFond)) couleurFond = "Transparent";
            Brush colorBackground = brushConverter.ConvertFromString(couleurFond) as Brush ?? Brushes.Transparent;

            text.Background = colorBackground;
            parentGrid.Background = colorBackground;

            // Minimum size of 1 and automatic height; MettreAJourGeometrie later sizes the grid
            // itself around the drawn geometry.
            text.MinWidth = 1;
            textPath.MinWidth = 1;
            text.MinHeight = 1;
            textPath.MinHeight = 1;
            text.Height = double.NaN;
            textPath.Height = double.NaN;

            // Neither element takes keyboard focus; the TextBox is only a text store.
            textPath.Focusable = false;
            text.Focusable = false;
            
            text.FontWeight = FontWeights.Normal;
            // The font size stays at 100 and the visible size comes from the ScaleTransform below,
            // so geometry is always built at this size and then scaled.
            text.FontSize = 100;
            
            string police = AppConfig.Current.Apparence.Texte.Police;
            if (!string.IsNullOrEmpty(police))
                text.FontFamily = new FontFamily(police);

            text.Padding = new Thickness(0);
            textPath.Margin = new Thickness(0);

            // A non-positive configured height falls back to 15 before conversion by
            // convertirAuFormatUtilisateur.
            double hauteurTexte = AppConfig.Current.Apparence.Texte.Hauteur;
            if (hauteurTexte <= 0) hauteurTexte = 15.0;
            double targetActualHeight = controlUtils.convertirAuFormatUtilisateur(hauteurTexte);

            // Measures the drawn height of "TEXT" at size 100 and 96 DPI, the same size the
            // TextBox uses, so the ratio below maps that height onto the target; if the outline
            // has no height, a fallback of 63.5 is used.
            Typeface refTf = new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch);
            FormattedText ftRef = new FormattedText("TEXT", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, refTf, 100, Brushes.Black, 96.0);
            double xHeight = ftRef.BuildGeometry(new Point(0, 0)).Bounds.Height;
            if (xHeight <= 0) xHeight = 100 * 0.635;

            // Example: with a converted target of 60 and a measured height of 70, the scale is
            // about 0.857 on both axes, so capitals draw about 60 units tall.
            double scaleFactorInit = targetActualHeight / xHeight;
            text.LayoutTransform = new ScaleTransform(scaleFactorInit, scaleFactorInit);

            // Top-left alignment puts the Path and the TextBox at the same origin, the grid's
            // top-left corner.
            textPath.VerticalAlignment = VerticalAlignment.Top;
            text.VerticalAlignment = VerticalAlignment.Top;
            textPath.HorizontalAlignment = HorizontalAlignment.Left;
            text.HorizontalAlignment = HorizontalAlignment.Left;

            // The placeholder is set before the TextChanged handler is attached, so it does not
            // run TextBox_TextChanged.
            text.Text = "TEXT";
            text.AcceptsReturn = true;

            // Wrapping here only affects the hidden box; the visible wrapping is done by
            // MettreAJourGeometrie against the AssociationLimiteTexte widths.
            text.Visibility = Visibility.Collapsed;
            text.TextWrapping = TextWrapping.Wrap;
            text.TextChanged += TextBox_TextChanged;

            // Date texts are renamed Texte_Date_{n} and recorded with the format "dd/MM/yyyy
            // HH:mm", automatic update off, and the current time. The Text assignment comes after
            // the handler was attached, so it runs TextBox_TextChanged and draws the date.
            if (texteDate)
            {
                textPath.Name = $"Texte_Date_{id_Texte_Date}";
                text.Name = $"Texte_Date_{id_Texte_Date}";
                id_Texte_Date++;
                string dateActuelle = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                AssociationDate.AssociationsByDate.Add(new AssociationDate(text, "dd/MM/yyyy HH:mm", false, DateTime.Now));
                text.Text = dateActuelle;
            }
        }
        #endregion

        #region MethodeDuplicateTextBox
        /// <summary>
        /// Copies colors, sizes, alignment, font, text, decorations, Tag, scale, render transforms
        /// and typography from the source trio to the target trio. The target TextBox stays
        /// collapsed and unfocusable like every text box created here.
        /// </summary>
        private void DuplicateTextBox(TextBox targetText, Path targetPath, Grid targetGrid, TextBox sourceText, Path sourcePath, Grid sourceGrid, bool texteDate = false)
        {
            // The grid background is copied because the collapsed TextBox does not show its own.
            targetGrid.Background = sourceGrid.Background;

            targetText.Background = sourceText.Background;
            targetText.BorderBrush = sourceText.BorderBrush;
            targetText.BorderThickness = sourceText.BorderThickness;
            targetText.Foreground = sourceText.Foreground;
            targetPath.Fill = sourcePath.Fill;

            targetPath.Focusable = false;
            targetText.Focusable = false;

            targetText.MinWidth = sourceText.MinWidth;
            targetPath.MinWidth = sourcePath.MinWidth;
            targetText.MinHeight = sourceText.MinHeight;
            targetPath.MinHeight = sourcePath.MinHeight;
            targetText.Height = sourceText.Height;
            targetPath.Height = sourcePath.Height;
            targetText.Width = sourceText.Width;
            targetPath.Width = sourcePath.Width;

            targetPath.VerticalAlignment = sourcePath.VerticalAlignment;
            targetText.VerticalAlignment = sourceText.VerticalAlignment;
            targetPath.HorizontalAlignment = sourcePath.HorizontalAlignment;
            targetText.HorizontalAlignment = sourceText.HorizontalAlignment;
            targetPath.Margin = sourcePath.Margin;

            targetText.Padding = sourceText.Padding;
            targetText.FontFamily = sourceText.FontFamily;
            targetText.FontWeight = sourceText.FontWeight;
            targetText.FontSize = sourceText.FontSize;
            // Text is copied before the TextChanged handler is attached further down, so this
            // assignment draws nothing; getDuplicationTexte draws afterwards.
            targetText.Text = sourceText.Text;

            targetText.AcceptsReturn = sourceText.AcceptsReturn;
            targetText.Visibility = Visibility.Collapsed;
            targetText.TextWrapping = sourceText.TextWrapping;
            targetText.TextAlignment = sourceText.TextAlignment;
            targetText.FontStyle = sourceText.FontStyle;
            targetText.TextDecorations = sourceText.TextDecorations;
            targetText.Tag = sourceText.Tag;

            // The copy gets a fresh ScaleTransform with the source's factors instead of the
            // source's own instance; a source without a ScaleTransform gives the copy identity
            // scale.
            if (sourceText.LayoutTransform is ScaleTransform st)
            {
                targetText.LayoutTransform = new ScaleTransform(st.ScaleX, st.ScaleY);
            }
            else
            {
                targetText.LayoutTransform = new ScaleTransform(1, 1);
            }

            // Typography is copied only when the source grid has an entry; otherwise the copy's
            // entry is first created by MettreAJourGeometrie through GetOuCreer.
            AssociationTypographie typographieExistant = AssociationTypographie.AssociationsTypo.FirstOrDefault(a => a.GridParent == sourceGrid);
            if (typographieExistant != null)
            {
                AssociationTypographie typographieDuplique = AssociationTypographie.GetOuCreer(targetGrid);
                typographieDuplique.EspacementCaractere = typographieExistant.EspacementCaractere;
                typographieDuplique.EspacementLigne = typographieExistant.EspacementLigne;
                typographieDuplique.Courbure = typographieExistant.Courbure;
            }
            #region Attached props + clone transforms
            targetPath.RenderTransformOrigin = sourcePath.RenderTransformOrigin;
            targetText.RenderTransformOrigin = sourceText.RenderTransformOrigin;

            // CloneCurrentValue gives the copy its own transform objects, so rotating or flipping
            // one element does not move the other.
            if (sourcePath.RenderTransform != null)
            {
                targetPath.RenderTransform = sourcePath.RenderTransform.CloneCurrentValue();
            }
            if (sourceText.RenderTransform != null)
            {
                targetText.RenderTransform = sourceText.RenderTransform.CloneCurrentValue();
            }
            #endregion
            // Attached after the text copy so that assignment does not fire it.
            targetText.TextChanged += TextBox_TextChanged;

            // A date copy keeps the source's format, auto-update flag and saved date and shows
            // that saved date, not the current time. When the source has no AssociationDate, the
            // copy keeps the plain name and text given above.
            if (texteDate)
            {
                AssociationDate associationDateExistante = AssociationDate.FindAssociation(sourceText);
                if (associationDateExistante != null)
                {
                    targetPath.Name = $"{_lang.GetFromPage("Element", "texte")}_{_lang.GetFromPage("Modification", "Sousmenu_titre_9")}_{id_Texte_Date}";
                    targetText.Name = $"{_lang.GetFromPage("Element", "texte")}_{_lang.GetFromPage("Modification", "Sousmenu_titre_9")}_{id_Texte_Date}";
                    id_Texte_Date++;
                    string dateFormatee = associationDateExistante.DateSave.ToString(associationDateExistante.DateFormat);
                    AssociationDate.AssociationsByDate.Add(new AssociationDate(targetText, associationDateExistante.DateFormat, associationDateExistante.DateAjourAutomatique, associationDateExistante.DateSave));
                    targetText.Text = dateFormatee;
                }
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds a text element from saved attribute strings. textPath and textBox are
        /// configured but not added to gridParent, and their text is not set here, so both should
        /// already be in the grid with their text for the grid sizing and drawing to work. Each
        /// string is parsed leniently with a default on empty or unreadable input; then the element
        /// is drawn, registered and connected to TextBox_TextChanged.
        /// </summary>
        public void CustomizeTextFromXml(
        Path textPath,
        TextBox textBox,
        Grid gridParent,
        string background,
        string borderBrush,
        string foreground,
        string fontSize,
        string width,
        string height,
        string weight,
        string italic,
        string textAlignment,
        string fontFamily,
        string maxWidth,
        string espacementCaractere,
        string ligneEspacement,
        int zIndex,
        string widthScale,
        string heightScale,
        double courbureVal)
        {
            // Only the selection rectangle is created here; it goes after whatever children
            // gridParent already holds.
            Rectangle rectangleSelection = new() { Fill = Brushes.Black, Visibility = Visibility.Collapsed, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            gridParent.Children.Add(rectangleSelection);

            BrushConverter brushConverter = new BrushConverter();
            FontWeightConverter fontWeightConverter = new FontWeightConverter();
            FontStyleConverter fontStyleConverter = new FontStyleConverter();

            textBox.MinWidth = 1;
            textPath.MinWidth = 1;
            textBox.MinHeight = 1;
            textPath.MinHeight = 1;

            textBox.AcceptsReturn = true;
            textBox.Focusable = false;
            textPath.Focusable = false;
            textBox.Visibility = Visibility.Collapsed;
            textBox.TextWrapping = TextWrapping.Wrap;
            textBox.Padding = new Thickness(0);
            textBox.BorderBrush = Brushes.Transparent;
            textBox.BorderThickness = new Thickness(0);

            textPath.Margin = new Thickness(0);
            textPath.VerticalAlignment = VerticalAlignment.Top;
            textBox.VerticalAlignment = VerticalAlignment.Top;
            textPath.HorizontalAlignment = HorizontalAlignment.Left;
            textBox.HorizontalAlignment = HorizontalAlignment.Left;

            // Colors are checked with IsValid first, so an unreadable value falls back to black
            // text or a transparent background instead of throwing.
            if (!string.IsNullOrEmpty(foreground) && brushConverter.IsValid(foreground))
            {
                var b = (Brush)brushConverter.ConvertFromString(foreground);
                textBox.Foreground = b;
                textPath.Fill = b;
            }
            else
            {
                textBox.Foreground = Brushes.Black;
                textPath.Fill = Brushes.Black;
            }

            if (!string.IsNullOrEmpty(background) && brushConverter.IsValid(background))
            {
                var b = (Brush)brushConverter.ConvertFromString(background);
                textBox.Background = b;
                gridParent.Background = b;
            }
            else
            {
                textBox.Background = Brushes.Transparent;
                gridParent.Background = Brushes.Transparent;
            }

            // An unreadable or empty border value leaves the transparent border set above.
            if (!string.IsNullOrEmpty(borderBrush) && brushConverter.IsValid(borderBrush))
                textBox.BorderBrush = (Brush)brushConverter.ConvertFromString(borderBrush);

            // Font size, like the sizes below, accepts either ',' or '.' as the decimal mark.
            if (!string.IsNullOrEmpty(fontSize) && double.TryParse(fontSize.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double size))
                textBox.FontSize = size;
            else
                textBox.FontSize = 100;

            // An empty family leaves the TextBox's current font family.
            if (!string.IsNullOrEmpty(fontFamily))
                textBox.FontFamily = new FontFamily(fontFamily);

            // An unknown weight or style name makes the converter throw and the catch sets Normal;
            // an empty value leaves the current weight or style.
            if (!string.IsNullOrEmpty(weight))
            {
                try { textBox.FontWeight = (FontWeight)fontWeightConverter.ConvertFromString(weight); }
                catch { textBox.FontWeight = FontWeights.Normal; }
            }

            if (!string.IsNullOrEmpty(italic))
            {
                try { textBox.FontStyle = (FontStyle)fontStyleConverter.ConvertFromString(italic); }
                catch { textBox.FontStyle = FontStyles.Normal; }
            }

            // Case-insensitive, so "center" and "Center" both parse; anything else leaves the
            // current alignment.
            if (!string.IsNullOrEmpty(textAlignment) && Enum.TryParse(textAlignment, true, out TextAlignment align))
                textBox.TextAlignment = align;

            // NaN, Auto, empty or unparsable widths all mean automatic width.
            if (!string.IsNullOrEmpty(width) && width != "NaN" && width != "Auto" &&
                double.TryParse(width.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double w))
                textBox.Width = w;
            else
                textBox.Width = double.NaN;

            textBox.Height = double.NaN;

            // Only a positive parsed maximum creates a width limit; zero, negative or missing
            // values leave AssociationLimiteTexte untouched. Example: "250,5" gives a limit of
            // 250.5.
            double limiteMax = ParseSafe(maxWidth, 0);
            if (limiteMax > 0)
                Controleur.Variables.AssociationLimiteTexte.SetLargeurMax(gridParent, limiteMax);

            // Saved scale factors default to 1 each; they become the TextBox's LayoutTransform
            // below, which MettreAJourGeometrie treats as the element's visible scale.
            double widthScalingVal = 1.0;
            double heightScalingVal = 1.0;
            if (!string.IsNullOrEmpty(widthScale) &&
                double.TryParse(widthScale.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double ws))
                widthScalingVal = ws;
            if (!string.IsNullOrEmpty(heightScale) &&
                double.TryParse(heightScale.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double hs))
                heightScalingVal = hs;

            // Creates or reuses the grid's typography entry; spacing values that are empty, NaN or
            // unparsable keep what the entry already holds, while the curvature is always
            // overwritten.
            var typo = AssociationTypographie.GetOuCreer(gridParent);

            if (!string.IsNullOrEmpty(espacementCaractere) && espacementCaractere != "NaN" &&
                double.TryParse(espacementCaractere.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double ec))
                typo.EspacementCaractere = ec;

            if (!string.IsNullOrEmpty(ligneEspacement) && ligneEspacement != "NaN" &&
                double.TryParse(ligneEspacement.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double le))
                typo.EspacementLigne = le;
            
            typo.Courbure = courbureVal;

            textBox.LayoutTransform = new ScaleTransform(widthScalingVal, heightScalingVal);
            // The grid's own layout scale is reset to identity, since all scaling comes from the
            // TextBox's transform.
            gridParent.LayoutTransform = new ScaleTransform(1, 1);

            // Restores the stacking order on the canvas before drawing.
            Panel.SetZIndex(gridParent, zIndex);
            // Drawn before registration, so this pass stores no native size or caret data; the
            // handler is attached last, so nothing above triggers it.
            MettreAJourGeometrie(textBox, textPath);

            ElementTexteEnregistre.TousLesElements.Add(new ElementTexteEnregistre(gridParent, textBox, textPath, rectangleSelection, textBox.Name));
            textBox.TextChanged += TextBox_TextChanged;
        }

        /// <summary>
        /// Parses a number accepting either ',' or '.' as the decimal mark; empty, whitespace,
        /// "NaN", "Auto" or unparsable input returns fallback. Example: "12,5" gives 12.5, "Auto"
        /// gives fallback.
        /// </summary>
        private double ParseSafe(string val, double fallback)
        {
            if (string.IsNullOrWhiteSpace(val) || val == "NaN" || val == "Auto") return fallback;
            if (double.TryParse(val.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double res)) return res;
            return fallback;
        }

        /// <summary>
        /// Lays each character of text along a circle of radius rayonAbsolu that passes through the
        /// origin, centring the whole string on that point, and returns the placed glyphs in
        /// charGroup and one rectangle per selected character in selGroup. estInverse puts the arc
        /// on the other side of the origin and turns each glyph 180 degrees. Both groups are always
        /// created, and stay empty for empty text.
        /// </summary>
        public static void GenererTexteCirculaire(
            string text, Typeface typeface, double fontSize, double rayonAbsolu, bool estInverse,
            Brush foreground, double espaceCaractere, int selStart, int selLength, TextDecorationCollection decorations,
            out GeometryGroup charGroup, out GeometryGroup selGroup)
        {
            charGroup = new GeometryGroup { FillRule = FillRule.Nonzero };
            selGroup = new GeometryGroup { FillRule = FillRule.Nonzero };

            if (string.IsNullOrEmpty(text)) return;

            // Each glyph is built at the origin and measured on its own at 96 DPI; its advance is
            // its width plus espaceCaractere.
            double totalChordLen = 0;
            double[] charWidths = new double[text.Length];
            Geometry[] charGeos = new Geometry[text.Length];

            for (int i = 0; i < text.Length; i++)
            {
                var ft = new FormattedText(text[i].ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, foreground, 96.0);
                if (decorations != null) ft.SetTextDecorations(decorations);

                charGeos[i] = ft.BuildGeometry(new Point(0, 0));
                charWidths[i] = ft.WidthIncludingTrailingWhitespace + espaceCaractere;
                totalChordLen += charWidths[i];
            }
            // The spacing after the last character is removed so it does not lengthen the arc.
            if (text.Length > 0) totalChordLen -= espaceCaractere;

            // The arc angle in radians is the total length over the radius, and starting at minus
            // half of it centres the text on angle 0. Example: radius 100 and length 50 give -0.5,
            // so the first character starts at -0.25 rad.
            double totalAngle = -(totalChordLen / rayonAbsolu);
            double currentDistance = totalAngle / 2;

            for (int i = 0; i < text.Length; i++)
            {
                // Each character's centre sits at the middle of its own arc slice. The point
                // (r·sin a, 2r·sin²(a/2)) equals (r·sin a, r(1−cos a)), a circle through the
                // origin whose centre lies r below it. Example: width 10 from a start of -0.25
                // gives a = -0.2, x ≈ -19.87, y ≈ 1.99 and a rotation of about -11.46°.
                double angle = charWidths[i] / rayonAbsolu;
                double angle2 = currentDistance + (angle / 2);

                double angleDeg = angle2 * (180.0 / Math.PI);
                double x = rayonAbsolu * Math.Sin(angle2);
                double y = rayonAbsolu * 2 * Math.Pow(Math.Sin(angle2 / 2), 2);

                TransformGroup tg = new TransformGroup();
                // Moves the glyph so its horizontal middle, at fontSize below its top, sits on the
                // origin; the rotation then turns it about that point and the translation puts
                // that point on the circle.
                tg.Children.Add(new TranslateTransform(-charWidths[i] / 2, -fontSize));

                // Inverted text is turned a further 180 degrees and placed on the mirror of the
                // circle, with y negated.
                if (estInverse)
                {
                    tg.Children.Add(new RotateTransform(angleDeg + 180));
                    tg.Children.Add(new TranslateTransform(x, -y));
                }
                else
                {
                    tg.Children.Add(new RotateTransform(angleDeg));
                    tg.Children.Add(new TranslateTransform(x, y));
                }

                // Glyphs with empty outlines, such as spaces, add nothing but have already taken
                // their arc length.
                if (charGeos[i] != null && !charGeos[i].IsEmpty())
                {
                    Geometry c = charGeos[i].Clone();
                    c.Transform = tg;
                    charGroup.Children.Add(c);
                }

                // Selection rectangles share the glyph's transform so they follow the arc; each is
                // the character's advance wide and fontSize × 1.15 tall.
                if (i >= selStart && i < selStart + selLength)
                {
                    var rect = new RectangleGeometry(new Rect(0, 0, charWidths[i], fontSize * 1.15));
                    rect.Transform = tg;
                    selGroup.Children.Add(rect);
                }

                currentDistance += angle;
            }
        }

        #region Mise à jour de la géométrie (Avec dessin des soulignements)
        /// <summary>
        /// Trouve le premier TextBox sœur dans un Grid donné
        /// </summary>
        public static TextBox FindSiblingTextBox(Grid grid)
        {
            return grid.Children.OfType<TextBox>().FirstOrDefault();
        }

        /// <summary>
        /// Trouve le premier Path sœur (qui n'est pas la sélection) dans un Grid donné
        /// </summary>
        public static Path FindSiblingPath(Grid grid)
        {
            // MettreAJourGeometrie inserts the SelectionBox path at index 0, so without this name
            // filter it would be the first Path found.
            return grid.Children.OfType<Path>().FirstOrDefault(p => p.Name != "SelectionBox");
        }

        /// <summary>
        /// Redraws one text element from its hidden TextBox. It hides the TextBox, builds glyph,
        /// decoration and selection geometry in unscaled units, moves it to the origin, applies the
        /// TextBox's ScaleTransform, resizes the grid to the result while keeping its anchor,
        /// stores the unscaled size on the registered record and places its caret. A curvature
        /// above 0.1 in magnitude takes the circular route; otherwise the text is wrapped, aligned
        /// and decorated line by line.
        /// </summary>
        public static void MettreAJourGeometrie(TextBox textBox, Path textPath)
        {
            // Without both elements there is nothing to draw.
            if (textBox == null || textPath == null) return;

            // When the TextBox's parent is not a Grid, geometry is still built, but there is no
            // selection path, grid sizing or anchor correction.
            Grid? parentGrid = textBox.Parent as Grid;
            // GetOuCreer adds a typography entry on first use, so every drawn text grid has one
            // afterwards.
            AssociationTypographie? typo = parentGrid != null ? AssociationTypographie.GetOuCreer(parentGrid) : null;
            
            // Null when the element is not registered yet; native size, line height and caret are
            // then left alone.
            ElementTexteEnregistre? segment = ElementTexteEnregistre.TrouverDepuisTextBox(textBox);
            // The visible scale: geometry is built at the TextBox's font size and multiplied by
            // this at the end.
            ScaleTransform echelleCourante = textBox.LayoutTransform as ScaleTransform ?? new ScaleTransform(1, 1);
            Path? selectionPath = parentGrid?.Children.OfType<Path>().FirstOrDefault(p => p.Name == "SelectionBox");

            // The selection path is created on the first draw, inserted at index 0 so highlights
            // lie beneath the glyphs, and filled with a semi-transparent blue.
            if (selectionPath == null && parentGrid != null)
            {
                selectionPath = new Path { Name = "SelectionBox", Fill = new SolidColorBrush(Color.FromArgb(100, 51, 153, 255)), Focusable = false };
                parentGrid.Children.Insert(0, selectionPath);
            }

            // Highlight geometry follows the hidden TextBox's SelectionStart and SelectionLength.
            int selStart = textBox.SelectionStart;
            int selLength = textBox.SelectionLength;

            // The TextBox stays in the grid but is fully transparent with no border or padding;
            // the large negative right and bottom margins keep the grid's size, set below, from
            // limiting its layout.
            textBox.Opacity = 0;
            textBox.Background = Brushes.Transparent;
            textBox.BorderThickness = new Thickness(0);
            textBox.Padding = new Thickness(0);
            textBox.Margin = new Thickness(0, 0, -9999, -9999);

            // Automatic size lets the TextBox measure to its content.
            textBox.Width = double.NaN;
            textBox.Height = double.NaN;

            // Empty text has no glyphs, yet the grid keeps the size of one scaled "A", and the
            // caret goes to index 0.
            if (string.IsNullOrEmpty(textBox.Text))
            {
                textPath.Data = null;
                if (selectionPath != null) selectionPath.Data = null;

                Typeface refTf = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);
                FormattedText ft = new FormattedText("A", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, refTf, textBox.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(textBox).PixelsPerDip);
                Rect bounds = ft.BuildGeometry(new Point(0, 0)).Bounds;

                if (parentGrid != null)
                {
                    // Example: an "A" 70 wide and 72 tall at ScaleX = ScaleY = 0.5 gives a 35 by
                    // 36 grid; empty bounds fall back to FontSize × 0.5 wide and FontSize × 1.25 ×
                    // |ScaleY| tall.
                    double w = bounds.Width > 0 ? bounds.Width * Math.Abs(echelleCourante.ScaleX) : textBox.FontSize * 0.5;
                    double h = bounds.Height > 0 ? bounds.Height * Math.Abs(echelleCourante.ScaleY) : textBox.FontSize * 1.25 * Math.Abs(echelleCourante.ScaleY);
                    // Anchor correction runs before the new size is set, because it compares
                    // against the old size.
                    AjusterPositionPourAncrage(parentGrid, w, h);
                    parentGrid.Width = w;
                    parentGrid.Height = h;
                }

                if (segment != null && segment.Curseur != null)
                {
                    // The caret is 0.75 of the font size tall, scaled, and its top is placed so
                    // its bottom rests on the "A" baseline shifted by -bounds.Top. Example:
                    // FontSize 100 and ScaleY 0.5 give a caret 37.5 tall; ScaleX 0.5 gives a width
                    // of max(1.5, 1) = 1.5.
                    double baseline = ft.Baseline * Math.Abs(echelleCourante.ScaleY);
                    double caretH = textBox.FontSize * 0.75 * Math.Abs(echelleCourante.ScaleY);

                    // Empty text has a single insertion point.
                    segment.PositionsCurseur = new Point[] { new Point(0, 0) };
                    segment.IndexCurseur = 0;

                    double visualYOffset = -(bounds.IsEmpty ? 0 : bounds.Top) * Math.Abs(echelleCourante.ScaleY);
                    double caretMarginTop = visualYOffset + baseline - caretH;

                    // Clears any rotation left on the caret by the curved route.
                    segment.Curseur.RenderTransform = null;
                    segment.Curseur.HorizontalAlignment = HorizontalAlignment.Left;
                    segment.Curseur.VerticalAlignment = VerticalAlignment.Top;
                    segment.Curseur.Margin = new Thickness(0, caretMarginTop, -9999, -9999);
                    segment.Curseur.Width = Math.Max(1.5, 2 * Math.Abs(echelleCourante.ScaleX));
                    segment.Curseur.Height = caretH;

                    // The caret shows only while this element is the one being edited.
                    segment.Curseur.Visibility = Element_Grid.ElementEnEdition == segment ? Visibility.Visible : Visibility.Collapsed;
                }
                return;
            }

            Typeface tf = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);

            // The DPI is used by the straight route's measurements; the curved route measures at a
            // fixed 96.
            var dpi = VisualTreeHelper.GetDpi(textBox);
            double pixelsPerDip = dpi.PixelsPerDip;

            // Character spacing is stored in visual units; dividing by the scale gives unscaled
            // units, so after the final scaling it looks the same at any size. Example: spacing 10
            // at ScaleX 0.5 becomes 20 here and 10 on screen.
            double espCar = typo != null ? typo.EspacementCaractere : 0;
            double espCarDip = espCar == 0 ? 0 : espCar / Math.Abs(echelleCourante.ScaleX);
            double courbure = typo != null ? typo.Courbure : 0; 

            // Curvature is in visual units too: the radius is half its magnitude over |ScaleX|, at
            // least 1, and a negative value flips the arc. Example: curvature -300 at ScaleX 0.5
            // gives radius 300, inverted.
            if (Math.Abs(courbure) > 0.1)
            {
                double rayonAbsolu = Math.Abs(courbure) / Math.Abs(echelleCourante.ScaleX) / 2.0;
                if (rayonAbsolu < 1) rayonAbsolu = 1;
                bool estInverse = courbure < 0;

                GeometryGroup arcLettres;
                GeometryGroup gSelectionBrute;
                GenererTexteCirculaire(
                    textBox.Text, tf, textBox.FontSize, rayonAbsolu, estInverse,
                    textBox.Foreground, espCarDip, selStart, selLength,
                    textBox.TextDecorations, out arcLettres, out gSelectionBrute
                );

                // The translation moves the glyphs' top-left to the origin and the scale follows,
                // so the Path draws from the grid's corner at visible size; the selection group
                // gets the same transform so it lines up.
                Rect bornesGeometrie = arcLettres.IsEmpty() ? Rect.Empty : arcLettres.GetRenderBounds(null);

                TransformGroup trans = new TransformGroup();
                if (!bornesGeometrie.IsEmpty)
                    trans.Children.Add(new TranslateTransform(-bornesGeometrie.Left, -bornesGeometrie.Top));

                trans.Children.Add(new ScaleTransform(echelleCourante.ScaleX, echelleCourante.ScaleY));

                arcLettres.Transform = trans;
                gSelectionBrute.Transform = trans;

                textPath.Data = arcLettres;
                if (selectionPath != null)
                    selectionPath.Data = gSelectionBrute;

                // Caret positions lie at character boundaries, not centres: one per insertion
                // point, text.Length + 1 in all, using the same widths, spacing and start angle as
                // GenererTexteCirculaire.
                if (segment != null && segment.Curseur != null)
                {
                    segment.Curseur.Opacity = 1.0;
                    string text = textBox.Text;
                    double actualChordLen = 0;
                    double[] charWidths = new double[text.Length];

                    for (int i = 0; i < text.Length; i++)
                    {
                        char c = text[i];
                        FormattedText ft = new FormattedText(c.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, 96.0);
                        charWidths[i] = ft.WidthIncludingTrailingWhitespace + espCarDip;
                        actualChordLen += charWidths[i];
                    }
                    if (text.Length > 0) actualChordLen -= espCarDip;

                    double totalAngle = -(actualChordLen / rayonAbsolu);
                    double currentDist = totalAngle / 2.0;
                    double distanceParcourue = 0;

                    Point[] chordPos = new Point[text.Length + 1];
                    double[] caretAngle = new double[text.Length + 1];

                    for (int i = 0; i <= text.Length; i++)
                    {
                        // The angle at boundary i is the start angle plus the arc length covered
                        // so far over the radius; index 0 is before the first character and the
                        // last index is past the last one.
                        double angle = currentDist + (distanceParcourue / rayonAbsolu);
                        double angleDeg = angle * (180.0 / Math.PI);

                        double x = rayonAbsolu * Math.Sin(angle);
                        double y = rayonAbsolu * 2 * Math.Pow(Math.Sin(angle / 2), 2);

                        double ySigne = estInverse ? -y : y;
                        double angleCurseurDeg = estInverse ? angleDeg + 180.0 : angleDeg;

                        chordPos[i] = new Point(x, ySigne);
                        caretAngle[i] = angleCurseurDeg;

                        if (i < text.Length)
                        {
                            distanceParcourue += charWidths[i];
                        }
                    }

                    segment.PositionsCurseur = chordPos;
                    // The stored caret index is clamped into the new range, so deleting text
                    // cannot leave it past the end.
                    if (segment.IndexCurseur > chordPos.Length - 1) segment.IndexCurseur = chordPos.Length - 1;
                    if (segment.IndexCurseur < 0) segment.IndexCurseur = 0;

                    Point pos = chordPos[segment.IndexCurseur];
                    // Mapped through the same translate-and-scale as the glyphs.
                    Point finalPos = trans.Transform(pos);

                    double caretH = textBox.FontSize * 0.75 * Math.Abs(echelleCourante.ScaleY);
                    double caretW = Math.Max(1.5, 2 * Math.Abs(echelleCourante.ScaleX));

                    // The caret rotates about its bottom-left corner, which lands on the arc point
                    // because the top margin is the point's y minus the caret height.
                    segment.Curseur.RenderTransformOrigin = new Point(0, 1);
                    segment.Curseur.RenderTransform = new RotateTransform(caretAngle[segment.IndexCurseur]);
                    segment.Curseur.HorizontalAlignment = HorizontalAlignment.Left;
                    segment.Curseur.VerticalAlignment = VerticalAlignment.Top;
                    segment.Curseur.Margin = new Thickness(finalPos.X, finalPos.Y - caretH, -9999, -9999);
                    segment.Curseur.Width = caretW;
                    segment.Curseur.Height = caretH;
                }

                // The grid takes the scaled bounds while NativeWidth and NativeHeight keep the
                // unscaled ones, which ModifierTaille divides target sizes by. MaxWidth and
                // MaxHeight are lifted because the straight route pins them to its last size.
                if (parentGrid != null && !bornesGeometrie.IsEmpty)
                {
                    double visualWidth = bornesGeometrie.Width * Math.Abs(echelleCourante.ScaleX);
                    double visualHeight = bornesGeometrie.Height * Math.Abs(echelleCourante.ScaleY);

                    AjusterPositionPourAncrage(parentGrid, visualWidth, visualHeight);

                    if (segment != null)
                    {
                        segment.NativeWidth = bornesGeometrie.Width;
                        segment.NativeHeight = bornesGeometrie.Height;
                    }

                    parentGrid.MaxWidth = double.PositiveInfinity;
                    parentGrid.MaxHeight = double.PositiveInfinity;
                    parentGrid.Width = visualWidth;
                    parentGrid.Height = visualHeight;
                }
            }
            else
            {
                // Line spacing is divided by the vertical scale like character spacing; each line
                // is the height of an "A" line plus that spacing, and the result is stored on the
                // record as HauteurLigne.
                double espLigne = typo != null ? typo.EspacementLigne : 0;
                double espLigneDip = espLigne == 0 ? 0 : espLigne / Math.Abs(echelleCourante.ScaleY);

                double lineH = new FormattedText("A", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, pixelsPerDip).Height + espLigneDip;
                if (segment != null) segment.HauteurLigne = lineH;

                // The wrap width starts unlimited; it is narrowed by the canvas room when the
                // limit is on and by a custom maximum when one is set.
                Controleur.Variables.AssociationLimiteTexte.LimiteTexte lim = parentGrid != null ? Controleur.Variables.AssociationLimiteTexte.FindAssociation(parentGrid) : null;

                double maxDipParent = double.PositiveInfinity;
                double customLimit = lim != null ? lim.LargeurMaxPersonnalisee : 0;

                // The room depends on the anchor, because text grows away from it: right anchors
                // grow leftwards, centred anchors grow both ways, and the rest grow rightwards.
                if (lim != null && lim.EstLimite && parentGrid != null)
                {
                    Canvas parentCanvas = new Control_Utils().FindParentCanvas(parentGrid);
                    if (parentCanvas != null)
                    {
                        double gridLeftInCanvas = 0;
                        // A grid placed directly on the canvas uses Canvas.Left; otherwise the
                        // layout is updated first so the mapping of its origin into canvas
                        // coordinates is current.
                        if (parentGrid.Parent == parentCanvas)
                        {
                            gridLeftInCanvas = Canvas.GetLeft(parentGrid);
                            if (double.IsNaN(gridLeftInCanvas)) gridLeftInCanvas = 0;
                        }
                        else
                        {
                            parentGrid.UpdateLayout();
                            Point positionDansCanvas = parentGrid.TransformToAncestor(parentCanvas).Transform(new Point(0, 0));
                            gridLeftInCanvas = positionDansCanvas.X;
                        }

                        PointAncrage ancrage = AssociationAncrage.GetOuCreer(parentGrid).Ancrage;
                        double gridW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
                        if (double.IsNaN(gridW)) gridW = 0;

                        double espaceDroite = parentCanvas.ActualWidth - gridLeftInCanvas;
                        double maxCanvasWidth;

                        switch (ancrage)
                        {
                            case PointAncrage.HautDroite:
                            case PointAncrage.MilieuDroite:
                            // Right anchors: the room runs from the canvas's left edge to the
                            // grid's right edge.
                            case PointAncrage.BasDroite: maxCanvasWidth = gridLeftInCanvas + gridW; break;
                            case PointAncrage.HautCentre:
                            case PointAncrage.Centre:
                            case PointAncrage.BasCentre:
                                // Centred anchors get twice the shorter distance to an edge.
                                // Example: canvas 800 wide and a grid at left 100, 200 wide, give
                                // a centre at 200, distances 200 and 600, and a room of 400.
                                double centerX = gridLeftInCanvas + (gridW / 2.0);
                                double distG = centerX;
                                double distD = parentCanvas.ActualWidth - centerX;
                                maxCanvasWidth = Math.Min(distG, distD) * 2.0;
                                break;
                            default:
                                // Left and other anchors: the room runs from the grid's left to
                                // the canvas's right edge. Example: canvas 800 and left 600 give
                                // 200.
                                maxCanvasWidth = espaceDroite;
                                break;
                        }
                        // The room never drops below 50 and is then converted to unscaled units:
                        // 200 at ScaleX 0.5 becomes 400.
                        maxCanvasWidth = Math.Max(50.0, maxCanvasWidth);
                        maxDipParent = maxCanvasWidth / Math.Abs(echelleCourante.ScaleX);
                    }
                }

                // The smaller of the canvas room and the custom maximum wins; with neither,
                // finalMaxDip stays infinite and only explicit line breaks split lines.
                if (customLimit > 0)
                {
                    double customDip = customLimit / Math.Abs(echelleCourante.ScaleX);
                    if (customDip < maxDipParent) maxDipParent = customDip;
                }

                double finalMaxDip = maxDipParent;

                // A space's width plus character spacing, used between words, for wrapped spaces
                // and for the highlight blocks at line ends.
                double spaceWidth = new FormattedText(" ", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace + espCarDip;
                GeometryGroup unionPath = new GeometryGroup { FillRule = FillRule.Nonzero };
                GeometryGroup selPath = new GeometryGroup { FillRule = FillRule.Nonzero };

                string text = textBox.Text;
                // One caret position per insertion point, all starting at (0,0); any index the
                // drawing pass does not reach stays there.
                Point[] newPositions = new Point[text.Length + 1];
                for (int i = 0; i < newPositions.Length; i++) newPositions[i] = new Point(0, 0);

                double currentY = 0; int selIndex = 0;
                // The first pass splits the text into paragraphs on '\n', dropping a trailing
                // '\r', then into lines of words with their measured widths; the second pass draws
                // those lines.
                string[] paragraphs = text.Split('\n');

                TextAlignment textAlign = textBox.TextAlignment;
                List<List<dynamic>> allRenderLines = new();
                double maxActualWidth = 0;

                foreach (var paragraph in paragraphs)
                {
                    var cleanParagraph = paragraph.TrimEnd('\r');

                    var lines = new List<dynamic>();
                    // Words are split on single spaces, so consecutive spaces yield empty words of
                    // width zero that still cost one space each.
                    var words = cleanParagraph.Split(' ');
                    double currentX = 0;
                    var currentLineStrings = new List<string>();

                    for (int w = 0; w < words.Length; w++)
                    {
                        string word = words[w];
                        double wordWidth = 0;
                        // Each character is measured alone and the widths are summed with the
                        // spacing, so no pairing between letters is applied; the spacing after the
                        // last letter is removed.
                        foreach (char c in word)
                            wordWidth += new FormattedText(c.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace + espCarDip;
                        if (word.Length > 0) wordWidth -= espCarDip;

                        // A word that no longer fits closes the current line; the first word of a
                        // line is always kept.
                        if (currentLineStrings.Count > 0 && currentX + wordWidth > finalMaxDip)
                        {
                            lines.Add(new { Mots = currentLineStrings.ToList(), Width = currentX });
                            currentLineStrings.Clear(); currentX = 0;
                        }

                        // A word wider than the whole wrap width on an empty line is split by
                        // characters: each full chunk becomes its own line and the rest starts the
                        // current line. Example: a limit of 100 and letters 30 wide give a
                        // seven-letter word lines of 3 and 3 letters and 1 letter carried on.
                        if (currentLineStrings.Count == 0 && wordWidth > finalMaxDip)
                        {
                            string curr = ""; double curW = 0;
                            foreach (char c in word)
                            {
                                double cw = new FormattedText(c.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace + espCarDip;
                                if (curr.Length > 0 && curW + cw > finalMaxDip)
                                {
                                    currentLineStrings.Add(curr);
                                    lines.Add(new { Mots = currentLineStrings.ToList(), Width = curW });
                                    currentLineStrings.Clear(); curr = ""; curW = 0;
                                }
                                curr += c; curW += cw;
                            }
                            if (curr.Length > 0) { currentLineStrings.Add(curr); currentX = curW; }
                        }
                        else
                        {
                            currentLineStrings.Add(word);
                            currentX += wordWidth;
                        }

                        // Between words, a space that would overflow closes the line and is left
                        // out of its width; otherwise it is added.
                        if (w < words.Length - 1)
                        {
                            if (currentLineStrings.Count > 0 && currentX + spaceWidth > finalMaxDip)
                            {
                                lines.Add(new { Mots = currentLineStrings.ToList(), Width = currentX });
                                currentLineStrings.Clear(); currentX = 0;
                            }
                            else { currentX += spaceWidth; }
                        }
                    }

                    // Flushes the last line; an empty paragraph still holds one empty word, so it
                    // produces a line and takes a line height.
                    if (currentLineStrings.Count > 0 || words.Length == 0)
                        lines.Add(new { Mots = currentLineStrings.ToList(), Width = currentX });

                    // Finds the widest line, leaving out the trailing space that non-final lines
                    // still carry from the word loop.
                    for (int i = 0; i < lines.Count; i++)
                    {
                        double currentLineWidth = lines[i].Width;
                        if (lines[i].Mots.Count > 0 && i < lines.Count - 1)
                            currentLineWidth -= spaceWidth;
                        if (currentLineWidth > maxActualWidth)
                            maxActualWidth = currentLineWidth;
                    }
                    allRenderLines.Add(lines);
                }

                // Alignment is measured against the wrap width when there is one, otherwise
                // against the widest line.
                double globalWrapWidth = finalMaxDip < double.PositiveInfinity ? finalMaxDip : maxActualWidth;

                for (int pIndex = 0; pIndex < allRenderLines.Count; pIndex++)
                {
                    var lines = allRenderLines[pIndex];
                    for (int lIndex = 0; lIndex < lines.Count; lIndex++)
                    {
                        var line = lines[lIndex];
                        // drawnLineWidth drops the trailing space the same way, so right and
                        // centre alignment use the inked width.
                        double xOffset = 0.0;
                        double drawnLineWidth = line.Width;
                        if (line.Mots.Count > 0 && lIndex < lines.Count - 1)
                            drawnLineWidth -= spaceWidth;
                        double espaceJustifie = 0.0;

                        // Left alignment keeps offset 0.
                        if (textAlign == TextAlignment.Right) xOffset = globalWrapWidth - drawnLineWidth;
                        else if (textAlign == TextAlignment.Center) xOffset = (globalWrapWidth - drawnLineWidth) / 2.0;
                        else if (textAlign == TextAlignment.Justify && line.Mots.Count > 1)
                        {
                            bool isLastLine = (lIndex == lines.Count - 1);
                            bool isInfinityWidth = double.IsInfinity(finalMaxDip);
                            if (!isLastLine || isInfinityWidth)
                                espaceJustifie = (globalWrapWidth - drawnLineWidth) / (line.Mots.Count - 1);
                        }
                        // A line wider than the wrap width would get a negative offset; it is
                        // pinned at 0.
                        if (xOffset < 0) xOffset = 0;

                        double startX = xOffset;
                        // selIndex walks the text one index at a time through letters, spaces
                        // between words, the space a wrap consumes and each paragraph's '\r' and
                        // '\n', so newPositions[i] is the point just before character i.
                        if (selIndex < newPositions.Length) newPositions[selIndex] = new Point(xOffset, currentY);

                        for (int w2 = 0; w2 < line.Mots.Count; w2++)
                        {
                            string word = line.Mots[w2];
                            for (int c = 0; c < word.Length; c++)
                            {
                                char letter = word[c];
                                if (selIndex < newPositions.Length) newPositions[selIndex] = new Point(xOffset, currentY);
                                FormattedText ft = new FormattedText(letter.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, pixelsPerDip);
                                // Glyphs are built at their final line position, so every line
                                // shares one unscaled coordinate space.
                                unionPath.Children.Add(ft.BuildGeometry(new Point(xOffset, currentY)));

                                // Spacing follows every letter of a word except the last, and the
                                // letter's highlight block covers it.
                                double espacementApres = c < word.Length - 1 ? espCarDip : 0;
                                if (selIndex >= selStart && selIndex < selStart + selLength)
                                    selPath.Children.Add(new RectangleGeometry(new Rect(xOffset, currentY, ft.WidthIncludingTrailingWhitespace + espacementApres, lineH)));
                                xOffset += ft.WidthIncludingTrailingWhitespace + espacementApres;
                                selIndex++;
                                if (selIndex < newPositions.Length) newPositions[selIndex] = new Point(xOffset, currentY);
                            }

                            // A space between words: its highlight and advance include the
                            // justification share.
                            if (w2 < line.Mots.Count - 1)
                            {
                                if (selIndex < newPositions.Length) newPositions[selIndex] = new Point(xOffset, currentY);
                                if (selIndex >= selStart && selIndex < selStart + selLength)
                                    selPath.Children.Add(new RectangleGeometry(new Rect(xOffset, currentY, spaceWidth + espaceJustifie, lineH)));
                                xOffset += spaceWidth + espaceJustifie;
                                selIndex++;
                                if (selIndex < newPositions.Length) newPositions[selIndex] = new Point(xOffset, currentY);
                            }
                        }

                        // Traçage du soulignement et du barrage
                        double traitWidth = xOffset - startX;
                        // Decorations span from the line's first character to the current pen
                        // position and are drawn as rectangles inside the glyph group, so they get
                        // its fill and transform.
                        if (traitWidth > 0 && textBox.TextDecorations != null && textBox.TextDecorations.Count > 0)
                        {
                            double baseline = new FormattedText("A", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, pixelsPerDip).Baseline;

                            foreach (var decoration in textBox.TextDecorations)
                            {
                                // Typeface metrics are em-relative, hence multiplied by the font
                                // size; a non-positive underline thickness falls back to the
                                // larger of 1 and 6% of the font size, and each bar is centred
                                // vertically on its position.
                                double thickness = tf.UnderlineThickness * textBox.FontSize;
                                if (thickness <= 0) thickness = Math.Max(1, textBox.FontSize * 0.06);

                                double yPos = currentY + baseline - (tf.UnderlinePosition * textBox.FontSize) - (thickness / 2);

                                // Strikethrough uses its own position and thickness, overline sits
                                // at the top of the line, and any other location keeps the
                                // underline values.
                                if (decoration.Location == TextDecorationLocation.Strikethrough)
                                {
                                    thickness = tf.StrikethroughThickness * textBox.FontSize;
                                    yPos = currentY + baseline - (tf.StrikethroughPosition * textBox.FontSize) - (thickness / 2);
                                }
                                else if (decoration.Location == TextDecorationLocation.OverLine)
                                {
                                    yPos = currentY;
                                }

                                unionPath.Children.Add(new RectangleGeometry(new Rect(startX, yPos, traitWidth, thickness)));
                            }
                        }

                        // At a wrapped line end one index is skipped for the space the wrap
                        // consumed, and its highlight is drawn at the end of the line.
                        if (lIndex < lines.Count - 1)
                        {
                            if (selIndex < newPositions.Length) newPositions[selIndex] = new Point(xOffset, currentY);
                            if (selIndex >= selStart && selIndex < selStart + selLength)
                                selPath.Children.Add(new RectangleGeometry(new Rect(xOffset, currentY, spaceWidth, lineH)));
                            selIndex++;
                        }
                        // At a paragraph end, a '\r' and then a '\n' each get the line-end
                        // position and their own index.
                        if (lIndex == lines.Count - 1 && pIndex < allRenderLines.Count - 1)
                        {
                            if (selIndex < text.Length && text[selIndex] == '\r')
                            {
                                newPositions[selIndex] = new Point(xOffset, currentY);
                                if (selIndex >= selStart && selIndex < selStart + selLength)
                                    selPath.Children.Add(new RectangleGeometry(new Rect(xOffset, currentY, spaceWidth, lineH)));
                                selIndex++;
                            }
                            if (selIndex < text.Length && text[selIndex] == '\n')
                            {
                                newPositions[selIndex] = new Point(xOffset, currentY);
                                if (selIndex >= selStart && selIndex < selStart + selLength)
                                    selPath.Children.Add(new RectangleGeometry(new Rect(xOffset, currentY, spaceWidth, lineH)));
                                selIndex++;
                            }
                        }
                        // Lines stack by lineH, so currentY ends at the total height of all lines.
                        currentY += lineH;
                    }
                }

                // Text made only of spaces has no glyph bounds; a box as wide as the wrap width or
                // widest line and as tall as all lines is used instead, with fallbacks from the
                // font size.
                Rect bornesGeometrie = unionPath.IsEmpty() ? Rect.Empty : unionPath.GetRenderBounds(null);

                if (bornesGeometrie.IsEmpty)
                {
                    double safeMaxWidth = Math.Max(globalWrapWidth, maxActualWidth);
                    bornesGeometrie = new Rect(0, 0, safeMaxWidth > 0 ? safeMaxWidth : textBox.FontSize * 0.5, currentY > 0 ? currentY : textBox.FontSize * 1.25);
                }

                TransformGroup trans = new TransformGroup();
                if (!bornesGeometrie.IsEmpty)
                    trans.Children.Add(new TranslateTransform(-bornesGeometrie.Left, -bornesGeometrie.Top));

                trans.Children.Add(new ScaleTransform(echelleCourante.ScaleX, echelleCourante.ScaleY));

                unionPath.Transform = trans;
                selPath.Transform = trans;

                textPath.Data = unionPath;
                if (selectionPath != null)
                    selectionPath.Data = selPath;

                if (parentGrid != null && !bornesGeometrie.IsEmpty)
                {
                    double visualWidth = bornesGeometrie.Width * Math.Abs(echelleCourante.ScaleX);
                    int trailingNewlines = 0;
                    // Trailing newlines add lines with no ink, so they are counted, skipping '\r',
                    // and added as line heights. Example: "AB\n\n" adds 2 × lineH to the glyph
                    // bounds' height.
                    for (int i = text.Length - 1; i >= 0; i--)
                    {
                        if (text[i] == '\n') trailingNewlines++;
                        else if (text[i] != '\r') break;
                    }

                    double drawingHeightDip = bornesGeometrie.Height + (trailingNewlines * lineH);
                    double visualHeight = drawingHeightDip * Math.Abs(echelleCourante.ScaleY);

                    AjusterPositionPourAncrage(parentGrid, visualWidth, visualHeight);

                    // Minimums are cleared and maximums lifted before the size is set, then the
                    // maximums are pinned to that size so the grid cannot grow beyond its drawing.
                    parentGrid.MinWidth = 0;
                    parentGrid.MinHeight = 0;
                    textPath.MinWidth = 0;
                    textPath.MinHeight = 0;
                    parentGrid.MaxWidth = double.PositiveInfinity;
                    parentGrid.MaxHeight = double.PositiveInfinity;
                    parentGrid.Width = visualWidth;
                    parentGrid.Height = visualHeight;
                    parentGrid.MaxWidth = visualWidth;
                    parentGrid.MaxHeight = visualHeight;

                    // The stored native height includes trailing empty lines, so ModifierTaille
                    // scales the full box.
                    if (segment != null)
                    {
                        segment.NativeWidth = bornesGeometrie.Width;
                        segment.NativeHeight = drawingHeightDip;
                    }
                }

                // The caret index is clamped, its point mapped through the glyph transform and
                // then moved so the caret's bottom sits on the line's baseline.
                if (segment != null && segment.Curseur != null)
                {
                    segment.Curseur.Opacity = 1.0;
                    segment.PositionsCurseur = newPositions;
                    if (segment.IndexCurseur > newPositions.Length - 1) segment.IndexCurseur = newPositions.Length - 1;
                    if (segment.IndexCurseur < 0) segment.IndexCurseur = 0;

                    Point pos = newPositions[segment.IndexCurseur];
                    Point finalPos = trans.Transform(pos);

                    double baselineDip = new FormattedText("A", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, textBox.FontSize, Brushes.Black, pixelsPerDip).Baseline;
                    double visualBaseline = baselineDip * Math.Abs(echelleCourante.ScaleY);
                    double caretH = textBox.FontSize * 0.75 * Math.Abs(echelleCourante.ScaleY);
                    double caretW = Math.Max(1.5, 2 * Math.Abs(echelleCourante.ScaleX));

                    double visualYOffset = visualBaseline - caretH;

                    Point adjustedCaretPos = new Point(finalPos.X, finalPos.Y + visualYOffset);

                    // The default RenderTransform is Transform.Identity, which skips this.
                    // Otherwise the caret point is mapped through the Path's render transform
                    // around a pivot at RenderTransformOrigin times the grid size, and a negative
                    // ScaleTransform in it shifts the caret by its height or width, since a
                    // flipped point marks the caret's opposite edge.
                    if (textPath.RenderTransform != null && textPath.RenderTransform != Transform.Identity)
                    {
                        double gridW = double.IsNaN(parentGrid.Width) ? parentGrid.ActualWidth : parentGrid.Width;
                        double gridH = double.IsNaN(parentGrid.Height) ? parentGrid.ActualHeight : parentGrid.Height;

                        if (gridW == 0 && !bornesGeometrie.IsEmpty) gridW = bornesGeometrie.Width * Math.Abs(echelleCourante.ScaleX);
                        if (gridH == 0 && !bornesGeometrie.IsEmpty) gridH = bornesGeometrie.Height * Math.Abs(echelleCourante.ScaleY);

                        Point pivot = new Point(gridW * textPath.RenderTransformOrigin.X, gridH * textPath.RenderTransformOrigin.Y);
                        Transform fullRenderTransform = new TransformGroup
                        {
                            Children = { new TranslateTransform(-pivot.X, -pivot.Y), textPath.RenderTransform, new TranslateTransform(pivot.X, pivot.Y) }
                        };

                        adjustedCaretPos = fullRenderTransform.Transform(adjustedCaretPos);

                        ScaleTransform? currentST = textPath.RenderTransform as ScaleTransform
                            ?? (textPath.RenderTransform as TransformGroup)?.Children.OfType<ScaleTransform>().FirstOrDefault();
                        if (currentST != null)
                        {
                            if (currentST.ScaleY < 0) adjustedCaretPos.Y -= caretH;
                            if (currentST.ScaleX < 0) adjustedCaretPos.X -= caretW;
                        }
                    }

                    // The caret is placed by margin alone; any rotation from the curved route is
                    // cleared.
                    segment.Curseur.RenderTransformOrigin = new Point(0, 0);
                    segment.Curseur.RenderTransform = null;
                    segment.Curseur.HorizontalAlignment = HorizontalAlignment.Left;
                    segment.Curseur.VerticalAlignment = VerticalAlignment.Top;
                    segment.Curseur.Margin = new Thickness(adjustedCaretPos.X, adjustedCaretPos.Y, -9999, -9999);
                    segment.Curseur.Width = caretW;
                    segment.Curseur.Height = caretH;
                }
            }
        }
        #endregion

        #region GESTION DES CHANGEMENTS
        private void TextBox_GotFocus(object sender, RoutedEventArgs e) { }
        private void TextBox_LostFocus(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Runs on every text change: redraws the element, then asks AssociationManager to update
        /// the elements linked to this box. Nothing happens when the sender has no parent grid or
        /// the grid has no text Path.
        /// </summary>
        public async void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                Grid grid = utils.FindParentGrid(textBox);
                if (grid != null)
                {
                    Path textPath = FindSiblingPath(grid);
                    if (textPath != null)
                    {
                        MettreAJourGeometrie(textBox, textPath);
                        // A new set for each change, handed to getMettreAJourLien together with
                        // the edited box.
                        HashSet<FrameworkElement> visited = new();
                        await Controleur.Variables.AssociationManager.getMettreAJourLien(textBox, visited);
                    }
                }
            }
        }
        #endregion

        #region POUR CHANGER ROTATION
        /// <summary>
        /// Resizes a text element to a visible width and/or height in pixels by changing its
        /// ScaleTransform, and scales character and line spacing by the same ratios so they keep
        /// their proportion to the glyphs. With only one target and garderProportions true, the
        /// other axis follows by the same ratio. The change and its reversal are handed to
        /// Controle_Z_Y.
        /// </summary>
        public static void ModifierTaille(Grid gridFocus, double? targetWidthPx, double? targetHeightPx, bool garderProportions)
        {
            TextBox? textBox = FindSiblingTextBox(gridFocus);
            Path? textPath = FindSiblingPath(gridFocus);

            // Needs drawn geometry; an element that was never drawn is left alone.
            if (textBox == null || textPath == null || textPath.Data == null) return;

            ElementTexteEnregistre? segment = ElementTexteEnregistre.TrouverDepuisTextBox(textBox);
            double nativeWidth = segment?.NativeWidth ?? 0;
            double nativeHeight = segment?.NativeHeight ?? 0;

            // Without stored native sizes, they are measured from the geometry with its transform
            // removed for the measurement and then put back.
            if (nativeWidth <= 0 || nativeHeight <= 0)
            {
                var trans = textPath.Data.Transform;
                textPath.Data.Transform = null;
                Rect bounds = textPath.Data.GetRenderBounds(null);
                textPath.Data.Transform = trans;
                if (nativeWidth <= 0) nativeWidth = bounds.Width;
                if (nativeHeight <= 0) nativeHeight = bounds.Height;
            }

            // A zero size would make the division below meaningless, so nothing changes.
            if (nativeWidth <= 0 || nativeHeight <= 0) return;

            ScaleTransform oldST = textBox.LayoutTransform as ScaleTransform ?? new ScaleTransform(1, 1);
            double oldScaleX = oldST.ScaleX;
            double oldScaleY = oldST.ScaleY;

            double newScaleX = oldScaleX;
            double newScaleY = oldScaleY;

            // Example: native height 80 and target 40 give ScaleY 0.5; with old scales of 0.25 and
            // proportions kept, ScaleX becomes 0.25 × (0.5 / 0.25) = 0.5. When both targets are
            // given, each axis is set on its own.
            if (targetHeightPx != null)
            {
                newScaleY = targetHeightPx.Value / nativeHeight;
                if (garderProportions && targetWidthPx == null)
                {
                    if (Math.Abs(oldScaleY) > 0.00001) newScaleX = oldScaleX * (newScaleY / oldScaleY);
                }
            }
            if (targetWidthPx != null)
            {
                newScaleX = targetWidthPx.Value / nativeWidth;
                if (garderProportions && targetHeightPx == null)
                {
                    if (Math.Abs(oldScaleX) > 0.00001) newScaleY = oldScaleY * (newScaleX / oldScaleX);
                }
            }

            // A near-zero old scale gives a ratio of 1 instead of a division by it.
            double ratioXFinal = Math.Abs(oldScaleX) > 0.00001 ? newScaleX / oldScaleX : 1.0;
            double ratioYFinal = Math.Abs(oldScaleY) > 0.00001 ? newScaleY / oldScaleY : 1.0;

            // Spacing is stored in visual units and divided by the scale when drawn, so
            // multiplying it by the scale ratio keeps it proportional to the glyphs; the old
            // values are captured for the revert action.
            AssociationTypographie typo = AssociationTypographie.GetOuCreer(gridFocus);
            double oldEspCar = typo.EspacementCaractere;
            double oldEspLig = typo.EspacementLigne;

            // Both closures use values computed now, so applying again gives the same result each
            // time.
            Controle_Z_Y.Instance.ExecuteAction(
                () => {
                    typo.EspacementCaractere = oldEspCar * ratioXFinal;
                    typo.EspacementLigne = oldEspLig * ratioYFinal;
                    textBox.LayoutTransform = new ScaleTransform(newScaleX, newScaleY);
                    MettreAJourGeometrie(textBox, textPath);
                },
                () => {
                    typo.EspacementCaractere = oldEspCar;
                    typo.EspacementLigne = oldEspLig;
                    textBox.LayoutTransform = new ScaleTransform(oldScaleX, oldScaleY);
                    MettreAJourGeometrie(textBox, textPath);
                },
                "ModifierTaille"
            );
        }

        /// <summary>
        /// Moves the grid on its canvas so its anchor point stays put when its size changes from
        /// the current width and height to targetW and targetH; it must run before the new size is
        /// assigned. It does nothing when the current size is zero or less, as on a first draw, or
        /// when neither dimension changes by more than 0.01.
        /// </summary>
        private static void AjusterPositionPourAncrage(Grid gridParent, double targetW, double targetH)
        {
            if (gridParent == null) return;

            double oldW = double.IsNaN(gridParent.Width) ? gridParent.ActualWidth : gridParent.Width;
            double oldH = double.IsNaN(gridParent.Height) ? gridParent.ActualHeight : gridParent.Height;

            if (oldW <= 0 || oldH <= 0) return;

            double dW = targetW - oldW;
            double dH = targetH - oldH;

            if (Math.Abs(dW) > 0.01 || Math.Abs(dH) > 0.01)
            {
                double curL = Canvas.GetLeft(gridParent);
                double curT = Canvas.GetTop(gridParent);
                if (double.IsNaN(curL)) curL = 0;
                if (double.IsNaN(curT)) curT = 0;

                PointAncrage ancrage = AssociationAncrage.GetOuCreer(gridParent).Ancrage;

                // Centre anchors shift by half the change, right or bottom anchors by all of it,
                // and left or top anchors not at all. Example: width 100 → 140 moves a
                // right-anchored grid 40 left and a centred one 20 left.
                if (ancrage == PointAncrage.HautCentre || ancrage == PointAncrage.Centre || ancrage == PointAncrage.BasCentre)
                    curL -= dW / 2.0;
                else if (ancrage == PointAncrage.HautDroite || ancrage == PointAncrage.MilieuDroite || ancrage == PointAncrage.BasDroite)
                    curL -= dW;

                if (ancrage == PointAncrage.MilieuGauche || ancrage == PointAncrage.Centre || ancrage == PointAncrage.MilieuDroite)
                    curT -= dH / 2.0;
                else if (ancrage == PointAncrage.BasGauche || ancrage == PointAncrage.BasCentre || ancrage == PointAncrage.BasDroite)
                    curT -= dH;

                Canvas.SetLeft(gridParent, curL);
                Canvas.SetTop(gridParent, curT);
            }
        }

        /// <summary>
        /// Rotates the grid by angle degrees about its anchor point, set through
        /// RenderTransformOrigin, then refreshes its thumbs through c_thumb_creation. An existing
        /// RotateTransform is updated in place; any other render transform is replaced.
        /// </summary>
        public static void AppliquerRotation(Grid gridFocus, double angle)
        {
            if (gridFocus == null) return;

            PointAncrage ancrage = AssociationAncrage.GetOuCreer(gridFocus).Ancrage;

            switch (ancrage)
            {
                case PointAncrage.HautGauche: gridFocus.RenderTransformOrigin = new Point(0, 0); break;
                case PointAncrage.HautCentre: gridFocus.RenderTransformOrigin = new Point(0.5, 0); break;
                case PointAncrage.HautDroite: gridFocus.RenderTransformOrigin = new Point(1, 0); break;
                case PointAncrage.MilieuGauche: gridFocus.RenderTransformOrigin = new Point(0, 0.5); break;
                case PointAncrage.Centre: gridFocus.RenderTransformOrigin = new Point(0.5, 0.5); break;
                case PointAncrage.MilieuDroite: gridFocus.RenderTransformOrigin = new Point(1, 0.5); break;
                case PointAncrage.BasGauche: gridFocus.RenderTransformOrigin = new Point(0, 1); break;
                case PointAncrage.BasCentre: gridFocus.RenderTransformOrigin = new Point(0.5, 1); break;
                case PointAncrage.BasDroite: gridFocus.RenderTransformOrigin = new Point(1, 1); break;
                default: gridFocus.RenderTransformOrigin = new Point(0, 0); break;
            }

            if (gridFocus.RenderTransform is RotateTransform rt)
                rt.Angle = angle;
            else
                gridFocus.RenderTransform = new RotateTransform(angle);

            new c_thumb_creation().ActualiserCurseursThumbs(gridFocus);
        }

        /// <summary>
        /// Returns 0 for a null grid or when the render transform is not a plain RotateTransform.
        /// </summary>
        public static double LireAngle(Grid gridFocus)
        {
            return (gridFocus?.RenderTransform as RotateTransform)?.Angle ?? 0;
        }
        #endregion

        #region methode qui continue la grâce à l'éditeur de texte 
        /// <summary>
        /// Toggles bold: Bold becomes Regular and any other weight becomes Bold. The next and
        /// previous weights are fixed now, so each redo or undo repeats them, and oldWeight.Value
        /// is only read when text exists.
        /// </summary>
        public void getGrasLeText(Grid gridParent)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);

            FontWeight? oldWeight = text?.FontWeight;
            FontWeight nextWeight = (text?.FontWeight == FontWeights.Bold) ? FontWeights.Regular : FontWeights.Bold;

            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (text != null) { text.FontWeight = nextWeight; MettreAJourGeometrie(text, path); } },
                () => { if (text != null) { text.FontWeight = oldWeight.Value; MettreAJourGeometrie(text, path); } },
                "getGrasLeText"
            );
        }

        /// <summary>
        /// Same toggle pattern as bold: Italic becomes Normal and any other style becomes Italic.
        /// </summary>
        public void getItalicLeText(Grid gridParent)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);
            FontStyle? oldStyle = text?.FontStyle;
            FontStyle newStyle = (text?.FontStyle == FontStyles.Italic) ? FontStyles.Normal : FontStyles.Italic;

            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (text != null) { text.FontStyle = newStyle; MettreAJourGeometrie(text, path); } },
                () => { if (text != null) { text.FontStyle = oldStyle.Value; MettreAJourGeometrie(text, path); } },
                "getItalicLeText"
            );
        }

        /// <summary>
        /// Compares with == against TextDecorations.Underline: a match becomes no decoration, and
        /// anything else, including none or strikethrough, becomes underline.
        /// </summary>
        public void getUnderlineLeTexte(Grid gridParent)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);
            var oldDec = text?.TextDecorations;
            var newDec = (text?.TextDecorations == TextDecorations.Underline) ? null : TextDecorations.Underline;

            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (text != null) { text.TextDecorations = newDec; MettreAJourGeometrie(text, path); } },
                () => { if (text != null) { text.TextDecorations = oldDec; MettreAJourGeometrie(text, path); } },
                "getUnderlineLeTexte"
            );
        }

        /// <summary>
        /// Only the fill changes, so no rebuild is needed: the Path draws the text with its Fill.
        /// </summary>
        public void getCouleurLeTexte(Grid gridParent, Brush oldColor, Brush newColor)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);

            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (text != null) text.Foreground = newColor; if (path != null) path.Fill = newColor; },
                () => { if (text != null) text.Foreground = oldColor; if (path != null) path.Fill = oldColor; },
                "getCouleurLeTexte"
            );
        }

        /// <summary>
        /// The background goes on both the TextBox and the grid, since only the grid shows it.
        /// </summary>
        public void getBackGroundLeTexte(Grid gridParent, Brush oldColor, Brush newColor)
        {
            TextBox? text = FindSiblingTextBox(gridParent);

            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (text != null) text.Background = newColor; if (gridParent != null) gridParent.Background = newColor; },
                () => { if (text != null) text.Background = oldColor; if (gridParent != null) gridParent.Background = oldColor; },
                "getBackGroundLeTexte"
            );
        }

        /// <summary>
        /// A redraw is needed because glyph outlines depend on the font family.
        /// </summary>
        public void getFontDuText(Grid gridParent, FontFamily newFont)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);
            FontFamily? oldFont = text?.FontFamily;

            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (text != null) { text.FontFamily = newFont; MettreAJourGeometrie(text, path); } },
                () => { if (text != null) { text.FontFamily = oldFont; MettreAJourGeometrie(text, path); } },
                "getFontDuText"
            );
        }

        /// <summary>
        /// A redraw is needed because alignment offsets are computed in MettreAJourGeometrie.
        /// </summary>
        public void getAlignementLeText(Grid gridParent, TextAlignment newTextAlignment)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);
            TextAlignment? oldAlign = text?.TextAlignment;

            Controle_Z_Y.Instance.ExecuteAction(
                () => { if (text != null) { text.TextAlignment = newTextAlignment; MettreAJourGeometrie(text, path); } },
                () => { if (text != null) { text.TextAlignment = oldAlign.Value; MettreAJourGeometrie(text, path); } },
                "getAlignementLeText"
            );
        }

        /// <summary>
        /// Old and new values come from the caller and are in visual units; the drawing divides
        /// them by the vertical scale.
        /// </summary>
        public void SetEspacementLigne(Grid gridParent, double oldEspacement, double newEspacement)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);
            AssociationTypographie typo = AssociationTypographie.GetOuCreer(gridParent);

            Controle_Z_Y.Instance.ExecuteAction(
                () => { typo.EspacementLigne = newEspacement; if (text != null) MettreAJourGeometrie(text, path); },
                () => { typo.EspacementLigne = oldEspacement; if (text != null) MettreAJourGeometrie(text, path); },
                "SetEspacementLigne"
            );
        }

        /// <summary>
        /// Old and new values come from the caller and are in visual units; the drawing divides
        /// them by the horizontal scale.
        /// </summary>
        public void SetEspacementCaractere(Grid gridParent, double oldEspacement, double newEspacement)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);
            AssociationTypographie typo = AssociationTypographie.GetOuCreer(gridParent);

            Controle_Z_Y.Instance.ExecuteAction(
                () => { typo.EspacementCaractere = newEspacement; if (text != null) MettreAJourGeometrie(text, path); },
                () => { typo.EspacementCaractere = oldEspacement; if (text != null) MettreAJourGeometrie(text, path); },
                "SetEspacementCaractere"
            );
        }

        /// <summary>
        /// Sets the custom maximum width through AssociationLimiteTexte and redraws so the wrapping
        /// follows it; when drawing, a value of 0 or less imposes no custom limit.
        /// </summary>
        public void SetLimiteMaxUtilisateur(Grid gridParent, double oldLimitPx, double newLimitPx)
        {
            TextBox? text = FindSiblingTextBox(gridParent);
            Path? path = FindSiblingPath(gridParent);

            Controle_Z_Y.Instance.ExecuteAction(
                () => { Controleur.Variables.AssociationLimiteTexte.SetLargeurMax(gridParent, newLimitPx); if (text != null) MettreAJourGeometrie(text, path); },
                () => { Controleur.Variables.AssociationLimiteTexte.SetLargeurMax(gridParent, oldLimitPx); if (text != null) MettreAJourGeometrie(text, path); },
                "SetLimiteMaxUtilisateur"
            );
        }

        #endregion
    }
}
