using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines.Drivers;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;

namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Tampon électronique (Reiner JetStamp 970 / 1025, StampElec HD / HD25) piloté par RMAPI64.dll
    /// (Drivers/CStampElec.cs), en USB ou en Bluetooth (Parametres.MacBluetooth).
    /// Hors variables, chaque canvas est chargé sur sa ligne et l'opérateur déclenche le tampon ;
    /// avec variables, les images sont envoyées une par une et chaque tamponnage est attendu.
    /// </summary>
    public class StampElecManager : IMachineManager
    {
        // Canaux de communication RMAPI (constantes COMMUNICATIONCHANNEL_* de la documentation RMAPI).
        private const byte CANAL_USB = 1;
        private const byte CANAL_BLUETOOTH = 2;
        // Code de retour RMAPI d'un appel réussi.
        private const int RMAPI_SUCCES = 1;
        // RMAPI_TransferData : envoi PC -> tampon, bloquant, impression libérée après le transfert.
        private const int TRANSFERT_VERS_TAMPON = 0;
        private const byte MODE_TRANSFERT_IMAGES = 0;
        private const byte TRANSFERT_BLOQUANT = 1;
        private const byte LIBERER_IMPRESSION = 1;

        /// <summary>
        /// Zero means no open handle. OuvrirTampon returns 0 on failure, and FermerTampon ignores
        /// 0.
        /// </summary>
        private int _deviceID = 0;
        private bool _estConnecte = false;
        /// <summary>
        /// Set by ArreterImpressionAsync and cleared at the start of each DemarrerImpressionAsync.
        /// The series loop checks it before each image and during each wait.
        /// </summary>
        private bool _annulationDemandee = false;
        // Les appels RMAPI du suivi d'état et de la boucle d'impression ne se croisent pas.
        private readonly object _verrouRmapi = new object();
        private readonly LanguageManager _lang = new LanguageManager();
        private readonly Gestion_Des_Logs _logs = new Gestion_Des_Logs();

        // --- 🔌 PROPRIÉTÉS DU CONTRAT ---
        public string IdUnique { get; }
        public string NomMachine { get; }
        public string TypeMachine => "Tampon électronique";
        public string AdresseOuPort => EstBluetooth ? Parametres.MacBluetooth : "USB";
        public string IconeUnicode => "\uE798";
        public string NumeroSerieMateriel { get; private set; } = "";
        public ParametresConnexion Parametres { get; set; }

        /// <summary>
        /// Nombre de tamponnages réellement effectués lors de la dernière série variable.
        /// </summary>
        public int LabelsImprimes { get; private set; }

        /// <summary>
        /// Only "BT" in any case selects Bluetooth. Any other value, including a null Parametres or
        /// a null protocol, means USB.
        /// </summary>
        private bool EstBluetooth => string.Equals(Parametres?.ProtocolePrincipal, "BT", StringComparison.OrdinalIgnoreCase);

        public StampElecManager(string nomMachine, ParametresConnexion parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine;
            // A null Parametres becomes a USB default, so EstBluetooth, AdresseOuPort and Reglages
            // always have an object to read.
            Parametres = parametres ?? new ParametresConnexion { ProtocolePrincipal = "USB" };
            NumeroSerieMateriel = numeroSerie;
            IdUnique = idUnique;
        }

        // =========================================================================
        // 🔌 OUVERTURE / FERMETURE
        // =========================================================================
        /// <summary>
        /// Ouvre la liaison (USB ou Bluetooth) et lit le numéro de série. Retourne 0 si l'ouverture échoue.
        /// </summary>
        private int OuvrirTampon(out string numeroSerie)
        {
            numeroSerie = "";
            // With Bluetooth switched off, RMAPI is never called and nothing is logged. The caller
            // just sees 0.
            if (EstBluetooth && !CStampElec.BluetoothChecker.IsBluetoothEnabled()) return 0;

            // RMAPI writes the serial number into this 32-character buffer. Trim removes the
            // padding.
            StringBuilder sNr = new StringBuilder(32);
            int res;
            int deviceID;
            lock (_verrouRmapi)
            {
                res = CStampElec.Connection.RMAPI_Open(EstBluetooth ? CANAL_BLUETOOTH : CANAL_USB,
                    EstBluetooth ? Parametres.MacBluetooth : "",
                    out deviceID, out _, out _, out _, out _, sNr, out _, out _);
            }
            // A success code with a device ID of 0 also counts as a failure, because 0 means "not
            // open" everywhere in this class.
            if (res != RMAPI_SUCCES || deviceID == 0)
            {
                _logs.getReadLog(Gestion_Des_Logs.erreur, $"[STAMPELEC] Ouverture impossible ({AdresseOuPort}) : code {res}");
                return 0;
            }
            numeroSerie = sNr.ToString().Trim();
            return deviceID;
        }

        private void FermerTampon(int deviceID)
        {
            // Callers may pass the result of a failed open without checking it first.
            if (deviceID == 0) return;
            lock (_verrouRmapi) { CStampElec.Fermer.RMAPI_Close(deviceID); }
        }

        /// <summary>
        /// Ouvre le tampon, lit son numéro de série puis referme ; aucune vérification de licence.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            // Task.Run keeps the blocking RMAPI calls off the caller's thread.
            return await Task.Run(() =>
            {
                try
                {
                    int id = OuvrirTampon(out string sn);
                    if (id == 0) return false;
                    // An empty serial number leaves the previously known value in place.
                    if (!string.IsNullOrEmpty(sn)) NumeroSerieMateriel = sn;
                    FermerTampon(id);
                    return true;
                }
                catch (Exception ex)
                {
                    _logs.getReadLog(Gestion_Des_Logs.erreur, "[STAMPELEC] Test de connexion : " + ex.Message);
                    return false;
                }
            });
        }

        public async Task<bool> ConnecterAsync()
        {
            // An existing link is reused without reopening, which is why RedemarrerMachineAsync
            // disconnects first.
            if (_estConnecte) return true;

            return await Task.Run(() =>
            {
                try
                {
                    int id = OuvrirTampon(out string cleanSN);
                    if (id == 0) return false;

                    // Without a serial number no licence key can be built. Even a matching
                    // IdUnique is not checked, and the handle is closed below.
                    if (!string.IsNullOrEmpty(cleanSN))
                    {
                        var generateur = new GenerationCodeUnique();
                        // The hardware ID already used for licence activation takes priority. It
                        // is only computed again when that ID is empty.
                        string pcHardwareId = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId)
                                              ? W_ActiverLicence.ActiveHardwareId
                                              : generateur.ObtenirSecureHardwareID();
                        string macSerialSecure = generateur.FormatHardwareIDBase32(generateur.GenerationAdressePC(), 20);

                        // The keys have the form "id|NomMachine|serial". Renaming the machine or
                        // changing the tampon therefore changes both keys.
                        string clePCSN = generateur.ComputeSha256Hash($"{pcHardwareId}|{NomMachine}|{cleanSN}");
                        string cleMacSN = generateur.ComputeSha256Hash($"{macSerialSecure}|{NomMachine}|{cleanSN}");

                        // Any one of the PC-ID key, the MAC-based key or IdUnique found in the
                        // authorised list is enough.
                        if (W_ActiverLicence.ImprimantesAutorisees.Contains(clePCSN) ||
                            W_ActiverLicence.ImprimantesAutorisees.Contains(cleMacSN) ||
                            (!string.IsNullOrEmpty(IdUnique) && W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique)))
                        {
                            // Connection state is set only after authorisation. An unauthorised
                            // tampon never gets a stored _deviceID.
                            _deviceID = id;
                            _estConnecte = true;
                            NumeroSerieMateriel = cleanSN;
                            Parametres.EstInitialise = true;

                            // Molette, orientation, intensité et sons (Parametres.Reglages)
                            lock (_verrouRmapi) { CStampElec.FunctionStamp(_deviceID, Parametres); }
                            return true;
                        }
                    }

                    // The handle was opened but the tampon was refused, so it is closed here and
                    // not kept.
                    FermerTampon(id);
                    return false;
                }
                catch (Exception ex)
                {
                    _logs.getReadLog(Gestion_Des_Logs.erreur, "[STAMPELEC] Connexion : " + ex.Message);
                    return false;
                }
            });
        }

        public void Deconnecter()
        {
            if (_estConnecte)
            {
                // Close errors are ignored so that the state below is always reset.
                try { FermerTampon(_deviceID); } catch { }
                _estConnecte = false;
                _deviceID = 0;
            }
        }

        /// <summary>
        /// Renvoie les réglages de Parametres.Reglages au tampon connecté (après W_ParametreMachine).
        /// </summary>
        public void AppliquerReglages()
        {
            if (!_estConnecte) return;
            try { lock (_verrouRmapi) { CStampElec.FunctionStamp(_deviceID, Parametres); } }
            catch (Exception ex) { _logs.getReadLog(Gestion_Des_Logs.erreur, "[STAMPELEC] Réglages : " + ex.Message); }
        }

        // =========================================================================
        // 📊 GESTION DU STATUT
        // =========================================================================
        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            // Returns without any RMAPI call while disconnected, so polling costs nothing.
            if (!_estConnecte) return new MachineStatut { EstConnecte = false };

            return await Task.Run(() =>
            {
                MachineStatut statut = new MachineStatut { EstConnecte = false };
                try
                {
                    int res, deviceError, correctableError, warning, batteryState, cartridgeLevel;
                    lock (_verrouRmapi)
                    {
                        res = CStampElec.GetDeviceStatus.RMAPI_GetDeviceStatus(_deviceID, out deviceError, out correctableError, out warning, out batteryState, out cartridgeLevel, IntPtr.Zero);
                    }

                    // Any non-success code counts as a lost link. The next ConnecterAsync reopens
                    // it, and the licence check runs again.
                    if (res != RMAPI_SUCCES)
                    {
                        // Liaison perdue (tampon éteint, hors de portée) : on repassera par ConnecterAsync.
                        Deconnecter();
                        return statut;
                    }

                    statut.EstConnecte = true;
                    statut.NiveauEncre = cartridgeLevel;
                    statut.BatteryState = batteryState;

                    // Only one message is shown. A device error wins over a correctable error,
                    // which wins over a warning.
                    if (deviceError != 0) statut.MessageErreur = CStampElec.GestionErreur.GetMessageErreur(deviceError);
                    else if (correctableError != 0) statut.MessageErreur = CStampElec.GestionErreur.GetMessageProbleme(correctableError, (uint)_deviceID, NumeroSerieMateriel);
                    else if (warning != 0) statut.MessageErreur = CStampElec.GestionErreur.GetMessageWarning(warning);
                    else statut.MessageErreur = "";
                }
                catch
                {
                    // An exception reports the tampon as disconnected but keeps _estConnecte set,
                    // so the next poll tries again.
                    statut.EstConnecte = false;
                }
                return statut;
            });
        }

        // =========================================================================
        // 🖨️ IMPRESSION
        // =========================================================================
        /// <summary>
        /// Charge l'image sur une ligne du tampon (fichier BMP temporaire), avant le transfert.
        /// </summary>
        private bool ChargerImage(byte[] image, uint ligne)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), $"stampelec_ligne_{ligne}.bmp");
            File.WriteAllBytes(tempPath, image);
            lock (_verrouRmapi)
            {
                // The file is written outside the lock. Only the RMAPI call is serialised with
                // status polling.
                int resImage = CStampElec.GetImpression.RMAPI_SetImageByPath(_deviceID, ligne, 0, 0, tempPath, 0);
                if (resImage != RMAPI_SUCCES)
                {
                    _logs.getReadLog(Gestion_Des_Logs.erreur, $"[STAMPELEC] Image refusée (ligne {ligne}) : code {resImage}");
                    return false;
                }
            }
            return true;
        }

        private bool TransfererVersTampon()
        {
            int res;
            lock (_verrouRmapi)
            {
                res = CStampElec.GetImpression.RMAPI_TransferData(_deviceID, TRANSFERT_VERS_TAMPON, MODE_TRANSFERT_IMAGES, TRANSFERT_BLOQUANT, LIBERER_IMPRESSION);
            }
            if (res != RMAPI_SUCCES) _logs.getReadLog(Gestion_Des_Logs.erreur, $"[STAMPELEC] Transfert refusé : code {res}");
            return res == RMAPI_SUCCES;
        }

        /// <summary>
        /// Compteur d'impressions du tampon, ou -1 si la lecture échoue.
        /// </summary>
        private int LireCompteurImpressions()
        {
            lock (_verrouRmapi)
            {
                int res = CStampElec.GetDeviceStatus.RMAPI_GetDeviceStatusEx(_deviceID, out _, out _, out _, out _, out _, out _, out _,
                    out int printCounter, out _, IntPtr.Zero, 0, out _, out _, out _);
                // -1 marks a failed read, and callers test for a negative value.
                return res == RMAPI_SUCCES ? printCounter : -1;
            }
        }

        /// <summary>
        /// Hors série : une image par canvas visible, chargée sur la ligne k+1, puis un transfert ;
        /// l'opérateur déclenche le tampon. En série : image par image, en attendant chaque tamponnage
        /// (compteur du tampon) ou l'arrêt demandé ; LabelsImprimes compte les tamponnages faits.
        /// </summary>
        public async Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int quantiter = 0)
        {
            // Returns false without touching LabelsImprimes or the cancellation flag.
            if (!_estConnecte || imagesBytes == null || imagesBytes.Count == 0) return false;

            return await Task.Run(async () =>
            {
                // Clears any stop left over from the previous run.
                _annulationDemandee = false;

                if (!modeSerie)
                {
                    for (int k = 0; k < imagesBytes.Count; k++)
                    {
                        if (!ChargerImage(imagesBytes[k], (uint)(k + 1))) return false;
                    }
                    // All lines are sent in one transfer, and the operator stamps as often as
                    // needed.
                    return TransfererVersTampon();
                }

                // --- MODE SÉRIE (variables) : fenêtre de suivi propre au tampon ---
                LabelsImprimes = 0;
                string titrePopup = NomMachine;
                // The French text is used when the translation key is missing.
                string texteAttente = _lang.GetFromPage("Message_Info_HD1", "11") ?? "En attente du marquage...";
                // This code runs on a thread-pool thread, so every window call goes through the
                // Dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    W_MessageBox.AfficherMessageBox(titrePopup, $"{texteAttente}\n0 / {imagesBytes.Count}", "chargement", null, true));

                bool succes = true;
                for (int i = 0; i < imagesBytes.Count; i++)
                {
                    if (_annulationDemandee) break;

                    // The counter is read before sending. Only a rise above this value proves that
                    // this image was stamped.
                    int compteurAvant = LireCompteurImpressions();
                    // The steps are evaluated in order and stop at the first failure. One failed
                    // image ends the whole series.
                    if (compteurAvant < 0 || !ChargerImage(imagesBytes[i], 1) || !TransfererVersTampon()) { succes = false; break; }

                    // Attente du tamponnage : le compteur du tampon augmente.
                    int compteur = compteurAvant;
                    // Polls every 200 ms with no timeout. The loop only ends on a rise in the
                    // counter, a stop request or a failed read.
                    do
                    {
                        if (_annulationDemandee) break;
                        await Task.Delay(200);
                        compteur = LireCompteurImpressions();
                        if (compteur < 0) { succes = false; break; }
                    } while (compteur <= compteurAvant);

                    // A stop during the wait leaves that image uncounted.
                    if (!succes || _annulationDemandee) break;

                    LabelsImprimes++;
                    // The percentage is truncated. For example, 3 stamped out of 8 gives 37.
                    int pourcentage = (int)((double)LabelsImprimes / imagesBytes.Count * 100);
                    string etape = $"{texteAttente}\n{LabelsImprimes} / {imagesBytes.Count}";
                    await Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, pourcentage, etape));
                }

                // -1 marks a failure for the popup. A stop leaves succes true, so the popup
                // reaches 100 and the method returns true, and LabelsImprimes tells how many were
                // stamped.
                await Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, succes ? 100 : -1));
                return succes;
            });
        }

        public Task<bool> ArreterImpressionAsync()
        {
            // This only raises the flag. The series loop sees it at its next check, within about
            // one 200 ms wait.
            _annulationDemandee = true;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Raw commands are not supported by this machine, so this always returns false.
        /// </summary>
        public Task<bool> DemarrerImpressionRawAsync(string commandesBrutes) => Task.FromResult(false);

        /// <summary>
        /// Referme puis rouvre la liaison (le tampon n'a pas de commande de redémarrage).
        /// </summary>
        public async Task<bool> RedemarrerMachineAsync()
        {
            // Must come first. Otherwise ConnecterAsync returns early because _estConnecte is
            // still set.
            Deconnecter();
            return await ConnecterAsync();
        }

        /// <summary>
        /// There is nothing to wait for here, so this completes at once with true.
        /// </summary>
        public Task<bool> AttendreActionPhysiqueAsync(bool estVariable) => Task.FromResult(true);
    }
}
