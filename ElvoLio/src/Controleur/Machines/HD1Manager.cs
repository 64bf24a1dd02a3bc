/*
 * Drives one industrial inkjet printer over TCP through the CommHD1 HD1 API. It connects with a
 * licence check on the hardware serial number, polls status at a limited rate, prints several
 * images with progress shown in W_MessageBox, and can stop or reboot the printer. All calls share
 * one TcpClient and device ID, and three flags coordinate them: _requeteEnCours marks a connection
 * or status call in flight, _impressionEnCours makes status polling return the cached status
 * during a job, and _annulationDemandee, set by ArreterImpressionAsync, ends the print loop, the
 * cartridge wait and the counter wait. ConnecterAsync must succeed before status, print, stop or
 * reboot do anything.
 */
using CommHD1;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace ElvoLio.Controleur.Machines
{
    public class HD1Manager : IMachineManager
    {
        /// <summary>
        /// Filled by Init_HD1 in ConnecterAsync and passed to every later API call; Deconnecter
        /// resets it to 0.
        /// </summary>
        private uint _deviceID;
        private bool _estConnecte = false;
        private bool _annulationDemandee = false;
        /// <summary>
        /// True while ConnecterAsync or ObtenirStatutActuelAsync runs. Overlapping connect attempts
        /// then return false, status calls return the cached status, and DemarrerImpressionAsync
        /// waits before sending.
        /// </summary>
        private bool _requeteEnCours = false;
        /// <summary>
        /// Held for the whole of DemarrerImpressionAsync so status polling sends no request on the
        /// shared client during a job.
        /// </summary>
        private bool _impressionEnCours = false;
        /// <summary>
        /// Optional identifier; when non-empty and listed among the authorised printers it admits
        /// the machine even if neither hashed key matches.
        /// </summary>
        public string IdUnique { get; }
        public string NomMachine { get; }
        public string TypeMachine => "Jet d'encre industriel";

        private ElvoLio.Controleur.Indispensable.LanguageManager _lang = new ElvoLio.Controleur.Indispensable.LanguageManager();
        /// <summary>
        /// Empty when Parametres is null, which makes TestConnectionAsync and ConnecterAsync return
        /// false without touching the network.
        /// </summary>
        public string AdresseOuPort => Parametres == null ? "" : Parametres.AdresseIp;
        public string IconeUnicode => "\uE798";
        public string NumeroSerieMateriel { get; private set; } = "";

        public ParametresConnexion Parametres { get; set; }

        private CommHD1.HD1 _hd1Api = new CommHD1.HD1();
        /// <summary>
        /// The single connection used by every call after ConnecterAsync; it is passed by ref, so
        /// the API methods may replace it.
        /// </summary>
        private TcpClient _client = new TcpClient();

        /// <summary>
        /// Cached status returned between polls; it is changed in place and the same instance is
        /// handed back to every caller.
        /// </summary>
        private MachineStatut _dernierStatutConnu = new MachineStatut { EstConnecte = false, BatteryState = 0 };
        private DateTime _derniereRequeteStatut = DateTime.MinValue;
        private DateTime _derniereTentativeConnexion = DateTime.MinValue;

        /// <summary>
        /// Minimum seconds between two real status requests; the next field is the minimum between
        /// two connection attempts.
        /// </summary>
        private readonly int _delaiStatutSec = 8;
        private readonly int _delaiConnexionSec = 5;

        public HD1Manager(string nomMachine, ParametresConnexion parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine;
            Parametres = parametres;
            NumeroSerieMateriel = numeroSerie;
            IdUnique = idUnique;
        }

        /// <summary>
        /// Uses a separate temporary client, so the main connection and _estConnecte stay
        /// untouched. On success it stores the trimmed serial number and disconnects the temporary
        /// client; no licence check is made here.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            if (string.IsNullOrEmpty(AdresseOuPort)) return false;
            return await Task.Run(() =>
            {
                TcpClient tempClient = new TcpClient();
                uint tempId = 0; string err = "";
                int res = _hd1Api.Init_HD1(ref tempClient, AdresseOuPort, ref tempId, ref err);

                if (res == 1)
                {
                    string sn = "";
                    _hd1Api.NumSerie_HD1(tempId, ref sn);
                    if (!string.IsNullOrEmpty(sn)) NumeroSerieMateriel = sn.Trim(); // <-- MISE EN MÉMOIRE DU SN

                    _hd1Api.Deconnecter(ref tempClient);
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Returns true at once when already connected. It returns false when no address is set,
        /// another request is in flight, or the last attempt was under 5 s ago; for example, a call
        /// 3 s after a failed attempt returns false without a network call. The attempt time is
        /// recorded before connecting, so failed attempts are throttled too.
        /// </summary>
        public async Task<bool> ConnecterAsync()
        {
            if (string.IsNullOrEmpty(AdresseOuPort)) return false;
            if (_estConnecte) return true;
            if (_requeteEnCours || (DateTime.Now - _derniereTentativeConnexion).TotalSeconds < _delaiConnexionSec) return false;

            _requeteEnCours = true;
            _derniereTentativeConnexion = DateTime.Now;

            try
            {
                return await Task.Run(() =>
                {
                    string err = "";
                    int initRes = _hd1Api.Init_HD1(ref _client, AdresseOuPort, ref _deviceID, ref err);
                    if (initRes == 1)
                    {
                        string realSN = "";
                        _hd1Api.NumSerie_HD1(_deviceID, ref realSN);
                        // A null or empty serial skips the licence check and ends in disconnect
                        // and false.
                        string cleanSN = realSN?.Trim() ?? "";

                        if (!string.IsNullOrEmpty(cleanSN))
                        {
                            var generateur = new GenerationCodeUnique();

                            // The PC identifier prefers the one held by the licence window and
                            // falls back to a freshly generated hardware ID.
                            string pcHardwareId = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId)
                                                  ? W_ActiverLicence.ActiveHardwareId
                                                  : generateur.ObtenirSecureHardwareID();

                            string macSerialBase = generateur.GenerationAdressePC();
                            string macSerialSecure = generateur.FormatHardwareIDBase32(macSerialBase, 20);

                            // Two candidate keys hash a PC identifier, the machine name and the
                            // serial joined by '|': one uses the hardware ID, the other the
                            // formatted address-based ID. Renaming the machine or changing its
                            // serial changes both keys.
                            string clePCSN = generateur.ComputeSha256Hash($"{pcHardwareId}|{NomMachine}|{cleanSN}");
                            string cleMacSN = generateur.ComputeSha256Hash($"{macSerialSecure}|{NomMachine}|{cleanSN}");

                            // --- Vérification via l'ID Unique INTERNE ---
                            if (W_ActiverLicence.ImprimantesAutorisees.Contains(clePCSN) ||
                                W_ActiverLicence.ImprimantesAutorisees.Contains(cleMacSN) ||
                                (!string.IsNullOrEmpty(IdUnique) && W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique)))
                            {
                                // This is the only place the manager becomes connected. Parametres
                                // is non-null here because an empty AdresseOuPort already returned
                                // false.
                                _estConnecte = true;
                                NumeroSerieMateriel = cleanSN;
                                Parametres.EstInitialise = true;
                                return true;
                            }
                        }

                        // The link is up but the printer is not authorised, so it is closed and
                        // _estConnecte stays false.
                        _hd1Api.Deconnecter(ref _client);
                        return false;
                    }

                    string msgErreur = ObtenirMessageErreur(initRes);
                    return false;
                });
            }
            finally { _requeteEnCours = false; }
        }

        // Récupère les messages dans les JSON pour éviter les "Erreur Inconnue"
        private string ObtenirMessageErreur(int errorCode)
        {
            // Any exception from the language lookup is swallowed, so a missing page or key falls
            // back to the generic text, e.g. code -3 gives "Erreur système (Code -3)".
            try
            {
                if (_lang != null)
                {
                    // On utilise la page "Message_Erreur_HD1" avec le code d'erreur en index
                    string msg = _lang.GetFromPage("Message_Erreur_HD1", errorCode.ToString());
                    if (!string.IsNullOrEmpty(msg) && msg != "")
                        return msg;
                }
            }
            catch { }
            // Message de secours si la clé n'existe pas dans le JSON
            return $"Erreur système (Code {errorCode})";
        }

        /// <summary>
        /// Does nothing unless connected. Afterwards a new TcpClient and device ID 0 are in place,
        /// but the last attempt time is kept, so ConnecterAsync still waits out its 5 s delay.
        /// </summary>
        public void Deconnecter()
        {
            if (_estConnecte)
            {
                _hd1Api.Deconnecter(ref _client);
                _estConnecte = false;
                _client = new TcpClient();
                _deviceID = 0;
            }
        }

        /// <summary>
        /// Returns a new disconnected status when not connected. It returns the cached status while
        /// another request or a print job runs, or within 8 s of the last successful poll. Only a
        /// successful print-info read refreshes the timestamp, so after a failed read the next call
        /// queries again at once.
        /// </summary>
        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            if (!_estConnecte) return new MachineStatut { EstConnecte = false };
            if (_requeteEnCours || _impressionEnCours) return _dernierStatutConnu;
            if ((DateTime.Now - _derniereRequeteStatut).TotalSeconds < _delaiStatutSec) return _dernierStatutConnu;

            _requeteEnCours = true;
            try
            {
                return await Task.Run(() =>
                {
                    uint compteurProduit = 0;
                    short status = 0;

                    // A nonzero status marks the printer as printing.
                    int resPost = _hd1Api.InfosImpression_HD1(ref _client, _deviceID, ref compteurProduit, ref status);

                    if (resPost == 1)
                    {
                        _dernierStatutConnu.EstConnecte = true;
                        _dernierStatutConnu.EstEnImpression = (status != 0);
                        _dernierStatutConnu.MessageErreur = ""; // RAZ si OK

                        uint partsV = 0; double maxSteps = 0; double currSteps = 0;
                        int resInk = _hd1Api.InfosEncre(ref _client, _deviceID, ref partsV, ref maxSteps, ref currSteps);
                        // maxSteps must be positive before dividing. A success with maxSteps 0
                        // keeps the previous ink level, and the message stays cleared.
                        if (resInk == 1 && maxSteps > 0)
                        {
                            // Ink level is current over maximum steps as a percentage rounded to
                            // two decimals, e.g. 150 of 600 steps gives 25.
                            double percent = Math.Round((currSteps / maxSteps) * 100, 2);
                            _dernierStatutConnu.NiveauEncre = percent;

                            // Si le niveau est à 0, l'imprimante le refuse physiquement
                            if (percent <= 0)
                            {
                                _dernierStatutConnu.MessageErreur = ObtenirMessageErreur(-1001); // -1001 = Cartouche vide (traduction du json)
                            }
                        }
                        // Si la lecture d'encre échoue gravement (Erreur réseau ou synchro = -3, -4)
                        else if (resInk <= 0)
                        {
                            _dernierStatutConnu.MessageErreur = ObtenirMessageErreur(resInk);
                        }

                        _derniereRequeteStatut = DateTime.Now;
                    }
                    else if (resPost <= 0)
                    {
                        _dernierStatutConnu.MessageErreur = ObtenirMessageErreur(resPost);

                        // Codes -1 to -3 count as a lost link and drop the connected state; other
                        // negative codes only set the message and keep the connection.
                        if (resPost == -1 || resPost == -2 || resPost == -3)
                        {
                            _estConnecte = false;
                            _dernierStatutConnu.EstConnecte = false;
                        }
                    }
                    return _dernierStatutConnu;
                });
            }
            finally { _requeteEnCours = false; }
        }

        /// <summary>
        /// Returns false without printing when not connected or given no images. It sets
        /// _impressionEnCours first so no new status request starts, then waits in 50 ms steps for
        /// one already running before it uses the client.
        /// </summary>
        public async Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int copies = 1)
        {
            if (!_estConnecte || imagesBytes == null || imagesBytes.Count == 0) return false;

            _impressionEnCours = true;
            try
            {
            while (_requeteEnCours) await Task.Delay(50);
            return await Task.Run(async () =>
            {
                bool success = true;
                // Clears any stop requested during an earlier job.
                _annulationDemandee = false;

                // The print delay comes from the HD1 section of the application configuration and
                // is cast to short for the API.
                short retard = (short)AppConfig.Current.Machine_HD1.retard;

                string titrePopup = _lang.GetFromPage("Message_Info_Main", "22") ?? "Impression en cours...";
                string msgArret = _lang.GetFromPage("Message_Info_HD1", "8") ?? "Arrêt de l'impression...";
                // UI updates are posted to the dispatcher without awaiting, so the worker thread
                // does not wait on the UI; the numbers are progress percentages.
                Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, 76, msgArret, "", false));

                // Any running print is stopped before new images are sent.
                _hd1Api.StopPrint(ref _client, _deviceID);
                await Task.Delay(50);

                string msgVerif = _lang.GetFromPage("Message_Info_HD1", "10") ?? "Vérification de l'encre...";
                Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, 78, msgVerif, "", false));

                string msgEnvoi = _lang.GetFromPage("Message_Info_HD1", "9") ?? "Envoi du fichier vers la machine...";

                for (int i = 0; i < imagesBytes.Count; i++)
                {
                    if (_annulationDemandee) return false;
                    try
                    {
                        // Spreads the images over 80 to 98 percent: with 4 images, image 0 shows
                        // 80 and image 2 shows 80 + 0.5 × 18 = 89.
                        int pourcentageReel = 80 + (int)((double)i / imagesBytes.Count * 18);
                        Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, msgEnvoi, "", false));

                        byte[] imgData = imagesBytes[i];

                        // 1. On envoie l'image à la machine (le cliché officiel)
                        int envoiRes = _hd1Api.EnvoiMessageImage(ref _client, _deviceID, ref imgData, retard);

                        if (envoiRes == 1)
                        {
                            // Only the last image shows the start message, at 94 percent.
                            if (i == imagesBytes.Count - 1)
                            {
                                string msgStart = _lang.GetFromPage("Message_Info_HD1", "7") ?? "Début de l'impression...";
                                Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, 94, msgStart, "", false));
                            }

                            // Printing does not start until a valid cartridge is present. If the
                            // printer disconnects or the job is stopped while it waits, the whole
                            // job returns false.
                            if (!await VerifierCartoucheAsync(98, titrePopup)) return false;

                            int startRes = _hd1Api.StartPrint(ref _client, _deviceID);

                            // Besides 1, StartPrint codes -400 and -4 are let through. Any other
                            // code throws with its translated message, so the job ends with an
                            // exception rather than false.
                            if (startRes != 1 && startRes != -400 && startRes != -4)
                            {
                                string errMsgBuf = ObtenirMessageErreur(startRes);
                                Trace.WriteLine($"[HD1] Erreur StartPrint : {startRes} - {errMsgBuf}");
                                throw new Exception(errMsgBuf);
                            }

                            // In serial mode, each image except the last waits for the product
                            // counter to rise, then stops the print and re-checks the cartridge
                            // before the next image is sent. Without serial mode, images are sent
                            // and started back to back with no wait.
                            if (modeSerie && i < imagesBytes.Count - 1)
                            {
                                string msgAttente = _lang.GetFromPage("Message_Info_HD1", "11") ?? "En attente du marquage...";
                                Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, msgAttente, "", false));
                                bool passeDevant = await AttendreActionPhysiqueAsync(true);
                                if (!passeDevant) return false;
                                _hd1Api.StopPrint(ref _client, _deviceID);
                                await Task.Delay(50);

                                // The percentage matches what the next loop turn shows; with 3
                                // images, after image 0 it is 80 + 6 = 86.
                                if (!await VerifierCartoucheAsync(80 + (int)((double)(i + 1) / imagesBytes.Count * 18), titrePopup)) return false;
                            }
                        }
                        else
                        {
                            string errMsgBuf = ObtenirMessageErreur(envoiRes);
                            Trace.WriteLine($"[HD1] Erreur EnvoiMessageImage : {envoiRes} - {errMsgBuf}");
                            throw new Exception(errMsgBuf);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }
                }

                // Reached only when every image was sent and started. success stays true here, so
                // failures come back as false from early returns or as exceptions.
                string msgFin = _lang.GetFromPage("Message_Info_HD1", "5") ?? "Impression démarrée avec succès !";
                Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, 99, msgFin, "", false));

                return success;

            });
            }
            finally { _impressionEnCours = false; }
        }

        // --- Sécurité anti-crash : attente d'une cartouche valide ---
        private async Task<bool> VerifierCartoucheAsync(int pourcentageReel, string titrePopup)
        {
            // Loops until InfosEncre reports success with a positive maximum and a positive parts
            // value. Meanwhile it shows the insert-cartridge text as an error and retries every 5
            // s. Codes -1 to -3 end it with false, and other failures keep it waiting with no time
            // limit.
            bool erreurAffichee = false;
            while (true)
            {
                // A stop asked while waiting for a cartridge ends the job.
                if (_annulationDemandee) return false;
                uint partsV = 0; double maxSteps = 0; double currSteps = 0;
                int inkRes = _hd1Api.InfosEncre(ref _client, _deviceID, ref partsV, ref maxSteps, ref currSteps);

                if (inkRes == -1 || inkRes == -2 || inkRes == -3) return false; // Machine déconnectée physiquement

                if (inkRes == 1 && maxSteps > 0 && partsV > 0)
                {
                    // Once the error has been shown, the popup is set back to the normal printing
                    // text before returning.
                    if (erreurAffichee)
                    {
                        string txtChargement = _lang.GetFromPage("Message_Info_Main", "22") ?? "Impression en cours...";
                        Application.Current.Dispatcher.InvokeAsync(() => W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, txtChargement, "", false));
                    }
                    break; // La cartouche est détectée et valide !
                }
                else
                {
                    erreurAffichee = true;
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        string erreurCart = _lang.GetFromPage("Message_Info_HD1", "13") ?? "Veuillez insérer une cartouche...";
                        W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, erreurCart, "", true);
                    });
                    await Task.Delay(5000);
                }
            }
            return true;
        }

        #region Méthodes API Inutilisées.
        /// <summary>
        /// Always returns false; this manager prints from image data only.
        /// </summary>
        public Task<bool> DemarrerImpressionRawAsync(string commandesBrutes)
        {
            return Task.FromResult(false);
        }

        #endregion

        /// <summary>
        /// Returns true immediately for non-variable jobs or when not connected. Otherwise polls the
        /// product counter every 150 ms until it exceeds the value read at the start, meaning the
        /// mark was made; a lost connection or cancellation returns false.
        /// </summary>
        public async Task<bool> AttendreActionPhysiqueAsync(bool estVariable)
        {
            return await Task.Run(() =>
            {
                if (!estVariable || !_estConnecte) return true;

                uint compteurDepart = 0; short status = 0;
                // A failed first read returns false, so the wait never runs without a starting
                // counter.
                if (_hd1Api.InfosImpression_HD1(ref _client, _deviceID, ref compteurDepart, ref status) != 1) return false;

                uint compteurActuel = compteurDepart;
                do
                {
                    if (_annulationDemandee) return false;
                    // Blocks the pool thread taken by Task.Run, not the caller.
                    System.Threading.Thread.Sleep(150);
                    int res = _hd1Api.InfosImpression_HD1(ref _client, _deviceID, ref compteurActuel, ref status);
                    // Only codes -1 to -3 stop the wait, and other failures keep polling. The loop
                    // ends once the counter passes its start, e.g. starting at 120 it returns on
                    // reading 121.
                    if (res == -1 || res == -2 || res == -3) return false;
                } while (compteurActuel <= compteurDepart);

                return true;
            });
        }

        /// <summary>
        /// Returns false and sets no flag when not connected. Otherwise it sets the flag checked by
        /// the print loop and both waits, and clears the status timestamp so the next poll queries
        /// the printer. The result is whether StopPrint answered 1.
        /// </summary>
        public async Task<bool> ArreterImpressionAsync()
        {
            if (!_estConnecte) return false;
            _annulationDemandee = true;
            _derniereRequeteStatut = DateTime.MinValue;
            return await Task.Run(() => _hd1Api.StopPrint(ref _client, _deviceID) == 1);
        }

        /// <summary>
        /// Returns false when not connected or when RebootHD1 does not return 1, leaving the
        /// connection state as it was.
        /// </summary>
        public async Task<bool> RedemarrerMachineAsync()
        {
            if (!_estConnecte) return false;
            return await Task.Run(() =>
            {
                int res = _hd1Api.RebootHD1(ref _client, _deviceID);
                // After a successful reboot the socket is closed and the manager is marked as
                // disconnected; a fresh client is ready for the next ConnecterAsync.
                if (res == 1)
                {
                    // Unlike Deconnecter, this keeps _deviceID; ConnecterAsync sets it again
                    // through Init_HD1.
                    _estConnecte = false;
                    _client.Close();
                    _client = new TcpClient();
                    return true;
                }
                return false;
            });
        }
    }
}
