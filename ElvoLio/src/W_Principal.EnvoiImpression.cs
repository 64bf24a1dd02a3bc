/*
 * Sends pre-rendered BMP label images from the print directory to the active machine. It sorts the
 * files by the number after "Index" or "statique_", then loads them into memory while moving the
 * progress bar from 60 to 75 percent. For a printer manager whose canvases contain an image named
 * "Rfid…", each label is sent as a ZPL job with RFID encoding; every other case uses the machine's
 * own DemarrerImpressionAsync. The shared _arretDemande flag interrupts each loop and is set when
 * an error is caught. A failed send is turned into an exception, then logged, shown to the user
 * and reported to the loading window with -1.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Pages;
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace ElvoLio
{
    public partial class W_Principal
    {
        //------------------------------------------ENVOI DES IMPRESSIONS-------------------------------------------
        /// <summary>
        /// Envoie à la machine les BMP déjà générés dans le dossier d'impression (voir DemarrerEnvoiMultiple).
        /// </summary>
        private Task LancerImpressionOptimisee(List<Canvas> listeCanvas, IMachineManager machine, int quantite, bool contientDesVariables, string titreChargement)
            => DemarrerEnvoiMultiple(titreChargement, machine, contientDesVariables, listeCanvas, quantite);

        private async Task DemarrerEnvoiMultiple(string titreChargement, IMachineManager machineActive, bool estVariable, List<Canvas> listeCanvas, int quantiteTotal)
        {
            // --- ÉTAPE 1 : RÉCUPÉRATION DES IMAGES ---
            string[] bmpFiles = Directory.GetFiles(Control_Utils.printDir, "*.bmp");
            // The sort key is the first number found in the full path. This gives numeric order,
            // so Index2 comes before Index10; files with no match get key 0 and sort first.
            string[] sortedBmpFiles = bmpFiles.OrderBy(f =>
            {
                var match = Regex.Match(f, @"(?:Index|statique_)(\d+)");
                return match.Success ? int.Parse(match.Groups[1].Value) : 0;
            }).ToArray();

            // With no BMP files the method returns without touching the loading window.
            if (sortedBmpFiles.Length == 0) return;

            try
            {
                // --- ÉTAPE 2 : CHARGEMENT EN MÉMOIRE ---
                List<byte[]> imagesAEnvoyer = new();
                int progIndex = 0;
                for (int idx = 0; idx < sortedBmpFiles.Length; idx++)
                {
                    // A stop request ends loading early, and the check at the next step then skips
                    // sending the partial list.
                    if (_arretDemande) break;

                    imagesAEnvoyer.Add(File.ReadAllBytes(sortedBmpFiles[idx]));
                    progIndex++;

                    // Mise à jour de la progression
                    if (idx % 10 == 0 || idx == sortedBmpFiles.Length - 1)
                    {
                        // Loading fills 15 points above 60. For 25 files, at idx 10 progIndex is
                        // 11, 11/25*15 = 6.6, which truncates to 6, giving 66%.
                        int pct = (int)((progIndex / (double)sortedBmpFiles.Length) * 15);
                        await W_MessageBox.MettreAJourChargement(titreChargement, 60 + pct, "", "", false);
                    }
                }

                if (!_arretDemande && imagesAEnvoyer.Count > 0)
                {
                    // --- ÉTAPE 3 : ENVOI MACHINE ---
                    bool successEnvoi = false;

                    // Gestion spécifique StampElec
                    if (machineActive is StampElecManager && estVariable)
                    {
                        // A StampElec machine with variable data gets -1 on the loading window,
                        // then a 300 ms pause.
                        await W_MessageBox.MettreAJourChargement(titreChargement, -1, "", "", false);
                        await Task.Delay(300);
                    }

                    // --- VÉRIFICATION RFID POUR L'IMPRIMANTE ---
                    var imageRfid = listeCanvas
                        .SelectMany(c => Utils.FindChildren<Image>(c))
                        .FirstOrDefault(i => i.Name.StartsWith("Rfid"));

                    var impManager = machineActive as ImprimanteManager;

                    // The RFID path runs only when both an Rfid image and a printer manager are
                    // present; otherwise the generic send below is used.
                    if (imageRfid != null && impManager != null)
                    {
                        var assoc = AssociationManagerRfid.FindAssociationByRfid(imageRfid);
                        // A single provider serves every label in the loop.
                        CsvVariableProvider currentProvider = new CsvVariableProvider(true);

                        // 1. Récupération des settings
                        var zplSettings = ElvoLio.Settings.AppConfig.Current.Machine_Imprimante;
                        // Printer settings are stored in pixels and converted to millimetres for
                        // the graphic conversion.
                        double labelWidth_mm = Control_Utils.convertirPxEnMm(zplSettings.width);
                        double labelHeight_mm = Control_Utils.convertirPxEnMm(zplSettings.height);
                        double margeGaucheMm = Control_Utils.convertirPxEnMm(zplSettings.espacementG);
                        double margeHautMm = Control_Utils.convertirPxEnMm(zplSettings.espacementH);

                        // Starts true and becomes false only on a failed send; a stop request
                        // leaves it true.
                        successEnvoi = true;
                        string dernierTidRecu = "";
                        string derniereValeurEncodee = "";

                        for (int i = 0; i < imagesAEnvoyer.Count; i++)
                        {
                            if (_arretDemande) break;

                            // The association's content is the default, or empty if no association
                            // was found. For variable runs, a non-empty value computed for index i
                            // replaces it.
                            string valeurPourEncodage = assoc?.Contenu ?? "";
                            if (estVariable)
                            {
                                // <-- Force l'index actuel avant de calculer la valeur CSV
                                var valCalculee = AssociationManager.ObtenirValeurCalculeePourIndex(imageRfid, i, currentProvider);
                                if (!string.IsNullOrEmpty(valCalculee)) valeurPourEncodage = valCalculee;
                            }

                            derniereValeurEncodee = valeurPourEncodage;

                            string cmdsRfid = ElvoLio.UI.Controles.Elements.Element_Rfid.GenererCommandesZplRfid(assoc, valeurPourEncodage);

                            // Fixed fragment placed between the encoding commands and the image in
                            // each job.
                            string commandeRfidActive = "^FN1^RFR,H,0,12,2^FS^HV1,24,TID:,#END#^FS";
                            string commandeImage = ElvoLio.UI.Controles.Elements.Element_Rfid.ConvertirBmpEnZplGfa(
                                imagesAEnvoyer[i],
                                labelWidth_mm,
                                labelHeight_mm,
                                margeGaucheMm,
                                margeHautMm,
                                300,
                                108d
                            );

                            // Each label is one ZPL format between ^XA and ^XZ; ^CI28 selects
                            // UTF-8 encoding.
                            string cmdZpl = $"^XA^CI28{cmdsRfid}{commandeRfidActive}{commandeImage}^XZ";

                            // Waits for the printer's reply with 6000 passed as the limit; the
                            // reply is kept as the label's TID.
                            var (success, reponse) = await impManager.EnvoyerZplAvecRetourRfidAsync(cmdZpl, 6000);
                            string reponseTid = reponse;
                            // On failure, shows the value being encoded, the previous label's TID
                            // and the raw reply, then stops sending further labels.
                            if (!success)
                            {
                                successEnvoi = false;
                                Application.Current.Dispatcher.Invoke(() => {
                                    AfficherDetailsErreurRfid(i, derniereValeurEncodee, dernierTidRecu, reponseTid);
                                });
                                break;
                            }

                            // Mise à jour du TID avant d'afficher la modale
                            dernierTidRecu = reponseTid;

                            // Reports each successful label before moving on to the next.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                AfficherReussiteRfid(i, derniereValeurEncodee, dernierTidRecu);
                            });

                            // Si on n'est pas à la dernière étiquette
                            if (i < imagesAEnvoyer.Count - 1)
                            {
                                // One-second gap between labels, none after the last.
                                await Task.Delay(1000);
                            }
                        }
                    }
                    else
                    {
                        successEnvoi = await machineActive.DemarrerImpressionAsync(imagesAEnvoyer, estVariable, quantiteTotal);
                    }

                    if (successEnvoi)
                    {
                        // StampElec variable jobs skip waiting for the physical action and the 99%
                        // step.
                        if (!(machineActive is StampElecManager && estVariable))
                        {
                            await machineActive.AttendreActionPhysiqueAsync(estVariable);
                            await W_MessageBox.MettreAJourChargement(titreChargement, 99, "", "", false);
                        }
                    }
                    else
                    {
                        // Message 39 is formatted with progIndex, the number of images loaded;
                        // message 40 takes no argument.
                        string msgErrnum = estVariable ? "39" : "40";
                        throw new Exception(estVariable ? string.Format(_lang.GetFromPage("Message_Erreur_Main", msgErrnum), progIndex) : _lang.GetFromPage("Message_Erreur_Main", msgErrnum));
                    }
                }

                // --- ÉTAPE 5 : FINALISATION ---
                if (!_arretDemande && !(machineActive is MpxManager))
                {
                    // Also reached when nothing was sent because no images were loaded; MPX
                    // machines skip the 100% step and success log.
                    await W_MessageBox.MettreAJourChargement(titreChargement, 100, "", "", false);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        logs.getReadLog(Gestion_Des_Logs.info, "Processus d'impression terminé avec succès.");
                    });
                }
            }
            catch (Exception ex)
            {
                // Logs and shows the error on the UI thread and sets the stop flag for later
                // steps.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    logs.getReadLog(Gestion_Des_Logs.erreur, "Erreur d'envoi machine : " + ex.Message);
                    string err = _lang.GetFromPage("Message_Erreur_Main", "42") + "\n\nDétails : " + ex.Message;
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Message_Erreur_Main", "41") ?? "Erreur", err, "erreur", this);
                    _arretDemande = true;
                });

                await W_MessageBox.MettreAJourChargement(titreChargement, -1, "", "", false);
            }
        }
    }
}
