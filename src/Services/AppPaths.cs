namespace CommunityPack.Installer.Services;

/// <summary>
/// Every file location the installer uses. Paths are computed on each access rather than cached, so
/// a changed profile folder (tests point LocalApplicationData elsewhere) is always followed.
/// </summary>
public static class AppPaths
{
    // Same folder name as the temp folders of RemoteModuleService and ServerApiClient.
    private const string AppFolderName = "GeelyCoolrayLCommunityPack";

    /// <summary>
    /// DoNotVerify: without it a profile folder that does not exist yet (a fresh Linux profile or
    /// test folder) comes back as "" and every path would turn relative to the working directory.
    /// </summary>
    public static string AppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        AppFolderName);

    /// <summary>Shipped with the program (src/app/backup), not per user.</summary>
    public static string BackupManifestPath =>
        Path.Combine(AppContext.BaseDirectory, "app", "backup", "manifest.xml");

    public static string InstalledModulesVersionsPath => Path.Combine(AppDataRoot, "installed-modules.json");

    /// <summary>Plain (unencrypted) module folders, as older installers downloaded them.</summary>
    public static string ModulesDirectory => Path.Combine(AppDataRoot, "modules");

    /// <summary>
    /// Older installers kept a versions.json beside the modules; ModuleVersionService migrates it
    /// from here once.
    /// </summary>
    public static string InstalledModulesRoot => ModulesDirectory;

    /// <summary>Encrypted module cache: one folder per module id plus the manifest.</summary>
    public static string RemoteModulesDirectory => Path.Combine(AppDataRoot, "remote-modules");

    /// <summary>Inside the cache folder, so clearing the cache also drops the manifest.</summary>
    public static string RemoteModulesManifestPath => Path.Combine(RemoteModulesDirectory, "manifest.json");

    public static string PackPackagesLedgerPath => Path.Combine(AppDataRoot, "pack-packages.json");

    /// <summary>
    /// The modules/ folder of the source tree when the program runs from a build output inside it
    /// (bin/&lt;config&gt;/&lt;tfm&gt;/); null for an installed copy.
    /// </summary>
    public static string? SourceModulesDirectory
    {
        get
        {
            var dir = Directory.GetParent(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            for (; dir is not null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "modules");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }

    /// <summary>modules/ beside the program, for a dev build that copies them to its output.</summary>
    private static string BundledModulesDirectory => Path.Combine(AppContext.BaseDirectory, "modules");

    /// <summary>Scanned in order for tile.xml; the encrypted cache comes last so its previews win.</summary>
    public static IReadOnlyList<string> GetModuleCachePaths() => [ModulesDirectory, RemoteModulesDirectory];

    /// <summary>
    /// Local tile.xml overlays, applied in order (a later folder overwrites an earlier one), so the
    /// source tree wins. Entries may be null when there is no source tree.
    /// </summary>
    public static IReadOnlyList<string?> GetLocalModuleMetadataPaths() => [BundledModulesDirectory, SourceModulesDirectory];

    /// <summary>Dev modules/ folders used when pack.json skips the server; the first match wins.</summary>
    public static IReadOnlyList<string> GetLocalDevModulePaths() =>
        SourceModulesDirectory is { } source ? [source, BundledModulesDirectory] : [BundledModulesDirectory];

    /// <summary>Where a module's uninstall script and its files are kept after install.</summary>
    public static string UninstallBundleDirectory(string moduleId) =>
        Path.Combine(AppDataRoot, "uninstall", moduleId);

    public static string DeviceBackupDirectory(string deviceId) =>
        Path.Combine(AppDataRoot, "backups", SanitizeDeviceId(deviceId));

    /// <summary>
    /// An ADB serial may hold characters a folder name cannot ("192.168.1.5:5555"); they become
    /// '_'. Windows' invalid set is used on every OS so a backup folder keeps its name everywhere.
    /// </summary>
    public static string SanitizeDeviceId(string deviceId)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat([':', '\\', '/', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string(deviceId.Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .TrimEnd('.', ' ');
        // "", "." and ".." would name the parent folder itself.
        return safe.Trim('.').Length == 0 ? "unknown" : safe;
    }
}
