// Tient lieu du coffre de secrets de l'éditeur : cette version ne contient ni ne produit
// aucune clé de licence. Seuls un sel DPAPI fixe et un secret HMAC de remplacement y figurent.
using System.Security.Cryptography;
using System.Text;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// COFFRE DES SECRETS INTERNES (sel DPAPI, secret HMAC des requêtes, clé publique RSA de l'éditeur)
    /// </summary>
    public static class SecurityVault
    {
        /// <summary>
        /// Sel fixe : il doit rester identique d'un appel et d'une version à l'autre, sinon tous les
        /// secrets DPAPI déjà écrits (sys_master.lconfig, valeurs "DPAPI:") deviennent illisibles.
        /// </summary>
        private const string SelInterne = "CHANGE_ME_INTERNAL_DPAPI_SALT";

        /// <summary>
        /// Secret partagé avec le serveur de licences pour signer les requêtes (en-tête X-Elvolio-Sign).
        /// </summary>
        private const string SecretHmac = "CHANGE_ME_HMAC_SECRET";

        /// <summary>
        /// RETOURNE L'ENTROPIE DPAPI INTERNE (toujours les mêmes octets)
        /// </summary>
        public static byte[] ObtenirSelInterneBytes()
        {
            return Encoding.UTF8.GetBytes(SelInterne);
        }

        /// <summary>
        /// RETOURNE LE SECRET HMAC-SHA256 DES REQUÊTES API
        /// </summary>
        public static string ObtenirSecretHmac()
        {
            return SecretHmac;
        }

        /// <summary>
        /// CHARGE LA CLÉ PUBLIQUE RSA DE L'ÉDITEUR
        /// <para>
        /// La clé publique de l'éditeur n'est pas livrée avec cette version : aucune clé n'est créée
        /// à sa place, l'appel lève donc toujours une CryptographicException. Les appelants la
        /// traitent comme un échec de vérification (certificat ou manifeste refusé).
        /// </para>
        /// </summary>
        public static RSA ChargerClePubliqueSecurisee()
        {
            throw new CryptographicException("Clé publique de l'éditeur indisponible : aucun certificat ne peut être vérifié.");
        }
    }
}
