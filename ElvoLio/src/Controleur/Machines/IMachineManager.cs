using System.Collections.Generic;
using System.Threading.Tasks;
using ElvoLio.Settings;

namespace ElvoLio.Controleur.Machines
{
    // CE QUI VARIE ENTRE LES MACHINES :
    public interface IMachineManager
    {
        string IdUnique { get; }
        string NomMachine { get; }
        /// <summary>
        /// Decides which connection picker the UI offers.
        /// </summary>
        string TypeMachine { get; }   // "USB", "TCP", "COM", "LPT", "Windows" donc on sait si on doit afficher la fenetre de selection USB, IP ect...
        string AdresseOuPort { get; }
        string IconeUnicode { get; } 
        string NumeroSerieMateriel { get; }

        // Ces variables sont gérés par l'interface graphique !
        ParametresConnexion Parametres { get; set; }

        // Communication (USB, TCP, COM, LPT, Spooler, COM_Windows)
        Task<bool> TestConnectionAsync();
        Task<bool> ConnecterAsync();
        void Deconnecter();
        Task<MachineStatut> ObtenirStatutActuelAsync();
        Task<bool> DemarrerImpressionRawAsync(string commandesBrutes); //Envoi des ordres bruts
        Task<bool> RedemarrerMachineAsync();

        // Actions d'impressions génériques !
        Task<bool> DemarrerImpressionAsync(List<byte[]> imagesBytes, bool modeSerie = false, int quantiter = 0);
        Task<bool> ArreterImpressionAsync();
        /// <summary>
        /// Waits for a physical step on the machine; estVariable marks jobs whose content changes
        /// per item.
        /// </summary>
        Task<bool> AttendreActionPhysiqueAsync(bool estVariable);
    }

    // Comment l'NORSATIA convertit l'image en code machine
    public enum TypeCodeUsinage
    {
        Aucun,          // Imprimante jet d'encre pure (ex: RIP Windows)
        RML1,           // Traceur de découpe Roland (ex: CutStudio)
        HPGL,           // Traceur de découpe Génénrique comme GCC (ex: SignMaster)
        GCode           // Machines pro (ex: Grbl)
    }

    // Quel "cerveau PrintingObject" l'NORSATIA doit utiliser
    public enum ModeleInterne
    {
        Spouleur_Windows,
        Spouleur_Windows_Usinage,
        Roland_MPX,
        Roland_SRM20,
        Plotter_Decoupe,
        StampElec_970,
        StampElec_1025,
        Sojet_HD1,
        Sojet_HD2,
        TTO
    }
}
