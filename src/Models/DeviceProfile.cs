/*
 * Mutable record of a device's serial and VIN, with where the VIN came from and when the record
 * changed.
 */
namespace CommunityPack.Installer.Models;

public sealed class DeviceProfile
{
    public string? Serial { get; set; }
    public string? Vin { get; set; }
    public string? VinSource { get; set; }
    public DateTime UpdatedAt { get; set; }
}
