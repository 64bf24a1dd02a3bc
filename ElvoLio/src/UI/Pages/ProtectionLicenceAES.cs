/*
 * Keeps the license, clock-state and token files in a hidden folder under the machine-wide
 * application data directory, each encrypted with AES-GCM. The key for each hardware ID is an HMAC
 * of that ID under a random 32-byte machine secret, and DPAPI protects that secret at machine
 * scope. The clock file holds JSON with the license ID, the last trusted UTC ticks, the highest
 * issue time and epoch seen, and a revoked flag; the check methods read it, refuse backward clock
 * jumps of more than two hours or older certificates, and write it back. A static tick value in
 * memory mirrors the latest trusted time, so checks during a session can skip the disk and are
 * throttled.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using ElvoLio.Controleur.Indispensable;

namespace ElvoLio.UI.Pages
{
    public static class ProtectionLicenceAES
    {
        /// <summary>
        /// Taken by encrypted reads, writes and the revocation purge. It only orders threads of
        /// this process; writes use a temp file named with the process ID.
        /// </summary>
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Holds one derived key per hardware ID string, compared ordinally. After a derivation
        /// succeeds, later calls for the same ID skip the disk and DPAPI; a derivation that throws
        /// caches nothing.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> _cacheClesMaster = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
        
        // État en mémoire anti-rejeu (Monotonicité absolue par lecture volatile sans verrou)
        private static long _memoireLastUtcTicks = 0;

        /// <summary>
        /// Retourne la date d'ancrage monotone en mémoire pour contourner les triches d'horloge.
        /// </summary>
        public static DateTimeOffset ObtenirDateReferenceMemoireUtc()
        {
            var now = DateTimeOffset.UtcNow;
            // Zero means no trusted time has been recorded in this process yet, so the current
            // clock is returned as is.
            long lastTicks = Interlocked.Read(ref _memoireLastUtcTicks);
            if (lastTicks <= 0) return now;

            // Returns the later of memory and clock, so setting the clock back never lowers the
            // reference: with memory at 12:00 and the clock at 10:00 the result is 12:00.
            var memoryLast = new DateTimeOffset(lastTicks, TimeSpan.Zero);
            return memoryLast > now ? memoryLast : now;
        }

        /// <summary>
        /// Limits the hide-and-normalize pass to the first call in the process; later calls only
        /// recheck that the folder exists.
        /// </summary>
        private static bool _dossierVerifie = false;

        /// <summary>
        /// Crée le dossier de stockage s'il n'existe pas, le masque et normalise les attributs de ses fichiers.
        /// </summary>
        public static string AssurerCreationDossierCoreSystem()
        {
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string vaultDir = Path.Combine(commonAppData, "CELESTeam", "SystemVault");

            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(vaultDir))
            {
                Directory.CreateDirectory(vaultDir);
            }

            if (!_dossierVerifie)
            {
                // The flag is set before the try, so a pass that fails is not retried later in the
                // process.
                _dossierVerifie = true;
                try
                {
                    var dirInfo = new DirectoryInfo(vaultDir);
                    // Hides the folder itself, while the files inside are made normal below.
                    dirInfo.Attributes |= FileAttributes.Hidden;

                    foreach (var file in dirInfo.GetFiles())
                    {
                        // Si le fichier est masqué/verrouillé, on le normalise
                        if ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden ||
                            (file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            // Normal clears Hidden, ReadOnly and every other attribute of the
                            // file, leaving it free to be overwritten or deleted.
                            file.Attributes = FileAttributes.Normal;
                        }
                    }
                }
                catch { }
            }

            return vaultDir;
        }

        /// <summary>
        /// Obtient le chemin complet sécurisé de la licence locale.
        /// </summary>
        public static string ObtenirCheminCache()
        {
            // Every path getter goes through folder creation, so the folder exists before any of
            // these paths is opened.
            string vaultDir = AssurerCreationDossierCoreSystem();
            return Path.Combine(vaultDir, "local_policy.lconfig");
        }

        /// <summary>
        /// Obtient le chemin du "Sceau de Temps" (Anti-TimeTravel).
        /// </summary>
        private static string ObtenirCheminHorloge()
        {
            string vaultDir = AssurerCreationDossierCoreSystem();
            return Path.Combine(vaultDir, "sys_clock.lconfig");
        }

        /// <summary>
        /// Obtient le chemin du secret machine protégé par DPAPI.
        /// Ce fichier ne peut être déchiffré que sur la même machine.
        /// </summary>
        private static string ObtenirCheminSecretDpapi()
        {
            string vaultDir = AssurerCreationDossierCoreSystem();
            return Path.Combine(vaultDir, "sys_master.lconfig");
        }

        /// <summary>
        /// Obtient le chemin du Token Temporaire de révocation.
        /// </summary>
        public static string ObtenirCheminTokenTemporaire()
        {
            string vaultDir = AssurerCreationDossierCoreSystem();
            return Path.Combine(vaultDir, "tmp_session.lconfig");
        }
        private static byte[] LireOctetsAvecRetentative(string cheminFichier)
        {
            Exception dernierErreur = null;

            // Up to three attempts, 50 ms apart, and only for IO or access errors; any other
            // exception propagates at once.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // FileShare.ReadWrite lets the file open while another handle holds it for
                    // writing.
                    using var fs = new FileStream(cheminFichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The buffer is sized from the length at open; if Read returns 0 early the
                    // loop stops and the unfilled bytes stay zero.
                    byte[] bytes = new byte[fs.Length];
                    int totalRead = 0;

                    while (totalRead < bytes.Length)
                    {
                        int read = fs.Read(bytes, totalRead, bytes.Length - totalRead);
                        if (read == 0) break;
                        totalRead += read;
                    }

                    return bytes;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    dernierErreur = ex;
                    Thread.Sleep(50);
                }
            }

            // After three failures the last IO or access exception is thrown again.
            throw dernierErreur ?? new IOException($"Impossible de lire le fichier {cheminFichier}.");
        }

        private static byte[] GenererCle(string hardwareId)
        {
            // The key is HMAC-SHA256 of the UTF-8 hardware ID keyed with the machine secret, so
            // one secret gives a distinct 32-byte key for each ID.
            return _cacheClesMaster.GetOrAdd(hardwareId, hw =>
            {
                string chemin = ObtenirCheminSecretDpapi();
                // The same entropy is passed to Protect and Unprotect; if it changes, the stored
                // secret can no longer be unprotected.
                byte[] entropy = SecurityVault.ObtenirSelInterneBytes();
                byte[] secretMachine = null;

                if (File.Exists(chemin))
                {
                    try
                    {
                        byte[] protege = LireOctetsAvecRetentative(chemin);
                        if (protege.Length > 0)
                        {
                            // LocalMachine scope lets any account on this machine unprotect the
                            // secret, but not another machine.
                            secretMachine = ProtectedData.Unprotect(protege, entropy, DataProtectionScope.LocalMachine);
                        }
                    }
                    catch
                    {
                        secretMachine = null;
                    }

                    // Reached when unprotecting fails or the secret is not exactly 32 bytes.
                    if (secretMachine == null || secretMachine.Length != 32)
                    {
                        // If a license or clock file already uses the GCM2 format, the method
                        // throws rather than replacing the secret, because a new secret would
                        // leave those files undecryptable.
                        bool hasGcmFiles = EstFichierFormatActuelGcm2(ObtenirCheminCache()) || 
                                           EstFichierFormatActuelGcm2(ObtenirCheminHorloge());

                        if (hasGcmFiles)
                        {
                            throw new CryptographicException("La clé maître locale sys_master.lconfig est temporairement illisible.");
                        }

                        // No GCM2 file depends on the old secret, so it is deleted and a fresh one
                        // is made below; if the delete fails, the CreateNew below meets the
                        // existing file.
                        try
                        {
                            File.SetAttributes(chemin, FileAttributes.Normal);
                            File.Delete(chemin);
                        }
                        catch
                        {
                        }
                    }
                }

                if (secretMachine == null || secretMachine.Length != 32)
                {
                    // New random 32-byte secret, stored only in DPAPI-protected form.
                    secretMachine = RandomNumberGenerator.GetBytes(32);
                    byte[] protege = ProtectedData.Protect(secretMachine, entropy, DataProtectionScope.LocalMachine);

                    try
                    {
                        // CreateNew fails if another process wrote the file in the meantime; that
                        // IOException is caught only when the file exists, and that process's
                        // secret is read and used, so both derive the same keys.
                        using var fsMaster = new FileStream(chemin, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                        fsMaster.Write(protege, 0, protege.Length);
                        // Flush(true) pushes the bytes through to disk before the key is used.
                        fsMaster.Flush(true);
                    }
                    catch (IOException) when (File.Exists(chemin))
                    {
                        secretMachine = ProtectedData.Unprotect(LireOctetsAvecRetentative(chemin), entropy, DataProtectionScope.LocalMachine);
                    }
                }

                using var hmac = new HMACSHA256(secretMachine);
                byte[] bytes = Encoding.UTF8.GetBytes(hw);
                return hmac.ComputeHash(bytes);
            });
        }


        /// <summary>
        /// Vérifie si le fichier existe, fait au moins 32 octets et commence par l'en-tête 'GCM2'.
        /// </summary>
        private static bool EstFichierFormatActuelGcm2(string cheminFichier)
        {
            try
            {
                // 32 bytes is the smallest file Save produces: 4 header bytes, a 12-byte nonce and
                // a 16-byte tag for empty plaintext. Any error gives false.
                if (!File.Exists(cheminFichier)) return false;
                using var fs = new FileStream(cheminFichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length < 32) return false;
                return fs.ReadByte() == 'G' && fs.ReadByte() == 'C' && fs.ReadByte() == 'M' && fs.ReadByte() == '2';
            }
            catch
            {
                return false;
            }
        }

        public static bool EstMarqueeRevoqueeOuHorlogeAbsente(string hardwareId, bool localPolicyExiste)
        {
            // Gives true only when both files exist in GCM2 format and the clock file decrypts to
            // JSON with IsRevoked set; every other case, errors included, gives false.
            try
            {
                string cheminCache = ObtenirCheminCache();
                string cheminHorloge = ObtenirCheminHorloge();

                if (!File.Exists(cheminCache)) return false;

                // Sous le nouveau régime, on refuse tout fichier ancien en clair ou texte
                if (!EstFichierFormatActuelGcm2(cheminCache) || (File.Exists(cheminHorloge) && !EstFichierFormatActuelGcm2(cheminHorloge)))
                {
                    // A license file not in GCM2 format, or a clock file that exists but is not
                    // GCM2, gives false.
                    return false;
                }

                if (!File.Exists(cheminHorloge)) return false;

                // Returns null on a missing, undecryptable or altered file, which the next check
                // turns into false.
                string contenuHorloge = LireLicenceUltraSecurisee(hardwareId, cheminHorloge);
                if (string.IsNullOrEmpty(contenuHorloge) || !contenuHorloge.StartsWith("{", StringComparison.Ordinal))
                {
                    return false;
                }

                var state = JsonSerializer.Deserialize<HorlogeSecuriseeState>(contenuHorloge);
                if (state == null) return false;

                // Memory ticks become the larger of the memory and disk values, so a later check
                // cannot start below the stored time.
                Interlocked.Exchange(ref _memoireLastUtcTicks, Math.Max(Interlocked.Read(ref _memoireLastUtcTicks), state.LastUtcTicks));

                return state.IsRevoked;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Time of the last disk read in the session check; MinValue forces a read on the first
        /// call.
        /// </summary>
        private static DateTimeOffset _dernierControleDisqueUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Time of the last clock-file write from the session check; MinValue lets the first
        /// successful check write.
        /// </summary>
        private static DateTimeOffset _derniereEcritureDisqueUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Shared by every disk failure case in the session check, and reset only when the clock
        /// file parses.
        /// </summary>
        private static int _echecsDisqueConsecutifs = 0;

        /// <summary>
        /// Vérifie l'intégrité de l'horloge en cours de session sans lire le disque à chaque seconde (Throttle 60s).
        /// </summary>
        public static bool VerifierIntegriteHorlogeEnCoursDeSession(string hardwareId, out DateTimeOffset dateReferenceUtc)
        {
            var now = DateTimeOffset.UtcNow;
            long lastTicks = Interlocked.Read(ref _memoireLastUtcTicks);

            // With a recorded time, a clock more than two hours behind it fails: with memory at
            // 12:00, a clock at 09:30 is before 10:00 and fails with reference 12:00, while 10:30
            // passes with reference 12:00.
            if (lastTicks > 0)
            {
                var memoryLast = new DateTimeOffset(lastTicks, TimeSpan.Zero);

                // Anti time-travel en RAM : saut brutal arrière > 2h détecté
                if (now < memoryLast.AddHours(-2))
                {
                    dateReferenceUtc = memoryLast;
                    return false;
                }

                dateReferenceUtc = now > memoryLast ? now : memoryLast;
                // The reference is stored back, so the memory value only grows.
                Interlocked.Exchange(ref _memoireLastUtcTicks, dateReferenceUtc.UtcTicks);

                // Throttle de lecture disque à 1 minute
                if ((now - _dernierControleDisqueUtc).TotalSeconds < 60)
                {
                    // Within 60 seconds of the last disk read the memory result stands and the
                    // disk is not touched.
                    return true;
                }
            }
            else
            {
                // No recorded time, so no memory check; the disk decides, and every disk failure
                // then gives false because lastTicks is 0.
                dateReferenceUtc = now;
            }

            // Stamped before the read, so a failing read is retried only after another 60 seconds.
            _dernierControleDisqueUtc = now;

            string cheminHorloge = ObtenirCheminHorloge();
            if (!File.Exists(cheminHorloge))
            {
                // Fichier supprimé en cours de session (tampering)
                _echecsDisqueConsecutifs++;
                // A missing clock file gives true on the first and second consecutive failures and
                // false from the third; unreadable content below allows three.
                return _echecsDisqueConsecutifs <= 2 && lastTicks > 0;
            }

            try
            {
                string contenu = LireLicenceUltraSecurisee(hardwareId, cheminHorloge);
                if (string.IsNullOrEmpty(contenu) || !contenu.StartsWith("{", StringComparison.Ordinal))
                {
                    _echecsDisqueConsecutifs++;
                    return _echecsDisqueConsecutifs <= 3 && lastTicks > 0;
                }

                var state = JsonSerializer.Deserialize<HorlogeSecuriseeState>(contenu);
                if (state == null)
                {
                    _echecsDisqueConsecutifs++;
                    return _echecsDisqueConsecutifs <= 3 && lastTicks > 0;
                }

                _echecsDisqueConsecutifs = 0;

                if (state.IsRevoked)
                {
                    return false;
                }

                // The stored time is raised to at least the memory value before the same two-hour
                // tolerance is applied to it.
                var diskLastUtc = new DateTimeOffset(Math.Max(state.LastUtcTicks, lastTicks), TimeSpan.Zero);

                if (now < diskLastUtc.AddHours(-2))
                {
                    return false;
                }

                // The later of clock and stored time becomes the new reference in memory.
                dateReferenceUtc = now > diskLastUtc ? now : diskLastUtc;
                Interlocked.Exchange(ref _memoireLastUtcTicks, dateReferenceUtc.UtcTicks);

                // Mise à jour du timestamp disque local (Throttle 5 minutes)
                if ((now - _derniereEcritureDisqueUtc).TotalMinutes >= 5)
                {
                    // Writes at most every five minutes; the result of the save does not change
                    // the return value.
                    _derniereEcritureDisqueUtc = now;
                    state.LastUtcTicks = dateReferenceUtc.UtcTicks;
                    string nouveauJson = JsonSerializer.Serialize(state);
                    SauvegarderLicenceUltraSecurisee(nouveauJson, hardwareId, cheminHorloge);
                }

                return true;
            }
            catch
            {
                // Covers decryption and JSON errors, with the same three-failure allowance.
                _echecsDisqueConsecutifs++;
                return _echecsDisqueConsecutifs <= 3 && lastTicks > 0;
            }
        }


        public static bool MarquerLicenceRevoqueeEtPurger(string hardwareId)
        {
            // The lock is taken again inside the read and save calls; Monitor locks are reentrant,
            // so the same thread does not block itself.
            lock (_fileLock)
            {
                try
                {
                    // The license file is deleted first, so the revoked state remains even if
                    // writing the clock file fails.
                    string cheminLicence = ObtenirCheminCache();
                    if (File.Exists(cheminLicence))
                    {
                        File.SetAttributes(cheminLicence, FileAttributes.Normal);
                        File.Delete(cheminLicence);
                    }

                    string cheminHorloge = ObtenirCheminHorloge();
                    // LastUtcTicks is always the current clock here. With no readable clock state,
                    // MaxEpoch is 1 and MaxIssuedUtcTicks is now.
                    var state = new HorlogeSecuriseeState
                    {
                        LastUtcTicks = DateTimeOffset.UtcNow.UtcTicks,
                        MaxIssuedUtcTicks = DateTimeOffset.UtcNow.UtcTicks,
                        MaxEpoch = 1,
                        IsRevoked = true
                    };

                    if (File.Exists(cheminHorloge))
                    {
                        string? currentContent = LireLicenceUltraSecurisee(hardwareId, cheminHorloge);
                        if (!string.IsNullOrEmpty(currentContent) && currentContent.StartsWith("{", StringComparison.Ordinal))
                        {
                            var currentState = JsonSerializer.Deserialize<HorlogeSecuriseeState>(currentContent);
                            if (currentState != null)
                            {
                                // The license ID and replay marks are kept from the readable
                                // state, so a later certificate must still reach the same epoch
                                // and issue time.
                                state.LicenseId = currentState.LicenseId;
                                state.MaxEpoch = currentState.MaxEpoch;
                                state.MaxIssuedUtcTicks = currentState.MaxIssuedUtcTicks;
                            }
                        }
                    }

                    string jsonState = JsonSerializer.Serialize(state);
                    return SauvegarderLicenceUltraSecurisee(jsonState, hardwareId, cheminHorloge);
                }
                catch (Exception ex)
                {
                    // Any exception is logged as critical and reported as false.
                    new Gestion_Des_Logs().getReadLog(Gestion_Des_Logs.critique, "[RÉVOCATION] Erreur lors de la purge : " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Vérifie que le temps système (Now Utc) avance correctement par rapport au dernier 
        /// temps sécurisé connu, et persiste le nouveau temps actuel de façon sécurisée.
        /// </summary>
        public static bool VerifierEtAvancerHorlogeSecurisee(string hardwareId, string licenseId, DateTimeOffset dateServeurEmissionUtc, int certEpoch, bool exigerFichierExistant = true, bool estResynchronisationEnLigne = false)
        {
            try
            {
                string cheminFichier = ObtenirCheminHorloge();
                var now = DateTimeOffset.UtcNow;
                long emissionTicks = dateServeurEmissionUtc.UtcTicks;
                // Reliable only when online and the server time is within two hours of the local
                // clock: at 10:00 local, an issue time of 08:30 is 1.5 hours off and passes, 07:30
                // is 2.5 hours off and fails.
                bool resyncFiable = estResynchronisationEnLigne && Math.Abs((now - dateServeurEmissionUtc).TotalHours) <= 2.0;

                // Defaults used only when no clock file exists or it cannot be parsed.
                HorlogeSecuriseeState state = new HorlogeSecuriseeState
                {
                    LicenseId = licenseId,
                    LastUtcTicks = Math.Max(now.UtcTicks, emissionTicks),
                    MaxIssuedUtcTicks = emissionTicks,
                    MaxEpoch = certEpoch,
                    IsRevoked = false
                };

                if (File.Exists(cheminFichier))
                {
                    string json = LireLicenceUltraSecurisee(hardwareId, cheminFichier);
                    HorlogeSecuriseeState? existingState = null;
                    if (!string.IsNullOrEmpty(json) && json.StartsWith("{", StringComparison.Ordinal))
                    {
                        try { existingState = JsonSerializer.Deserialize<HorlogeSecuriseeState>(json); } catch { }
                    }

                    if (existingState == null)
                    {
                        // An unreadable clock file is replaced only by a reliable resync.
                        if (!resyncFiable) return false;
                    }
                    else
                    {
                        // The stored state replaces the defaults, including its last trusted
                        // ticks.
                        state = existingState;

                        if (state.IsRevoked && !resyncFiable)
                        {
                            return false;
                        }

                        // Counts as a change only when an ID was stored before.
                        bool changementIdentifiant = !string.IsNullOrEmpty(state.LicenseId) &&
                                                     !string.Equals(state.LicenseId, licenseId, StringComparison.Ordinal);

                        // A reliable resync after revocation or an ID change resets the state to
                        // this certificate, clearing the flag and allowing lower epoch and issue
                        // marks.
                        if (resyncFiable && (state.IsRevoked || changementIdentifiant))
                        {
                            state.LicenseId = licenseId;
                            state.IsRevoked = false;
                            state.MaxEpoch = certEpoch;
                            state.MaxIssuedUtcTicks = emissionTicks;
                            state.LastUtcTicks = now.UtcTicks;
                        }
                        else
                        {
                            // Otherwise an older certificate is refused: with MaxEpoch 3,
                            // certEpoch 2 fails, as does an issue time before the stored maximum.
                            if (certEpoch < state.MaxEpoch || emissionTicks < state.MaxIssuedUtcTicks)
                            {
                                return false;
                            }

                            if (resyncFiable)
                            {
                                // A reliable resync clears revocation and sets the last time to
                                // now, dropping a later stored value.
                                state.IsRevoked = false;
                                state.LastUtcTicks = now.UtcTicks;
                            }
                        }
                    }
                }
                else
                {
                    // Without a file, the call fails when one is required, unless this is an
                    // online resync.
                    if (exigerFichierExistant && !estResynchronisationEnLigne)
                    {
                        return false;
                    }
                }

                // The stored time is raised to the issue time, so a certificate issued in the
                // future also pushes the floor forward.
                var diskLastUtc = new DateTimeOffset(Math.Max(state.LastUtcTicks, emissionTicks), TimeSpan.Zero);

                // Offline, a clock more than two hours behind that floor fails; online calls skip
                // this test.
                if (!estResynchronisationEnLigne && now < diskLastUtc.AddHours(-2))
                {
                    return false;
                }

                state.LicenseId = licenseId;
                // Every stored mark is merged upward, so the file never moves backward in this
                // step.
                state.LastUtcTicks = Math.Max(now.UtcTicks, diskLastUtc.UtcTicks);
                state.MaxIssuedUtcTicks = Math.Max(state.MaxIssuedUtcTicks, emissionTicks);
                state.MaxEpoch = Math.Max(state.MaxEpoch, certEpoch);
                string newJson = JsonSerializer.Serialize(state);

                if (!SauvegarderLicenceUltraSecurisee(newJson, hardwareId, cheminFichier))
                {
                    return false;
                }

                // After a successful save, memory and throttle stamps are updated, so the session
                // check skips the disk for 60 seconds and skips writing for five minutes.
                Interlocked.Exchange(ref _memoireLastUtcTicks, state.LastUtcTicks);
                _dernierControleDisqueUtc = now;
                _derniereEcritureDisqueUtc = now;
                _echecsDisqueConsecutifs = 0;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retourne la date de référence sécurisée la plus avancée connue.
        /// </summary>
        public static DateTimeOffset ObtenirDerniereDateConnue(string hardwareId, DateTimeOffset fallbackNowUtc)
        {
            long lastTicks = Interlocked.Read(ref _memoireLastUtcTicks);
            // Memory wins whenever it is set, and the disk is read only while memory is empty.
            if (lastTicks > 0)
            {
                var memoryDate = new DateTimeOffset(lastTicks, TimeSpan.Zero);
                return memoryDate > fallbackNowUtc ? memoryDate : fallbackNowUtc;
            }

            try
            {
                string cheminFichier = ObtenirCheminHorloge();
                if (File.Exists(cheminFichier))
                {
                    string json = LireLicenceUltraSecurisee(hardwareId, cheminFichier);
                    if (!string.IsNullOrEmpty(json) && json.StartsWith("{", StringComparison.Ordinal))
                    {
                        var state = JsonSerializer.Deserialize<HorlogeSecuriseeState>(json);
                        if (state != null)
                        {
                            // The disk value is cached in memory even when it is earlier than the
                            // fallback.
                            Interlocked.Exchange(ref _memoireLastUtcTicks, state.LastUtcTicks);
                            var diskDate = new DateTimeOffset(state.LastUtcTicks, TimeSpan.Zero);
                            return diskDate > fallbackNowUtc ? diskDate : fallbackNowUtc;
                        }
                    }
                }
            }
            catch { }
            return fallbackNowUtc;
        }

        /// <summary>
        /// Sauvegarde chiffrée AES-GCM (clé protégée par DPAPI) en écriture atomique.
        /// </summary>
        public static bool SauvegarderLicenceUltraSecurisee(string plainText, string hardwareId, string cheminFichier)
        {
            // File layout is the "GCM2" header, a 12-byte nonce, a 16-byte tag, then ciphertext of
            // the same length as the UTF-8 plaintext.
            Gestion_Des_Logs log_sys = new Gestion_Des_Logs();
            lock (_fileLock)
            {
                try
                {
                    // Recreates the folder in case it was removed after the path was built.
                    AssurerCreationDossierCoreSystem();

                    byte[] key = GenererCle(hardwareId);
                    // A fresh random nonce on each write keeps nonces from repeating under the
                    // same key.
                    byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipherBytes = new byte[plainBytes.Length];
                    byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

                    using (var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
                    {
                        aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
                    }

                    byte[] finalData = new byte[4 + nonce.Length + tag.Length + cipherBytes.Length];
                    finalData[0] = (byte)'G';
                    finalData[1] = (byte)'C';
                    finalData[2] = (byte)'M';
                    finalData[3] = (byte)'2';
                    Buffer.BlockCopy(nonce, 0, finalData, 4, nonce.Length);
                    Buffer.BlockCopy(tag, 0, finalData, 4 + nonce.Length, tag.Length);
                    Buffer.BlockCopy(cipherBytes, 0, finalData, 4 + nonce.Length + tag.Length, cipherBytes.Length);

                    // The temp name includes the process ID, so two processes never write the same
                    // temp file.
                    string tempPath = $"{cheminFichier}.{Environment.ProcessId}.tmp";
                    if (File.Exists(tempPath))
                    {
                        // Clears attributes that would stop WriteAllBytes from overwriting a
                        // leftover temp file.
                        File.SetAttributes(tempPath, FileAttributes.Normal);
                    }

                    File.WriteAllBytes(tempPath, finalData);

                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            if (File.Exists(cheminFichier))
                            {
                                File.SetAttributes(cheminFichier, FileAttributes.Normal);
                            }

                            // Moving with overwrite replaces the target in one step, so a reader
                            // sees the old or the new file, never a partial one.
                            File.Move(tempPath, cheminFichier, true);
                            return true;
                        }
                        catch (Exception) when (i < 2)
                        {
                            Thread.Sleep(50);
                        }
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    log_sys.getReadLog(Gestion_Des_Logs.erreur, "[DPAPI+GCM] Échec d'écriture (" + Path.GetFileName(cheminFichier) + ") : " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Lit et déchiffre un fichier de configuration AES-GCM.
        /// Retourne null si le fichier n'existe pas, est corrompu ou ne peut être déchiffré.
        /// </summary>
        public static string LireLicenceUltraSecurisee(string hardwareId, string cheminFichier)
        {
            // A missing file returns null without taking the lock.
            if (!File.Exists(cheminFichier)) return null;

            lock (_fileLock)
            {
                try
                {
                    byte[] fileBytes = LireOctetsAvecRetentative(cheminFichier);
                    // The key is derived before the format check, so a failure from GenererCle
                    // also ends in the catch and gives null.
                    byte[] key = GenererCle(hardwareId);

                    // Offsets mirror the layout written by Save.
                    if (fileBytes.Length >= 32 && fileBytes[0] == 'G' && fileBytes[1] == 'C' && fileBytes[2] == 'M' && fileBytes[3] == '2')
                    {
                        int nonceSize = AesGcm.NonceByteSizes.MaxSize;
                        int tagSize = AesGcm.TagByteSizes.MaxSize;
                        int cipherSize = fileBytes.Length - 4 - nonceSize - tagSize;

                        if (cipherSize < 0) return null;

                        byte[] nonce = new byte[nonceSize];
                        byte[] tag = new byte[tagSize];
                        byte[] cipher = new byte[cipherSize];
                        byte[] plainData = new byte[cipherSize];

                        Buffer.BlockCopy(fileBytes, 4, nonce, 0, nonceSize);
                        Buffer.BlockCopy(fileBytes, 4 + nonceSize, tag, 0, tagSize);
                        Buffer.BlockCopy(fileBytes, 4 + nonceSize + tagSize, cipher, 0, cipherSize);

                        using (var aesGcm = new AesGcm(key, tagSize))
                        {
                            // Decrypt throws when the tag does not match, as with a different
                            // hardware ID or altered bytes; callers then get null, the same as for
                            // a missing file.
                            aesGcm.Decrypt(nonce, cipher, tag, plainData);
                            return Encoding.UTF8.GetString(plainData);
                        }
                    }

                    return null; // Format obsolète ou corrompu
                }
                catch
                {
                    return null; // Fichier illisible, corrompu ou modifié
                }
            }
        }

        /// <summary>
        /// Sauvegarde le Token Temporaire de révocation chiffré sur disque.
        /// </summary>
        public static bool SauvegarderTokenTemporaire(string token)
        {
            string cheminFichier = ObtenirCheminTokenTemporaire();
            // Chiffré de façon ultra-sécurisée avec la clé de l'identifiant matériel actif
            return SauvegarderLicenceUltraSecurisee(token, W_ActiverLicence.ActiveHardwareId, cheminFichier);
        }

        /// <summary>
        /// Lit et déchiffre le Token Temporaire.
        /// </summary>
        public static string LireTokenTemporaire()
        {
            string cheminFichier = ObtenirCheminTokenTemporaire();
            // Null for a missing, altered or differently keyed token file.
            return LireLicenceUltraSecurisee(W_ActiverLicence.ActiveHardwareId, cheminFichier);
        }

        /// <summary>
        /// Supprime le fichier du Token Temporaire de révocation.
        /// </summary>
        public static void SupprimerTokenTemporaire()
        {
            // Errors while deleting are ignored, so a token that cannot be removed stays on disk
            // silently.
            try
            {
                string cheminFichier = ObtenirCheminTokenTemporaire();
                if (File.Exists(cheminFichier))
                {
                    File.SetAttributes(cheminFichier, FileAttributes.Normal);
                    File.Delete(cheminFichier);
                }
            }
            catch { }
        }
    }
}
