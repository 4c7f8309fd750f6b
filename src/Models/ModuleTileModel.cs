/*
 * Immutable record for one module tile: display texts in two languages, color, sort position,
 * folder and detail file paths, tier, version, backup entry IDs and requirement flags.
 */
namespace CommunityPack.Installer.Models;

/// <summary>
/// As a record, two tiles with equal property values compare equal, but list properties are
/// compared by reference.
/// </summary>
public sealed record ModuleTileModel
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public int SortOrder { get; init; }
    public required string TileColor { get; init; }
    /// <summary>
    /// The default button label is a fixed Russian word; ButtonLabelEn supplies the English
    /// counterpart.
    /// </summary>
    public string ButtonLabel { get; init; } = "Установка";
    public required string ModuleDirectory { get; init; }
    public required string DetailPath { get; init; }
    public bool RequiresBackup { get; init; }
    /// <summary>
    /// Connection defaults to required, and both fit flags default to true, so a tile that leaves
    /// them unset needs a connection and fits both.
    /// </summary>
    public bool RequiresConnection { get; init; } = true;
    public bool RequiresReboot { get; init; }
    public ModuleTier Tier { get; init; }
    public string Version { get; init; } = "1.0.0";
    public IReadOnlyList<string> BackupEntryIds { get; init; } = Array.Empty<string>();
    public bool FitsBinyueL { get; init; } = true;
    public bool FitsX50Plus { get; init; } = true;
    public string? UninstallScriptPath { get; init; }
    public string TitleEn { get; init; } = "";
    public string SummaryEn { get; init; } = "";
    public string ButtonLabelEn { get; init; } = "";

    public string LocalizedTitle => Localization.LocalizedText.Pick(Title, TitleEn);
    public string LocalizedSummary => Localization.LocalizedText.Pick(Summary, SummaryEn);
    public string LocalizedButtonLabel => Localization.LocalizedText.Pick(ButtonLabel, ButtonLabelEn);
}
