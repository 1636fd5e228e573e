/*
 * Sends a caller's byte range to a named Windows printer as one RAW spool job with one page, after
 * copying the bytes to unmanaged memory for WritePrinter. Open, start document, start page and
 * write run nested, so each closing call runs only when its opening call succeeded. The job counts
 * as sent only when every requested byte was written. The result of the last call is also left in
 * two static fields, which each call resets at its start.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Drukarki
{
    /// <summary>
    /// Wysyła surowe bajty (RAW) do kolejki drukarki Windows przez winspool.drv.
    /// dwError = 0 oznacza powodzenie, w przeciwnym razie dwErrorMessage opisuje błąd.
    /// </summary>
    public static class RawPrinterHelper
    {
        public static int dwError;
        public static string dwErrorMessage = "";

        /// <summary>
        /// Matches the DOC_INFO_1 layout that StartDocPrinter takes at level 1. pOutputFile is left
        /// null, so the job goes to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);
        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        public static bool SendByteArrayToPrinter(string printerName, byte[] bytes, int offset, int count)
        {
            IntPtr hPrinter;
            int zapisane = 0;
            bool ok = false;
            dwError = 0;
            dwErrorMessage = "";
            // WritePrinter takes a raw pointer, so count bytes starting at offset are copied into
            // a CoTaskMem block, which is freed after the printer calls. If offset + count runs
            // past the array, Marshal.Copy throws before any printer call is made.
            IntPtr dane = Marshal.AllocCoTaskMem(count);
            Marshal.Copy(bytes, offset, dane, count);
            // The RAW data type has the spooler pass the bytes on unchanged, with no rendering by
            // the driver.
            DOCINFOA di = new DOCINFOA { pDocName = "ElroLor", pDataType = "RAW" };
            if (OpenPrinter(printerName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // A short write, for example 80 of 100 bytes, counts as a failure even
                        // when WritePrinter itself returned true.
                        ok = WritePrinter(hPrinter, dane, count, out zapisane) && zapisane == count;
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            if (!ok)
            {
                dwError = Marshal.GetLastWin32Error();
                // When no Win32 code was recorded, as after such a short write, -1 is used
                // instead. This keeps dwError nonzero on every failure, and Win32Exception still
                // yields a message for it.
                if (dwError == 0) dwError = -1;
                dwErrorMessage = new Win32Exception(dwError).Message;
            }
            Marshal.FreeCoTaskMem(dane);
            return ok;
        }
    }
}
