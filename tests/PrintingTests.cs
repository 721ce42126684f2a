/*
 * Drives the printer methods through Page, with a loopback TcpListener in place of the printer,
 * and checks that the exact bytes arrive. Each test starts ReceiveAsync before sending the
 * request, so an accept is already pending when the app connects. The spooler test relies on the
 * queue's fixed port 9101, while the others bind port 0 and pass the chosen port along.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CyriRa.Desktop.Tests;

public sealed class PrintingTests
{
    /// <summary>
    /// The raw CUPS queue that .ci/run adds, whose device is socket://127.0.0.1:9101.
    /// </summary>
    private const string Queue = "CyriRaTest";

    /// <summary>
    /// Mixes control bytes, letters, 0x00 and 0xFF, so any re-encoding on the way to the printer
    /// would break the byte-for-byte equality checks.
    /// </summary>
    private static readonly byte[] Ticket = [0x1B, 0x40, (byte)'H', (byte)'o', (byte)'l', (byte)'a', 0x0A, 0x00, 0xFF];

    [Fact]
    public async Task NetworkPrintDeliversTheBytesUnchanged()
    {
        using var page = new Page();
        // Port 0 lets the system pick a free port, which Port reads back for the request.
        var printer = Listen(0);
        var received = ReceiveAsync(printer);
        await page.ResultAsync("printer.print", new { transport = "network", address = "127.0.0.1", port = Port(printer), dataBase64 = Convert.ToBase64String(Ticket) });
        Assert.Equal(Ticket, await received);
    }

    [Fact]
    public async Task OpenDrawerSendsThePulseCommand()
    {
        using var page = new Page();
        var printer = Listen(0);
        var received = ReceiveAsync(printer);
        // The capitalised transport and the port sent as a string check that both forms are
        // accepted. Only the bytes the app builds for the drawer are compared.
        await page.ResultAsync("printer.openDrawer", new { transport = "Network", address = "127.0.0.1", port = Port(printer).ToString() });
        Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, await received);
    }

    [Fact]
    public async Task SpoolerQueueIsListedAndGetsTheRawBytes()
    {
        using var page = new Page();
        var devices = (await page.ResultAsync("printer.list")).GetProperty("devices").EnumerateArray();
        Assert.Contains(devices, device => device.GetProperty("address").GetString() == Queue && device.GetProperty("transport").GetString() == "windows");
        // Bound after listing but before printing, because the queue always sends to port 9101.
        var printer = Listen(9101);
        var received = ReceiveAsync(printer);
        await page.ResultAsync("printer.print", new { transport = "windows", address = Queue, dataBase64 = Convert.ToBase64String(Ticket) });
        Assert.Equal(Ticket, await received);
    }

    [Fact]
    public async Task BadRequestsAreRefusedBeforeAnythingIsSent()
    {
        using var page = new Page();
        var printer = Listen(0);
        Assert.Equal("Los datos de impresión no son Base64 válido.",
            await page.ErrorAsync("printer.print", new { transport = "network", address = "127.0.0.1", port = Port(printer), dataBase64 = "no es base64" }));
        // No pending connection shows the Base64 check ran before any socket was opened. The
        // listener is then stopped by hand, since ReceiveAsync never ran for it.
        Assert.False(printer.Pending());
        printer.Stop();
        Assert.Equal("Transporte de impresión no soportado: usb",
            await page.ErrorAsync("printer.print", new { transport = "usb", address = "x", dataBase64 = "AA==" }));
        // Bluetooth fails by naming the printer it could not open, not as an unsupported transport
        // like usb.
        Assert.Equal("No se pudo abrir la impresora “NoExiste”.",
            await page.ErrorAsync("printer.openDrawer", new { transport = "bluetooth", address = "NoExiste" }));
    }

    [Fact]
    public async Task SaveFileDoesNotOpenDangerousTypes()
    {
        using var page = new Page();
        // An upper-case extension, and a trailing dot and space, still count as dangerous types,
        // so neither file is opened. The Guid prefix keeps each name new in the shared folder.
        foreach (var name in new[] { "setup.EXE", "run.cmd. " })
        {
            var result = await page.ResultAsync("system.saveFile", new { fileName = $"{Guid.NewGuid():N}-{name}", data = "TVo=" });
            Assert.False(result.GetProperty("opened").GetBoolean(), name);
        }
        Assert.Empty(Page.TakeOpened(0));
    }

    private static TcpListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return listener;
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Reads one connection to its end, within 30 seconds, as the printer would.
    /// </summary>
    private static async Task<byte[]> ReceiveAsync(TcpListener printer)
    {
        try
        {
            var accept = printer.AcceptTcpClientAsync();
            // Caps the wait at 30 seconds, so a request that never connects fails with
            // TimeoutException instead of hanging.
            if (await Task.WhenAny(accept, Task.Delay(30_000)) != accept) throw new TimeoutException("Nothing reached the printer.");
            using var client = await accept;
            using var buffer = new MemoryStream();
            // Ends only when the app closes the connection, so the result is everything sent over
            // that one connection.
            await client.GetStream().CopyToAsync(buffer);
            return buffer.ToArray();
        }
        finally { printer.Stop(); }
    }
}
