/*
 * Keeps a local cache of server-delivered modules, recorded in a JSON manifest keyed
 * case-insensitively by module id. Each manifest entry holds the module's version, directory,
 * encrypted payload path, key identity and tile snapshot. DownloadAndExtractAsync fetches and
 * hash-checks a package, decrypts the server envelope, re-encrypts the zip under a locally derived
 * key, extracts only the preview files beside it, and then records the manifest entry. Preview,
 * snapshot repair and Materialize later decrypt that payload by trying candidate key identities in
 * turn. Methods that consult the manifest reload it from disk on every call, so the instance keeps
 * no state between calls.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Helpers;

namespace CommunityPack.Installer.Services;

public sealed class RemoteModuleService
{
    /// <summary>
    /// Shared by manifest and preview-meta reading and writing, so both files use default property
    /// names and indented output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// File name of the encrypted payload inside each module cache directory;
    /// RemoveLegacyPlainCache deletes everything there except this entry.
    /// </summary>
    private const string PayloadFileName = "payload.gcpm.cache";
    /// <summary>
    /// Sidecar that records which module version the extracted preview files belong to;
    /// IsPreviewReady compares against it.
    /// </summary>
    private const string PreviewMetaFileName = "preview.meta.json";

    /// <summary>
    /// Reads the version from the manifest only, without checking that any cache files still exist;
    /// returns null when the id has no entry.
    /// </summary>
    public string? GetCachedVersion(string moduleId)
    {
        var manifest = LoadManifest();
        return manifest.TryGetValue(moduleId, out var entry) ? entry.Version : null;
    }

    /// <summary>
    /// Decides in order: a manifest entry settles the answer by itself, then plain preview files in
    /// the default cache folder, then dev module folders. With an entry, an encrypted module counts
    /// only if its payload file exists, and a plain one only if tile.xml or detail.xml is present.
    /// For example, an encrypted entry whose payload was deleted returns false even when tile.xml
    /// is still on disk, because the later fallbacks are not reached.
    /// </summary>
    public bool IsModuleCached(string moduleId, PackInfo? pack = null)
    {
        var manifest = LoadManifest();
        if (manifest.TryGetValue(moduleId, out var entry))
        {
            if (entry.IsEncrypted)
                return !string.IsNullOrWhiteSpace(entry.PayloadPath) && File.Exists(entry.PayloadPath);
            // A null Directory in the entry means the default folder named after the module id.
            var entryDir = entry.Directory ?? Path.Combine(AppPaths.RemoteModulesDirectory, moduleId);
            return File.Exists(Path.Combine(entryDir, "tile.xml")) ||
                   File.Exists(Path.Combine(entryDir, "detail.xml"));
        }

        // Reached only when the manifest has no entry for this id.
        var cacheDir = Path.Combine(AppPaths.RemoteModulesDirectory, moduleId);
        if (File.Exists(Path.Combine(cacheDir, "tile.xml")) || File.Exists(Path.Combine(cacheDir, "detail.xml")))
            return true;

        // Разработка без сервера: превью из локального репозитория сборки.
        if (pack?.DevSkipServerChecks == true)
        {
            // Only tile.xml is checked here, and the first dev folder that has it wins; a null
            // pack skips this whole block.
            foreach (var devModules in AppPaths.GetLocalDevModulePaths())
            {
                if (File.Exists(Path.Combine(devModules, moduleId, "tile.xml")))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Готовит описание/медиа для плитки: сначала из зашифрованного кэша модуля,
    /// иначе загружает превью с сервера.
    /// </summary>
    public async Task EnsurePreviewAsync(
        PackInfo pack,
        ModuleTileModel tile,
        string deviceId,
        string? expectedVersion = null,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        var moduleId = tile.Id;
        var detailPath = tile.DetailPath;
        var cacheDir = tile.ModuleDirectory;

        // The version checked is the caller's expected version, or the tile's own version when
        // none is given.
        if (IsPreviewReady(cacheDir, detailPath, expectedVersion ?? tile.Version))
            return;

        // Decrypting the local payload avoids the network. Readiness is checked again because
        // extraction silently skips missing archive entries and can still leave the preview
        // incomplete.
        if (TryExtractPreviewFromPayload(moduleId, deviceId, pack, cacheDir, detailPath) &&
            IsPreviewReady(cacheDir, detailPath, expectedVersion ?? tile.Version))
            return;

        // только локальная разработка без сервера
        if (pack.DevSkipServerChecks)
        {
            // A complete preview in a dev folder ends the method without copying anything into
            // cacheDir.
            foreach (var devModules in AppPaths.GetLocalDevModulePaths())
            {
                var localDir = Path.Combine(devModules, moduleId);
                if (ModuleDetailParser.IsPreviewComplete(localDir, detailPath))
                    return;
            }
        }

        // With the server disabled the method returns quietly, and the preview may stay
        // incomplete.
        if (!pack.IsServerEnabled)
            return;

        // Unlike the local steps above, download, hash and extraction failures propagate to the
        // caller as exceptions.
        await DownloadPreviewAsync(pack, moduleId, deviceId, cacheDir,
            expectedVersion ?? tile.Version, log, ct);
    }

    /// <summary>
    /// Reports false only when the preview files are incomplete or the recorded version differs,
    /// compared case-insensitively. A missing meta file, an unreadable meta file, or a blank
    /// expected version all count as ready. For example, meta "1.2.0" against expected "1.3.0"
    /// gives false, so EnsurePreviewAsync re-extracts or re-downloads.
    /// </summary>
    private static bool IsPreviewReady(string moduleDirectory, string detailPath, string expectedVersion)
    {
        if (!ModuleDetailParser.IsPreviewComplete(moduleDirectory, detailPath))
            return false;
        if (string.IsNullOrWhiteSpace(expectedVersion))
            return true;
        var metaPath = Path.Combine(moduleDirectory, PreviewMetaFileName);
        if (!File.Exists(metaPath))
            return true;
        try
        {
            var meta = JsonSerializer.Deserialize<PreviewMeta>(File.ReadAllText(metaPath), JsonOptions);
            return meta?.Version == null ||
                string.Equals(meta.Version, expectedVersion, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Works only for encrypted entries that have an existing payload and a tile snapshot. The
    /// snapshot's tier selects the key derivation. Any failure, such as a wrong key, a corrupt zip
    /// or an IO error, yields false, so the caller falls through to the dev folders or the server.
    /// The preview meta is stamped with the manifest version.
    /// </summary>
    private bool TryExtractPreviewFromPayload(
        string moduleId,
        string deviceId,
        PackInfo pack,
        string cacheDir,
        string detailPath)
    {
        var manifest = LoadManifest();
        if (!manifest.TryGetValue(moduleId, out var entry) || !entry.IsEncrypted)
            return false;
        if (string.IsNullOrWhiteSpace(entry.PayloadPath) || !File.Exists(entry.PayloadPath) || entry.Tile == null)
            return false;

        try
        {
            var tier = string.Equals(entry.Tile.Tier, "pro", StringComparison.OrdinalIgnoreCase)
                ? ModuleTier.Pro
                : ModuleTier.Free;
            var zipBytes = DecryptCachePayload(entry, deviceId, pack, tier);
            Directory.CreateDirectory(cacheDir);
            ExtractPreviewFromZip(zipBytes, cacheDir, detailPath);
            WritePreviewMeta(cacheDir, entry.Version);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task DownloadPreviewAsync(
        PackInfo pack,
        string moduleId,
        string deviceId,
        string cacheDir,
        string version,
        IProgress<string>? log,
        CancellationToken ct)
    {
        // Shorter timeout than the full module download, since only preview content is fetched.
        using var client = new ServerApiClient(pack, timeoutOverride: TimeSpan.FromMinutes(2));
        log?.Report($"Загрузка описания модуля {moduleId}…");
        var meta = await client.PrepareModulePreviewAsync(moduleId, deviceId, ct)
            ?? throw new InvalidOperationException("Пустой ответ сервера при загрузке описания модуля.");

        // The whole preview file is held in memory. The hash check runs only when the server
        // supplies a hash.
        var bytes = await client.DownloadFileAsync(meta.DownloadUrl, progress: null, ct: ct);
        if (!string.IsNullOrWhiteSpace(meta.Sha256))
        {
            // ToHexString yields uppercase hex, so the comparison ignores case.
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            if (!sha.Equals(meta.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA256 preview не совпадает.");
        }

        Directory.CreateDirectory(cacheDir);
        // Unlike a module payload, the preview archive is extracted in full.
        ExtractPreviewZip(bytes, cacheDir);
        // The server-reported version is preferred, and the requested version is used only when
        // the server's is empty.
        WritePreviewMeta(cacheDir, meta.Version.Length > 0 ? meta.Version : version);
        log?.Report($"Описание модуля {moduleId} загружено.");
    }

    /// <summary>
    /// Overwrites any earlier meta. This class never reads FetchedAt; it only stores it.
    /// </summary>
    private static void WritePreviewMeta(string cacheDir, string version)
    {
        var meta = new PreviewMeta { Version = version, FetchedAt = DateTime.UtcNow };
        File.WriteAllText(Path.Combine(cacheDir, PreviewMetaFileName), JsonSerializer.Serialize(meta, JsonOptions));
    }

    /// <summary>
    /// Skips directory entries (empty Name), creates parent folders and overwrites existing files.
    /// Each destination is resolved to a full path and must lie inside targetDir, otherwise the
    /// method throws; files written before that point stay on disk.
    /// </summary>
    private static void ExtractPreviewZip(byte[] zipBytes, string targetDir)
    {
        using var archive = OpenZip(zipBytes);
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name))
                continue;
            // For example, an entry named "../x.txt" resolves to the parent of targetDir and is
            // rejected.
            var destPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
            var rootFull = Path.GetFullPath(targetDir);
            if (!IsWithinDirectory(rootFull, destPath))
                throw new InvalidDataException("Небезопасный путь в preview-архиве.");
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            using var src = entry.Open();
            using var dest = File.Create(destPath);
            src.CopyTo(dest);
        }
    }

    /// <summary>
    /// Takes only tile.xml, the detail file at detailPath and the media files that the detail file
    /// references from a full module zip, so the installable content stays only in the encrypted
    /// payload. Entries missing from the archive are skipped without error.
    /// </summary>
    private static void ExtractPreviewFromZip(byte[] zipBytes, string targetDir, string detailPath)
    {
        using var archive = OpenZip(zipBytes);
        var rootFull = Path.GetFullPath(targetDir);
        ExtractZipEntry(archive, "tile.xml", Path.Combine(targetDir, "tile.xml"));
        // detailPath comes from the module's tile.xml, so its destination is checked against the
        // target folder before writing.
        var detailDest = Path.GetFullPath(Path.Combine(targetDir, detailPath));
        if (!IsWithinDirectory(rootFull, detailDest))
            throw new InvalidDataException("Небезопасный путь в архиве модуля.");
        ExtractZipEntry(archive, detailPath, detailDest);
        // Media can be listed only after the detail file has been written; if it is absent, media
        // extraction is skipped.
        var resolvedDetail = ModuleDetailParser.ResolveDetailPath(targetDir, detailPath);
        if (!File.Exists(resolvedDetail))
            return;
        foreach (var rel in ModuleDetailParser.CollectRelativeMediaPaths(resolvedDetail))
        {
            // The detail file lists paths with forward slashes. The original value stays the
            // archive lookup key, and only the destination is converted to the OS separator.
            var mediaDest = Path.GetFullPath(
                Path.Combine(targetDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsWithinDirectory(rootFull, mediaDest))
                throw new InvalidDataException("Небезопасный путь в архиве модуля.");
            ExtractZipEntry(archive, rel, mediaDest);
        }
    }

    /// <summary>
    /// Both arguments must already be full paths. A separator is appended to the root before the
    /// prefix test, so "C:\cache\mod" does not accept "C:\cache\mod2\a.xml". The root itself counts
    /// as inside, and case is ignored.
    /// </summary>
    private static bool IsWithinDirectory(string rootFull, string path)
    {
        if (string.Equals(path, rootFull, StringComparison.OrdinalIgnoreCase))
            return true;
        var prefix = Path.EndsInDirectorySeparator(rootFull)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static void ExtractZipEntry(ZipArchive archive, string entryName, string destPath)
    {
        // Normalizes the name to archive style, e.g. "\Media\a.png" becomes "Media/a.png". An
        // exact lookup comes first, then a case-insensitive scan that also ignores a trailing
        // slash on entry names.
        var normalized = entryName.Replace('\\', '/').TrimStart('/');
        var entry = archive.GetEntry(normalized)
                    ?? archive.Entries.FirstOrDefault(e =>
                        e.FullName.Replace('\\', '/').TrimEnd('/')
                            .Equals(normalized, StringComparison.OrdinalIgnoreCase));
        // A missing entry is a no-op, which leaves optional preview files absent rather than
        // failing.
        if (entry == null)
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        using var src = entry.Open();
        using var dest = File.Create(destPath);
        src.CopyTo(dest);
    }

    /// <summary>
    /// Prefers the default cache folder when its preview is complete, and otherwise returns
    /// tile.ModuleDirectory.
    /// </summary>
    public string ResolvePreviewDirectory(ModuleTileModel tile)
    {
        var cacheDir = Path.Combine(AppPaths.RemoteModulesDirectory, tile.Id);
        if (ModuleDetailParser.IsPreviewComplete(cacheDir, tile.DetailPath))
            return cacheDir;
        return ModuleDetailParser.IsPreviewComplete(tile.ModuleDirectory, tile.DetailPath)
            ? tile.ModuleDirectory
            : tile.ModuleDirectory;
    }

    /// <summary>
    /// An uncached module always needs download, and an unknown server version keeps the cache. A
    /// cached module with no recorded version is re-downloaded; otherwise ModuleVersionComparer
    /// decides. No pack is passed, so dev folders never count as cached here.
    /// </summary>
    public bool NeedsDownload(string moduleId, string? serverVersion)
    {
        if (!IsModuleCached(moduleId))
            return true;

        if (string.IsNullOrWhiteSpace(serverVersion))
            return false;

        var local = GetCachedVersion(moduleId);
        if (string.IsNullOrWhiteSpace(local))
            return true;

        return ModuleVersionComparer.IsNewer(serverVersion, local);
    }

    /// <summary>
    /// False both for unknown ids and for plain (unencrypted) entries.
    /// </summary>
    public bool IsEncrypted(string moduleId)
    {
        var manifest = LoadManifest();
        return manifest.TryGetValue(moduleId, out var e) && e.IsEncrypted;
    }

    /// <summary>
    /// The count is the number of manifest entries read before deletion, not the number of folders
    /// removed. It is 0 when the cache folder does not exist; a locked file makes the recursive
    /// delete throw to the caller.
    /// </summary>
    public int ClearAllCache()
    {
        var manifest = LoadManifest();
        var count = manifest.Count;
        if (!Directory.Exists(AppPaths.RemoteModulesDirectory))
            return 0;
        Directory.Delete(AppPaths.RemoteModulesDirectory, recursive: true);
        return count;
    }

    /// <summary>Удаляет кэш модуля и запись в манифесте (перезагрузка при обновлении).</summary>
    public bool ClearModuleCache(string moduleId)
    {
        // A blank id would make cacheDir the root cache folder itself, so it is refused before
        // anything is deleted.
        if (string.IsNullOrWhiteSpace(moduleId))
            return false;

        var removed = false;
        var manifest = LoadManifest();
        // The manifest is saved before the folder delete, so a failed delete still leaves the
        // entry removed. The method returns true if either step removed something.
        if (manifest.Remove(moduleId))
        {
            removed = true;
            SaveManifest(manifest);
        }

        var cacheDir = Path.Combine(AppPaths.RemoteModulesDirectory, moduleId);
        if (Directory.Exists(cacheDir))
        {
            try
            {
                Directory.Delete(cacheDir, recursive: true);
                removed = true;
            }
            catch
            {
                // файлы могут быть заняты при установке — манифест уже очищен
            }
        }

        return removed;
    }

    /// <summary>
    /// Rewrites the whole manifest file from the given dictionary, creating the cache folder first.
    /// </summary>
    private void SaveManifest(Dictionary<string, RemoteModuleEntry> manifest)
    {
        Directory.CreateDirectory(AppPaths.RemoteModulesDirectory);
        File.WriteAllText(AppPaths.RemoteModulesManifestPath,
            JsonSerializer.Serialize(manifest, JsonOptions));
    }

    /// <summary>
    /// Builds tiles purely from manifest snapshots without touching the files. Entries that are not
    /// encrypted or have no snapshot are skipped, and the order follows dictionary enumeration.
    /// </summary>
    public IReadOnlyList<ModuleTileModel> GetEncryptedTiles()
    {
        var manifest = LoadManifest();
        var tiles = new List<ModuleTileModel>();
        foreach (var (id, entry) in manifest)
        {
            if (!entry.IsEncrypted || entry.Tile == null)
                continue;
            var cacheDir = entry.Directory ?? Path.Combine(AppPaths.RemoteModulesDirectory, id);
            tiles.Add(SnapshotToTile(entry.Tile, cacheDir));
        }

        return tiles;
    }

    /// <summary>Дополняет снимок недостающими полями из локального tile.xml или из зашифрованного пакета в кэше.</summary>
    public void RepairIncompleteTileSnapshots(PackInfo pack, string? deviceId = null)
    {
        var manifest = LoadManifest();
        var changed = false;

        foreach (var (moduleId, entry) in manifest)
        {
            // Only encrypted entries whose snapshot lacks an uninstall script or one of the
            // English title, summary or button label are processed.
            if (!entry.IsEncrypted || entry.Tile == null || !NeedsTileRepair(entry.Tile))
                continue;

            var cacheDir = entry.Directory ?? Path.Combine(AppPaths.RemoteModulesDirectory, moduleId);
            try
            {
                // A parseable tile.xml on disk is the only source tried for that entry, even when
                // it fills no gap; the payload is decrypted only when no such file can be read.
                var fromFile = TryParseTileSnapshotFromFile(Path.Combine(cacheDir, "tile.xml"), moduleId);
                if (fromFile != null)
                {
                    if (FillsGaps(fromFile, entry.Tile))
                    {
                        // The fresh snapshot replaces the old one whole rather than merging,
                        // keeping only the manifest's version.
                        entry.Tile = WithVersion(fromFile, entry.Version);
                        changed = true;
                    }
                    continue;
                }

                if (string.IsNullOrWhiteSpace(entry.PayloadPath) || !File.Exists(entry.PayloadPath))
                    continue;

                var tier = string.Equals(entry.Tile.Tier, "pro", StringComparison.OrdinalIgnoreCase)
                    ? ModuleTier.Pro
                    : ModuleTier.Free;
                // A null deviceId still works for Free entries, whose first key candidate uses no
                // identity. For Pro entries it leaves only the identity stored in the manifest.
                var zipBytes = DecryptCachePayload(entry, deviceId, pack, tier);
                var fromZip = WithVersion(ParseTileSnapshotFromZip(zipBytes, moduleId), entry.Version);
                if (!FillsGaps(fromZip, entry.Tile))
                    continue;

                entry.Tile = fromZip;
                changed = true;
                Directory.CreateDirectory(cacheDir);
                // Writing tile.xml lets the next repair run take the cheaper file path instead of
                // decrypting again.
                ExtractZipEntryFromBytes(zipBytes, "tile.xml", Path.Combine(cacheDir, "tile.xml"));
            }
            catch
            {
                // не блокируем список модулей
            }
        }

        // The manifest is written at most once, and only when some entry changed; per-entry
        // failures were swallowed above.
        if (changed)
            SaveManifest(manifest);
    }

    private static bool NeedsTileRepair(RemoteModuleTileSnapshot tile) =>
        string.IsNullOrWhiteSpace(tile.UninstallScriptPath) ||
        string.IsNullOrWhiteSpace(tile.TitleEn) ||
        string.IsNullOrWhiteSpace(tile.SummaryEn) ||
        string.IsNullOrWhiteSpace(tile.ButtonLabelEn);

    /// <summary>
    /// True when at least one of the four repair fields is blank in current and filled in fresh;
    /// other fields are not compared.
    /// </summary>
    private static bool FillsGaps(RemoteModuleTileSnapshot fresh, RemoteModuleTileSnapshot current)
    {
        if (string.IsNullOrWhiteSpace(current.UninstallScriptPath) &&
            !string.IsNullOrWhiteSpace(fresh.UninstallScriptPath))
            return true;
        if (string.IsNullOrWhiteSpace(current.TitleEn) && !string.IsNullOrWhiteSpace(fresh.TitleEn))
            return true;
        if (string.IsNullOrWhiteSpace(current.SummaryEn) && !string.IsNullOrWhiteSpace(fresh.SummaryEn))
            return true;
        return string.IsNullOrWhiteSpace(current.ButtonLabelEn) && !string.IsNullOrWhiteSpace(fresh.ButtonLabelEn);
    }

    /// <summary>
    /// Mutates and returns the same instance. A blank version keeps the one parsed from tile.xml.
    /// </summary>
    private static RemoteModuleTileSnapshot WithVersion(RemoteModuleTileSnapshot snapshot, string version)
    {
        if (!string.IsNullOrWhiteSpace(version))
            snapshot.Version = version;
        return snapshot;
    }

    private static void ExtractZipEntryFromBytes(byte[] zipBytes, string entryName, string destPath)
    {
        using var archive = OpenZip(zipBytes);
        ExtractZipEntry(archive, entryName, destPath);
    }

    /// <summary>Распаковывает зашифрованный кэш во временную папку для установки.</summary>
    public MaterializedModuleLease Materialize(string moduleId, string deviceId, PackInfo pack)
    {
        var manifest = LoadManifest();
        if (!manifest.TryGetValue(moduleId, out var entry) || !entry.IsEncrypted)
            throw new InvalidOperationException($"Модуль {moduleId} не найден в зашифрованном кэше.");
        if (string.IsNullOrWhiteSpace(entry.PayloadPath) || !File.Exists(entry.PayloadPath))
            throw new FileNotFoundException("Зашифрованный пакет модуля не найден.", entry.PayloadPath);
        if (entry.Tile == null)
            throw new InvalidOperationException($"Нет метаданных модуля {moduleId}.");

        var tier = string.Equals(entry.Tile.Tier, "pro", StringComparison.OrdinalIgnoreCase)
            ? ModuleTier.Pro
            : ModuleTier.Free;
        var zipBytes = DecryptCachePayload(entry, deviceId, pack, tier);
        var workDir = Path.Combine(Path.GetTempPath(), "GeelyCoolrayLCommunityPack", $"{moduleId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDir);
        ExtractZip(zipBytes, workDir);

        var tileXmlPath = Path.Combine(workDir, "tile.xml");
        if (!File.Exists(tileXmlPath))
            throw new InvalidDataException("В расшифрованном пакете нет tile.xml");

        var tile = SnapshotToTile(entry.Tile, workDir);
        // The extracted tile.xml is authoritative for the uninstall script, since the manifest
        // snapshot may lack it or be stale.
        var uninstallFromFile = ReadUninstallScriptFromTileXml(tileXmlPath);
        if (!string.IsNullOrWhiteSpace(uninstallFromFile) &&
            !string.Equals(tile.UninstallScriptPath, uninstallFromFile, StringComparison.OrdinalIgnoreCase))
        {
            // A record copy, so the rest of the tile keeps its snapshot values.
            tile = tile with { UninstallScriptPath = uninstallFromFile };
        }

        return new MaterializedModuleLease(workDir, tile);
    }

    /// <summary>
    /// Returns the trimmed element value, or null when it is blank or the XML cannot be loaded, so
    /// the snapshot's value is kept.
    /// </summary>
    private static string? ReadUninstallScriptFromTileXml(string tileXmlPath)
    {
        try
        {
            var doc = XDocument.Load(tileXmlPath);
            return NullIfWhiteSpace(doc.Root?.Element("uninstallScript")?.Value);
        }
        catch
        {
            return null;
        }
    }

    public async Task<string> DownloadAndExtractAsync(
        PackInfo pack,
        string moduleId,
        string deviceId,
        string? vin = null,
        IProgress<string>? log = null,
        IProgress<GcpcmdProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (!pack.IsServerEnabled)
            throw new InvalidOperationException("Сервер отключён в pack.json");

        // Long timeout because the full module package is fetched, possibly in chunks.
        using var client = new ServerApiClient(pack, timeoutOverride: TimeSpan.FromMinutes(10));
        log?.Report($"Запрос модуля {moduleId}…");
        var meta = await client.PrepareModuleDownloadAsync(moduleId, deviceId, vin, ct)
            ?? throw new InvalidOperationException("Пустой ответ сервера при загрузке модуля.");

        log?.Report($"Скачивание {moduleId} v{meta.Version} ({meta.Size / 1024} KB)…");
        if (meta.Chunks.Count > 0)
            log?.Report($"Модуль будет скачан по частям: {meta.Chunks.Count}.");

        progress?.Report(new GcpcmdProgress { Percent = 0, Message = $"Скачивание {moduleId}…" });
        // Chunk descriptors are passed only when the server listed any. The package goes to a temp
        // file, which the finally block deletes whether the hash check and decryption succeed or
        // throw.
        var zipPath = await client.DownloadFileToTempAsync(meta.DownloadUrl, meta.Chunks.Count > 0 ? meta.Chunks : null, progress, ct);
        byte[] zipBytes;
        try
        {
            if (!string.IsNullOrWhiteSpace(meta.Sha256))
            {
                var sha = GcpmCrypto.ComputeSha256HexFile(zipPath);
                if (!sha.Equals(meta.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA256 загруженного файла не совпадает.");
            }

            log?.Report("Расшифровка с сервера…");
            // Decrypted with the parameters that the server returned with the download metadata,
            // giving the plain module zip in memory.
            zipBytes = GcpmCrypto.DecryptEnvelopeFromFile(zipPath, meta.Decryption);
        }
        finally
        {
            try
            {
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
            }
            catch { /* ignore */ }
        }

        var snapshot = ParseTileSnapshotFromZip(zipBytes, moduleId);
        // The server-reported version overrides whatever tile.xml declares, so the manifest
        // matches what NeedsDownload compares.
        snapshot.Version = meta.Version;

        var cacheDir = Path.Combine(AppPaths.RemoteModulesDirectory, moduleId);
        Directory.CreateDirectory(cacheDir);
        // Clears earlier preview or plain files so that only the payload remains before new
        // preview files are extracted.
        RemoveLegacyPlainCache(cacheDir);

        var tier = string.Equals(snapshot.Tier, "pro", StringComparison.OrdinalIgnoreCase)
            ? ModuleTier.Pro
            : ModuleTier.Free;
        // Pro payloads are bound to the device or VIN identity. Free payloads use a null identity,
        // so their key depends only on the server URL and tier, and they decrypt without a device
        // id.
        var cacheIdentity = tier == ModuleTier.Pro
            ? ResolveProCacheIdentity(deviceId, vin)
            : null;
        var cacheKey = ModuleCacheCrypto.DeriveKey(cacheIdentity, pack.ServerUrl, tier);
        var payloadPath = Path.Combine(cacheDir, PayloadFileName);
        log?.Report("Шифрование локального кэша…");
        ModuleCacheCrypto.EncryptToFile(zipBytes, payloadPath, cacheKey);

        ExtractPreviewFromZip(zipBytes, cacheDir, snapshot.DetailPath);

        // Stores the identity used for the key, so that decryption later tries it first.
        SaveManifestEntry(moduleId, meta.Version, cacheDir, payloadPath, snapshot, cacheIdentity);
        WritePreviewMeta(cacheDir, meta.Version);
        log?.Report($"Модуль {moduleId} v{meta.Version} сохранён в зашифрованном кэше.");
        return cacheDir;
    }

    /// <summary>
    /// Deletes every file and subfolder of cacheDir except the encrypted payload; locked items are
    /// left in place.
    /// </summary>
    private static void RemoveLegacyPlainCache(string cacheDir)
    {
        if (!Directory.Exists(cacheDir))
            return;

        foreach (var path in Directory.EnumerateFileSystemEntries(cacheDir))
        {
            var name = Path.GetFileName(path);
            if (name.Equals(PayloadFileName, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                else
                    File.Delete(path);
            }
            catch { /* часть файлов может быть занята */ }
        }
    }

    /// <summary>
    /// Prefers a root-level tile.xml, then the first entry ending in "/tile.xml" at any depth. A
    /// missing entry throws InvalidDataException, and XML errors propagate.
    /// </summary>
    private static RemoteModuleTileSnapshot ParseTileSnapshotFromZip(byte[] zipBytes, string moduleId)
    {
        using var archive = OpenZip(zipBytes);
        var tileEntry = archive.GetEntry("tile.xml")
                        ?? archive.Entries.FirstOrDefault(e =>
                            e.FullName.EndsWith("/tile.xml", StringComparison.OrdinalIgnoreCase)
                            || e.FullName.Equals("tile.xml", StringComparison.OrdinalIgnoreCase));
        if (tileEntry == null)
            throw new InvalidDataException("В пакете модуля нет tile.xml");

        using var stream = tileEntry.Open();
        var doc = XDocument.Load(stream);
        return ParseTileSnapshot(doc, moduleId);
    }

    /// <summary>
    /// Returns null for an absent, unreadable or malformed file, so that callers can fall back to
    /// the payload.
    /// </summary>
    private static RemoteModuleTileSnapshot? TryParseTileSnapshotFromFile(string path, string moduleId)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var stream = File.OpenRead(path);
            var doc = XDocument.Load(stream);
            return ParseTileSnapshot(doc, moduleId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Missing elements take defaults: id from moduleId, sort order 100 when unparsable, detail
    /// path "detail.xml", tier "free", version "1.0.0". RequiresBackup and RequiresReboot are true
    /// only when the element parses as true. RequiresConnection and both fit flags stay true unless
    /// the element parses as false, e.g. "no" is unparsable and gives true.
    /// </summary>
    private static RemoteModuleTileSnapshot ParseTileSnapshot(XDocument doc, string moduleId)
    {
        var root = doc.Root ?? throw new InvalidDataException("Пустой tile.xml");
        return new RemoteModuleTileSnapshot
        {
            Id = root.Element("id")?.Value.Trim() ?? moduleId,
            Title = root.Element("title")?.Value.Trim() ?? "",
            Summary = root.Element("summary")?.Value.Trim() ?? "",
            TitleEn = root.Element("titleEn")?.Value.Trim() ?? "",
            SummaryEn = root.Element("summaryEn")?.Value.Trim() ?? "",
            ButtonLabelEn = root.Element("buttonLabelEn")?.Value.Trim() ?? "",
            SortOrder = int.TryParse(root.Element("sortOrder")?.Value, out var so) ? so : 100,
            TileColor = root.Element("tileColor")?.Value.Trim() ?? "#2E7FD0",
            ButtonLabel = root.Element("buttonLabel")?.Value.Trim() ?? "Установка",
            DetailPath = root.Element("modulePath")?.Value.Trim() ?? "detail.xml",
            RequiresBackup = bool.TryParse(root.Element("requiresBackup")?.Value, out var rb) && rb,
            RequiresConnection = !bool.TryParse(root.Element("requiresConnection")?.Value, out var rc) || rc,
            RequiresReboot = bool.TryParse(root.Element("requiresReboot")?.Value, out var rr) && rr,
            Tier = root.Element("tier")?.Value.Trim() ?? "free",
            Version = root.Element("version")?.Value.Trim() ?? "1.0.0",
            BackupEntryIds = (root.Element("backupEntries")?.Elements("entry")
                    .Select(e => e.Value.Trim())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .ToList()) ?? [],
            FitsBinyueL = bool.TryParse(root.Element("fitsBinyueL")?.Value, out var fl) ? fl : true,
            FitsX50Plus = bool.TryParse(root.Element("fitsX50Plus")?.Value, out var fx) ? fx : true,
            UninstallScriptPath = NullIfWhiteSpace(root.Element("uninstallScript")?.Value)
        };
    }

    /// <summary>
    /// Maps a stored snapshot to the UI/install model. Only "pro" in any case becomes the Pro tier,
    /// and moduleDir is chosen by the caller, either the cache folder or a temp work folder.
    /// </summary>
    private static ModuleTileModel SnapshotToTile(RemoteModuleTileSnapshot snapshot, string moduleDir) =>
        new()
        {
            Id = snapshot.Id,
            Title = snapshot.Title,
            Summary = snapshot.Summary,
            TitleEn = snapshot.TitleEn,
            SummaryEn = snapshot.SummaryEn,
            ButtonLabelEn = snapshot.ButtonLabelEn,
            SortOrder = snapshot.SortOrder,
            TileColor = snapshot.TileColor,
            ButtonLabel = snapshot.ButtonLabel,
            ModuleDirectory = moduleDir,
            DetailPath = snapshot.DetailPath,
            RequiresBackup = snapshot.RequiresBackup,
            RequiresConnection = snapshot.RequiresConnection,
            RequiresReboot = snapshot.RequiresReboot,
            Tier = string.Equals(snapshot.Tier, "pro", StringComparison.OrdinalIgnoreCase)
                ? ModuleTier.Pro
                : ModuleTier.Free,
            Version = snapshot.Version,
            BackupEntryIds = snapshot.BackupEntryIds,
            FitsBinyueL = snapshot.FitsBinyueL,
            FitsX50Plus = snapshot.FitsX50Plus,
            UninstallScriptPath = NullIfWhiteSpace(snapshot.UninstallScriptPath)
        };

    /// <summary>
    /// Also trims non-blank values, so stored script paths never carry surrounding spaces.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void ExtractEntryFromZip(byte[] zipBytes, string entryName, string destPath)
    {
        using var archive = OpenZip(zipBytes);
        ExtractZipEntry(archive, entryName, destPath);
    }

    /// <summary>
    /// Full extraction, including empty directory entries. Every destination is checked against the
    /// target root before anything is created for that entry.
    /// </summary>
    private static void ExtractZip(byte[] zipBytes, string targetDir)
    {
        using var archive = OpenZip(zipBytes);
        var rootFull = Path.GetFullPath(targetDir);
        foreach (var entry in archive.Entries)
        {
            var destPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
            if (!IsWithinDirectory(rootFull, destPath))
                throw new InvalidDataException("Небезопасный путь в архиве модуля.");
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destPath);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            using var src = entry.Open();
            using var dest = File.Create(destPath);
            src.CopyTo(dest);
        }
    }

    /// <summary>
    /// The stream is read-only, and the archive disposes it when the archive is disposed. When the
    /// archive cannot be opened, the stream is disposed here and the error is rethrown with a
    /// message asking to download again.
    /// </summary>
    private static ZipArchive OpenZip(byte[] zipBytes)
    {
        var ms = new MemoryStream(zipBytes, writable: false);
        try
        {
            return new ZipArchive(ms, ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            ms.Dispose();
            throw new InvalidDataException(
                "Пакет повреждён или скачан не полностью. Повторите загрузку модуля.", ex);
        }
    }

    /// <summary>
    /// A missing, unreadable or invalid manifest yields an empty dictionary, so the cache behaves
    /// as empty and the next save overwrites the file. DistinctBy keeps the first of keys that
    /// differ only by case, e.g. "ModA" and "moda", because the case-insensitive constructor would
    /// throw on such duplicates.
    /// </summary>
    private Dictionary<string, RemoteModuleEntry> LoadManifest()
    {
        if (!File.Exists(AppPaths.RemoteModulesManifestPath))
            return new Dictionary<string, RemoteModuleEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var json = File.ReadAllText(AppPaths.RemoteModulesManifestPath);
            // Rewrapped for case-insensitive keys, as the other paths use.
            return new Dictionary<string, RemoteModuleEntry>(
                (JsonSerializer.Deserialize<Dictionary<string, RemoteModuleEntry>>(json, JsonOptions)
                 ?? new Dictionary<string, RemoteModuleEntry>()).DistinctBy(e => e.Key, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, RemoteModuleEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Read-modify-write of the whole manifest that replaces any earlier entry for the id. The
    /// identity is stored in Pro-normalized form when that succeeds, and otherwise as a normalized
    /// device id.
    /// </summary>
    private void SaveManifestEntry(
        string moduleId,
        string version,
        string cacheDir,
        string payloadPath,
        RemoteModuleTileSnapshot tile,
        string? cacheDeviceId = null)
    {
        Directory.CreateDirectory(AppPaths.RemoteModulesDirectory);
        var manifest = LoadManifest();
        manifest[moduleId] = new RemoteModuleEntry
        {
            Version = version,
            Directory = cacheDir,
            IsEncrypted = true,
            PayloadPath = payloadPath,
            CacheDeviceId = ModuleCacheCrypto.NormalizeProCacheIdentity(cacheDeviceId)
                            ?? DeviceIdService.Normalize(cacheDeviceId),
            Tile = tile,
            UpdatedAt = DateTime.UtcNow
        };
        File.WriteAllText(AppPaths.RemoteModulesManifestPath, JsonSerializer.Serialize(manifest, JsonOptions));
    }

    /// <summary>
    /// Tries candidate identities lazily, in order, and returns the first payload that decrypts.
    /// Only crypto, invalid-data and invalid-operation errors move on to the next candidate; other
    /// errors such as IO propagate at once. When every candidate fails, or none exists, it throws
    /// with a tier-specific hint and the last error as inner exception.
    /// </summary>
    private static byte[] DecryptCachePayload(
        RemoteModuleEntry entry,
        string? deviceId,
        PackInfo pack,
        ModuleTier tier)
    {
        if (string.IsNullOrWhiteSpace(entry.PayloadPath))
            throw new FileNotFoundException("Зашифрованный пакет модуля не найден.");

        Exception? lastError = null;
        foreach (var keyIdentity in EnumerateDecryptKeyDeviceIds(entry, deviceId, tier))
        {
            try
            {
                var cacheKey = ModuleCacheCrypto.DeriveKey(keyIdentity, pack.ServerUrl, tier);
                return ModuleCacheCrypto.DecryptFromFile(entry.PayloadPath!, cacheKey);
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                      or InvalidDataException
                                      or InvalidOperationException)
            {
                lastError = ex;
            }
        }

        var hint = tier == ModuleTier.Pro
            ? " Проверьте ID устройства / VIN и перезагрузите модуль."
            : " Перезагрузите модуль с сервера (предзагрузка без ID и установка после подключения ГУ).";
        throw new InvalidOperationException(
            "Не удалось расшифровать кэш модуля (ключ не совпадает)." + hint, lastError);
    }

    /// <summary>Идентификатор, на котором завязан PRO-кэш: сначала ID модели, иначе VIN.</summary>
    private static string? ResolveProCacheIdentity(string? deviceId, string? vin)
    {
        // A valid device id that is not itself a VIN is used as is. Otherwise the id, then the
        // VIN, is tried through Pro identity normalization.
        var normalizedId = DeviceIdService.Normalize(deviceId);
        if (DeviceIdService.IsValid(normalizedId) && VinService.NormalizeVin(normalizedId) == null)
            return normalizedId;
        return ModuleCacheCrypto.NormalizeProCacheIdentity(normalizedId)
               ?? ModuleCacheCrypto.NormalizeProCacheIdentity(vin);
    }

    /// <summary>
    /// Pro yields the manifest identity, then the install-time id if it differs, and nothing when
    /// neither normalizes. Free yields a null identity first, matching how DownloadAndExtractAsync
    /// encrypts Free payloads, then any valid stored id and any valid current id; repeated values
    /// only cost an extra attempt.
    /// </summary>
    private static IEnumerable<string?> EnumerateDecryptKeyDeviceIds(
        RemoteModuleEntry entry,
        string? deviceId,
        ModuleTier tier)
    {
        if (tier == ModuleTier.Pro)
        {
            var cached = ModuleCacheCrypto.NormalizeProCacheIdentity(entry.CacheDeviceId);
            if (cached != null)
                yield return cached;

            var fromInstall = ModuleCacheCrypto.NormalizeProCacheIdentity(deviceId);
            if (fromInstall != null
                && !string.Equals(fromInstall, cached, StringComparison.OrdinalIgnoreCase))
                yield return fromInstall;

            yield break;
        }

        yield return null;

        var cachedId = DeviceIdService.Normalize(entry.CacheDeviceId);
        if (DeviceIdService.IsValid(cachedId))
            yield return cachedId;

        var fromHeadUnit = DeviceIdService.Normalize(deviceId);
        if (DeviceIdService.IsValid(fromHeadUnit))
            yield return fromHeadUnit;
    }

    /// <summary>
    /// Serialized with default property names; Version defaults to empty, which IsPreviewReady
    /// treats as a real value that must match.
    /// </summary>
    private sealed class PreviewMeta
    {
        public DateTime FetchedAt { get; set; }

        public string Version { get; set; } = "";
    }
}
