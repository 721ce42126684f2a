using System.Diagnostics;

namespace CyriRa.Desktop;

/// <summary>
/// Opens a link or a file with the desktop's default program. Mono's shell execute gives up before
/// it tries xdg-open, so off Windows xdg-open is started directly.
/// </summary>
internal static class Shell
{
    public static void Open(string target) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", $"\"{target}\"")
        : new ProcessStartInfo(target) { UseShellExecute = true });
}
