/*
 * Mutable data holder for a machine's state: connection, printing activity, ink level, optional
 * error text and battery value.
 */
namespace ElvoLio.Controleur.Machines
{
    public class MachineStatut
    {
        public bool EstConnecte { get; set; }
        public bool EstEnImpression { get; set; }
        public double NiveauEncre { get; set; }
        public string? MessageErreur { get; set; }
        public int BatteryState { get; set; }
    }
}
