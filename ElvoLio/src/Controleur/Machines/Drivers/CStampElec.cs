/*
 * Drives a stamping device through the native RMAPI64 library. Nested classes hold P/Invoke
 * declarations grouped by task: connection, closing, device info, status, print parameters,
 * acoustic signals, imaging and error text. The outer static methods combine these declarations.
 * FunctionStamp reads string settings from a ParametresConnexion and turns them into rotation,
 * intensity and device-function enum values. It sends the print parameters, then the function,
 * then calls ConfigurationSons for the sound masks, while ModeAutomatique sends fixed print
 * parameters with status print and no sound step. TraceRelectureSignaux reads the sound masks back
 * and logs them, BluetoothChecker asks Windows for a local radio, and GestionErreur turns device
 * codes into localized text through LanguageManager.
 */
using System;
using System.Text;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using ZXing;
using ElvoLio.Controleur.Indispensable;

namespace ElvoLio.Controleur.Machines.Drivers
{
    /// <summary>
    /// Holds no instance state: every member is static or a nested type, and every device call is
    /// addressed by the integer deviceID the caller passes in.
    /// </summary>
    public class CStampElec
    {
        // =====================================================================
        // MODE AUTOMATIQUE (Kit / B2B)
        // =====================================================================
        public static void ModeAutomatique(int deviceID)
        {
            // Sends fixed settings: single-line print, left to right, no rotation, normal
            // intensity, sensing-roller clock and trigger start. It also sends the default speed
            // of 250 and a distance per clock of 250. Fore-run and delay are null pointers with
            // zero lengths.
            CStampElec.Parametre.RMAPI_SetDevicePrintParameters(deviceID,
                CStampElec.Parametre.PrintSequence.SINGLELINEPRINT,
                CStampElec.Parametre.PrintDirection.LEFTTORIGHT,
                CStampElec.Parametre.PrintRotation.ROTATED0DEG,
                CStampElec.Parametre.PrintIntensity.NORMAL,
                CStampElec.Parametre.KindOfClock.SENSINGROLLER,
                CStampElec.Parametre.KindOfPrintStart.PRINTTRIGGER,
                CStampElec.Parametre.DEF_PRINTSPEED, 250, IntPtr.Zero, 0, IntPtr.Zero, 0, 0, 0, 0);

            // Sent after the print parameters, in the same order FunctionStamp uses; this path
            // does not send any sound masks, so those stay as they already are on the device.
            CStampElec.Parametre.RMAPI_SetDeviceFunctionParameters(deviceID, CStampElec.Parametre.DeviceFunction.STATUSPRINT);
        }
        
        // =====================================================================
        // TRADUCTION : code d'erreur RMAPI -> nom lisible
        // =====================================================================
        private static string NomErreurSignal(int code)
        {
            // Only the three signal-mask error codes and the success value 1 get their own label;
            // any other value, including 0, falls through to the generic text.
            switch (code)
	        {
		        case -220:
			        return "ERRORFUNCTIONSIGNALS (masque function invalide)";
		        case -221:
			        return "ERRORWARNINGSIGNALS (masque warning invalide)";
		        case -222:
			        return "ERRORCORRECTABLEERRORSIGNALS (masque erreurs réparables invalide)";
		        case 1:
			        return "SUCCES";
		        default:
			        return "code inconnu, voir la doc RMAPI";
            }
	
        }

        // =====================================================================
        // LOG : on RELIT les valeurs telles que la molette les a reçues
        // =====================================================================
        public static void TraceRelectureSignaux(int deviceID, string moment,
            int? function = null, int? warning = null, int? correctable = null)
        {
            // Any exception from the native call, such as an unloadable DLL or a missing entry
            // point, is caught below and logged, and the method then returns normally, so tracing
            // never interrupts the caller.
            try
            {
                // ---- 1) RELECTURE : ce que la molette a vraiment enregistré ----
                int retour = CStampElec.Signal.RMAPI_GetDeviceSignalParameters(
                    deviceID, out int funcLue, out int warnLue, out int corrLue);

                // Values are formatted with at least two hex digits, so a function mask of 3
                // prints as 0x03 and a warning mask of 7 as 0x07; retour is the raw native return
                // value, logged as is.
                System.Diagnostics.Trace.WriteLine(
                    $"[STAMPELEC SONS] Relecture {moment} (retour={retour}) -> " +
                    $"function=0x{funcLue:X2} | warning=0x{warnLue:X2} | correctable=0x{corrLue:X2}");
                
                   // ---- 2) COMPARAISON : ce qu'on a envoyé vs ce qu'on relit ----
                if (function.HasValue && warning.HasValue && correctable.HasValue)
                {
                    // The comparison runs only when all three expected values are supplied;
                    // passing one or two of them skips it without a message. Example: sending
                    // function 3, warning 7, correctable 1 and reading back 3, 7, 0 makes conforme
                    // false and logs the ATTENTION line.
                    bool conforme = (funcLue == function.Value)
                                 && (warnLue == warning.Value)
                                 && (corrLue == correctable.Value);
                    System.Diagnostics.Trace.WriteLine(conforme
                        ? "[STAMPELEC SONS] >>> OK : la relecture correspond à l'envoi."
                        : "[STAMPELEC SONS] >>> ATTENTION : la relecture DIFFERE de l'envoi.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is written; the caller receives no return value or
                // exception telling it the read-back failed.
                System.Diagnostics.Trace.WriteLine(
                    "[STAMPELEC SONS] Relecture impossible : " + ex.Message);
            }
        }

        // =====================================================================
        // FONCTIONS MÉTIER
        // =====================================================================
        public static void FunctionStamp(int deviceID, ElvoLio.Settings.ParametresConnexion parametres)
        {
            // Each setting falls back to a default string when its key is absent: option "1",
            // orientation "0", intensity "1". Reglages is indexed only after ContainsKey succeeds,
            // so a missing key never throws here.
            string opt = parametres.Reglages.ContainsKey("optionMolette") ? parametres.Reglages["optionMolette"] : "1";
            string ori = parametres.Reglages.ContainsKey("orientation") ? parametres.Reglages["orientation"] : "0";
            string inten = parametres.Reglages.ContainsKey("intensite") ? parametres.Reglages["intensite"] : "1";

            // The TryParse results are ignored, and an unparsable string leaves 0. For the option,
            // 0 matches no case and keeps STATUSPRINT, and for orientation 0 selects no rotation.
            // For intensity, 0 selects ECONOMICAL, so a malformed intensity string ends up
            // economical, not the normal default.
            int.TryParse(opt, out int numOption);
            int.TryParse(ori, out int numOrientation);
            int.TryParse(inten, out int numIntensite);

            // Valeurs par défaut
            CStampElec.Parametre.DeviceFunction Fonction = CStampElec.Parametre.DeviceFunction.STATUSPRINT;
            // These defaults also survive any number the switches below do not list; for example,
            // option 7 keeps status print and orientation 2 keeps 0 degrees.
            CStampElec.Parametre.PrintRotation Rotation = CStampElec.Parametre.PrintRotation.ROTATED0DEG;
            CStampElec.Parametre.PrintIntensity Intensite = CStampElec.Parametre.PrintIntensity.NORMAL;

            // 1. Fonction
            switch (numOption)
            {
                // Setting values 1 to 5 map one to one onto the DeviceFunction members with the
                // same number, so the value sent equals the setting.
                case 1: Fonction = CStampElec.Parametre.DeviceFunction.STATUSPRINT; break;
                case 2: Fonction = CStampElec.Parametre.DeviceFunction.COUNT_NUMEROTEURS_IN_SELECTED_DIRECTION; break;
                case 3: Fonction = CStampElec.Parametre.DeviceFunction.COUNT_NUMEROTEURS_AGAINST_SELECTED_DIRECTION; break;
                case 4: Fonction = CStampElec.Parametre.DeviceFunction.REPEATLASTIMPRINT; break;
                case 5: Fonction = CStampElec.Parametre.DeviceFunction.SETALLNUMEROTEURSTOZERO; break;
            }

            // 2. Orientation
            switch (numOrientation)
            {
                // Only 0 and 1 are recognised; setting 1 sends ROTATED180DEG, and anything else
                // keeps the unrotated default.
                case 0: Rotation = CStampElec.Parametre.PrintRotation.ROTATED0DEG; break;
                case 1: Rotation = CStampElec.Parametre.PrintRotation.ROTATED180DEG; break;
            }

            // 3. Intensité
            switch (numIntensite)
            {
                // The setting numbers run opposite to the enum values: setting 0 sends ECONOMICAL
                // (enum value 1) and setting 1 sends NORMAL (enum value 0).
                case 0: Intensite = CStampElec.Parametre.PrintIntensity.ECONOMICAL; break;
                case 1: Intensite = CStampElec.Parametre.PrintIntensity.NORMAL; break;
            }

            // Envoi des réglages d'impression
            CStampElec.Parametre.RMAPI_SetDevicePrintParameters(deviceID,
                CStampElec.Parametre.PrintSequence.SINGLELINEPRINT,
                CStampElec.Parametre.PrintDirection.LEFTTORIGHT,
                Rotation, Intensite,
                CStampElec.Parametre.KindOfClock.SENSINGROLLER,
                CStampElec.Parametre.KindOfPrintStart.PRINTTRIGGER,
                CStampElec.Parametre.DEF_PRINTSPEED, 250, IntPtr.Zero, 0, IntPtr.Zero, 0, 0, 0, 0);

            // Envoi de la fonction
            CStampElec.Parametre.RMAPI_SetDeviceFunctionParameters(deviceID, Fonction);

            // Envoi de la configuration des alarmes sonores
            CStampElec.ConfigurationSons(deviceID, parametres);
        }

        /// <summary>
        /// Builds the three acoustic masks from checkbox strings in Reglages and sends them in a
        /// single native call. FunctionStamp calls it last, after the print parameters and
        /// function. It can also be called alone to change only the sounds.
        /// </summary>
        public static void ConfigurationSons(int deviceID, ElvoLio.Settings.ParametresConnexion parametres)
        {
            // Tous les sons désactivés : molette en mode muet
            bool sonsDesactives = parametres.Reglages.ContainsKey("sons_Desactive") && parametres.Reglages["sons_Desactive"] == "true";
            // The mute flag overrides every individual checkbox: function signals OFF, warning
            // mask MUTED (8), correctable errors 0, and the method returns before the send trace
            // is written. Only the exact lowercase string "true" mutes. A missing key or any other
            // value, such as "True", goes on to the per-sound settings.
            if (sonsDesactives)
            {
                CStampElec.Signal.RMAPI_SetDeviceSignalParameters(deviceID,
                    (int)CStampElec.Signal.FunctionSignals.OFF,
                    (int)CStampElec.Signal.WarningSignals.MUTED,
                    0);
                return;
            }

            // Lecture des cases à cocher envoyées par l'interface
            bool sonCycle = !parametres.Reglages.ContainsKey("son_FinDeCycle") || parametres.Reglages["son_FinDeCycle"] == "true";
            bool sonBase = !parametres.Reglages.ContainsKey("sons_Base") || parametres.Reglages["sons_Base"] == "true";
            bool sonPile = !parametres.Reglages.ContainsKey("sons_Piles") || parametres.Reglages["sons_Piles"] == "true";
            bool sonCartouche = !parametres.Reglages.ContainsKey("sons_Cartouche") || parametres.Reglages["sons_Cartouche"] == "true";
            bool sonErreur = !parametres.Reglages.ContainsKey("sons_Erreur") || parametres.Reglages["sons_Erreur"] == "true";

            // Son au début et à la fin de l'impression
            int func = sonCycle ? (int)(CStampElec.Signal.FunctionSignals.PRINTSTARTEND | CStampElec.Signal.FunctionSignals.FUNCTIONEXECUTED) : (int)CStampElec.Signal.FunctionSignals.OFF;

            // Each enabled warning contributes its own bit and each disabled one contributes OFF
            // (0), so the OR keeps only the chosen bits. Example: base and cartridge on, battery
            // off gives 1 | 0 | 4 = 5. MUTED and PRINTSPEEDISTOOHIGH are never set on this path.
            int warn = (sonBase ? (int)CStampElec.Signal.WarningSignals.SHUTTEROPEN : (int)CStampElec.Signal.WarningSignals.OFF) |
                       (sonPile ? (int)CStampElec.Signal.WarningSignals.BATTERYALMOSTEMPTY : (int)CStampElec.Signal.WarningSignals.OFF) |
                       (sonCartouche ? (int)CStampElec.Signal.WarningSignals.CARTRIDGEALMOSTEMPTY : (int)CStampElec.Signal.WarningSignals.OFF);

            // Correctable errors are a single on/off value, CORRECTABLEERRORSIGNALS (1) or 0, not
            // a combination of bits; with every sound on, the trace reads Func 0x03, Warn 0x07,
            // Err 0x01.
            int corr = sonErreur ? CStampElec.Signal.CORRECTABLEERRORSIGNALS : 0;
            
            // Envoi final à la molette
            CStampElec.Signal.RMAPI_SetDeviceSignalParameters(deviceID, func, warn, corr);
            
            // --- Trace des valeurs envoyées ---
            System.Diagnostics.Trace.WriteLine(
                $"[STAMPELEC SONS] Envoi -> Func: 0x{func:X2} | Warn: 0x{warn:X2} | Err: 0x{corr:X2}");
        }


        // CLASSE UTILITAIRE : Vérification de la puce Bluetooth
        public static class BluetoothChecker
        {
            /// <summary>
            /// This Win32 call returns a search handle, or IntPtr.Zero when no local radio is
            /// found, and writes the first radio's handle to phRadio. The caller closes the search
            /// handle with BluetoothFindRadioClose and the radio handle with CloseHandle.
            /// </summary>
            [DllImport("BluetoothAPIs.dll", SetLastError = true)]
            private static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS pbtfrp, out IntPtr phRadio);

            [DllImport("BluetoothAPIs.dll", SetLastError = true)]
            private static extern bool BluetoothFindRadioClose(IntPtr hFind);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool CloseHandle(IntPtr handle);

            /// <summary>
            /// Win32 requires dwSize to equal the structure size before the search call; with one
            /// uint field and sequential layout that is 4 bytes, computed by Marshal.SizeOf below.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct BLUETOOTH_FIND_RADIO_PARAMS
            {
                public uint dwSize;
            }

            /// <summary>
            /// Returns true when Windows reports at least one local Bluetooth radio, and false when
            /// none is found or any call throws.
            /// </summary>
            public static bool IsBluetoothEnabled()
            {
                try
                {
                    BLUETOOTH_FIND_RADIO_PARAMS radioParams = new BLUETOOTH_FIND_RADIO_PARAMS
                    {
                        dwSize = (uint)Marshal.SizeOf(typeof(BLUETOOTH_FIND_RADIO_PARAMS))
                    };

                    IntPtr hRadio = IntPtr.Zero;
                    IntPtr hFind = BluetoothFindFirstRadio(ref radioParams, out hRadio);

                    // Both handles are closed before returning true, so repeated checks leave no
                    // open handles; the radio handle is closed only when the call actually set it.
                    if (hFind != IntPtr.Zero)
                    {
                        BluetoothFindRadioClose(hFind);

                        // On ferme la radio pour libérer le port
                        if (hRadio != IntPtr.Zero)
                            CloseHandle(hRadio);

                        return true;
                    }
                    return false;
                }
                catch
                {
                    // Any exception, for example when BluetoothAPIs.dll cannot be loaded, is
                    // reported as no Bluetooth instead of propagating to the caller.
                    return false;
                }
            }
        }


        // =============================================================
        // 1) OUVERTURE / FERMETURE DE LA CONNEXION AVEC LA MOLETTE
        // =============================================================
        public class Connection
        {
            /// <summary>
            /// Mirrors a native record: a channel type followed by three text fields. ByValTStr
            /// embeds each string inline in the struct as a fixed 20-character buffer, not as a
            /// pointer. Without an explicit StructLayout attribute, the C# struct uses sequential
            /// layout by default.
            /// </summary>
            public struct FOUND_DEVICES_INFO
            {
                public uint communicationChannelType;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
                public String model;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
                public String serialNumber;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
                public String bluetoothAddress;
            }


            /// <summary>
            /// The device list comes back as a pointer to native memory through the out parameter;
            /// the RMAPI_FreeAPIMemory import in this class takes such a native handle.
            /// </summary>
            [DllImport("RMAPI64.dll")]
            public static extern int RMAPI_GetListOfAvailableDevices(int communicationChannelTypeToScan, out IntPtr foundDevices);

            /// <summary>
            /// Both RMAPI_Open overloads bind to the same native entry point name with different
            /// parameter lists. C# chooses between them by the argument types at each call site.
            /// This one passes the model/serial and Bluetooth address as ANSI strings.
            /// </summary>
            [DllImport("RMAPI64.dll", SetLastError = true, CharSet = CharSet.Ansi)]
            public static extern int RMAPI_Open(int communicationChannelType,
            [MarshalAs(UnmanagedType.LPStr)] string model_serialNumber,
            [MarshalAs(UnmanagedType.LPStr)] string bluetoothDeviceAddress,
            int dwReserved);

            /// <summary>
            /// This overload returns the device id, firmware versions, model, variant, battery
            /// capacity and cartridge level through out parameters. The serial number is written
            /// into a StringBuilder whose capacity the caller sets before the call.
            /// </summary>
            [DllImport("RMAPI64.dll")]
            public static extern int RMAPI_Open(byte channelType, string bluetoothAddress,
            out int deviceID, out uint FWVer, out uint fwBw, out uint model, out uint variant,
            StringBuilder sNr,
            out uint batteryCapacity, out uint cartridgeLevel);

            /// <summary>
            /// Declared here with a bool result; GetDeviceStatus declares the same entry point
            /// returning the raw int.
            /// </summary>
            [DllImport("RMAPI64.dll", SetLastError = true)]
            public static extern bool RMAPI_IsOpen(int deviceID);

            [DllImport("RMAPI64.dll")]
            public static extern IntPtr GlobalLock(IntPtr hMem);

            /// <summary>
            /// Binds to the entry point named GetListOfAvailableDevices, without the RMAPI_ prefix,
            /// and takes the channel type as uint instead of int.
            /// </summary>
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int GetListOfAvailableDevices(uint communicationChannelTypeToScan, out IntPtr foundDevices);

            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
            public static extern Int64 RMAPI_FreeAPIMemory(IntPtr handleToMemory);
        }

        // Fermer la connexion
        public class Fermer
        {
            [DllImport("RMAPI64.dll", SetLastError = true)]
            public static extern int RMAPI_Close(int deviceID);
        }

        // Recupere info device
        public class GetDevice
        {
            /// <summary>
            /// The serial number comes back in a caller-allocated Char array whose length is passed
            /// alongside it. The [Out] attribute makes the marshaller copy the filled characters
            /// back into that array. The StringBuilder works the same way with its own length.
            /// </summary>
            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int RMAPI_GetDeviceInfo(int deviceID, out int version, out int firmwareBootware,
            out int model, out int variant, [Out] Char[] serialNumber, int serialNumberLen,
            [Out] StringBuilder strReserved, int strReservedLen, out int dwReserved);

            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int RMAPI_GetVersion(out uint rmApiVer, out uint rmBasicApiVer, out uint barcodeLibraryVer,
            IntPtr deviceError, IntPtr correctableError, IntPtr warning);
        }

        // Recupere l'état de la molette
        public class GetDeviceStatus
        {
            [DllImport("RMAPI64.dll", SetLastError = true)]
            public static extern int RMAPI_IsOpen(int deviceID);

            /// <summary>
            /// Returns the error, correctable-error and warning codes plus battery and cartridge
            /// levels in one call. The Ex variant below adds cartridge temperature, its maximum,
            /// the print counter and the security state.
            /// </summary>
            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_GetDeviceStatus(int deviceID, out int deviceError, out int correctableError, out int warning,
             out int batteryState, out int cartridgeLevel, IntPtr dwReserved);

            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_GetDeviceStatusEx(int deviceID, out int deviceError, out int correctableError,
            out int warning, out int batteryState, out int cartridgeLevel, out int cartridgeTemperature,
            out int maxCartridgeTemperature, out int printCounter, out int deviceSecurityState,
            IntPtr strReserved, int strReservedLen, out int dwReserved1, out int dwReserved2, out int dwReserved3);

            /// <summary>
            /// Each buffer parameter, the [Out] StringBuilder and the [Out] int array, is followed
            /// by the length of that buffer, which the caller allocates before the call.
            /// </summary>
            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_GetDeviceStatistic(
            int deviceID,
            out int bootwareVersion,
            out int bootwareSopro,
            out int deviceOptions,
            out int lifetimeCounter,
            out int statisticDeleteDateDay,
            out int statisticDeleteDateMonth,
            out int statisticDeleteDateYear,
            [Out] StringBuilder initialisationReason,
            int initialisationReasonLen,
            out int batteryVoltage,
            out int minBatteryVoltage,
            out int cartridgeTemperature,
            out int cartridgeLevel,
            out int cartridgeType,
            [Out] int[] errorWarning,
            int errorWarningLen,
            out int lastErrorOrWarning,
            out int dwReserved1,
            out int dwReserved2,
            out int dwReserved3,
            IntPtr strReserved,
            int strReservedLen);
        }

        // Recupere paramètres d'impressions
        public class Parametre
        {
            /// <summary>
            /// Limits for the uint printSpeed argument: 50 at minimum, with a maximum that depends
            /// on intensity, 400 in normal mode and 600 in economical mode. Both callers in this
            /// file send the default of 250, which fits either mode.
            /// </summary>
            public const uint MIN_PRINTSPEED = 50;
            public const uint DEF_PRINTSPEED = 250;
            public const uint MAX_PRINTSPEED_ON_NORMAL_MODE = 400;
            public const uint MAX_PRINTSPEED_ON_ECONOMICAL_MODE = 600;

            //Recupere fonction de la molette
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern Int64 RMAPI_GetDeviceFunctionParameters(int deviceID, out uint function);

            //Défini une fonction à la molette (effectue les tests)
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern Int64 RMAPI_SetDeviceFunctionParameters(int deviceID, CStampElec.Parametre.DeviceFunction function);

            /// <summary>
            /// These numeric values are what the native call receives, and FunctionStamp relies on
            /// options 1 to 5 equalling them; DEF_FUNCTION shares the value 1 with STATUSPRINT.
            /// </summary>
            public enum DeviceFunction
            {
                STATUSPRINT = 1,
                COUNT_NUMEROTEURS_IN_SELECTED_DIRECTION = 2,
                COUNT_NUMEROTEURS_AGAINST_SELECTED_DIRECTION = 3,
                REPEATLASTIMPRINT = 4,
                SETALLNUMEROTEURSTOZERO = 5,
                DEF_FUNCTION = 1
            }

            //Défini les paramètres d'impressions
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern Int64 RMAPI_SetDevicePrintParameters(int deviceID, CStampElec.Parametre.PrintSequence printSequence, CStampElec.Parametre.PrintDirection printDirection,
            CStampElec.Parametre.PrintRotation rotation, CStampElec.Parametre.PrintIntensity printIntensity, CStampElec.Parametre.KindOfClock kindOfClock,
            CStampElec.Parametre.KindOfPrintStart kindOfPrintStart, uint printSpeed, uint printDistancePerClock, IntPtr foreRun, uint foreRunLen, IntPtr printDelay, uint printDelayLen,
            uint dwReserve1, uint dwReserve2, uint dwReserve3);

            /// <summary>
            /// These enums have int as their underlying type and are passed by value, so only their
            /// numbers reach the library; DEF_PRINTSEQUENCE has the same value as SINGLELINEPRINT.
            /// </summary>
            public enum PrintSequence
            {
                SINGLELINEPRINT = 0,
                CONTINUOUSPRINT = 10,
                SEQUENCEPRINT = 20,
                DEF_PRINTSEQUENCE = 0
            }

            public enum PrintDirection
            {
                LEFTTORIGHT = 0,
                RIGHTTOLEFT = 1,
                /// <summary>
                /// Unlike DEF_PRINTSEQUENCE, this DEF_ member and those of the following enums take
                /// a value of their own, past the real options (2 or 3).
                /// </summary>
                DEF_PRINTDIRECTION = 2
            }

            public enum PrintRotation
            {
                ROTATED0DEG = 0,
                ROTATED180DEG = 1,
                DEF_PRINTROTATION = 2
            }

            public enum PrintIntensity
            {
                NORMAL = 0,
                ECONOMICAL = 1,
                DEF_PRINTINTENSITY = 2
            }

            public enum KindOfClock
            {
                SENSINGROLLER = 0,
                EXTERNALCLOCK = 1,
                FIXEDSPEED = 2,
                DEF_KINDOFCLOCK = 3
            }

            public enum KindOfPrintStart
            {
                PRINTTRIGGER = 0,
                FIRSTCLOCK = 1,
                DEF_KINDOFPRINTSTART = 2
            }

            //Recupere les paramètres d'impressions
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_GetDeviceParameters(int deviceID, out uint printImageNumber,
            out uint deviceLanguage, out uint printSequence, out uint printDirection, out uint rotation,
            out uint printIntensity, out uint acousticHintSignals, out uint acousticWarningSignals,
            out uint acousticCorrectableErrorSignals, out uint acousticErrorSignals, out uint cappingTime,
            out uint characterset, out uint dwReserved1, out uint dwReserved2, out uint dwReserved3, out uint dwReserved4);

            //Défini les paramètres d'impressions
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_SetDeviceParameters(int deviceID, uint printImageNumber,
            uint deviceLanguage, uint printSequence, uint printDirection, uint rotation, uint printIntensity,
            uint acousticHintSignals, uint acousticWarningSignals, uint acousticCorrectableErrorSignals,
            uint acousticErrorSignals, uint cappingTime, uint characterset, uint dwReserved1,
            uint dwReserved2, uint dwReserved3, uint dwReserved4);

        }

        public class Signal
        {
            /// <summary>
            /// Correctable-error sounds use a single value, not flags: ConfigurationSons sends 1 to
            /// enable them and 0 to disable them.
            /// </summary>
            public const byte DEF_CORRECTABLEERRORSIGNALS = 0;
            public const byte CORRECTABLEERRORSIGNALS = 1;

            /// <summary>
            /// The masks travel as plain ints. ConfigurationSons builds them from the byte flag
            /// enums below, combines them with |, and casts the result before the call.
            /// </summary>
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_SetDeviceSignalParameters(int deviceID, int functionSignals,
            int warningSignals, int correctableErrorSignals);

            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_GetDeviceSignalParameters(int deviceID, out int functionSignals,
            out int warningSignals, out int correctableErrorSignals);

            /// <summary>
            /// Bit flags meant to be combined with |; DEF_FUNCTIONSIGNAL has the same value as
            /// PRINTSTARTEND.
            /// </summary>
            [Flags]
            public enum FunctionSignals : byte
            {
                OFF = 0,
                PRINTSTARTEND = 1,
                FUNCTIONEXECUTED = 2,
                DEF_FUNCTIONSIGNAL = 1
            }

            /// <summary>
            /// Each named warning value from 1 to 16 occupies its own bit, so any OR of them is
            /// distinct; DEF_WARNINGSIGNAL = 17 equals PRINTSPEEDISTOOHIGH (16) | SHUTTEROPEN (1).
            /// </summary>
            [Flags]
            public enum WarningSignals : byte
            {
                OFF = 0,
                SHUTTEROPEN = 1,
                BATTERYALMOSTEMPTY = 2,
                CARTRIDGEALMOSTEMPTY = 4,
                MUTED = 8,
                PRINTSPEEDISTOOHIGH = 16,
                DEF_WARNINGSIGNAL = 17,
            }
        }

        // Communication et impression
        public class GetImpression
        {
            //Recupérer la police d'écriture chargée dans la molette
            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int RMAPI_GetDeviceDocumentFontParameters(int fontNumber, [Out] Char[] fontName,
            int fontNameLen, UInt64 fontSize, byte fontWeight, Byte fontItalic, uint fontUnderline,
            uint asciiCodeOfZero, [Out] Char[] strReserved, int strReservedLen, uint dwReserved);

            /// <summary>
            /// Direction, transfer mode, blocking and print-release arguments are passed as small
            /// integers here; RMAPI_TransferDataEx below takes them as uint and adds an imprint
            /// position.
            /// </summary>
            [DllImport("RMAPI64.dll", SetLastError = true)]
            public static extern int RMAPI_TransferData(int deviceID, int bDirection, byte transferMode, byte blocking, byte releasePrintAfterTransfer);

            //Vérifier que le tranfert des données se passe bien
            [DllImport("RMAPI64.dll", SetLastError = true)]
            public static extern int RMAPI_TransferDataState(int deviceID);

            //Chance direction transmission donnée
            [DllImport("RMAPI64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern Int64 RMAPI_TransferDataEx(int deviceID, uint bDirection, uint transferMode,
            uint blocking, uint releasePrintAfterTransfer, uint imprintPosition, uint dwReserved1,
            uint dwReserved2, uint dwReserved3);

            //Envoi un message à la molette
            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int RMAPI_SetText(int deviceID, uint lineNumber, uint xPos,
            uint yPos, [Out] Char[] text, [Out] Char[] lfFaceName, int lfHeight, int lfWidth, int lfEscapement, int lfOrientation,
            int lfWeight, byte lfItalic, byte lfUnderline, byte lfStrikeOut, byte lfCharSet, byte lfOutPrecision,
            byte lfClipPrecision, byte lfQuality, byte lfPitchAndFamily);

            //Envoi une image à la molette
            [DllImport("RMAPI64.dll", SetLastError = true)]
            public static extern int RMAPI_SetImage(int deviceID, uint lineNumber, uint xPos, uint yPos, IntPtr hDIB, uint adjustmentMode);

            // Incrémenteur ou décrémenteur de numéro
            [DllImport("RMAPI64.dll", SetLastError = true)]
            public static extern int RMAPI_SetNumberingMachine(int deviceID, uint numberingMachineNumber, uint set, uint usedNumberCircle, uint lineNumber, uint xPos, uint yPos,
            uint font, uint skipValue, uint repetitionValue, uint countDirection, uint withLeadingZeros, uint dwReserve1, uint dwReserve2);

            /// <summary>
            /// This overload takes the memory handle as int and returns int, while the one in
            /// Connection takes an IntPtr and returns Int64.
            /// </summary>
            [DllImport("RMAPI64.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_FreeAPIMemory(int handleToMemory);

            //Recupère l'image actuelle de la mémoire de la molette
            [DllImport("RMAPI64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern Int64 RMAPI_GetImage(int deviceID, uint lineNumber, out IntPtr hDIB);

            //Envoi une image à la molette depuis un chemin d'accès
            [DllImport("RMAPI64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_SetImageByPath(int deviceID, uint lineNumber, uint xPos,
            uint yPos, string imagePath, uint adjustmentMode);

            /// <summary>
            /// Takes a release flag and a number of copies; the last reserved value is returned
            /// through an out parameter.
            /// </summary>
            [DllImport("RMAPI64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern Int64 RMAPI_PrintTrigger(int deviceID, uint releasePrint, uint numberOfCopies,
            uint dwReserved1, out uint dwReserved2);
        }

        //Message d'erreurs lors de la communication à travers le SDK
        public class GestionErreur
        {
            /// <summary>
            /// Takes the device id as uint, while the other imports in this file use int.
            /// </summary>
            [DllImport("RMAPI64.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int RMAPI_FixDeviceError(uint deviceID, uint reserved1, uint reserved2);

            /// <summary>
            /// Creates and loads a fresh LanguageManager on each call, using the language currently
            /// set in AppConfig, so a language change applies to the next message. The code's
            /// decimal text is the key inside the Message_Erreur_Stamp page; for example, error 5
            /// looks up key "5".
            /// </summary>
            public static string GetMessageErreur(int erreur)
            {
                LanguageManager gestionLang = new LanguageManager();
                string langue = ElvoLio.Settings.AppConfig.Current.Interface.choixLangue;
                gestionLang.Load(langue);

                return gestionLang.GetFromPage("Message_Erreur_Stamp", erreur.ToString());
            }
            /// <summary>
            /// Same lookup as GetMessageErreur, but on the Message_Warnings_Stamp page.
            /// </summary>
            public static string GetMessageWarning(int erreur)
            {
                LanguageManager gestionLang = new LanguageManager();
                string langue = ElvoLio.Settings.AppConfig.Current.Interface.choixLangue;
                gestionLang.Load(langue);

                return gestionLang.GetFromPage("Message_Warnings_Stamp", erreur.ToString());
            }
            /// <summary>
            /// Unlike the two methods above, only listed codes get a page entry of their own; every
            /// other code gets generic text with the number appended.
            /// </summary>
            public static string GetMessageProbleme(int erreur, uint deviceID, string e_s_serialNumber)
            {
                LanguageManager gestionLang = new LanguageManager();
                string langue = ElvoLio.Settings.AppConfig.Current.Interface.choixLangue;
                gestionLang.Load(langue);

                string message;

                // Codes 1 to 10, 202, 203, 210, 1001 and 1007 are looked up by their own decimal
                // text in Message_Problemes_Stamp.
                switch (erreur)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 202:
                    case 203:
                    case 210:
                    case 1001:
                    case 1007:
                        message = gestionLang.GetFromPage("Message_Problemes_Stamp", erreur.ToString());
                        break;

                    // Code 51 reads the same page with the literal key "51", which gives the same
                    // result as the shared cases above.
                    case 51:
                        message = gestionLang.GetFromPage("Message_Problemes_Stamp", "51");
                        break;

                    default:
                        // Any unlisted code, for example 42, returns the generic "err" text
                        // followed by " : 42".
                        message = gestionLang.GetFromPage("Erreur_Generique", "err") + " : " + erreur.ToString();
                        break;
                }
                return message;
            }
        }
    }
}
