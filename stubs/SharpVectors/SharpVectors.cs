// Stand-in du paquet SharpVectors (lecteur SVG vers WPF), qui n'est pas servi ici.
// Seuls les membres qu'appelle Element_Image.GenererSource existent. Aucun rendu SVG n'est fait :
// Read renvoie null, cas que l'appelant traite déjà (l'import SVG ne fait alors rien).
using System.Windows.Media;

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
    /// Lecteur de fichiers SVG. Sans moteur de rendu, il ne produit aucun dessin.
    /// </summary>
    public class FileSvgReader
    {
        public FileSvgReader(WpfDrawingSettings settings)
        {
        }

        /// <summary>
        /// Renvoie null : le rendu SVG n'est pas disponible dans ce stand-in.
        /// </summary>
        public DrawingGroup Read(string svgFileName)
        {
            return null;
        }
    }
}
