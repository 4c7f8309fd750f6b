namespace CommunityPack.Installer.Helpers;

/// <summary>
/// Lets only one install, uninstall or APK session drive the head unit at a time: two sessions
/// pushing files and running pm at once would interleave on the device. Callers never queue: a
/// busy gate is refused at once and the user is told another session runs.
/// </summary>
public static class InstallSessionGate
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>A snapshot for UI checks; TryAcquireAsync still decides the race.</summary>
    public static bool IsBusy => Gate.CurrentCount == 0;

    /// <summary>
    /// The returned handle releases the gate on Dispose; null when another session holds it. A
    /// cancelled <paramref name="ct"/> throws OperationCanceledException instead.
    /// </summary>
    public static async Task<IDisposable?> TryAcquireAsync(CancellationToken ct = default)
    {
        return await Gate.WaitAsync(0, ct).ConfigureAwait(false) ? new Session() : null;
    }

    private sealed class Session : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // A second Dispose must not release the gate again: it would let two sessions in.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                Gate.Release();
            }
        }
    }
}
