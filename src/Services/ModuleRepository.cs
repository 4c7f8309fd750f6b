/*
 * Builds the installer's list of module tiles and, per tile, its detail dialog model, by merging
 * several sources keyed by module id without regard to case. LoadTiles starts from encrypted
 * remote snapshots and cached module folders, overlays tile.xml metadata from local metadata
 * folders, then merges the server catalog over that, ending with a list sorted by SortOrder. Tiles
 * and details are read from XML files, where a missing element falls back to a fixed default. The
 * uninstall helpers search several folders for a tile's uninstall script, and can copy a module's
 * files into a per-module bundle folder so the uninstall can still run after the module folder is
 * gone.
 */
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

public sealed class ModuleRepository
{
    /// <summary>
    /// Source of the encrypted tile snapshots read in EnrichFromCache; each repository instance
    /// owns its own service.
    /// </summary>
    private readonly RemoteModuleService _remoteModules = new();

    /// <summary>
    /// Sources are layered in a fixed order, so a later step overrides an earlier one for the same
    /// id. Example: a module found in the cache with SortOrder 100 whose catalog entry says 5 ends
    /// up sorted at 5. With an empty or null catalog, only cached tiles are returned unless
    /// DevSkipServerChecks also lets local-only metadata tiles through. A malformed tile.xml in any
    /// scanned folder throws out of this method.
    /// </summary>
    public IReadOnlyList<ModuleTileModel> LoadTiles(IReadOnlyList<CatalogModuleInfo>? serverCatalog, PackInfo pack)
    {
        var byId = new Dictionary<string, ModuleTileModel>(StringComparer.OrdinalIgnoreCase);

        // Only overlays onto tiles already cached; tiles that exist only in local metadata are not
        // added here.
        EnrichFromCache(byId, pack);
        ApplyLocalTileMetadata(byId, replaceMissing: false);

        if (serverCatalog is { Count: > 0 })
        {
            foreach (var entry in serverCatalog)
            {
                if (byId.TryGetValue(entry.Id, out var cached))
                {
                    // The cached tile keeps its install-related fields, and the catalog supplies
                    // text, order, color, tier and version.
                    byId[entry.Id] = MergeCatalogTile(cached, entry);
                    continue;
                }

                byId[entry.Id] = CatalogToTile(entry);
            }

            // Applied again so that tiles just created from the catalog also pick up local flags,
            // backup entries and uninstall script paths.
            ApplyLocalTileMetadata(byId, replaceMissing: false);
        }
        else if (pack.DevSkipServerChecks)
        {
            // Without a catalog, this dev-only path adds tiles found only in local metadata
            // folders so they still show up.
            ApplyLocalTileMetadata(byId, replaceMissing: true);
        }

        return byId.Values.OrderBy(t => t.SortOrder).ToList();
    }

    /// <summary>
    /// Snapshot repair runs before the snapshots are read. Folder scans run last with
    /// replaceExisting on, so a tile.xml on disk wins over an encrypted snapshot with the same id.
    /// </summary>
    private void EnrichFromCache(Dictionary<string, ModuleTileModel> byId, PackInfo pack)
    {
        _remoteModules.RepairIncompleteTileSnapshots(pack);

        foreach (var tile in _remoteModules.GetEncryptedTiles())
        {
            byId[tile.Id] = tile;
        }

        foreach (var root in AppPaths.GetModuleCachePaths())
        {
            // Each cache root is wrapped in a one-element collection to reuse the multi-root
            // scanner.
            ScanModuleDirectories(byId, [root]);
        }
    }

    /// <summary>
    /// Each immediate subfolder holding a tile.xml counts as one module. For a tile already in the
    /// map, the disk values always replace the compatibility flags, uninstall path, backup and
    /// reboot flags. Because ParseTile supplies defaults, a tile.xml lacking fitsBinyueL still sets
    /// that flag to true. Backup entries are replaced only when the disk lists at least one, and
    /// English texts only fill blanks.
    /// </summary>
    private static void ApplyLocalTileMetadata(Dictionary<string, ModuleTileModel> byId, bool replaceMissing)
    {
        foreach (var metadataRoot in AppPaths.GetLocalModuleMetadataPaths())
        {
            // The path provider may yield null or folders that don't exist; both are skipped.
            if (metadataRoot is null || !Directory.Exists(metadataRoot))
            {
                continue;
            }

            foreach (var moduleDir in Directory.GetDirectories(metadataRoot))
            {
                var tilePath = Path.Combine(moduleDir, "tile.xml");
                if (!File.Exists(tilePath))
                {
                    continue;
                }

                var fromDisk = ParseTile(tilePath, moduleDir);

                if (byId.TryGetValue(fromDisk.Id, out var cached))
                {
                    byId[fromDisk.Id] = cached with
                    {
                        FitsBinyueL = fromDisk.FitsBinyueL,
                        FitsX50Plus = fromDisk.FitsX50Plus,
                        UninstallScriptPath = fromDisk.UninstallScriptPath,
                        RequiresBackup = fromDisk.RequiresBackup,
                        RequiresReboot = fromDisk.RequiresReboot,
                        BackupEntryIds = fromDisk.BackupEntryIds.Count > 0
                            ? fromDisk.BackupEntryIds
                            : cached.BackupEntryIds,
                        TitleEn = string.IsNullOrWhiteSpace(cached.TitleEn) ? fromDisk.TitleEn : cached.TitleEn,
                        SummaryEn = string.IsNullOrWhiteSpace(cached.SummaryEn) ? fromDisk.SummaryEn : cached.SummaryEn,
                        ButtonLabelEn = string.IsNullOrWhiteSpace(cached.ButtonLabelEn) ? fromDisk.ButtonLabelEn : cached.ButtonLabelEn,
                    };

                    continue;
                }

                // With replaceMissing false, ids unknown to the map are ignored here.
                if (replaceMissing)
                {
                    byId[fromDisk.Id] = fromDisk;
                }
            }
        }
    }

    /// <summary>
    /// Only direct subfolders of each root are checked, not deeper levels. With replaceExisting
    /// false, the first tile seen for an id is kept.
    /// </summary>
    private static void ScanModuleDirectories(
        Dictionary<string, ModuleTileModel> byId,
        IEnumerable<string> moduleRoots,
        bool replaceExisting = true)
    {
        foreach (var root in moduleRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var moduleDir in Directory.GetDirectories(root))
            {
                var tilePath = Path.Combine(moduleDir, "tile.xml");
                if (!File.Exists(tilePath))
                {
                    continue;
                }

                var tile = ParseTile(tilePath, moduleDir);
                if (replaceExisting || !byId.ContainsKey(tile.Id))
                {
                    byId[tile.Id] = tile;
                }
            }
        }
    }

    /// <summary>
    /// Used for catalog entries that have no cached or local tile yet. The module folder is a
    /// not-yet-downloaded path under the remote modules directory, and the tile assumes it needs a
    /// connection and no backup or reboot. Blank button labels fall back to the localized install
    /// text for each language.
    /// </summary>
    private static ModuleTileModel CatalogToTile(CatalogModuleInfo entry)
    {
        var moduleDir = Path.Combine(AppPaths.RemoteModulesDirectory, entry.Id);
        var buttonLabelRu = string.IsNullOrWhiteSpace(entry.ButtonLabel)
            ? Localization.Loc.For(Localization.AppLanguage.Ru, "Tile.Install")
            : entry.ButtonLabel;
        var buttonLabelEn = string.IsNullOrWhiteSpace(entry.ButtonLabelEn)
            ? Localization.Loc.For(Localization.AppLanguage.En, "Tile.Install")
            : entry.ButtonLabelEn;

        return new ModuleTileModel
        {
            Id = entry.Id,
            Title = entry.Title,
            Summary = entry.Summary,
            TitleEn = entry.TitleEn,
            SummaryEn = entry.SummaryEn,
            SortOrder = entry.SortOrder,
            TileColor = string.IsNullOrWhiteSpace(entry.TileColor) ? "#2E7FD0" : entry.TileColor,
            ButtonLabel = buttonLabelRu,
            ButtonLabelEn = buttonLabelEn,
            ModuleDirectory = moduleDir,
            DetailPath = "detail.xml",
            RequiresBackup = false,
            RequiresConnection = true,
            RequiresReboot = false,
            Tier = TierFromCatalog(entry),
            Version = entry.Version,
            FitsBinyueL = entry.FitsBinyueL,
            FitsX50Plus = entry.FitsX50Plus,
        };
    }

    /// <summary>
    /// Catalog text, color and version win only when non-blank, and SortOrder wins only when
    /// positive. For example, catalog 0 over an existing 100 keeps 100. The English button label
    /// reverses that precedence: the existing label wins, then the catalog's, then the localized
    /// install text. Tier always comes from the catalog, so a null tier there turns the tile Free.
    /// Folder, detail path, requirement flags, backup entries and uninstall path are always kept
    /// from the existing tile.
    /// </summary>
    private static ModuleTileModel MergeCatalogTile(ModuleTileModel existing, CatalogModuleInfo entry)
    {
        return new ModuleTileModel
        {
            Id = existing.Id,
            Title = string.IsNullOrWhiteSpace(entry.Title) ? existing.Title : entry.Title,
            Summary = string.IsNullOrWhiteSpace(entry.Summary) ? existing.Summary : entry.Summary,
            TitleEn = string.IsNullOrWhiteSpace(entry.TitleEn) ? existing.TitleEn : entry.TitleEn,
            SummaryEn = string.IsNullOrWhiteSpace(entry.SummaryEn) ? existing.SummaryEn : entry.SummaryEn,
            ButtonLabelEn = string.IsNullOrWhiteSpace(existing.ButtonLabelEn)
                ? (string.IsNullOrWhiteSpace(entry.ButtonLabelEn)
                    ? Localization.Loc.For(Localization.AppLanguage.En, "Tile.Install")
                    : entry.ButtonLabelEn)
                : existing.ButtonLabelEn,
            SortOrder = entry.SortOrder > 0 ? entry.SortOrder : existing.SortOrder,
            TileColor = string.IsNullOrWhiteSpace(entry.TileColor) ? existing.TileColor : entry.TileColor,
            ButtonLabel = existing.ButtonLabel,
            ModuleDirectory = existing.ModuleDirectory,
            DetailPath = existing.DetailPath,
            RequiresBackup = existing.RequiresBackup,
            RequiresConnection = existing.RequiresConnection,
            RequiresReboot = existing.RequiresReboot,
            Tier = TierFromCatalog(entry),
            Version = string.IsNullOrWhiteSpace(entry.Version) ? existing.Version : entry.Version,
            BackupEntryIds = existing.BackupEntryIds,
            FitsBinyueL = existing.FitsBinyueL,
            FitsX50Plus = existing.FitsX50Plus,
            UninstallScriptPath = existing.UninstallScriptPath,
        };
    }

    /// <summary>
    /// Used when no detail file is available. It returns a single-choice model with one "install"
    /// option whose script path is empty, labeled with the tile's button labels.
    /// </summary>
    public ModuleDetailModel CreateStubDetail(ModuleTileModel tile, bool needsDownload)
    {
        var description = BuildStubDescription(tile.Summary, needsDownload, Localization.AppLanguage.Ru);
        var descriptionEn = BuildStubDescription(tile.SummaryEn, needsDownload, Localization.AppLanguage.En);

        return new ModuleDetailModel
        {
            Title = tile.Title,
            TitleEn = tile.TitleEn,
            Description = description,
            DescriptionEn = descriptionEn,
            Type = "single",
            Options = new List<ModuleOptionModel>
            {
                new()
                {
                    Id = "install",
                    Name = tile.ButtonLabel,
                    NameEn = tile.ButtonLabelEn,
                    Description = Localization.Loc.For(
                        Localization.AppLanguage.Ru,
                        needsDownload ? "Module.DownloadAndInstall" : "Module.Install"),
                    DescriptionEn = Localization.Loc.For(
                        Localization.AppLanguage.En,
                        needsDownload ? "Module.DownloadAndInstall" : "Module.Install"),
                    ScriptPath = string.Empty,
                },
            },
        };
    }

    /// <summary>
    /// Example: summary "Foo" with needsDownload gives "Foo", a blank line, then the localized
    /// will-be-downloaded note. A blank summary gives the note alone. Without needsDownload the
    /// summary is returned unchanged, with null turned into "".
    /// </summary>
    private static string BuildStubDescription(string? summary, bool needsDownload, Localization.AppLanguage language)
    {
        var baseText = summary ?? "";
        if (!needsDownload)
        {
            return baseText;
        }

        var note = Localization.Loc.For(language, "Module.WillBeDownloaded");
        if (string.IsNullOrWhiteSpace(baseText))
        {
            return note;
        }

        return baseText + "\n\n" + note;
    }

    public bool HasDetailFile(ModuleTileModel tile)
    {
        return HasDetailFileForDirectory(tile.ModuleDirectory, tile.DetailPath);
    }

    /// <summary>
    /// Resolution of a relative or absolute detailPath is delegated to ModuleDetailParser, the same
    /// resolver LoadDetail uses, so both agree on which file they check.
    /// </summary>
    public bool HasDetailFileForDirectory(string moduleDirectory, string detailPath)
    {
        var path = ModuleDetailParser.ResolveDetailPath(moduleDirectory, detailPath);
        return File.Exists(path);
    }

    /// <summary>
    /// The override folder replaces the tile's folder both for finding the detail file and as the
    /// base for relative media and script paths, while tile.DetailPath is still used. A missing
    /// file throws FileNotFoundException, and XML without a root element throws
    /// InvalidOperationException.
    /// </summary>
    public ModuleDetailModel LoadDetail(ModuleTileModel tile, string? moduleDirectoryOverride = null)
    {
        var moduleDirectory = moduleDirectoryOverride ?? tile.ModuleDirectory;
        var detailPath = ModuleDetailParser.ResolveDetailPath(moduleDirectory, tile.DetailPath);
        if (!File.Exists(detailPath))
        {
            throw new FileNotFoundException("detail.xml не найден", detailPath);
        }

        var doc = XDocument.Load(detailPath);
        var root = doc.Root ?? throw new InvalidOperationException("Пустой detail.xml");

        // Media entries whose files don't exist are dropped here, so Images, Videos and Media list
        // only files present on disk.
        var images = CollectExistingMedia(root, moduleDirectory, "images", "image");
        var videos = CollectExistingMedia(root, moduleDirectory, "videos", "video");
        var media = BuildMediaItems(images, videos);

        var options = root.Element("options")?
            .Elements("option")
            .Select(e => new ModuleOptionModel
            {
                Id = (string?)e.Attribute("id") ?? Guid.NewGuid().ToString("N"),
                Name = e.Element("name")?.Value.Trim() ?? "",
                NameEn = e.Element("nameEn")?.Value.Trim() ?? "",
                Description = e.Element("description")?.Value.Trim() ?? "",
                DescriptionEn = e.Element("descriptionEn")?.Value.Trim() ?? "",
                ScriptPath = e.Element("script")?.Value.Trim() is { Length: > 0 } script
                    ? Path.Combine(moduleDirectory, script)
                    : "",
                IsDefault = (bool?)e.Attribute("default") == true,
                RunLast = (bool?)e.Attribute("runLast") == true,
                RequiresReboot = bool.TryParse(e.Element("requiresReboot")?.Value, out var oReboot) && oReboot,
                ExclusiveGroup = ((string?)e.Attribute("exclusiveGroup"))?.Trim() is { Length: > 0 } group ? group : null,
            })
            .ToList() ?? new List<ModuleOptionModel>();

        // Fallbacks apply only when an element is absent. A present but empty title element gives
        // "" rather than the tile's title.
        return new ModuleDetailModel
        {
            Title = root.Element("title")?.Value.Trim() ?? tile.Title,
            TitleEn = root.Element("titleEn")?.Value.Trim() ?? tile.TitleEn,
            Description = root.Element("description")?.Value.Trim() ?? "",
            DescriptionEn = root.Element("descriptionEn")?.Value.Trim() ?? "",
            DialogColor = root.Element("dialogColor")?.Value.Trim() ?? "#143038",
            Type = root.Element("type")?.Value.Trim() ?? "single",
            ScriptPath = root.Element("script")?.Value.Trim() is { Length: > 0 } s
                ? Path.Combine(moduleDirectory, s)
                : null,
            Images = images,
            Videos = videos,
            Media = media,
            Options = options,
            Locales = ParseLocales(root),
            Timezones = ParseTimezones(root),
        };
    }

    /// <summary>
    /// The id defaults to the trimmed element text, and an id attribute is used as written, without
    /// trimming. A missing locales section gives an empty list.
    /// </summary>
    private static IReadOnlyList<LocaleChoice> ParseLocales(XElement root)
    {
        var node = root.Element("locales");
        if (node is null)
        {
            return new List<LocaleChoice>();
        }

        return node.Elements("locale")
            .Select(e => new LocaleChoice
            {
                Id = (string?)e.Attribute("id") ?? e.Value.Trim(),
                Label = e.Value.Trim(),
                IsDefault = (bool?)e.Attribute("default") == true,
            })
            .ToList();
    }

    /// <summary>
    /// Same rules as ParseLocales: text as label, id attribute or the text as id, and a default
    /// attribute.
    /// </summary>
    private static IReadOnlyList<TimezoneChoice> ParseTimezones(XElement root)
    {
        var node = root.Element("timezones");
        if (node is null)
        {
            return new List<TimezoneChoice>();
        }

        return node.Elements("timezone")
            .Select(e => new TimezoneChoice
            {
                Id = (string?)e.Attribute("id") ?? e.Value.Trim(),
                Label = e.Value.Trim(),
                IsDefault = (bool?)e.Attribute("default") == true,
            })
            .ToList();
    }

    /// <summary>
    /// A missing element and an unparseable value both return defaultValue.
    /// </summary>
    private static bool ParseTileBool(XElement? element, bool defaultValue = true)
    {
        if (element is null)
        {
            return defaultValue;
        }

        return bool.TryParse(element.Value, out var value) ? value : defaultValue;
    }

    /// <summary>
    /// Parses one tile.xml. Defaults for missing elements: id is the folder name, SortOrder 100, a
    /// fixed blue color, a fixed Russian button label, version "1.0.0" (also when blank) and detail
    /// file "detail.xml". RequiresConnection is true unless the element parses as false, while
    /// requiresBackup and requiresReboot are true only when they parse as true. UninstallScriptPath
    /// stays null when its element is absent.
    /// </summary>
    private static ModuleTileModel ParseTile(string tilePath, string moduleDir)
    {
        var doc = XDocument.Load(tilePath);
        var root = doc.Root ?? throw new InvalidOperationException("Пустой tile.xml");

        var modulePath = root.Element("modulePath")?.Value.Trim() ?? "detail.xml";

        return new ModuleTileModel
        {
            Id = root.Element("id")?.Value.Trim() ?? Path.GetFileName(moduleDir),
            Title = root.Element("title")?.Value.Trim() ?? "",
            Summary = root.Element("summary")?.Value.Trim() ?? "",
            TitleEn = root.Element("titleEn")?.Value.Trim() ?? "",
            SummaryEn = root.Element("summaryEn")?.Value.Trim() ?? "",
            SortOrder = int.TryParse(root.Element("sortOrder")?.Value, out var o) ? o : 100,
            TileColor = root.Element("tileColor")?.Value.Trim() ?? "#2E7FD0",
            ButtonLabel = root.Element("buttonLabel")?.Value.Trim() ?? "Установка",
            ButtonLabelEn = root.Element("buttonLabelEn")?.Value.Trim() ?? "",
            ModuleDirectory = moduleDir,
            DetailPath = modulePath,
            RequiresBackup = bool.TryParse(root.Element("requiresBackup")?.Value, out var b) && b,
            RequiresConnection = !bool.TryParse(root.Element("requiresConnection")?.Value, out var c) || c,
            RequiresReboot = bool.TryParse(root.Element("requiresReboot")?.Value, out var r) && r,
            Tier = ParseTier(root.Element("tier")?.Value),
            Version = root.Element("version")?.Value.Trim() is { Length: > 0 } v ? v : "1.0.0",
            BackupEntryIds = root.Element("backupEntries")?.Elements("entry")
                .Select(e => e.Value.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToList()
                ?? new List<string>(),
            FitsBinyueL = ParseTileBool(root.Element("fitsBinyueL"), defaultValue: true),
            FitsX50Plus = ParseTileBool(root.Element("fitsX50Plus"), defaultValue: true),
            UninstallScriptPath = root.Element("uninstallScript")?.Value.Trim(),
        };
    }

    /// <summary>
    /// Returns the first existing script file across the search folders in their yielded order, or
    /// null when no folder has it or the tile declares no uninstall script.
    /// </summary>
    public static string? ResolveUninstallScriptPath(ModuleTileModel tile)
    {
        foreach (var moduleDir in GetUninstallSearchDirectories(tile))
        {
            var resolved = ResolveUninstallScriptInDirectory(moduleDir, tile.UninstallScriptPath);
            if (resolved is not null)
            {
                return resolved;
            }
        }

        return null;
    }

    /// <summary>
    /// A script found on disk is enough. Otherwise the tile must both declare an uninstall script
    /// and have serverEnabled set.
    /// </summary>
    public static bool HasUninstallCapability(ModuleTileModel tile, bool serverEnabled = false)
    {
        if (ResolveUninstallScriptPath(tile) is not null)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(tile.UninstallScriptPath) && serverEnabled;
    }

    /// <summary>
    /// The search order is the tile's own folder, then the source modules folder if one is
    /// configured, then the installed modules folder, then the uninstall bundle. The later three
    /// are skipped when their path string equals the tile's folder, ignoring case.
    /// </summary>
    private static IEnumerable<string> GetUninstallSearchDirectories(ModuleTileModel tile)
    {
        if (!string.IsNullOrWhiteSpace(tile.ModuleDirectory))
        {
            yield return tile.ModuleDirectory;
        }

        var repoModules = AppPaths.SourceModulesDirectory;
        if (repoModules is not null)
        {
            var sourceDir = Path.Combine(repoModules, tile.Id);
            if (!sourceDir.Equals(tile.ModuleDirectory, StringComparison.OrdinalIgnoreCase))
            {
                yield return sourceDir;
            }
        }

        var installedDir = Path.Combine(AppPaths.ModulesDirectory, tile.Id);
        if (!installedDir.Equals(tile.ModuleDirectory, StringComparison.OrdinalIgnoreCase))
        {
            yield return installedDir;
        }

        var bundleDir = AppPaths.UninstallBundleDirectory(tile.Id);
        if (!bundleDir.Equals(tile.ModuleDirectory, StringComparison.OrdinalIgnoreCase))
        {
            yield return bundleDir;
        }
    }

    /// <summary>
    /// Rebuilds the bundle from scratch each time, so files from an earlier bundle don't linger. It
    /// copies tile.xml, detail.xml, the scripts tree, and each file the uninstall script references
    /// through a "local" value. Every exception is swallowed, so a failure can leave a partial or
    /// empty bundle behind.
    /// </summary>
    public static void TrySaveUninstallBundle(ModuleTileModel tile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(tile.UninstallScriptPath) ||
                string.IsNullOrWhiteSpace(tile.ModuleDirectory) ||
                !Directory.Exists(tile.ModuleDirectory))
            {
                return;
            }

            var bundleDir = AppPaths.UninstallBundleDirectory(tile.Id);
            var source = tile.ModuleDirectory;
            // Compares full paths: when the module already lives in its bundle folder, the delete
            // below would remove the source itself.
            if (Path.GetFullPath(source).Equals(Path.GetFullPath(bundleDir), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (Directory.Exists(bundleDir))
            {
                Directory.Delete(bundleDir, recursive: true);
            }

            Directory.CreateDirectory(bundleDir);

            foreach (var fileName in new[] { "tile.xml", "detail.xml" })
            {
                var src = Path.Combine(source, fileName);
                if (File.Exists(src))
                {
                    File.Copy(src, Path.Combine(bundleDir, fileName), overwrite: true);
                }
            }

            var scriptsSrc = Path.Combine(source, "scripts");
            var scriptsDst = Path.Combine(bundleDir, "scripts");
            CopyDirectoryRecursive(scriptsSrc, scriptsDst);

            foreach (var relative in CollectScriptLocalReferences(source, tile.UninstallScriptPath))
            {
                var srcFile = Path.Combine(source, relative.Replace('/', Path.DirectorySeparatorChar));
                var dstFile = Path.Combine(bundleDir, relative.Replace('/', Path.DirectorySeparatorChar));
                // Referenced paths may contain ".." segments. Both ends must stay inside their
                // base folders, or the file is skipped.
                if (!IsInsideDirectory(source, srcFile) || !IsInsideDirectory(bundleDir, dstFile))
                {
                    continue;
                }

                // Files over 16 MiB (16,777,216 bytes) are skipped, as are missing ones.
                if (!File.Exists(srcFile) || new FileInfo(srcFile).Length > 16L * 1024 * 1024)
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dstFile)!);
                File.Copy(srcFile, dstFile, overwrite: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The trailing separator stops a sibling such as "mods2" from matching the base "mods". The
    /// base folder itself doesn't count as inside.
    /// </summary>
    private static bool IsInsideDirectory(string baseDir, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing source is a no-op. Existing target files are overwritten, and nothing already in
    /// the target is removed.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string targetDir)
    {
        if (!Directory.Exists(sourceDir))
        {
            return;
        }

        Directory.CreateDirectory(targetDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            CopyDirectoryRecursive(subDir, Path.Combine(targetDir, Path.GetFileName(subDir)));
        }
    }

    /// <summary>
    /// Reads the uninstall script as one JSON value per line. Blank lines, lines that aren't valid
    /// JSON, non-objects and objects without a string "local" property are skipped. Example:
    /// {"local":"files/a.bin"} yields "files/a.bin". The file is read lazily as the caller
    /// enumerates, so read errors surface there.
    /// </summary>
    private static IEnumerable<string> CollectScriptLocalReferences(string moduleDir, string uninstallScriptPath)
    {
        var scriptPath = Path.Combine(moduleDir, uninstallScriptPath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(scriptPath))
        {
            yield break;
        }

        foreach (var line in File.ReadLines(scriptPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonDocument? doc;
            try
            {
                doc = JsonDocument.Parse(line);
            }
            catch (JsonException)
            {
                continue;
            }

            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                    !doc.RootElement.TryGetProperty("local", out var localElement) ||
                    localElement.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var local = localElement.GetString();
                if (!string.IsNullOrEmpty(local))
                {
                    yield return local!;
                }
            }
        }
    }

    /// <summary>
    /// Forward slashes in the stored path are turned into the platform separator, so
    /// "scripts/undo.json" also works on Windows.
    /// </summary>
    private static string? ResolveUninstallScriptInDirectory(string moduleDir, string? uninstallScriptPath)
    {
        if (!Directory.Exists(moduleDir))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(uninstallScriptPath))
        {
            return null;
        }

        var scriptPath = Path.Combine(moduleDir, uninstallScriptPath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(scriptPath) ? scriptPath : null;
    }

    /// <summary>
    /// Only "pro", in any case, maps to Pro. Null, empty and any other value map to Free.
    /// </summary>
    private static ModuleTier ParseTier(string? tier)
    {
        return tier?.Equals("pro", StringComparison.OrdinalIgnoreCase) == true
            ? ModuleTier.Pro
            : ModuleTier.Free;
    }

    private static ModuleTier TierFromCatalog(CatalogModuleInfo entry)
    {
        return ParseTier(entry.Tier);
    }

    /// <summary>
    /// Relative paths are joined to the module folder in document order, and entries whose files
    /// don't exist are silently dropped.
    /// </summary>
    private static List<string> CollectExistingMedia(
        XElement root,
        string moduleDirectory,
        string sectionName,
        string tagName)
    {
        var section = root.Element(sectionName);
        if (section is null)
        {
            return new List<string>();
        }

        return section.Elements(tagName)
            .Select(e => Path.Combine(moduleDirectory, e.Value.Trim().Replace('/', Path.DirectorySeparatorChar)))
            .Where(File.Exists)
            .ToList();
    }

    /// <summary>
    /// Images come first, then videos, each group in its original order.
    /// </summary>
    private static IReadOnlyList<ModuleDetailMediaItem> BuildMediaItems(
        IReadOnlyList<string> images,
        IReadOnlyList<string> videos)
    {
        var items = new List<ModuleDetailMediaItem>(images.Count + videos.Count);
        foreach (var path in images)
        {
            items.Add(new ModuleDetailMediaItem { Path = path, Kind = ModuleDetailMediaKind.Image });
        }

        foreach (var path in videos)
        {
            items.Add(new ModuleDetailMediaItem { Path = path, Kind = ModuleDetailMediaKind.Video });
        }

        return items;
    }
}
