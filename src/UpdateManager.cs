/*
 * Checks a server manifest for a newer Windows build, remembers per-version deferrals in a JSON
 * file, and downloads, verifies and launches an installer. CheckAsync builds an UpdateStatus from
 * the manifest and the deferral file. InstallAsync takes that status and either opens a download
 * page or fetches the installer, checks its SHA-256 against the manifest hash and starts it. Defer
 * writes the state file that IsDeferred later reads. CheckAsync does not throw: failures come back
 * as a status whose Error holds the message.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyriRa.Desktop;

internal sealed class UpdateManager
{
    /// <summary>
    /// One client is shared by all instances, and its 20-second timeout applies to the manifest
    /// request and the installer download alike.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    private readonly Uri _appUri;
    private readonly string _statePath;

    public UpdateManager(Uri appUri)
    {
        _appUri = appUri;
        // The per-user folder is created up front, so Defer can write the state file without
        // checking for it.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyriRa");
        Directory.CreateDirectory(directory);
        _statePath = Path.Combine(directory, "update-state.json");
    }

    public string CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<UpdateStatus> CheckAsync(bool ignoreDefer = false)
    {
        try
        {
            // Only the scheme, host and port of the app URI are kept, so any path it had is
            // replaced by the fixed manifest path.
            var url = new Uri(_appUri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/api/desktop/windows/latest");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new InvalidOperationException("El manifiesto de actualización está vacío.");

            if (string.IsNullOrWhiteSpace(manifest.Version))
                throw new InvalidOperationException("El manifiesto no contiene una versión válida.");
            // When the manifest version is not newer or cannot be parsed, Available and Deferred
            // are both false. The manifest fields are still returned.
            if (!IsNewer(manifest.Version, CurrentVersion))
                return new UpdateStatus(CurrentVersion, manifest.Version, false, false, manifest.Mandatory,
                    manifest.ReleaseNotes ?? "", manifest.DownloadPageUrl, manifest.DownloadUrl, manifest.Sha256, null);

            // Mandatory updates and ignoreDefer both bypass the deferral file. Otherwise the
            // stored version must match and its deadline must lie in the future.
            var deferred = !manifest.Mandatory && !ignoreDefer && IsDeferred(manifest.Version);
            return new UpdateStatus(CurrentVersion, manifest.Version, true, deferred, manifest.Mandatory,
                manifest.ReleaseNotes ?? "", manifest.DownloadPageUrl, manifest.DownloadUrl, manifest.Sha256, null);
        }
        catch (Exception ex)
        {
            return new UpdateStatus(CurrentVersion, null, false, false, false, "", null, null, null, ex.Message);
        }
    }

    public void Defer(string version, TimeSpan? duration = null)
    {
        var state = new UpdateState
        {
            Version = version,
            DeferredUntilUtc = DateTimeOffset.UtcNow.Add(duration ?? TimeSpan.FromHours(24)),
        };
        // The state file holds a single entry, so deferring another version replaces the earlier
        // deferral.
        File.WriteAllText(_statePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    public async Task<InstallUpdateResult> InstallAsync(UpdateStatus status)
    {
        if (!status.Available || string.IsNullOrWhiteSpace(status.LatestVersion))
            return new(false, "none", "No hay una actualización disponible.");

        // Without both a URL and a hash, the only action is opening an https download page,
        // reported as mode "download-page" without installing anything.
        if (string.IsNullOrWhiteSpace(status.DownloadUrl) || string.IsNullOrWhiteSpace(status.Sha256))
        {
            // Todavía no hay un instalador firmado y alojado. No lanzamos scripts ni descargas arbitrarias.
            if (!string.IsNullOrWhiteSpace(status.DownloadPageUrl) &&
                Uri.TryCreate(status.DownloadPageUrl, UriKind.Absolute, out var page) &&
                page.Scheme == Uri.UriSchemeHttps)
            {
                Shell.Open(page.ToString());
                return new(true, "download-page", null);
            }
            return new(false, "none", "La actualización todavía no tiene una descarga pública configurada.");
        }

        if (!Uri.TryCreate(status.DownloadUrl, UriKind.Absolute, out var downloadUrl) || downloadUrl.Scheme != Uri.UriSchemeHttps)
            return new(false, "none", "La URL de actualización no es segura.");

        // Only letters, digits, '-', '.' and '_' survive. For example, "1.2.3/../x" becomes
        // "1.2.3..x", so the installer name has no path separators.
        var safeVersion = new string(status.LatestVersion.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_').ToArray());
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyriRa", "Updates");
        Directory.CreateDirectory(directory);
        var installerPath = Path.Combine(directory, $"CyriRa-Setup-{safeVersion}.exe");
        // Downloads to a .download file first, so an unverified file never carries the .exe name
        // that gets launched.
        var tempPath = installerPath + ".download";
        if (File.Exists(tempPath)) File.Delete(tempPath);

        using (var response = await Http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync();
            using var output = File.Create(tempPath);
            await input.CopyToAsync(output);
        }

        var expectedHash = NormalizeHash(status.Sha256);
        var actualHash = await Sha256FileAsync(tempPath);
        // On a hash mismatch the temp file is deleted and nothing runs.
        if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempPath);
            return new(false, "none", "La descarga no superó la verificación de integridad. No se ejecutó.");
        }

        // File.Move without overwrite throws when the target exists, so an older copy with the
        // same name is deleted first.
        if (File.Exists(installerPath)) File.Delete(installerPath);
        File.Move(tempPath, installerPath);
        Process.Start(new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
        });
        return new(true, "installer", null);
    }

    private bool IsDeferred(string latestVersion)
    {
        try
        {
            // A missing, unreadable or malformed state file counts as not deferred.
            if (!File.Exists(_statePath)) return false;
            var state = JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(_statePath));
            return state is not null &&
                   string.Equals(state.Version, latestVersion, StringComparison.OrdinalIgnoreCase) &&
                   state.DeferredUntilUtc > DateTimeOffset.UtcNow;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsNewer(string latest, string current)
    {
        // If either version fails to parse, the result is not newer. Versions compare numerically,
        // so 1.10.0 is newer than 1.9.0.
        if (!Version.TryParse(NormalizeVersion(latest), out var latestVersion)) return false;
        if (!Version.TryParse(NormalizeVersion(current), out var currentVersion)) return false;
        return latestVersion > currentVersion;
    }

    private static string NormalizeVersion(string version)
    {
        // Strips surrounding spaces, a leading v and any suffix after '-', so " v1.4.0-rc1"
        // becomes "1.4.0". A single number like "2" still fails Version.TryParse.
        var value = version.Trim().TrimStart('v', 'V');
        var dash = value.IndexOf('-');
        return dash < 0 ? value : value[..dash];
    }

    private static string NormalizeHash(string hash) =>
        hash.Trim().ToLowerInvariant().Replace("sha256:", "").Replace(" ", "");

    private static async Task<string> Sha256FileAsync(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private sealed class UpdateManifest
    {
        /// <summary>
        /// Defaults to empty, so a manifest without a version is rejected by CheckAsync instead of
        /// yielding null.
        /// </summary>
        public string Version { get; set; } = "";
        public bool Mandatory { get; set; }
        public string? ReleaseNotes { get; set; }
        public string? DownloadUrl { get; set; }
        public string? DownloadPageUrl { get; set; }
        public string? Sha256 { get; set; }
    }

    private sealed class UpdateState
    {
        public string? Version { get; set; }
        public DateTimeOffset DeferredUntilUtc { get; set; }
    }
}
