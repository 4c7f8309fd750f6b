/*
 * Data shapes for update checks and module downloads. A check result groups pack, installer and
 * per-module update info, while download responses describe a file given whole or in indexed
 * chunks, with a checksum, an expiring token and decryption parameters. Most properties are
 * settable and start as empty strings, lists or new objects rather than null.
 */
namespace CommunityPack.Installer.Models;

public sealed class PackCheckResult
{
    public PackUpdateInfo Pack { get; set; } = new();
    public InstallerUpdateInfo Installer { get; set; } = new();
    public List<ModuleUpdateInfo> Modules { get; set; } = new();
}

public sealed class PackUpdateInfo
{
    public bool UpdateAvailable { get; set; }
    public string Current { get; set; } = "";
    public string Changelog { get; set; } = "";
    public string FlymeTargetVersion { get; set; } = "";
    public string MinInstallerVersion { get; set; } = "";
}

public sealed class InstallerUpdateInfo
{
    public bool UpdateAvailable { get; set; }
    public string Current { get; set; } = "";
    public string Architecture { get; set; } = "x64";
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    public string Changelog { get; set; } = "";
}

public sealed class ModuleUpdateInfo
{
    public string Id { get; set; } = "";
    public string Tier { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string? LocalVersion { get; set; }
    public bool UpdateAvailable { get; set; }
}

public sealed class ModuleDownloadResponse
{
    public string ModuleId { get; set; } = "";
    public string Version { get; set; } = "";
    public long Size { get; set; }
    public string DownloadToken { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// ExpiresAt is kept as raw text, not parsed into a date.
    /// </summary>
    public string ExpiresAt { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// DownloadMode defaults to "single"; Chunks starts empty, and each ModuleChunkInfo gives an
    /// index, size and URL for one part.
    /// </summary>
    public string DownloadMode { get; set; } = "single";
    public long ChunkSize { get; set; }
    public List<ModuleChunkInfo> Chunks { get; set; } = new();
    /// <summary>
    /// Decryption values are all held as strings; their encoding is not fixed by these classes.
    /// </summary>
    public ModuleDecryptionInfo Decryption { get; set; } = new();
}

/// <summary>
/// Has the same download fields as a full download response, without chunk or decryption data.
/// </summary>
public sealed class ModulePreviewResponse
{
    public string ModuleId { get; set; } = "";
    public string Version { get; set; } = "";
    public long Size { get; set; }
    public string DownloadToken { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class ModuleChunkInfo
{
    public int Index { get; set; }
    public long Size { get; set; }
    public string Url { get; set; } = "";
}

public sealed class ModuleDecryptionInfo
{
    public string Algorithm { get; set; } = "";
    public string KeyDelivery { get; set; } = "";
    public string SessionKey { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Aad { get; set; } = "";
}
