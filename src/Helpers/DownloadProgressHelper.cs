using System.Globalization;
using CommunityPack.Installer.Localization;

namespace CommunityPack.Installer.Helpers;

/// <summary>
/// Download status lines for the execution dialog. ExecutionDialog.IsDownloadByteProgress treats a
/// message that starts with the Exec.DownloadingPrefix text and holds " / " or " · " as a byte
/// counter that only replaces the status line, so the format here must keep those separators.
/// </summary>
public static class DownloadProgressHelper
{
    /// <summary>
    /// A download reads 80 KB buffers, far more often than a status line can be read; a few
    /// updates a second keep the UI dispatcher free.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// True when a new progress report is due, and then records it in the two refs. The first call
    /// (lastBytes below 0, as the callers start) always reports; an unchanged count never does;
    /// otherwise a report is due once MinInterval has passed since the last one. A count that went
    /// back (a restarted download) reports at once.
    /// </summary>
    public static bool ShouldReport(ref long lastBytes, ref DateTime lastUtc, long bytes)
    {
        var now = DateTime.UtcNow;
        var due = lastBytes < 0
                  || bytes < lastBytes
                  || (bytes != lastBytes && now - lastUtc >= MinInterval);
        if (!due)
        {
            return false;
        }

        lastBytes = bytes;
        lastUtc = now;
        return true;
    }

    /// <summary>
    /// "&lt;prefix&gt; 3.2 MB / 10 MB · часть 1/3": the byte count, " / " and the total when the
    /// total is known, then " · " and the part label when one is given. Without a total and a
    /// part it is "&lt;prefix&gt; 3.2 MB".
    /// </summary>
    public static string FormatMessage(long bytes, long? total, string? part = null)
    {
        var text = $"{LocText.T("Exec.DownloadingPrefix")} {FormatSize(bytes)}";
        if (total is >= 0)
        {
            text += $" / {FormatSize(total.Value)}";
        }

        if (!string.IsNullOrWhiteSpace(part))
        {
            text += $" · {part}";
        }

        return text;
    }

    /// <summary>
    /// Invariant culture, so the line reads the same whatever the Windows locale; the unit names
    /// match the "KB" the module log line already uses.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const double kb = 1024;
        const double mb = kb * 1024;
        const double gb = mb * 1024;
        bytes = Math.Max(0, bytes);
        return bytes switch
        {
            < 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes} B"),
            < 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / kb:0} KB"),
            < 1024L * 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / mb:0.#} MB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / gb:0.##} GB"),
        };
    }
}
