/*
 * Stores user preferences as JSON in settings.json under the per-user local application data
 * folder. Load returns a default instance if the file is missing, unreadable, invalid or holds
 * JSON null. Save creates the folder first and ignores write errors.
 */
using System.IO;
using System.Text.Json;

namespace LorvoVio.App.Services;

/// <summary>Lokální nastavení (kill switch, auto-connect, autostart).</summary>
public sealed class AppSettings
{
    public bool KillSwitch { get; set; }
    public bool AutoConnect { get; set; } = false;
    public bool LaunchAtStartup { get; set; } = false;
    public bool KickOtherVpns { get; set; } = true;
    public string? LastServerId { get; set; }

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvoVio");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
