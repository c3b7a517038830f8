/*
 * Checks CacheContainer's rebuild rules through a subclass whose builder counts its calls and
 * whose reads take the time from the test. It then checks how CacheControlService registers cache
 * types and forces rebuilds through a service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace QuaraNo.Common.Caching.Tests;

/// <summary>
/// A cache that counts its builds and reads at a time the test gives.
/// </summary>
public class CountingCache : CacheContainer<string> {
    public int Builds;
    public string? Value = "value";

    public CountingCache(ICacheControlService? cacheControl = null) : base(cacheControl) { }

    /// <summary>
    /// Passes the test's time and flag to the container, and each builder run adds one to Builds,
    /// so counts show exactly when the container chose to rebuild.
    /// </summary>
    public string? Read(DateTime now, bool needsUpdate = false) {
        return ValidateUpdateGetCache(ref needsUpdate, ref now, () => { Builds++; return Value; });
    }
}

public class OtherCache(ICacheControlService cacheControl) : CountingCache(cacheControl) { }

public class CacheContainerTests {
    private static readonly DateTime _now = new(2026, 6, 1, 10, 0, 0);

    [Fact]
    public void FirstReadBuildsAndLaterReadsReuse() {
        var cache = new CountingCache();
        Assert.Equal("value", cache.Read(_now));
        Assert.Equal("value", cache.Read(_now));
        Assert.Equal(1, cache.Builds);
    }

    [Fact]
    public void CallersNeedsUpdateRebuilds() {
        var cache = new CountingCache();
        cache.Read(_now);
        cache.Read(_now, needsUpdate: true);
        Assert.Equal(2, cache.Builds);
    }

    [Fact]
    public void ForceUpdateRebuildsOnceOnNextRead() {
        var cache = new CountingCache();
        cache.Read(_now);
        cache.ForceUpdate();
        cache.Read(_now);
        cache.Read(_now);
        Assert.Equal(2, cache.Builds);
    }

    [Fact]
    public void TimeoutRebuildsOnlyPastTimeoutSeconds() {
        // The test expects no rebuild at exactly 300 seconds elapsed and one at 301, so only an
        // age past TimeoutSeconds counts.
        var cache = new CountingCache { TimeoutSeconds = 300 };
        cache.Read(_now);
        cache.Read(_now.AddSeconds(300));
        Assert.Equal(1, cache.Builds);
        cache.Read(_now.AddSeconds(301));
        Assert.Equal(2, cache.Builds);
    }

    /// <summary>
    /// Both rows expect a rebuild from the calendar date changing alone, even though the first pair
    /// of reads is only two minutes apart.
    /// </summary>
    [Theory]
    [InlineData("2026-06-01T23:59", "2026-06-02T00:01")]
    [InlineData("2025-06-01T10:00", "2026-06-01T10:00")]
    public void DateChangeRebuilds(string built, string read) {
        var cache = new CountingCache();
        cache.Read(DateTime.Parse(built));
        cache.Read(DateTime.Parse(read));
        Assert.Equal(2, cache.Builds);
    }

    [Fact]
    public void NullValueIsBuiltAgainOnNextRead() {
        // A null build result is expected not to count as cached, so the next read runs the
        // builder again.
        var cache = new CountingCache { Value = null };
        cache.Read(_now);
        cache.Read(_now);
        Assert.Equal(2, cache.Builds);
    }

    [Fact]
    public void LastUpdateDateTimeIsNullUntilBuiltThenTheBuildTime() {
        var cache = new CountingCache();
        Assert.Null(cache.LastUpdateDateTime);
        cache.Read(_now);
        Assert.Equal(_now, cache.LastUpdateDateTime);
    }

    [Fact]
    public void ServiceListsEachRegisteredTypeOnce() {
        var service = new CacheControlService();
        // Each construction with the service is expected to register its type, and the dictionary
        // keeps one entry per type; results are sorted because ConcurrentDictionary key order is
        // not defined.
        new CountingCache(service);
        new CountingCache(service);
        new OtherCache(service);
        Assert.Equal(new[] { typeof(CountingCache), typeof(OtherCache) }, service.GetCacheControlTypes().OrderBy(t => t.Name));
    }

    [Fact]
    public void ServiceForceUpdateRebuildsHeldCachesAndPassesOverOthers() {
        var services = new ServiceCollection()
            .AddSingleton<ICacheControlService, CacheControlService>()
            .AddSingleton<CountingCache>()
            .BuildServiceProvider();
        var service = services.GetRequiredService<ICacheControlService>();
        var cache = services.GetRequiredService<CountingCache>();
        // OtherCache is registered with the service but not with the provider, so GetService
        // yields null and ForceUpdate passes it over.
        new OtherCache(service);
        cache.Read(_now);
        service.ForceUpdate(services);
        cache.Read(_now);
        Assert.Equal(2, cache.Builds);
    }
}
