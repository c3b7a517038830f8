/*
 * Records cache types by Type; each CacheContainer registers its own runtime type in its
 * constructor.
 */
using System.Collections.Frozen;

namespace QuaraNo.Common.Caching;

public interface ICacheControlService {
	void Register(Type type);
	void ForceUpdate(IServiceProvider services);
	List<Type> GetCacheControlTypes();
}
