/*
 * Starts the application: it keeps a single running instance, sets the language and theme, shows a
 * splash while the licence is checked, then opens the main window on a file given on the command
 * line or opens the hub. A named mutex decides which process is primary. A later process sends its
 * file path over a named pipe, and the primary's background listener opens that file on the UI
 * thread. Startup fills the static update properties, and on exit the session length is added to
 * the config and to the logged-in user before saving, unless the shutdown is silent. Exceptions
 * from three unhandled sources are appended to a crash log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Pages;

namespace ElvoLio
{
    public partial class App : Application
    {
        /// <summary>
        /// Name of the system-wide mutex. A process that cannot create it new treats itself as a
        /// secondary instance.
        /// </summary>
        private const string MutexName = "ElvoLio";
        /// <summary>
        /// False after the mutex constructor means another process already owns the mutex.
        /// </summary>
        private bool _createdNew;
        /// <summary>
        /// Kept in a field so the owned mutex stays referenced as long as this App object lives.
        /// </summary>
        private Mutex _mutex;
         
        /// <summary>
        /// Set only by the primary instance after the mutex check. OnExit subtracts it from
        /// DateTime.Now to get the session length.
        /// </summary>
        public static DateTime SessionStartTime;

        /// <summary>
        /// When true, OnExit skips machine disconnection, statistics and saving. It is set for the
        /// setup-running exit and the second-instance exit.
        /// </summary>
        private bool _isSilentShutdown = false;

        private readonly Gestion_Des_Logs logs = new Gestion_Des_Logs();

        /// <summary>
        /// OuvertureDeLappAsync sets these three only when the check reports an update with a
        /// non-empty URL. Otherwise they keep these defaults.
        /// </summary>
        public static bool UpdateAvailable { get; set; } = false;
        public static string UpdateVersion { get; set; } = "";
        public static string UpdateUrl { get; set; } = "";

        public App()
        {
            // Registered in the constructor, before OnStartup runs, so failures during startup
            // also reach LogException.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // /POSTINSTALL marks a launch made by the installer. Such a launch goes ahead even
            // while the setup mutex still exists.
            bool isPostinstall = Environment.GetCommandLineArgs().Any(a => a.Equals("/POSTINSTALL", StringComparison.OrdinalIgnoreCase));

            // If the setup program's mutex exists, the app quits silently. The opened handle is
            // disposed and nothing is saved.
            if (!isPostinstall && Mutex.TryOpenExisting("ElvoLioSetupMutex", out var _setupM))
            {
                _isSilentShutdown = true;
                _setupM.Dispose();
                Application.Current.Shutdown();
                return;
            }

            // Must come before the language block, which reads and writes AppConfig.Current.
            AppConfig.Initialize();

            // The language is chosen only on first run. The OS code is mapped to the app's own
            // codes, for example "ja" becomes "jp". Any code outside the supported list, or whose
            // Langues/<code>.lang file is not shipped, falls back to "en".
            if (string.IsNullOrEmpty(AppConfig.Current.Interface.choixLangue))
            {
                // For example, a French system gives "fr". That code is in the list and is kept if
                // Langues/fr.lang exists next to the executable.
                string detected = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                string mapped = detected switch
                {
                    "zh" => "cn",
                    "ja" => "jp",
                    "ko" => "kr",
                    "vi" => "vn",
                    "hi" => "in",
                    _ => detected
                };
                var supported = new System.Collections.Generic.List<string> { "fr", "en", "cn", "de", "es", "it", "nl", "pl", "pt", "ar", "tr", "ru", "jp", "vn", "kr", "th", "in" };
                bool fichierLivre = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Langues", mapped + ".lang"));
                AppConfig.Current.Interface.choixLangue = supported.Contains(mapped) && fichierLivre ? mapped : "en";
                AppConfig.Save();
            }

            // The null-conditional chain falls back to "en" if the config or its Interface section
            // is missing.
            LanguageManager.Instance.Load(AppConfig.Current?.Interface?.choixLangue ?? "en");

            ThemeManager.AppliquerTheme(AppConfig.Current?.Interface?.ThemeActuel ?? "");

            // The splash appears before the mutex check, so a secondary instance also shows it
            // briefly before shutting down.
            W_Initialisation splashScreen = new W_Initialisation();
            splashScreen.Show();

            // initiallyOwned is true, so the process that creates the mutex also owns it.
            _mutex = new Mutex(true, MutexName, out _createdNew);

            // Une seconde instance confie son fichier à la première par le canal nommé, puis
            // s'arrête sans rien enregistrer.
            if (!_createdNew)
            {
                EnvoyerFichierAInstanceOuverte();
                _isSilentShutdown = true;
                Shutdown();
                return;
            }

            SessionStartTime = DateTime.Now;
            // The pipe listener starts only in the primary instance, after the session start time
            // is recorded.
            DemarrerServeurEcouteIPC();

            try
            {
                // Removes leftover ElvoLio_Update_*.exe files from the temp folder before any
                // window opens.
                NettoyerFichiersTemporairesMaj();
                base.OnStartup(e);

                // The stored path of the opened file is cleared on each primary start.
                AppConfig.Current.Ouvert.UrlFihcierOuvert = "";
                AppConfig.Save();

                // Forces software rendering for every window in the process.
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

                // Awaited inside the try, so an exception while checking the licence or opening
                // windows is logged and ends the app.
                await OuvertureDeLappAsync(splashScreen);
            }
            catch (Exception ex)
            {
                LogException(ex, "Erreur critique au démarrage");
                Shutdown();
            }
        }

        /// <summary>
        /// Serves one client per loop pass: a new server stream waits, reads until the client
        /// closes, then is disposed. A file is opened only if it exists, the licence is not expired
        /// and a licence id is set. If neither a main window nor a hub is open, the path is
        /// dropped.
        /// </summary>
        private void DemarrerServeurEcouteIPC()
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        using var pipeServer = new NamedPipeServerStream("ElvoLioPipe", PipeDirection.In);
                        await pipeServer.WaitForConnectionAsync();

                        using var sr = new StreamReader(pipeServer);
                        string fileToOpen = await sr.ReadToEndAsync();
                        // Trim strips the surrounding whitespace and line breaks before the
                        // existence check.
                        fileToOpen = fileToOpen.Trim();

                        if (!string.IsNullOrWhiteSpace(fileToOpen) && File.Exists(fileToOpen) && !W_ActiverLicence.EstExpire && !string.IsNullOrEmpty(W_ActiverLicence.LicenseId))
                        {
                            // Invoke runs the window work on the UI thread, because this loop runs
                            // on a thread-pool thread.
                            App.Current.Dispatcher.Invoke(() =>
                            {
                                W_Principal pMain = App.Current.Windows.OfType<W_Principal>().FirstOrDefault();
                                if (pMain != null)
                                {
                                    // A minimized main window is restored and activated before the
                                    // file is opened in it.
                                    if (pMain.WindowState == WindowState.Minimized) pMain.WindowState = WindowState.Normal;
                                    pMain.Activate();
                                    var controleur = new Ouvrir_Fichier();
                                    controleur.OuvrirFichier(fileToOpen, pMain);
                                }
                                else
                                {
                                    W_Hub_Principal pHub = App.Current.Windows.OfType<W_Hub_Principal>().FirstOrDefault();
                                    if (pHub != null)
                                    {
                                        // The hub is replaced: the new main window is shown and
                                        // becomes MainWindow before the hub is stopped and closed.
                                        W_Principal nouveauPrincipal = new W_Principal(fileToOpen);
                                        App.Current.MainWindow = nouveauPrincipal;
                                        nouveauPrincipal.Show();
                                        pHub.ArreterEtLiberer();
                                        pHub.Close();
                                    }
                                }
                            });
                        }
                    }
                    catch
                    {
                        // Any failure in connect, read or UI work waits 500 ms before the next
                        // listen, so a repeating error does not spin the loop.
                        await Task.Delay(500);
                    }
                }
            });
        }

        /// <summary>
        /// Client du canal lu par DemarrerServeurEcouteIPC : un message porte un chemin complet,
        /// terminé par la fermeture du flux.
        /// </summary>
        private static void EnvoyerFichierAInstanceOuverte()
        {
            // Takes the first argument after the executable that is not /POSTINSTALL. For example,
            // app.exe /POSTINSTALL C:\a.x gives C:\a.x.
            string filePath = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => !a.Equals("/POSTINSTALL", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(filePath)) return;

            try
            {
                using var pipeClient = new NamedPipeClientStream(".", "ElvoLioPipe", PipeDirection.Out);
                // Waits up to 3000 ms for the primary. Any failure is ignored, and the caller
                // still shuts this instance down.
                pipeClient.Connect(3000);
                using var sw = new StreamWriter(pipeClient);
                // The full path is sent because the primary's working directory may differ.
                // Disposing the writer and pipe ends the stream, which completes the server's
                // ReadToEndAsync.
                sw.Write(Path.GetFullPath(filePath));
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Silent exits skip all saving below.
            if (_isSilentShutdown)
            {
                base.OnExit(e);
                return;
            }

            // Every connected machine is disconnected before the statistics are recorded.
            foreach (var m in MachineService.MachinesConnectees)
            {
                m.Manager?.Deconnecter();
            }

            // For example, a start at 10:00 and an exit at 11:30 give 90.0 minutes in the log.
            TimeSpan sessionDuration = DateTime.Now - SessionStartTime;
            logs.getReadLog("Statistiques", $"Durée de la session : {sessionDuration.TotalMinutes:F1} minutes");

            if (AppConfig.Current?.Api != null)
            {
                AppConfig.Current.Api.tempUtilisation += sessionDuration;
            }

            if (UtilisateurManager.UtilisateurConnecte != null)
            {
                UtilisateurManager.UtilisateurConnecte.TempsUtilisation += sessionDuration;
                UtilisateurManager.SauvegarderUtilisateurs();
            }

            AppConfig.Save();

            base.OnExit(e);
        }

        /// <summary>
        /// Checks the licence, keeps the splash up for at least 1500 ms, then picks the first
        /// window. An invalid licence shows the activation window. A valid licence with an existing
        /// file opens the main window on that file. Otherwise the hub opens.
        /// </summary>
        private async Task OuvertureDeLappAsync(W_Initialisation splashScreen)
        {
            string[] args = Environment.GetCommandLineArgs();
            string filePath = args.Skip(1).FirstOrDefault(a => !a.Equals("/POSTINSTALL", StringComparison.OrdinalIgnoreCase));

            Stopwatch sw = Stopwatch.StartNew();

            W_ActiverLicence activationWindow = new W_ActiverLicence();
            bool licenceValide = activationWindow.VerifierLicenceAuDemarrage();

            long elapsed = sw.ElapsedMilliseconds;
            // For example, a 400 ms licence check waits another 1100 ms. A check of 1500 ms or
            // more adds no delay.
            if (elapsed < 1500)
            {
                await Task.Delay(1500 - (int)elapsed);
            }

            splashScreen.Close();

            if (licenceValide)
            {
                try
                {
                    // The update check receives the short key and the hardware id from the licence
                    // window's static state.
                    string currentVersion = W_ActiverLicence.ActiveHardwareId;
                    string currentKey = W_ActiverLicence.ShortKeyActive;

                    ValiderLicence check = new ValiderLicence("https://updates.example/licence/api/version/", "");
                    var (isUpdateAvailable, downloadUrl, newVersion, _) = await check.VerifierMiseAJourAsync(currentKey, currentVersion, null);

                    // If the licence is marked expired here, the activation window is checked
                    // again and shown. The method returns without reloading machines or opening
                    // the main window.
                    if (W_ActiverLicence.EstExpire)
                    {
                        activationWindow.VerifierLicenceAuDemarrage();
                        activationWindow.Show();
                        return;
                    }

                    if (isUpdateAvailable && !string.IsNullOrEmpty(downloadUrl))
                    {
                        UpdateAvailable = true;
                        UpdateVersion = newVersion;
                        UpdateUrl = downloadUrl;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure of the update check is only logged, and startup continues as
                    // offline.
                    logs.getReadLog("Avertissement", "Vérification de mise à jour ignorée (mode hors ligne) : " + ex.Message);
                }

                // Machines are reconciled with the licence before the master timer starts.
                RechargerMachines();
                MachineService.StartMasterTimer();

                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    // Users are loaded only if none are in memory yet.
                    if (UtilisateurManager.ListeUtilisateurs.Count == 0)
                    {
                        UtilisateurManager.ChargerUtilisateurs();
                    }

                    // With no logged-in user, the last user is matched by name, then the first
                    // admin is tried. The user can still stay null if neither matches.
                    if (UtilisateurManager.UtilisateurConnecte == null && UtilisateurManager.ListeUtilisateurs.Count > 0)
                    {
                        string nomDernierUser = UtilisateurManager.DernierUtilisateurConnecte;
                        if (!string.IsNullOrEmpty(nomDernierUser))
                        {
                            UtilisateurManager.UtilisateurConnecte = UtilisateurManager.ListeUtilisateurs
                                .FirstOrDefault(u => u.Nom == nomDernierUser);
                        }

                        if (UtilisateurManager.UtilisateurConnecte == null)
                        {
                            UtilisateurManager.UtilisateurConnecte = UtilisateurManager.ListeUtilisateurs
                                .FirstOrDefault(u => u.EstAdmin);
                        }
                    }

                    W_Principal pExistant = App.Current.Windows.OfType<W_Principal>().FirstOrDefault();

                    // An existing main window is reused instead of opening a second one.
                    if (pExistant != null)
                    {
                        if (pExistant.WindowState == WindowState.Minimized) pExistant.WindowState = WindowState.Normal;
                        pExistant.Activate();
                        pExistant.ExecuterOuvrirFichier(filePath);
                    }
                    else
                    {
                        W_Principal nouveauPrincipal = new W_Principal(filePath);
                        App.Current.MainWindow = nouveauPrincipal;
                        nouveauPrincipal.Show();
                    }

                    // The activation window was used only for checking. It is closed once the main
                    // window is shown.
                    activationWindow.Close();
                    logs.getReadLog("Information", "Ouverture depuis un fichier cible");
                }
                else
                {
                    W_Hub_Principal hub = new W_Hub_Principal();
                    App.Current.MainWindow = hub;

                    hub.Show();
                    activationWindow.Close();
                    logs.getReadLog("Information", "Ouverture normale via Hub");
                }
            }
            else
            {
                // With an invalid licence, the activation window is the only window shown.
                activationWindow.Show();
            }
        }

        /// <summary>
        /// Errors are ignored both per file and for the folder listing, so cleanup can never stop
        /// startup.
        /// </summary>
        private void NettoyerFichiersTemporairesMaj()
        {
            try
            {
                string tempDir = Path.GetTempPath();

                var fichiersTemp = Directory.GetFiles(tempDir, "ElvoLio_Update_*.exe");

                foreach (var fichier in fichiersTemp)
                {
                    try { File.Delete(fichier); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns patchnotes.lconfig inside the folder path returned by
        /// ProtectionLicenceAES.AssurerCreationDossierCoreSystem.
        /// </summary>
        public static string ObtenirCheminPatchNotes()
        {
            string coreSystem = ProtectionLicenceAES.AssurerCreationDossierCoreSystem();
            return Path.Combine(coreSystem, "patchnotes.lconfig");
        }

        /// <summary>
        /// Makes MachinesConnectees match the installed configs whose id the licence allows.
        /// Allowed machines that are missing are created, and every other machine is disconnected
        /// and removed. For example, with A and B installed, only A allowed, and B and C connected:
        /// A is added, and B and C are removed.
        /// </summary>
        public static void RechargerMachines()
        {
            // The active id is captured before any removal, so the selection can be restored at
            // the end.
            string idCourant = MachineService.IdMachineActive;

            // Without a valid, unexpired licence, the list is left unchanged.
            if (W_ActiverLicence.EstExpire || string.IsNullOrEmpty(W_ActiverLicence.LicenseId))
            {
                return;
            }

            var idMachinesAConserver = new System.Collections.Generic.List<string>();

            foreach (var config in AppConfig.Current.MachinesInstallees)
            {
                if (W_ActiverLicence.ImprimantesAutorisees.Contains(config.IdUnique))
                {
                    idMachinesAConserver.Add(config.IdUnique);

                    // An allowed machine that is already connected is kept as it is, not
                    // recreated.
                    if (!MachineService.MachinesConnectees.Any(m => m.IdUnique == config.IdUnique))
                    {
                        IMachineManager manager = MachineFactory.CreerMachine(
                            config.Categorie,
                            config.NomMachine,
                            config.Parametres,
                            config.NumeroSerieMateriel,
                            config.IdUnique);

                        MachineService.MachinesConnectees.Add(new MachineViewModel(manager));
                    }
                }
            }

            // The list is materialised first, so removals do not change the collection while it is
            // being enumerated.
            var aSupprimer = MachineService.MachinesConnectees
                .Where(m => !idMachinesAConserver.Contains(m.IdUnique))
                .ToList();

            foreach (var m in aSupprimer)
            {
                m.Manager?.Deconnecter();
                MachineService.MachinesConnectees.Remove(m);
            }

            W_Principal w_Principal = Application.Current.Windows.OfType<W_Principal>().FirstOrDefault();
            // Restores the selection captured earlier if a main window is open.
            w_Principal?.RestaurerSelectionMachine(idCourant);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception, "DispatcherUnhandledException");
            // Handled stays false, so the exception is only logged and default crash handling
            // still proceeds.
            e.Handled = false;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, and such objects are not logged.
            if (e.ExceptionObject is Exception ex)
                LogException(ex, "CurrentDomain_UnhandledException");
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogException(e.Exception, "TaskScheduler_UnobservedTaskException");
        }

        /// <summary>
        /// Writes a short line to the app log and a full entry to crashlog.txt in
        /// Control_Utils.logDir, creating the folder if needed. Failures are swallowed so that no
        /// exception is thrown from inside an exception handler.
        /// </summary>
        private void LogException(Exception ex, string source)
        {
            try
            {
                logs?.getReadLog("Erreur Critique", $"[{source}] {ex.Message}");

                string dir = Control_Utils.logDir;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string logFile = Path.Combine(dir, "crashlog.txt");
                // Each entry holds a timestamp and source, the message, the stack trace and the
                // inner exception's message, followed by a dashed separator line.
                string content = $"[{DateTime.Now:dd/MM/yyyy HH:mm:ss}] CRASH ({source}){Environment.NewLine}" +
                                 $"Message: {ex.Message}{Environment.NewLine}" +
                                 $"StackTrace: {ex.StackTrace}{Environment.NewLine}" +
                                 $"InnerException: {ex.InnerException?.Message}{Environment.NewLine}" +
                                 $"--------------------------------------------------{Environment.NewLine}";
                File.AppendAllText(logFile, content);
            }
            catch
            {
            }
        }
    }
}
