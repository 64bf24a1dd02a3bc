/*
 * Drives a USB cutting plotter reached through a Windows printer queue. Its hardware key is hashed
 * first from a present Plug and Play device whose id contains the id from MachineFactory, and
 * otherwise from the printer queue's WMI properties. ConnecterAsync checks that key against the
 * licence list in the same way as the MPX manager, and status is simply whether the key can still
 * be derived. Raw command text is sent through RawPrinterHelper; after a failure the plotter's COM
 * port is detected, a generic queue is recreated and the send is retried once. Image jobs are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines.Drivers;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;

namespace ElvoLio.Controleur.Machines
{
    public class PlotterManager : IMachineManager
    {
        private bool _estConnecte = false;
        private readonly LanguageManager _lang = new LanguageManager();
        private readonly Gestion_Des_Logs _logs = new Gestion_Des_Logs();

        public string NomMachine { get; }
        public string IdUnique { get; }
        /// <summary>
        /// Shows the COM port when Parametres holds one, which the raw send fallback can fill in.
        /// </summary>
        public string AdresseOuPort => string.IsNullOrEmpty(Parametres?.PortCom) ? "USB Direct" : "USB (" + Parametres.PortCom + ")";
        public string TypeMachine => "Traceur de découpe";
        public string IconeUnicode => "\uE131";
        public string NumeroSerieMateriel { get; private set; }
        public ParametresConnexion Parametres { get; set; }

        public PlotterManager(string nomMachine, ParametresConnexion parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine;
            // A null argument is replaced by USB parameters, so later reads of Parametres have an
            // object unless the setter is given null.
            Parametres = parametres ?? new ParametresConnexion { ProtocolePrincipal = "USB" };
            NumeroSerieMateriel = numeroSerie;
            IdUnique = idUnique;
        }

        // =========================================================================
        // 💎 GÉNÉRATION DE CLÉ (WMI + SHA256 INTELLIGENT + LIEN PNP)
        // =========================================================================
        private string GenererIdentifiantUSB()
        {
            try
            {
                DefinitionMachine def = MachineFactory.ObtenirDefinition(NomMachine);
                // Uses the hardware id from the machine definition when one is set, else the fixed
                // default id.
                string targetHardwareId = (def != null && !string.IsNullOrEmpty(def.HardwareIdUsb)) ? def.HardwareIdUsb : "VID_0483&PID_5750";

                // Only devices currently present are searched, so an unplugged plotter falls
                // through to the printer queue lookup.
                using (var pnpSearcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity WHERE Present = TRUE"))
                {
                    foreach (ManagementObject device in pnpSearcher.Get())
                    {
                        string deviceId = device["DeviceID"]?.ToString() ?? "";
                        // The first present device whose id contains the target, ignoring case,
                        // wins; its key hashes the DeviceID alone, so it does not depend on
                        // NomMachine or the queue.
                        if (deviceId.Contains(targetHardwareId, StringComparison.OrdinalIgnoreCase))
                        {
                            string key = new GenerationCodeUnique().ComputeSha256Hash(deviceId).Substring(0, 12);
                            return key; // ✅ Clé base sur le matériel !
                        }
                    }
                }

                // Fallback when no device matched: keys the first matching printer queue as the
                // MPX manager does, but without the MPX name clause.
                string escapedName = NomMachine.Replace("\\", "\\\\").Replace("'", "\\'");
                using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{escapedName}' OR Name LIKE '%{escapedName}%'"))
                {
                    foreach (ManagementObject printer in searcher.Get())
                    {
                        string name = printer["Name"]?.ToString() ?? "UnknownName";
                        string port = printer["PortName"]?.ToString() ?? "UnknownPort";
                        string driver = printer["DriverName"]?.ToString() ?? "UnknownDriver";
                        string deviceId = printer["DeviceID"]?.ToString() ?? "UnknownDevice";
                        string systemName = printer["SystemName"]?.ToString() ?? "UnknownSystem";

                        string rawIdentifier = $"{name}|{driver}|{port}|{deviceId}|{systemName}";
                        string key = new GenerationCodeUnique().ComputeSha256Hash(rawIdentifier).Substring(0, 12);
                        return key;
                    }
                }
            }
            catch { }
            // Empty means neither lookup matched or WMI threw; callers treat it as failure.
            return "";
        }

        public async Task<bool> TestConnectionAsync()
        {
            return await Task.Run(() =>
            {
                // Only checks that a key can be derived, with no licence check.
                string key = GenererIdentifiantUSB();
                if (!string.IsNullOrEmpty(key)) { NumeroSerieMateriel = key; return true; }
                return false;
            });
        }

        public async Task<bool> ConnecterAsync()
        {
            if (_estConnecte) return true;

            return await Task.Run(() =>
            {
                string uniqueKey = GenererIdentifiantUSB();
                if (!string.IsNullOrEmpty(uniqueKey))
                {
                    GenerationCodeUnique codeActivation = new GenerationCodeUnique();

                    // 🚀 MISE À JOUR : On vérifie PC Classique, ET PC Boîte de Vitesse
                    string pcClassique = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId) ? W_ActiverLicence.ActiveHardwareId : codeActivation.ObtenirSecureHardwareID();
                    string pcBoiteVitesse = codeActivation.FormatHardwareIDBase32(codeActivation.GenerationAdressePC());

                    // Signatures hash "pcId|NomMachine|key" for both PC id forms; either one, or a
                    // non-empty IdUnique, being in the list authorises the plotter.
                    string signaturePcClassique = codeActivation.ComputeSha256Hash($"{pcClassique}|{NomMachine}|{uniqueKey}");
                    string signaturePcBoiteVitesse = codeActivation.ComputeSha256Hash($"{pcBoiteVitesse}|{NomMachine}|{uniqueKey}");

                    if (W_ActiverLicence.ImprimantesAutorisees.Contains(signaturePcClassique) ||
                        W_ActiverLicence.ImprimantesAutorisees.Contains(signaturePcBoiteVitesse) ||
                        (!string.IsNullOrEmpty(IdUnique) && W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique)))
                    {
                        // Connection, hardware key and initialisation flag are set together on a
                        // licence match.
                        _estConnecte = true;
                        NumeroSerieMateriel = uniqueKey;
                        Parametres.EstInitialise = true;
                        return true;
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Only clears the flag; Parametres.EstInitialise is left as it was.
        /// </summary>
        public void Deconnecter() => _estConnecte = false;

        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            MachineStatut statut = new MachineStatut { EstConnecte = false };
            // No lookup runs for a plotter that was never initialised nor connected.
            if (!Parametres.EstInitialise && !_estConnecte) return statut;

            return await Task.Run(() =>
            {
                // Status is only whether a key can still be derived, so it never reports printing,
                // and finding one also marks the manager connected.
                string trackingKey = GenererIdentifiantUSB();
                if (!string.IsNullOrEmpty(trackingKey))
                {
                    _estConnecte = true;
                    statut.EstConnecte = true;
                    statut.EstEnImpression = false;
                }
                else
                {
                    statut.EstConnecte = false;
                    // Uses localised text when available, else the fixed fallback.
                    statut.MessageErreur = _lang.GetFromPage("Message_Erreur_Imp", "4") ?? "Traceur débranché ou hors ligne.";
                }
                return statut;
            });
        }

        public async Task<bool> DemarrerImpressionRawAsync(string commandesBrutes)
        {
            if (string.IsNullOrEmpty(commandesBrutes)) return false;
            // The connection result is not used; the send is attempted either way.
            if (!_estConnecte) await ConnecterAsync();

            // The lambda is async because the fallback awaits the recreation of the printer queue.
            return await Task.Run(async () =>
            {
                try
                {
                    byte[] bytesToSend = Encoding.ASCII.GetBytes(commandesBrutes);
                    // Traces the byte count and at most the first 80 characters, with line feeds
                    // turned into spaces to keep it on one line.
                    Trace.WriteLine($"[PLOTTER RAW] Envoi direct de {bytesToSend.Length} octets vers '{NomMachine}' -> {commandesBrutes.Substring(0, Math.Min(80, commandesBrutes.Length)).Replace("\n", " ")}");

                    if (RawPrinterHelper.SendBytesToPrinter(NomMachine, bytesToSend, out string raw_msg_err)) return true;

                    // On a failed send, looks for the plotter's COM port; the found port is stored
                    // in Parametres, a generic queue named NomMachine is recreated on it, and the
                    // same bytes are sent once more.
                    if (W_Activer_Machine.DetecterUsbPrintPlotter(out _, out string comTrouve) && !string.IsNullOrEmpty(comTrouve))
                    {
                        Parametres.PortCom = comTrouve;
                        await W_Activer_Machine.CreerImprimanteGeneriquePlotterAsync(NomMachine, comTrouve);
                        if (RawPrinterHelper.SendBytesToPrinter(NomMachine, bytesToSend, out raw_msg_err)) return true;
                    }

                    // Logs the last error message, which comes from the retry when one was made.
                    _logs.getReadLog("Erreur", "[ERREUR PLOTTER RAW] " + NomMachine + " : " + raw_msg_err);
                    return false;
                }
                catch (Exception exRaw)
                {
                    // Exceptions, including ones from the queue recreation, are logged and
                    // returned as false.
                    _logs.getReadLog("Erreur", "[ERREUR PLOTTER] Exception : " + exRaw.Message);
                    return false;
                }
            });
        }

        public Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int quantiter = 0)
        {
            // Image jobs are logged as an error and refused with false, since the plotter takes
            // only raw vector commands.
            _logs.getReadLog(Gestion_Des_Logs.erreur, "Un traceur de découpe utilise exclusivement du code vectoriel HPGL (RAW).");
            return Task.FromResult(false);
        }

        /// <summary>
        /// These three operations return true at once without contacting the plotter.
        /// </summary>
        public Task<bool> AttendreActionPhysiqueAsync(bool estVariable) => Task.FromResult(true);
        public Task<bool> ArreterImpressionAsync() => Task.FromResult(true);
        public Task<bool> RedemarrerMachineAsync() => Task.FromResult(true);
    }
}
