using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// Self-healing for a unit whose PackageManager came up dead.
///
/// The whole diagnosis comes from the unit itself: logcat is searched backwards for
/// "FATAL EXCEPTION IN SYSTEM PROCESS" / "Failure starting system services", the lines before
/// the crash are walked back to the last resolved native-lib root, and the app is acted on only
/// when it is a known pack-owned system app (RuStore, Baidu SAL, DSP apps). Its directories are
/// then remounted rw and removed, its dalvik-cache slices dropped, and the unit rebooted.
/// Anything that doesn't fit is surfaced to the user with the saved logcat, never acted on blindly.
/// </summary>
public sealed class DeviceRecoveryService
{
    private readonly AdbService _adb;

    /// <summary>Pack-owned /system apps whose stale install can poison PM boot, per crashing package.</summary>
    private static readonly (string Package, string[] Directories)[] PackOwnedSystemApps =
    {
        ("ru.vk.store", new[] { "/system/priv-app/RuStore", "/system/app/RuStore", "/system/product/priv-app/RuStore", "/system/product/app/RuStore", "/product/priv-app/RuStore", "/product/app/RuStore" }),
        ("com.baidu.iov.sal", new[] { "/system/app/BaiduSal", "/system/priv-app/BaiduSal", "/product/app/BaiduSal", "/product/priv-app/BaiduSal" }),
        ("com.pittvandewitt.viperfx", new[] { "/system/app/ViPER4Android" }),
        ("james.dsp", new[] { "/system/app/JamesDSP" })
    };

    /// <summary>
    /// Package names are limited to letters, digits, '_' and '.'. The root runs up to the first
    /// comma or whitespace.
    /// </summary>
    private static readonly Regex ResolvedRootRegex = new(
        @"Resolved nativeLibraryRoot for (?<pkg>[A-Za-z0-9_.]+) to root=(?<root>/[^,\s]+)",
        RegexOptions.Compiled);
    private static readonly Regex AbisFromSettingsRegex = new(
        @"Using ABIS and native lib paths from settings : (?<pkg>[A-Za-z0-9_.]+)",
        RegexOptions.Compiled);

    public DeviceRecoveryService(AdbService adb) => _adb = adb;

    /// <summary>True when adb lists the unit as a device and PackageManager answers.</summary>
    public async Task<bool> IsDeviceHealthyAsync(CancellationToken ct = default)
    {
        // Any failure other than cancellation reads as unhealthy.
        try
        {
            var (_, devicesOutput) = await _adb.RunWithoutTransportAsync("devices", ct);
            // Skip(1) drops the adb header line. A unit counts only if some line's last column is
            // "device", so "offline" or "unauthorized" read as unhealthy.
            var lines = devicesOutput.Split('\n').Skip(1);
            if (!lines.Any(l =>
            {
                var cols = l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                return cols is { Length: >= 2 } && cols[^1].Equals("device", StringComparison.OrdinalIgnoreCase);
            }))
                return false;
            return await IsPackageManagerAliveAsync(ct);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>Asks the service manager for the package service, falling back to a trivial PM query.</summary>
    public async Task<bool> IsPackageManagerAliveAsync(CancellationToken ct = default)
    {
        try
        {
            var (rc, stdout) = await _adb.ShellAsync("service check package", ct);
            // "not found" also contains "found", hence the second check.
            if (rc == 0 && stdout.Contains("found", StringComparison.OrdinalIgnoreCase)
                        && !stdout.Contains("not found", StringComparison.OrdinalIgnoreCase))
                return true;
            // Fallback for units where "service check" isn't available: PM still answering
            // a trivial query means binder-to-package-manager roundtrip works.
            var (pmPathCode, pmPathOutput) = await _adb.ShellAsync("pm path android", ct);
            return pmPathCode == 0 && pmPathOutput.Contains("package:", StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    public sealed record RecoveryResult(RecoveryOutcome Outcome, string? Package = null,
        string? Directory = null, string? SavedLogPath = null);

    public enum RecoveryOutcome
    {
        /// <summary>ГУ исправно — ничего чинить не нужно.</summary>
        Healthy,
        /// <summary>Проблемный APK снят, ГУ загрузилось.</summary>
        Recovered,
        /// <summary>PM падает на пакете, который не относится к паку — нужен ручной разбор.</summary>
        NeedsManualFix,
        /// <summary>Не удалось определить пакет, на котором падает PackageManager.</summary>
        Unknown,
        /// <summary>Снятие проблемного APK не помогло — нужен разбор по логу.</summary>
        StillBroken
    }

    public async Task<RecoveryResult> TryRecoverAsync(IProgress<GcpcmdLog>? log, CancellationToken ct = default)
    {
        if (await IsDeviceHealthyAsync(ct))
            return new RecoveryResult(RecoveryOutcome.Healthy);

        Report(log, LogLevel.Warn, "ГУ не вышло в готовность: PackageManager не отвечает. Определяю причину по логам ГУ…");
        var logcat = await CollectLogcatAsync(ct);
        // The log is saved before diagnosis, so every non-healthy result carries its path. The
        // path is null when logcat came back empty or the write failed.
        var savedLog = TrySaveLogcat(logcat);
        if (savedLog != null)
            Report(log, LogLevel.Info, $"Лог ГУ сохранён: {savedLog}");

        var culprit = FindCrashingPackage(logcat);
        if (culprit is null)
        {
            Report(log, LogLevel.Error,
                "Не удалось определить пакет, на котором падает PackageManager. Пришлите сохранённый лог в поддержку пака.");
            return new RecoveryResult(RecoveryOutcome.Unknown, SavedLogPath: savedLog);
        }
        Report(log, LogLevel.Warn, $"PackageManager падает на пакете {culprit.Package} (каталог {culprit.Directory}).");

        // Only packages in the table are ever removed. Removal uses the table's directory list,
        // never the directory read from the log.
        var owned = PackOwnedSystemApps
            .Where(a => a.Package.Equals(culprit.Package, StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Directories)
            .FirstOrDefault();

        // An unlisted culprit leaves the unit untouched; the user gets the package, directory and
        // saved log.
        if (owned is null)
        {
            Report(log, LogLevel.Error,
                $"Каталог {culprit.Directory} не относится к модулям пака — автоматически не трогаю. " +
                $"Нужно снять этот APK из /system вручную либо восстановить прошивку.");
            return new RecoveryResult(RecoveryOutcome.NeedsManualFix, culprit.Package, culprit.Directory, savedLog);
        }

        Report(log, LogLevel.Info, "Снимаю проблемный APK из /system и перезагружаю ГУ…");
        // Root must come before the remounts, and both remounts before any rm, because the
        // directories lie under either partition.
        await _adb.EnsureRootAsync(ct);
        await _adb.ShellAsync("mount -o rw,remount /system", ct);
        await _adb.ShellAsync("mount -o rw,remount /product", ct);
        foreach (var d in owned) await _adb.ShellAsync($"rm -rf {d}", ct);
        // The package's cached optimized oat/vdex slices reference the removed APK and
        // would keep PM dying on the next boot attempt if left behind.
        var cacheKeys = owned.Select(d => d.Trim('/').Replace('/', '@')).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var key in cacheKeys)
            await _adb.ShellAsync($"rm -rf /data/dalvik-cache/*/{key}*", ct);
        // Flushes the removals to storage before the reboot.
        await _adb.ShellAsync("sync", ct);
        await _adb.RunAsync("reboot", ct);

        // Polling every five seconds, four minutes allows about 48 checks.
        if (await WaitForHealthyAsync(TimeSpan.FromMinutes(4), log, ct))
        {
            Report(log, LogLevel.Ok, $"ГУ восстановлено: {culprit.Package} снят из /system, система загрузилась.");
            return new RecoveryResult(RecoveryOutcome.Recovered, culprit.Package, culprit.Directory, savedLog);
        }
        Report(log, LogLevel.Error,
            "ГУ не поднялось даже после снятия проблемного APK. Нужен разбор по сохранённому логу.");
        return new RecoveryResult(RecoveryOutcome.StillBroken, culprit.Package, culprit.Directory, savedLog);
    }

    /// <summary>Polls readiness every five seconds until the unit is healthy or the timeout passes.</summary>
    public async Task<bool> WaitForHealthyAsync(TimeSpan timeout, IProgress<GcpcmdLog>? log, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        var announced = false;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // The delay runs before the first check, so even a healthy unit takes five seconds to
            // return true.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            if (await IsDeviceHealthyAsync(ct)) return true;
            // Announced once, after the first failed check.
            if (!announced)
            {
                announced = true;
                Report(log, LogLevel.Info, "Ожидание загрузки ГУ…");
            }
        }
        return false;
    }

    private static Culprit? FindCrashingPackage(string logcat)
    {
        // An empty log yields no culprit, which ends as Unknown.
        if (string.IsNullOrWhiteSpace(logcat)) return null;
        var lines = logcat.Split('\n');
        var crashIndexes = new List<int>();
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Contains("FATAL EXCEPTION IN SYSTEM PROCESS", StringComparison.Ordinal) ||
                line.Contains("Failure starting system services", StringComparison.Ordinal))
                crashIndexes.Add(i);
        }
        if (crashIndexes.Count == 0) return null;

        // Newest crash first, so the latest boot attempt decides. Crashes not tied to
        // PackageManager are passed over.
        foreach (var idx in crashIndexes.AsEnumerable().Reverse())
        {
            if (!IsPackageManagerCrash(lines, idx)) continue;
            // Walks back at most 400 lines, starting at the crash line itself. The nearest
            // resolved root wins. A root that doesn't normalize to an app directory under /system
            // or /product is skipped, so the walk keeps going further back.
            for (var i = idx; i >= 0 && i > idx - 400; i--)
            {
                var m = ResolvedRootRegex.Match(lines[i]);
                if (!m.Success) continue;
                var pkg = m.Groups["pkg"].Value;
                var dir = NormalizeAppDirectory(m.Groups["root"].Value);
                if (dir != null) return new Culprit(pkg, dir);
            }
            // Reached only when no usable root was found. The nearest "from settings" line names
            // the package but gives no path, so the culprit carries an empty Directory.
            for (var i = idx; i >= 0 && i > idx - 400; i--)
            {
                var m = AbisFromSettingsRegex.Match(lines[i]);
                if (m.Success) return new Culprit(m.Groups["pkg"].Value, "");
            }
        }
        return null;
    }

    private static bool IsPackageManagerCrash(string[] lines, int crashIndex)
    {
        // The marker must appear within 25 lines starting at the crash line, so it has to come
        // from the trace that follows the crash.
        var end = Math.Min(lines.Length, crashIndex + 25);
        for (var i = crashIndex; i < end; i++)
            if (lines[i].Contains("PackageManagerService", StringComparison.Ordinal) ||
                lines[i].Contains("PackageSettingBase", StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>"/system/app/X/lib" and "/system/app/X" both mean the app directory.</summary>
    private static string? NormalizeAppDirectory(string root)
    {
        var dir = root.Replace('\\', '/').TrimEnd('/');
        // Example: "/system/app/X/lib/" becomes "/system/app/X".
        if (dir.EndsWith("/lib", StringComparison.Ordinal)) dir = dir[..^4];
        // Only the system and product partitions are ever considered.
        if (!(dir.StartsWith("/system/", StringComparison.Ordinal) ||
              dir.StartsWith("/product/", StringComparison.Ordinal))) return null;
        // A substring check, so "/system/product/app/X" also passes.
        if (!dir.Contains("/priv-app/", StringComparison.Ordinal) && !dir.Contains("/app/", StringComparison.Ordinal)) return null;
        return dir;
    }

    private async Task<string> CollectLogcatAsync(CancellationToken ct)
    {
        var sb = new StringBuilder();
        // Bounded tails of the main and crash buffers so a long-running unit can't exhaust memory here.
        foreach (var cmd in new[] { "logcat -d -b main -v brief -t 20000", "logcat -d -b crash -v brief -t 4000" })
        {
            try
            {
                var (_, stdout) = await _adb.ShellAsync(cmd, ct);
                // Each buffer is read on its own, and a failed read is skipped. The result may
                // hold one buffer or be empty.
                if (!string.IsNullOrWhiteSpace(stdout)) sb.AppendLine(stdout);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return sb.ToString();
    }

    private static string? TrySaveLogcat(string logcat)
    {
        if (string.IsNullOrWhiteSpace(logcat)) return null;
        try
        {
            var current = InstallerFileLog.CurrentLogPath;
            var dir = current is not null
                ? Path.GetDirectoryName(current) ?? AppPaths.AppDataRoot
                : AppPaths.AppDataRoot;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"device-recovery-{DateTime.Now:yyyy-MM-dd-HHmmss}.log");
            File.WriteAllText(path, logcat, Encoding.UTF8);
            return path;
        }
        catch { return null; }
    }

    private static void Report(IProgress<GcpcmdLog>? log, LogLevel level, string message) =>
        log?.Report(new GcpcmdLog { Level = level, Message = message });

    private sealed record Culprit(string Package, string Directory);
}
