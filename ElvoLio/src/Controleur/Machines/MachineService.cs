using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ElvoLio.Controleur.Machines;

using System.Diagnostics;

namespace ElvoLio.Controleur.Machines
{
    /// <summary>
    /// Service central qui gère la liste des machines, le timer et les événements.
    /// </summary>
    public static class MachineService
    {
        /// <summary>Liste des machines connectées et leur état actuel.</summary>
        public static ObservableCollection<MachineViewModel> MachinesConnectees { get; set; } = new ObservableCollection<MachineViewModel>();

        /// <summary>Identifiant de la machine active / sélectionnée dans l'interface</summary>
        public static string IdMachineActive { get; set; }

        private static DispatcherTimer _masterTimer;

        public static void StartMasterTimer()
        {
            // A repeated call keeps the single existing timer, so ticks are never doubled.
            if (_masterTimer != null) return;

            _masterTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            // The tick handler is async void in effect; RafraichirTout catches per machine so that
            // errors do not escape here.
            _masterTimer.Tick += async (s, e) => await RafraichirTout();
            _masterTimer.Start();
        }

        /// <summary>
        /// Stopping the timer first prevents a new tick from starting while slow machines are still
        /// being polled. The interval therefore counts from the end of one pass.
        /// </summary>
        private static async Task RafraichirTout()
        {
            // On met le timer en pause pour éviter le chevauchement de rafraîchissements
            _masterTimer.Stop();
            try
            {
                // ToList takes a snapshot so machines added or removed during the awaits do not
                // disturb the enumeration. All machines are polled in parallel.
                var tasks = MachinesConnectees.ToList().Select(async vm =>
                {
                    try
                    {
                        // Connection is attempted on every pass, which also reconnects machines
                        // that dropped.
                        await vm.Manager.ConnecterAsync();
                        await vm.RafraichirStatutAsync();
                    }
                    catch(Exception ex)
                    {
                        // Caught per machine so one failing device neither stops the others nor
                        // the timer.
                        Trace.WriteLine($"[ERREUR] Rafraichissement {vm.Nom} : {ex.Message}");
                    }
                });
                await Task.WhenAll(tasks);
            }
            finally
            {
                // Restarted in finally so polling resumes even if WhenAll throws.
                _masterTimer.Start();
            }
        }
    }
}
