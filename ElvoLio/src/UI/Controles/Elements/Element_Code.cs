/*
 * Turns text into barcode and 2D-code pictures, drawn as WPF vector DrawingImages, and places them
 * on a canvas. Insertion reads colours, format and size from AppConfig and encodes through ZXing
 * into a BitMatrix. It then draws that matrix as module squares, as a retail EAN layout, or as a
 * red-crossed placeholder when encoding fails, and records the settings in
 * AssociationManagerCode.AssociationsCode. Later redraws and duplicates read that stored record
 * back instead of the defaults. The id_Code counter is shared by insertion and duplication and
 * gives each image a distinct Code_N name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO.Enumeration;
using System.Linq;
using System.Printing;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Pages;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.PDF417;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace ElvoLio.UI.Controles.Elements
{
    /// <summary>
    /// Used through the shared Instance. The instance members hold the name counter and the log
    /// writer, while encoding and drawing are static and need no instance.
    /// </summary>
    internal class Element_Code
    {
        private static LanguageManager _lang => LanguageManager.Instance;
        public static Element_Code Instance { get; } = new Element_Code();
        /// <summary>
        /// Number used in the next image's Name. It starts at 1, grows by one after each insert or
        /// duplicate, and is not reset anywhere in this class.
        /// </summary>
        public int id_Code = 1;
        Gestion_Des_Logs logs = new Gestion_Des_Logs();

        /// <summary>
        /// Creates one code image from the current appearance settings and adds it to canvasParent
        /// inside a new grid. Any exception is logged by its message and ends the method.
        /// </summary>
        public void getInsererCode(System.Windows.Controls.Canvas canvasParent, string data = "CODE")
        {
            try
            {
                System.ComponentModel.TypeConverter converter = new System.Windows.Media.BrushConverter();
                Control_Utils control_Utils = new Control_Utils();

                string couleurCodeStr = AppConfig.Current.Apparence.Code.Couleur;
                // Empty settings fall back to black modules on a transparent background. A
                // non-empty string that BrushConverter cannot read throws, and the catch ends the
                // insertion.
                if (string.IsNullOrEmpty(couleurCodeStr)) couleurCodeStr = "#000000";
                System.Windows.Media.Brush brushCode = converter.ConvertFromString(couleurCodeStr) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;

                string couleurFondStr = AppConfig.Current.Apparence.Code.CouleurFond;
                if (string.IsNullOrEmpty(couleurFondStr)) couleurFondStr = "Transparent";
                System.Windows.Media.Brush brushFond = converter.ConvertFromString(couleurFondStr) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent;

                string formatStr = AppConfig.Current.Apparence.Code.FormatCode;
                if (string.IsNullOrEmpty(formatStr))
                {
                    formatStr = "QrCode";
                }

                // Encodes with the default dimension "Auto". A null matrix means EncoderDonnees
                // has already shown an error dialog. The element is still inserted, but it shows
                // the red-crossed placeholder.
                ZXing.Common.BitMatrix? matrix = EncoderDonnees(formatStr, data);
                System.Windows.Media.ImageSource imageSource;

                if (matrix != null)
                {
                    imageSource = GenererCodeVectoriel(matrix, brushCode, brushFond, formatStr, data);
                }
                else
                {
                    imageSource = GenererCodeErreurVectoriel(brushFond);
                }

                // Sizes come from the settings, converted by convertirAuFormatUtilisateur. A zero
                // or negative result becomes 100, so the inserted image always has a positive
                // size.
                double largeurCodeConvertie = control_Utils.convertirAuFormatUtilisateur(AppConfig.Current.Apparence.Code.Largeur);
                double hauteurCodeConvertie = control_Utils.convertirAuFormatUtilisateur(AppConfig.Current.Apparence.Code.Hauteur);

                if (largeurCodeConvertie <= 0) largeurCodeConvertie = 100;
                if (hauteurCodeConvertie <= 0) hauteurCodeConvertie = 100;

                // Stretch.Fill scales the drawing to exactly Width by Height, so the drawing's own
                // units (ten per module) do not set the on-screen size. The centred
                // RenderTransformOrigin makes later rotations pivot around the middle. Tag keeps
                // the encoded text after a "Code : " prefix.
                Image imageControl = new Image
                {
                    Source = imageSource,
                    Name = $"Code_{id_Code}",
                    Tag = "Code : " + data,
                    Width = largeurCodeConvertie,
                    Height = hauteurCodeConvertie,
                    Stretch = Stretch.Fill,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                
                // Incremented after Name was built, so this image keeps the old value and the next
                // image gets the following number.
                id_Code++;
                // The record stores the raw colour strings and the format, with dimension "Auto",
                // no inversion and combo index 0. MettreAJourCodeVisuel and getDupliquerCode find
                // the image through this record.
                AssociationManagerCode.AssociationsCode.Add(new AssociationManagerCode(imageControl, formatStr, data, "Auto", false, 0, couleurCodeStr, couleurFondStr));
                Grid grid_Code = Element_Grid.Instance.CreerGridDansCanvas(canvasParent, null, imageControl);
                grid_Code.Children.Add(imageControl);
                // UpdateLayout runs layout immediately, so ActualWidth and ActualHeight are set
                // before the method returns.
                grid_Code.UpdateLayout();
                grid_Code.Focus();
                
                // The global code counter always grows and is saved by AppConfig.Save. The
                // connected user's total and the user file are touched only when a user is logged
                // in.
                AppConfig.Current.Api.TotalCodes++;
                if (ElvoLio.Settings.UtilisateurManager.UtilisateurConnecte != null)
                {
                    ElvoLio.Settings.UtilisateurManager.UtilisateurConnecte.TotalElementsCrees++;
                    ElvoLio.Settings.UtilisateurManager.SauvegarderUtilisateurs();
                }
                ElvoLio.Settings.AppConfig.Save();
            }
            catch (Exception ex)
            {
                logs.getReadLog("Erreur Génération Code", ex.Message);
            }
        }

        /// <summary>
        /// Copies a code image into grid_Parent with the same settings and a new name. The record
        /// is looked up first in the live list, then in each cached tab's Codes, matching by
        /// reference or by Name. When no record is found, nothing is copied.
        /// </summary>
        public void getDupliquerCode(System.Windows.Controls.Grid grid_Parent, System.Windows.Controls.Image sourceImage)
        {
            var meta = AssociationManagerCode.FindAssociationByCode(sourceImage);
            if (meta == null)
            {
                foreach (var cacheOnglet in ElvoLio.UI.Controles.Main.Ouvrir_Fichier.CacheVisuelOnglets.Values)
                {
                    meta = cacheOnglet.Codes.FirstOrDefault(a => a.Image == sourceImage || a.Image?.Name == sourceImage.Name);
                    if (meta != null) break;
                }
            }

            if (meta == null) return;

            // The copy starts with the source's picture but gets its own transforms:
            // RenderTransform via CloneCurrentValue and LayoutTransform via Clone. Rotating one
            // image therefore does not move the other. The name uses id_Code before it is
            // incremented.
            System.Windows.Controls.Image newImage = new System.Windows.Controls.Image()
            {
                Source = sourceImage.Source,
                Name = $"Code_{id_Code++}",
                Tag = sourceImage.Tag,
                Width = sourceImage.Width,
                Height = sourceImage.Height,
                Stretch = sourceImage.Stretch,
                RenderTransformOrigin = sourceImage.RenderTransformOrigin,
                RenderTransform = sourceImage.RenderTransform?.CloneCurrentValue(),
                LayoutTransform = sourceImage.LayoutTransform?.Clone()
            };
            // The bitmap scaling mode is an attached property, so the initializer does not carry
            // it and it is copied separately.
            RenderOptions.SetBitmapScalingMode(newImage, RenderOptions.GetBitmapScalingMode(sourceImage));

            // Every field of the source record is copied, including dimension, inversion and
            // colours, so the redraw below matches the original.
            var newMeta = new AssociationManagerCode(newImage, meta.CodeFormat, meta.Contenu, meta.Dimension, meta.Inverser, meta.ComboIndex, meta.CouleurCode, meta.CouleurBackground);
            AssociationManagerCode.AssociationsCode.Add(newMeta);
            grid_Parent.Children.Add(newImage);
            // Redraws from the new record, which gives the copy its own DrawingImage instead of
            // sharing the source's one. It needs the record added just above, because
            // MettreAJourCodeVisuel returns early without one.
            MettreAJourCodeVisuel(newImage);
            ElvoLio.Controleur.Variables.AssociationManager.GetAjouterAssociationDepuisExistant(newImage, sourceImage);
        }

        /// <summary>
        /// Applies size strings read from a file to the image, and the z-order to its parent grid.
        /// Commas become dots before invariant parsing, so "12,5" and "12.5" both give 12.5. Empty,
        /// "NaN", "Auto", unparseable, zero or negative values give 100.
        /// </summary>
        public void CustomizeCodeFromXml(Image imageControl, Grid gridParent, string width, string height, int zIndex)
        {
            string cleanWidth = width?.Replace(',', '.') ?? "";
            string cleanHeight = height?.Replace(',', '.') ?? "";

            if (!string.IsNullOrEmpty(cleanWidth) && cleanWidth != "NaN" && cleanWidth != "Auto" &&
                double.TryParse(cleanWidth, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedWidth) &&
                parsedWidth > 0)
            {
                imageControl.Width = parsedWidth;
            }
            else
            {
                imageControl.Width = 100;
            }

            if (!string.IsNullOrEmpty(cleanHeight) && cleanHeight != "NaN" && cleanHeight != "Auto" &&
                double.TryParse(cleanHeight, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedHeight) &&
                parsedHeight > 0)
            {
                imageControl.Height = parsedHeight;
            }
            else
            {
                imageControl.Height = 100;
            }

            imageControl.Stretch = Stretch.Fill;
            // The z-index is set on the parent grid, not on the image.
            Panel.SetZIndex(gridParent, zIndex);
        }

        /// <summary>
        /// Draws each dark module as a filled 10x10 square over a background covering the whole
        /// matrix, so a 21x21 matrix gives a 210x210 drawing. With zero margin an EAN-13 matrix is
        /// exactly 95 modules wide and an EAN-8 one 67. Only those widths switch to the retail
        /// layout; any other width under those names uses the plain grid.
        /// </summary>
        public static System.Windows.Media.DrawingImage GenererCodeVectoriel(
        ZXing.Common.BitMatrix matrix,
        System.Windows.Media.Brush couleurCode,
        System.Windows.Media.Brush couleurFond,
        string codeFormat = "",
        string contenu = "") 
        {
        double tailleModule = 10; 
        if ((codeFormat == "Ean13" && matrix.Width == 95) || (codeFormat == "Ean8" && matrix.Width == 67))
        {
            return GenererEanAlimentaireVectoriel(matrix, couleurCode, couleurFond, codeFormat, contenu, tailleModule);
        }
        else
        {
            GeometryGroup geomCode = new GeometryGroup();
            for (int y = 0; y < matrix.Height; y++)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    if (matrix[x, y])
                    {
                        RectangleGeometry rect = new RectangleGeometry(new Rect(x * tailleModule, y * tailleModule, tailleModule, tailleModule));
                        geomCode.Children.Add(rect);
                    }
                }
            }

            // No pen is used, so squares meet edge to edge. The background is added first so the
            // modules paint over it.
            GeometryDrawing drawingCode = new GeometryDrawing(couleurCode, null, geomCode);
            GeometryDrawing drawingFond = new GeometryDrawing(
                couleurFond, 
                null, 
                new RectangleGeometry(new Rect(0, 0, matrix.Width * tailleModule, matrix.Height * tailleModule))
            );

            DrawingGroup dGroup = new DrawingGroup();
            dGroup.Children.Add(drawingFond); 
            dGroup.Children.Add(drawingCode); 

            return new DrawingImage(dGroup);
        }
    }
    /// <summary>
    /// Draws an EAN-13 or EAN-8 with human-readable digits, reading only row 0 of the matrix.
    /// Digits are taken from contenu. A check digit is appended when the string is exactly one
    /// digit short, and then it is padded with zeros. For example, "123456789012" becomes
    /// "1234567890128". The text becomes geometry filled with couleurCode, so the Black brush given
    /// to FormattedText never shows.
    /// </summary>
    private static System.Windows.Media.DrawingImage GenererEanAlimentaireVectoriel(
        ZXing.Common.BitMatrix matrix, 
        System.Windows.Media.Brush couleurCode, 
        System.Windows.Media.Brush couleurFond, 
        string codeFormat, 
        string contenu,
        double tailleModule)
    {
        bool isEan13 = codeFormat == "Ean13";
        
        string dataPropre = new string((contenu ?? "").Where(char.IsDigit).ToArray());
        int nbChiffres = isEan13 ? 13 : 8;
        if (dataPropre.Length == nbChiffres - 1) dataPropre += CalculerCleControleEan(dataPropre);
        dataPropre = dataPropre.PadRight(nbChiffres, '0');

        // In drawing units, the total height is 600, normal bars are 490 and guard bars are 560.
        // This leaves a band under the normal bars for the digits.
        double h1 = 60 * tailleModule; 
        double h2 = 49 * tailleModule; 
        double h3 = 56 * tailleModule; 
        
        // EAN-13 gets a 100-unit left zone for its leading digit and EAN-8 gets 40 units; a
        // 40-unit right zone follows the bars. offsetDroite is the full drawing width: 100 + 950 +
        // 40 = 1090 for EAN-13, and 40 + 670 + 40 = 750 for EAN-8.
        double offsetGauche = isEan13 ? 10 * tailleModule : 4 * tailleModule;
        double marge = 4 * tailleModule; 
        double offsetDroite = offsetGauche + (matrix.Width * tailleModule) + marge;

        var geomCode = new GeometryGroup();

        for (int x = 0; x < matrix.Width; x++)
        {
            if (matrix[x, 0])
            {
                // Guard modules are the start pattern (0–2), the centre pattern and the end
                // pattern. The centre and end are 45–49 and 92 onward for EAN-13, and 31–35 and 64
                // onward for EAN-8. Only dark modules in these ranges get the longer bar.
                bool estGarde = isEan13 ? 
                    (x <= 2 || (x >= 45 && x <= 49) || (x >= 92)) : 
                    (x <= 2 || (x >= 31 && x <= 35) || (x >= 64));

                double h = estGarde ? h3 : h2;
                geomCode.Children.Add(new RectangleGeometry(new Rect(offsetGauche + (x * tailleModule), 0, tailleModule, h)));
            }
        }

        var typeface = new Typeface(new System.Windows.Media.FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        // Digits are bold Arial at 105 units, with their top at y = 485, just above the foot of
        // the short bars, so they fill the band beneath them.
        double fontSize = 10.5 * tailleModule; 
        double yTexte = h2 - (0.5 * tailleModule); 

        // Centres a digit group between two module positions. For EAN-13 digits 2–7 the span is
        // modules 3 to 45, which is 420 units wide starting at x = 130.
        void AjouterTexteCentrer(string txt, int xDebutModule, int xFinModule)
        {
            var ft = new FormattedText(txt, System.Globalization.CultureInfo.InvariantCulture,
                                       FlowDirection.LeftToRight, typeface, fontSize, System.Windows.Media.Brushes.Black, 96.0);
            double xDebutReel = offsetGauche + (xDebutModule * tailleModule);
            double largeurDispo = (xFinModule - xDebutModule) * tailleModule;
            double xFinal = xDebutReel + ((largeurDispo - ft.Width) / 2);
            geomCode.Children.Add(ft.BuildGeometry(new Point(xFinal, yTexte)));
        }

        if (isEan13)
        {
            FormattedText ftFirst = new FormattedText(dataPropre.Substring(0, 1), System.Globalization.CultureInfo.InvariantCulture,
                                                      FlowDirection.LeftToRight, typeface, fontSize, System.Windows.Media.Brushes.Black, 96.0);
            // The first EAN-13 digit is centred in the left zone, outside the bars.
            geomCode.Children.Add(ftFirst.BuildGeometry(new Point((offsetGauche - ftFirst.Width) / 2, yTexte)));
            AjouterTexteCentrer(dataPropre.Substring(1, 6), 3, 45);  
            AjouterTexteCentrer(dataPropre.Substring(7, 6), 50, 92); 
        }
        else
        {
            AjouterTexteCentrer(dataPropre.Substring(0, 4), 3, 31);
            AjouterTexteCentrer(dataPropre.Substring(4, 4), 36, 64);
        }

        DrawingGroup dGroup = new DrawingGroup();
        // The background spans offsetDroite by h1, so it covers the side zones as well as the
        // bars.
        dGroup.Children.Add(new GeometryDrawing(couleurFond, null, new RectangleGeometry(new Rect(0, 0, offsetDroite, h1))));
        dGroup.Children.Add(new GeometryDrawing(couleurCode, null, geomCode));

        return new DrawingImage(dGroup);
    }

    /// <summary>
    /// Computes the check digit for a digits-only string; the caller filters out non-digits.
    /// Weights alternate 3 and 1, starting from the rightmost digit, and the result brings the sum
    /// up to a multiple of 10. For "123456789012" the sum is 92, the remainder is 2, and the check
    /// digit is 8. A sum of 60 gives 0.
    /// </summary>
    private static char CalculerCleControleEan(string dataSansCle)
    {
        int sum = 0;
        bool isOdd = true; 
        for (int i = dataSansCle.Length - 1; i >= 0; i--)
        {
            int digit = dataSansCle[i] - '0';
            sum += isOdd ? digit * 3 : digit;
            isOdd = !isOdd;
        }
        int remainder = sum % 10;
        int checkDigit = remainder == 0 ? 0 : 10 - remainder;
        return (char)('0' + checkDigit); 
    }


        /// <summary>
        /// Rebuilds the image's picture from its stored record, using the record's dimension,
        /// colours and inversion. Nothing happens when the image is null or has no record.
        /// Exceptions, such as an unreadable colour, are logged.
        /// </summary>
        public void MettreAJourCodeVisuel(System.Windows.Controls.Image imageControl)
        {
            if (imageControl == null) return;

            var meta = AssociationManagerCode.FindAssociationByCode(imageControl);
            if (meta == null) return;

            try
            {
                System.ComponentModel.TypeConverter converter = new System.Windows.Media.BrushConverter();
                // The ?? fallback applies only when the converter returns null rather than
                // throwing.
                System.Windows.Media.Brush brushCode = (System.Windows.Media.Brush)(converter.ConvertFrom(meta.CouleurCode) ?? System.Windows.Media.Brushes.Black);
                System.Windows.Media.Brush brushFond = (System.Windows.Media.Brush)(converter.ConvertFrom(meta.CouleurBackground) ?? System.Windows.Media.Brushes.Transparent);

                // With Inverser set, the two brushes trade places before drawing, so a transparent
                // background turns into transparent modules.
                if (meta.Inverser)
                {
                    var temp = brushFond;
                    brushFond = brushCode;
                    brushCode = temp;
                }

                // 🎯 Génération pure et directe vectorielle
                ZXing.Common.BitMatrix? matrix = EncoderDonnees(meta.CodeFormat, meta.Contenu, meta.Dimension);
                if (matrix != null)
                {
                    imageControl.Source = GenererCodeVectoriel(matrix, brushCode, brushFond, meta.CodeFormat, meta.Contenu);
                }
                else
                {
                    imageControl.Source = GenererCodeErreurVectoriel(brushFond);
                }
            }
            catch (Exception ex)
            {
                logs.getReadLog("Erreur Maj Code", ex.Message);
            }
        }


        /// <summary>
        /// change la taille
        /// </summary>
        public static void ModifierTaille(System.Windows.Controls.Grid gridFocus, double? targetWidthPx, double? targetHeightPx, bool garderProportions)
        {
            Image? imageCode = FindSiblingCode(gridFocus);
            if (imageCode == null) return;

            double currentWidth = double.IsNaN(imageCode.Width) ? imageCode.ActualWidth : imageCode.Width;
            double currentHeight = double.IsNaN(imageCode.Height) ? imageCode.ActualHeight : imageCode.Height;

            if (currentWidth <= 0 || currentHeight <= 0) return;

            double oldWidth = currentWidth;
            double oldHeight = currentHeight;
            double newWidth = currentWidth;
            double newHeight = currentHeight;

            double ratio = currentHeight / currentWidth;

            if (targetWidthPx.HasValue)
            {
                newWidth = targetWidthPx.Value;
                if (garderProportions) newHeight = newWidth * ratio;
            }
            else if (targetHeightPx.HasValue)
            {
                newHeight = targetHeightPx.Value;
                if (garderProportions) newWidth = newHeight / ratio;
            }

            // Z-Y undo
            Controle_Z_Y.Instance.ExecuteAction(
                () => {
                    imageCode.LayoutTransform = System.Windows.Media.Transform.Identity;
                    imageCode.Width = newWidth;
                    imageCode.Height = newHeight;
                    gridFocus.Width = double.NaN;
                    gridFocus.Height = double.NaN;
                },
                () => {
                    imageCode.Width = oldWidth;
                    imageCode.Height = oldHeight;
                },
                "ModifierTaille"
            );
        }

        /// <summary>
        /// Redraws the image in gridParent from the record passed in, not from a lookup, and then
        /// refreshes linked elements. Because it is async void, callers cannot await it, and every
        /// exception is swallowed without logging. With recalculerProportions the height is kept
        /// and the width is recomputed from the format ratio: height 100 for Ean13 gives width 160.
        /// </summary>
        public static async void ModifierCode(Grid gridParent, AssociationManagerCode meta, bool recalculerProportions = false)
        {
            Image? imageCode = FindSiblingCode(gridParent);
            if (imageCode == null) return;

            try
            {
                ZXing.Common.BitMatrix? matrix = EncoderDonnees(meta.CodeFormat, meta.Contenu, meta.Dimension);
                System.ComponentModel.TypeConverter converter = new System.Windows.Media.BrushConverter();

                System.Windows.Media.Brush brushCode = (System.Windows.Media.Brush)(converter.ConvertFrom(meta.CouleurCode) ?? System.Windows.Media.Brushes.Black);
                System.Windows.Media.Brush brushFond = (System.Windows.Media.Brush)(converter.ConvertFrom(meta.CouleurBackground) ?? System.Windows.Media.Brushes.Transparent);

                if (meta.Inverser)
                {
                    var temp = brushFond;
                    brushFond = brushCode;
                    brushCode = temp;
                }

                // 🎯 Directement vectoriel aussi dans ModifierCode pour la cohérence d'export
                if (matrix != null)
                {
                    imageCode.Source = GenererCodeVectoriel(matrix, brushCode, brushFond, meta.CodeFormat, meta.Contenu);
                }
                else
                {
                    imageCode.Source = GenererCodeErreurVectoriel(brushFond);
                }

                if (recalculerProportions)
                {
                    // A NaN or zero set height falls back to the rendered height, and to 100 when
                    // that is zero too.
                    double currentHeight = (!double.IsNaN(imageCode.Height) && imageCode.Height > 0) ? imageCode.Height : imageCode.ActualHeight;
                    if (currentHeight <= 0) currentHeight = 100;
                    double ratioWH = ObtenirRatioFormatCode(meta.CodeFormat, meta.Dimension, matrix);

                    imageCode.Width = Math.Round(currentHeight * ratioWH, 2);
                    imageCode.Height = currentHeight;

                    gridParent.Width = double.NaN;
                    gridParent.Height = double.NaN;
                }

                var processed = new HashSet<FrameworkElement>();
                // Each call starts getMettreAJourLien with an empty set of processed elements.
                await AssociationManager.getMettreAJourLien(imageCode, processed);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns a width-to-height ratio: 1.6 for EAN-13, 1.35 for EAN-8, 2.2 for other linear
        /// codes and 2.5 for PDF417. Data Matrix uses 2.25 for "RectAuto", or second over first for
        /// an "AxB" dimension, so "12x36" gives 3.0. Anything else uses the matrix's own width over
        /// height. The ratio is 1.0 when there is no matrix or it has at most one row.
        /// </summary>
        private static double ObtenirRatioFormatCode(string format, string dimension, ZXing.Common.BitMatrix? matrix)
        {
            if (format is "Code128" or "Gs1_128" or "Codabar" or "Code39" or "Code93" or "MSI" or "Pharmacode" or "Ean13" or "Ean8" or "UpcA" or "UpcE" or "Itf14" or "Rss14" or "RssExpanded")
            {
                if (format == "Ean13") return 1.6; 
                if (format == "Ean8") return 1.35; 
                return 2.2; 
            }

            if (format == "DataMatrix" || format == "Gs1_DataMatrix")
            {
                if (dimension == "RectAuto") return 2.25; 
                if (!string.IsNullOrEmpty(dimension) && dimension.Contains('x'))
                {
                    var parts = dimension.Replace(" ", "").Split('x');
                    if (parts.Length == 2 && double.TryParse(parts[0], out double c) && double.TryParse(parts[1], out double l) && c > 0) return l / c;
                }
            }

            if (format == "Pdf417") return 2.5;

            return (matrix != null && matrix.Height > 1) ? (double)matrix.Width / matrix.Height : 1.0;
        }

        /// <summary>
        /// Maps a format name to a ZXing writer and encodes data into a module matrix with zero
        /// margin. dimension carries the Data Matrix shape or size, or the QR error-correction
        /// level. Names not covered by the switch keep the Data Matrix default. On any failure a
        /// localized explanation is shown in a dialog and null is returned, so callers draw their
        /// placeholder after that dialog.
        /// </summary>
        public static ZXing.Common.BitMatrix? EncoderDonnees(string typeCode, string data, string dimension = "Auto")
        {
            try
            {
                ZXing.BarcodeFormat format = ZXing.BarcodeFormat.DATA_MATRIX;
                EncodingOptions options = new EncodingOptions { Margin = 0 };
                string dataToEncode = data;

                switch (typeCode)
                {
                    case "Code128":
                    case "Gs1_128":
                        format = ZXing.BarcodeFormat.CODE_128;
                        if (typeCode == "Gs1_128") dataToEncode = "\xF1" + FormaterDonneesGS1(data);
                        break;


                    case "Code39":
                    case "Code93":
                    case "MSI":
                    case "Pharmacode":
                    case "Ean13":
                    case "Ean8":
                    case "UpcA":
                    case "UpcE":
                    case "Codabar":
                    case "Itf14":
                    case "Rss14":
                    case "RssExpanded":
                        format = typeCode switch
                        {
                            "Code39" => ZXing.BarcodeFormat.CODE_39,
                            "Code93" => ZXing.BarcodeFormat.CODE_93,
                            "MSI" => ZXing.BarcodeFormat.MSI,
                            "Pharmacode" => ZXing.BarcodeFormat.PHARMA_CODE,
                            "Ean13" => ZXing.BarcodeFormat.EAN_13,
                            "Ean8" => ZXing.BarcodeFormat.EAN_8,
                            "UpcA" => ZXing.BarcodeFormat.UPC_A,
                            "UpcE" => ZXing.BarcodeFormat.UPC_E,
                            "Codabar" => ZXing.BarcodeFormat.CODABAR,
                            "Itf14" => ZXing.BarcodeFormat.ITF,
                            "Rss14" => ZXing.BarcodeFormat.RSS_14,
                            "RssExpanded" => ZXing.BarcodeFormat.RSS_EXPANDED,
                            _ => format
                        };
                        break;

                    case "Gs1_DataMatrix":
                        format = ZXing.BarcodeFormat.DATA_MATRIX;
                        options = GetDataMatrixOptions(dimension);
                        dataToEncode = "\xE8" + FormaterDonneesGS1(data);
                        break;

                    case "DataMatrix":
                    case "QrCode":
                    case "Aztec":
                    case "Pdf417":
                    // Aztec and MaxiCode keep the plain EncodingOptions. The nested switch
                    // supplies the Data Matrix size options, the QR error level and the PDF417
                    // options.
                    case "MaxiCode":
                        
                        format = typeCode switch
                        {
                            "DataMatrix" => ZXing.BarcodeFormat.DATA_MATRIX,
                            "QrCode" => ZXing.BarcodeFormat.QR_CODE,
                            "Aztec" => ZXing.BarcodeFormat.AZTEC,
                            "Pdf417" => ZXing.BarcodeFormat.PDF_417,
                            "MaxiCode" => ZXing.BarcodeFormat.MAXICODE,
                            _ => format
                        };
                        
                        switch (typeCode)
                        {
                            case "DataMatrix":
                                format = ZXing.BarcodeFormat.DATA_MATRIX;
                                options = GetDataMatrixOptions(dimension); 
                                break;

                            case "QrCode":
                                format = ZXing.BarcodeFormat.QR_CODE;
                                options = GetQrOptions(dimension); 
                                break;

                            case "Pdf417":
                                format = ZXing.BarcodeFormat.PDF_417;
                                options = new PDF417EncodingOptions { Margin = 0 };
                                break;
                        }
                        break;
                }

                BarcodeWriterGeneric writer = new BarcodeWriterGeneric
                {
                    Format = format,
                    Options = options
                };

                return writer.Encode(dataToEncode);
            }
            catch (Exception ex)
            {
                // The exception text is lower-cased for keyword matching. Listed formats get a
                // fixed per-format hint. Other formats get a hint only when the message mentions
                // digits/numeric, length/long or character; otherwise they keep the generic
                // sentence above.
                string erreurTechnique = ex.Message.ToLower();
                string articleErreur = "Les données fournies ne sont pas valides pour ce type de code-barres.";

                switch (typeCode)
                {
                    case "Ean13": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "ean13"); break;
                    case "Ean8": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "ean8"); break;
                    case "UpcA": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "upca"); break;
                    case "UpcE": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "upce"); break;
                    case "Pharmacode": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "pharmacode"); break;
                    case "Code39": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "code39"); break;
                    case "Codabar": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "codabar"); break;
                    case "Itf14": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "itf14"); break;
                    case "DataMatrix": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "datamatrix"); break;
                    case "QrCode": articleErreur = _lang.GetFromPage("Message_Erreur_Code", "qrcode"); break;
                    case "Gs1_128":
                    case "Gs1_DataMatrix":
                        articleErreur = _lang.GetFromPage("Message_Erreur_Code", "gs1"); break;
                    default:
                        if (erreurTechnique.Contains("digits") || erreurTechnique.Contains("numeric"))
                            articleErreur = _lang.GetFromPage("Message_Erreur_Code", "only_digits");
                        else if (erreurTechnique.Contains("length") || erreurTechnique.Contains("long"))
                            articleErreur = _lang.GetFromPage("Message_Erreur_Code", "invalid_length");
                        else if (erreurTechnique.Contains("character"))
                            articleErreur = _lang.GetFromPage("Message_Erreur_Code", "invalid_character");
                        break;
                }

                string messageAlerte = _lang.GetFormattedFromPage("Message_Erreur_Code", "err_generation_code", typeCode, articleErreur, data);

                W_MessageBox.AfficherMessageBox("Format Invalide", messageAlerte, "erreur");
                return null;
            }
        }

        /// <summary>
        /// By default the encoder may choose a square or a rectangle. "RectAuto" and "SquareAuto"
        /// force the shape. "AxB" pins minimum and maximum to one size: ZXing.Dimension takes width
        /// first, so the second number is the width and the first the height. "12x36" pins a
        /// 36-wide, 12-high symbol, matching ObtenirRatioFormatCode's 3.0. Unparseable values leave
        /// the size free.
        /// </summary>
        private static DatamatrixEncodingOptions GetDataMatrixOptions(string dimension)
        {
            var options = new DatamatrixEncodingOptions 
            { 
                SymbolShape = SymbolShapeHint.FORCE_NONE, 
                Margin = 0 
            };
            
            if (dimension == "RectAuto")
            {
                options.SymbolShape = SymbolShapeHint.FORCE_RECTANGLE;
            }
            else if (dimension == "SquareAuto")
            {
                options.SymbolShape = SymbolShapeHint.FORCE_SQUARE;
            }
            else if (!string.IsNullOrEmpty(dimension) && dimension.Contains("x"))
            {
                var parts = dimension.Replace(" ", "").Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int col) && int.TryParse(parts[1], out int row))
                {
                    options.MinSize = new ZXing.Dimension(row, col);
                    options.MaxSize = new ZXing.Dimension(row, col);
                }
            }
            return options;
        }

        /// <summary>
        /// dimension doubles as the QR error-correction level. "L", "Q" or "H" select that level,
        /// and anything else, such as "Auto", gives M.
        /// </summary>
        private static ZXing.QrCode.QrCodeEncodingOptions GetQrOptions(string dimension)
        {
            var level = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
            switch (dimension)
            {
                case "L": level = ZXing.QrCode.Internal.ErrorCorrectionLevel.L; break;
                case "Q": level = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q; break;
                case "H": level = ZXing.QrCode.Internal.ErrorCorrectionLevel.H; break;
            }
            return new ZXing.QrCode.QrCodeEncodingOptions { ErrorCorrection = level, Margin = 0 };
        }

        /// <summary>
        /// Turns bracketed GS1 input into raw element strings. Each "(AI)value" with a 2–4 digit AI
        /// is appended as AI then value. When the AI does not start with a listed prefix (so "310"
        /// counts as listed), a U+001D separator follows unless that element is last.
        /// "(01)12345678901231(10)AB(21)XY" gives "0112345678901231" + "10AB" + U+001D + "21XY".
        /// </summary>
        private static string FormaterDonneesGS1(string dataSaisie)
        {
            if (!dataSaisie.Contains("(") || !dataSaisie.Contains(")")) return dataSaisie;

            var aiAvecTailleFixe = new string[] { "00", "01", "02", "03", "04", "11", "12", "13", "14", "15", "16", "17", "31", "32", "33", "34", "35", "36", "41" };
            string resultat = "";
            var matches = System.Text.RegularExpressions.Regex.Matches(dataSaisie, @"\((\d{2,4})\)([^()]+)");

            for (int i = 0; i < matches.Count; i++)
            {
                string ai = matches[i].Groups[1].Value;
                string valeur = matches[i].Groups[2].Value;
                resultat += ai + valeur;

                bool isFixed = aiAvecTailleFixe.Any(fixe => ai.StartsWith(fixe));
                if (!isFixed && i < matches.Count - 1) resultat += "\u001D"; 
            }

            // Input with brackets but no matching pattern has its brackets stripped, so "(AB)12"
            // becomes "AB12".
            return string.IsNullOrEmpty(resultat) ? dataSaisie.Replace("(", "").Replace(")", "") : resultat;
        }

        /// <summary>
        /// Returns the first Image among the grid's direct children, or null. Other kinds of
        /// children are skipped.
        /// </summary>
        public static System.Windows.Controls.Image? FindSiblingCode(System.Windows.Controls.Grid grid)
        {
            foreach (var child in grid.Children)
            {
                if (child is System.Windows.Controls.Image img) return img;
            }
            return null;
        }
        /// <summary>
        /// Builds the placeholder for failed encodings: a 100x50 background with a red border of
        /// thickness 2 and both diagonals, frozen. EstUneImageErreur recognises it by its four
        /// drawings and by the second drawing's pen. Changing the count, order or pen here breaks
        /// that check.
        /// </summary>
        public static System.Windows.Media.DrawingImage GenererCodeErreurVectoriel(System.Windows.Media.Brush couleurFond)
        {
            double largeur = 100;
            double hauteur = 50;

            DrawingGroup dGroup = new DrawingGroup();

            dGroup.Children.Add(new GeometryDrawing(
                couleurFond, 
                null, 
                new RectangleGeometry(new Rect(0, 0, largeur, hauteur))
            ));

            Pen penRouge = new Pen(System.Windows.Media.Brushes.Red, 2);
            dGroup.Children.Add(new GeometryDrawing(
                System.Windows.Media.Brushes.Transparent, 
                penRouge, 
                new RectangleGeometry(new Rect(0, 0, largeur, hauteur))
            ));
            dGroup.Children.Add(new GeometryDrawing(
                System.Windows.Media.Brushes.Transparent, 
                penRouge, 
                new LineGeometry(new Point(0, 0), new Point(largeur, hauteur))
            ));
            dGroup.Children.Add(new GeometryDrawing(
                System.Windows.Media.Brushes.Transparent, 
                penRouge, 
                new LineGeometry(new Point(largeur, 0), new Point(0, hauteur))
            ));

            DrawingImage di = new DrawingImage(dGroup);
            di.Freeze(); 
            return di;
        }
        /// <summary>
        /// Returns true for the placeholder above. == on a Brush compares references, so the test
        /// relies on the pen holding the same Brushes.Red object. The other generators in this
        /// class produce two drawings and never match.
        /// </summary>
        public static bool EstUneImageErreur(ImageSource source)
        {
            if (source is DrawingImage di && di.Drawing is DrawingGroup dGroup)
            {
                if (dGroup.Children.Count == 4)
                {
                    if (dGroup.Children[1] is GeometryDrawing gd && 
                        gd.Pen?.Brush == System.Windows.Media.Brushes.Red && 
                        gd.Pen.Thickness == 2)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
