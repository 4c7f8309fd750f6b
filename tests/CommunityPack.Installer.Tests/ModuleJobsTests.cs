using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

/// <summary>
/// The module jobs MainViewModel runs against the pack server (start-up sync, update check, open,
/// preload and bulk preload, cache clearing), joined as it joins the services, with the server
/// stand-in and its store (media-player, launcher-skin for Binyue L only, region, pro-dashboard).
/// </summary>
[Collection(PackServer.Collection)]
public sealed class ModuleJobsTests(PackServer server) : TestEnv
{
    private const string Unit = "HU7Q3K2M9P";
    private readonly PackInfo _pack = server.Pack();
    private readonly RemoteModuleService _remote = new();

    /// <summary>The tiles MainViewModel shows once the catalogue has come (FetchAndApplyCatalogAsync).</summary>
    private async Task<IReadOnlyList<ModuleTileModel>> TilesAsync()
    {
        using var client = new ServerApiClient(_pack);
        var catalog = await client.FetchCatalogAsync(Unit, new Dictionary<string, string>());
        return new ModuleRepository().LoadTiles(catalog!.Modules, _pack);
    }

    [Fact]
    public async Task StartUpSync_RecordsTheRefusedLicence_AndShowsTheCatalogueTilesThatFitThePlatform()
    {
        var license = new LicenseService();
        var (pro, message) = await license.RefreshInstallLicenseAsync(_pack, Unit, null, "DHU-L E245");

        Assert.False(pro);
        Assert.Contains(Unit, message);
        var cache = license.LoadInstallCache()!;
        Assert.Equal((false, "Лицензия PRO не найдена"), (cache.Pro, cache.Reason));
        Assert.True(license.RequiresProPurchase(_pack, Unit));

        var tiles = await TilesAsync();
        string Fitting(VehiclePlatform p) =>
            string.Join(",", tiles.Where(t => VehiclePlatformHelper.ModuleFits(t, p)).Select(t => t.Id));
        Assert.Equal("media-player,launcher-skin,region,pro-dashboard", Fitting(VehiclePlatform.BinyueL));
        Assert.Equal("media-player,region,pro-dashboard", Fitting(VehiclePlatform.X50Plus));
        Assert.Equal(ModuleTier.Pro, tiles.Single(t => t.Id == "pro-dashboard").Tier);
    }

    [Fact]
    public async Task CheckForUpdates_ReportsThePackAndTheModulesNewerThanTheInstalledOnes()
    {
        var versions = new ModuleVersionService();
        versions.SetInstalledVersion("media-player", "1.1.0");
        versions.SetInstalledVersion("region", "1.0.3");

        var check = await new UpdateService().CheckAsync(_pack, Unit, versions.GetAllInstalledVersions());

        Assert.Equal((true, "1.1.0"), (check!.Pack.UpdateAvailable, check.Pack.Current));
        Assert.Equal(["media-player 1.1.0 → 1.2.0"],
            check.Modules.Where(m => m.UpdateAvailable).Select(m => $"{m.Id} {m.LocalVersion} → {m.LatestVersion}"));
    }

    [Fact]
    public async Task OpenModule_FetchesThePreview_ThenTheDetailGivesTitleOptionsAndMedia()
    {
        var tile = (await TilesAsync()).Single(t => t.Id == "launcher-skin");

        await _remote.EnsurePreviewAsync(_pack, tile, Unit, tile.Version);
        var detail = new ModuleRepository().LoadDetail(tile, _remote.ResolvePreviewDirectory(tile));

        Assert.Equal(("Оформление лаунчера", "multi"), (detail.Title, detail.Type));
        Assert.Equal(["icons", "wallpaper"], detail.Options.Select(o => o.Id));
        Assert.Equal("wallpaper.png", Path.GetFileName(Assert.Single(detail.Media).Path));
        Assert.True(_remote.NeedsDownload(tile.Id, tile.Version)); // a preview is not the package
    }

    [Fact]
    public async Task BulkPreload_CachesTheFreeModulesWholeOrInParts_AndTheServerRefusesPro()
    {
        var log = new Sink<string>();
        var refused = new List<string>();
        // As BulkPreloadAsync → PreloadModuleCoreAsync for every tile that needs a download.
        foreach (var tile in (await TilesAsync()).Where(t => _remote.NeedsDownload(t.Id, t.Version)))
        {
            try
            {
                await _remote.EnsurePreviewAsync(_pack, tile, Unit, tile.Version, log);
                await _remote.DownloadAndExtractAsync(_pack, tile.Id, Unit, null, log);
            }
            catch (HttpRequestException ex)
            {
                refused.Add($"{tile.Id}: {ex.Message}");
            }
        }

        foreach (var (id, version) in new[] { ("media-player", "1.2.0"), ("launcher-skin", "2.0.1"), ("region", "1.0.3") })
        {
            var dir = Path.Combine(AppPaths.RemoteModulesDirectory, id);
            Assert.Equal(version, _remote.GetCachedVersion(id));
            Assert.True(_remote.IsEncrypted(id) && File.Exists(Path.Combine(dir, "payload.gcpm.cache")));
            Assert.True(ModuleDetailParser.IsPreviewComplete(dir, "detail.xml"));
            Assert.False(_remote.NeedsDownload(id, version));
        }
        Assert.Single(log.Items, m => m.Contains("по частям")); // launcher-skin only: past 4 KB
        Assert.StartsWith("pro-dashboard: Модуль «Расширенная приборка» доступен только с лицензией PRO", Assert.Single(refused));
        Assert.False(Directory.Exists(Path.Combine(AppPaths.RemoteModulesDirectory, "pro-dashboard", "scripts")));
    }

    [Fact]
    public async Task ClearCache_OfOneModuleThenOfAll()
    {
        await _remote.DownloadAndExtractAsync(_pack, "media-player", Unit);
        await _remote.DownloadAndExtractAsync(_pack, "region", Unit);

        Assert.True(_remote.ClearModuleCache("media-player"));
        Assert.True(_remote.NeedsDownload("media-player", "1.2.0"));
        Assert.False(_remote.NeedsDownload("region", "1.0.3"));

        Assert.Equal(1, _remote.ClearAllCache());
        Assert.False(Directory.Exists(AppPaths.RemoteModulesDirectory));
        Assert.True(_remote.NeedsDownload("region", "1.0.3"));
    }
}

/// <summary>Keeps every report at once; Progress&lt;T&gt; would post them later.</summary>
public sealed class Sink<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}
