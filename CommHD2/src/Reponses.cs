/*
 * Plain data classes that Newtonsoft.Json fills when the device's JSON replies are deserialized:
 * system settings, system clock, the result of creating a source, object or message, and a list of
 * messages. Each public property carries a JsonProperty attribute naming its snake_case key, so
 * renaming a property leaves the wire format alone while editing an attribute string changes it.
 * Nested replies are reached through typed properties: a creation reply holds an AttributMessage,
 * and the list reply holds ElementListeMessage items, each with an AttributListeMessage. The
 * classes hold no logic, do no validation and share no state.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CommHD2
{
    /// <summary>
    /// Settings reply with nullable numbers, so a key missing from the JSON leaves null rather than
    /// 0, and strings that stay null when absent.
    /// </summary>
    public class ReponseParametresSysteme
    {
        /// <summary>
        /// Kept as long? although Luminosite is int?, so a timeout beyond the Int32 range still
        /// deserializes; no unit is applied here.
        /// </summary>
        private long? _DelaiEcranEteint;

        private int? _Luminosite;

        private string _NomAppareil;

        private string _Police;

        private string _SystemeMesure;

        private string _AttributionIP;

        private string _Adresse;

        private string _MasqueReseau;

        private string _Passerelle;

        private string _VersionMateriel;

        private string _VersionMcu;

        private string _VersionFpga;

        private string _NumeroSerie;

        private string _CodeClient;

        private string _VersionServeur;

        private string _Version;

        private string _InfoDate;

        /// <summary>
        /// Empty public constructor that Newtonsoft uses to create the instance before assigning
        /// each matched key.
        /// </summary>
        public ReponseParametresSysteme()
        {
        }

        /// <summary>
        /// Each attribute string must match the device's key exactly; a mismatched key is ignored
        /// by default and its property keeps its default value.
        /// </summary>
        [JsonProperty("screen_off_timeout")]
        public long? DelaiEcranEteint
        {
            get { return _DelaiEcranEteint; }
            set { _DelaiEcranEteint = value; }
        }

        [JsonProperty("brightness")]
        public int? Luminosite
        {
            get { return _Luminosite; }
            set { _Luminosite = value; }
        }

        [JsonProperty("device_name")]
        public string NomAppareil
        {
            get { return _NomAppareil; }
            set { _NomAppareil = value; }
        }

        [JsonProperty("font")]
        public string Police
        {
            get { return _Police; }
            set { _Police = value; }
        }

        [JsonProperty("measure_system")]
        public string SystemeMesure
        {
            get { return _SystemeMesure; }
            set { _SystemeMesure = value; }
        }

        [JsonProperty("ip_assignment")]
        public string AttributionIP
        {
            get { return _AttributionIP; }
            set { _AttributionIP = value; }
        }

        [JsonProperty("address")]
        public string Adresse
        {
            get { return _Adresse; }
            set { _Adresse = value; }
        }

        [JsonProperty("netmask")]
        public string MasqueReseau
        {
            get { return _MasqueReseau; }
            set { _MasqueReseau = value; }
        }

        [JsonProperty("gateway")]
        public string Passerelle
        {
            get { return _Passerelle; }
            set { _Passerelle = value; }
        }

        [JsonProperty("hardware_version")]
        public string VersionMateriel
        {
            get { return _VersionMateriel; }
            set { _VersionMateriel = value; }
        }

        [JsonProperty("mcu_version")]
        public string VersionMcu
        {
            get { return _VersionMcu; }
            set { _VersionMcu = value; }
        }

        [JsonProperty("fpga_version")]
        public string VersionFpga
        {
            get { return _VersionFpga; }
            set { _VersionFpga = value; }
        }

        [JsonProperty("serial_number")]
        public string NumeroSerie
        {
            get { return _NumeroSerie; }
            set { _NumeroSerie = value; }
        }

        [JsonProperty("client_code")]
        public string CodeClient
        {
            get { return _CodeClient; }
            set { _CodeClient = value; }
        }

        [JsonProperty("server_version")]
        public string VersionServeur
        {
            get { return _VersionServeur; }
            set { _VersionServeur = value; }
        }

        [JsonProperty("version")]
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        /// <summary>
        /// Held as the raw string from the reply and never parsed here, so any format the device
        /// sends passes through unchecked.
        /// </summary>
        [JsonProperty("date")]
        public string InfoDate
        {
            get { return _InfoDate; }
            set { _InfoDate = value; }
        }
    }

    /// <summary>
    /// Clock reply split into separate integer fields with no range check, so a month of 0 or 13 is
    /// stored as received.
    /// </summary>
    public class ReponseHeureSysteme
    {
        /// <summary>
        /// Non-nullable: a missing key leaves 0, while an explicit JSON null makes Newtonsoft throw
        /// during deserialization instead of being stored.
        /// </summary>
        private int _Annee;

        private int _Mois;

        private int _Jour;

        private int _Heure;

        private int _Minute;

        private int _Seconde;

        public ReponseHeureSysteme()
        {
        }

        /// <summary>
        /// Example: a reply of {"year":2024,"month":3} sets Annee to 2024 and Mois to 3 and leaves
        /// the other four fields at 0.
        /// </summary>
        [JsonProperty("year")]
        public int Annee
        {
            get { return _Annee; }
            set { _Annee = value; }
        }

        [JsonProperty("month")]
        public int Mois
        {
            get { return _Mois; }
            set { _Mois = value; }
        }

        [JsonProperty("day")]
        public int Jour
        {
            get { return _Jour; }
            set { _Jour = value; }
        }

        [JsonProperty("hour")]
        public int Heure
        {
            get { return _Heure; }
            set { _Heure = value; }
        }

        [JsonProperty("minute")]
        public int Minute
        {
            get { return _Minute; }
            set { _Minute = value; }
        }

        [JsonProperty("second")]
        public int Seconde
        {
            get { return _Seconde; }
            set { _Seconde = value; }
        }
    }

    /// <summary>
    /// Reply to creating a source: status text, the new Id, and optional hash, code and descript
    /// values.
    /// </summary>
    public class ReponseCreationSource
    {
        private string _Statut;

        /// <summary>
        /// Nullable int, so an absent key gives null; an integer outside the Int32 range makes
        /// Newtonsoft raise an error rather than truncate.
        /// </summary>
        private int? _Hash;

        /// <summary>
        /// Unlike Hash and Code this is not nullable, so a reply without an id still deserializes
        /// with Id left at 0.
        /// </summary>
        private int _Id;

        private int? _Code;

        private string _Description;

        public ReponseCreationSource()
        {
        }

        [JsonProperty("status")]
        public string Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }

        [JsonProperty("hash")]
        public int? Hash
        {
            get { return _Hash; }
            set { _Hash = value; }
        }

        [JsonProperty("id")]
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [JsonProperty("code")]
        public int? Code
        {
            get { return _Code; }
            set { _Code = value; }
        }

        /// <summary>
        /// Bound to the key "descript", not "description"; the property name does not affect which
        /// key is read.
        /// </summary>
        [JsonProperty("descript")]
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
    }


    /// <summary>
    /// Same keys and types as ReponseCreationSource, but a separate class, so a change to one is
    /// not carried over to the other.
    /// </summary>
    public class ReponseCreationObjet
    {
        private string _Statut;

        private int? _Hash;

        private int _Id;

        private int? _Code;

        private string _Description;

        public ReponseCreationObjet()
        {
        }

        [JsonProperty("status")]
        public string Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }

        [JsonProperty("hash")]
        public int? Hash
        {
            get { return _Hash; }
            set { _Hash = value; }
        }

        [JsonProperty("id")]
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [JsonProperty("code")]
        public int? Code
        {
            get { return _Code; }
            set { _Code = value; }
        }

        [JsonProperty("descript")]
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
    }

    /// <summary>
    /// Creation reply for messages; it adds a nested attribute object to the fields the other
    /// creation replies have.
    /// </summary>
    public class ReponseCreationMessage
    {
        private string _Statut;

        private int _Id;

        private int? _Hash;

        /// <summary>
        /// Null when the "attribute" key is absent or null, so callers reading the creation or
        /// modification time must check it first.
        /// </summary>
        private AttributMessage _Attribut;

        private int? _Code;

        private string _Description;

        public ReponseCreationMessage()
        {
        }

        [JsonProperty("status")]
        public string Statut
        {
            get { return _Statut; }
            set { _Statut = value; }
        }

        [JsonProperty("id")]
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [JsonProperty("hash")]
        public int? Hash
        {
            get { return _Hash; }
            set { _Hash = value; }
        }

        [JsonProperty("attribute")]
        public AttributMessage Attribut
        {
            get { return _Attribut; }
            set { _Attribut = value; }
        }

        [JsonProperty("code")]
        public int? Code
        {
            get { return _Code; }
            set { _Code = value; }
        }

        [JsonProperty("descript")]
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
    }

    /// <summary>
    /// Timestamps as long? integers taken as received; no unit or epoch conversion happens here.
    /// </summary>
    public class AttributMessage
    {
        private long? _HeureCreation;

        private long? _HeureModification;

        public AttributMessage()
        {
        }

        [JsonProperty("created_time")]
        public long? HeureCreation
        {
            get { return _HeureCreation; }
            set { _HeureCreation = value; }
        }

        [JsonProperty("modified_time")]
        public long? HeureModification
        {
            get { return _HeureModification; }
            set { _HeureModification = value; }
        }
    }

    /// <summary>
    /// Wrapper around the "data_list" array of a message listing.
    /// </summary>
    public class ReponseListeMessages
    {
        /// <summary>
        /// Null if the key is missing or null, but an empty list for []; callers telling the two
        /// apart must check for null before Count.
        /// </summary>
        private List<ElementListeMessage> _ListeDonnees;

        public ReponseListeMessages()
        {
        }

        [JsonProperty("data_list")]
        public List<ElementListeMessage> ListeDonnees
        {
            get { return _ListeDonnees; }
            set { _ListeDonnees = value; }
        }
    }

    /// <summary>
    /// One listed message: Id defaults to 0 when absent, Nom and Attribut stay null.
    /// </summary>
    public class ElementListeMessage
    {
        private int _Id;

        private string _Nom;

        /// <summary>
        /// A different type from AttributMessage: it carries the same two timestamps plus
        /// Permission, so changes to the shared keys must be made in both classes.
        /// </summary>
        private AttributListeMessage _Attribut;

        public ElementListeMessage()
        {
        }

        [JsonProperty("id")]
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [JsonProperty("name")]
        public string Nom
        {
            get { return _Nom; }
            set { _Nom = value; }
        }

        [JsonProperty("attribute")]
        public AttributListeMessage Attribut
        {
            get { return _Attribut; }
            set { _Attribut = value; }
        }
    }

    /// <summary>
    /// Attribute object for listed messages; all three fields are nullable or reference types, so
    /// any key may be missing.
    /// </summary>
    public class AttributListeMessage
    {
        private long? _HeureCreation;

        private long? _HeureModification;

        /// <summary>
        /// Kept as a plain string with no set of allowed values checked here.
        /// </summary>
        private string _Permission;

        public AttributListeMessage()
        {
        }

        [JsonProperty("created_time")]
        public long? HeureCreation
        {
            get { return _HeureCreation; }
            set { _HeureCreation = value; }
        }

        [JsonProperty("modified_time")]
        public long? HeureModification
        {
            get { return _HeureModification; }
            set { _HeureModification = value; }
        }

        [JsonProperty("permission")]
        public string Permission
        {
            get { return _Permission; }
            set { _Permission = value; }
        }
    }
}
