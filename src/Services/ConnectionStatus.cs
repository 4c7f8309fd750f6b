/*
 * Head unit link states; Connecting holds only while ConnectAsync runs.
 */
namespace CommunityPack.Installer.Services;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Unauthorized
}
