/*
 * Controls a banding machine through its built-in web page by keeping one headless Chrome session
 * open on that page and reading or clicking its elements, while the artwork itself goes to the
 * Windows print queue named after the machine. A quick TCP probe runs before TestConnectionAsync
 * and ConnecterAsync start any browser. GetDriver opens the session on first use, and
 * ObtenirStatutActuelAsync and ExecuterCommandeBoutonAsync then reuse it. ConnecterAsync sets the
 * connected flag only when the page's serial matches an authorised hash; status polling and
 * printing do nothing until then. Failures during the test, the connection or a status read close
 * the session through Deconnecter, so the next call starts a fresh browser.
 */
using ElvoLio.UI.Pages;
using ElvoLio.Settings;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Printing;
using System.Windows.Controls;
using System.Net.Sockets;

namespace ElvoLio.Controleur.Machines
{
    public class TTOSeleniumManager : IMachineManager
    {
        /// <summary>
        /// Single browser session shared by every method; null means none is open, and GetDriver
        /// recreates it when needed.
        /// </summary>
        private ChromeDriver? _driver;
        private bool _estConnecte = false;
        /// <summary>
        /// Keeps ConnecterAsync and ObtenirStatutActuelAsync from overlapping. It is a plain bool
        /// set before the awaited work and cleared in their finally blocks.
        /// </summary>
        private bool _requeteEnCours = false;

        public string NomMachine { get; }
        public string IdUnique { get; }
        public string TypeMachine => "TTO-53i (Banderolage)";
        public string AdresseOuPort => Parametres.AdresseIp;
        /// <summary>
        /// Label the UI shows next. ObtenirStatutActuelAsync switches it between CORRIGER, READY
        /// and MANUEL, and ExecuterCommandeBoutonAsync accepts those same strings as actions.
        /// </summary>
        public string EtatBoutonRecommande { get; private set; } = "CONNEXION";
        public string IconeUnicode => "\uE815";
        public string? NumeroSerieMateriel { get; private set; } = null;
        public ParametresConnexion Parametres { get; set; }

        /// <summary>
        /// With the empty-string defaults the stored serial is "" rather than null, and the licence
        /// check skips an empty IdUnique.
        /// </summary>
        public TTOSeleniumManager(string nomMachine, ParametresConnexion parametres, string numeroSerie = "", string idUnique = "")
        {
            NomMachine = nomMachine;
            Parametres = parametres;
            NumeroSerieMateriel = numeroSerie;
            IdUnique = idUnique;
        }

        /// <summary>
        /// Starts headless Chrome once, loads P2.1.html at the machine address and waits a fixed
        /// second. An existing session is returned without reloading. If startup or navigation
        /// throws, Deconnecter quits any half-open browser and null is returned, which callers
        /// treat as unreachable.
        /// </summary>
        private ChromeDriver? GetDriver()
        {
            if (_driver == null)
            {
                try
                {
                    var options = new ChromeOptions();
                    options.AddArgument("--headless");
                    options.AddArgument("--disable-gpu");
                    options.AddArgument("--no-sandbox");
                    var service = ChromeDriverService.CreateDefaultService();
                    service.HideCommandPromptWindow = true;

                    _driver = new ChromeDriver(service, options);
                    _driver.Navigate().GoToUrl($"http://{Parametres.AdresseIp}/P2.1.html");
                    // Blocks the thread, which is why every caller runs GetDriver inside Task.Run.
                    System.Threading.Thread.Sleep(1000);
                }
                catch
                {
                    Deconnecter();
                }
            }
            return _driver;
        }
        /// <summary>
        /// Checks reachability and reads the serial, but neither checks the licence nor sets the
        /// connected flag; a page without serial text closes the browser.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            // The cheap probe comes first, so an offline machine costs about one second instead of
            // a browser start.
            if (!await FastPingMachineAsync()) return false;
            return await Task.Run(() =>
            {
                var d = GetDriver();
                if (d == null) return false;

                try
                {
                    // FindElement throws when the id is absent; the empty catch swallows that and
                    // the browser is then closed.
                    var serialElement = d.FindElement(By.Id("Serial_Num_00"));
                    if (serialElement != null && !string.IsNullOrEmpty(serialElement.Text))
                    {
                        NumeroSerieMateriel = serialElement.Text.Trim();
                        return true;
                    }
                }
                catch { }

                Deconnecter();
                return false;
            });
        }

        /// <summary>
        /// When already connected, or while another request runs, this returns the current flag
        /// unchanged, so a call made during a running request returns false.
        /// </summary>
        public async Task<bool> ConnecterAsync()
        {
            if (_estConnecte || _requeteEnCours) return _estConnecte;

            _requeteEnCours = true;
            try
            {
                if (!await FastPingMachineAsync()) return false;

                return await Task.Run(() =>
                {
                    var d = GetDriver();
                    if (d == null) return false;

                    try
                    {
                        var serialElement = d.FindElement(By.Id("Serial_Num_00"));
                        // A serial that is empty after Trim skips the licence check and falls
                        // through to Deconnecter.
                        string sn = serialElement?.Text?.Trim() ?? "";

                        if (!string.IsNullOrEmpty(sn))
                        {
                            var prmCreationClee = new GenerationCodeUnique();
                            // Uses the hardware id held by the activation window when it is set;
                            // otherwise one is computed here.
                            string pcHardwareId = !string.IsNullOrEmpty(W_ActiverLicence.ActiveHardwareId)
                                                  ? W_ActiverLicence.ActiveHardwareId
                                                  : prmCreationClee.ObtenirSecureHardwareID();
                            // Second candidate id, built from the local address and formatted to
                            // length 20. Both hashes are tried, so either id form is accepted.
                            string localHardwareId = prmCreationClee.FormatHardwareIDBase32(prmCreationClee.GenerationAdressePC(), 20);
                            string hashPC = prmCreationClee.ComputeSha256Hash($"{pcHardwareId}|{NomMachine}|{sn}");
                            string hashBrut = prmCreationClee.ComputeSha256Hash($"{localHardwareId}|{NomMachine}|{sn}");

                            // The key is a SHA-256 of "PC id|printer name|serial", with the PC id
                            // taken from the licence hardware id or from the local address id, or
                            // the stored unique id; renaming the machine or changing the PC
                            // invalidates the hashes.
                            if (W_ActiverLicence.ImprimantesAutorisees.Contains(hashPC) ||
                                W_ActiverLicence.ImprimantesAutorisees.Contains(hashBrut) ||
                                (!string.IsNullOrEmpty(IdUnique) && W_ActiverLicence.ImprimantesAutorisees.Contains(IdUnique)))
                            {
                                NumeroSerieMateriel = sn;
                                _estConnecte = true;
                                // Marks the shared settings as initialised for anything else
                                // holding the same ParametresConnexion object.
                                Parametres.EstInitialise = true;
                                return true;
                            }
                        }
                    }
                    catch { }

                    Deconnecter();
                    return false;
                });
            }
            finally
            {
                // Runs on every exit path, including the early false from the ping.
                _requeteEnCours = false;
            }
        }

        /// <summary>
        /// Polls the page already open without reloading it. When not connected, or while another
        /// request runs, it returns a disconnected status and leaves the page untouched.
        /// </summary>
        public async Task<MachineStatut> ObtenirStatutActuelAsync()
        {
            var statut = new MachineStatut { EstConnecte = false };
            if (!_estConnecte || _requeteEnCours) return statut;

            _requeteEnCours = true;
            try
            {
                return await Task.Run(() =>
                {
                    // Only reuses the existing session and never starts a browser here, so a null
                    // driver means the connection is gone.
                    var d = _driver;
                    if (d == null)
                    {
                        _estConnecte = false;
                        return statut;
                    }

                    try
                    {
                        // Lecture universelle du texte des divs d'erreur
                        string errServer = GetSafeText(d, By.Id("Server_ErrorDescription"));
                        string errManu = GetSafeText(d, By.Id("ErrorDescription"));
                        string warnManu = GetSafeText(d, By.Id("WarningDescription"));

                        // Server error, then error text, then warning: only the first non-empty
                        // one is reported. With both an error and a warning present, the message
                        // is the error text alone.
                        bool isError = false;

                        if (!string.IsNullOrEmpty(errServer))
                        {
                            statut.MessageErreur = "Erreur Serveur : " + errServer;
                            isError = true;
                        }
                        else if (!string.IsNullOrEmpty(errManu))
                        {
                            statut.MessageErreur = errManu;
                            isError = true;
                        }
                        else if (!string.IsNullOrEmpty(warnManu))
                        {
                            statut.MessageErreur = "Avertissement : " + warnManu;
                            isError = true;
                        }

                        // Scruter le bouton d'état actuel pour mettre à jour le bouton recommandé
                        var linksReady = d.FindElements(By.XPath("//a[@onclick=\"request_json('P2.1.json', 'man')\"]"));

                        // Any reported message, a warning included, makes CORRIGER the
                        // recommendation. Otherwise READY is recommended when the page offers the
                        // link that sends 'man', and MANUEL when it does not.
                        if (isError)
                        {
                            this.EtatBoutonRecommande = "CORRIGER";
                        }
                        else if (linksReady.Count > 0)
                        {
                            this.EtatBoutonRecommande = "READY";
                        }
                        else
                        {
                            this.EtatBoutonRecommande = "MANUEL";
                        }

                        statut.EstConnecte = true;
                    }
                    catch
                    {
                        // GetSafeText swallows its own errors, so this is reached through
                        // FindElements. It marks the status lost and closes the browser.
                        _estConnecte = false;
                        statut.EstConnecte = false;
                        statut.MessageErreur = "Perte de connexion avec l'interface web.";
                        Deconnecter();
                    }
                    return statut;
                });
            }
            finally
            {
                _requeteEnCours = false;
            }
        }

        /// <summary>
        /// TCP reachability probe capped at one second. It uses PortCom when it parses as an
        /// integer and port 80 otherwise, so a PortCom of "COM3" probes port 80. Timeouts, refusals
        /// and bad addresses all return false.
        /// </summary>
        private async Task<bool> FastPingMachineAsync()
        {
            try
            {
                using var client = new TcpClient();
                int port = int.TryParse(Parametres.PortCom, out int p) ? p : 80;
                var connectTask = client.ConnectAsync(Parametres.AdresseIp, port);
                // WhenAny only races the two tasks; Connected is checked as well because a connect
                // that failed fast also wins the race.
                if (await Task.WhenAny(connectTask, Task.Delay(1000)) == connectTask && client.Connected)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Does nothing without an open session and ignores unknown actions. Errors, such as a
        /// missing link, are swallowed and leave the session open.
        /// </summary>
        public async Task ExecuterCommandeBoutonAsync(string action)
        {
            var d = _driver;
            if (d == null) return;

            await Task.Run(() =>
            {
                try
                {
                    if (action == "MANUEL")
                    {
                        // C'est au tour de l'application de passer en READY
                        var btn = d.FindElement(By.XPath("//a[@onclick=\"request_json('P2.1.json', 'ready')\"]"));
                        btn?.Click();
                    }
                    else if (action == "READY")
                    {
                        // C'est au tour de l'application de passer en MANUEL
                        var btn = d.FindElement(By.XPath("//a[@onclick=\"request_json('P2.1.json', 'man')\"]"));
                        btn?.Click();
                    }
                    else if (action == "CORRIGER")
                    {
                        // Appel direct du script pour ouvrir la page d'erreur
                        d.ExecuteScript("request_json('/error_banner.json', 'error');");
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Clears the flag first, so status polls stop even if quitting the browser throws. Once
        /// the driver is null, repeated calls only reset the flag.
        /// </summary>
        public void Deconnecter()
        {
            _estConnecte = false;
            try
            {
                if (_driver != null)
                {
                    _driver.Quit();
                    _driver.Dispose();
                    _driver = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing element yields "" instead of an exception, so an absent error div reads as no
        /// error.
        /// </summary>
        private string GetSafeText(ChromeDriver d, By by)
        {
            try { return d.FindElement(by)?.Text?.Trim() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Requires a prior successful ConnecterAsync. Each image is rendered on the UI thread
        /// through Dispatcher.Invoke and sent as its own job to the queue named NomMachine on the
        /// local print server. Returns true once every image has been sent and false if any step
        /// throws; jobs sent before the failure stay sent.
        /// </summary>
        public async Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int copies = 1)
        {
            if (!_estConnecte) return false;

            return await Task.Run(() =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PrintDialog pd = new PrintDialog();
                        // The local print server must have a queue named exactly NomMachine;
                        // otherwise this throws and the call returns false.
                        pd.PrintQueue = new PrintQueue(new PrintServer(), this.NomMachine);

                        foreach (var imgBytes in imagesBytes)
                        {
                            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            using (MemoryStream ms = new MemoryStream(imgBytes))
                            {
                                bitmap.BeginInit();
                                // OnLoad decodes the image at once, so the stream can be disposed
                                // right after EndInit.
                                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                bitmap.StreamSource = ms;
                                bitmap.EndInit();
                            }

                            var imageCtrl = new Image
                            {
                                Source = bitmap,
                                Stretch = System.Windows.Media.Stretch.None
                            };

                            // Measure and Arrange give the control a layout at the bitmap's pixel
                            // size; without them PrintVisual has no laid-out size to draw.
                            imageCtrl.Measure(new System.Windows.Size(bitmap.PixelWidth, bitmap.PixelHeight));
                            imageCtrl.Arrange(new System.Windows.Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));

                            // Envoi du fichier raster vers le pilote de la machine
                            pd.PrintVisual(imageCtrl, "ElvoLio Banderolage - " + this.NomMachine);
                        }
                    });
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Raw commands always report false; the other three report success at once without
        /// contacting the machine.
        /// </summary>
        public Task<bool> DemarrerImpressionRawAsync(string commandesBrutes) => Task.FromResult(false);
        public Task<bool> AttendreActionPhysiqueAsync(bool estVariable) => Task.FromResult(true);
        public async Task<bool> RedemarrerMachineAsync() => await Task.FromResult(true);
        public Task<bool> ArreterImpressionAsync() => Task.FromResult(true);
    }
}
