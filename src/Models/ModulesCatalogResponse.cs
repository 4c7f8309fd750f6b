/*
 * Shape of a module catalog response: a pack version and a list of module entries, each with
 * Russian and English display text, tier, version and platform fit flags.
 */
using System.Collections.Generic;

namespace CommunityPack.Installer.Models;

public sealed class ModulesCatalogResponse
{
    public string PackVersion { get; set; } = "";
    public List<CatalogModuleInfo> Modules { get; set; } = new();
}

/// <summary>
/// Defaults keep string fields non-null and a module, until set, counts as free, accessible and
/// fitting both platforms.
/// </summary>
public sealed class CatalogModuleInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>
    /// English title and summary sit beside the default ones, so callers can pick by language,
    /// falling back when blank.
    /// </summary>
    public string TitleEn { get; set; } = "";
    public string SummaryEn { get; set; } = "";
    public string Tier { get; set; } = "free";
    public string Version { get; set; } = "";
    public int SortOrder { get; set; }
    public string TileColor { get; set; } = "#2E7FD0";
    public string ButtonLabel { get; set; } = "";
    public string ButtonLabelEn { get; set; } = "";
    public bool Accessible { get; set; } = true;
    public bool FitsBinyueL { get; set; } = true;
    public bool FitsX50Plus { get; set; } = true;
    public bool UpdateAvailable { get; set; }
    public long FileSize { get; set; }
}
