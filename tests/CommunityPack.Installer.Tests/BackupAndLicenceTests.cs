/*
 * Checks two rules that come only from local state: the backup status of a unit as the required
 * manifest files appear in its backup folder, and whether a PRO install licence holds for a saved
 * cache, given the cache's device ID and expiry.
 */
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

/// <summary>Rules that decide the backup status and the PRO edition from what is stored locally.</summary>
public sealed class BackupAndLicenceTests : TestEnv
{
    [Fact]
    public void BackupStatus_FollowsTheRequiredFilesOfTheShippedManifest()
    {
        var backup = new BackupService(new AdbService());
        var manifest = backup.LoadManifest();
        Assert.Contains(manifest, e => e.Id == "launcher" && e.Required);
        Assert.Equal(BackupStatusKind.None, backup.GetStatus("SER1"));

        var root = AppPaths.DeviceBackupDirectory("SER1");
        foreach (var entry in manifest.Where(e => e.Required))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, entry.LocalPath))!);
            File.WriteAllText(Path.Combine(root, entry.LocalPath), "apk");
            // Required files are written one at a time, so the status stays Partial until the last
            // required entry exists and turns Complete only then; optional entries are never
            // written, so Complete does not wait for them.
            var expected = entry == manifest.Last(e => e.Required) ? BackupStatusKind.Complete : BackupStatusKind.Partial;
            Assert.Equal(expected, backup.GetStatus("SER1"));
        }

        Assert.Equal(BackupStatusKind.None, backup.GetStatus("OTHER")); // each unit has its own backup
    }

    [Fact]
    public void InstallLicence_HoldsOnlyForAValidCacheOfThisDevice()
    {
        var license = new LicenseService();
        var pack = new PackInfo();
        Assert.True(license.RequiresProPurchase(pack, "SER1"));

        license.SaveInstallCache(new LicenseCache { Pro = true, DeviceId = "SER1", ExpiresAt = DateTime.UtcNow.AddHours(1) });
        Assert.True(license.IsInstallLicensed(pack, "SER1"));
        Assert.False(license.IsInstallLicensed(pack, "SER2"));
        Assert.False(license.IsInstallLicensed(pack, "192.168.1.5:5555")); // a transport is no device ID

        // This is the same device with an expiry one minute in the past, so the cache no longer
        // counts and the purchase is required again.
        license.SaveInstallCache(new LicenseCache { Pro = true, DeviceId = "SER1", ExpiresAt = DateTime.UtcNow.AddMinutes(-1) });
        Assert.False(license.IsInstallLicensed(pack, "SER1"));
        Assert.True(license.RequiresProPurchase(pack, "SER1"));
    }
}
