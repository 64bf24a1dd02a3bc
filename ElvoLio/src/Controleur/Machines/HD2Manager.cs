/*
 * Drives a networked industrial inkjet printer through the CommHD2.HD2 API behind the
 * IMachineManager interface. A connection is kept only when the printer's serial number, combined
 * with this PC's identity and the machine name, hashes to an entry in the licence's list of
 * authorised printers. Status polling is throttled and falls back to a cached MachineStatut while
 * another request or a print job is running. The _requeteEnCours and _impressionEnCours flags keep
 * status reads from running at the same time as a print. Printing works in one of two ways: each
 * image is pushed into the dynamic source of a preconfigured message, or each image is uploaded as
 * a static BMP message and started. Both paths check for a cartridge, and both stop when
 * ArreterImpressionAsync sets the cancellation flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ElvoLio.Controleur.Indispensable;


namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Each instance owns one API object and one connection flag, so all its methods share a single
    /// device session.
    /// </summary>
    public class HD2Manager : IMachineManager
    {
        public string IdUnique { get; }

        public string NomMachine { get; }
        public string TypeMachine => "Jet d'encre industriel";
        /// <summary>
        /// An empty value, including when Parametres is null, makes TestConnectionAsync and
        /// ConnecterAsync return false at once. So a non-empty address also means Parametres is
        /// set.
        /// </summary>
        public string AdresseOuPort => Parametres == null ? "" : Parametres.AdresseIp;
        public string IconeUnicode => "\uE798";
        public Settings.ParametresConnexion Parametres { get; set; }
        private ElvoLio.Controleur.Indispensable.LanguageManager _lang = new ElvoLio.Controleur.Indispensable.LanguageManager();

        /// <summary>
        /// Overwritten with the trimmed fourth system-parameter string after a successful test, or
        /// after a licensed connection when that string is not empty.
        /// </summary>
        public string NumeroSerieMateriel { get; private set; } = "";

        /// <summary>
        /// Shared by every method. Calling Deconnecter on it ends the session for all callers of
        /// this instance.
        /// </summary>
        private CommHD2.HD2 _hd2Api = new CommHD2.HD2();
        private bool _estConnecte = false;
        /// <summary>
        /// Set by ArreterImpressionAsync and cleared at the start of each print run. The print
        /// loops, AttendreActionPhysiqueAsync and VerifierCartoucheAsync check it and return false.
        /// </summary>
        private bool _annulationDemandee;
        /// <summary>
        /// Returned instead of querying the device when a poll is throttled or the API is busy.
        /// Successful reads update its fields in place.
        /// </summary>
        private MachineStatut _dernierStatutConnu = new MachineStatut { EstConnecte = false, BatteryState = 0 };

        /// <summary>
        /// Set only after a successful machine-state read. ArreterImpressionAsync resets it to
        /// MinValue so the next poll queries the device at once.
        /// </summary>
        private DateTime _derniereRequeteStatut = DateTime.MinValue;
        private DateTime _derniereTentativeConnexion = DateTime.MinValue;
        private readonly int _delaiStatutSec = 8; 
        /// <summary>
        /// For example, an attempt made 3 s after the previous one returns false without contacting
        /// the printer.
        /// </summary>
        private readonly int _delaiConnexionSec = 5; 

        /// <summary>
        /// Set during connection and status requests. DemarrerImpressionAsync waits for it to clear
        /// before using the API.
        /// </summary>
        private bool _requeteEnCours = false;
        private bool _impressionEnCours = false;
        /// <summary>
        /// Reset by any successful status read. The fourth failure in a row marks the printer as
        /// disconnected.
        /// </summary>
        private int _echecsReseauConsecutifs = 0;

        public HD2Manager(string nomMachine, Settings.ParametresConnexion parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine; Parametres = parametres; NumeroSerieMateriel = numeroSerie; IdUnique = idUnique;
        }

        /// <summary>
        /// Probes the printer without keeping the session open: it connects, reads the serial, then
        /// disconnects. There is no licence check and _estConnecte is left unchanged. If already
        /// connected, it returns true without contacting the device.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            if (string.IsNullOrEmpty(AdresseOuPort)) return false;
            if (_estConnecte) return true;
            return await Task.Run(() =>
            {
                if (_hd2Api.Connecter(AdresseOuPort, 9944))
                {
                    string s1 = "", s2 = "", s3 = "", s4 = "";
                    // A failed parameter read still counts as a successful test. Only the fourth
                    // output string is used.
                    if (_hd2Api.ObtenirParametresSysteme(ref s1, ref s2, ref s3, ref s4)) { if (!string.IsNullOrEmpty(s4)) { NumeroSerieMateriel = s4.Trim(); } }
                    _hd2Api.Deconnecter();
                    return true;
                }
                return false;
            });
        }

		/// <summary>
		/// Returns false, rather than waiting, while another request is running or within 5 s of
		/// the last attempt, so the caller must retry later. The attempt time is recorded before
		/// connecting, so failed attempts also start that delay.
		/// </summary>
		public async Task<bool> ConnecterAsync()
		{
			if (string.IsNullOrEmpty(AdresseOuPort)) return false;
			if (_estConnecte) return true;
			if (_requeteEnCours) return false;

			// Après une tentative récente, on attend quelques secondes avant de réessayer
			if ((DateTime.Now - _derniereTentativeConnexion).TotalSeconds < _delaiConnexionSec) return false;

			_requeteEnCours = true;
			_derniereTentativeConnexion = DateTime.Now;
			try
			{
				return await Task.Run(() =>
				{
					if (_hd2Api.Connecter(AdresseOuPort, 9944))
					{
						string s1 = "", s2 = "", s3 = "", s4 = "";
						if (_hd2Api.ObtenirParametresSysteme(ref s1, ref s2, ref s3, ref s4))
						{
							string sn = s4?.Trim() ?? "";
							if (!string.IsNullOrEmpty(sn))
							{
								// hwActuel prefers the hardware ID already held by the licence
								// window and computes one only when that is empty.
								var GCU = new ElvoLio.UI.Pages.GenerationCodeUnique();
								string hwActuel = !string.IsNullOrEmpty(ElvoLio.UI.Pages.W_ActiverLicence.ActiveHardwareId) ?
												ElvoLio.UI.Pages.W_ActiverLicence.ActiveHardwareId :
												GCU.ObtenirSecureHardwareID();

								string reseauActuel = GCU.GenerationAdressePC();
								// A second identity is built from the PC's network address,
								// formatted to 20 characters.
								string hwBase32 = GCU.FormatHardwareIDBase32(reseauActuel, 20);

								// On reconstruit les signatures avec le nom de la machine
								string s1Old = GCU.ComputeSha256Hash($"{hwActuel}|{NomMachine}|{sn}");
								// Each signature is the SHA-256 of "identity|machine name|serial".
								// Renaming the machine or replacing the printer therefore produces
								// different hashes.
								string s1New = GCU.ComputeSha256Hash($"{hwBase32}|{NomMachine}|{sn}");

								// On teste si la licence autorise l'une de ces identités
								bool estAutorise = ElvoLio.UI.Pages.W_ActiverLicence.ImprimantesAutorisees.Contains(s1Old) ||
												ElvoLio.UI.Pages.W_ActiverLicence.ImprimantesAutorisees.Contains(s1New) ||
												(!string.IsNullOrEmpty(IdUnique) && ElvoLio.UI.Pages.W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique));

								// IdUnique, when set, is also accepted if it appears directly in
								// the authorised list.
								if (estAutorise)
								{
									// This is the only path that leaves the session open.
									_estConnecte = true; NumeroSerieMateriel = sn; Parametres.EstInitialise = true;
									return true;
								}
							}
						}
						// Reached when the serial is unreadable or not authorised. The session is
						// closed so an unlicensed printer is not left connected.
						_hd2Api.Deconnecter();
						return false;
					}
					return false;
				});
			}
			finally { _requeteEnCours = false; }
		}

        /// <summary>
        /// Does nothing when not connected, so it is safe to call repeatedly.
        /// </summary>
        public void Deconnecter()
        {
            if (_estConnecte)
            {
                _hd2Api.Deconnecter();
                _estConnecte = false;

            }
        }
        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            // Returns a new object rather than the cache, so a disconnected caller never sees
            // stale ink or print data.
            if (!_estConnecte) return new MachineStatut { EstConnecte = false };
            if (_requeteEnCours || _impressionEnCours) return _dernierStatutConnu;
            if ((DateTime.Now - _derniereRequeteStatut).TotalSeconds < _delaiStatutSec) return _dernierStatutConnu;
            _requeteEnCours = true;
            try
            {
                return await Task.Run(() =>
                {
                    bool bImpr = false; string messageActuel = "", statutReseau = "", statutEncodeur = ""; int compteurImpressions = 0, nombreTetes = 0;
                    if (_hd2Api.ObtenirEtatMachine(ref bImpr, ref messageActuel, ref compteurImpressions, ref statutReseau, ref statutEncodeur, ref nombreTetes))
                    {
                        _echecsReseauConsecutifs = 0;
                       
                        // A network status containing "erreur", in any case, marks the printer
                        // disconnected. The API session itself is not closed here.
                        if (statutReseau.Contains("erreur", StringComparison.OrdinalIgnoreCase))
                        {                         
                            _estConnecte = false;
                            _dernierStatutConnu.EstConnecte = false; 
                            return _dernierStatutConnu;
                        }
                        // MessageErreur is cleared on every successful read, so an ink alert
                        // disappears once the cartridge is back.
                        _dernierStatutConnu.EstConnecte = true; 
                        _dernierStatutConnu.EstEnImpression = bImpr; 
                        _dernierStatutConnu.MessageErreur = "";
                        string statutTete = "", typeEncre = "", capaciteEncre = "", volumeUtilise = ""; double temperature = 0;
                        // Only head 0 is read. If this read fails, NiveauEncre keeps its previous
                        // value.
                        if (_hd2Api.ObtenirInfoTete(0, ref statutTete, ref typeEncre, ref capaciteEncre, ref volumeUtilise, ref temperature))
                        {
                            // An ink capacity of zero or unparsable is treated as an empty or
                            // missing cartridge rather than dividing by it.
                            if (double.TryParse(capaciteEncre, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double capacite) && capacite > 0.0)
                            {
                                // A failed parse leaves volumeConsomme at 0, so the level reads 100.
                                // Example: capaciteEncre "500", volumeUtilise "125" gives 100 - 25 = 75.
                                double.TryParse(volumeUtilise, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double volumeConsomme);
                                _dernierStatutConnu.NiveauEncre = 100.0 - Math.Round((volumeConsomme / capacite) * 100.0, 2);
                            }
                            else
                            {
                                _dernierStatutConnu.MessageErreur = "Erreur : Encre vide / Cartouche manquante.";
                            }
                        }
                        // Failed reads do not update this time, so the next poll retries
                        // immediately instead of waiting 8 s.
                        _derniereRequeteStatut = DateTime.Now;
                    }
                    else
                    {
                        _echecsReseauConsecutifs++;
                        // Failures 1 to 3 keep the printer marked as connected, and the fourth
                        // marks it disconnected. The API session is not closed.
                        if (_echecsReseauConsecutifs > 3) { _estConnecte = false; _dernierStatutConnu.EstConnecte = false; }
                    }
                    return _dernierStatutConnu;
                });
            }
            finally { _requeteEnCours = false; }
        }

        /// <summary>
        /// Loops until the head reports a positive ink capacity, re-reading every 1.5 s. Returns
        /// false on cancellation or after six failed reads in a row; a read with no cartridge does
        /// not count as a failure, so it waits indefinitely for the operator.
        /// </summary>
        private async Task<bool> VerifierCartoucheAsync(int pourcentageReel, string titrePopup)
        {
            // Remembers that the empty-cartridge alert was shown, so that on recovery the popup
            // switches back to the printing text.
            bool alerteAffichee = false;
            int echecsLecture = 0;
            while (true)
            {
                if (_annulationDemandee) return false;

                string statutTete = "", typeEncre = "", capaciteEncre = "", volumeUtilise = ""; double temperature = 0;
                if (_hd2Api.ObtenirInfoTete(0, ref statutTete, ref typeEncre, ref capaciteEncre, ref volumeUtilise, ref temperature))
                {
                    echecsLecture = 0;
                    double.TryParse(capaciteEncre, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double capacite);
                    // A capacity that cannot be parsed becomes 0 and is handled like a missing
                    // cartridge.
                    if (capacite > 0)
                    {
                        if (alerteAffichee)
                        {
                            string txtChargement = _lang.GetFromPage("Message_Info_Main", "22") ?? "Impression en cours...";
                            // The UI update is queued and not awaited, so the check returns
                            // without waiting for the dispatcher.
                            Application.Current.Dispatcher.InvokeAsync(() => ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, txtChargement, "", false));
                        }
                        return true;
                    }
                    // The alert is queued again on every 1.5 s cycle for as long as the capacity
                    // stays at zero.
                    alerteAffichee = true;
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        string msgLow = _lang.GetFromPage("Message_Info_HD1", "13");
                        ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, msgLow, "", true);
                    });
                }
                else
                {
                    echecsLecture++;
                    // The sixth unreadable response in a row ends the check with false.
                    if (echecsLecture > 5) return false;
                }
                await Task.Delay(1500);
            }
        }

        /// <summary>
        /// Returns false when not connected or when there are no images. Configuration and device
        /// errors are thrown as Exception and reach the caller.
        /// </summary>
        public async Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int copies = 1)
        {
            if (!_estConnecte || imagesBytes == null || imagesBytes.Count == 0) return false;

            // Set before the wait below so that no new status request starts while printing is
            // pending.
            _impressionEnCours = true;
            try
            {
            while (_requeteEnCours) await Task.Delay(50);
            return await Task.Run(async () =>
            {
                // A stop requested before this point does not affect this run.
                _annulationDemandee = false;

                string titrePopup = _lang.GetFromPage("Message_Info_Main", "22") ?? "Impression en cours...";
                string msgArret = _lang.GetFromPage("Message_Info_PHD", "8") ?? "Arrêt de l'impression...";

                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, 76, msgArret, "", false);
                });
                // Any running print is stopped first, shown in the popup at progress 76.
                _hd2Api.ArreterImpression();
                await Task.Delay(50);

                string msgVerif = _lang.GetFromPage("Message_Info_PHD", "10") ?? "Vérification de l'encre...";
                Application.Current.Dispatcher.InvokeAsync(() => ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, 78, msgVerif, "", false));
                string msgEnvoi = _lang.GetFromPage("Message_Info_PHD", "9") ?? "Envoi de l'image vers le HD-2+...";

                if (modeSerie)
                {
                    // Both the msg_defaut and img_defaut settings must be filled in. Otherwise the
                    // method throws before anything is sent.
                    string msgDef = Parametres.Reglages.ContainsKey("msg_defaut") ? Parametres.Reglages["msg_defaut"] : "";
                    string imgSerie = Parametres.Reglages.ContainsKey("img_defaut") ? Parametres.Reglages["img_defaut"] : "";

                    if (string.IsNullOrEmpty(msgDef) || string.IsNullOrEmpty(imgSerie))
                    {
                        throw new Exception("Veuillez renseigner le 'Message à utiliser' et l''Image dynamique' dans les paramètres de la machine.");
                    }

                    // The stored message is started once. Each image then replaces the content of
                    // its dynamic image source.
                    if (!_hd2Api.DemarrerImpression(msgDef))
                        throw new Exception($"Impossible de charger le message '{msgDef}'.");

                    for (int i = 0; i < imagesBytes.Count; i++)
                    {
                        if (_annulationDemandee) return false;
                        try
                        {
                            byte[] brut = imagesBytes[i];
                            // Maps the image index onto 80 to 97. For example, with 4 images, i =
                            // 2 gives 80 + (int)(0.5 × 18) = 89, and i = 3 gives 80 + (int)13.5 =
                            // 93.
                            int pourcentageReel = 80 + (int)(((double)i / imagesBytes.Count) * 18);
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, msgEnvoi, "", false);
                            });

                            // The file name depends only on the index, so each run overwrites the
                            // files left by the previous run.
                            string tempPath = Path.Combine(Path.GetTempPath(), $"hd2_temp_dyn_{i}.bmp"); File.WriteAllBytes(tempPath, brut);

                            if (!_hd2Api.EnvoyerImageDynamique(imgSerie, tempPath, 1))
                                throw new Exception($"La machine a refusé l'image pour la source dynamique '{imgSerie}'.");

                            await Task.Delay(100);

                            // No wait follows the last image, so the method reports success once
                            // that image is sent, not once it is printed.
                            if (i < imagesBytes.Count - 1)
                            {
                                string msgAttente = _lang.GetFromPage("Message_Info_PHD", "11") ?? "En attente du marquage...";
                                Application.Current.Dispatcher.InvokeAsync(() => ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, msgAttente, "", false));

                                // The next image is sent only after the print counter advances,
                                // which means one mark has been printed, and after a cartridge is
                                // confirmed.
                                if (!await AttendreActionPhysiqueAsync(true)) return false;

                                if (!await VerifierCartoucheAsync(pourcentageReel, titrePopup)) return false;
                            }
                        }
                        catch (Exception ex) { Trace.WriteLine($"[HD2] Erreur dynamique : {ex.Message}"); throw new Exception(ex.Message); }

                    }
                }
                else
                {
                    for (int i = 0; i < imagesBytes.Count; i++)
                    {
                        if (_annulationDemandee) return false;
                        try
                        {
                            int pourcentageReel = 80 + (int)(((double)i / imagesBytes.Count) * 18);
                            Application.Current.Dispatcher.InvokeAsync(() => ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, pourcentageReel, msgEnvoi, "", false));

                            byte[] brut = imagesBytes[i];
                            // In static mode, any running print is stopped again before each
                            // image.
                            _hd2Api.ArreterImpression();
                            await Task.Delay(100);

                            string tempPath = Path.Combine(Path.GetTempPath(), $"hd2_temp_stat_{i}.bmp"); File.WriteAllBytes(tempPath, brut);

                            int w = 0, h = 0;
                            // The bitmap is loaded only to read its width and height for the
                            // message layout.
                            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(tempPath)) { w = bmp.Width; h = bmp.Height; }

                            if (!_hd2Api.EnvoiImageBMP(AdresseOuPort, "ElvoLio", ref brut)) throw new Exception("Erreur lors de l'envoi de l'image BMP vers la HD-2+.");

                            // The message is created under the name "Elvolio", the same name used
                            // by DemarrerImpression below, and refers to the image uploaded as
                            // "ElvoLio".
                            _hd2Api.CreerMessageAvecImage("Elvolio", "ElvoLio", w, h, 0, 0); _hd2Api.RefreshIHM();

                            // A fixed 4 s pause follows message creation, before the cartridge
                            // check and the start.
                            await Task.Delay(4000);

                            if (i == imagesBytes.Count - 1)
                            {
                                string msgStart = _lang.GetFromPage("Message_Info_PHD", "7") ?? "Début de l'impression...";
                                Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, 98, msgStart, "", false);
                                });
                            }

                            // The cartridge is checked before every static image. The popup shows
                            // 98 while waiting.
                            if (!await VerifierCartoucheAsync(98, titrePopup))
                            {
                                return false;
                            }

                            if (!_hd2Api.DemarrerImpression("Elvolio")) throw new Exception("La machine a refusé de démarrer l'impression statique.");
                            // Each start replaces the previous static message. A 1 s pause
                            // separates consecutive images.
                            if (i < imagesBytes.Count - 1)
                            {
                                await Task.Delay(1000);
                            }
                        }
                        catch (Exception ex) 
                        { 
                            // The error is logged to Trace and rethrown as a plain Exception
                            // carrying only the message. The original type and stack trace are not
                            // passed on.
                            Trace.WriteLine($"[HD2] Erreur d'envoi statique : {ex.Message}"); 
                            throw new Exception(ex.Message); 
                        }
                    }
                }
                

                // The final progress value of 99 is queued, then the run reports success.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    string msgSuccess = _lang.GetFromPage("Message_Info_PHD", "5") ?? "Impression démarrée avec succès !";
                    ElvoLio.UI.Pages.W_MessageBox.MettreAJourChargement(titrePopup, 99, msgSuccess, "", false);
                });
                return true;
            });
            }
            finally { _impressionEnCours = false; }
        }

        /// <summary>
        /// Returns true at once when estVariable is false or the printer is not connected.
        /// Otherwise it reads a baseline print counter, then polls every 150 ms until the counter
        /// exceeds it. For example, with a baseline of 41, reads of 41, 41 and 42 return true. It
        /// returns false on cancellation, on a failed read, or on an "erreur" network status. There
        /// is no timeout, and a pool thread is blocked for the whole wait.
        /// </summary>
        public async Task<bool> AttendreActionPhysiqueAsync(bool estVariable)
        {
            return await Task.Run(() =>
            {
                if (!estVariable || !_estConnecte) return true;

                bool bImpr = false; string messageActuel = "", statutReseau = "", statutEncodeur = ""; int countOld = 0, nombreTetes = 0;
                if (!_hd2Api.ObtenirEtatMachine(ref bImpr, ref messageActuel, ref countOld, ref statutReseau, ref statutEncodeur, ref nombreTetes)) return false;

                int countCurrent;
                do
                {
                    if (_annulationDemandee) return false;
                    Thread.Sleep(150);
                    countCurrent = 0;
                    if (!_hd2Api.ObtenirEtatMachine(ref bImpr, ref messageActuel, ref countCurrent, ref statutReseau, ref statutEncodeur, ref nombreTetes)) return false;
                    if (statutReseau.Contains("erreur", StringComparison.OrdinalIgnoreCase)) return false;
                } while (countCurrent <= countOld);

                return true;
            });
        }
        public async Task<bool> ArreterImpressionAsync()
        {
            if (!_estConnecte) return false;
            // The flag is set before the device is told to stop, so the print loops and waits exit
            // even if the stop call fails.
            _annulationDemandee = true; _derniereRequeteStatut = DateTime.MinValue;
            // Returns the result reported by the API's stop call.
            return await Task.Run(() => _hd2Api.ArreterImpression());
        }


        /// <summary>
        /// Raw command printing is not supported for this machine, so this always returns false.
        /// </summary>
        public Task<bool> DemarrerImpressionRawAsync(string commandesBrutes) { return Task.FromResult(false); }
        /// <summary>
        /// Closes the session and marks the printer disconnected without sending any restart
        /// command. It always returns true when the printer was connected.
        /// </summary>
        public async Task<bool> RedemarrerMachineAsync()
        {
            if (!_estConnecte) return false;
            return await Task.Run(() => { _hd2Api.Deconnecter(); _estConnecte = false; return true; });
        }
    }
}
