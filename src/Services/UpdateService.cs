/*
 * Asks the server for pack, installer and module updates, or returns null without any request when
 * server use is disabled.
 */
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

public sealed class UpdateService
{
    public async Task<PackCheckResult?> CheckAsync(
        PackInfo pack,
        string deviceId,
        IReadOnlyDictionary<string, string> localModuleVersions,
        CancellationToken ct = default)
    {
        if (!pack.IsServerEnabled)
            return null;

        // A new client is made for each check and is disposed by the using declaration when the
        // method returns.
        using var client = new ServerApiClient(pack);
        return await client.CheckUpdatesAsync(pack.PackVersion, deviceId, localModuleVersions, ct);
    }
}
