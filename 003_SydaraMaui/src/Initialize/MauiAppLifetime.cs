/*
 * Holds one shared shutdown token that background starters watch. TryRequestShutdown cancels it at
 * most once and reports whether this call did it.
 */
namespace Sydara.Maui.Initialize;

public sealed class MauiAppLifetime : IDisposable
{
    private readonly System.Threading.CancellationTokenSource _shutdownCts = new();
    private int _shutdownRequested;

    public System.Threading.CancellationToken ShutdownToken => _shutdownCts.Token;

    public bool TryRequestShutdown()
    {
        // Only the first caller sees 0 here. Later calls return false without touching the token
        // source.
        if (System.Threading.Interlocked.Exchange(ref _shutdownRequested, 1) == 1)
        {
            return false;
        }

        try
        {
            _shutdownCts.Cancel();
        }
        catch
        {
            // No-op.
        }

        return true;
    }

    public void Dispose()
    {
        _shutdownCts.Dispose();
    }
}
