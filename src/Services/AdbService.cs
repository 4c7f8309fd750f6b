using System.Diagnostics;
using System.Text;
using CommunityPack.Installer.Localization;

namespace CommunityPack.Installer.Services;

/// <summary>
/// Runs the adb shipped in the program's adb/ folder. Every run returns the exit code and stdout
/// followed by stderr, because callers look for adb's error texts ("device not found", "Failure")
/// in one string whichever stream adb chose.
/// </summary>
public sealed class AdbService
{
    public string AdbPath { get; } = Path.Combine(
        AppContext.BaseDirectory, "adb", OperatingSystem.IsWindows() ? "adb.exe" : "adb");

    public bool IsAdbAvailable => File.Exists(AdbPath);

    /// <summary>
    /// The serial (or ip:port) every transport command targets with -s. Empty means "the only
    /// attached device", which is what adb itself does without -s.
    /// </summary>
    public string ActiveTransportSerial { get; set; } = "";

    public Task<(int ExitCode, string Output)> RunAsync(IReadOnlyList<string> args, CancellationToken ct = default)
    {
        var serial = ActiveTransportSerial;
        if (string.IsNullOrWhiteSpace(serial))
            return RunProcessAsync(args, ct);

        var full = new List<string>(args.Count + 2) { "-s", serial.Trim() };
        full.AddRange(args);
        return RunProcessAsync(full, ct);
    }

    public Task<(int ExitCode, string Output)> RunAsync(string arg, CancellationToken ct = default)
        => RunAsync(SplitArguments(arg), ct);

    /// <summary>For commands about the adb server or the device list (devices, connect), which take no -s.</summary>
    public Task<(int ExitCode, string Output)> RunWithoutTransportAsync(IReadOnlyList<string> args, CancellationToken ct = default)
        => RunProcessAsync(args, ct);

    public Task<(int ExitCode, string Output)> RunWithoutTransportAsync(string arg, CancellationToken ct = default)
        => RunProcessAsync(SplitArguments(arg), ct);

    /// <summary>
    /// The command goes to the device as one argument: adb hands it to the device's sh, which does
    /// the quoting, redirections and pipes callers write into it.
    /// </summary>
    public Task<(int ExitCode, string Output)> ShellAsync(string command, CancellationToken ct = default)
        => RunAsync(["shell", command], ct);

    /// <summary>
    /// Restarts adbd as root. The restart drops the link, so this waits until the unit is listed
    /// again before the caller's next command; otherwise that command fails with "device not found".
    /// A unit whose build refuses root throws, since the caller's root-only steps would fail anyway.
    /// </summary>
    public async Task EnsureRootAsync(CancellationToken ct = default)
    {
        var (code, output) = await RunAsync(["root"], ct);
        if (output.Contains("already running as root", StringComparison.OrdinalIgnoreCase))
            return;
        if (code != 0 || output.Contains("cannot run as root", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(output)
                ? $"adb root завершился с кодом {code}"
                : output.Trim());
        }

        var serial = ActiveTransportSerial;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            var (_, devices) = await RunWithoutTransportAsync(["devices"], ct);
            if (IsOnline(devices, serial))
                return;
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        throw new TimeoutException("ГУ не вернулось после adb root");
    }

    private static bool IsOnline(string devicesOutput, string serial)
        => devicesOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
            .Any(p => p.Length >= 2 &&
                      p[1].Equals("device", StringComparison.OrdinalIgnoreCase) &&
                      (string.IsNullOrWhiteSpace(serial) || p[0].Equals(serial.Trim(), StringComparison.OrdinalIgnoreCase)));

    private async Task<(int ExitCode, string Output)> RunProcessAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsAdbAvailable)
            throw new FileNotFoundException(LocText.T("Log.AdbMissing"), AdbPath);

        var psi = new ProcessStartInfo(AdbPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        using var process = new Process { StartInfo = psi };
        process.Start();
        // A closed stdin: "adb shell" otherwise forwards the program's own stdin to the device.
        process.StandardInput.Close();
        var stdoutTask = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderrTask = process.StandardError.ReadToEndAsync(CancellationToken.None);

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The whole tree goes, so a cancelled "adb shell" leaves no adb child behind.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        var output = string.IsNullOrEmpty(stderr) ? stdout
            : string.IsNullOrEmpty(stdout) ? stderr
            : stdout.EndsWith('\n') ? stdout + stderr : stdout + "\n" + stderr;
        return (process.ExitCode, output);
    }

    /// <summary>Splits on whitespace; double quotes keep a part with spaces together (the quotes are dropped).</summary>
    private static List<string> SplitArguments(string arg)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var hasToken = false;
        foreach (var c in arg)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                hasToken = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasToken)
                    result.Add(current.ToString());
                current.Clear();
                hasToken = false;
            }
            else
            {
                current.Append(c);
                hasToken = true;
            }
        }

        if (hasToken)
            result.Add(current.ToString());
        return result;
    }
}
