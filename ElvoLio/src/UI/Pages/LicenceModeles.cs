using System.Collections.Generic;
using System.Text.Json;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// Conteneur signé reçu du serveur (fullKey décodé du Base64) : la charge utile brute et sa
    /// signature RSA-SHA256 (PKCS#1) en Base64. Les noms suivent le JSON à la casse près.
    /// </summary>
    public class LicenseContainer
    {
        public JsonElement payload { get; set; }
        public string signature { get; set; }
    }

    /// <summary>
    /// Contenu du certificat de licence, lu avec les options par défaut (noms JSON exacts).
    /// </summary>
    public class LicensePayload
    {
        public string licenseId { get; set; }
        public string hardwareId { get; set; }
        public string issuedDate { get; set; }
        public int epoch { get; set; }
        public string type { get; set; }
        public string shortKey { get; set; }
        public string expiryDate { get; set; }
        public string leaseExpiryDate { get; set; }
        public int? idUser { get; set; }
        public int maxPrinters { get; set; }
        public int maxJetDEncre { get; set; }
        public int maxBanderoleuse { get; set; }
        public int maxGraveuse { get; set; }
        public int maxTraceur { get; set; }
        public int maxPrintAndCut { get; set; }
        public int maxLaser { get; set; }
        public List<string> authorizedMachines { get; set; }
        public string prenom { get; set; }
        public string nom { get; set; }
    }
}
