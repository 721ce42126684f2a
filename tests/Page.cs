using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriRa.Desktop.Tests;

/// <summary>
/// Plays the page: each call goes through the main window's message path, as WebView2 hands it on.
/// The desktop's opener is replaced by a script that only records what it was given.
/// </summary>
internal sealed class Page : IDisposable
{
    private static readonly string OpenerLog = Path.Combine(Path.GetTempPath(), $"cyrira-opened-{Guid.NewGuid():N}.log");

    static Page()
    {
        // Tests have no message loop, so continuations must not be posted to a WinForms one.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        var folder = Path.GetDirectoryName(OpenerLog)!;
        var opener = Path.Combine(folder, Path.GetFileNameWithoutExtension(OpenerLog), "xdg-open");
        Directory.CreateDirectory(Path.GetDirectoryName(opener)!);
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{OpenerLog}'\n");
        Process.Start("chmod", $"+x \"{opener}\"")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public Page(string appUrl = "https://localhost:8443/") => Form = new MainForm(new Uri(appUrl), background: false);

    public MainForm Form { get; }

    /// <summary>
    /// What the opener was given since the last call. It runs on its own, so its lines may come a
    /// moment after the answer.
    /// </summary>
    public static string[] TakeOpened(int expected)
    {
        for (var i = 0; i < 50 && Opened().Length < expected; i++) Thread.Sleep(100);
        var lines = Opened();
        File.Delete(OpenerLog);
        return lines;
    }

    private static string[] Opened() => File.Exists(OpenerLog) ? File.ReadAllLines(OpenerLog) : [];

    public async Task<JsonElement> ResultAsync(string method, object? payload = null)
    {
        var answer = await SendAsync(method, payload);
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }

    public async Task<string> ErrorAsync(string method, object? payload = null)
    {
        var answer = await SendAsync(method, payload);
        Assert.False(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("error").GetString()!;
    }

    public async Task<JsonElement> SendAsync(string method, object? payload)
    {
        var answer = JsonDocument.Parse(await Form.AnswerAsync(JsonSerializer.Serialize(new { id = 7, method, payload }))).RootElement;
        Assert.Equal(7, answer.GetProperty("id").GetInt32());
        return answer;
    }

    public void Dispose() => Form.Dispose();
}
