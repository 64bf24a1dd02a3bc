/*
 * Talks to a licensing server over signed JSON POST requests and checks the signed licence
 * certificate it returns, both online and offline. Every request goes through
 * RequeteApiGeneriqueAsync, which serializes an anonymous payload, adds an HMAC-SHA256 timestamp
 * header and signature header, and turns transport, timeout and JSON failures into an ApiResult
 * error code instead of throwing. Certificates returned by activation or by the version check go
 * to VerifierLicenceLocalement, which checks the RSA signature, hardware ID, clock and expiry
 * dates, then copies the licence rights into static properties of W_ActiverLicence that the rest
 * of the UI reads. The version check also caches patch notes on disk and records the SHA-256 of an
 * accepted update.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// Holds no licence state of its own: results are written to static members of W_ActiverLicence
    /// and to DernierSha256MiseAJour, so every instance shares them.
    /// </summary>
    public class ValiderLicence
    {
        /// <summary>
        /// Endpoint used for activation by InitierValidationAsync and AppelerApiAsync; the version
        /// and link-status calls use their own fixed URLs.
        /// </summary>
        private readonly string _apiUrl;

        /// <summary>
        /// Shared by all instances so connections are reused. A request that runs past 10 seconds
        /// surfaces as TaskCanceledException, which RequeteApiGeneriqueAsync reports as TIMEOUT.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Set only when VerifierMiseAJourAsync accepts a newer version whose manifest signature
        /// checks out; it keeps the trimmed expected hash of the download for whoever fetches it.
        /// </summary>
        public static string DernierSha256MiseAJour { get; private set; } = string.Empty;

        public ValiderLicence(string apiUrl, string publicKeyPath = "")
        {
            _apiUrl = apiUrl;
        }
        /// <summary>
        /// Returns false on null, blank or the literal text "null". Strings that carry an explicit
        /// zone are parsed as given and converted to UTC, so 10:00 at +02:00 becomes 08:00 UTC.
        /// Zone-less strings are read as UTC.
        /// </summary>
        public static bool TryParseIso8601AvecFuseau(string dateStr, out DateTimeOffset dateUtc)
        {
            dateUtc = default;
            // The literal "null" is treated like a missing value because licence payload fields
            // can carry it as text.
            if (string.IsNullOrWhiteSpace(dateStr) || dateStr == "null") return false;

            // On nettoie la chaîne
            string ds = dateStr.Trim();

            // 🚀 PERMET D'ACCEPTER LES DATES STRICTES AVEC FUSEAU (+01:00, Z, etc.)
            if ((ds.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || (ds.Length > 10 && (ds.IndexOf('+', 10) > 0 || ds.IndexOf('-', 10) > 0))) &&
                DateTimeOffset.TryParse(ds, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset isoDate))
            {
                // The first branch runs only when the text ends in Z or has a + or - at index 10
                // or later. Starting the search at index 10 skips the hyphens of the yyyy-MM-dd
                // part, so a hyphen there does not count as an offset sign.
                dateUtc = isoDate.ToUniversalTime();
                return true;
            }

            // Formats sans fuseau, interprétés comme UTC
            string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" };
            // A bare yyyy-MM-dd string has length 10, never reaches the zone branch and lands
            // here, read as midnight UTC.
            if (DateTimeOffset.TryParseExact(ds, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
            {
                dateUtc = parsed.ToUniversalTime();
                return true;
            }

            // Any other shape, including a zone-less string with fractional seconds, is rejected
            // and the caller treats the date as invalid.
            return false;
        }
        #region :..............api signé HMAC-SHA256.................:
        #region --- RÉCUPÉRATION DES VERSIONS, PATCHS NOTES ET URL DE MISE ---
        /// <summary>
        /// Returns true with the URL, the version and the notes only when a strictly newer version
        /// has a valid signed manifest. In every other case it returns false, with the latest
        /// version and notes when the server answered, or with notes read from the disk cache when
        /// an exception occurred.
        /// </summary>
        public async Task<(bool ADesUpdate, string downloadUrl, string lastversion, Dictionary<string, PatchNotesData> patchnotes)> VerifierMiseAJourAsync(string shortKey, string currentHardwareId, string newSecureHardwareId = null)
        {
            // A new logger instance per call; entries are written through getReadLog with a
            // severity constant.
            var logger = new ElvoLio.Controleur.Indispensable.Gestion_Des_Logs();
            try
            {
                string url = "https://licensing.example/licence/api/version/";

                // 🚀 Extraction sécurisée des IDs des machines dans l'instance AppConfig.Current
                string currentLanguage = ElvoLio.Settings.AppConfig.Current?.Interface?.choixLangue?.ToLowerInvariant() ?? "fr";
                // Covers a configured language that is an empty string, which the null-coalescing
                // operator on the previous line lets through.
                if (string.IsNullOrEmpty(currentLanguage)) currentLanguage = "fr";
                // Sends the unique ID of every installed machine, or an empty list when there is
                // no configuration, so the server always receives an array.
                List<string> listeMachines = ElvoLio.Settings.AppConfig.Current?.MachinesInstallees?
                    .Select(m => m.IdUnique)
                    .ToList() ?? new List<string>();

                // The property names here are the JSON field names the server reads; renaming them
                // changes the request body and its HMAC.
                var payloadObj = new { shortKey = shortKey, hardwareId = currentHardwareId, currentLanguage = currentLanguage, currentOtherId = listeMachines };
                ApiResult result = await RequeteApiGeneriqueAsync(url, payloadObj);

                // Only revocation and expiry are acted on here. Other failures, such as
                // NETWORK_ERROR or TIMEOUT, skip both blocks and reach the final return with no
                // update and null notes.
                if (!result.valid)
                {
                    if (result.Error == "LICENCE_REVOKED" || result.Error == "LICENCE_EXPIRED")
                    {
                        logger.getReadLog(Gestion_Des_Logs.critique, $"[API VERSION] Licence révoquée/expirée côté serveur ({result.Error}). Purge locale immédiate.");

                        // A failed write is only logged. The in-memory rights below are cleared
                        // either way.
                        bool purgeSysteme = ProtectionLicenceAES.MarquerLicenceRevoqueeEtPurger(currentHardwareId);

                        if (!purgeSysteme)
                        {
                            logger.getReadLog(Gestion_Des_Logs.critique, "[API VERSION] ⚠️ Échec partiel lors de l'écriture du marqueur de révocation.");
                        }

                        // Marking the licence expired before clearing rights lets the UI treat the
                        // session as ended without a restart.
                        W_ActiverLicence.EstExpire = true;
                        W_ActiverLicence.PurgerDroitsMemoire();
                        return (false, string.Empty, string.Empty, null);
                    }
                }

                if (result.valid)
                {
                    // 🚀 Synchronisation silencieuse du certificat si le serveur nous en envoie un rafraîchi
                    if (!string.IsNullOrEmpty(result.migratedFullKey))
                    {
                        // The refreshed certificate is saved (sauvegarder true) without clearing
                        // installed machines, without a global purge on failure, and as an online
                        // resynchronisation, so the stricter two-hour clock check applies. A
                        // rejected certificate is only logged and leaves the current rights
                        // unchanged.
                        if (!VerifierLicenceLocalement(result.migratedFullKey, currentHardwareId, true, false, false, true))
                        {
                            logger.getReadLog(Gestion_Des_Logs.erreur, "[API VERSION] Le certificat de rafraîchissement reçu a été rejeté.");
                        }
                    }
                    // The notes are written to the cache path so the catch block below can return
                    // them when a later call fails.
                    if (result.patchNotes != null)
                    {
                        // Un cache des notes impossible à écrire n'empêche pas de proposer la mise à jour.
                        try
                        {
                            string json = JsonSerializer.Serialize(result.patchNotes);
                            File.WriteAllText(App.ObtenirCheminPatchNotes(), json);
                        }
                        catch (Exception exNotes)
                        {
                            logger.getReadLog(Gestion_Des_Logs.erreur, "[API VERSION] Cache des notes de version non écrit : " + exNotes.Message);
                        }
                    }

                    if (!string.IsNullOrEmpty(result.latestVersion))
                    {
                        // Version comparison is numeric per component: a current version of 1.4.0
                        // against a latest of 1.10.0 counts as newer, which a string comparison
                        // would not. An unparsable version on either side means no update is
                        // offered.
                        if (Version.TryParse(Control_Utils.version, out var actuelle) &&
                            Version.TryParse(result.latestVersion, out var nouvelle) &&
                            nouvelle > actuelle)
                        {
                            // The version, URL and hash are accepted only when this RSA check
                            // passes, so a server response alone cannot trigger a download.
                            if (Control_Utils.VerifierManifesteMiseAJourRsa(
                                result.latestVersion,
                                result.downloadUrl,
                                result.downloadSha256,
                                result.updateSignature))
                            {
                                // Stored before returning so the downloader can compare the file's
                                // hash with the value covered by the signature.
                                DernierSha256MiseAJour = result.downloadSha256.Trim();
                                return (true, result.downloadUrl, result.latestVersion, result.patchNotes);
                            }
                            else
                            {
                                logger.getReadLog(Gestion_Des_Logs.critique, "[API VERSION] ❌ Signature RSA du manifeste de mise à jour invalide ou absente !");
                            }
                        }
                    }

                    // Reached when the version is not newer, cannot be parsed or has a bad
                    // signature. The caller still gets the version text and notes for display.
                    return (false, string.Empty, result.latestVersion ?? string.Empty, result.patchNotes);
                }
            }
            catch (Exception ex)
            {
                // Any failure falls back to the last
                // patch notes written to disk. A missing or unreadable cache yields null notes.
                string jsonCachePath = App.ObtenirCheminPatchNotes();
                // The cache is the file written on the last successful call. A corrupt file is
                // silently ignored and the final return gives null notes.
                if (File.Exists(jsonCachePath))
                {
                    try
                    {
                        string jsonCache = File.ReadAllText(jsonCachePath);
                        var notesCache = JsonSerializer.Deserialize<Dictionary<string, PatchNotesData>>(jsonCache);
                        return (false, string.Empty, string.Empty, notesCache);
                    }
                    catch { }
                }

                return (false, string.Empty, string.Empty, null);
            }
            // Reached when the server answered with a failure that is neither revocation nor
            // expiry.
            return (false, string.Empty, string.Empty, null);
        }

        #endregion --- RÉCUPÉRATION DES VERSIONS, PATCHS NOTES ET URL DE MISE ---
        /// <summary>
        /// Adds a Unix-seconds timestamp header and a Base64 HMAC-SHA256 signature header to one
        /// request. The signed text is the timestamp followed by the exact JSON body, so the caller
        /// must pass the same string it put in the request content or the server will compute a
        /// different HMAC.
        /// </summary>
        private void SignerRequete(HttpRequestMessage request, string jsonPayload)
        {
            // RÉCUPÉRATION SÉCURISÉE : On interroge la fonction sans manipuler la tête de la classe
            string secretGlobalTmp = SecurityVault.ObtenirSecretHmac();

            // 🚀 Horodatage explicitement en UTC strict pour imiter le Python datetime.now(timezone.utc).timestamp()
            string unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

            // The timestamp is signed together with the body, so the server can reject old
            // requests by their time header without the signature being reusable under a new time.
            string payloadToSign = unixTimestamp + jsonPayload;
            // Both key and data are UTF-8 encoded. A secret containing non-ASCII characters must
            // be encoded the same way on the server.
            byte[] keyBytes = Encoding.UTF8.GetBytes(secretGlobalTmp);
            byte[] dataBytes = Encoding.UTF8.GetBytes(payloadToSign);

            using var hmac = new HMACSHA256(keyBytes);
            // The signature is sent as standard Base64 of the 32-byte HMAC digest.
            string signature = Convert.ToBase64String(hmac.ComputeHash(dataBytes));

            // SÉCURITÉ : Empêche les crashs "headers already added" lors en cas de retries HTTP automatiques
            request.Headers.Remove("X-Elvolio-Time");
            request.Headers.Remove("X-Elvolio-Sign");

            // The header names must match the ones removed just above, so that a repeated call
            // replaces the values instead of adding a second copy.
            request.Headers.Add("X-Elvolio-Time", unixTimestamp);
            request.Headers.Add("X-Elvolio-Sign", signature);
        }

        /// <summary>
        /// Permet aux classes extérieures d'apposer la signature HMAC SHA256 sur leurs propres requêtes.
        /// </summary>
        public void SignerRequetePublic(HttpClient client, string jsonPayload)
        {
            // Computes the same timestamp-plus-body HMAC as SignerRequete, but puts it on the
            // client's default headers, so it applies to every later request sent through that
            // client until it is replaced.
            string secretGlobal = SecurityVault.ObtenirSecretHmac();
            string unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            string payloadToSign = unixTimestamp + jsonPayload;
            byte[] keyBytes = Encoding.UTF8.GetBytes(secretGlobal);
            byte[] dataBytes = Encoding.UTF8.GetBytes(payloadToSign);

            using var hmac = new HMACSHA256(keyBytes);
            string signature = Convert.ToBase64String(hmac.ComputeHash(dataBytes));

            // Removing first lets this be called before each request on the same client without a
            // duplicate-header exception.
            client.DefaultRequestHeaders.Remove("X-Elvolio-Time");
            client.DefaultRequestHeaders.Remove("X-Elvolio-Sign");
            client.DefaultRequestHeaders.Add("X-Elvolio-Time", unixTimestamp);
            client.DefaultRequestHeaders.Add("X-Elvolio-Sign", signature);
        }
        #endregion :..............api signé HMAC-SHA256.................:

        #region SAISIE CLÉ ET VÉRIFICATION EN LIGNE
        /// <summary>
        /// Initie l'association d'une clé courte avec une machine sans magasiner de matériel alentour.
        /// </summary>
        public async Task<ApiResult> InitierValidationAsync(string shortKey, string hardwareId)
        {
            // Sent to the activation endpoint with only the key and hardware ID; the optional
            // printer fields of AppelerApiAsync are not part of this body.
            return await RequeteApiGeneriqueAsync(_apiUrl, new { shortKey, hardwareId });
        }

        /// <summary>
        /// Vérifie auprès du serveur si l'admin a validé la liaison matérielle par l'ID court sécurisé (token).
        /// </summary>
        public async Task<ApiResult> VerifierStatutLiaisonAPIAsync(string token, string hardwareId)
        {
            // Uses a fixed endpoint rather than _apiUrl, so changing the constructor argument does
            // not move this call.
            string urlTmp = "https://licensing.example/licence/requete/verifier-liaison/";
            return await RequeteApiGeneriqueAsync(urlTmp, new { token, hardwareId });
        }

        /// <summary>
        /// 🚀 MOTEUR INTERNE CENTRALISÉ : Exécute les requêtes HTTP, sérialise, signe en HMAC et gère les exceptions.
        /// </summary>
        private async Task<ApiResult> RequeteApiGeneriqueAsync(string url, object payload)
        {
            // Never throws to the caller: each failure becomes an ApiResult with valid false, a
            // message and an Error code that callers such as VerifierMiseAJourAsync test by
            // string.
            try
            {
                // Sérialisation de l'objet anonyme passé en paramètre
                string jsonString = JsonSerializer.Serialize(payload);

                // The request is disposed after the call, so each call builds a new message and
                // signs it again.
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                // Application de la signature HMAC-SHA256
                SignerRequete(request, jsonString);

                using var response = await _httpClient.SendAsync(request);
                string responseBody = await response.Content.ReadAsStringAsync();

                // Only 5xx and 404 are turned into exceptions; EnsureSuccessStatusCode then throws
                // HttpRequestException, reported as NETWORK_ERROR. Other 4xx answers keep their
                // body, which is parsed below so the server's own error code and message reach the
                // caller.
                if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    response.EnsureSuccessStatusCode();
                }

                // Case-insensitive matching lets server fields such as error fill properties named
                // with a different case, such as Error.
                var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = JsonSerializer.Deserialize<ApiResult>(responseBody, jsonOptions);

                // A body that is the JSON literal null deserializes to null and is reported as an
                // empty response with no Error code. An empty body throws JsonException and
                // becomes BAD_JSON.
                return result ?? new ApiResult { valid = false, message = "La réponse du serveur est vide." };
            }
            catch (HttpRequestException)
            {
                // Covers DNS or connection failures and the status codes forced into exceptions
                // above.
                return new ApiResult { valid = false, message = "Impossible de contacter le serveur.", Error = "NETWORK_ERROR" };
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 10-second timeout as this exception.
                return new ApiResult { valid = false, message = "Le serveur met trop de temps à répondre.", Error = "TIMEOUT" };
            }
            catch (JsonException jsonEx)
            {
                return new ApiResult { valid = false, message = "Les données du serveur sont illisibles. " + jsonEx.Message, Error = "BAD_JSON" };
            }
            catch (Exception)
            {
                return new ApiResult { valid = false, message = "Erreur système inattendue.", Error = "SYSTEM_ERROR" };
            }
        }
        /// <summary>
        /// Succeeds only when the server accepts the key and returns a certificate that passes
        /// local checks. Server refusals are shown to the user with the server's message; a
        /// certificate rejected locally returns false without a dialog.
        /// </summary>
        public async Task<bool> ValiderAsync(string shortKey, string hardwareId)
        {
            ApiResult result = await AppelerApiAsync(shortKey, hardwareId);

            if (!result.valid || string.IsNullOrEmpty(result.fullKey))
            {
                W_MessageBox.AfficherMessageBox(W_ActiverLicence._lang.GetFromPage("Erreur_Generique", "err_Licence"), result.message, "erreur", Application.Current.MainWindow);
                return false;
            }

            // Saves the certificate without clearing installed machines and without a global purge
            // on failure, as an online resynchronisation.
            return VerifierLicenceLocalement(result.fullKey, hardwareId, true, false, false, true);
        }

        /// <summary>
        /// Like the two-argument overload, but also sends the machine details and then requires
        /// printerID to appear in the authorized machines list of the accepted certificate.
        /// </summary>
        public async Task<bool> ValiderAsync(string shortKey, string hardwareId, string printerID, string printerName, string categorieMachine)
        {

            // A blank printer ID returns false before any network call and without a message.
            if (string.IsNullOrWhiteSpace(printerID))
            {
                return false;
            }
            ApiResult result = await AppelerApiAsync(shortKey, hardwareId, printerID, printerName, categorieMachine);

            if (!result.valid || string.IsNullOrEmpty(result.fullKey))
            {
                W_MessageBox.AfficherMessageBox(W_ActiverLicence._lang.GetFromPage("Erreur_Generique", "err_Licence"), result.message, "erreur", Application.Current.MainWindow);
                return false;
            }

            bool estCertifValide;

            // This call fills W_ActiverLicence.ImprimantesAutorisees, which the next check reads,
            // so the order of the two checks matters.
            estCertifValide = VerifierLicenceLocalement(result.fullKey, hardwareId, true, false, false, true);


            if (!estCertifValide)
            {
                W_MessageBox.AfficherMessageBox(W_ActiverLicence._lang.GetFromPage("Erreur_Generique", "err_Licence"), W_ActiverLicence._lang.GetFromPage("ActiverLicence", "err_certificat_machine"), "erreur", Application.Current.MainWindow);
                return false;
            }

            // Ordinal, case-sensitive match of the ID against the list copied from the certificate
            // payload.
            if (W_ActiverLicence.ImprimantesAutorisees == null || !W_ActiverLicence.ImprimantesAutorisees.Contains(printerID))
            {
                W_MessageBox.AfficherMessageBox(W_ActiverLicence._lang.GetFromPage("Erreur_Generique", "err_Licence"), W_ActiverLicence._lang.GetFromPage("ActiverLicence", "err_certificat_rsa"), "erreur", Application.Current.MainWindow);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Optional fields left null are still serialized as JSON null properties, and the machine
        /// category is sent under the name category.
        /// </summary>
        private async Task<ApiResult> AppelerApiAsync(string shortKey, string hardwareId, string printerID = null, string printerName = null, string categorieMachine = null)
        {
            // On regroupe les données dans la liaison de requête anonyme
            return await RequeteApiGeneriqueAsync(_apiUrl, new
            {
                shortKey = shortKey,
                hardwareId = hardwareId,
                printerID = printerID,
                printerName = printerName,
                category = categorieMachine
            });
        }
        #endregion SAISIE CLÉ ET VÉRIFICATION EN LIGNE

        #region VALIDATION CRYPTO HORS LIGNE LOCALE ET AFFECTATION DES VARIABLES
        /// <summary>
        /// Returns true only when every step passes: Base64 and JSON container parsing, RSA
        /// signature, hardware ID, issue-date and clock checks, stored clock and epoch check,
        /// expiry and lease dates, and the optional save. On success it copies the payload into
        /// static W_ActiverLicence properties. The flags change the clock rule
        /// (estResynchronisationEnLigne), saving (sauvegarder), clearing installed machines
        /// (purgerMachines) and whether failures clear in-memory rights (appliquerEchecGlobal).
        /// </summary>
        public bool VerifierLicenceLocalement(string fullKey, string currentHardwareId, bool sauvegarder = false, bool purgerMachines = true, bool appliquerEchecGlobal = true, bool estResynchronisationEnLigne = false)
        {
            var logger = new ElvoLio.Controleur.Indispensable.Gestion_Des_Logs();
            logger.getReadLog(Gestion_Des_Logs.info, "--- DÉBUT VÉRIFICATION CRYPTOGRAPHIQUE LOCALE");

            // When appliquerEchecGlobal is false, a failure only returns false and leaves current
            // in-memory rights unchanged; online callers use this so a bad refreshed certificate
            // does not end a valid session.
            void EchecSilencieux(bool marquerExpire = false)
            {
                if (appliquerEchecGlobal)
                {
                    if (marquerExpire) W_ActiverLicence.EstExpire = true;
                    W_ActiverLicence.PurgerDroitsMemoire();
                }
            }

            try
            {
                // 1. DÉSÉRIALISATION DESCOLIS
                byte[] containerBytes = Convert.FromBase64String(fullKey);
                // The key is Base64 of a UTF-8 JSON container holding a payload object and a
                // Base64 signature; invalid Base64 throws and ends in the catch block.
                string containerJson = Encoding.UTF8.GetString(containerBytes);

                LicenseContainer? container = JsonSerializer.Deserialize<LicenseContainer>(containerJson);

                if (container == null || string.IsNullOrEmpty(container.signature))
                {
                    EchecSilencieux(false);
                    return false;
                }

                // The signature covers the payload's original JSON text, so the raw text is used
                // as is; re-serializing the parsed object could change spacing or field order and
                // break verification.
                string payloadJsonString = container.payload.GetRawText();
                if (string.IsNullOrEmpty(payloadJsonString))
                {
                    EchecSilencieux(false);
                    return false;
                }

                // 2. VÉRIFICATION DE LA SIGNATURE RSA
                byte[] payloadBytes;

                // The public key comes from SecurityVault, not from the constructor's key path
                // argument.
                using var rsa = SecurityVault.ChargerClePubliqueSecurisee();

                payloadBytes = Encoding.UTF8.GetBytes(payloadJsonString);
                byte[] receivedSignature = Convert.FromBase64String(container.signature);

                // RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the raw payload text; any
                // change to that text fails here.
                if (!rsa.VerifyData(payloadBytes, receivedSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    logger.getReadLog(Gestion_Des_Logs.critique, "[CRYPTO] ❌ Signature RSA invalide !");
                    EchecSilencieux(marquerExpire: false);
                    return false;
                }

                // 3. EXTRACTION DES DONNÉES ET CONTRÔLE MÉTIER
                var payload = JsonSerializer.Deserialize<LicensePayload>(payloadJsonString);
                // A payload with no licence ID is refused because the ID keys the stored clock
                // state checked below.
                if (payload == null || string.IsNullOrWhiteSpace(payload.licenseId)) { EchecSilencieux(false); return false; }

                // Exact, case-sensitive comparison, so a certificate issued for another machine is
                // refused even when valid.
                if (!string.Equals(payload.hardwareId, currentHardwareId, StringComparison.Ordinal))
                {
                    logger.getReadLog(Gestion_Des_Logs.critique, "[MÉTIER] ❌ L'ID Matériel ne correspond pas à ce PC.");
                    EchecSilencieux(false); return false;
                }

                // Holds the current local clock in UTC; it is compared with the certificate's
                // issue date next.
                DateTimeOffset issuedTimeUtc = DateTimeOffset.UtcNow;
                if (!TryParseIso8601AvecFuseau(payload.issuedDate, out DateTimeOffset validCertifUtc))
                {
                    logger.getReadLog(Gestion_Des_Logs.critique, "[TEMPS] ❌ Date d'émission (issuedDate) absente ou sans fuseau ISO-8601.");
                    EchecSilencieux(false);
                    return false;
                }

                // Online, the local clock must be within two hours of the issue date either way:
                // issued at 12:00 UTC, a local 14:30 is 2.5 hours off and fails. Offline, only a
                // clock set back more than two hours before issue fails: issued at 12:00, a local
                // 09:30 is earlier than 10:00 and fails, while any later time passes.
                if (estResynchronisationEnLigne)
                {
                    // Failing here does not mark the licence expired, since it comes from a wrong
                    // system clock while online.
                    if (Math.Abs((issuedTimeUtc - validCertifUtc).TotalHours) > 2.0)
                    {
                        logger.getReadLog(Gestion_Des_Logs.erreur, "[TEMPS] L'horloge Windows est désynchronisée par rapport au serveur.");
                        if (appliquerEchecGlobal || Application.Current?.MainWindow is W_ActiverLicence)
                        {
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                W_MessageBox.AfficherMessageBox(
                                 W_ActiverLicence._lang.GetFromPage("ActiverLicence", "Horloge_pas_synchro"),
                                 W_ActiverLicence._lang.GetFromPage("ActiverLicence", "heure_ou_date_pas_ok"),
                                 "attention",
                                 Application.Current.MainWindow
                                 );
                            });
                        }
                        EchecSilencieux(false);
                        return false;
                    }
                }
                else
                {
                    // Offline, this failure marks the licence expired.
                    if (issuedTimeUtc < validCertifUtc.AddHours(-2.0))
                    {
                        logger.getReadLog(Gestion_Des_Logs.critique, "[TEMPS] ❌ Horloge PC reculée avant la date d'émission du serveur !");
                        EchecSilencieux(marquerExpire: true);
                        return false;
                    }
                }

                // 🚀 PROTECTION : L'Epoch attendu est forcé à 1 minimum pour valider la rétro-compatibilité
                int epochAttendu = (payload.epoch > 0) ? payload.epoch : 1;
                // Dated licences are Demo licences or those with a real expiry or lease date; the
                // literal "null" counts as absent.
                bool estLicenceAvecDate = string.Equals(payload.type, "Demo", StringComparison.OrdinalIgnoreCase) ||
                                         ((!string.IsNullOrEmpty(payload.expiryDate) && payload.expiryDate != "null") ||
                                          (!string.IsNullOrEmpty(payload.leaseExpiryDate) && payload.leaseExpiryDate != "null"));

                // The fifth argument is true only for a dated licence checked offline without
                // saving; the sixth is true when resynchronising online or saving. A refusal marks
                // the licence expired.
                if (!ProtectionLicenceAES.VerifierEtAvancerHorlogeSecurisee(currentHardwareId, payload.licenseId, validCertifUtc, epochAttendu, estLicenceAvecDate && !estResynchronisationEnLigne && !sauvegarder, estResynchronisationEnLigne || sauvegarder))
                {
                    logger.getReadLog(Gestion_Des_Logs.critique, "[TEMPS/REPLAY] ❌ Recul d'horloge, sys_clock.lconfig supprimé, ou rejeu d'ancien certificat !");
                    EchecSilencieux(marquerExpire: true); return false;
                }

                // Expiry checks use the reference date held by ProtectionLicenceAES after the
                // previous call, not DateTimeOffset.UtcNow.
                DateTimeOffset nowUtc = ProtectionLicenceAES.ObtenirDateReferenceMemoireUtc();

                // An expiry date that cannot be parsed is treated the same as one already past.
                if (!string.IsNullOrEmpty(payload.expiryDate) && payload.expiryDate != "null")
                {
                    if (!TryParseIso8601AvecFuseau(payload.expiryDate, out DateTimeOffset expiryUtc) || expiryUtc < nowUtc)
                    {
                        logger.getReadLog(Gestion_Des_Logs.erreur, "[MÉTIER] ❌ La licence est expirée ou sa date est invalide.");
                        EchecSilencieux(marquerExpire: true); return false;
                    }
                }

                // The lease date is checked separately from the expiry date, and the same
                // unparsable-means-expired rule applies.
                if (!string.IsNullOrEmpty(payload.leaseExpiryDate) && payload.leaseExpiryDate != "null")
                {
                    if (!TryParseIso8601AvecFuseau(payload.leaseExpiryDate, out DateTimeOffset leaseUtc) || leaseUtc < nowUtc)
                    {
                        logger.getReadLog(Gestion_Des_Logs.erreur, "[MÉTIER] ❌ Le bail hors ligne a expiré, reconnexion au serveur requise.");
                        EchecSilencieux(marquerExpire: true); return false;
                    }
                }

                // 8. SAUVEGARDE LOCALE DU CERTIF ACTIVÉ
                if (sauvegarder)
                {
                    // The certificate is saved only after all checks pass, so a rejected key never
                    // replaces the stored one.
                    string nouveauChemin = ProtectionLicenceAES.ObtenirCheminCache();

                    if (!ProtectionLicenceAES.SauvegarderLicenceUltraSecurisee(fullKey, payload.hardwareId, nouveauChemin))
                    {
                        logger.getReadLog(Gestion_Des_Logs.critique, "[DISQUE] ❌ Échec d'écriture de local_policy.lconfig !");
                        EchecSilencieux(false); return false;
                    }

                    // Clearing the installed machines also saves the configuration at once.
                    // Callers in this file pass false, so only callers using the default keep this
                    // behaviour.
                    if (purgerMachines)
                    {
                        if (AppConfig.Current?.MachinesInstallees != null)
                        {
                            AppConfig.Current.MachinesInstallees.Clear();
                            AppConfig.Save();
                        }
                    }
                }

                // ASSIGNATIONS DES PROPRIÉTÉS MÉMOIRE (Very Important : Copie exacte des champs filtrés)
                W_ActiverLicence.EstExpire = false;
                W_ActiverLicence.TypeDeLicence = payload.type;
                W_ActiverLicence.ShortKeyActive = payload.shortKey;
                W_ActiverLicence.DateExpirationStr = payload.expiryDate;
                W_ActiverLicence.DateFinBailStr = payload.leaseExpiryDate;
                W_ActiverLicence.LicenseId = payload.licenseId;
                // A payload without a user ID sets the connected user ID to 0.
                W_ActiverLicence.IdUtilisateurConnecte = payload.idUser ?? 0;
                W_ActiverLicence.MaxImprimantes = payload.maxPrinters;
                W_ActiverLicence.MaxJetEncre = payload.maxJetDEncre;
                W_ActiverLicence.MaxBanderolage = payload.maxBanderoleuse;
                W_ActiverLicence.MaxGravure = payload.maxGraveuse;
                W_ActiverLicence.MaxTraceur = payload.maxTraceur;
                W_ActiverLicence.MaxPrintAndCut = payload.maxPrintAndCut;
                W_ActiverLicence.MaxLaser = payload.maxLaser;
                // Copied into a new list so later changes to the list do not affect the parsed
                // payload; a missing list becomes empty, which makes every printer check in
                // ValiderAsync fail.
                W_ActiverLicence.ImprimantesAutorisees = payload.authorizedMachines != null ?
                    new List<string>(payload.authorizedMachines) : new List<string>();

                string prenom = payload.prenom ?? "";
                string nom = payload.nom ?? "";
                // Trimming drops the joining space when one part is empty, so a first name alone
                // gives just that name.
                W_ActiverLicence.NomPrenomClient = (prenom + " " + nom).Trim();

                string p = !string.IsNullOrEmpty(prenom) ? prenom[0].ToString().ToUpperInvariant() : "";
                string n = !string.IsNullOrEmpty(nom) ? nom[0].ToString().ToUpperInvariant() : "";
                // Built from the first character of each name, upper-cased: first name marie with
                // an empty last name gives M. When both names are empty it falls back to OP.
                W_ActiverLicence.NomPrenomClientInitials = (!string.IsNullOrEmpty(p) || !string.IsNullOrEmpty(n)) ? (p + n) : "OP";

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including bad Base64, malformed JSON or a missing payload
                // property, ends here and fails without marking the licence expired.
                logger.getReadLog(Gestion_Des_Logs.erreur, "[ERREUR CRYPTO/MÉTIER] : " + ex.Message);
                EchecSilencieux();
                return false;
            }
        }
        #endregion VALIDATION CRYPTO HORS LIGNE LOCALE ET AFFECTATION DES VARIABLES
    }

    // Modèle de classe pour sérialiser / protéger le compteur en JSON
    public class HorlogeSecuriseeState
    {
        /// <summary>
        /// Stored as tick counts rather than date objects, so the state serializes as plain
        /// numbers.
        /// </summary>
        public long LastUtcTicks { get; set; }
        public long MaxIssuedUtcTicks { get; set; }
        public string LicenseId { get; set; } = "";
        /// <summary>
        /// Defaults to 1, the same floor VerifierLicenceLocalement applies to a payload epoch of
        /// zero or less.
        /// </summary>
        public int MaxEpoch { get; set; } = 1;
        public bool IsRevoked { get; set; } = false;
    }
}
