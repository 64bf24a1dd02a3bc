using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ElvoLio.Controleur.Machines.Drivers
{
    /// <summary>
    /// Sends bytes to a print queue unchanged through the spooler, so the printer receives exactly
    /// what the caller built. Every successful OpenPrinter and StartDocPrinter is paired with
    /// ClosePrinter and EndDocPrinter on every exit path.
    /// </summary>
    public static class RawPrinterHelper
    {
        // C# doesn't provide these structures and functions by default.
        // Here's the C# equivalent:

        // We'll use the StructLayout attribute to explicitly control how our
        // DOCINFO structure is laid out in memory, exactly like the C version.
        // Notice how we're using LayoutKind.Sequential to indicate that the
        // order of members should match the paramter declaration.
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            /// <summary>
            /// The strings are marshalled as ANSI to match the "A" entry points below, so
            /// characters outside the system code page do not reach the spooler intact.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        // WinSpool.drv has many functions that allow us to interact with the
        // printer spooler API.

        // Those that interest us are the following:

        // OpenPrinter - to get a printer handle.
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter(string szPrinter, out nint hPrinter, nint pd);

        // ClosePrinter - The printer handle must be closed once it's
        // no longer needed ( using ClosePrinter )
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(nint hPrinter);

        // StartDocPrinter - a print job is initiated using
        // (we can use StartDocPrinterA ).
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int StartDocPrinter(nint hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        // EndDocPrinter - Ends the print job.
        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(nint hPrinter);

        // StartPagePrinter - Starts a new page.
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(nint hPrinter);

        // EndPagePrinter - Ends the current page.
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(nint hPrinter);

        // WritePrinter - Writes raw data to the printer.
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(nint hPrinter, nint pBytes, int dwCount, out int dwWritten);

        // ReadPrinter - Lit la réponse d'une imprimante bidirectionnelle (port USB/réseau du spouleur).
        [DllImport("winspool.Drv", EntryPoint = "ReadPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ReadPrinter(nint hPrinter, byte[] pBuf, int cbBuf, out int pNoBytesRead);

        // SendStringToPrinter - When the function is given a printer name
        // and a string, the function sends its ASCII bytes
        // to the print queue.
        // Returns true on success or false on failure.
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            // ASCII encoding turns every character above 127 into '?', so this path only suits
            // plain 7-bit printer commands. Any error text from the byte sender is discarded here.
            byte[] data = Encoding.ASCII.GetBytes(szString);
            return SendBytesToPrinter(szPrinterName, data, out _);
        }

        /// <summary>
        /// Envoie des octets bruts (PDL10, etc.) vers une file d'impression Windows.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, byte[] data, out string error)
        {
            // error stays null on success and also on a short write, so a false return does not
            // always carry a message.
            error = null;

            IntPtr pUnmanagedBytes = IntPtr.Zero;
            IntPtr hPrinter;

            // OpenPrinter sits outside the try because when it fails there is no handle to close.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                error = "OpenPrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }

            try
            {
                // The "RAW" data type makes the spooler pass the bytes through without processing.
                // A null output file sends the job to the printer's port rather than to a file.
                DOCINFOA di = new() { pDocName = "Impression ElvoLio RAW", pOutputFile = null, pDataType = "RAW" };

                // StartDocPrinter returns a job id, or zero on failure. The outer finally still
                // closes the printer handle.
                if (StartDocPrinter(hPrinter, 1, di) == 0)
                {
                    error = "StartDocPrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }

                // Once the document has started, this finally ends it even after a failed page
                // start or write, so no job is left open in the queue.
                try
                {
                    if (!StartPagePrinter(hPrinter))
                    {
                        error = "StartPagePrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        return false;
                    }

                    // WritePrinter takes a native pointer, so the managed array is copied to
                    // unmanaged memory. The outer finally frees that memory.
                    pUnmanagedBytes = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, pUnmanagedBytes, data.Length);

                    bool written = WritePrinter(hPrinter, pUnmanagedBytes, data.Length, out int dwWritten);
                    // The page is ended before the write result is checked, so the success path
                    // and the failure path both close it.
                    EndPagePrinter(hPrinter);

                    if (!written)
                    {
                        error = "WritePrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        return false;
                    }

                    // A write that reports fewer bytes than requested counts as a failure but sets
                    // no error text.
                    return (dwWritten == data.Length);
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                if (pUnmanagedBytes != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pUnmanagedBytes);
                }
                // This runs after every successful open, including the early returns inside the
                // try.
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Envoie des octets bruts puis lit la réponse de l'imprimante sur la même file (imprimante
        /// bidirectionnelle, ex : retour ^HV d'une Zebra RFID), jusqu'au marqueur de fin ou au délai.
        /// </summary>
        public static bool SendBytesAndReadFromPrinter(string printerName, byte[] data, string marqueurFin, int timeoutMs, out string reponse, out string error)
        {
            reponse = "";
            error = null;

            if (!OpenPrinter(printerName, out nint hPrinter, IntPtr.Zero))
            {
                error = "OpenPrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }

            IntPtr pUnmanagedBytes = IntPtr.Zero;
            try
            {
                DOCINFOA di = new() { pDocName = "Impression ElvoLio RAW", pOutputFile = null, pDataType = "RAW" };
                if (StartDocPrinter(hPrinter, 1, di) == 0)
                {
                    error = "StartDocPrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }

                bool written;
                try
                {
                    StartPagePrinter(hPrinter);
                    pUnmanagedBytes = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, pUnmanagedBytes, data.Length);
                    written = WritePrinter(hPrinter, pUnmanagedBytes, data.Length, out int dwWritten) && dwWritten == data.Length;
                    // L'erreur est lue avant EndPagePrinter / EndDocPrinter, qui la remplaceraient.
                    if (!written) error = "WritePrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    EndPagePrinter(hPrinter);
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }

                if (!written) return false;

                // La réponse arrive par morceaux : on lit jusqu'au marqueur de fin ou jusqu'au délai.
                StringBuilder recu = new StringBuilder();
                byte[] tampon = new byte[1024];
                DateTime limite = DateTime.Now.AddMilliseconds(timeoutMs);
                while (DateTime.Now < limite && !recu.ToString().Contains(marqueurFin))
                {
                    if (!ReadPrinter(hPrinter, tampon, tampon.Length, out int lus))
                    {
                        error = "ReadPrinter : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        break;
                    }
                    if (lus > 0) recu.Append(Encoding.ASCII.GetString(tampon, 0, lus));
                    else System.Threading.Thread.Sleep(50);
                }
                reponse = recu.ToString();
                return reponse.Contains(marqueurFin);
            }
            finally
            {
                if (pUnmanagedBytes != IntPtr.Zero) Marshal.FreeCoTaskMem(pUnmanagedBytes);
                ClosePrinter(hPrinter);
            }
        }
    }
}
