namespace CommunityPack.Installer.Services;

/// <summary>
/// What a licence is bound to: the head unit's ADB serial and the car's VIN, either may be unknown.
/// </summary>
public sealed record LicenseIdentity(string? DeviceId, string? Vin);
