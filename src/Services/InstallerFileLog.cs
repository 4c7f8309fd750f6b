using System.Text;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// The on-disk log, one file a day, that a user can send along with a problem report. Logging must
/// never break the operation being logged, so every failure here is swallowed.
/// </summary>
public static class InstallerFileLog
{
    private static readonly object Sync = new();
    private static string? _currentLogPath;

    public static string LogDirectory => Path.Combine(AppPaths.AppDataRoot, "logs");

    /// <summary>Null until a log file could be set up (e.g. the profile folder is not writable).</summary>
    public static string? CurrentLogPath
    {
        get
        {
            lock (Sync)
                return _currentLogPath;
        }
    }

    public static void EnsureInitialized()
    {
        lock (Sync)
            ResolvePathLocked();
    }

    public static void Write(LogLevel level, string message)
    {
        Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}");
    }

    /// <summary>Failed server calls: the full exchange, since the UI only shows a short reason.</summary>
    public static void WriteHttp(string method, string url, int status, string? request, string? response)
    {
        var text = new StringBuilder($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [HTTP] {method} {url} -> {status}");
        if (!string.IsNullOrEmpty(request))
            text.AppendLine().Append("  request: ").Append(request);
        if (!string.IsNullOrEmpty(response))
            text.AppendLine().Append("  response: ").Append(response);
        Append(text.ToString());
    }

    private static void Append(string line)
    {
        lock (Sync)
        {
            try
            {
                var path = ResolvePathLocked();
                if (path is not null)
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // A full disk or a locked file must not fail the caller.
            }
        }
    }

    /// <summary>Re-resolved on each call so a session running past midnight moves to the next day's file.</summary>
    private static string? ResolvePathLocked()
    {
        try
        {
            // Created every time: the user may delete the folder while the program runs.
            Directory.CreateDirectory(LogDirectory);
            return _currentLogPath = Path.Combine(LogDirectory, $"installer-{DateTime.Now:yyyyMMdd}.log");
        }
        catch
        {
            return null;
        }
    }
}
