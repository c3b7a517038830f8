/*
 * Declares a single call to mark a cache stale; CacheContainer implements it so its next read
 * rebuilds.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;


namespace QuaraNo.Common.Caching;

public interface ICacheControl
{
	void ForceUpdate();
}
