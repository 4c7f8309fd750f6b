namespace CommunityPack.Installer.Models;

public enum ModuleTier
{
    Free,
    Pro
}
