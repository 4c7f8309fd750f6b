/*
 * Data sent to report a module install, with module id, version and tier required and everything
 * else optional.
 */
using System.Collections.Generic;

namespace CommunityPack.Installer.Models;

public sealed class InstallReportRequest
{
    public string? DeviceId { get; init; }
    public string? PackVersion { get; init; }
    public required string ModuleId { get; init; }
    public required string ModuleVersion { get; init; }
    public required string ModuleTier { get; init; }
    /// <summary>
    /// Defaults to an empty list, so when no options are given, readers get an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<string> OptionIds { get; init; } = Array.Empty<string>();
    public string? ProductModel { get; init; }
}
