/*
 * Sends a byte array to a Windows print queue as one RAW document through the winspool API, and
 * reads the default printer's name. Send opens the printer, then starts a document and a page. It
 * copies the bytes into unmanaged memory and writes them in a single call. Nested finally blocks
 * then end the page, end the document and close the handle in reverse order, so each step that
 * succeeded is undone even if a later one throws. A failed open, start or write becomes an
 * InvalidOperationException that carries the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace MiviLin;

/// <summary>
/// Sends RAW bytes to a Windows printer queue via winspool.drv (RAW datatype).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class RawPrinter
{
    /// <summary>Throws InvalidOperationException if the printer is missing/refuses the job.</summary>
    public static void Send(string printerName, byte[] data, string docName)
    {
        if (string.IsNullOrEmpty(printerName)) throw new InvalidOperationException("no printer name");
        // Empty data returns before the printer is opened, so no empty job is queued. A null array
        // throws NullReferenceException here.
        if (data.Length == 0) return;

        // SetLastError on the imports makes GetLastWin32Error report this call's code. It has to
        // be read before another interop call overwrites it.
        if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
            throw new InvalidOperationException(
                $"OpenPrinter failed for '{printerName}' (winerr={Marshal.GetLastWin32Error()})");
        try
        {
            // Level 1 document info. RAW makes the spooler pass the bytes to the device unchanged,
            // and pOutputFile is left null.
            var di = new DOCINFO { pDocName = docName, pDataType = "RAW" };
            if (!StartDocPrinter(hPrinter, 1, in di))
                throw new InvalidOperationException(
                    $"StartDocPrinter failed (winerr={Marshal.GetLastWin32Error()})");
            try
            {
                if (!StartPagePrinter(hPrinter))
                    throw new InvalidOperationException(
                        $"StartPagePrinter failed (winerr={Marshal.GetLastWin32Error()})");
                try
                {
                    // WritePrinter takes a native pointer, so the array is copied into a CoTaskMem
                    // buffer. The finally below frees that buffer even when the write fails.
                    var ptr = Marshal.AllocCoTaskMem(data.Length);
                    try
                    {
                        Marshal.Copy(data, 0, ptr, data.Length);
                        // Only the success flag is checked; the count of bytes written is
                        // discarded.
                        if (!WritePrinter(hPrinter, ptr, data.Length, out _))
                            throw new InvalidOperationException(
                                $"WritePrinter failed (winerr={Marshal.GetLastWin32Error()})");
                    }
                    finally { Marshal.FreeCoTaskMem(ptr); }
                }
                finally { EndPagePrinter(hPrinter); }
            }
            finally { EndDocPrinter(hPrinter); }
        }
        finally { ClosePrinter(hPrinter); }
    }

    /// <summary>The Windows default printer's name, or "" if there is none.</summary>
    public static string GetDefaultPrinterName()
    {
        int size = 0;
        // The first call passes no buffer and only fills size with the required length in
        // characters. A result of zero or less means there is no default printer. A failed second
        // call also yields "".
        GetDefaultPrinter(null, ref size);
        if (size <= 0) return "";
        var sb = new StringBuilder(size);
        return GetDefaultPrinter(sb, ref size) ? sb.ToString() : "";
    }

    // ---- winspool.drv interop ----
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        /// <summary>
        /// Field order must match Win32 DOC_INFO_1: document name, output file, datatype, each
        /// marshalled as a UTF-16 string pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
    }

    /// <summary>
    /// Without ExactSpelling and with the Unicode charset, the runtime binds the W-suffixed entry
    /// point.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinter(StringBuilder? pszBuffer, ref int pcchBuffer);

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, in DOCINFO di);

    [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);
}
