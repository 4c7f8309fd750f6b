/*
 * Runs the installer's module jobs end to end against the shared pack server and a fresh head unit
 * for each test. Catalogue tiles come from the server, then the tests cover licence and update
 * checks, caching previews and packages, and installing: materialize, run option scripts, then
 * record and report. Uninstalling runs from the saved bundle. InstallAsync is the common install
 * path, and the uninstall test relies on the bundle, ledger entry, version and unit manifest it
 * leaves behind. xUnit builds a new instance per test, so the fields below start empty each time.
 */
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

/// <summary>
/// The module jobs of MainViewModel, joined as it joins the services, against the pack-server
/// stand-in and its store (media-player, launcher-skin for X50+ only, region, pro-dashboard) and,
/// where the unit is needed, the head-unit stand-in.
/// </summary>
[Collection(PackServer.Collection)]
public sealed class ModuleJobsTests : UnitEnv
{
    private readonly PackServer _server;
    /// <summary>
    /// The shipped pack settings with ServerUrl pointed at the shared server, so every client and
    /// service below talks to it.
    /// </summary>
    private readonly PackInfo _pack;
    /// <summary>
    /// The module cache lives on disk under AppPaths.RemoteModulesDirectory, which is why
    /// NeedsDownload and GetCachedVersion change after downloads and cache clears.
    /// </summary>
    private readonly RemoteModuleService _remote = new();
    /// <summary>
    /// Shared with _deviceModules, so a manifest written after SetInstalledVersion lists the new
    /// version.
    /// </summary>
    private readonly ModuleVersionService _versions = new();
    private readonly GcpcmdExecutor _executor;
    /// <summary>
    /// Maps a module id to the packages its scripts added; InstallAsync fills it from a
    /// before/after snapshot of the unit.
    /// </summary>
    private readonly DevicePackageLedger _ledger;
    private readonly DeviceModulesService _deviceModules;
    /// <summary>
    /// Collects executor output synchronously for the scripts run by install and uninstall.
    /// </summary>
    private readonly Sink<GcpcmdLog> _log = new();

    /// <summary>
    /// xUnit hands in the collection's shared server; the services that need Adb are built here
    /// because field initializers cannot read the inherited Adb field.
    /// </summary>
    public ModuleJobsTests(PackServer server)
    {
        _server = server;
        _pack = server.Pack();
        _executor = new GcpcmdExecutor(Adb);
        _ledger = new DevicePackageLedger(Adb);
        _deviceModules = new DeviceModulesService(Adb, _versions);
    }

    /// <summary>The tiles MainViewModel shows once the catalogue has come (FetchAndApplyCatalogAsync).</summary>
    private async Task<IReadOnlyList<ModuleTileModel>> TilesAsync()
    {
        // A new client per call. catalog! assumes the fetch returned a catalogue, and LoadTiles
        // turns its modules into tiles against _pack.
        using var client = new ServerApiClient(_pack);
        var catalog = await client.FetchCatalogAsync(Serial, new Dictionary<string, string>());
        return new ModuleRepository().LoadTiles(catalog!.Modules, _pack);
    }

    /// <summary>
    /// Refreshes the install licence with the serial, VIN and model read off the connected unit.
    /// The server holds no PRO licence for this serial, so the refusal must be cached and a PRO
    /// purchase required.
    /// </summary>
    [Fact]
    public async Task StartUpSync_RecordsTheRefusedLicence_AndShowsTheCatalogueTilesThatFitTheUnit()
    {
        // As OnConnectionStateChanged → SyncWithServerAsync, with what the connection read off the unit.
        using var connection = await ConnectAsync();
        var unit = connection.DeviceInfo!;
        var license = new LicenseService();
        var (pro, message) = await license.RefreshInstallLicenseAsync(_pack, unit.Serial, unit.Vin, unit.Model);

        Assert.False(pro);
        Assert.Contains(Serial, message);
        var cache = license.LoadInstallCache()!;
        Assert.Equal((false, "Лицензия PRO не найдена"), (cache.Pro, cache.Reason));
        Assert.True(license.RequiresProPurchase(_pack, unit.Serial, unit.Vin));

        var tiles = await TilesAsync();
        // Lists the ids of the tiles that fit a platform, comma-joined in tile order, so each
        // assertion checks both the filter and the order.
        string Shown(VehiclePlatform p) =>
            string.Join(",", tiles.Where(t => VehiclePlatformHelper.ModuleFits(t, p)).Select(t => t.Id));
        Assert.Equal("media-player,launcher-skin,region,pro-dashboard", Shown(VehiclePlatformHelper.DetectFromDeviceModel(unit.Model)));
        // On another platform launcher-skin drops out while the other three stay.
        Assert.Equal("media-player,region,pro-dashboard", Shown(VehiclePlatform.BinyueL));
        Assert.Equal(ModuleTier.Pro, tiles.Single(t => t.Id == "pro-dashboard").Tier);
    }

    [Fact]
    public async Task CheckForUpdates_ReportsThePackAndTheModulesNewerThanTheInstalledOnes()
    {
        // media-player is one minor version behind the store's 1.2.0, region is at the store's
        // 1.0.3, and launcher-skin and pro-dashboard are not installed.
        var versions = new ModuleVersionService();
        versions.SetInstalledVersion("media-player", "1.1.0");
        versions.SetInstalledVersion("region", "1.0.3");

        var check = await new UpdateService().CheckAsync(_pack, Serial, versions.GetAllInstalledVersions());

        Assert.Equal((true, "1.1.0"), (check!.Pack.UpdateAvailable, check.Pack.Current));
        // Only media-player is flagged: region already matches, and modules missing from the
        // installed list are not reported as updates.
        Assert.Equal(["media-player 1.1.0 → 1.2.0"],
            check.Modules.Where(m => m.UpdateAvailable).Select(m => $"{m.Id} {m.LocalVersion} → {m.LatestVersion}"));
    }

    [Fact]
    public async Task OpenModule_FetchesThePreview_ThenTheDetailGivesTitleOptionsAndMedia()
    {
        var tile = (await TilesAsync()).Single(t => t.Id == "launcher-skin");

        // Fetches only the preview for the tile's version, then builds the detail from the preview
        // folder rather than from a package.
        await _remote.EnsurePreviewAsync(_pack, tile, Serial, tile.Version);
        var detail = new ModuleRepository().LoadDetail(tile, _remote.ResolvePreviewDirectory(tile));

        Assert.Equal(("Оформление лаунчера", "multi"), (detail.Title, detail.Type));
        Assert.Equal(["icons", "wallpaper"], detail.Options.Select(o => o.Id));
        Assert.Equal("wallpaper.png", Path.GetFileName(Assert.Single(detail.Media).Path));
        Assert.True(_remote.NeedsDownload(tile.Id, tile.Version)); // a preview is not the package
    }

    /// <summary>
    /// Mirrors a bulk preload, where every tile still needing a download gets its preview and its
    /// package. launcher-skin exceeds the server's 4096-byte chunk size, so it arrives in parts,
    /// and the PRO module is refused with an HTTP error.
    /// </summary>
    [Fact]
    public async Task BulkPreload_CachesTheFreeModulesWholeOrInParts_AndTheServerRefusesPro()
    {
        var log = new Sink<string>();
        var refused = new List<string>();
        // As BulkPreloadAsync → PreloadModuleCoreAsync for every tile that needs a download.
        foreach (var tile in (await TilesAsync()).Where(t => _remote.NeedsDownload(t.Id, t.Version)))
        {
            // Each tile has its own try, so a refused module is recorded and the loop carries on
            // with the rest.
            try
            {
                await _remote.EnsurePreviewAsync(_pack, tile, Serial, tile.Version, log);
                await _remote.DownloadAndExtractAsync(_pack, tile.Id, Serial, null, log);
            }
            catch (HttpRequestException ex)
            {
                refused.Add($"{tile.Id}: {ex.Message}");
            }
        }

        // Each free module must end up cached at its store version, stored encrypted as
        // payload.gcpm.cache with a complete preview, and no longer need a download.
        foreach (var (id, version) in new[] { ("media-player", "1.2.0"), ("launcher-skin", "2.0.1"), ("region", "1.0.3") })
        {
            var dir = Path.Combine(AppPaths.RemoteModulesDirectory, id);
            Assert.Equal(version, _remote.GetCachedVersion(id));
            Assert.True(_remote.IsEncrypted(id) && File.Exists(Path.Combine(dir, "payload.gcpm.cache")));
            Assert.True(ModuleDetailParser.IsPreviewComplete(dir, "detail.xml"));
            Assert.False(_remote.NeedsDownload(id, version));
        }
        Assert.Single(log.Items, m => m.Contains("по частям")); // launcher-skin only: past 4 KB
        // Exactly one refusal, for the PRO module, with the server's message as the exception
        // text.
        Assert.StartsWith("pro-dashboard: Модуль «Расширенная приборка» доступен только с лицензией PRO", Assert.Single(refused));
        // A refusal must leave no extracted scripts behind in the cache.
        Assert.False(Directory.Exists(Path.Combine(AppPaths.RemoteModulesDirectory, "pro-dashboard", "scripts")));
    }

    [Fact]
    public async Task ClearCache_OfOneModuleThenOfAll()
    {
        await _remote.DownloadAndExtractAsync(_pack, "media-player", Serial);
        await _remote.DownloadAndExtractAsync(_pack, "region", Serial);

        // Clearing media-player alone makes it need a download again but leaves region cached.
        Assert.True(_remote.ClearModuleCache("media-player"));
        Assert.True(_remote.NeedsDownload("media-player", "1.2.0"));
        Assert.False(_remote.NeedsDownload("region", "1.0.3"));

        // Returns the number of modules removed: two were downloaded and one was already cleared,
        // which gives 1. The cache folder itself goes too.
        Assert.Equal(1, _remote.ClearAllCache());
        Assert.False(Directory.Exists(AppPaths.RemoteModulesDirectory));
        Assert.True(_remote.NeedsDownload("region", "1.0.3"));
    }

    /// <summary>
    /// ExecuteModuleWithDownloadAsync once the module is in the cache, with ExecuteScriptsAsync:
    /// materialize, run the chosen options' scripts, then bundle, ledger, version, unit manifest
    /// and install report. Returns the materialized folder.
    /// </summary>
    private async Task<string> InstallAsync(string id, Func<ModuleDetailModel, IEnumerable<ModuleOptionModel>> choose)
    {
        // Makes sure the package is cached, then materializes it. The lease is disposed when the
        // method returns, which removes the working folder, and the install test checks that it is
        // gone.
        await _remote.DownloadAndExtractAsync(_pack, id, Serial);
        using var lease = _remote.Materialize(id, Serial, _pack);
        var tile = lease.Tile;
        var options = choose(new ModuleRepository().LoadDetail(tile)).ToList();
        // Snapshots the unit's packages before any script runs; whatever is new after the scripts
        // is charged to this module in the ledger.
        var before = await _ledger.TrySnapshotAsync();
        foreach (var option in options)
        {
            // Variable names are case-insensitive. LOCALE and TIMEZONE are set only when the
            // option carries a locale or time zone, as the region option does.
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (option.LocaleTag is { } locale) variables["LOCALE"] = locale;
            if (option.TimezoneId is { } zone) variables["TIMEZONE"] = zone;
            await _executor.ExecuteFileAsync(option.ScriptPath, new GcpcmdContext
            {
                AdbPath = Adb.AdbPath,
                ModuleDirectory = tile.ModuleDirectory,
                BackupDirectory = AppPaths.DeviceBackupDirectory(Serial),
                DeviceId = Serial,
                PackVersion = _pack.PackVersion,
                Variables = variables,
            }, _log);
        }

        // Saves the uninstall bundle while the materialized folder still exists, since the
        // uninstall test later runs from it.
        ModuleRepository.TrySaveUninstallBundle(tile);
        // Records the packages present after the scripts but not before; both snapshots are
        // assumed to have succeeded.
        _ledger.Record(id, (await _ledger.TrySnapshotAsync())!.Except(before!));
        _versions.SetInstalledVersion(id, tile.Version);
        // Writes the unit's manifest only after the version is set, so it lists this module at
        // tile.Version.
        await _deviceModules.TryWriteManifestAsync(Serial, _pack.ServerUrl);
        using var client = new ServerApiClient(_pack);
        // Reports the install with the chosen option ids; the server records it, and Reports()
        // reads it back.
        await client.ReportInstallAsync(new InstallReportRequest
        {
            ModuleId = id, ModuleVersion = tile.Version, ModuleTier = "free", DeviceId = Serial,
            PackVersion = _pack.PackVersion, OptionIds = options.Select(o => o.Id).ToList(),
        });
        // This path no longer exists once the lease is disposed on return.
        return tile.ModuleDirectory;
    }

    /// <summary>
    /// Raw pm output, one "package:&lt;name&gt;" line per installed package.
    /// </summary>
    private async Task<string> PackagesAsync() => (await Adb.ShellAsync("pm list packages")).Output;

    [Fact]
    public async Task Install_RunsTheCachedModuleOnTheUnit_AndRecordsItEverywhere()
    {
        // Installs media-player with every option, then checks each record: unit packages, ledger,
        // the version read through a fresh service, the unit manifest and the server's report.
        var workDir = await InstallAsync("media-player", d => d.Options);

        Assert.False(Directory.Exists(workDir));
        Assert.Contains("package:org.gcp.player", await PackagesAsync());
        Assert.Equal(["org.gcp.player"], _ledger.Load()["media-player"]);
        Assert.Equal("1.2.0", new ModuleVersionService().GetInstalledVersion("media-player"));
        Assert.Equal("1.2.0", (await _deviceModules.TryReadManifestAsync())!["media-player"]);
        Assert.Contains(_server.Reports(), r => r.Contains("\"moduleId\":\"media-player\"") && r.Contains(Serial));
    }

    [Fact]
    public async Task Install_OfALocaleTzModule_HandsTheChosenLocaleAndTimeZoneToItsScript()
    {
        // As ModuleDetailDialog.BuildLocaleTzOption: one option on the detail script.
        await InstallAsync("region", d =>
            [new ModuleOptionModel { Id = "locale-tz", Name = "kk", ScriptPath = d.ScriptPath!, LocaleTag = "kk-KZ", TimezoneId = "Asia/Almaty" }]);

        // Trims the trailing newline of the shell output.
        Assert.Equal("kk-KZ", (await Adb.ShellAsync("getprop persist.sys.locale")).Output.Trim());
        Assert.Equal("Asia/Almaty", (await Adb.ShellAsync("getprop persist.sys.timezone")).Output.Trim());
    }

    [Fact]
    public async Task Uninstall_RunsTheScript_RestoresTheBackup_AndRewritesTheManifest()
    {
        // Backs up the launcher before the install, so a real uninstall has the original launcher
        // to reinstall.
        var backup = new BackupService(Adb);
        await backup.SupplementEntriesAsync(Serial, ["launcher"], new Sink<string>());
        await InstallAsync("launcher-skin", d => d.Options);
        Assert.Contains("package:org.gcp.iconpack", await PackagesAsync());
        Assert.True(File.Exists(Dev("/sdcard/Pictures/gcp-wallpaper.png")));

        // As ResolveModuleForUninstallAsync: the tile as shown, run from the bundle saved at install.
        var tile = new ModuleRepository().LoadTiles(null, _pack).Single(t => t.Id == "launcher-skin")
            with { ModuleDirectory = AppPaths.UninstallBundleDirectory("launcher-skin") };
        // The tile is loaded without a catalogue and pointed at the bundle saved at install,
        // because the materialized folder is gone by then. The service gets the same executor and
        // version and manifest services the install used.
        var uninstall = new ModuleUninstallService(Adb, _executor, backup, _versions, _deviceModules, new DeviceLicenseService(Adb));
        // A simulated run leaves the unit as it is: no backup reinstalled, its manifest unchanged.
        await uninstall.UninstallModuleAsync(tile, Serial, _pack.ServerUrl, _log, null, default, simulate: true);
        Assert.Contains("package:org.gcp.iconpack", await PackagesAsync());
        Assert.False(File.Exists(Dev("/data/app/com.headunit.launcher/base.apk")));
        Assert.Contains("launcher-skin", (await _deviceModules.TryReadManifestAsync())!.Keys);

        // The real run removes the script's package and wallpaper, reinstalls the backed-up
        // launcher, forgets the version and rewrites the manifest, which is now empty.
        await uninstall.UninstallModuleAsync(tile, Serial, _pack.ServerUrl, _log, null, default);

        Assert.DoesNotContain("org.gcp.iconpack", await PackagesAsync());
        Assert.False(File.Exists(Dev("/sdcard/Pictures/gcp-wallpaper.png")));
        Assert.True(File.Exists(Dev("/data/app/com.headunit.launcher/base.apk"))); // the backup, reinstalled
        Assert.Null(_versions.GetInstalledVersion("launcher-skin"));
        Assert.Empty((await _deviceModules.TryReadManifestAsync())!);
    }
}
