using System.Text.RegularExpressions;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// Picks the head unit (USB or ip:port), points AdbService at it and keeps Status/DeviceInfo in
/// step with what adb lists. ConnectAsync raises no StateChanged: its caller refreshes by itself,
/// and only the monitor reports changes nobody asked for.
/// </summary>
public sealed class AdbConnectionService : IDisposable
{
    private static readonly Regex IpPortRegex = new(@"^[^:\s]+:\d+$", RegexOptions.Compiled);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2.5);

    private readonly AdbService _adb;
    private readonly VinService _vin;
    // Connect and the monitor's passes both rewrite Status/DeviceInfo; one at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _monitorCts;
    private bool _ipMode;
    private string _ip = "";
    private int _port;
    // The device chosen by the last ConnectAsync; null until one was found.
    private string? _target;

    public AdbConnectionService(AdbService adb)
    {
        _adb = adb;
        _vin = new VinService(adb);
    }

    public ConnectionStatus Status { get; private set; } = ConnectionStatus.Disconnected;

    public AdbDeviceInfo? DeviceInfo { get; private set; }

    /// <summary>Raised from the monitor's thread pool thread.</summary>
    public event Action? StateChanged;

    public void SetUsbMode() => _ipMode = false;

    public void SetIpMode(string ip, int port)
    {
        _ipMode = true;
        _ip = ip.Trim();
        _port = port;
    }

    public async Task ConnectAsync()
    {
        await _gate.WaitAsync();
        try
        {
            Status = ConnectionStatus.Connecting;
            DeviceInfo = null;
            _target = null;

            string? state;
            if (_ipMode)
            {
                var serial = $"{_ip}:{_port}";
                await _adb.RunWithoutTransportAsync(["connect", serial]);
                // adb connect reports failures in many wordings; the device list is what counts.
                state = FindState(await ListDevicesAsync(CancellationToken.None), serial);
                if (state is not null)
                    _target = serial;
            }
            else
            {
                var devices = await ListDevicesAsync(CancellationToken.None);
                // A ready device wins; otherwise an unauthorized one is kept so the monitor can
                // pick it up once the user allows debugging on the unit.
                var chosen = devices.FirstOrDefault(d => d.State == "device");
                if (chosen.Serial is null)
                    chosen = devices.FirstOrDefault(d => d.State == "unauthorized");
                _target = chosen.Serial;
                state = chosen.State;
            }

            if (_target is not null)
                _adb.ActiveTransportSerial = _target;
            await ApplyStateAsync(state, CancellationToken.None);
        }
        catch
        {
            Status = ConnectionStatus.Disconnected;
            DeviceInfo = null;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void StartMonitoring()
    {
        if (_monitorCts is not null)
            return;
        _monitorCts = new CancellationTokenSource();
        var ct = _monitorCts.Token;
        _ = Task.Run(() => MonitorLoopAsync(ct), ct);
    }

    public void Dispose()
    {
        // Cancel kills a running "adb devices" and ends the loop. The source is not disposed: the
        // loop may still be registering on its token when this runs.
        _monitorCts?.Cancel();
    }

    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, ct);
                if (await PollOnceAsync(ct))
                    StateChanged?.Invoke();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // A failed pass (adb missing, a handler throwing during shutdown) must not end
                // monitoring; the next pass tries again.
            }
        }
    }

    /// <summary>True when the chosen device changed state since the last look.</summary>
    private async Task<bool> PollOnceAsync(CancellationToken ct)
    {
        if (!_adb.IsAdbAvailable)
            return false;

        await _gate.WaitAsync(ct);
        try
        {
            var target = _target;
            if (target is null)
                return false;

            var state = FindState(await ListDevicesAsync(ct), target);
            // A dropped TCP link does not come back by itself; USB devices reappear on their own.
            if (state is null && IpPortRegex.IsMatch(target))
            {
                await _adb.RunWithoutTransportAsync(["connect", target], ct);
                state = FindState(await ListDevicesAsync(ct), target);
            }

            var before = Status;
            if (StatusOf(state) == before)
                return false;

            await ApplyStateAsync(state, ct);
            return Status != before;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ApplyStateAsync(string? state, CancellationToken ct)
    {
        var status = StatusOf(state);
        // Device info is read before Status turns Connected, so nobody sees Connected without it.
        DeviceInfo = status == ConnectionStatus.Connected ? await ReadDeviceInfoAsync(ct) : null;
        Status = status;
    }

    private static ConnectionStatus StatusOf(string? state) => state switch
    {
        "device" => ConnectionStatus.Connected,
        "unauthorized" => ConnectionStatus.Unauthorized,
        _ => ConnectionStatus.Disconnected
    };

    private async Task<AdbDeviceInfo> ReadDeviceInfoAsync(CancellationToken ct)
    {
        var model = await GetPropAsync("ro.product.model", ct);
        var manufacturer = await GetPropAsync("ro.product.manufacturer", ct);
        var android = await GetPropAsync("ro.build.version.release", ct);
        var serial = await GetPropAsync("ro.serialno", ct);
        // An ip:port transport names the link, not the unit, so it never stands in for the serial.
        var transport = _adb.ActiveTransportSerial;
        if (string.IsNullOrWhiteSpace(serial) && !IpPortRegex.IsMatch(transport))
            serial = transport;
        var (vin, _) = await _vin.ReadVinAsync(ct);

        return new AdbDeviceInfo
        {
            Model = model,
            Manufacturer = manufacturer,
            AndroidVersion = android,
            Serial = serial,
            Vin = vin
        };
    }

    private async Task<string> GetPropAsync(string name, CancellationToken ct)
    {
        var (code, output) = await _adb.ShellAsync($"getprop {name}", ct);
        return code == 0 ? output.Trim() : "";
    }

    private async Task<List<(string Serial, string State)>> ListDevicesAsync(CancellationToken ct)
    {
        var (_, output) = await _adb.RunWithoutTransportAsync(["devices"], ct);
        // The header and adb server notices ("* daemon started successfully") are not devices.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase) && !l.StartsWith('*'))
            .Select(l => l.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2)
            .Select(p => (p[0], p[1].ToLowerInvariant()))
            .ToList();
    }

    private static string? FindState(List<(string Serial, string State)> devices, string serial)
        => devices.FirstOrDefault(d => d.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase)).State;
}
