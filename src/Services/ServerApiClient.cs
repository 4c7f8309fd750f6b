/*
 * Talks to the pack server over HTTP: license and update checks, the module catalog, preparing a
 * module download or preview, install reports, and downloading module files. Two HttpClient
 * instances share the same base address and identifying headers. The API client has a bounded
 * timeout, while the download client has none, so large transfers end only on failure or
 * cancellation. Every download, whether a single file or several parts, goes through
 * StreamDownloadWithRetryAsync. It rewinds the destination stream before each attempt and reports
 * progress through a callback that is throttled by DownloadProgressHelper. Dispose releases both
 * clients.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// Клиент серверного API пакета Community Pack.
/// </summary>
public sealed class ServerApiClient : IDisposable
{
    /// <summary>
    /// Counts every attempt, including the first, so a failing download waits at most three times
    /// before the last attempt's error escapes.
    /// </summary>
    private const int MaxDownloadAttempts = 4;
    /// <summary>
    /// Applies only to the API client; the download client is built with an infinite timeout.
    /// </summary>
    private static readonly TimeSpan DefaultApiTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Its BaseAddress is also used by ResolveDownloadUri to turn relative download paths into
    /// absolute ones.
    /// </summary>
    private readonly HttpClient _http;
    private readonly HttpClient _downloadHttp;
    /// <summary>
    /// Sent both in request headers and in JSON bodies, so the server sees the same value in both
    /// places.
    /// </summary>
    private readonly string _installerVersion;
    private readonly string _installerArchitecture;
    /// <summary>
    /// Case-insensitive matching lets camelCase server JSON fill PascalCase model properties; the
    /// instance is static and shared by all calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public ServerApiClient(
        PackInfo pack,
        TimeSpan? timeoutOverride = null
    )
    {
        // Fallback order is the pack's InstallerVersion, then MinInstallerVersion, then the
        // running assembly's version, then "0.0.0".
        _installerVersion = !string.IsNullOrWhiteSpace(pack.InstallerVersion)
            ? pack.InstallerVersion
            : pack.MinInstallerVersion;
        if (string.IsNullOrWhiteSpace(_installerVersion))
        {
            _installerVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        }

        // Any architecture other than X86, Arm64 included, is reported as "x64".
        _installerArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X86
            ? "x86"
            : "x64";

        // Both clients get identical headers and TLS settings; only the timeout differs.
        _http = CreateHttpClient(pack, _installerVersion, _installerArchitecture, timeoutOverride ?? DefaultApiTimeout);
        _downloadHttp = CreateHttpClient(pack, _installerVersion, _installerArchitecture, Timeout.InfiniteTimeSpan);
        // Initialization comes before the first Write so the constructor's log line is not lost.
        InstallerFileLog.EnsureInitialized();
        InstallerFileLog.Write(LogLevel.Info, $"ServerApiClient: {pack.ServerUrl}");
    }

    private static HttpClient CreateHttpClient(
        PackInfo pack,
        string installerVersion,
        string installerArchitecture,
        TimeSpan timeout)
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = LegacyTlsBootstrap.GetEnabledSslProtocols(),
            },
        })
        {
            BaseAddress = new Uri(pack.ServerUrl.TrimEnd('/') + "/"),
            Timeout = timeout,
        };
        // ParseAdd throws if the version string is not a valid product token.
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"CommunityPack.Installer/{installerVersion}");
        client.DefaultRequestHeaders.Add("X-Installer-Version", installerVersion);
        client.DefaultRequestHeaders.Add("X-Installer-Arch", installerArchitecture);
        client.DefaultRequestHeaders.Add("X-Pack-Version", pack.PackVersion);
        return client;
    }

    // ─── Активация / лицензия / обновления ────────────────────────────────────

    public async Task<LicenseCheckResult?> CheckLicenseAsync(
        string? deviceId, string? vin = null, string? productModel = null, CancellationToken ct = default)
    {
        // No naming policy is set, so the anonymous property names (deviceId, vin, and so on) go
        // out exactly as written, with nulls included.
        var body = JsonSerializer.Serialize(new
        {
            deviceId,
            vin,
            productModel,
            installerVersion = _installerVersion,
        });

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        // The status code is not checked. An error body is deserialized like a success body, and a
        // non-JSON body throws JsonException.
        using var response = await _http.PostAsync("api/v1/license/check", content, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<LicenseCheckResult>(json, JsonOptions);
    }

    public async Task<PackCheckResult?> CheckUpdatesAsync(
        string packVersion,
        string? deviceId,
        IReadOnlyDictionary<string, string> localModuleVersions,
        CancellationToken ct = default)
    {
        // The local versions become a JSON array of {moduleId, version} objects in URI-escaped
        // form. For example, {"nav":"1.2"} becomes [{"moduleId":"nav","version":"1.2"}]. An empty
        // dictionary leaves the parameter out.
        var modulesParam = localModuleVersions.Count > 0
            ? Uri.EscapeDataString(JsonSerializer.Serialize(localModuleVersions
                .Select(kv => new { moduleId = kv.Key, version = kv.Value })))
            : "";

        var url = "api/v1/pack/check" +
                  $"?packVersion={Uri.EscapeDataString(packVersion)}" +
                  $"&installerVersion={Uri.EscapeDataString(_installerVersion)}" +
                  $"&installerArch={Uri.EscapeDataString(_installerArchitecture)}";
        // The device id is optional; a blank value omits the parameter rather than sending it
        // empty.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            url += $"&deviceId={Uri.EscapeDataString(deviceId)}";
        }
        if (modulesParam.Length > 0)
        {
            url += $"&modules={modulesParam}";
        }

        using var response = await _http.GetAsync(url, ct);
        // Unlike the license check, a non-success status throws HttpRequestException before the
        // body is read.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<PackCheckResult>(json, JsonOptions);
    }

    // ─── Модули ───────────────────────────────────────────────────────────────

    public async Task<ModuleDownloadResponse?> PrepareModuleDownloadAsync(
        string moduleId, string? deviceId, string? vin = null, CancellationToken ct = default)
    {
        // manualCode is always sent as an explicit null in this request.
        var payload = JsonSerializer.Serialize(new
        {
            deviceId,
            vin,
            manualCode = (string?)null,
            installerVersion = _installerVersion,
        });
        var url = $"api/v1/modules/{Uri.EscapeDataString(moduleId)}/download";
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(url, content, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The full request and response are logged before throwing, because the exception
            // carries only a message.
            InstallerFileLog.WriteHttp("POST", url, (int)response.StatusCode, payload, body);
            // Prefers the server's "error" text, falling back to the raw body, then to a generic
            // text. A 403 with {"error":"Limit"} becomes "Limit (HTTP 403)".
            var message = TryExtractErrorMessage(body) ?? $"Не удалось подготовить скачивание модуля (HTTP {(int)response.StatusCode})";
            throw new HttpRequestException($"{message} (HTTP {(int)response.StatusCode})");
        }

        InstallerFileLog.Write(LogLevel.Info, $"Download prepare OK: module={moduleId}, deviceId={deviceId ?? "—"}");
        // A non-JSON body becomes an HttpRequestException, and a literal JSON null also throws. In
        // practice this method never returns null despite its nullable type.
        return DeserializeResponse<ModuleDownloadResponse>(body, "подготовка скачивания")
               ?? throw new HttpRequestException("Пустой ответ сервера при подготовке скачивания.");
    }

    public async Task<ModulePreviewResponse?> PrepareModulePreviewAsync(
        string moduleId, string? deviceId, CancellationToken ct = default)
    {
        var payload = JsonSerializer.Serialize(new { deviceId, installerVersion = _installerVersion });
        var url = $"api/v1/modules/{Uri.EscapeDataString(moduleId)}/preview";
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(url, content, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            InstallerFileLog.WriteHttp("POST", url, (int)response.StatusCode, payload, body);
            var message = TryExtractErrorMessage(body) ?? $"Не удалось загрузить описание модуля (HTTP {(int)response.StatusCode})";
            throw new HttpRequestException($"{message} (HTTP {(int)response.StatusCode})");
        }

        InstallerFileLog.Write(LogLevel.Info, $"Preview prepare OK: module={moduleId}, deviceId={deviceId ?? "—"}");
        // Unlike the download preparation, a non-JSON body here surfaces as JsonException, and a
        // JSON null is returned as null.
        return JsonSerializer.Deserialize<ModulePreviewResponse>(body, JsonOptions);
    }

    public async Task<byte[]> DownloadFileAsync(
        string downloadUrl,
        IProgress<GcpcmdProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Passing no chunks sends the call down the single-file in-memory path.
        return await DownloadFileAsync(downloadUrl, null, progress, ct);
    }

    /// <summary>Скачивает модуль целиком. Если есть <paramref name="chunks"/> — несколько файлов на диск.</summary>
    public async Task<byte[]> DownloadFileAsync(
        string downloadUrl,
        IReadOnlyList<ModuleChunkInfo>? chunks,
        IProgress<GcpcmdProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Multi-part downloads are assembled in a temp file, read back into memory, and the file
        // is deleted even if reading fails. A single file streams straight into memory.
        if (chunks is { Count: > 0 })
        {
            var tempPath = await DownloadFileToTempAsync(downloadUrl, chunks, progress, ct);
            try
            {
                return await File.ReadAllBytesAsync(tempPath, ct);
            }
            finally
            {
                TryDeleteTempFile(tempPath);
            }
        }

        return await DownloadSingleFileAsync(downloadUrl, progress, ct);
    }

    /// <summary>
    /// Скачивает модуль во временный файл. Несколько частей пишутся подряд в один файл.
    /// Вызывающий код обязан удалить файл после использования.
    /// </summary>
    public async Task<string> DownloadFileToTempAsync(
        string downloadUrl,
        IReadOnlyList<ModuleChunkInfo>? chunks,
        IProgress<GcpcmdProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The unique file name keeps concurrent downloads from writing to the same file.
        var tempPath = CreateTempDownloadPath();
        try
        {
            // The stream is disposed when the try block ends, before the caller receives the path
            // or a failed download's file is deleted, so the file can be opened again.
            await using var destination = OpenTempDownloadStream(tempPath);

            if (chunks is { Count: > 0 })
            {
                await DownloadChunkedToStreamAsync(chunks, destination, progress, ct);
                return tempPath;
            }

            await DownloadSingleToStreamAsync(downloadUrl, destination, progress, ct);
            return tempPath;
        }
        catch
        {
            // The caller never gets the path of a failed or cancelled download, so it goes here.
            TryDeleteTempFile(tempPath);
            throw;
        }
    }

    /// <summary>
    /// MemoryStream is seekable, which the retry rewind in StreamDownloadWithRetryAsync requires.
    /// </summary>
    private async Task<byte[]> DownloadSingleFileAsync(
        string downloadUrl,
        IProgress<GcpcmdProgress>? progress,
        CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        await DownloadSingleToStreamAsync(downloadUrl, buffer, progress, ct);
        return buffer.ToArray();
    }

    private async Task DownloadSingleToStreamAsync(
        string downloadUrl,
        Stream destination,
        IProgress<GcpcmdProgress>? progress,
        CancellationToken ct)
    {
        var uri = ResolveDownloadUri(downloadUrl);
        // An immediate 0% report shows that the download has started before any headers arrive.
        progress?.Report(new GcpcmdProgress { Percent = 0, Message = DownloadProgressHelper.FormatMessage(0, null) });

        long? totalBytes = null;
        var downloaded = 0L;
        var lastReportedBytes = -1L;
        var lastReportUtc = DateTime.MinValue;

        // Runs after each buffer is written and keeps the last positive Content-Length, so a
        // response without one leaves the previous hint in place.
        void ReportRead(int read, long? lengthHint)
        {
            if (lengthHint is > 0)
            {
                totalBytes = lengthHint;
            }
            // The stream holds this download alone, and a retry rewinds it to 0, so its position
            // is the count; adding each read would keep the bytes of a failed attempt.
            downloaded = destination.Position;
            if (!DownloadProgressHelper.ShouldReport(ref lastReportedBytes, ref lastReportUtc, downloaded))
            {
                return;
            }
            // Capped at 99 so that 100 appears only in the final report after the stream ends. For
            // example, 50 MiB of 200 MiB gives 25. An unknown length yields a null percent.
            var percent = totalBytes is > 0
                ? (int?)Math.Min(99, downloaded * 100 / totalBytes.Value)
                : null;
            progress?.Report(new GcpcmdProgress
            {
                Percent = percent,
                Message = DownloadProgressHelper.FormatMessage(downloaded, totalBytes),
            });
        }

        // The returned Content-Length of the successful attempt replaces the hint and may be null.
        totalBytes = await StreamDownloadWithRetryAsync(
            uri,
            destination,
            0,
            ReportRead,
            ct
        );

        // A null or zero total falls back to the downloaded count, so the final message shows a
        // complete size.
        progress?.Report(new GcpcmdProgress
        {
            Percent = 100,
            Message = DownloadProgressHelper.FormatMessage(downloaded, totalBytes > 0 ? totalBytes : downloaded),
        });
    }

    private async Task DownloadChunkedToStreamAsync(
        IReadOnlyList<ModuleChunkInfo> chunks,
        Stream destination,
        IProgress<GcpcmdProgress>? progress,
        CancellationToken ct)
    {
        // Parts are written in Index order whatever the list order is. The total is the sum of
        // declared sizes, with negatives counted as zero: sizes 100, 200, -1 total 300.
        var orderedChunks = chunks.OrderBy(c => c.Index).ToList();
        var totalBytes = orderedChunks.Sum(c => Math.Max(0L, c.Size));
        var downloaded = 0L;
        var lastReportedBytes = -1L;
        var lastReportUtc = DateTime.MinValue;

        void ReportProgress(long bytes, int chunkIndex)
        {
            if (!DownloadProgressHelper.ShouldReport(ref lastReportedBytes, ref lastReportUtc, bytes))
            {
                return;
            }
            var percent = totalBytes > 0
                ? (int?)Math.Min(99, bytes * 100L / totalBytes)
                : null;
            // Part numbers shown to the user are 1-based.
            var partLabel = $"часть {chunkIndex + 1}/{orderedChunks.Count}";
            progress?.Report(new GcpcmdProgress
            {
                Percent = percent,
                Message = DownloadProgressHelper.FormatMessage(bytes, totalBytes > 0 ? totalBytes : null, partLabel),
            });
        }

        ReportProgress(0, 0);
        for (var i = 0; i < orderedChunks.Count; i++)
        {
            var chunk = orderedChunks[i];
            var uri = ResolveDownloadUri(chunk.Url);
            // The current stream end marks where this part begins. A retry truncates only this
            // part's bytes and keeps the parts already completed; for the first part of a fresh
            // file this is 0.
            var rewindPosition = destination.Length;
            await StreamDownloadWithRetryAsync(uri, destination, rewindPosition, (read, _) =>
            {
                // The parts are joined from the start of the stream, and a retry truncates it back
                // to where this part began, so its position is the count of good bytes.
                downloaded = destination.Position;
                // The callback runs only while this part's download is being awaited, so the
                // captured i is always the current part.
                ReportProgress(downloaded, i);
            }, ct);
        }

        progress?.Report(new GcpcmdProgress
        {
            Percent = 100,
            Message = DownloadProgressHelper.FormatMessage(
                downloaded,
                totalBytes > 0 ? totalBytes : downloaded,
                $"часть {orderedChunks.Count}/{orderedChunks.Count}"),
        });
    }

    private Uri ResolveDownloadUri(string downloadUrl)
    {
        return downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? new Uri(downloadUrl)
            : new Uri(_http.BaseAddress!, downloadUrl.TrimStart('/'));
    }

    private static string CreateTempDownloadPath()
    {
        // CreateDirectory does nothing when the folder already exists, so calling it on every
        // download is harmless.
        var dir = Path.Combine(Path.GetTempPath(), "GeelyCoolrayLCommunityPack", "downloads");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"module-{Guid.NewGuid():N}.enc");
    }

    private static FileStream OpenTempDownloadStream(string path)
    {
        // FileShare.None blocks other opens until the stream is disposed. The 81920 buffer matches
        // the copy buffer in StreamDownloadWithRetryAsync.
        return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
    }

    private static void TryDeleteTempFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ошибку очистки временного файла игнорируем
        }
    }

    /// <summary>
    /// Before each attempt the destination is truncated and positioned at rewindPosition, so
    /// partial bytes from a failed attempt never remain; this needs a seekable stream.
    /// ResponseHeadersRead streams the body instead of buffering it whole. The method returns the
    /// successful attempt's Content-Length, which may be null.
    /// </summary>
    private async Task<long?> StreamDownloadWithRetryAsync(
        Uri uri,
        Stream destination,
        long rewindPosition,
        Action<int, long?> onChunkRead,
        CancellationToken ct)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                destination.SetLength(rewindPosition);
                destination.Position = rewindPosition;

                using var response = await _downloadHttp.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync(ct);
                    InstallerFileLog.WriteHttp("GET", uri.ToString(), (int)response.StatusCode, null, err);
                    var statusCode = (int)response.StatusCode;
                    // Server errors, timeouts and throttling are thrown with their status so
                    // IsRetriableDownloadError can allow a retry.
                    if (statusCode >= 500 || statusCode is 408 or 429)
                    {
                        throw new HttpRequestException($"HTTP {statusCode}", null, response.StatusCode);
                    }

                    // Other failures such as 404 throw here with their status code, which the
                    // retry filter rejects, so they fail at once.
                    response.EnsureSuccessStatusCode();
                }

                var totalBytes = response.Content.Headers.ContentLength;
                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    destination.Write(buffer, 0, read);
                    // The callback runs after the write, so the stream position it reads already
                    // includes this buffer.
                    onChunkRead(read, totalBytes);
                }

                return totalBytes;
            }
            catch (Exception ex) when (IsRetriableDownloadError(ex, ct) && attempt < MaxDownloadAttempts)
            {
                lastError = ex;
                // The wait doubles per attempt: 2, 4, then 8 seconds. The 30-second cap only
                // matters if more attempts are allowed.
                var delay = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt)));
                InstallerFileLog.Write(LogLevel.Warn,
                    $"Повтор скачивания {attempt}/{MaxDownloadAttempts} через {delay.TotalSeconds:0} с ({uri}): {ex.Message}");
                // Cancelling during the wait throws from Task.Delay and ends the retries.
                await Task.Delay(delay, ct);
            }
        }

        throw lastError ?? new HttpRequestException($"Не удалось скачать {uri}");
    }

    private static bool IsRetriableDownloadError(Exception ex, CancellationToken ct)
    {
        // A cancellation requested by the caller is never retried, whatever exception it produced.
        if (ct.IsCancellationRequested)
        {
            return false;
        }

        // A client error other than a timeout or throttling (404, 403) answers the same again.
        if (ex is HttpRequestException { StatusCode: { } status } && (int)status < 500 && (int)status is not (408 or 429))
        {
            return false;
        }

        // Network failures, I/O errors, and a TaskCanceledException raised while the caller's
        // token is still active are treated as transient.
        return ex is HttpRequestException or IOException or TaskCanceledException;
    }

    public async Task<ModulesCatalogResponse?> FetchCatalogAsync(
        string? deviceId,
        IReadOnlyDictionary<string, string>? localModuleVersions = null,
        CancellationToken ct = default)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            query.Add($"deviceId={Uri.EscapeDataString(deviceId)}");
        }
        // Uses the same escaped {moduleId, version} array format as CheckUpdatesAsync.
        if (localModuleVersions is { Count: > 0 })
        {
            var payload = JsonSerializer.Serialize(localModuleVersions
                .Select(kv => new { moduleId = kv.Key, version = kv.Value }));
            query.Add($"modules={Uri.EscapeDataString(payload)}");
        }

        var url = "api/v1/modules/catalog";
        // With no parameters, the URL carries no "?" at all.
        if (query.Count > 0)
        {
            url += "?" + string.Join("&", query);
        }
        using var response = await _http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<ModulesCatalogResponse>(json, JsonOptions);
    }

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            // Any failure, including cancellation or a timeout, is reported as false rather than
            // thrown.
            using var response = await _http.GetAsync("api/v1/modules/catalog", ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Отправить статистику об установке/обновлении модуля.</summary>
    public async Task ReportInstallAsync(InstallReportRequest report, CancellationToken ct = default)
    {
        // Report fields are renamed for the server (ModuleVersion becomes version, ModuleTier
        // becomes tier), and the client's own installer version is added.
        var body = JsonSerializer.Serialize(new
        {
            moduleId = report.ModuleId,
            version = report.ModuleVersion,
            tier = report.ModuleTier,
            deviceId = report.DeviceId,
            productModel = report.ProductModel,
            packVersion = report.PackVersion,
            installerVersion = _installerVersion,
            optionIds = report.OptionIds,
        });

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync("api/v1/install/report", content, ct);
        // A non-success status throws; deciding whether to ignore a failed report is left to the
        // caller.
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // Calls made after Dispose fail, because both clients are released here.
        _http.Dispose();
        _downloadHttp.Dispose();
    }

    private static T? DeserializeResponse<T>(string json, string operation)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            // Quotes at most 240 characters of the body plus an ellipsis, so an HTML error page
            // does not flood the message.
            var raw = string.IsNullOrWhiteSpace(json) ? "(пустое тело)" : (json.Length > 240 ? json[..240] + "…" : json);
            throw new HttpRequestException(
                $"{operation}: сервер вернул не JSON. {raw}",
                ex);
        }
    }

    private static string? TryExtractErrorMessage(string json)
    {
        try
        {
            // Parsing a non-object root, or a non-string "error", throws inside the try and falls
            // through to returning the raw body.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var errorEl))
            {
                var errorText = errorEl.GetString();
                if (!string.IsNullOrWhiteSpace(errorText))
                {
                    return errorText;
                }
            }
        }
        catch
        {
            // ignore
        }

        // A blank body yields null so callers substitute their own text; otherwise the raw body is
        // the message, even for {"error":""}.
        return string.IsNullOrWhiteSpace(json) ? null : json;
    }
}
