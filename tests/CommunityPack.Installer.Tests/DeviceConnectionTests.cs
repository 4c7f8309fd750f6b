/*
 * Connects to a unit over USB and over an IP endpoint and reads its properties, then watches the
 * link drop and return unauthorized. It also checks that installed module versions are written to
 * the unit and taken back from it when a PC connects.
 */
using System.Text.Json;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

public sealed class DeviceConnectionTests : UnitEnv
{
    [Fact]
    public async Task Connect_ReadsTheUnitOverUsbAndIp_AndMonitoringSeesItGo()
    {
        var usb = await ConnectAsync();
        var info = usb.DeviceInfo!;
        Assert.Equal(ConnectionStatus.Connected, usb.Status);
        Assert.Equal(("IHU634 E245", "ECARX", "11", Serial, "LB37622Z3NX000817"),
            (info.Model, info.Manufacturer, info.AndroidVersion, info.Serial, info.Vin));
        Assert.Equal(VehiclePlatform.X50Plus, VehiclePlatformHelper.DetectFromDeviceModel(info.Model));
        // The device ID MainViewModel copies is the serial, also over IP (not the ip:port link).
        Assert.True(DeviceIdService.IsValid(info.Serial));
        // The second service, in IP mode, must report the same serial as USB, so the unit keeps
        // one identity whichever transport is used.
        var ip = new AdbConnectionService(new AdbService());
        ip.SetIpMode("127.0.0.1", 5555);
        await ip.ConnectAsync();
        Assert.Equal((ConnectionStatus.Connected, Serial), (ip.Status, ip.DeviceInfo!.Serial));

        // The handler is attached before monitoring starts so that the unplug cannot be missed,
        // and the 20-second wait stops a silent monitor from hanging the test.
        var changed = new TaskCompletionSource();
        usb.StateChanged += () => changed.TrySetResult();
        usb.StartMonitoring();
        await StubState("link", "unplugged");
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        usb.Dispose();
        Assert.Equal((ConnectionStatus.Disconnected, null), (usb.Status, usb.DeviceInfo));

        await StubState("link", "unauthorized");
        Assert.Equal(ConnectionStatus.Unauthorized, (await ConnectAsync(new AdbService())).Status);
    }

    [Fact]
    public async Task ModuleManifest_GoesToTheUnitAndComesBackOnConnect()
    {
        await ConnectAsync();
        var versions = new ModuleVersionService();
        var modules = new DeviceModulesService(Adb, versions);
        versions.SetInstalledVersion("navi", "1.2");
        // This writes the local versions to the unit as JSON and sets the server URL as a system
        // property; the next two assertions read both back.
        await modules.TryWriteManifestAsync(Serial, "http://127.0.0.1:5080");
        var onUnit = Dev("/data/misc/coolray/.gcp-modules.json");
        Assert.Equal("1.2", JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(onUnit))!["navi"]);
        Assert.Equal("http://127.0.0.1:5080", (await Adb.ShellAsync("getprop persist.sys.coolray.gcp.server_url")).Output.Trim());

        // Another PC installed more on this unit: connecting here takes the unit's list.
        File.WriteAllText(onUnit, """{"navi":"1.3","radio":"2.0"}""");
        // Sync returns true, and afterwards the saved local file equals the unit's list exactly:
        // radio is added and navi goes from 1.2 to 1.3.
        Assert.True(await modules.SyncFromDeviceAsync(Serial));
        var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(AppPaths.InstalledModulesVersionsPath));
        Assert.Equal(new Dictionary<string, string> { ["navi"] = "1.3", ["radio"] = "2.0" }, saved);
    }
}
