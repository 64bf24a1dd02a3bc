using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElvoLio
{
    public partial class W_Principal : Window
    {
        /// <summary>
        /// Envoie les images vers l'applicatif pour machine externe via byte[] 
        /// </summary>
        /// <param name="bitmapBase"></param> Bitmap Source à envoyer.
        /// <param name="hauteurOriginale"></param> Hauteur original.
        /// <param name="machineActive"></param> Machine actif.
        /// <param name="modeCouleurImprimante"></param> Mode N&B / Couleur
        /// <returns></returns> 
        private byte[] EncoderBitmapPourMachine(BitmapSource bitmapBase, double hauteurOriginale, IMachineManager machineActive, bool modeCouleurImprimante)
        {
            // --- PARAMÈTRES TRÈS GÉNÉRIQUES ---
            bool isHD1 = machineActive is HD1Manager; // HD1 = 1 bit / pixel 
            bool isHD2 = machineActive is HD2Manager;
            bool isMpx = machineActive is MpxManager; // MPX = 8 bit / pixel
            bool isImprimante = machineActive is ImprimanteManager;

            int dpi = 96;

            // On applique l'inversion uniquement pour MPX
            bool appliquerInversionMpx = isMpx;

            // --- DÉTERMINATION DU FORMAT DE SORTIE ---
            System.Windows.Media.PixelFormat formatFinal = PixelFormats.Gray8;

            if (isHD1)
            {
                // La HD1 nécessite du vrai 1 bit (Indexed1 = 1 bit / pixel)
                formatFinal = PixelFormats.Indexed1;
            }
            else if (isImprimante)
            {
                formatFinal = modeCouleurImprimante ? PixelFormats.Pbgra32 : PixelFormats.Gray8;
            }

            // HD2 labels taller than 164 units get their DPI tag raised to 600; this only changes
            // the metadata of the 1-bit path, since the other paths keep the source DPI and the
            // HD2 scaling below renders at 96.
            if (isHD2 && hauteurOriginale > 164)
            {
                dpi = 600;
            }

            BitmapSource imageFinale;

            // --- CONVERSION DU FORMAT ---
            if (formatFinal == PixelFormats.Indexed1)
            {
                // On passe d'abord par du 8-bit (Gray8) pour récupérer les valeurs de luminosité (0 à 255)
                FormatConvertedBitmap bitmap8bits = new FormatConvertedBitmap(bitmapBase, PixelFormats.Gray8, null, 0);

                int width = bitmap8bits.PixelWidth;
                int height = bitmap8bits.PixelHeight;

                // Each 1-bit row is padded up to a whole byte: a 10-pixel row takes (10 + 7) / 8 =
                // 2 bytes, so the buffer holds height * stride bytes and the last byte of a row
                // may carry unused low bits.
                int stride = (width + 7) / 8;
                byte[] buffer1bit = new byte[height * stride];

                // The Gray8 copy uses a stride equal to the width (one byte per pixel) with no
                // padding, so pixel (x, y) sits at y * width + x.
                byte[] pixels8bits = new byte[height * width];
                bitmap8bits.CopyPixels(pixels8bits, width, 0);

                // Empaquetage manuel des bits
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int indexPixel = y * width + x;

                        // Seuil de noir/blanc (Tout ce qui est sous 128 devient du noir, le reste blanc)
                        bool estNoir = pixels8bits[indexPixel] < 128;

                        // Only black pixels set a bit; the buffer starts at zero, so every
                        // untouched bit stays white under the palette below (index 0 = white).
                        if (estNoir)
                        {
                            // Pixel x lands in byte x / 8 of its row; for x = 10 that is byte 1,
                            // bit 7 - 2 = 5.
                            int indexByte = y * stride + (x / 8);
                            int bitPosition = 7 - (x % 8); // MSB : Le premier pixel est le bit de poids fort

                            // son '1' bit qui correspond au noir, les '0' bit vont etre considerée comme blanc
                            buffer1bit[indexByte] |= (byte)(1 << bitPosition);
                        }
                    }
                }

                // Définition de la palette : Index 0 = Blanc, Index 1 = Noir
                BitmapPalette palette = new BitmapPalette(new List<System.Windows.Media.Color>
                {
                    Colors.White,
                    Colors.Black
                });

                // The palette order must match the packing: bit value 1 is index 1 (black).
                // Swapping the colors would invert the HD1 output.
                imageFinale = BitmapSource.Create(
                    width, height, dpi, dpi,
                    PixelFormats.Indexed1, palette,
                    buffer1bit, stride);
            }
            else
            {
                // For HD2 and MPX this is Gray8; for a printer it is Pbgra32 in color mode and
                // Gray8 otherwise.
                imageFinale = new FormatConvertedBitmap(bitmapBase, formatFinal, null, 0);
            }

            // --- INVERSION ADAPTÉE ---
            if (appliquerInversionMpx && formatFinal == PixelFormats.Gray8)
            {
                // Calcul du stride actuel pour copier les pixels
                int currentStride = imageFinale.PixelWidth;
                // Gray8 is one byte per pixel, so the stride equals the width and the buffer is
                // height * width bytes.
                byte[] pixels = new byte[imageFinale.PixelHeight * currentStride];
                imageFinale.CopyPixels(pixels, currentStride, 0);

                // Every gray level is mirrored: 0 becomes 255, 200 becomes 55. This only runs for
                // MPX, whose format is always Gray8 here.
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = (byte)(255 - pixels[i]);
                }

                // On passe le stride en dernier paramètre pour que WPF sache où est la fin de chaque ligne
                imageFinale = BitmapSource.Create(
                    imageFinale.PixelWidth, imageFinale.PixelHeight,
                    imageFinale.DpiX, imageFinale.DpiY,
                    imageFinale.Format, null, pixels, currentStride);
            }

            // --- INTERPOLATION (HD2) ---
            if (isHD2)
            {
                // HD2 output is doubled in both directions; a 300 x 100 image becomes 600 x 200.
                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext dc = drawingVisual.RenderOpen())
                {
                    // Nearest-neighbor scaling copies each pixel into a 2 x 2 block so edges stay
                    // sharp and no intermediate grays are introduced.
                    RenderOptions.SetBitmapScalingMode(drawingVisual, BitmapScalingMode.NearestNeighbor);
                    dc.PushTransform(new System.Windows.Media.ScaleTransform(2, 2));
                    dc.DrawImage(imageFinale, new System.Windows.Rect(0, 0, imageFinale.PixelWidth, imageFinale.PixelHeight));
                    dc.Pop();
                }

                // The render target must be exactly twice the source size, matching the
                // ScaleTransform(2, 2) pushed above.
                RenderTargetBitmap rtb = new RenderTargetBitmap(imageFinale.PixelWidth * 2, imageFinale.PixelHeight * 2, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(drawingVisual);

                // On rebascule sur le format de sortie
                imageFinale = new FormatConvertedBitmap(rtb, formatFinal, null, 0);
            }

            // --- ENCODAGE BMP ---
            using (MemoryStream stream = new MemoryStream())
            {
                // The result is a complete BMP file (header and pixel data), not raw pixels, so
                // the receiver must parse the BMP header.
                BmpBitmapEncoder bmpEncoder = new BmpBitmapEncoder();
                bmpEncoder.Frames.Add(BitmapFrame.Create(imageFinale));
                bmpEncoder.Save(stream);

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Incrémentation des variables du projet après l'impression pour Numéro et Série.
        /// </summary>
        /// <param name="listeCanvas"></param> Liste des canvas.
        /// <param name="quantiteReelleImprimee"></param> Quantité réelle envoyée.
        private void IncrementerVariablesApresImpression(List<System.Windows.Controls.Canvas> listeCanvas, int quantiteReelleImprimee)
        {
            foreach (var canvas in listeCanvas)
            {
                var elements = TrouverElementsCibles(canvas);

                foreach (var element in elements)
                {
                    // 1. Cas des VARIABLES NUMÉRIQUES
                    var multiVarNum = AssociationManager.FindAllAssociationsByElementName(element)
                                      .Where(v => v.TypeVariable == "Numéro");

                    foreach (var v in multiVarNum)
                    {
                        var assNum = AssociationManager.FindAssociationByElementNameNumero(element, v.IdVariable);

                        if (assNum != null)
                        {
                            int increment = assNum.Increment;
                            // A repetition of zero or less counts as 1, so the division below
                            // never divides by zero.
                            int repets = (assNum.Repetition > 0) ? assNum.Repetition : 1;
                            // Integer division keeps only complete cycles: 10 labels with 3
                            // repetitions give 3 cycles, and the leftover label does not advance
                            // the value.
                            int nbCyclesComplets = quantiteReelleImprimee / repets;

                            // With increment 5 and 3 cycles, the value rises by 15.
                            assNum.ValeurActuelle += (nbCyclesComplets * increment);

                            // A limit of zero or less means no cap; otherwise the value is clamped
                            // to the limit and does not wrap back to a start value.
                            if (assNum.Limite > 0 && assNum.ValeurActuelle > assNum.Limite)
                            {
                                assNum.ValeurActuelle = assNum.Limite;
                            }
                        }
                    }

                    // 2. Cas des VARIABLES SÉRIE
                    var multiVarSer = AssociationManager.FindAllAssociationsByElementName(element)
                                      .Where(v => v.TypeVariable == "Série");

                    // Series values ignore repetition: they advance by the step for each printed
                    // label, so 10 labels with step 2 add 20.
                    foreach (var v in multiVarSer)
                    {
                        var assSerie = AssociationManager.FindAssociationByElementNameSerie(element, v.IdVariable);

                        if (assSerie != null)
                        {
                            // La série incrémente par pas de 1 ou autre par exemple l'incrementation => valeur plus le pas) 
                            // souvent à chaque étiquette imprimée si repetition=1
                            assSerie.ValeurCourante += (quantiteReelleImprimee * assSerie.Incrementation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rafraîchissement de toutes les variables de type Code, RFID, Texte à l'endroit d'aperçu:
        /// Seul le type numéro dans AssociationNumero et série dans AssociationSerie s'incrementent sans rafraişchissement.
        /// Puisque que leur sont composé de un ou plusieurs entiers des varaibles qui peuvent etre numéro et série.
        /// </summary>
        /// <param name="listeCanvas"></param> Liste des canvas.
        private async Task RafraichirVariablesEcranAsync(List<System.Windows.Controls.Canvas> listeCanvas, bool droitVariables)
        {
            // Without variable rights, the on-screen values are left as they are.
            if (!droitVariables) return;

            foreach (var canvas in listeCanvas)
            {
                var elements = TrouverElementsCibles(canvas);

                foreach (var element in elements)
                {
                    // Text boxes bound to a number, series or scan variable are refreshed, along
                    // with any element that has a link association.
                    bool estUnTextBoxLie = AssociationManager.AssociationsByNumero.Any(a => a.Element == element) ||
                                      AssociationManager.AssociationsBySerie.Any(a => a.Element == element) ||
                                      AssociationManager.AssociationsByScan.Any(a => a.Element == element);

                    if (estUnTextBoxLie || AssociationManager.FindAssociationByElementNameLien(element) != null)
                    {
                        // Elements are updated one after another, each awaited before the next.
                        await AssociationManager.getMettreAJourVariable(element);
                    }
                }
            }
        }

        /// <summary>
        /// Récupérer le temps d'impression et l'envoyer vers Api.
        /// </summary>
        /// <param name="duree"></param> Durée d'impression.     
        private void EnregistrerStatistiquesImpression(TimeSpan duree)
        {
            // A stopped run or a missing machine records nothing, so neither the duration nor the
            // count moves.
            if (_arretDemande || ActiveMachine?.Manager == null) return;

            AppConfig.Current.Api.tempsTotalImpression = AppConfig.Current.Api.tempsTotalImpression.Add(duree);
            AppConfig.Current.Api.nombreImpressions += 1;

            string nomMachine = ActiveMachine.Manager.NomMachine;

            // The per-machine entry is created the first time a machine name appears, so the
            // increments below never hit a missing key.
            if (!AppConfig.Current.Api.statistiquesParMachine.ContainsKey(nomMachine))
            {
                AppConfig.Current.Api.statistiquesParMachine[nomMachine] = new ElvoLio.Settings.StatsMachine();
            }
            AppConfig.Current.Api.statistiquesParMachine[nomMachine].NombreImpressions += 1;
            AppConfig.Current.Api.statistiquesParMachine[nomMachine].TempsTotalImpression = AppConfig.Current.Api.statistiquesParMachine[nomMachine].TempsTotalImpression.Add(duree);

            if (UtilisateurManager.UtilisateurConnecte != null)
            {
                UtilisateurManager.UtilisateurConnecte.TempsTotalImpression = UtilisateurManager.UtilisateurConnecte.TempsTotalImpression.Add(duree);
                UtilisateurManager.UtilisateurConnecte.NombreImpressions += 1;
                // The users are saved right away; the global and per-machine totals are only kept
                // through AppConfig.Save below.
                UtilisateurManager.SauvegarderUtilisateurs();
            }

            AppConfig.Save();
        }

        /// <summary>
        /// Supprimer tous les fichiers BMP du dossier d'impression: printDir.
        /// </summary>
        private void NettoyerDossierImpression()
        {
            try
            {
                string dossier = Control_Utils.printDir;
                // A missing folder is created and the method returns, because there is nothing to
                // delete yet.
                if (!Directory.Exists(dossier)) { Directory.CreateDirectory(dossier); return; }

                string[] fichiersBmp = Directory.GetFiles(dossier, "*.bmp");
                foreach (string fichier in fichiersBmp)
                {
                    try
                    {
                        // A file that cannot be deleted is skipped so the others are still
                        // removed; any other error ends the cleanup silently.
                        File.Delete(fichier);
                    }
                    catch (IOException){}
                }
            }
            catch { }
        }

        /// <summary>
        /// Récupérer tous les éléments modulables utilisés dans le Canvas.
        /// </summary>
        /// <param name="parent"></param> Correspond au Canvas.
        /// <returns></returns>
        private List<System.Windows.FrameworkElement> TrouverElementsCibles(System.Windows.DependencyObject parent)
        {
            List<System.Windows.FrameworkElement> results = new List<System.Windows.FrameworkElement>();
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                // Text boxes are matched by a localized name fragment, so the names depend on the
                // current language text for "Element"/"texte".
                if (child is System.Windows.Controls.TextBox tb && tb.Name.Contains(_lang.GetFromPage("Element", "texte")))
                {
                    results.Add(tb);
                }
                else if (child is System.Windows.Controls.Image img)
                {
                    // On vérifie que c'est bien un élément modulable (préfixe Code ou Rfid)
                    if (img.Name.Contains("Code_") || img.Name.Contains("Rfid_"))
                    {
                        results.Add(img);
                    }
                }

                // The search goes on into every child, matched or not, so elements nested in grids
                // are found as well.
                results.AddRange(TrouverElementsCibles(child));
            }
            return results;
        }

        private bool VerifierSiCanvasEstDynamique(System.Windows.Controls.Canvas canvasCible)
        {
            // On passe en revue uniquement les listes associatives pures du logiciel
            foreach (var asso in AssociationManager.AssociationsByNumero)
            {
                // A canvas is dynamic only if it holds a number or series association; scan and
                // link associations are not checked.
                if (Utils.FindParentCanvas(asso.Element) == canvasCible) return true;
            }
            foreach (var asso in AssociationManager.AssociationsBySerie)
            {
                if (Utils.FindParentCanvas(asso.Element) == canvasCible) return true;
            }
            return false;
        }


        /// <summary>
        /// Récupère les infos techniques sans jamais toucher à l'UI
        /// Permet de capturer la typo, la taille, et la transformée de la ligne
        /// Afin de redessiner une image avec les memes propriéttés
        /// </summary>
        private ExtractionStyle ExtraireStyle(System.Windows.Controls.TextBox tb, System.Windows.FrameworkElement gridparent, System.Windows.Controls.Canvas canvas)
        {
            ExtractionStyle data = new ExtractionStyle
            {
                Typographie = new System.Windows.Media.Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                Taille = tb.FontSize,
                Couleur = tb.Foreground.Clone(),
                AlignementHorizontal = tb.TextAlignment,
                MaxWidth = tb.MaxWidth,
                Decorations = tb.TextDecorations
            };

            // Only a plain ScaleTransform as layout transform is read; any other transform type
            // counts as a scale of 1.
            data.ScaleX = (tb.LayoutTransform as System.Windows.Media.ScaleTransform)?.ScaleX ?? 1.0;
            data.ScaleY = (tb.LayoutTransform as System.Windows.Media.ScaleTransform)?.ScaleY ?? 1.0;

            // The brush is cloned before freezing so the text box's own brush stays modifiable; a
            // frozen brush can be used off the UI thread.
            data.Couleur.Freeze();

            // On calcule la transformée UNE SEULE FOIS ici pour la faire cumuler agrandissement et translation de la ligne			 
            var transform = (System.Windows.Media.Transform)tb.TransformToAncestor(canvas);
            data.GridTransform = transform.Clone();
            data.GridTransform.Freeze();

            return data;
        }

        /// <summary>
        /// Redessine le texte avec précision "Pixel Perfect".
        /// </summary>
        private void DessinerTexte(System.Windows.Media.DrawingContext dc, string texte, ExtractionStyle style)
        {
            if (string.IsNullOrEmpty(texte)) return;
            System.Windows.Media.FormattedText ft = new System.Windows.Media.FormattedText(
                texte, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                style.Typographie, style.Taille, style.Couleur, 1.0);

            if (style.Decorations != null) ft.SetTextDecorations(style.Decorations);
            // MaxWidth is applied only when it is a finite positive value; the infinite default of
            // a text box would otherwise be rejected.
            if (!double.IsInfinity(style.MaxWidth) && !double.IsNaN(style.MaxWidth) && style.MaxWidth > 0) ft.MaxTextWidth = style.MaxWidth;
            ft.TextAlignment = style.AlignementHorizontal;

            var geometry = ft.BuildGeometry(new System.Windows.Point(0, 0));
            var gfBounds = geometry.Bounds;

            // Le TranslateTransform gère l'alignement sur Y=0, et le ScaleTransform appliquer l'agrandisement du texte
            var textTransformGroup = new System.Windows.Media.TransformGroup();
            // The text is shifted up by its geometry top so the first ink sits at Y = 0, not at
            // the font's ascent line.
            textTransformGroup.Children.Add(new System.Windows.Media.TranslateTransform(0, -gfBounds.Y));

            textTransformGroup.Children.Add(new System.Windows.Media.ScaleTransform(style.ScaleX, style.ScaleY));

            // The transforms apply in order: alignment shift, then scale, then the text box's
            // placement on the canvas.
            textTransformGroup.Children.Add(style.GridTransform);

            dc.PushTransform(textTransformGroup);
            dc.DrawText(ft, new System.Windows.Point(0, 0));
            dc.Pop();
        }

        /// <summary>
        /// Superposition de code barre pour rendre un imagge avec les élements modulables.
        /// </summary>        
        private System.Windows.Media.Imaging.RenderTargetBitmap RenderCanvas(System.Windows.FrameworkElement element,
                                                                             double marginLeft, double marginTop,
                                                                             double marginRight, double marginBottom)
        {
            // Every element hidden here is made visible again after rendering, so the list must
            // hold exactly what this method changed.
            List<System.Windows.UIElement> elementsTemporairementCaches = new List<System.Windows.UIElement>();
            // pour cacher temporairement les éléments en erreur ou vides
            if (element is System.Windows.Controls.Canvas canvas)
            {
                // 2. ON CIBLE SPÉCIFIQUEMENT IMAGES CODE BARRE
                var listeImagesBarcode = Utils.FindChildren<System.Windows.Controls.Image>(canvas).ToList();

                foreach (var img in listeImagesBarcode)
                {
                    //cas de code de barre en erreur rendre invisible
                    if (img.Name.StartsWith("Code") && img.Source != null && ElvoLio.UI.Controles.Elements.Element_Code.EstUneImageErreur(img.Source))
                    {
                        img.Visibility = System.Windows.Visibility.Hidden;
                        elementsTemporairementCaches.Add(img); // traiter pour le masque cacher
                    }
                    //cas de tag vide rendre invisible
                    else if (img.Name.StartsWith("Rfid"))
                    {
                        // Remonte vers son conteneur logique
                        var conteneur = img.Parent as System.Windows.Controls.Grid ?? (System.Windows.UIElement)img;

                        // Only containers that are visible get hidden and recorded, so an element
                        // the user already hid is not made visible on restore.
                        if (conteneur.Visibility == System.Windows.Visibility.Visible) // on se limite au lieux qui ne sont pas déjà caché l'utilisateur
                        {
                            conteneur.Visibility = System.Windows.Visibility.Hidden;
                            elementsTemporairementCaches.Add(conteneur);
                        }
                    }
                }
            }

            //dimentionnement avec marge 2x2
            element.Measure(new System.Windows.Size(element.Width, element.Height));
            element.Arrange(new System.Windows.Rect(0, 0, element.Width, element.Height));

            double dpi = 96;
            // The label sits at (marginLeft, marginTop) inside a larger white area; a 200 x 100
            // label with margins of 2 gives a 204 x 104 image.
            double totalWidth = element.Width + marginLeft + marginRight;
            double totalHeight = element.Height + marginTop + marginBottom;

            var drawingVisual = new System.Windows.Media.DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                // On remplit tout le fond en blanc, marge + étiquette
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, totalWidth, totalHeight));

                // On dessine l'élement avec la marge comme brosse VisualBrush
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(element) { Stretch = System.Windows.Media.Stretch.None },
                                 null,
                                 new System.Windows.Rect(marginLeft, marginTop, element.Width, element.Height));
            }

            // Sizes are rounded up so a fractional width such as 204.5 still fits in 205 pixels.
            var renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Math.Ceiling(totalWidth), (int)Math.Ceiling(totalHeight),
                dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);

            renderTargetBitmap.Render(drawingVisual);

            // Visibility is restored after Render, since the bitmap has already captured the
            // hidden state.
            foreach (var img in elementsTemporairementCaches)
            {
                img.Visibility = System.Windows.Visibility.Visible;// Retour à l'état normal des éléments cachés temporairement
            }

            return renderTargetBitmap;
        }

        private System.Windows.Controls.ComboBox GetComboBoxByName(string name)
        {
            if (st_Parent_Liste != null)
            {
                foreach (var child in st_Parent_Liste.Children)
                {
                    if (child is System.Windows.Controls.StackPanel stackPanel)
                    {
                        // Only ComboBoxes that sit directly in a StackPanel child of
                        // st_Parent_Liste are searched; the first with the name wins.
                        var combo = stackPanel.Children.OfType<System.Windows.Controls.ComboBox>().FirstOrDefault(c => c.Name == name);
                        if (combo != null)
                            return combo;
                    }
                }
            }
            // Null when the list is absent or no ComboBox has that name.
            return null;
        }
    }
}
