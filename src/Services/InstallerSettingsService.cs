using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>User choices that outlive a session; today only the interface language.</summary>
public sealed class InstallerSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string SettingsPath => Path.Combine(AppPaths.AppDataRoot, "settings.json");

    public void SaveLanguage(AppLanguage language)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataRoot);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings { Language = language.ToTag() }, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The switch still applies to this session; only the next start falls back.
            InstallerFileLog.Write(LogLevel.Warn, $"settings.json: {ex.Message}");
        }
    }

    /// <summary>A missing or unreadable file keeps the default language (Russian).</summary>
    public void ApplySavedLanguage()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return;

            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath));
            Loc.Instance.SetLanguage(AppLanguageExtensions.FromTag(settings?.Language));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            InstallerFileLog.Write(LogLevel.Warn, $"settings.json: {ex.Message}");
        }
    }

    private sealed class Settings
    {
        [JsonPropertyName("language")]
        public string? Language { get; set; }
    }
}
