namespace CommunityPack.Installer.Localization;

/// <summary>
/// Russian is the default and the fallback for any unknown tag.
/// </summary>
public enum AppLanguage
{
    Ru,
    En
}
