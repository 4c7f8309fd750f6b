/*
 * Uninstalls a module from a device by running its uninstall script through the shared executor.
 * It then restores backed-up system apps, drops the locally recorded version and rewrites the
 * device manifest. Reboots happen per module unless deferReboot hands them to the caller. A
 * separate path clears only the installer's own traces on the device, its license and the local
 * version registry, without running any module script.
 */
using System.IO;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>Удаление модуля через UNINSTALL_SCRIPT.gcpcmd с восстановлением бэкапа системных приложений.</summary>
public sealed class ModuleUninstallService
{
    private readonly AdbService _adb;
    private readonly GcpcmdExecutor _executor;
    private readonly BackupService _backup;
    private readonly ModuleVersionService _versions;
    private readonly DeviceModulesService _deviceModules;
    private readonly DeviceLicenseService _deviceLicense;

    public ModuleUninstallService(
        AdbService adb,
        GcpcmdExecutor executor,
        BackupService backup,
        ModuleVersionService versions,
        DeviceModulesService deviceModules,
        DeviceLicenseService deviceLicense)
    {
        _adb = adb;
        _executor = executor;
        _backup = backup;
        _versions = versions;
        _deviceModules = deviceModules;
        _deviceLicense = deviceLicense;
    }

    public static string? ResolveUninstallScriptPath(ModuleTileModel tile) =>
        ModuleRepository.ResolveUninstallScriptPath(tile);

    public async Task UninstallModuleAsync(
        ModuleTileModel tile,
        string deviceId,
        string? serverUrl,
        IProgress<GcpcmdLog> log,
        IProgress<GcpcmdProgress>? progress,
        CancellationToken ct,
        bool simulate = false,
        bool deferReboot = false)
    {
        var script = ResolveUninstallScriptPath(tile)
            ?? throw new InvalidOperationException($"Скрипт удаления для модуля «{tile.Title}» не найден.");
        // The module root is the parent of the folder holding the script, e.g. a script at
        // Mods/Nav/scripts/x.gcpcmd gives Mods/Nav.
        var moduleDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(script)!, ".."));

        // SimulationMode lives on the shared executor, so the finally block resets it to false
        // even when the script throws; otherwise later runs would stay simulated.
        _executor.SimulationMode = simulate;
        try
        {
            log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"Удаление модуля «{tile.Title}»…" });

            var ctx = new GcpcmdContext
            {
                AdbPath = _adb.AdbPath,
                ModuleDirectory = moduleDir,
                BackupDirectory = string.IsNullOrWhiteSpace(deviceId) || deviceId == "—"
                    ? null
                    : AppPaths.DeviceBackupDirectory(deviceId),
                DeviceId = deviceId,
                Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["MODULE_ID"] = tile.Id,
                },
            };

            await _executor.ExecuteFileAsync(script, ctx, log, progress, ct);

            // These steps run only after the script succeeds. If the script throws, the version
            // stays recorded and the device manifest is not rewritten. A simulated run touches no
            // unit, and only takes back the version its simulated install recorded.
            if (!simulate)
                await TryRestoreBackupAsync(tile, deviceId, log, progress, ct, deferReboot);
            // Restore errors other than missing backup files propagate out of
            // TryRestoreBackupAsync, and in that case the version also stays recorded.
            _versions.RemoveInstalledVersion(tile.Id);
            if (!simulate)
                await _deviceModules.TryWriteManifestAsync(deviceId, serverUrl, ct);

            // With deferReboot set, no reboot happens here and only a notice is logged; the reboot
            // that backup restore may request is deferred the same way.
            if (tile.RequiresReboot && !deferReboot)
            {
                log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = "Перезагрузка ГУ после удаления модуля…" });
                await _executor.RebootDeviceAsync(log, progress, ct);
            }
            else if (tile.RequiresReboot)
            {
                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Info,
                    Message = "Перезагрузка требуется — будет выполнена одна на все модули.",
                });
            }

            log.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = $"Модуль «{tile.Title}» удалён." });
        }
        finally
        {
            _executor.SimulationMode = false;
        }
    }

    /// <summary>Слой установщика только (манифест/лицензия на ГУ + версии ПК), без скрипта модуля.</summary>
    public async Task ClearInstallerArtifactsAsync(
        string? deviceId,
        string? serverUrl,
        IProgress<GcpcmdLog>? log,
        CancellationToken ct)
    {
        // No module script runs and no backup is restored here; the local version registry is
        // emptied only after both device-side steps complete.
        log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = "Очистка следов установщика на ГУ…" });
        await _deviceModules.TryClearInstallerArtifactsAsync(ct);
        await _deviceLicense.TryRemoveFromDeviceAsync(ct);
        _versions.ClearAllInstalledVersions();
        log?.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = "Следы установщика удалены." });
    }

    private async Task TryRestoreBackupAsync(
        ModuleTileModel tile,
        string deviceId,
        IProgress<GcpcmdLog> log,
        IProgress<GcpcmdProgress>? progress,
        CancellationToken ct,
        bool deferReboot = false)
    {
        // Modules that need no backup skip restore silently.
        if (!tile.RequiresBackup)
            return;

        // The id is normalized before validation; a null or invalid result logs a warning instead
        // of failing the uninstall.
        deviceId = DeviceIdService.Normalize(deviceId);
        if (deviceId is null || !DeviceIdService.IsValid(deviceId))
        {
            log.Report(new GcpcmdLog
            {
                Level = LogLevel.Warn,
                Message = "Восстановление бэкапа пропущено: устройство не определено.",
            });
            return;
        }

        // Entries listed on the tile take priority; with none listed, every entry in the backup
        // manifest is restored, and an empty list returns without logging.
        IReadOnlyList<string> ids = tile.BackupEntryIds.Count > 0
            ? tile.BackupEntryIds
            : _backup.LoadManifest().Select(e => e.Id).ToList();

        if (ids.Count == 0)
            return;

        log.Report(new GcpcmdLog
        {
            Level = LogLevel.Info,
            Message = $"Восстановление из бэкапа: {string.Join(", ", ids)}",
        });

        try
        {
            // A partial failure is only logged as a warning, and the uninstall continues either
            // way.
            var (restored, failed, needsReboot) = await _backup.RestoreEntriesAsync(
                deviceId, ids, log, progress, ct);

            if (failed == 0)
            {
                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Ok,
                    Message = $"Бэкап восстановлен ({restored} приложений).",
                });
            }
            else
            {
                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Warn,
                    Message = $"Бэкап восстановлен частично: {restored} OK, {failed} ошибок.",
                });
            }

            // needsReboot comes from the restore itself and is independent of tile.RequiresReboot.
            if (needsReboot && !deferReboot)
            {
                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Info,
                    Message = "Перезагрузка после восстановления бэкапа…",
                });
                await _executor.RebootDeviceAsync(log, progress, ct);
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Нет файлов бэкапа", StringComparison.Ordinal))
        {
            log.Report(new GcpcmdLog
            {
                Level = LogLevel.Warn,
                Message = "Файлы бэкапа не найдены — системные приложения не восстановлены.",
            });
        }
    }
}
