/*
 * Wraps a module tile as a selectable row in the bulk preload list, forwarding the tile's display
 * values and keeping only its own selection state.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityPack.Installer.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CommunityPack.Installer.ViewModels;

public partial class BulkPreloadItemViewModel : ObservableObject
{
    public BulkPreloadItemViewModel(ModuleTileViewModel module)
    {
        Module = module;
        // Rows start selected only if the module needs preloading; this is read once, so later
        // changes to the tile do not reselect the row.
        IsSelected = module.NeedsPreload;
    }

    public ModuleTileViewModel Module { get; }
    public string Title => Module.Title;
    public bool IsPro => Module.IsPro;
    public string VersionLabel => Module.VersionLabel;
    public bool NeedsPreload => Module.NeedsPreload;
    public string StatusLabel => NeedsPreload ? LocText.T("Bulk.NeedsDownload") : LocText.T("Bulk.InCache");

    [ObservableProperty]
    private bool _isSelected;
}
