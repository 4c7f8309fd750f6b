using System.Net;
using System.Security.Authentication;

namespace CommunityPack.Installer.Helpers;

/// <summary>
/// Windows 7 SP1 can speak TLS 1.2, but its system default for clients leaves it off until the
/// KB3140245 update and its registry switch are in place, so a "use the system default" handshake
/// with the pack server fails there. On such systems the installer asks for TLS 1.2 explicitly;
/// everywhere else the OS picks, which keeps TLS 1.3 where it exists. When even the explicit
/// request fails, the catalog log adds the Log.Win7Tls hint.
/// </summary>
public static class LegacyTlsBootstrap
{
    private static readonly Lazy<bool> Legacy = new(DetectLegacyWindows);

    /// <summary>
    /// Runs once from App's static constructor, before any request. HttpClient takes its protocols
    /// from GetEnabledSslProtocols; this covers the WebRequest-based loads (WPF fetches http image
    /// and media URIs through it), which read the process-wide ServicePointManager setting.
    /// </summary>
    public static void Initialize()
    {
        if (!IsLegacyWindows())
        {
            return;
        }

        try
        {
#pragma warning disable SYSLIB0014 // the obsolete switch is the only one WebRequest reads
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
#pragma warning restore SYSLIB0014
        }
        catch (NotSupportedException)
        {
            // The OS refused the protocol set: requests then fail with an SSL error, and the
            // catalog log names the Windows 7 update to install.
        }
    }

    /// <summary>
    /// TLS 1.2 on Windows 7 and older; None (the OS default) elsewhere. TLS 1.3 is not asked for on
    /// Windows 7, whose SChannel does not know it.
    /// </summary>
    public static SslProtocols GetEnabledSslProtocols() =>
        IsLegacyWindows() ? SslProtocols.Tls12 : SslProtocols.None;

    /// <summary>Windows 7 (NT 6.1) or older; false on every other OS.</summary>
    public static bool IsLegacyWindows() => Legacy.Value;

    private static bool DetectLegacyWindows() =>
        OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(6, 2);
}
