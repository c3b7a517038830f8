using System.Collections.Concurrent;

namespace QuaraNo.Common.Caching;

/// <summary>
/// Remembers each registered cache type once, and forces those a service provider holds to rebuild.
/// </summary>
public class CacheControlService : ICacheControlService {
    private readonly ConcurrentDictionary<Type, byte> _types = new();

    public void Register(Type type) {
        _types.TryAdd(type, 0);
    }

    public void ForceUpdate(IServiceProvider services) {
        foreach (var type in _types.Keys) {
            (services.GetService(type) as ICacheControl)?.ForceUpdate();
        }
    }

    public List<Type> GetCacheControlTypes() {
        return new List<Type>(_types.Keys);
    }
}
