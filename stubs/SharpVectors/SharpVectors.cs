// Stand-in du paquet SharpVectors (lecteur SVG vers WPF), qui n'est pas servi ici. Seuls les membres
// qu'appelle Element_Image.GenererSource existent ; le rendu est confié au paquet Svg, qui dessine le
// fichier en image à sa taille, posée dans un DrawingGroup.
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Svg;

namespace SharpVectors.Renderers.Wpf
{
    /// <summary>
    /// Réglages du rendu WPF. Le stand-in n'en porte aucun.
    /// </summary>
    public class WpfDrawingSettings
    {
    }
}

namespace SharpVectors.Converters
{
    using SharpVectors.Renderers.Wpf;

    /// <summary>
    /// Lecteur de fichiers SVG.
    /// </summary>
    public class FileSvgReader
    {
        public FileSvgReader(WpfDrawingSettings settings)
        {
        }

        /// <summary>
        /// Dessin du fichier SVG, rendu à la taille que le document déclare.
        /// </summary>
        public DrawingGroup Read(string svgFileName)
        {
            SvgDocument document = SvgDocument.Open(svgFileName);
            using (System.Drawing.Bitmap rendu = document.Draw())
            using (MemoryStream flux = new MemoryStream())
            {
                rendu.Save(flux, ImageFormat.Png);
                flux.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = flux;
                image.EndInit();

                DrawingGroup dessin = new DrawingGroup();
                dessin.Children.Add(new ImageDrawing(image, new Rect(0, 0, rendu.Width, rendu.Height)));
                return dessin;
            }
        }
    }
}
