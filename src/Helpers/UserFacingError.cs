using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using CommunityPack.Installer.Localization;

namespace CommunityPack.Installer.Helpers;

/// <summary>
/// Turns an exception into one sentence for the log and the execution dialog. Framework messages
/// are English, technical and name no remedy, so the known cases get a localized Ufe.* text; the
/// texts the installer composes itself (InvalidOperationException and the like, server error
/// texts) are already meant for the user and pass through as they are. The full exception goes to
/// the file log separately, which is why the generic texts point there.
/// </summary>
public static partial class UserFacingError
{
    public static string Format(Exception ex)
    {
        ex = Unwrap(ex);

        // Checked first: an SSL failure arrives wrapped in HttpRequestException or IOException,
        // and the caller adds the Windows 7 hint only for this case.
        if (IsSslFailure(ex))
        {
            return LocText.T("Ufe.SslFailed");
        }

        switch (ex)
        {
            case OperationCanceledException oce:
                // HttpClient reports its own timeout as a cancellation with a TimeoutException
                // inside; a user cancellation has none.
                if (Find<TimeoutException>(oce) is not null)
                {
                    return LocText.T("Ufe.ServerTimeout");
                }
                return IsDefaultMessage(oce) ? LocText.T("Ufe.CancelledOrTimeout") : oce.Message;
            case TimeoutException te:
                // The adb waits throw with their own text naming what did not come up.
                return IsDefaultMessage(te) ? LocText.T("Ufe.Timeout") : te.Message;
            case HttpRequestException http:
                return FormatHttp(http);
            case SocketException socket:
                return FormatSocket(socket);
            case JsonException:
                return LocText.T("Ufe.BadServerResponse");
            case UriFormatException:
                return LocText.T("Ufe.BadServerAddress");
            case CryptographicException:
                return LocText.T("Ufe.DecryptFailed");
            case InvalidDataException data:
                return FormatInvalidData(data);
            case XmlException:
                return LocText.T("Ufe.PackageCorrupt");
            case UnauthorizedAccessException:
                return LocText.T("Ufe.NoFileAccess");
            case FileNotFoundException fnf:
                return string.IsNullOrWhiteSpace(fnf.FileName)
                    ? LocText.T("Ufe.FileNotFound")
                    : LocText.T("Ufe.FileNotFoundNamed", fnf.FileName);
            case DirectoryNotFoundException:
                return LocText.T("Ufe.FolderNotFound");
            case DriveNotFoundException or PathTooLongException:
                return LocText.T("Ufe.PathNotFound");
            case IOException io:
                return FormatIo(io);
            // Faults of the installer itself: their text would mean nothing to the user.
            case NullReferenceException or IndexOutOfRangeException or InvalidCastException
                or KeyNotFoundException or NotImplementedException:
                return LocText.T("Ufe.InternalError");
        }

        return string.IsNullOrWhiteSpace(ex.Message) ? LocText.T("Ufe.GenericError") : ex.Message;
    }

    /// <summary>
    /// True when any exception in the chain is a failed TLS handshake: AuthenticationException
    /// (bad certificate, no common protocol) or an HttpRequestException that .NET classes as a
    /// secure-connection error (the server dropping the handshake, as Windows 7 servers see it).
    /// </summary>
    public static bool IsSslFailure(Exception ex)
    {
        foreach (var e in Chain(ex))
        {
            if (e is AuthenticationException
                || e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            {
                return true;
            }
        }

        return false;
    }

    private static string FormatHttp(HttpRequestException http)
    {
        // ServerApiClient wraps a non-JSON body in an HttpRequestException around the JsonException.
        if (Find<JsonException>(http) is not null || http.HttpRequestError == HttpRequestError.InvalidResponse)
        {
            return LocText.T("Ufe.BadServerResponse");
        }

        if (Find<SocketException>(http) is { } socket)
        {
            return FormatSocket(socket);
        }

        switch (http.HttpRequestError)
        {
            case HttpRequestError.NameResolutionError:
                return LocText.T("Ufe.HostNotFound");
            case HttpRequestError.ResponseEnded:
                return LocText.T("Ufe.ConnectionReset");
            case HttpRequestError.ConnectionError:
                return LocText.T("Ufe.NetworkError");
        }

        var message = http.Message.Trim();
        // ServerApiClient throws its failures with the status only in the text: "<text> (HTTP 403)".
        var status = http.StatusCode is { } code ? (int)code : ParseStatus(message);
        if (status is null)
        {
            if (message.StartsWith("Пустой ответ сервера при подготовке скачивания", StringComparison.Ordinal))
            {
                return LocText.T("Ufe.DownloadPrepareEmpty");
            }
            return Find<IOException>(http) is not null
                ? LocText.T("Ufe.ConnectionReset")
                : LocText.T("Ufe.RequestErrorGeneric");
        }

        // The server's own "error" text is written for the user; keep it unless it is the raw
        // body of an error page or a JSON document. A status in the exception itself comes from
        // the framework or a bare retry, never with a server text.
        var serverText = StatusSuffix().Replace(message, "").Trim();
        if (http.StatusCode is null && IsServerText(serverText))
        {
            return message;
        }

        return status switch
        {
            401 or 403 => LocText.T("Ufe.NoServerAccess", status),
            404 => LocText.T("Ufe.FileNotFoundOnServer", status),
            408 or 429 or 502 or 503 or 504 => LocText.T("Ufe.ServerBusy", status),
            >= 500 => LocText.T("Ufe.ServerError", status),
            _ when serverText.StartsWith("Не удалось подготовить скачивание модуля", StringComparison.Ordinal)
                => LocText.T("Ufe.DownloadPrepareFailed"),
            _ when serverText.StartsWith("Не удалось загрузить описание модуля", StringComparison.Ordinal)
                => LocText.T("Ufe.PreviewPrepareFailed"),
            _ => LocText.T("Ufe.RequestError", status),
        };
    }

    /// <summary>
    /// The client's own generic texts, long or multi-line bodies and markup or JSON bodies are not
    /// server texts.
    /// </summary>
    private static bool IsServerText(string text) =>
        text.Length is > 0 and <= 300
        && !text.StartsWith("Не удалось подготовить скачивание модуля", StringComparison.Ordinal)
        && !text.StartsWith("Не удалось загрузить описание модуля", StringComparison.Ordinal)
        && text[0] is not ('<' or '{' or '[')
        && !text.Contains('\n');

    private static int? ParseStatus(string message)
    {
        var matches = StatusInText().Matches(message);
        return matches.Count > 0 ? int.Parse(matches[^1].Groups[1].Value) : null;
    }

    private static string FormatSocket(SocketException socket) => socket.SocketErrorCode switch
    {
        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => LocText.T("Ufe.HostNotFound"),
        SocketError.ConnectionRefused => LocText.T("Ufe.ConnectionRefused"),
        SocketError.NetworkUnreachable or SocketError.NetworkDown or SocketError.HostUnreachable
            or SocketError.HostDown => LocText.T("Ufe.NetworkUnreachable"),
        SocketError.ConnectionReset or SocketError.ConnectionAborted or SocketError.Shutdown
            or SocketError.Disconnecting => LocText.T("Ufe.ConnectionReset"),
        SocketError.TimedOut => LocText.T("Ufe.ServerTimeout"),
        _ => LocText.T("Ufe.NetworkError"),
    };

    /// <summary>
    /// The installer's own InvalidDataException texts tell the cases apart: a hash mismatch means
    /// a broken download, the encrypted cache has its own format checks, and a missing tile.xml
    /// means the module package itself is wrong. Zip errors and the rest are a corrupt package.
    /// </summary>
    private static string FormatInvalidData(InvalidDataException data)
    {
        var message = data.Message;
        if (message.Contains("SHA256", StringComparison.OrdinalIgnoreCase))
        {
            return LocText.T("Ufe.PackageCorruptDownload");
        }
        if (message.Contains("кэш", StringComparison.OrdinalIgnoreCase))
        {
            return LocText.T("Ufe.CacheDamaged");
        }
        if (message.Contains("tile.xml", StringComparison.OrdinalIgnoreCase))
        {
            return LocText.T("Ufe.ModulePackageDamaged");
        }
        return LocText.T("Ufe.PackageCorrupt");
    }

    private static string FormatIo(IOException io)
    {
        if (Find<SocketException>(io) is { } socket)
        {
            return FormatSocket(socket);
        }
        // The server closed the response before its end.
        if (io is HttpIOException)
        {
            return LocText.T("Ufe.ConnectionReset");
        }
        // A file that ends before its format says it does: a truncated download or cache entry.
        if (io is EndOfStreamException)
        {
            return LocText.T("Ufe.PackageCorruptDownload");
        }

        // Windows reports its error code in the low word of an 0x8007xxxx HRESULT; Unix puts
        // the raw errno into HResult.
        var hr = io.HResult;
        var win32 = (hr & 0xFFFF0000) == 0x80070000 ? hr & 0xFFFF : -1;
        if (win32 is ErrorDiskFull or ErrorHandleDiskFull || (!OperatingSystem.IsWindows() && hr == Enospc))
        {
            return LocText.T("Ufe.NoDiskSpace");
        }
        if (win32 is ErrorSharingViolation or ErrorLockViolation)
        {
            return LocText.T("Ufe.FileBusy");
        }
        return LocText.T("Ufe.ReadWriteError");
    }

    private const int ErrorSharingViolation = 0x20;
    private const int ErrorLockViolation = 0x21;
    private const int ErrorHandleDiskFull = 0x27;
    private const int ErrorDiskFull = 0x70;
    private const int Enospc = 28;

    /// <summary>
    /// A task's AggregateException with one inner and a reflection wrapper hide the real error.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        while (true)
        {
            if (ex is AggregateException { InnerExceptions.Count: 1 } agg)
            {
                ex = agg.InnerExceptions[0];
            }
            else if (ex is TargetInvocationException { InnerException: { } inner })
            {
                ex = inner;
            }
            else
            {
                return ex;
            }
        }
    }

    private static IEnumerable<Exception> Chain(Exception ex)
    {
        var pending = new Stack<Exception>();
        pending.Push(ex);
        while (pending.Count > 0)
        {
            var e = pending.Pop();
            yield return e;
            if (e is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                {
                    pending.Push(inner);
                }
            }
            else if (e.InnerException is { } inner)
            {
                pending.Push(inner);
            }
        }
    }

    private static T? Find<T>(Exception ex) where T : Exception =>
        Chain(ex).Skip(1).OfType<T>().FirstOrDefault();

    /// <summary>
    /// The framework's text for a bare exception of this type, in the current UI language, so a
    /// text the installer set itself can be told from it.
    /// </summary>
    private static bool IsDefaultMessage(Exception ex)
    {
        var bare = ex switch
        {
            TaskCanceledException => new TaskCanceledException().Message,
            OperationCanceledException => new OperationCanceledException().Message,
            _ => new TimeoutException().Message,
        };
        return string.IsNullOrWhiteSpace(ex.Message) || ex.Message == bare;
    }

    [GeneratedRegex(@"\s*\(HTTP \d{3}\)", RegexOptions.CultureInvariant)]
    private static partial Regex StatusSuffix();

    [GeneratedRegex(@"HTTP (\d{3})\b", RegexOptions.CultureInvariant)]
    private static partial Regex StatusInText();
}
