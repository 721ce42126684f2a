/*
 * Checks update discovery, deferral and installation against the local app host. Each test
 * rewrites the host's manifest with Serve before asking the app. Version comparison, deferral
 * rules, the https and integrity checks on downloads, and the download-page fallback are all
 * judged from the answers of app.checkForUpdates and app.installUpdate.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace CyriRa.Desktop.Tests;

/// <summary>
/// Runs against the app host stand-in on https://localhost:8443/, serving the folder that
/// CYRIRA_APP_HOST_ROOT names.
/// </summary>
public sealed class UpdateTests
{
    /// <summary>
    /// Read once for the class. If the variable is unset, the first use throws and every test here
    /// fails with it.
    /// </summary>
    private static readonly string Root = Environment.GetEnvironmentVariable("CYRIRA_APP_HOST_ROOT")
        ?? throw new InvalidOperationException("CYRIRA_APP_HOST_ROOT must name the folder the app host stand-in serves.");

    [Fact]
    public async Task CheckTellsANewerVersionFromOneThatIsNot()
    {
        using var page = new Page();
        Serve(new { version = "0.2.0", releaseNotes = "Mejoras", downloadUrl = "https://localhost:8443/setup.exe", sha256 = "ab" });
        var newer = await page.ResultAsync("app.checkForUpdates", new { ignoreDefer = true });
        Assert.True(newer.GetProperty("available").GetBoolean());
        // The manifest offers both an https downloadUrl and a sha256, and the app reports that it
        // can install on its own.
        Assert.True(newer.GetProperty("canAutoInstall").GetBoolean());
        Assert.Equal("Mejoras", newer.GetProperty("releaseNotes").GetString());

        // A "v" prefix and a "-beta" suffix on the running version 0.1.0 are not taken as newer,
        // and they are not reported as an error either.
        Serve(new { version = "v0.1.0-beta" });
        var same = await page.ResultAsync("app.checkForUpdates", new { ignoreDefer = true });
        Assert.False(same.GetProperty("available").GetBoolean());
        Assert.Equal(JsonValueKind.Null, same.GetProperty("error").ValueKind);
    }

    [Fact]
    public async Task DeferralHoldsUntilIgnoredAndNeverForMandatoryUpdates()
    {
        using var page = new Page();
        Serve(new { version = "0.2.0" });
        await page.ResultAsync("app.deferUpdate", new { version = "0.2.0", hours = 2 });
        Assert.True((await page.ResultAsync("app.checkForUpdates")).GetProperty("deferred").GetBoolean());
        // Only a JSON true overrides the deferral; the string "true" leaves it in place, as with
        // the startup flag.
        Assert.True((await page.ResultAsync("app.checkForUpdates", new { ignoreDefer = "true" })).GetProperty("deferred").GetBoolean());
        Assert.False((await page.ResultAsync("app.checkForUpdates", new { ignoreDefer = true })).GetProperty("deferred").GetBoolean());

        // A mandatory update is reported as available and not deferred, even though 0.2.0 is still
        // inside the two-hour deferral.
        Serve(new { version = "0.2.0", mandatory = true });
        var mandatory = await page.ResultAsync("app.checkForUpdates");
        Assert.True(mandatory.GetProperty("available").GetBoolean());
        Assert.False(mandatory.GetProperty("deferred").GetBoolean());
    }

    [Fact]
    public async Task UnreachableHostIsAnErrorAnswer()
    {
        // Nothing listens on port 1, so the request fails. The failure comes back in the error
        // field of a normal result, not as an error answer.
        using var page = new Page("https://localhost:1/");
        var status = await page.ResultAsync("app.checkForUpdates");
        Assert.False(status.GetProperty("available").GetBoolean());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task InstallRefusesInsecureOrMismatchedDownloads()
    {
        using var page = new Page();
        Serve(new { version = "0.2.0", downloadUrl = "http://localhost:8443/setup.exe", sha256 = "ab" });
        // An http downloadUrl is refused before any download, with the error returned in the
        // result.
        Assert.Equal("La URL de actualización no es segura.", (await page.ResultAsync("app.installUpdate")).GetProperty("error").GetString());

        var installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyriRa", "Updates", "CyriRa-Setup-0.2.0.exe");
        // Deleted first, so the checks at the end prove the failed install left no file, rather
        // than finding one from an earlier run.
        if (File.Exists(installer)) File.Delete(installer);
        File.WriteAllText(Path.Combine(Root, "altered.exe"), "no es el instalador");
        // The served digest, written with a "sha256:" prefix, does not match the file's contents,
        // so the download must be rejected.
        Serve(new { version = "0.2.0", downloadUrl = "https://localhost:8443/altered.exe", sha256 = "sha256:" + new string('0', 64) });
        var result = await page.ResultAsync("app.installUpdate");
        Assert.False(result.GetProperty("started").GetBoolean());
        Assert.Equal("La descarga no superó la verificación de integridad. No se ejecutó.", result.GetProperty("error").GetString());
        // Neither the partial .download file nor the final installer may remain after the
        // mismatch.
        Assert.False(File.Exists(installer + ".download"));
        Assert.False(File.Exists(installer));
    }

    [Fact]
    public async Task InstallWithoutAnInstallerOpensTheDownloadPage()
    {
        using var page = new Page();
        Serve(new { version = "0.2.0", downloadPageUrl = "https://localhost:8443/descargas" });
        // With no downloadUrl, install falls back to opening downloadPageUrl and reports the mode
        // as download-page.
        var result = await page.ResultAsync("app.installUpdate");
        Assert.True(result.GetProperty("started").GetBoolean());
        Assert.Equal("download-page", result.GetProperty("mode").GetString());
        Assert.Equal(["https://localhost:8443/descargas"], Page.TakeOpened(1));
    }

    private static void Serve(object manifest)
    {
        // Each call overwrites the file "latest" under Root/api/desktop/windows, the manifest the
        // app reads. All tests in this class share that one file.
        var folder = Path.Combine(Root, "api", "desktop", "windows");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "latest"), JsonSerializer.Serialize(manifest));
    }
}
