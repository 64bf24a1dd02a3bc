using System;
using System.Linq;
using System.Threading.Tasks;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Machines;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ElvoLio.Settings;
using ElvoLio.UI.Gestion;
using ElvoLio.UI.Pages;

namespace ElvoLio.UI.Controles.Main
{
    class Nouveau_Fichier
    {
        private static LanguageManager _lang => LanguageManager.Instance;
        private C_Sauvegarde save = new C_Sauvegarde();
        /// <summary>
        /// Resets the window onto a new empty document. The current tab is stored back into its
        /// document before DocumentActif changes and before the canvases are cleared. Otherwise its
        /// on-screen content would be lost or written into the new document. Returns false on any
        /// exception.
        /// </summary>
        public async Task<bool> RemiseAZero(W_Principal mainWindow, bool estDeclencheParUtilisateur = false)
        {
            try
            {
                // 1. NETTOYAGE COPIER/COLLER
                mainWindow.NettoyerSelectionPourCollage();

                // On range l'onglet actuel (interface -> document)
                Ouvrir_Fichier.RangerOngletActuel(mainWindow);
                
                // TERRITOIRE LIBRE POUR NOUVEAU FICHIER
                mainWindow.IsChangingMachineOrFile = true; // Protéger contre les events machine

                // 2. CRÉATION D'UN NOUVEAU DOCUMENT PUR EN MÉMOIRE
                string nomAffichage = GenererNomNouveauFichier();
                var nouveauDoc = DocumentManager.CreerNouveauDocument(nomAffichage);

                DocumentManager.DocumentActif = nouveauDoc;

                // Verrou Undo/Redo : on indique au système de se focaliser sur ce nouveau document
                Controle_Z_Y.Instance.ChangerDocumentActif(nouveauDoc.Id);

                if (mainWindow.LayoutsEnMemoire != null)
                {
                    mainWindow.LayoutsEnMemoire.Clear();
                }

                // 4. Réinitialiser TOUTES les variables d'instance sauvegardées (permet le changement de machine)
                ReinitialiserVariablesDInstance();

                // 5. Vider les canvas de l'interface (le moteur graphique)
                ViderLesCanvas(mainWindow);

                // Vider le mot de passe du fichier
                AppConfig.Current.Fichier.motDePasseFichier = "";

                // 6. Charger le document neuf (laisse tout à zéro / vide)
                new Ouvrir_Fichier().AjouterFichierAuxOnglets(mainWindow, nouveauDoc);

                // Le titre : on affiche juste "nouveau_fichier 1"
                mainWindow.Title = AppConfig.Current.Api.titre + " - " + nomAffichage;

                // AJOUT ONGLET & CONNEXION MACHINE
                // Note: On utilise la machine connectée stockée dans le config pour rétablir l’état
                string machineChoisie = AppConfig.Current.Ouvert.MachineSelect;
                // The remembered machine is applied only if a connected machine has exactly that
                // name. Otherwise ActiveMachine keeps its previous value.
                if (!string.IsNullOrEmpty(machineChoisie))
                {
                    var machine = mainWindow.MachinesConnectees.FirstOrDefault(m => m.Nom == machineChoisie);
                    if (machine != null)
                    {
                        mainWindow.ActiveMachine = machine;
                    }
                }

                mainWindow.IsChangingMachineOrFile = false;

                if (mainWindow.cv_Prog1 != null)
                {
                    mainWindow.cv_Prog1.IsEnabled = true;
                    mainWindow.cv_Prog1.Focus();
                    Keyboard.Focus(mainWindow.cv_Prog1);
                }

                // On remet le panneau principal à Prog1 dans l'interface
                mainWindow.pannelVisible = "cv_Prog1";
                mainWindow.AppliquerMasqueCanvas(null);

                // Marquer le document actif comme modifié
                if (DocumentManager.DocumentActif != null)
                {
                    // The new document is marked modified even though it is empty.
                    DocumentManager.DocumentActif.IsDirty = true;
                }

                mainWindow.CentrerVueSurCanvas();
                // History is emptied last, so none of the reset steps can be undone.
                Controle_Z_Y.Instance.ViderHistorique();
                return true;
            }
            catch (Exception)
            {
                mainWindow.IsChangingMachineOrFile = false;
                return false;
            }
        }


        /// <summary>
        /// Opens at most six documents. At the limit it returns false before touching the current
        /// tab.
        /// </summary>
        public async Task<bool> CreerNouveauFichier(W_Principal mainWindow)
        {
            // Vérification du quota
            if (DocumentManager.DocumentsOuverts.Count >= 6)
            {
                return false;
            }

            // On attend que la vue se remette en ordre et que l'initialisation soit totale
            if (!await RemiseAZero(mainWindow, estDeclencheParUtilisateur: true))
            {
                return false;
            }

	            // On demande l'étiquette (Imprimante/Machine)
	            var fenetreMasque = new W_Masque_Etiquette(ModeleInterne.Spouleur_Windows, false, true);
	            // The dialog's result is not read here. The machine is taken from the
	            // configuration afterwards, whatever the dialog did.
	            fenetreMasque.ShowDialog();
	
	            // --- Application de la sélection machine ---
	            mainWindow.IsChangingMachineOrFile = true;
	            string machineChoisie = AppConfig.Current.Ouvert.MachineSelect;
	            if (!string.IsNullOrEmpty(machineChoisie))
	            {
	                var machine = mainWindow.MachinesConnectees.FirstOrDefault(m => m.Nom == machineChoisie);
	                if (machine != null)
	                {
	                    // Appliquer la nouvelle configuration machine
	                    mainWindow.ActiveMachine = machine;
	                }
	            }
	            mainWindow.IsChangingMachineOrFile = false;

	            // Focus UI
	            if (mainWindow.cv_Prog1 != null)
	            {
	                mainWindow.cv_Prog1.IsEnabled = true;
	                mainWindow.cv_Prog1.Focus();
	                Keyboard.Focus(mainWindow.cv_Prog1);
	            }

	            mainWindow.pannelVisible = "cv_Prog1";
	            mainWindow.AppliquerMasqueCanvas(null);

	            if (DocumentManager.DocumentActif != null)
	            {
	                DocumentManager.DocumentActif.IsDirty = true;
	            }

            mainWindow.CentrerVueSurCanvas();
            return true;
        }

        /// <summary>
        /// Takes the first free numbered name. For example, if "Nouveau programme 1" is already
        /// open, the result is "Nouveau programme 2". The loop always ends, because only finitely
        /// many documents are open.
        /// </summary>
        private string GenererNomNouveauFichier()
        {
            string nomAffichage;
            string nouveauFichier = _lang.GetFromPage("Info_Generique", "nouveau_fichier");
            if (string.IsNullOrEmpty(nouveauFichier))
            {
                nouveauFichier = "Nouveau programme";
            }

            int compteur = 1;
            do
            {
                nomAffichage = $"{nouveauFichier} {compteur}";
                compteur++;
            } while (DocumentManager.DocumentsOuverts.Values.Any(d => d.NomAffichage == nomAffichage));
            
            return nomAffichage;
        }

        /// <summary>
        /// Deletes the saved config file so the new document starts without the previous settings.
        /// Deletion errors are ignored. If configDir is null, the path resolves against the current
        /// directory.
        /// </summary>
        private void ReinitialiserVariablesDInstance()
        {
            // La purge complète pour un vrai fichier neuf
            string pathConfig = System.IO.Path.Combine(Control_Utils.configDir ?? "", "config.config");
            if (System.IO.File.Exists(pathConfig))
            {
                try { System.IO.File.Delete(pathConfig); } catch { }
            }
        }

        public void ViderLesCanvas(W_Principal mainWindow)
        {
            mainWindow.getClearLesListeDeroulante();

            // Vider tout
            if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.Children.Clear();
            if (mainWindow.cv_Prog2 != null) mainWindow.cv_Prog2.Children.Clear();
            if (mainWindow.cv_Prog3 != null) mainWindow.cv_Prog3.Children.Clear();
            if (mainWindow.cv_Prog4 != null) mainWindow.cv_Prog4.Children.Clear();

            // On repointe sur Prog1
            if (mainWindow.cv_Prog1 != null) mainWindow.cv_Prog1.IsEnabled = true;
            mainWindow.pannelVisible = "cv_Prog1";
            // Counters are recalculated after the canvases are cleared, so they start again from
            // the now-empty content.
            Ouvrir_Fichier.RecalculerCompteursID(mainWindow);
        }
    }
}
