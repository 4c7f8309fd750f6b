using Xunit;

// The app's services keep their state under one per-user folder and some keep static state, so
// tests run one at a time, each with a fresh data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommunityPack.Installer.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder, so no test
/// touches the real user profile, and removes it afterwards.
/// </summary>
public abstract class TestEnv : IDisposable
{
    protected string Root { get; } = Path.Combine(Path.GetTempPath(), "gcp-tests-" + Guid.NewGuid().ToString("N"));

    protected TestEnv()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
