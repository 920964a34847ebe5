/*
 * Issues the versions that order changes between nodes: each one is later than the wall clock's
 * ticks, every earlier version issued here and every remote version observed.
 */
namespace BririVex.Infrastructure.Sync;

/// <summary>A monotonic version source shared by every save on this node.</summary>
public sealed class HybridLogicalClock
{
    private readonly object _gate = new();
    private long _last;

    /// <summary>The next version: the current UTC ticks, or one past the last version if that is later.</summary>
    public long Next()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow.Ticks;
            _last = now > _last ? now : _last + 1;
            return _last;
        }
    }

    /// <summary>Moves the clock past a version received from another node.</summary>
    public void Observe(long remoteVersion)
    {
        lock (_gate)
        {
            if (remoteVersion > _last) _last = remoteVersion;
        }
    }
}
