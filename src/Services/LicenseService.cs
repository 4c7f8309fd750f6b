/*
 * Decides whether PRO is unlocked for two separate features, module installation and diagnostics,
 * each backed by its own JSON cache file under AppPaths.AppDataRoot. The Is*Licensed checks read
 * only the local cache and compare its stored identifier with a device ID or VIN through
 * IdentifiersMatch. The Refresh* methods ask the server through RefreshAndSaveAsync and overwrite
 * the matching cache with the answer. A pack with DevUnlockPro set short-circuits every check to
 * PRO. When the diagnostics cache is missing, a matching install cache can be moved into it.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

public sealed class LicenseService
{
    /// <summary>
    /// Indentation only affects how cache files are written; the same options are also passed when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Cache for the install checks; the path is rebuilt from AppPaths.AppDataRoot on every access.
    /// </summary>
    private static string InstallLicensePath => Path.Combine(AppPaths.AppDataRoot, "license.json");

    /// <summary>
    /// Separate cache for diagnostics, so refreshing one feature never overwrites the other's
    /// result.
    /// </summary>
    private static string PreloadLicensePath => Path.Combine(AppPaths.AppDataRoot, "preload-license.json");

    /// <summary>Pro для установки модулей.</summary>
    public bool IsInstallLicensed(PackInfo pack, string? connectedDeviceId, string? connectedVin = null)
    {
        // The dev flag is checked first, so no identity or cache is needed when it is set.
        if (pack.DevUnlockPro) return true;
        // With neither a valid device ID nor a VIN there is nothing to match, so the cache file is
        // not even read.
        if (!HasValidConnectedIdentity(connectedDeviceId, connectedVin)) return false;

        var cache = LoadInstallCache();
        // A missing or unparsable file gives null; a cache that IsValid rejects, or one recording
        // a denial (Pro false), counts as unlicensed.
        if (cache == null || !cache.IsValid || !cache.Pro) return false;

        // The cache is tied to one identifier; PRO holds only if it equals the given device ID or
        // VIN.
        return IdentifiersMatch(cache.DeviceId, connectedDeviceId, connectedVin);
    }

    /// <summary>Pro для диагностики (отдельный кэш, не зависит от вкладки установки).</summary>
    public bool IsPreloadLicensed(
        PackInfo pack,
        string? preloadDeviceId,
        string? preloadVin = null)
    {
        if (pack.DevUnlockPro) return true;
        // Unlike the install check, the device ID argument may itself hold a VIN, since
        // NormalizeLicenseIdentifier accepts either kind.
        if (!IsLicenseIdentifier(NormalizeLicenseIdentifier(preloadDeviceId))
            && VinService.NormalizeVin(preloadVin) == null)
            return false;

        var cache = LoadPreloadCache();
        if (cache == null || !cache.IsValid || !cache.Pro) return false;

        return IdentifiersMatch(cache.DeviceId, preloadDeviceId, preloadVin);
    }

    /// <summary>Нужна ли покупка PRO для установки.</summary>
    public bool RequiresProPurchase(PackInfo pack, string? connectedDeviceId, string? connectedVin = null) =>
        !pack.DevUnlockPro && !IsInstallLicensed(pack, connectedDeviceId, connectedVin);

    public LicenseCache? LoadInstallCache() => LoadCacheFromPath(InstallLicensePath);

    public LicenseCache? LoadPreloadCache()
    {
        // When the diagnostics file is missing or cannot be parsed, a matching install cache may
        // be moved over instead.
        var cache = LoadCacheFromPath(PreloadLicensePath);
        if (cache != null) return cache;
        return TryMigrateLegacyPreloadCache();
    }

    public void SaveInstallCache(LicenseCache cache) => SaveCacheToPath(InstallLicensePath, cache);

    public void SavePreloadCache(LicenseCache cache) => SaveCacheToPath(PreloadLicensePath, cache);

    public void ClearInstallCache()
    {
        // Deleting only an existing file makes clearing an already empty cache a no-op.
        if (File.Exists(InstallLicensePath))
            File.Delete(InstallLicensePath);
    }

    public void ClearPreloadCache()
    {
        if (File.Exists(PreloadLicensePath))
            File.Delete(PreloadLicensePath);
    }

    public async Task<(bool Pro, string Message)> RefreshInstallLicenseAsync(
        PackInfo pack,
        string? connectedDeviceId,
        string? connectedVin = null,
        string? productModel = null,
        CancellationToken ct = default)
    {
        // The order of these checks means neither a disabled server nor a missing device leads to
        // a network call.
        if (pack.DevUnlockPro)
            return (true, "PRO (режим разработки)");

        // With the server off, the answer comes from what the install cache already holds, and
        // nothing is written.
        if (!pack.IsServerEnabled)
            return (IsInstallLicensed(pack, connectedDeviceId, connectedVin), "Сервер отключён");

        // Returns before the server call, so an earlier cached result stays untouched.
        if (!HasValidConnectedIdentity(connectedDeviceId, connectedVin))
            return (false, "Подключите ГУ для проверки PRO");

        return await RefreshAndSaveAsync(
            pack, connectedDeviceId, connectedVin, InstallLicensePath, productModel, ct);
    }

    /// <summary>
    /// Диагностика: при подключённом ГУ — проверка лицензии на это устройство;
    /// без ГУ — преднастроенный ID или VIN.
    /// </summary>
    public async Task<(bool Pro, string Message)> RefreshPreloadLicenseAsync(
        PackInfo pack,
        string? deviceId,
        string? vin = null,
        string? productModel = null,
        CancellationToken ct = default)
    {
        if (pack.DevUnlockPro)
            return (true, "PRO (режим разработки)");

        if (!pack.IsServerEnabled)
            return (IsPreloadLicensed(pack, deviceId, vin), "Сервер отключён");

        // A valid device ID or VIN is sent together, the same way the install refresh does it.
        if (HasValidConnectedIdentity(deviceId, vin))
        {
            return await RefreshAndSaveAsync(
                pack, deviceId, vin, PreloadLicensePath, productModel, ct);
        }

        // Otherwise only the preset identifier is used, which may normalize to a VIN or a device
        // ID; the VIN argument is dropped.
        deviceId = NormalizeLicenseIdentifier(deviceId);
        if (!IsLicenseIdentifier(deviceId))
            return (false, "ID устройства не определён");

        return await RefreshAndSaveAsync(
            pack, deviceId, null, PreloadLicensePath, productModel, ct);
    }

    /// <summary>Проверка лицензии на сервере по DeviceId или VIN (без записи в кэш).</summary>
    public async Task<bool> IsDeviceLicensedOnServerAsync(
        PackInfo pack,
        string? deviceId,
        string? vin = null,
        CancellationToken ct = default)
    {
        // Unlike the Refresh methods, a disabled server gives false here rather than a cache
        // lookup, and no result is ever saved.
        if (pack.DevUnlockPro) return true;
        if (!pack.IsServerEnabled) return false;

        using var client = new ServerApiClient(pack);
        deviceId = DeviceIdService.Normalize(deviceId);
        vin = VinService.NormalizeVin(vin);
        if (!DeviceIdService.IsValid(deviceId) && vin == null)
            return false;

        var result = await client.CheckLicenseAsync(deviceId, vin, null, ct);
        // A null response counts as not licensed.
        return result?.Allowed == true;
    }

    public string? GetActiveInstallLicensedDeviceId(string? connectedDeviceId, string? connectedVin = null)
    {
        if (!HasValidConnectedIdentity(connectedDeviceId, connectedVin)) return null;

        var cache = LoadInstallCache();
        if (cache?.Pro != true || !cache.IsValid) return null;
        if (!IdentifiersMatch(cache.DeviceId, connectedDeviceId, connectedVin)) return null;

        // A cache matched only through the VIN returns null, since only a valid device ID is
        // handed back.
        if (!DeviceIdService.IsValid(connectedDeviceId)) return null;
        return connectedDeviceId;
    }

    public string? GetActivePreloadLicensedDeviceId()
    {
        // No comparison with any connected device: returns the identifier held by a valid PRO
        // diagnostics cache, which can be a VIN.
        var cache = LoadPreloadCache();
        if (cache?.Pro != true || !cache.IsValid) return null;
        return NormalizeLicenseIdentifier(cache.DeviceId);
    }

    /// <summary>ID/VIN для диагностики (кэш диагностики или install-лицензия).</summary>
    public string? ResolvePreloadLicenseIdentifier(
        PackInfo pack,
        string? connectedDeviceId,
        string? connectedVin)
    {
        // Priority: a diagnostics cache matching the device, then an install cache matching it,
        // then the diagnostics cache's identifier without any match, or null.
        if (IsPreloadLicensed(pack, connectedDeviceId, connectedVin))
            return GetActivePreloadLicensedDeviceId();
        if (IsInstallLicensed(pack, connectedDeviceId, connectedVin))
            return NormalizeLicenseIdentifier(LoadInstallCache()?.DeviceId);

        return GetActivePreloadLicensedDeviceId();
    }

    /// <summary>
    /// The VIN test comes first here and in NormalizeLicenseIdentifier, so a value accepted by both
    /// helpers is treated as a VIN.
    /// </summary>
    public static bool IsLicenseIdentifier(string? value) =>
        VinService.NormalizeVin(value) != null || DeviceIdService.IsValid(value);

    public static string? NormalizeLicenseIdentifier(string? value)
    {
        var vin = VinService.NormalizeVin(value);
        if (vin != null) return vin;

        if (!DeviceIdService.IsValid(value)) return null;
        return DeviceIdService.Normalize(value);
    }

    public static LicenseIdentity SplitLicenseIdentifier(string? value)
    {
        // At most one part of the result is set; both are null when the value is neither a VIN nor
        // a valid device ID.
        var vin = VinService.NormalizeVin(value);
        if (vin != null)
            return new LicenseIdentity(null, vin);

        if (DeviceIdService.IsValid(value))
            return new LicenseIdentity(DeviceIdService.Normalize(value), null);

        return new LicenseIdentity(null, null);
    }

    public LicenseIdentity GetPreloadLicenseIdentity()
    {
        var cache = LoadPreloadCache();
        if (cache?.Pro != true || !cache.IsValid)
            return new LicenseIdentity(null, null);

        // The cache's DeviceId field may hold a VIN, because RefreshAndSaveAsync stores one there
        // when no device ID is known, so it counts as a device ID only when it is not a VIN.
        var deviceId = VinService.NormalizeVin(cache.DeviceId) == null
            && DeviceIdService.IsValid(cache.DeviceId)
                ? DeviceIdService.Normalize(cache.DeviceId)
                : null;

        // The separate Vin field wins; otherwise a VIN kept in DeviceId is used.
        var vin = VinService.NormalizeVin(cache.Vin)
                  ?? VinService.NormalizeVin(cache.DeviceId);

        return new LicenseIdentity(deviceId, vin);
    }

    private async Task<(bool Pro, string Message)> RefreshAndSaveAsync(
        PackInfo pack,
        string? deviceId,
        string? vin,
        string cachePath,
        string? productModel,
        CancellationToken ct)
    {
        using var client = new ServerApiClient(pack);
        // An invalid device ID is sent as null, so the server only gets identifiers that pass
        // validation.
        deviceId = DeviceIdService.Normalize(deviceId);
        if (!DeviceIdService.IsValid(deviceId))
            deviceId = null;
        vin = VinService.NormalizeVin(vin);
        var result = await client.CheckLicenseAsync(deviceId, vin, productModel, ct);
        if (result == null)
            return (false, "Пустой ответ сервера");

        // Key for a denial entry: the device ID when valid, otherwise the VIN.
        var cacheKey = DeviceIdService.IsValid(deviceId) ? deviceId : vin;
        // 7 × 24 × 60 × 60 = 604,800 seconds, one week, used when the server gives no positive
        // TTL.
        const int FallbackCacheTtlSec = 7 * 24 * 60 * 60;

        if (!result.Allowed)
        {
            // A denial overwrites the file, so a previously cached PRO is revoked at once; the
            // entry lasts one hour, and DeviceId is empty when neither identifier exists.
            SaveCacheToPath(cachePath, new LicenseCache
            {
                Pro = false,
                DeviceId = cacheKey ?? deviceId ?? vin ?? "",
                Reason = result.Reason ?? result.Message,
                CachedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddHours(1),
            });
            return (false, result.Message ?? result.Reason ?? "Лицензия не найдена");
        }

        // For example, a CacheTtlSec of 3600 keeps the PRO entry for one hour, while 0 or a
        // negative value gives one week.
        var cacheTtl = result.CacheTtlSec > 0 ? result.CacheTtlSec : FallbackCacheTtlSec;

        // The stored identifier is chosen in this order: the server's device ID if valid, the
        // requested device ID, the VIN, cacheKey, then an empty string.
        var canonicalId = DeviceIdService.IsValid(result.DeviceId)
            ? DeviceIdService.Normalize(result.DeviceId)
            : DeviceIdService.IsValid(deviceId) ? deviceId : null;
        // The VIN returned by the server is preferred over the requested one; null when neither
        // normalizes.
        var canonicalVin = VinService.NormalizeVin(result.Vin ?? vin);

        if (canonicalId == null)
        {
            canonicalId = canonicalVin ?? cacheKey ?? "";
        }

        SaveCacheToPath(cachePath, new LicenseCache
        {
            Pro = true,
            DeviceId = canonicalId,
            Vin = canonicalVin,
            DisplayName = result.DisplayName,
            Modules = result.Modules,
            CachedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddSeconds(cacheTtl),
        });

        return (true, string.IsNullOrWhiteSpace(result.DisplayName) ? "PRO активна" : $"PRO: {result.DisplayName}");
    }

    private static LicenseCache? LoadCacheFromPath(string path)
    {
        // A missing file and any read or JSON error both give null, so a corrupt cache behaves
        // like no license.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<LicenseCache>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static void SaveCacheToPath(string path, LicenseCache cache)
    {
        // The folder is created first; the write replaces any existing file at the path.
        Directory.CreateDirectory(AppPaths.AppDataRoot);
        File.WriteAllText(path, JsonSerializer.Serialize(cache, JsonOptions));
    }

    private LicenseCache? TryMigrateLegacyPreloadCache()
    {
        var install = LoadCacheFromPath(InstallLicensePath);
        // Only a valid PRO install cache is moved.
        if (install?.Pro != true || !install.IsValid) return null;

        var preloadId = NormalizeLicenseIdentifier(ReadPreloadDeviceIdFromStore());
        // The move also requires the identifier stored for diagnostics to equal the install
        // cache's identifier.
        if (!IsLicenseIdentifier(preloadId) || !IdentifiersMatch(install.DeviceId, preloadId, null))
            return null;

        // The copy is saved before the install file is deleted, so a failed save leaves the
        // install cache in place; afterwards the install checks no longer see this license.
        SavePreloadCache(install);
        ClearInstallCache();
        return install;
    }

    private static string? ReadPreloadDeviceIdFromStore()
    {
        var path = Path.Combine(AppPaths.AppDataRoot, "preload-device-id.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Null when the file or the "deviceId" property is missing or the JSON is invalid; a
            // non-string value or a non-object root throws, is caught, and also gives null.
            return doc.RootElement.TryGetProperty("deviceId", out var el) ? el.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool HasValidConnectedIdentity(string? deviceId, string? vin) =>
        DeviceIdService.IsValid(deviceId) || VinService.NormalizeVin(vin) != null;

    private static bool IdentifiersMatch(string? licensedId, string? deviceId, string? vin)
    {
        licensedId = NormalizeLicenseIdentifier(licensedId);
        if (licensedId == null) return false;

        deviceId = DeviceIdService.Normalize(deviceId);
        // The comparison ignores case and is tried against the device ID only when it is valid,
        // then against the normalized VIN.
        if (DeviceIdService.IsValid(deviceId)
            && string.Equals(licensedId, deviceId, StringComparison.OrdinalIgnoreCase))
            return true;

        vin = VinService.NormalizeVin(vin);
        return vin != null && string.Equals(licensedId, vin, StringComparison.OrdinalIgnoreCase);
    }
}
