/*
 * Keeps the registry of module ids and their installed versions on the PC as a JSON file, with an
 * in-memory cache that is read once and replaced on every save. All public methods serialize on
 * one lock, and the helpers with the Unlocked suffix assume it is already held. Keys compare
 * case-insensitively throughout. On the first load, if the store file is missing, versions.json
 * files under the modules root are scanned once and the best one is copied into the store.
 */
using System.Text.Json;

namespace CommunityPack.Installer.Services;

public sealed class ModuleVersionService
{
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first load; after that the file is not reread, so outside edits to it are not
    /// seen by this instance.
    /// </summary>
    private Dictionary<string, string>? _cache;
    private bool _legacyMigrated;

    /// <summary>Есть ли хоть один установленный модуль (любая версия в реестре).</summary>
    public bool HasAnyInstalledModule()
    {
        lock (_lock)
            return LoadUnlocked().Count > 0;
    }

    public string? GetInstalledVersion(string moduleId)
    {
        lock (_lock)
            return LoadUnlocked().TryGetValue(moduleId, out var v) ? v : null;
    }

    public void SetInstalledVersion(string moduleId, string version)
    {
        lock (_lock)
        {
            var dict = LoadUnlocked();
            // The version is trimmed but the id is stored exactly as given.
            dict[moduleId] = version.Trim();
            SaveUnlocked(dict);
        }
    }

    public void RemoveInstalledVersion(string moduleId)
    {
        if (string.IsNullOrWhiteSpace(moduleId))
            return;

        lock (_lock)
        {
            var dict = LoadUnlocked();
            // Removal trims the id, and nothing is written when the id was not recorded.
            if (dict.Remove(moduleId.Trim()))
                SaveUnlocked(dict);
        }
    }

    /// <summary>Полный сброс реестра на ПК (синхронизация с пустым manifest на ГУ).</summary>
    public void ClearAllInstalledVersions()
    {
        lock (_lock)
            SaveUnlocked(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
    }

    public IReadOnlyDictionary<string, string> GetAllInstalledVersions()
    {
        lock (_lock)
            return new Dictionary<string, string>(LoadUnlocked(), StringComparer.OrdinalIgnoreCase);
    }

    public void ReplaceAllInstalledVersions(IReadOnlyDictionary<string, string> versions)
    {
        lock (_lock)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (id, v) in versions)
            {
                // Entries with a blank id or version are dropped and both sides are trimmed; the
                // result replaces the whole registry.
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(v))
                    dict[id.Trim()] = v.Trim();
            }

            SaveUnlocked(dict);
        }
    }

    private Dictionary<string, string> LoadUnlocked()
    {
        if (_cache != null)
            return _cache;

        // Runs only before the first load, and at most once per instance.
        MigrateLegacyIfNeededUnlocked();

        var storePath = AppPaths.InstalledModulesVersionsPath;
        if (!File.Exists(storePath))
        {
            _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return _cache;
        }

        try
        {
            var json = File.ReadAllText(storePath);
            // Rewrapped for case-insensitive keys, as the store is everywhere else.
            _cache = new Dictionary<string, string>(
                (JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>())
                    .DistinctBy(e => e.Key, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Unreadable or malformed JSON yields an empty registry, and the next save then
            // overwrites the file.
            _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return _cache;
    }

    private void SaveUnlocked(Dictionary<string, string> versions)
    {
        // The passed dictionary becomes the cache itself, so callers hand over a fresh
        // case-insensitive instance.
        _cache = versions;
        var path = AppPaths.InstalledModulesVersionsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(versions, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    /// <summary>Разовый перенос из старых versions.json в AppData (вдруг что-то лежит в папке модулей).</summary>
    private void MigrateLegacyIfNeededUnlocked()
    {
        if (_legacyMigrated)
            return;
        // The flag is set before scanning, so a migration that finds nothing or fails is not
        // retried.
        _legacyMigrated = true;

        var storePath = AppPaths.InstalledModulesVersionsPath;
        if (File.Exists(storePath))
            return;

        var root = AppPaths.InstalledModulesRoot;
        if (!Directory.Exists(root))
            return;

        Dictionary<string, string>? bestVersions = null;
        var bestScore = -1;

        // Files that fail to read or parse, or are empty, are skipped.
        foreach (var path in Directory.EnumerateFiles(root, "versions.json", SearchOption.AllDirectories))
        {
            try
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                if (dict is not { Count: > 0 })
                    continue;

                // Entry count dominates, and recency breaks ties: count*1000 plus the seconds
                // since the Unix epoch of the last write. A 3-entry file written at second S
                // scores S+3000, while a 2-entry file written 1500 s later scores S+3500 and wins.
                var score = dict.Count * 1000 + (int)File.GetLastWriteTimeUtc(path).Subtract(DateTime.UnixEpoch).TotalSeconds;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestVersions = new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch
            {
            }
        }

        if (bestVersions == null)
            return;

        SaveUnlocked(bestVersions);
    }
}
