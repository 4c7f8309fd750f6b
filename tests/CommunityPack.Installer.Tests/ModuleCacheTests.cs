/*
 * Builds module folders in the remote-modules cache and checks two things: tiles come from each
 * folder's tile.xml, and a download is needed only when nothing is cached or the server offers a
 * newer version.
 */
using System.Text.Json;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

/// <summary>Module tiles and update detection from the local module cache, with no server.</summary>
public sealed class ModuleCacheTests : TestEnv
{
    /// <summary>
    /// Writes a minimal tile.xml with id, title, version, sortOrder 5 and any extra elements, and
    /// returns the folder so that a manifest entry can point to it.
    /// </summary>
    private static string CacheModule(string id, string version, string extraTileXml = "")
    {
        var dir = Path.Combine(AppPaths.RemoteModulesDirectory, id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "tile.xml"),
            $"<tile><id>{id}</id><title>Title {id}</title><version>{version}</version><sortOrder>5</sortOrder>{extraTileXml}</tile>");
        return dir;
    }

    [Fact]
    public void LoadTiles_BuildsTilesFromCachedModuleFolders()
    {
        CacheModule("zeta", "2.0.0", "<tier>pro</tier><fitsX50Plus>false</fitsX50Plus><requiresBackup>true</requiresBackup>");
        CacheModule("alpha", "1.0.0");

        var tiles = new ModuleRepository().LoadTiles(null, new PackInfo());

        Assert.Equal(2, tiles.Count);
        var zeta = Assert.Single(tiles, t => t.Id == "zeta");
        Assert.Equal(("Title zeta", "2.0.0", ModuleTier.Pro, true), (zeta.Title, zeta.Version, zeta.Tier, zeta.RequiresBackup));
        // zeta's tile has no fitsBinyueL, yet the module fits BinyueL, while fitsX50Plus false
        // excludes X50Plus, so an absent flag counts as fitting.
        Assert.True(VehiclePlatformHelper.ModuleFits(zeta, VehiclePlatform.BinyueL));
        Assert.False(VehiclePlatformHelper.ModuleFits(zeta, VehiclePlatform.X50Plus));
    }

    [Fact]
    public void NeedsDownload_WhenNotCachedOrTheServerVersionIsNewer()
    {
        var remote = new RemoteModuleService();
        Assert.True(remote.NeedsDownload("demo", "1.0.0"));

        var dir = CacheModule("demo", "1.2.0");
        var manifest = new Dictionary<string, RemoteModuleEntry>
        {
            ["demo"] = new() { Version = "1.2.0", Directory = dir, Tile = new RemoteModuleTileSnapshot { Id = "demo" } },
        };
        File.WriteAllText(AppPaths.RemoteModulesManifestPath, JsonSerializer.Serialize(manifest));

        Assert.Equal("1.2.0", remote.GetCachedVersion("demo"));
        // Versions compare numerically part by part: 1.10.0 is newer than the cached 1.2.0, while
        // an equal 1.2.0 or an older 1.1.9 needs no download.
        Assert.True(remote.NeedsDownload("demo", "1.10.0"));
        Assert.False(remote.NeedsDownload("demo", "1.2.0"));
        Assert.False(remote.NeedsDownload("demo", "1.1.9"));
    }
}
