using System.Text.RegularExpressions;

namespace CommunityPack.Installer.Services;

/// <summary>
/// The device ID is the head unit's ADB serial: it keys licences, backups and the PRO module cache.
/// </summary>
public static class DeviceIdService
{
    // A network connection reports "host:port" as its serial. That names the transport, changes
    // with the network, and is not the unit's own serial.
    private static readonly Regex TransportAddress = new(@"^[^\s:]+:\d{1,5}$", RegexOptions.Compiled);

    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return value.Trim();
    }

    /// <summary>"—" is the UI placeholder shown while no device is known.</summary>
    public static bool IsValid(string? value)
    {
        var id = Normalize(value);
        return id is not null && id != "—" && !TransportAddress.IsMatch(id);
    }
}
