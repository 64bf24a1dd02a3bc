/*
 * Opens the serial ports named in AssociationManager.AssociationsByRS232 and turns incoming data
 * into text shown on the associated elements. InitializeSerialPorts validates each association's
 * settings and builds one SerialPort per distinct COM name with a DataReceived handler. It then
 * opens them all and sets a flag that blocks a second run. CloseAllSerialPorts closes the ports,
 * drops them along with their partial-line buffers, and clears the flag. SerialPort_DataReceived
 * assembles complete lines per port, stores each line in ValeurAfficher of every association on
 * that port, and refreshes the element through its Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.UI.Pages;

namespace ElvoLio.Controleur.Variables
{
    public class GestionRS232
    {
        private static GestionRS232 _instance;
        public static GestionRS232 Instance => _instance ??= new GestionRS232();

        private static LanguageManager _lang => LanguageManager.Instance;

        /// <summary>
        /// Keyed by COM port name, with one SerialPort per name even when several associations use
        /// it.
        /// </summary>
        private Dictionary<string, SerialPort> serialPorts = new Dictionary<string, SerialPort>();
        /// <summary>
        /// Holds, per COM port name, the text received after the last newline while the rest of its
        /// line is awaited. It is locked because SerialPort raises DataReceived on a thread other
        /// than the UI thread.
        /// </summary>
        private readonly Dictionary<string, string> receiveBuffers = new Dictionary<string, string>();
        private Gestion_Des_Logs logs = new Gestion_Des_Logs();
        private bool _isInitialized = false; // FLAG ANTI-INITIALISATION MULTIPLE

        private GestionRS232() { }

        /// <summary>
        /// Initialise tous les ports série définis dans les associations
        /// </summary>
        public async Task InitializeSerialPorts()
        {
            // Returns at once while the flag is set. The flag is set only after the ports are
            // opened and is cleared by CloseAllSerialPorts, so a run that threw can be attempted
            // again.
            if (_isInitialized) return; // SÉCURITÉ : On n'initialise qu'une seule fois

            try
            {
                var associations = AssociationManager.AssociationsByRS232;

                if (associations != null)
                {
                    foreach (var assoc in associations)
                    {
                        string portCom = assoc.PortCOM;
                        int baudRate = assoc.VitesseSerial;

                        // Every association's serial settings are parsed before its port is
                        // checked, so one bad value stops the whole initialisation and shows its
                        // reason in the message box. Enum parsing ignores case, so "none" and
                        // "None" both give Parity.None.
                        if (!int.TryParse(assoc.ValeurDataBit, out int dataBits)) throw new Exception("Valeur incorrecte pour DataBit: " + assoc.ValeurDataBit);
                        if (!Enum.TryParse(assoc.ValeurParity, true, out Parity parity)) throw new Exception("Valeur incorrecte pour Parity: " + assoc.ValeurParity);
                        if (!Enum.TryParse(assoc.ValeurStopBit, true, out StopBits stopBits)) throw new Exception("Valeur incorrecte pour StopBit: " + assoc.ValeurStopBit);
                        if (!Enum.TryParse(assoc.ValeurFlux, true, out Handshake flux)) throw new Exception("Valeur incorrecte pour Flux: " + assoc.ValeurFlux);

                        // An empty COM name is skipped. A name already built for an earlier
                        // association keeps that association's settings.
                        if (!string.IsNullOrEmpty(portCom) && !serialPorts.ContainsKey(portCom))
                        {
                            SerialPort serialPort = new SerialPort();

                            // Each setter is wrapped separately so that the error shown names the
                            // setting that was rejected.
                            try { serialPort.PortName = portCom; }
                            catch (Exception) { throw new Exception("Erreur sur le PortName: " + portCom); }

                            try { serialPort.BaudRate = baudRate; }
                            catch (Exception) { throw new Exception($"Erreur sur le débit en bauds: {baudRate}"); }

                            try { serialPort.Parity = parity; }
                            catch (Exception) { throw new Exception($"Erreur sur les bits de parité"); }

                            try { serialPort.DataBits = dataBits; }
                            catch (Exception) { throw new Exception($"Erreur sur le nombre de bits de données"); }

                            try { serialPort.StopBits = stopBits; }
                            catch (Exception) { throw new Exception($"Erreur sur les bits d'arrêt"); }

                            try { serialPort.Handshake = flux; }
                            catch (Exception) { throw new Exception($"Erreur sur le contrôle de flux"); }

                            // The lambda captures the COM name so the handler knows which buffer
                            // and which associations belong to this port.
                            serialPort.DataReceived += (sender, e) => SerialPort_DataReceived(sender, e, portCom);
                            serialPorts[portCom] = serialPort;
                        }
                    }

                    // Ports that fail to open are logged and skipped; the flag is set afterwards
                    // in either case.
                    OpenAllSerialPorts();
                    _isInitialized = true; // SÉCURITÉ : Verrou activé
                }
            }
            catch (Exception ex)
            {
                W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Message_Erreur_Main", "9") ?? "", ex.Message ?? "", "erreur");
            }
        }

        private void OpenAllSerialPorts()
        {
            foreach (SerialPort port in serialPorts.Values)
            {
                try
                {
                    if (!port.IsOpen) port.Open();
                }
                catch (Exception ex)
                {
                    logs.getReadLog("Erreur", "❌ Erreur d'ouverture du port " + port.PortName + " : " + ex.Message);
                    System.Diagnostics.Trace.WriteLine("❌ Erreur d'ouverture du port " + port.PortName + " : " + ex.Message);
                }
            }
        }

        public void CloseAllSerialPorts()
        {
            foreach (SerialPort port in serialPorts.Values)
            {
                if (port.IsOpen)
                {
                    try { port.Close(); }
                    catch (Exception ex) { System.Diagnostics.Trace.WriteLine("Erreur lors de la fermeture du port " + port.PortName + " : " + ex.Message); }
                }
            }
            // Clearing the dictionaries lets the next initialisation rebuild ports from the current
            // associations, with no partial line kept from before.
            serialPorts.Clear();
            lock (receiveBuffers) receiveBuffers.Clear();
            _isInitialized = false; // On réouvre la possibilité de relancer
        }

        /// <summary>
        /// portCOM is supplied by the lambda registered in InitializeSerialPorts.
        /// </summary>
        private async void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e, string portCOM)
        {
            try
            {
                if (sender is not SerialPort spReceiver) return;
                // Available data is read without blocking; an incomplete trailing line is kept per
                // port until its newline arrives, and every complete line is handled.
                string received = spReceiver.ReadExisting();
                // With SerialPort's default NewLine of "\n", the CR of a CRLF ending stays in the
                // line and is stripped later.
                string newLine = spReceiver.NewLine;
                string pending;
                lock (receiveBuffers)
                {
                    receiveBuffers.TryGetValue(portCOM, out string previous);
                    pending = (previous ?? "") + received;
                    // With NewLine "\n", buffered "B" plus received "C\nD\nE" gives pending
                    // "BC\nD\nE". The last newline is at index 4, so "E" is kept for the next
                    // event and "BC\nD" is split into "BC" and "D".
                    int lastNewLine = pending.LastIndexOf(newLine, StringComparison.Ordinal);
                    if (lastNewLine < 0)
                    {
                        // Data without any newline is only buffered, and nothing is shown yet.
                        receiveBuffers[portCOM] = pending;
                        return;
                    }
                    receiveBuffers[portCOM] = pending.Substring(lastNewLine + newLine.Length);
                    pending = pending.Substring(0, lastNewLine);
                }

                // A newline with nothing before it yields an empty message, and that message still
                // overwrites ValeurAfficher.
                foreach (string message in pending.Split(new[] { newLine }, StringSplitOptions.None))
                {
                var associations = AssociationManager.AssociationsByRS232;
                if (associations != null)
                {
                    foreach (var assoc in associations)
                    {
                        if (assoc.PortCOM == portCOM)
                        {
                            FrameworkElement elem = assoc.Element;
                            // Uses the same cleaning as the Ethernet reader: the "&%20%&" marker,
                            // CR and LF are removed.
                            assoc.ValeurAfficher = message.Replace("&%20%&", "").Replace("\r", "").Replace("\n", "");

                            // The refresh is queued on the element's Dispatcher because this
                            // handler runs on a thread other than the UI thread.
                            await elem.Dispatcher.InvokeAsync(async () =>
                            {
                                await AssociationManager.getMettreAJourVariable(elem);
                            });
                        }
                    }
                }
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the trace and end only this event; the handler does not
                // close the port, so later events are still processed.
                System.Diagnostics.Trace.WriteLine("Erreur de lecture sur " + portCOM + " : " + ex.Message);
            }
        }
    }
}
