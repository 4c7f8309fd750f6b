/*
 * Pairs a module tile with a temporary directory, and on disposal zero-fills and then deletes that
 * directory. A second Dispose does nothing, and every I/O error during cleanup is swallowed.
 */
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

public sealed class MaterializedModuleLease : IDisposable
{
    private readonly string _directory;
    private bool _disposed;

    internal MaterializedModuleLease(string directory, ModuleTileModel tile)
    {
        _directory = directory;
        Tile = tile;
    }

    public ModuleTileModel Tile { get; }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before the delete, so a second Dispose returns early even if the
        // deletion failed partway.
        _disposed = true;
        SecureDeleteDirectory(_directory);
    }

    private static void SecureDeleteDirectory(string directory)
    {
        if (!Directory.Exists(directory))
            return;

        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // WriteAllBytes replaces the file with a zero buffer of min(length, 65536)
                    // bytes, so a 100000-byte file becomes 65536 zero bytes before the directory
                    // is removed.
                    var len = new FileInfo(file).Length;
                    if (len > 0)
                        File.WriteAllBytes(file, new byte[Math.Min(len, 65536)]);
                }
                catch
                {
                    // ignore — очистка best-effort
                }
            }

            Directory.Delete(directory, recursive: true);
        }
        catch
        {
            // ignore
        }
    }
}
