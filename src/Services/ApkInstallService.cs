using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// Installs user-chosen APKs: each is pushed to /data/local/tmp and installed there by pm, which
/// reads it on the unit, as BackupService does for restored packages. The first failure stops the
/// run by throwing, so a return means every file went in.
/// </summary>
public sealed class ApkInstallService
{
    private readonly AdbService _adb;

    public ApkInstallService(AdbService adb) => _adb = adb;

    /// <summary>When true, nothing runs on the unit and the files are not checked; steps are only logged.</summary>
    public bool SimulationMode { get; set; }

    public async Task InstallAsync(
        IReadOnlyList<string> apkPaths,
        IProgress<GcpcmdLog>? log = null,
        IProgress<GcpcmdProgress>? progress = null,
        CancellationToken ct = default)
    {
        for (var i = 0; i < apkPaths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var localPath = apkPaths[i];
            var name = Path.GetFileName(localPath);
            progress?.Report(new GcpcmdProgress
            {
                Percent = i * 100 / apkPaths.Count,
                Message = $"Установка {name} ({i + 1}/{apkPaths.Count})"
            });

            // A fresh hex name: no spaces or quotes reach the device shell, and a leftover from an
            // earlier run cannot collide.
            var remote = $"/data/local/tmp/gcp-apk-{Guid.NewGuid():N}.apk";
            if (SimulationMode)
            {
                log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] push {localPath} → {remote}" });
                log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"[эмуляция] shell: pm install -r {remote}" });
                continue;
            }

            if (!File.Exists(localPath))
                throw new FileNotFoundException("APK не найден", localPath);

            log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"push {name} → {remote}" });
            var (pushCode, pushOut) = await _adb.RunAsync(["push", localPath, remote], ct);
            if (pushCode != 0)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(pushOut)
                    ? LocText.T("Ufe.PushFailed")
                    : pushOut.Trim());

            log?.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"shell: pm install -r {remote}" });
            var (code, output) = await _adb.ShellAsync($"pm install -r {remote}", ct);
            // The temp copy goes whether pm succeeded or not.
            await _adb.ShellAsync($"rm -f {remote}", ct);

            // pm can print "Failure" while still exiting 0.
            if (code != 0 || output.Contains("Failure", StringComparison.OrdinalIgnoreCase))
            {
                var reason = string.IsNullOrWhiteSpace(output) ? $"код {code}" : output.Trim();
                throw new InvalidOperationException($"pm install {name}: {reason}");
            }

            log?.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = $"Установлен: {name}" });
        }

        progress?.Report(new GcpcmdProgress { Percent = 100, Message = LocText.T("Exec.Done") });
    }
}
