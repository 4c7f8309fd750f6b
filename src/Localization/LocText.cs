/*
 * Shortcut helpers that always resolve text against the shared Loc language at the moment of the
 * call.
 */
namespace CommunityPack.Installer.Localization;

public static class LocText
{
    public static string T(string key) => Strings.Get(key, Loc.Instance.Language);

    public static string T(string key, params object[] args) =>
        string.Format(Strings.Get(key, Loc.Instance.Language), args);

    public static AppLanguage Language => Loc.Instance.Language;
}

public static class LocalizedText
{
    /// <summary>
    /// English is used only when the language is En and en has non-blank text; otherwise ru is
    /// returned, or "" when ru is null.
    /// </summary>
    public static string Pick(string? ru, string? en) =>
        Loc.Instance.Language == AppLanguage.En && !string.IsNullOrWhiteSpace(en)
            ? en
            : ru ?? "";
}
