/*
 * Supplies the localized internet license warning, looked up on every access.
 */
using CommunityPack.Installer.Localization;

namespace CommunityPack.Installer.Services;

public static class PreloadMessages
{
    public static string InternetLicenseWarning => LocText.T("Preload.InternetLicenseWarning");
}
