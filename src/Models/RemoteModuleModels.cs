/*
 * Describes modules stored locally from a remote source: a tile snapshot holds what is shown and
 * the install flags, and an entry records where the module's files live and whether its payload is
 * encrypted. Defaults let a snapshot with missing fields still produce a usable tile.
 */
using System.Collections.Generic;

namespace CommunityPack.Installer.Models;

public sealed class RemoteModuleTileSnapshot
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string TitleEn { get; set; } = "";
    public string SummaryEn { get; set; } = "";
    public string ButtonLabelEn { get; set; } = "";
    public string TileColor { get; set; } = "#2E7FD0";
    public string ButtonLabel { get; set; } = "Установка";
    public string DetailPath { get; set; } = "detail.xml";
    public bool RequiresConnection { get; set; } = true;
    public string Tier { get; set; } = "free";
    public string Version { get; set; } = "1.0.0";
    public int SortOrder { get; set; }
    /// <summary>
    /// Starts empty; it holds the ids of backup entries.
    /// </summary>
    public List<string> BackupEntryIds { get; set; } = new();
    public bool FitsBinyueL { get; set; } = true;
    public bool RequiresBackup { get; set; }
    public bool RequiresReboot { get; set; }
    public bool FitsX50Plus { get; set; } = true;
    public string? UninstallScriptPath { get; set; }
}

public sealed class RemoteModuleEntry
{
    public string Version { get; set; } = "";
    /// <summary>
    /// Directory and Tile use null! and have no real default, so whoever creates an entry must set
    /// them before use.
    /// </summary>
    public string Directory { get; set; } = null!;
    public bool IsEncrypted { get; set; }
    /// <summary>
    /// Nullable; no path is assumed when it is not set.
    /// </summary>
    public string? PayloadPath { get; set; }
    public string? CacheDeviceId { get; set; }
    public RemoteModuleTileSnapshot Tile { get; set; } = null!;
    public DateTime UpdatedAt { get; set; }
}
