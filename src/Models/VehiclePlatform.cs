namespace CommunityPack.Installer.Models;

/// <summary>
/// The first member is the default: a unit whose model says nothing counts as Binyue L.
/// </summary>
public enum VehiclePlatform
{
    BinyueL,
    X50Plus
}
