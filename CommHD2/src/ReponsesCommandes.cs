using Newtonsoft.Json;
using System.Collections.Generic;

namespace CommHD2
{
    /// <summary>
    /// Réponse minimale des commandes : seul le statut est lu ("ok" en cas de succès).
    /// </summary>
    public class ReponseStandard
    {
        private string _Statut;

        public ReponseStandard()
        {
        }

        [JsonProperty("status")]
        public string Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }
    }

    /// <summary>
    /// Réponse au lancement d'un travail d'impression (post /engine/printjob).
    /// </summary>
    public class ReponseImpression
    {
        private string _Statut;

        /// <summary>
        /// Nullable : une clé absente ne doit pas se lire comme le travail 0.
        /// </summary>
        private int? _Id;

        public ReponseImpression()
        {
        }

        [JsonProperty("status")]
        public string Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }

        [JsonProperty("id")]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
    }

    /// <summary>
    /// Informations temps réel du moteur d'impression (get /engine/real).
    /// </summary>
    public class InfoTempsReelImpression
    {
        private string _Statut;

        /// <summary>
        /// stopped, waiting ou started.
        /// </summary>
        private string _Etat;

        private string _NomDonnees;

        /// <summary>
        /// Compteur d'éjections ; null si la clé manque.
        /// </summary>
        private int? _Sortie;

        private int? _EncreUtilisee;

        public InfoTempsReelImpression()
        {
        }

        [JsonProperty("status")]
        public string Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }

        [JsonProperty("state")]
        public string Etat
        {
            get { return _Etat; }
            set { _Etat = value; }
        }

        [JsonProperty("print_data_name")]
        public string NomDonnees
        {
            get { return _NomDonnees; }
            set { _NomDonnees = value; }
        }

        [JsonProperty("output")]
        public int? Sortie
        {
            get { return _Sortie; }
            set { _Sortie = value; }
        }

        [JsonProperty("used_ink")]
        public int? EncreUtilisee
        {
            get { return _EncreUtilisee; }
            set { _EncreUtilisee = value; }
        }
    }

    /// <summary>
    /// Réponse de get /info/status : le statut y est un objet, pas un texte.
    /// </summary>
    public class ReponseStatutSysteme
    {
        private StatutSysteme _Statut;

        public ReponseStatutSysteme()
        {
        }

        [JsonProperty("status")]
        public StatutSysteme Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }
    }

    /// <summary>
    /// Etat du réseau, de l'encodeur et des têtes d'impression.
    /// </summary>
    public class StatutSysteme
    {
        private string _Reseau;

        private string _Encodeur;

        private List<ElementTeteImpression> _TeteImpression;

        public StatutSysteme()
        {
        }

        [JsonProperty("network")]
        public string Reseau
        {
            get { return _Reseau; }
            set { _Reseau = value; }
        }

        [JsonProperty("encoder")]
        public string Encodeur
        {
            get { return _Encodeur; }
            set { _Encodeur = value; }
        }

        [JsonProperty("printhead")]
        public List<ElementTeteImpression> TeteImpression
        {
            get { return _TeteImpression; }
            set { _TeteImpression = value; }
        }
    }

    /// <summary>
    /// Une tête d'impression et ses attributs.
    /// </summary>
    public class ElementTeteImpression
    {
        private AttributTeteImpression _Attribut;

        public ElementTeteImpression()
        {
        }

        [JsonProperty("attribute")]
        public AttributTeteImpression Attribut
        {
            get { return _Attribut; }
            set { _Attribut = value; }
        }
    }

    /// <summary>
    /// Attributs d'une tête : encre, capacité, volume utilisé et température.
    /// </summary>
    public class AttributTeteImpression
    {
        private string _Statut;

        private string _TypeEncre;

        /// <summary>
        /// Texte : le firmware peut envoyer un nombre ou une chaîne.
        /// </summary>
        private string _CapaciteEncre;

        /// <summary>
        /// Volume utilisé, en texte comme la capacité.
        /// </summary>
        private string _VolumeEncre;

        /// <summary>
        /// Nullable : une température absente n'est pas 0 °C.
        /// </summary>
        private double? _Temp;

        public AttributTeteImpression()
        {
        }

        [JsonProperty("status")]
        public string Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }

        [JsonProperty("ink_type")]
        public string TypeEncre
        {
            get { return _TypeEncre; }
            set { _TypeEncre = value; }
        }

        [JsonProperty("ink_capacity")]
        public string CapaciteEncre
        {
            get { return _CapaciteEncre; }
            set { _CapaciteEncre = value; }
        }

        [JsonProperty("ink_volume")]
        public string VolumeEncre
        {
            get { return _VolumeEncre; }
            set { _VolumeEncre = value; }
        }

        [JsonProperty("temp")]
        public double? Temp
        {
            get { return _Temp; }
            set { _Temp = value; }
        }
    }
}
