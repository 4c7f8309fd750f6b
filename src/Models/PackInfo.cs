/*
 * Pack metadata plus developer switches, with derived flags for simulated-device mode and server
 * use, and a version string for display.
 */
namespace CommunityPack.Installer.Models;

public sealed class PackInfo
{
    public string PackVersion { get; set; } = "0.0.0";
    public string FlymeTargetVersion { get; set; } = "";
    public string MinInstallerVersion { get; set; } = "";
    public string InstallerVersion { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    public string Changelog { get; set; } = "";
    public bool DevSkipDeviceChecks { get; set; }
    public bool DevSimulateDevice { get; set; }
    public bool DevUnlockPro { get; set; }
    public bool DevSkipServerChecks { get; set; }
    public string DevSimulateVin { get; set; } = "LGWEEUA12TEST0001";
    public string DevSimulateSerial { get; set; } = "GCP-TEST-DEVICE";
    public string ServerUrl { get; set; } = "";

    /// <summary>
    /// Simulation applies only when device checks are skipped too; setting DevSimulateDevice alone
    /// gives false.
    /// </summary>
    public bool UsesSimulatedDevice => DevSkipDeviceChecks && DevSimulateDevice;
    /// <summary>
    /// The server is used only when server checks aren't skipped and ServerUrl has non-whitespace
    /// text; for example, ServerUrl " " gives false.
    /// </summary>
    public bool IsServerEnabled => !DevSkipServerChecks && !string.IsNullOrWhiteSpace(ServerUrl);
    public string DisplayVersion => $"Community Pack v{PackVersion} · Flyme {FlymeTargetVersion}";
}
