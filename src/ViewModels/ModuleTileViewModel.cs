/*
 * Presents one module model as a tile: text, color, tier and version come straight from the model,
 * while installed version, server version, availability and cache state are observable properties
 * set from outside. When those properties change, they also raise notifications for the computed
 * flags that depend on them, so bound controls refresh the update badge, plain version and preload
 * tooltip.
 */
using System.Windows.Media;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CommunityPack.Installer.ViewModels;

public partial class ModuleTileViewModel : ObservableObject
{
    public ModuleTileViewModel(ModuleTileModel model)
    {
        Model = model;
    }

    public ModuleTileModel Model { get; }

    public string Title => Model.LocalizedTitle;
    public string TitleEmoji => ModuleTitleHelper.Split(Model.LocalizedTitle).Emoji;
    public string TitleRemainder
    {
        get
        {
            // A leading space is added only when the split found an emoji, so the remainder sits
            // apart from it; with no emoji the rest is returned as is.
            var (emoji, rest) = ModuleTitleHelper.Split(Model.LocalizedTitle);
            return string.IsNullOrEmpty(emoji) ? rest : " " + rest;
        }
    }
    public string Summary => Model.LocalizedSummary;
    public string ButtonLabel => Model.LocalizedButtonLabel;
    /// <summary>
    /// Parses the color string into a new brush on every read; a string BrushConverter cannot parse
    /// raises an exception.
    /// </summary>
    public Brush TileBrush => (Brush)new BrushConverter().ConvertFromString(Model.TileColor)!;
    public bool IsPro => Model.Tier == ModuleTier.Pro;

    public string ModuleVersion => Model.Version;
    public string VersionLabel => $"v{Model.Version}";
    public string VersionNewInParens => $" ({Model.Version})";
    public bool HasUpdate => ModuleVersionComparer.IsNewer(Model.Version, InstalledVersion);
    /// <summary>
    /// Whatever HasUpdate reports, the badge stays hidden while no installed version is set, so the
    /// plain version is shown instead.
    /// </summary>
    public bool ShowUpdateBadge => HasUpdate && !string.IsNullOrWhiteSpace(InstalledVersion);
    public bool ShowPlainVersion => !ShowUpdateBadge;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate))]
    [NotifyPropertyChangedFor(nameof(ShowUpdateBadge))]
    [NotifyPropertyChangedFor(nameof(ShowPlainVersion))]
    private string? _installedVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServerUpdate))]
    private string? _serverLatestVersion;

    public bool HasServerUpdate =>
        !string.IsNullOrWhiteSpace(ServerLatestVersion) &&
        ModuleVersionComparer.IsNewer(ServerLatestVersion!, ModuleVersion);

    [ObservableProperty]
    private bool _isOpenable = true;

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private string? _disabledReason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreloadToolTip))]
    private bool _canPreload;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreloadToolTip))]
    private bool _isCached;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreloadToolTip))]
    private bool _needsPreload;

    [ObservableProperty]
    private bool _isPreloadBusy;

    /// <summary>
    /// Empty when preloading is unavailable; the in-cache text appears only when no preload is
    /// needed and the module is cached, otherwise the preload tooltip is shown.
    /// </summary>
    public string PreloadToolTip => CanPreload
        ? NeedsPreload ? LocText.T("Tile.PreloadTooltip") : IsCached ? LocText.T("Tile.InCache") : LocText.T("Tile.PreloadTooltip")
        : "";
}
