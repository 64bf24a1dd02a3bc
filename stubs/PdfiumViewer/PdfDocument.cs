// Stand-in du paquet PdfiumViewer (rendu PDF par la bibliothèque native pdfium), qui n'est pas servi ici.
// Seuls les membres qu'appelle Element_Image.ConvertPdfToImageSource existent. Sans moteur pdfium,
// Load lève une exception, que GenererSource attrape et journalise avant de renvoyer null.
using System;

namespace PdfiumViewer
{
    /// <summary>
    /// Document PDF ouvert. Sans moteur de rendu, aucun document ne peut être chargé.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private PdfDocument()
        {
        }

        /// <summary>
        /// Lève NotSupportedException : le moteur pdfium n'est pas disponible.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            throw new NotSupportedException("Rendu PDF indisponible (moteur pdfium absent) : " + path);
        }

        /// <summary>
        /// Rendu d'une page en image. Jamais atteint, Load échouant toujours.
        /// </summary>
        public System.Drawing.Image Render(int page, float dpiX, float dpiY, bool forPrinting)
        {
            throw new NotSupportedException("Rendu PDF indisponible (moteur pdfium absent).");
        }

        public void Dispose()
        {
        }
    }
}
