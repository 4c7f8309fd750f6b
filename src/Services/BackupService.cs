/*
 * Keeps per-device backups of the files listed in an XML manifest. It reports which required
 * entries exist under the device's backup folder, pulls missing ones over adb, and reinstalls
 * backed-up packages. Every query reads the manifest from disk again, so edits to it are seen at
 * once. Pulling goes through SupplementEntriesAsync, which picks PullPackageAsync or
 * PullRemoteAsync by the entry's source type. Restoring goes through RestoreEntriesAsync, which
 * orders the entries and checks the package manager once, then pushes, installs and clears each
 * package in turn, all over the one AdbService given to the constructor.
 */
using System.IO;
using System.Xml.Linq;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

public sealed class BackupService
{
    /// <summary>
    /// The single adb channel used for every shell, pull and push command; the service keeps no
    /// other instance state.
    /// </summary>
    private readonly AdbService _adb;

    public BackupService(AdbService adb) => _adb = adb;

    /// <summary>
    /// A missing manifest file or a document without a root yields an empty list, while malformed
    /// XML makes XDocument.Load throw. Absent attributes fall back to an empty string, false, or
    /// the source type "package", and element text is trimmed, so callers never see null in these
    /// fields.
    /// </summary>
    public IReadOnlyList<BackupEntry> LoadManifest()
    {
        if (!File.Exists(AppPaths.BackupManifestPath))
            return Array.Empty<BackupEntry>();

        var doc = XDocument.Load(AppPaths.BackupManifestPath);
        var root = doc.Root;
        return root is null
            ? new List<BackupEntry>()
            : root.Elements("entry").Select(e => new BackupEntry
            {
                Id = (string?)e.Attribute("id") ?? "",
                Label = (string?)e.Attribute("label") ?? "",
                Required = (bool?)e.Attribute("required") ?? false,
                SourceType = (string?)e.Element("source")?.Attribute("type") ?? "package",
                Source = e.Element("source")?.Value.Trim() ?? "",
                LocalPath = e.Element("localPath")?.Value.Trim() ?? "",
            }).ToList();
    }

    /// <summary>
    /// Only required entries are counted. With none required the result is Complete; with 3
    /// required, 0 present gives None, 3 gives Complete, and 1 or 2 gives Partial.
    /// </summary>
    public BackupStatusKind GetStatus(string deviceId)
    {
        var required = LoadManifest().Where(e => e.Required).ToList();
        if (required.Count == 0)
            return BackupStatusKind.Complete;

        var root = AppPaths.DeviceBackupDirectory(deviceId);
        var present = required.Count(e => IsPresent(Path.Combine(root, e.LocalPath)));
        return present switch
        {
            0 => BackupStatusKind.None,
            var p when p == required.Count => BackupStatusKind.Complete,
            _ => BackupStatusKind.Partial,
        };
    }

    /// <summary>
    /// Present is counted among required entries only, while total covers the whole manifest, so
    /// five entries with three required and two of those on disk give (2, 3, 5).
    /// </summary>
    public (int present, int required, int total) GetCounts(string deviceId)
    {
        var all = LoadManifest();
        var required = all.Where(e => e.Required).ToList();
        var root = AppPaths.DeviceBackupDirectory(deviceId);
        var present = required.Count(e => IsPresent(Path.Combine(root, e.LocalPath)));
        return (present, required.Count, all.Count);
    }

    /// <summary>
    /// Lists every manifest entry, required or not, in manifest order with its presence flag.
    /// </summary>
    public IReadOnlyList<BackupFileStatus> GetFileStatuses(string deviceId)
    {
        var root = AppPaths.DeviceBackupDirectory(deviceId);
        return LoadManifest()
            .Select(e => new BackupFileStatus
            {
                Entry = e,
                Present = IsPresent(Path.Combine(root, e.LocalPath)),
            })
            .ToList();
    }

    /// <summary>
    /// An empty id list stands for the whole required set and defers to GetStatus. Otherwise every
    /// id must match a manifest entry, ignoring case, whose local path is present, and the first
    /// unknown id returns false.
    /// </summary>
    public bool HasBackupEntries(string deviceId, IReadOnlyList<string> entryIds)
    {
        if (entryIds.Count == 0)
            return GetStatus(deviceId) == BackupStatusKind.Complete;

        var root = AppPaths.DeviceBackupDirectory(deviceId);
        // Two manifest ids that differ only by case make ToDictionary throw, because the comparer
        // treats them as duplicates.
        var manifest = LoadManifest().ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var id in entryIds)
        {
            if (!manifest.TryGetValue(id, out var entry))
                return false;
            if (!IsPresent(Path.Combine(root, entry.LocalPath)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Passing an empty id list makes SupplementEntriesAsync take every manifest entry, optional
    /// ones included.
    /// </summary>
    public async Task SupplementAsync(string deviceId, IProgress<string> log, CancellationToken ct = default)
        => await SupplementEntriesAsync(deviceId, Array.Empty<string>(), log, ct);

    public async Task SupplementEntriesAsync(
        string deviceId,
        IReadOnlyList<string> entryIds,
        IProgress<string> log,
        CancellationToken ct = default)
    {
        var root = AppPaths.DeviceBackupDirectory(deviceId);
        // Created up front so each pull has an existing device folder to write under.
        Directory.CreateDirectory(root);
        // Ids with no manifest entry are dropped silently; an empty list selects the whole
        // manifest.
        var entries = entryIds.Count == 0
            ? LoadManifest()
            : LoadManifest()
                .Where(e => entryIds.Contains(e.Id, StringComparer.OrdinalIgnoreCase))
                .ToList();

        foreach (var entry in entries)
        {
            // Cancellation is checked between entries, and the catch filter below lets
            // OperationCanceledException escape while any other failure is logged and the loop
            // moves to the next entry.
            ct.ThrowIfCancellationRequested();
            var local = Path.Combine(root, entry.LocalPath);
            // Existing files and folders are never re-downloaded, so a stale backup stays until it is
            // deleted.
            if (IsPresent(local))
            {
                log.Report($"Пропуск (уже есть): {entry.Label}");
                continue;
            }

            log.Report($"Скачивание: {entry.Label}...");
            try
            {
                // The comparison is exact, so only the lower-case "package" goes to
                // PullPackageAsync and every other value is treated as a remote path.
                if (entry.SourceType == "package")
                    await PullPackageAsync(entry, local, ct);
                else
                    await PullRemoteAsync(entry.Source, local, ct);

                log.Report($"Сохранено: {entry.LocalPath}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.Report($"Ошибка [{entry.Label}]: {UserFacingError.Format(ex)}");
            }
        }
    }

    /// <summary>
    /// A backup entry is a pulled file, or a folder pulled from the unit; an empty folder is what
    /// a failed folder pull leaves behind.
    /// </summary>
    private static bool IsPresent(string path) =>
        File.Exists(path) || (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any());

    /// <summary>
    /// На ГУ при сбое загрузки system_server PackageManager исчезает: <c>service check package</c> 
    /// возвращает «Can't find service: package», <c>pm path android</c> возвращает пустой список.
    /// В этом состоянии восстановление из бэкапа невозможно — всё равно упрёмся в pm.
    /// </summary>
    private static bool LooksLikePackageManagerDown(string output) =>
        !string.IsNullOrWhiteSpace(output) &&
        (output.Contains("Can't find service: package", StringComparison.OrdinalIgnoreCase) ||
         output.Contains("Cannot find service: package", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into close, escaped quote,
    /// reopen, so a'b becomes 'a'\''b' and null becomes ''.
    /// </summary>
    private static string ShellQuote(string value) =>
        "'" + (value ?? "").Replace("'", "'\\''") + "'";

    /// <summary>
    /// Uses two probes. A "found" reply from service check settles it; otherwise pm path android
    /// must list a package: line and show no missing-service text. Cancellation is rethrown and any
    /// other exception counts as not alive.
    /// </summary>
    private async Task<bool> IsPackageManagerAliveAsync(CancellationToken ct)
    {
        try
        {
            var (code, output) = await _adb.ShellAsync("service check package", ct);
            // "not found" is excluded separately because it also contains "found".
            if (code == 0 && output.Contains("found", StringComparison.OrdinalIgnoreCase) &&
                !output.Contains("not found", StringComparison.OrdinalIgnoreCase))
                return true;

            (code, output) = await _adb.ShellAsync("pm path android", ct);
            return code == 0 && output.Contains("package:", StringComparison.OrdinalIgnoreCase) &&
                   !LooksLikePackageManagerDown(output);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    private async Task PullPackageAsync(BackupEntry entry, string localFull, CancellationToken ct)
    {
        var (pathCode, pathOut) = await _adb.ShellAsync($"pm path {ShellQuote(entry.Source)}", ct);
        // pm path exits 1 with no output for a package the unit lacks: that is "not found" below.
        if ((pathCode != 0 && !string.IsNullOrWhiteSpace(pathOut)) || LooksLikePackageManagerDown(pathOut))
            throw new InvalidOperationException(
                $"PackageManager на ГУ не отвечает (pm path {entry.Source}): {pathOut.Trim()}");

        // Keeps only lines of the form package:<path>, e.g. "package:/system/app/X/X.apk" yields
        // "/system/app/X/X.apk".
        var paths = pathOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l["package:".Length..].Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        if (paths.Count == 0)
            throw new InvalidOperationException($"Пакет не найден: {entry.Source}");

        // Only the first listed path is pulled.
        var remotePath = paths[0];
        Directory.CreateDirectory(Path.GetDirectoryName(localFull)!);
        // Success is judged by the file landing at localFull, not by adb's exit code.
        var (code, output) = await _adb.RunAsync(["pull", remotePath, localFull], ct);
        if (!File.Exists(localFull))
            throw new InvalidOperationException($"pull не удался: {output}");
    }

    private async Task PullRemoteAsync(string remote, string localFull, CancellationToken ct)
    {
        int code;
        string output;
        // A trailing slash marks a folder source: the target folder itself is created. For a file
        // only its parent is created, so adb writes the file at localFull.
        if (Directory.Exists(remote) || remote.EndsWith('/'))
        {
            Directory.CreateDirectory(localFull);
            (code, output) = await _adb.RunAsync(["pull", remote, localFull], ct);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localFull)!);
            (code, output) = await _adb.RunAsync(["pull", remote, localFull], ct);
        }

        // Unlike the package pull, this path is judged by adb's exit code alone.
        if (code != 0)
            throw new InvalidOperationException($"pull не удался: {output.Trim()}");
    }

    // Порядок восстановления: рабочие APK сначала, лаунчер последним —
    // иначе при рестарте SystemUI строку уже не восстановить
    // (компонент отключён в дефолтном состоянии прошивки).
    private static readonly string[] RestoreLastEntryIds = ["launcher", "systemuiplugin", "keyserver"];

    /// <summary>
    /// Восстановление APK: push во временный файл на устройстве, затем
    /// <c>pm install -d</c> — обход конфликта версионных кодов таблицы версий
    /// в прошивке ГУ (update ниже «обновлённого» образца). Устройство может
    /// его отклонить как downgrade — такие файлы пропускаются с понятным
    /// сообщением, восстановление продолжается для остальных.
    /// После успешной установки выполняется pm clear.
    /// </summary>
    public async Task<(int restored, int failed, bool anyRestored)> RestoreEntriesAsync(
        string deviceId,
        IReadOnlyList<string> entryIds,
        IProgress<GcpcmdLog>? log,
        IProgress<GcpcmdProgress>? progress,
        CancellationToken ct = default)
    {
        var root = AppPaths.DeviceBackupDirectory(deviceId);
        var manifest = LoadManifest().ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
        // Unknown ids are dropped and the input order is kept for OrderEntriesForRestore.
        var entries = entryIds
            .Select(id => manifest.TryGetValue(id, out var e) ? e : null)
            .Where(e => e is not null)
            .Cast<BackupEntry>()
            .ToList();

        // Only regular files survive this filter, so entries backed up as folders are never
        // restored.
        entries = OrderEntriesForRestore(entries)
            .Where(e => File.Exists(Path.Combine(root, e.LocalPath)))
            .ToList();

        // Throws before any device call when nothing is left, so callers can tell "nothing to do"
        // from "all failed".
        if (entries.Count == 0)
            throw new InvalidOperationException("Нет файлов бэкапа для восстановления.");

        // Без PackageManager восстановление APK из бэкапа невозможно —
        // останавливаемся сразу.
        if (!await IsPackageManagerAliveAsync(ct))
            throw new InvalidOperationException(
                "PackageManager на ГУ не отвечает: устройство загрузилось не полностью. " +
                "Восстановление из бэкапа невозможно, пока ГУ не вернётся в рабочее состояние.");

        var restored = 0;
        var failed = 0;
        // Each entry gets an equal share of the bar. With 3 entries chunk is 33.33, so entry 2
        // starts at 33 and ends at 66, and the final report jumps to 100.
        var chunk = 100.0 / entries.Count;

        for (var i = 0; i < entries.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = entries[i];
            var basePercent = (int)(i * chunk);
            var localFull = Path.Combine(root, entry.LocalPath);

            log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"── {entry.Label} ({i + 1}/{entries.Count}) ──" });
            progress?.Report(new GcpcmdProgress { Percent = basePercent, Message = entry.Label });

            try
            {
                // Matched ignoring case here, and any non-package entry is counted as failed
                // rather than stopping the run.
                if (!entry.SourceType.Equals("package", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException(
                        $"Тип источника «{entry.SourceType}» не поддерживается для восстановления.");

                await RestorePackageAsync(entry, localFull, log, ct);
                restored++;
                log?.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = $"{entry.Label} восстановлен" });
            }
            catch (Exception ex)
            {
                failed++;
                log?.Report(new GcpcmdLog
                {
                    Level = LogLevel.Error,
                    Message = $"{entry.Label}: {UserFacingError.Format(ex)}"
                });
            }

            progress?.Report(new GcpcmdProgress { Percent = basePercent + (int)chunk, Message = entry.Label });
        }

        progress?.Report(new GcpcmdProgress { Percent = 100, Message = "Готово" });
        // The third value is simply restored > 0.
        return (restored, failed, restored > 0);
    }

    /// <summary>
    /// Keeps the input order for ordinary entries, then appends the launcher, systemuiplugin and
    /// keyserver entries in the fixed array order whatever their input order. Input [keyserver, a,
    /// launcher, b] becomes [a, b, launcher, keyserver]. Duplicate ordinary entries stay, but each
    /// last-group id appears at most once.
    /// </summary>
    private static IReadOnlyList<BackupEntry> OrderEntriesForRestore(IReadOnlyList<BackupEntry> entries)
    {
        var lastSet = new HashSet<string>(RestoreLastEntryIds, StringComparer.OrdinalIgnoreCase);
        var normal = entries.Where(e => !lastSet.Contains(e.Id)).ToList();
        var lastGroup = RestoreLastEntryIds
            .Select(id => entries.FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .Where(e => e is not null)
            .Cast<BackupEntry>()
            .ToList();
        return normal.Concat(lastGroup).ToList();
    }

    /// <summary>APK восстанавливается через pm install на устройстве (обходит конфликт версий таблицы).</summary>
    private async Task RestorePackageAsync(
        BackupEntry entry,
        string localFull,
        IProgress<GcpcmdLog>? log,
        CancellationToken ct)
    {
        if (!File.Exists(localFull))
            throw new FileNotFoundException("Файл бэкапа не найден", localFull);

        // A fresh GUID in N format, 32 hex digits without hyphens, gives each push its own temp
        // name on the device.
        var remote = $"/data/local/tmp/gcp-restore-{Guid.NewGuid():N}.apk";

        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"Копирование: {entry.Source}" });
        var (pushCode, pushOut) = await _adb.RunAsync(["push", localFull, remote], ct);
        if (pushCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(pushOut)
                ? "Не удалось скопировать файл на ГУ (push)."
                : pushOut);

        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"Установка (-d): {entry.Source}" });
        var cmd = $"pm install -d -g -r --user current {remote}";
        var (shellCode, shellOut) = await _adb.ShellAsync(cmd, ct);
        // The temp file is removed before the install result is judged, so it is also deleted when
        // the install fails; the removal's own result is ignored.
        await _adb.ShellAsync($"rm -f {remote}", ct);

        // pm can exit with 0 yet print a Failure line, so the output text is checked as well as
        // the code.
        if (shellCode != 0 || shellOut.Contains("Failure", StringComparison.OrdinalIgnoreCase))
        {
            var reason = string.IsNullOrWhiteSpace(shellOut) ? $"код {shellCode}" : shellOut.Trim();
            throw new InvalidOperationException($"pm install: {reason}");
        }

        // A failed clear only warns and does not undo the install or turn the entry into a
        // failure.
        await TryClearPackageDataAsync(entry.Source, entry.Label, log, ct);
    }

    /// <summary>
    /// Сброс данных системной программы после восстановления APK.
    /// На ГУ при сбое стандартного программного обеспечения может подаваться
    /// рабочий код из внутренней папки устройства с устаревшим состоянием —
    /// <c>pm clear</c> сбрасывает данные пакета к исходному состоянию перед
    /// работой восстановленного APK. На AOSP не приносит вреда.
    /// </summary>
    private async Task TryClearPackageDataAsync(
        string packageName,
        string label,
        IProgress<GcpcmdLog>? log,
        CancellationToken ct)
    {
        // Every exception here, from adb or from the check below, becomes a warning, so the caller
        // always sees this step complete.
        try
        {
            var (code, output) = await _adb.ShellAsync($"pm clear {ShellQuote(packageName)}", ct);
            // Treated as failed when pm clear exits non-zero or prints "Failed"; the text checked
            // is the command's output.
            if (code != 0 || output.Contains("Failed", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(output) ? $"код {code}" : output.Trim());

            log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"Данные сброшены (pm clear): {label}" });
        }
        catch (Exception ex)
        {
            log?.Report(new GcpcmdLog
            {
                Level = LogLevel.Warn,
                Message = $"Не удалось выполнить pm clear для {label}: {UserFacingError.Format(ex)}"
            });
        }
    }
}
