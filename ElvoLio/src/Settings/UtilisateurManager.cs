/*
 * Manages the application's user accounts, its catalogue of permission keys and the logged-in
 * user, all as static state shared by the whole program. Loading rebuilds the permission
 * catalogue, reads the encrypted user file, then makes sure an administrator and a default
 * operator exist, saving only when it had to add one and the file was readable. Adding, removing
 * and saving all go through SauvegarderUtilisateurs, which serializes the list to JSON, writes it
 * through ProtectionLicenceAES and then raises ListeUtilisateursChangee. PeutFaire answers
 * permission checks from the logged-in user's rights dictionary, and administrators are allowed
 * everything. InitialiserDefinitionsDroits must run before the default accounts are built, because
 * their rights are filled from the catalogue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using ElvoLio.Controleur;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.UI.Pages;

namespace ElvoLio.Settings
{
    /// <summary>
    /// Every member is static, so there is one user list per process; ChargerUtilisateurs has to
    /// run before the list and PeutFaire reflect what is stored on disk.
    /// </summary>
    public static class UtilisateurManager
    {
        /// <summary>
        /// Loading a file replaces this with a new collection instance instead of filling the
        /// current one. Code that kept a reference or a CollectionChanged handler on the earlier
        /// instance does not see the loaded users and must read this property again.
        /// </summary>
        public static ObservableCollection<UtilisateurModel> ListeUtilisateurs { get; set; } = new ObservableCollection<UtilisateurModel>();
        /// <summary>
        /// Not assigned anywhere in this class; PeutFaire treats null as having no rights at all.
        /// </summary>
        public static UtilisateurModel UtilisateurConnecte { get; set; }
        /// <summary>
        /// Rebuilt in full by InitialiserDefinitionsDroits and never written to the user file. Only
        /// each user's Droits dictionary is stored, keyed by the Cle values listed here.
        /// </summary>
        public static List<CategorieDroitsModel> CategoriesDroitsDisponibles { get; set; } = new List<CategorieDroitsModel>();
        /// <summary>
        /// Saved and restored together with the user list; ChargerUtilisateurs copies it from the
        /// file as is.
        /// </summary>
        public static string DernierUtilisateurConnecte { get; set; } = string.Empty;

        /// <summary>
        /// Used here only to encrypt the built-in administrator's starting password.
        /// </summary>
        private static readonly Control_Utils utils = new Control_Utils();

        // 🎯 L'ÉVÉNEMENT STATIQUE GLOBAL
        public static event Action ListeUtilisateursChangee;

        // 🎯 APPEL PROPRE À LA MÉMOIRE PARTAGÉE
        private static ElvoLio.Controleur.Indispensable.LanguageManager _lang => ElvoLio.Controleur.Indispensable.LanguageManager.Instance;

        /// <summary>
        /// Evaluated on every access, so AssurerCreationDossierCoreSystem runs each time the path
        /// is needed. The backup copy reuses this path with .bak appended.
        /// </summary>
        private static string FichierUtilisateurs =>
            Path.Combine(ProtectionLicenceAES.AssurerCreationDossierCoreSystem(), "sys_users.lconfig");

        // 🎯 MÉTHODE PUBLIQUE POUR PARLER AU BUS D'ÉVÉNEMENTS
        public static void NotifierChangement()
        {
            // With no subscribers nothing happens. Handlers run synchronously on the caller's
            // thread, so an exception thrown by a handler comes out of here. When the call comes
            // from SauvegarderUtilisateurs, its catch handles that exception and only traces it.
            ListeUtilisateursChangee?.Invoke();
        }

        /// <summary>
        /// Builds the rights catalogue as categories of DroitUIModel entries. Cle is the identifier
        /// stored in user files and passed to PeutFaire; the display names come from the language
        /// manager's Parametre page. Renaming a Cle leaves stored entries under the old key, so
        /// non-admin users then get false from PeutFaire for the new key.
        /// </summary>
        public static void InitialiserDefinitionsDroits()
        {
            // Clearing first makes repeated calls, such as one at every ChargerUtilisateurs,
            // replace the catalogue instead of appending a second copy of each category.
            CategoriesDroitsDisponibles.Clear();

            // =========================================================
            // CATÉGORIE 0 : MODE DE FONCTIONNEMENT
            // =========================================================
            var catGeneral = new CategorieDroitsModel { CleCategorie = "Cat_Generale" };
            catGeneral.NomCategorie = _lang.GetFromPage("Parametre", "cat_Generale") ?? "Mode générale";

            // Only a null lookup triggers the French fallback; an empty string returned by the
            // language manager is shown as an empty label.
            catGeneral.Droits.Add(new DroitUIModel { Cle = "Gen_ModeKiosque", NomAffiche = _lang.GetFromPage("Parametre", "drt_GenKiosque") ?? "Affichage en mode kiosque" });
            catGeneral.Droits.Add(new DroitUIModel { Cle = "Gen_ModeTablette", NomAffiche = _lang.GetFromPage("Parametre", "drt_GenTablette") ?? "Affichage en mode tablette" });
            CategoriesDroitsDisponibles.Add(catGeneral);

            // =========================================================
            // CATÉGORIE 1 : PAGE HUB
            // =========================================================
            var catHub = new CategorieDroitsModel { CleCategorie = "Cat_Hub", NomCategorie = _lang.GetFromPage("Parametre", "cat_Hub") ?? "Page Hub" };

            // A key added to any category is absent from the dictionaries of users saved earlier.
            // PeutFaire therefore returns false for it for those non-admin users, while
            // administrators pass regardless.
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirAccueil", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirAccueil") ?? "Voir : Accueil" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirMachines", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirMachines") ?? "Voir : Machines" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirTutos", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirTutos") ?? "Voir : Tutos" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirStatistique", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirStatistique") ?? "Voir : Statistique" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirAssetMasque", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirAssetMasque") ?? "Voir : Asset de masque" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirQuoiNeuf", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirQuoiNeuf") ?? "Voir : Quoi de neuf" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirMaj", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirMaj") ?? "Voir : Mise à jour" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirFichiersRecents", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirFichiersRecents") ?? "Voir : Fichiers récents" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_FaireCreerMasque", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubFaireCreerMasque") ?? "Action : Créer un masque" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_FaireOuvrirMasque", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubFaireOuvrirMasque") ?? "Action : Ouvrir un masque" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_FaireOuvrirParam", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubFaireOuvrirParam") ?? "Action : Ouvrir et accéder aux paramètres" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_FaireAjouterMachine", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubFaireAjouterMachine") ?? "Action : Ajouter une machine" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_FaireModifMachine", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubFaireModifMachine") ?? "Action : Modifier la configuration d'une machine" });
            catHub.Droits.Add(new DroitUIModel { Cle = "Hub_VoirProduction", NomAffiche = _lang.GetFromPage("Parametre", "drt_HubVoirProduction") ?? "Voir : Mode Production" });
            CategoriesDroitsDisponibles.Add(catHub);

            // =========================================================
            // CATÉGORIE 2 : PAGE PARAMÈTRE
            // =========================================================
            var catParam = new CategorieDroitsModel { CleCategorie = "Cat_Parametre", NomCategorie = _lang.GetFromPage("Parametre", "cat_Parametre") ?? "Page Paramètres" };

            // Viewing rights for the settings tabs are listed before the action rights, and the
            // Droits list keeps this insertion order.
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_VoirGeneral", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamVoirGeneral") ?? "Voir : Paramètre général" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_VoirLangues", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamVoirLangues") ?? "Voir : Langues" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_VoirLogs", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamVoirLogs") ?? "Voir : Logs" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_VoirUtilisateurs", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamVoirUtilisateurs") ?? "Voir : Utilisateur" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_VoirInformations", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamVoirInformations") ?? "Voir : Informations" });

            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireModifExcel", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireModifExcel") ?? "Action : Modifier l'url du fichier excel" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireModifMdp", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireModifMdp") ?? "Action : Modifier le mot de passe du fichier" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireModifSave", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireModifSave") ?? "Action : Modifier l'url de sauvegarde par défaut" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireActiverKiosque", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireActiverKiosque") ?? "Action : Activer le mode kiosque" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireActiverSaveAuto", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireActiverSaveAuto") ?? "Action : Activer les sauvegardes automatiques" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireActiverNotifMaj", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireActiverNotifMaj") ?? "Action : Activer les notifications de mise à jour" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireActiverTablette", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireActiverTablette") ?? "Action : Activer le mode tablette" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireChangerLangue", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireChangerLangue") ?? "Action : Changer la langue" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireExportLogs", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireExportLogs") ?? "Action : Exporter et importer les logs" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireNettoyerLogs", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireNettoyerLogs") ?? "Action : Nettoyer les logs" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireAjouterUtilisateur", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireAjouterUtilisateur") ?? "Action : Ajouter un utilisateur" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireModifUtilisateur", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireModifUtilisateur") ?? "Action : Modifier un utilisateur" });
            catParam.Droits.Add(new DroitUIModel { Cle = "Param_FaireSupprUtilisateur", NomAffiche = _lang.GetFromPage("Parametre", "drt_ParamFaireSupprUtilisateur") ?? "Action : Supprimer un utilisateur" });
            CategoriesDroitsDisponibles.Add(catParam);

            // =========================================================
            // CATÉGORIE 3 : PAGE PRINCIPAL / ETICO
            // =========================================================
            var catPrincipal = new CategorieDroitsModel { CleCategorie = "Cat_Principal", NomCategorie = _lang.GetFromPage("Parametre", "cat_Principal") ?? "Éditeur Principal" };

            // Editor rights are plain keys like the others; nothing here links them to each other,
            // so each one is granted or refused on its own.
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CreerTexte", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCreerTexte") ?? "Créer un texte" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CreerDate", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCreerDate") ?? "Créer un texte date" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CreerCercle", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCreerCercle") ?? "Créer un cercle" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CreerCarre", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCreerCarre") ?? "Créer un carré" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CreerImage", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCreerImage") ?? "Créer une image" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CreerTrait", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCreerTrait") ?? "Créer un trait" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CreerCode", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCreerCode") ?? "Créer un code 1d/2d" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_ModifElements", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincModifElements") ?? "Modifier les éléments" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_ModifPositions", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincModifPositions") ?? "Modifier la position des éléments" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_SupprElement", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincSupprElement") ?? "Supprimer un élément" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_CopierColler", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincCopierColler") ?? "Copier / coller un élément" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_AjouterVariables", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincAjouterVariables") ?? "Ajouter des variables" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_ResetVariables", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincResetVariables") ?? "Réinitialiser les valeurs variables" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_SyncExcel", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincSyncExcel") ?? "Synchroniser le fichier excel" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_ModifListes", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincModifListes") ?? "Modifier les listes déroulantes" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_DeplacerFenetre", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincDeplacerFenetre") ?? "Déplacer la fenêtre principale" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_ZoomFenetre", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincZoomFenetre") ?? "Zoomer sur la fenêtre principale" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_DeplacerBlocListes", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincDeplacerBlocListes") ?? "Déplacer le bloc 'listes déroulantes'" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_EnregistrerFichier", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincEnregistrerFichier") ?? "Enregistrer un fichier" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_ParamDefaut", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincParamDefaut") ?? "Mettre les paramètres par défaut" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_AccesAide", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincAccesAide") ?? "Accéder à l'aide, tuto" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_ControleDistance", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincControleDistance") ?? "Activer le contrôle à distance" });
            catPrincipal.Droits.Add(new DroitUIModel { Cle = "Princ_EditerMasque", NomAffiche = _lang.GetFromPage("Parametre", "drt_PrincEditerMasque") ?? "Editer un masque d'étiquette" });
            CategoriesDroitsDisponibles.Add(catPrincipal);

            // =========================================================
            // CATÉGORIE 4 : PAGE LISTE
            // =========================================================
            var catListe = new CategorieDroitsModel { CleCategorie = "Cat_Liste", NomCategorie = _lang.GetFromPage("Parametre", "cat_Liste") ?? "Listes déroulantes" };

            catListe.Droits.Add(new DroitUIModel { Cle = "List_Ajouter", NomAffiche = _lang.GetFromPage("Parametre", "drt_ListAjouter") ?? "Ajouter une liste" });
            catListe.Droits.Add(new DroitUIModel { Cle = "List_Modifier", NomAffiche = _lang.GetFromPage("Parametre", "drt_ListModifier") ?? "Modifier une liste" });
            catListe.Droits.Add(new DroitUIModel { Cle = "List_Supprimer", NomAffiche = _lang.GetFromPage("Parametre", "drt_ListSupprimer") ?? "Supprimer une liste" });
            catListe.Droits.Add(new DroitUIModel { Cle = "List_ExportImport", NomAffiche = _lang.GetFromPage("Parametre", "drt_ListExportImport") ?? "Exporter / importer une liste" });
            CategoriesDroitsDisponibles.Add(catListe);

            // =========================================================
            // CATÉGORIE 5 : PAGE ÉDITION (MASQUE D'ÉTIQUETTE)
            // =========================================================
            var catEdit = new CategorieDroitsModel { CleCategorie = "Cat_EditMasque", NomCategorie = _lang.GetFromPage("Parametre", "cat_EditMasque") ?? "Édition de masque d'étiquette" };

            catEdit.Droits.Add(new DroitUIModel { Cle = "Edit_OuvrirMasque", NomAffiche = _lang.GetFromPage("Parametre", "drt_EditOuvrirMasque") ?? "Ouvrir un masque existant" });
            catEdit.Droits.Add(new DroitUIModel { Cle = "Edit_CreerMasque", NomAffiche = _lang.GetFromPage("Parametre", "drt_EditCreerMasque") ?? "Créer un nouveau masque" });
            CategoriesDroitsDisponibles.Add(catEdit);

            // =========================================================
            // CATÉGORIE 6 : NOTIFICATIONS
            // =========================================================
            var catNotif = new CategorieDroitsModel { CleCategorie = "Cat_Notif", NomCategorie = _lang.GetFromPage("Parametre", "cat_Notif") ?? "Notifications" };

            // Notification entries use the same Droits mechanism as feature rights, so each
            // message is controlled per user by a boolean stored under its key.
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_ImprTerminer", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifImprTerminer") ?? "Impression terminée avec succès" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_SyncReussite", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifSyncReussite") ?? "Synchronisation avec le fichier excel réussie" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_DateWeekend", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifDateWeekend") ?? "Date tombe le Week-end" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_ErrCritique", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifErrCritique") ?? "Erreur critique" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_ErrSync", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifErrSync") ?? "Problème de synchronisation avec le fichier excel" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_SaveReussi", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifSaveReussi") ?? "Fichier sauvegardé avec succès" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_LoadReussi", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifLoadReussi") ?? "Chargement du fichier xprint réussi" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_ConfirmSuppr", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifConfirmSuppr") ?? "Voulez-vous supprimer cet élément ?" });
            catNotif.Droits.Add(new DroitUIModel { Cle = "Notif_ErrEncodage", NomAffiche = _lang.GetFromPage("Parametre", "drt_NotifErrEncodage") ?? "Erreur d'encodage du code 1d/2d" });
            CategoriesDroitsDisponibles.Add(catNotif);
        }

        /// <summary>
        /// Outcomes by case. If the file is missing, both defaults are created and saved. If it is
        /// readable, the stored list is loaded and any missing default is added, with a save only
        /// if one was added. If it is unreadable or decrypts to nothing, it is copied to .bak, the
        /// defaults are added in memory only, and the bad file stays in place.
        /// </summary>
        public static void ChargerUtilisateurs()
        {
            // Must come first, because the default accounts below copy their rights keys from the
            // catalogue built here.
            InitialiserDefinitionsDroits();

            // These flags reflect only what the file contained. When the file is missing or
            // unreadable, both stay false even if ListeUtilisateurs already holds users from an
            // earlier call, and the defaults are then added to that existing collection.
            bool adminExist = false;
            bool operatorExist = false;
            bool fichierCorrompu = false;

            if (File.Exists(FichierUtilisateurs))
            {
                try
                {
                    // Obtained the same way in SauvegarderUtilisateurs, so reading and writing
                    // pass the same kind of value alongside the file path.
                    string idMatriceSerre = new GenerationCodeUnique().ObtenirSecureHardwareID();
                    string jsonClair = ProtectionLicenceAES.LireLicenceUltraSecurisee(idMatriceSerre, FichierUtilisateurs);

                    // A null or empty result is handled as a corrupted file, the same way as an
                    // exception.
                    if (!string.IsNullOrEmpty(jsonClair))
                    {
                        // A JSON literal null gives a null config. In that case, as with a null
                        // Utilisateurs array, nothing is loaded and the file is not flagged as
                        // corrupt, so the defaults are added and the file is rewritten.
                        var config = JsonSerializer.Deserialize<ConfigurationUtilisateursModel>(jsonClair);
                        if (config != null)
                        {
                            // 🎯 RÉCUPÉRATION DU DERNIER UTILISATEUR DEPUIS LA CONFIGURATION
                            DernierUtilisateurConnecte = config.DernierUtilisateurConnecte;

                            if (config.Utilisateurs != null)
                            {
                                ListeUtilisateurs = new ObservableCollection<UtilisateurModel>(config.Utilisateurs);
                                // Any() means that one stored administrator or operator is enough
                                // to skip creating a default; if several are stored, they are all
                                // kept.
                                adminExist = ListeUtilisateurs.Any(u => u.EstAdmin);
                                operatorExist = ListeUtilisateurs.Any(u => u.EstOperateurDefaut);
                            }
                        }
                    }
                    else
                    {
                        // The copy overwrites any earlier .bak. An exception from this copy falls
                        // into the catch below, which flags corruption and tries the same copy
                        // once more.
                        fichierCorrompu = true;
                        File.Copy(FichierUtilisateurs, FichierUtilisateurs + ".bak", true);
                    }
                }
                catch
                {
                    // Exceptions from the hardware ID, decryption, deserialization or the first
                    // backup copy all land here. The list keeps whatever it held before the call.
                    fichierCorrompu = true;
                    try
                    {
                        // Guarded on its own, so a failed backup is only traced and loading goes
                        // on to add the defaults.
                        File.Copy(FichierUtilisateurs, FichierUtilisateurs + ".bak", true);
                    }
                    catch (Exception exCopie)
                    {
                        Trace.WriteLine("[USERS] Copie .bak impossible : " + exCopie.Message);
                    }
                }
            }

            if (!adminExist)
            {
                // Every catalogue key is set to true, even though PeutFaire grants administrators
                // everything without reading the dictionary. The stored password goes through
                // utils.Encrypt.
                var administrateur = new UtilisateurModel
                {
                    Nom = _lang.GetFromPage("Parametre", "administrateur") ?? "Administrateur",
                    MotDePasse = utils.Encrypt("CHANGE_ME_DEFAULT_ADMIN_PASSWORD"),
                    EstAdmin = true
                };

                foreach (var cat in CategoriesDroitsDisponibles)
                {
                    foreach (var droit in cat.Droits)
                    {
                        administrateur.Droits[droit.Cle] = true;
                    }
                }

                // Index 0 keeps the administrator first. Example: with no file, the list becomes
                // [Admin].
                ListeUtilisateurs.Insert(0, administrateur);
            }

            if (!operatorExist)
            {
                // The empty password is stored without going through Encrypt. Every catalogue key
                // is set to false, so PeutFaire refuses every permission to this account until its
                // rights are changed and saved.
                var operateurDefaut = new UtilisateurModel
                {
                    Nom = _lang.GetFromPage("Menu", "Operateur") ?? "Opérateur",
                    MotDePasse = "",
                    EstOperateurDefaut = true
                };

                foreach (var cat in CategoriesDroitsDisponibles)
                {
                    foreach (var droit in cat.Droits)
                    {
                        operateurDefaut.Droits[droit.Cle] = false;
                    }
                }

                // Puts the operator right after the first entry. Example: a loaded [Admin, B, C]
                // with no operator has Count 3, and Insert(1) gives [Admin, Operator, B, C].
                // Starting from [Admin] alone, Count is 1 and Add gives [Admin, Operator], the
                // same position Insert(1) would give.
                if (ListeUtilisateurs.Count > 1)
                {
                    ListeUtilisateurs.Insert(1, operateurDefaut);
                }
                else
                {
                    ListeUtilisateurs.Add(operateurDefaut);
                }
            }

            // Nothing is written when both accounts came from the file, so a plain load raises no
            // ListeUtilisateursChangee. A save here raises it only if the write succeeds.
            if (!adminExist || !operatorExist)
            {
                // After a corrupt read the save is skipped, so the unreadable file is not
                // overwritten with only the defaults. Those defaults stay in memory until another
                // save, for example from AjouterUtilisateur, writes the whole list.
                if (!fichierCorrompu)
                {
                    SauvegarderUtilisateurs();
                }
            }
        }

        /// <summary>
        /// Any failure in serializing, getting the hardware ID or writing is traced and swallowed.
        /// Callers such as AjouterUtilisateur get no signal, and the in-memory list keeps a change
        /// that was not written.
        /// </summary>
        public static void SauvegarderUtilisateurs()
        {
            try
            {
                // ToList takes a snapshot, so the JSON holds the users as they are at this moment,
                // including the last-user name.
                var configToSave = new ConfigurationUtilisateursModel
                {
                    DernierUtilisateurConnecte = DernierUtilisateurConnecte,
                    Utilisateurs = ListeUtilisateurs.ToList()
                };

                string jsonClairBrut = JsonSerializer.Serialize(configToSave);
                string idMatriceSerre = new GenerationCodeUnique().ObtenirSecureHardwareID();

                ProtectionLicenceAES.SauvegarderLicenceUltraSecurisee(jsonClairBrut, idMatriceSerre, FichierUtilisateurs);

                // Reached only after a successful write; when the write fails, subscribers are not
                // told.
                NotifierChangement();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[USERS] Erreur de sauvegarde : " + ex.Message);
            }
        }

        /// <summary>
        /// There is no null or duplicate check: the object is appended as given, and the same
        /// instance added twice is stored twice.
        /// </summary>
        public static void AjouterUtilisateur(UtilisateurModel nouvelUtilisateur)
        {
            ListeUtilisateurs.Add(nouvelUtilisateur);
            SauvegarderUtilisateurs();
        }

        /// <summary>
        /// Returns silently for null, for any administrator and for the default operator, so this
        /// method cannot remove those accounts. An object that is not in the list is not removed,
        /// but the file is still rewritten.
        /// </summary>
        public static void SupprimerUtilisateur(UtilisateurModel utilisateur)
        {
            if (utilisateur == null || utilisateur.EstAdmin || utilisateur.EstOperateurDefaut) return;
            ListeUtilisateurs.Remove(utilisateur);
            SauvegarderUtilisateurs();
        }

        /// <summary>
        /// Returns false when nobody is logged in and true for any administrator without looking at
        /// rights; otherwise it returns the stored boolean for the key. Example: a non-admin whose
        /// Droits holds Hub_VoirMaj = true gets true for Hub_VoirMaj and false for Hub_VoirTutos,
        /// which is absent.
        /// </summary>
        public static bool PeutFaire(string clePermission)
        {
            if (UtilisateurConnecte == null) return false;
            if (UtilisateurConnecte.EstAdmin) return true;
            // A null Droits, a missing key and a stored false all give false, so unknown
            // permission names are refused for non-admin users.
            return UtilisateurConnecte.Droits != null && UtilisateurConnecte.Droits.TryGetValue(clePermission, out bool autorise) && autorise;
        }
    }
}
