/*
 * Wraps a named MemoryCache whose memory limit in megabytes comes from the constructor and which
 * is polled once per second. A string indexer stores and reads items, and every item is stored
 * with the same default policy.
 */
using System;
using System.Runtime.Caching;
using System.Collections.Specialized;

namespace RaceCoordinator
{
  internal class Cache
  {
    public Cache(double cacheSize)
    {
      NameValueCollection cacheConfig = new NameValueCollection(3);
      cacheConfig.Add("cacheMemoryLimitMegabytes", System.Convert.ToString(cacheSize));
      cacheConfig.Add("pollingInterval", System.Convert.ToString("00:00:01"));
      memCache_   = new MemoryCache("RCCache", cacheConfig);
    }

    public object this[string key]
    {
      get
      {
        // MemoryCache returns null for a key that is absent or has already been trimmed.
        return memCache_[key];
      }
      set
      {
        CacheItem item = new CacheItem(key, value);
        // Set replaces any existing item under the same key.
        memCache_.Set(item, policy_);
      }
    }

    private MemoryCache       memCache_;
    private CacheItemPolicy   policy_ = new CacheItemPolicy();
  }
}
