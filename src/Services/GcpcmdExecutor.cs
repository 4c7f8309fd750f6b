/*
 * Runs an installer script in which each non-comment line is a JSON object, and dispatches each
 * line by its "type" field to a log entry, a progress report, a delay, an adb, shell, push or pull
 * step, a reboot or a wait for the device. When SimulationMode is set, device steps only log what
 * they would do and waits are shortened. Real steps share _rootGranted, which EnsureRootAsync sets
 * so that later requiresRoot steps in the same script skip adb root. Commands that reset the adb
 * transport (root, remount) are followed by RecoverDeviceAfterTransportChangeAsync, which polls
 * adb devices through WaitForDeviceAsync until PackageManager answers. A failing step throws, and
 * that ends the rest of the script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// Each ExecuteFileAsync call resets the per-instance root flag, so runs on one instance share that
/// state.
/// </summary>
public sealed class GcpcmdExecutor
{
    private readonly AdbService _adb;
    /// <summary>
    /// EnsureRootAsync sets this after its first successful wait, and each new script clears it.
    /// Root is therefore requested at most once per script run.
    /// </summary>
    private bool _rootGranted;

    public GcpcmdExecutor(AdbService adb)
    {
        _adb = adb;
    }

    /// <summary>
    /// This is read at every step, so changing it during a run affects only the steps that follow.
    /// </summary>
    public bool SimulationMode { get; set; }

    public async Task ExecuteFileAsync(
        string scriptPath,
        GcpcmdContext context,
        IProgress<GcpcmdLog>? log = null,
        IProgress<GcpcmdProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A missing script fails before any log output or device call.
        if (!File.Exists(scriptPath))
            throw new FileNotFoundException("Скрипт не найден", scriptPath);

        // Cleared so that a new script requests root again before its first requiresRoot step.
        _rootGranted = false;
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"Скрипт: {Path.GetFileName(scriptPath)}" });

        // The whole file is read up front. Cancellation is checked between lines, and within a
        // step only by the awaited calls that take the token.
        var lines = await File.ReadAllLinesAsync(scriptPath, cancellationToken);
        foreach (var raw in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = raw.Trim();
            // After trimming, blank lines and lines starting with # are skipped. Every other line
            // must be a complete JSON object with a "type" property, or Parse or GetProperty
            // throws and the script stops.
            if (string.IsNullOrEmpty(line) || line.StartsWith('#'))
                continue;

            // The document is disposed at the end of each iteration, so no JsonElement from it is
            // used after its line is handled.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var type = root.GetProperty("type").GetString() ?? "";

            switch (type)
            {
                // ParseLogLevel maps the level, and placeholders in the message such as
                // ${MODULE_DIR} are expanded first.
                case "log":
                    log?.Report(new GcpcmdLog
                    {
                        Level = ParseLogLevel(root.GetProperty("level").GetString()),
                        Message = ExpandVariables(root.GetProperty("message").GetString() ?? "", context)
                    });
                    break;

                case "progress":
                    // Both fields are optional. If "percent" is present it must be an integer JSON
                    // number, because GetInt32 throws otherwise.
                    progress?.Report(new GcpcmdProgress
                    {
                        Percent = root.TryGetProperty("percent", out var pct) ? pct.GetInt32() : null,
                        Message = root.TryGetProperty("message", out var msg)
                            ? ExpandVariables(msg.GetString() ?? "", context)
                            : null
                    });
                    break;

                case "wait":
                {
                    var seconds = root.GetProperty("seconds").GetInt32();
                    log?.Report(new GcpcmdLog
                    {
                        Level = LogLevel.Info,
                        Message = SimulationMode ? $"[эмуляция] wait {seconds}s" : $"wait {seconds}s"
                    });
                    // In emulation the delay is seconds×100 ms, capped at 500 ms. For example, 3 s
                    // becomes 300 ms and 10 s becomes 500 ms.
                    if (!SimulationMode)
                        await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
                    else
                        await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(seconds * 100, 500)), cancellationToken);
                    break;
                }

                // adb arguments are passed as written; unlike shell commands they get no
                // placeholder expansion.
                case "adb":
                    if (SimulationMode)
                        SimulateAdbStep(root, log);
                    else
                        await RunAdbStepAsync(root, log, cancellationToken);
                    break;

                case "shell":
                    if (SimulationMode)
                        SimulateShellStep(root, context, log);
                    else
                        await RunShellStepAsync(root, context, log, cancellationToken);
                    break;

                case "push":
                    if (SimulationMode)
                        SimulatePushStep(root, context, log);
                    else
                        await RunPushStepAsync(root, context, log, cancellationToken);
                    break;

                case "pull":
                    if (SimulationMode)
                        SimulatePullStep(root, context, log);
                    else
                        await RunPullStepAsync(root, context, log, cancellationToken);
                    break;

                case "pushDir":
                    if (SimulationMode)
                        SimulatePushDirStep(root, context, log);
                    else
                        await RunPushDirStepAsync(root, context, log, cancellationToken);
                    break;

                case "runShellFile":
                    if (SimulationMode)
                        SimulateShellFileStep(root, context, log);
                    else
                        await RunShellFileStepAsync(root, context, log, cancellationToken);
                    break;

                // The real reboot does not wait afterwards. A script that needs the device again
                // must follow this with a waitDevice step.
                case "reboot":
                    if (SimulationMode)
                    {
                        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = "[эмуляция] adb reboot" });
                        progress?.Report(new GcpcmdProgress { Percent = 100, Message = "Перезагрузка (эмуляция)" });
                    }
                    else
                    {
                        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = "adb reboot" });
                        await _adb.RunAsync(["reboot"], cancellationToken);
                    }
                    break;

                // WaitForDeviceAsync reads its own timeout, message and waitForPackage from this
                // same JSON line. waitForPackage defaults to true, so PackageManager must also
                // respond.
                case "waitDevice":
                {
                    var message = root.TryGetProperty("message", out var waitMsg)
                        ? waitMsg.GetString()
                        : "Ожидание устройства…";
                    if (SimulationMode)
                    {
                        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] {message}" });
                        progress?.Report(new GcpcmdProgress { Message = message });
                        await Task.Delay(300, cancellationToken);
                    }
                    else
                    {
                        // The ?? covers an explicit JSON null message, which GetString returns as
                        // null.
                        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = message ?? "Ожидание устройства…" });
                        await WaitForDeviceAsync(root, progress, cancellationToken);
                    }
                    break;
                }

                default:
                    throw new NotSupportedException($"Неизвестный тип команды: {type}");
            }
        }
    }

    /// <summary>
    /// Reboots outside of a script and reports progress at 90 and then 100. In emulation it returns
    /// without touching the device.
    /// </summary>
    public async Task RebootDeviceAsync(
        IProgress<GcpcmdLog>? log = null,
        IProgress<GcpcmdProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = "Перезагрузка устройства…" });
        progress?.Report(new GcpcmdProgress { Percent = 90, Message = "Перезагрузка ГУ" });

        if (SimulationMode)
        {
            log?.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = "[эмуляция] ГУ перезагружено." });
            progress?.Report(new GcpcmdProgress { Percent = 100, Message = "ГУ перезагружено (эмуляция)" });
            return;
        }

        await _adb.RunAsync(["reboot"], cancellationToken);
        await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);

        // A spec built inline lets the same WaitForDeviceAsync used by scripts apply here. It
        // allows 180 seconds, and because waitForPackage is absent it defaults to true.
        using var waitSpec = JsonDocument.Parse("{\"timeoutSeconds\":180,\"message\":\"Ожидание перезагрузки ГУ…\"}");
        await WaitForDeviceAsync(waitSpec.RootElement, progress, cancellationToken);
        progress?.Report(new GcpcmdProgress { Percent = 100, Message = "ГУ перезагружено" });
        log?.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = "ГУ перезагружено." });
    }

    /// <summary>
    /// The Simulate* methods only log. They do not check that local files exist, so a simulated run
    /// can pass where a real run would throw FileNotFoundException.
    /// </summary>
    private static void SimulateAdbStep(JsonElement root, IProgress<GcpcmdLog>? log)
    {
        var args = root.GetProperty("args").EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] adb {string.Join(' ', args)}" });
    }

    private static void SimulateShellStep(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log)
    {
        var command = ExpandVariables(root.GetProperty("command").GetString() ?? "", ctx);
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] shell: {command}" });
    }

    private static void SimulatePushStep(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log)
    {
        var localRel = root.GetProperty("local").GetString() ?? "";
        var remote = root.GetProperty("remote").GetString() ?? "";
        // The local path of a push is not placeholder-expanded, unlike pull. Path.Combine returns
        // localRel unchanged when it is rooted.
        var localPath = Path.Combine(ctx.ModuleDirectory, localRel);
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] push {localPath} → {remote}" });
    }

    private static void SimulatePullStep(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log)
    {
        var remote = root.GetProperty("remote").GetString() ?? "";
        var localRel = ExpandVariables(root.GetProperty("local").GetString() ?? "", ctx);
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] pull {remote} → {localRel}" });
    }

    private static void SimulatePushDirStep(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log)
    {
        var localRel = root.GetProperty("local").GetString() ?? "";
        var remote = root.GetProperty("remote").GetString() ?? "";
        var localPath = Path.Combine(ctx.ModuleDirectory, localRel);
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] pushDir {localPath} → {remote}" });
    }

    private static void SimulateShellFileStep(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log)
    {
        var localRel = root.GetProperty("local").GetString() ?? "";
        var scriptPath = Path.Combine(ctx.ModuleDirectory, localRel);
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] runShellFile {scriptPath}" });
    }

    /// <summary>
    /// Runs a raw adb command, requesting root first if the step asks for it. root and remount get
    /// extra recovery handling, and a non-zero exit code ends in an exception.
    /// </summary>
    private async Task RunAdbStepAsync(JsonElement root, IProgress<GcpcmdLog>? log, CancellationToken ct)
    {
        if (root.TryGetProperty("requiresRoot", out var requiresRoot) && requiresRoot.GetBoolean())
            await EnsureRootAsync(log, ct);

        var args = root.GetProperty("args").EnumerateArray().Select(e => e.GetString() ?? "").ToList();
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"adb {string.Join(' ', args)}" });

        // Decided from the arguments before running, so recovery happens whatever the exit code
        // is, because adb root and remount can restart adbd and drop the connection even on
        // success.
        var transportSensitive = IsTransportSensitiveAdb(args);
        var (code, output) = await _adb.RunAsync(args, ct);
        if (transportSensitive)
        {
            await RecoverDeviceAfterTransportChangeAsync(
                log,
                ArgsContain(args, "remount") ? "Ожидание ГУ после remount…" : "Ожидание ГУ после adb root…",
                ct);

            // Retried once, and only if the first attempt failed with a lost-device message. The
            // retry's code and output replace the first, so a second failure falls through to the
            // throw below.
            if (code != 0 && IsDeviceLostError(output))
            {
                log?.Report(new GcpcmdLog
                {
                    Level = LogLevel.Info,
                    Message = $"Повтор после восстановления ADB: adb {string.Join(' ', args)}"
                });
                (code, output) = await _adb.RunAsync(args, ct);
                await RecoverDeviceAfterTransportChangeAsync(log, "Ожидание ГУ…", ct);
            }
        }

        // The adb output is preferred as the exception message; the generic code-and-arguments
        // text is used only when output is blank.
        if (code != 0)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(output)
                    ? $"adb завершился с кодом {code}: {string.Join(' ', args)}"
                    : output.Trim());
        }
    }

    private async Task RunShellStepAsync(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log, CancellationToken ct)
    {
        if (root.TryGetProperty("requiresRoot", out var requiresRoot) && requiresRoot.GetBoolean())
            await EnsureRootAsync(log, ct);

        // Placeholders are expanded first, and then NormalizeShellCommand inserts -d after pm
        // install.
        var command = NormalizeShellCommand(ExpandVariables(root.GetProperty("command").GetString() ?? "", ctx));
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"shell: {command}" });

        // Up to 4 attempts. A retry happens only when ValidateShellResult throws and the output
        // looks transient. On the last attempt, or for any other error, the exception propagates.
        // Example: attempt 1 prints "Can't find service: package", waits up to 90 s, and then
        // attempt 2 runs.
        const int maxAttempts = 4;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var (code, output) = await _adb.ShellAsync(command, ct);
            try
            {
                ValidateShellResult(command, code, output);
                break;
            }
            catch (InvalidOperationException) when (attempt < maxAttempts && IsTransientDeviceError(output))
            {
                log?.Report(new GcpcmdLog
                {
                    Level = LogLevel.Warn,
                    Message = $"Временная ошибка ADB/PackageManager (попытка {attempt}/{maxAttempts}), ожидание…"
                });
                // Uses 90 seconds here instead of the default 120.
                await RecoverDeviceAfterTransportChangeAsync(log, "Ожидание готовности PackageManager…", ct, 90);
            }
        }
    }

    private async Task RunPushStepAsync(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log, CancellationToken ct)
    {
        var localRel = root.GetProperty("local").GetString() ?? "";
        var remote = root.GetProperty("remote").GetString() ?? "";
        // Relative paths resolve against ModuleDirectory, and the file must exist before adb is
        // called.
        var localPath = Path.Combine(ctx.ModuleDirectory, localRel);
        if (!File.Exists(localPath))
            throw new FileNotFoundException("Локальный файл не найден", localPath);

        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"push {localRel} → {remote}" });
        var (code, output) = await _adb.RunAsync(["push", localPath, remote], ct);
        if (code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(output) ? $"push завершился с кодом {code}: {localRel} → {remote}" : output.Trim());
    }

    private async Task RunPullStepAsync(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log, CancellationToken ct)
    {
        var remote = root.GetProperty("remote").GetString() ?? "";
        var localRel = ExpandVariables(root.GetProperty("local").GetString() ?? "", ctx);
        // An expanded absolute path is used as is, for example ${BACKUP_DIR}/a.xml. A relative one
        // goes under BackupDirectory, or ModuleDirectory when BackupDirectory is null.
        var localPath = Path.IsPathRooted(localRel)
            ? localRel
            : Path.Combine(ctx.BackupDirectory ?? ctx.ModuleDirectory, localRel);

        // The parent folder is created so adb pull can write the file there.
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"pull {remote} → {localRel}" });

        var (code, output) = await _adb.RunAsync(["pull", remote, localPath], ct);
        if (code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(output) ? $"pull завершился с кодом {code}: {remote} → {localRel}" : output.Trim());
    }

    private async Task RunPushDirStepAsync(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log, CancellationToken ct)
    {
        var localRel = root.GetProperty("local").GetString() ?? "";
        var remote = root.GetProperty("remote").GetString() ?? "";
        var localPath = Path.Combine(ctx.ModuleDirectory, localRel);
        if (!Directory.Exists(localPath))
            throw new DirectoryNotFoundException($"Локальная папка не найдена: {localPath}");

        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"pushDir {localRel} → {remote}" });
        // This is the same adb push as a file push; passing a directory copies its whole tree to
        // the remote path.
        var (code, output) = await _adb.RunAsync(["push", localPath, remote], ct);
        if (code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(output) ? $"pushDir завершился с кодом {code}: {localRel} → {remote}" : output.Trim());
    }

    private async Task RunShellFileStepAsync(JsonElement root, GcpcmdContext ctx, IProgress<GcpcmdLog>? log, CancellationToken ct)
    {
        if (root.TryGetProperty("requiresRoot", out var requiresRoot) && requiresRoot.GetBoolean())
            await EnsureRootAsync(log, ct);

        var localRel = root.GetProperty("local").GetString() ?? "";
        var localPath = Path.Combine(ctx.ModuleDirectory, localRel);
        if (!File.Exists(localPath))
            throw new FileNotFoundException("Shell-скрипт не найден", localPath);

        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"runShellFile {localRel}" });

        // Fixed remote temp names, so each run overwrites any earlier copy.
        var (pushCode, pushOutput) = await _adb.RunAsync(["push", localPath, "/data/local/tmp/gcp_install.sh"], ct);
        if (pushCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(pushOutput)
                ? $"push shell-скрипта завершился с кодом {pushCode}"
                : pushOutput.Trim());

        // tr removes carriage returns so that a script saved with CRLF line endings runs under sh.
        // The result goes to a separate file.
        var (normCode, normOutput) = await _adb.ShellAsync(
            "tr -d '\\r' < /data/local/tmp/gcp_install.sh > /data/local/tmp/gcp_install_unix.sh", ct);
        if (normCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(normOutput)
                ? $"подготовка shell-скрипта завершилась с кодом {normCode}"
                : normOutput.Trim());

        var (chmodCode, chmodOutput) = await _adb.ShellAsync("chmod 755 /data/local/tmp/gcp_install_unix.sh", ct);
        if (chmodCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(chmodOutput)
                ? $"chmod shell-скрипта завершился с кодом {chmodCode}"
                : chmodOutput.Trim());

        // The script is run through sh explicitly, and a non-zero exit code or its output becomes
        // the exception.
        var (code, output) = await _adb.ShellAsync("sh /data/local/tmp/gcp_install_unix.sh", ct);
        if (code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(output)
                ? $"shell-скрипт завершился с кодом {code}: {localRel}"
                : output.Trim());

        // The cleanup result is not checked, and cleanup only runs when every earlier step
        // succeeded, because failures throw first.
        await _adb.ShellAsync("rm -f /data/local/tmp/gcp_install.sh /data/local/tmp/gcp_install_unix.sh", ct);
    }

    /// <summary>
    /// Runs adb root, then waits for the device and PackageManager to come back. The root request
    /// and wait are repeated once if the output reports a lost device.
    /// </summary>
    private async Task EnsureRootAsync(IProgress<GcpcmdLog>? log, CancellationToken ct)
    {
        if (_rootGranted)
            return;

        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = "Запрос root (adb root / su)" });
        var (code, output) = await _adb.RunAsync(["root"], ct);
        await RecoverDeviceAfterTransportChangeAsync(log, "Ожидание ГУ после adb root…", ct);

        if (IsDeviceLostError(output))
        {
            await _adb.RunAsync(["root"], ct);
            await RecoverDeviceAfterTransportChangeAsync(log, "Ожидание ГУ после adb root…", ct);
        }

        _rootGranted = true;
    }

    /// <summary>
    /// Arguments are compared whole and case-insensitively, so "unroot" does not count but
    /// "REMOUNT" does.
    /// </summary>
    private static bool IsTransportSensitiveAdb(IReadOnlyList<string> args)
        => ArgsContain(args, "remount") || ArgsContain(args, "root");

    private static bool ArgsContain(IReadOnlyList<string> args, string value)
        => args.Any(a => a.Equals(value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a wait spec with waitForPackage set to true. JsonSerializer.Serialize quotes and
    /// escapes the message so that it forms valid JSON. Passing null progress keeps these waits out
    /// of progress reports.
    /// </summary>
    private async Task RecoverDeviceAfterTransportChangeAsync(
        IProgress<GcpcmdLog>? log,
        string message,
        CancellationToken ct,
        int timeoutSeconds = 120)
    {
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = message });
        using var waitSpec = JsonDocument.Parse(
            $"{{\"timeoutSeconds\":{timeoutSeconds},\"message\":{JsonSerializer.Serialize(message)},\"waitForPackage\":true}}");
        await WaitForDeviceAsync(waitSpec.RootElement, null, ct);
    }

    private async Task WaitForDeviceAsync(
        JsonElement root,
        IProgress<GcpcmdProgress>? progress,
        CancellationToken ct)
    {
        var timeoutSeconds = root.TryGetProperty("timeoutSeconds", out var ts) ? ts.GetInt32() : 90;
        var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "Ожидание устройства…";
        // This is true unless the property is literally JSON false, so a value such as 0 still
        // means wait for the package.
        var waitForPackage = !root.TryGetProperty("waitForPackage", out var wfpEl) || wfpEl.ValueKind != JsonValueKind.False;
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // The serial is captured once. If it is blank, IsTargetDeviceOnline accepts any online
        // device.
        var serial = _adb.ActiveTransportSerial;

        // Polls every 3 seconds until the deadline. With the default 90 seconds that is about 30
        // polls before TimeoutException.
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new GcpcmdProgress { Message = message });
            // Runs without selecting a transport, so it works while the target device is missing.
            var (_, devices) = await _adb.RunWithoutTransportAsync(["devices"], ct);
            if (IsTargetDeviceOnline(devices, serial))
            {
                if (!waitForPackage || await IsPackageManagerReadyAsync(ct))
                    return;
            }

            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }

        throw new TimeoutException(waitForPackage
            ? "ГУ не вышло в готовность (ADB/PackageManager) за отведённое время"
            : "Устройство не подключилось в отведённое время");
    }

    private async Task<bool> IsPackageManagerReadyAsync(CancellationToken ct)
    {
        try
        {
            // The output must contain "found" but not "not found". For example, "Service package:
            // found" passes and "Service package: not found" falls through to pm path.
            var (code, output) = await _adb.ShellAsync("service check package", ct);
            if (code == 0 &&
                output.Contains("found", StringComparison.OrdinalIgnoreCase) &&
                !output.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            (code, output) = await _adb.ShellAsync("pm path android", ct);
            return code == 0 &&
                   output.Contains("package:", StringComparison.OrdinalIgnoreCase) &&
                   !IsTransientDeviceError(output);
        }
        catch
        {
            // Every exception, including cancellation, counts as not ready. The caller's next
            // Task.Delay or token check then raises the cancellation.
            return false;
        }
    }

    private static bool IsTargetDeviceOnline(string devicesOutput, string serial)
    {
        // Skip(1) drops the header line that adb devices prints before the device rows.
        var lines = devicesOutput
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Skip(1);

        // With a serial, the first column must match it and the state must be "device". States
        // such as offline or unauthorized do not count.
        if (!string.IsNullOrWhiteSpace(serial))
        {
            return lines.Any(l =>
            {
                var parts = l.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                return parts.Length >= 2 &&
                       parts[0].Equals(serial, StringComparison.OrdinalIgnoreCase) &&
                       parts[1].Equals("device", StringComparison.OrdinalIgnoreCase);
            });
        }

        // Without a serial, any row whose last token is "device" means a device is online.
        return lines.Any(l =>
        {
            var parts = l.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 &&
                   parts[^1].Equals("device", StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// This is a substring test on adb's error text. Blank output never counts as a lost device.
    /// </summary>
    private static bool IsDeviceLostError(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return false;

        return output.Contains("device not found", StringComparison.OrdinalIgnoreCase)
               || output.Contains("no devices/emulators found", StringComparison.OrdinalIgnoreCase)
               || output.Contains("device offline", StringComparison.OrdinalIgnoreCase)
               || output.Contains("error: closed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Covers every lost-device case, plus the package service not yet being registered.
    /// </summary>
    private static bool IsTransientDeviceError(string output)
    {
        if (IsDeviceLostError(output))
            return true;

        if (string.IsNullOrWhiteSpace(output))
            return false;

        return output.Contains("Can't find service: package", StringComparison.OrdinalIgnoreCase)
               || output.Contains("Cannot find service: package", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fixed placeholders are replaced first and then every key in Variables, all
    /// case-insensitively, so ${module_dir} also matches. Unknown placeholders stay in the text
    /// unchanged.
    /// </summary>
    private static string ExpandVariables(string value, GcpcmdContext? ctx)
    {
        if (ctx is null)
            return value;

        // A null BackupDirectory or a missing VIN becomes an empty string.
        var result = value
            .Replace("${MODULE_DIR}", ctx.ModuleDirectory, StringComparison.OrdinalIgnoreCase)
            .Replace("${BACKUP_DIR}", ctx.BackupDirectory ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("${VIN}", ctx.Variables.GetValueOrDefault("VIN") ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("${PACK_VERSION}", ctx.PackVersion, StringComparison.OrdinalIgnoreCase)
            .Replace("${ADB}", ctx.AdbPath, StringComparison.OrdinalIgnoreCase);

        foreach (var (key, val) in ctx.Variables)
            result = result.Replace($"${{{key}}}", val, StringComparison.OrdinalIgnoreCase);

        return result;
    }

    /// <summary>
    /// For pm install, output containing "Failure" fails the step even when the exit code is 0.
    /// Other commands fail only on a non-zero code.
    /// </summary>
    private static void ValidateShellResult(string command, int code, string output)
    {
        if (command.Contains("pm install", StringComparison.OrdinalIgnoreCase))
        {
            if (output.Contains("Failure", StringComparison.OrdinalIgnoreCase) || code != 0)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(output) ? $"pm install завершился с кодом {code}" : output.Trim());
            return;
        }

        if (code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(output) ? $"Команда завершилась с кодом {code}: {command}" : output.Trim());
    }

    /// <summary>
    /// Only the first "pm install" is changed. For example, "pm install -r a.apk" becomes "pm
    /// install -d -r a.apk", and a command that already has -d is returned unchanged.
    /// </summary>
    private static string NormalizeShellCommand(string command)
    {
        var idx = command.IndexOf("pm install", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return command;

        var afterInstall = command.AsSpan(idx + "pm install".Length).TrimStart();
        if (afterInstall.StartsWith("-d", StringComparison.OrdinalIgnoreCase))
            return command;

        return command[..idx] + "pm install -d" + command[(idx + "pm install".Length)..];
    }

    /// <summary>
    /// Matching is case-insensitive, and null or any unknown text maps to Info.
    /// </summary>
    private static LogLevel ParseLogLevel(string? level) => level?.ToLowerInvariant() switch
    {
        "ok" => LogLevel.Ok,
        "warn" => LogLevel.Warn,
        "error" => LogLevel.Error,
        _ => LogLevel.Info
    };
}
