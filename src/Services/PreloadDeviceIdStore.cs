/*
 * Persists one license identity, a device id and/or a VIN, to a JSON file under the app data root
 * and reads it back in normalized form. The deviceId field holds the device id or, lacking one,
 * the VIN, so loading first checks whether that field parses as a VIN.
 */
using System.IO;
using System.Text.Json;

namespace CommunityPack.Installer.Services;

/// <summary>Сохранённые ID устройства для предзагрузки лицензии на ГУ.</summary>
public sealed class PreloadDeviceIdStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string StorePath => Path.Combine(AppPaths.AppDataRoot, "preload-device-id.json");

    public string? Load()
    {
        var pair = LoadPair();
        // The device id is preferred; the VIN is returned only when no valid device id was stored.
        return pair.DeviceId ?? pair.Vin;
    }

    public LicenseIdentity LoadPair()
    {
        if (!File.Exists(StorePath))
            return new LicenseIdentity(null, null);

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(StorePath));
            var root = doc.RootElement;
            var rawLicense = root.TryGetProperty("deviceId", out var id) ? id.GetString() : null;
            var vin = root.TryGetProperty("vin", out var vinEl)
                ? VinService.NormalizeVin(vinEl.GetString())
                : null;

            // A VIN stored in deviceId yields a VIN-only identity, and the separate vin field
            // takes priority over it.
            var vinFromField = VinService.NormalizeVin(rawLicense);
            if (vinFromField != null)
                return new LicenseIdentity(null, vin ?? vinFromField);

            var deviceId = DeviceIdService.IsValid(rawLicense)
                ? DeviceIdService.Normalize(rawLicense)
                : null;
            return new LicenseIdentity(deviceId, vin);
        }
        catch
        {
            return new LicenseIdentity(null, null);
        }
    }

    public void Save(string licenseIdentifier)
    {
        var pair = SplitStoredIdentity(licenseIdentifier);
        Save(pair);
    }

    public void Save(LicenseIdentity identity)
    {
        // Invalid values are dropped rather than rejected; an exception is thrown only when
        // neither value survives.
        var deviceId = DeviceIdService.IsValid(identity.DeviceId)
            ? DeviceIdService.Normalize(identity.DeviceId)
            : null;
        var vin = VinService.NormalizeVin(identity.Vin);
        if (deviceId is null && vin is null)
            throw new ArgumentException("Некорректный ID устройства или VIN.", nameof(identity));

        Directory.CreateDirectory(AppPaths.AppDataRoot);
        var payload = new
        {
            deviceId = deviceId ?? vin,
            vin,
            savedAt = DateTime.UtcNow,
        };
        File.WriteAllText(StorePath, JsonSerializer.Serialize(payload, JsonOptions));
    }

    private static LicenseIdentity SplitStoredIdentity(string licenseIdentifier)
    {
        var id = LicenseService.SplitLicenseIdentifier(licenseIdentifier);
        if (id.DeviceId != null || id.Vin != null)
            return id;

        throw new ArgumentException("Некорректный ID устройства или VIN.", nameof(licenseIdentifier));
    }
}
