/*
 * Calls the shell methods through Page and checks both their answers and the side effects they
 * leave behind. These effects are files in the user's Downloads folder, the Run registry value,
 * the tray balloon, and what Page.TakeOpened reports as opened. Error tests compare the message
 * text of error answers, and the last test hands malformed JSON straight to AnswerAsync.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace CyriRa.Desktop.Tests;

public sealed class ShellTests
{
    [Fact]
    public async Task AppInfoNamesTheProgramAndItsVersion()
    {
        using var page = new Page();
        var info = await page.ResultAsync("app.getInfo");
        Assert.Equal("CyriRa", info.GetProperty("name").GetString());
        Assert.Equal("0.1.0", info.GetProperty("version").GetString());
    }

    [Fact]
    public async Task DeferUpdateClampsTheHoursToThirtyDays()
    {
        using var page = new Page();
        var result = await page.ResultAsync("app.deferUpdate", new { version = "9.9.9", hours = 1000 });
        Assert.True(result.GetProperty("deferred").GetBoolean());
        // 720 is 30 days of 24 hours, so the 1000 hours asked for are cut down to it.
        Assert.Equal(720, result.GetProperty("hours").GetInt32());
    }

    [Fact]
    public async Task SaveFileKeepsEarlierFilesAndStripsDirectories()
    {
        using var page = new Page();
        // The slash does not create a directory: it becomes '_' in the saved name, and the Guid
        // keeps each run's file new.
        var name = $"a/b-{Guid.NewGuid():N}.pdf";
        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes("%PDF-1.4"));
        var first = await page.ResultAsync("system.saveFile", new { fileName = name, data });
        var second = await page.ResultAsync("system.saveFile", new { fileName = name, data });

        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var path = first.GetProperty("path").GetString()!;
        Assert.Equal(Path.Combine(downloads, name.Replace('/', '_')), path);
        // A second save under the same name keeps the first file and inserts " (2)" before the
        // extension.
        Assert.Equal(Path.Combine(downloads, Path.GetFileNameWithoutExtension(path) + " (2).pdf"), second.GetProperty("path").GetString());
        Assert.Equal("%PDF-1.4", File.ReadAllText(path));
        Assert.True(first.GetProperty("opened").GetBoolean(), first.ToString());
        // Equivalent ignores order, so both saved paths must have been opened, in either order.
        Assert.Equivalent(new[] { path, second.GetProperty("path").GetString() }, Page.TakeOpened(2));
        Assert.Equal("El archivo recibido no es Base64 válido.", await page.ErrorAsync("system.saveFile", new { fileName = "x.pdf", data = "%%" }));
    }

    [Fact]
    public async Task NotifyShowsTheBalloonOnTheTrayIcon()
    {
        using var page = new Page();
        var result = await page.ResultAsync("system.notify", new { title = "Hola", body = "Prueba" });
        Assert.True(result.GetProperty("shown").GetBoolean());
        // The balloon's title and text are read back from the form's tray icon.
        Assert.Equal("Hola", page.Form.Tray.BalloonTipTitle);
        Assert.Equal("Prueba", page.Form.Tray.BalloonTipText);
    }

    [Fact]
    public async Task SystemInfoListsTheScreens()
    {
        using var page = new Page();
        var info = await page.ResultAsync("system.getInfo");
        Assert.Equal(Environment.MachineName, info.GetProperty("machineName").GetString());
        Assert.True(info.GetProperty("displays").GetArrayLength() >= 1);
    }

    [Fact]
    public async Task StartupIsWrittenToTheRunKeyAndRemoved()
    {
        using var page = new Page();
        Assert.True((await page.ResultAsync("system.setStartup", new { enabled = true })).GetProperty("enabled").GetBoolean());
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("--background", (string)key!.GetValue("CyriRa")!);
        Assert.True((await page.ResultAsync("system.getStartup")).GetProperty("enabled").GetBoolean());
        // The string "true" is not taken as enabled, so this call turns startup off, and the next
        // read confirms it. The registry is left as the test found it.
        Assert.False((await page.ResultAsync("system.setStartup", new { enabled = "true" })).GetProperty("enabled").GetBoolean());
        Assert.False((await page.ResultAsync("system.getStartup")).GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task OpenExternalHandsOnlyWebLinksToTheOpener()
    {
        using var page = new Page();
        // Taken first, so opens left by earlier tests don't count in the empty check below.
        Page.TakeOpened(0);
        Assert.Equal("El enlace no es una URL web válida.", await page.ErrorAsync("system.openExternal", new { url = "file:///etc/passwd" }));
        Assert.Empty(Page.TakeOpened(0));
        await page.ResultAsync("system.openExternal", new { url = "https://localhost:8443/ayuda" });
        // The https link is passed on unchanged, and it is the only open recorded.
        Assert.Equal(["https://localhost:8443/ayuda"], Page.TakeOpened(1));
    }

    [Fact]
    public async Task BadMessagesGetErrorAnswers()
    {
        using var page = new Page();
        Assert.Equal("Método nativo desconocido: app.nada", await page.ErrorAsync("app.nada"));
        // A version of only whitespace counts as missing.
        Assert.Equal("Falta “version”.", await page.ErrorAsync("app.deferUpdate", new { version = " " }));
        // The JSON ends before its closing brace, so no id can be read. An answer still comes
        // back, marked as failed and with a null id.
        var answer = JsonDocument.Parse(await page.Form.AnswerAsync("""{"id":7,"method":"app.getInfo",""")).RootElement;
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Null, answer.GetProperty("id").ValueKind);
    }
}
