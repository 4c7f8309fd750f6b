/*
 * Maps between the AppLanguage enum and short language tags or labels; tag parsing defaults to
 * Russian, so a missing or unrecognised tag never fails.
 */
namespace CommunityPack.Installer.Localization;

public static class AppLanguageExtensions
{
    public const string RussianTag = "ru";
    public const string EnglishTag = "en";

    /// <summary>
    /// Any value other than En becomes the Russian tag.
    /// </summary>
    public static string ToTag(this AppLanguage language) =>
        language == AppLanguage.En ? EnglishTag : RussianTag;

    public static AppLanguage FromTag(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return AppLanguage.Ru;
        }

        // Matches by prefix, case-insensitively, after trimming: " en-US" and "English" give En,
        // while "de" gives Ru.
        return tag.Trim().StartsWith(EnglishTag, StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.En
            : AppLanguage.Ru;
    }

    public static string ToDisplayName(this AppLanguage language) =>
        language == AppLanguage.En ? "EN" : "RU";
}
