/*
 * Adds, removes and reads back an autostart value under the current user's Run registry key, so
 * enabling needs no elevation.
 */
using Microsoft.Win32;

namespace CyriRa.Desktop;

/// <summary>
/// Inicio por usuario (sin permisos de administrador). Usa la clave estándar Run.
/// </summary>
internal static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CyriRa";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        // An absent key, an absent value, a non-string value or a blank value all count as
        // disabled.
        return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    public static void SetEnabled(bool enabled)
    {
        // Creates the Run key when it does not exist, so enabling works on a fresh profile.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKey, writable: true)!;
        if (enabled)
        {
            var executable = Environment.ProcessPath
                             ?? throw new InvalidOperationException("No se pudo resolver la ruta de CyriRa.");
            // Si se lanzó con --app-url=..., lo preservamos para mantener cualquier tenant.
            var appUrl = Environment.GetCommandLineArgs().Skip(1)
                .FirstOrDefault(arg => arg.StartsWith("--app-url=", StringComparison.OrdinalIgnoreCase));
            var args = "--background";
            // The stored command looks like "<exe path>" --background "--app-url=<url>". Quoting
            // keeps the path and the URL each as a single argument.
            if (!string.IsNullOrWhiteSpace(appUrl)) args += $" \"{appUrl}\"";
            key.SetValue(ValueName, $"\"{executable}\" {args}", RegistryValueKind.String);
        }
        else
        {
            // Disabling is a no-op when the value is already absent.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
