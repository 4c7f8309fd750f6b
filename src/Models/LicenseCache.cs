/*
 * Cached license answer for a device, listing unlocked modules and a reason.
 */
namespace CommunityPack.Installer.Models;

public sealed class LicenseCache
{
    public bool Pro { get; set; }
    public string? DeviceId { get; set; }
    public string? Vin { get; set; }
    public string? DisplayName { get; set; }
    public List<string> Modules { get; set; } = new();
    public DateTime CachedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Compares against UtcNow, so ExpiresAt must be stored in UTC; a default ExpiresAt leaves the
    /// cache invalid.
    /// </summary>
    public bool IsValid => DateTime.UtcNow < ExpiresAt;
}
