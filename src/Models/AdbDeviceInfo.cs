/*
 * Holds identity details read from an ADB-connected device; every string defaults to empty, while
 * the VIN stays null when unknown.
 */
namespace CommunityPack.Installer.Models;

public sealed class AdbDeviceInfo
{
    public string Serial { get; init; } = "";
    public string Model { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string AndroidVersion { get; init; } = "";
    public string? Vin { get; init; }
}
