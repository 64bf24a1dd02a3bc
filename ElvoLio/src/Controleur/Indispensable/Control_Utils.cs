/*
 * Groups helpers shared by the UI and the update path: walking the WPF visual tree, picking ZIndex
 * values, converting between pixels and the user's unit, gating features and printers on the
 * licence, and hashing, protecting or encrypting secrets. The tree helpers climb or descend with
 * VisualTreeHelper and give null, false or an empty result when nothing matches. The crypto
 * helpers come in pairs that must agree on format: HashPassword with VerifyPassword,
 * ProtectSecretLocal with UnprotectSecretLocal, ChiffrerAvecMotDePasse with
 * DechiffrerAvecMotDePasse. Update checks are layered: VerifierManifesteMiseAJourRsa binds
 * version, URL and installer hash under one RSA signature, and VerifierInstalleurMiseAJour checks
 * a downloaded file against such a hash, its Authenticode signature and its certificate identity.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines.Drivers;
using ElvoLio.Settings;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Diagnostics;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ElvoLio;


namespace ElvoLio.Controleur.Indispensable
{
    /// <summary>
    /// Static members hold application-wide constants and the security checks; the tree and unit
    /// helpers are instance methods, so callers need an instance even though those methods share no
    /// instance state.
    /// </summary>
    public class Control_Utils
    {

        /// <summary>
        /// Falls back to the fixed string when the assembly carries no version, so callers always
        /// get a non-null value.
        /// </summary>
        public static string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.0.0.0";
        public static string versionSave = "0.8";
        public static string editeur = "CalleLin";
        public static string logiciel { get { return "ElvoLio"; } }
        public static string extentionFichier = ".xprint";
        public static string icon = @"Resources\icon\logo_elvolio.ico";

        /// <summary>
        /// All data folders sit side by side under the per-user local application data folder, in a
        /// subfolder named after the software; these fields only build paths and do not create the
        /// folders.
        /// </summary>
        public static string logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), logiciel, "logs");
        public static string configDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), logiciel, "configs");
        public static string saveDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), logiciel, "saves");
        public static string printDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), logiciel, "prints");
        public static string imageDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), logiciel, "images");
        public static string MasqueDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), logiciel, "Masque");
        public Grid? gridSelectionTemp;

        /// <summary>
        /// Thumbprint SHA1 (40 hex, sans espaces) du certificat de signature Authenticode.
        /// Laissez une chaîne vide pour autoriser tout certificat dont le Subject contient
        /// <c>CalleLin</c>, <c>Telratix</c>, <c>Pritevia</c> ou <c>ElvoLio</c> (déconseillé en production).
        /// </summary>
        public const string CertificatEditeurThumbprint = "";

        /// <summary>
        /// Declared with Unicode and an exact entry point so the marshaller binds WinVerifyTrust
        /// directly; a return of zero means the file's signature was accepted.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Passed as the action identifier so WinVerifyTrust applies its generic Authenticode
        /// verification policy.
        /// </summary>
        private static readonly Guid WintrustActionGenericVerifyV2 = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Marshalled into unmanaged memory and pointed to from WinTrustData.pFile, so field order
        /// and sizes must match the native layout; cbStruct is filled from Marshal.SizeOf so the
        /// API can check the structure size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public nint pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }

        /// <summary>
        /// Passed by reference to WinVerifyTrust; fields left at zero (callbacks, state handle,
        /// signature settings) mean no extra policy data, and the sequential layout must stay in
        /// the native order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        /// <summary>
        /// Each property reads the application resource dictionary on every access, so theme
        /// changes show up immediately; the key must exist and hold a SolidColorBrush, otherwise
        /// the cast or the .Color access throws.
        /// </summary>
        public static Color CouleurNoir => ((SolidColorBrush)Application.Current.Resources["Couleur_Menu_Noir"]).Color;
        public static Color CouleurBleuClair => ((SolidColorBrush)Application.Current.Resources["Couleur_Bleu_Clair"]).Color;
        public static Color CouleurBleu => ((SolidColorBrush)Application.Current.Resources["Couleur_Bleu"]).Color;
        public static Color Couleur_Back_TextBox => ((SolidColorBrush)Application.Current.Resources["Couleur_Back_TextBox"]).Color;
        public static Color CouleurTransparent => ((SolidColorBrush)Application.Current.Resources["Couleur_Transparent"]).Color;
        public static Color CouleurDisabled => ((SolidColorBrush)Application.Current.Resources["Couleur_Disabled"]).Color;

        /// <summary>
        /// Starts from the element's parent, so an element that is itself a Grid is not returned;
        /// gives the nearest enclosing Grid or null at the top of the tree.
        /// </summary>
        public Grid FindParentGrid(UIElement element)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null)
            {
                if (parent is Grid grid)
                {
                    return grid;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
        /// <summary>
        /// Depth-first, pre-order: a matching child is added before its own descendants, and
        /// matches nested inside a match are still collected. A null parent gives an empty list.
        /// </summary>
        public List<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            var children = new List<T>();
            if (parent == null)
            {
                return children;
            }

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    children.Add(typedChild);
                }

                children.AddRange(FindChildren<T>(child));
            }

            return children;
        }

        /// <summary>
        /// Walks up from the keyboard-focused element; returns false as soon as the grid itself or
        /// one of its ancestors-of-focus equals the grid. No focused element at all counts as
        /// outside and gives true.
        /// </summary>
        public bool IsFocusOutsideGrid(Grid grid)
        {
            DependencyObject parent = Keyboard.FocusedElement as DependencyObject;
            while (parent != null)
            {
                if (parent == grid)
                {
                    return false;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return true;
        }
        /// <summary>
        /// Depth-first search returning the first element whose Name matches exactly. Children that
        /// are not FrameworkElement are skipped together with their whole subtree, unlike
        /// GetAllChildren, which descends through them.
        /// </summary>
        public FrameworkElement? FindElementByName(DependencyObject parent, string name)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                if (VisualTreeHelper.GetChild(parent, i) is FrameworkElement child)
                {
                    if (child.Name == name)
                        return child;

                    FrameworkElement? found = FindElementByName(child, name);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }
        /// <summary>
        /// Recursive climb that skips the starting element itself; returns the nearest ancestor of
        /// type T, or null when the root is reached or child is null.
        /// </summary>
        public T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            if (child == null)
            {
                return null;
            }

            DependencyObject parent = VisualTreeHelper.GetParent(child);

            if (parent == null)
            {
                return null;
            }

            if (parent is T typedParent)
            {
                return typedParent;
            }

            return FindParent<T>(parent);
        }
        /// <summary>
        /// Like FindParentGrid, the element itself is excluded even if it is a Canvas.
        /// </summary>
        public Canvas FindParentCanvas(FrameworkElement element)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is Canvas))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as Canvas; // Retourne le Canvas trouvé ou null
        }

        /// <summary>
        /// Vérifie si le logiciel peut lancer une fonctionnalité spécifique.
        /// Validité : <see cref="W_ActiverLicence.VerifierValiditeEnContinu"/>.
        /// Les fonctionnalités avancées sont réservées aux licences "Pro", "ProTemp" et "DEMO".
        /// </summary>
        public static bool FonctionnaliteAutorisee(string fonctionnalite)
        {
            // Blank feature names are rejected before the licence is consulted.
            if (string.IsNullOrWhiteSpace(fonctionnalite))
            {
                return false;
            }

            // Licence validity is checked on every call, so an expired licence blocks even the
            // basic features.
            if (!W_ActiverLicence.VerifierValiditeEnContinu())
            {
                return false;
            }

            // Upper-casing makes the type comparison case-insensitive; a null type becomes empty
            // and is refused just below.
            string type = (W_ActiverLicence.TypeDeLicence ?? "").ToUpperInvariant();
            if (string.IsNullOrEmpty(type))
            {
                return false;
            }

            // Contains("PRO") accepts any type holding those letters, e.g. "ProTemp" becomes
            // "PROTEMP" and passes, while "DEMO" must match exactly. Feature names in the switch
            // are matched case-sensitively, and unknown names fall to false.
            bool sousLicenceSimple = type.Contains("PRO") || type == "DEMO";

            // Fonctionnalités accessibles avec toute licence valide
            return fonctionnalite switch
            {
                "Texte" or "Date" or "Code" or "Formes" or "Image" or "Impression" => true,
                // Fonctionnalités réservées à Pro / ProTemp / DEMO
                "Variables" or "Listes" or "Synchro" or "Utilisateur" => sousLicenceSimple,
                _ => false
            };
        }

        /// <summary>
        /// Vérifie si une imprimante est autorisée par la licence côté client.
        /// </summary>
        public static bool VerifierLicencePourImpression(string idUniqueMachine)
        {
            // A printer is allowed only when its unique id appears in the licence's list; a
            // missing list refuses every printer.
            if (string.IsNullOrWhiteSpace(idUniqueMachine))
            {
                return false;
            }

            if (!W_ActiverLicence.VerifierValiditeEnContinu())
            {
                return false;
            }

            return W_ActiverLicence.ImprimantesAutorisees != null &&
                   W_ActiverLicence.ImprimantesAutorisees.Contains(idUniqueMachine);
        }

        /// <summary>
        /// Returns one below the lowest ZIndex so a new element goes under all others, e.g. ZIndex
        /// values 3 and 5 give 2. An empty canvas gives int.MaxValue - 1.
        /// </summary>
        public int getRetournerLaHauteurLaPlusBasse(Canvas canvas)
        {
            try
            {
                if (canvas == null) return (-100);

                int minimumHauteur = int.MaxValue;

                // The foreach casts each child to Grid; a child of another type makes the cast
                // throw and the catch returns -100, as for a null canvas.
                foreach (Grid uiel in canvas.Children)
                {
                    int zIndex = Panel.GetZIndex(uiel);
                    if (zIndex < minimumHauteur)
                    {
                        minimumHauteur = zIndex;
                    }
                }
                return (minimumHauteur - 1);
            }
            catch { return (-100); }

        }
        /// <summary>
        /// Returns one above the highest ZIndex among the Grid children. A null canvas gives 100
        /// and a canvas without Grid gives int.MinValue + 1.
        /// </summary>
        public int GetRetournerLaHauteurLaPlusHaute(Canvas canvas)
        {
            // Unlike the lowest-height helper, OfType skips non-Grid children instead of failing;
            // for ZIndex values 3 and 5 the result is 6, placing a new element on top.
            if (canvas == null) return (100);

            int maximumHauteur = int.MinValue;

            foreach (Grid uiel in canvas.Children.OfType<Grid>())
            {
                int zIndex = Panel.GetZIndex(uiel);
                if (zIndex > maximumHauteur)
                {
                    maximumHauteur = zIndex;
                }
            }

            return maximumHauteur + 1;
        }
        /// <summary>
        /// Looks only at the direct children of the grid and returns the first Path in Children
        /// order, or null if there is none.
        /// </summary>
        public System.Windows.Shapes.Path FindSiblingPath(Grid grid)
        {
            // Parcours tous les enfants de la Grid
            foreach (UIElement child in grid.Children)
            {
                // Vérifie si l'enfant est un Path
                if (child is System.Windows.Shapes.Path path)
                {
                    return path; // Retourne le Path trouvé
                }
            }

            // Si aucun Path n'est trouvé, retourne null
            return null;
        }
        /// <summary>
        /// Same upward walk as FindParentCanvas, excluding the element itself; null when no Border
        /// encloses it.
        /// </summary>
        public Border FindParentBorder(FrameworkElement element)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is Border))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as Border; // Retourne la Border trouvée ou null
        }

        /// <summary>
        /// Returns null when there is no current main window or it is not a W_Principal.
        /// </summary>
        public Grid findGridFocus()
        {
            return (Application.Current.MainWindow as W_Principal)?.gridFocus;

        }
        /// <summary>
        /// Accepts both comma and dot as decimal separator by turning commas into dots: "3,5"
        /// parses as 3.5, but "1,000" becomes "1.000" and is read as 1, and "1.234,5" becomes
        /// "1.234.5" and fails. NumberStyles.Any also allows signs, exponents and surrounding
        /// whitespace.
        /// </summary>
        public bool IsNumeric(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Replace(',', '.');

            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }
        /// <summary>
        /// Converts a value in the user's unit to pixels at the fixed DPI: 25.4 mm gives 25.4 * 300
        /// / 25.4 = 300, and 1 inch gives 300. Any unit other than "mm" or "inch", or a missing
        /// configuration, returns the value unchanged.
        /// </summary>
        public double convertirAuFormatUtilisateur(double value)
        {
            string unitUsed = AppConfig.Current?.Proprieter?.uniterDeMesure ?? "px";
            return unitUsed switch
            {
                "mm" => Math.Round(value * DPI / 25.4, 2),
                "inch" => Math.Round(value * DPI),
                _ => value,
            };
        }

        /// <summary>
        /// Inverse of convertirAuFormatUtilisateur, rounded to two decimals: 300 px gives 25.4 mm
        /// or 1 inch.
        /// </summary>
        public double convertirPxAuFormatUtilisateur(double value)
        {
            string unitUsed = AppConfig.Current?.Proprieter?.uniterDeMesure ?? "px";
            return unitUsed switch
            {
                "mm" => Math.Round(value * 25.4 / DPI, 2),
                "inch" => Math.Round(value / DPI, 2),
                _ => value,
            };
        }
        /// <summary>
        /// 300 dots per inch.
        /// </summary>
        private const double DPI = 300;
        /// <summary>
        /// Always converts to millimetres regardless of the configured unit, e.g. 600 px gives 600
        /// * 25.4 / 300 = 50.8.
        /// </summary>
        public static double convertirPxEnMm(double value)
        {
            return Math.Round(value * 25.4 / DPI, 2);
        }

        /// <summary>
        /// Hash un mot de passe via PBKDF2-SHA256 (100 000 itérations, sel 16 octets).
        /// Format de sortie : <c>PBKDF2$&lt;salt_base64&gt;$&lt;hash_base64&gt;</c>.
        /// </summary>
        public static string HashPassword(string password)
        {
            // An empty password is refused here, so stored hashes never come from an empty string;
            // VerifyPassword handles the empty stored value separately.
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Le mot de passe ne peut pas être vide.", nameof(password));
            }

            // A fresh random salt per call means hashing the same password twice gives different
            // strings; only VerifyPassword can compare them.
            var salt = RandomNumberGenerator.GetBytes(16);
            // Iteration count, algorithm and 32-byte length must stay identical in VerifyPassword,
            // otherwise existing hashes no longer match.
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
            return "PBKDF2$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Vérifie un mot de passe en clair par rapport à un hash stocké.
        /// Un hash stocké vide n'accepte qu'un mot de passe vide.
        /// </summary>
        public static bool VerifyPassword(string password, string storedHash)
        {
            // An empty stored hash stands for no password being set, so only an empty or null
            // input matches it.
            if (string.IsNullOrEmpty(storedHash))
            {
                return string.IsNullOrEmpty(password);
            }
            if (!storedHash.StartsWith("PBKDF2$", StringComparison.Ordinal))
            {
                return false;
            }
            // Base64 never contains '$', so a well-formed value splits into exactly three parts:
            // the prefix, 24 characters of salt and 44 characters of hash. Malformed base64 in
            // either part makes FromBase64String throw rather than return false.
            var parts = storedHash.Split('$');
            if (parts.Length != 3)
            {
                return false;
            }
            var salt = Convert.FromBase64String(parts[1]);
            var expected = Convert.FromBase64String(parts[2]);
            var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, 100_000, HashAlgorithmName.SHA256, 32);
            // Constant-time comparison so the time taken does not depend on how many leading bytes
            // match.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        /// <summary>
        /// Chiffre localement un secret avec DPAPI (CurrentUser) + sel interne de l'application.
        /// Retourne une chaîne : "DPAPI:&lt;base64&gt;".
        /// </summary>
        public static string ProtectSecretLocal(string plainText)
        {
            // Empty input gives an empty string rather than a "DPAPI:" value, and
            // UnprotectSecretLocal maps empty back to empty.
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            byte[] data = Encoding.UTF8.GetBytes(plainText);
            // The same internal salt must be supplied to Unprotect; a different value makes
            // decryption fail.
            byte[] entropy = SecurityVault.ObtenirSelInterneBytes();
            // CurrentUser scope ties the result to this Windows account, so the text cannot be
            // decrypted under another user.
            byte[] protectedData = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            return "DPAPI:" + Convert.ToBase64String(protectedData);
        }

        /// <summary>
        /// Déchiffre une valeur DPAPI locale produite par <see cref="ProtectSecretLocal"/>.
        /// </summary>
        public static string UnprotectSecretLocal(string encryptedText)
        {
            // "NaN" is treated like an empty value and yields an empty string instead of an
            // exception.
            if (string.IsNullOrEmpty(encryptedText) || encryptedText == "NaN")
            {
                return string.Empty;
            }

            if (!encryptedText.StartsWith("DPAPI:", StringComparison.Ordinal))
            {
                throw new CryptographicException("Format de secret DPAPI non reconnu.");
            }

            // Skips the six characters of the "DPAPI:" prefix before base64 decoding.
            byte[] protectedData = Convert.FromBase64String(encryptedText.Substring(6));
            byte[] entropy = SecurityVault.ObtenirSelInterneBytes();
            byte[] data = ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Chiffre un contenu avec un mot de passe partagé manuellement.
        /// Format binaire sérialisé en base64.
        /// </summary>
        public static string ChiffrerAvecMotDePasse(string plainText, string password)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentException("Le contenu à chiffrer est vide.", nameof(plainText));
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Le mot de passe de chiffrement est vide.", nameof(password));
            }

            // Paramètres de chiffrement AES-GCM
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            // AesGcm's maximum sizes are a 12-byte nonce and a 16-byte tag; a random salt and
            // nonce per call make each output unique even for the same text and password.
            byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedBytes = new byte[plainBytes.Length];
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

            // The key is wiped right after encryption; the using disposes the AES-GCM instance at
            // the end of the method.
            using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            aesGcm.Encrypt(nonce, plainBytes, encryptedBytes, tag);
            CryptographicOperations.ZeroMemory(key);

            // Structure du buffer : Magic(4) | Salt(16) | Nonce(12) | Tag(16) | Ciphertext(N)
            byte[] resultBuffer = new byte[4 + salt.Length + nonce.Length + tag.Length + encryptedBytes.Length];
            // The four marker bytes begin the buffer and are checked in this order by
            // DechiffrerAvecMotDePasse before any decryption.
            resultBuffer[0] = (byte)'X'; // 0x58
            resultBuffer[1] = (byte)'P'; // 0x50
            resultBuffer[2] = (byte)'G'; // 0x47
            resultBuffer[3] = (byte)'1'; // 0x31

            // With a 16-byte salt, 12-byte nonce and 16-byte tag the header is 48 bytes, so a
            // 5-byte UTF-8 text gives 53 bytes and a 72-character base64 string.
            Buffer.BlockCopy(salt, 0, resultBuffer, 4, salt.Length);
            Buffer.BlockCopy(nonce, 0, resultBuffer, 4 + salt.Length, nonce.Length);
            Buffer.BlockCopy(tag, 0, resultBuffer, 4 + salt.Length + nonce.Length, tag.Length);
            Buffer.BlockCopy(encryptedBytes, 0, resultBuffer, 4 + salt.Length + nonce.Length + tag.Length, encryptedBytes.Length);

            return Convert.ToBase64String(resultBuffer);
        }

        /// <summary>
        /// Déchiffre un contenu avec un mot de passe partagé manuellement.
        /// </summary>
        public static string DechiffrerAvecMotDePasse(string cipherBase64, string password)
        {
            if (string.IsNullOrEmpty(cipherBase64))
            {
                throw new ArgumentException("Le contenu chiffré est vide.", nameof(cipherBase64));
            }
            if (string.IsNullOrEmpty(password))
            {
                // An empty password raises CryptographicException, not ArgumentException, unlike
                // an empty cipher text.
                throw new CryptographicException("Mot de passe requis pour le déchiffrement.");
            }

            byte[] combinedData = Convert.FromBase64String(cipherBase64);

            int nonceSize = AesGcm.NonceByteSizes.MaxSize;
            int tagSize = AesGcm.TagByteSizes.MaxSize;

            // The header size is rebuilt from the same AesGcm maxima used when encrypting, 48
            // bytes, and shorter input or a wrong marker is rejected before any key derivation.
            int headerSize = 4 + 16 + nonceSize + tagSize;
            if (combinedData.Length < headerSize || combinedData[0] != 'X' || combinedData[1] != 'P' || combinedData[2] != 'G' || combinedData[3] != '1')
            {
                throw new CryptographicException("En-tête de chiffrement invalide ou corrompu.");
            }

            byte[] salt = new byte[16];
            byte[] nonce = new byte[nonceSize];
            byte[] tag = new byte[tagSize];

            // Everything after the header is ciphertext; an input of exactly 48 bytes decrypts to
            // an empty string if the tag matches.
            int cipherLength = combinedData.Length - headerSize;
            byte[] ciphertext = new byte[cipherLength];
            byte[] plainText = new byte[cipherLength];

            Buffer.BlockCopy(combinedData, 4, salt, 0, 16);
            Buffer.BlockCopy(combinedData, 4 + 16, nonce, 0, nonceSize);
            Buffer.BlockCopy(combinedData, 4 + 16 + nonceSize, tag, 0, tagSize);
            Buffer.BlockCopy(combinedData, headerSize, ciphertext, 0, cipherLength);

            // Same PBKDF2 parameters as ChiffrerAvecMotDePasse; a wrong password yields a
            // different key, so the tag check inside Decrypt throws.
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

            try
            {
                using var aesGcm = new AesGcm(key, tagSize);
                // Decrypt authenticates the tag before returning, so altered data or a wrong
                // password throws instead of producing garbled text.
                aesGcm.Decrypt(nonce, ciphertext, tag, plainText);
                return Encoding.UTF8.GetString(plainText);
            }
            finally
            {
                // The finally wipes the key whether decryption succeeds or throws.
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>
        /// Instance wrappers that delegate to the DPAPI helpers, so their output carries the same
        /// "DPAPI:" prefix and per-user binding.
        /// </summary>
        public string Encrypt(string plainText)
        {
            return ProtectSecretLocal(plainText);
        }

        public string Decrypt(string cipherText)
        {
            return UnprotectSecretLocal(cipherText);
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; a null input makes Encoding.GetBytes throw.
        /// </summary>
        public string ComputeSha256Hash(string rawData)
        {
            byte[] bContent = Encoding.UTF8.GetBytes(rawData);
            byte[] hash = SHA256.HashData(bContent);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Vérifie la signature Authenticode (WinTrust).
        /// </summary>
        private static bool VerifierIntegriteAuthenticodeWin32(string filePath)
        {
            // The path is copied to unmanaged memory because WinTrustFileInfo stores it as a raw
            // pointer; it is freed in the finally.
            IntPtr pFilePath = Marshal.StringToCoTaskMemUni(filePath);
            IntPtr ppFile = IntPtr.Zero;
            try
            {
                WinTrustFileInfo fileInfo = new()
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                    pcwszFilePath = pFilePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };

                // WinTrustData.pFile must point to a native WinTrustFileInfo, so the struct is
                // copied into a separate allocation that is also freed in the finally.
                ppFile = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
                Marshal.StructureToPtr(fileInfo, ppFile, false);

                // No UI, revocation checked over the whole chain except the root, and no state
                // kept between calls, so no second WinVerifyTrust call is needed to release state.
                WinTrustData winTrustData = new()
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = ppFile,
                    dwStateAction = 0, // WTD_STATEACTION_IGNORE
                    dwProvFlags = 0x00000080 // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };

                // Only a zero result counts as valid; any nonzero status, or an exception during
                // marshalling, gives false.
                uint result = WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref winTrustData);
                return result == 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (ppFile != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ppFile);
                }
                if (pFilePath != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pFilePath);
                }
            }
        }

        /// <summary>
        /// L'URL de mise à jour doit être en HTTPS sur le domaine de l'éditeur.
        /// </summary>
        public static bool EstUrlMiseAJourAutorisee(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // Only absolute URLs are considered, so relative paths are rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            // Plain HTTP and other schemes are refused.
            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            // Accepts the exact host or any subdomain; the leading dot in the suffix check means a
            // host that merely ends with the same letters, without a dot before them, does not
            // match.
            return uri.Host.Equals("editeur-maj.example", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".editeur-maj.example", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Vérifie la signature RSA-SHA256 (PKCS#1) du manifeste de mise à jour émis par le serveur.
        /// Message canonique : <c>version|url|sha256sum_hex_minuscules</c>
        /// (dernière version disponible, URL utilisée pour le téléchargement, SHA256 du setup).
        /// </summary>
        public static bool VerifierManifesteMiseAJourRsa(string? latestVersion, string downloadUrl, string downloadSha256, string? updateSignatureBase64)
        {
            if (string.IsNullOrWhiteSpace(latestVersion) ||
                string.IsNullOrWhiteSpace(downloadUrl) ||
                string.IsNullOrWhiteSpace(downloadSha256) ||
                string.IsNullOrWhiteSpace(updateSignatureBase64))
            {
                return false;
            }

            // The download URL is checked against the allowed host before the signature, so a
            // correctly signed manifest pointing elsewhere is still refused.
            if (!EstUrlMiseAJourAutorisee(downloadUrl))
            {
                return false;
            }

            try
            {
                // Fields are trimmed and the hash lower-cased so the server must sign the same
                // canonical text, e.g. version "2.1", URL U and hash "AB12" give "2.1|U|ab12".
                string messageCanonique = $"{latestVersion.Trim()}|{downloadUrl.Trim()}|{downloadSha256.Trim().ToLowerInvariant()}";
                byte[] dataBytes = Encoding.UTF8.GetBytes(messageCanonique);
                byte[] signatureBytes = Convert.FromBase64String(updateSignatureBase64);

                // Bad base64, a key that cannot be loaded or a signature mismatch all end in false
                // through the catch or the VerifyData result.
                using (var rsa = SecurityVault.ChargerClePubliqueSecurisee())
                {
                    return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Vérifie (1) l'empreinte <c>SHA256</c> complète du setup, (2) la signature Authenticode (intégrité),
        /// (3) le sujet du certificat (CalleLin, ElvoLio, etc.) sans trust store restrictif.
        /// L'empreinte hexadécimale provient du manifeste signé RSA comme dernière brique côté serveur.
        /// </summary>
        public static bool VerifierInstalleurMiseAJour(string exeFilePath, string expectedSha256Hex)
        {
            if (string.IsNullOrWhiteSpace(exeFilePath) || !File.Exists(exeFilePath))
            {
                return false;
            }

            // A SHA-256 hex digest is 64 characters; anything else is refused before the file is
            // read.
            if (string.IsNullOrWhiteSpace(expectedSha256Hex) || expectedSha256Hex.Trim().Length != 64)
            {
                return false;
            }

            try
            {
                // The hash check comes first and is cheapest to reject on; ToHexString yields
                // uppercase, so the comparison ignores case.
                using (var fileStream = File.OpenRead(exeFilePath))
                {
                    byte[] fileHash = SHA256.HashData(fileStream);
                    string actualHash = Convert.ToHexString(fileHash);

                    if (!string.Equals(actualHash, expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                // Authenticode validation confirms the file was not changed since signing and the
                // chain is valid.
                if (!VerifierIntegriteAuthenticodeWin32(exeFilePath))
                {
                    return false;
                }

                // The signer certificate is read from the signed file; a file without an embedded
                // signature makes this throw and the catch returns false.
                using (var x509 = X509Certificate.CreateFromSignedFile(exeFilePath))
                using (var cert = new X509Certificate2(x509))
                {
                    // When a thumbprint is configured, spaces are removed and it must equal the
                    // signer's thumbprint, ignoring case.
                    if (!string.IsNullOrWhiteSpace(CertificatEditeurThumbprint))
                    {
                        string attendu = CertificatEditeurThumbprint.Replace(" ", "").Trim();
                        if (!string.Equals(cert.Thumbprint, attendu, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Without a thumbprint, the signer's Subject must contain one of four
                        // listed names, compared ignoring case; any other subject is refused.
                        string subject = cert.Subject ?? "";
                        if (!subject.Contains("CalleLin", StringComparison.OrdinalIgnoreCase) &&
                            !subject.Contains("Telratix", StringComparison.OrdinalIgnoreCase) &&
                            !subject.Contains("Pritevia", StringComparison.OrdinalIgnoreCase) &&
                            !subject.Contains("ElvoLio", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Lazy pre-order enumeration of every visual descendant, each yielded before its own
        /// children; a null parent yields nothing.
        /// </summary>
        public IEnumerable<DependencyObject> GetAllDescendants(DependencyObject parent)
        {
            if (parent == null)
            {
                yield break;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                yield return child;

                foreach (var descendant in GetAllDescendants(child))
                {
                    yield return descendant;
                }
            }
        }
        /// <summary>
        /// Yields only FrameworkElement nodes but still recurses through children of other types,
        /// so elements below a non-FrameworkElement are found; unlike GetAllDescendants there is no
        /// null check on parent.
        /// </summary>
        public IEnumerable<FrameworkElement> GetAllChildren(DependencyObject parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is FrameworkElement fe)
                {
                    yield return fe;
                }

                // Appel récursif pour chercher également dans les enfants
                foreach (var descendant in GetAllChildren(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Starts the walk at child itself, so an element counts as its own ancestor and
        /// IsAncestor(x, x) returns true.
        /// </summary>
        public bool IsAncestor(DependencyObject ancestor, DependencyObject child)
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                if (parent == ancestor)
                {
                    return true;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return false;
        }
    }
}
