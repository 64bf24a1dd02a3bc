using System.Collections.Generic;

namespace ElvoLio
{
    /// <summary>
    /// Réponse du serveur de licences (lue sans tenir compte de la casse), également construite
    /// localement pour les erreurs réseau : NETWORK_ERROR, TIMEOUT, BAD_JSON, SYSTEM_ERROR.
    /// </summary>
    public class ApiResult
    {
        public bool valid { get; set; }
        public string message { get; set; }
        public string Error { get; set; }
        public string fullKey { get; set; }
        public string migratedFullKey { get; set; }
        public string latestVersion { get; set; }
        public string downloadUrl { get; set; }
        public string downloadSha256 { get; set; }
        public string updateSignature { get; set; }
        public Dictionary<string, PatchNotesData> patchNotes { get; set; }
    }

    /// <summary>
    /// Notes de version d'une langue (clé du dictionnaire patchNotes), conservées en JSON dans
    /// patchnotes.lconfig. Les trois rubriques sont celles de la fenêtre de mise à jour
    /// (MessageBox/maj_nouveautes, maj_ameliorations, maj_corrections).
    /// </summary>
    public class PatchNotesData
    {
        public string nouveautes { get; set; }
        public string ameliorations { get; set; }
        public string corrections { get; set; }
    }
}
