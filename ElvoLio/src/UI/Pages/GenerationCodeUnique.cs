using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Linq;

namespace ElvoLio.UI.Pages
{
    /// <summary>
    /// PASSERELLE DE GENERATION DU CODE UNIQUE AVEC PLUSIEURS ELEMENT 
    ///<summary>
    ///
    ///<remarks>
    ///SN_MOTHERBOARD = PasDeSN
    ///<para>
    ///UUID = UNKNOWN
    ///</para>
    ///<para>
    ///SN_SYSTEM_DRIVE = UNKNOWN_DISK
    ///</para>
    ///<para>
    ///SN_PROCESSOR = UNKNOWN_CPU
    ///</para>
    ///</remarks>
    public class GenerationCodeUnique
    {
        /// <summary>
        /// VARIABLES
        /// </summary>
        private static string? _cachedHardwareId;


        /// <summary>
        /// CREATION COURANTE DE L'ADRESSE UNIQUE DU PC 
        /// <summary>
        public string GenerationAdressePC()
        {
            // The order and "KEY=" prefixes are part of the hash input. Changing either changes
            // every hardware id already issued.
            string snMothersBoard = "SN=" + GetMotherboardSerialNumber();
            string snDisk = "DISK=" + GetSystemDriveSerialNumber();
            string snProcessor = "CPU=" + GetProcessorId();
            string snUUID = "UUID=" + GetSystemUUID();
            return snMothersBoard + "|" + snDisk + "|" + snProcessor + "|" + snUUID;
        }


        /// <summary>
        /// CREATION ET RETOURNE L'ADRESSE SECURISE CREE DU PC COURRAMENT
        /// <summary>
        public string ObtenirSecureHardwareID()
        {
            // Cached in a static field, so every instance returns the first id computed in the
            // process. Hardware changes are seen only after restart.
            if (!string.IsNullOrEmpty(_cachedHardwareId)) return _cachedHardwareId;
            
            string rawHeader = GenerationAdressePC();
            string hash = ComputeSha256Hash(rawHeader);
            
            _cachedHardwareId = FormatHardwareIDBase32(hash, 20);
            return _cachedHardwareId;
        }


        /// <summary>
        /// CONVERSION HASH EN ADRESSE DE PC
        /// <summary>
        public string FormatHardwareIDBase32(string hash, int length = 20)
        {
            // On utilise un alphabet de 35 caractères majuscules et chiffres
            const string alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ01IL";
            byte[] bytes = Encoding.UTF8.GetBytes(hash);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                sb.Append(alphabet[b % alphabet.Length]);
                if (sb.Length >= length) break;
            }

            // Throws if the hash yields fewer than length bytes. A 64-character hex hash always
            // covers the default of 20.
            string raw = sb.ToString().Substring(0, length);

            // On formate par tranches de 4 caractères par des tirets (ex: K3P9-X7Y2...)
            StringBuilder formatted = new StringBuilder();
            // A dash goes before every 4th character. Twenty characters become five groups of
            // four, 24 characters with the dashes.
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && i % 4 == 0) formatted.Append('-');
                formatted.Append(raw[i]);
            }
            return formatted.ToString();
        }


        public static string GetSystemDriveSerialNumber()
        {
            // Placeholder serials are compared after lowercasing. Serials shorter than 4
            // characters are also rejected.
            string[] invalidSerials = { "none", "default string", "to be filled by o.e.m.", "0000_0000_0000_0000.", "0" };
            string serialNumber = "";

            // 1. Méthode via Win32_DiskDrive
            try
            {
                // Index = 0 is the first disk WMI reports. Only this disk is considered.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0"))
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        string rawSerial = drive["SerialNumber"]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(rawSerial) && rawSerial.Length >= 4 && !invalidSerials.Contains(rawSerial.ToLowerInvariant()))
                        {
                            serialNumber = rawSerial;
                            break;
                        }
                    }
            }
            catch { /* Ignorer si WMI échoue */ }

            // 2. Repli sur Win32_PhysicalMedia pour les disques physiques
            if (string.IsNullOrEmpty(serialNumber))
            {
                try
                {
                    using (ManagementObjectSearcher searcherMedia = new ManagementObjectSearcher("SELECT SerialNumber, Tag FROM Win32_PhysicalMedia"))
                        foreach (ManagementObject media in searcherMedia.Get())
                        {
                            string tag = media["Tag"]?.ToString() ?? "";
                            if (tag.EndsWith("PhysicalDrive0", StringComparison.OrdinalIgnoreCase))
                            {
                                string sn = media["SerialNumber"]?.ToString()?.Trim() ?? "";
                                if (!string.IsNullOrWhiteSpace(sn) && sn.Length >= 4 && !invalidSerials.Contains(sn.ToLowerInvariant()))
                                {
                                    serialNumber = sn;
                                    break;
                                }
                            }
                        }
                }
                catch { /* Ignorer */ }
            }

            // 3. On interroge aussi le GUID de la machine via le Registre
            string machineGuid = "";
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machineGuid = key?.GetValue("MachineGuid")?.ToString()?.Trim() ?? "";
            }
            catch { }

            // The registry MachineGuid is appended when present, so this value changes if either
            // the disk serial or the GUID changes.
            if (!string.IsNullOrEmpty(serialNumber) && !string.IsNullOrEmpty(machineGuid))
                return serialNumber + "_" + machineGuid;
            if (!string.IsNullOrEmpty(serialNumber)) return serialNumber;
            if (!string.IsNullOrEmpty(machineGuid)) return machineGuid;

            return "UNKNOWN_DISK";
        }

        public static string GetProcessorId()
        {
            try
            {
                // Returns the first non-empty ProcessorId. On multi-socket machines this depends
                // on WMI enumeration order.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    foreach (ManagementObject cpu in searcher.Get())
                    {
                        string rawProcessorId = cpu["ProcessorId"]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(rawProcessorId))
                            return rawProcessorId;
                    }
            }
            catch { /* Ignorer */ }
            return "UNKNOWN_CPU";
        }

        private string GetSystemUUID()
        {
            try
            {
                using (ManagementClass systemProduct = new ManagementClass("Win32_ComputerSystemProduct"))
                using (ManagementObjectCollection moc = systemProduct.GetInstances())
                    foreach (ManagementObject obj in moc)
                    {
                        string uuid = obj["UUID"]?.ToString()?.Trim() ?? "";
                        // All-F and all-zero UUIDs are treated as unset and skipped.
                        if (!string.IsNullOrEmpty(uuid) &&
                            !uuid.Equals("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase) &&
                            !uuid.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase))
                            return uuid;
                    }
            }
            catch { /* Ignorer */ }
            return "UNKNOWN";
        }

        /// <summary>
        /// RECUPERE LE SERIAL NUMBER UNIQUE DE LA CARTE MERE 
        /// <summary>
        public static string GetMotherboardSerialNumber()
        {
            // Valeurs "signatures" des cartes qui n'ont pas de vrai SN (rendues par les fabricants)
            string[] invalidValues = { "default string", "to be filled by o.e.m.", "none", "base board serial number", "not specified", "0" };
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                    foreach (ManagementObject board in searcher.Get())
                    {
                        string serial = board["SerialNumber"]?.ToString()?.Trim() ?? "";
                        // Placeholder values are matched after lowercasing and trimming. The first
                        // valid board serial wins.
                        if (!string.IsNullOrWhiteSpace(serial) && !invalidValues.Contains(serial.ToLowerInvariant()))
                            return serial;
                    }
            }
            catch { /* Ignorer */ }
            // PAS de repli Environment.UserName : il fabriquerait un faux SN stable par compte
            // Windows et permettrait à n'importe qui de partager une licence en renommant son compte.
            return "PasDeSN";
        }

        /// <summary>
        /// RETOURNE LE CODE UNIQUE HASHé 
        /// <summary>
        public string ComputeSha256Hash(string rawData)
        {
            // Lowercase hex is required: FormatHardwareIDBase32 maps the character bytes, so
            // uppercase would give a different id.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawData))).ToLowerInvariant();
        }


        /// <summary>
        /// CONSTRUCTEUR
        /// <summary>
        public GenerationCodeUnique() { }
    }
}
