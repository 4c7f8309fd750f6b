/*
 * Result of a license check: whether access is allowed, why, the tier and the module list.
 */
using System.Collections.Generic;

namespace CommunityPack.Installer.Models;

public sealed class LicenseCheckResult
{
    public bool Allowed { get; set; }
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public string? Tier { get; set; }
    /// <summary>
    /// Starts empty, so reading it never gives null.
    /// </summary>
    public List<string> Modules { get; set; } = new();
    /// <summary>
    /// Defaults to 604800, which in seconds is seven days.
    /// </summary>
    public int CacheTtlSec { get; set; } = 604800;
    public string? DeviceId { get; set; }
    public string? Vin { get; set; }
    public string? DisplayName { get; set; }
}
