/*
 * Reads and validates a vehicle VIN through ADB. ReadVinAsync first tries for root, then runs six
 * shell probes in a fixed order and returns the first VIN found with that probe's source label, or
 * null with "none".
 */
using System.Text.RegularExpressions;

namespace CommunityPack.Installer.Services;

public sealed class VinService
{
    /// <summary>
    /// Exactly seventeen digits or uppercase letters, excluding I, O and Q; lowercase fails unless
    /// the input was uppercased first.
    /// </summary>
    private static readonly Regex VinRegex = new(@"^[A-HJ-NPR-Z0-9]{17}$", RegexOptions.Compiled);

    private readonly AdbService _adb;

    public VinService(AdbService adb) => _adb = adb;

    public static bool IsValidVin(string? vin)
    {
        if (string.IsNullOrWhiteSpace(vin))
            return false;
        // Trim and uppercase before matching, so a padded lowercase VIN still passes.
        var normalized = vin.Trim().ToUpperInvariant();
        return VinRegex.IsMatch(normalized);
    }

    public static string? NormalizeVin(string? vin)
    {
        if (string.IsNullOrWhiteSpace(vin))
            return null;
        var normalized = vin.Trim().ToUpperInvariant();
        return IsValidVin(normalized) ? normalized : null;
    }

    public async Task<(string? Vin, string Source)> ReadVinAsync(CancellationToken ct = default)
    {
        // A root failure is swallowed so the probes still run; commands that need root may then
        // return nothing useful.
        try
        {
            await _adb.EnsureRootAsync(ct);
        }
        catch
        {
        }

        var probes = new[]
        {
            ("getprop sys.ecarx.vin", "prop_ecarx"),
            ("dumpsys android.hardware.automotive.vehicle.IVehicle/default --get INFO_VIN", "vhal"),
            ("getprop persist.sys.vin", "prop_persist"),
            ("getprop ro.vendor.vin", "prop_vendor"),
            ("getprop persist.vendor.vehicle.vin", "prop_persist_vendor"),
            ("dumpsys car_service", "car_service")
        };

        foreach (var (command, source) in probes)
        {
            // Checked before each probe, so a cancelled token ends the loop with
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            // The exit status is discarded, so a failing command yields a VIN only if its output
            // text happens to contain one.
            var (_, output) = await _adb.ShellAsync(command, ct);

            var vin = ExtractVin(output);
            if (vin is not null)
                return (vin, source);
        }

        return (null, "none");
    }

    private static string? ExtractVin(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return null;

        // Uppercasing first lets lowercase VINs match, and the word boundaries stop a 17-character
        // run from being cut out of a longer token.
        foreach (Match m in Regex.Matches(output.ToUpperInvariant(), @"\b[A-HJ-NPR-Z0-9]{17}\b"))
        {
            if (VinRegex.IsMatch(m.Value))
                return m.Value;
        }

        var trimmed = output.Trim().ToUpperInvariant();
        return VinRegex.IsMatch(trimmed) ? trimmed : null;
    }
}
