/*
 * Describes one backup item and whether its local copy exists; BackupFileStatus pairs an entry
 * with a presence flag so each file can be reported separately.
 */
namespace CommunityPack.Installer.Models;

public sealed class BackupEntry
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public bool Required { get; init; }
    public required string SourceType { get; init; }
    public required string Source { get; init; }
    public required string LocalPath { get; init; }
}

public sealed class BackupFileStatus
{
    public required BackupEntry Entry { get; init; }
    public bool Present { get; init; }
}
