/*
 * Describes a module's detail view together with its selectable options, locale and timezone
 * choices, and media. Texts come in a primary form and an English form, and each Localized
 * property hands both to LocalizedText.Pick to choose between them. The English fields default to
 * empty strings, so unset translations are passed in as "".
 */
namespace CommunityPack.Installer.Models;

public sealed class ModuleOptionModel
{
    /// <summary>
    /// Required members must be set in the object initializer; the compiler rejects creating an
    /// option without them.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public required string ScriptPath { get; init; }
    public bool IsDefault { get; init; }
    public bool RunLast { get; init; }
    public bool RequiresReboot { get; init; }
    public string? ExclusiveGroup { get; init; }
    public string? LocaleTag { get; init; }
    public string? TimezoneId { get; init; }
    public string NameEn { get; init; } = "";
    public string DescriptionEn { get; init; } = "";
    public string LocalizedName => Localization.LocalizedText.Pick(Name, NameEn);
    public string LocalizedDescription => Localization.LocalizedText.Pick(Description, DescriptionEn);
}

public sealed class LocaleChoice
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public bool IsDefault { get; init; }
}

public sealed class TimezoneChoice
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public bool IsDefault { get; init; }
}

public sealed class ModuleDetailModel
{
    public required string Title { get; init; }
    public required string Type { get; init; }
    public string Description { get; init; } = "";
    /// <summary>
    /// The default dialog color is a hex RGB string; a module can override it at creation.
    /// </summary>
    public string DialogColor { get; init; } = "#143038";
    /// <summary>
    /// Images and Videos are plain path lists, while Media pairs each path with its kind; all
    /// default to empty arrays, so an unset list can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> Images { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Videos { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ModuleDetailMediaItem> Media { get; init; } = Array.Empty<ModuleDetailMediaItem>();
    public IReadOnlyList<ModuleOptionModel> Options { get; init; } = Array.Empty<ModuleOptionModel>();
    public IReadOnlyList<LocaleChoice> Locales { get; init; } = Array.Empty<LocaleChoice>();
    public IReadOnlyList<TimezoneChoice> Timezones { get; init; } = Array.Empty<TimezoneChoice>();
    /// <summary>
    /// The script path is optional at detail level, unlike ScriptPath on each option, which must be
    /// given.
    /// </summary>
    public string? ScriptPath { get; init; }
    public string TitleEn { get; init; } = "";
    public string DescriptionEn { get; init; } = "";
    public string LocalizedTitle => Localization.LocalizedText.Pick(Title, TitleEn);
    public string LocalizedDescription => Localization.LocalizedText.Pick(Description, DescriptionEn);
}

public sealed class ModuleDetailMediaItem
{
    public required string Path { get; init; }
    public ModuleDetailMediaKind Kind { get; init; }
}
