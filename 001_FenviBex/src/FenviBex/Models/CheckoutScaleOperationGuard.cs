namespace FenviBex.Models;

/// <summary>
/// Versioned guard: a scale operation may only commit while no newer operation or
/// invalidation has happened since it began.
/// </summary>
public sealed class CheckoutScaleOperationGuard
{
    private readonly object sync = new();
    private long version;

    public long Begin()
    {
        lock (sync)
        {
            // Every Begin makes all earlier captures stale.
            return ++version;
        }
    }

    public void Invalidate()
    {
        lock (sync)
        {
            version++;
        }
    }

    public bool IsCurrent(long capture)
    {
        lock (sync)
        {
            // Reads only, so checking never changes the version.
            return capture == version;
        }
    }

    public bool CanCommit(long capture)
    {
        lock (sync)
        {
            if (capture != version) return false;
            // Bumping the version means only one CanCommit per capture can succeed.
            version++;
            return true;
        }
    }
}
