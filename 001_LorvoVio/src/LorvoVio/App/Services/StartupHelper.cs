/*
 * Turns launch at logon on or off by writing or deleting a value in the current user's Run
 * registry key. When set, the value holds the current executable's path. A missing key, an unknown
 * process path or any registry error leaves things unchanged.
 */
using Microsoft.Win32;

namespace LorvoVio.App.Services;

/// <summary>Autostart přes HKCU\...\Run (běží exe při přihlášení).</summary>
public static class StartupHelper
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LorvoVio";

    public static void Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null) return;
            if (enabled)
            {
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                    key.SetValue(ValueName, $"\"{exe}\"");
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch { }
    }
}
