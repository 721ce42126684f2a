using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace CyriRa.Desktop;

/// <summary>
/// Hosts the web app in WebView2 and answers each message of the page through NativeBridge. The
/// tray icon shows notifications and brings the window back.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    private readonly NativeBridge _bridge;
    private bool _background;

    public MainForm(Uri appUri, bool background)
    {
        _background = background;
        Text = "CyriRa";
        ClientSize = new Size(1024, 700);
        Tray.Click += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        FormClosed += (_, _) => Tray.Dispose();
        _bridge = new NativeBridge(ShowNotification, new UpdateManager(appUri), () => BeginInvoke(new Action(Close)));
        _webView.WebMessageReceived += async (_, e) => _webView.CoreWebView2.PostWebMessageAsJson(await AnswerAsync(e.WebMessageAsJson));
        Controls.Add(_webView);
        _webView.Source = appUri;
    }

    internal NotifyIcon Tray { get; } = new() { Icon = SystemIcons.Application, Text = "CyriRa", Visible = true };

    /// <summary>
    /// Answers one page message {"id", "method", "payload"} with {"id", "ok": true, "result"}, or
    /// with {"id", "ok": false, "error"} whenever anything throws.
    /// </summary>
    internal async Task<string> AnswerAsync(string message)
    {
        JsonElement? id = null;
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.TryGetProperty("id", out var value)) id = value.Clone();
            root.TryGetProperty("payload", out var payload);
            var method = root.TryGetProperty("method", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
            var result = await _bridge.InvokeAsync(method, payload);
            return JsonSerializer.Serialize(new { id, ok = true, result });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { id, ok = false, error = ex.Message });
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // With --background the first show is skipped, so only the tray icon appears. The handle
        // is still created, so exit can be marshalled to this thread.
        if (_background)
        {
            _background = false;
            value = false;
            CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    private void ShowNotification(string title, string body)
    {
        Tray.BalloonTipTitle = title;
        Tray.BalloonTipText = body;
        Tray.ShowBalloonTip(5000);
    }
}
