/*
 * Keeps the current UI language in one shared object and looks up localized strings by key for it,
 * and it raises change events so that bindings and listeners refresh together. The static For
 * overloads look up a string for a language passed in, without touching the current language.
 */
using System.ComponentModel;

namespace CommunityPack.Installer.Localization;

public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The constructor is private, so this is the only instance; all language state lives here.
    /// </summary>
    public static Loc Instance { get; } = new();

    private AppLanguage _language;

    private Loc()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;

    public AppLanguage Language => _language;

    public bool IsEnglish => _language == AppLanguage.En;

    /// <summary>
    /// Indexer for bindings such as Loc.Instance[key], resolved against the current language on
    /// each read.
    /// </summary>
    public string this[string key] => Strings.Get(key, _language);

    public void SetLanguage(AppLanguage language)
    {
        // A repeated call with the same language raises no events.
        if (_language == language)
        {
            return;
        }

        _language = language;
        // "Item[]" is the property name that tells WPF-style bindings to re-read all indexer
        // values, so every bound string updates.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnglish)));
        // Raised after the property notifications, so handlers already see the new Language and
        // IsEnglish.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleLanguage() => SetLanguage(_language == AppLanguage.En ? AppLanguage.Ru : AppLanguage.En);

    public static string For(AppLanguage language, string key) => Strings.Get(key, language);

    public static string For(AppLanguage language, string key, params object[] args) =>
        string.Format(Strings.Get(key, language), args);
}
