/*
 * Exercises jobs that change a connected unit: backup supplement and restore, APK installs, module
 * scripts run by GcpcmdExecutor, recovery from a package that makes PackageManager die, and the
 * ledger of packages each module installed. Each test connects first and prepares the unit through
 * adb shell, StubState or files under Dev paths. It then checks both the log messages and the
 * files left on the unit.
 */
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

public sealed class DeviceJobsTests : UnitEnv
{
    /// <summary>
    /// Log messages are joined with newlines so that one Contains call can search text that appears
    /// inside a single message.
    /// </summary>
    private static string Text(Sink<GcpcmdLog> log) => string.Join("\n", log.Items.Select(l => l.Message));

    [Fact]
    public async Task Backup_PullsTheManifestPackagesAndKeepsWhatIsThere()
    {
        await ConnectAsync();
        // With CarSettings removed from the unit, one manifest entry cannot be backed up, and the
        // error message asserted below expects exactly that.
        await Adb.ShellAsync("rm -rf /system/app/CarSettings");
        var dir = AppPaths.DeviceBackupDirectory(Serial);
        Directory.CreateDirectory(Path.Combine(dir, "priv-app"));
        // A file already in the backup must be left as it is: the test later expects its content
        // to still be "kept" and a skip message in the log.
        File.WriteAllText(Path.Combine(dir, "priv-app/KeyServer.apk"), "kept");
        var log = new Sink<string>();

        var backup = new BackupService(Adb);
        await backup.SupplementAsync(Serial, log);

        Assert.Equal(File.ReadAllText(Dev("/system/priv-app/Launcher/Launcher.apk")), File.ReadAllText(Path.Combine(dir, "priv-app/Launcher.apk")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "priv-app/KeyServer.apk")));
        Assert.Contains("Пропуск (уже есть): Сервис кнопок руля", log.Items);
        Assert.Contains("Ошибка [Настройки автомобиля]: Пакет не найден: com.headunit.carsettings", log.Items);
        // The status is Complete even though the car-settings entry failed.
        Assert.Equal(BackupStatusKind.Complete, backup.GetStatus(Serial));
    }

    [Fact]
    public async Task Backup_OfAFolder_CountsOncePulled_AndAFailedPullIsNotSaved()
    {
        await ConnectAsync();
        await Adb.ShellAsync("mkdir -p /sdcard/Maps && echo tile > /sdcard/Maps/a.bin");
        // The shipped manifest is swapped for a two-entry one, and the finally block writes the
        // shipped text back so that later tests read the real manifest.
        var shipped = File.ReadAllText(AppPaths.BackupManifestPath);
        File.WriteAllText(AppPaths.BackupManifestPath, """
            <backup>
              <entry id="maps" label="Карты" required="true"><source type="folder">/sdcard/Maps/</source><localPath>maps</localPath></entry>
              <entry id="gone" label="Нет" required="false"><source type="file">/sdcard/gone.bin</source><localPath>gone.bin</localPath></entry>
            </backup>
            """);
        try
        {
            var backup = new BackupService(Adb);
            var log = new Sink<string>();
            // Supplement runs twice. On the second run the folder entry must be skipped, which
            // shows that a pulled folder counts as present. The missing optional file must never
            // log a save, and it does not stop the status from being Complete.
            await backup.SupplementAsync(Serial, log);
            await backup.SupplementAsync(Serial, log);

            Assert.Equal(BackupStatusKind.Complete, backup.GetStatus(Serial));
            Assert.Contains("Пропуск (уже есть): Карты", log.Items);
            Assert.DoesNotContain("Сохранено: gone.bin", log.Items);
        }
        finally
        {
            File.WriteAllText(AppPaths.BackupManifestPath, shipped);
        }
    }

    [Fact]
    public async Task Restore_ReinstallsLastOnesLast_AndRefusesWithoutPackageManager()
    {
        await ConnectAsync();
        var backup = new BackupService(Adb);
        await backup.SupplementAsync(Serial, new Sink<string>());
        // A module replaced the launcher with a newer build and the launcher has data.
        await Adb.RunAsync(["install", Apk("new.apk", "package=com.headunit.launcher\nversionCode=300")]);
        Directory.CreateDirectory(Dev("/data/data/com.headunit.launcher"));
        var log = new Sink<GcpcmdLog>();

        // Entries are requested as keyserver, launcher, settings, but the Ok messages arrive as
        // settings, launcher, keyserver, so restore applies its own order and puts keyserver last.
        var result = await backup.RestoreEntriesAsync(Serial, ["keyserver", "launcher", "settings"], log, null);

        Assert.Equal((3, 0, true), result);
        var done = log.Items.Where(l => l.Level == LogLevel.Ok).Select(l => l.Message);
        Assert.Equal(["Настройки автомобиля восстановлен", "Лаунчер восстановлен", "Сервис кнопок руля восстановлен"], done);
        // After the restore, the installed launcher matches the system APK that was backed up, its
        // data folder is gone and /data/local/tmp holds no leftover file.
        Assert.Equal(File.ReadAllText(Dev("/system/priv-app/Launcher/Launcher.apk")), File.ReadAllText(Dev("/data/app/com.headunit.launcher/base.apk")));
        Assert.False(Directory.Exists(Dev("/data/data/com.headunit.launcher")));
        Assert.Empty(Directory.GetFiles(Dev("/data/local/tmp")));

        // The poison state makes PackageManager fail, and restore then refuses by throwing instead
        // of going on.
        await StubState("poison", "/system/app/RuStore");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => backup.RestoreEntriesAsync(Serial, ["launcher"], log, null));
        Assert.StartsWith("PackageManager на ГУ не отвечает", ex.Message);
    }

    [Fact]
    public async Task ApkInstall_PutsTheFilesOnTheUnit_AndStopsOnARejectedOne()
    {
        await ConnectAsync();
        var one = Apk("one.apk", "package=com.example.one");
        var two = Apk("two.apk", "package=com.example.two");

        // One and two are installed for real. Three, run in SimulationMode, must leave the unit
        // unchanged, since the package list below shows only one and two. The bad file throws with
        // the package manager's parse error, and no temporary copy is left behind.
        await new ApkInstallService(Adb).InstallAsync([one, two]);
        await new ApkInstallService(Adb) { SimulationMode = true }.InstallAsync([Apk("three.apk", "package=com.example.three")]);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ApkInstallService(Adb).InstallAsync([Apk("bad.apk", "not an apk")]));

        Assert.Contains("INSTALL_PARSE_FAILED_NOT_APK", ex.Message);
        Assert.Equal("package:com.example.one\npackage:com.example.two", (await Adb.ShellAsync("pm list packages -3")).Output.Trim());
        Assert.Empty(Directory.GetFiles(Dev("/data/local/tmp")));
    }

    [Fact]
    public async Task ModuleScript_RunsEveryStepOnTheUnit_AndStopsAtAFailingOne()
    {
        await ConnectAsync();
        var mod = Directory.CreateDirectory(Path.Combine(Root, "mod")).FullName;
        File.WriteAllText(Path.Combine(mod, "app.apk"), "package=com.example.mod");
        Directory.CreateDirectory(Path.Combine(mod, "overlay"));
        File.WriteAllText(Path.Combine(mod, "overlay/theme.xml"), "<theme/>");
        // install.sh uses CRLF line endings, yet the unit must still end up with the folder and
        // "done\n", so runShellFile copes with Windows line endings.
        File.WriteAllText(Path.Combine(mod, "install.sh"), "mkdir -p /data/misc/mod\r\necho done > /data/misc/mod/script\r\n");
        // The script has one step of each type and ends with a failing shell step followed by a
        // log step, so execution must stop at the failure; the leading # line is not a step.
        File.WriteAllLines(Path.Combine(mod, "INSTALL.gcpcmd"),
        [
            "# every step type",
            """{"type":"log","level":"ok","message":"${MODULE_ID} из ${MODULE_DIR}"}""",
            """{"type":"progress","percent":10,"message":"VIN ${VIN}"}""",
            """{"type":"wait","seconds":0}""",
            """{"type":"adb","args":["shell","setprop","persist.sys.mod","on"],"requiresRoot":true}""",
            """{"type":"push","local":"app.apk","remote":"/data/local/tmp/mod.apk"}""",
            """{"type":"shell","command":"pm install -r /data/local/tmp/mod.apk && echo ${PACK_VERSION} > /data/local/tmp/v"}""",
            """{"type":"pushDir","local":"overlay","remote":"/data/misc/overlay"}""",
            """{"type":"runShellFile","local":"install.sh"}""",
            """{"type":"pull","remote":"/data/local/tmp/v","local":"saved/v"}""",
            """{"type":"reboot"}""",
            """{"type":"waitDevice","timeoutSeconds":30}""",
            """{"type":"shell","command":"test -f /data/misc/mod/missing"}""",
            """{"type":"log","level":"info","message":"not reached"}""",
        ]);
        // Variables supply ${MODULE_ID} and ${VIN}, while ${MODULE_DIR} and ${PACK_VERSION} come
        // from ModuleDirectory and PackVersion, as the log and the pulled "3.1\n" show. The pull
        // step's local path lands under BackupDirectory.
        var ctx = new GcpcmdContext
        {
            AdbPath = Adb.AdbPath, ModuleDirectory = mod, BackupDirectory = Path.Combine(Root, "backup"), PackVersion = "3.1",
            Variables = new Dictionary<string, string> { ["MODULE_ID"] = "mod", ["VIN"] = "LB37622Z3NX000817" },
        };
        var log = new Sink<GcpcmdLog>();
        var progress = new Sink<GcpcmdProgress>();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new GcpcmdExecutor(Adb).ExecuteFileAsync(Path.Combine(mod, "INSTALL.gcpcmd"), ctx, log, progress));

        // The message carries the exit code and the command; here the code is 1, from test -f on a
        // file that does not exist.
        Assert.Equal("Команда завершилась с кодом 1: test -f /data/misc/mod/missing", ex.Message);
        Assert.Contains($"mod из {mod}", Text(log));
        Assert.DoesNotContain("not reached", Text(log));
        Assert.Contains(progress.Items, p => p.Message == "VIN LB37622Z3NX000817");
        Assert.Equal("on", (await Adb.ShellAsync("getprop persist.sys.mod")).Output.Trim());
        Assert.Equal("package:/data/app/com.example.mod/base.apk", (await Adb.ShellAsync("pm path com.example.mod")).Output.Trim());
        Assert.Equal("<theme/>", File.ReadAllText(Dev("/data/misc/overlay/theme.xml")));
        Assert.Equal("done\n", File.ReadAllText(Dev("/data/misc/mod/script")));
        Assert.Equal("3.1\n", File.ReadAllText(Path.Combine(Root, "backup/saved/v")));
        // The reboot dropped adb root.
        Assert.StartsWith("uid=2000", (await Adb.ShellAsync("id")).Output);
    }

    [Fact]
    public async Task Recovery_RemovesThePackAppPackageManagerDiesOn_AndLeavesOthersAlone()
    {
        await ConnectAsync();
        var recovery = new DeviceRecoveryService(Adb);
        // Poisoning RuStore makes PackageManager die on that app. Recovery removes the app's
        // folder, saves a log holding the system-process crash, and the unit then reports healthy.
        await StubState("poison", "/system/app/RuStore");
        var log = new Sink<GcpcmdLog>();

        var result = await recovery.TryRecoverAsync(log);

        Assert.Equal((DeviceRecoveryService.RecoveryOutcome.Recovered, "ru.vk.store", "/system/app/RuStore"),
            (result.Outcome, result.Package, result.Directory));
        Assert.False(Directory.Exists(Dev("/system/app/RuStore")));
        Assert.Contains("FATAL EXCEPTION IN SYSTEM PROCESS", File.ReadAllText(result.SavedLogPath!));
        Assert.True(await recovery.IsDeviceHealthyAsync());

        // The Radio app is left in place with NeedsManualFix, so recovery does not delete every
        // package that kills PackageManager, and the unit stays unhealthy.
        await StubState("poison", "/system/app/Radio");
        result = await recovery.TryRecoverAsync(log);

        Assert.Equal((DeviceRecoveryService.RecoveryOutcome.NeedsManualFix, "com.headunit.radio"), (result.Outcome, result.Package));
        Assert.True(File.Exists(Dev("/system/app/Radio/Radio.apk")));
        Assert.False(await recovery.IsDeviceHealthyAsync());
    }

    [Fact]
    public async Task Ledger_RecordsWhatAScriptInstalled_AndForgetsWhatWasSwept()
    {
        await ConnectAsync();
        var ledger = new DevicePackageLedger(Adb);
        // Snapshots taken before and after the install bracket it, and their difference is
        // recorded under module "mod". A fresh ledger then reads that record back, which shows
        // that Record persists it.
        var before = await ledger.TrySnapshotAsync();
        await Adb.RunAsync(["install", Apk("mod.apk", "package=com.example.mod")]);
        var after = await ledger.TrySnapshotAsync();

        ledger.Record("mod", after!.Except(before!));
        Assert.Equal(["mod"], new DevicePackageLedger(Adb).AllPackages()["com.example.mod"]);

        // The dealer trip's sweep: uninstall, then forget only what is really gone.
        await Adb.ShellAsync("pm uninstall com.example.mod");
        Assert.DoesNotContain("com.example.mod", (await ledger.TrySnapshotAsync())!);
        // The package is forgotten only after a snapshot confirms it is gone. Load is empty
        // afterwards because mod had no other package.
        ledger.ForgetPackages(["com.example.mod"]);
        Assert.Empty(ledger.Load());

        // A hand-edited ledger naming one module in two cases keeps both lists on the next record.
        File.WriteAllText(AppPaths.PackPackagesLedgerPath, """{"skin":["com.a"],"SKIN":["com.b"]}""");
        // Keys in two casings, "skin" and "SKIN", both survive a Record for another module, so
        // AllPackages ends up holding com.a, com.b and com.c.
        ledger.Record("radio", ["com.c"]);
        Assert.Equal(["com.a", "com.b", "com.c"], ledger.AllPackages().Keys.Order());

        await StubState("poison", "/system/app/RuStore");
        // When PackageManager fails, the snapshot is null, which callers must check, as the !
        // operators above do.
        Assert.Null(await ledger.TrySnapshotAsync());
    }
}
