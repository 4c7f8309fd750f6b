/*
 * Runs LegacyTlsBootstrap once from the static constructor, before any App instance exists, and
 * applies the saved language before base startup.
 */
using System.Windows;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;

namespace CommunityPack.Installer;

public partial class App : Application
{
    static App()
    {
        LegacyTlsBootstrap.Initialize();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        new Services.InstallerSettingsService().ApplySavedLanguage();
        base.OnStartup(e);
    }
}
