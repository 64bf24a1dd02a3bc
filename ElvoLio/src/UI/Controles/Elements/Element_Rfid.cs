using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.UI.Controles.Elements;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using static ElvoLio.Controleur.Variables.AssociationManagerRfid;

namespace ElvoLio.UI.Controles.Elements
{
    public class Element_Rfid
    {
        public static Element_Rfid Instance { get; } = new Element_Rfid();
        public int id_Rfid = 0;

        /// <summary>
        /// Génère dynamiquement un badge RFID vectoriel (WPF Drawing) 
        /// incluant le logo et le sous-titre texte de l'étiquette.
        /// </summary>
        public static ImageSource GenererVisuelRfidAvecTexte(string contenuTexte, string typeEncodage = "EPC_ASCII")
        {
            DrawingGroup group = new DrawingGroup();

            // 1. Charger le logo ELVOLIO depuis les ressources
            DrawingImage? rfidLogo = System.Windows.Application.Current?.MainWindow?.TryFindResource("ElvolioRfidLogo") as DrawingImage;

            // The logo is optional. If the resource is missing, the badge is the text box only.
            if (rfidLogo != null && rfidLogo.Drawing != null)
            {
                // On crée un pinceau à partir du dessin original du logo
                DrawingBrush logoBrush = new DrawingBrush(rfidLogo.Drawing)
                {
                    Stretch = Stretch.Uniform
                };

                // On le dessine dans notre badge final (Logo 80x72 à x=10)
                group.Children.Add(new GeometryDrawing(logoBrush, null, new RectangleGeometry(new Rect(10, 0, 80, 72))));
            }

            // 2. Préparer le texte à afficher (longueur max visuelle)
            string textToDraw = string.IsNullOrWhiteSpace(contenuTexte) ? "VIDE" : contenuTexte;
            // Text longer than 16 chars is cut to 14 plus "..", so the badge shows at most 16
            // chars.
            if (textToDraw.Length > 16) textToDraw = textToDraw.Substring(0, 14) + "..";

            // 3. Générer le rectangle arrondi de fond gris clair en bas (y=76 à y=98)
            GeometryDrawing bgRect = new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(220, 241, 245, 249)), // Gris très clair professionnel
                new Pen(new SolidColorBrush(Color.FromRgb(148, 163, 184)), 1.0), // Bordure slate
                new RectangleGeometry(new Rect(2, 76, 96, 22), 4, 4) // Rectangle ajusté dans le badge 100x100
            );
            group.Children.Add(bgRect);

            // 4. Générer le texte (FormattedText -> Geometry)
            var geometryForm = new FormattedText(
                textToDraw,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Consolas, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                10.5, // Taille de police soft
                Brushes.Black,
                96.0
            )
            {
                // 92 px wide starting at x=4 keeps the text inside the 96 px rounded box that
                // spans x=2..98.
                MaxTextWidth = 92.0,
                MaxTextHeight = 18.0,
                TextAlignment = TextAlignment.Center,
                Trimming = TextTrimming.CharacterEllipsis
            };

            // On dessine le texte centré horizontalement dans le rectangle arrondi
            Geometry textGeometry = geometryForm.BuildGeometry(new Point(4, 80));
            GeometryDrawing textDrawing = new GeometryDrawing(new SolidColorBrush(Color.FromRgb(30, 41, 59)), null, textGeometry);
            group.Children.Add(textDrawing);

            // 5. Retourner la DrawingImage finale prête à l'emploi
            return new DrawingImage(group);
        }

        /// <summary>
        /// Met à jour le visuel de l'image RFID en fonction du contenu encodé. (logo + writing)
        /// </summary>
        public static void MettreAJourVisuelRfid(System.Windows.Controls.Image img)
        {
            if (img == null) return;

            var asso = AssociationManagerRfid.FindAssociationByRfid(img);
            // Without an association the badge shows "RFID" with the default EPC_ASCII type.
            string contenu = asso != null ? asso.Contenu : "RFID";
            string typePuce = asso != null ? asso.TypePuce : "EPC_ASCII";

            img.Source = GenererVisuelRfidAvecTexte(contenu, typePuce);
            img.Tag = $"RFID : {contenu}";
        }

        #region Inserer et et Customize XML RFID

        //******************************************************************************
        //************************ Inserer un RFID *************************************
        public void getInsererRfid(Canvas canvas)
        {
            // Ids are pre-incremented, so the first inserted tag is Rfid_1.
            id_Rfid++;
            var name = $"Rfid_{id_Rfid}";
            string contenu = "ELVOLIO-01";

            #region Image RFID (logo + texte)
            Image rfidImg = new Image
            {
                Name = name,
                Width = 100,
                Height = 100,
                Stretch = Stretch.Uniform,
                Source = GenererVisuelRfidAvecTexte(contenu),
                Tag = $"RFID : {contenu}"
            };

            // wrapper
            Grid grid_Parent = Element_Grid.Instance.CreerGridDansCanvas(canvas, null, rfidImg);
            grid_Parent.Children.Add(rfidImg);

            // Enregistrement dans le gestionnaire global AssociationManagerRfid
            var associationsRfid = AssociationManagerRfid.AssociationsRfid;
            // Every inserted tag gets a default association (unlocked, zero password, 1 attempt).
            // Preview and ZPL lookups depend on it.
            associationsRfid.Add(new AssociationManagerRfid.AssociationRfid(rfidImg, contenu, "EPC_ASCII", false, "00000000", 1));
            #endregion

            // On "actualise"
            grid_Parent.UpdateLayout();
            grid_Parent.Focus();
        }


        //--------------------- Dupliquer Rfid -------------------------------
        public void getDupliquerRfid(Grid newGrid, System.Windows.Controls.Image sourceRfid)
        {
            id_Rfid++;
            Image rfidCopie = new Image
            {
                Name = $"Rfid_{id_Rfid}",
                Width = sourceRfid.Width,
                Height = sourceRfid.Height,
                Stretch = sourceRfid.Stretch,
                Source = sourceRfid.Source,
                Tag = sourceRfid.Tag
            };

            newGrid.Children.Add(rfidCopie);

            // Propager l'association RFID du gestionnaire
            var assoSource = AssociationManagerRfid.FindAssociationByRfid(sourceRfid);
            // If the source has no association, the copy keeps the source image and Tag and has no
            // association of its own.
            if (assoSource != null)
            {
                var associationsRfid = AssociationManagerRfid.AssociationsRfid;
                associationsRfid.Add(new AssociationManagerRfid.AssociationRfid(rfidCopie, assoSource.Contenu, assoSource.TypePuce, assoSource.VerrouillerPuce, assoSource.MotDePasseHex, assoSource.NbEssais));
                MettreAJourVisuelRfid(rfidCopie);
            }
        }


        //--------------------- Customize Rfid ------------------
        public void CustomizeRfidFromXml(Image img, Grid grid, string width, string height, int zIndex)
        {
            // A missing, unparsable or non-positive size falls back to 100 px. Commas are accepted
            // as decimal separators.
            if (double.TryParse(width?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double w) && w > 0)
                img.Width = w;
            else
                img.Width = 100;

            if (double.TryParse(height?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double h) && h > 0)
                img.Height = h;
            else
                img.Height = 100;

            Panel.SetZIndex(grid, zIndex);
            // The preview is regenerated from the association, so the saved Source is not reused.
            MettreAJourVisuelRfid(img);
        }

        #endregion

        #region Modifier et Recuperer
        public static System.Windows.Controls.Image? FindSiblingRfid(Grid grid)
        {
            if (grid == null) return null;
            foreach (UIElement child in grid.Children)
            {
                // Only Image children whose name starts with "Rfid" count. This separates tags
                // from other images in the same grid.
                if (child is System.Windows.Controls.Image img && img.Name != null && img.Name.StartsWith("Rfid"))
                    return img;
            }
            return null;
        }

        // dedie rfid
        public static void ModifierTaille(Grid gridFocus, double? targetWidthPx, double? targetHeightPx, bool garderProportions)
        {
            // The resize is delegated only when the grid actually holds an RFID image.
            var e = FindSiblingRfid(gridFocus);
            if (e == null) return;

            // On délègue le redimensionnement à ModifierTaille d'Element_Image
            Element_Image.ModifierTaille(gridFocus, targetWidthPx, targetHeightPx, garderProportions);
        }

        #endregion

        #region Generation ZPL


        /// <summary>
        /// Génère les commandes ZPL standard pour le verrouillage du tag et de la page utilisateur sans warnings syntaxiques.
        /// </summary>
        public static string GenererCommandesZplRfid(AssociationManagerRfid.AssociationRfid asso, string valeurAEncoder)
        {
            if (asso == null) return "";

            // NbEssais is clamped to 1..10. A stored 0 becomes 1 and 25 becomes 10.
            int retries = Math.Clamp(asso.NbEssais, 1, 10);
            var sbZpl = new StringBuilder();

            // RS8 : configuration RFID avec le nombre maximum de tentatives d'écriture d'un tag
            sbZpl.Append($"^RS8,,,{retries}");

            string valeurEncodee = valeurAEncoder ?? "";

            switch (asso.TypePuce)
            {
                case "EPC_HEX":
                    // UII EPC RFID de classe 1 Gen 2
                    string epcHex = System.Text.RegularExpressions.Regex.Replace(valeurEncodee.ToUpper(), "[^0-9A-F]", "");
                    // The EPC is normalised to exactly 24 hex chars (96 bits). Non-hex chars are
                    // dropped, the tail is truncated and it is right-padded with '0'. "ab-12"
                    // becomes "AB12" followed by twenty zeros.
                    if (epcHex.Length > 24) epcHex = epcHex.Substring(0, 24);
                    if (epcHex.Length < 24) epcHex = epcHex.PadRight(24, '0');
                    sbZpl.Append($"^RFW,H,2,12,1^FD{epcHex}^FS");
                    break;

                case "EPC_HEX_128":
                    // UI EPC de 128 bits
                    string epc128Hex = System.Text.RegularExpressions.Regex.Replace(valeurEncodee.ToUpper(), "[^0-9A-F]", "");
                    // Same as above but 32 hex chars (128 bits), written as 16 words starting at
                    // word 2.
                    if (epc128Hex.Length > 32) epc128Hex = epc128Hex.Substring(0, 32);
                    if (epc128Hex.Length < 32) epc128Hex = epc128Hex.PadRight(32, '0');
                    sbZpl.Append($"^RFW,H,2,16,1^FD{epc128Hex}^FS");
                    break;

                case "USER_ASCII":
                    // Page utilisateur RFID - ASCII brut (Code 3) supportant toute la mémoire du tag
                    if (valeurEncodee.Length > 64) valeurEncodee = valeurEncodee.Substring(0, 64);
                    sbZpl.Append($"^RFW,A,0,{valeurEncodee.Length},3^FD{valeurEncodee}^FS");
                    break;

                case "EPC_ASCII":
                default:
                    // UII EPC de classe 1 Gen 2 - Encodage ASCII
                    string epcAscii = valeurEncodee;
                    // Exactly 12 ASCII chars, space-padded, turned into 24 hex digits. So "AB"
                    // becomes 41 42 followed by ten 20 bytes. Non-ASCII chars become '?' under
                    // Encoding.ASCII.
                    if (epcAscii.Length > 12) epcAscii = epcAscii.Substring(0, 12);
                    epcAscii = epcAscii.PadRight(12, ' ');

                    string epcAsciiHex = BitConverter.ToString(Encoding.ASCII.GetBytes(epcAscii)).Replace("-", "");
                    sbZpl.Append($"^RFW,H,2,12,1^FD{epcAsciiHex}^FS");
                    break;
            }

            // Gestion du verrouillage
            if (asso.VerrouillerPuce)
            {
                // An empty password means 00000000. Shorter values are right-padded with '0', but
                // longer ones are kept as is.
                string pwd = string.IsNullOrWhiteSpace(asso.MotDePasseHex) ? "00000000" : asso.MotDePasseHex.PadRight(8, '0');

                // Si un mot de passe est actif, écriture du mot de passe puis validation (RZ)
                if (pwd != "00000000")
                {
                    sbZpl.Append($"^RFW,H,2,4,0^FD{pwd}^FS");
                    sbZpl.Append($"^RZ{pwd},E^FS");
                }

                // Application de l'instruction de verrouillage (^RL)
                if (asso.TypePuce == "USER_ASCII")
                {
                    sbZpl.Append("^RL,,,L^FS");
                }
                else
                {
                    sbZpl.Append("^RL,,L^FS");
                }
            }

            return sbZpl.ToString();
        }

        /// <summary>
        /// Convertit un pixel physique 1-bit (BMP noir/blanc généré en local) en une chaîne ZPL GFA Graphic.
        /// </summary>
        public static string ConvertirBmpEnZplGfa(byte[] bmpBytes, double targetWidthMm, double targetHeightMm, double marginLeftMm = 0, double marginTopMm = 0, int dpi = 300, double largeurTeteMm = 108)
        {
            using var ms = new MemoryStream(bmpBytes);
            var decoder = new System.Windows.Media.Imaging.BmpBitmapDecoder(ms, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            BitmapSource rawFrame = decoder.Frames[0];

            // Calcul en pixels physiques
            int outW = Math.Max(1, (int)Math.Round(targetWidthMm * dpi / 25.4));
            // The height is reduced by 4 dots after conversion. At 300 dpi, 10 mm gives 118 dots,
            // so 114 rows are emitted; the floor of 1 still applies.
            int outH = Math.Max(1, ((int)Math.Round(targetHeightMm * dpi / 25.4)) - 4);

            double scaleX = (double)outW / rawFrame.PixelWidth;
            double scaleY = (double)outH / rawFrame.PixelHeight;

            // Mise à l'échelle puis conversion en niveaux de gris
            TransformedBitmap resizedBitmap = new TransformedBitmap(rawFrame, new ScaleTransform(scaleX, scaleY));
            FormatConvertedBitmap finalBmp = new FormatConvertedBitmap(resizedBitmap, PixelFormats.Gray8, null, 0);

            int w = finalBmp.PixelWidth;
            int h = finalBmp.PixelHeight;

            // Each row is rounded up to whole bytes. For a width of 13 px that gives 2 bytes, and
            // the hex string is 2 chars per byte.
            int bytesPerRow = (w + 7) / 8;
            int totalBytes = bytesPerRow * h;

            // The Gray8 buffer has a stride equal to the width, one byte per pixel. It is distinct
            // from the packed 1-bit output rows.
            byte[] pixels = new byte[w * h];
            finalBmp.CopyPixels(pixels, w, 0);

            StringBuilder sb = new StringBuilder(totalBytes * 2);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < bytesPerRow; x++)
                {
                    byte b = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int px = x * 8 + bit;
                        // Gray values below 180 print as black dots. The MSB of each byte is the
                        // leftmost pixel. Padding bits past the width stay 0, so they print white.
                        if (px < w && pixels[y * w + px] < 180)
                        {
                            b |= (byte)(1 << (7 - bit));
                        }
                    }
                    sb.Append(b.ToString("X2"));
                }
            }

            // Largeur de la tête d'impression en points et centrage horizontal
            int largeurTetePoints = (int)Math.Round(largeurTeteMm * dpi / 25.4);
            // The image is centred on the head width, then shifted by the left margin. A 108 mm
            // head and 50 mm image give 29 mm; negative centring is floored to 0.
            double offsetCenterMm = Math.Max(0, (largeurTeteMm - targetWidthMm) / 2.0) + marginLeftMm;
            int xPxStart = Math.Max(0, (int)Math.Round(offsetCenterMm * dpi / 25.4));
            int yPxStart = Math.Max(0, (int)Math.Round(marginTopMm * dpi / 25.4));

            // Injection dynamique de ^PW{largeurTetePoints} avant ^FO pour forcer l'alignement exact dans la grille de l'imprimante
            return $"^PW{largeurTetePoints}^LH0,0^FO{xPxStart},{yPxStart}^GFA,{totalBytes},{totalBytes},{bytesPerRow},{sb}^FS";
        }

        #endregion
    }
}
