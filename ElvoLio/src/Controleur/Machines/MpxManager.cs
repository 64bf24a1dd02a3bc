/*
 * Drives an engraving machine that Windows exposes as a printer queue, found through WMI queries
 * on Win32_Printer by name or by the text MPX. A hardware key is hashed from the first matching
 * printer's properties; ConnecterAsync turns that key into licence signatures and sets the shared
 * connected state only when W_ActiverLicence lists one of them. Status checks reread the queue
 * through WMI and can also set that state. Jobs go out either as ASCII command text through
 * RawPrinterHelper, or as images drawn one per page, centred in millimetres, through a
 * PrintDocument. AttendreFinSpouleurAsync then polls the spooler until the queue looks idle or
 * about a minute passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines.Drivers;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;

namespace ElvoLio.Controleur.Machines
{
    public class MpxManager : IMachineManager
    {
        /// <summary>
        /// Set by ConnecterAsync after a licence match and by ObtenirStatutActuelAsync when the
        /// queue is online; cleared only by Deconnecter.
        /// </summary>
        private bool _estConnecte = false;
        private readonly LanguageManager _lang = new LanguageManager();
        private readonly Gestion_Des_Logs _logs = new Gestion_Des_Logs();

        // --- 🔌 PROPRIÉTÉS DU CONTRAT ---
        public string NomMachine { get; }
        public string IdUnique { get; }
        public string AdresseOuPort => "Pilote Roland MPX (Hybride Balayage + RML-1)";
        public string TypeMachine => "Gravure Mécanique (MPX)";
        public string IconeUnicode => "\uF07E";
        public string NumeroSerieMateriel { get; private set; }
        public ParametresConnexion Parametres { get; set; }

        public MpxManager(string nomMachine, ParametresConnexion parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine;
            // A null argument is replaced by spooler parameters, so later reads of
            // Parametres.EstInitialise have an object unless the public setter is given null.
            Parametres = parametres ?? new ParametresConnexion { ProtocolePrincipal = "SPOOLER" };
            NumeroSerieMateriel = numeroSerie;
            IdUnique = idUnique;
        }

        // =========================================================================
        // 💎 GÉNÉRATION DE CLÉ (WMI + SHA256 INTELLIGENT)
        // =========================================================================
        private string GenererIdentifiantWMI()
        {
            try
            {
                // Doubles backslashes and escapes single quotes so the name can sit inside a WQL
                // string literal; a network queue name such as \\srv\q becomes \\\\srv\\q in the
                // query.
                string escapedName = NomMachine.Replace("\\", "\\\\").Replace("'", "\\'");
                // Matches the exact name, any name containing it, or any printer containing MPX,
                // so with several queues installed the key may come from a different printer than
                // NomMachine.
                using var searcher = new System.Management.ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{escapedName}' OR Name LIKE '%{escapedName}%' OR Name LIKE '%MPX%'");

                // Only the first printer WMI returns is used; the return inside the loop ends the
                // search.
                foreach (System.Management.ManagementObject printer in searcher.Get())
                {
                    string name = printer["Name"]?.ToString() ?? "UnknownName";
                    string port = printer["PortName"]?.ToString() ?? "UnknownPort";
                    string driver = printer["DriverName"]?.ToString() ?? "UnknownDriver";
                    string deviceId = printer["DeviceID"]?.ToString() ?? "UnknownDevice";
                    string systemName = printer["SystemName"]?.ToString() ?? "UnknownSystem";

                    // Missing properties become fixed placeholder words, so a key can still be
                    // built; changing any of the five values, such as the port or the host name,
                    // changes the key.
                    string rawIdentifier = $"{name}|{driver}|{port}|{deviceId}|{systemName}";
                    // Keeps the first 12 characters of the hash string as the machine key that the
                    // licence signatures and NumeroSerieMateriel rely on.
                    string key = new GenerationCodeUnique().ComputeSha256Hash(rawIdentifier).Substring(0, 12);

                    return key;
                }
            }
            catch { }
            // An empty string means no printer matched or WMI threw; every caller treats empty as
            // failure.
            return "";
        }

        public async Task<bool> TestConnectionAsync()
        {
            return await Task.Run(() =>
            {
                // Only checks that a key can be derived, with no licence check, and records it as
                // NumeroSerieMateriel when it can.
                string key = GenererIdentifiantWMI();
                if (!string.IsNullOrEmpty(key)) { NumeroSerieMateriel = key; return true; }
                return false;
            });
        }

        public async Task<bool> ConnecterAsync()
        {
            // Once connected, the WMI lookup and licence check are skipped until Deconnecter is
            // called.
            if (_estConnecte) return true;

            return await Task.Run(() =>
            {
                string uniqueKey = GenererIdentifiantWMI();
                if (!string.IsNullOrEmpty(uniqueKey))
                {
                    GenerationCodeUnique codeActivation = new GenerationCodeUnique();

                    // 🚀 MISE À JOUR : On vérifie PC Classique, ET PC Boîte de Vitesse
                    string pcClassique = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId) ? W_ActiverLicence.ActiveHardwareId : codeActivation.ObtenirSecureHardwareID();
                    // A second PC identity, built from GenerationAdressePC and formatted as
                    // Base32, lets a licence issued against either form of PC id match.
                    string pcBoiteVitesse = codeActivation.FormatHardwareIDBase32(codeActivation.GenerationAdressePC());

                    // Each signature hashes "pcId|NomMachine|key", so renaming the machine or
                    // moving it to another PC produces signatures the licence list no longer
                    // holds.
                    string signaturePcClassique = codeActivation.ComputeSha256Hash($"{pcClassique}|{NomMachine}|{uniqueKey}");
                    string signaturePcBoiteVitesse = codeActivation.ComputeSha256Hash($"{pcBoiteVitesse}|{NomMachine}|{uniqueKey}");

                    // On autorise la machine si l'une des signatures correspond !
                    if (W_ActiverLicence.ImprimantesAutorisees.Contains(signaturePcClassique) ||
                        W_ActiverLicence.ImprimantesAutorisees.Contains(signaturePcBoiteVitesse) ||
                        (!string.IsNullOrEmpty(IdUnique) && W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique)))
                    {
                        // All three values are updated together, so a successful connection also
                        // marks Parametres as initialised for later status checks.
                        _estConnecte = true;
                        NumeroSerieMateriel = uniqueKey;
                        Parametres.EstInitialise = true;
                        return true;
                    }
                }
                // Reached when no key could be derived or none of the three candidates is in the
                // authorised list.
                return false;
            });
        }

        public void Deconnecter()
        {
            // Only the flag is cleared; Parametres.EstInitialise stays as it was, so a status
            // query can still reach WMI and set the flag again.
            _estConnecte = false;
        }

        // =========================================================================
        // 📊 GESTION DU STATUT 
        // =========================================================================
        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            // Starts as disconnected, which is what is returned when no printer matches the query.
            MachineStatut statut = new MachineStatut { EstConnecte = false };

            // Skips WMI entirely for a machine that was never initialised nor connected.
            if (!Parametres.EstInitialise && !_estConnecte)
                return statut;

            return await Task.Run(() =>
            {
                try
                {
                    string escapedName = NomMachine.Replace("\\", "\\\\").Replace("'", "\\'");
                    using (var searcher = new System.Management.ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{escapedName}' OR Name LIKE '%{escapedName}%' OR Name LIKE '%MPX%'"))
                    {
                        // Uses the first printer returned by the same broad query as the key
                        // lookup.
                        var printer = searcher.Get().Cast<System.Management.ManagementObject>().FirstOrDefault();
                        if (printer != null)
                        {
                            // A missing PrinterStatus defaults to 3, which matches neither 4 nor
                            // 7, and a missing ExtendedPrinterStatus to 0, so absent data reads as
                            // online and not printing.
                            bool hors_ligne = (printer["WorkOffline"] as bool?) ?? false;
                            int etatGlobal = Convert.ToInt32(printer["PrinterStatus"] ?? 3);
                            int etatDetaille = Convert.ToInt32(printer["ExtendedPrinterStatus"] ?? 0);

                            // A PrinterStatus of 4 is reported as printing.
                            statut.EstEnImpression = (etatGlobal == 4);

                            // WorkOffline or a value of 7 in either status field is treated as
                            // offline.
                            if (hors_ligne || etatGlobal == 7 || etatDetaille == 7)
                            {
                                // Uses the localised text when the language manager returns one,
                                // else the fixed fallback message.
                                statut.MessageErreur = _lang.GetFromPage("Message_Erreur_Imp", "4") ?? "La Roland MPX est hors connexion.";
                                statut.EstConnecte = false;
                            }
                            else
                            {
                                // An online queue marks the manager connected, so later raw sends
                                // do not call ConnecterAsync first.
                                _estConnecte = true;
                                statut.EstConnecte = true;
                            }
                        }
                    }
                }
                catch
                {
                    // Any WMI failure is reported as disconnected, with no error message set.
                    statut.EstConnecte = false;
                }
                return statut;
            });
        }

        // =========================================================================
        // 🚀 1. LE MODE RAW SILENCIEUX (LASER MPX & FRÉQUENCE & CONFIGURATION)
        // =========================================================================
        public async Task<bool> DemarrerImpressionRawAsync(string commandesBrutes)
        {
            // A null or empty command string sends nothing and returns false.
            if (string.IsNullOrEmpty(commandesBrutes)) return false;
            // The result of the connection attempt is not used; the send below runs either way.
            if (!_estConnecte) await ConnecterAsync();

            return await Task.Run(() =>
            {
                try
                {
                    // Encoding.ASCII turns any character outside 7-bit ASCII into a question mark,
                    // so the command text must be plain ASCII.
                    byte[] bytesToSend = System.Text.Encoding.ASCII.GetBytes(commandesBrutes);
                    // Sends the bytes to the queue named NomMachine; on failure the helper's
                    // message is logged and false returned.
                    if (RawPrinterHelper.SendBytesToPrinter(NomMachine, bytesToSend, out string raw_msg_err)) return true;
                    _logs.getReadLog("Erreur", "[ERREUR MPX RAW] " + NomMachine + " : " + raw_msg_err);
                    return false;
                }
                catch (Exception exRaw)
                {
                    // Exceptions are logged and turned into false, so callers of the raw path
                    // never see them.
                    _logs.getReadLog("Erreur", "[ERREUR MPX RAW] Exception : " + exRaw.Message);
                    return false;
                }
            });
        }

        // =========================================================================
        // 📦 2. LE MODE PIPELINE PRÉCIS (PAGE PAR PAGE AVEC LE VRAI BOÎTIER DE LENTILLE)
        // =========================================================================
        public async Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int copies = 1)
        {
            // A null or empty image list returns false before any print job is created.
            if (imagesBytes == null || imagesBytes.Count == 0) return false;

            return await Task.Run(() =>
            {
                try
                {
                    // Default plate size of 50 x 50 mm is used when no engraving settings are
                    // configured.
                    double userPlaqueWidthMm = 50.0;
                    double userPlaqueHeightMm = 50.0;

                    // On récupère les vraies mesures de la lentille
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Read inside Dispatcher.Invoke because this code runs on a worker thread
                        // and the configuration is read on the UI thread; the width and height are
                        // converted from pixels to millimetres.
                        MachineEngravingSettings reglagesGravure = AppConfig.Current?.Machine_Engraving;
                        if (reglagesGravure != null)
                        {
                            userPlaqueWidthMm = Control_Utils.convertirPxEnMm(reglagesGravure.width);
                            userPlaqueHeightMm = Control_Utils.convertirPxEnMm(reglagesGravure.height);
                        }
                    });

                    // Shared across PrintPage calls: each call draws the image at this index and
                    // advances it, giving one page per image.
                    int currentImageIndex = 0;

                    using (PrintDocument docBalayage = new PrintDocument())
                    {
                        // StandardPrintController prints without the progress dialog that
                        // PrintDocument shows by default.
                        docBalayage.PrintController = new StandardPrintController();
                        // Zero margins with the origin at the page corner make the coordinates
                        // below start at the physical top-left of the page.
                        docBalayage.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                        docBalayage.OriginAtMargins = false;
                        docBalayage.PrinterSettings.PrinterName = NomMachine;

                        docBalayage.PrintPage += (sender, e) =>
                        {
                            // Drawing in millimetres lets the plate size and paper size be used
                            // directly as coordinates.
                            e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                            e.Graphics.PageScale = 1.0f;

                            // PaperSize is in hundredths of an inch, so dividing by 100 and
                            // multiplying by 25.4 gives millimetres; 197 becomes about 50.04 mm.
                            float realPageWidthMm = e.PageSettings.PaperSize.Width / 100f * 25.4f;
                            float realPageHeightMm = e.PageSettings.PaperSize.Height / 100f * 25.4f;

                            // A page size of 1 mm or less, or above 100 mm, is treated as invalid
                            // and replaced by 50 mm.
                            if (realPageWidthMm <= 1.0f || realPageWidthMm > 100f) realPageWidthMm = 50.0f;
                            if (realPageHeightMm <= 1.0f || realPageHeightMm > 100f) realPageHeightMm = 50.0f;

                            // The whole page is cleared and filled black before the image, so any
                            // area the image does not cover prints black.
                            e.Graphics.Clear(Color.Black);
                            using (System.Drawing.SolidBrush bgBrush = new System.Drawing.SolidBrush(Color.Black))
                                e.Graphics.FillRectangle(bgBrush, 0f, 0f, realPageWidthMm, realPageHeightMm);

                            // Half pixel offset with bicubic interpolation gives a smoother scaled
                            // image; antialiasing of shapes is turned off.
                            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

                            // Guards against a page request after the last image; such a page
                            // stays black.
                            if (currentImageIndex < imagesBytes.Count)
                            {
                                using (var ms = new System.IO.MemoryStream(imagesBytes[currentImageIndex]))
                                using (System.Drawing.Image imgBitmap = System.Drawing.Image.FromStream(ms))
                                {
                                    float preciseEngravingWidthMm = (float)userPlaqueWidthMm;
                                    float preciseEngravingHeightMm = (float)userPlaqueHeightMm;

                                    // Centres the plate on the page: a 60 mm page with a 50 mm
                                    // plate gives an offset of 5 mm; a plate larger than the page
                                    // gives a negative offset.
                                    float drawX = (realPageWidthMm - preciseEngravingWidthMm) / 2.0f;
                                    float drawY = (realPageHeightMm - preciseEngravingHeightMm) / 2.0f;

                                    RectangleF targetRect = new RectangleF(drawX, drawY, preciseEngravingWidthMm, preciseEngravingHeightMm);

                                    // Clipping to the part of the target that lies on the page
                                    // keeps an oversized plate from drawing outside the paper.
                                    RectangleF intersectRect = RectangleF.Intersect(new RectangleF(0, 0, realPageWidthMm, realPageHeightMm), targetRect);
                                    e.Graphics.SetClip(intersectRect);

                                    // The whole source image, measured in pixels, is stretched to
                                    // the plate rectangle, so its aspect ratio is not kept if it
                                    // differs from the plate's.
                                    e.Graphics.DrawImage(imgBitmap, targetRect, new RectangleF(0, 0, imgBitmap.Width, imgBitmap.Height), GraphicsUnit.Pixel);
                                    e.Graphics.ResetClip();

                                    currentImageIndex++;
                                }
                            }

                            // Progress runs from 75 to 99: after 2 of 4 images it is 75 + 12 = 87,
                            // and after the last it is 99.
                            int finalPercentage = 75 + (int)(((double)currentImageIndex / imagesBytes.Count) * 24.0);
                            string txtChargement = _lang.GetFromPage("Message_Info_Main", "22");

                            // InvokeAsync posts the update without waiting, so rendering on this
                            // thread is not held up by the UI.
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                W_MessageBox.MettreAJourChargement(txtChargement, finalPercentage);
                            });

                            // Asks for another page while images remain, which makes PrintDocument
                            // call the handler again.
                            e.HasMorePages = (currentImageIndex < imagesBytes.Count);
                        };

                        docBalayage.DocumentName = "ElvoLio_MPX_Balayage";
                        // Print runs the PrintPage handler for every page on this worker thread
                        // before returning.
                        docBalayage.Print();
                        return true;
                    }
                }
                catch (Exception mpxEx)
                {
                    // Unlike the raw path, a failure here is logged and rethrown with a new
                    // message, so the awaiting caller receives an exception.
                    _logs.getReadLog("Erreur", "[ERREUR MPX BALAYAGE] Exception : " + mpxEx.Message);
                    throw new Exception("Le pilote Roland MPX a refusé l'impression : " + mpxEx.Message);
                }
            });
        }

        // =========================================================================
        // ⏳ 3. SYNC MATÉRIELLE
        // =========================================================================
        public async Task AttendreFinSpouleurAsync()
        {
            // The first wait gives the spooler time to register the job before the queue is
            // checked.
            await Task.Delay(1500);
            int timeout = 0;

            // At most 120 checks spaced 500 ms apart, so the wait gives up after about a minute
            // plus query time.
            while (timeout < 120)
            {
                bool queueBusy = await Task.Run(() => {
                    try
                    {
                        string printerName = NomMachine.Replace("\\", "\\\\").Replace("'", "\\'");
                        // Every print job on the system is listed; a job whose name contains
                        // NomMachine or MPX counts as busy.
                        using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob"))
                        {
                            foreach (System.Management.ManagementObject job in searcher.Get())
                            {
                                string jobName = job["Name"]?.ToString() ?? "";
                                if (jobName.Contains(NomMachine, StringComparison.OrdinalIgnoreCase) || jobName.Contains("MPX", StringComparison.OrdinalIgnoreCase)) return true;
                            }
                        }

                        // When no job matches, a PrinterStatus of 4 on the queue also counts as
                        // busy; this query has no MPX clause.
                        using (var searcher2 = new System.Management.ManagementObjectSearcher($"SELECT PrinterStatus FROM Win32_Printer WHERE Name = '{printerName}' OR Name LIKE '%{printerName}%'"))
                        {
                            var printer = searcher2.Get().Cast<System.Management.ManagementObject>().FirstOrDefault();
                            if (printer != null) return Convert.ToInt32(printer["PrinterStatus"] ?? 3) == 4;
                        }
                    }
                    catch { }
                    // A WMI failure or a missing printer counts as idle, which ends the loop.
                    return false;
                });

                if (!queueBusy) break;
                await Task.Delay(500);
                timeout++;
            }
            // A final wait follows once the queue looks idle or the poll limit is reached.
            await Task.Delay(1500);
        }

        /// <summary>
        /// These three operations return true at once without contacting the machine.
        /// </summary>
        public Task<bool> AttendreActionPhysiqueAsync(bool estVariable) => Task.FromResult(true);
        public Task<bool> ArreterImpressionAsync() => Task.FromResult(true);
        public Task<bool> RedemarrerMachineAsync() => Task.FromResult(true);
    }
}
