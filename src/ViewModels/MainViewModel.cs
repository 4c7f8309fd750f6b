using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using System.Text.Json;
using CommunityPack.Installer.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CommunityPack.Installer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The single ADB wrapper. Every device-facing service built in the constructor receives this
    /// same instance, and so do the package checks in SweepPackPackagesAsync.
    /// </summary>
    private readonly AdbService _adb = new();
    private readonly AdbConnectionService _connection;
    private readonly BackupService _backup;
    private readonly GcpcmdExecutor _executor;
    private readonly DeviceLicenseService _deviceLicense;
    private readonly DeviceModulesService _deviceModules;
    private readonly ModuleUninstallService _moduleUninstall;
    private readonly DeviceRecoveryService _recovery;
    private readonly DevicePackageLedger _packageLedger;
    private readonly ApkInstallService _apkInstall;
    private readonly ModuleRepository _modules = new();
    private readonly PackInfoService _packInfo = new();
    private readonly LicenseService _license = new();
    private readonly DeviceProfileService _deviceProfiles = new();
    private readonly UpdateService _updates = new();
    private readonly RemoteModuleService _remoteModules = new();
    private readonly ModuleVersionService _moduleVersions = new();
    private readonly ActivityLogService _activityLog = new();
    private readonly PreloadDeviceIdStore _preloadDeviceId = new();
    private readonly InstallerSettingsService _installerSettings = new();
    /// <summary>
    /// Stays empty until FetchAndApplyCatalogAsync receives a non-empty catalog. While it is empty,
    /// LoadTiles gets null, so tiles come from disk only, and IsProModule falls back to each tile's
    /// own Tier. Once set, this class only ever replaces it as a whole.
    /// </summary>
    private List<CatalogModuleInfo> _serverCatalog = new();

    /// <summary>
    /// Holds only the tiles that fit SelectedVehicle (the filter is in ApplyModuleList). Every
    /// reload clears it and creates new tile view models. Code that keeps a tile across an await
    /// therefore looks it up again by Id, as OpenModuleAsync does.
    /// </summary>
    public ObservableCollection<ModuleTileViewModel> Modules { get; } = new();
    /// <summary>
    /// A UI-bound copy of _activityLog.Entries. Only RefreshLog writes to it, and always on the
    /// dispatcher thread.
    /// </summary>
    public ObservableCollection<ActivityLogEntry> LogEntries { get; } = new();
    public PackInfo PackInfo { get; }

    [ObservableProperty] private bool _isUsbMode = true;
    [ObservableProperty] private string _ipAddress = "";
    [ObservableProperty] private string _ipPortText = "5555";
    /// <summary>
    /// These initial texts are localized once, at construction. After a language switch they are
    /// rebuilt by the Refresh methods that OnLanguageChanged calls.
    /// </summary>
    [ObservableProperty] private string _connectionStatusText = LocText.T("Status.NotConnected");
    [ObservableProperty] private Brush _connectionStatusBrush = Brushes.IndianRed;
    [ObservableProperty] private string _deviceModel = "—";
    [ObservableProperty] private string _deviceManufacturer = "—";
    [ObservableProperty] private string _deviceAndroid = "—";
    [ObservableProperty] private string _deviceIdText = "—";
    [ObservableProperty] private string _deviceIdHintText = "";
    /// <summary>
    /// Written only by RefreshInstallLicenseState. The NotifyPropertyChangedFor attribute makes
    /// bindings to EditionText update whenever the license state flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditionText))]
    private bool _isProLicensed;
    [ObservableProperty] private string _vinText = "—";
    /// <summary>
    /// Set by the two Select commands and by RefreshConnectionUi, which detects the platform from
    /// the device model. The generated setter raises its change hook only when the value really
    /// differs, so reconnecting the same platform does not reload tiles.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBinyueLSelected))]
    [NotifyPropertyChangedFor(nameof(IsX50PlusSelected))]
    private VehiclePlatform _selectedVehicle;

    /// <summary>
    /// Shown edition label. It depends only on IsProLicensed, which is why that field notifies it.
    /// </summary>
    public string EditionText => IsProLicensed ? "Community Pack PRO" : "Community Pack FREE";

    public bool IsBinyueLSelected => SelectedVehicle == VehiclePlatform.BinyueL;
    public bool IsX50PlusSelected => SelectedVehicle == VehiclePlatform.X50Plus;

    /// <summary>
    /// Rebuilds the tile list so that the platform filter in ApplyModuleList takes effect.
    /// ReloadModulesFromDisk carries installed and server versions over from the current tiles.
    /// </summary>
    partial void OnSelectedVehicleChanged(VehiclePlatform value) => ReloadModulesFromDisk();

    [RelayCommand]
    private void SelectBinyueL()
    {
        SelectedVehicle = VehiclePlatform.BinyueL;
    }

    [RelayCommand]
    private void SelectX50Plus()
    {
        SelectedVehicle = VehiclePlatform.X50Plus;
    }

    [RelayCommand]
    private void SelectLanguageRu()
    {
        ApplyLanguage(AppLanguage.Ru);
    }

    [RelayCommand]
    private void SelectLanguageEn()
    {
        ApplyLanguage(AppLanguage.En);
    }

    /// <summary>
    /// Returns early when the language is already active, so no settings write or LanguageChanged
    /// event happens for a no-op click. The choice is saved first, then SetLanguage raises
    /// LanguageChanged, which lands in OnLanguageChanged.
    /// </summary>
    private void ApplyLanguage(AppLanguage language)
    {
        if (Loc.Instance.Language == language)
        {
            return;
        }

        _installerSettings.SaveLanguage(language);
        Loc.Instance.SetLanguage(language);
    }

    /// <summary>
    /// Recomputes every localized string this view model produced. ReloadModulesFromDisk is part of
    /// this because tile titles and reasons are built from localized text. The final
    /// UpdateModuleAvailability reapplies the disabled reasons in the new language after the
    /// preload flags are reset.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        RefreshConnectionUi();
        RefreshLicenseUi();
        RefreshBackupStatus();
        ReloadModulesFromDisk();
        RefreshPreloadCacheState();
        UpdateModuleAvailability();
    }
    /// <summary>
    /// Holds the license and server summary shown in the status area. SyncWithServerAsync and
    /// RefreshLicenseUi both write it, and whichever runs last wins.
    /// </summary>
    [ObservableProperty] private string _serverStatusText = "—";
    [ObservableProperty] private string _updateStatusText = "";
    [ObservableProperty] private string _backupStatusText = LocText.T("Status.BackupNone");
    [ObservableProperty] private Brush _backupStatusBrush = Brushes.Goldenrod;
    [ObservableProperty] private bool _isBackupComplete;

    /// <summary>
    /// Construction order matters. Each service that needs _adb is built first, and
    /// _moduleUninstall comes after _executor, _backup, _deviceModules and _deviceLicense because
    /// it takes all of them as arguments.
    /// </summary>
    public MainViewModel()
    {
        _backup = new BackupService(_adb);
        _executor = new GcpcmdExecutor(_adb);
        _deviceLicense = new DeviceLicenseService(_adb);
        _deviceModules = new DeviceModulesService(_adb, _moduleVersions);
        _moduleUninstall = new ModuleUninstallService(_adb, _executor, _backup, _moduleVersions, _deviceModules, _deviceLicense);
        _recovery = new DeviceRecoveryService(_adb);
        _packageLedger = new DevicePackageLedger(_adb);
        _apkInstall = new ApkInstallService(_adb);
        _connection = new AdbConnectionService(_adb);
        // Subscribed before StartMonitoring runs, so the first state change the monitor reports is
        // not missed.
        _connection.StateChanged += OnConnectionStateChanged;
        // The log can change on any thread. The handler marshals RefreshLog onto the UI
        // dispatcher, running it inline when already there and posting it otherwise. If
        // Application.Current is null, the refresh is dropped.
        _activityLog.Changed += () =>
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                RefreshLog();
            }
            else
            {
                _ = dispatcher.BeginInvoke(RefreshLog);
            }
        };
        // Publishes this instance through a static property, so code elsewhere can write into the
        // same log that the window shows.
        ActivityLogService.Current = _activityLog;
        Loc.Instance.LanguageChanged += OnLanguageChanged;

        // PackInfo must be loaded before anything below runs: license state, tile loading,
        // connection texts and the simulated-device check all read it. It is get-only, so this is
        // its only assignment.
        PackInfo = _packInfo.Load();
        RefreshInstallLicenseState();
        // The file log is initialized before CurrentLogPath is read a few lines below.
        InstallerFileLog.EnsureInitialized();
        // At this point _serverCatalog is still empty, so the tiles come from local disk. The
        // server catalog replaces them once SyncWithServerAsync finishes.
        LoadModules();
        RefreshModuleVersions();
        RefreshBackupStatus();
        RefreshConnectionUi();
        RefreshLicenseUi();
        // Monitoring starts only after the UI state is filled in. From here on, state changes
        // arrive through OnConnectionStateChanged.
        _connection.StartMonitoring();

        LogInfo(LocText.T("Log.InstallerStarted"));
        {
            // The path is logged only when the file log was created. A null path skips the line.
            var path = InstallerFileLog.CurrentLogPath;
            if (path is not null)
            {
                LogInfo(LocText.T("Log.LogFile", path));
            }
        }
        LogLicenseStatus();

        if (PackInfo.IsServerEnabled)
        {
            LogInfo(LocText.T("Log.Server", PackInfo.ServerUrl));
        }
        else if (PackInfo.DevSkipServerChecks)
        {
            LogWarn(LocText.T("Log.ServerDisabledDev"));
        }

        if (PackInfo.DevSkipDeviceChecks)
        {
            LogWarn(LocText.T("Log.DevDeviceChecks"));
        }

        // Simulation applies only while no real device is connected, so this warning appears at
        // startup only in that state.
        if (IsUsingSimulatedDevice)
        {
            LogWarn(LocText.T("Log.DevSimulateDevice"));
            LogInfo($"  serial: {PackInfo.DevSimulateSerial}");
        }

        // A missing adb binary is reported but does not stop startup. Connection attempts will
        // fail later and report their own errors.
        if (!_adb.IsAdbAvailable)
        {
            LogError(LocText.T("Log.AdbMissing"));
        }

        UpdateModuleAvailability();
        // Fire-and-forget. SyncWithServerAsync wraps its server work in try/catch and logs
        // failures, so the discarded task does not surface errors.
        _ = SyncWithServerAsync(showUpdateDialog: false);
    }

    /// <summary>
    /// Inverse of IsUsbMode. It is not a generated property, so OnIsUsbModeChanged raises its
    /// change notification by hand.
    /// </summary>
    public bool IsIpMode => !IsUsbMode;

    partial void OnIsUsbModeChanged(bool value) => OnPropertyChanged(nameof(IsIpMode));

    /// <summary>
    /// Configures the transport, connects, then refreshes in a fixed order. UI, backup and
    /// availability come first. Then the installed versions are read from the device, then they are
    /// shown, and last comes the server sync, whose update check uses those versions. Any exception
    /// ends the sequence with one logged error.
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        try
        {
            if (IsUsbMode)
            {
                _connection.SetUsbMode();
            }
            else
            {
                // A port that does not parse falls back to 5555; for example "abc" becomes 5555. A
                // number that parses, such as "70000", is passed on unchanged.
                if (!int.TryParse(IpPortText, out var port))
                {
                    port = 5555;
                }

                _connection.SetIpMode(IpAddress, port);
            }

            // The IP message logs the raw IpPortText, so after a fallback the log shows what was
            // typed, not the port actually used.
            LogInfo(IsUsbMode ? LocText.T("Log.ConnectingUsb") : LocText.T("Log.ConnectingIp", IpAddress, IpPortText));
            await _connection.ConnectAsync();
            RefreshConnectionUi();
            RefreshBackupStatus();
            UpdateModuleAvailability();
            // GetDeviceId returns "" when no valid serial is present, and the sync then returns
            // without touching the device.
            await TrySyncModulesFromDeviceAsync(GetDeviceId());
            RefreshModuleVersions();
            await SyncWithServerAsync(showUpdateDialog: false);
            LogInfo(LocText.T("Log.Status", ConnectionStatusText));
        }
        catch (Exception ex)
        {
            LogError(UserFacingError.Format(ex));
        }
    }

    /// <summary>
    /// RefreshConnectionUi calls NotifyCanExecuteChanged on this command, so the copy button's
    /// enabled state follows the device ID validity that CanCopyDeviceId checks.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyDeviceId))]
    private void CopyDeviceId()
    {
        var id = GetDeviceId();
        if (!DeviceIdService.IsValid(id))
        {
            return;
        }

        Clipboard.SetText(id);
        LogOk(LocText.T("Log.DeviceIdCopied"));
    }

    private bool CanCopyDeviceId() => DeviceIdService.IsValid(GetDeviceId());

    /// <summary>
    /// Two regimes. Normally both a device ID and a live connection are required. With
    /// DevSkipDeviceChecks only the ADB connection is required, and a missing ID is replaced by the
    /// placeholder below.
    /// </summary>
    [RelayCommand]
    private async Task SupplementBackupAsync()
    {
        if (!PackInfo.DevSkipDeviceChecks)
        {
            if (string.IsNullOrWhiteSpace(GetDeviceId()) || _connection.Status != ConnectionStatus.Connected)
            {
                MessageBox.Show(LocText.T("Msg.ConnectBeforeBackup"), LocText.T("Dlg.Backup"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (_connection.Status != ConnectionStatus.Connected)
        {
            MessageBox.Show(LocText.T("Msg.BackupNeedsAdb"), LocText.T("Dlg.Backup"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // GetDeviceId yields "" rather than null when no valid serial exists. The "test-device"
        // key is therefore used only in dev mode, where the earlier check allows an empty ID.
        var deviceId = string.IsNullOrWhiteSpace(GetDeviceId()) ? "test-device" : GetDeviceId();
        // The Progress instance is created on the UI thread and captures its synchronization
        // context, so messages from the backup service reach the log through that context.
        var progress = new Progress<string>(msg => LogInfo(msg));

        try
        {
            LogInfo(LocText.T("Log.BackupSupplement"));
            await _backup.SupplementAsync(deviceId, progress);
            RefreshBackupStatus();
            UpdateModuleAvailability();
            LogOk(LocText.T("Log.BackupDone"));
        }
        catch (Exception ex)
        {
            LogError(UserFacingError.Format(ex));
        }
    }

    /// <summary>
    /// Checks run in order: a live connection, a detected device ID, at least one backup file
    /// present, user confirmation, and a non-empty selection. Only then does the restore run, in a
    /// modeless ExecutionDialog whose log, progress reporter and cancellation token are handed to
    /// the backup service.
    /// </summary>
    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        if (_connection.Status != ConnectionStatus.Connected)
        {
            MessageBox.Show(LocText.T("Msg.ConnectBeforeRestore"), LocText.T("Dlg.Restore"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var deviceId = GetDeviceId();
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId == "—")
        {
            MessageBox.Show(LocText.T("Msg.DeviceNotDetected"), LocText.T("Dlg.Restore"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only files that exist in the backup are offered in the confirmation dialog, so entries
        // missing from the backup cannot be selected.
        var statuses = _backup.GetFileStatuses(deviceId).Where(s => s.Present).ToList();
        if (statuses.Count == 0)
        {
            MessageBox.Show(LocText.T("Msg.NoBackupFiles"), LocText.T("Dlg.Restore"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = new RestoreConfirmDialog(statuses) { Owner = System.Windows.Application.Current.MainWindow };
        if (confirm.ShowDialog() != true)
        {
            return;
        }

        var selected = confirm.SelectedEntries;
        if (selected.Count == 0)
        {
            return;
        }

        var execDlg = new ExecutionDialog(LocText.T("Exec.RestoreFromBackup"))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        execDlg.Show();

        try
        {
            // Returns how many entries were restored, how many failed, and whether any restored
            // entry wants a reboot.
            var (ok, failed, rebootPending) = await _backup.RestoreEntriesAsync(
                deviceId,
                selected.Select(e => e.Id).ToList(),
                execDlg.LogProgress,
                execDlg.ProgressReporter,
                execDlg.CancellationToken);

            // Three outcomes. No failures marks the dialog completed. Some successes plus failures
            // count as partial. No successes at all counts as a total failure. For example, ok=3
            // and failed=1 reports a partial restore.
            if (failed == 0)
            {
                execDlg.MarkCompleted();
                LogOk(LocText.T("Log.Restored", ok));
            }
            else if (ok > 0)
            {
                execDlg.ReportError(LocText.T("Log.Partial", ok, failed));
                LogWarn(LocText.T("Log.RestorePartial", ok, failed));
            }
            else
            {
                execDlg.ReportError(LocText.T("Log.RestoreFailedAll"));
                LogError(LocText.T("Log.RestoreAllFailed"));
            }

            // The reboot prompt appears only when a restored entry asked for it and the user has
            // not cancelled. It is offered even after a partial restore. Because of
            // short-circuiting, the message box is shown only when both earlier conditions hold.
            if (rebootPending
                && !execDlg.CancellationToken.IsCancellationRequested
                && MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    LocText.T("Msg.RestoreDoneReboot"),
                    LocText.T("Dlg.Reboot"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await _executor.RebootDeviceAsync(execDlg.LogProgress, execDlg.ProgressReporter, execDlg.CancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            execDlg.ReportError(LocText.T("Common.Cancelled"));
            LogWarn(LocText.T("Log.RestoreCancelled"));
        }
        catch (Exception ex)
        {
            execDlg.ReportError(UserFacingError.Format(ex));
            // This overload records the full exception in the activity log, while the dialog shows
            // the formatted message only.
            LogError("Восстановление бэкапа", ex);
        }
    }

    [RelayCommand]
    private void ShowDonate()
    {
        new DonateDialog { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void PurchaseLicense()
    {
        // The dialog gets the server URL only when the server is enabled; otherwise it receives
        // null.
        var purchase = new PurchaseLicenseDialog(PackInfo.IsServerEnabled ? PackInfo.ServerUrl : null)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        purchase.ShowDialog();
    }

    [RelayCommand]
    private void ClearLog()
    {
        _activityLog.Clear();
    }

    /// <summary>
    /// After the user confirms, the whole download cache is removed. LoadModules then rebuilds the
    /// tiles and logs the load again. Availability and preload flags are refreshed so the tiles
    /// stop showing cached state.
    /// </summary>
    [RelayCommand]
    private void ClearModuleCache()
    {
        var confirm = MessageBox.Show(
            LocText.T("Msg.ClearModuleCacheConfirm"),
            LocText.T("Dlg.ClearModuleCache"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var removed = _remoteModules.ClearAllCache();
        LoadModules();
        UpdateModuleAvailability();
        RefreshPreloadCacheState();
        // ClearAllCache returns a count. Zero logs that the cache was already empty instead of a
        // removal count.
        LogInfo(removed > 0 ? LocText.T("Log.CacheCleared", removed) : LocText.T("Log.CacheEmpty"));
    }

    /// <summary>
    /// Shaped as Task&lt;bool&gt; to fit the module dialog's clear-cache callback. The result is
    /// true whenever the user confirmed, even if nothing was cached. Whether files were actually
    /// removed shows up only in the log line.
    /// </summary>
    private Task<bool> ClearSingleModuleCacheAsync(ModuleTileModel module)
    {
        var confirm = MessageBox.Show(
            LocText.T("Msg.ClearModuleCacheOneConfirm", module.LocalizedTitle),
            LocText.T("Dlg.ClearModuleCacheOne"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return Task.FromResult(false);
        }

        var removed = _remoteModules.ClearModuleCache(module.Id);
        LoadModules();
        UpdateModuleAvailability();
        RefreshPreloadCacheState();
        LogInfo(removed
            ? LocText.T("Log.ModuleCacheCleared", module.Id)
            : LocText.T("Log.ModuleCacheEmpty", module.Id));
        return Task.FromResult(true);
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        // The directory is created first so the shell always has a folder to open.
        // UseShellExecute=true makes the OS open the folder with its default handler instead of
        // trying to run it as a program.
        var dir = InstallerFileLog.LogDirectory;
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo
        {
            FileName = dir,
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        await SyncWithServerAsync(showUpdateDialog: true);
    }

    /// <summary>
    /// Builds everything the module dialog needs. It first tries to fetch a preview, then loads
    /// detail from the preview directory or uses a stub. It wires the preload, clear-cache and
    /// uninstall callbacks, checks the PRO requirement, and then shows the dialog modally. After
    /// the dialog closes, installed versions are re-read, because the dialog may have installed or
    /// uninstalled something.
    /// </summary>
    [RelayCommand]
    private async Task OpenModuleAsync(ModuleTileViewModel? tile)
    {
        if (tile is null || !tile.IsOpenable)
        {
            return;
        }

        MaterializedModuleLease? moduleLease = null;
        try
        {
            // The wait cursor covers the network calls. It is cleared right before ShowDialog so
            // the modal dialog is not covered by it, and the finally clears it again on error
            // paths.
            Mouse.OverrideCursor = Cursors.Wait;
            var moduleModel = tile.Model;
            try
            {
                // The preview targets the server's latest version when known, otherwise the local
                // one.
                var previewVersion = tile.ServerLatestVersion ?? tile.Model.Version;
                // A failed preview only logs a warning. The dialog still opens with whatever
                // detail is on disk, or with a stub.
                await _remoteModules.EnsurePreviewAsync(
                    PackInfo,
                    moduleModel,
                    ResolvePreloadDeviceId(),
                    previewVersion);
            }
            catch (Exception ex)
            {
                LogWarn(LocText.T("Log.PreviewFailed", moduleModel.Id, UserFacingError.Format(ex)));
            }

            var previewDir = _remoteModules.ResolvePreviewDirectory(moduleModel);
            ModuleDetailModel detail;
            // Detail comes from the preview directory when its detail file exists. Otherwise a
            // stub is built, flagged with whether a download is needed. For example, with the
            // server enabled and a cache older than the server's version, the flag is true.
            if (_modules.HasDetailFileForDirectory(previewDir, moduleModel.DetailPath))
            {
                detail = _modules.LoadDetail(moduleModel, previewDir);
            }
            else
            {
                var needsDownload = PackInfo.IsServerEnabled
                    && _remoteModules.NeedsDownload(tile.Model.Id, tile.ServerLatestVersion ?? tile.Model.Version);
                detail = _modules.CreateStubDetail(tile.Model, needsDownload);
            }

            // With the server disabled, the preload and clear-cache callbacks are null, so the
            // dialog receives no handler for them.
            Func<Task>? onPreload = PackInfo.IsServerEnabled ? () => PreloadModuleAsync(tile) : null;

            Func<Task<bool>>? onClearCache = PackInfo.IsServerEnabled
                ? () => ClearSingleModuleCacheAsync(moduleModel)
                : null;
            // Clearing the cache is offered only when this module has something cached.
            var canClearCache = PackInfo.IsServerEnabled && _remoteModules.IsModuleCached(moduleModel.Id);

            // An uninstall handler is passed only when the module has uninstall capability under
            // the current server setting.
            var canUninstall = CanUninstallModule(moduleModel);
            Func<Task>? onUninstall = canUninstall
                ? () => UninstallModuleAsync(tile, moduleModel)
                : null;

            // This call can refresh the license and tile availability over the network. Because
            // the call awaits, Modules may have been rebuilt in the meantime, so the tile is
            // looked up again by Id for current IsEnabled and DisabledReason values. The original
            // tile is the fallback.
            var requiresPro = await ResolveRequiresProLicenseAsync(tile);
            tile = Modules.FirstOrDefault(m => m.Model.Id.Equals(tile.Model.Id, StringComparison.OrdinalIgnoreCase))
                ?? tile;

            // ExecuteModuleWithDownloadAsync is passed as the run delegate, so every install
            // started from the dialog goes through its session gate, license check, download and
            // backup checks.
            var dialog = new ModuleDetailDialog(
                moduleModel,
                detail,
                ExecuteModuleWithDownloadAsync,
                tile.IsEnabled,
                requiresPro,
                tile.DisabledReason,
                PurchaseLicense,
                moduleLease,
                onPreload,
                PackInfo.IsServerEnabled,
                onClearCache,
                canClearCache,
                onUninstall,
                canUninstall)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            moduleLease = null;
            Mouse.OverrideCursor = null;
            dialog.ShowDialog();

            RefreshModuleVersions();
        }
        catch (Exception ex)
        {
            LogError(UserFacingError.Format(ex), ex);
            MessageBox.Show(UserFacingError.Format(ex), LocText.T("Dlg.Module"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            moduleLease?.Dispose();
        }
    }

    /// <summary>
    /// Preloads one module into the cache inside its own ExecutionDialog. IsPreloadBusy blocks a
    /// second start for the same tile until the finally resets it. A cancel is shown only in the
    /// dialog, not in the activity log.
    /// </summary>
    [RelayCommand]
    private async Task PreloadModuleAsync(ModuleTileViewModel? tile)
    {
        if (tile is null || !tile.CanPreload || tile.IsPreloadBusy)
        {
            return;
        }

        if (!PackInfo.IsServerEnabled)
        {
            MessageBox.Show(LocText.T("Msg.PreloadUnavailable"), LocText.T("Dlg.Preload"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Set before the dialog appears and cleared in finally, so the flag cannot stay stuck
        // after a failure.
        tile.IsPreloadBusy = true;
        var execDlg = new ExecutionDialog(LocText.T("Exec.Preload", tile.Title))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        execDlg.Show();

        try
        {
            await PreloadModuleCoreAsync(tile, execDlg.LogProgress, execDlg.ProgressReporter, execDlg.CancellationToken);
            execDlg.MarkCompleted();
            // Refreshed before logging so the tile shows its cached state as soon as the success
            // line appears.
            RefreshPreloadCacheState();
            LogOk(LocText.T("Log.PreloadDone", tile.Model.Id));
        }
        catch (OperationCanceledException)
        {
            execDlg.ReportError(LocText.T("Common.Cancelled"));
        }
        catch (Exception ex)
        {
            execDlg.ReportError(UserFacingError.Format(ex));
            LogError(LocText.T("Log.PreloadFailed", tile.Model.Id, UserFacingError.Format(ex)), ex);
        }
        finally
        {
            tile.IsPreloadBusy = false;
        }
    }

    /// <summary>
    /// Uninstall capability depends on the server setting: with the server enabled, a module can
    /// qualify even without a local script, because the bundle can be downloaded.
    /// </summary>
    private bool CanUninstallModule(ModuleTileModel tile) =>
        ModuleRepository.HasUninstallCapability(tile, PackInfo.IsServerEnabled);

    /// <summary>
    /// Checks run in order: connection (or simulation), script availability, confirmation, then the
    /// session gate. After that the module is resolved, which may download or decrypt it, and
    /// uninstalled. Only then are installed versions refreshed.
    /// </summary>
    private async Task UninstallModuleAsync(ModuleTileViewModel tileVm, ModuleTileModel moduleModel)
    {
        if (_connection.Status != ConnectionStatus.Connected && !IsUsingSimulatedDevice)
        {
            MessageBox.Show(
                LocText.T("Msg.ConnectBeforeUninstall"),
                LocText.T("Uninstall.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // With no local uninstall script and the server disabled, nothing could supply the script.
        // With the server enabled, ResolveModuleForUninstallAsync may still download it.
        if (ModuleUninstallService.ResolveUninstallScriptPath(moduleModel) is null && !PackInfo.IsServerEnabled)
        {
            MessageBox.Show(
                LocText.T("Msg.UninstallScriptMissing"),
                LocText.T("Uninstall.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirm = new ModuleUninstallConfirmDialog(moduleModel.LocalizedTitle)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (confirm.ShowDialog() != true)
        {
            return;
        }

        // TryAcquireAsync returns null while another install or uninstall holds the gate. The
        // using declaration releases the gate when the method exits, after the finally below.
        using var session = await InstallSessionGate.TryAcquireAsync();
        if (session is null)
        {
            MessageBox.Show(
                LocText.T("Common.InstallInProgress"),
                LocText.T("Uninstall.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var execDlg = new ExecutionDialog(LocText.T("Exec.Uninstall", moduleModel.LocalizedTitle))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        execDlg.Show();

        MaterializedModuleLease? lease = null;
        try
        {
            // The lease, when there is one, keeps the decrypted module files available. It is
            // disposed in the finally only after the uninstall scripts have run.
            var (resolved, newLease) = await ResolveModuleForUninstallAsync(tileVm, moduleModel, execDlg.LogProgress, execDlg.CancellationToken);
            lease = newLease;

            // GetDeviceId is read at call time, so it can be "" when no valid serial is known.
            await _moduleUninstall.UninstallModuleAsync(
                resolved,
                GetDeviceId(),
                PackInfo.ServerUrl,
                execDlg.LogProgress,
                execDlg.ProgressReporter,
                execDlg.CancellationToken,
                IsUsingSimulatedDevice);

            execDlg.MarkCompleted();
            RefreshModuleVersions();
            LogOk(LocText.T("Log.Uninstalled", resolved.Id));
        }
        catch (OperationCanceledException)
        {
            execDlg.ReportError(LocText.T("Common.Cancelled"));
        }
        catch (Exception ex)
        {
            execDlg.ReportError(UserFacingError.Format(ex));
            LogError(LocText.T("Log.UninstallError", moduleModel.Id, UserFacingError.Format(ex)), ex);
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>
    /// Removes every uninstallable X50Plus module, one at a time, in a single session. The device's
    /// health is checked before the run and after each module, with recovery attempts. The trip
    /// reboots once if any removed module needs it, runs a final recovery sweep, and removes
    /// leftover ledger packages. On-device installer artifacts and the ledger are cleared only when
    /// the trip finishes cleanly.
    /// </summary>
    [RelayCommand]
    private async Task DealerTripUninstallAsync()
    {
        // The command is a silent no-op unless the X50Plus platform is selected.
        if (!IsX50PlusSelected)
        {
            return;
        }

        if (_connection.Status != ConnectionStatus.Connected && !IsUsingSimulatedDevice)
        {
            MessageBox.Show(
                LocText.T("Msg.ConnectBeforeUninstallAll"),
                LocText.T("Dealer.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirm = new DealerTripConfirmDialog
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (confirm.ShowDialog() != true)
        {
            return;
        }

        // The plan comes from LoadTiles, not Modules, so it does not depend on what is currently
        // shown. It uses the server catalog when one is loaded, keeps X50Plus-fitting tiles, and
        // drops those without uninstall capability.
        var allTiles = _modules.LoadTiles(_serverCatalog.Count > 0 ? _serverCatalog : null, PackInfo)
            .Where(t => t.FitsX50Plus)
            .Where(t => ModuleRepository.HasUninstallCapability(t, PackInfo.IsServerEnabled))
            .ToList();
        var skippedPro = 0;
        // Without a PRO license, PRO tiles are left out and only counted, so the trip can warn how
        // many were skipped.
        if (!IsProLicensed)
        {
            skippedPro = allTiles.Count(t => t.Tier == ModuleTier.Pro);
            allTiles = allTiles.Where(t => t.Tier != ModuleTier.Pro).ToList();
        }

        // The highest SortOrder is removed first.
        allTiles = allTiles.OrderByDescending(t => t.SortOrder).ToList();
        if (allTiles.Count == 0)
        {
            MessageBox.Show(
                IsProLicensed ? LocText.T("Detail.NoModulesToRemove") : LocText.T("Detail.NoModulesToRemoveFree"),
                LocText.T("Dealer.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The gate is taken only after confirmation and planning, so showing the dialogs never
        // blocks other sessions.
        using var session = await InstallSessionGate.TryAcquireAsync();
        if (session is null)
        {
            MessageBox.Show(
                LocText.T("Common.InstallInProgress"),
                LocText.T("Dealer.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var execDlg = new ExecutionDialog(LocText.T("Exec.DealerTrip"))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        execDlg.Show();

        var deviceId = GetDeviceId();
        // Counters for the summary. attempted counts modules started, removed counts modules that
        // succeeded, and failed counts modules that threw a non-cancel error. recovered counts
        // recovery passes that reported Recovered, both per module and in the final sweep. stopped
        // marks a cancel or an unrecoverable device.
        var attempted = 0;
        var removed = 0;
        var failed = 0;
        var recovered = 0;
        var stopped = false;
        var rebootPending = false;

        try
        {
            // The trip does not start if the device is already unhealthy. In simulation this probe
            // is skipped.
            if (!IsUsingSimulatedDevice && !await _recovery.IsDeviceHealthyAsync(execDlg.CancellationToken))
            {
                execDlg.LogProgress.Report(new GcpcmdLog { Level = LogLevel.Error, Message = LocText.T("Trip.DeviceNotReady") });
                execDlg.ReportError(LocText.T("Trip.DeviceNotReadyShort"));
                LogWarn(LocText.T("Trip.AbortedUnhealthy"));
                return;
            }

            if (skippedPro > 0)
            {
                execDlg.LogProgress.Report(new GcpcmdLog
                {
                    Level = LogLevel.Warn,
                    Message = LocText.T("Trip.SkippedPro", skippedPro)
                });
            }

            // The manifest lists module IDs that are on the device. IDs not in the plan are only
            // warned about. For example, a manifest with {a,b,c} and a plan with {a,b} warns about
            // c.
            var manifest = IsUsingSimulatedDevice
                ? null
                : await _deviceModules.TryReadManifestAsync(execDlg.CancellationToken);

            var plannedIds = allTiles.Select(t => t.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var untouched = manifest is null
                ? new List<string>()
                : manifest.Keys.Where(id => !plannedIds.Contains(id)).ToList();
            if (untouched.Count > 0)
            {
                execDlg.LogProgress.Report(new GcpcmdLog
                {
                    Level = LogLevel.Warn,
                    Message = LocText.T("Trip.NotPlanned", string.Join(", ", untouched))
                });
            }

            foreach (var tile in allTiles)
            {
                // A cancel between modules sets stopped and leaves the loop, so the remaining
                // tiles show up as not processed in the summary.
                if (execDlg.CancellationToken.IsCancellationRequested)
                {
                    stopped = true;
                    break;
                }

                attempted++;
                MaterializedModuleLease? lease = null;
                var moduleFailed = false;
                try
                {
                    execDlg.LogProgress.Report(new GcpcmdLog
                    {
                        Level = LogLevel.Info,
                        Message = LocText.T("Trip.ModuleHeader", tile.LocalizedTitle, tile.Id)
                    });

                    // Resolves downloaded or decrypted files per module. Each lease is disposed in
                    // this iteration's finally, before the next module starts.
                    var (resolved, newLease) = await ResolveModuleDirectoryForUninstallAsync(tile, execDlg.LogProgress, execDlg.CancellationToken);
                    lease = newLease;

                    await _moduleUninstall.UninstallModuleAsync(
                        resolved,
                        deviceId,
                        PackInfo.ServerUrl,
                        execDlg.LogProgress,
                        execDlg.ProgressReporter,
                        execDlg.CancellationToken,
                        IsUsingSimulatedDevice,
                        true);

                    // Reboot requests are collected and deferred until the loop ends, so several
                    // modules that need a reboot cause only one.
                    rebootPending |= resolved.RequiresReboot;
                    removed++;
                }
                catch (OperationCanceledException)
                {
                    // A cancel marks the trip as stopped and is rethrown to the outer handler,
                    // which skips the reboot, the sweep and the ledger clearing.
                    stopped = true;
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged in the dialog and the loop continues with the
                    // next module.
                    failed++;
                    moduleFailed = true;
                    execDlg.LogProgress.Report(new GcpcmdLog
                    {
                        Level = LogLevel.Warn,
                        Message = LocText.T("Log.UninstallError", tile.Id, UserFacingError.Format(ex))
                    });
                }
                finally
                {
                    lease?.Dispose();
                }

                if (!IsUsingSimulatedDevice)
                {
                    // Recovery is probed after every module, including failed ones. Healthy means
                    // nothing needed doing, Recovered is counted, and any other outcome stops the
                    // trip.
                    var outcome = (await _recovery.TryRecoverAsync(execDlg.LogProgress, execDlg.CancellationToken)).Outcome;
                    if (outcome != DeviceRecoveryService.RecoveryOutcome.Healthy)
                    {
                        if (outcome == DeviceRecoveryService.RecoveryOutcome.Recovered)
                        {
                            recovered++;
                            // The recovered notice is written only for modules that succeeded,
                            // because a failed module already logged its own warning.
                            if (!moduleFailed)
                            {
                                execDlg.LogProgress.Report(new GcpcmdLog
                                {
                                    Level = LogLevel.Warn,
                                    Message = LocText.T("Trip.ModuleRecovered", tile.Id)
                                });
                            }
                        }
                        else
                        {
                            stopped = true;
                            execDlg.LogProgress.Report(new GcpcmdLog { Level = LogLevel.Error, Message = LocText.T("Trip.StoppedUnhealthy") });
                        }
                    }
                }

                if (stopped)
                {
                    break;
                }
            }

            // The deferred reboot runs once, and only if some removed module requires it and the
            // trip was not stopped.
            if (rebootPending && !stopped && !IsUsingSimulatedDevice)
            {
                execDlg.LogProgress.Report(new GcpcmdLog { Level = LogLevel.Info, Message = LocText.T("Trip.RebootOnce") });
                try
                {
                    await _executor.RebootDeviceAsync(execDlg.LogProgress, execDlg.ProgressReporter, execDlg.CancellationToken);
                }
                catch (TimeoutException)
                {
                    // A reboot timeout does not end the trip.
                }
            }

            if (!IsUsingSimulatedDevice && !stopped)
            {
                // Runs at most 3 recovery passes and stops early once a pass reports Healthy. An
                // outcome other than Recovered stops the trip, and that also skips the sweep.
                for (var pass = 1; pass <= 3; pass++)
                {
                    var outcome = (await _recovery.TryRecoverAsync(execDlg.LogProgress, execDlg.CancellationToken)).Outcome;
                    if (outcome == DeviceRecoveryService.RecoveryOutcome.Healthy)
                    {
                        break;
                    }

                    if (outcome == DeviceRecoveryService.RecoveryOutcome.Recovered)
                    {
                        recovered++;
                    }
                    else
                    {
                        stopped = true;
                        execDlg.LogProgress.Report(new GcpcmdLog { Level = LogLevel.Error, Message = LocText.T("Trip.SweepSkippedUnhealthy") });
                        break;
                    }
                }
            }

            // The lists start empty so that the summary and the completeness check see zero sweep
            // results when the sweep is skipped.
            var swept = new List<string>();
            var sweepFailed = new List<string>();
            if (!IsUsingSimulatedDevice && !stopped)
            {
                (swept, sweepFailed) = await SweepPackPackagesAsync(execDlg.LogProgress, execDlg.CancellationToken);
            }

            // A trip is complete only if it was not stopped, had no module or sweep failures, and
            // reached every planned tile. For example, 5 planned, 5 attempted and 0 failures is
            // complete. A recovery stop after 3 of 5 leaves attempted=3, which is not complete.
            var complete = !stopped && failed == 0 && sweepFailed.Count == 0 && attempted == allTiles.Count;

            // Only a clean trip may forget what is on the device.
            if (complete)
            {
                // Installer artifacts on the device and the package ledger are cleared only here.
                // An incomplete trip keeps the ledger, so a later trip can still sweep the
                // packages that remain.
                await _moduleUninstall.ClearInstallerArtifactsAsync(
                    deviceId,
                    PackInfo.ServerUrl,
                    execDlg.LogProgress,
                    execDlg.CancellationToken);

                _packageLedger.Clear();
            }
            else
            {
                execDlg.LogProgress.Report(new GcpcmdLog { Level = LogLevel.Warn, Message = LocText.T("Trip.LedgerNotCleared") });
            }

            // Dispatcher.Invoke runs the version refresh on the UI thread and waits for it. When
            // the caller is already on that thread, it runs inline.
            Application.Current.Dispatcher.Invoke(RefreshModuleVersions);

            // Tiles never started, for example 8 planned and a stop after 3 attempted gives 5.
            var notProcessed = allTiles.Count - attempted;
            // The summary always states removed against planned. Each other fragment is appended
            // only when its count is non-zero.
            var summary = LocText.T("Trip.SummaryRemoved", removed, allTiles.Count)
                          + (swept.Count > 0 ? LocText.T("Trip.SummarySwept", swept.Count) : "")
                          + (failed > 0 ? LocText.T("Trip.SummaryFailed", failed) : "")
                          + (notProcessed > 0 ? LocText.T("Trip.SummaryNotProcessed", notProcessed) : "")
                          + (sweepFailed.Count > 0 ? LocText.T("Trip.SummarySweepFailed", sweepFailed.Count) : "")
                          + (recovered > 0 ? LocText.T("Trip.SummaryRecovered", recovered) : "");
            // A final health probe decides between an OK and a warning result. Simulation counts
            // as healthy.
            var healthy = IsUsingSimulatedDevice || await _recovery.IsDeviceHealthyAsync(execDlg.CancellationToken);

            execDlg.LogProgress.Report(new GcpcmdLog
            {
                Level = complete && healthy ? LogLevel.Ok : LogLevel.Warn,
                Message = LocText.T("Trip.Result", summary, healthy ? LocText.T("Trip.DeviceHealthy") : LocText.T("Trip.DeviceUnhealthy"))
            });

            if (complete && healthy)
            {
                execDlg.MarkCompleted();
                LogOk(LocText.T("Trip.DoneOk", summary));
            }
            else
            {
                execDlg.ReportError(LocText.T("Trip.DonePartial", summary));
                LogWarn(LocText.T("Trip.DonePartial", summary));
            }
        }
        catch (OperationCanceledException)
        {
            execDlg.ReportError(LocText.T("Common.Cancelled"));
            // Reports how many modules were removed before the cancel, out of the planned total.
            LogWarn(LocText.T("Trip.Cancelled", removed, allTiles.Count));
        }
        catch (Exception ex)
        {
            execDlg.ReportError(UserFacingError.Format(ex));
            LogError(LocText.T("Trip.DoneOk", UserFacingError.Format(ex)), ex);
        }
    }

    /// <summary>
    /// Removes packages recorded in the ledger that are still installed on the device.
    /// </summary>
    private async Task<(List<string> Swept, List<string> SweepFailed)> SweepPackPackagesAsync(
        IProgress<GcpcmdLog> log,
        CancellationToken ct)
    {
        // Returns the lists of removed and still-present packages. An empty ledger returns at once
        // without touching the device.
        var swept = new List<string>();
        var sweepFailed = new List<string>();
        var entries = _packageLedger.AllPackages();
        if (entries.Count == 0)
        {
            return (swept, sweepFailed);
        }

        // A null snapshot means the installed-package list could not be read. The sweep is skipped
        // with a warning, and both lists come back empty.
        var snapshot = await _packageLedger.TrySnapshotAsync(ct);
        if (snapshot is null)
        {
            log.Report(new GcpcmdLog { Level = LogLevel.Warn, Message = LocText.T("Trip.PackageManagerDown") });
            return (swept, sweepFailed);
        }

        // Only packages that are both in the ledger and installed right now are targeted. Ledger
        // entries already gone from the device are ignored here.
        var present = entries.Keys.Where(snapshot.Contains).ToList();
        if (present.Count == 0)
        {
            log.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = LocText.T("Trip.NoPackagesLeft") });
            return (swept, sweepFailed);
        }

        log.Report(new GcpcmdLog
        {
            Level = LogLevel.Info,
            Message = LocText.T("Trip.LeftoverPackages", present.Count, string.Join(", ", present))
        });

        foreach (var package in present)
        {
            ct.ThrowIfCancellationRequested();

            // The name is checked before it is placed into a shell command. A name that fails the
            // check counts as a failed removal, and no command runs for it.
            if (!IsSafePackageName(package))
            {
                sweepFailed.Add(package);
                log.Report(new GcpcmdLog { Level = LogLevel.Warn, Message = LocText.T("Trip.PackageRemoveFailed", package) });
                continue;
            }

            // The first pm uninstall result is not inspected. If pm path still finds the package,
            // a second attempt with --user 0 follows. Success is judged only by the final pm path
            // check.
            await _adb.ShellAsync($"pm uninstall {package}", ct);
            if (await IsPackageStillInstalledAsync(package, ct))
            {
                await _adb.ShellAsync($"pm uninstall --user 0 {package}", ct);
            }

            if (await IsPackageStillInstalledAsync(package, ct))
            {
                sweepFailed.Add(package);
                log.Report(new GcpcmdLog { Level = LogLevel.Warn, Message = LocText.T("Trip.PackageRemoveFailed", package) });
            }
            else
            {
                swept.Add(package);
                log.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = LocText.T("Trip.PackageRemoved", package) });
            }
        }

        // Only packages that were really removed are dropped from the ledger. Failed ones stay
        // recorded for a later sweep.
        _packageLedger.ForgetPackages(swept);
        return (swept, sweepFailed);
    }

    /// <summary>
    /// Allows only ASCII letters, digits, '.' and '_'. For example, "com.example.app" passes, while
    /// "" and "a;b" fail, and so does any name containing '-'.
    /// </summary>
    private static bool IsSafePackageName(string package) =>
        !string.IsNullOrEmpty(package)
        && package.All(c => char.IsAsciiLetterOrDigit(c) || c == '.' || c == '_');

    /// <summary>
    /// pm path prints a "package:" line for each path of an installed package and nothing for a
    /// missing one, so the presence of that prefix means the package is still installed.
    /// </summary>
    private async Task<bool> IsPackageStillInstalledAsync(string package, CancellationToken ct)
    {
        var (_, output) = await _adb.ShellAsync($"pm path {package}", ct);
        return output.Contains("package:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Server bundles are pulled only on demand, so an installed module's directory is often empty.
    /// Uninstall needs the extracted scripts — download the bundle when the uninstall script is missing.
    /// </summary>
    private async Task<(ModuleTileModel Module, MaterializedModuleLease? Lease)> ResolveModuleForUninstallAsync(
        ModuleTileViewModel tileVm,
        ModuleTileModel moduleModel,
        IProgress<GcpcmdLog> log,
        CancellationToken ct)
    {
        // A saved uninstall bundle for this module ID takes priority when it contains an uninstall
        // script. The returned tile is a with-copy whose ModuleDirectory points at the bundle, and
        // no lease is needed.
        var bundleDir = AppPaths.UninstallBundleDirectory(moduleModel.Id);
        if (Directory.Exists(bundleDir))
        {
            var bundleTile = moduleModel with { ModuleDirectory = bundleDir };
            if (ModuleRepository.ResolveUninstallScriptPath(bundleTile) is not null)
            {
                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Info,
                    Message = LocText.T("Log.UninstallScriptFromBundle", moduleModel.Id)
                });
                return (bundleTile, null);
            }
        }

        var module = moduleModel;
        // The bundle is downloaded only when the server is enabled and the cache is older than the
        // server's version, or else the local version.
        if (PackInfo.IsServerEnabled
            && _remoteModules.NeedsDownload(tileVm.Model.Id, tileVm.ServerLatestVersion ?? tileVm.Model.Version))
        {
            log.Report(new GcpcmdLog
            {
                Level = LogLevel.Info,
                Message = LocText.T("Log.DownloadModuleForUninstall", module.Id)
            });

            await _remoteModules.DownloadAndExtractAsync(
                PackInfo,
                module.Id,
                ResolveDeviceIdForInstall(),
                GetConnectedVin(),
                new Progress<string>(msg => log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = msg })),
                null,
                ct);

            // Tiles are reloaded so that the model reflects the freshly extracted files. If the
            // module is not among the shown tiles, for example because another platform is
            // selected, the previous model is used.
            ReloadModulesFromDisk();
            module = Modules.FirstOrDefault(m => m.Model.Id == module.Id)?.Model ?? module;
        }

        // Encrypted modules are decrypted into a lease whose Tile points at the readable files.
        // The caller owns the lease and must dispose it.
        if (_remoteModules.IsEncrypted(module.Id))
        {
            log.Report(new GcpcmdLog
            {
                Level = LogLevel.Info,
                Message = LocText.T("Log.PrepareUninstallScript", module.Id)
            });
            var lease = _remoteModules.Materialize(module.Id, ResolveDeviceIdForInstall(), PackInfo);
            return (lease.Tile, lease);
        }

        return (module, null);
    }

    /// <summary>
    /// Bulk-trip variant: resolves through the shown tile when there is one, otherwise uses the tile as is.
    /// </summary>
    private async Task<(ModuleTileModel Module, MaterializedModuleLease? Lease)> ResolveModuleDirectoryForUninstallAsync(
        ModuleTileModel tile,
        IProgress<GcpcmdLog> log,
        CancellationToken ct)
    {
        // When the tile is not shown in Modules, no download or decryption is attempted and the
        // catalog tile is used as is.
        var tileVm = Modules.FirstOrDefault(m =>
            m.Model.Id.Equals(tile.Id, StringComparison.OrdinalIgnoreCase));
        return tileVm is null
            ? (tile, null)
            : await ResolveModuleForUninstallAsync(tileVm, tile, log, ct);
    }

    /// <summary>
    /// Installs user-picked APK files in a session taken from the shared install gate. Simulation
    /// is enabled on the APK service whenever the simulated device is in use, so the same flow runs
    /// without a device.
    /// </summary>
    [RelayCommand]
    private async Task InstallApkAsync()
    {
        if (_connection.Status != ConnectionStatus.Connected && !IsUsingSimulatedDevice)
        {
            MessageBox.Show(LocText.T("Msg.ConnectBeforeApk"), LocText.T("Dlg.InstallApk"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new InstallApkDialog
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var paths = dialog.SelectedApkPaths;
        if (paths.Count == 0)
        {
            return;
        }

        using var session = await InstallSessionGate.TryAcquireAsync();
        if (session is null)
        {
            MessageBox.Show(LocText.T("Common.InstallInProgress"), LocText.T("Dlg.InstallApk"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var execDlg = new ExecutionDialog(LocText.T("Exec.InstallApk"))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        execDlg.Show();

        // This must be set before InstallAsync runs, because the service reads it during the
        // install.
        _apkInstall.SimulationMode = IsUsingSimulatedDevice;

        try
        {
            await _apkInstall.InstallAsync(
                paths,
                execDlg.LogProgress,
                execDlg.ProgressReporter,
                execDlg.CancellationToken);

            execDlg.MarkCompleted();
            LogOk(LocText.T("Log.ApkInstalled", paths.Count));
        }
        catch (OperationCanceledException)
        {
            execDlg.ReportError(LocText.T("Common.Cancelled"));
            LogWarn(LocText.T("Log.InstallApkCancelled"));
        }
        catch (Exception ex)
        {
            execDlg.ReportError(UserFacingError.Format(ex));
            LogError("Установка APK", ex);
        }
    }

    /// <summary>
    /// Preloads several modules in one ExecutionDialog. When any selected module is PRO, the device
    /// identity is resolved once, before the dialog opens, so any prompt appears at most once, and
    /// it is passed as an override to every module. A failing module is counted and skipped, while
    /// a cancel ends the whole batch.
    /// </summary>
    [RelayCommand]
    private async Task BulkPreloadAsync()
    {
        if (!PackInfo.IsServerEnabled)
        {
            MessageBox.Show(LocText.T("Msg.PreloadUnavailable"), LocText.T("Dlg.Preload"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Refreshed first so that CanPreload and the cached flags shown in the picker match the
        // current cache.
        RefreshPreloadCacheState();

        var items = Modules.Where(m => m.CanPreload).Select(m => new BulkPreloadItemViewModel(m)).ToList();
        if (items.Count == 0)
        {
            MessageBox.Show(LocText.T("Msg.PreloadNoModules"), LocText.T("Dlg.Preload"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var picker = new BulkPreloadDialog(items)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (picker.ShowDialog() != true)
        {
            return;
        }

        var selected = picker.SelectedItems;
        if (selected.Count == 0)
        {
            return;
        }

        string? deviceId;
        if (selected.Any(i => i.IsPro))
        {
            deviceId = await EnsureDeviceIdForProPreloadAsync();
            // A null identity means the user backed out or the license was rejected, so the batch
            // never starts.
            if (deviceId is null)
            {
                return;
            }
        }
        else
        {
            deviceId = ResolveOptionalPreloadDeviceId();
        }

        var execDlg = new ExecutionDialog(LocText.T("Exec.PreloadModules"))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        execDlg.Show();

        var failed = 0;
        try
        {
            foreach (var item in selected)
            {
                if (execDlg.CancellationToken.IsCancellationRequested)
                {
                    // Ends the batch as cancelled, as a cancel during a module does.
                    throw new OperationCanceledException(execDlg.CancellationToken);
                }

                execDlg.LogProgress.Report(new GcpcmdLog
                {
                    Level = LogLevel.Info,
                    Message = $"── {item.Title} ──"
                });

                try
                {
                    await PreloadModuleCoreAsync(
                        item.Module,
                        execDlg.LogProgress,
                        execDlg.ProgressReporter,
                        execDlg.CancellationToken,
                        deviceIdOverride: deviceId);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failure is logged with the module ID and the loop moves on to the next
                    // selected module.
                    failed++;
                    execDlg.LogProgress.Report(new GcpcmdLog
                    {
                        Level = LogLevel.Error,
                        Message = $"{item.Module.Model.Id}: {UserFacingError.Format(ex)}"
                    });
                }
            }

            RefreshPreloadCacheState();
            // Any failure turns the result into a partial one. For example, 1 failure out of 4
            // reports errors for 1 of 4.
            if (failed == 0)
            {
                execDlg.MarkCompleted();
                LogOk(LocText.T("Log.PreloadFinished", selected.Count));
            }
            else
            {
                execDlg.ReportError(LocText.T("Log.PreloadPartial", failed, selected.Count));
                LogWarn(LocText.T("Log.PreloadErrors", failed, selected.Count));
            }
        }
        catch (OperationCanceledException)
        {
            execDlg.ReportError(LocText.T("Common.Cancelled"));
        }
    }

    /// <summary>
    /// Downloads one module into the cache. It resolves the identity first (required for PRO
    /// modules, optional otherwise), fetches a preview, and then downloads and extracts unless the
    /// cache is already current. Tiles are reloaded afterwards, so Modules is rebuilt.
    /// </summary>
    private async Task PreloadModuleCoreAsync(
        ModuleTileViewModel tile,
        IProgress<GcpcmdLog> log,
        IProgress<GcpcmdProgress> progress,
        CancellationToken ct,
        string? deviceIdOverride = null)
    {
        string? deviceId = deviceIdOverride;
        if (IsProModule(tile))
        {
            deviceId ??= await EnsureDeviceIdForProPreloadAsync(ct);
            if (deviceId is null)
            {
                // A missing PRO identity is thrown as OperationCanceledException, so callers treat
                // it as a cancel rather than as an error.
                throw new OperationCanceledException(LocText.T("Err.NeedDeviceIdOrVin"));
            }
        }
        else
        {
            deviceId ??= ResolveOptionalPreloadDeviceId();
        }

        var serverVersion = tile.ServerLatestVersion ?? tile.Model.Version;
        // The identity used for the API can differ from deviceId: a connected device always wins
        // over the override, as ResolvePreloadApiIdentity shows.
        var apiIdentity = ResolvePreloadApiIdentity(deviceId);

        try
        {
            // A preview failure other than a cancel is only warned about. The download below still
            // runs.
            await _remoteModules.EnsurePreviewAsync(
                PackInfo,
                tile.Model,
                apiIdentity.DeviceId ?? apiIdentity.Vin,
                serverVersion,
                new Progress<string>(m => log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = m })),
                ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Report(new GcpcmdLog { Level = LogLevel.Warn, Message = LocText.T("Log.Preview", UserFacingError.Format(ex)) });
        }

        // When the cache already holds the server version, no download happens, but the preview
        // above has already run.
        if (!_remoteModules.NeedsDownload(tile.Model.Id, serverVersion))
        {
            log.Report(new GcpcmdLog
            {
                Level = LogLevel.Ok,
                Message = LocText.T("Log.ModuleAlreadyCached", tile.Model.Id, serverVersion)
            });
            return;
        }

        log.Report(new GcpcmdLog
        {
            Level = LogLevel.Info,
            Message = LocText.T("Log.DownloadingModule", tile.Model.Id, serverVersion)
        });
        progress.Report(new GcpcmdProgress { Percent = 0, Message = LocText.T("Log.PrepareDownload") });

        await _remoteModules.DownloadAndExtractAsync(
            PackInfo,
            tile.Model.Id,
            apiIdentity.DeviceId,
            apiIdentity.Vin,
            new Progress<string>(m => log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = m })),
            progress,
            ct);

        ReloadModulesFromDisk();
        log.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = LocText.T("Log.ModuleCached", tile.Model.Id) });
    }

    /// <summary>
    /// Finds an identity licensed for PRO preload, trying in order: the dev unlock, a connected
    /// identity that is already licensed, a connected identity the server accepts, the cached
    /// active license, and the stored pair refreshed against the server. If none works, the user is
    /// prompted. Each success saves the identity. The result is null when the user cancels, enters
    /// nothing, or the server rejects the entry without the dev unlock.
    /// </summary>
    private async Task<string?> EnsureDeviceIdForProPreloadAsync(CancellationToken ct = default)
    {
        if (PackInfo.DevUnlockPro)
        {
            return ResolvePreloadDeviceId();
        }

        var connectedSerial = GetConnectedDeviceIdForLicense();
        var connectedVin = GetConnectedVin();
        var resolved = _license.ResolvePreloadLicenseIdentifier(PackInfo, connectedSerial, connectedVin);
        if (resolved is not null
            && _license.IsInstallLicensed(PackInfo, connectedSerial, connectedVin))
        {
            // The refresh result is ignored here because the local license check already passed.
            // The refresh only updates cached state.
            await _license.RefreshPreloadLicenseAsync(PackInfo, connectedSerial, connectedVin, GetConnectedProductModel(), ct);
            _preloadDeviceId.Save(new LicenseIdentity(connectedSerial, connectedVin));
            return resolved;
        }

        // Item1 is the active flag of the refresh result; the full tuple is deconstructed as
        // (valid, verdict) further down.
        if ((DeviceIdService.IsValid(connectedSerial) || connectedVin is not null)
            && (await _license.RefreshPreloadLicenseAsync(PackInfo, connectedSerial, connectedVin,
                GetConnectedProductModel(), ct)).Item1)
        {
            var validated = _license.GetActivePreloadLicensedDeviceId();
            if (validated is not null)
            {
                _preloadDeviceId.Save(_license.GetPreloadLicenseIdentity());
                return validated;
            }
        }

        var cached = _license.GetActivePreloadLicensedDeviceId();
        // Reuses the cached active preload license without a server call.
        if (LicenseService.IsLicenseIdentifier(cached))
        {
            return cached;
        }

        var stored = _preloadDeviceId.LoadPair();
        if (stored.DeviceId is not null || stored.Vin is not null)
        {
            if ((await _license.RefreshPreloadLicenseAsync(PackInfo, stored.DeviceId, stored.Vin, null, ct)).Item1)
            {
                _preloadDeviceId.Save(_license.GetPreloadLicenseIdentity());
                // The stored device ID is returned before the VIN when both exist.
                return stored.DeviceId ?? stored.Vin;
            }
        }

        // The prompt is prefilled with the first known candidate: the resolved identifier, then
        // the connected VIN, connected serial, stored ID and stored VIN.
        var prompt = new DeviceIdPromptDialog(
            resolved ?? connectedVin ?? connectedSerial ?? stored.DeviceId ?? stored.Vin,
            null)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (prompt.ShowDialog() != true)
        {
            return null;
        }

        // The entry is split into a device ID and a VIN. If neither part is recognized, the method
        // returns null.
        var entered = LicenseService.SplitLicenseIdentifier(prompt.DeviceId);
        if (entered.DeviceId is null && entered.Vin is null)
        {
            return null;
        }

        var preloadIdentity = _license.GetPreloadLicenseIdentity();
        // Entered parts override, and a missing part comes from the current preload identity. For
        // example, entering only a VIN keeps the previously known device ID.
        var identity = new LicenseIdentity(
            entered.DeviceId ?? preloadIdentity.DeviceId,
            entered.Vin ?? preloadIdentity.Vin);

        // Manual entry is checked against the server without a product model.
        var (valid, verdict) = await _license.RefreshPreloadLicenseAsync(
            PackInfo,
            identity.DeviceId,
            identity.Vin,
            null,
            ct);

        if (!valid && !PackInfo.DevUnlockPro)
        {
            MessageBox.Show(
                LocText.T("Msg.ProLicenseNotFound", verdict),
                LocText.T("Dlg.PreloadPro"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return null;
        }

        var preloadIdentityAfter = _license.GetPreloadLicenseIdentity();
        // Saves the identity the license service now holds when it has one, otherwise the identity
        // that was entered. The return value follows the same preference.
        _preloadDeviceId.Save(preloadIdentityAfter.DeviceId is not null || preloadIdentityAfter.Vin is not null
            ? preloadIdentityAfter
            : identity);
        return preloadIdentityAfter.DeviceId ?? preloadIdentityAfter.Vin
            ?? identity.DeviceId ?? identity.Vin;
    }

    /// <summary>
    /// Identity for preview and download calls: the connected device first, then the override,
    /// then the cached preload license, then the stored pair.
    /// </summary>
    private LicenseIdentity ResolvePreloadApiIdentity(string? deviceIdOverride = null)
    {
        // Any connected identity, whether a valid serial or a VIN, is used as is and the other
        // sources are skipped.
        var connectedSerial = GetConnectedDeviceIdForLicense();
        var connectedVin = GetConnectedVin();
        if (DeviceIdService.IsValid(connectedSerial) || connectedVin is not null)
        {
            return new LicenseIdentity(connectedSerial, connectedVin);
        }

        if (!string.IsNullOrWhiteSpace(deviceIdOverride))
        {
            // The override fills one half and the license service's preload identity fills the
            // other. For example, an override that is a VIN yields the preload device ID with that
            // VIN.
            var fromOverride = LicenseService.SplitLicenseIdentifier(deviceIdOverride);
            var install = _license.GetPreloadLicenseIdentity();
            if (fromOverride.DeviceId is not null)
            {
                return new LicenseIdentity(fromOverride.DeviceId, install.Vin);
            }

            if (fromOverride.Vin is not null)
            {
                return new LicenseIdentity(install.DeviceId, fromOverride.Vin);
            }
        }

        var preloadIdentity = _license.GetPreloadLicenseIdentity();
        if (preloadIdentity.DeviceId is not null || preloadIdentity.Vin is not null)
        {
            return preloadIdentity;
        }

        var stored = _preloadDeviceId.LoadPair();
        // The stored pair is the last resort, and both of its parts can be null.
        return stored;
    }

    private string? ResolveOptionalPreloadDeviceId() => ResolvePreloadDeviceId();

    /// <summary>
    /// The catalog tier wins over the local tile tier. It matches "pro" ignoring case, so "PRO"
    /// counts as well. Without a catalog entry, the tile's own Tier decides.
    /// </summary>
    private bool IsProModule(ModuleTileViewModel tile)
    {
        var cat = _serverCatalog.FirstOrDefault(c => c.Id.Equals(tile.Model.Id, StringComparison.OrdinalIgnoreCase));
        if (cat is not null)
        {
            return cat.Tier.Equals("pro", StringComparison.OrdinalIgnoreCase);
        }

        return tile.Model.Tier == ModuleTier.Pro;
    }

    /// <summary>
    /// Returns true when a PRO module cannot be used right now. A non-PRO module or the dev unlock
    /// returns false, and no identity at all returns true. With the server enabled, the license is
    /// refreshed first (failures only warn), which also updates IsProLicensed, the status text and
    /// tile availability.
    /// </summary>
    private async Task<bool> ResolveRequiresProLicenseAsync(
        ModuleTileViewModel tile,
        CancellationToken ct = default)
    {
        if (!IsProModule(tile))
        {
            return false;
        }

        if (PackInfo.DevUnlockPro)
        {
            return false;
        }

        var connectedDeviceId = GetConnectedDeviceIdForLicense();
        var connectedVin = GetConnectedVin();
        if (!DeviceIdService.IsValid(connectedDeviceId) && connectedVin is null)
        {
            return true;
        }

        if (PackInfo.IsServerEnabled)
        {
            try
            {
                await _license.RefreshInstallLicenseAsync(PackInfo, connectedDeviceId, connectedVin, GetConnectedProductModel(), ct);
            }
            catch (Exception ex)
            {
                LogWarn(LocText.T("Log.LicenseCheck", UserFacingError.Format(ex)));
            }

            RefreshInstallLicenseState();
            RefreshLicenseUi();
            UpdateModuleAvailability();
        }

        // Decided from the license service's state, which the refresh above may have just updated.
        return _license.RequiresProPurchase(PackInfo, connectedDeviceId, connectedVin);
    }

    /// <summary>
    /// With the server disabled, every preload flag is cleared. Otherwise every tile can be
    /// preloaded, IsCached reflects any cached copy, and NeedsPreload compares the cache with the
    /// server's latest version, or the tile's version when none is known.
    /// </summary>
    private void RefreshPreloadCacheState()
    {
        foreach (var tile in Modules)
        {
            if (!PackInfo.IsServerEnabled)
            {
                tile.CanPreload = false;
                tile.IsCached = false;
                tile.NeedsPreload = false;
                continue;
            }

            tile.CanPreload = true;
            var serverVersion = tile.ServerLatestVersion ?? tile.ModuleVersion;
            tile.IsCached = _remoteModules.IsModuleCached(tile.Model.Id);
            tile.NeedsPreload = _remoteModules.NeedsDownload(tile.Model.Id, serverVersion);
        }
    }

    /// <summary>
    /// The run delegate handed to the module dialog. It takes the install gate, checks the PRO
    /// license, downloads if needed, decrypts encrypted modules into a lease, resolves options,
    /// enforces the backup requirement, and runs the scripts. Failures are logged and rethrown so
    /// the dialog shows them. The lease is disposed in every case.
    /// </summary>
    private async Task ExecuteModuleWithDownloadAsync(
        ModuleTileModel tile,
        IReadOnlyList<ModuleOptionModel> options,
        IProgress<GcpcmdLog> log,
        IProgress<GcpcmdProgress> progress,
        CancellationToken ct)
    {
        using var session = await InstallSessionGate.TryAcquireAsync(ct);
        if (session is null)
        {
            // Thrown instead of shown as a message box, because the module dialog that called this
            // is the one that reports errors.
            throw new InvalidOperationException(LocText.T("Err.InstallInProgress"));
        }

        MaterializedModuleLease? lease = null;
        try
        {
            var tileVm = Modules.FirstOrDefault(m =>
                m.Model.Id.Equals(tile.Id, StringComparison.OrdinalIgnoreCase));
            // For a shown tile, the catalog tier applies through IsProModule. Otherwise the
            // model's own tier is used.
            var isProModule = tileVm is not null ? IsProModule(tileVm) : tile.Tier == ModuleTier.Pro;

            if (isProModule)
            {
                await EnsureInstallLicenseForConnectedDeviceAsync(ct);
            }

            var installDeviceId = ResolveDeviceIdForInstall();

            var moduleModel = tile;
            var serverVersion = tileVm?.ServerLatestVersion ?? tile.Version;
            if (PackInfo.IsServerEnabled && _remoteModules.NeedsDownload(tile.Id, serverVersion))
            {
                var connectedVin = GetConnectedVin();
                // A PRO download needs a device ID or a VIN to identify the license. Without
                // either, the install stops before any download.
                if (isProModule && installDeviceId is null && connectedVin is null)
                {
                    throw new InvalidOperationException(LocText.T("Err.ProModuleNeedsPro"));
                }

                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Info,
                    Message = LocText.T("Log.DownloadingModuleFromServer", tile.Id)
                });
                progress.Report(new GcpcmdProgress { Percent = 0, Message = LocText.T("Log.PrepareDownload") });

                await _remoteModules.DownloadAndExtractAsync(
                    PackInfo,
                    tile.Id,
                    installDeviceId,
                    connectedVin,
                    new Progress<string>(m => log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = m })),
                    progress,
                    ct);

                ReloadModulesFromDisk();
                // After extraction, the refreshed tile model is used when it is shown; otherwise
                // the incoming tile is kept.
                moduleModel = Modules.FirstOrDefault(m => m.Model.Id == tile.Id)?.Model ?? tile;
                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Ok,
                    Message = LocText.T("Log.ModuleDownloaded", tile.Id)
                });
            }

            // Encrypted modules are materialized into a lease before their scripts run.
            if (_remoteModules.IsEncrypted(moduleModel.Id))
            {
                lease = _remoteModules.Materialize(moduleModel.Id, installDeviceId, PackInfo);
                moduleModel = lease.Tile;
            }

            // Options are resolved after decryption, so their script paths are checked against the
            // lease's files. An empty result has no runnable script and is an error.
            var finalOptions = ResolveInstallOptions(moduleModel, options);
            if (finalOptions.Count == 0)
            {
                throw new InvalidOperationException(LocText.T("Err.NoInstallScenario"));
            }

            // Simulated script execution follows DevSkipDeviceChecks. IsUsingSimulatedDevice only
            // selects which warning text is shown.
            var simulate = PackInfo.DevSkipDeviceChecks;
            if (simulate)
            {
                log.Report(new GcpcmdLog
                {
                    Level = LogLevel.Warn,
                    Message = IsUsingSimulatedDevice ? LocText.T("Log.SimulationDevice") : LocText.T("Log.SimulationDev")
                });
            }

            // A false result means no device, a refused backup or an incomplete backup. The reason
            // is already logged in the dialog, so the method returns without an error.
            if (!await EnsureBackupBeforeInstallAsync(moduleModel, log, ct))
            {
                return;
            }

            await ExecuteScriptsAsync(moduleModel, finalOptions, log, progress, ct, simulate);
        }
        catch (Exception ex)
        {
            LogError(LocText.T("Log.ModuleError", tile.Id, UserFacingError.Format(ex)), ex);
            throw;
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>
    /// Turns the dialog's requested options into options with existing script files, trying rules
    /// in order. The requested options are used as they are if all exist. Otherwise, on the
    /// module's detail, it tries a locale/timezone script, the generic "install" request, matching
    /// by ID, a single-option module, and the bare detail script. Last come all detail options
    /// whose scripts exist. An empty result means nothing runnable.
    /// </summary>
    private static IReadOnlyList<ModuleOptionModel> ResolveInstallOptions(
        ModuleTileModel tile,
        IReadOnlyList<ModuleOptionModel> requested)
    {
        // With an empty request, All is true, so the empty list comes straight back, and the
        // caller reports that no install scenario exists.
        if (requested.All(o => !string.IsNullOrWhiteSpace(o.ScriptPath) && File.Exists(o.ScriptPath)))
        {
            return requested;
        }

        var repo = new ModuleRepository();
        var detail = repo.LoadDetail(tile);

        // Locale/timezone modules run one script. The first request's ID, name, locale and
        // timezone are kept, with "locale-tz" as the default ID.
        if (detail.Type == "localeTz" && !string.IsNullOrWhiteSpace(detail.ScriptPath))
        {
            var firstReq = requested.FirstOrDefault();
            if (File.Exists(detail.ScriptPath))
            {
                return new[]
                {
                    new ModuleOptionModel
                    {
                        Id = firstReq?.Id ?? "locale-tz",
                        Name = firstReq?.Name ?? LocText.T("Opt.Apply"),
                        Description = firstReq?.Description ?? "",
                        ScriptPath = detail.ScriptPath,
                        LocaleTag = firstReq?.LocaleTag,
                        TimezoneId = firstReq?.TimezoneId
                    }
                };
            }
        }

        // A lone "install" request maps to the detail's only option when its script exists,
        // otherwise to the detail script under the requested name.
        if (requested.Count == 1 && requested[0].Id == "install")
        {
            if (detail.Options.Count == 1 && File.Exists(detail.Options[0].ScriptPath))
            {
                return detail.Options;
            }

            if (!string.IsNullOrWhiteSpace(detail.ScriptPath) && File.Exists(detail.ScriptPath))
            {
                return new[]
                {
                    new ModuleOptionModel
                    {
                        Id = "install",
                        Name = requested[0].Name,
                        Description = requested[0].Description,
                        ScriptPath = detail.ScriptPath
                    }
                };
            }
        }

        // Each request is matched by ID to a disk option. The disk wins for everything except
        // LocaleTag and TimezoneId, where the request's value wins. For example, a request for "a"
        // with LocaleTag "de-DE" gets disk option a's script with "de-DE". Unmatched requests pass
        // through, and any request without an existing script is dropped.
        if (requested.Count > 0 && detail.Options.Count > 0)
        {
            var resolved = requested
                .Select(r =>
                {
                    var disk = detail.Options.FirstOrDefault(o =>
                        o.Id.Equals(r.Id, StringComparison.OrdinalIgnoreCase));
                    if (disk is null)
                    {
                        return r;
                    }

                    return new ModuleOptionModel
                    {
                        Id = disk.Id,
                        Name = disk.Name,
                        Description = disk.Description,
                        ScriptPath = disk.ScriptPath,
                        IsDefault = disk.IsDefault,
                        RunLast = disk.RunLast,
                        RequiresReboot = disk.RequiresReboot,
                        LocaleTag = r.LocaleTag ?? disk.LocaleTag,
                        TimezoneId = r.TimezoneId ?? disk.TimezoneId
                    };
                })
                .Where(o => !string.IsNullOrWhiteSpace(o.ScriptPath) && File.Exists(o.ScriptPath))
                .ToList();
            if (resolved.Count > 0)
            {
                return resolved;
            }
        }

        if (detail.Type == "single" && detail.Options.Count == 1 && File.Exists(detail.Options[0].ScriptPath))
        {
            return detail.Options;
        }

        // The bare detail script runs under the first request's ID and name, falling back to
        // "install" and the tile's button label.
        if (!string.IsNullOrWhiteSpace(detail.ScriptPath) && File.Exists(detail.ScriptPath))
        {
            var first = requested.FirstOrDefault();
            return new[]
            {
                new ModuleOptionModel
                {
                    Id = first?.Id ?? "install",
                    Name = first?.Name ?? tile.ButtonLabel,
                    ScriptPath = detail.ScriptPath,
                    LocaleTag = first?.LocaleTag,
                    TimezoneId = first?.TimezoneId
                }
            };
        }

        return detail.Options.Where(o => !string.IsNullOrWhiteSpace(o.ScriptPath) && File.Exists(o.ScriptPath)).ToList();
    }

    /// <summary>
    /// Ensures the connected device holds a PRO install license. Without any device ID or VIN, this
    /// throws. With the server disabled, only the local license check counts. With it enabled, the
    /// license is refreshed (updating IsProLicensed and availability), and an inactive result
    /// throws unless the dev unlock is set.
    /// </summary>
    private async Task EnsureInstallLicenseForConnectedDeviceAsync(CancellationToken ct)
    {
        var deviceId = ResolveDeviceIdForInstall();
        var vin = GetConnectedVin();
        if (deviceId is null && vin is null)
        {
            throw new InvalidOperationException(LocText.T("Err.ConnectForProModule"));
        }

        if (!PackInfo.IsServerEnabled)
        {
            if (!_license.IsInstallLicensed(PackInfo, deviceId, vin))
            {
                throw new InvalidOperationException(LocText.T("Err.ProNotConfirmed"));
            }

            return;
        }

        var (active, serverVerdict) = await _license.RefreshInstallLicenseAsync(PackInfo, deviceId, vin, GetConnectedProductModel(), ct);
        RefreshInstallLicenseState();
        UpdateModuleAvailability();

        if (!active && !PackInfo.DevUnlockPro)
        {
            throw new InvalidOperationException(LocText.T("Err.ProLicense", serverVerdict));
        }
    }

    /// <summary>
    /// The only writer of IsProLicensed, computed from the current connected identity.
    /// </summary>
    private void RefreshInstallLicenseState()
    {
        IsProLicensed = _license.IsInstallLicensed(
            PackInfo,
            GetConnectedDeviceIdForLicense(),
            GetConnectedVin());
    }

    /// <summary>
    /// Order: simulation returns the configured serial unconditionally. A dev-mode run with no
    /// connection returns that serial only if it is valid. Otherwise a real connection is required,
    /// and the normalized serial is returned only when valid; anything else gives null.
    /// </summary>
    private string? GetConnectedDeviceIdForLicense()
    {
        if (IsUsingSimulatedDevice)
        {
            return PackInfo.DevSimulateSerial;
        }

        if (PackInfo.DevSkipDeviceChecks && _connection.Status != ConnectionStatus.Connected)
        {
            return DeviceIdService.IsValid(PackInfo.DevSimulateSerial)
                ? PackInfo.DevSimulateSerial
                : null;
        }

        if (_connection.Status != ConnectionStatus.Connected)
        {
            return null;
        }

        var id = DeviceIdService.Normalize(GetDeviceId());
        return DeviceIdService.IsValid(id) ? id : null;
    }

    /// <summary>
    /// Simulation uses the configured VIN, normalized, with a fixed fallback. Without a connection
    /// the result is null, and otherwise it is whatever NormalizeVin makes of the device-reported
    /// VIN.
    /// </summary>
    private string? GetConnectedVin()
    {
        if (IsUsingSimulatedDevice)
        {
            return VinService.NormalizeVin(PackInfo.DevSimulateVin)
                   ?? "LGWEEUA12TEST0001";
        }

        if (_connection.Status != ConnectionStatus.Connected)
        {
            return null;
        }

        return VinService.NormalizeVin(_connection.DeviceInfo?.Vin);
    }

    private string? GetConnectedProductModel()
    {
        if (IsUsingSimulatedDevice)
        {
            return "Coolray L (эмуляция)";
        }

        if (_connection.Status != ConnectionStatus.Connected)
        {
            return null;
        }

        var model = _connection.DeviceInfo?.Model?.Trim();
        // Blank text and the "—" placeholder both become null, so the server never receives the
        // placeholder as a model.
        return string.IsNullOrWhiteSpace(model) || model == "—" ? null : model;
    }

    /// <summary>
    /// Identifier sent to the server when listing modules.
    /// </summary>
    private string? GetServerLicenseIdentifier()
    {
        // With PRO active, the cached license binding is reused when it is a valid device ID or
        // VIN, even if no device is connected. Otherwise the connected serial, then the VIN, is
        // used, and the result is null when neither exists.
        if (IsProLicensed)
        {
            var cachedBinding = _license.LoadInstallCache()?.DeviceId;
            if (DeviceIdService.IsValid(cachedBinding) || VinService.NormalizeVin(cachedBinding) is not null)
            {
                return cachedBinding;
            }
        }

        return GetConnectedDeviceIdForLicense() ?? GetConnectedVin();
    }

    /// <summary>
    /// Only the dev unlock adds the configured serial as a fallback. Otherwise this is just the
    /// connected serial, which can be null.
    /// </summary>
    private string? ResolveDeviceIdForInstall()
    {
        if (PackInfo.DevUnlockPro)
        {
            return GetConnectedDeviceIdForLicense() ?? PackInfo.DevSimulateSerial;
        }

        return GetConnectedDeviceIdForLicense();
    }

    /// <summary>
    /// With the dev unlock, the sources are tried in order: connected serial, active preload
    /// license, stored ID, configured serial. Otherwise the license service's preload identifier is
    /// used, falling back to the connected serial or VIN.
    /// </summary>
    private string? ResolvePreloadDeviceId()
    {
        if (PackInfo.DevUnlockPro)
        {
            return GetConnectedDeviceIdForLicense()
                   ?? _license.GetActivePreloadLicensedDeviceId()
                   ?? _preloadDeviceId.Load()
                   ?? PackInfo.DevSimulateSerial;
        }

        var connectedSerial = GetConnectedDeviceIdForLicense();
        var connectedVin = GetConnectedVin();
        var resolved = _license.ResolvePreloadLicenseIdentifier(PackInfo, connectedSerial, connectedVin);
        if (resolved is not null)
        {
            return resolved;
        }

        return connectedSerial ?? connectedVin;
    }

    /// <summary>
    /// The VIN passed to scripts is tried in order: the connected VIN, then the VIN saved in this
    /// device's profile by PersistVinProfile, then the simulated VIN. For example, a device that
    /// reports no VIN in this session can still use the VIN saved from an earlier connection.
    /// </summary>
    private string? ResolveOptionalVinForGcpcmd(string deviceId)
    {
        var connectedVin = GetConnectedVin();
        if (connectedVin is not null)
        {
            return connectedVin;
        }

        if (!string.IsNullOrWhiteSpace(deviceId) && deviceId != "—")
        {
            var profileVin = VinService.NormalizeVin(_deviceProfiles.Load(deviceId)?.Vin);
            if (profileVin is not null)
            {
                return profileVin;
            }
        }

        if (IsUsingSimulatedDevice)
        {
            return VinService.NormalizeVin(PackInfo.DevSimulateVin) ?? "LGWEEUA12TEST0001";
        }

        return null;
    }

    /// <summary>
    /// Simulation applies only while no real device is connected, so connecting a device switches
    /// every helper that checks this back to real values.
    /// </summary>
    private bool IsUsingSimulatedDevice =>
        PackInfo.UsesSimulatedDevice && _connection.Status != ConnectionStatus.Connected;

    /// <summary>
    /// Versions are captured before ApplyModuleList clears Modules. The maps ignore case, so two
    /// tiles whose IDs differ only by case would make ToDictionary throw.
    /// </summary>
    private void ReloadModulesFromDisk()
    {
        var installedVersions = Modules.ToDictionary(m => m.Model.Id, m => m.InstalledVersion, StringComparer.OrdinalIgnoreCase);
        var serverVersions = Modules.ToDictionary(m => m.Model.Id, m => m.ServerLatestVersion, StringComparer.OrdinalIgnoreCase);
        var tiles = _modules.LoadTiles(_serverCatalog.Count > 0 ? _serverCatalog : null, PackInfo);
        ApplyModuleList(tiles, installedVersions, serverVersions);
    }

    /// <summary>
    /// Rebuilds Modules from tiles that fit SelectedVehicle. Installed and server versions are
    /// carried over by ID, and a catalog entry's version overrides the carried server version.
    /// Afterwards installed versions, availability and preload flags are recomputed for the new
    /// tiles. Null maps default to the current tiles' values.
    /// </summary>
    private void ApplyModuleList(
        IReadOnlyList<ModuleTileModel> tiles,
        IReadOnlyDictionary<string, string?>? installedVersions = null,
        IReadOnlyDictionary<string, string?>? serverVersions = null)
    {
        installedVersions ??= Modules.ToDictionary(m => m.Model.Id, m => m.InstalledVersion, StringComparer.OrdinalIgnoreCase);
        serverVersions ??= Modules.ToDictionary(m => m.Model.Id, m => m.ServerLatestVersion, StringComparer.OrdinalIgnoreCase);
        Modules.Clear();
        foreach (var tile in tiles.Where(t => VehiclePlatformHelper.ModuleFits(t, SelectedVehicle)))
        {
            var vm = new ModuleTileViewModel(tile);
            if (installedVersions.TryGetValue(tile.Id, out var ver))
            {
                vm.InstalledVersion = ver;
            }

            if (serverVersions.TryGetValue(tile.Id, out var serverVer))
            {
                vm.ServerLatestVersion = serverVer;
            }

            var cat = _serverCatalog.FirstOrDefault(c => c.Id.Equals(tile.Id, StringComparison.OrdinalIgnoreCase));
            if (cat is not null)
            {
                vm.ServerLatestVersion = cat.Version;
                if (cat.UpdateAvailable)
                {
                    vm.ServerLatestVersion = cat.Version;
                }
            }

            Modules.Add(vm);
        }

        RefreshModuleVersions();
        UpdateModuleAvailability();
        RefreshPreloadCacheState();
    }

    /// <summary>
    /// Returns true when the module needs no backup, in dev mode, when the backup already covers
    /// it, or when a backup made here covers it. Returns false with a logged reason when no device
    /// is known, when the user declines, or when the backup still has gaps afterwards.
    /// </summary>
    private async Task<bool> EnsureBackupBeforeInstallAsync(ModuleTileModel tile, IProgress<GcpcmdLog> log, CancellationToken ct)
    {
        if (!tile.RequiresBackup || PackInfo.DevSkipDeviceChecks)
        {
            return true;
        }

        var deviceId = GetDeviceId();
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId == "—")
        {
            log.Report(new GcpcmdLog { Level = LogLevel.Error, Message = LocText.T("Log.ConnectForBackup") });
            return false;
        }

        if (IsBackupSatisfied(deviceId, tile))
        {
            return true;
        }

        // The prompt lists the specific backup entries when the module names some, and otherwise
        // asks for a full backup.
        var backupScope = tile.BackupEntryIds.Count > 0
            ? LocText.T("Msg.ModuleNeedsBackup", tile.LocalizedTitle, string.Join(", ", tile.BackupEntryIds))
            : LocText.T("Msg.ModuleNeedsFullBackup", tile.LocalizedTitle);
        var choice = MessageBox.Show(
            backupScope,
            LocText.T("Dlg.BackupBeforeInstall"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (choice != MessageBoxResult.Yes)
        {
            log.Report(new GcpcmdLog { Level = LogLevel.Warn, Message = LocText.T("Log.InstallCancelledNoBackup") });
            return false;
        }

        log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = LocText.T("Log.CreatingBackup") });
        await _backup.SupplementEntriesAsync(
            deviceId,
            tile.BackupEntryIds,
            new Progress<string>(m => log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = m })),
            ct);

        // Refreshed here so that the IsBackupComplete value read by UpdateModuleAvailability and
        // IsBackupSatisfied reflects the new files.
        RefreshBackupStatus();
        UpdateModuleAvailability();

        if (IsBackupSatisfied(deviceId, tile))
        {
            log.Report(new GcpcmdLog { Level = LogLevel.Ok, Message = LocText.T("Log.BackupReady") });
            return true;
        }

        log.Report(new GcpcmdLog { Level = LogLevel.Error, Message = LocText.T("Log.BackupIncomplete") });
        MessageBox.Show(
            LocText.T("Msg.BackupFilesMissing"),
            LocText.T("Dlg.Backup"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Modules that name specific entries need only those entries. Otherwise the whole backup must
    /// be complete.
    /// </summary>
    private bool IsBackupSatisfied(string deviceId, ModuleTileModel tile)
    {
        return tile.BackupEntryIds.Count > 0
            ? _backup.HasBackupEntries(deviceId, tile.BackupEntryIds)
            : _backup.GetStatus(deviceId) == BackupStatusKind.Complete;
    }

    /// <summary>
    /// Runs each option's script in order, with per-option variables. It then saves the uninstall
    /// bundle, records the packages the scripts added, and stores the installed version. After that
    /// it writes the device manifest, reports the install to the server and writes the license
    /// file. A reboot comes last when needed. A failing script stops everything after it.
    /// </summary>
    private async Task ExecuteScriptsAsync(
        ModuleTileModel tile,
        IReadOnlyList<ModuleOptionModel> options,
        IProgress<GcpcmdLog> log,
        IProgress<GcpcmdProgress> progress,
        CancellationToken ct,
        bool simulate = false)
    {
        var deviceId = GetDeviceId();
        // Taken before any script runs, so the difference afterwards shows exactly what the
        // scripts installed. In simulation, or when the package list cannot be read, package
        // recording is skipped.
        var packagesBefore = simulate ? null : await _packageLedger.TrySnapshotAsync(ct);

        // The executor is shared with the restore and trip reboots. The finally resets the flag so
        // that later calls on it are not simulated.
        _executor.SimulationMode = simulate;
        try
        {
            foreach (var option in options)
            {
                log.Report(new GcpcmdLog { Level = LogLevel.Info, Message = $"▶ {option.Name}" });

                // Variable names ignore case. LOCALE and TIMEZONE are set only when the option
                // carries them, and VIN is set only when one can be resolved.
                var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(option.LocaleTag))
                {
                    variables["LOCALE"] = option.LocaleTag;
                }

                if (!string.IsNullOrWhiteSpace(option.TimezoneId))
                {
                    variables["TIMEZONE"] = option.TimezoneId;
                }

                var vinForRun = ResolveOptionalVinForGcpcmd(deviceId);
                if (vinForRun is not null)
                {
                    variables["VIN"] = vinForRun;
                }

                var context = new GcpcmdContext
                {
                    AdbPath = _adb.AdbPath,
                    ModuleDirectory = tile.ModuleDirectory,
                    BackupDirectory = string.IsNullOrWhiteSpace(GetDeviceId()) ? null : AppPaths.DeviceBackupDirectory(GetDeviceId()),
                    DeviceId = GetDeviceId(),
                    PackVersion = PackInfo.PackVersion,
                    Variables = variables
                };

                await _executor.ExecuteFileAsync(option.ScriptPath, context, log, progress, ct);
            }

            ModuleRepository.TrySaveUninstallBundle(tile);

            // A module's .bat can install packages and never revoke them. Record
            // exactly what its scripts added, snapshot-to-snapshot, so the whole
            // tile is removable as one unit.
            if (packagesBefore is not null)
            {
                var packagesAfter = await _packageLedger.TrySnapshotAsync(ct);
                if (packagesAfter is not null)
                {
                    // For example, before={a,b} and after={a,b,c} records c under this tile.
                    // Packages removed by the scripts are not tracked.
                    var installed = packagesAfter.Except(packagesBefore, StringComparer.OrdinalIgnoreCase).ToList();
                    if (installed.Count > 0)
                    {
                        _packageLedger.Record(tile.Id, installed);
                        log.Report(new GcpcmdLog
                        {
                            Level = LogLevel.Info,
                            Message = LocText.T("Log.ModulePackages", tile.Id, string.Join(", ", installed))
                        });
                    }
                }
            }

            // The version is recorded locally first. The device manifest, server report and
            // license are written afterwards, and the optional reboot runs last, after all device
            // writes.
            _moduleVersions.SetInstalledVersion(tile.Id, tile.Version);
            Application.Current.Dispatcher.Invoke(RefreshModuleVersions);
            LogInfo(LocText.T("Log.ModuleSaved", tile.Id, tile.Version));

            await TryWriteDeviceModulesManifestSilentlyAsync(deviceId, ct);
            await ReportInstallToServerSilentlyAsync(tile, options, deviceId, ct);
            if (IsProLicensed)
            {
                await TryWriteDeviceLicenseSilentlyAsync(deviceId, ct);
            }

            if (NeedsReboot(tile, options))
            {
                await _executor.RebootDeviceAsync(log, progress, ct);
            }
        }
        finally
        {
            _executor.SimulationMode = false;
        }
    }

    /// <summary>
    /// A reboot is needed if the module or any option that ran asks for one.
    /// </summary>
    private static bool NeedsReboot(ModuleTileModel tile, IReadOnlyList<ModuleOptionModel> options)
    {
        if (tile.RequiresReboot)
        {
            return true;
        }

        return options.Any(o => o.RequiresReboot);
    }

    private async Task ReportInstallToServerSilentlyAsync(
        ModuleTileModel tile,
        IReadOnlyList<ModuleOptionModel> options,
        string deviceId,
        CancellationToken ct)
    {
        // Telemetry is sent only with the server enabled, with a 15-second client timeout.
        if (!PackInfo.IsServerEnabled)
        {
            return;
        }

        try
        {
            using var client = new ServerApiClient(PackInfo, TimeSpan.FromSeconds(15));
            await client.ReportInstallAsync(new InstallReportRequest
            {
                ModuleId = tile.Id,
                ModuleVersion = tile.Version,
                ModuleTier = tile.Tier == ModuleTier.Pro ? "pro" : "free",
                DeviceId = string.IsNullOrWhiteSpace(deviceId) || deviceId == "—" ? null : deviceId,
                ProductModel = GetConnectedProductModel(),
                PackVersion = PackInfo.PackVersion,
                OptionIds = options.Select(o => o.Id).ToList()
            }, ct);
        }
        catch
        {
            // telemetry must never break local installation flow
        }
    }

    /// <summary>
    /// Writes the license file to the device. It runs only for PRO, outside dev mode, while
    /// connected, and with a valid device ID; otherwise it returns without doing anything.
    /// </summary>
    private async Task TryWriteDeviceLicenseSilentlyAsync(string deviceId, CancellationToken ct)
    {
        if (!IsProLicensed || PackInfo.DevSkipDeviceChecks)
        {
            return;
        }

        if (_connection.Status != ConnectionStatus.Connected || string.IsNullOrWhiteSpace(deviceId) || deviceId == "—")
        {
            return;
        }

        if (!DeviceIdService.IsValid(deviceId))
        {
            return;
        }

        await _deviceLicense.TryInstallOnDeviceAsync(deviceId, PackInfo.PackVersion, ct);
    }

    /// <summary>
    /// Same guards as the write above, but it first checks whether the license is already on the
    /// device and writes it only when it is missing.
    /// </summary>
    private async Task TryRepairDeviceLicenseSilentlyAsync(string? deviceId, CancellationToken ct = default)
    {
        if (!IsProLicensed || PackInfo.DevSkipDeviceChecks)
        {
            return;
        }

        if (_connection.Status != ConnectionStatus.Connected || string.IsNullOrWhiteSpace(deviceId) || deviceId == "—")
        {
            return;
        }

        if (!DeviceIdService.IsValid(deviceId))
        {
            return;
        }

        if (await _deviceLicense.IsPresentOnDeviceAsync(ct))
        {
            return;
        }

        await _deviceLicense.TryInstallOnDeviceAsync(deviceId, PackInfo.PackVersion, ct);
    }

    /// <summary>
    /// Writes the module manifest to a connected real device with a valid ID. The server URL is
    /// included only when the server is enabled.
    /// </summary>
    private async Task TryWriteDeviceModulesManifestSilentlyAsync(string deviceId, CancellationToken ct)
    {
        if (PackInfo.DevSkipDeviceChecks)
        {
            return;
        }

        if (_connection.Status != ConnectionStatus.Connected || string.IsNullOrWhiteSpace(deviceId) || deviceId == "—")
        {
            return;
        }

        if (!DeviceIdService.IsValid(deviceId))
        {
            return;
        }

        var serverUrl = PackInfo.IsServerEnabled ? PackInfo.ServerUrl : null;
        await _deviceModules.TryWriteManifestAsync(deviceId, serverUrl, ct);
    }

    /// <summary>
    /// Pulls the installed-version record from the device into the local store. It runs with no
    /// cancellation token, and every error is swallowed. Versions are refreshed even when nothing
    /// was synced, and the count is logged only after a successful sync.
    /// </summary>
    private async Task TrySyncModulesFromDeviceAsync(string? deviceId)
    {
        if (PackInfo.DevSkipDeviceChecks)
        {
            return;
        }

        if (_connection.Status != ConnectionStatus.Connected || string.IsNullOrWhiteSpace(deviceId) || deviceId == "—")
        {
            return;
        }

        if (!DeviceIdService.IsValid(deviceId))
        {
            return;
        }

        try
        {
            var synced = await _deviceModules.SyncFromDeviceAsync(deviceId, CancellationToken.None);
            Application.Current.Dispatcher.Invoke(RefreshModuleVersions);
            if (!synced)
            {
                return;
            }

            var count = _moduleVersions.GetAllInstalledVersions().Count;
            LogInfo(LocText.T("Log.DeviceSync", count));
        }
        catch
        {
            // cache sync must never block connect flow
        }
    }

    /// <summary>
    /// InstalledVersion is taken from the local version store for every shown tile, and is null
    /// when the store has no entry.
    /// </summary>
    private void RefreshModuleVersions()
    {
        foreach (var tile in Modules)
        {
            tile.InstalledVersion = _moduleVersions.GetInstalledVersion(tile.Model.Id);
        }
    }

    /// <summary>
    /// Loads tiles, from the catalog when one is present, and logs where modules come from: the
    /// catalog cache, a pending server catalog, local dev modules, or the cache directory.
    /// </summary>
    private void LoadModules()
    {
        var tiles = _modules.LoadTiles(_serverCatalog.Count > 0 ? _serverCatalog : null, PackInfo);
        ApplyModuleList(tiles);
        LogInfo(LocText.T("Log.ModulesLoaded", tiles.Count, string.Join(", ", tiles.Select(t => t.Id))));
        if (PackInfo.IsServerEnabled)
        {
            LogInfo(_serverCatalog.Count > 0 ? LocText.T("Log.SourceCatalogCache") : LocText.T("Log.WaitingCatalog"));
        }
        else
        {
            if (PackInfo.DevSkipServerChecks)
            {
                LogInfo(LocText.T("Log.DevLocalModules"));
            }
            else
            {
                LogInfo(LocText.T("Log.ModuleCachePath", AppPaths.RemoteModulesDirectory));
            }
        }
    }

    /// <summary>
    /// The event can be raised off the UI thread, so all work is marshalled with Invoke. A connect
    /// starts device sync, server sync and, with PRO just confirmed above, a license repair, all
    /// fire-and-forget. A disconnect only re-reads installed versions.
    /// </summary>
    private void OnConnectionStateChanged()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            RefreshConnectionUi();
            RefreshBackupStatus();
            RefreshInstallLicenseState();
            UpdateModuleAvailability();
            if (_connection.Status == ConnectionStatus.Connected)
            {
                var deviceId = GetDeviceId();
                _ = TrySyncModulesFromDeviceAsync(deviceId);
                _ = SyncWithServerAsync(showUpdateDialog: false);
                if (IsProLicensed)
                {
                    _ = TryRepairDeviceLicenseSilentlyAsync(deviceId);
                }
            }
            else
            {
                RefreshModuleVersions();
            }
        });
    }

    /// <summary>
    /// Fills the status texts from the connection. Simulation shows fixed values and returns early.
    /// Otherwise the status text and brush follow the connection state, and device details come
    /// from DeviceInfo or "—" placeholders. Setting SelectedVehicle here reloads tiles only when
    /// the detected platform differs.
    /// </summary>
    private void RefreshConnectionUi()
    {
        if (IsUsingSimulatedDevice)
        {
            ConnectionStatusText = LocText.T("Status.SimulatedDevice");
            ConnectionStatusBrush = new SolidColorBrush(Color.FromRgb(0x3F, 0xE0, 0xCB));
            DeviceModel = "Coolray L (эмуляция)";
            DeviceManufacturer = "Geely";
            DeviceAndroid = "12";
            DeviceIdText = PackInfo.DevSimulateSerial;
            DeviceIdHintText = LocText.T("Status.DeviceIdSimulated");
            VinText = VinService.NormalizeVin(PackInfo.DevSimulateVin) ?? "LGWEEUA12TEST0001";
            CopyDeviceIdCommand.NotifyCanExecuteChanged();
            return;
        }

        if (PackInfo.DevSkipDeviceChecks && _connection.Status != ConnectionStatus.Connected)
        {
            ConnectionStatusText = LocText.T("Status.TestWithoutDevice");
            ConnectionStatusBrush = Brushes.Gray;
        }
        else
        {
            var (text, brush) = _connection.Status switch
            {
                ConnectionStatus.Connected => (LocText.T("Status.Connected"), new SolidColorBrush(Color.FromRgb(0x3F, 0xE0, 0xCB))),
                ConnectionStatus.Connecting => (LocText.T("Status.Connecting"), Brushes.Goldenrod),
                ConnectionStatus.Unauthorized => (LocText.T("Status.Unauthorized"), Brushes.OrangeRed),
                _ => (LocText.T("Status.NotConnected"), Brushes.IndianRed)
            };
            ConnectionStatusText = text;
            ConnectionStatusBrush = brush;
        }

        var info = _connection.DeviceInfo;
        if (info is not null)
        {
            DeviceModel = string.IsNullOrWhiteSpace(info.Model) ? "—" : info.Model;
            DeviceManufacturer = string.IsNullOrWhiteSpace(info.Manufacturer) ? "—" : info.Manufacturer;
            DeviceAndroid = string.IsNullOrWhiteSpace(info.AndroidVersion) ? "—" : info.AndroidVersion;
            SelectedVehicle = VehiclePlatformHelper.DetectFromDeviceModel(info.Model);
            DeviceIdText = string.IsNullOrWhiteSpace(info.Serial) ? "—" : info.Serial;
            DeviceIdHintText = DeviceIdService.IsValid(info.Serial)
                ? LocText.T("Status.ContactAdminPro")
                : "";
            var normalizedVin = VinService.NormalizeVin(info.Vin);
            VinText = normalizedVin ?? "—";
            // The VIN is saved to the device profile only when both the serial and the VIN are
            // valid, tagged with source "adb". ResolveOptionalVinForGcpcmd reads it back later.
            if (DeviceIdService.IsValid(info.Serial) && normalizedVin is not null)
            {
                PersistVinProfile(info.Serial, normalizedVin, "adb");
            }
        }
        else
        {
            DeviceModel = DeviceManufacturer = DeviceAndroid = DeviceIdText = VinText = "—";
            DeviceIdHintText = "";
        }

        CopyDeviceIdCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// With the server disabled, this only sets the status. Otherwise it refreshes the install
    /// license (when an identity exists), updates the license status text, repairs the device
    /// license when PRO is active, fetches the catalog, and runs the update check against installed
    /// versions. Any exception marks the server unavailable and is logged twice, as a warning and
    /// as a detailed error.
    /// </summary>
    private async Task SyncWithServerAsync(bool showUpdateDialog)
    {
        if (!PackInfo.IsServerEnabled)
        {
            ServerStatusText = LocText.T("Status.ServerDisabled");
            return;
        }

        try
        {
            ServerStatusText = LocText.T("Status.Syncing");
            var connectedDeviceId = GetConnectedDeviceIdForLicense();
            var connectedVin = GetConnectedVin();
            var proActive = false;
            var licenseMessage = LocText.T("Status.ConnectForPro");
            // Without a device ID or VIN, no license call is made and the status asks the user to
            // connect for PRO.
            if (DeviceIdService.IsValid(connectedDeviceId) || connectedVin is not null)
            {
                (proActive, licenseMessage) = await _license.RefreshInstallLicenseAsync(
                    PackInfo,
                    connectedDeviceId,
                    connectedVin,
                    GetConnectedProductModel());
            }

            RefreshInstallLicenseState();
            RefreshLicenseUi();
            UpdateModuleAvailability();
            ServerStatusText = proActive
                ? "PRO ✓ · " + licenseMessage
                : licenseMessage;
            if (proActive)
            {
                LogOk(LocText.T("Log.License", licenseMessage));
                await TryRepairDeviceLicenseSilentlyAsync(connectedDeviceId);
            }
            else if (DeviceIdService.IsValid(connectedDeviceId) || connectedVin is not null)
            {
                LogWarn(LocText.T("Log.License", licenseMessage));
            }
            else
            {
                LogInfo(LocText.T("Log.ConnectForPro"));
            }

            // Called after RefreshInstallLicenseState, so GetServerLicenseIdentifier sees the
            // current IsProLicensed value.
            await FetchAndApplyCatalogAsync(GetServerLicenseIdentifier());

            var manifestVersions = _moduleVersions.GetAllInstalledVersions();
            var check = await _updates.CheckAsync(PackInfo, GetServerLicenseIdentifier(), manifestVersions);
            await ApplyUpdateInfoAsync(check, showUpdateDialog);
        }
        catch (Exception ex)
        {
            ServerStatusText = LocText.T("Status.ServerUnavailable");
            LogWarn(LocText.T("Log.ServerError", UserFacingError.Format(ex)));
            LogError("Синхронизация с сервером", ex);
        }
    }

    /// <summary>
    /// Fetches the catalog, sending the current tile versions. An empty or missing catalog keeps
    /// the previous catalog and tiles with a warning. Errors are logged only. An SSL failure on
    /// older Windows gets an extra hint appended.
    /// </summary>
    private async Task FetchAndApplyCatalogAsync(string? deviceId)
    {
        try
        {
            using var client = new ServerApiClient(PackInfo);
            // This map uses default string comparison, so duplicate IDs throw. The catch below
            // logs that as a catalog warning.
            var moduleVersions = Modules.ToDictionary(m => m.Model.Id, m => m.Model.Version);
            var catalog = await client.FetchCatalogAsync(deviceId, moduleVersions);
            if (catalog?.Modules is null || catalog.Modules.Count == 0)
            {
                LogWarn(LocText.T("Log.CatalogEmpty"));
                return;
            }

            _serverCatalog = catalog.Modules;
            var installedVersions = Modules.ToDictionary(m => m.Model.Id, m => m.InstalledVersion, StringComparer.OrdinalIgnoreCase);
            var tiles = _modules.LoadTiles(_serverCatalog, PackInfo);
            ApplyModuleList(tiles, installedVersions);
            LogOk(LocText.T("Log.CatalogLoaded", catalog.Modules.Count));
        }
        catch (Exception ex)
        {
            var detail = UserFacingError.Format(ex);
            if (UserFacingError.IsSslFailure(ex) && LegacyTlsBootstrap.IsLegacyWindows())
            {
                detail += LocText.T("Log.Win7Tls");
            }

            LogWarn(LocText.T("Log.Catalog", detail));
        }
    }

    /// <summary>
    /// A null check clears the update text and leaves the tiles alone. Otherwise every tile's
    /// ServerLatestVersion is reset, and only modules with a newer version get it back. The method
    /// runs synchronously and returns a completed task.
    /// </summary>
    private Task ApplyUpdateInfoAsync(PackCheckResult? check, bool showDialog)
    {
        if (check is null)
        {
            UpdateStatusText = "";
            return Task.CompletedTask;
        }

        foreach (var tile in Modules)
        {
            tile.ServerLatestVersion = null;
        }

        var parts = new List<string>();
        // Update flags are trusted only when the version is actually newer than the local one.
        if (check.Pack.UpdateAvailable &&
            ModuleVersionComparer.IsNewer(check.Pack.Current, PackInfo.PackVersion))
        {
            parts.Add(LocText.T("Update.Pack", check.Pack.Current));
        }

        if (check.Installer.UpdateAvailable &&
            ModuleVersionComparer.IsNewer(check.Installer.Current, PackInfo.InstallerVersion))
        {
            parts.Add("installer " + check.Installer.Current);
        }

        // A null local version counts as "0.0.0", so any listed version is newer. For example,
        // local 1.2.0 and latest 1.3.0 adds "id → 1.3.0".
        foreach (var upd in check.Modules.Where(m =>
                     m.UpdateAvailable &&
                     ModuleVersionComparer.IsNewer(m.LatestVersion, m.LocalVersion ?? "0.0.0")))
        {
            parts.Add($"{upd.Id} → {upd.LatestVersion}");
            var tile = Modules.FirstOrDefault(m => m.Model.Id.Equals(upd.Id, StringComparison.OrdinalIgnoreCase));
            if (tile is not null)
            {
                tile.ServerLatestVersion = upd.LatestVersion;
            }
        }

        UpdateStatusText = parts.Count > 0
            ? LocText.T("Status.UpdatesAvailable", string.Join(", ", parts))
            : LocText.T("Status.UpToDate");

        if (parts.Count > 0)
        {
            LogInfo(UpdateStatusText);
        }

        // Preload flags are recomputed because ServerLatestVersion just changed for every tile.
        RefreshPreloadCacheState();

        if (showDialog && parts.Count > 0)
        {
            // The pack changelog is preferred when the pack has an update, otherwise the
            // installer's. An empty changelog falls back to the status text.
            var changelog = check.Pack.UpdateAvailable
                ? check.Pack.Changelog
                : check.Installer.Changelog;
            if (string.IsNullOrWhiteSpace(changelog))
            {
                changelog = UpdateStatusText;
            }

            MessageBox.Show(
                LocText.T("Msg.UpdatesAvailable", UpdateStatusText, changelog),
                LocText.T("Dlg.Updates"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Overrides the server status with cached license facts. A valid PRO cache that matches the
    /// current identity shows PRO with the display name when set. A non-PRO cache shows its reason.
    /// With no cache, the status is left unchanged.
    /// </summary>
    private void RefreshLicenseUi()
    {
        var deviceId = GetConnectedDeviceIdForLicense();
        var vin = GetConnectedVin();
        var install = _license.LoadInstallCache();
        if (install?.Pro == true && install.IsValid && _license.IsInstallLicensed(PackInfo, deviceId, vin))
        {
            ServerStatusText = string.IsNullOrWhiteSpace(install.DisplayName)
                ? LocText.T("Status.ProCache")
                : "PRO: " + install.DisplayName;
            return;
        }

        if (install is not null && !install.Pro)
        {
            ServerStatusText = install.Reason ?? LocText.T("Status.NoPro");
        }
    }

    private void LogLicenseStatus()
    {
        if (IsProLicensed)
        {
            LogInfo(PackInfo.DevUnlockPro
                ? LocText.T("Log.ProDevUnlock")
                : LocText.T("Log.ProActive"));
        }
        else
        {
            LogInfo(LocText.T("Log.FreeVersion"));
        }
    }

    /// <summary>
    /// Dev mode treats the backup as complete. Without a device ID, it asks the user to connect.
    /// Otherwise the counts and status from the backup service pick the text and colour, and
    /// IsBackupComplete is set for UpdateModuleAvailability.
    /// </summary>
    private void RefreshBackupStatus()
    {
        if (PackInfo.DevSkipDeviceChecks)
        {
            IsBackupComplete = true;
            BackupStatusText = LocText.T("Status.BackupTestDisabled");
            BackupStatusBrush = Brushes.Gray;
            return;
        }

        var deviceId = GetDeviceId();
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId == "—")
        {
            BackupStatusText = LocText.T("Status.BackupConnect");
            BackupStatusBrush = Brushes.Goldenrod;
            IsBackupComplete = false;
            return;
        }

        var (present, required, _) = _backup.GetCounts(deviceId);
        var status = _backup.GetStatus(deviceId);
        IsBackupComplete = status == BackupStatusKind.Complete;

        var (text, brush) = status switch
        {
            BackupStatusKind.Partial => (LocText.T("Status.BackupPartial", present, required), Brushes.DarkOrange),
            BackupStatusKind.Complete => (LocText.T("Status.BackupComplete", present, required), new SolidColorBrush(Color.FromRgb(0x3F, 0xE0, 0xCB))),
            _ => (LocText.T("Status.BackupNone"), Brushes.Goldenrod)
        };

        BackupStatusText = text;
        BackupStatusBrush = brush;
    }

    /// <summary>
    /// Every tile stays openable so its details can be viewed. Whether it is enabled depends on the
    /// first failing rule: PRO without a license, a needed connection that is missing, then a
    /// missing backup. In dev mode only the PRO rule applies. The full-backup rule reads
    /// IsBackupComplete, so RefreshBackupStatus has to run first for a current result.
    /// </summary>
    private void UpdateModuleAvailability()
    {
        if (PackInfo.DevSkipDeviceChecks)
        {
            foreach (var tile in Modules)
            {
                if (IsProModule(tile) && !IsProLicensed)
                {
                    tile.IsOpenable = true;
                    tile.IsEnabled = false;
                    tile.DisabledReason = LocText.T("Reason.ProRequired");
                }
                else
                {
                    tile.IsOpenable = true;
                    tile.IsEnabled = true;
                    tile.DisabledReason = null;
                }
            }

            return;
        }

        var connected = _connection.Status == ConnectionStatus.Connected;
        var deviceId = GetDeviceId();

        foreach (var tile in Modules)
        {
            if (IsProModule(tile) && !IsProLicensed)
            {
                tile.IsOpenable = true;
                tile.IsEnabled = false;
                tile.DisabledReason = LocText.T("Reason.ProRequired");
                continue;
            }

            if (tile.Model.RequiresConnection && !connected)
            {
                tile.IsOpenable = true;
                tile.IsEnabled = false;
                tile.DisabledReason = LocText.T("Reason.NoAdb");
                continue;
            }

            if (tile.Model.RequiresBackup)
            {
                var deviceBackupOk = !string.IsNullOrWhiteSpace(deviceId)
                                     && deviceId != "—"
                                     && (tile.Model.BackupEntryIds.Count > 0
                                         ? _backup.HasBackupEntries(deviceId, tile.Model.BackupEntryIds)
                                         : IsBackupComplete);

                if (!deviceBackupOk)
                {
                    tile.IsOpenable = true;
                    tile.IsEnabled = false;
                    tile.DisabledReason = tile.Model.BackupEntryIds.Count > 0
                        ? LocText.T("Reason.BackupSelected")
                        : LocText.T("Reason.BackupFull");
                    continue;
                }
            }

            tile.IsOpenable = true;
            tile.IsEnabled = true;
            tile.DisabledReason = null;
        }
    }

    /// <summary>
    /// Saves the VIN into the device profile, creating the profile if needed. It skips the write
    /// when the stored VIN already matches, ignoring case, and swallows any error.
    /// </summary>
    private void PersistVinProfile(string deviceSerial, string vin, string source)
    {
        try
        {
            var profile = _deviceProfiles.Load(deviceSerial) ?? new DeviceProfile();
            if (string.Equals(profile.Vin, vin, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            profile.Vin = vin;
            if (!string.IsNullOrWhiteSpace(source))
            {
                profile.VinSource = source;
            }

            _deviceProfiles.Save(deviceSerial, profile);
        }
        catch
        {
            // Profile write failures must not block core installer flows.
        }
    }

    /// <summary>
    /// Returns the simulated serial, the device serial when valid, or "" — never null.
    /// </summary>
    private string GetDeviceId()
    {
        if (IsUsingSimulatedDevice)
        {
            return PackInfo.DevSimulateSerial;
        }

        var serial = _connection.DeviceInfo?.Serial;
        return DeviceIdService.IsValid(serial) ? serial! : "";
    }

    /// <summary>
    /// Appends only the new entries when the view already has some, the source grew, and the source
    /// holds fewer than 500. For example, 10 shown and 12 available appends 2. Every other case
    /// rebuilds the list, including a cleared log and sources of 500 or more.
    /// </summary>
    private void RefreshLog()
    {
        var entries = _activityLog.Entries;
        if (LogEntries.Count > 0 && entries.Count > LogEntries.Count && entries.Count < 500)
        {
            for (var i = LogEntries.Count; i < entries.Count; i++)
            {
                LogEntries.Add(entries[i]);
            }

            return;
        }

        LogEntries.Clear();
        foreach (var entry in entries)
        {
            LogEntries.Add(entry);
        }
    }

    private void LogInfo(string msg) => _activityLog.Add(LogLevel.Info, msg);
    private void LogOk(string msg) => _activityLog.Add(LogLevel.Ok, msg);
    private void LogWarn(string msg) => _activityLog.Add(LogLevel.Warn, msg);
    private void LogError(string msg) => _activityLog.Add(LogLevel.Error, msg);
    private void LogError(string msg, Exception ex) => _activityLog.AddException(LogLevel.Error, msg, ex);

    /// <summary>
    /// Unsubscribes from the static localization instance so that it no longer holds this view
    /// model, then disposes the connection service.
    /// </summary>
    public void Dispose()
    {
        Loc.Instance.LanguageChanged -= OnLanguageChanged;
        _connection.Dispose();
    }
}
