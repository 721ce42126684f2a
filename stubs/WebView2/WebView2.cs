// Stand-in for the Microsoft.Web.WebView2 package off Windows, where no browser runtime exists.
// It renders nothing but the Source URL. It is the page: each line read from standard input is one
// web message, raised on the UI thread, and each posted message is one line on standard output.
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
    {
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }

    public sealed class CoreWebView2
    {
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Label
    {
        private Uri? _source;

        public CoreWebView2 CoreWebView2 { get; } = new();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public Uri? Source
        {
            get => _source;
            set
            {
                // The first navigation opens the page, which then reads standard input.
                if (_source is null) ReadPage(SynchronizationContext.Current ?? new SynchronizationContext());
                _source = value;
                Text = value?.ToString();
            }
        }

        private void ReadPage(SynchronizationContext context) => new Thread(() =>
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null)
            {
                var message = line;
                context.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)), null);
            }
        }) { IsBackground = true }.Start();
    }
}
