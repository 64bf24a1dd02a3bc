/*
 * Loads pictures from bitmap files, SVG drawings or the first page of a PDF into WPF Image
 * controls, and manages those images on the editing canvas: inserting, replacing, duplicating,
 * resizing, restoring from XML attributes and inverting colours. Inserting and replacing both copy
 * the chosen file into Control_Utils.imageDir through CopierSansEcraser, then build the picture
 * with GenererSource, which returns null on any failure so callers just stop. Each image sits
 * inside a Grid; its Width and Height hold the picture's native size, and a ScaleTransform in
 * LayoutTransform gives the displayed size. FindSiblingImage locates that Image within the grid.
 * Replacing and resizing go through Controle_Z_Y.Instance.ExecuteAction as redo and undo closures
 * that capture the old state first. AssociationAncrage keeps a process-wide list pairing grids
 * with an anchor point.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using PdfiumViewer;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElvoLio.UI.Controles.Elements
{
    /// <summary>
    /// Pairs a grid with a PointAncrage value; entries live in the static list below for the whole
    /// process.
    /// </summary>
    public class AssociationAncrage
    {
        /// <summary>
        /// Registry shared by all callers; GetOuCreer adds to it, and the code here never removes
        /// entries.
        /// </summary>
        public static List<AssociationAncrage> AssociationsAncrage { get; private set; } = new List<AssociationAncrage>();
        public Grid GridParent { get; set; }
        public PointAncrage Ancrage { get; set; }

        public AssociationAncrage(Grid gridParent)
        {
            GridParent = gridParent;
            // A new association starts at HautGauche until a caller changes Ancrage.
            Ancrage = PointAncrage.HautGauche;
        }

        /// <summary>
        /// Returns the entry for this grid or adds one, so this method never creates two entries
        /// for the same grid. Grid does not overload ==, so the lookup matches the same grid object
        /// by reference, and the search is linear over the list.
        /// </summary>
        public static AssociationAncrage GetOuCreer(Grid gridParent)
        {
            var association = AssociationsAncrage.FirstOrDefault(a => a.GridParent == gridParent);
            if (association == null)
            {
                association = new AssociationAncrage(gridParent);
                AssociationsAncrage.Add(association);
            }
            return association;
        }
    }

    class Element_Image
    {
        /// <summary>
        /// Single shared instance, so id_Image counts across every image named through it.
        /// </summary>
        public static Element_Image Instance { get; } = new Element_Image();
        private Control_Utils utils = new Control_Utils();
        Gestion_Des_Logs logs = new Gestion_Des_Logs();
        private static LanguageManager _lang => LanguageManager.Instance;

        /// <summary>
        /// File dialog filter shared by insertion and replacement; the pattern part also accepts
        /// .jpeg, which the label leaves out.
        /// </summary>
        private string filtreImages = "Images (*.bmp;*.jpg;*.png;*.webp;*.svg;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.pdf;*.svg";
        /// <summary>
        /// Incremented before each use in a name, so the first image gets the suffix _1.
        /// </summary>
        public int id_Image;

        /// <summary>
        /// Replaces the picture of the image in gridFocus with a file the user picks, keeping the
        /// displayed size close to the current one, and registers the change as an undoable action.
        /// </summary>
        public void ModifierSourceImage(Grid gridFocus)
        {
            Image imageControl = FindSiblingImage(gridFocus);
            if (imageControl == null) return;

            // ActualWidth and ActualHeight leave out the LayoutTransform, so its scale is applied to
            // them. The new picture is fitted into the box the user currently sees.
            var echelleAffichee = imageControl.LayoutTransform as ScaleTransform;
            double currentW = imageControl.ActualWidth * (echelleAffichee?.ScaleX ?? 1);
            double currentH = imageControl.ActualHeight * (echelleAffichee?.ScaleY ?? 1);
            // Before the first layout pass ActualWidth and ActualHeight are 0, so a 110 by 110 box
            // is used instead.
            if (double.IsNaN(currentW) || currentW == 0) currentW = 110;
            if (double.IsNaN(currentH) || currentH == 0) currentH = 110;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog { Filter = filtreImages, Title = "Remplacer la source de l'image" };
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    string path = openFileDialog.FileName;
                    string destDir = Control_Utils.imageDir;
                    if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                    string destPath = Path.Combine(destDir, Path.GetFileName(path));
                    // Tag always points inside the image folder.
                    destPath = CopierSansEcraser(path, destPath);

                    ImageSource? newSource = GenererSource(destPath);
                    // GenererSource has already logged the failure; the copied file stays in the
                    // image folder.
                    if (newSource == null) return;

                    double newNativeWidth = newSource.Width;
                    double newNativeHeight = newSource.Height;
                    double aspectRatio = newNativeWidth / newNativeHeight;

                    double newActualWidth;
                    double newActualHeight;

                    // Landscape or square pictures keep the current width and portrait ones keep
                    // the current height, with the other side following the ratio. Example: a
                    // current 200 by 100 box and a new 400 by 200 picture give ratio 2, so 200 by
                    // 100; a 100 by 300 picture gives ratio 1/3, so height 100 and width about
                    // 33.3. Only one side is bounded: 200 by 50 with ratio 2 gives height 100.
                    if (aspectRatio >= 1)
                    {
                        newActualWidth = currentW;
                        newActualHeight = currentW / aspectRatio;
                    }
                    else
                    {
                        newActualHeight = currentH;
                        newActualWidth = currentH * aspectRatio;
                    }

                    // The Image keeps its native size and this scale brings it to the display
                    // size; in the first example above both scales are 0.5.
                    double newScaleX = newActualWidth / newNativeWidth;
                    double newScaleY = newActualHeight / newNativeHeight;

                    // Captured before the closures, so undo restores the state from before the
                    // change, not the state at the time undo runs.
                    ImageSource? oldSource = imageControl.Source;
                    object oldTag = imageControl.Tag;
                    double oldExplicitWidth = imageControl.Width;
                    double oldExplicitHeight = imageControl.Height;
                    // A LayoutTransform that is not a ScaleTransform, such as the identity set by
                    // ModifierTaille, reads as scale 1, so undo puts back a ScaleTransform(1, 1).
                    var oldTransform = imageControl.LayoutTransform as ScaleTransform;
                    double oldScaleX = oldTransform?.ScaleX ?? 1;
                    double oldScaleY = oldTransform?.ScaleY ?? 1;

                    Controle_Z_Y.Instance.ExecuteAction(
                        redoAction: () => {
                            imageControl.Source = newSource;
                            imageControl.Tag = destPath;
                            imageControl.Width = newNativeWidth;
                            imageControl.Height = newNativeHeight;
                            imageControl.LayoutTransform = new ScaleTransform(newScaleX, newScaleY);
                            // NaN lets the grid size itself to the rescaled image instead of
                            // keeping an earlier fixed size.
                            gridFocus.Width = double.NaN;
                            gridFocus.Height = double.NaN;
                        },
                        undoAction: () => {
                            imageControl.Source = oldSource;
                            imageControl.Tag = oldTag;
                            imageControl.Width = oldExplicitWidth;
                            imageControl.Height = oldExplicitHeight;
                            imageControl.LayoutTransform = new ScaleTransform(oldScaleX, oldScaleY);
                            gridFocus.Width = double.NaN;
                            gridFocus.Height = double.NaN;
                        },
                        nomAppelant: "ModifierSourceImage"
                    );
                }
                catch (Exception ex) { logs.getReadLog("Erreur Source", "Impossible de changer l'image : " + ex.Message); }
            }
        }

        /// <summary>
        /// Builds a displayable source chosen by lower-cased extension: .pdf goes to
        /// ConvertPdfToImageSource, .svg is read by SharpVectors into a DrawingImage, and anything
        /// else is decoded as a bitmap. Any exception, including one from the PDF path, is logged
        /// and turns into null.
        /// </summary>
        public ImageSource? GenererSource(string filePath)
        {
            try
            {
                string ext = Path.GetExtension(filePath).ToLower();

                if (ext == ".pdf")
                {
                    return ConvertPdfToImageSource(filePath);
                }

                if (ext == ".svg")
                {
                    FileSvgReader converter = new FileSvgReader(new WpfDrawingSettings());
                    DrawingGroup? svgDrawing = converter.Read(filePath);
                    if (svgDrawing == null) return null;
                    return new DrawingImage(svgDrawing);
                }

                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole file at EndInit, so the bitmap does not read from the
                // file afterwards; IgnoreImageCache makes a file replaced under the same path load
                // again instead of coming from WPF's image cache.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bi.UriSource = new Uri(filePath, UriKind.Absolute);
                bi.EndInit();
                RenderOptions.SetBitmapScalingMode(bi, BitmapScalingMode.Fant);
                return bi;
            }
            catch (Exception e)
            {
                logs.getReadLog("Erreur Source Génération", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates a new Image for filePath and places it in a new grid on the canvas, then raises
        /// the usage counters and saves the configuration. The optional scales only set the initial
        /// LayoutTransform.
        /// </summary>
        public void AjouterElementVisuel(string filePath, Canvas canvas, double scaleX = 1, double scaleY = 1)
        {
            ImageSource? source = GenererSource(filePath);
            if (source == null) return;

            // Tag holds the file path, which ModifierSourceImage replaces together with the
            // source; Fill stretches the picture to whatever Width and Height are set.
            Image image = new Image
            {
                Source = source,
                Name = $"{_lang.GetFromPage("Element", "image")}_{++id_Image}",
                Tag = filePath,
                MinWidth = 1,
                MinHeight = 1,
                Stretch = Stretch.Fill,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
            // Width and Height take the source's own size in device-independent units, so the
            // transform alone decides the displayed size.
            image.Width = source.Width;
            image.Height = source.Height;
            image.LayoutTransform = new ScaleTransform(scaleX, scaleY);

            // The image is passed to CreerGridDansCanvas and is then added to the returned grid's
            // children here.
            Grid newGrid = Element_Grid.Instance.CreerGridDansCanvas(canvas, filePath, image);
            newGrid.Children.Add(image);

            newGrid.UpdateLayout();
            newGrid.Focus();

            // Counters rise once per inserted image; the user list is saved only when someone is
            // logged in, while the configuration is saved every time.
            AppConfig.Current.Api.TotalImages++;
            if (UtilisateurManager.UtilisateurConnecte != null)
            {
                UtilisateurManager.UtilisateurConnecte.TotalElementsCrees++;
                UtilisateurManager.SauvegarderUtilisateurs();
            }
            AppConfig.Save();
        }

        /// <summary>
        /// Adds a new Image to grid_Parent and gives it the look of sourceImage; its name takes the
        /// next id_Image number.
        /// </summary>
        public void getDupliquerImage(Grid grid_Parent, Image sourceImage)
        {
            Image targetImg = new Image() { Name = _lang.GetFromPage("Element", "image") + "_" + ++id_Image };
            grid_Parent.Children.Add(targetImg);
            dupliquerImage(targetImg, sourceImage);
        }

        /// <summary>
        /// Copies the visual properties one by one. The same ImageSource object is assigned, so it
        /// is shared with the original, while both transforms are cloned so that later changes to
        /// one image's transform leave the other alone.
        /// </summary>
        private void dupliquerImage(Image targetImg, Image sourceImage)
        {
            targetImg.Source = sourceImage.Source;
            targetImg.Tag = sourceImage.Tag;
            targetImg.Stretch = sourceImage.Stretch;
            RenderOptions.SetBitmapScalingMode(targetImg, RenderOptions.GetBitmapScalingMode(sourceImage));
            targetImg.RenderTransformOrigin = sourceImage.RenderTransformOrigin;
            targetImg.Width = sourceImage.Width;
            targetImg.Height = sourceImage.Height;
            targetImg.MinWidth = sourceImage.MinWidth;
            targetImg.MinHeight = sourceImage.MinHeight;

            if (sourceImage.RenderTransform != null)
                targetImg.RenderTransform = sourceImage.RenderTransform.CloneCurrentValue();
            if (sourceImage.LayoutTransform != null)
                targetImg.LayoutTransform = sourceImage.LayoutTransform.Clone();
        }

        /// <summary>
        /// Applies a size and scale read as strings from XML, then sets a fixed stretch, scaling
        /// mode and centred origin, and puts the z-index on the grid. A value that fails to parse
        /// is skipped without any error.
        /// </summary>
        public void CustomizeImageFromXml(Image imageControl, Grid gridParent, string? width, string? height, string? scaleX, string? scaleY, int zIndex)
        {
            // Commas are turned into dots before parsing with the invariant culture. A missing scale
            // defaults to "1".
            string cleanWidth = width?.Replace(',', '.') ?? "";
            string cleanHeight = height?.Replace(',', '.') ?? "";
            string cleanScaleX = scaleX?.Replace(',', '.') ?? "1";
            string cleanScaleY = scaleY?.Replace(',', '.') ?? "1";

            // Empty, "NaN" and "Auto" leave Width unset, so the image keeps automatic sizing.
            if (!string.IsNullOrEmpty(cleanWidth) && cleanWidth != "NaN" && cleanWidth != "Auto")
                if (double.TryParse(cleanWidth, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double w)) imageControl.Width = w;

            if (!string.IsNullOrEmpty(cleanHeight) && cleanHeight != "NaN" && cleanHeight != "Auto")
                if (double.TryParse(cleanHeight, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double h)) imageControl.Height = h;

            // Both scales must parse. If either fails, or both equal 1, the LayoutTransform
            // already on the control stays. Example: "0,5" and "2" become 0.5 and 2.
            if (double.TryParse(cleanScaleX, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sx) && double.TryParse(cleanScaleY, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sy))
            {
                if (sx != 1.0 || sy != 1.0)
                    imageControl.LayoutTransform = new ScaleTransform(sx, sy);
            }

            imageControl.Stretch = Stretch.Fill;
            RenderOptions.SetBitmapScalingMode(imageControl, BitmapScalingMode.Fant);
            imageControl.RenderTransformOrigin = new Point(0.5, 0.5);
            Panel.SetZIndex(gridParent, zIndex);
        }

        /// <summary>
        /// Lets the user pick a file, copies it into the image folder and inserts it at scale 1;
        /// errors from the copy or the insertion are logged.
        /// </summary>
        public void getInsererImage(Canvas canvas)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog { Filter = filtreImages, Title = "Insérer un élément visuel" };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    string path = openFileDialog.FileName;
                    string destDir = Control_Utils.imageDir;
                    if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

                    string destPath = Path.Combine(destDir, Path.GetFileName(path));
                    destPath = CopierSansEcraser(path, destPath);
                    AjouterElementVisuel(destPath, canvas);
                }
                catch (Exception ex) { logs.getReadLog("Erreur Insérer", ex.Message); }
            }
        }

        /// <summary>
        /// Copies the chosen file to destPath in the image folder and returns where it now is. A
        /// file already in that folder is used where it is; when the name is taken by another
        /// file, a numbered name is used, so no stored image is overwritten.
        /// </summary>
        private static string CopierSansEcraser(string path, string destPath)
        {
            string destDir = Path.GetDirectoryName(destPath) ?? "";
            // The loop stops once destPath is the chosen file itself or names no existing file,
            // and the path comparison ignores case. Example: picking logo.png when the folder
            // already holds a different logo.png and a logo_1.png tries logo_1.png, then settles
            // on logo_2.png.
            for (int n = 1; !string.Equals(Path.GetFullPath(path), destPath, StringComparison.OrdinalIgnoreCase) && File.Exists(destPath); n++)
                destPath = Path.Combine(destDir, $"{Path.GetFileNameWithoutExtension(path)}_{n}{Path.GetExtension(path)}");
            // Skipped when destPath is the chosen file itself, so a picture taken from the image
            // folder is not copied onto itself.
            if (!File.Exists(destPath)) File.Copy(path, destPath);
            return destPath;
        }

        /// <summary>
        /// Renders the PDF's first page to a bitmap, encodes it as PNG in memory and decodes that
        /// into a BitmapImage. Exceptions are not caught here; GenererSource's catch logs them.
        /// </summary>
        private ImageSource ConvertPdfToImageSource(string path)
        {
            using (var document = PdfDocument.Load(path))
            {
                // Only the first page is rendered, at 300 DPI on both axes (the program's print
                // resolution), with the printing flag set.
                using (var image = document.Render(0, 300, 300, true))
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    using (MemoryStream stream = new MemoryStream())
                    {
                        image.Save(stream, ImageFormat.Png);
                        // The stream is rewound after writing so that decoding starts at the PNG
                        // header; OnLoad decodes at EndInit, so the stream can be disposed when
                        // the using block ends.
                        stream.Position = 0;
                        bitmapImage.BeginInit();
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = stream;
                        bitmapImage.EndInit();
                        return bitmapImage;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first Image among the grid's children in child order, or null when the grid
        /// has none.
        /// </summary>
        public static Image? FindSiblingImage(Grid grid)
        {
            foreach (var child in grid.Children)
            {
                if (child is Image img) return img;
            }
            return null;
        }

        /// <summary>
        /// Sets the image to a target size in layout units and drops its scale transform, through
        /// an undoable action. A given width takes precedence over a given height; when proportions
        /// are kept, the other side follows the current ratio.
        /// </summary>
        public static void ModifierTaille(Grid gridFocus, double? targetWidthPx, double? targetHeightPx, bool garderProportions)
        {
            Image imageControl = FindSiblingImage(gridFocus);
            if (imageControl == null) return;

            // Falls back to ActualWidth and ActualHeight when no explicit size is set; neither
            // includes the LayoutTransform scale.
            double currentW = double.IsNaN(imageControl.Width) ? imageControl.ActualWidth : imageControl.Width;
            double currentH = double.IsNaN(imageControl.Height) ? imageControl.ActualHeight : imageControl.Height;

            // Returns with no change when no size is known yet, which also keeps the ratio from
            // dividing by zero.
            if (currentW <= 0 || currentH <= 0) return;

            double oldWidth = currentW;
            double oldHeight = currentH;
            Transform oldTransform = imageControl.LayoutTransform;

            double newW = currentW;
            double newH = currentH;
            // Example: 400 by 200 gives ratio 0.5. A target width of 100 with proportions gives
            // height 50, and a target height of 80 alone with proportions gives width 160. A width
            // given without proportions and without a height keeps the old height; with no target
            // at all, only the transform is reset.
            double ratio = currentH / currentW;

            if (targetWidthPx.HasValue)
            {
                newW = targetWidthPx.Value;
                if (garderProportions) newH = newW * ratio;
                else if (targetHeightPx.HasValue) newH = targetHeightPx.Value;
            }
            else if (targetHeightPx.HasValue)
            {
                newH = targetHeightPx.Value;
                if (garderProportions) newW = newH / ratio;
            }

            Controle_Z_Y.Instance.ExecuteAction(
                redoAction: () => {
                    // The target size is applied with no transform, so it is exactly the size
                    // shown.
                    imageControl.LayoutTransform = Transform.Identity;
                    imageControl.Width = newW;
                    imageControl.Height = newH;
                    gridFocus.Width = double.NaN;
                    gridFocus.Height = double.NaN;
                },
                undoAction: () => {
                    imageControl.Width = oldWidth;
                    imageControl.Height = oldHeight;
                    // The same Transform object that was in place before is put back.
                    imageControl.LayoutTransform = oldTransform;
                    gridFocus.Width = double.NaN;
                    gridFocus.Height = double.NaN;
                },
                nomAppelant: "ModifierTaille"
            );
        }

        /// <summary>
        /// Inverts the red, green and blue channels of the image's picture, keeps alpha, and
        /// replaces Source with the result. The change is applied directly, not through
        /// Controle_Z_Y.
        /// </summary>
        public static void InverserImage(Image image)
        {
            // A vector picture (a DrawingImage from an SVG) is drawn into a bitmap first, at its own
            // size.
            if (image.Source is not BitmapSource src)
            {
                var visuel = new DrawingVisual();
                using (DrawingContext dc = visuel.RenderOpen()) dc.DrawImage(image.Source, new Rect(0, 0, image.Source.Width, image.Source.Height));
                // The raster uses the drawing's size rounded up, at 96 DPI, where one unit equals
                // one pixel.
                var rendu = new RenderTargetBitmap((int)Math.Ceiling(image.Source.Width), (int)Math.Ceiling(image.Source.Height), 96, 96, PixelFormats.Pbgra32);
                rendu.Render(visuel);
                src = new FormatConvertedBitmap(rendu, PixelFormats.Bgra32, null, 0);
            }
            // Other pixel formats are converted so that each pixel is four bytes with alpha last,
            // which the loop below relies on.
            if (src.Format != PixelFormats.Bgra32 && src.Format != PixelFormats.Pbgra32)
                src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

            int width = src.PixelWidth;
            int height = src.PixelHeight;
            // At 32 bits per pixel the stride is four bytes per pixel; for example, 10 pixels give
            // (320 + 7) / 8 = 40 bytes per row.
            int stride = (width * src.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[height * stride];

            src.CopyPixels(pixels, stride, 0);
            // Bytes run B, G, R, A, and only the first three of each group are flipped, so opaque
            // white 255,255,255 becomes black 0,0,0.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = (byte)(255 - pixels[i]);
                pixels[i + 1] = (byte)(255 - pixels[i + 1]);
                pixels[i + 2] = (byte)(255 - pixels[i + 2]);
            }

            // The new bitmap keeps the source DPI, so its size in device-independent units stays
            // the same.
            image.Source = BitmapSource.Create(width, height, src.DpiX, src.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        }
    }
}
