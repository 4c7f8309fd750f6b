using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;
using Xunit;

namespace CommunityPack.Installer.Tests;

/// <summary>
/// Runs the pack-server stand-in (stubs/server, built before the tests) on a free loopback port for
/// the tests of its collection, with a chunk size small enough that the larger store module comes
/// in parts, and stops it afterwards.
/// </summary>
public sealed class PackServer : IAsyncLifetime
{
    public const string Collection = "pack server";
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "gcp-server-" + Guid.NewGuid().ToString("N"));
    private Process? _process;

    public string Url { get; private set; } = "";

    /// <summary>The shipped pack.json, pointed at this server as a setting would point the app.</summary>
    public PackInfo Pack()
    {
        var pack = new PackInfoService().Load();
        pack.ServerUrl = Url;
        return pack;
    }

    /// <summary>The install reports the server has recorded, one JSON line each.</summary>
    public string[] Reports()
    {
        var path = Path.Combine(_dataDir, "install-reports.jsonl");
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    public async Task InitializeAsync()
    {
        var dll = typeof(PackServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "PackServerDll").Value!;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.GetFullPath(dll), "--urls", Url, "--DataDir", _dataDir, "--ChunkSize", "4096" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                (await http.GetAsync(Url + "/api/v1/modules/catalog")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (attempt < 200 && !_process.HasExited)
            {
                await Task.Delay(100);
            }
        }
    }

    public Task DisposeAsync()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit();
        _process?.Dispose();
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

[CollectionDefinition(PackServer.Collection)]
public sealed class PackServerCollection : ICollectionFixture<PackServer>;
