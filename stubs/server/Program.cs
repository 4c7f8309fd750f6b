// STAND-IN for the Community Pack server, which cannot be had. It answers exactly the calls of
// src/Services/ServerApiClient.cs, computed from the module store beside it (store/<id>/tile.xml,
// detail.xml, .gcpcmd scripts, fake APKs; store/pack.json for the pack and installer versions).
// The licence check is a stand-in too and always refuses, so PRO modules are never delivered; the page
// at / (the purchase dialog's "Open website") only says so.
// Free modules are zipped and encrypted per request with a fresh session key: the file is "GCPM",
// version byte 1, the 16-byte AES-256-GCM tag, then the ciphertext; past ChunkSize it is also
// offered in parts.
// Settings (command line "--Name value" or environment): Store (default: store/ beside the dll),
// DataDir (prepared files and install-reports.jsonl; default: <temp>/gcp-pack-server),
// ChunkSize (bytes, default 4 MiB).
// Start for the app: dotnet run --project stubs/server -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var store = Path.GetFullPath(app.Configuration["Store"] ?? Path.Combine(AppContext.BaseDirectory, "store"));
var dataDir = Path.GetFullPath(app.Configuration["DataDir"] ?? Path.Combine(Path.GetTempPath(), "gcp-pack-server"));
var chunkSize = long.TryParse(app.Configuration["ChunkSize"], out var cs) && cs > 0 ? cs : 4L << 20;
var filesDir = Path.Combine(dataDir, "files");
var reportsPath = Path.Combine(dataDir, "install-reports.jsonl");
Directory.CreateDirectory(filesDir);
// Prepared files by download token; a token lives as long as a real download link would.
var files = new ConcurrentDictionary<string, (string Path, DateTime ExpiresAt)>();
var linkLifetime = TimeSpan.FromMinutes(30);
app.Logger.LogInformation("Pack server stand-in: store {Store}, data {Data}, chunk size {Chunk}", store, dataDir, chunkSize);

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

IEnumerable<StoredModule> Modules() => Directory.Exists(store)
    ? Directory.GetDirectories(store).Where(d => File.Exists(Path.Combine(d, "tile.xml"))).Select(StoredModule.Load).OrderBy(m => m.SortOrder)
    : [];

StoredModule? Find(string id) => Modules().FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

JsonElement Pack() => JsonDocument.Parse(File.ReadAllText(Path.Combine(store, "pack.json"))).RootElement;

string PackField(JsonElement pack, string name) => pack.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

// The client sends its versions as [{"moduleId":"a","version":"1.0"}].
Dictionary<string, string> LocalVersions(string? modules)
{
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    if (string.IsNullOrWhiteSpace(modules))
        return result;
    foreach (var e in JsonDocument.Parse(modules).RootElement.EnumerateArray())
    {
        var id = e.GetProperty("moduleId").GetString();
        if (!string.IsNullOrWhiteSpace(id))
            result[id] = e.GetProperty("version").GetString() ?? "";
    }
    return result;
}

(string Token, string ExpiresAt) Publish(byte[] bytes)
{
    foreach (var (old, f) in files.Where(kv => kv.Value.ExpiresAt < DateTime.UtcNow).ToList())
        if (files.TryRemove(old, out _))
            File.Delete(f.Path);
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    var path = Path.Combine(filesDir, token);
    File.WriteAllBytes(path, bytes);
    var expires = DateTime.UtcNow + linkLifetime;
    files[token] = (path, expires);
    return (token, expires.ToString("O"));
}

string? Published(string token) =>
    files.TryGetValue(token, out var f) && f.ExpiresAt > DateTime.UtcNow && File.Exists(f.Path) ? f.Path : null;

// "Open website" in the purchase dialog opens serverUrl: the stand-in says what it is and sells nothing.
app.MapGet("/", () => Results.Text(
    "Community Pack server stand-in.\nЭто заглушка сервера пакета: лицензии PRO здесь не продаются.\n" +
    "This is the pack-server stand-in: it sells no PRO licences.\n", "text/plain; charset=utf-8"));

app.MapPost("/api/v1/license/check", (LicenseRequest? req) =>
{
    var who = req?.DeviceId ?? req?.Vin;
    return Results.Json(new
    {
        allowed = false,
        // The installer shows the reason as the status line of a FREE edition, so it is text.
        reason = who is null ? "Нет ID устройства или VIN" : "Лицензия PRO не найдена",
        message = who is null
            ? "Не указан ID устройства или VIN: лицензию PRO проверить нельзя."
            : $"Лицензия PRO для {who} не найдена.",
        tier = "free",
        modules = Array.Empty<string>(),
        cacheTtlSec = 3600,
        deviceId = req?.DeviceId,
        vin = req?.Vin,
    });
});

app.MapGet("/api/v1/pack/check", (string packVersion, string? installerVersion, string? installerArch, string? modules) =>
{
    var pack = Pack();
    var local = LocalVersions(modules);
    return Results.Json(new
    {
        pack = new
        {
            updateAvailable = Versions.IsNewer(PackField(pack, "packVersion"), packVersion),
            current = PackField(pack, "packVersion"),
            changelog = PackField(pack, "changelog"),
            flymeTargetVersion = PackField(pack, "flymeTargetVersion"),
            minInstallerVersion = PackField(pack, "minInstallerVersion"),
        },
        installer = new
        {
            updateAvailable = Versions.IsNewer(PackField(pack, "installerVersion"), installerVersion),
            current = PackField(pack, "installerVersion"),
            architecture = installerArch ?? "x64",
            downloadUrl = (string?)null,
            sha256 = (string?)null,
            changelog = PackField(pack, "installerChangelog"),
        },
        modules = Modules().Select(m => new
        {
            id = m.Id,
            tier = m.Tier,
            latestVersion = m.Version,
            localVersion = local.GetValueOrDefault(m.Id),
            updateAvailable = local.TryGetValue(m.Id, out var lv) && Versions.IsNewer(m.Version, lv),
        }),
    });
});

app.MapGet("/api/v1/modules/catalog", (string? modules) =>
{
    var local = LocalVersions(modules);
    return Results.Json(new
    {
        packVersion = PackField(Pack(), "packVersion"),
        modules = Modules().Select(m => new
        {
            id = m.Id,
            title = m.Text("title"),
            summary = m.Text("summary"),
            titleEn = m.Text("titleEn"),
            summaryEn = m.Text("summaryEn"),
            tier = m.Tier,
            version = m.Version,
            sortOrder = m.SortOrder,
            tileColor = m.Text("tileColor"),
            buttonLabel = m.Text("buttonLabel"),
            buttonLabelEn = m.Text("buttonLabelEn"),
            // No licence is ever granted, so a PRO module is never accessible.
            accessible = !m.IsPro,
            fitsBinyueL = m.Flag("fitsBinyueL"),
            fitsX50Plus = m.Flag("fitsX50Plus"),
            updateAvailable = local.TryGetValue(m.Id, out var lv) && Versions.IsNewer(m.Version, lv),
            fileSize = m.Zip().LongLength,
        }),
    });
});

app.MapPost("/api/v1/modules/{id}/preview", (string id) =>
{
    if (Find(id) is not { } m)
        return Error(404, $"Модуль {id} не найден.");
    var zip = m.PreviewZip();
    var (token, expiresAt) = Publish(zip);
    return Results.Json(new
    {
        moduleId = m.Id,
        version = m.Version,
        size = zip.LongLength,
        downloadToken = token,
        downloadUrl = $"api/v1/files/{token}",
        expiresAt,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(zip)),
    });
});

app.MapPost("/api/v1/modules/{id}/download", (string id, DownloadRequest? req) =>
{
    if (Find(id) is not { } m)
        return Error(404, $"Модуль {id} не найден.");
    if (m.IsPro)
        return Error(403, $"Модуль «{m.Text("title")}» доступен только с лицензией PRO. " +
                          $"Лицензия для {req?.DeviceId ?? req?.Vin ?? "этого устройства"} не найдена.");

    var zip = m.Zip();
    var key = RandomNumberGenerator.GetBytes(32);
    var nonce = RandomNumberGenerator.GetBytes(12);
    var aad = $"gcpm:{m.Id}:{m.Version}";
    var envelope = new byte[5 + 16 + zip.Length];
    "GCPM"u8.CopyTo(envelope);
    envelope[4] = 1;
    using (var gcm = new AesGcm(key, 16))
        gcm.Encrypt(nonce, zip, envelope.AsSpan(21), envelope.AsSpan(5, 16), Encoding.UTF8.GetBytes(aad));

    var (token, expiresAt) = Publish(envelope);
    var count = envelope.LongLength > chunkSize ? (int)((envelope.LongLength + chunkSize - 1) / chunkSize) : 0;
    return Results.Json(new
    {
        moduleId = m.Id,
        version = m.Version,
        size = envelope.LongLength,
        downloadToken = token,
        downloadUrl = $"api/v1/files/{token}",
        expiresAt,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(envelope)),
        downloadMode = count > 0 ? "chunked" : "single",
        chunkSize,
        chunks = Enumerable.Range(0, count).Select(i => new
        {
            index = i,
            size = Math.Min(chunkSize, envelope.LongLength - i * chunkSize),
            url = $"api/v1/files/{token}/chunks/{i}",
        }),
        decryption = new
        {
            algorithm = "AES-256-GCM",
            keyDelivery = "session",
            sessionKey = Convert.ToBase64String(key),
            nonce = Convert.ToBase64String(nonce),
            aad,
        },
    });
});

app.MapGet("/api/v1/files/{token}", (string token) =>
    Published(token) is { } path
        ? Results.File(path, "application/octet-stream")
        : Error(404, "Ссылка недействительна или устарела."));

app.MapGet("/api/v1/files/{token}/chunks/{index:int}", async (string token, int index) =>
{
    if (Published(token) is not { } path)
        return Error(404, "Ссылка недействительна или устарела.");
    await using var file = File.OpenRead(path);
    var offset = index * chunkSize;
    if (index < 0 || offset >= file.Length)
        return Error(404, $"Части {index} нет.");
    var part = new byte[Math.Min(chunkSize, file.Length - offset)];
    file.Position = offset;
    await file.ReadExactlyAsync(part);
    return Results.Bytes(part, "application/octet-stream");
});

var reportLock = new object();
app.MapPost("/api/v1/install/report", (JsonElement report) =>
{
    var moduleId = report.ValueKind == JsonValueKind.Object && report.TryGetProperty("moduleId", out var idEl)
        ? idEl.GetString()
        : null;
    if (string.IsNullOrWhiteSpace(moduleId))
        return Error(400, "Не указан moduleId.");
    if (Find(moduleId) is null)
        return Error(404, $"Модуль {moduleId} не найден.");
    var line = JsonSerializer.Serialize(new { receivedAt = DateTime.UtcNow, report });
    lock (reportLock)
        File.AppendAllText(reportsPath, line + "\n");
    return Results.Json(new { ok = true });
});

app.Run();

sealed record LicenseRequest(string? DeviceId, string? Vin, string? ProductModel, string? InstallerVersion);

sealed record DownloadRequest(string? DeviceId, string? Vin, string? ManualCode, string? InstallerVersion);

/// <summary>A module folder of the store, described by its tile.xml.</summary>
sealed class StoredModule
{
    private StoredModule(string dir, XElement tile) => (Dir, Tile) = (dir, tile);

    public string Dir { get; }
    private XElement Tile { get; }
    public string Id => Text("id") is { Length: > 0 } id ? id : Path.GetFileName(Dir);
    public string Version => Text("version") is { Length: > 0 } v ? v : "1.0.0";
    public string Tier => Text("tier") is { Length: > 0 } t ? t.ToLowerInvariant() : "free";
    public bool IsPro => Tier == "pro";
    public int SortOrder => int.TryParse(Text("sortOrder"), out var o) ? o : 100;

    public static StoredModule Load(string dir) =>
        new(dir, XDocument.Load(Path.Combine(dir, "tile.xml")).Root ?? throw new InvalidDataException($"Пустой tile.xml в {dir}"));

    public string Text(string name) => Tile.Element(name)?.Value.Trim() ?? "";

    /// <summary>Fit flags count as true unless tile.xml says false, as the client reads them.</summary>
    public bool Flag(string name) => !bool.TryParse(Text(name), out var b) || b;

    /// <summary>The whole module folder, as the client materializes it.</summary>
    public byte[] Zip() => ZipOf(Directory.EnumerateFiles(Dir, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(Dir, f).Replace('\\', '/')));

    /// <summary>tile.xml, the detail file it names and the media that detail file lists.</summary>
    public byte[] PreviewZip()
    {
        var detail = Text("modulePath") is { Length: > 0 } p ? p : "detail.xml";
        var names = new List<string> { "tile.xml", detail };
        var root = XDocument.Load(Path.Combine(Dir, detail)).Root;
        foreach (var (section, item) in new[] { ("images", "image"), ("videos", "video") })
            names.AddRange(root?.Element(section)?.Elements(item).Select(e => e.Value.Trim().Replace('\\', '/')) ?? []);
        return ZipOf(names.Where(n => n.Length > 0 && IsInside(n) && File.Exists(Path.Combine(Dir, n))).Distinct());
    }

    private bool IsInside(string relative) =>
        Path.GetFullPath(Path.Combine(Dir, relative)).StartsWith(Path.GetFullPath(Dir) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    private byte[] ZipOf(IEnumerable<string> relativePaths)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var rel in relativePaths.Order(StringComparer.Ordinal))
                zip.CreateEntryFromFile(Path.Combine(Dir, rel), rel);
        return ms.ToArray();
    }
}

/// <summary>Dotted numeric versions, as the installer compares them ("1.10" is newer than "1.9").</summary>
static class Versions
{
    public static bool IsNewer(string? candidate, string? baseline)
    {
        // Nothing to compare against (a version the client did not send) is no update.
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(baseline))
            return false;
        var a = Parse(candidate);
        var b = Parse(baseline);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x > y;
        }
        return false;
    }

    private static int[] Parse(string v) =>
        v.Trim().TrimStart('v', 'V').Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
}
