/*
 * Listens in the background to the TCP endpoints listed in
 * AssociationManager.AssociationsByEthernet and shows each received line on the matching
 * associations. InitializeEthernetClients starts one reconnecting listener per distinct address
 * and port, and each listener has its own cancellation source. EcouterFluxTcpAsync reads lines,
 * cleans them, stores them in ValeurAfficher and has each element refreshed on its Dispatcher.
 * CloseAllEthernetClients cancels every listener and empties the table, so a later initialisation
 * can start them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElvoLio.Controleur.Variables
{
    /// <summary>
    /// Service de lecture TCP en tâche de fond
    /// </summary>
    public class GestionEthernet
    {
        private static GestionEthernet _instance;
        /// <summary>
        /// Created lazily on first access; because the constructor is private, this property is the
        /// way to obtain the instance.
        /// </summary>
        public static GestionEthernet Instance => _instance ??= new GestionEthernet();

        /// <summary>
        /// One cancellation source per running listener, keyed "ip:port"; the presence of a key is
        /// what stops a second listener from starting on the same endpoint.
        /// </summary>
        private Dictionary<string, CancellationTokenSource> _activeClients = new();

        private GestionEthernet() { }

        public async Task InitializeEthernetClients()
        {
            var associations = AssociationManager.AssociationsByEthernet;
            if (associations == null) return;

            foreach (var assoc in associations)
            {
                // Associations with a blank address or a port of zero or less are skipped.
                if (!string.IsNullOrWhiteSpace(assoc.AdresseIP) && assoc.Port > 0)
                {
                    string connectionKey = $"{assoc.AdresseIP}:{assoc.Port}";

                    if (!_activeClients.ContainsKey(connectionKey))
                    {
                        // The source is recorded before the listener starts so that
                        // CloseAllEthernetClients can stop it. The listener task is not awaited,
                        // so this method returns without waiting for any connection.
                        var cts = new CancellationTokenSource();
                        _activeClients[connectionKey] = cts;

                        // On lance l'écoute directement en tâche asynchrone de fond (sans attendre)
                        _ = EcouterFluxTcpAsync(assoc.AdresseIP, assoc.Port, cts.Token);
                    }
                }
            }
        }

        private async Task EcouterFluxTcpAsync(string ip, int port, CancellationToken token)
        {
            string key = $"{ip}:{port}";
            // Each pass opens a new connection. After a disconnect or any error, the loop waits
            // two seconds and connects again until cancellation is requested.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(ip, port, token);

                    using var stream = client.GetStream();
                    using var reader = new System.IO.StreamReader(stream, Encoding.UTF8);

                    while (!token.IsCancellationRequested && client.Connected)
                    {
                        string? message = await reader.ReadLineAsync(token);

                        if (message == null) break; // Déconnexion détectée par le serveur

                        // The marker "&%20%&" and any CR or LF are removed; for example
                        // "12.5&%20%&\r" becomes "12.5".
                        string cleanMsg = message.Replace("&%20%&", "").Replace("\r", "").Replace("\n", "");

                        // The list is read again for every line, so associations on this endpoint
                        // that were added after start-up also receive it.
                        var associationsEthernet = AssociationManager.AssociationsByEthernet?.ToList();

                        if (associationsEthernet != null)
                        {
                            // Several associations can share one endpoint, and each of them gets
                            // the same message.
                            var matchingAssocs = associationsEthernet.Where(a => a.AdresseIP == ip && a.Port == port);
                            foreach (var assoc in matchingAssocs)
                            {
                                assoc.ValeurAfficher = cleanMsg;

                                var elem = assoc.Element;
                                // The update is queued on the Dispatcher that owns the element, so
                                // the refresh runs on that element's thread.
                                await elem.Dispatcher.InvokeAsync(async () =>
                                {
                                    await AssociationManager.getMettreAJourVariable(elem);
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Gestion propre de la déconnexion ou du timeout sans crasher l'appli
                    System.Diagnostics.Trace.WriteLine($"[ETHERNET] Attente/Reconnexion sur {key} : {ex.Message}");
                }

                if (!token.IsCancellationRequested)
                {
                    await Task.Delay(2000, token); // Pause douce avant réessai
                }
            }
        }

        public void CloseAllEthernetClients()
        {
            foreach (var cts in _activeClients.Values)
            {
                // Cancel ends the loop at its next check or awaited call that takes the token,
                // including the pending ReadLineAsync.
                cts.Cancel();
                cts.Dispose();
            }
            // Clearing the table lets a later InitializeEthernetClients call start fresh listeners
            // for the same endpoints.
            _activeClients.Clear();
        }
    }
}
