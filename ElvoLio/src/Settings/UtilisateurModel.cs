/*
 * Plain data classes for user accounts and permissions, with no behaviour of their own.
 * ConfigurationUtilisateursModel holds the UtilisateurModel list and the name of the last user
 * connected. Each user keeps a string-keyed rights dictionary and usage counters.
 * CategorieDroitsModel groups named DroitUIModel flags in an ObservableCollection, which raises
 * change notifications when items are added or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace ElvoLio.Settings
{
    public class UtilisateurModel
    {
        public string Nom { get; set; } = string.Empty;
        public string MotDePasse { get; set; } = string.Empty;
        public bool EstAdmin { get; set; } = false;
        public string DossierParDefaut { get; set; } = string.Empty;
        public bool EstOperateurDefaut { get; set; } = false;
        /// <summary>
        /// A right missing from the dictionary has no entry at all. TryGetValue gives false both
        /// for a missing key and for a stored false.
        /// </summary>
        public Dictionary<string, bool> Droits { get; set; } = new Dictionary<string, bool>();

        // Statistiques
        public int NombreImpressions { get; set; } = 0;
        public TimeSpan TempsUtilisation { get; set; } = TimeSpan.Zero;
        public int TotalElementsCrees { get; set; } = 0;
        public TimeSpan TempsTotalImpression { get; set; } = TimeSpan.Zero;
    }

    public class DroitUIModel
    {
        public string Cle { get; set; } = string.Empty;
        public string NomAffiche { get; set; } = string.Empty;

        public bool EstAutorise { get; set; }
    }

    public class CategorieDroitsModel
    {
        public string CleCategorie { get; set; } = string.Empty;
        public string NomCategorie { get; set; } = string.Empty;
        public ObservableCollection<DroitUIModel> Droits { get; set; } = new ObservableCollection<DroitUIModel>();
    }

    public class ConfigurationUtilisateursModel
    {
        public List<UtilisateurModel> Utilisateurs { get; set; } = new List<UtilisateurModel>();
        /// <summary>
        /// Stored as a name string. Nothing here checks that it matches a Nom in Utilisateurs.
        /// </summary>
        public string DernierUtilisateurConnecte { get; set; } = string.Empty;
    }

}
