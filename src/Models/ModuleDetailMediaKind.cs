namespace CommunityPack.Installer.Models;

public enum ModuleDetailMediaKind
{
    Image,
    Video
}
