using System.Text.Json;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>Reads the pack description shipped beside the program (src/app/pack.json).</summary>
public sealed class PackInfoService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string PackInfoPath => Path.Combine(AppContext.BaseDirectory, "app", "pack.json");

    /// <summary>
    /// A missing or broken file gives the defaults. Their blank server URL leaves the server
    /// disabled, so the program still starts and works with the local cache.
    /// </summary>
    public PackInfo Load()
    {
        try
        {
            return JsonSerializer.Deserialize<PackInfo>(File.ReadAllText(PackInfoPath), JsonOptions) ?? new PackInfo();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            InstallerFileLog.Write(LogLevel.Warn, $"pack.json: {ex.Message}");
            return new PackInfo();
        }
    }
}
