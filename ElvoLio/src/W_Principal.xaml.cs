/*
 * Drives label jobs to three kinds of machine from a list of canvases. The SRM-20 flow turns each
 * canvas into RML-1 commands and sends them raw. The MPX flow splits each canvas's Grid elements
 * into a bitmap sweep pass and an RML-1 pass. The standard flow renders every canvas to bitmaps
 * and spools them in one call. Bitmaps come from GenererStatiqueAsync or GenererDynamiqueAsync,
 * which write .bmp files under Control_Utils.printDir before LancerImpressionOptimisee sends them.
 * Every flow reads the shared _arretDemande flag before each canvas, and the raw-send paths set it
 * on failure, so the remaining steps are skipped.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsInput.Native;
using ZXing.Common;
using MessageBox = ElvoLio.UI.Pages.W_MessageBox;
using WinFormsApp = System.Windows.Forms.Application;
namespace ElvoLio
{
    public partial class W_Principal : Window, INotifyPropertyChanged
    {
        #region 1 fonction
        /// <summary>
        /// Builds one RML-1 generator for the whole run and sends one raw job per canvas. A canvas
        /// whose generated code is empty is skipped without any message. A failed send stops the
        /// run and returns early, so 100% progress and the success log are never reached.
        /// </summary>
        private async Task ExecuterFluxSrm20Async(ElvoLio.Controleur.Machines.Srm20Manager srm20, List<Canvas> listeCanvas, string titreChargement)
        {
            // The generator is created once with the machine name and reused for every canvas in
            // the list.
            var generateur = new ElvoLio.Controleur.GenerateursCNC.GenerateurRML1(srm20.NomMachine);

            foreach (var canvas in listeCanvas)
            {
                // The stop flag is read before each canvas, so a stop that happens between
                // canvases keeps the next one from being generated.
                if (_arretDemande) break;

                // The canvas height is converted from pixels to millimetres and passed to the
                // generator together with the canvas itself.
                double hauteurCanvasMm = ElvoLio.Controleur.Indispensable.Control_Utils.convertirPxEnMm(canvas.ActualHeight);
                await ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titreChargement, 50);
                string codeRml = generateur.GenererCodeUsinage(canvas, hauteurCanvasMm);

                if (!string.IsNullOrEmpty(codeRml))
                {
                    bool ok = await srm20.DemarrerImpressionRawAsync(codeRml);
                    // On failure, -1 is sent to the loading display, the flag is set so callers
                    // also see the stop, and the error box is shown before returning.
                    if (!ok) { _arretDemande = true; await ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titreChargement, -1); ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox("Erreur SRM-20", "Impossible d'envoyer les commandes RML-1 à la Roland SRM-20.", "erreur", this); return; }
                }
            }

            // Success is reported only when no stop was requested, including a stop set by another
            // path during this run.
            if (!_arretDemande)
            {
                await ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titreChargement, 100);
                logs.getReadLog(ElvoLio.Controleur.Indispensable.Gestion_Des_Logs.info, "Usinage SRM-20 terminé avec succès.");
            }
        }
        /// <summary>
        /// Runs up to two passes per canvas and returns true as soon as any canvas was rendered
        /// with variable data. That flag stays true for later canvases. Pass 1 renders the sweep
        /// elements to bitmaps and spools them. Pass 2 generates RML-1 for the canvas and sends it
        /// raw once per requested copy. One Grid can belong to both passes.
        /// </summary>
        private async Task<bool> ExecuterFluxMpxHybrideAsync(
    ElvoLio.Controleur.Machines.MpxManager mpx,
    List<Canvas> listeCanvas,
    int quantiteVoulue,
    bool droitVariables,
    string titreChargement)
        {
            // --- TRACES DE DÉBOGAGE ---
            System.Diagnostics.Trace.WriteLine("=== [MPX] DÉBUT DU FLUX HYBRIDE ===");

            bool contientDesVariables = false;
            // One MPX generator instance serves all canvases of the run.
            var generateurMpx = new Controleur.GenerateursCNC.GenerateurMPX();

            // The 1-based page index feeds the bitmap file names and the trace messages.
            int indexCanvas = 1;
            foreach (var canvas in listeCanvas)
            {
                if (_arretDemande) break;

                // --- ÉTAPE 1 : EXTRACTION ET TRI PAR DESSIN (GRAVURE) ---
                var tousLesGridsElements = ExtraireGridsDuCanvas(canvas);
                // The two lists are filled independently, so a Grid can land in one list, in both,
                // or never in pass 1.
                var gridsDeLaPasse1 = new List<Grid>();
                var gridsDeLaPasse2 = new List<Grid>();

                // Classification, traced. With no association, the Grid goes to pass 2 only. With
                // GraverBalayage and GraverContour both true, it goes to both passes. With all
                // three flags false, it goes to pass 1 only. With only RemplirGravure true, it
                // goes to pass 2 only.
                foreach (var g in tousLesGridsElements)
                {
                    // On vérifie le mode de dessin sur Roland (Balayage vs Contour / Remplissage de polices)
                    var assoc = Controleur.Variables.AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == g);

                    // N'importe quel mode de balayage pur déclenche la PASSE 1, peu importe contour/rempli
                    bool estBalayagePur = assoc != null && (assoc.GraverBalayage || (!assoc.GraverContour && !assoc.RemplirGravure));

                    // Si le mode contour ou remplir y est actif, on le met dans la liste RML-1
                    bool doitEtreTraiteeEnRml = (assoc == null) || assoc.GraverContour || assoc.RemplirGravure;

                    if (estBalayagePur)
                    {
                        gridsDeLaPasse1.Add(g);
                    }
                    if (doitEtreTraiteeEnRml)
                    {
                        gridsDeLaPasse2.Add(g);
                    }
                }

                // Logs how many Grids each pass received for this canvas.
                System.Diagnostics.Trace.WriteLine($"[MPX] Canvas {indexCanvas} : {gridsDeLaPasse1.Count} éléments Balayage, {gridsDeLaPasse2.Count} éléments RML-1");

                // ======================================================================
                // PASSE 1 : GÉNÉRATION DES BITMAPS (Image Bitmap 8-bit de noir)
                // ======================================================================
                if (gridsDeLaPasse1.Count > 0)
                {
                    // Pass 1 runs only when at least one Grid was classified as sweep.
                    System.Diagnostics.Trace.WriteLine("[MPX] Lancement de la Passe 1 (Balayage)");
                    // 1.A - Nettoyage physique du dossier d'impression
                    NettoyerDossierImpression();
                    
                    // 1.B - Préparation visuelle du Canvas pour le rendu bitmap
                    var oldBack = canvas.Background;
                    // A white background makes transparent areas come out white in the rendered
                    // bitmap instead of transparent.
                    canvas.Background = Brushes.White;
                    canvas.ClipToBounds = true;

                    // =======================================================================
                    // 🔴 CACHE DE LA GRILLE DES TRAITS RML (ou de l'aperçu global)
                    // =======================================================================
                    
                    // 🌊 On met l'aperçu global Path en attente purement virtuelle
                    var apercuGlobalPath = canvas.Children.OfType<System.Windows.Shapes.Path>()
                                                .FirstOrDefault(p => p?.Name == "ol_ApercuUsinage");
                    // The machining preview path is collapsed so it does not appear in the bitmap.
                    // ActualiserApercuUsinage(true) is called at the end of each canvas iteration.
                    if (apercuGlobalPath != null)
                    {
                        apercuGlobalPath.Visibility = Visibility.Collapsed;
                    }

                    // 🌊 On cache les éléments hors Passe 1 de façon fiable sans toucher à l'index des éléments du Canvas
                    var gridsHorsPasse1 = tousLesGridsElements.Except(gridsDeLaPasse1).ToList();

                    // Original visibilities are saved before hiding, so elements that were already
                    // hidden or collapsed get their own state back rather than Visible.
                    var visibilitesSauvegardees = gridsHorsPasse1.ToDictionary(
                        g => g,
                        g => g.Visibility);

                    foreach (var g in gridsHorsPasse1)
                    {
                        // Hidden, unlike Collapsed, keeps each element's layout space, so the
                        // sweep elements keep their positions while the others are left out of the
                        // render.
                        g.Visibility = Visibility.Hidden;
                    }

                    // 🌊 On suspend l'aperçu RML
                    Controleur.GenerateursCNC.ApercuUsinageManager.SuspendreApercu(canvas);
                    // Sécurité d'actualisation pour valider les changements visuels avant le rendu WPF
                    canvas.UpdateLayout();
                    // 1.C - Lancement de l'impression
                    bool estDynamique = VerifierSiCanvasEstDynamique(canvas) && droitVariables;
                    // The canvas is treated as dynamic only if it holds variable elements and the
                    // caller allowed variables. For page 2 of a canvas named cv_A, the base name
                    // is Page2_cv_A, giving files such as Page2_cv_A_statique_0.bmp.
                    string fichierBase = $"Page{indexCanvas}_{canvas.Name}";

                    if (!estDynamique)
                    {
                        // The progress callback is a no-op here, because this flow reports
                        // progress only at 85 and 100.
                        await GenererStatiqueAsync(quantiteVoulue, mpx, canvas.ActualHeight, canvas, fichierBase, () => { });
                    }
                    else
                    {
                        await GenererDynamiqueAsync(quantiteVoulue, mpx, canvas.ActualHeight, canvas, fichierBase, () => { });
                        // Once any canvas is dynamic, the flag remains true for the rest of the
                        // run and is returned to the caller.
                        contientDesVariables = true;
                    }

                    
                    // Restores exactly the saved visibilities of the Grids hidden for pass 1.
                    foreach (var cachedG in visibilitesSauvegardees)
                    {
                        cachedG.Key.Visibility = cachedG.Value;
                    }

                    // 🌊 On restaure l'interface visuelle WPF de façon totalement isolée et propre
                    canvas.Background = oldBack;
                    // Clipping is switched off here rather than set back to a saved value.
                    canvas.ClipToBounds = false;
                    canvas.UpdateLayout(); // On recalcule la mise en page sans bloquer l'expéditeur bitmap

                    // 1.D - Lancement du flux natif spouleur Windows
                    if (!_arretDemande)
                    {
                        // Only this canvas's bitmaps are spooled here, once per canvas. The
                        // variables flag passed on is the cumulative one.
                        await LancerImpressionOptimisee(new List<Canvas> { canvas }, mpx, quantiteVoulue, contientDesVariables, titreChargement);

                        // 1.E - SYNCHRONISATION CRITIQUE POUR EXCLUSIVITÉ MATÉRIELLE SUR PORT USB
                        // On attend que le spouleur Windows est vidé dans le coffre RAM de la MPX
                        if (gridsDeLaPasse2.Count > 0 && !_arretDemande)
                        {
                            System.Diagnostics.Trace.WriteLine("[MPX] Attente de la fin du spouleur Windows...");
                            // When pass 2 has work, the method waits for the Windows spooler to
                            // finish the bitmap job, so the raw RML-1 send does not start while
                            // that job is still going to the machine.
                            await mpx.AttendreFinSpouleurAsync();
                            System.Diagnostics.Trace.WriteLine("[MPX] Spouleur terminé, prêt pour la Passe 2.");
                        }
                    }
                }

                // ======================================================================
                // PASSE 2 : GÉNÉRATION ET ENVOI DES COMMANDES ASCII RML-1 (DE GRAVURE ROLAND)
                // ======================================================================
                if (gridsDeLaPasse2.Count > 0 && !_arretDemande)
                {
                    // The generator receives the whole canvas. gridsDeLaPasse2 only decides
                    // whether this pass runs at all.
                    System.Diagnostics.Trace.WriteLine("[MPX] Lancement de la Passe 2 (RML-1)");

                    // 2.A - Génération du code RML-1 ASCII
                    double hauteurCanvasMm = ElvoLio.Controleur.Indispensable.Control_Utils.convertirPxEnMm(canvas.ActualHeight);
                    // Progress is set to 85 before generation, because pass 1 reported none.
                    await ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titreChargement, 85);
                    string codeRml = generateurMpx.GenererCodeUsinage(canvas, hauteurCanvasMm);

                    System.Diagnostics.Trace.WriteLine($"[MPX] Code RML généré, longueur : {codeRml?.Length ?? 0} caractères");

                    if (!string.IsNullOrEmpty(codeRml))
                    {
                        // Math.Min keeps Substring in range for codes shorter than 50 characters.
                        System.Diagnostics.Trace.WriteLine("[MPX] Aperçu du code : " + codeRml.Substring(0, Math.Min(50, codeRml.Length)) + "...");

                        // The same RML-1 text is sent as a separate raw job for each requested
                        // copy, and a stop is checked before each copy.
                        for (int i = 0; i < quantiteVoulue; i++)
                        {
                            if (_arretDemande) break;

                            System.Diagnostics.Trace.WriteLine($"[MPX] Envoi de la commande RawPrinterHelper (Copie {i + 1})...");

                            bool resultatEnvoi = await mpx.DemarrerImpressionRawAsync(codeRml);

                            System.Diagnostics.Trace.WriteLine($"[MPX] Résultat de l'envoi RAW : {resultatEnvoi}");

                            // On a failed send, the flag is set and the copy loop exits. The
                            // canvas loop then stops at its next check, and the success report is
                            // skipped.
                            if (!resultatEnvoi)
                            {
                                _arretDemande = true;
                                await ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titreChargement, -1);
                                ElvoLio.UI.Pages.W_MessageBox.AfficherMessageBox("Erreur Gravure MPX", "Impossible d'envoyer les traits RML-1 à la Roland MPX.", "erreur", this);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // An empty generated code is only traced. It does not set the stop flag,
                        // so later canvases still run.
                        System.Diagnostics.Trace.WriteLine("[MPX] ERREUR : Le code RML-1 généré est vide !");
                    }
                }
                // Refreshes the machining preview after every processed canvas, including one
                // where pass 2 failed.
                ActualiserApercuUsinage(true);
                indexCanvas++;
            }

            if (!_arretDemande)
            {
                await ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titreChargement, 100);
                logs.getReadLog(Controleur.Indispensable.Gestion_Des_Logs.info, "Gravure MPX terminée avec succès.");
            }
            // --- TRACE DE FIN ---
            System.Diagnostics.Trace.WriteLine("=== [MPX] FIN DU FLUX HYBRIDE ===");

            // Tells the caller whether any bitmap pass used variable data.
            return contientDesVariables;
        }

        /// <summary>
        /// Renders every canvas to bitmap files first and then spools them all with a single call.
        /// Generation progress is mapped onto 0–60%. Returns true when any canvas was generated
        /// with variables.
        /// </summary>
        private async Task<bool> ExecuterFluxBitmapStandardAsync(
        Controleur.Machines.IMachineManager machine,
        List<Canvas> listeCanvas,
        int quantiteVoulue,
        bool droitVariables,
        string titreChargement)
        {
            bool contientDesVariables = false;
            int etiquettesGenereesActuellement = 0;
            // For example, 3 canvases × 50 copies gives 150 labels in total for the progress
            // ratio.
            int totalGlobalEtiquettes = listeCanvas.Count * quantiteVoulue;

            int indexCanvas = 1;
            foreach (var canvas in listeCanvas)
            {
                if (_arretDemande) break;

                // 1. Préparation temporaire du canvas
                var oldBack = canvas.Background;
                canvas.Background = Brushes.White;
                canvas.ClipToBounds = true;

                var apercuGlobalPath = canvas.Children.OfType<System.Windows.Shapes.Path>()
                                            .FirstOrDefault(p => p?.Name == "ol_ApercuUsinage");
                // The preview path is collapsed for rendering, and this method does not make it
                // visible again.
                if (apercuGlobalPath != null) apercuGlobalPath.Visibility = Visibility.Collapsed;
                // On s'assure que la mise en page est propre avant la mesure WPF
                canvas.UpdateLayout();
                // 2. On vérifie si les sous-éléments du canvas contiennent des données variables
                bool estDynamique = VerifierSiCanvasEstDynamique(canvas) && droitVariables;
                // The base name takes the form PageN_name, as in the MPX flow, so later pages
                // never overwrite earlier files.
                string fichierBase = $"Page{indexCanvas}_{canvas.Name}";

                // Callback de progression lisse
                Action reportProgress = async () =>
                {
                    etiquettesGenereesActuellement++;
                    // With 150 labels, the 75th gives 75/150 × 60 = 30%. Because the total is at
                    // least 100, the display is updated only at every 10th label and at the last
                    // one. A total under 100 updates on every label.
                    int pourcentageLisse = (int)((double)etiquettesGenereesActuellement / totalGlobalEtiquettes * 60.0);
                    if (totalGlobalEtiquettes < 100 || (etiquettesGenereesActuellement % 10 == 0 || etiquettesGenereesActuellement == totalGlobalEtiquettes))
                    {
                        await ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titreChargement, pourcentageLisse);
                    }
                };

                if (!estDynamique)
                {
                    // Static canvases are rendered once and the same bytes are written for each
                    // copy. Dynamic canvases are rendered per copy.
                    await GenererStatiqueAsync(quantiteVoulue, machine, canvas.ActualHeight, canvas, fichierBase, reportProgress);
                }
                else
                {
                    await GenererDynamiqueAsync(quantiteVoulue, machine, canvas.ActualHeight, canvas, fichierBase, reportProgress);
                    contientDesVariables = true;
                }

                // 💡 3. NETTOYAGE CIBLÉ ET RESTAURATION (Réseau Universel pour tous types d'étiquettes)
                canvas.Background = oldBack;
                // The original background is restored. Clipping is switched off rather than
                // restored.
                canvas.ClipToBounds = false;

                // 💡 On force le recalcul du layout WPF selon la taille fixe mise en cache
                canvas.UpdateLayout();

                indexCanvas++;
            }

            // Phase 3 : Spoulage physique des bitmaps vers l'imprimante
            if (!_arretDemande)
            {
                // Spooling happens once for the whole list, after all files exist, and only if no
                // stop was requested.
                await LancerImpressionOptimisee(listeCanvas, machine, quantiteVoulue, contientDesVariables, titreChargement);
            }

            return contientDesVariables;
        }
        /// <summary>
        /// Fonction utilitaire universelle : extrait récursivement tous les dessins Grid d'un Canvas,
        /// en brisant les regroupements (comme les Textbox qui sont regroupées sous gridTempSelect)
        /// </summary>
        private List<Grid> ExtraireGridsDuCanvas(Canvas canvas)
        {
            var liste = new List<Grid>();
            // Only direct children are examined, plus one level inside gridTempSelect. Children
            // that are not Grids are ignored.
            foreach (UIElement child in canvas.Children)
            {
                if (child is Grid subGrid)
                {
                    if (subGrid.Name == "gridTempSelect")
                    {
                        // On ajoute les items internes réels, sauf bordures de sélection temporaires
                        liste.AddRange(subGrid.Children.OfType<Grid>()
                                                       .Where(sub => sub.Name != "br_Contour" && sub.Name != "SelectionBox"));
                        // The gridTempSelect group itself is never added, only its inner Grids.
                        continue;
                    }
                    liste.Add(subGrid);
                }
            }
            return liste;
        }

        /// <summary>
        /// Renders the canvas once, encodes it once, and writes the same bytes to one file per copy
        /// on a worker thread. A quantity of 0 writes nothing. The colour argument is true when the
        /// machine is not set to monochrome.
        /// </summary>
        private async Task GenererStatiqueAsync(int quantite, Controleur.Machines.IMachineManager machine, double hauteurCanvas, Canvas canvas, string nomFichierBase, Action reportProgress)
        {
            var bitmapRendering = RenderCanvas(canvas, 0, 0, 0, 0);
            byte[] bufferUnique = EncoderBitmapPourMachine(bitmapRendering, hauteurCanvas, machine, !machine.Parametres.monoCouleur);

            await Task.Run(() =>
            {
                for (int j = 0; j < quantite; j++)
                {
                    // Copy j of base Page1_cv_A is written to Page1_cv_A_statique_j.bmp.
                    string filePath = $"{Controleur.Indispensable.Control_Utils.printDir}/{nomFichierBase}_statique_{j}.bmp";
                    File.WriteAllBytes(filePath, bufferUnique);
                    // Dispatcher.Invoke waits on the UI thread, so progress calls happen in order,
                    // one per written file.
                    Application.Current.Dispatcher.Invoke(reportProgress);
                }
            });
        }

        /// <summary>
        /// Collects the elements tied to a number, series or linked association and hides their
        /// containers. It renders the shared background once, restores the containers, and computes
        /// every copy's values in parallel. Each copy is then drawn over the background in batches
        /// of 100 and encoded to a file on the thread pool.
        /// </summary>
        private async Task GenererDynamiqueAsync(int quantite, Controleur.Machines.IMachineManager machine, double hauteurCanvas, Canvas canvas, string nomFichierBase, Action reportProgress)
        {
            var listeElementsCibles = TrouverElementsCibles(canvas);
            var listeMetaElements = new List<MetaElementCible>();

            // Extraction et mesure des cadres une par une pour éviter les bugs WPF Xaml Namescope
            foreach (var element in listeElementsCibles)
            {
                bool estTexte = element is TextBox;

                // Elements without any association are left out of the metadata, so they stay in
                // the background render and appear identically on every copy.
                if (Controleur.Variables.AssociationManager.AssociationsByNumero.Any(a => a.Element == element) ||
                    Controleur.Variables.AssociationManager.AssociationsBySerie.Any(a => a.Element == element) ||
                    Controleur.Variables.AssociationManager.FindAssociationByElementNameLien(element) != null)
                {
                    // The parent Grid is used as the container when there is one, so the element
                    // and its siblings in that Grid are hidden together.
                    FrameworkElement conteneurParent = (element.Parent as Grid) ?? element;
                    // The transform to canvas coordinates is cloned and frozen, so it no longer
                    // depends on the live element and can be reused for every copy.
                    Transform transform = (Transform)element.TransformToAncestor(canvas).Clone();
                    transform.Freeze();

                    // Width and Height are NaN when sized automatically, so the measured actual
                    // size is used instead.
                    double largeurEffective = double.IsNaN(element.Width) ? element.ActualWidth : element.Width;
                    double hauteurEffective = double.IsNaN(element.Height) ? element.ActualHeight : element.Height;

                    // Bounds starts at the origin, and the placement on the label comes entirely
                    // from TransformGlobal.
                    var meta = new MetaElementCible
                    {
                        Element = element,
                        ConteneurParent = conteneurParent,
                        Bounds = new Rect(0, 0, largeurEffective, hauteurEffective),
                        EstTexte = estTexte,
                        TransformGlobal = transform
                    };

                    if (meta.EstTexte)
                    {
                        // Text style is captured once from the TextBox, its container and the
                        // canvas. A non-text element looks up its code association by name, and if
                        // that lookup gives null, nothing is drawn for it.
                        meta.StyleTexte = ExtraireStyle((TextBox)element, conteneurParent, canvas);
                    }
                    else
                    {
                        meta.AssoCode = ElvoLio.UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(element.Name);
                    }

                    listeMetaElements.Add(meta);
                }
            }

            // On masque les conteneurs variables pour ne capturer que le fond commun
            Dictionary<FrameworkElement, double> opacitesOriginales = new Dictionary<FrameworkElement, double>();
            foreach (var meta in listeMetaElements)
            {
                // Each container is saved only once, so a parent shared by two elements does not
                // get 0 recorded as its original opacity.
                if (!opacitesOriginales.ContainsKey(meta.ConteneurParent))
                {
                    opacitesOriginales[meta.ConteneurParent] = meta.ConteneurParent.Opacity;
                    // Zero opacity hides the container while keeping its layout, so the other
                    // elements do not move before the capture.
                    meta.ConteneurParent.Opacity = 0.0;
                }
            }

            // Layout is updated and a Render-priority dispatcher pass is awaited, so the opacity
            // change is applied before the canvas is captured.
            canvas.UpdateLayout();
            // Attendre que le Dispatcher WPF ait achevé le rendu sur l'écran avant de régulariser le rendu
            await canvas.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // Capture unique du fond propre dessiné côté WPF
            var baseBitmap = RenderCanvas(canvas, 0, 0, 0, 0);
            // The frozen background is drawn into every copy without being rendered again.
            baseBitmap.Freeze();

            // Restauration des opacités d'origine
            foreach (var opacite in opacitesOriginales)
            {
                // Opacities are restored right after the capture, so the editor shows the variable
                // elements again.
                opacite.Key.Opacity = opacite.Value;
            }

            // VARIABILISATION DYNAMIQUE
            var donneesPretes = new Dictionary<FrameworkElement, object>[quantite];
            // One CSV reader is shared by all parallel iterations. Results go into an array
            // indexed by copy, so each iteration writes only its own slot.
            var lecteurCsv = new Controleur.Variables.CsvVariableProvider(true);

            await Task.Run(() =>
            {
                // Values for every copy are computed up front on the thread pool, before any
                // drawing starts.
                System.Threading.Tasks.Parallel.For(0, quantite, i =>
                {
                    var donneesEtiquette = new Dictionary<FrameworkElement, object>();

                    foreach (var meta in listeMetaElements)
                    {
                        // A null computed value becomes an empty string.
                        string val = Controleur.Variables.AssociationManager.ObtenirValeurCalculeePourIndex(meta.Element, i, lecteurCsv) ?? "";

                        if (meta.EstTexte)
                        {
                            donneesEtiquette[meta.Element] = val;
                        }
                        else if (meta.AssoCode != null)
                        {
                            // If encoding returns null, no entry is stored, so that copy shows
                            // neither that code nor its hidden original.
                            BitMatrix matrix = ElvoLio.UI.Controles.Elements.Element_Code.EncoderDonnees(meta.AssoCode.CodeFormat, val, meta.AssoCode.Dimension);
                            if (matrix != null)
                            {
                                // The matrix is stored together with the raw text, because the
                                // vector drawing needs both.
                                donneesEtiquette[meta.Element] = (matrix, val);
                            }
                        }
                    }
                    donneesPretes[i] = donneesEtiquette;
                });
            });

            // With quantite = 250, the batches cover 0–99, 100–199 and 200–249, because endIdx is
            // capped by Math.Min.
            int batchSize = 100;
            // On boucle sur les métadonnées de manière globale sans changer le type de liste
            for (int startIdx = 0; startIdx < quantite; startIdx += batchSize)
            {
                int endIdx = Math.Min(startIdx + batchSize, quantite);

                var renderResults = new List<(int index, BitmapSource renderedBitmap)>();

                for (int i = startIdx; i < endIdx; i++)
                {
                    var donneesEtiquette = donneesPretes[i];

                    // Each copy starts from the shared background and adds its own variable text
                    // and codes on top.
                    DrawingVisual visual = new DrawingVisual();
                    using (DrawingContext dc = visual.RenderOpen())
                    {
                        // Dessin de l'image de fond unique commune préparée en amont
                        dc.DrawImage(baseBitmap, new Rect(0, 0, baseBitmap.Width, baseBitmap.Height));

                        foreach (var meta in listeMetaElements)
                        {
                            // Elements without data for this copy are skipped, so their area stays
                            // as the background left it.
                            if (donneesEtiquette.TryGetValue(meta.Element, out var contenu) && contenu != null)
                            {
                                if (meta.EstTexte)
                                {
                                    // Pour le texte, on le dessine à sa place
                                    DessinerTexte(dc, contenu.ToString(), meta.StyleTexte);
                                }
                                else
                                {
                                    // Pour un code-barres/QR Code, on le dessine à sa place
                                    if (contenu is (BitMatrix matrix, string brut) && meta.AssoCode != null)
                                    {
                                        BrushConverter converter = new BrushConverter();
                                        // Colours are parsed from strings. A null conversion falls
                                        // back to black for the code and transparent for the
                                        // background.
                                        Brush pinceauCode = (Brush?)converter.ConvertFrom(meta.AssoCode.CouleurCode) ?? Brushes.Black;
                                        Brush pinceauFond = (Brush?)converter.ConvertFrom(meta.AssoCode.CouleurBackground) ?? Brushes.Transparent;

                                        // Inverser swaps the two brushes, so the modules are drawn
                                        // in the background colour and the background in the code
                                        // colour.
                                        if (meta.AssoCode.Inverser) { var temp = pinceauFond; pinceauFond = pinceauCode; pinceauCode = temp; }

                                        DrawingImage vectorCode = ElvoLio.UI.Controles.Elements.Element_Code.GenererCodeVectoriel(matrix, pinceauCode, pinceauFond, meta.AssoCode.CodeFormat, brut);

                                        // The saved canvas transform places the code image, drawn
                                        // at its origin-based bounds, back at the element's
                                        // position, angle and scale.
                                        dc.PushTransform(meta.TransformGlobal);
                                        dc.DrawImage(vectorCode, meta.Bounds);
                                        dc.Pop();
                                    }
                                }
                            }
                        }
                    }

                    // Rendu rasterisé isolé
                    RenderTargetBitmap renderedBitmap = new RenderTargetBitmap(
                        baseBitmap.PixelWidth, baseBitmap.PixelHeight,
                        baseBitmap.DpiX, baseBitmap.DpiY,
                        PixelFormats.Pbgra32);

                    // Each target uses the background's pixel size and DPI, so every copy matches
                    // the static render.
                    renderedBitmap.Render(visual);
                    // Freezing lets the worker tasks below read the bitmap off the UI thread.
                    renderedBitmap.Freeze();

                    renderResults.Add((i, renderedBitmap));
                }

                // Lancement du batch d'enregistrement simultané asynchrone en RAM
                await Task.WhenAll(renderResults.Select(item => Task.Run(() =>
                {
                    // Encoding and file writing for the whole batch run in parallel on the thread
                    // pool. Copy 42 of Page1_cv_A becomes Page1_cv_A_dyn_Index42.bmp. Progress is
                    // posted to the UI thread without waiting, and the next batch starts only
                    // after every task of this batch finishes.
                    byte[] p = EncoderBitmapPourMachine(item.renderedBitmap, hauteurCanvas, machine, !machine.Parametres.monoCouleur);
                    string filePath = $"{Controleur.Indispensable.Control_Utils.printDir}/{nomFichierBase}_dyn_Index{item.index}.bmp";
                    File.WriteAllBytes(filePath, p);

                    // Déclenche contractuellement votre compteur de progression visuel
                    Application.Current.Dispatcher.InvokeAsync(reportProgress);
                })).ToList());
            }
        }
        #endregion
    }
}
