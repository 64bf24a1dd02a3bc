/*
 * Drives an SRM-20 mill that appears as a Windows print queue. It finds the queue through WMI's
 * Win32_Printer class and derives a short identifier from the queue's properties. The manager
 * counts as connected only when a hash of that identifier, the PC hardware ID and NomMachine is in
 * W_ActiverLicence.ImprimantesAutorisees, or when IdUnique is. Status polls re-query the same WMI
 * class, and jobs go out only as raw ASCII command text through RawPrinterHelper. _estConnecte is
 * the shared state: ConnecterAsync and online status polls set it, and Deconnecter clears it.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines.Drivers;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;

namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Gestionnaire d'entrée de la fraiseuse vectorielle Roland SRM-20.
    /// Utilise le pipeline RAW Spooler de la SRM-20 pour injecter la langage CNC natif RML-1.
    /// </summary>
    public class Srm20Manager : IMachineManager
    {
        private bool _estConnecte = false;

        public string NomMachine { get; }
        public string IdUnique { get; }
        public string AdresseOuPort => "Pilote Roland RML-1 (Origine Bas-Gauche)";
        public string TypeMachine => "Fraiseuse CNC (SRM-20)";
        public string IconeUnicode => "\uF07E"; // Icône CNC/Scie
        public string? NumeroSerieMateriel { get; private set; }
        public ParametresConnexion Parametres { get; set; }

        private readonly LanguageManager _lang = new LanguageManager();
        private readonly Gestion_Des_Logs _logs = new Gestion_Des_Logs();

        public Srm20Manager(string nomMachine, ParametresConnexion? parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine;
            // With no settings supplied, the manager starts on the spooler protocol with default
            // values.
            Parametres = parametres ?? new ParametresConnexion { ProtocolePrincipal = "SPOOLER" };
            NumeroSerieMateriel = numeroSerie;
            IdUnique = idUnique;
        }

        /// <summary>
        /// Returns a 12-character identifier for the first queue WMI yields, or an empty string
        /// when no queue matches or any exception occurs. Callers read the empty string as "not
        /// found". The query also matches any queue whose name contains SRM-20, so with several
        /// such queues the identifier depends on enumeration order.
        /// </summary>
        private string GenererIdentifiantWMI()
        {
            try
            {
                // Doubles backslashes and escapes single quotes so the name can sit inside the
                // quoted WQL literals.
                string cleEscaped = NomMachine.Replace("\\", "\\\\").Replace("'", "\\'");
                using var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{cleEscaped}' OR Name LIKE '%{cleEscaped}%' OR Name LIKE '%SRM-20%'");
                foreach (ManagementObject printer in searcher.Get())
                {
                    string printerName = printer["Name"]?.ToString() ?? "UnknownName";
                    string portName = printer["PortName"]?.ToString() ?? "UnknownPort";
                    string driverName = printer["DriverName"]?.ToString() ?? "UnknownDriver";
                    string deviceId = printer["DeviceID"]?.ToString() ?? "UnknownDevice";
                    string systemName = printer["SystemName"]?.ToString() ?? "UnknownSystem";

                    // Missing properties become fixed placeholders, so the joined string stays the
                    // same between calls for the same queue.
                    string rawId = $"{printerName}|{driverName}|{portName}|{deviceId}|{systemName}";
                    var gen = new GenerationCodeUnique();
                    // Only the first 12 characters of the hash are kept, which makes a short
                    // identifier that is stable for an unchanged queue.
                    return gen.ComputeSha256Hash(rawId).Substring(0, 12);
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Checks only that a queue is found. It does not consult the authorised list or set
        /// _estConnecte, but it does overwrite NumeroSerieMateriel with the identifier.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            return await Task.Run(() =>
            {
                string ident = GenererIdentifiantWMI();
                if (!string.IsNullOrEmpty(ident))
                {
                    NumeroSerieMateriel = ident;
                    return true;
                }
                return false;
            });
        }

        public async Task<bool> ConnecterAsync()
        {
            if (_estConnecte) return true;

            return await Task.Run(() =>
            {
                string ident = GenererIdentifiantWMI();
                if (!string.IsNullOrEmpty(ident))
                {
                    var gen = new GenerationCodeUnique();
                    // Uses the active hardware ID from W_ActiverLicence when present and otherwise
                    // computes a secure one.
                    var secureHardwareId = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId) ? W_ActiverLicence.ActiveHardwareId : gen.ObtenirSecureHardwareID();
                    var hardwareIdPure = gen.FormatHardwareIDBase32(gen.GenerationAdressePC(), 20);
                    string hashWmiSecure = gen.ComputeSha256Hash($"{secureHardwareId}|{NomMachine}|{ident}");
                    // Both hardware-ID forms are hashed, so either stored form in the authorised
                    // list is accepted.
                    string hashWmiPur = gen.ComputeSha256Hash($"{hardwareIdPure}|{NomMachine}|{ident}");

                    // Any one of the three matches is enough. IdUnique is tested only when
                    // non-empty, so an empty IdUnique never matches.
                    if (W_ActiverLicence.ImprimantesAutorisees.Contains(hashWmiSecure) || 
                        W_ActiverLicence.ImprimantesAutorisees.Contains(hashWmiPur) ||
                        (!string.IsNullOrEmpty(IdUnique) && W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique)))
                    {
                        _estConnecte = true;
                        NumeroSerieMateriel = ident;
                        Parametres.EstInitialise = true;
                        return true;
                    }
                }
                return false;
            });
        }

        public void Deconnecter()
        {
            _estConnecte = false;
        }

        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            var statut = new MachineStatut { EstConnecte = false };
            // Skips WMI entirely unless the settings are initialised or the manager is already
            // connected.
            if (!Parametres.EstInitialise && !_estConnecte) return statut;

            return await Task.Run(() =>
            {
                try
                {
                    string cleEscaped = NomMachine.Replace("\\", "\\\\").Replace("'", "\\'");
                    using var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{cleEscaped}' OR Name LIKE '%{cleEscaped}%' OR Name LIKE '%SRM-20%'");
                    var printer = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    if (printer != null)
                    {
                        // Missing values fall back to 3 for PrinterStatus (Idle in Win32_Printer)
                        // and 0 for ExtendedPrinterStatus.
                        bool hardOffline = (bool?)printer["WorkOffline"] ?? false;
                        int status = Convert.ToInt32(printer["PrinterStatus"] ?? 3);
                        int extStatus = Convert.ToInt32(printer["ExtendedPrinterStatus"] ?? 0);

                        // A PrinterStatus of 4 is Printing in Win32_Printer.
                        statut.EstEnImpression = (status == 4);

                        // A value of 7 means Offline in both Win32_Printer status properties. In
                        // that case _estConnecte is left unchanged.
                        if (hardOffline || status == 7 || extStatus == 7)
                        {
                            statut.MessageErreur = _lang.GetFromPage("Message_Erreur_Imp", "4") ?? "La SRM-20 est hors connexion.";
                            statut.EstConnecte = false;
                            return statut;
                        }
                        // An online poll marks the manager connected, even if ConnecterAsync never
                        // matched, once EstInitialise is true.
                        _estConnecte = true;
                        statut.EstConnecte = true;
                    }
                }
                catch { statut.EstConnecte = false; }
                return statut;
            });
        }

        public async Task<bool> DemarrerImpressionRawAsync(string commandesBrutes)
        {
            if (string.IsNullOrEmpty(commandesBrutes)) return false;
            // The result of ConnecterAsync is not checked, so the bytes are sent whether or not it
            // matched.
            if (!_estConnecte) await ConnecterAsync();

            return await Task.Run(() =>
            {
                try
                {
                    // Encoding.ASCII turns each non-ASCII character into '?', so command text
                    // should be pure ASCII.
                    byte[] data = Encoding.ASCII.GetBytes(commandesBrutes);
                    // NomMachine is passed as the spooler queue name. On failure, the helper's
                    // message goes to the error log.
                    if (RawPrinterHelper.SendBytesToPrinter(NomMachine, data, out string errorMsg))
                    {
                        return true;
                    }
                    _logs.getReadLog("Erreur", $"[ERREUR SRM-20 RAW] {NomMachine} : {errorMsg}");
                    return false;
                }
                catch (Exception ex)
                {
                    _logs.getReadLog("Erreur", $"[ERREUR SRM-20] Exception : {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Image jobs always fail after logging, whatever the arguments, because only raw RML-1
        /// text is accepted.
        /// </summary>
        public Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int quantiter = 0)
        {
            _logs.getReadLog(Gestion_Des_Logs.erreur, "La Roland SRM-20 fonctionne exclusivement en usinage vectoriel RML-1 (Origine en bas à gauche).");
            return Task.FromResult(false);
        }

        /// <summary>
        /// Returns true immediately, with no physical step to wait for.
        /// </summary>
        public Task<bool> AttendreActionPhysiqueAsync(bool estVariable)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Reports success without sending anything to the queue.
        /// </summary>
        public Task<bool> ArreterImpressionAsync()
        {
            return Task.FromResult(true);
        }

        public Task<bool> RedemarrerMachineAsync()
        {
            return Task.FromResult(true);
        }
    }
}
