/*
 * Dispatches named native calls to desktop services. InvokeAsync maps a method string to a
 * handler, and each handler reads its arguments from a JSON payload and returns an anonymous
 * result object. Printing and the drawer go to RawPrinter, update calls go to the injected
 * UpdateManager, and autostart goes to StartupManager; notifications and exit use the two injected
 * callbacks. RequiredString, OptionalString and OptionalInt share argument reading and turn bad
 * input into null or InvalidOperationException. InstallUpdateAsync is the only handler that calls
 * the exit callback.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Forms = System.Windows.Forms;

namespace CyriRa.Desktop;

internal sealed class NativeBridge(Action<string,string> notify, UpdateManager updates, Action exit)
{
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AssocIsDangerous(string pszAssoc);
    /// <summary>
    /// Unknown method names throw, so a caller gets an error instead of a null result. Async
    /// handlers are awaited inside their switch arm, so their exceptions surface from this task.
    /// </summary>
    public async Task<object?> InvokeAsync(string method, JsonElement payload) => method switch
    {
        "app.getInfo" => AppInfo(),
        "app.checkForUpdates" => await CheckForUpdatesAsync(payload),
        "app.deferUpdate" => DeferUpdate(payload),
        "app.installUpdate" => await InstallUpdateAsync(payload),
        "printer.list" => PrinterList(),
        "printer.print" => await PrinterPrintAsync(payload),
        "printer.openDrawer" => await OpenDrawerAsync(payload),
        "system.openExternal" => OpenExternal(payload),
        "system.saveFile" => await SaveFileAsync(payload),
        "system.notify" => Notify(payload),
        "system.getInfo" => SystemInfo(),
        "system.getStartup" => new { enabled = StartupManager.IsEnabled() },
        "system.setStartup" => SetStartup(payload),
        _ => throw new InvalidOperationException($"Método nativo desconocido: {method}"),
    };

    private static object AppInfo()
    {
        var name = System.Reflection.Assembly.GetExecutingAssembly().GetName();
        return new { name = "CyriRa", version = name.Version?.ToString(3) ?? "0.1.0", platform = "windows", native = true };
    }

    private async Task<object> CheckForUpdatesAsync(JsonElement payload)
    {
        // Only a JSON literal true enables ignoreDefer. The string "true", 1, a missing property
        // or a non-object payload all leave it false.
        var ignoreDefer = payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("ignoreDefer", out var value) && value.ValueKind == JsonValueKind.True;
        var status = await updates.CheckAsync(ignoreDefer);
        return new
        {
            currentVersion = status.CurrentVersion,
            latestVersion = status.LatestVersion,
            available = status.Available,
            deferred = status.Deferred,
            mandatory = status.Mandatory,
            releaseNotes = status.ReleaseNotes,
            downloadPageUrl = status.DownloadPageUrl,
            canAutoInstall = !string.IsNullOrWhiteSpace(status.DownloadUrl) && !string.IsNullOrWhiteSpace(status.Sha256),
            error = status.Error,
        };
    }

    private object DeferUpdate(JsonElement payload)
    {
        var version = RequiredString(payload, "version");
        // Missing or unparsable hours default to 24 and are then clamped to 1..720, which is 30
        // days. For example, 0 becomes 1 and 1000 becomes 720; the clamped value is echoed back.
        var hours = OptionalInt(payload, "hours") ?? 24;
        hours = Math.Clamp(hours, 1, 24 * 30);
        updates.Defer(version, TimeSpan.FromHours(hours));
        return new { deferred = true, hours };
    }

    private async Task<object> InstallUpdateAsync(JsonElement payload)
    {
        // Re-checks with ignoreDefer so an earlier deferral does not block an explicit install,
        // and installs from a fresh manifest check.
        var status = await updates.CheckAsync(ignoreDefer: true);
        var result = await updates.InstallAsync(status);
        if (result.Started && result.Mode == "installer")
        {
            // Runs on a background task, so this method returns its result before exit is invoked
            // about 900 ms later. The "download-page" mode leaves the app running.
            _ = Task.Run(async () =>
            {
                await Task.Delay(900);
                exit();
            });
        }
        return new { started = result.Started, mode = result.Mode, error = result.Error };
    }

    private static object PrinterList()
    {
        // Each spooler queue is reported with address equal to its name and transport "windows".
        // That is exactly what PrinterPrintAsync needs to route a job through PrintWindows.
        var names = RawPrinter.InstalledPrinters();
        // Los tickets se envían en RAW directamente por spooler; el backend sólo
        // necesita identificar la cola instalada. No dependemos de Web Serial/WebUSB.
        return new
        {
            devices = names.Select(name => new { name, address = name, paired = true, transport = "windows" }).ToArray()
        };
    }

    private static async Task<object> PrinterPrintAsync(JsonElement payload)
    {
        var transport = RequiredString(payload, "transport");
        var address = RequiredString(payload, "address");
        var dataBase64 = RequiredString(payload, "dataBase64");
        // port and timeoutMs only matter for the network transport. A null port falls back to 9100
        // there.
        var port = OptionalInt(payload, "port");
        var timeoutMs = OptionalInt(payload, "timeoutMs") ?? 12_000;
        byte[] data;
        try { data = Convert.FromBase64String(dataBase64); }
        catch (FormatException) { throw new InvalidOperationException("Los datos de impresión no son Base64 válido."); }
        await RawPrinter.PrintAsync(transport, address, port, data, timeoutMs);
        return new { ok = true };
    }

    private static async Task<object> OpenDrawerAsync(JsonElement payload)
    {
        var transport = RequiredString(payload, "transport");
        var address = RequiredString(payload, "address");
        var port = OptionalInt(payload, "port");
        var timeoutMs = OptionalInt(payload, "timeoutMs") ?? 8_000;
        await RawPrinter.OpenDrawerAsync(transport, address, port, timeoutMs);
        return new { ok = true };
    }

    private static object OpenExternal(JsonElement payload)
    {
        var value = RequiredString(payload, "url");
        // Only absolute http and https URLs pass. Relative links, file:, mailto: and other schemes
        // are rejected before anything reaches Shell.Open.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("El enlace no es una URL web válida.");
        }
        Shell.Open(uri.ToString());
        return new { opened = true };
    }

    private static async Task<object> SaveFileAsync(JsonElement payload)
    {
        var dataBase64 = RequiredString(payload, "data");
        // Every invalid file-name character, path separators included, becomes '_'. For example,
        // "a/b:c.txt" is saved as "a_b_c.txt", so the name cannot contain directories.
        var safeFileName = string.Concat(RequiredString(payload, "fileName")
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        if (string.IsNullOrWhiteSpace(safeFileName))
            safeFileName = $"CyriRa-{DateTime.Now:yyyyMMdd-HHmmss}.bin";

        byte[] data;
        try { data = Convert.FromBase64String(dataBase64); }
        catch (FormatException) { throw new InvalidOperationException("El archivo recibido no es Base64 válido."); }

        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(directory);
        // UniquePath picks a name that does not exist yet, so an earlier download with the same
        // name is not overwritten.
        var destination = UniquePath(directory, safeFileName);
        await File.WriteAllBytesAsync(destination, data);
        var opened = false;
        try
        {
            // Abrimos el archivo guardado, nunca el contenido original recibido.
            // Los tipos que Windows considera ejecutables sólo se guardan.
            if (!AssocIsDangerous(Path.GetExtension(destination.TrimEnd('.', ' '))))
            {
                Shell.Open(destination);
                opened = true;
            }
        }
        catch
        {
            // Guardar en Descargas es la operación principal; abrir es opcional.
        }
        // opened is false both when the type was judged dangerous and when opening threw. path is
        // the final, possibly renamed, destination.
        return new { saved = true, opened, path = destination };
    }

    private object Notify(JsonElement payload)
    {
        var title = OptionalString(payload, "title") ?? "CyriRa";
        var body = OptionalString(payload, "body") ?? "Tienes una novedad.";
        notify(title, body);
        return new { shown = true };
    }

    private static object SystemInfo()
    {
        // Display id is the index in Screen.AllScreens order. Bounds are in virtual-desktop
        // coordinates, so screens left of or above the primary have negative x or y.
        var screens = Forms.Screen.AllScreens.Select((screen, index) => new
        {
            id = index,
            name = screen.DeviceName,
            primary = screen.Primary,
            x = screen.Bounds.X,
            y = screen.Bounds.Y,
            width = screen.Bounds.Width,
            height = screen.Bounds.Height,
        }).ToArray();
        return new
        {
            machineName = Environment.MachineName,
            os = Environment.OSVersion.VersionString,
            user = Environment.UserName,
            displays = screens,
            printers = RawPrinter.InstalledPrinters(),
        };
    }

    private static object SetStartup(JsonElement payload)
    {
        // Only a literal true enables startup; anything else, including a missing property,
        // disables it. The result is read back from the registry.
        var enabled = payload.TryGetProperty("enabled", out var value) && value.ValueKind == JsonValueKind.True;
        StartupManager.SetEnabled(enabled);
        return new { enabled = StartupManager.IsEnabled() };
    }

    /// <summary>
    /// Missing, non-string or whitespace-only values throw. For example, "address": 5 is reported
    /// as missing.
    /// </summary>
    private static string RequiredString(JsonElement payload, string name) =>
        OptionalString(payload, name) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new InvalidOperationException($"Falta “{name}”.");

    private static string? OptionalString(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static int? OptionalInt(JsonElement payload, string name)
    {
        // Accepts JSON integers and numeric strings, so 30 and "30" both give 30. Values such as
        // 3.5, "abc" or anything beyond int range give null, and the caller's default applies.
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number)) return number;
        return null;
    }

    /// <summary>
    /// Tries "name.ext", then "name (2).ext" up to "name (9999).ext". Only past that does it fall
    /// back to a 32-hex-digit GUID suffix.
    /// </summary>
    private static string UniquePath(string directory, string fileName)
    {
        var candidate = Path.Combine(directory, fileName);
        if (!File.Exists(candidate)) return candidate;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var i = 2; i < 10_000; i++)
        {
            candidate = Path.Combine(directory, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(directory, $"{stem}-{Guid.NewGuid():N}{extension}");
    }
}
