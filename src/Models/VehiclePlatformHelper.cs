namespace CommunityPack.Installer.Models;

/// <summary>
/// Picks the vehicle platform from a device model string and checks whether a module tile fits that
/// platform.
/// </summary>
public static class VehiclePlatformHelper
{
    public static VehiclePlatform DetectFromDeviceModel(string? model)
    {
        // A missing or blank model falls back to BinyueL.
        if (string.IsNullOrWhiteSpace(model))
        {
            return VehiclePlatform.BinyueL;
        }

        // Only models containing "IHU634", in any case, map to X50Plus; every other model maps to
        // BinyueL.
        return model.Contains("IHU634", StringComparison.OrdinalIgnoreCase)
            ? VehiclePlatform.X50Plus
            : VehiclePlatform.BinyueL;
    }

    /// <summary>
    /// Any platform value not named here counts as fitting.
    /// </summary>
    public static bool ModuleFits(ModuleTileModel tile, VehiclePlatform platform) => platform switch
    {
        VehiclePlatform.BinyueL => tile.FitsBinyueL,
        VehiclePlatform.X50Plus => tile.FitsX50Plus,
        _ => true
    };

    public static string DisplayName(VehiclePlatform platform) =>
        platform == VehiclePlatform.X50Plus ? "X50+" : "Binyue L";
}
