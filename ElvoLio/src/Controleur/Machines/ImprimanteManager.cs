using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines.Drivers;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;

namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Imprimante Windows (file du spouleur nommée NomMachine) : impression des BMP sans boîte de
    /// dialogue, état de la file par WMI, et pour les Zebra RFID l'encodage / la lecture ZPL avec
    /// retour de la puce (port réseau TCP ou lecture bidirectionnelle du spouleur).
    /// </summary>
    public class ImprimanteManager : IMachineManager
    {
        private bool _estConnecte = false;
        private readonly LanguageManager _lang = new LanguageManager();
        private readonly Gestion_Des_Logs _logs = new Gestion_Des_Logs();

        // Marqueurs de la réponse ^HV envoyée par l'imprimante après l'encodage (TID:<hex>#END#).
        private const string DEBUT_TID = "TID:";
        private const string FIN_TID = "#END#";
        private const string MARQUEUR_NON_RFID = "[NON_COMPATIBLE_RFID]";

        // --- 🔌 PROPRIÉTÉS DU CONTRAT ---
        public string NomMachine { get; }
        public string IdUnique { get; }
        public string AdresseOuPort => Parametres?.PortCom ?? "";
        public string TypeMachine => "Imprimante (Spouleur Windows)";
        public string IconeUnicode => "\uE8AD";
        public string NumeroSerieMateriel { get; private set; }
        public ParametresConnexion Parametres { get; set; }

        // --- 📄 INFORMATIONS DE LA FILE D'ATTENTE ---
        /// <summary>Nombre de documents en attente dans la file Windows.</summary>
        public int DocumentsEnAttente { get; private set; }
        /// <summary>État de la file, déjà traduit.</summary>
        public string EtatImprimanteTexte { get; private set; } = "";

        // --- 📡 RFID ---
        /// <summary>Vrai pour une imprimante ZPL avec encodeur RFID (pilote ZDesigner d'un modèle "…R" ou nom contenant RFID).</summary>
        public bool EstImprimanteRfid { get; private set; }
        public string DernierMessageRfid { get; set; } = "";
        public bool ErreurRfidActive { get; set; }

        public ImprimanteManager(string nomMachine, ParametresConnexion parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine;
            Parametres = parametres ?? new ParametresConnexion { ProtocolePrincipal = "SPOOLER" };
            NumeroSerieMateriel = numeroSerie;
            IdUnique = idUnique;
        }

        // =========================================================================
        // 💎 IDENTIFICATION (WMI)
        // =========================================================================
        private string NomEchappeWmi => NomMachine.Replace("\\", "\\\\").Replace("'", "\\'");

        /// <summary>
        /// Retourne la file Win32_Printer portant exactement le nom NomMachine, ou null.
        /// </summary>
        private System.Management.ManagementObject ObtenirFileWmi()
        {
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{NomEchappeWmi}'");
            return searcher.Get().Cast<System.Management.ManagementObject>().FirstOrDefault();
        }

        /// <summary>
        /// Clé matérielle stable de la file (n° de série, PnP ID ou empreinte WMI), vide si la file n'existe pas.
        /// </summary>
        private string GenererIdentifiant() => new GenerationIdImprimante().GetPrinterPnPDeviceID(NomMachine) ?? "";

        /// <summary>
        /// Vérifie seulement que la file existe et mémorise sa clé ; aucune vérification de licence.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            return await Task.Run(() =>
            {
                string key = GenererIdentifiant();
                if (!string.IsNullOrEmpty(key)) { NumeroSerieMateriel = key; return true; }
                return false;
            });
        }

        public async Task<bool> ConnecterAsync()
        {
            if (_estConnecte) return true;

            return await Task.Run(() =>
            {
                string uniqueKey = GenererIdentifiant();
                if (!string.IsNullOrEmpty(uniqueKey))
                {
                    GenerationCodeUnique codeActivation = new GenerationCodeUnique();

                    string pcClassique = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId) ? W_ActiverLicence.ActiveHardwareId : codeActivation.ObtenirSecureHardwareID();
                    string pcBoiteVitesse = codeActivation.FormatHardwareIDBase32(codeActivation.GenerationAdressePC(), 20);

                    string signaturePcClassique = codeActivation.ComputeSha256Hash($"{pcClassique}|{NomMachine}|{uniqueKey}");
                    string signaturePcBoiteVitesse = codeActivation.ComputeSha256Hash($"{pcBoiteVitesse}|{NomMachine}|{uniqueKey}");

                    // On autorise la machine si l'une des signatures correspond !
                    if (W_ActiverLicence.ImprimantesAutorisees.Contains(signaturePcClassique) ||
                        W_ActiverLicence.ImprimantesAutorisees.Contains(signaturePcBoiteVitesse) ||
                        (!string.IsNullOrEmpty(IdUnique) && W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique)))
                    {
                        _estConnecte = true;
                        NumeroSerieMateriel = uniqueKey;
                        Parametres.EstInitialise = true;
                        EstImprimanteRfid = DetecterRfid();
                        return true;
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Une imprimante ZPL RFID : pilote ZDesigner / ZPL dont le modèle finit par R (ex : ZT411R, ZD500R),
        /// ou une file dont le nom ou le pilote contient "RFID".
        /// </summary>
        private bool DetecterRfid()
        {
            try
            {
                var file = ObtenirFileWmi();
                string pilote = file?["DriverName"]?.ToString() ?? "";
                string texte = $"{NomMachine} {pilote}";
                if (texte.Contains("RFID", StringComparison.OrdinalIgnoreCase)) return true;
                bool estZpl = pilote.Contains("ZDesigner", StringComparison.OrdinalIgnoreCase) || pilote.Contains("ZPL", StringComparison.OrdinalIgnoreCase);
                return estZpl && Regex.IsMatch(texte, @"\b[A-Z]{2,3}\d{3,4}R\b", RegexOptions.IgnoreCase);
            }
            catch { return false; }
        }

        public void Deconnecter()
        {
            _estConnecte = false;
        }

        // =========================================================================
        // 📊 GESTION DU STATUT
        // =========================================================================
        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            MachineStatut statut = new MachineStatut { EstConnecte = false };

            if (!Parametres.EstInitialise && !_estConnecte)
                return statut;

            return await Task.Run(() =>
            {
                try
                {
                    var printer = ObtenirFileWmi();
                    if (printer == null) return statut;

                    bool hors_ligne = (printer["WorkOffline"] as bool?) ?? false;
                    int etatGlobal = Convert.ToInt32(printer["PrinterStatus"] ?? 3);
                    int etatDetaille = Convert.ToInt32(printer["ExtendedPrinterStatus"] ?? 0);
                    string port = printer["PortName"]?.ToString() ?? AdresseOuPort;

                    // Le spouleur garde une file USB "en ligne" après débranchement : on vérifie l'appareil.
                    bool usbAbsent = port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) && !EstImprimanteUsbPhysiquementPresente(NomMachine, port);

                    DocumentsEnAttente = CompterDocumentsEnAttente();
                    statut.EstEnImpression = (etatGlobal == 4);

                    if (hors_ligne || etatGlobal == 7 || etatDetaille == 7 || usbAbsent)
                    {
                        statut.MessageErreur = _lang.GetFromPage("Message_Erreur_Imp", "4") ?? "L'imprimante est hors connexion.";
                        EtatImprimanteTexte = statut.MessageErreur;
                        statut.EstConnecte = false;
                    }
                    else
                    {
                        statut.EstConnecte = true;
                        EtatImprimanteTexte = statut.EstEnImpression
                            ? (_lang.GetFromPage("Message_Info_Main", "22") ?? "Impression en cours...")
                            : (_lang.GetFromPage("Message_Statut_Imp", "3") ?? "Prête");
                        // L'erreur RFID reste affichée jusqu'à la prochaine lecture ou gravure réussie.
                        if (ErreurRfidActive) statut.MessageErreur = DernierMessageRfid;
                    }
                }
                catch
                {
                    statut.EstConnecte = false;
                }
                return statut;
            });
        }

        /// <summary>
        /// Travaux de la file : WMI nomme chaque travail "NomFile, Id".
        /// </summary>
        private List<System.Management.ManagementObject> ObtenirTravauxFile()
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_PrintJob");
            return searcher.Get().Cast<System.Management.ManagementObject>()
                .Where(job => (job["Name"]?.ToString() ?? "").StartsWith(NomMachine + ",", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private int CompterDocumentsEnAttente()
        {
            try { return ObtenirTravauxFile().Count; }
            catch { return 0; }
        }

        /// <summary>
        /// Indique si l'appareil USB derrière un port Windows (ex : USB001) est branché : l'interface
        /// d'impression USB dont "Port Name" vaut nomPort doit être active (Control\Linked = 1).
        /// Si le port est introuvable, on garde le résultat "en ligne" du spouleur (true).
        /// </summary>
        public static bool EstImprimanteUsbPhysiquementPresente(string nomImprimante, string nomPort)
        {
            try
            {
                const string classeUsbPrint = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
                using var classe = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(classeUsbPrint);
                if (classe == null) return true;

                foreach (string interfaceUsb in classe.GetSubKeyNames())
                {
                    using var parametres = classe.OpenSubKey(interfaceUsb + @"\#\Device Parameters");
                    if (!string.Equals(parametres?.GetValue("Port Name")?.ToString(), nomPort, StringComparison.OrdinalIgnoreCase)) continue;

                    // La clé Control est volatile : elle n'existe que tant que l'appareil est branché.
                    using var controle = classe.OpenSubKey(interfaceUsb + @"\#\Control");
                    return controle != null && Convert.ToInt32(controle.GetValue("Linked") ?? 0) == 1;
                }
            }
            catch { }
            return true;
        }

        // =========================================================================
        // 🖨️ IMPRESSION (SPOULEUR, SANS BOÎTE DE DIALOGUE)
        // =========================================================================
        public async Task<bool> DemarrerImpressionRawAsync(string commandesBrutes)
        {
            if (string.IsNullOrEmpty(commandesBrutes)) return false;
            if (!_estConnecte && !await ConnecterAsync()) return false;
            return await Task.Run(() =>
            {
                if (RawPrinterHelper.SendBytesToPrinter(NomMachine, Encoding.UTF8.GetBytes(commandesBrutes), out string raw_msg_err)) return true;
                _logs.getReadLog(Gestion_Des_Logs.erreur, "[ERREUR IMPRIMANTE RAW] " + NomMachine + " : " + raw_msg_err);
                return false;
            });
        }

        /// <summary>
        /// Imprime chaque BMP sur une page. La liste contient déjà une image par copie et par canvas
        /// (fichiers …_statique_{j} / …_dyn_Index{i}), donc quantiter n'est pas multipliée ici.
        /// Chaque image est posée à sa taille physique (Control_Utils.convertirPxEnMm, 300 px par pouce).
        /// </summary>
        public async Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int quantiter = 0)
        {
            if (imagesBytes == null || imagesBytes.Count == 0) return false;
            if (!_estConnecte && !await ConnecterAsync()) return false;

            return await Task.Run(() =>
            {
                try
                {
                    int currentImageIndex = 0;
                    using (PrintDocument document = new PrintDocument())
                    {
                        document.PrintController = new StandardPrintController();
                        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                        document.OriginAtMargins = false;
                        document.PrinterSettings.PrinterName = NomMachine;
                        document.DocumentName = "ElvoLio_Impression";

                        document.PrintPage += (sender, e) =>
                        {
                            e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                            using (var ms = new MemoryStream(imagesBytes[currentImageIndex]))
                            using (Image image = Image.FromStream(ms))
                            {
                                var cible = new RectangleF(0f, 0f, (float)Control_Utils.convertirPxEnMm(image.Width), (float)Control_Utils.convertirPxEnMm(image.Height));
                                e.Graphics.DrawImage(image, cible, new RectangleF(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                            }
                            currentImageIndex++;
                            e.HasMorePages = currentImageIndex < imagesBytes.Count;
                        };

                        document.Print();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    _logs.getReadLog(Gestion_Des_Logs.erreur, "[ERREUR IMPRIMANTE] " + NomMachine + " : " + ex.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Annule les travaux de cette file.
        /// </summary>
        public async Task<bool> ArreterImpressionAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    foreach (var job in ObtenirTravauxFile()) job.Delete();
                    return true;
                }
                catch { return false; }
            });
        }

        public Task<bool> RedemarrerMachineAsync() => Task.FromResult(true);
        public Task<bool> AttendreActionPhysiqueAsync(bool estVariable) => Task.FromResult(true);

        // =========================================================================
        // 📡 RFID ZPL (ZEBRA)
        // =========================================================================
        /// <summary>
        /// Envoie un travail ZPL contenant ^HV et attend le retour TID:&lt;hex&gt;#END# de la puce encodée.
        /// Retourne (true, TID) si la puce a répondu, sinon (false, réponse brute ou erreur).
        /// </summary>
        public async Task<(bool succes, string reponse)> EnvoyerZplAvecRetourRfidAsync(string zpl, int timeoutMs)
        {
            if (!_estConnecte && !await ConnecterAsync()) return (false, "Imprimante non connectée.");

            var echange = Task.Run(() => EchangerZpl(zpl, timeoutMs));
            if (await Task.WhenAny(echange, Task.Delay(timeoutMs + 1000)) != echange)
                return (false, "Aucune réponse de l'imprimante (délai dépassé).");

            var (envoye, reponse) = echange.Result;
            if (!envoye) return (false, reponse);

            string tid = ExtraireTid(reponse);
            // Une puce absente ou non encodée renvoie un champ vide ou rempli de zéros.
            if (string.IsNullOrEmpty(tid) || tid.Trim('0').Length == 0)
                return (false, string.IsNullOrWhiteSpace(reponse) ? "Aucune puce RFID détectée." : reponse);

            return (true, tid);
        }

        /// <summary>
        /// Lit le TID de la puce sous l'antenne sans imprimer. Une imprimante sans RFID renvoie le marqueur [NON_COMPATIBLE_RFID].
        /// </summary>
        public async Task<(bool succes, string contenu)> LirePuceRfidDirecteAsync(int timeoutMs)
        {
            if (!EstImprimanteRfid)
                return (false, $"{MARQUEUR_NON_RFID} Aucun encodeur RFID ZPL détecté sur '{NomMachine}'.");

            string cmdLecture = $"^XA^FN1^RFR,H,0,12,2^FS^HV1,24,{DEBUT_TID},{FIN_TID}^FS^XZ";
            return await EnvoyerZplAvecRetourRfidAsync(cmdLecture, timeoutMs);
        }

        private static string ExtraireTid(string reponse)
        {
            if (string.IsNullOrEmpty(reponse)) return "";
            int debut = reponse.IndexOf(DEBUT_TID, StringComparison.Ordinal);
            int fin = reponse.IndexOf(FIN_TID, StringComparison.Ordinal);
            if (debut < 0 || fin < debut) return "";
            return reponse.Substring(debut + DEBUT_TID.Length, fin - debut - DEBUT_TID.Length).Trim();
        }

        /// <summary>
        /// Échange ZPL bidirectionnel : port réseau "IP_x.x.x.x" en TCP direct sur Parametres.PortTcp (9100),
        /// sinon écriture / lecture sur la file du spouleur (USB bidirectionnel).
        /// </summary>
        private (bool envoye, string reponse) EchangerZpl(string zpl, int timeoutMs)
        {
            byte[] donnees = Encoding.UTF8.GetBytes(zpl);
            string hote = AdresseOuPort.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? AdresseOuPort.Substring(3) : AdresseOuPort;

            try
            {
                if (IPAddress.TryParse(hote, out IPAddress adresse))
                {
                    using TcpClient client = new TcpClient();
                    if (!client.ConnectAsync(adresse, Parametres.PortTcp).Wait(timeoutMs))
                        return (false, $"Connexion impossible à {hote}:{Parametres.PortTcp}.");

                    client.ReceiveTimeout = timeoutMs;
                    NetworkStream flux = client.GetStream();
                    flux.Write(donnees, 0, donnees.Length);

                    StringBuilder recu = new StringBuilder();
                    byte[] tampon = new byte[1024];
                    DateTime limite = DateTime.Now.AddMilliseconds(timeoutMs);
                    while (DateTime.Now < limite && !recu.ToString().Contains(FIN_TID))
                    {
                        int lus = flux.Read(tampon, 0, tampon.Length);
                        if (lus <= 0) break;
                        recu.Append(Encoding.ASCII.GetString(tampon, 0, lus));
                    }
                    return (true, recu.ToString());
                }

                bool ok = RawPrinterHelper.SendBytesAndReadFromPrinter(NomMachine, donnees, FIN_TID, timeoutMs, out string reponse, out string erreur);
                return (ok || !string.IsNullOrEmpty(reponse), string.IsNullOrEmpty(reponse) ? (erreur ?? "") : reponse);
            }
            catch (Exception ex)
            {
                _logs.getReadLog(Gestion_Des_Logs.erreur, "[ERREUR RFID ZPL] " + NomMachine + " : " + ex.Message);
                return (false, ex.Message);
            }
        }
    }
}
