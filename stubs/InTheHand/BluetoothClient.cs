// Remplaçant de 32feet.NET 3.x (InTheHand.Net.Personal : BluetoothClient, BluetoothDeviceInfo,
// BluetoothAddress), paquet non servi ici. Seuls les membres appelés par W_Activer_Machine existent ;
// la recherche passe par l'API Bluetooth de Windows (BluetoothAPIs.dll).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace InTheHand.Net
{
    /// <summary>
    /// Adresse Bluetooth (48 bits). ToString() donne 12 chiffres hexadécimaux sans séparateur, ex : "001122AABBCC".
    /// </summary>
    public sealed class BluetoothAddress
    {
        private readonly ulong _valeur;

        public BluetoothAddress(ulong valeur)
        {
            _valeur = valeur & 0xFFFFFFFFFFFFUL;
        }

        public override string ToString() => _valeur.ToString("X12");
    }
}

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// Appareil trouvé par BluetoothClient.DiscoverDevices.
    /// </summary>
    public sealed class BluetoothDeviceInfo
    {
        public string DeviceName { get; internal set; } = "";
        public BluetoothAddress DeviceAddress { get; internal set; }
        public bool Authenticated { get; internal set; }
    }

    /// <summary>
    /// Recherche d'appareils Bluetooth par BluetoothFindFirstDevice / BluetoothFindNextDevice.
    /// </summary>
    public sealed class BluetoothClient : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct BLUETOOTH_DEVICE_SEARCH_PARAMS
        {
            public int dwSize;
            public bool fReturnAuthenticated;
            public bool fReturnRemembered;
            public bool fReturnUnknown;
            public bool fReturnConnected;
            public bool fIssueInquiry;
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BLUETOOTH_DEVICE_INFO
        {
            public int dwSize;
            public ulong Address;
            public uint ulClassofDevice;
            public bool fConnected;
            public bool fRemembered;
            public bool fAuthenticated;
            public SYSTEMTIME stLastSeen;
            public SYSTEMTIME stLastUsed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;
        }

        [DllImport("BluetoothAPIs.dll", SetLastError = true)]
        private static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS pbtsp, ref BLUETOOTH_DEVICE_INFO pbtdi);

        [DllImport("BluetoothAPIs.dll", SetLastError = true)]
        private static extern bool BluetoothFindNextDevice(IntPtr hFind, ref BLUETOOTH_DEVICE_INFO pbtdi);

        [DllImport("BluetoothAPIs.dll", SetLastError = true)]
        private static extern bool BluetoothFindDeviceClose(IntPtr hFind);

        // Durée de l'interrogation radio : multiple de 1,28 s (8 × 1,28 ≈ 10 s).
        private const byte MULTIPLE_DUREE_INTERROGATION = 8;

        /// <summary>
        /// Liste jusqu'à maxDevices appareils : authentifiés (appairés), mémorisés et/ou inconnus ;
        /// la recherche des inconnus lance une interrogation radio.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            var trouves = new List<BluetoothDeviceInfo>();
            var recherche = new BLUETOOTH_DEVICE_SEARCH_PARAMS
            {
                dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_SEARCH_PARAMS>(),
                fReturnAuthenticated = authenticated,
                fReturnRemembered = remembered,
                fReturnUnknown = unknown,
                fReturnConnected = authenticated || remembered,
                fIssueInquiry = unknown,
                cTimeoutMultiplier = MULTIPLE_DUREE_INTERROGATION,
                hRadio = IntPtr.Zero
            };
            var info = new BLUETOOTH_DEVICE_INFO { dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>() };

            IntPtr hFind = BluetoothFindFirstDevice(ref recherche, ref info);
            if (hFind == IntPtr.Zero) return trouves.ToArray();

            try
            {
                do
                {
                    trouves.Add(new BluetoothDeviceInfo
                    {
                        DeviceName = info.szName ?? "",
                        DeviceAddress = new BluetoothAddress(info.Address),
                        Authenticated = info.fAuthenticated
                    });
                    info = new BLUETOOTH_DEVICE_INFO { dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>() };
                }
                while (trouves.Count < maxDevices && BluetoothFindNextDevice(hFind, ref info));
            }
            finally
            {
                BluetoothFindDeviceClose(hFind);
            }
            return trouves.ToArray();
        }

        /// <summary>
        /// Empty in this stub, which opens no connection; the 32feet.NET BluetoothClient closes its
        /// socket when disposed.
        /// </summary>
        public void Dispose() { }
    }
}
