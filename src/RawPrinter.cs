/*
 * Sends raw bytes to a receipt printer, either through a Windows spooler queue or over a TCP
 * socket. PrintAsync picks the path from the transport string, and OpenDrawerAsync reuses it with
 * a fixed five-byte command. InstalledPrinters lists the queue names that the spooler path
 * accepts. The spooler path walks open printer, start document, start page and write, then closes
 * each stage in reverse. The document is marked RAW so the bytes reach the device without driver
 * rendering.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CyriRa.Desktop;

internal static class RawPrinter
{
    /// <summary>
    /// Passed by reference to StartDocPrinter at level 1. A null pOutputFile sends the job to the
    /// printer's port rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName = "CyriRa";
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint hPrinter, int level, [In] DOC_INFO_1 di);
    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint hPrinter);
    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint hPrinter);
    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint hPrinter);
    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint hPrinter, nint pBytes, int dwCount, out int dwWritten);

    public static IReadOnlyList<string> InstalledPrinters()
    {
        var names = new List<string>();
        foreach (string printer in PrinterSettings.InstalledPrinters) names.Add(printer);
        // Sorted case-insensitively in the current culture, so the order does not depend on
        // spooler enumeration.
        return names.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public static async Task PrintAsync(string transport, string address, int? port, byte[] data, int timeoutMs = 12_000)
    {
        // Transport names are compared ignoring case. "bluetooth" goes through the spooler like
        // "windows", so a Bluetooth printer is reached by its installed queue name.
        if (string.Equals(transport, "network", StringComparison.OrdinalIgnoreCase))
        {
            // Raw TCP defaults to port 9100 when no port is given.
            await PrintNetworkAsync(address, port ?? 9100, data, timeoutMs);
            return;
        }
        if (string.Equals(transport, "windows", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(transport, "bluetooth", StringComparison.OrdinalIgnoreCase))
        {
            PrintWindows(address, data);
            return;
        }
        throw new InvalidOperationException($"Transporte de impresión no soportado: {transport}");
    }

    public static Task OpenDrawerAsync(string transport, string address, int? port, int timeoutMs = 8_000) =>
        // Comando de apertura más compatible para ESC/POS: ESC p m t1 t2.
        PrintAsync(transport, address, port, [0x1B, 0x70, 0x00, 0x19, 0xFA], timeoutMs);

    private static async Task PrintNetworkAsync(string host, int port, byte[] data, int timeoutMs)
    {
        // One token covers connect, write and flush together, so timeoutMs bounds the whole send.
        // On expiry the pending call throws OperationCanceledException.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var client = new TcpClient();
        await client.ConnectAsync(host, port, cts.Token);
        using var stream = client.GetStream();
        await stream.WriteAsync(data, cts.Token);
        await stream.FlushAsync(cts.Token);
    }

    private static void PrintWindows(string printerName, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(printerName)) throw new ArgumentException("Falta el nombre de la impresora.", nameof(printerName));
        // Each import sets SetLastError, so GetLastWin32Error gives the real spooler error code
        // for the Win32Exception.
        if (!OpenPrinter(printerName, out var handle, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"No se pudo abrir la impresora “{printerName}”.");
        try
        {
            var doc = new DOC_INFO_1();
            if (StartDocPrinter(handle, 1, doc) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo iniciar el trabajo de impresión.");
            try
            {
                if (!StartPagePrinter(handle))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo iniciar la página de impresión.");
                try
                {
                    // WritePrinter takes a pointer, so the bytes are copied into unmanaged memory.
                    // That memory is freed before the page is ended.
                    var buffer = Marshal.AllocCoTaskMem(data.Length);
                    try
                    {
                        Marshal.Copy(data, 0, buffer, data.Length);
                        if (!WritePrinter(handle, buffer, data.Length, out var written))
                            throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows rechazó los datos de impresión.");
                        // A short write is an error: if 256 bytes are sent and 200 accepted, this
                        // throws IOException instead of reporting success.
                        if (written != data.Length)
                            throw new IOException($"La impresora recibió {written} de {data.Length} bytes.");
                    }
                    finally { Marshal.FreeCoTaskMem(buffer); }
                }
                finally { EndPagePrinter(handle); }
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }
}
