using ElvoLio.Settings;

namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Définit la fiche technique complète d'une machine supportée dans le catalogue.
    /// Cette classe est utilisée par la GUI pour populer les menus et par le contrôleur
    /// pour instancier le bon gestionnaire technique via l'usine (Factory).
    /// </summary>
    public class DefinitionMachine
    {
        /// <summary>
        /// Catégorie principale de la machine (ex: "Imprimantes", "JetEncre", "Gravure", "Traceur").
        /// </summary>
        public string Categorie { get; set; }

        /// <summary>
        /// Nom du fabricant de la machine (ex: "Reiner", "Traçamatrix", "Roland", "Système").
        /// </summary>
        public string Fabricant { get; set; }

        /// <summary>
        /// Modèle commercial de la machine (ex: "MPX-95", "SRM-20", "HD-1+", "StampElec HD").
        /// </summary>
        public string NomModele { get; set; }

        /// <summary>
        /// Le moteur technique natif (C#) responsable de la communication (TCP, Spouleur Windows, etc.)
        /// et des commandes de pilotage.
        /// </summary>
        public ModeleInterne Moteur { get; set; }

        /// <summary>
        /// Le protocole de communication préférentiel ou par défaut (ex: "TCP", "USB", "USB/BT", "SPOOLER").
        /// </summary>
        public string ProtocoleDefaut { get; set; }

        /// <summary>
        /// Indique si la machine supporte l'envoi de code brut.
        /// </summary>
        public bool SupporteCodeBrut { get; set; }

        /// <summary>
        /// Spécifie le langage ou format d'usinage natif géré par le matériel (ex: "RML1" pour Roland SRM20/MPX-95, "HPGL" pour Cutter, "Aucun" pour Imprimante standard ou Jet d'encre).
        /// </summary>
        public TypeCodeUsinage CodeUsinage { get; set; }

        /// <summary>
        /// Code Unicode de l'icône Segoe Fluent à afficher dans l'interface (ex: "\uE8AD", "\uE798", "\uF07E").
        /// </summary>
        public string IconeUnicode { get; set; }

        /// <summary>
        /// Le dossier de groupement pour sauvegarder les préréglages de cette machine.
        /// </summary>
        public string GroupeSauvegarde { get; set; }

        /// <summary>
        /// Identifiant de hardware USB, propre aux machines Secabo (ex: "VID_0483&PID_5750").
        /// </summary>
        public string HardwareIdUsb { get; set; } = "";
    }
}
