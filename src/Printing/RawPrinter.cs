/*
 * Sends a byte array to a named Windows printer through the spooler as one RAW job, so the bytes
 * reach the device without being rendered by the driver. Send follows the winspool order: open,
 * start document, start page, write, end page, end document, close. Nested finally blocks end the
 * document and close the handle even when a later step throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Talrivo.Desktop.Printing
{
    /// <summary>
    /// Yazıcıya ham bayt gönderir (winspool RAW) — ESC/POS fiş ve etiket komutları için.
    /// </summary>
    public static class RawPrinter
    {
        /// <summary>
        /// Mirrors the Win32 DOC_INFO_1 layout; a null OutputFile sends the job to the printer, and
        /// the RAW data type passes the bytes through unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DocName = "Talrivo";
            [MarshalAs(UnmanagedType.LPWStr)]
            public string OutputFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DataType = "RAW";
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        public static void Send(string printerName, byte[] data, string docName = "Talrivo")
        {
            if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Yazıcı açılamadı: " + printerName);
            }
            try
            {
                // StartDocPrinter returns the job id, or 0 on failure; SetLastError lets
                // GetLastWin32Error report the cause.
                if (StartDocPrinter(handle, 1, new DocInfo { DocName = docName }) == 0)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    StartPagePrinter(handle);
                    // A false return and a short write both count as failure; data must not be
                    // null, since its Length is read here.
                    if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Yazıcıya veri gönderilemedi.");
                    }
                    EndPagePrinter(handle);
                }
                finally
                {
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }
    }
}
