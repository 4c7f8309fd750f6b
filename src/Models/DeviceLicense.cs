/*
 * Builds per-device license records. A token is the Base64 SHA-256 of the trimmed device ID joined
 * to a fixed versioned suffix, and the payload bundles that token with format version, tier, issue
 * time and pack version under short JSON keys. The remote path and property names say where the
 * license file and its location and token are kept on the device.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace CommunityPack.Installer.Models;

public static class DeviceLicense
{
    public const int FormatVersion = 2;
    public const string RemotePath = "/data/misc/coolray/.gcp-device.lic";
    public const string PathProperty = "persist.sys.coolray.gcp.license_path";
    public const string TokenProperty = "persist.sys.coolray.gcp.license_token";

    private const string KeySuffixV2 = "GCP-DEVICE-LICENSE-v2";

    /// <summary>
    /// Trimming first makes IDs that differ only in surrounding whitespace give the same token; the
    /// result is always 44 characters, since a 32-byte hash encodes to 44 Base64 characters.
    /// </summary>
    public static string ComputeToken(string deviceId)
    {
        var id = deviceId.Trim();
        var material = $"{id}|{KeySuffixV2}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToBase64String(hash);
    }

    public static DeviceLicensePayload CreatePayload(string deviceId, string? packVersion = null)
    {
        // Trimmed here as well, so Device holds exactly the ID the token was computed from.
        var id = deviceId.Trim();
        return new DeviceLicensePayload
        {
            Version = FormatVersion,
            Device = id,
            Tier = "pro",
            Token = ComputeToken(id),
            IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            PackVersion = packVersion
        };
    }
}

/// <summary>
/// Serialized form of a license; the JsonPropertyName attributes map each property to a short key
/// such as v or iat.
/// </summary>
public sealed class DeviceLicensePayload
{
    [JsonPropertyName("v")]
    public int Version { get; set; }

    [JsonPropertyName("device")]
    public string Device { get; set; } = "";

    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "pro";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }

    [JsonPropertyName("pack")]
    public string? PackVersion { get; set; }
}
