using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// The log shown in the main window. Every entry also goes to the file log, which keeps the full
/// history; the in-memory list keeps only the latest entries.
/// </summary>
public sealed class ActivityLogService
{
    // MainViewModel.RefreshLog appends only below this count and rebuilds the list once the oldest
    // entries start dropping out.
    private const int MaxEntries = 500;

    private readonly object _sync = new();
    private readonly List<ActivityLogEntry> _entries = new();

    /// <summary>The window's log, for code that has no reference to the view model (dialogs).</summary>
    public static ActivityLogService? Current { get; set; }

    /// <summary>Raised on the thread that logged, which may be a background one.</summary>
    public event Action? Changed;

    /// <summary>A copy, so the UI can enumerate it while other threads keep logging.</summary>
    public IReadOnlyList<ActivityLogEntry> Entries
    {
        get
        {
            lock (_sync)
                return _entries.ToList();
        }
    }

    public void Add(LogLevel level, string message)
    {
        InstallerFileLog.Write(level, message);
        Append(new ActivityLogEntry { Level = level, Message = message });
    }

    /// <summary>
    /// The window gets one readable line: the message, followed by the user-facing reason unless
    /// the message already holds it. The file gets the full exception for diagnosis.
    /// </summary>
    public void AddException(LogLevel level, string message, Exception ex)
    {
        var reason = UserFacingError.Format(ex);
        var shown = message.Contains(reason, StringComparison.Ordinal) ? message : $"{message}: {reason}";
        InstallerFileLog.Write(level, $"{shown}{Environment.NewLine}{ex}");
        Append(new ActivityLogEntry { Level = level, Message = shown });
    }

    public void Clear()
    {
        lock (_sync)
            _entries.Clear();
        Changed?.Invoke();
    }

    private void Append(ActivityLogEntry entry)
    {
        lock (_sync)
        {
            _entries.Add(entry);
            if (_entries.Count > MaxEntries)
                _entries.RemoveRange(0, _entries.Count - MaxEntries);
        }

        // Outside the lock: a handler reading Entries must not deadlock with another logger.
        Changed?.Invoke();
    }
}
