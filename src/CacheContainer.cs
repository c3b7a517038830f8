using System.Threading;

namespace QuaraNo.Common.Caching;

/// <summary>
/// Holds one cached value; it is rebuilt when missing, forced, on a day change, or once
/// TimeoutSeconds have elapsed.
/// </summary>
public abstract class CacheContainer<TOutput> : ICacheControl where TOutput : class {
    protected TOutput? _cache;
    protected long _lastUpdateDateTime;
    protected int _forceUpdate;
    protected int _updateLock;
    public CacheContainer() : this(null) { }

    public CacheContainer(ICacheControlService? cacheControl) {
        // Registers the concrete subclass type, so the service can find every cache to refresh.
        cacheControl?.Register(GetType());
    }

    public class ValidationResult {
        public bool Result;
        public DateTime? LastModified;
    }

    /// <summary>
    /// When the value was built; null before the first build.
    /// </summary>
    public virtual DateTime? LastUpdateDateTime => _lastUpdateDateTime == 0 ? null : DateTime.MinValue.AddTicks(_lastUpdateDateTime);

    public virtual uint? TimeoutSeconds { get; set; }

    private static TimeSpan _timeout = new TimeSpan(0, 0, 0, 10);

    public virtual void ForceUpdate() {
        // Only raises the flag; the rebuild happens on the next validation, which clears it.
        Interlocked.Exchange(ref _forceUpdate, 1);
    }

    protected virtual TOutput ValidateUpdateGetCache(ref bool needsUpdate, ref DateTime now, Func<TOutput?> cacheUpdate) {
        // Validate this cache can be used

        ValidateHashCache(ref needsUpdate, ref now);

        if (!needsUpdate) {
            return _cache!;
        }

        return UpdateCacheLocked(cacheUpdate, now);
    }
    protected virtual void ValidateHashCache(ref bool needsUpdate, ref DateTime now) {
        if (_cache == null) needsUpdate = true;

        // Exchange reads and clears the flag in one step, so one forced refresh is consumed
        // exactly once.
        if (Interlocked.Exchange(ref _forceUpdate, 0) == 1) needsUpdate = true;

        long dt = Interlocked.Read(ref _lastUpdateDateTime);

        if (dt == 0) {
            needsUpdate = true;
        }

        var cachedDatetime = DateTime.MinValue.AddTicks(dt);

        if (cachedDatetime.Date != now.Date) {
            needsUpdate = true;
        }

        if (TimeoutSeconds != null) {
            // Example: with TimeoutSeconds 300, a value cached at 10:00:00 is rebuilt at 10:05:01.
            double totalSeconds = (now - cachedDatetime).TotalSeconds;
            if (totalSeconds > TimeoutSeconds) needsUpdate = true;
        }
    }

    protected virtual TOutput UpdateCacheLocked(Func<TOutput?> methodCall, DateTime update) {
        // Serialises rebuilds, but callers that saw needsUpdate before entering will each rebuild
        // in turn.
        lock (this) {
            Interlocked.Exchange(ref _forceUpdate, 0);

            // Hai, this acts as a memory barrier... so with this call in place you're sure that
            // any result from GetCacheResult.. is actually going to be the new Cache and no routine from
            // this point forward will ever use a different result,
            //
            // This doesn't ensure that things already running with an old cache use that cache properly,
            // but they *will* use the fresh cache

            Interlocked.Exchange(ref _cache, methodCall?.Invoke());

            Interlocked.Exchange(ref _lastUpdateDateTime, update.Ticks);
            return _cache!;
        }
    }
}
