/*
 * Checks that AppSettings saved to settings.json loads back unchanged, and that a truncated file
 * loads the defaults. Each test gets its own temp folder through XDG_DATA_HOME, which is set in
 * the constructor and cleared in Dispose.
 */
using LorvoVio.App.Services;

namespace LorvoVio.Tests;

/// <summary>The switches that MainWindow saves in settings.json come back on the next launch.</summary>
public sealed class AppSettingsTests : IDisposable
{
    // LocalApplicationData is $XDG_DATA_HOME on Linux, so settings.json lands in a folder of the test's own.
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // Deletes the folder along with whatever the test wrote into it.
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void WhatIsSavedLoadsBack()
    {
        // Every switch is set away from its default, as the second test shows them, so a value
        // lost on save would fail the test.
        new AppSettings { KillSwitch = true, AutoConnect = true, LaunchAtStartup = true, KickOtherVpns = false, LastServerId = "de-fra-1" }.Save();
        var loaded = AppSettings.Load();
        Assert.True(File.Exists(Path.Combine(_dir, "LorvoVio", "settings.json")));
        Assert.True(loaded.KillSwitch && loaded.AutoConnect && loaded.LaunchAtStartup);
        Assert.False(loaded.KickOtherVpns);
        Assert.Equal("de-fra-1", loaded.LastServerId);
    }

    [Fact]
    public void UnreadableFileLoadsDefaults()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "LorvoVio"));
        // The JSON breaks off in the middle of a value, so it cannot be parsed.
        File.WriteAllText(Path.Combine(_dir, "LorvoVio", "settings.json"), "{\"KillSwitch\": tru");
        var loaded = AppSettings.Load();
        Assert.False(loaded.KillSwitch || loaded.AutoConnect || loaded.LaunchAtStartup);
        Assert.True(loaded.KickOtherVpns);
        Assert.Null(loaded.LastServerId);
    }
}
