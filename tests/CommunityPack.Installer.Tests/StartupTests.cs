/*
 * Checks what start-up reads and writes without a device or server: pack.json loading and its
 * fallbacks, the saved language being applied again, and activity log entries reaching the log
 * file. Each test runs under TestEnv's temporary data folder. Tests that change shared state, the
 * shipped pack.json and the static language, put it back in finally blocks.
 */
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

/// <summary>What App.OnStartup and MainViewModel's constructor read and write before any device or server.</summary>
public sealed class StartupTests : TestEnv
{
    /// <summary>
    /// The pack.json copied next to the test binaries, which the test edits in place.
    /// </summary>
    private static readonly string PackJson = Path.Combine(AppContext.BaseDirectory, "app", "pack.json");

    [Fact]
    public void PackJson_IsRead_AndAMissingOrBrokenFileGivesTheDefaults()
    {
        var shipped = new PackInfoService().Load();
        Assert.False(shipped.DevSkipDeviceChecks || shipped.DevSimulateDevice || shipped.DevUnlockPro || shipped.DevSkipServerChecks);
        Assert.StartsWith("http://127.0.0.1:", shipped.ServerUrl);
        Assert.True(shipped.IsServerEnabled);

        // Keeps the shipped text so the finally block restores it for later tests, even if an
        // assertion fails.
        var original = File.ReadAllText(PackJson);
        try
        {
            // Broken JSON turns the server off, and a missing file gives default values such as
            // PackVersion 0.0.0.
            File.WriteAllText(PackJson, "{ not json");
            Assert.False(new PackInfoService().Load().IsServerEnabled);
            File.Delete(PackJson);
            var defaults = new PackInfoService().Load();
            Assert.Equal("0.0.0", defaults.PackVersion);
            Assert.False(defaults.IsServerEnabled);
        }
        finally
        {
            File.WriteAllText(PackJson, original);
        }
    }

    [Fact]
    public void SavedLanguage_IsAppliedOnTheNextStart()
    {
        try
        {
            new InstallerSettingsService().SaveLanguage(AppLanguage.En);
            Loc.Instance.SetLanguage(AppLanguage.Ru); // a new process starts in Russian

            // A new settings instance reads what the earlier one saved, so the choice is persisted
            // rather than held in memory.
            new InstallerSettingsService().ApplySavedLanguage();

            Assert.Equal(AppLanguage.En, Loc.Instance.Language);
        }
        finally
        {
            Loc.Instance.SetLanguage(AppLanguage.Ru);
        }
    }

    [Fact]
    public void ActivityLogEntries_ReachTheLogFile_WithTheReasonForExceptions()
    {
        // Initialized before logging so CurrentLogPath is set when the file is read below.
        InstallerFileLog.EnsureInitialized();
        var log = new ActivityLogService();
        var changes = 0;
        log.Changed += () => changes++;

        log.Add(LogLevel.Warn, "entry one");
        log.AddException(LogLevel.Error, "entry two", new IOException("disk gone"));

        Assert.Equal(2, changes);
        // Both messages are nine characters long, so the [..9] prefix compares them while ignoring
        // the reason appended to the second.
        Assert.Equal(new[] { "entry one", "entry two" }, log.Entries.Select(e => e.Message[..9]));
        Assert.NotEqual("entry two", log.Entries[1].Message); // the user-facing reason follows
        var file = File.ReadAllText(InstallerFileLog.CurrentLogPath!);
        Assert.StartsWith(AppPaths.AppDataRoot, InstallerFileLog.CurrentLogPath);
        Assert.Contains("entry one", file);
        Assert.Contains("disk gone", file); // the full exception is kept for diagnosis
    }
}
