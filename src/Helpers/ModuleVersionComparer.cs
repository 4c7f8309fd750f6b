namespace CommunityPack.Installer.Helpers;

/// <summary>
/// Compares dotted numeric versions such as "1.10.0" and "1.9". Components are compared as
/// numbers, not as text, so "1.10" is newer than "1.9"; missing components count as 0, so "1.0"
/// equals "1.0.0". A suffix after a component's digits ("2-beta", "3rc1") and a leading "v" are
/// ignored: the server and the tiles only ever compare release numbers.
/// </summary>
public static class ModuleVersionComparer
{
    /// <summary>
    /// True when <paramref name="candidate"/> is a strictly newer version than
    /// <paramref name="baseline"/>. A blank or unreadable candidate is never newer, so a bad server
    /// value cannot trigger endless downloads. A blank or unreadable baseline is older than any
    /// readable candidate: a tile with no installed version and a cache with no recorded version
    /// both count as outdated (the callers decide separately whether that shows a badge).
    /// </summary>
    public static bool IsNewer(string? candidate, string? baseline)
    {
        var candidateParts = Parse(candidate);
        if (candidateParts is null)
        {
            return false;
        }

        var baselineParts = Parse(baseline);
        if (baselineParts is null)
        {
            return true;
        }

        var length = Math.Max(candidateParts.Count, baselineParts.Count);
        for (var i = 0; i < length; i++)
        {
            var a = i < candidateParts.Count ? candidateParts[i] : 0;
            var b = i < baselineParts.Count ? baselineParts[i] : 0;
            if (a != b)
            {
                return a > b;
            }
        }

        return false;
    }

    /// <summary>
    /// Null when the text holds no leading number at all. Parsing stops at the first component
    /// without leading digits, so "1.2.x" reads as 1.2.
    /// </summary>
    private static List<long>? Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var text = version.Trim();
        if (text.StartsWith('v') || text.StartsWith('V'))
        {
            text = text[1..];
        }

        var parts = new List<long>();
        foreach (var segment in text.Split('.'))
        {
            var digits = 0;
            while (digits < segment.Length && char.IsAsciiDigit(segment[digits]))
            {
                digits++;
            }

            // long.TryParse also refuses a component too long for a long; the version is then
            // cut there like any other unreadable component.
            if (digits == 0 || !long.TryParse(segment.AsSpan(0, digits), out var number))
            {
                break;
            }

            parts.Add(number);
            // "2-beta" ends the numeric part: what follows the suffix is not a release number.
            if (digits < segment.Length)
            {
                break;
            }
        }

        return parts.Count > 0 ? parts : null;
    }
}
