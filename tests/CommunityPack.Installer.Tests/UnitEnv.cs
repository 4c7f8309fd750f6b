using CommunityPack.Installer.Services;

namespace CommunityPack.Installer.Tests;

/// <summary>
/// A test with a head unit of its own: the adb stand-in (stubs/adb, copied to adb/ in the output)
/// keeps this unit's storage, props and packages under Root/unit, seeded fresh.
/// </summary>
public abstract class UnitEnv : TestEnv
{
    protected const string Serial = "HU7Q3K2M9P";
    protected readonly AdbService Adb = new();

    protected UnitEnv() => Environment.SetEnvironmentVariable("GCP_ADB_STATE", Path.Combine(Root, "unit"));

    /// <summary>Where the unit keeps a device path, for looking at its state from outside.</summary>
    protected string Dev(string devicePath) => Path.Combine(Root, "unit", "fs") + devicePath;

    /// <summary>Sets the unit's link or fault (stand-in only verb).</summary>
    protected Task StubState(string what, string value) => Adb.RunWithoutTransportAsync(["stub-state", what, value]);

    /// <summary>Connects over USB as MainViewModel does and hands the connection back.</summary>
    protected async Task<AdbConnectionService> ConnectAsync(AdbService? adb = null)
    {
        var connection = new AdbConnectionService(adb ?? Adb);
        connection.SetUsbMode();
        await connection.ConnectAsync();
        return connection;
    }

    protected string Apk(string name, string content)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, content);
        return path;
    }
}

/// <summary>Keeps every report at once; Progress&lt;T&gt; would post them later.</summary>
public sealed class Sink<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}
