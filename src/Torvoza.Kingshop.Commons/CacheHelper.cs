/*
 * Keeps objects for the life of the process in one static, thread-safe dictionary keyed by string,
 * with no expiry or removal.
 */
using System;
using System.Collections.Concurrent;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 进程内缓存
    /// </summary>
    public static class CacheHelper
    {
        private static readonly ConcurrentDictionary<string, object> cache = new ConcurrentDictionary<string, object>();

        /// <summary>取缓存, 没有时为 null</summary>
        public static object GetCache(string key)
        {
            return cache.TryGetValue(key, out object value) ? value : null;
        }

        /// <summary>取缓存, 没有时用 loader 取得并缓存</summary>
        public static object GetCache(string key, Func<object> loader)
        {
            // When threads race on a new key, loader may run more than once, but only one result
            // is stored and every caller gets that one.
            return cache.GetOrAdd(key, k => loader());
        }

        public static void SetCache(string key, object value)
        {
            // Replaces any value already stored under the key.
            cache[key] = value;
        }
    }
}
