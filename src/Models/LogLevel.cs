namespace CommunityPack.Installer.Models;

public enum LogLevel
{
    Info,
    Ok,
    Warn,
    Error
}
