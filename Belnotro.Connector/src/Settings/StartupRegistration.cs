using Microsoft.Win32;

namespace Belnotro.Connector.Settings;

internal static class StartupRegistration
{
    /// <summary>
    /// The Run key is under HKCU, so it is per-user and needs no elevation.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "BelnotroConnector";
    private const string PublisherName = "Belnotro";
    private const string ProductName = "Belnotro Connector";

    private static string StartupShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ProductName + ".appref-ms");

    /// <summary>The installed deployment shortcut in the Start menu programs folder, or null if there is none.</summary>
    private static string? DeploymentShortcutPath
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), PublisherName, ProductName + ".appref-ms");
            return File.Exists(path) ? path : null;
        }
    }

    // Enabled when the per-user Startup folder holds the shortcut or the per-user Run value is present.
    public static bool IsEnabled
    {
        get
        {
            // Either mechanism counts as enabled, since SetEnabled may have used either one.
            if (File.Exists(StartupShortcutPath)) return true;
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(RunValueName) is not null;
        }
    }

    /// <summary>When a deployment shortcut exists, <see cref="SetEnabled"/> copies it into (or deletes it
    /// from) the per-user Startup folder and clears any Run value, so there are no duplicate launches;
    /// otherwise it writes or removes a Run value pointing at the current exe.</summary>
    public static void SetEnabled(bool enabled)
    {
        var src = DeploymentShortcutPath;
        if (src is not null)
        {
            // Overwrite refreshes a stale copy. File.Delete does not throw when the file is
            // already absent.
            if (enabled) File.Copy(src, StartupShortcutPath, overwrite: true);
            else File.Delete(StartupShortcutPath);
            // Any Run value is removed so that the shortcut and the Run entry never both launch
            // the app.
            ClearRunValue();
            return;
        }
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The path is quoted so that an exe path containing spaces launches correctly.
        if (enabled) key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(RunValueName, throwOnMissingValue: false);
    }

    private static void ClearRunValue()
    {
        // OpenSubKey returns null when the key is absent, and then there is nothing to clear.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(RunValueName, throwOnMissingValue: false);
    }
}
