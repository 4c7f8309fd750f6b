/*
 * Carries the inputs for work on one module (tool path, module folder, optional backup folder,
 * device ID and variables), while the progress and log classes carry reports back.
 */
namespace CommunityPack.Installer.Models;

public sealed class GcpcmdContext
{
    public string PackVersion { get; init; } = "";
    /// <summary>
    /// The default dictionary ignores case in keys, so "PACK" and "pack" find the same entry; a
    /// caller-supplied dictionary keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Variables { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public required string AdbPath { get; init; }
    public required string ModuleDirectory { get; init; }
    public string? BackupDirectory { get; init; }
    public string? DeviceId { get; init; }
}

public sealed class GcpcmdProgress
{
    public int? Percent { get; init; }
    public string? Message { get; init; }
}

public sealed class GcpcmdLog
{
    public LogLevel Level { get; init; }
    public required string Message { get; init; }
}
