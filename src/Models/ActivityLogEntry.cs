/*
 * One activity log line: a level and message stamped with local creation time, formatted as
 * "[HH:mm:ss] message".
 */
namespace CommunityPack.Installer.Models;

public sealed class ActivityLogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public LogLevel Level { get; init; }
    public required string Message { get; init; }

    public string Formatted => $"[{Timestamp:HH:mm:ss}] {Message}";
}
