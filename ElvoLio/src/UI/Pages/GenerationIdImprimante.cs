/*
 * Derives an identifier for a named Windows printer from WMI. GetPrinterPnPDeviceID first confirms
 * the printer exists in Win32_Printer. It then tries the printer's serial number, then a PnP
 * device ID from a name match, and finally a SHA-256 hash of its WMI fields. The two helper
 * lookups swallow their own exceptions and return null, so a failed source simply falls through to
 * the next one. Only the outer lookup logs errors.
 */
using System;
using System.Linq;
using System.Management;
using ElvoLio.Controleur.Indispensable;
namespace ElvoLio.UI.Pages
{
    public class GenerationIdImprimante
    {
        private readonly GenerationCodeUnique GCU = new GenerationCodeUnique();

        /// <summary>
        /// Échappe les caractères spéciaux WMI dans une chaîne
        /// </summary>
        private static string EscapeWmiString(string input)
        {
            // Backslashes are doubled before quotes are escaped; reversing the order would double
            // the backslash added for each quote, so a'b\ must become a\'b\\.
            return input.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Extrait le numéro de série de l'imprimante
        /// </summary>
        public static string? GetPrinterSerialNumber(string printerName)
        {
            try
            {
                string escapedName = EscapeWmiString(printerName);
                string query = $"SELECT * FROM Win32_Printer WHERE Name = '{escapedName}'";
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject printer in searcher.Get())
                {
                    // Clé -> Nom , valeur -> contenu
                    var hasSerialNumber = printer.Properties.Cast<PropertyData>()
                        .Any(p => p.Name.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase));

                    // The property is checked first because indexing a property the WMI object
                    // does not expose throws, and the empty catch would then abandon the whole
                    // search.
                    if (hasSerialNumber)
                    {
                        string? serialNumber = printer["SerialNumber"]?.ToString()?.Trim();

                        // Blank values and values containing "OEM" or "Filled" are rejected, and
                        // the loop moves on to the next matching printer.
                        if (!string.IsNullOrWhiteSpace(serialNumber) &&
                            !serialNumber.Contains("OEM", StringComparison.OrdinalIgnoreCase) &&
                            !serialNumber.Contains("Filled", StringComparison.OrdinalIgnoreCase))
                        {
                            return serialNumber;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Extrait le Plug and Play Device ID
        /// </summary>
        public string? GetPrinterHardwareId(string printerName)
        {
            try
            {
                string escapedName = EscapeWmiString(printerName);
                // The % wildcards match any PnP entity whose name contains the printer name, so
                // the first non-blank ID in WMI's result order wins, whichever device it belongs
                // to.
                string query = $"SELECT PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%{escapedName}%'";

                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject device in searcher.Get())
                {
                    string? pnpId = device["PNPDeviceID"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(pnpId))
                    {
                        return pnpId;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Retourne l'identifiant unique de l'imprimante (numéro de série, PnP Device ID ou empreinte SHA-256)
        /// </summary>
        public string? GetPrinterPnPDeviceID(string printerName)
        {
            Gestion_Des_Logs log = new Gestion_Des_Logs();
            try
            {
                string escapedName = EscapeWmiString(printerName);
                string query = $"SELECT Name, PortName, DriverName, DeviceID FROM Win32_Printer WHERE Name = '{escapedName}'";
                using var searcher = new ManagementObjectSearcher(query);

                foreach (ManagementObject printer in searcher.Get())
                {
                    string printerNameFromWMI = printer["Name"]?.ToString() ?? "";
                    string portName = printer["PortName"]?.ToString() ?? "";
                    string driverName = printer["DriverName"]?.ToString() ?? "";
                    string deviceId = printer["DeviceID"]?.ToString() ?? "";

                    // A printer with neither a name nor a port yields null without trying any
                    // other source.
                    if (string.IsNullOrWhiteSpace(printerNameFromWMI) && string.IsNullOrWhiteSpace(portName))
                    {
                        return null;
                    }
                    // Only the first matching printer is used. The serial and PnP lookups run
                    // fresh queries on the caller's name, while the hash joins the WMI values with
                    // "|", with missing values as empty strings.
                    return
                        GetPrinterSerialNumber(printerName)
                        ?? GetPrinterHardwareId(printerName)
                        ?? GCU.ComputeSha256Hash($"{printerNameFromWMI}|{driverName}|{portName}|{deviceId}");
                }
            }
            catch (Exception ex)
            {
                log.getReadLog(Gestion_Des_Logs.erreur, "[GEN ID IMPRIMANTE] Erreur : " + ex.Message);
            }
            // Reached when no printer matches or after a logged exception.
            return null;
        }
    }
}
