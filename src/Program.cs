using System.Configuration;
using System.Windows.Forms;

namespace CyriRa.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // --app-url=URL is the form StartupManager keeps in the Run entry; App.config gives the default.
        const string prefix = "--app-url=";
        var appUrl = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length)
                     ?? ConfigurationManager.AppSettings["AppUrl"];
        Application.EnableVisualStyles();
        Application.Run(new MainForm(new Uri(appUrl), args.Contains("--background")));
    }
}
