using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLio.Settings;

namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Usine centrale de gestion des machines dans ElvoLio.
    /// Elle répertorie les attributs de chaque machine à travers <see cref="CatalogueMachines"/>.
    /// Pour ajouter une nouvelle machine au catalogue :
    /// 1. Ajoutez une nouvelle classe gestionnaire héritant de <see cref="IMachineManager"/> dans ce dossier (Controleur/Machines).
    /// 2. Inscrivez la nouvelle entrée dans la liste <see cref="CatalogueMachines"/> ci-dessous pour qu'elle apparaisse à l'écran.
    /// </summary>
    public static class MachineFactory
    {
        /// <summary>
        /// Catalogue complet des machines supportées par ElvoLio.
        /// Chaque ligne configure les propriétés essentielles de la machine.
        /// </summary>
        public static readonly List<DefinitionMachine> CatalogueMachines = new List<DefinitionMachine>
        {
            // =============================================================
            // 1. IMPRIMANTES GÉNÉRIQUES (Laser / Spouleur)
            // =============================================================
            new DefinitionMachine
            {
                // Catalogue order matters for the partial match in ObtenirDefinition, which
                // returns the first entry whose model name is contained in the given name. For
                // example, "StampElec HD25 B" also contains "StampElec HD", so "StampElec HD25"
                // is listed first. Likewise, "T60 III" text also contains "T60 II". When adding a
                // model whose name contains another model's name, place it before the shorter one.
                Categorie = "Imprimantes",
                Fabricant = "Système",
                NomModele = "Imprimante Standard",
                Moteur = ModeleInterne.Spouleur_Windows,
                ProtocoleDefaut = "SPOOLER",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE8AD", // Printer
                GroupeSauvegarde = "Imprimante"
            },

            // =============================================================
            // 2. JET D'ENCRE (Reiner JetStamp / InkJet Electronique)
            // =============================================================
            new DefinitionMachine
            {
                Categorie = "JetEncre",
                Fabricant = "Reiner",
                NomModele = "JetStamp 970",
                Moteur = ModeleInterne.StampElec_970,
                ProtocoleDefaut = "USB/BT",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE798", // Color
                GroupeSauvegarde = "StampElec_970"
            },
            new DefinitionMachine
            {
                Categorie = "JetEncre",
                Fabricant = "Reiner",
                NomModele = "JetStamp 1025",
                Moteur = ModeleInterne.StampElec_1025,
                ProtocoleDefaut = "USB/BT",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE798", // Color
                GroupeSauvegarde = "StampElec_1025"
            },
            new DefinitionMachine
            {
                Categorie = "JetEncre",
                Fabricant = "Traçamatrix",
                NomModele = "StampElec HD25",
                Moteur = ModeleInterne.StampElec_1025,
                ProtocoleDefaut = "USB/BT",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE798", // Color
                GroupeSauvegarde = "StampElec_1025"
            },
            new DefinitionMachine
            {
                Categorie = "JetEncre",
                Fabricant = "Traçamatrix",
                NomModele = "StampElec HD",
                Moteur = ModeleInterne.StampElec_970,
                ProtocoleDefaut = "USB/BT",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE798", // Color
                GroupeSauvegarde = "StampElec_970"
            },
            new DefinitionMachine
            {
                Categorie = "JetEncre",
                Fabricant = "Traçamatrix",
                NomModele = "HD-1+",
                Moteur = ModeleInterne.Sojet_HD1,
                ProtocoleDefaut = "TCP",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE798", // Color
                GroupeSauvegarde = "HD1"
            },
            new DefinitionMachine
            {
                Categorie = "JetEncre",
                Fabricant = "Traçamatrix",
                NomModele = "HD-2",
                Moteur = ModeleInterne.Sojet_HD2,
                ProtocoleDefaut = "TCP",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE798", // Color
                GroupeSauvegarde = "HD2"
            },
            new DefinitionMachine
            {
                Categorie = "JetEncre",
                Fabricant = "Sojet",
                NomModele = "SOJET GET IS",
                Moteur = ModeleInterne.Sojet_HD1,
                ProtocoleDefaut = "TCP",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE798", // Color
                GroupeSauvegarde = "HD1"
            },

            // =============================================================
            // 3. GRAVURE / FRAISAGE (Roland)
            // =============================================================
            new DefinitionMachine
            {
                Categorie = "Gravure",
                Fabricant = "Roland",
                NomModele = "MPX-95",
                Moteur = ModeleInterne.Roland_MPX,
                ProtocoleDefaut = "SPOOLER",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.RML1,
                IconeUnicode = "\uF07E", // Laser
                GroupeSauvegarde = "MPX"
            },
            new DefinitionMachine
            {
                Categorie = "Gravure",
                Fabricant = "Roland",
                NomModele = "MPX-90",
                Moteur = ModeleInterne.Roland_MPX,
                ProtocoleDefaut = "SPOOLER",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.RML1,
                IconeUnicode = "\uF07E", // Laser
                GroupeSauvegarde = "MPX"
            },
            new DefinitionMachine
            {
                Categorie = "Gravure",
                Fabricant = "Roland",
                NomModele = "SRM-20",
                Moteur = ModeleInterne.Roland_SRM20,
                ProtocoleDefaut = "SPOOLER",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.RML1,
                IconeUnicode = "\uF07E", // Laser
                GroupeSauvegarde = "SRM20"
            },
            new DefinitionMachine
            {
                Categorie = "Gravure",
                Fabricant = "Roland",
                NomModele = "DE-3",
                Moteur = ModeleInterne.Roland_SRM20,
                ProtocoleDefaut = "SPOOLER",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.RML1,
                IconeUnicode = "\uF07E", // Laser
                GroupeSauvegarde = "SRM20"
            },

            // =============================================================
            // 4. TRACEURS / CUTTERS (Secabo C60 IV, T60, T120, etc.)
            // =============================================================
            new DefinitionMachine
            {
                Categorie = "Traceur",
                Fabricant = "Secabo",
                NomModele = "C60 IV",
                Moteur = ModeleInterne.Plotter_Decoupe,
                ProtocoleDefaut = "USB",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.HPGL,
                IconeUnicode = "\uE131", // Font/Palette
                GroupeSauvegarde = "Imprimante",
                HardwareIdUsb = "VID_0483&PID_5750"
            },
            new DefinitionMachine
            {
                Categorie = "Traceur",
                Fabricant = "Secabo",
                NomModele = "T60 II",
                Moteur = ModeleInterne.Plotter_Decoupe,
                ProtocoleDefaut = "USB",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.HPGL,
                IconeUnicode = "\uE131", // Font/Palette
                GroupeSauvegarde = "Imprimante",
                HardwareIdUsb = "VID_0483&PID_5750"
            },
            new DefinitionMachine
            {
                Categorie = "Traceur",
                Fabricant = "Secabo",
                NomModele = "T60 III",
                Moteur = ModeleInterne.Plotter_Decoupe,
                ProtocoleDefaut = "USB",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.HPGL,
                IconeUnicode = "\uE131", // Font/Palette
                GroupeSauvegarde = "Imprimante",
                HardwareIdUsb = "VID_0483&PID_5750"
            },
            new DefinitionMachine
            {
                Categorie = "Traceur",
                Fabricant = "Secabo",
                NomModele = "T120 II",
                Moteur = ModeleInterne.Plotter_Decoupe,
                ProtocoleDefaut = "USB",
                SupporteCodeBrut = true,
                CodeUsinage = TypeCodeUsinage.HPGL,
                IconeUnicode = "\uE131", // Font/Palette
                GroupeSauvegarde = "Imprimante",
                HardwareIdUsb = "VID_0483&PID_5750"
            },

            // =============================================================
            // 5. BANDEROLAGE (CT Techno)
            // =============================================================
            new DefinitionMachine
            {
                Categorie = "Banderolage",
                Fabricant = "CT Techno",
                NomModele = "TTO-53i",
                Moteur = ModeleInterne.TTO,
                ProtocoleDefaut = "TCP",
                SupporteCodeBrut = false,
                CodeUsinage = TypeCodeUsinage.Aucun,
                IconeUnicode = "\uE815",
                GroupeSauvegarde = "TTO"
            }
        };

        /// <summary>
        /// Retourne la définition d'une machine en fonction de son nom ou d'une partie de son modèle.
        /// </summary>
        /// <param name="nomMachine">Nom de la machine à identifier.</param>
        /// <returns>La fiche de définition, ou null si inconnue.</returns>
        public static DefinitionMachine ObtenirDefinition(string nomMachine)
        {
            // A null or empty name yields null, so IdentifierModele falls back to Spouleur_Windows
            // and ObtenirGroupeSauvegarde falls back to "Imprimante".
            if (string.IsNullOrEmpty(nomMachine)) return null;

            // Correspondance exacte d'abord
            var def = CatalogueMachines.FirstOrDefault(m => m.NomModele.Equals(nomMachine, StringComparison.OrdinalIgnoreCase));
            // An exact, case-insensitive match wins outright. The partial search below only runs
            // for names that match no model exactly, and it skips "Système" entries, so
            // "Imprimante Standard" is only ever reached by its exact name.
            if (def != null) return def;

            // Puis correspondance par inclusion partielle
            return CatalogueMachines.FirstOrDefault(m => 
                !string.IsNullOrEmpty(m.NomModele) && 
                m.Fabricant != "Système" && 
                nomMachine.Contains(m.NomModele, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Identifie le modèle technique de manière transparente pour le reste du programme (Logique C#).
        /// </summary>
        /// <param name="nomMachine">Le nom brut de la machine.</param>
        /// <returns>La valeur de l'énumération matérielle <see cref="ModeleInterne"/>.</returns>
        public static ModeleInterne IdentifierModele(string nomMachine)
        {
            // The catalogue is checked first, so a catalogued name never reaches the keyword rules
            // below. For example, "Roland SRM-20 #2" already resolves through "SRM-20".
            var def = ObtenirDefinition(nomMachine);
            if (def != null) return def.Moteur;

            // Keyword fallback for names absent from the catalogue. Tests run in this order, so a
            // name containing both "MPX" and "SRM" gives Roland_MPX.
            if (!string.IsNullOrEmpty(nomMachine))
            {
                if (nomMachine.Contains("MPX", StringComparison.OrdinalIgnoreCase)) return ModeleInterne.Roland_MPX;
                if (nomMachine.Contains("SRM", StringComparison.OrdinalIgnoreCase)) return ModeleInterne.Roland_SRM20;
                // Any of these brand or type words maps to the cutting plotter engine, whatever
                // the rest of the name is.
                if (nomMachine.Contains("Secabo", StringComparison.OrdinalIgnoreCase) || 
                    nomMachine.Contains("Saga", StringComparison.OrdinalIgnoreCase) || 
                    nomMachine.Contains("Plotter", StringComparison.OrdinalIgnoreCase) || 
                    nomMachine.Contains("Cutter", StringComparison.OrdinalIgnoreCase) || 
                    nomMachine.Contains("Graphtec", StringComparison.OrdinalIgnoreCase)) return ModeleInterne.Plotter_Decoupe;
            }

            // Default for unknown or empty names. CreerMachine may still change it to the plotter
            // engine based on the category.
            return ModeleInterne.Spouleur_Windows;
        }
        

        /// <summary>
        /// Crée et retourne une nouvelle instance du gestionnaire de machine correspondant.
        /// Le moteur interne agit silencieusement en arrière-plan sans que l'utilisateur ait à le connaître.
        /// </summary>
        /// <param name="categorie">La catégorie liée depuis le XML ou les menus.</param>
        /// <param name="nomMachine">Le nom brut de la machine (ex: "MPX-95").</param>
        /// <param name="config">Configurations de connexion matérielle.</param>
        /// <returns>Une instance concrète héritée de <see cref="IMachineManager"/>.</returns>
        public static IMachineManager CreerMachine(string categorie, string nomMachine, ParametresConnexion config, string numeroSerie = "", string idUnique = "")
        {
            // The engine is decided by the machine name; the category is only consulted
            // afterwards.
            var moteurTechnique = IdentifierModele(nomMachine);

            // The category overrides only the default spooler result. A name that already resolved
            // to another engine keeps it even under a "Traceur" category.
            if (moteurTechnique == ModeleInterne.Spouleur_Windows &&
                !string.IsNullOrEmpty(categorie) &&
                categorie.Contains("Traceur", StringComparison.OrdinalIgnoreCase))
            {
                moteurTechnique = ModeleInterne.Plotter_Decoupe;
            }

            // Each engine maps to exactly one manager type. The Stamp engines share
            // StampElecManager, and any unlisted value gets ImprimanteManager.
            return moteurTechnique switch
            {
                ModeleInterne.StampElec_970 or ModeleInterne.StampElec_1025 => new StampElecManager(nomMachine, config, numeroSerie, idUnique),
                ModeleInterne.Sojet_HD1   => new HD1Manager(nomMachine, config, numeroSerie, idUnique),
                ModeleInterne.Sojet_HD2   => new HD2Manager(nomMachine, config, numeroSerie, idUnique),
                ModeleInterne.TTO         => new TTOSeleniumManager(nomMachine, config, numeroSerie, idUnique),
                ModeleInterne.Roland_MPX  => new MpxManager(nomMachine, config, numeroSerie, idUnique),
                ModeleInterne.Roland_SRM20 => new Srm20Manager(nomMachine, config, numeroSerie, idUnique),
                ModeleInterne.Plotter_Decoupe => new PlotterManager(nomMachine, config, numeroSerie, idUnique),
                _                         => new ImprimanteManager(nomMachine, config, numeroSerie, idUnique)
            };
        }

        /// <summary>
        /// Returns the preset folder for a machine name. Secabo cutters and unknown machines share
        /// the "Imprimante" folder.
        /// </summary>
        public static string ObtenirGroupeSauvegarde(string nomMachine)
        {
            var def = ObtenirDefinition(nomMachine);
            if (def != null && !string.IsNullOrEmpty(def.GroupeSauvegarde))
                return def.GroupeSauvegarde;

            // Used when the name is unknown or the entry has no group, so those presets land
            // alongside the standard printer's.
            return "Imprimante";
        }
    }
}
