// Stand-in du paquet PdfiumViewer (rendu PDF par la bibliothèque native pdfium), qui n'est pas servi ici.
// Seuls les membres qu'appelle Element_Image.ConvertPdfToImageSource existent ; le rendu est confié
// au paquet Docnet.Core, qui embarque le même moteur pdfium.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace PdfiumViewer
{
    /// <summary>
    /// Document PDF ouvert.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private readonly string _chemin;

        private PdfDocument(string chemin)
        {
            _chemin = chemin;
        }

        /// <summary>
        /// Ouvre le fichier ; un fichier absent ou qui n'est pas un PDF lève ici.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            using (var lecteur = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0)))
            {
                lecteur.GetPageCount();
            }
            return new PdfDocument(path);
        }

        /// <summary>
        /// Rendu de la page (numérotée à partir de 0) à dpiX × dpiY points par pouce, pour
        /// l'impression si forPrinting.
        /// </summary>
        public Image Render(int page, float dpiX, float dpiY, bool forPrinting)
        {
            using (var lecteur = DocLib.Instance.GetDocReader(_chemin, new PageDimensions(dpiX / 72.0)))
            using (var pageLue = lecteur.GetPageReader(page))
            {
                byte[] bgra = pageLue.GetImage(RenderFlags.RenderAnnotations | (forPrinting ? RenderFlags.RenderForPrinting : 0));
                int largeur = pageLue.GetPageWidth();
                int hauteur = pageLue.GetPageHeight();
                Bitmap image = new Bitmap(largeur, hauteur, PixelFormat.Format32bppArgb);
                BitmapData donnees = image.LockBits(new Rectangle(0, 0, largeur, hauteur), ImageLockMode.WriteOnly, image.PixelFormat);
                Marshal.Copy(bgra, 0, donnees.Scan0, bgra.Length);
                image.UnlockBits(donnees);
                if (dpiY == dpiX) return image;

                // pdfium met la page à une seule échelle : la hauteur est ramenée à dpiY ensuite.
                using (image)
                    return new Bitmap(image, largeur, (int)Math.Round(hauteur * dpiY / dpiX));
            }
        }

        public void Dispose()
        {
        }
    }
}
