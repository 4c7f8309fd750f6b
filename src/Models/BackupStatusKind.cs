namespace CommunityPack.Installer.Models;

public enum BackupStatusKind
{
    None,
    Partial,
    Complete
}
